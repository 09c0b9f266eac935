/*
 * Registers two drawing commands and two helpers for parcel nodes. SBTESTV8 first runs TestV7. It
 * then builds a three-node network and a branched parcel inside one transaction. It checks naming,
 * crown alignment, plan rendering, sketch text, parcel flow arrows and pipe deletion. Each
 * AssertTest adds to one failure list that PlanLog writes out, and any exception is recorded there
 * too. SBV8ORNEK draws a sample network with a parcel branch in an empty drawing. ParcelBlock
 * defines a square block on first use, and EnsureParcelBlock swaps a parcel node's entity for a
 * reference to that block.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Xml.Linq;
using Gssoft.Gscad.ApplicationServices;
using Gssoft.Gscad.Colors;
using Gssoft.Gscad.DatabaseServices;
using Gssoft.Gscad.Geometry;
using Gssoft.Gscad.Runtime;

namespace Sebeke
{
    public partial class Plugin
    {
        /// <summary>
        /// Every check adds its message to one list, so a failing check does not stop the later
        /// ones; only an exception ends the run early.
        /// </summary>
        [CommandMethod("SBTESTV8")]
        public void TestV8()
        {
            if (!RequireLicense()) return;
            // TestV7 runs first on the same drawing; none of its results enter this failure list,
            // which is created afterwards.
            TestV7();
            List<string> failures = new List<string>();
            try
            {
                // Expects NumberedName to compare prefixes without regard to case: among A-01,
                // a-09 and A-05 under prefix A the highest number is 9, so the next name is A-10.
                AssertTest(NumberedName(new[] { "A-01", "a-09", "A-05" }, "A") == "A-10",
                    "Hat adında harf duyarsız en büyük sıra artar", failures);
                // No existing name uses prefix Y, so numbering starts at Y-01 and keeps the
                // two-digit width.
                AssertTest(NumberedName(new[] { "A-99" }, "Y") == "Y-01", "Yeni ön ek 01 ile başlar", failures);
                // All drawing checks share this one transaction and the model m, so each step sees
                // what the earlier steps wrote; no Commit is called in this block.
                using (Transaction t = Doc.Database.TransactionManager.StartTransaction())
                {
                    BlockTableRecord space = Space(t, Doc.Database);
                    Model m = new Model();
                    // The first STYLE value, 500, is the scale that the later text-height checks
                    // call 1/500.
                    StoreSetting(t, space, "STYLE", new[] { "500", "ILBANK", "v8 test", "1" });
                    // NAMING holds the node prefix, so the first two NewNode calls are expected to
                    // give TEST-01 and TEST-02.
                    StoreSetting(t, space, "NAMING", new[] { "TEST" });
                    // Three nodes 40 units apart on one horizontal line; the pipes below run from
                    // a to b to c.
                    Node a = NewNode(t, space, m, new Point3d(1000, 1000, 0), 103, 3);
                    Node b = NewNode(t, space, m, new Point3d(1040, 1000, 0), 102, 3);
                    Node c = NewNode(t, space, m, new Point3d(1080, 1000, 0), 101, 3);
                    AssertTest(a.Name == "TEST-01" && b.Name == "TEST-02",
                        "Baca ön eki ayardan alınır ve artar", failures);
                    // p1 falls from 100 to 99 and p2 starts at 98.5, leaving a 0.5 step at b
                    // between incoming and outgoing inverts; the SOLID hatch check further down
                    // relies on that step.
                    Pipe p1 = NewPipe(t, space, m, a, b, 300, "A-01", 100, 99);
                    Pipe p2 = NewPipe(t, space, m, b, c, 300, "A-01", 98.5, 98);
                    p1.Material = p2.Material = "BB";
                    // Material is set after NewPipe, so both pipes are saved again to store it.
                    SavePipe(t, p1); SavePipe(t, p2);
                    // LogicalNodes is expected to list the most downstream node first: c, then b,
                    // then a.
                    List<Node> ordered = LogicalNodes(m);
                    AssertTest(ordered.Select(x => x.Key).SequenceEqual(new[] { c.Key, b.Key, a.Key }),
                        "Numaralama mansaptan menbaya mantıklı sırada", failures);
                    // Diameters are captured before p2 grows from 300 to 600, so
                    // AlignChangedCrowns can tell which pipe changed.
                    Dictionary<string, double> old = m.Pipes.ToDictionary(p => p.Key, p => p.Diameter);
                    p2.Diameter = 600;
                    AlignChangedCrowns(t, m, old, true);
                    // Crowns are the invert plus the diameter in metres. p1 ends at 99 + 0.30 =
                    // 99.30, so p2 must start at 99.30 - 0.60 = 98.70 for the difference to
                    // vanish.
                    AssertTest(Math.Abs(p1.Zb + 0.30 - p2.Za - 0.60) < .00000001,
                        "Çap büyümesi bağlantı üst iç kotlarını eşitler", failures);
                    AssertTest(p2.Zb < 98, "Büyüyen borunun mansap iç akar kotu düşer", failures);
                    // Kullanıcı açıkça kotunu vermiş hatta ikincil hizalama onu ezmez.
                    double locked = p2.Za; p2.LockA = true;
                    // The snapshot is moved to 600 so that only the change from 600 to 800 is
                    // seen; with LockA set, p2.Za must stay at its earlier value.
                    old[p2.Key] = 600; p2.Diameter = 800;
                    AlignChangedCrowns(t, m, old, true);
                    AssertTest(p2.Za == locked, "Üst kot hizalamasında kilit korunur", failures);
                    p2.LockA = false;
                    // MinCover 10 with MaxDepth 11 leaves a band one unit wide; one proposal per
                    // pipe is expected, two in all.
                    List<DesignProposal> crown = RelaxedElevations(m, new DesignCriteria { MinCover = 10, MaxDepth = 11 });
                    AssertTest(crown.Count == 2, "Dar tasarım zarfında kot önerisi döner", failures);
                    ReferenceLayers(t, Doc.Database);
                    // labelOffsets is shared label-placement state; clearing it keeps offsets from
                    // earlier runs from moving this render's labels.
                    labelOffsets.Clear();
                    // Entities made by RenderReference are found by skipping the count taken here,
                    // which counts on new objects being enumerated after the existing ones.
                    int first = space.Cast<ObjectId>().Count();
                    RenderReference(t, space, m);
                    List<Entity> items = space.Cast<ObjectId>().Skip(first).Select(id => t.GetObject(id, OpenMode.ForRead))
                        .OfType<Entity>().ToList();
                    AssertTest(!items.OfType<Wipeout>().Any(), "İLBANK okunda WIPEOUT yok", failures);
                    // The start of p1's line must be cut back exactly 0.50 from a, while its end
                    // must stop more than 0.50 from b.
                    Line line = (Line)t.GetObject(p1.Id, OpenMode.ForRead);
                    AssertTest(Math.Abs(line.StartPoint.DistanceTo(a.P) - .50) < .00000001 &&
                        line.EndPoint.DistanceTo(b.P) > .50, "Boru çizgisi baca ve üçgenden önce kesilir", failures);
                    // Diameter labels are taken to be texts whose attached data has seven entries,
                    // with the third starting with D:. At this scale each must be 1.0 high.
                    AssertTest(items.OfType<DBText>().Where(e => Data(e).Length == 7 && Data(e)[2].StartsWith("D:"))
                        .All(e => Math.Abs(e.Height - 1.0) < .00000001), "1/500 plan çap yazısı 1.00", failures);
                    AssertTest(items.OfType<DBText>().Select(e => e.Layer).Distinct().Count() >= 6,
                        "Uzunluk eğim çap akar kapak ve ad ayrı katmanlarda", failures);
                    AssertTest(items.OfType<Hatch>().Any(h => h.PatternName == "SOLID"),
                        "Düşülü bacada SOLID yarım tarama", failures);
                    // A pipe only 5 units long is expected to turn its invert label 90 degrees
                    // while keeping height 1.
                    Node third = NewNode(t, space, m, new Point3d(1005, 1000, 0), 103, 3);
                    Pipe pShort = NewPipe(t, space, m, a, third, 300, "KISA", 100, 99.98);
                    int shortStart = space.Cast<ObjectId>().Count();
                    RenderReference(t, space, m);
                    // The short pipe's invert label is the text whose third data entry is A:
                    // followed by the pipe key.
                    DBText small = space.Cast<ObjectId>().Skip(shortStart).Select(id => t.GetObject(id, OpenMode.ForRead))
                        .OfType<DBText>().First(tx => Data(tx).Length == 7 && Data(tx)[2] == "A:" + pShort.Key);
                    AssertTest(Math.Abs(Math.Abs(small.Rotation) - Math.PI / 2) < .000001 && Math.Abs(small.Height - 1) < .00000001,
                        "Kısa boruda kot yazısı küçülmeden 90 derece döner", failures);
                    // The short pipe and its node are removed from both the model and the drawing,
                    // so the sketch and deletion checks below see only the two-pipe line.
                    m.Pipes.Remove(pShort); m.Nodes.Remove(third);
                    t.GetObject(pShort.Id, OpenMode.ForWrite).Erase();
                    t.GetObject(third.Id, OpenMode.ForWrite).Erase();

                    // An invisible point on SB_VERI carrying SKETCH08 marks where UpdateSketches
                    // draws; its output must name route A-01 followed by a total length.
                    DBPoint hidden = new DBPoint(new Point3d(1200, 950, 0)) { Visible = false };
                    Add(t, space, hidden, "SB_VERI");
                    Put(hidden, new[] { "SKETCH08" });
                    int before = space.Cast<ObjectId>().Count();
                    UpdateSketches(t, space, m);
                    List<Entity> sketchEntities = space.Cast<ObjectId>().Skip(before)
                        .Select(id => t.GetObject(id, OpenMode.ForRead)).OfType<Entity>().ToList();
                    AssertTest(sketchEntities.OfType<DBText>().Any(tx => tx.TextString.StartsWith("A-01  L=")),
                        "Kroki hat adı ve gerçek toplam uzunluğu gösterir", failures);

                    // Parsel sembolü okla akış yönünü gösterir.
                    ParcelModel pm = new ParcelModel();
                    ParcelLayers(t);
                    ParcelGroup group = CreateParcelGroup(t, space, pm, "P");
                    // Reverse drawing starts from the downstream point: the root sits at c with
                    // level 98, and each segment raises the level by its length divided by Denom.
                    ParcelOptions options = new ParcelOptions { Reverse = true, StartZ = 98, Denom = 200 };
                    ParcelNode root = CreateParcelNode(t, space, pm, m, group.Key, c.P, 98, null, options);
                    ParcelNode prev = root;
                    ParcelSegment(t, space, pm, m, ref prev, c.P + new Vector3d(0, 20, 0), options);
                    ParcelSegment(t, space, pm, m, ref prev, c.P + new Vector3d(-20, 20, 0), options);
                    // Two 20-unit segments give 40 units, and 40 / 200 = 0.2, so the last node
                    // should read 98 + 0.2 = 98.2.
                    AssertTest(Math.Abs(prev.Z - 98.2) < .00000001,
                        "Mansaptan parsel çiziminde 40 m / 200 kot artar", failures);
                    // Starting again from root adds a side arm, giving four nodes and three edges
                    // in one group.
                    ParcelNode branch = root;
                    ParcelSegment(t, space, pm, m, ref branch, c.P + new Vector3d(20, 20, 0), options);
                    AssertTest(pm.Edges.All(e => e.GroupKey == group.Key) && pm.Groups.Count == 1,
                        "Parsel yan kolları tek grup adı taşır", failures);
                    // The pipe count read back from the drawing must not change when parcels are
                    // rendered.
                    int pipesBefore = Read(t, Doc.Database).Pipes.Count;
                    RenderParcels(t, space);
                    AssertTest(Read(t, Doc.Database).Pipes.Count == pipesBefore,
                        "Parsel çizimi hidrolik boru modeline eklenmez", failures);
                    // ReadParcels rebuilds the parcel model from the drawing alone; the group
                    // created with prefix P is expected back as P-01.
                    ParcelModel parcelModel = ReadParcels(t, space);
                    AssertTest(parcelModel.Edges.Count == 3 && parcelModel.Nodes.Count == 4 &&
                        parcelModel.Groups[0].Name == "P-01",
                        "Parsel geometrisi ve adı XData'dan geri okunur", failures);
                    List<Polyline> arrows = parcelModel.Labels.Select(id => t.GetObject(id, OpenMode.ForRead))
                        .OfType<Polyline>().Where(e => Data(e)[1] == "ARROW").ToList();
                    AssertTest(arrows.Count == 3 && arrows.All(e => e.Closed && e.NumberOfVertices == 3),
                        "Her parsel borusunda kapalı üçgen akış oku var", failures);
                    // For each arrow, vertex 0 is the tip and the midpoint of vertices 1 and 2 is
                    // its base. A positive dot product with the direction from A to B means the
                    // arrow points downstream, and the edge line must end at that base.
                    foreach (Polyline arrow in arrows)
                    {
                        ParcelEdge edgeFound = parcelModel.Edges.First(e => e.Key == Data(arrow)[2]);
                        Point3d from = parcelModel.Nodes.First(n => n.Key == edgeFound.A).P;
                        Point3d to = parcelModel.Nodes.First(n => n.Key == edgeFound.B).P;
                        Point3d tip = arrow.GetPoint3dAt(0);
                        Point3d neck = arrow.GetPoint3dAt(1) + (arrow.GetPoint3dAt(2) - arrow.GetPoint3dAt(1)) * .5;
                        AssertTest((tip - neck).DotProduct(to - from) > 0,
                            "Mansaptan çizilen parsel oku gerçek akışa bakar", failures);
                        Line edge = (Line)t.GetObject(edgeFound.Id, OpenMode.ForRead);
                        AssertTest(edge.EndPoint.DistanceTo(neck) < 1e-8,
                            "Parsel borusu okun tabanında kesilir", failures);
                    }
                    // The root is raised from 98 to 100; the node whose N is 0 must then read
                    // 100.2, with the 0.2 rise kept on top of the new start.
                    root.Z = 100; SaveParcelNode(t, root);
                    RenderParcels(t, space);
                    parcelModel = ReadParcels(t, space);
                    AssertTest(Math.Abs(parcelModel.Nodes.First(n => n.N == 0).Z - 100.2) < 1e-8,
                        "Parsel başlangıç kotu revizyonu alt düğümlere yayılır", failures);
                    // Re-rendering must replace the three arrows rather than add more, and must
                    // write a 1/200 slope label on BC-Egim from the stored levels.
                    AssertTest(parcelModel.Labels.Select(id => t.GetObject(id, OpenMode.ForRead))
                        .OfType<Polyline>().Count() == 3, "Yenilemede parsel okları çoğalmaz", failures);
                    AssertTest(parcelModel.Labels.Select(id => t.GetObject(id, OpenMode.ForRead))
                        .OfType<DBText>().Any(tx => BaseLayer(tx.Layer) == "BC-Egim" && tx.TextString == "1/200"),
                        "Parsel gerçek kotlarından 1/200 etiketi üretilir", failures);

                    // Boru silme politikası: ortadaki bacayı tutar, bağlantısız
                    // kalan uç bacayı kaldırır.
                    DeletePipes(t, m, new List<Pipe> { p1 }, true);
                    // After p1 is deleted, a joins no pipe and is removed, while b still joins p2
                    // and stays.
                    AssertTest(m.Pipes.Count == 1 && !m.Nodes.Contains(a) && m.Nodes.Contains(b),
                        "Boru silme yalnız bağlantısız kalan uç bacayı kaldırır", failures);
                }
                // A 100-unit, 200 mm edge with one unit of fall is given a basin with DirectLs
                // 10000, a load chosen to exceed every size in the 200, 300, 400 catalog.
                EdgeInput overloaded = new EdgeInput { Id = "P", From = "a", To = "b", Route = "X",
                    Length = 100, DiameterMm = 200, UpInvert = 100, DownInvert = 99 };
                BasinInput basin = new BasinInput { Id = "H", AreaM2 = 1000, DirectLs = 10000,
                    Pipes = new List<string> { "P" } };
                // The callback pins every trial edge to inverts 100 and 99, passes 100 to assign
                // for each edge, and returns an empty result list.
                Func<List<EdgeInput>, Action<EdgeInput, double>, List<EdgeResult>> noZone = delegate(List<EdgeInput> trial, Action<EdgeInput, double> assign)
                {
                    foreach (EdgeInput e in trial) { e.UpInvert = 100; e.DownInvert = 99; assign(e, 100); }
                    return new List<EdgeResult>();
                };
                List<EdgeInput> edges = new List<EdgeInput> { overloaded };
                List<EdgeResult> sized = DiameterDesigner.Propose(edges, new[] { "P" },
                    new string[0], new double[] { 200, 300, 400 }, true, .8, 5, 0, noZone, true, null);
                // When no catalog size is enough, Propose is expected to return the largest size,
                // 400, with a non-empty warning.
                AssertTest(sized[0].Pipe.DiameterMm == 400 && !string.IsNullOrEmpty(sized[0].Hydraulic.Warning),
                    "Katalog yetmese de en büyük çap ve açık yetersizlik uyarısı döner", failures);
            }
            catch (System.Exception ex) { failures.Add("FAIL: " + ex); }
            // PlanLog is called whether or not an exception occurred, so exceptions and failed
            // checks end up in the same log.
            PlanLog("v09-yeni-test.txt", failures);
        }

        [CommandMethod("SBV8ORNEK")]
        public void ExampleV8()
        {
            if (!RequireLicense()) return;
            // Run passes the transaction, the space and the model to the body.
            Run((t, space, m) =>
            {
                // Throws when the drawing already has nodes, so the sample is never mixed with
                // existing data.
                if (m.Nodes.Count > 0) throw new System.Exception("Boş çizim kullanın.");
                StoreSetting(t, space, "STYLE", new[] { "500", "ILBANK", "Parsel ve plan v0.10", "1" });
                Node a = NewNode(t, space, m, new Point3d(000, 000, 0), 103, 3);
                Node b = NewNode(t, space, m, new Point3d(037, 007, 0), 102, 3);
                Node c = NewNode(t, space, m, new Point3d(070, 022, 0), 101, 3);
                // p1 drops from 100.00 to 99.20 and p2 starts lower at 99.00, leaving a 0.20 step
                // at b.
                Pipe p1 = NewPipe(t, space, m, a, b, 300, "A-01", 100.00, 99.20);
                Pipe p2 = NewPipe(t, space, m, b, c, 400, "A-01", 99.00, 98.50);
                p1.Material = p2.Material = "BB"; SavePipe(t, p1); SavePipe(t, p2);
                ParcelLayers(t);
                // Existing parcels are read from the drawing first instead of starting from an
                // empty model.
                ParcelModel pm = ReadParcels(t, space);
                ParcelGroup group = CreateParcelGroup(t, space, pm, "P");
                ParcelOptions options = new ParcelOptions { Reverse = true };
                // The parcel root sits on b at level 99.5 and is drawn in reverse, from the
                // downstream end.
                ParcelNode root = CreateParcelNode(t, space, pm, m, group.Key, b.P, 99.5, null, options);
                ParcelNode prev = root;
                ParcelSegment(t, space, pm, m, ref prev, new Point3d(032, 022, 0), options);
                // branch keeps the end of the first segment, so the last call starts a second arm
                // there while prev continues the first arm.
                ParcelNode branch = prev;
                ParcelSegment(t, space, pm, m, ref prev, new Point3d(015, 027, 0), options);
                ParcelSegment(t, space, pm, m, ref branch, new Point3d(045, 037, 0), options);
                // An invisible SKETCH08 point at (100, 0) marks where the sketch is drawn.
                DBPoint sketch = new DBPoint(new Point3d(100, 000, 0)) { Visible = false };
                Add(t, space, sketch, "SB_VERI"); Put(sketch, new[] { "SKETCH08" });
            });
            // The zoom is queued as command text and runs after this command ends.
            Doc.SendStringToExecute("_.ZOOM _E\n", true, false, false);
        }

        /// <summary>
        /// Returns the named block definition if it already exists. Otherwise it opens the block
        /// table for writing and defines a closed 0.8 by 0.8 square centred on the origin, on layer
        /// 0 with colour index 0 (ByBlock), so the square takes the colour of each reference.
        /// </summary>
        static ObjectId ParcelBlock(Transaction t)
        {
            BlockTable bt = (BlockTable)t.GetObject(Doc.Database.BlockTableId, OpenMode.ForRead);
            if (bt.Has("BSH_PARSEL_BACA_V09")) return bt["BSH_PARSEL_BACA_V09"];
            bt.UpgradeOpen();
            BlockTableRecord b = new BlockTableRecord { Name = "BSH_PARSEL_BACA_V09", Origin = Point3d.Origin };
            ObjectId blockId = bt.Add(b); t.AddNewlyCreatedDBObject(b, true);
            Polyline square = new Polyline();
            square.AddVertexAt(0, new Point2d(-.4, -.4), 0, 0, 0);
            square.AddVertexAt(1, new Point2d(.4, -.4), 0, 0, 0);
            square.AddVertexAt(2, new Point2d(.4, .4), 0, 0, 0);
            square.AddVertexAt(3, new Point2d(-.4, .4), 0, 0, 0);
            square.Closed = true; square.Layer = "0"; square.ColorIndex = 0;
            b.AppendEntity(square); t.AddNewlyCreatedDBObject(square, true);
            return blockId;
        }
        /// <summary>
        /// If the node's entity is already a block reference, it is returned open for write.
        /// Otherwise the entity is erased, a reference is inserted at n.P on BC-baca, and the node
        /// is saved with the new id so its stored link follows the replacement.
        /// </summary>
        static BlockReference EnsureParcelBlock(Transaction t, BlockTableRecord space, ParcelNode n)
        {
            Entity e = (Entity)t.GetObject(n.Id, OpenMode.ForWrite);
            BlockReference block = e as BlockReference;
            if (block != null) return block;
            e.Erase(); block = new BlockReference(n.P, ParcelBlock(t));
            n.Id = Add(t, space, block, "BC-baca"); SaveParcelNode(t, n);
            return block;
        }
    }
}
