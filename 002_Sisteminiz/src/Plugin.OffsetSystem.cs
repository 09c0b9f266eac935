/*
 * Copies one route of the active system into the other system as a parallel offset line; the other
 * system is "YS" when "AT" is active and "AT" otherwise. OffsetPoints moves the manhole positions
 * sideways. CopyOffset switches the active system, reads that system's model, creates or reuses
 * target manholes, adds pipes with levels moved by dz, checks the result and restores the source
 * system in a finally block. A stored map from source to target manhole keys lets later copies
 * connect to manholes created earlier. The test command builds a small network and checks copies,
 * per-system records and layer visibility.
 */
using Gssoft.Gscad.ApplicationServices;
using Gssoft.Gscad.DatabaseServices;
using Gssoft.Gscad.EditorInput;
using Gssoft.Gscad.Geometry;
using Gssoft.Gscad.Runtime;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Exception = System.Exception;

namespace Sebeke
{
    public partial class Plugin : IExtensionApplication
    {
        // Noktaları akış yönünün soluna mesafe kadar öteler; ara bacalarda komşu ofset doğrularını kesiştirir.
        static List<Point3d> OffsetPoints(List<Point3d> points, double distance)
        {
            if (points.Count < 2) throw new Exception("En az iki baca gerekli.");
            // Unit directions are computed per segment first, and a zero-length segment throws.
            var directions = new List<Vector3d>();
            for (int i = 1; i < points.Count; i++)
            {
                var d = points[i] - points[i - 1];
                if (d.Length < 1e-6) throw new Exception("Sıfır boylu boru ofsetlenemez.");
                directions.Add(d / d.Length);
            }
            var result = new List<Point3d>();
            for (int i = 0; i < points.Count; i++)
            {
                // a is the incoming segment direction and b the outgoing one; end points use the
                // only segment they touch.
                var a = directions[Math.Max(0, i - 1)];
                var b = directions[Math.Min(i, directions.Count - 1)];
                // na is a turned 90° counterclockwise, the left of flow, so a positive distance
                // offsets left and a negative one right.
                var na = new Vector3d(-a.Y, a.X, 0);
                var p = points[i] + na * distance;
                // End points are only shifted along their segment's normal; interior points move
                // to where the two offset lines cross.
                if (i > 0 && i < points.Count - 1)
                {
                    double dot = a.DotProduct(b);
                    // Nearly opposite directions have no defined intersection and are rejected.
                    if (dot < -0.999999) throw new Exception("180 derece geri dönüşte ofset belirsiz.");
                    var nb = new Vector3d(-b.Y, b.X, 0);
                    // den is the 2D cross product of a and b. Near zero means a straight run,
                    // where the plain normal shift already lies on both lines.
                    double den = a.X * b.Y - a.Y * b.X;
                    if (Math.Abs(den) > 1e-10)
                    {
                        var delta = (nb - na) * distance;
                        // Solves P + na·d + a·t = P + nb·d + b·s for t by crossing with b. For
                        // (30000,30000), (30010,30000), (30010,30010) with d 2: a (1,0), b (0,1),
                        // delta (-2,-2), t -2, so the corner moves from (30010,30002) to
                        // (30008,30002). With d -2 it goes to (30012,29998).
                        double t = (delta.X * b.Y - delta.Y * b.X) / den;
                        p += a * t;
                    }
                    // Corners whose offset point lands more than ten times the distance away are
                    // rejected as too sharp; with distance 0 the limit is 0.001.
                    if (p.DistanceTo(points[i]) > Math.Max(0.001, Math.Abs(distance) * 10))
                        throw new Exception("Dar köşede ofset çok uzuyor. Mesafeyi / güzergâhı düzenleyin.");
                }
                result.Add(p);
            }
            // Each offset segment must still point along its source segment. With d 20 on the
            // example, the first two points become (30000,30020) and (29990,30020), a step of -10
            // in x, so the call throws.
            for (int i = 1; i < result.Count; i++)
                if ((result[i] - result[i - 1]).DotProduct(directions[i - 1]) <= 1e-6)
                    throw new Exception("Ofset borusu ters dönüyor veya sıfırlanıyor. Mesafeyi küçültün.");
            return result;
        }

