/*
 * SBTESTV9 runs SBTESTV8 first, then in one transaction checks parcel nodes drawn as square
 * blocks. It covers clearances at the square edge, rotation and moves, tying the root level to a
 * network node, and turning a square polyline node back into a block. It also checks text height
 * and collisions, stable label placement, and drop hatches. Log appends single-line entries to a
 * daily file, and Closing drops per-document handlers and caches. ReadRaw and WriteRaw keep string
 * lists as text Xrecords in the named objects dictionary. Schema gates the stored data version,
 * and Hash returns SHA-256 hex.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using GssoftDatabase = Gssoft.Gscad.DatabaseServices.Database;
using GssoftTransaction = Gssoft.Gscad.DatabaseServices.Transaction;
using Gssoft.Gscad.ApplicationServices;
using Gssoft.Gscad.DatabaseServices;
using Gssoft.Gscad.Geometry;
using Gssoft.Gscad.Runtime;
using Exception = System.Exception;
namespace Sebeke
{
    public partial class Plugin : IExtensionApplication
    {
        [CommandMethod("SBTESTV9")]
        public void TestV9()
        {
            if (!RequireLicense()) return;
            // TestV8, and through it TestV7, runs first on the same drawing; their results do not
            // enter the list created below.
            TestV8();
            List<string> failures = new List<string>();
            try
            {
                using (GssoftTransaction t = Doc.Database.TransactionManager.StartTransaction())
                {
                    // Setup and the layer calls run before any entity is made, so the layers used
                    // below already exist.
                    Setup(t, Doc.Database);
                    ReferenceLayers(t, Doc.Database);
                    ParcelLayers(t);
                    BlockTableRecord space = Space(t, Doc.Database);
                    StoreSetting(t, space, "STYLE", new[] { "500", "ILBANK", "v9 test", "1" });
                    // labelOffsets is cleared so that placements left by the earlier tests do not
                    // shift this run's labels.
                    labelOffsets.Clear();
                    Model m = new Model();
                    Node n = NewNode(t, space, m, new Point3d(2000, 2000, 0), 103, 3);
                    ParcelModel pm = new ParcelModel();
                    ParcelGroup group = CreateParcelGroup(t, space, pm, "T");
                    // The parcel is drawn in reverse from a node at level 99, with slope
                    // denominator 200.
                    var options = new ParcelOptions { Reverse = true, StartZ = 99, Denom = 200 };

                    var root = CreateParcelNode(t, space, pm, m, group.Key, n.P, 99, null, options);
                    ParcelNode previous = root;
                    // A 5-unit segment runs east, then a 4-unit segment runs north from the
                    // corner, giving an L-shaped parcel with two edges.
                    ParcelSegment(t, space, pm, m, ref previous,
                        n.P + new Vector3d(5, 0, 0), options);
                    ParcelNode corner = previous;
                    ParcelSegment(t, space, pm, m, ref previous, n.P + new Vector3d(5, 4, 0), options);
                    RenderParcels(t, space);
                    ParcelModel image = ReadParcels(t, space);
                    AssertTest(image.Nodes.All(x =>
                        t.GetObject(x.Id, OpenMode.ForRead) is BlockReference),
                        "Parsel bacaları merkez tutamaklı blok", failures);
                    // For each edge, the line must start exactly ParcelClearance from its start
                    // node along the edge direction. The arrow tip must stop at the same kind of
                    // clearance from the end node, so both meet the square outline rather than the
                    // centre.
                    foreach (var edge in image.Edges)
                    {
                        ParcelNode start = image.Nodes.First(x => x.Key == edge.Start);
                        ParcelNode end = image.Nodes.First(x => x.Key == edge.End);
                        Vector3d direction = (end.P - start.P).GetNormal();
                        Line boundaryLine = (Line)t.GetObject(edge.Id, OpenMode.ForRead);
                        Polyline flow = image.Labels.Select(x => t.GetObject(x, OpenMode.ForRead))
                            .OfType<Polyline>().First(x => Data(x)[1] == "ARROW" && Data(x)[2] == edge.Key);
                        AssertTest(Math.Abs(boundaryLine.StartPoint.DistanceTo(start.P) -
                            ParcelClearance(t, start, direction, null)) < 1e-8,
                            "Bacadan çıkan çizgi kare sınırında başlar", failures);
                        AssertTest(Math.Abs(flow.GetPoint3dAt(0).DistanceTo(end.P) -
                            ParcelClearance(t, end, direction, null)) < 1e-8,
                            "Akış oku ucu kare baca sınırına değer", failures);
                    }
                    // Turning the 0.8 square by 45 degrees puts a corner on the x axis. The
                    // half-diagonal is 0.4 × √2 = √0.32 ≈ 0.566, longer than the 0.4 to an
                    // unrotated side.
                    BlockReference cornerBlock = (BlockReference)t.GetObject(corner.Id, OpenMode.ForWrite);
                    cornerBlock.Rotation = Math.PI / 4.0;
                    AssertTest(Math.Abs(ParcelClearance(t, corner, Vector3d.XAxis, null) -
                        Math.Sqrt(0.32)) < 1e-8,
                        "Döndürülmüş karede gerçek kenar kesişimi", failures);
                    // Only the block position moves; ReadParcels must take the node point from the
                    // block, not from the stored coordinates.
                    Point3d moved = corner.P + new Vector3d(1, 2, 0);
                    cornerBlock.Position = moved;
                    ParcelModel movedImage = ReadParcels(t, space);
                    ParcelNode moveResult = movedImage.Nodes.First(x => x.Id == corner.Id);
                    AssertTest(moveResult.P.DistanceTo(moved) < 1e-8,
                        "Merkez tutamacı taşınması model konumuna geçer", failures);
                    // With the choice set to yes, rendering gives root the invert of n. A later
                    // change of n.Invert, saved with SaveNode, must carry through on the next
                    // render, here to 98.75.
                    SetParcelAnchorChoice(root, n, true);
                    SaveParcelNode(t, root);
                    RenderParcels(t, space);
                    AssertTest(ReadParcels(t, space).Nodes.First(x => x.Id == root.Id)
                        .Z == n.Invert, "Evet seçimi şebeke akar kotunu kullanır", failures);
                    n.Invert = 98.75; SaveNode(t, n); RenderParcels(t, space);
                    AssertTest(ReadParcels(t, space).Nodes.First(x => x.Id == root.Id)
                        .Z == 98.75, "Şebeke kot revizyonu bağlı parseli günceller", failures);
                    // With the choice set to no, the level written on root, 99.125, must survive
                    // rendering unchanged.
                    root.Z = 99.125; SetParcelAnchorChoice(root, n, false);
                    SaveParcelNode(t, root); RenderParcels(t, space);
                    AssertTest(ReadParcels(t, space).Nodes.First(x => x.Id == root.Id)
                        .Z == 99.125, "Hayır seçimi parselin kendi kotunu korur", failures);
                    // The last node's block is replaced by a closed 0.8 square polyline at the
                    // same point on BC-baca and saved under the same key. Rendering is expected to
                    // turn it back into a block while keeping its parent and group.
                    Entity previousOld = (Entity)t.GetObject(previous.Id, OpenMode.ForWrite);
                    previousOld.Erase();
                    Polyline preservedAppearance = new Polyline();
                    preservedAppearance.AddVertexAt(0,
                        new Point2d(previous.P.X - 0.4, previous.P.Y - 0.4), 0, 0, 0);
                    preservedAppearance.AddVertexAt(1,
                        new Point2d(previous.P.X + 0.4, previous.P.Y - 0.4), 0, 0, 0);
                    preservedAppearance.AddVertexAt(2,
                        new Point2d(previous.P.X + 0.4, previous.P.Y + 0.4), 0, 0, 0);
                    preservedAppearance.AddVertexAt(3,
                        new Point2d(previous.P.X - 0.4, previous.P.Y + 0.4), 0, 0, 0);
                    preservedAppearance.Closed = true;
                    previous.Id = Add(t, space, preservedAppearance, "BC-baca");
                    SaveParcelNode(t, previous); RenderParcels(t, space);
                    image = ReadParcels(t, space);
                    ParcelNode restored = image.Nodes.First(x =>
                        x.Key == previous.Key);
                    AssertTest(t.GetObject(restored.Id, OpenMode.ForRead) is BlockReference &&
                        restored.Parent == previous.Parent &&
                        restored.Group == previous.Group,
                        "v08 kare geometrisi kimlik ve kot bağını koruyarak taşınır", failures);
                    // Parcel texts on BC-cap must be 0.9 high at the 500 scale stored above.
                    List<DBText> labels = image.Labels.Select(x => t.GetObject(x, OpenMode.ForWrite))
                        .OfType<DBText>().ToList();
                    AssertTest(labels.Where(tx => BaseLayer(tx.Layer) == "BC-cap")
                        .All(tx => Math.Abs(tx.Height - 0.9) < 1e-8),
                        "1/500 parsel yazı yüksekliği 0.90", failures);
                    // Collision resolution moves texts in the drawing, so the labels are reopened
                    // afterwards to read their new extents. Each BC-akar1 text must then overlap
                    // no other label at zero margin.
                    ResolvePlanTextCollisions(t, space);
                    labels = image.Labels.Select(x => t.GetObject(x, OpenMode.ForWrite))
                        .OfType<DBText>().ToList();
                    List<DBText> flows = labels.Where(tx =>
                        BaseLayer(tx.Layer) == "BC-akar1").ToList();
                    AssertTest(flows.All(tx => labels.Where(other => !ReferenceEquals(other, tx))
                        .All(other => !TextBoxesOverlap(tx.GeometricExtents, other.GeometricExtents, 0.0))),
                        "Kısa ve dik dönen parsellerde akar yazıları diğer yazılarla çakışmaz", failures);
                    // Centres are keyed by the third data entry; ToDictionary throws on a repeated
                    // key, and the catch records that as a failure. After a second render and
                    // collision pass, every BC-akar1 text must sit within 1e-8 of its old centre.
                    Dictionary<string, Point3d> centers = labels.Where(tx =>
                        BaseLayer(tx.Layer) == "BC-akar1")
                        .ToDictionary(tx => Data(tx)[2], tx => TextCenter(tx));
                    RenderParcels(t, space);
                    ResolvePlanTextCollisions(t, space);
                    image = ReadParcels(t, space);
                    AssertTest(image.Labels.Select(x => t.GetObject(x, OpenMode.ForRead))
                        .OfType<DBText>().Where(tx => BaseLayer(tx.Layer) == "BC-akar1")
                        .All(tx => centers.ContainsKey(Data(tx)[2]) &&
                        TextCenter(tx).DistanceTo(centers[Data(tx)[2]]) < 1e-8),
                        "Yenileme etiket yerleşimini kaydırmaz", failures);
                    // Expects the label to turn to π/2 and keep height 1.
                    DBText invertLabel = AdaptiveInvert(t, space, "100.00", new Point3d(2200, 2000, 0),
                        1, "ILBANK_AkarKotu", 0.0, "A:TEST09", 2.0, Vector3d.YAxis);
                    AssertTest(Math.Abs(invertLabel.Rotation - Math.PI / 2) < 1e-8 && invertLabel.Height == 1,
                        "Kot etiketinde küçültmeden önce 90 derece dönüş", failures);
                    // The draft text is centred on the invert label so the two start out
                    // overlapping; after resolution their extents must be apart.
                    DBText draft = CenteredDraftText(t, space, "100.00", TextCenter(invertLabel), 1,
                        "ILBANK_AkarKotu", 0.0, "D:TEST09", 0.0);
                    ResolvePlanTextCollisions(t, space);
                    AssertTest(!TextBoxesOverlap(invertLabel.GeometricExtents, draft.GeometricExtents, 0.0),
                        "Şebeke kotu komşu yazıdan ayrılır", failures);
                    // Three nodes 20 units apart share route TEK-HAT. p1 ends at 99.5 and p2
                    // starts at 99, a 0.5 drop at b3 that should give one hatch.
                    Node a3 = NewNode(t, space, m, new Point3d(2300, 2000, 0), 103, 3);
                    Node b3 = NewNode(t, space, m, new Point3d(2320, 2000, 0), 102, 3);
                    Node c3 = NewNode(t, space, m, new Point3d(2340, 2000, 0), 101, 3);
                    Pipe p1 = NewPipe(t, space, m, a3, b3, 300, "TEK-HAT", 100, 99.5);
                    Pipe p2 = NewPipe(t, space, m, b3, c3, 300, "TEK-HAT", 99, 98.5);
                    int before = space.Cast<ObjectId>().Count();
                    DropHatch(t, space, m, b3);
                    AssertTest(space.Cast<ObjectId>().Skip(before).Select(x => t.GetObject(x,
                        OpenMode.ForRead)).OfType<Hatch>().Count() == 1,
                        "Aynı hat giriş çıkış kot farkında yarım SOLID düşü taraması", failures);
                    // Pipe values are changed without SavePipe before each DropHatch call. With
                    // equal inverts no entity at all may be added, hence the plain count
                    // comparison.
                    p2.Za = p1.Zb;
                    before = space.Cast<ObjectId>().Count();
                    DropHatch(t, space, m, b3);
                    AssertTest(space.Cast<ObjectId>().Count() == before,
                        "Aynı hat eşit akar kotunda düşü taraması yok", failures);
                    // A rise of 0.2 into p2 must still be marked with one hatch.
                    p2.Za = p1.Zb + 0.2;
                    before = space.Cast<ObjectId>().Count();
                    DropHatch(t, space, m, b3);
                    AssertTest(space.Cast<ObjectId>().Skip(before)
                        .Select(x => t.GetObject(x, OpenMode.ForRead)).OfType<Hatch>().Count() == 1,
                        "Ters kot farkı da görünür işaretlenir", failures);
                    // A different route on p2, with a 0.5 step from p1's 99.5 end, must also be
                    // marked with one hatch.
                    p2.Route = "YAN-HAT"; p2.Za = 99;
                    before = space.Cast<ObjectId>().Count();
                    DropHatch(t, space, m, b3);
                    AssertTest(space.Cast<ObjectId>().Skip(before)
                        .Select(x => t.GetObject(x, OpenMode.ForRead)).OfType<Hatch>().Count() == 1,
                        "Farklı hat bağlantısında kot farkı işaretlenir", failures);
                }
            }
            catch (Exception ex) { failures.Add("FAIL: " + ex); }
            // Called after the catch, so an exception shows up in the same log as failed checks.
            PlanLog("v09-revizyon-test.txt", failures);
        }
        /// <summary>
        /// Logs go to a fixed two-level folder under the user's local application data.
        /// </summary>
        private static string LogPath
        {
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "RenbeRo", "Logs"); }
        }
        /// <summary>
        /// Creates the folder on each call and appends to a file named by today's date as yyyyMMdd.
        /// Each entry holds a round-trip timestamp, Version, the stage and the message, with CR and
        /// LF replaced by spaces so it stays on one line. Any exception, including one from a null
        /// message, is swallowed so logging never interrupts the caller.
        /// </summary>
        private static void Log(string stage, string message)
        {
            try
            {
                Directory.CreateDirectory(LogPath);
                File.AppendAllText(Path.Combine(LogPath,
                    DateTime.Today.ToString("yyyyMMdd") + ".log"),
                    DateTime.Now.ToString("o") + " | " + Version + " | " + stage + " | " +
                    message.Replace("\r", " ").Replace("\n", " ") + Environment.NewLine, Encoding.UTF8);
            }
            catch { }
        }
        /// <summary>
        /// CloseVisual runs outside the try, so its exceptions are not logged here. The rest
        /// detaches the document's handlers and drops its entries from hooked, deletionSnapshots
        /// and terrainCache; terrainCache is keyed by block table id. The live or properties form
        /// is closed only if it belongs to this document.
        /// </summary>
        private static void Closing(object sender, DocumentCollectionEventArgs e)
        {
            Document document = e.Document;
            CloseVisual(document);
            try
            {
                document.CommandEnded -= Ended;
                document.CommandWillStart -= BeforeCommand;
                document.CommandCancelled -= ClearDeletion;
                document.CommandFailed -= ClearDeletion;
                document.Editor.SelectionAdded -= SelectRelated;
                hooked.Remove(document);
                deletionSnapshots.Remove(document);
                terrainCache.Remove(document.Database.BlockTableId);
                if (liveDocument == document && liveForm != null) liveForm.Close();
                if (propertiesDocument == document && properties != null) properties.Close();
                Log("DocumentClosed", "Belge durumları temizlendi");
            }
            catch (Exception ex) { Log("Close", ex.ToString()); }
        }

        /// <summary>
        /// A missing key gives an empty array, and each stored value is converted with
        /// Convert.ToString. A lone empty marker written by WriteRaw also reads back as an empty
        /// array. The buffer is disposed in finally.
        /// </summary>
        private static string[] ReadRaw(GssoftTransaction t, GssoftDatabase db, string key)
        {
            DBDictionary dictionary = (DBDictionary)t.GetObject(db.NamedObjectsDictionaryId, OpenMode.ForRead);
            if (!dictionary.Contains(key)) return new string[0];
            Xrecord record = (Xrecord)t.GetObject(dictionary.GetAt(key), OpenMode.ForRead);
            ResultBuffer buffer = record.Data;
            try
            {
                string[] values = buffer == null ? new string[0] :
                    buffer.AsArray().Select(v => Convert.ToString(v.Value)).ToArray();
                return values.Length == 1 && values[0] == "__BSH_EMPTY10__" ? new string[0] : values;
            }
            finally { if (buffer != null) buffer.Dispose(); }
        }
        /// <summary>
        /// Reuses the Xrecord stored under key, or adds a new one to the named objects dictionary.
        /// An empty list is stored as the single marker so the record always holds data; as a
        /// result, a list holding only that marker reads back empty. Each value is stored as group
        /// code 1 text.
        /// </summary>
        private static void WriteRaw(GssoftTransaction t, GssoftDatabase db, string key, IEnumerable<string> values)
        {
            DBDictionary dictionary = (DBDictionary)t.GetObject(db.NamedObjectsDictionaryId, OpenMode.ForWrite);
            Xrecord record;
            if (dictionary.Contains(key)) record = (Xrecord)t.GetObject(dictionary.GetAt(key), OpenMode.ForWrite);
            else
            {
                record = new Xrecord(); dictionary.SetAt(key, record); t.AddNewlyCreatedDBObject(record, true);
            }
            string[] list = values.ToArray();
            if (list.Length == 0) list = new[] { "__BSH_EMPTY10__" };
            ResultBuffer buffer = new ResultBuffer(list.Select(v => new TypedValue(1, v)).ToArray());
            try { record.Data = buffer; }
            finally { if (buffer != null) buffer.Dispose(); }
        }
        /// <summary>
        /// Accepts no record, or schema 10, 11 or 12; any other value throws before anything is
        /// written. Unless the value is already 12, it writes 12 with the current Version, so a 10
        /// or 11 drawing is marked 12. A record already at 12 keeps its old Version.
        /// </summary>
        private static void Schema(GssoftTransaction t, GssoftDatabase db)
        {
            string[] schema = ReadRecord(t, db, "BSH_SCHEMA");
            if (schema.Length > 0 && schema[0] != "10" && schema[0] != "11" && schema[0] != "12")
                throw new Exception("Bu çizimin veri sürümü desteklenmiyor: " +
                    schema[0] + ". Uyumlu RenbeRo sürümünü kullanın.");
            if (schema.Length == 0 || schema[0] != "12")
                WriteRecord(t, db, "BSH_SCHEMA", new[] { "12", Version });
        }
        /// <summary>
        /// The UTF-8 bytes are hashed with SHA-256, and the dashes in BitConverter's hex output are
        /// removed, giving 64 upper-case characters.
        /// </summary>
        private static string Hash(string value)
        {
            using (SHA256 sha = SHA256.Create())
                return BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(value))).Replace("-", "");
        }
    }
}
