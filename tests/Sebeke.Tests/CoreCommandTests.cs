// The core network commands run in the stand-in host as a user types them, then the drawing is read back.
using System.IO;
using System.Linq;
using Gssoft.Gscad.DatabaseServices;
using Gssoft.Gscad.Geometry;
using Xunit;

namespace Sebeke.Tests
{
    /// <summary>
    /// Each test answers the plugin's prompts in the order given to PluginHost.Run, then reads the
    /// drawing back through Records, Entities and Read and compares record fields by index.
    /// </summary>
    public class CoreCommandTests
    {
        /// <summary>
        /// Tests built on this start from the network SBORNEK draws: the first test asserts four
        /// manholes named B-01 to B-04, two ANA1 pipes and one YAN1 pipe.
        /// </summary>
        static PluginHost Example() { var h = new PluginHost(); h.Run("SBORNEK"); return h; }
        /// <summary>
        /// Single throws when no N record, or more than one, has the name in field 4, so a lookup
        /// also checks that the name is unique.
        /// </summary>
        static string[] Node(PluginHost h, string name) => h.Records("N").Single(n => n[4] == name);
        /// <summary>
        /// Entities pairs each entity (Key) with its record (Value), which can be null, hence the
        /// null check; the cast to Circle fails if the manhole is drawn as anything else.
        /// </summary>
        static Point3d Center(PluginHost h, string name) =>
            h.Read(t => ((Circle)h.Entities(t).Single(x => x.Value != null && x.Value[0] == "N" && x.Value[4] == name).Key).Center);

        [Fact]
        public void ExampleDrawsTheNetworkItsLabelsAndProfile()
        {
            using (var h = Example())
            {
                // Sorting first makes the check independent of the order Records returns.
                Assert.Equal(new[] { "B-01", "B-02", "B-03", "B-04" }, h.Records("N").Select(n => n[4]).OrderBy(n => n));
                Assert.Equal(new[] { "ANA1", "ANA1", "YAN1" }, h.Records("P").Select(p => p[4]).OrderBy(r => r));
                Assert.Equal(4, h.Records("L").Count(l => l.Length == 3 && l[1] == "PIPE"));
                // A second SBORNEK on a drawing that already holds the example prints text
                // containing "Örnek için".
                Assert.Contains("Örnek için", h.Run("SBORNEK"));
            }
        }

        [Fact]
        public void DrawingARouteChainsNewManholesWithPipes()
        {
            using (var h = new PluginHost())
            {
                // Enter for the first prompt, three points, then Enter to finish: three points
                // give three manholes and two pipes.
                h.Run("SBHAT", "", "0,0", "30,0", "60,10", "");
                Assert.Equal(3, h.Records("N").Count);
                var pipes = h.Records("P");
                Assert.Equal(2, pipes.Count);
                // All pipes carry the same values in fields 4, 5 and 10.
                Assert.All(pipes, p => Assert.Equal(new[] { "A-01", "300", "BB" }, new[] { p[4], p[5], p[10] }));
                // Fields 2 and 3 of a pipe hold keys matched against a manhole's field 1 elsewhere
                // here, so the first pipe's field 3 equalling the second's field 2 means both meet
                // at the middle manhole.
                Assert.Equal(pipes[0][3], pipes[1][2]);
            }
        }

