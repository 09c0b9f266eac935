// The route, selection, label and archive commands run in the stand-in host as a user types them, on the example
// network (SBORNEK: B-01 0,0 -> B-02 50,0 -> B-03 100,0 on ANA1; B-04 50,40 -> B-02 on YAN1; profile at 0,-160).
using System.IO;
using System.Linq;
using Gssoft.Gscad.DatabaseServices;
using Gssoft.Gscad.Geometry;
using Xunit;

namespace Sebeke.Tests
{
    /// <summary>
    /// Each test runs route, selection, label, archive and self-test commands in a fresh host,
    /// typing commands, answers and bracketed buttons as lines, and then reads the plug-in data
    /// lists back. The tests use pipe records P with fields 2 and 3 holding the end-manhole keys, 4
    /// the route, 5 the diameter, 6 and 7 the inverts, 8 the Manning n and 9 the route type.
    /// Manhole records N hold a key in field 1, a name in field 4 and a label position in 5 and 6.
    /// Named drawing records are read by reflection through the plug-in's ReadRecord, and the
    /// self-test logs are read from files beside the plug-in assembly. Edits that would break the
    /// network are checked both for their message and for an unchanged route list.
    /// </summary>
    public class RouteCommandTests
    {
        static PluginHost Example() { var h = new PluginHost(); h.Run("SBORNEK"); return h; }
        /// <summary>
        /// Route names of all pipes in sorted order, so each route appears once for each pipe it
        /// owns.
        /// </summary>
        static string[] Routes(PluginHost h) => h.Records("P").Select(p => p[4]).OrderBy(r => r).ToArray();
        /// <summary>
        /// ReadRecord is found by name and argument types through PluginHost.Call and gets the
        /// transaction, the database and the key.
        /// </summary>
        static string[] Record(PluginHost h, string key) => h.Read(t => (string[])PluginHost.Call("ReadRecord", t, h.Database, key));
        /// <summary>
        /// Read's transaction would be thrown away, so the Commit is what keeps the outline in the
        /// drawing.
        /// </summary>
        static void Outline(PluginHost h, params double[] xy) => h.Read(t =>
        {
            var pl = new Polyline(); for (int i = 0; i < xy.Length; i += 2) pl.AddVertexAt(i / 2, new Point2d(xy[i], xy[i + 1]), 0, 0, 0); pl.Closed = true;
            var bt = (BlockTable)t.GetObject(h.Database.BlockTableId, OpenMode.ForRead);
            ((BlockTableRecord)t.GetObject(bt[BlockTableRecord.ModelSpace], OpenMode.ForWrite)).AppendEntity(pl); t.AddNewlyCreatedDBObject(pl, true); t.Commit(); return 0;
        });

        [Fact]
        public void BatchPropertiesChangeTheDiameterOfARoute()
        {
            using (var h = Example())
            {
                // "Hat" mode applies the diameter to the whole route picked at 25,0, so both ANA1
                // pipes change and YAN1 keeps 250.
                h.Run("SBTOPLU", "Hat", "25,0", "Çapı değiştir=1", "Yeni iç çap (mm)=400", "", "");
                Assert.Equal(new[] { "ANA1 400", "ANA1 400", "YAN1 250" }, h.Records("P").Select(p => p[4] + " " + p[5]).OrderBy(x => x));
                // Two new routes leave B-03 so that ANA1 no longer ends alone at the outlet.
                h.Run("SBHAT", "", "100,0", "150,0", "", "SBHAT", "", "100,0", "100,-40", "");
                // "Aralik" mode takes the pipes between the picks at 75,0 and 25,0, which are the
                // two ANA1 pipes.
                h.Run("SBTOPLU", "Aralik", "75,0", "25,0", "Çapı değiştir=1", "Yeni iç çap (mm)=500", "", "");
                Assert.Equal(new[] { "500", "500" }, h.Records("P").Where(p => p[4] == "ANA1").Select(p => p[5]));
            }
        }

