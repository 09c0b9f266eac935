// Parcel lines, the two systems, terrain limits, crossings, checks and sheets run in the stand-in host as a user types them.
using System;
using System.Collections.Generic;
using System.Linq;
using Gssoft.Gscad.DatabaseServices;
using Gssoft.Gscad.Geometry;
using Xunit;

namespace Sebeke.Tests
{
    /// <summary>
    /// Each test runs parcel, system, terrain, crossing, rule, health and print-layout commands in
    /// a fresh host, mostly on the example network, typing commands and answers as lines. It then
    /// reads back the plug-in data lists and entities. Parcel squares are the PN08 records, whose
    /// field 1 is a key and field 3 a level, and parcel pipes are the PE08 records, whose fields 3
    /// and 4 name their end squares. The helpers turn those into position-keyed levels and
    /// "x,y&gt;x,y" pipe strings, so the assertions compare geometry and do not depend on keys or
    /// record order. Commands that refuse an edit are checked both for their message and for
    /// leaving the pipes unchanged.
    /// </summary>
    public class ParcelCommandTests
    {
        // The example network with a parcel line 20,20 -> 30,20 -> 30,30 drawn from 99.5 at 1/200.
        static PluginHost Parcel()
        {
            // The answers set a first level of 99.5, take the default for the next prompt, then
            // pick three points and end the line with an empty answer.
            var h = new PluginHost();
            h.Run("SBORNEK", "SBPARSEL", "İlk akar kotu=99.5", "", "20,20", "30,20", "30,30", "");
            return h;
        }
        /// <summary>
        /// Read disposes its transaction, so the Commit here is what keeps the appended entity in
        /// model space.
        /// </summary>
        static ObjectId Add(PluginHost h, Entity e) => h.Read(t =>
        {
            var bt = (BlockTable)t.GetObject(h.Database.BlockTableId, OpenMode.ForRead);
            var id = ((BlockTableRecord)t.GetObject(bt[BlockTableRecord.ModelSpace], OpenMode.ForWrite)).AppendEntity(e); t.AddNewlyCreatedDBObject(e, true); t.Commit(); return id;
        });
        /// <summary>
        /// The flat array holds x,y pairs, so pair i/2 becomes vertex i/2 with no bulge or width.
        /// </summary>
        static Polyline Poly(bool closed, params double[] xy)
        {
            var p = new Polyline { Closed = closed };
            for (int i = 0; i < xy.Length; i += 2) p.AddVertexAt(i / 2, new Point2d(xy[i], xy[i + 1]), 0, 0, 0);
            return p;
        }
        // Parcel square levels by position ("x,y" -> level) and pipe ends as "x,y>x,y".
        static Dictionary<string, double> Levels(PluginHost h) =>
            h.Read(t => h.Entities(t).Where(x => x.Value != null && x.Value[0] == "PN08").ToDictionary(x => P(((BlockReference)x.Key).Position), x => double.Parse(x.Value[3], System.Globalization.CultureInfo.InvariantCulture)));
        /// <summary>
        /// Invariant formatting keeps keys like "20,20" free of the culture's decimal separator;
        /// whole numbers print without decimals.
        /// </summary>
        static string P(Point3d p) => FormattableString.Invariant($"{p.X},{p.Y}");
        static List<string> Pipes(PluginHost h)
        {
            // Square keys from field 1 are mapped to their block positions so that pipe ends can
            // be written as points.
            var at = h.Read(t => h.Entities(t).Where(x => x.Value != null && x.Value[0] == "PN08").ToDictionary(x => x.Value[1], x => P(((BlockReference)x.Key).Position)));
            // Sorting makes the list independent of record order, and a pipe end without a drawn
            // square would throw here.
            return h.Records("PE08").Select(e => at[e[3]] + ">" + at[e[4]]).OrderBy(x => x).ToList();
        }
        /// <summary>
        /// Levels are compared with a 1e-6 tolerance because the slope arithmetic does not give
        /// exact decimals.
        /// </summary>
        static void Near(double expected, double actual) => Assert.True(Math.Abs(expected - actual) < 1e-6, expected + " != " + actual);
        /// <summary>
        /// A self-test passes only with no FAIL in the output and exactly the expected number of
        /// PASS lines.
        /// </summary>
        static void AllPass(string output, int lines)
        {
            Assert.DoesNotContain("FAIL", output);
            Assert.Equal(lines, output.Split('\n').Count(l => l.StartsWith("PASS")));
        }

