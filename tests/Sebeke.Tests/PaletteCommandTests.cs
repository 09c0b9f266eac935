// The palette's commands that had no registration, each run from its button in the stand-in host, then the drawing read back.
using System.IO;
using System.IO.Compression;
using System.Linq;
using Gssoft.Gscad.DatabaseServices;
using Xunit;

namespace Sebeke.Tests
{
    /// <summary>
    /// Each test opens the palette in a fresh host, most of them over the example network, and
    /// types a button label followed by the dialog answers as command-line lines. It then reads the
    /// drawing back through the host's record, entity and layout helpers. Bracketed lines stand for
    /// button presses, "name=value" lines fill dialog fields, and an empty line closes a prompt.
    /// Settings are checked as the plug-in's own data lists, pipes by their route and diameter
    /// fields, and visibility or colour straight from the entities or from the LIST output. Every
    /// test disposes its host at the end of its using block, so no test sees another's drawing.
    /// </summary>
    public class PaletteCommandTests
    {
        /// <summary>
        /// The example network is loaded before SBPANEL opens the palette unless example is false,
        /// which gives the settings tests an empty drawing.
        /// </summary>
        static PluginHost Palette(bool example = true) { var h = new PluginHost(); if (example) h.Run("SBORNEK"); h.Run("SBPANEL"); return h; }
        /// <summary>
        /// SingleOrDefault gives null when the setting record is absent, which the rain test relies
        /// on, and throws if two records share the code.
        /// </summary>
        static string[] Setting(PluginHost h, string code) => h.Records(code).SingleOrDefault();
        /// <summary>
        /// Single needs the route to own exactly one pipe record, which holds for YAN1 in the
        /// example network.
        /// </summary>
        static bool Visible(PluginHost h, string route) => h.Read(t => h.Entities(t).Single(x => x.Value != null && x.Value[0] == "P" && x.Value[4] == route).Key.Visible);

        [Fact]
        public void CriteriaButtonStoresThePdfProfileChoice()
        {
            using (var h = Palette(false))
            {
                // The "=1" answer ticks the option and the empty line closes the dialog; field 1
                // of CRITERIA13 then holds the stored choice.
                h.Run("[Çap / eğim / düşü kriterleri]", "PDF tablosunu bütün olarak uygula: çapa göre eğim, AS/YS doluluğu ve baca aralığı=1", "");
                Assert.Equal("1", Setting(h, "CRITERIA13")[1]);
            }
        }

        [Fact]
        public void ProfileSheetsButtonProfilesEveryPipe()
        {
            using (var h = Palette())
            {
                // The only answer is the insertion point for the sheets.
                h.Run("[Toplu profil paftaları]", "0,-400");
                Assert.Equal(4, h.Records("R").Count);
                // Layouts are counted by their SB13- name prefix in the layout dictionary, and the
                // expected four matches the four R records above.
                Assert.Equal(4, h.Read(t => ((DBDictionary)t.GetObject(h.Database.LayoutDictionaryId, OpenMode.ForRead)).Cast<DBDictionaryEntry>().Count(e => e.Key.StartsWith("SB13-"))));
            }
        }

        [Fact]
        public void DepthButtonSetsThePipeEndBelowTheCover()
        {
            using (var h = Palette())
            {
                // The manhole nearest the pick at 100,-0.5 is B-03, the downstream end of ANA1,
                // and the depth is answered for that entry.
                h.Run("[Derinlikten akar kotu]", "100,-0.5", "ANA1 / Giriş derinlik m=2.5", "");
                // The expected 97.5 is the entered 2.5 m depth below 100, read as field 7 of the
                // ANA1 pipe whose field 3 holds B-03's key.
                Assert.Equal("97.5", h.Records("P").Single(p => p[4] == "ANA1" && p[3] == h.Records("N").Single(n => n[4] == "B-03")[1])[7]);
            }
        }

        [Fact]
        public void DiameterButtonGrowsAPipeNarrowerThanItsInflow()
        {
            using (var h = Palette())
            {
                h.Run("SBBORU", "75,0", "200", "", "", "");
                // Both ANA1 pipes must come out at 300 mm, field 5, after the enlarge pass is
                // applied to all of them.
                h.Run("[Yetersiz çapları büyüt]", "Tumu", "[Değişiklikleri uygula]");
                Assert.Equal(new[] { "300", "300" }, h.Records("P").Where(p => p[4] == "ANA1").Select(p => p[5]));
            }
        }