        [Fact]
        public void PolylineBecomesARouteSplitAtTheSpacing()
        {
            using (var h = new PluginHost())
            {
                h.Read(t =>
                {
                    // An untagged polyline 0,0 → 40,0 → 40,70, 110 units long, committed straight
                    // into model space so SBPOLY finds it as plain geometry.
                    var pl = new Polyline(); pl.AddVertexAt(0, new Point2d(0, 0), 0, 0, 0); pl.AddVertexAt(1, new Point2d(40, 0), 0, 0, 0); pl.AddVertexAt(2, new Point2d(40, 70), 0, 0, 0);
                    var bt = (BlockTable)t.GetObject(h.Database.BlockTableId, OpenMode.ForRead);
                    ((BlockTableRecord)t.GetObject(bt[BlockTableRecord.ModelSpace], OpenMode.ForWrite)).AppendEntity(pl); t.AddNewlyCreatedDBObject(pl, true); t.Commit(); return 0;
                });
                // The point 20,0 lies on the polyline's first segment.
                h.Run("SBPOLY", "20,0", "");
                Assert.Equal(4, h.Records("N").Count);
                Assert.Equal(3, h.Records("P").Count);
                // No record-less polyline may remain, so the source polyline does not survive as
                // plain geometry.
                Assert.Empty(h.Read(t => h.Entities(t).Where(x => x.Key is Polyline && x.Value == null).ToList()));
            }
        }

        [Fact]
        public void ManholeInsertedOnAPipeSplitsIt()
        {
            using (var h = Example())
            {
                // Both answers are 20,0, on the ANA1 pipe running along Y = 0.
                h.Run("SBEKLE", "20,0", "20,0");
                Assert.Equal(5, h.Records("N").Count);
                Assert.Equal(3, h.Records("P").Count(p => p[4] == "ANA1"));
                Point3d c = Center(h, "B-05");
                // The new manhole must sit on that pipe (Y within 1e-9 of 0) near the picked X.
                Assert.True(System.Math.Abs(c.Y) < 1e-9 && c.X > 15 && c.X < 25);
                var b5 = h.Records("N").Single(n => n[4] == "B-05");
                // For each pipe touching B-05, field 6 is taken when B-05 is its field-2 end and
                // field 7 when it is its field-3 end; both must equal B-05's field 3, so the two
                // halves of the split pipe meet it at the same value.
                Assert.Equal(new[] { b5[3], b5[3] }, h.Records("P").Where(p => p[2] == b5[1] || p[3] == b5[1]).Select(p => p[p[2] == b5[1] ? 6 : 7]));
            }
        }

        [Fact]
        public void MovedManholeTakesItsPipeEndAlong()
        {
            using (var h = Example())
            {
                // Picks B-03 near its centre at 100,-0.5 and moves it to 110,5.
                h.Run("SBTASI", "100,-0.5", "110,5");
                Assert.Equal(new Point3d(110, 5, 0), Center(h, "B-03"));
                string key = Node(h, "B-03")[1];
                Line pipe = h.Read(t => (Line)h.Entities(t).Single(x => x.Value != null && x.Value[0] == "P" && x.Value[3] == key).Key);
                // With extend set to true the distance measures how far 110,5 is from the pipe's
                // infinite line, so the pipe end must have followed the manhole.
                Assert.True(pipe.GetClosestPointTo(new Point3d(110, 5, 0), true).DistanceTo(new Point3d(110, 5, 0)) < 1e-8);
            }
        }

        [Fact]
        public void LevelsAndPipeEndsAreEditedAndChecked()
        {
            using (var h = Example())
            {
                // The untouched example passes the check with no warnings.
                Assert.Contains("4 baca, 3 boru; 0 uyarı", h.Run("SBKONTROL"));
                // SBKOT on B-03 with two values, which land in fields 2 and 3 of its record.
                h.Run("SBKOT", "100,-0.5", "103.5", "99.5");
                Assert.Equal(new[] { "103.5", "99.5" }, Node(h, "B-03").Skip(2).Take(2));
                // The empty answer leaves the third value as it was, so the record keeps 99.2
                // there while 98 is written beside it.
                h.Run("SBBORU", "50,20", "200", "98", "", "PVC");
                // The indexed Where picks fields 5, 6, 7 and 10 in record order.
                Assert.Equal(new[] { "200", "98", "99.2", "PVC" }, h.Records("P").Single(p => p[4] == "YAN1").Where((v, i) => i == 5 || i == 6 || i == 7 || i == 10));
                Assert.Contains("YAN1: sıfır/ters eğim", h.Run("SBKONTROL"));
            }
        }