        [Fact]
        public void ParcelLinesAreDrawnFromPointsAndFromAPolylineWithLevelsAndLabels()
        {
            using (var h = Parcel())
            {
                var z = Levels(h);
                // At 1/200 each 10 m segment drops 0.05 m: 99.5 at 20,20, then 99.45 at 30,20 and
                // 99.4 at 30,30.
                Near(99.5, z["20,20"]); Near(99.45, z["30,20"]); Near(99.4, z["30,30"]);
                Assert.Equal(new[] { "20,20>30,20", "30,20>30,30" }, Pipes(h));
                // One ARROW label is expected for each of the two pipes.
                Assert.Equal(2, h.Records("PL08").Count(l => l[1] == "ARROW"));
                Assert.Equal(new[] { "P-01" }, h.Records("PG08").Select(g => g[2]));
                Add(h, Poly(false, 60, 60, 60, 80));
                // The polyline is picked at its midpoint 60,70 and given a first level of 98.
                h.Run("SBPARSELPOLY", "60,70", "İlk akar kotu=98", "");
                // The 20 m polyline at 1/200 drops 0.1 m, so its end at 60,80 sits at 97.9.
                Near(97.9, Levels(h)["60,80"]);
                Assert.Equal(new[] { "P-01", "P-02" }, h.Records("PG08").Select(g => g[2]).OrderBy(x => x));
            }
        }

        [Fact]
        public void SquareSettingsFixItsLevelAndTheSquaresBelowFollow()
        {
            using (var h = Parcel())
            {
                // Fixing 30,20 at 99 moves the squares downstream of it and leaves the upstream
                // square as it was.
                h.Run("SBPARSELAYAR", "30,20", "Akar kotu=99", "");
                var z = Levels(h);
                // 30,30 follows 10 m at 1/200 below the fixed 99, giving 98.95, while 20,20 keeps
                // 99.5.
                Near(99, z["30,20"]); Near(98.95, z["30,30"]); Near(99.5, z["20,20"]);
                // Field 4 of the record for the square fixed at 99 is expected to be empty.
                Assert.Equal("", h.Records("PN08").Single(n => n[3] == "99")[4]);
            }
        }

        [Fact]
        public void ManholeInsertedThenRemovedAndTheLineReversedKeepLevels()
        {
            using (var h = Parcel())
            {
                // The new manhole is placed at 25,20 on the first pipe.
                h.Run("SBPARSELEKLE", "25,20", "25,21");
                // Halfway along a pipe from 99.5 to 99.45 the new square gets 99.475, so the
                // pipe's levels are kept.
                Near(99.475, Levels(h)["25,20"]);
                Assert.Equal(new[] { "20,20>25,20", "25,20>30,20", "30,20>30,30" }, Pipes(h));
                h.Run("SBPARSELBACASIL", "25,20");
                Assert.Equal(new[] { "20,20>30,20", "30,20>30,30" }, Pipes(h));
                // Reversing the line picked at 30,25 keeps every level, so the pipes now run
                // uphill and the command warns about zero or reverse slope.
                Assert.Contains("sıfır / ters eğim", h.Run("SBPARSELTERS", "30,25"));
                Assert.Equal(new[] { "30,20>20,20", "30,30>30,20" }, Pipes(h));
                // 20,20 keeps its 99.5 after the reversal, which shows that levels are not
                // recomputed.
                Near(99.5, Levels(h)["20,20"]);
            }
        }