        [Fact]
        public void BatchDiameterChangeAlignsTheCrownsOfThePickedPipes()
        {
            using (var h = Example())
            {
                // "Boru" mode changes only the single pipe picked at 25,0.
                h.Run("SBTOPLU", "Boru", "25,0", "Çapı değiştir=1", "Yeni iç çap (mm)=250", "", "");
                // Fields 4 to 7 are route, diameter and two inverts; the second ANA1 pipe and YAN1
                // keep their values.
                Assert.Equal(new[] { "ANA1 250 100.05 99.05", "ANA1 300 99 98", "YAN1 250 100 99.2" }, h.Records("P").Select(p => string.Join(" ", p.Skip(4).Take(4))).OrderBy(x => x));
            }
        }

        [Fact]
        public void RouteSettingsRenameTheRouteItsTypeAndProfile()
        {
            using (var h = Example())
            {
                // One dialog both renames ANA1, changes its route type and reverses its flow.
                h.Run("SBHATAYAR", "25,0", "", "Yeni hat adı=ANA9", "Hat türü=Yan", "Akış yönünü ters çevir=1", "");
                var pipes = h.Records("P").Where(p => p[4] == "ANA9").ToList();
                // Field 9 is the route type, now Yan for both pipes.
                Assert.Equal(new[] { "Yan", "Yan" }, pipes.Select(p => p[9]));
                Assert.Equal("ANA9", h.Records("R").Single()[1]);
                // After the reversal B-01 is the downstream end of one of the pipes.
                Assert.Contains(pipes, p => p[3] == h.Records("N").Single(n => n[4] == "B-01")[1]);
            }
        }

        [Fact]
        public void SplitAndMergeRoutesKeepThePipes()
        {
            using (var h = Example())
            {
                // The split at 75,0 gives the pipe from there on a new route, and that route gets
                // its own profile.
                h.Run("SBHATBOL", "75,0", "");
                Assert.Equal(new[] { "ANA1", "SMawSRtPlit", "YAN1" }, Routes(h));
                Assert.Equal(new[] { "ANA1", "SMawSRtPlit" }, h.Records("R").Select(r => r[1]).OrderBy(r => r));
                // Merging the two routes picked at 25,0 and 75,0 returns the ANA1 name and a
                // single profile.
                h.Run("SBHATBIRLESTIR", "25,0", "75,0", "");
                Assert.Equal(new[] { "ANA1", "ANA1", "YAN1" }, Routes(h));
                Assert.Equal("ANA1", h.Records("R").Single()[1]);
                // SBKOLBIRLESTIR after a new split also gives back the two-pipe ANA1.
                h.Run("SBHATBOL", "75,0", "", "SBKOLBIRLESTIR", "25,0", "75,0", "");
                Assert.Equal(new[] { "ANA1", "ANA1", "YAN1" }, Routes(h));
            }
        }

