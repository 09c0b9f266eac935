// Basins, calculation, criteria, diameters and design: the commands run in the stand-in host as a user types them
// (prompt answers, dialog fields), then the drawing is read back.
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using Gssoft.Gscad.DatabaseServices;
using Gssoft.Gscad.Geometry;
using Xunit;

namespace Sebeke.Tests
{
    /// <summary>
    /// Most tests start from Example(), so the points picked below lie on its pipes or beside its
    /// manholes, and pipe records are found by route and start level written as text.
    /// </summary>
    public class DesignCommandTests
    {
        // SBORNEK: B-01 (0,0) → B-02 (50,0) → B-03 (100,0) on ANA1 (300 mm), B-04 (50,40) → B-02 on YAN1 (250 mm).
        static PluginHost Example() { var h = new PluginHost(); h.Run("SBORNEK"); return h; }
        /// <summary>
        /// Single throws unless exactly one record matches, and fields 4 and 6 are compared as
        /// exact strings, so a level stored as "100.0" would not match "100".
        /// </summary>
        static string[] Pipe(PluginHost h, string route, string za) => h.Records("P").Single(p => p[4] == route && p[6] == za);
        /// <summary>
        /// Inside the host's transaction, AppendEntity puts the entity in model space,
        /// AddNewlyCreatedDBObject hands it to the transaction and Commit keeps it; the returned 0
        /// only fills Read's result.
        /// </summary>
        static void Append(PluginHost h, Entity e) => h.Read(t =>
        {
            var bt = (BlockTable)t.GetObject(h.Database.BlockTableId, OpenMode.ForRead);
            ((BlockTableRecord)t.GetObject(bt[BlockTableRecord.ModelSpace], OpenMode.ForWrite)).AppendEntity(e); t.AddNewlyCreatedDBObject(e, true); t.Commit(); return 0;
        });

        static void Boundary(PluginHost h)
        {
            // c holds the x,y pairs of a rectangle from (-5,-10) to (105,45) that encloses all
            // four example manholes; its area, 110·55 = 6050 m², is the 0.605 ha in the rain test.
            var pl = new Polyline(); var c = new[] { -5, -10, 105, -10, 105, 45, -5, 45 };
            for (int i = 0; i < 4; i++) pl.AddVertexAt(i, new Point2d(c[2 * i], c[2 * i + 1]), 0, 0, 0);
            pl.Closed = true; Append(h, pl);
        }

        [Theory]
        [InlineData("SBTESTV9")] // runs SBTESTV2 .. SBTESTV8 first (SBTESTV6's catalog, SBTESTV8's crowns and parcels)
        [InlineData("SBTESTREV13")]
        public void SelfTestEndsWithEveryLinePass(string command)
        {
            using (var h = new PluginHost())
            {
                var lines = h.Run(command).Split('\n').Where(l => l.StartsWith("PASS") || l.StartsWith("FAIL")).ToList();
                // Assert.All passes on an empty list, so this guard stops a command that prints no
                // checks from passing.
                Assert.True(lines.Count > 10);
                Assert.All(lines, l => Assert.StartsWith("PASS", l));
            }
        }

        [Fact]
        public void OneUndoTakesBackTheCommandAndRedoRepeatsIt()
        {
            string log = Path.Combine(Path.GetDirectoryName(typeof(Plugin).Assembly.Location), "undo-test-v09.txt");
            // With the old log removed, the count below sees only this run's lines; File.Delete
            // does not throw when the file is missing.
            File.Delete(log);
            using (var h = Example())
            {
                h.Run("SBTESTATOMIK");
                Assert.Equal(4, File.ReadAllLines(log).Count(l => l.StartsWith("PASS")));
                Assert.DoesNotContain(h.Records("P"), p => p[10] == "UNDO_TEST");
            }
        }