        [Fact]
        public void LineSplitAtAManholeThenJoinedKeepsTheFirstName()
        {
            using (var h = Parcel())
            {
                // Splitting at 30,25 with prefix K gives the cut-off part a new K group beside
                // P-01.
                h.Run("SBPARSELBOL", "30,25", "K");
                Assert.Equal(new[] { "K-01", "P-01" }, h.Records("PG08").Select(g => g[2]).OrderBy(x => x));
                // The two pipes now carry two distinct group values in field 2.
                Assert.Equal(2, h.Records("PE08").Select(e => e[2]).Distinct().Count());
                // Joining the two parts leaves a single group named K-01 and the original two
                // pipes.
                h.Run("SBPARSELBIRLESTIR", "25,20", "30,25");
                Assert.Equal("K-01", h.Records("PG08").Single()[2]);
                Assert.Equal(new[] { "20,20>30,20", "30,20>30,30" }, Pipes(h));
            }
        }

        [Fact]
        public void EditsThatWouldBreakTheLineAreRefusedAndLeaveTheDrawing()
        {
            using (var h = Parcel())
            {
                // 30,30 is the end of the line, so it cannot be removed as an intermediate
                // manhole.
                Assert.Contains("ara baca seçin", h.Run("SBPARSELBACASIL", "30,30"));
                // 20,20 lies at a pipe end, not inside a pipe, so no manhole can be inserted
                // there.
                Assert.Contains("boru içinde bir nokta", h.Run("SBPARSELEKLE", "25,20", "20,20"));
                // Both picks fall on the same parcel line, and joining needs two different lines.
                Assert.Contains("İki farklı parsel hattı", h.Run("SBPARSELBIRLESTIR", "25,20", "30,25"));
                Assert.Equal(new[] { "20,20>30,20", "30,20>30,30" }, Pipes(h));
            }
        }

        [Fact]
        public void SlopeCommandFixesAGroupAndSplitCommandRemovesIt()
        {
            using (var h = Parcel())
            {
                // The group's slope denominator 100 gives a 0.1 m drop for each 10 m segment below
                // the 98 set at 20,20.
                h.Run("SODASLOPE", "20,20", "Bu düğümün akar kotu=98", "Grubun otomatik eğim paydası=100", "");
                var z = Levels(h);
                Near(98, z["20,20"]); Near(97.9, z["30,20"]); Near(97.8, z["30,30"]);
                // Splitting the group at 30,25 removes every parcel record of any kind.
                h.Run("SODA_SPLIT", "30,25");
                Assert.Empty(h.Records("PN08")); Assert.Empty(h.Records("PE08")); Assert.Empty(h.Records("PG08"));
            }
        }

        [Fact]
        public void ParcelOnANetworkManholeFollowsItsInvertAndIsChecked()
        {
            using (var h = new PluginHost())
            {
                // The line is drawn from downstream, starting on network manhole B-02 at 50,0;
                // [Yes] confirms the link to it.
                h.Run("SBORNEK", "SBPARSEL", "Mansaptan menbaya çiz=1", "", "50,0", "[Yes]", "50,-10", "60,-10", "70,-10", "");
                // The linked square takes B-02's level of 99.
                Near(99, Levels(h)["50,0"]);
                Assert.Contains("0 bulgu", h.Run("SBPARSELKONTROL", ""));
                // Setting 50,-10 to 98.5 puts it below the 99 at the network end the line flows
                // to, which the check reports as reverse slope.
                h.Run("SBPARSELAYAR", "50,-10", "Akar kotu=98.5", "");
                Assert.Contains("ters eğim", h.Run("SBPARSELKONTROL", ""));
                // [Cancel] leaves all three parcel pipes, [No] removes one of them, and [Yes] on
                // the pick at 55,-10 removes every one that remains.
                h.Run("SBSIL", "Parsel", "65,-10", "[Cancel]");
                Assert.Equal(3, h.Records("PE08").Count);
                h.Run("SBSIL", "Parsel", "65,-10", "[No]");
                Assert.Equal(2, h.Records("PE08").Count);
                h.Run("SBSIL", "Parsel", "55,-10", "[Yes]");
                Assert.Empty(h.Records("PE08"));
            }
        }