        // The plan's name labels of the first two manholes.
        static System.Collections.Generic.List<DBText> Names(PluginHost h, Transaction t) =>
            h.Entities(t).Where(x => x.Key is DBText && x.Value != null && x.Value[1] == "TEXT" && x.Value[2].StartsWith("N:")).Select(x => (DBText)x.Key).Where(x => x.TextString == "B-01" || x.TextString == "B-02").ToList();

        [Fact]
        public void RefreshRedrawsLostLabelsAndKeepsMovedOnes()
        {
            using (var h = Example())
            {
                h.Read(t =>
                {
                    // B-01's label is erased and B-02's moved 8 units down, both in one committed
                    // transaction.
                    foreach (var x in Names(h, t)) { x.UpgradeOpen(); if (x.TextString == "B-01") x.Erase(); else x.TransformBy(Matrix3d.Displacement(new Vector3d(0, -8, 0))); }
                    t.Commit(); return 0;
                });
                // The moved position is read before SBYENILE so the test can tell whether
                // refreshing put the label back.
                Point3d moved = h.Read(t => Names(h, t).Single(x => x.TextString == "B-02").Position);
                h.Run("SBYENILE");
                var names = h.Read(t => Names(h, t));
                // After SBYENILE the erased label is drawn again, and the moved one keeps its
                // position.
                Assert.Equal(2, names.Count);
                Assert.Equal(moved, names.Single(x => x.TextString == "B-02").Position);
            }
        }

        [Fact]
        public void ProfileDrawsTheRoutePipesResolvingToThePlan()
        {
            using (var h = Example())
            {
                h.Run("SBPROFIL", "20,0", "");
                var lines = h.Records("SP").Where(r => r[1] == "PIPE").ToList();
                Assert.Equal(2, lines.Count);
                var handles = h.Read(t => h.Entities(t).Where(x => x.Value != null && x.Value[0] == "P" && x.Value[4] == "ANA1").Select(x => x.Key.Handle.ToString()).ToList());
                // Field 2 of each profile PIPE record must equal the handle of a plan ANA1 pipe,
                // one to one.
                Assert.Equal(handles.OrderBy(x => x), lines.Select(r => r[2]).OrderBy(x => x));
            }
        }