        [Fact]
        public void PlanSettingsSwitchToTheIskiTemplate()
        {
            using (var h = Example())
            {
                h.Run("SBPLANAYAR", "Plan ölçeği 1 /=1000", "Etiket şablonu=ISKI", "");
                // The STYLE record holds the scale denominator and the template name.
                Assert.Equal(new[] { "STYLE", "1000", "ISKI" }, h.Records("STYLE").Single().Take(3));
                var labels = h.Records("L").Where(l => l.Length > 1).ToList();
                // The expected counts are one leader for each of the four manholes and one arrow
                // mask for each of the three pipes.
                Assert.Equal(4, labels.Count(l => l[1] == "LEADER"));
                Assert.Equal(3, labels.Count(l => l[1] == "ARROW_MASK"));
                // Some text on the drawing starts with "1:", which is the scale text.
                Assert.Contains(h.Read(t => h.Entities(t).Select(x => x.Key).OfType<DBText>().Select(x => x.TextString).ToList()), s => s.StartsWith("1:"));
            }
        }
        [Fact]
        public void ProfileInvertsComeFromTheLimitsGivenOnTheProfileLine()
        {
            using (var h = Example())
            {
                // The pipe whose field 2 holds B-01's key is ANA1's first pipe.
                System.Func<string[]> pipe = () => h.Records("P").Single(x => x[2] == h.Records("N").Single(n => n[4] == "B-01")[1]);
                // The pick at 12.5,-106.5 lies on the profile, and 98.5 and 100.5 become the
                // pipe's lower and upper inverts.
                h.Run("SBPROFILKOT", "12.5,-106.5", "", "", "98.5", "100.5", "");
                Assert.Equal(new[] { "100.5", "98.5" }, pipe().Skip(6).Take(2));
                // Once the upstream invert is locked, the second pair of limits changes only the
                // lower invert.
                h.Run("SBOZELLIK", "25,0", "Menba kotunu kilitle=1", "", "SBPROFILKOT", "12.5,-106.5", "", "", "99", "100.7", "");
                // The upper invert stays 100.5 and the lower takes 99.
                Assert.Equal(new[] { "100.5", "99" }, pipe().Skip(6).Take(2));
            }
        }

        [Fact]
        public void WasteDemandLoadsTheBasinAndTheDistributionAndCsvShowIt()
        {
            using (var h = Example())
            {
                // The outline is 20 m by 40 m, so the basin covers 800 m².
                Outline(h, 40, 10, 60, 10, 60, 50, 40, 50);
                // The basin is made from the outline, assigned to the pipe picked at 50,20, then
                // loaded at 2 L/s/ha.
                h.Run("SBHAVZA", "40,30", "", "SBATAMA", "40,30", "50,20", "", "SBATIKSU", "40,30", "Kapasite (L/s/ha)=2", "", "", "");
                // 800 m² is 0.08 ha, and 0.08 × 2 gives 0.16 L/s in field 4.
                Assert.Equal("0.16", h.Records("H").Single()[4].Substring(0, 4));
                Assert.Contains("| H1 | Atiksu | 800 | 0.16 | YAN1 | B-04 → B-02 | 40 | 100 | 0.16 | Atama geçerli", h.Run("SBDAGILIM", ""));
                string csv = Path.Combine(Path.GetTempPath(), "route-test-" + System.Guid.NewGuid() + ".csv");
                h.Run("SBCSV", "Atiksu", csv);
                // The CSV uses quoted, semicolon-separated fields, and the YAN1 row carries the 40
                // m length and the 0.16 flow.
                Assert.Contains("\"B-04\";\"B-02\";\"40\";\"\";\"0.16\"", File.ReadAllText(csv));
            }
        }

        [Fact]
        public void RenumberingRunsFromTheOutletUpTheMainRouteFirst()
        {
            using (var h = Example())
            {
                // Numbers start at 5 with prefix K and the two-digit form.
                h.Run("SBNUMARA", "Baca ön eki=K", "Başlangıç numarası=5", "", "");
                var n = h.Records("N").ToDictionary(x => x[1], x => x[4]);
                // The order runs from the outlet B-03 at 100 up ANA1 to B-01 at 0, then to B-04 at
                // 50,40 on the side route.
                Assert.Equal(new[] { "K-05", "K-06", "K-07", "K-08" }, new[] { 100, 50, 0, 50.01 }.Select(x => n[Key(h, x)]));
            }
        }
        /// <summary>
        /// The nearest manhole to (x, 0) is taken, except that 50.01 means the point (50.01, 40),
        /// whose nearest manhole is B-04 and not B-02.
        /// </summary>
        static string Key(PluginHost h, double x) => h.Read(t => h.Entities(t).Where(e => e.Value != null && e.Value[0] == "N").OrderBy(e => ((Circle)e.Key).Center.DistanceTo(new Point3d(x, x == 50.01 ? 40 : 0, 0))).First().Value[1]);