        static void CopyOffset(Transaction t, BlockTableRecord b, Model source, string route,
            string name, double offset, double dz, bool connect, double shift = 0)
        {
            var sourceSystem = Active(t, Doc.Database);
            // Any active value other than "AT" maps to "AT".
            var target = sourceSystem == "AT" ? "YS" : "AT";
            // Ordered returns the route upstream first. The manhole list is the first pipe's start
            // plus each pipe's end, so n pipes give n+1 manholes, the indexing used below. An
            // empty route fails at chain[0].
            var chain = Ordered(source.Pipes.Where(p => p.Route == route).ToList());
            var sourceNodes = new[] { chain[0].A }.Concat(chain.Select(x => x.B))
                .Select(k => source.Nodes.First(n => n.Key == k)).ToList();
            var points = OffsetPoints(sourceNodes.Select(n => n.P).ToList(), offset);
            // Noktaları kaynak boru doğrultusunda shift kadar kaydırır.
            if (shift != 0)
                for (int i = 0; i < points.Count; i++)
                {
                    // Each point moves along its own outgoing source pipe, and the last along its
                    // incoming pipe; a positive shift moves downstream. Directions of zero length
                    // are skipped.
                    var d = (i == points.Count - 1 ? sourceNodes[i].P - sourceNodes[i - 1].P :
                        sourceNodes[i + 1].P - sourceNodes[i].P);
                    if (d.Length > 1e-8) points[i] += d.GetNormal() * shift;
                }
            // The style is read before switching, so it is the source system's style.
            var style = DrawingStyle(t);
            // From here Read and settings refer to the target system until the finally block
            // switches back, which also happens when a check below throws.
            SetActive(t, Doc.Database, target);
            try
            {
                // m is the target model; the source model passed in is only read.
                var m = Read(t, Doc.Database);
                // Route names need only be unique within the target system.
                if (m.Pipes.Any(e => e.Route == name)) throw new Exception("Hedef sistemde bu hat adı zaten var.");
                // Entries are "sourceKey|targetKey". Malformed entries are skipped, and for a
                // repeated source key the last entry wins.
                var sharedMap = ReadRecord(t, Doc.Database, "BSH_OFFSET12")
                    .Select(v => v.Split('|')).Where(v => v.Length == 2)
                    .GroupBy(v => v[0]).ToDictionary(g => g.Key, g => g.Last()[1]);
                // Only target manholes that existed before this copy are in the lookup, so a
                // mapping to an erased manhole falls through to creating a new one.
                var byKey = m.Nodes.ToDictionary(n => n.Key);
                var nodes = new List<Node>();
                int reused = 0;
                for (int i = 0; i < sourceNodes.Count; i++)
                {
                    Node node = null;
                    string existingKey;
                    // With connect on, a source manhole copied earlier reuses its target manhole
                    // instead of getting a new one at the offset point.
                    if (connect && sharedMap.TryGetValue(sourceNodes[i].Key, out existingKey))
                        byKey.TryGetValue(existingKey, out node);
                    if (node == null)
                    {
                        var sourceNode = sourceNodes[i];
                        // Depth is chosen so the new invert equals the source invert plus dz:
                        // ground 110, invert 100 and dz -1 give depth 11 and invert 99.
                        node = NewNode(t, b, m, points[i], sourceNode.Ground, sourceNode.Ground - (sourceNode.Invert + dz));
                        // Ground counts as automatic only when a "T" setting exists. Otherwise the
                        // status says the ground is copied from the source and should be checked.
                        node.GroundAuto = Setting(t, "T") != null;
                        node.GroundStatus = node.GroundAuto ? "Arazi" : "Ofset: kaynak zemin kopyası; arazi ile kontrol edin";
                        SaveNode(t, node);
                        // Mappings are recorded only when connecting, so an independent copy adds
                        // nothing for later copies.
                        if (connect) sharedMap[sourceNode.Key] = node.Key;
                    }
                    else
                    {
                        reused++;
                        // A reused manhole keeps its position, and the message reports how far it
                        // lies from the computed offset point.
                        Doc.Editor.WriteMessage("\nOrtak hedef baca kullanıldı: " + node.Name +
                            "; ofset noktasından fark " + S(node.P.DistanceTo(points[i])) + " m.");
                    }
                    nodes.Add(node);
                }
                for (int i = 0; i < chain.Count; i++)
                {
                    // Pipe i runs from target manhole i to i+1, mirroring the source chain.
                    var a = nodes[i]; var z = nodes[i + 1];
                    // Reused manholes can make both ends the same, duplicate an existing pipe or
                    // create the reverse of one; each of these aborts the copy.
                    if (a.Key == z.Key || a.P.DistanceTo(z.P) < 1e-6) throw new Exception("Ortak bağlantı sıfır boylu hedef boru oluşturuyor.");
                    if (m.Pipes.Any(x => x.A == a.Key && x.B == z.Key)) throw new Exception("Hedefte mükerrer boru oluşuyor.");
                    if (m.Pipes.Any(x => x.B == a.Key && x.A == z.Key)) throw new Exception("Ortak baca ikinci mansap çıkışı oluşturuyor. Bağlantı yönlerini kontrol edin.");
                    var p = chain[i];
                    // Both ends move by the same dz, so the source slope is kept: Za 100 and Zb 99
                    // with dz -1 become 99 and 98.
                    var copy = NewPipe(t, b, m, a, z, p.Diameter, name, p.Za + dz, p.Zb + dz);
                    // Material, roughness and role are copied after creation, so the pipe is saved
                    // again.
                    copy.Material = p.Material; copy.N = p.N; copy.Role = p.Role; SavePipe(t, copy);
                }
                // From every manhole the walk follows the first leaving pipe downstream.
                // Revisiting a manhole means the target network now has a loop, and the copy
                // aborts.
                foreach (var n in m.Nodes)
                {
                    string cur = n.Key; var seen = new HashSet<string>();
                    while (true)
                    {
                        var p = m.Pipes.FirstOrDefault(x => x.A == cur);
                        if (p == null) break;
                        if (!seen.Add(cur)) throw new Exception("Hedef ağda çevrim oluşuyor.");
                        cur = p.B;
                    }
                }
                // The whole map, earlier entries included, is written back for the target system's
                // next copy.
                WriteRecord(t, Doc.Database, "BSH_OFFSET12", sharedMap.Select(kv => kv.Key + "|" + kv.Value));
                // A target system without its own style setting gets the source style, scale
                // first.
                if (Setting(t, "STYLE") == null) StoreSetting(t, b, "STYLE", style.Scale.ToString(),
                    style.Institution, style.Source, style.WholeNumbers ? "1" : "0");
                // Target inverts are lowered to their lowest pipe end, which also updates reused
                // manholes.
                SyncInverts(t, m);
                RefreshInTransaction(Doc, t, m);
                Doc.Editor.WriteMessage("\n" + SystemName(target) + " / " + name + ": " +
                    chain.Count + " boru oluşturuldu; " + reused + " ortak baca. " +
                    "Havza ve debiler kopyalanmadı; hedef sistemi ayrıca hesaplayın.");
            }
            finally { SetActive(t, Doc.Database, sourceSystem); }
        }

