// Stand-in for GstarCAD 2025's .NET API (Gssoft.Gscad.DatabaseServices.Database), written for this project
// from its calls: an in-memory drawing, its per-command undo history and its own XML file format.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml;
using System.Xml.Linq;
using Gssoft.Gscad.Runtime;

namespace Gssoft.Gscad.DatabaseServices
{
    public enum DwgVersion { Current, Newest, AC1027, AC1032 }
    public enum FileOpenMode { OpenForReadAndAllShare }

    public class Database : IDisposable
    {
        [NonSerialized] internal Dictionary<long, DBObject> Objects = new Dictionary<long, DBObject>();
        [NonSerialized] readonly TransactionManager tm;
        internal long Next = 1;
        internal long BlockTbl, LayerTbl, StyleTbl, RegAppTbl, Nod, LayoutDict;

        public Database(bool buildDefaultDrawing, bool noDocument)
        {
            tm = new TransactionManager(this);
            if (buildDefaultDrawing) Build();
            if (!noDocument) HostApplicationServices.WorkingDatabase = this;
        }
        public TransactionManager TransactionManager => tm;

        ObjectId Id(long h) => h == 0 ? ObjectId.Null : new ObjectId(this, h);
        public ObjectId BlockTableId => Id(BlockTbl);
        public ObjectId LayerTableId => Id(LayerTbl);
        public ObjectId TextStyleTableId => Id(StyleTbl);
        public ObjectId RegAppTableId => Id(RegAppTbl);
        public ObjectId NamedObjectsDictionaryId => Id(Nod);
        public ObjectId LayoutDictionaryId => Id(LayoutDict);

        SymbolTable Table(long h) => (SymbolTable)Objects[h];

        /// <summary>The objects of an empty drawing: symbol tables, model and paper space with their layouts.</summary>
        void Build()
        {
            BlockTbl = Add(new BlockTable(), 0).H; LayerTbl = Add(new LayerTable(), 0).H; StyleTbl = Add(new TextStyleTable(), 0).H;
            RegAppTbl = Add(new RegAppTable(), 0).H;
            Nod = Add(new DBDictionary(), 0).H;
            var nod = (DBDictionary)Objects[Nod];
            LayoutDict = nod.SetAt("ACAD_LAYOUT", new DBDictionary()).H;
            Table(LayerTbl).Add(new LayerTableRecord { Name = "0" });
            Table(StyleTbl).Add(new TextStyleTableRecord { Name = "Standard" });
            Table(RegAppTbl).Add(new RegAppTableRecord { Name = "ACAD" });
            foreach (var (block, layout) in new[] { (BlockTableRecord.ModelSpace, "Model"), (BlockTableRecord.PaperSpace, "Layout1") })
            {
                var b = Table(BlockTbl).Add(new BlockTableRecord { Name = block });
                var l = new Layout { LayoutName = layout, Block = b.H };
                ((BlockTableRecord)Objects[b.H]).LayoutH = ((DBDictionary)Objects[LayoutDict]).SetAt(layout, l).H;
            }
        }

        /// <summary>Makes <paramref name="o"/> resident with a new handle; the open transaction rolls it back unless committed.</summary>
        internal ObjectId Add(DBObject o, long owner)
        {
            if (o.Db != null) throw new Runtime.Exception(ErrorStatus.InvalidInput, "Object already in a database");
            o.Db = this; o.H = Next++; o.Owner = owner; o.Write = true;
            Objects[o.H] = o;
            tm.TopTransaction?.AddNewlyCreatedDBObject(o, true);
            o.Added();
            return o.ObjectId;
        }
        internal void Touch(DBObject o) => tm.TopTransaction?.Remember(o);

        /// <summary>
        /// createIfNotFound and reserved are ignored, so an unknown handle always throws
        /// KeyNotFound in this stub. In AutoCAD, createIfNotFound decides whether an id is made for
        /// an unknown handle.
        /// </summary>
        public ObjectId GetObjectId(bool createIfNotFound, Handle handle, int reserved)
        {
            if (Objects.ContainsKey(handle.Value)) return Id(handle.Value);
            throw new Runtime.Exception(ErrorStatus.KeyNotFound, "Unknown handle " + handle);
        }

        // ---- per-command undo history (the host's U / REDO): a step holds the objects a command changed ----
        [NonSerialized] Dictionary<DBObject, DBObject> command;
        [NonSerialized] readonly Stack<List<(DBObject obj, DBObject before, DBObject after)>> undo = new Stack<List<(DBObject, DBObject, DBObject)>>(), redo = new Stack<List<(DBObject, DBObject, DBObject)>>();
        internal void Committed(Dictionary<DBObject, DBObject> before)
        {
            if (command != null) foreach (var kv in before) if (!command.ContainsKey(kv.Key)) command[kv.Key] = kv.Value;
        }
        internal void BeginCommand() => command = new Dictionary<DBObject, DBObject>();
        internal void EndCommand()
        {
            if (command == null) return;
            var step = command.Where(kv => !ObjectState.Same(kv.Value, kv.Key)).Select(kv => (kv.Key, kv.Value, kv.Key.Snapshot())).ToList();
            command = null;
            if (step.Count == 0) return;
            undo.Push(step); redo.Clear();
        }
        internal bool Undo() => Step(undo, redo, true);
        internal bool Redo() => Step(redo, undo, false);
        static bool Step(Stack<List<(DBObject obj, DBObject before, DBObject after)>> from, Stack<List<(DBObject, DBObject, DBObject)>> to, bool back)
        {
            if (from.Count == 0) return false;
            var step = from.Pop();
            foreach (var s in step) s.obj.Restore(back ? s.before : s.after);
            to.Push(step);
            return true;
        }