        [Fact]
        public void PropertiesEditPipeAndManholeAndReverseTurnsTheRoute()
        {
            using (var h = Example())
            {
                // 25,0 lies on ANA1 between B-01 and B-02; each "label=value" answer fills a
                // dialog field, and the empty answer closes the dialog.
                h.Run("SBOZELLIK", "25,0", "İç çap (mm)=400", "Manning n (kullanıcı girdisi)=0.015", "");
                // After Skip(5), indexes 0 and 3 are fields 5 and 8, which hold the new diameter
                // and Manning n.
                Assert.Equal(new[] { "400", "0.015" }, Pipe(h, "ANA1", "100").Skip(5).Where((v, i) => i == 0 || i == 3));
                h.Run("SBOZELLIK", "50.5,40", "Baca numarası=K-9", "Referans taban kotu (m)=99.5", "");
                string[] k9 = h.Records("N").Single(n => n[4] == "K-9"), yan = Pipe(h, "YAN1", "99.5");
                // The manhole edit carries over to YAN1: its start level becomes 99.5, its field 2
                // holds the manhole's field 1, and its end level 99.2 stays.
                Assert.Equal(new[] { "99.5", k9[1], "99.2" }, new[] { k9[3], yan[2], yan[7] });
                h.Run("SBTERS", "50,20", "Hat");
                yan = Pipe(h, "YAN1", "99.2");
                // The ends swap: the record now starting at 99.2 has K-9's field 1 in field 3 and
                // ends at 99.5.
                Assert.Equal(new[] { k9[1], "99.5" }, new[] { yan[3], yan[7] });
            }
        }

        [Fact]
        public void BasinFlowIsAssignedCalculatedAndExplained()
        {
            using (var h = Example())
            {
                Boundary(h);
                h.Run("SBHAVZA", "-5,10", "Havza adı=H-A", "Atıksu toplam debisi (L/s)=150", "");
                // The basin is picked on its right edge, then ANA1's first pipe (25,0) and YAN1
                // (50,20), so B-02 → B-03 gets no local flow.
                Assert.Contains("2 boruya", h.Run("SBATAMA", "105,20", "25,0", "50,20", ""));
                Assert.Equal(new[] { "H-A", "Atiksu", "150" }, h.Records("H").Single().Skip(2).Take(3));
                // All 150 L/s leave B-02: the 300 mm pipe (full 137 L/s) grows to 400 mm, the others carry 83 and 67 L/s.
                var calc = h.Run("SBHESAP", "Tumu", "");
                // Split by length, 150·50/90 = 83.3 L/s goes to the 50 m ANA1 pipe and 150·40/90 =
                // 66.7 to the 40 m YAN1; the row shows the old and new diameters.
                Assert.Contains("| 300 | 400 |", calc);
                // The private static field is read through reflection and must be null once the
                // command ends.
                Assert.Null(typeof(Plugin).GetField("crownScope", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null)); // later alignments not limited to this scope
                Assert.Equal(new[] { "300", "400", "250" }, new[] { Pipe(h, "ANA1", "100")[5], Pipe(h, "ANA1", "99")[5], Pipe(h, "YAN1", "100")[5] });
                Assert.Contains("** Güncel", h.Run("SBDURUM"));
                var explain = h.Run("SBBORUHESAP", "75,0", "");
                // 75,0 picks B-02 → B-03, whose local, upstream and total flows read 0, 150 and
                // 150.
                Assert.Contains("0 / 150 / 150", explain);
                Assert.Contains("Atanmış havza | H-A", explain);
            }
        }

