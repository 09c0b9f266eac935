// Stand-in for GstarCAD 2025's .NET API (Gssoft.Gscad.DatabaseServices: symbol tables, blocks, dictionaries,
// Xrecords, layouts, draw order), written for this project from its calls.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Gssoft.Gscad.Geometry;
using Gssoft.Gscad.Runtime;
using RxException = Gssoft.Gscad.Runtime.Exception;

namespace Gssoft.Gscad.DatabaseServices
{
    public abstract class SymbolTableRecord : DBObject
    {
        internal string name = "";
        public string Name { get => name; set { Db?.Touch(this); name = value; } }
    }

    /// <summary>A named table of records; iterating it gives the ids of its live records.</summary>
    public abstract class SymbolTable : DBObject, IEnumerable<ObjectId>
    {
        internal List<long> Recs = new List<long>();
        internal long Get(string name) => Recs.FirstOrDefault(h => Db.Objects.TryGetValue(h, out var o) && !o.Erased && string.Equals(((SymbolTableRecord)o).name, name, StringComparison.OrdinalIgnoreCase));
        public bool Has(string name) => Get(name) != 0;
        public ObjectId this[string name] { get { var h = Get(name); if (h == 0) throw new RxException(ErrorStatus.KeyNotFound, name); return new ObjectId(Db, h); } }
        public ObjectId Add(SymbolTableRecord r)
        {
            if (Has(r.Name)) throw new RxException(ErrorStatus.DuplicateKey, r.Name);
            Db.Touch(this);
            var id = Db.Add(r, H);
            Recs.Add(id.H);
            return id;
        }
        public IEnumerator<ObjectId> GetEnumerator() => Recs.Select(h => new ObjectId(Db, h)).Where(i => !i.IsErased).ToList().GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public sealed class BlockTable : SymbolTable { }
    public sealed class LayerTable : SymbolTable { }
    public sealed class TextStyleTable : SymbolTable { }
    public sealed class RegAppTable : SymbolTable { }
    /// <summary>Named by the project's files only; a drawing here has no dimension styles.</summary>
    public sealed class DimStyleTable : SymbolTable { }

    public sealed class RegAppTableRecord : SymbolTableRecord { }

    public sealed class LayerTableRecord : SymbolTableRecord
    {
        public Colors.Color Color { get; set; } = Colors.Color.FromColorIndex(Colors.ColorMethod.ByAci, 7);
        public bool IsOff { get; set; }
        public bool IsPlottable { get; set; } = true;
        public LineWeight LineWeight { get; set; } = LineWeight.ByLineWeightDefault;
        public ObjectId LinetypeObjectId { get; set; }
    }

    public sealed class TextStyleTableRecord : SymbolTableRecord
    {
        public string FileName { get; set; } = "txt";
    }

    /// <summary>A block: model space, a paper space, or a named block; iterating it gives its live entities.</summary>
    public sealed class BlockTableRecord : SymbolTableRecord, IEnumerable<ObjectId>
    {
        public const string ModelSpace = "*Model_Space";
        public const string PaperSpace = "*Paper_Space";
        internal List<long> Ents = new List<long>();
        internal long LayoutH, DrawOrder;
        public Point3d Origin { get; set; }
        public ObjectId AppendEntity(Entity e)
        {
            Db.Touch(this);
            var id = Db.Add(e, H);
            Ents.Add(id.H);
            return id;
        }
        /// <summary>
        /// Both arguments are ignored, and only references inserting this block directly are
        /// returned. With directOnly false, the host API also reports nested references.
        /// </summary>
        public ObjectIdCollection GetBlockReferenceIds(bool directOnly, bool forceValidity) =>
            new ObjectIdCollection(Db.Objects.Values.OfType<BlockReference>().Where(r => r.Block == H && !r.Erased).Select(r => r.ObjectId).ToArray());
        public ObjectId DrawOrderTableId
        {
            get
            {
                if (DrawOrder == 0) { Db.Touch(this); DrawOrder = Db.Add(new DrawOrderTable(), H).H; }
                return new ObjectId(Db, DrawOrder);
            }
        }
        public IEnumerator<ObjectId> GetEnumerator() => Ents.Select(h => new ObjectId(Db, h)).Where(i => !i.IsErased).ToList().GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    /// <summary>A view of the drawing: where it looks from, at what, and how much it shows.</summary>
    public sealed class ViewTableRecord : SymbolTableRecord
    {
        public Vector3d ViewDirection { get; set; } = Vector3d.ZAxis;
        public Point3d Target { get; set; }
        public double ViewTwist { get; set; }
        public Point2d CenterPoint { get; set; }
        public double Width { get; set; } = 1;
        public double Height { get; set; } = 1;
    }

    /// <summary>The drawing order of a block's entities: those moved to the top are drawn last.</summary>
    public sealed class DrawOrderTable : DBObject
    {
        internal List<long> Top = new List<long>();
        public void MoveToTop(ObjectIdCollection ids)
        {
            Db?.Touch(this);
            foreach (var id in ids) { Top.Remove(id.H); Top.Add(id.H); }
        }
    }