        // ---- the stand-in's drawing file: XML, every resident object with all its fields ----
        public void SaveAs(string fileName, DwgVersion version)
        {
            // Writes this stub's own XML rather than a DWG file, and the version argument is
            // ignored.
            var root = new XElement("drawing");
            DrawingFile.Fields(root, this);
            foreach (var o in Objects.Values.Where(o => !o.Erased))
            { var e = new XElement("o", new XAttribute("t", o.GetType().FullName)); DrawingFile.Fields(e, o); root.Add(e); }
            using (var w = XmlWriter.Create(fileName, new XmlWriterSettings { Indent = true, NewLineHandling = NewLineHandling.Entitize }))
                root.Save(w);
        }

        /// <summary>
        /// Reads only the XML that SaveAs writes, not DWG, and ignores the open mode, code-page
        /// flag and password. Existing objects are dropped before the file's objects are loaded.
        /// </summary>
        public void ReadDwgFile(string fileName, FileOpenMode mode, bool allowCPConversion, string password)
        {
            XElement root;
            try { root = XElement.Load(fileName); }
            catch (System.Exception ex) when (ex is IOException || ex is XmlException || ex is UnauthorizedAccessException)
            { throw new Runtime.Exception(File.Exists(fileName) ? ErrorStatus.BadDwgFile : ErrorStatus.FileNotFound, ex.Message); }
            Objects.Clear();
            DrawingFile.Fill(root, this, this);
            foreach (var e in root.Elements("o"))
            {
                var o = (DBObject)Activator.CreateInstance(DrawingFile.TypeOf((string)e.Attribute("t")), true);
                DrawingFile.Fill(e, o, this);
                o.Db = this;
                Objects[o.H] = o;
            }
        }
        /// <summary>
        /// Empty in this stub, while AutoCAD's CloseInput finishes reading every object into the
        /// database and can release the file.
        /// </summary>
        public void CloseInput(bool closeFile) { }
        public void Dispose() { }
    }

    /// <summary>Writes and reads object fields as XML elements (plain values as attributes, ids as handles).</summary>
    static class DrawingFile
    {
        static readonly CultureInfo C = CultureInfo.InvariantCulture;
        internal static Type TypeOf(string name) => typeof(DrawingFile).Assembly.GetType(name) ?? Type.GetType(name, true);
        /// <summary>A field's name, an auto-property's backing field named after its property.</summary>
        static string Name(System.Reflection.FieldInfo f) => f.Name.StartsWith("<") ? f.Name.Substring(1, f.Name.IndexOf('>') - 1) : f.Name;
        internal static void Fields(XElement e, object o)
        {
            foreach (var f in ObjectState.Fields(o.GetType()))
            { var v = f.GetValue(o); if (v != null && !(v is Delegate)) e.Add(Value(new XElement("f", new XAttribute("n", Name(f))), f.FieldType, v)); }
        }
        static XElement Value(XElement e, Type declared, object v)
        {
            var t = v.GetType();
            if (t != declared) e.Add(new XAttribute("t", t.Assembly == typeof(DrawingFile).Assembly ? t.FullName : t.AssemblyQualifiedName));
            if (v is ObjectId id) e.Add(new XAttribute("v", id.H));
            else if (v is double d) e.Add(new XAttribute("v", d.ToString("R", C)));
            else if (ObjectState.Plain(t)) e.Add(new XAttribute("v", Convert.ToString(v, C)));
            else if (v is System.Collections.IList l)
            {
                var it = t.IsArray ? t.GetElementType() : t.GetGenericArguments().FirstOrDefault() ?? typeof(object);
                foreach (var x in l) e.Add(x == null ? new XElement("i", new XAttribute("nil", 1)) : Value(new XElement("i"), it, x));
            }
            else Fields(e, v);
            return e;
        }
        internal static void Fill(XElement e, object o, Database db)
        {
            var fs = ObjectState.Fields(o.GetType()).ToDictionary(Name);
            foreach (var x in e.Elements("f"))
                if (fs.TryGetValue((string)x.Attribute("n"), out var f)) f.SetValue(o, Read(x, f.FieldType, db));
        }
        static object Read(XElement e, Type declared, Database db)
        {
            var ta = (string)e.Attribute("t");
            var t = ta == null ? declared : TypeOf(ta);
            var v = (string)e.Attribute("v");
            if (t == typeof(ObjectId)) { var h = long.Parse(v, C); return h == 0 ? ObjectId.Null : new ObjectId(db, h); }
            if (t.IsEnum) return Enum.Parse(t, v);
            if (ObjectState.Plain(t)) return Convert.ChangeType(v, t, C);
            if (t.IsArray)
            {
                var items = e.Elements("i").ToList(); var a = Array.CreateInstance(t.GetElementType(), items.Count);
                for (int i = 0; i < items.Count; i++) a.SetValue(Item(items[i], t.GetElementType(), db), i);
                return a;
            }
            var o = Activator.CreateInstance(t, true);
            if (o is System.Collections.IList l)
            {
                var it = t.GetGenericArguments().FirstOrDefault() ?? typeof(object);
                foreach (var i in e.Elements("i")) l.Add(Item(i, it, db));
            }
            else Fill(e, o, db);
            return o;
        }
        static object Item(XElement i, Type t, Database db) => i.Attribute("nil") != null ? null : Read(i, t, db);
    }
}