        [Fact]
        public void RainFlowFollowsTheIdfTableWithTravelTime()
        {
            using (var h = new PluginHost())
            {
                h.Run("SBSISTEM", "Etkin çizim ve hesap sistemi=Yağmursuyu", "", "SBHAT", "", "0,0", "50,0", "100,0", "",
                    "SBOZELLIK", "25,0", "Mansap taban kotu (m)=97.5", "", "SBOZELLIK", "75,0", "Menba taban kotu (m)=97.5", "Mansap taban kotu (m)=97", "");
                Boundary(h);
                // The basin goes to both 50 m pipes, so each takes half. Linear interpolation
                // between (5 min, 150 mm/h) and (60 min, 40 mm/h) at 10.559 min gives 150 -
                // 110·5.559/55 = 138.88 mm/h, and ×10000/3600 that is 385.78 L/s/ha.
                h.Run("SBHAVZA", "-5,10", "Yağmursuyu akış katsayısı C=0.6", "Senaryo süresi (dakika)=10", "", "SBATAMA", "105,20", "25,0", "75,0", "",
                    "SBYAGIS", "Süre dk[0]=5", "Şiddet mm/h[0]=150", "Süre dk[1]=60", "Şiddet mm/h[1]=40", "[Kaydet]");
                // Inlet 10 min + 50 m at 1.49 m/s = 10.559 min; IDF 138.88 mm/h (385.78 L/s/ha) on 0.605 ha · 0.5 share · C 0.6 = 70.02 L/s.
                Assert.Contains("| B-01 | B-02 | 0.303 | 0.6 | 0.182 | 0.182 | 10.559 | 385.783 | 0 | 70.02 |", h.Run("SBHESAP", "Tumu", ""));
            }
        }

        [Fact]
        public void CatalogRulesAndDeliveryCheck()
        {
            using (var h = Example())
            {
                h.Run("SBCAPKATALOG", "#2=650", "[Özel çap ekle]", "");
                Assert.Contains("650", h.Records("DIAMETERS:ILBANK").Single().Skip(3));
                // A minimum diameter of 300 mm puts YAN1's 250 mm pipe below the profile's limit,
                // and the source text is quoted.
                h.Run("SBKURUM", "Belge adı / tarih / madde=Şartname md.5", "En küçük çap mm (0: kapalı)=300", "");
                var check = h.Run("SBTESLIM", "");
                Assert.Contains("YAN1 / B-04 → B-02 | Kurum profili: çap alt sınırı. Kaynak: Şartname md.5", check);
                Assert.Contains("YAN1 | Bu hat için profil bulunmuyor", check);
                Assert.DoesNotContain("ANA1 | Bu hat için profil bulunmuyor", check);
                Assert.Contains("Hesap kaydı yok", check);
            }
        }

        [Fact]
        public void CriteriaDriveTheLevelProposalAndTheIssueList()
        {
            using (var h = Example())
            {
                // A minimum slope of 1 in 250 is 0.004; the cover rises to 1.2 m before the whole
                // network is designed.
                Assert.Contains("=== MELVANIA CalriRio | Tasarım sınırları", h.Run("SBKRITER", "Minimum eğim 1 /=250", "En az dış tepe örtüsü (m)=1.2", ""));
                h.Run("SBTASARIM", "Tumu", "");
                // Shallowest ends: ground 102 - 1.2 cover - 0.3 pipe - 0.05 wall = 100.45, 101 → 99.45.
                Assert.Equal("99.45", Pipe(h, "ANA1", "100.45")[7]);
                var issues = h.Run("SBHATALAR", "");
                Assert.Contains("Havza/debi yok", issues);
                Assert.DoesNotContain("Birden çok mansap", issues); // two pipes meeting in B-02 are no split
            }
        }

        [Fact]
        public void Model3DVersionAndTerrainManager()
        {
            using (var h = Example())
            {
                h.Run("SB3B");
                // Seven matches the example's four manholes plus three pipes.
                Assert.Equal(7, h.Read(t => h.Entities(t).Count(x => x.Key is Solid3d)));
                Assert.Contains("RenbeRo 13.1", h.Run("SBSURUM"));
                Assert.Contains("Arazi bağlantısı yok", h.Run("SBARAZIYONET"));
                foreach (var p in new[] { new Point3d(-10, -10, 103), new Point3d(110, -10, 101), new Point3d(110, 60, 101.6), new Point3d(-10, 60, 103.6) }) Append(h, new DBPoint(p));
                // The 200 m edge limit exceeds the rectangle's diagonal, √(120²+70²) ≈ 138.9 m, so
                // the four corner points give two triangles.
                h.Run("SBARAZI", "En büyük üçgen kenarı (m)=200", "", "-10,-10", "110,-10", "110,60", "-10,60", "");
                var manager = h.Run("SBARAZIYONET", "");
                Assert.Contains("Kaynak sayısı | 4", manager);
                Assert.Contains("Örnek / üçgen | 4 / 2", manager);
            }
        }