    public struct DBDictionaryEntry
    {
        public string Key { get; }
        public ObjectId Value { get; }
        public DBDictionaryEntry(string key, ObjectId value) { Key = key; Value = value; }
    }

    /// <summary>A dictionary of named objects (keys compared without case).</summary>
    public class DBDictionary : DBObject, IEnumerable<DBDictionaryEntry>
    {
        internal List<string> Keys = new List<string>();
        internal List<long> Values = new List<long>();
        int Find(string key) => Keys.FindIndex(k => string.Equals(k, key, StringComparison.OrdinalIgnoreCase)) is int i && i >= 0 && !new ObjectId(Db, Values[i]).IsErased ? i : -1;
        public bool Contains(string key) => Find(key) >= 0;
        public int Count => Enumerable.Count(this);
        public ObjectId GetAt(string key) { var i = Find(key); if (i < 0) throw new RxException(ErrorStatus.KeyNotFound, key); return new ObjectId(Db, Values[i]); }
        public ObjectId SetAt(string key, DBObject value)
        {
            Db.Touch(this);
            if (value.Db == null) Db.Add(value, H);
            else { Db.Touch(value); value.Owner = H; }
            var i = Keys.FindIndex(k => string.Equals(k, key, StringComparison.OrdinalIgnoreCase));
            if (i >= 0) { if (Values[i] != value.H && Db.Objects.TryGetValue(Values[i], out var old) && !old.Erased) old.Erase(); Keys.RemoveAt(i); Values.RemoveAt(i); }
            Keys.Add(key); Values.Add(value.H);
            return value.ObjectId;
        }
        public void Remove(string key) { var i = Find(key); if (i < 0) throw new RxException(ErrorStatus.KeyNotFound, key); Db.Touch(this); Keys.RemoveAt(i); Values.RemoveAt(i); }
        public IEnumerator<DBDictionaryEntry> GetEnumerator() =>
            Keys.Select((k, i) => new DBDictionaryEntry(k, new ObjectId(Db, Values[i]))).Where(e => !e.Value.IsErased).ToList().GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    /// <summary>A record of typed values kept in a dictionary.</summary>
    public class Xrecord : DBObject
    {
        internal List<TypedValue> Values = new List<TypedValue>();
        public ResultBuffer Data
        {
            get => Values.Count == 0 ? null : new ResultBuffer(Values.ToArray());
            set { Db?.Touch(this); Values = new List<TypedValue>(value?.AsArray() ?? new TypedValue[0]); }
        }
    }

    public class Layout : DBObject
    {
        internal long Block;
        public string LayoutName { get; set; }
        /// <summary>Paper size in millimetres (ISO A1 landscape unless set).</summary>
        public Point2d PlotPaperSize { get; set; } = new Point2d(841, 594);
        public bool ModelType => Block != 0 && ((SymbolTableRecord)Db.Objects[Block]).name == BlockTableRecord.ModelSpace;
        public ObjectId BlockTableRecordId => Block == 0 ? ObjectId.Null : new ObjectId(Db, Block);
    }

    /// <summary>Creates and deletes layouts in the working database, each with its own paper space block.</summary>
    public sealed class LayoutManager
    {
        public static LayoutManager Current { get; } = new LayoutManager();
        public ObjectId CreateLayout(string name)
        {
            var db = HostApplicationServices.WorkingDatabase ?? throw new RxException(ErrorStatus.NoDatabase, "No working database");
            using (var t = db.TransactionManager.StartTransaction())
            {
                var dict = (DBDictionary)t.GetObject(db.LayoutDictionaryId, OpenMode.ForWrite);
                if (dict.Contains(name)) throw new RxException(ErrorStatus.DuplicateKey, name);
                var bt = (BlockTable)t.GetObject(db.BlockTableId, OpenMode.ForWrite);
                int n = 0; while (bt.Has(BlockTableRecord.PaperSpace + n)) n++;
                var b = new BlockTableRecord { Name = BlockTableRecord.PaperSpace + n };
                bt.Add(b);
                var l = new Layout { LayoutName = name, Block = b.H };
                b.LayoutH = dict.SetAt(name, l).H;
                t.Commit();
                return l.ObjectId;
            }
        }
        /// <summary>Deletes the layout and its paper space block.</summary>
        public void DeleteLayout(string name)
        {
            var db = HostApplicationServices.WorkingDatabase ?? throw new RxException(ErrorStatus.NoDatabase, "No working database");
            using (var t = db.TransactionManager.StartTransaction())
            {
                var dict = (DBDictionary)t.GetObject(db.LayoutDictionaryId, OpenMode.ForWrite);
                var l = (Layout)t.GetObject(dict.GetAt(name), OpenMode.ForWrite);
                dict.Remove(name); t.GetObject(l.BlockTableRecordId, OpenMode.ForWrite).Erase(); l.Erase();
                t.Commit();
            }
        }
    }

    public static class HostApplicationServices
    {
        static Database working;
        /// <summary>The database commands work on: the host sets it; a database made for a document becomes it.</summary>
        public static Database WorkingDatabase { get => working; set => working = value; }
    }
}