        [Fact]
        public void ExcelButtonWritesSheetsQuantitiesAndRevisionDifference()
        {
            // A unique temp name keeps parallel or repeated runs from reading each other's
            // workbook.
            string path = Path.Combine(Path.GetTempPath(), "sebeke-palette-" + System.Guid.NewGuid() + ".xlsx");
            // The host is disposed before the zip is opened, so the workbook is written and closed
            // first.
            using (var h = Palette()) h.Run("[Excel ve metraj]", "", "", path);
            using (var zip = ZipFile.OpenRead(path))
            {
                string book = new StreamReader(zip.GetEntry("xl/workbook.xml").Open()).ReadToEnd();
                // The name attributes in workbook.xml are read in document order, so the assertion
                // checks both the four sheet names and their order.
                Assert.Equal(new[] { "ATIKSU", "YAĞMURSUYU", "METRAJ", "Son revizyon farkı" }, System.Text.RegularExpressions.Regex.Matches(book, "name=\"([^\"]*)\"").Cast<System.Text.RegularExpressions.Match>().Select(m => m.Groups[1].Value));
                // sheet3.xml is the third sheet in that order, METRAJ, and it must list the side
                // route YAN1.
                Assert.Contains("YAN1", new StreamReader(zip.GetEntry("xl/worksheets/sheet3.xml").Open()).ReadToEnd());
            }
        }

        [Fact]
        public void RainButtonStoresTheIdfTableRefusesARisingOneAndClearsIt()
        {
            using (var h = Palette(false))
            {
                h.Run("[IDF yağış senaryosu]", "Süre dk[0]=5", "Şiddet mm/h[0]=180", "Süre dk[1]=60", "Şiddet mm/h[1]=40", "[Kaydet]");
                Assert.Equal(new[] { "RAIN", "5", "180", "60", "40" }, Setting(h, "RAIN"));
                // Raising the second intensity to 200 above the first 180 must be refused with the
                // non-rising message.
                Assert.Contains("şiddetleri artmamalı", h.Run("[IDF yağış senaryosu]", "Şiddet mm/h[1]=200", "[Kaydet]"));
                // The stored table keeps 40, so the refused save left the record untouched.
                Assert.Equal("40", Setting(h, "RAIN")[4]);
                // Blanking both durations removes the RAIN record, so Setting returns null.
                h.Run("[IDF yağış senaryosu]", "Süre dk[0]=", "Süre dk[1]=", "[Kaydet]");
                Assert.Null(Setting(h, "RAIN"));
            }
        }

        [Fact]
        public void RouteColourButtonColoursEachRouteOnScreenOnly()
        {
            using (var h = Palette())
            {
                h.Run("[Geçici hat renkleri]");
                // LIST lines for pipe lines on BS_AT_Boru are cut from "Shown in color" on,
                // leaving only the colour text.
                var shown = h.Run("LIST", "ALL", "").Split('\n').Where(l => l.StartsWith("LINE") && l.Contains("BS_AT_Boru")).Select(l => l.Substring(l.IndexOf("Shown in color"))).ToList();
                Assert.Equal(3, shown.Count);
                // Three pipe lines with two distinct colours: the two ANA1 pipes share one colour
                // and the YAN1 pipe has another.
                Assert.Equal(2, shown.Distinct().Count());
                // Every pipe entity still has ByLayer colour, so the route colours are display
                // overrides and are not written into the drawing.
                Assert.All(h.Read(t => h.Entities(t).Where(x => x.Value != null && x.Value[0] == "P").Select(x => x.Key.Color.ColorMethod).ToList()), c => Assert.Equal(Gssoft.Gscad.Colors.ColorMethod.ByLayer, c));
                h.Run("[Geçici hat renkleri]");
                // A second press of the same button removes every display colour.
                Assert.DoesNotContain("Shown in color", h.Run("LIST", "ALL", ""));
            }
        }

        [Fact]
        public void RouteTableHidesNamesAndShowsRoutesAgain()
        {
            using (var h = Palette())
            {
                // Row 1 is hidden and row 0 gets a name label; the rows follow the order the route
                // table lists them in.
                h.Run("[Hat yönetimi / görünürlük]", "Görünür[1]=0", "Hat adı yaz[0]=1", "[Uygula]");
                Assert.False(Visible(h, "YAN1"));
                Assert.Equal(2, h.Records("LN123").Count);
                // SBYENILE redraws the network, and the hidden route must stay hidden afterwards.
                h.Run("SBYENILE");
                Assert.False(Visible(h, "YAN1"));
                h.Run("[Hat yönetimi / görünürlük]", "[Tümünü göster]", "[Hat adlarını gizle]", "[Uygula]");
                Assert.True(Visible(h, "YAN1"));
                // Hiding the names removes every LN123 record.
                Assert.Empty(h.Records("LN123"));
            }
        }
    }
}