        [CommandMethod("SBOFSETSISTEM")]
        public void OffsetSystemCommand()
        {
            if (!RequireLicense()) return;
            // Only lines can be picked, and the pick must be a pipe of the active system.
            var id = Pick("Diğer sisteme ofsetlenecek hattın bir borusunu seçin: ", typeof(Line));
            if (id.IsNull) return;
            Run((t, b, m) =>
            {
                var picked = m.Pipes.FirstOrDefault(p => p.Id == id);
                // Data returns null for an entity of the inactive system, as the test checks, so
                // such picks are rejected as well.
                if (picked == null || Data((Entity)t.GetObject(id, OpenMode.ForRead)) == null)
                    throw new Exception("Yalnız çizimde işaretli hat borusu seçin.");
                using (var dlg = new GForm("Ofsetli Hat Oluştur", 560, 300)) {
                var source = new TextBox { Text = picked.Route };
                // The suggested target name is the source route name, except "SEBEKE", which gets
                // "_OFSET". Reusing the name is allowed because only the target system is checked.
                var name = new TextBox { Text = picked.Route == "SEBEKE" ? picked.Route + "_OFSET" : picked.Route };
                // Defaults: 2 m to the left, no shift, 1 m lower, connecting to shared manholes.
                var offset = new TextBox { Text = "2.00" };
                var shift = new TextBox { Text = "0.00" };
                var dz = new TextBox { Text = "-1.00" };
                var connect = new CheckBox { Text = "Ortak giriş/çıkış bacalarını kopyala", Checked = true };
                dlg.Add("Kaynak hat", 20, 20, 145, 24, source, 160);
                dlg.Add("Diğer sistem hattı", 20, 58, 170, 24, name, 160);
                dlg.Add("Yatay mesafe, m", 20, 96, 145, 24, offset, 100);
                dlg.Add("Ana güzergâh + / sol − m", 20, 134, 190, 24, shift, 100);
                dlg.Add("Hedef kot farkı dz, m", 20, 172, 145, 24, dz, 100);
                dlg.Add("", 20, 210, 1, 1, connect, 500);
                // Both buttons carry a DialogResult, so clicking either closes the dialog with
                // that result.
                var ok = new Button { AutoSize = true, UseVisualStyleBackColor = true, DialogResult = DialogResult.OK };
                ok.Text = "OK"; ok.Location = new Point(400, 250); ok.Size = new Size(65, 24);
                var cancel = new Button { AutoSize = true, UseVisualStyleBackColor = true, DialogResult = DialogResult.Cancel };
                cancel.Text = "Cancel"; cancel.Location = new Point(475, 250);
                cancel.Size = new Size(65, 24);
                dlg.AcceptButton = ok; dlg.CancelButton = cancel;
                dlg.Controls.Add(ok); dlg.Controls.Add(cancel);
                if (dlg.ShowDialog() != DialogResult.OK) return;
                // The source route comes from the text box, so it may name a route other than the
                // picked pipe's; the numbers are parsed by Num.
                CopyOffset(t, b, m, source.Text.Trim(), name.Text.Trim(),
                    Num(offset.Text), Num(dz.Text), connect.Checked, Num(shift.Text)); }
            });
        }

