// Tests of the GstarCAD stand-in's database: commit, rollback and its drawing file.
using System.IO;
using System.Linq;
using Gssoft.Gscad.DatabaseServices;
using Gssoft.Gscad.Geometry;
using Xunit;

public class StandInDatabaseTests
{
    static BlockTableRecord Model(Transaction t, Database db) =>
        (BlockTableRecord)t.GetObject(((BlockTable)t.GetObject(db.BlockTableId, OpenMode.ForRead))[BlockTableRecord.ModelSpace], OpenMode.ForWrite);

    static ObjectId AddLine(Transaction t, Database db, double x)
    {
        var l = new Line(Point3d.Origin, new Point3d(x, 0, 0));
        var id = Model(t, db).AppendEntity(l); t.AddNewlyCreatedDBObject(l, true);
        return id;
    }

    [Fact]
    public void CommitKeepsChangesAndDisposeWithoutCommitRollsThemBack()
    {
        var db = new Database(true, true); ObjectId kept, erased;
        using (var t = db.TransactionManager.StartTransaction()) { kept = AddLine(t, db, 10); erased = AddLine(t, db, 20); t.Commit(); }
        using (var t = db.TransactionManager.StartTransaction())
        {
            ((Line)t.GetObject(kept, OpenMode.ForWrite)).EndPoint = new Point3d(99, 0, 0);
            t.GetObject(erased, OpenMode.ForWrite).Erase();
            AddLine(t, db, 30);
            using (var inner = db.TransactionManager.StartTransaction()) { AddLine(inner, db, 40); inner.Commit(); }
            using (var inner = db.TransactionManager.StartTransaction()) { ((Line)inner.GetObject(kept, OpenMode.ForWrite)).StartPoint = new Point3d(5, 5, 0); }
            Assert.Equal(Point3d.Origin, ((Line)t.GetObject(kept, OpenMode.ForRead)).StartPoint);
            Assert.Equal(3, Model(t, db).Cast<ObjectId>().Count());
        }
        using (var t = db.TransactionManager.StartTransaction())
        {
            Assert.Equal(new[] { kept, erased }, Model(t, db).Cast<ObjectId>());
            Assert.Equal(new Point3d(10, 0, 0), ((Line)t.GetObject(kept, OpenMode.ForRead)).EndPoint);
        }
    }

    [Fact]
    public void SaveAsAndReadDwgFileKeepEntitiesLayersXDataAndRecords()
    {
        var path = Path.Combine(Path.GetTempPath(), "standin-" + System.Guid.NewGuid() + ".dwg");
        Handle line;
        using (var db = new Database(true, true))
        {
            using (var t = db.TransactionManager.StartTransaction())
            {
                var layers = (LayerTable)t.GetObject(db.LayerTableId, OpenMode.ForWrite);
                var layer = new LayerTableRecord { Name = "SB_VERI" }; layers.Add(layer); t.AddNewlyCreatedDBObject(layer, true);
                var id = AddLine(t, db, 10); var l = (Line)t.GetObject(id, OpenMode.ForWrite); line = l.Handle;
                l.Layer = "SB_VERI";
                l.XData = new ResultBuffer(new TypedValue(1001, "SEBEKE"), new TypedValue(1000, "P"), new TypedValue(1000, "1"));
                l.CreateExtensionDictionary();
                var ext = (DBDictionary)t.GetObject(l.ExtensionDictionary, OpenMode.ForWrite);
                var rec = new Xrecord { Data = new ResultBuffer(new TypedValue(1, "a"), new TypedValue(1, "b")) };
                ext.SetAt("LIST", rec); t.AddNewlyCreatedDBObject(rec, true);
                var nod = (DBDictionary)t.GetObject(db.NamedObjectsDictionaryId, OpenMode.ForWrite);
                var schema = new Xrecord { Data = new ResultBuffer(new TypedValue(1, "12")) };
                nod.SetAt("BSH_SCHEMA", schema); t.AddNewlyCreatedDBObject(schema, true);
                t.Commit();
            }
            db.SaveAs(path, DwgVersion.Current);
        }
        using (var db = new Database(false, true))
        {
            db.ReadDwgFile(path, FileOpenMode.OpenForReadAndAllShare, true, "");
            using (var t = db.TransactionManager.StartTransaction())
            {
                var l = (Line)t.GetObject(db.GetObjectId(false, line, 0), OpenMode.ForRead);
                Assert.Equal(new Point3d(10, 0, 0), l.EndPoint);
                Assert.True(((LayerTable)t.GetObject(db.LayerTableId, OpenMode.ForRead)).Has("SB_VERI"));
                Assert.Equal("SB_VERI", l.Layer);
                Assert.Equal(new object[] { "SEBEKE", "P", "1" }, l.GetXDataForApplication("SEBEKE").AsArray().Select(v => v.Value));
                var ext = (DBDictionary)t.GetObject(l.ExtensionDictionary, OpenMode.ForRead);
                Assert.Equal(new object[] { "a", "b" }, ((Xrecord)t.GetObject(ext.GetAt("LIST"), OpenMode.ForRead)).Data.AsArray().Select(v => v.Value));
                var nod = (DBDictionary)t.GetObject(db.NamedObjectsDictionaryId, OpenMode.ForRead);
                Assert.Equal("12", ((Xrecord)t.GetObject(nod.GetAt("BSH_SCHEMA"), OpenMode.ForRead)).Data.AsArray()[0].Value);
                Assert.Single(Model(t, db).Cast<ObjectId>());
            }
        }
        File.Delete(path);
    }
}