        [Fact]
        public void LinesAreEditedBesideALineEndingOnANetworkManhole()
        {
            using (var h = new PluginHost())
            {
                // The first line ends on B-02 with [Yes] linking it; the second one, 60,20 to
                // 80,20, is free of the network.
                h.Run("SBORNEK", "SBPARSEL", "", "30,10", "40,10", "50,0", "[Yes]", "", "SBPARSEL", "", "60,20", "70,20", "80,20", "");
                // Inserting at 65,20, removing 70,20 and reversing at 75,20 all work on the free
                // line beside the linked one.
                h.Run("SBPARSELEKLE", "65,20", "65,21", "SBPARSELBACASIL", "70,20", "SBPARSELTERS", "75,20");
                // Removing 70,20 joins its two pipes and the reversal turns both, so 65,20 now
                // drains to 60,20 while the linked line is unchanged.
                Assert.Equal(new[] { "30,10>40,10", "40,10>50,0", "65,20>60,20", "80,20>65,20" }, Pipes(h));
                // 41,9 lies on the pipe 40,10 to 50,0 that ends on the network manhole, and the
                // split makes a third group K-01 there.
                h.Run("SBPARSELBOL", "41,9", "K");
                Assert.Equal(new[] { "K-01", "P-01", "P-02" }, h.Records("PG08").Select(g => g[2]).OrderBy(x => x));
                // Joining 33,10 with 41,9 merges P-01 back into K-01 and leaves P-02 alone.
                h.Run("SBPARSELBIRLESTIR", "33,10", "41,9");
                Assert.Equal(new[] { "K-01", "P-02" }, h.Records("PG08").Select(g => g[2]).OrderBy(x => x));
            }
        }

        [Fact]
        public void SystemsSwitchHideAndConvert()
        {
            using (var h = new PluginHost())
            {
                // Records shows only the active system, so after switching to rain the waste
                // manholes are gone from it.
                h.Run("SBORNEK", "SBSISTEM", "Etkin çizim ve hesap sistemi=Yağmursuyu", "");
                Assert.Empty(h.Records("N"));
                // Converting is refused while the target system already holds a network.
                Assert.Contains("Hedef sistem dolu", h.Run("SBSISTEMTURU"));
                h.Run("SBATIKSUACIKAPAT", "SBYAGMURACIKAPAT");
                var off = h.Read(t => ((LayerTable)t.GetObject(h.Database.LayerTableId, OpenMode.ForRead)).Cast<ObjectId>().Select(id => (LayerTableRecord)t.GetObject(id, OpenMode.ForRead))
                    .Where(l => l.Name.StartsWith("BS_")).ToLookup(l => l.Name.Substring(3, 2), l => l.IsOff));
                Assert.All(off["AT"], Assert.True); Assert.All(off["YS"], Assert.True);
                // The first SBSISTEM line activates waste and the second converts its network.
                h.Run("SBSISTEM", "Etkin çizim ve hesap sistemi=Atıksu", "", "SBSISTEMTURU", "");
                // All four example manholes are listed right after the conversion.
                Assert.Equal(4, h.Records("N").Count);
                h.Run("SBSISTEM", "Etkin çizim ve hesap sistemi=Atıksu", "");
                // Selecting waste once more lists no manholes, so the network has left that
                // system.
                Assert.Empty(h.Records("N"));
            }
        }