        /// <summary>
        /// Self-test that builds a small network far from the origin in "AT", runs offset copies
        /// and writes a pass or fail line for each check to a log file.
        /// </summary>
        [CommandMethod("SBTESTSISTEM12")]
        public void TestSystems12()
        {
            if (!RequireLicense()) return;
            var results = new List<string>();
            try
            {
                // The transaction is never committed.
                using (var t = Doc.Database.TransactionManager.StartTransaction())
                {
                    Setup(t, Doc.Database); var b = Space(t, Doc.Database);
                    SetActive(t, Doc.Database, "AT");
                    Model m = new Model();
                    // Three manholes form an L, 10 m east and then 10 m north; sideNode lies east
                    // of the middle manhole and drains into it.
                    var first = NewNode(t, b, m, new Point3d(30000, 30000, 0), 110, 10);
                    var middle = NewNode(t, b, m, new Point3d(30010, 30000, 0), 109, 10);
                    var last = NewNode(t, b, m, new Point3d(30010, 30010, 0), 108, 10);
                    var sideNode = NewNode(t, b, m, new Point3d(30020, 30000, 0), 110, 10);
                    // TEST12 runs first→middle→last at 100/99 and 99/98 with 300 and 400 mm;
                    // SIDE12 joins it at the middle manhole.
                    var upper = NewPipe(t, b, m, first, middle, 300, "TEST12", 100, 99);
                    var lower = NewPipe(t, b, m, middle, last, 400, "TEST12", 99, 98);
                    var side = NewPipe(t, b, m, sideNode, middle, 300, "SIDE12", 100, 99);
                    upper.Material = "BB"; upper.N = 0.014; SavePipe(t, upper);
                    // This record and the DRAW08 setting, written in "AT", are later checked to be
                    // different or absent in "YS".
                    WriteRecord(t, Doc.Database, "BSH_CALC10", "AT-only");
                    StoreSetting(t, b, "DRAW08", "110", "10", "300", "50", "A", "BB", "0");
                    var outline = new Polyline();
                    outline.AddVertexAt(0, new Point2d(29990, 29990), 0, 0, 0);
                    outline.AddVertexAt(1, new Point2d(30030, 29990), 0, 0, 0);
                    outline.AddVertexAt(2, new Point2d(30030, 30030), 0, 0, 0);
                    outline.AddVertexAt(3, new Point2d(29990, 30030), 0, 0, 0);
                    outline.Closed = true;
                    Basin basin = new Basin();
                    basin.Id = Add(t, b, outline, "SB_VERI");
                    // The 12 L/s basin is assigned only to the upper pipe, so that pipe's total
                    // flow in the source system must be exactly 12.
                    basin.Input = new BasinInput { Id = Guid.NewGuid().ToString("N"), Name = "AT-H", Kind = "Atiksu", DirectLs = 12,
                        Pipes = new List<string> { upper.Key } };
                    SaveBasin(t, basin); m.Basins.Add(basin);
                    AssertTest(Compute(t, Read(t, Doc.Database)).First(x => x.Id == upper.Key).TotalLs == 12,
                        "Kaynak sistemde gerçek 12 L/s debi var", results);
                    // Kept to prove later that copying leaves the source pipes unchanged.
                    var original = Snapshot(m);

                    var pts = new List<Point3d> { first.P, middle.P, last.P };
                    // The expected points follow the corner calculation in OffsetPoints.
                    var left = OffsetPoints(pts, 2);
                    AssertTest(left[0].DistanceTo(new Point3d(30000, 30002, 0)) < 1e-8 &&
                        left[1].DistanceTo(new Point3d(30008, 30002, 0)) < 1e-8,
                        "Sol ofset 90 derece köşeyi doğru kesiştirir", results);
                    var right = OffsetPoints(pts, -2);
                    AssertTest(right[1].DistanceTo(new Point3d(30012, 29998, 0)) < 1e-8, "Sağ ofset akış yönüne göredir", results);
                    AssertTest(OffsetPoints(pts, 0).SequenceEqual(pts), "Sıfır ofset plan konumunu korur", results);
                    bool bad = false;
                    // A 20 m offset reverses the first target segment, and a path back to its
                    // start turns 180°; both must throw.
                    try { OffsetPoints(pts, 20); } catch { bad = true; } AssertTest(bad, "Boruyu ters döndüren büyük ofset reddedilir", results);
                    bad = false;
                    try { OffsetPoints(new List<Point3d> { first.P, middle.P, first.P }, 2); } catch { bad = true; }
                    AssertTest(bad, "180 derece geri dönüş reddedilir", results);

                    // First copy: TEST12 2 m to the left and 1 m lower, connecting. It creates
                    // three target manholes and records them in the shared map.
                    CopyOffset(t, b, m, "TEST12", "Y-TEST12", 2, -1, true, 0);
                    AssertTest(Active(t, Doc.Database) == "AT", "Ofsetten sonra kaynak sistem etkin kalır", results);
                    AssertTest(m.Pipes.All(p => Snapshot(m)["P" + p.Key] == original["P" + p.Key]),
                        "Kaynak borular değiştirilmez", results);
                    SetActive(t, Doc.Database, "YS");
                    var targetModel = Read(t, Doc.Database);
                    var targetPipes = targetModel.Pipes.Where(e => e.Route == "Y-TEST12").ToList();
                    AssertTest(targetPipes.Count == 2, "Diğer sistemde iki boru oluşturulur", results);
                    AssertTest(targetPipes.All(p => p.Key != upper.Key && p.Key != lower.Key) &&
                        targetModel.Nodes.All(n => !m.Nodes.Any(x => x.Key == n.Key)),
                        "İki sistemin baca ve boru kimlikleri ayrıdır", results);
                    var targetChain = Ordered(targetPipes);
                    // Levels shift by -1: 100/99 become 99/98, and the second pipe ends at 97.
                    AssertTest(targetChain[0].Za == 99 && targetChain[0].Zb == 98 && targetChain[1].Zb == 97,
                        "Negatif kot farkı iki boru ucuna da uygulanır", results);
                    AssertTest(targetChain[0].N == 0.014 && targetChain[0].Material == "BB" && targetChain[1].Diameter == 400,
                        "Çap malzeme pürüzlülük korunur", results);
                    AssertTest(targetModel.Basins.Count == 0, "Havza ve debi kopyalanmaz", results);
                    // The calculation record and draw settings belong to each system, so "YS" sees
                    // neither.
                    AssertTest(ReadRecord(t, Doc.Database, "BSH_CALC10").Length == 0 &&
                        Setting(t, "DRAW08") == null, "Hesap kaydı ve çizim ayarları sistemlere özeldir", results);
                    AssertTest(Compute(t, targetModel).All(x => x.TotalLs == 0), "Hedef sistem hesabına kaynak debisi girmez", results);
                    AssertTest(Read(t, Doc.Database).Basins.Count == 0, "Kaynak havzası hedef sisteme sızmaz", results);
                    // An "AT" entity yields no data list while "YS" is active.
                    AssertTest(Data((Entity)t.GetObject(upper.Id, OpenMode.ForRead)) == null,
                        "Etkin olmayan sistem elemanı düzenleme modelinden saklanır", results);
                    AssertTest(RainPipeKeys(targetModel).Count == targetModel.Pipes.Count, "Havza girilmeden yağmursuyu tipi bellidir", results);
                    WriteRecord(t, Doc.Database, "BSH_CALC10", "YS-only");
                    var labels = targetModel.Labels.ToArray();
                    SetActive(t, Doc.Database, "AT");
                    // Switching back to "AT" must show its own record, not the "YS" one just
                    // written.
                    AssertTest(ReadRecord(t, Doc.Database, "BSH_CALC10")[0] == "AT-only",
                        "Kaynak hesap kaydı hedef kaydıyla ezilmez", results);
                    RefreshInTransaction(Doc, t, Read(t, Doc.Database));
                    // Refreshing "AT" must not erase labels belonging to "YS".
                    AssertTest(labels.All(id => !id.IsErased), "Kaynak yenilemesi hedef etiketlerini silmez", results);

                    // Side branch copied 3 m to the right and 0.5 m higher. Its end maps to the
                    // target manhole of the shared middle node, so only one manhole is added, four
                    // in total.
                    CopyOffset(t, b, m, "SIDE12", "Y-SIDE12", -3, 0.5, true, 0);
                    SetActive(t, Doc.Database, "YS");
                    targetModel = Read(t, Doc.Database);
                    var targetSide = targetModel.Pipes.First(e => e.Route == "Y-SIDE12");
                    var commonDown = targetChain[0].B;
                    AssertTest(targetSide.B == commonDown, "Farklı ofsetli yan kol ortak hedef bacaya bağlanır", results);
                    AssertTest(targetSide.Za == 100.5 && targetSide.Zb == 99.5, "Yan kolun bağımsız pozitif kot farkı korunur", results);
                    AssertTest(targetModel.Nodes.Count == 4, "Ortak baca ikinci kez oluşturulmaz", results);
                    SetActive(t, Doc.Database, "AT");
                    // With connect off every manhole is new: three more make seven, and levels
                    // rise by 0.25.
                    CopyOffset(t, b, m, "TEST12", "Y-INDEPENDENT12", -2, 0.25, false, 0);
                    SetActive(t, Doc.Database, "YS");
                    targetModel = Read(t, Doc.Database);
                    var indep = Ordered(targetModel.Pipes.Where(e => e.Route == "Y-INDEPENDENT12").ToList());
                    AssertTest(indep[0].Za == 100.25 && targetModel.Nodes.Count == 7,
                        "Bağlama kapalıyken bağımsız hat ve kendi kot farkı oluşur", results);
                    SetActive(t, Doc.Database, "AT");
                    bad = false;
                    // Repeating the name Y-TEST12 must throw, and the finally block must leave
                    // "AT" active.
                    try { CopyOffset(t, b, m, "TEST12", "Y-TEST12", 1, 0, true, 0); }
                    catch { bad = true; }
                    AssertTest(bad && Active(t, Doc.Database) == "AT", "Mükerrer ad reddedilir; etkin sistem geri yüklenir", results);
                    // As the assertions show, the first value of BSH_SYS_VISIBLE12 controls the
                    // "AT" layers and the second the "YS" layers; SystemLayers applies them.
                    WriteRaw(t, Doc.Database, "BSH_SYS_VISIBLE12", "0", "1");
                    SystemLayers(t, Doc.Database);
                    var atLayer = (LayerTableRecord)t.GetObject(((Entity)t.GetObject(first.Id, OpenMode.ForRead)).LayerId, OpenMode.ForRead);
                    var ysLayer = (LayerTableRecord)t.GetObject(((Entity)t.GetObject(targetChain[0].Id, OpenMode.ForRead)).LayerId, OpenMode.ForRead);
                    AssertTest(atLayer.IsOff && !ysLayer.IsOff, "Atıksu kapalıyken yağmursuyu görünür kalır", results);
                    // Hiding a system only turns its layers off; its pipes are still read into the
                    // model.
                    AssertTest(Read(t, Doc.Database).Pipes.Any(p => p.Key == upper.Key), "Gizlenen sistemin verisi ve hesap modeli korunur", results);
                    WriteRaw(t, Doc.Database, "BSH_SYS_VISIBLE12", "1", "0");
                    SystemLayers(t, Doc.Database);
                    AssertTest(!atLayer.IsOff && ysLayer.IsOff, "Yağmursuyu bağımsız kapatılabilir", results);
                    AssertTest(EntitySystem((Entity)t.GetObject(targetChain[0].Id, OpenMode.ForRead)) == "YS",
                        "Yenileme sistem kimliğini korur", results);
                    SetActive(t, Doc.Database, "YS");
                    AssertTest(ReadRecord(t, Doc.Database, "BSH_CALC10")[0] == "YS-only",
                        "Sistemler arasında geçişte hedef hesabı korunur", results);
                }
            }
            catch (Exception ex) { results.Add("FAIL: " + ex); }
            // The log is written whether or not an exception ended the test early.
            PlanLog("v12-sistem-test.txt", results);
            // The label offset cache is cleared and this drawing's terrain cache entry is removed
            // after the test.
            labelOffsets.Clear();
            terrainCache.Remove(Doc.Database.BlockTableId);
        }
    }
}