        [Fact]
        public void RouteTableRenamesARoute()
        {
            using (var h = Example())
            {
                // Row 0 of the route table is ANA1 here.
                h.Run("SBHATLAR", "Yeni hat adı[0]=ANA7", "[İsimleri uygula]");
                Assert.Equal(new[] { "ANA7", "ANA7", "YAN1" }, Routes(h));
                Assert.Equal("ANA7", h.Records("R").Single()[1]);
            }
        }

        [Fact]
        public void DeletingARouteAManholeOrAMiddleManholeKeepsTheRestJoined()
        {
            using (var h = Example())
            {
                // Deleting YAN1 also removes B-04, which no other pipe uses.
                h.Run("SBSIL", "Hat", "50,20", "[Yes]");
                Assert.Equal(new[] { "ANA1", "ANA1" }, Routes(h));
                Assert.Equal(3, h.Records("N").Count);
                // B-02 now has one pipe in and one out, so removing it joins them into a single
                // pipe.
                h.Run("SBBACASIL", "50,-0.5");
                Assert.Equal(2, h.Records("N").Count);
                // The joined pipe keeps 300 mm, the upstream invert 100 and the downstream invert
                // 98.
                Assert.Equal(new[] { "300", "100", "98" }, h.Records("P").Single().Skip(5).Take(3));
                // Deleting B-03 removes the last pipe, and no manhole remains afterwards.
                h.Run("SBSIL", "Baca", "100,-0.5", "[Yes]");
                Assert.Empty(h.Records("P"));
                Assert.Empty(h.Records("N"));
            }
        }

        [Fact]
        public void DeletingAPipeOrAManholeKeepsTheProfilesOfRoutesThatStillHavePipes()
        {
            using (var h = Example())
            {
                h.Run("SBSIL", "Boru", "50,20", "[Yes]");
                // A profile stays while its route still has a pipe, and goes once the whole route
                // is deleted.
                Assert.Equal("ANA1", h.Records("R").Single()[1]);
                h.Run("SBSIL", "Baca", "100,-0.5", "[Yes]");
                Assert.Equal("ANA1", h.Records("R").Single()[1]);
                h.Run("SBSIL", "Hat", "25,0", "[Yes]");
                Assert.Empty(h.Records("R"));
            }
        }

        [Fact]
        public void RoutesRenameAfterANamedRouteIsDeleted()
        {
            using (var h = Example())
            {
                // YAN1 gets a name label and is hidden before being deleted, and the route table
                // must still rename ANA1 afterwards.
                h.Run("SBHATYONET", "Hat adı yaz[1]=1", "Görünür[1]=0", "[Uygula]", "SBSIL", "Hat", "50,20", "[Yes]");
                h.Run("SBHATLAR", "Yeni hat adı[0]=ANA7", "[İsimleri uygula]");
                Assert.Equal(new[] { "ANA7", "ANA7" }, Routes(h));
                // Route settings must also rename it after the named route has gone.
                h.Run("SBHATAYAR", "25,0", "", "Yeni hat adı=ANA8", "");
                Assert.Equal(new[] { "ANA8", "ANA8" }, Routes(h));
            }
        }

        [Fact]
        public void ShowingAllRoutesShowsTheHiddenRoutesManholes()
        {
            using (var h = Example())
            {
                // Hidden entities are listed by kind and key and sorted, so the sets can be
                // compared.
                System.Func<string[]> hidden = () => h.Read(t => h.Entities(t).Where(x => !x.Key.Visible).Select(x => x.Value[0] + x.Value[1]).OrderBy(k => k).ToArray());
                var before = hidden();
                h.Run("SBHATYONET", "Görünür[1]=0", "[Uygula]");
                // Hiding YAN1 hides its upstream manhole B-04 as well.
                Assert.Contains("N" + h.Records("N").Single(n => n[4] == "B-04")[1], hidden());
                h.Run("SBHATYONET", "[Tümünü göster]", "[Uygula]", "SBYENILE");
                // Showing all routes and redrawing gives back exactly the hidden set from before.
                Assert.Equal(before, hidden());
            }
        }