        [Fact]
        public void OffsetRouteBecomesTheOtherSystemAndTheirCrossingIsListed()
        {
            using (var h = new PluginHost())
            {
                // The route picked at 50,20 is YAN1, copied 10 m sideways into the other system as
                // Y2.
                h.Run("SBORNEK", "SBOFSETSISTEM", "50,20", "Diğer sistem hattı=Y2", "Yatay mesafe, m=10", "");
                // 0.5 is the clearance that is checked; the empty line ends the prompt.
                string crossings = h.Run("SBSISTEMCAKIS", "0.5", "");
                Assert.Contains("Gerekli açıklık sağlanmıyor", crossings);
                // Y2 runs along x = 60 and crosses ANA1, which lies on y = 0, at 60,0.
                Assert.Contains("X 60, Y 0", crossings);
                h.Run("SBSISTEM", "Etkin çizim ve hesap sistemi=Yağmursuyu", "");
                // Fields 4, 6 and 7 of the single rain pipe are its route name and two inverts.
                Assert.Equal(new[] { "Y2", "99", "98.2" }, h.Records("P").Single().Where((v, i) => i == 4 || i == 6 || i == 7));
                // The manholes sit at YAN1's ends 50,0 and 50,40 moved 10 m in x.
                Assert.Equal(new[] { "60,0", "60,40" }, h.Read(t => h.Entities(t).Where(x => x.Value != null && x.Value[0] == "N").Select(x => P(((Circle)x.Key).Center)).OrderBy(x => x).ToList()));
            }
        }

        [Fact]
        public void SelfTestsOfParcelsSystemsAndTheV3ToV5ChainPass()
        {
            using (var h = new PluginHost())
            {
                // The parcel and system self-tests share one host; SBTESTV5 gets a fresh one.
                AllPass(h.Run("SBTESTPARSEL11"), 24);
                AllPass(h.Run("SBTESTSISTEM12"), 30);
            }
            using (var h = new PluginHost()) AllPass(h.Run("SBTESTV5"), 51);
        }

        [Fact]
        public void TerrainIsLinkedBoundedAndUnlinked()
        {
            using (var h = new PluginHost())
            {
                h.Run("SBORNEK");
                // Four points with elevations around the example network give the terrain its
                // levels.
                foreach (var p in new[] { new Point3d(-10, -10, 102.2), new Point3d(110, -10, 99.8), new Point3d(110, 60, 100.5), new Point3d(-10, 60, 102.9) }) Add(h, new DBPoint(p));
                // The longest triangle edge allowed is 200 m, and the four corner picks bound the
                // terrain.
                h.Run("SBARAZI", "En büyük üçgen kenarı (m)=200", "", "-10,-10", "110,-10", "110,60", "-10,60", "");
                // Field 8 of every manhole names its terrain source.
                Assert.All(h.Records("N"), n => Assert.Equal("Arazi", n[8]));
                Add(h, Poly(true, -5, -5, 60, -5, 60, 50, -5, 50));
                // This closed outline stops at x = 60, so B-03 at 100,0 falls outside it.
                Assert.Contains("dış sınırı kaydedildi", h.Run("SBARAZISINIR", "Dis", "-5,20"));
                Assert.StartsWith("Arazi kaynağı dışında", h.Records("N").Single(n => n[4] == "B-03")[8]);
                Add(h, Poly(false, 0, 30, 10, 30));
                // A hole boundary needs a closed outline with at least three vertices, and the
                // open two-vertex line is refused.
                Assert.Contains("en az üç köşeli ve kapalı olmalı", h.Run("SBARAZISINIR", "Bosluk", "5,30"));
                h.Run("SBARAZIKES");
                // Unlinking sets field 7 of every manhole to "0" and leaves a single T_OFF record.
                Assert.All(h.Records("N"), n => Assert.Equal("0", n[7]));
                Assert.Single(h.Records("T_OFF"));
            }
        }

        [Fact]
        public void CrossingIsRecordedCheckedAndRemoved()
        {
            using (var h = new PluginHost())
            {
                // The added line crosses ANA1 at 20,0; the crossing record is entered on it at
                // 20,5.
                h.Run("SBORNEK"); Add(h, new Line(new Point3d(20, -10, 0), new Point3d(20, 10, 0)));
                h.Run("SBGECIS", "20,5", "Doğalgaz", "99.5", "99.7", "0.5", "0.2", "0");
                string check = h.Run("SBGECISKONTROL", "#2=[", "");
                Assert.Contains("1 bulgu", check);
                // "**" does not appear, so the check printed no error mark.
                Assert.DoesNotContain("**", check);
                Assert.Contains("Doğalgaz: kesişim", check);
                Assert.Contains("Denetlenen sınır: düşey 0.5", check);
                // Ticking row 0 and pressing the button removes that crossing record, and the next
                // check finds nothing.
                h.Run("SBGECISYONET", "#1[0]=1", "[İşaretli kayıt ilişkilerini kaldır]");
                Assert.Contains("0 bulgu", h.Run("SBGECISKONTROL", ""));
            }
        }

