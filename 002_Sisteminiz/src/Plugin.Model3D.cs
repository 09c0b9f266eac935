/*
 * Adds cross-system clash marking, the choice of criteria source, scoped elevation design, a
 * manhole-spacing lookup, a 3D solid model of the active system and a self-test command. Settings
 * live as tagged DBPoints read through Setting and Data. The CRITERIA13 flag, read by PdfEnabled,
 * decides whether table rules restrict diameters and slopes in EligibleSizes and ScopedElevations.
 * The self-test builds a small network in an empty drawing, checks these paths and writes its
 * results and output files next to the assembly.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Gssoft.Gscad;
using Gssoft.Gscad.ApplicationServices;
using Gssoft.Gscad.DatabaseServices;
using Gssoft.Gscad.EditorInput;
using Gssoft.Gscad.Geometry;
using Gssoft.Gscad.Runtime;
using Microsoft.Win32;

namespace Sebeke
{
    public partial class Plugin : IExtensionApplication
    {
        /// <summary>
        /// Does nothing unless the CROSS13 setting exists; its field 1 is the clearance limit. Each
        /// crossing gets a plan circle, coloured 1 when the gap is below the limit and 3 otherwise,
        /// plus a text label. A rectangle is then drawn on every profile that contains the crossing
        /// pipe.
        /// </summary>
        private static void DrawSystemCrossings(Transaction t, BlockTableRecord b, Model m)
        {
            DBPoint setting = Setting(t, "CROSS13");
            if (setting == null) return;
            EnsurePlanLayer(t, "SB_CAKISMA13", 1);
            double limit = Num(Data(setting)[1]);
            foreach (SystemCrossing crossing in SystemCrossings(t, m))
            {
                renderOwner = null;
                Circle mark = new Circle(crossing.Point, Vector3d.ZAxis, 1.2);
                Add(t, b, mark, "SB_CAKISMA13");
                mark.ColorIndex = crossing.Gap < limit ? 1 : 3;
                Put(mark, "L");
                DraftText(t, b, crossing.Other.Route + " / açıklık " + D2(crossing.Gap) + " m", crossing.Point + Vector3d.YAxis * 2, 0.8, "SB_CAKISMA13", 0, null);
                foreach (DBPoint profile in m.Profiles)
                {
                    List<Pipe> pipes;
                    // Profiles whose data cannot be resolved into a pipe list are skipped rather
                    // than aborting the whole drawing.
                    try { pipes = ProfilePipes(m, ProfileData(profile)); }
                    catch { continue; }
                    if (!pipes.Contains(crossing.Pipe)) continue;
                    string[] data = ProfileData(profile);
                    // The station is the sum of the lengths of the profile's pipes before the
                    // crossing pipe, plus the crossing pipe's length times Fraction. For example,
                    // preceding lengths 40 and 30 and a 50 m pipe at fraction 0.2 give 80.
                    double station = pipes.TakeWhile(p => p != crossing.Pipe).Sum(p => Length(m, p)) + Length(m, crossing.Pipe) * crossing.Fraction;
                    // Profile fields 4, 3 and 2 serve here as the horizontal factor, the vertical
                    // factor and the reference elevation, and 36 is a fixed offset above the
                    // profile origin. For example, origin Y=-100, reference 100, factor 10 and
                    // OtherZ=101.5 give y=-49.
                    double x = profile.Position.X + station * Num(data[4]);
                    double y = profile.Position.Y + 36 + (crossing.OtherZ - Num(data[2])) * Num(data[3]);
                    // The box height is the other pipe's diameter in metres times the vertical
                    // factor. The four lines below form a rectangle 1.2 units wide centred on the
                    // station.
                    double height = crossing.Other.Diameter / 1000.0 * Num(data[3]);
                    DraftLine(t, b, new Point3d(x - .6, y, 0), new Point3d(x + .6, y, 0), "SB_CAKISMA13", null);
                    DraftLine(t, b, new Point3d(x - .6, y + height, 0), new Point3d(x + .6, y + height, 0), "SB_CAKISMA13", null);
                    DraftLine(t, b, new Point3d(x - .6, y, 0), new Point3d(x - .6, y + height, 0), "SB_CAKISMA13", null);
                    DraftLine(t, b, new Point3d(x + .6, y, 0), new Point3d(x + .6, y + height, 0), "SB_CAKISMA13", null);
                    DraftText(t, b, crossing.Other.Route + " Ø" + S(crossing.Other.Diameter) + " / " + D2(crossing.Gap) + " m", new Point3d(x + 1, y + height + 1, 0), 0.8, "SB_CAKISMA13", Math.PI / 2, null);
                }
            }
        }

        // PDF'deki normal eğimler yalnız PDF profili etkinken uygulanır; hız/örtü /
        // derinlikler elle girilen ortak proje kriterlerinden gelir.
        private static bool PdfEnabled(Transaction t)
        {
            // True only when the setting exists and its field 1 is exactly "1"; a missing setting
            // means manual criteria.
            DBPoint setting = Setting(t, "CRITERIA13");
            return setting != null && Data(setting)[1] == "1";
        }
        /// <summary>
        /// When the table is off, the catalogue is returned unchanged. When it is on, only
        /// diameters with an exact table rule are kept, and an empty result throws so the design
        /// never runs on no sizes.
        /// </summary>
        private static double[] EligibleSizes(Transaction t, double[] catalog)
        {
            if (!PdfEnabled(t)) return catalog;
            var pdf = Standards.Defaults();
            double[] result = catalog.Where(d => Standards.Exact(pdf, d) != null).ToArray();
            if (result.Length == 0) throw new InvalidOperationException("Seçili katalogda PDF tablosuna ait çap yok. SBCAPKATALOG ile çapları belirleyin.");
            return result;
        }
        /// <summary>
        /// Shows the built-in rule table read-only with a checkbox and stores the choice as
        /// CRITERIA13. Cancelling throws before StoreSetting, so the stored setting is left
        /// unchanged.
        /// </summary>
        private static void CriteriaProfileTable()
        {
            Run((t, b, m) =>
            {
                using (Form dialog = new Form { Text = "Kriter kaynağı — PDF profili / elle girilen kriterler", Width = 1180, Height = 650, StartPosition = FormStartPosition.CenterParent })
                {
                    DataTable table = new DataTable();
                    foreach (string column in new[] { "Çap mm", "Min eğim 1/n", "Max eğim 1/n", "AS doluluk %", "YS doluluk %", "Baca aralığı m", "İstisnai min 1/n", "İstisnai max 1/n" }) table.Columns.Add(column);
                    foreach (Rule rule in Standards.Defaults()) table.Rows.Add(rule.Diameter, rule.MinDen, rule.MaxDen, rule.FillAt, rule.FillYs, rule.Spacing, rule.ExceptionalMinDen, rule.ExceptionalMaxDen);
                    var usePdf = new CheckBox { Text = "PDF tablosunu bütün olarak uygula: çapa göre eğim, AS/YS doluluğu ve baca aralığı", Checked = PdfEnabled(t), Dock = DockStyle.Top, Height = 48 };
                    var note = new Label { Dock = DockStyle.Top, Height = 110, Text = "Kullanıcı PDF: OSB/KSS beton ve betonarme boru kriterleri, 20.04.2004\nSeçili: tablonun normal eğimleri, aktif sistemin doluluğu ve baca aralığı birlikte kullanılır; tüm boru malzemelerine proje tercihinizle uygulanır. Tabloda olmayan çaplar otomatik tasarımda kullanılmaz.\nKapalı: SBKRITER / SBKURUM / SBKURUMTABLO ile girilen değerler geçerlidir; bu değerler silinmez. PDF'de bulunmayan hız, örtü ve derinlik sınırları elle girilir.\nİstisnai eğimler bilgi amaçlı gösterilir; PDF'nin koşullu istisnaları otomatik açılmaz. Hız uyarısı çap büyütmez. Düşü tasarımı ayrı komutla, isteğe bağlı 1–4 m uygulanır." };
                    var grid = new DataGridView { Dock = DockStyle.Fill, DataSource = table, ReadOnly = true, AllowUserToAddRows = false, AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill };
                    var keep = new Button { Text = "Seçimi kaydet", Dock = DockStyle.Bottom, Height = 42, DialogResult = DialogResult.OK };
                    // The Fill grid is added first, so the docked label, checkbox and button claim
                    // their edges and the grid takes the remaining space.
                    dialog.Controls.Add(grid);
                    dialog.Controls.Add(note);
                    dialog.Controls.Add(usePdf);
                    dialog.Controls.Add(keep);
                    if (ShowBrandedDialog(dialog) != DialogResult.OK) throw new OperationCanceledException();
                    StoreSetting(t, b, "CRITERIA13", usePdf.Checked ? "1" : "0", "4", Standards.Source, "1");
                    Doc.Editor.WriteMessage("\nKriter kaynağı: " + (usePdf.Checked ? "PDF tablosu (normal eğimler)" : "Elle girilen kriterler") + ". Uygulamak için kot / çap / düşü tasarımı komutunu çalıştırın.");
                }
            });
        }
        /// <summary>
        /// Builds design edges for the whole network so neighbouring levels stay consistent. Both
        /// ends of each unselected pipe are locked, so only the selected pipes can move. Table
        /// slopes and a 4 m drop limit are applied to every edge. If the full solve throws, each
        /// edge gets a partial proposal instead.
        /// </summary>
        private static List<DesignProposal> ScopedElevations(Transaction t, Model m, DesignCriteria criteria, List<Pipe> selected)
        {
            if (selected.Count == 0) throw new InvalidOperationException("Boru seçilmedi.");
            var keys = new HashSet<string>(selected.Select(p => p.Key));
            var edges = DesignInput(m);
            foreach (DesignEdge e in edges)
            {
                // First throws if no pipe matches the edge key.
                Pipe p = m.Pipes.First(x => x.Key == e.Key); Rule rule = PipeRule(t, p, 0);
                // Only selected pipes must have a table rule while the table is on; unselected
                // pipes without a rule keep their default slope limits.
                if (keys.Contains(e.Key) && PdfEnabled(t) && rule == null) throw new InvalidOperationException(PipeTitle(m, p) + ": çap PDF tablosunda yok; elle kriteri seçin veya çapı düzenleyin.");
                if (rule != null) { e.MinSlope13 = rule.MinSlope; e.MaxSlope13 = rule.MaxSlope; }
                e.MaxDrop13 = 4; if (!keys.Contains(e.Key)) e.LockA = e.LockB = true;
            }
            List<DesignProposal> proposals;
            try { proposals = ElevationDesigner.Propose(edges, criteria); }
            catch (InvalidOperationException ex)
            {
                Doc.Editor.WriteMessage("\nTam kısıtlı çözüm bulunamadı: " + ex.Message + ". Seçili borularda aynı kriter kaynağıyla sınırlı öneri hazırlanıyor; çözülemeyen koşullar önizlemede gösterilir.");
                proposals = edges.Select(ElevationDesigner.Partial).ToList();
            }
            return proposals;
        }
        /// <summary>
        /// Table spacing wins when a rule exists. Otherwise the result is the smallest positive
        /// value among the institution setting's field 3 and the BSH_RULES10 records that match
        /// institution, material (or "*") and diameter range, and it is infinity when none applies.
        /// For example, a setting of 100 and a 200–400 record of 60 give 60 for a 300 mm pipe.
        /// </summary>
        private static double Spacing(Transaction t, Pipe p)
        {
            Rule rule = PipeRule(t, p, 0); if (rule != null) return rule.Spacing;
            double value = double.PositiveInfinity;
            DBPoint setting = Setting(t, "RULE:" + DrawingStyle(t).Institution);
            if (setting != null && Num(Data(setting)[3]) > 0) value = Num(Data(setting)[3]);
            foreach (string entry in ReadRecord(t, Doc.Database, "BSH_RULES10"))
            {
                string[] fields = entry.Split('\t');
                if (fields.Length >= 10 && fields[0] == DrawingStyle(t).Institution && (fields[2] == "*" || fields[2].Equals(p.Material, StringComparison.OrdinalIgnoreCase)) && p.Diameter >= Num(fields[3]) && p.Diameter <= Num(fields[4]) && Num(fields[5]) > 0) value = Math.Min(value, Num(fields[5]));
            }
            return value;
        }
        /// <summary>
        /// Rebuilds the 3D model of the active system: previous MODEL13 solids of that system are
        /// erased, then one solid is drawn per pipe and one per manhole.
        /// </summary>
        [CommandMethod("SB3B")]
        public void Model3D()
        {
            if (!RequireLicense()) return;
            Run((t, b, m) =>
            {
                // Each system gets its own layer; "YS" uses colour 5 and any other system uses
                // colour 1.
                string layer = "SB_3B_" + Active(t, Doc.Database); EnsurePlanLayer(t, layer, Active(t, Doc.Database) == "YS" ? (short)5 : (short)1);
                foreach (ObjectId id in b)
                {
                    Entity e = t.GetObject(id, OpenMode.ForRead) as Entity; if (e == null) continue;
                    string[] data = Data(e);
                    // Only MODEL13 solids in the active system are erased, so the other system's
                    // model stays in the drawing.
                    if (data != null && data[0] == "MODEL13" && InSystem(e)) { e.UpgradeOpen(); e.Erase(); }
                }
                // Borular iç çapla, eksenleri akış kotunun bir yarıçap üstünde olacak şekilde çizilir.
                foreach (Pipe p in m.Pipes)
                {
                    Node upstream = m.Nodes.First(x => x.Key == p.A); Node downstream = m.Nodes.First(x => x.Key == p.B);
                    // The radius in metres comes from the diameter in millimetres, and the axis is
                    // raised by that radius so the pipe bottom sits on the invert. For example,
                    // Ø300 with Za=103 puts the axis at 103.15.
                    double radius = p.Diameter / 2000.0; Point3d start = new Point3d(upstream.P.X, upstream.P.Y, p.Za + radius), end = new Point3d(downstream.P.X, downstream.P.Y, p.Zb + radius);
                    // Pipes whose ends coincide in 3D are skipped, because no direction can be
                    // derived.
                    Vector3d direction = end - start; if (direction.Length < 1e-6) continue;
                    using (Solid3d solid = new Solid3d())
                    {
                        // The cylinder is created centred on the origin along Z. It is shifted up
                        // by half its length so its base is at the origin, rotated from Z onto the
                        // pipe direction, and then moved to the start point.
                        solid.CreateFrustum(direction.Length, radius, radius, radius);
                        solid.TransformBy(Matrix3d.Displacement(new Vector3d(0, 0, direction.Length / 2)));
                        Vector3d axis = Vector3d.ZAxis.CrossProduct(direction);
                        // The cross product vanishes when the direction is parallel to Z. A
                        // downward pipe is then flipped 180° about X, and an upward one needs no
                        // rotation.
                        if (axis.Length > 1e-8) solid.TransformBy(Matrix3d.Rotation(Vector3d.ZAxis.GetAngleTo(direction), axis, Point3d.Origin));
                        else if (direction.Z < 0) solid.TransformBy(Matrix3d.Rotation(Math.PI, Vector3d.XAxis, Point3d.Origin));
                        solid.TransformBy(Matrix3d.Displacement(start - Point3d.Origin));
                        Add(t, b, solid, layer); Put(solid, "MODEL13", p.Key);
                    }
                }
                // Baca görseli, temsili 1 m çap.
                foreach (Node n in m.Nodes)
                {
                    // Manhole height is ground minus invert, and nodes whose ground is not above
                    // the invert are skipped. Each manhole is a cylinder of radius 0.5 centred
                    // halfway up.
                    double height = n.Ground - n.Invert; if (height <= 0) continue;
                    Solid3d solid = new Solid3d(); solid.CreateFrustum(height, .5, .5, .5);
                    solid.TransformBy(Matrix3d.Displacement(new Vector3d(n.P.X, n.P.Y, n.Invert + height / 2)));
                    Add(t, b, solid, layer); Put(solid, "MODEL13", n.Key);
                }
                Doc.Editor.WriteMessage("\nEtkin sistemin 3B sunum modeli oluşturuldu. Borular iç çap, bacalar temsili 1 m çapla çizildi. Kot/çap değişince SB3B ile yeniden üretin. Diğer sistem için sistemi değiştirip SB3B çalıştırın.");
            });
        }
        [CommandMethod("SBTESTREV13")]
        public void TestRevision13()
        {
            if (!RequireLicense()) return;
            List<string> results = new List<string>();
            string outDir = Path.GetDirectoryName(typeof(Plugin).Assembly.Location);
            try
            {
                using (Transaction t = Doc.Database.TransactionManager.StartTransaction())
                {
                    Setup(t, Doc.Database);
                    BlockTableRecord b = Space(t, Doc.Database); Model m = Read(t, Doc.Database);
                    if (m.Nodes.Count > 0) throw new System.Exception("Test yalnız boş çizimde çalışır.");
                    Node n1 = NewNode(t, b, m, new Point3d(0, 0, 0), 105, 2), n2 = NewNode(t, b, m, new Point3d(40, 0, 0), 104, 2), n3 = NewNode(t, b, m, new Point3d(80, 20, 0), 103, 2), n4 = NewNode(t, b, m, new Point3d(40, 40, 0), 105, 2);
                    Pipe p1 = NewPipe(t, b, m, n1, n2, 300, "ANA", 103.0, 102.0), p2 = NewPipe(t, b, m, n2, n3, 300, "ANA", 102.0, 101.0), p3 = NewPipe(t, b, m, n4, n2, 300, "YAN", 103.0, 102.5);
                    foreach (Pipe p in m.Pipes) { p.Material = "BB"; SavePipe(t, p); }
                    var original = m.Pipes.ToDictionary(p => p.Key, p => p.Diameter);
                    p1.Diameter = 500; p2.Diameter = 500; SavePipe(t, p1); SavePipe(t, p2); AlignChangedCrowns(t, m, original, true);
                    // p1 was Ø300 at Za=103, so its crown was 103.3. Keeping the crown at Ø500
                    // gives Za=102.8.
                    AssertTest(Math.Abs(p1.Za - 102.8) < 1e-8, "Toplu çap: menba üst iç kot korundu", results);
                    // The downstream crown of p1 and the upstream crown of p2 must be equal at
                    // their shared manhole.
                    AssertTest(Math.Abs((p2.Za + p2.Diameter / 1000) - (p1.Zb + p1.Diameter / 1000)) < 1e-8, "Toplu çap: ortak baca üst iç kot eşitlendi", results);
                    StoreSetting(t, b, "CRITERIA13", "1", "4", Standards.Source, "0");
                    // With the table switched on, a 1000 mm pipe must get a maximum slope of 1/75.
                    AssertTest(Math.Abs(PipeRule(t, p1, 1000).MaxSlope - 1.0 / 75) < 1e-10, "Ø1000 maksimum eğim 1/75", results);
                    AssertTest(Math.Abs(FillLimit(t, m, p1.Key, 1000, .8) - .70) < 1e-8, "AS çapa bağlı doluluk", results);
                    DBPoint point = new DBPoint(new Point3d(0, -100, 0)); Add(t, b, point, "SB_VERI"); Put(point, "R", "ANA", "0", "5", ".5"); m.Profiles.Add(point); SyncInverts(t, m); RefreshInTransaction(Doc, t, m);
                    AssertTest(Num(Data(point)[2]) == Standards.Datum(new[] { p1.Zb, p2.Zb }), "Otomatik kıyas kotu", results);
                    List<DBText> texts = b.Cast<ObjectId>().Select(id => t.GetObject(id, OpenMode.ForRead)).OfType<DBText>().ToList();
                    AssertTest(texts.Any(x => x.TextString == "BACASINDAN GELEN KOL"), "Örnek profil yan kol satırı", results);
                    AssertTest(texts.Where(x => Data(x) != null && Data(x).Length > 2 && (Data(x)[2].StartsWith("N:") || Data(x)[2].StartsWith("G:"))).All(x => Math.Abs(x.Rotation) < 1e-10), "Plan baca adı ve kapak açısı 0", results);
                    AssertTest(texts.All(x => x.TextStyleId.ObjectClass.Name == "AcDbTextStyleTableRecord"), "Sabit yazı stili", results);
                    var rows = Compute(t, m); AssertTest(Tables(m, rows, false).Columns.Count == 25, "AS örneği 25 sütun", results); AssertTest(Tables(m, rows, true).Columns.Count == 26, "YS örneği 26 sütun", results);
                    // The test network is committed before Layouts and Model3D run, so those
                    // commands see it.
                    WriteXlsx(Path.Combine(outDir, "Rev13-Test-Hesap.xlsx"), new List<DataTable>{Tables(m, rows, false),Tables(m, rows, true)}); t.Commit();
                }
                Layouts(); Model3D();
                using (Transaction t = Doc.Database.TransactionManager.StartTransaction())
                {
                    var bodies = Space(t, Doc.Database).Cast<ObjectId>().Select(id => t.GetObject(id, OpenMode.ForRead)).OfType<Solid3d>().ToList();
                    // The expected 7 solids are 3 pipes plus 4 manholes.
                    AssertTest(bodies.Count == 7, "3B boru ve baca katıları", results);
                    AssertTest(bodies.All(s => s.GeometricExtents.MaxPoint.Z > 100), "3B gerçek kotlar", results);
                }
                Doc.Database.SaveAs(Path.Combine(outDir, "Rev13-Test.dwg"), DwgVersion.AC1027);
                Doc.SendStringToExecute("_.ZOOM _E ", true, false, false);
            }
            catch (System.Exception ex) { results.Add("FAIL " + ex); }
            File.WriteAllLines(Path.Combine(outDir, "Rev13-Test.txt"), results, Encoding.UTF8);
            Doc.Editor.WriteMessage("\n" + String.Join("\n", results));
        }
    }
}