        [Fact]
        public void SketchDrawsTheNetworkUnscaled()
        {
            using (var h = Example())
            {
                // The sketch is placed at 300,0.
                h.Run("SBKROKI", "300,0");
                Assert.Single(h.Records("SKETCH08"));
                var texts = h.Read(t => h.Entities(t).Where(x => x.Key.Layer.EndsWith("SB_KROKI")).Select(x => x.Key).OfType<DBText>().Select(x => x.TextString).ToList());
                Assert.Contains("ŞEMATİK ŞEBEKE — ÖLÇEKSİZ", texts);
                // ANA1 runs from 0 to 100, so its length text reads 100.00 m.
                Assert.Contains("ANA1  L=100.00 m", texts);
                // B-04 is erased directly, without the plug-in's commands, so that the second
                // sketch meets a network missing one manhole.
                h.Read(t => { var n = h.Entities(t).Single(x => x.Value != null && x.Value[0] == "N" && x.Value[4] == "B-04").Key; n.UpgradeOpen(); n.Erase(); t.Commit(); return 0; });
                Assert.DoesNotContain("**", h.Run("SBKROKI", "300,100"));
                // Two ANA1 length texts exist, one in each sketch.
                Assert.Equal(2, h.Read(t => h.Entities(t).Count(x => x.Key is DBText d && d.TextString == "ANA1  L=100.00 m")));
            }
        }
        [Fact]
        public void RouteSelectionPicksEveryElementOfTheRoute()
        {
            using (var h = Example())
            {
                Assert.Contains("ANA1: ", h.Run("SBHATSEC", "25,0"));
                // The command leaves its result as the editor's implied selection, which is read
                // back here.
                var picked = Gssoft.Gscad.ApplicationServices.Application.DocumentManager.MdiActiveDocument.Editor.SelectImplied().Value.GetObjectIds();
                var pipes = h.Read(t => h.Entities(t).Where(x => x.Value != null && x.Value[0] == "P").ToDictionary(x => x.Key.ObjectId, x => x.Value[4]));
                // Only the pipes in the selection are checked, and they must be the two ANA1
                // pipes.
                Assert.Equal(new[] { "ANA1", "ANA1" }, picked.Where(pipes.ContainsKey).Select(id => pipes[id]));
            }
        }

        [Fact]
        public void SelectionPanelAndApplyChangeTheSelectedPipe()
        {
            using (var h = Example())
            {
                h.Run("SBSECIMPANEL", "25,0");
                // The panel opens at the pick of 25,0, and the wait gives it time to come up
                // before the next lines are typed.
                System.Threading.Thread.Sleep(1500);
                // The panel change is applied first, then SBSECIMUYGULA sets the Manning n of the
                // same selected pipe.
                h.Run("Çap mm=1", "#3=450", "[İşaretli alanları seçilen borulara uygula]");
                h.Run("SBSECIMUYGULA", "Manning n değişsin=1", "Manning n=0.02", "");
                // The picked pipe ends at 450 mm with n 0.02, and the other two keep their values.
                Assert.Equal(new[] { "250 0.013", "300 0.013", "450 0.02" }, h.Records("P").Select(p => p[5] + " " + p[8]).OrderBy(x => x));
            }
        }

        [Fact]
        public void SelectionApplyAsksAgainOnEachUse()
        {
            using (var h = Example())
            {
                h.Run("SBSECIMPANEL", "25,0");
                System.Threading.Thread.Sleep(1500);
                // The trailing 75,0 is typed after the first use ends, for the next pick of the
                // selection.
                h.Run("SBSECIMUYGULA", "Manning n değişsin=1", "Manning n=0.02", "", "75,0");
                System.Threading.Thread.Sleep(1500);
                h.Run("SBSECIMUYGULA", "Çap değişsin=1", "Çap mm=400", "");
                // The pipe at 25,0 gets only the new n and the pipe at 75,0 gets only the new
                // diameter.
                Assert.Equal(new[] { "250 0.013", "300 0.02", "400 0.013" }, h.Records("P").Select(p => p[5] + " " + p[8]).OrderBy(x => x));
            }
        }

