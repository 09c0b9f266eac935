// Stand-in for GstarCAD 2025's .NET API (Gssoft.Gscad.DatabaseServices: ids, objects, transactions, XData),
// written for this project from its calls.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Gssoft.Gscad.Runtime;
using RxException = Gssoft.Gscad.Runtime.Exception;

namespace Gssoft.Gscad.DatabaseServices
{
    public enum OpenMode { ForRead = 0, ForWrite = 1 }

    public struct Handle
    {
        internal long Value { get; }
        public Handle(long value) { Value = value; }
        public override string ToString() => Value.ToString("X");
        public override bool Equals(object o) => o is Handle h && h.Value == Value;
        public override int GetHashCode() => Value.GetHashCode();
    }

    public struct ObjectId : System.IComparable<ObjectId>
    {
        internal readonly Database Db;
        internal readonly long H;
        internal ObjectId(Database db, long h) { Db = db; H = h; }
        public static ObjectId Null => default(ObjectId);
        public bool IsNull => Db == null;
        internal DBObject Target => Db != null && Db.Objects.TryGetValue(H, out var o) ? o : null;
        public bool IsErased => Target?.IsErased ?? !IsNull;
        public Handle Handle => new Handle(H);
        public Database Database => Db;
        public RXClass ObjectClass => RXClass.Of(Target?.GetType());
        public DBObject GetObject(OpenMode mode)
        {
            // With no open transaction this stub opens the object directly, while AutoCAD's
            // ObjectId.GetObject needs a top transaction and throws when there is none.
            var t = Db?.TransactionManager.TopTransaction;
            return t != null ? t.GetObject(this, mode) : Transaction.Open(this, mode, false, null);
        }
        public static bool operator ==(ObjectId a, ObjectId b) => a.Db == b.Db && a.H == b.H;
        public static bool operator !=(ObjectId a, ObjectId b) => !(a == b);
        public override bool Equals(object o) => o is ObjectId i && i == this;
        public override int GetHashCode() => H.GetHashCode();
        public override string ToString() => "(" + H + ")";
        /// <summary>Ids sort in the order their objects were made (by handle).</summary>
        public int CompareTo(ObjectId o) => H.CompareTo(o.H);
    }

    public class ObjectIdCollection : List<ObjectId>
    {
        public ObjectIdCollection(ObjectId[] ids) : base(ids) { }
    }

