// Tests of the GstarCAD stand-in's host: a script on its command line through the built-in commands.
using System.IO;
using System.Linq;
using Gcad;
using Gssoft.Gscad.DatabaseServices;
using Gssoft.Gscad.Geometry;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class HostTests
{
    static ObjectId[] Lines(Database db)
    {
        using (var t = db.TransactionManager.StartTransaction())
            return ((BlockTableRecord)t.GetObject(((BlockTable)t.GetObject(db.BlockTableId, OpenMode.ForRead))[BlockTableRecord.ModelSpace], OpenMode.ForRead))
                .Cast<ObjectId>().Where(i => !i.IsErased).ToArray();
    }

    [Fact]
    public void ScriptSavesErasesUndoesRedoesAndReopens()
    {
        string path = Path.Combine(Path.GetTempPath(), "host-" + System.Guid.NewGuid() + ".dwg");
        using (var host = new Host())
        {
            using (var t = host.Database.TransactionManager.StartTransaction())
            {
                var ms = (BlockTableRecord)t.GetObject(((BlockTable)t.GetObject(host.Database.BlockTableId, OpenMode.ForRead))[BlockTableRecord.ModelSpace], OpenMode.ForWrite);
                var l = new Line(Point3d.Origin, new Point3d(10, 0, 0)); ms.AppendEntity(l); t.AddNewlyCreatedDBObject(l, true); t.Commit();
            }
            host.Run("SAVEAS " + path + "\n_.ERASE\n5,0.5\n\n");
            Assert.Empty(Lines(host.Database));
            host.Run("U");
            Assert.Single(Lines(host.Database));
            host.Run("._REDO\nLIST\n\n");
            Assert.Empty(Lines(host.Database));
            string listed = host.Run("OPEN " + path + "\nLIST\n\n");
            Assert.Single(Lines(host.Database));
            Assert.Contains("To: 10,0,0", listed);
        }
        File.Delete(path);
    }
}
