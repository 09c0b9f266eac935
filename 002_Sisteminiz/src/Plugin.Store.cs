/*
 * Keeps the network's data on drawing entities as XData string lists under AppName, and provides
 * the table helpers that writes depend on. Put registers the application, tags the entity with the
 * active system through TagSystem and then replaces its AppName list. Data reads that list back
 * without the leading app-name entry, and only for entities of the active system. F and Num make a
 * round trip for numbers, and Setup prepares the registered applications, the SB_VERI layer and
 * the schema before a transaction writes.
 */
using System;
using System.Globalization;
using System.Linq;
using Gssoft.Gscad.DatabaseServices;
using Gssoft.Gscad.Runtime;

namespace Sebeke
{
    // How the network lives in the drawing: string lists as XData of AppName on entities.
    public partial class Plugin : IExtensionApplication
    {
        /// <summary>
        /// The "R" format with the invariant culture gives a text that Num parses back to the same
        /// double.
        /// </summary>
        static string F(double v) { return v.ToString("R", CultureInfo.InvariantCulture); }
        /// <summary>
        /// Accepts a comma decimal separator, so " 1,5 " reads as 1.5; non-numeric text throws.
        /// </summary>
        static double Num(string s) { return double.Parse(s.Trim().Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture); }
        static string Norm(string s) { return (s ?? "").Trim().ToUpperInvariant(); }

        // The entity's own string list, or null when it has none or belongs to the other (inactive) system.
        static string[] Data(Entity e)
        {
            if (e == null || !InSystem(e)) return null;
            // Skip(1) drops the 1001 app-name entry, leaving only the values Put wrote.
            using (ResultBuffer buffer = e.GetXDataForApplication(AppName))
                return buffer == null ? null : buffer.AsArray().Skip(1).Select(v => Convert.ToString(v.Value, CultureInfo.InvariantCulture)).ToArray();
        }
        static void Put(Entity e, params string[] values)
        {
            Transaction t = e.Database == null ? null : e.Database.TransactionManager.TopTransaction;
            if (t != null) RegisterApp(t, e.Database, AppName);
            if (!e.IsWriteEnabled) e.UpgradeOpen();
            // TagSystem runs before the list is written, so an entity of the other system throws
            // before its network data changes.
            TagSystem(e);
            // A null value is stored as an empty string.
            using (var buffer = new ResultBuffer(new[] { new TypedValue(1001, AppName) }.Concat(values.Select(v => new TypedValue(1000, v ?? ""))).ToArray())) e.XData = buffer;
        }
        static void RegisterApp(Transaction t, Database db, string name)
        {
            var apps = (RegAppTable)t.GetObject(db.RegAppTableId, OpenMode.ForRead);
            if (apps.Has(name)) return;
            apps.UpgradeOpen(); var record = new RegAppTableRecord { Name = name }; apps.Add(record); t.AddNewlyCreatedDBObject(record, true);
        }
        static BlockTableRecord Space(Transaction t, Database db)
        {
            var bt = (BlockTable)t.GetObject(db.BlockTableId, OpenMode.ForRead);
            return (BlockTableRecord)t.GetObject(bt[BlockTableRecord.ModelSpace], OpenMode.ForWrite);
        }
        // Appends the entity on the layer (made when missing); drawn during a render, it carries its owner.
        static ObjectId Add(Transaction t, BlockTableRecord b, Entity e, string layer)
        {
            if (!b.IsWriteEnabled) b.UpgradeOpen();
            ObjectId id = b.AppendEntity(e); t.AddNewlyCreatedDBObject(e, true);
            if (!string.IsNullOrEmpty(layer)) { Layer(t, b.Database, layer); e.Layer = layer; }
            if (renderOwner != null)
            {
                RegisterOwner(t, b.Database);
                using (var buffer = new ResultBuffer(new TypedValue(1001, OwnerApp), new TypedValue(1000, renderOwner))) e.XData = buffer;
            }
            return id;
        }
        static void Layer(Transaction t, Database db, string name)
        {
            var layers = (LayerTable)t.GetObject(db.LayerTableId, OpenMode.ForRead);
            if (layers.Has(name)) return;
            // SB_VERI, the layer of the hidden data markers, is made non-plottable; other new
            // layers keep the default.
            layers.UpgradeOpen(); var record = new LayerTableRecord { Name = name, IsPlottable = name != "SB_VERI" }; layers.Add(record); t.AddNewlyCreatedDBObject(record, true);
        }
        static void Setup(Transaction t, Database db)
        {
            RegisterApp(t, db, AppName); RegisterSystem(t, db); RegisterOwner(t, db);
            Layer(t, db, "SB_VERI"); Schema(t, db);
        }
    }
}