    /// <summary>Deep copies of object state: snapshots for rollback/undo, clones, restoring.</summary>
    static class ObjectState
    {
        static readonly MethodInfo Memberwise = typeof(object).GetMethod("MemberwiseClone", BindingFlags.Instance | BindingFlags.NonPublic);
        static readonly Dictionary<Type, FieldInfo[]> fields = new Dictionary<Type, FieldInfo[]>();
        internal static FieldInfo[] Fields(Type t)
        {
            lock (fields) if (fields.TryGetValue(t, out var r)) return r;
            var l = new List<FieldInfo>();
            for (var b = t; b != null && b != typeof(object); b = b.BaseType)
                l.AddRange(b.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly).Where(f => !f.IsNotSerialized));
            lock (fields) return fields[t] = l.ToArray();
        }
        internal static bool Plain(Type t) => t.IsPrimitive || t.IsEnum || t == typeof(string) || t == typeof(decimal) || t == typeof(DateTime);
        static readonly Dictionary<Type, bool> flat = new Dictionary<Type, bool>();
        /// <summary>A value type holding no references: copying it copies it whole.</summary>
        static bool Flat(Type t)
        {
            if (Plain(t)) return true;
            if (!t.IsValueType) return false;
            lock (flat) if (flat.TryGetValue(t, out var r)) return r;
            var v = t == typeof(ObjectId) || t == typeof(TypedValue) || Fields(t).All(f => f.FieldType != t && Flat(f.FieldType));
            lock (flat) flat[t] = v;
            return v;
        }
        internal static object Copy(object v)
        {
            if (v == null || v is Database || v is Delegate || v is Colors.Color || Flat(v.GetType())) return v;
            if (v is Array a) { var r = (Array)a.Clone(); for (int i = 0; i < r.Length; i++) r.SetValue(Copy(a.GetValue(i)), i); return r; }
            if (v is IList l) { var r = (IList)Activator.CreateInstance(v.GetType()); foreach (var x in l) r.Add(Copy(x)); return r; }
            var c = Memberwise.Invoke(v, null);
            CopyInto(v, c);
            return c;
        }
        /// <summary>Whether two objects hold equal state, field by field.</summary>
        internal static bool Same(object a, object b)
        {
            if (a == null || b == null || a is Database || a is Delegate) return ReferenceEquals(a, b);
            var t = a.GetType();
            if (t != b.GetType()) return false;
            if (Plain(t) || t == typeof(ObjectId)) return a.Equals(b);
            if (a is IList x) { var y = (IList)b; return x.Count == y.Count && Enumerable.Range(0, x.Count).All(i => Same(x[i], y[i])); }
            return Fields(t).All(f => Same(f.GetValue(a), f.GetValue(b)));
        }
        /// <summary>Copies every field of <paramref name="from"/> (deeply) into <paramref name="to"/>.</summary>
        internal static void CopyInto(object from, object to)
        {
            foreach (var f in Fields(from.GetType())) f.SetValue(to, Copy(f.GetValue(from)));
        }
    }

    public abstract class DBObject : GraphicsInterface.Drawable
    {
        [NonSerialized] internal Database Db;
        internal long H;
        internal long Owner;
        internal bool Erased;
        internal long ExtDict;
        internal List<TypedValue> Xd = new List<TypedValue>();
        [NonSerialized] internal bool Write;

        public ObjectId ObjectId => Db == null ? ObjectId.Null : new ObjectId(Db, H);
        public override ObjectId Id => ObjectId;
        public Handle Handle => new Handle(H);
        public Database Database => Db;
        public bool IsErased => Erased;
        public bool IsWriteEnabled => Write;
        public bool IsNewObject => Db != null && Db.TransactionManager.Stack.Any(t => t.Before.TryGetValue(this, out var s) && s.Erased);
        public ObjectId ExtensionDictionary => ExtDict == 0 ? ObjectId.Null : new ObjectId(Db, ExtDict);

        public void UpgradeOpen() { Db?.Touch(this); Write = true; }
        public void Erase() => Erase(true);
        public void Erase(bool erasing)
        {
            if (erasing == Erased) return;
            Db?.Touch(this);
            Erased = erasing;
            if (ExtDict != 0 && Db.Objects.TryGetValue(ExtDict, out var d)) d.Erase(erasing);
        }
        public void CreateExtensionDictionary()
        {
            if (ExtDict != 0 || Db == null) return;
            Db.Touch(this);
            var d = new DBDictionary();
            ExtDict = Db.Add(d, H).H;
        }

        /// <summary>XData: all groups when read; setting replaces only the groups of the applications it names.</summary>
        public ResultBuffer XData
        {
            get => Xd.Count == 0 ? null : new ResultBuffer(Xd.ToArray());
            set
            {
                // This stub does not check that the object is open for write or that each named
                // application is registered, while AutoCAD throws in both cases.
                Db?.Touch(this);
                foreach (var g in Groups(value?.AsArray() ?? new TypedValue[0]))
                {
                    var old = Groups(Xd.ToArray()).FirstOrDefault(o => Same(o[0], g[0]));
                    int at = old == null ? Xd.Count : Xd.IndexOf(old[0]);
                    if (old != null) Xd.RemoveRange(at, old.Count);
                    if (g.Count > 1) Xd.InsertRange(at, g);
                }
            }
        }
        public ResultBuffer GetXDataForApplication(string app)
        {
            var g = Groups(Xd.ToArray()).FirstOrDefault(o => Same(o[0], new TypedValue(1001, app)));
            return g == null ? null : new ResultBuffer(g.ToArray());
        }
        static bool Same(TypedValue a, TypedValue b) => string.Equals(Convert.ToString(a.Value), Convert.ToString(b.Value), StringComparison.OrdinalIgnoreCase);
        static List<List<TypedValue>> Groups(TypedValue[] v)
        {
            var r = new List<List<TypedValue>>();
            foreach (var x in v) if (x.TypeCode == 1001) r.Add(new List<TypedValue> { x }); else if (r.Count > 0) r[r.Count - 1].Add(x);
            return r;
        }

        /// <summary>A detached deep copy of this object's state.</summary>
        internal DBObject Snapshot() => (DBObject)ObjectState.Copy(this);
        internal void Restore(DBObject snap) { var db = Db; ObjectState.CopyInto(snap, this); Db = db; }
        public virtual DBObject Clone()
        {
            var c = Snapshot(); c.Db = null; c.H = 0; c.Owner = 0; c.ExtDict = 0; c.Erased = false;
            return c;
        }
        /// <summary>Called once the object is resident, to make the objects it owns.</summary>
        internal virtual void Added() { }
        public override void Dispose() { }
    }

    public enum DxfCode { Start = 0 }

    public struct TypedValue
    {
        /// <summary>
        /// TypeCode is internal in this stub, while the real TypedValue exposes it publicly.
        /// </summary>
        internal short TypeCode { get; }
        public object Value { get; }
        public TypedValue(int typeCode, object value) { TypeCode = (short)typeCode; Value = value; }
    }

    public sealed class ResultBuffer : IDisposable
    {
        readonly List<TypedValue> items = new List<TypedValue>();
        public ResultBuffer(params TypedValue[] values) { items.AddRange(values); }
        public TypedValue[] AsArray() => items.ToArray();
        public void Dispose() { }
    }

    public class TransactionManager
    {
        internal readonly Database Db;
        internal readonly List<Transaction> Stack = new List<Transaction>();
        internal TransactionManager(Database db) { Db = db; }
        public Transaction StartTransaction() { var t = new Transaction(this); Stack.Add(t); return t; }
        public Transaction TopTransaction => Stack.LastOrDefault();
        /// <summary>
        /// Does nothing in this stub because nothing is drawn, while the real call queues graphics
        /// updates for the changed objects.
        /// </summary>
        public virtual void QueueForGraphicsFlush() { }
    }

    /// <summary>Remembers the state of each object it opened; commit keeps the changes, abort or
    /// dispose without commit puts every such object back.</summary>
    public class Transaction : IDisposable
    {
        readonly TransactionManager tm;
        internal readonly Dictionary<DBObject, DBObject> Before = new Dictionary<DBObject, DBObject>();
        bool done;
        internal Transaction(TransactionManager tm) { this.tm = tm; }

        public DBObject GetObject(ObjectId id, OpenMode mode) => GetObject(id, mode, false);
        public DBObject GetObject(ObjectId id, OpenMode mode, bool openErased) => Open(id, mode, openErased, this);

        internal static DBObject Open(ObjectId id, OpenMode mode, bool openErased, Transaction t)
        {
            if (id.IsNull) throw new RxException(ErrorStatus.NullObjectId);
            var o = id.Target ?? throw new RxException(ErrorStatus.KeyNotFound);
            if (o.Erased && !openErased) throw new RxException(ErrorStatus.WasErased);
            t?.Remember(o);
            o.Write = mode == OpenMode.ForWrite;
            return o;
        }
        internal void Remember(DBObject o) { if (!Before.ContainsKey(o)) Before[o] = o.Snapshot(); }

        public void AddNewlyCreatedDBObject(DBObject o, bool add)
        {
            if (o.Db == null) return;
            if (!add) { o.Erased = true; return; }
            if (!Before.ContainsKey(o)) { var s = o.Snapshot(); s.Erased = true; Before[o] = s; }
        }

        public void Commit()
        {
            if (done) return;
            done = true; tm.Stack.Remove(this);
            var outer = tm.TopTransaction;
            if (outer != null) { foreach (var kv in Before) if (!outer.Before.ContainsKey(kv.Key)) outer.Before[kv.Key] = kv.Value; }
            else tm.Db.Committed(Before);
        }
        /// <summary>
        /// Abort is internal in this stub and is reached through Dispose, while the real
        /// Transaction has a public Abort.
        /// </summary>
        internal void Abort()
        {
            if (done) return;
            done = true; tm.Stack.Remove(this);
            foreach (var kv in Before) kv.Key.Restore(kv.Value);
        }
        public void Dispose() => Abort();
    }
}