        // SBPROFIL on ANA1 (grounds 102, 101, 100 at stations 0, 50, 100) at the defaults (datum 96) and at its own scale factors.
        [Theory]
        [InlineData(1, 1, 0, -100, 96)]
        [InlineData(2, 10, 200, -300, 95)]
        public void ProfileAtItsScalesReadsTheStationsUnderThePipesInsideTheFrameWithTheGround(double hs, double vs, double x0, double y0, double datum)
        {
            using (var h = Example())
            {
                // Each "label=value" answer sets one option by its prompt text; the final Enter
                // draws the profile.
                h.Run("SBPROFIL", "75,0", "Yatay ölçek çarpanı=" + hs, "Düşey ölçek çarpanı=" + vs, "Profil başlangıcı X=" + x0, "Profil başlangıcı Y=" + y0, "Kıyas akar kotu=" + datum, "");
                var items = h.Read(t => h.Entities(t).Where(x => x.Value != null && x.Value[0] == "SP").ToList());
                // Station s sits at x0 + s·hs/vs; for the second row station 50 is at 200 +
                // 50·2/10 = 210.
                System.Func<double, double> at = s => x0 + s * hs / vs;
                // The labels are sorted as strings with their X appended; station 50 appears
                // twice, once for each pipe meeting there.
                Assert.Equal(new[] { "Baca 100.00 / 0.00@" + at(0), "Baca 99.00 / 50.00@" + at(50), "Sonraki baca 98.00 / 100.00@" + at(100), "Sonraki baca 99.00 / 50.00@" + at(50) },
                    items.Where(x => x.Value[1] == "STATION").Select(x => ((DBText)x.Key).TextString + "@" + ((DBText)x.Key).Position.X).OrderBy(s => s));
                // The start points of the PAPER lines give the frame's bounds.
                var frame = items.Where(x => x.Value[1] == "PAPER").Select(x => ((Line)x.Key).StartPoint).ToList();
                Assert.All(items.Where(x => x.Value[1] == "PIPE" || x.Value[1] == "CROWN" || x.Value[1] == "PPIPE").SelectMany(x => new[] { ((Line)x.Key).StartPoint, ((Line)x.Key).EndPoint }),
                    p => Assert.True(p.X >= frame.Min(c => c.X) && p.X <= frame.Max(c => c.X) && p.Y >= frame.Min(c => c.Y) && p.Y <= frame.Max(c => c.Y), p.ToString()));
                var ground = items.Where(x => x.Value[1] == "PPIPE").Select(x => (Line)x.Key).SelectMany(l => new[] { l.StartPoint, l.EndPoint }).Select(p => new Point3d(p.X, p.Y, 0)).ToList();
                // Ground falls 1 per 50 from 102, so height y0 + (102 − s/50 − datum)·vs; second
                // row at s = 50: −300 + (102 − 1 − 95)·10 = −240.
                Assert.All(new[] { 0.0, 50, 100 }, s => Assert.Contains(new Point3d(at(s), y0 + (102 - s / 50 - datum) * vs, 0), ground));
                // One axis segment per pipe, between consecutive stations.
                Assert.Equal(new[] { at(0) + "-" + at(50), at(50) + "-" + at(100) }, Axis(h));
            }
        }
        /// <summary>
        /// Drops zero-length axis lines and lists the rest by start X as "startX-endX".
        /// </summary>
        static string[] Axis(PluginHost h) => h.Read(t => h.Entities(t).Where(x => x.Value != null && x.Value[0] == "SP" && x.Value[1] == "AXIS").Select(x => (Line)x.Key)
            .Where(l => l.Length > 0).OrderBy(l => l.StartPoint.X).Select(l => l.StartPoint.X + "-" + l.EndPoint.X).ToArray());

        [Fact]
        public void ProfileDrawnAgainElsewhereHasOneWholeAxis()
        {
            using (var h = Example())
            {
                // One run at X 200, then two at the default: afterwards all marks group at 0, so
                // the chart placed at 200 is gone and the repeats add nothing.
                h.Run("SBPROFIL", "75,0", "Profil başlangıcı X=200", "", "SBPROFIL", "75,0", "", "SBPROFIL", "75,0", "");
                Assert.Equal(new[] { "0-50", "50-100" }, Axis(h));
                Assert.Equal("STATION@0=4 TICK@0=21", Marks(h));
                // The YAN1 profile picked at 50,20 and placed at X 300 forms a second chart.
                h.Run("SBPROFIL", "50,20", "Profil başlangıcı X=300", "");
                Assert.Equal("STATION@0=4 STATION@300=2 TICK@0=21 TICK@300=11", Marks(h));
                // Covered span equals summed length in each chart (100 and 40), so no axis or
                // ground lines overlap.
                Assert.Equal("AXIS@0=0-100/100 AXIS@300=300-340/40 PPIPE@0=0-100/100 PPIPE@300=300-340/40", Cover(h));
                h.Run("SBPROFIL", "75,0", "");
                // Redrawing ANA1 at the default leaves both charts' coverage as it was.
                Assert.Equal("AXIS@0=0-100/100 AXIS@300=300-340/40 PPIPE@0=0-100/100 PPIPE@300=300-340/40", Cover(h));
            }
        }
        // What the axis and ground lines of each chart reach and their drawn length: ANA1's share manhole B-02 with YAN1's.
        static string Cover(PluginHost h) => string.Join(" ", h.Read(t => h.Entities(t).Where(x => x.Value != null && x.Value[0] == "SP" && (x.Value[1] == "AXIS" || x.Value[1] == "PPIPE"))
            .GroupBy(x => x.Value[1] + "@" + (((Line)x.Key).StartPoint.X < 150 ? 0 : 300), x => (Line)x.Key).Select(g => g.Key + "=" + g.Min(l => System.Math.Min(l.StartPoint.X, l.EndPoint.X))
            + "-" + g.Max(l => System.Math.Max(l.StartPoint.X, l.EndPoint.X)) + "/" + g.Sum(l => System.Math.Abs(l.EndPoint.X - l.StartPoint.X))).OrderBy(s => s, System.StringComparer.Ordinal).ToList()));
        // Station labels and scale ticks counted by the chart they stand at (origin 0 or elsewhere).
        static string Marks(PluginHost h) => string.Join(" ", h.Read(t => h.Entities(t).Where(x => x.Value != null && x.Value[0] == "SP" && (x.Value[1] == "STATION" || x.Value[1] == "TICK"))
            .GroupBy(x => x.Value[1] + "@" + ((x.Key is DBText d ? d.Position.X : ((Line)x.Key).StartPoint.X) < 150 ? 0 : 300)).Select(g => g.Key + "=" + g.Count()).OrderBy(s => s, System.StringComparer.Ordinal).ToList()));