        [Fact]
        public void LabelLocksAreKeptAndReleased()
        {
            using (var h = Example())
            {
                // The pick at 1.7,-5.2 falls on B-01's label.
                h.Run("SBETIKETKILIT", "1.7,-5.2", "", "Kilitle");
                var b01 = h.Records("N").Single(n => n[4] == "B-01")[1];
                // Each lock entry starts with a kind prefix and B-01's key before "|".
                Assert.Equal(new[] { "G:" + b01, "N:" + b01 }, Record(h, "BSH_LABEL_LOCKS10").Select(r => r.Split('|')[0]).OrderBy(k => k));
                h.Run("SBETIKETKILIT", "1.7,-5.2", "", "Ac");
                Assert.Empty(Record(h, "BSH_LABEL_LOCKS10"));
            }
        }

        [Fact]
        public void ArchiveComparesAndMarksRevisions()
        {
            using (var h = Example())
            {
                // Marks are refused until a revision has been saved.
                Assert.Contains("Önce SBARSIV Kaydet", h.Run("SBARSIVISARET", "Ac"));
                // A revision is saved, then the diameter of one pipe changes.
                h.Run("SBREVIZYON", "Kaydet", "Revizyon açıklaması=ilk", "", "SBTOPLU", "Boru", "25,0", "Çapı değiştir=1", "Yeni iç çap (mm)=500", "", "");
                Assert.Single(Record(h, "BSH_ARCHIVES10"));
                // The comparison lists a changed pipe row.
                Assert.Contains("| Değişti | P", h.Run("SBARSIV", "Karsilastir", ""));
                h.Run("CANCEL", "SBARSIVISARET", "Ac");
                // The mark record holds "1".
                Assert.Equal(new[] { "1" }, Record(h, "BSH_REVISION_MARK10"));
                Assert.Contains("REV: Değişti", h.Read(t => h.Entities(t).Where(x => x.Key.Layer.EndsWith("SB_REVIZYON_FARK")).Select(x => x.Key).OfType<DBText>().Select(x => x.TextString).ToList()));
            }
        }

        [Fact]
        public void TitleBlockDataIsKept()
        {
            using (var h = Example())
            {
                h.Run("SBANTET", "Proje adı=Deneme", "Revizyon=R01", "");
                // The first three fields are the project name, the office and the revision.
                Assert.Equal(new[] { "Deneme", "Örnek Proje Ofisi", "R01" }, Record(h, "BSH_TITLE10").Take(3));
            }
        }

        [Fact]
        public void VisualExampleDrawsRouteY1()
        {
            using (var h = new PluginHost())
            {
                h.Run("SBV7GORSEL");
                Assert.Equal(new[] { "Y1", "Y1", "Y1" }, Routes(h));
                // The example manholes include Y1-5.
                Assert.Contains("Y1-5", h.Records("N").Select(n => n[4]));
            }
        }

        [Fact]
        public void MovingAManholeLabelKeepsTheManhole()
        {
            using (var h = Example())
            {
                // The label at 3.7,-5.2 is moved to 10,-10, and that position goes into fields 5
                // and 6 of B-01.
                h.Run("SBETIKET", "3.7,-5.2", "10,-10");
                System.Func<string[]> n = () => h.Records("N").Single(x => x[4] == "B-01");
                Assert.Equal(new[] { "10", "-10" }, n().Skip(5).Take(2));
                // After the scale changes to 1/1000 the label is picked at its new place, 12,-10.
                h.Run("SBPLANAYAR", "Plan ölçeği 1 /=1000", "", "SBETIKET", "12,-10", "20,-20");
                Assert.Equal(new[] { "20", "-20" }, n().Skip(5).Take(2));
                // The manhole circle stays at the origin, so only the label moved.
                Assert.Equal(new Point3d(0, 0, 0), h.Read(t => ((Circle)h.Entities(t).Single(x => x.Value != null && x.Value[0] == "N" && x.Value[4] == "B-01").Key).Center));
            }
        }