        [Fact]
        public void RecordedCrossingIsMarkedOnThePlanUntilItsRecordIsRemoved()
        {
            using (var h = new PluginHost())
            {
                h.Run("SBORNEK"); Add(h, new Line(new Point3d(20, -10, 0), new Point3d(20, 10, 0)));
                h.Run("SBGECIS", "20,5", "Doğalgaz", "99.5", "99.7", "0.5", "0.2", "0", "SBYENILE");
                // Marks are the L entities on the SB_ALTYAPI_GECIS layer; the list is rebuilt on
                // each call.
                Func<List<Entity>> marks = () => h.Read(t => h.Entities(t).Where(x => x.Key.Layer.EndsWith("SB_ALTYAPI_GECIS") && x.Value[0] == "L").Select(x => x.Key).ToList());
                // The circle sits where the recorded line meets ANA1, not at the pick point 20,5.
                Assert.Equal(new Point3d(20, 0, 0), marks().OfType<Circle>().Single().Center);
                Assert.Contains("Doğalgaz düşey=-0.15", marks().OfType<DBText>().Select(x => x.TextString));
                h.Run("SBGECISYONET", "#1[0]=1", "[İşaretli kayıt ilişkilerini kaldır]");
                // Removing the record erases its marks from the plan.
                Assert.Empty(marks());
            }
        }

        [Fact]
        public void RuleTableIsSavedAndChecksThePipes()
        {
            using (var h = new PluginHost())
            {
                h.Run("SBORNEK");
                var cells = new[] { "Kurum=ILBANK", "Tür (* / Atiksu / Yagmur)=*", "Malzeme (* tümü)=*", "Çap alt mm=0", "Çap üst mm=1000", "Baca aralığı m (0 kapalı)=40",
                    "Minimum eğim 1/n (0 kapalı)=0", "Maksimum eğim 1/n (0 kapalı)=0", "Örtü alt m (0 kapalı)=0", "Kaynak belge/tarih/madde=Şartname 1" };
                // Each cell answer gets "[0]" to address row 0 of the rule table before the table
                // is validated and saved.
                h.Run(new[] { "SBKURUMTABLO" }.Concat(cells.Select(c => c.Replace("=", "[0]="))).Concat(new[] { "[Doğrula ve kaydet]" }).ToArray());
                // Cancelling the command still prints the saved table as Markdown rows.
                Assert.Contains("| ILBANK | * | * | 0 | 1000 | 40 |", h.Run("SBKURUMTABLO", "CANCEL"));
                Assert.Contains("Çapa bağlı kural: baca aralığı. Kaynak: Şartname 1", h.Run("SBSAGLIK", ""));
            }
        }

        [Fact]
        public void HealthCheckFindsAMissingNameLabelAndRepairRedrawsIt()
        {
            using (var h = new PluginHost())
            {
                h.Run("SBORNEK");
                Assert.DoesNotContain("ad etiketi eksik", h.Run("SBSAGLIK", ""));
                // The B-01 name text is erased in a committed transaction, so the drawing really
                // loses it.
                h.Read(t => { foreach (var x in h.Entities(t).Where(x => x.Key is DBText && ((DBText)x.Key).TextString == "B-01")) { x.Key.UpgradeOpen(); x.Key.Erase(); } t.Commit(); return 0; });
                Assert.Contains("| B-01 | Baca ad etiketi eksik", h.Run("SBSAGLIK", ""));
                // SBONAR redraws 4 manholes, 3 pipes and 1 profile, which brings the missing label
                // back.
                Assert.Contains("4 baca / 3 boru / 1 profil", h.Run("SBONAR", "[Değişiklikleri uygula]"));
                Assert.DoesNotContain("ad etiketi eksik", h.Run("SBSAGLIK", ""));
            }
        }