        [Fact]
        public void DropDesignSplitsASteepPipeWithManholeDrops()
        {
            using (var h = Example())
            {
                h.Run("SBOZELLIK", "50,-0.5", "Zemin kotu (m)=93", "Referans taban kotu (m)=91", ""); // B-01 → B-02 falls 9 m in 50 m (max 1/6.67)
                Assert.Contains("DEĞİŞMEYECEK", h.Run("SBDUSUTASARIM", "Tumu", ""));
                // Two new manholes on ANA1, a 1.5 m drop in the first; its end levels stay.
                Assert.Equal(new[] { "100-97.5", "91-98", "93.5-91", "96-93.5" }, h.Records("P").Where(p => p[4] == "ANA1").Select(p => p[6] + "-" + p[7]).OrderBy(x => x));
            }
        }

        [Fact]
        public void ExampleV8DrawsNetworkParcelsAndSketch()
        {
            using (var h = new PluginHost())
            {
                h.Run("SBV8ORNEK");
                Assert.Equal(new[] { 3, 2, 4, 3, 1 }, new[] { "N", "P", "PN08", "PE08", "SKETCH08" }.Select(k => h.Records(k).Count));
            }
        }

        [Fact]
        public void CommandIconsAreDrawnOnceInTheBrandColour()
        {
            var basin = (Bitmap)PluginHost.Call("CommandIcon", "SBHAVZA");
            // Assert.Same needs the identical Bitmap, so a second call must return the first
            // drawing and not a new one.
            Assert.Same(basin, PluginHost.Call("CommandIcon", "SBHAVZA"));
            Assert.Same(PluginHost.Call("CommandIcon", "SBTERS"), PluginHost.Call("CommandIcon", "SBPARSELTERS"));
            // ToArgb compares alpha as well, so the pixel must be fully opaque RGB (240,145,36).
            Assert.Equal(Color.FromArgb(240, 145, 36).ToArgb(), basin.GetPixel(14, 14).ToArgb());
        }

        [Fact]
        public void PartialProposalKeepsLocksAndTheOwnMinimumSlope()
        {
            // A length of 100 m at a minimum slope of 0.003 needs a 0.3 m fall, but the ends fall
            // only 0.1 m.
            var e = new DesignEdge("p", "a", "b", "A", null, "A / a → b") { Za = 100, Zb = 99.9, Length = 100, MinSlope = .003 };
            // With no lock the lower end moves: 100 - 0.3 = 99.7.
            Assert.Equal(99.7, ElevationDesigner.Partial(e).Zb, 9);
            // With B locked the upper end rises instead: 99.9 + 0.3 = 100.2.
            e.LockB = true; Assert.Equal(100.2, ElevationDesigner.Partial(e).Za, 9);
            // With both ends locked the levels come back unchanged, even though the slope stays
            // under the minimum.
            e.LockA = true; Assert.Equal(new[] { 100, 99.9 }, new[] { ElevationDesigner.Partial(e).Za, ElevationDesigner.Partial(e).Zb });
        }

        [Fact]
        public void PermissiveDiameterProposalTakesTheLargestSizeAndSaysWhy()
        {
            var edge = new EdgeInput { Id = "p1", From = "a", To = "b", Length = 100, DiameterMm = 200, UpInvert = 100, DownInvert = 99 };
            // The callback puts 1000 L/s on the only edge and recalculates; the trailing true
            // makes the proposal end with a warning, where the same flow throws in DesignTests.
            var r = DiameterDesigner.Propose(new List<EdgeInput> { edge }, new[] { "p1" }, new string[0], new double[] { 200, 300, 400 }, true, .8, 5, 0,
                (es, set) => { set(es[0], 1000); return NetworkEngine.Calculate(new[] { "a", "b" }, es, new List<BasinInput>()); }, true).Single();
            Assert.Equal(400, r.Pipe.DiameterMm);
            Assert.Contains("Katalogda yeterli çap yok", r.Hydraulic.Warning);
        }
    }
}