        [Fact]
        public void ProfileSettingsSetDatumAndScales()
        {
            using (var h = Example())
            {
                // The answers give a datum of 95 and two scale values.
                h.Run("SBPROFILAYAR", "12.5,-106.5", "95", "5", "1", "1");
                Assert.Equal(new[] { "R", "ANA1", "95", "5", "1" }, h.Records("R").Single().Take(5));
                // Exactly one entity has a data list starting with DATUM_MANUAL13:.
                Assert.Single(h.Read(t => h.Entities(t).Where(x => x.Value != null && x.Value[0].StartsWith("DATUM_MANUAL13:")).ToList()));
            }
        }
        /// <summary>
        /// The self-tests write their logs next to the plug-in assembly.
        /// </summary>
        static string LogPath(string file) => Path.Combine(Path.GetDirectoryName(typeof(Plugin).Assembly.Location), file);
        static string[] Log(string file) => File.ReadAllLines(LogPath(file));
        /// <summary>
        /// Logs are deleted before each run so that an old log cannot pass the check.
        /// </summary>
        static void Clear(params string[] files) { foreach (var f in files) File.Delete(LogPath(f)); }

        [Fact]
        public void SelfTestsOfSystemsStressAndNativeErasePass()
        {
            using (var h = Example())
            {
                Clear("v10-stress-test.txt", "v12-kayit-test.txt", "erase-test-v09.txt");
                // The printed count for the waste system matches the example's 4 manholes and 3
                // pipes.
                Assert.Contains("AT nodes=4 pipes=3 basins=0", h.Run("SBINCELE121"));
                h.Run("SBSTRES10", "SBTESTSISTEMKAYIT12", "SBTESTERASE");
                foreach (var file in new[] { "v10-stress-test.txt", "v12-kayit-test.txt", "erase-test-v09.txt" }) Assert.All(Log(file), l => Assert.StartsWith("PASS", l));
                // The erase log must have exactly three lines.
                Assert.Equal(3, Log("erase-test-v09.txt").Length);
            }
        }

        [Fact]
        public void SelfTestV10Passes()
        {
            using (var h = new PluginHost())
            {
                Clear("v10-test.txt");
                Assert.DoesNotContain("FAIL", h.Run("SBTESTV10"));
                // The V10 log must hold exactly 25 lines, each one starting with PASS.
                Assert.Equal(25, Log("v10-test.txt").Length);
                Assert.All(Log("v10-test.txt"), l => Assert.StartsWith("PASS", l));
            }
        }
        [Fact]
        public void RouteEditsRefuseWhatWouldBreakTheNetwork()
        {
            using (var h = Example())
            {
                // 25,0 is on ANA1's first pipe, and a split there is refused.
                Assert.Contains("Bölme hattın ilk borusundan önce yapılamaz", h.Run("SBHATBOL", "25,0", ""));
                // Both picks fall on ANA1, and merging needs two different routes.
                Assert.Contains("İki farklı şebeke hattı seçin.", h.Run("SBHATBIRLESTIR", "25,0", "75,0"));
                // B-02 has two inflows, so it cannot be removed as an intermediate manhole.
                Assert.Contains("yalnız bir giriş ve bir çıkışı olan ara baca", h.Run("SBBACASIL", "50,-0.5"));
                // A rename to a name that is already in use is refused.
                Assert.Contains("Bu hat adı zaten kullanılıyor.", h.Run("SBHATAYAR", "25,0", "", "Yeni hat adı=YAN1", ""));
                Assert.Equal(new[] { "ANA1", "ANA1", "YAN1" }, Routes(h));
                // After the four refusals the routes and all four manholes are unchanged.
                Assert.Equal(4, h.Records("N").Count);
            }
        }
    }
}