        [Fact]
        public void PaletteButtonsSendTheirCommands()
        {
            using (var h = new PluginHost())
            {
                // The panel output lists buttons as bracketed labels; removing the padding after
                // "[" makes the match independent of it.
                Assert.Contains("[Bağlantı denetle]", h.Run("SBPANEL").Replace("[  ", "["));
                // Typing a button's bracketed label runs its command, here drawing the example's
                // four manholes.
                h.Run("[Örnek oluştur]");
                Assert.Equal(4, h.Records("N").Count);
            }
        }

        [Fact]
        public void SelfTestPassesOnTheExample()
        {
            using (var h = Example())
            {
                string output = h.Run("SBTEST");
                // Exactly four output lines start with PASS, and FAIL appears nowhere.
                Assert.Equal(4, output.Split('\n').Count(l => l.StartsWith("PASS")));
                Assert.DoesNotContain("FAIL", output);
            }
        }

        [Fact]
        public void NetworkSurvivesSaveAndReopen()
        {
            // The GUID makes the temporary file name unique for each run.
            string path = Path.Combine(Path.GetTempPath(), "sebeke-roundtrip-" + System.Guid.NewGuid() + ".dwg");
            string[][] before;
            // The pipe records are taken before SAVEAS, then compared as sorted "|"-joined strings
            // after reopening.
            using (var h = Example()) { before = h.Records("P").ToArray(); h.Run("SAVEAS", path); }
            using (var h = new PluginHost(path))
            {
                Assert.Equal(before.Select(p => string.Join("|", p)).OrderBy(x => x), h.Records("P").Select(p => string.Join("|", p)).OrderBy(x => x));
                Assert.Contains("4 baca, 3 boru", h.Run("SBKONTROL"));
            }
        }

        [Fact]
        public void ABranchThatLostItsManholeIsReportedAndTheDrawingStillRefreshes()
        {
            string path = Path.Combine(Path.GetTempPath(), "sebeke-branch-" + System.Guid.NewGuid() + ".dwg");
            using (var h = Example())
            {
                // B-04 is erased directly, leaving the YAN1 pipe pointing at a manhole that no
                // longer exists.
                h.Read(t => { var n = h.Entities(t).Single(x => x.Value != null && x.Value[0] == "N" && x.Value[4] == "B-04").Key; n.UpgradeOpen(); n.Erase(); t.Commit(); return 0; });
                h.Run("SAVEAS", path);
            }
            using (var h = new PluginHost(path))
            {
                // SBKONTROL, an Enter and SBYENILE run in one session on the reopened drawing.
                string output = h.Run("SBKONTROL", "", "SBYENILE");
                Assert.Contains("YAN1: eksik baca bağlantısı", output);
                Assert.DoesNotContain("**", output);
            }
            // The file is deleted only after the second host has been disposed.
            File.Delete(path);
        }
    }
}