        // The entities of the SB- print layouts.
        static List<Entity> Sheets(PluginHost h) => h.Read(t => ((DBDictionary)t.GetObject(h.Database.LayoutDictionaryId, OpenMode.ForRead)).Cast<DBDictionaryEntry>().Where(e => e.Key.StartsWith("SB-"))
            .SelectMany(e => ((BlockTableRecord)t.GetObject(((Layout)t.GetObject(e.Value, OpenMode.ForRead)).BlockTableRecordId, OpenMode.ForRead)).Cast<ObjectId>()).Select(id => (Entity)t.GetObject(id, OpenMode.ForRead)).ToList());

        [Fact]
        public void TitleBlockIsWrittenOnThePrintLayoutAndFollowsIt()
        {
            using (var h = new PluginHost())
            {
                // The title block is saved first, and then the print layout is created from it.
                h.Run("SBORNEK", "SBANTET", "Proje adı=Deneme", "Revizyon=R01", "", "SBPAFTALAYOUT");
                // "\P" is the MText paragraph break between the title line and the layout name.
                Assert.StartsWith("Deneme | Örnek Proje Ofisi | R01\\PSB-", Sheets(h).OfType<MText>().Single().Contents);
                h.Run("SBANTET", "Revizyon=R02", "");
                // Changing only the revision rewrites the existing layout's title.
                Assert.StartsWith("Deneme | Örnek Proje Ofisi | R02\\P", Sheets(h).OfType<MText>().Single().Contents);
            }
        }

        [Fact]
        public void PrintLayoutFollowsItsProfileAndSaysWhenItIsGone()
        {
            using (var h = new PluginHost())
            {
                h.Run("SBORNEK", "SBPAFTALAYOUT");
                // The viewport centre is remembered before the profile marker moves.
                double y = Sheets(h).OfType<Viewport>().Single().ViewCenter.Y;
                // Each change to the R entity is committed and followed by SBYENILE, so the layout
                // update runs after every step.
                Action<Action<Entity>> marker = change => { h.Read(t => { var e = h.Entities(t).Single(x => x.Value != null && x.Value[0] == "R").Key; e.UpgradeOpen(); change(e); t.Commit(); return 0; }); h.Run("SBYENILE"); };
                marker(e => e.TransformBy(Matrix3d.Displacement(new Vector3d(0, -50, 0))));
                // Moving the profile 50 m down moves the viewport centre by the same amount.
                Near(y - 50, Sheets(h).OfType<Viewport>().Single().ViewCenter.Y);
                marker(e => e.Erase());
                // With the profile erased, the viewport is turned off and a notice text takes its
                // place.
                Assert.False(Sheets(h).OfType<Viewport>().Single().On);
                Assert.Equal("Kaynak profil kaldırıldı", Sheets(h).OfType<DBText>().Single().TextString);
            }
        }

        [Fact]
        public void PrintLayoutGetsTheProfilesLockedViewportOnce()
        {
            using (var h = new PluginHost())
            {
                h.Run("SBORNEK");
                Assert.Contains("1 baskı yerleşimi oluşturuldu", h.Run("SBPAFTALAYOUT"));
                // A second run creates no layout, so one profile gets only one print layout.
                Assert.Contains("0 baskı yerleşimi oluşturuldu", h.Run("SBPAFTALAYOUT"));
                var vp = h.Read(t => ((DBDictionary)t.GetObject(h.Database.LayoutDictionaryId, OpenMode.ForRead)).Cast<DBDictionaryEntry>().Where(e => e.Key.StartsWith("SB-"))
                    .SelectMany(e => ((BlockTableRecord)t.GetObject(((Layout)t.GetObject(e.Value, OpenMode.ForRead)).BlockTableRecordId, OpenMode.ForRead)).Cast<ObjectId>())
                    .Select(id => t.GetObject(id, OpenMode.ForRead)).OfType<Viewport>().Single());
                // The viewport is locked, shown and at custom scale 2.
                Assert.True(vp.Locked && vp.On && vp.CustomScale == 2);
            }
        }
    }
}
