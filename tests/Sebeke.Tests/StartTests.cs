// The plug-in's start in the stand-in host: what Initialize hooks, the licence check and panel against the
// licence server stand-in, the help and about windows.
using System;
using System.IO;
using System.Linq;
using Xunit;

namespace Sebeke.Tests
{
    public class StartTests : IDisposable
    {
        // The licence folder (LocalApplicationData under Mono) is a fresh one for each test.
        readonly string data = Environment.GetEnvironmentVariable("XDG_DATA_HOME"), folder = Path.Combine(Path.GetTempPath(), "sebeke-" + Guid.NewGuid());
        /// <summary>
        /// Only the variable is redirected here; the folder itself is not created, which is why
        /// Dispose checks that it exists.
        /// </summary>
        public StartTests() { Environment.SetEnvironmentVariable("XDG_DATA_HOME", folder); }
        /// <summary>
        /// Restoring a null saved value removes the variable again; the recursive delete clears
        /// whatever the test wrote.
        /// </summary>
        public void Dispose() { Environment.SetEnvironmentVariable("XDG_DATA_HOME", data); if (Directory.Exists(folder)) Directory.Delete(folder, true); }

        /// <summary>
        /// The refusal text every licensed command is expected to print on a machine with no valid
        /// licence; the panel test matches the same text after the prefix.
        /// </summary>
        const string Refused = "RenbeRo: Bu bilgisayar için aktivasyon isteği gönderin: SBLISANS";

        [Fact]
        public void WithoutLicenceEveryLicensedCommandRefusesAndTheStartOpensThePanel()
        {
            // RealCheck is static and shared by every host in the process, so the finally puts it
            // back to false even when an assertion throws.
            PluginHost.RealCheck = true;
            try
            {
                using (var h = new PluginHost())
                {
                    // Commands left out of the sweep because the test expects them to run without
                    // a licence.
                    var free = new[] { "SBLISANS", "SBYARDIM", "SBHAKKINDA", "SBLICENSESTART", "SODASLOPE", "SODASPLIT" };
                    // Reads each public method's command attribute, without inherited ones, and
                    // takes its global name, so a new command joins the sweep unless it is listed
                    // in free.
                    foreach (string name in typeof(Plugin).GetMethods().SelectMany(m => m.GetCustomAttributes(typeof(Gssoft.Gscad.Runtime.CommandMethodAttribute), false))
                        .Select(a => ((Gssoft.Gscad.Runtime.CommandMethodAttribute)a).GlobalName).Except(free))
                        Assert.True(h.Run(name).Contains(Refused), name);
                    // Refused commands must leave no "N" records behind.
                    Assert.Empty(h.Records("N"));
                    // CANCEL answers the panel that the start opens, so the command returns; its
                    // output must hold both the refusal and the panel heading.
                    string start = h.Run("SBLICENSESTART", "CANCEL");
                    Assert.Contains(Refused, start);
                    Assert.Contains("=== RenbeRo — Lisans ===", start);
                }
            }
            finally { PluginHost.RealCheck = false; }
        }

        [Fact]
        public void LicencePanelButtonsAreRefusedByTheServer()
        {
            // Port 0 lets the OS choose a free loopback port; the listener is stopped so the
            // server can bind that port.
            var free = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0); free.Start(); int port = ((System.Net.IPEndPoint)free.LocalEndpoint).Port; free.Stop();
            using (LicenseServer.Program.Start(port))
            using (var h = new PluginHost())
            {
                // Scripted inputs: point the panel at the local server, press the two bracketed
                // buttons in order, then cancel.
                string o = h.Run("SBLISANS", "Lisans sunucusu=http://127.0.0.1:" + port, "[Aktivasyon isteği gönder]", "[Lisansı doğrula]", "CANCEL");
                Assert.Contains("Aktivasyon isteği gönderilemedi: ", o);
                Assert.Contains("(403)", o);
                // Searching from the last "(403)" requires the refusal state to be shown again
                // after the server's final rejection.
                Assert.Contains("Bu bilgisayar için aktivasyon isteği gönderin: SBLISANS", o.Substring(o.LastIndexOf("(403)")));
            }
        }

        [Fact]
        public void LoadHooksSelectionAndNativeEraseOfAManhole()
        {
            using (var h = new PluginHost())
            {
                // Lays a run through three points 30 apart; the erase below expects nodes B-01 to
                // B-03 along it.
                h.Run("SBHAT", "", "0,0", "30,0", "60,0", "");
                // Picks just below the middle point and parses the leading number from the last
                // output line ending in "selected"; a count above one shows the selection hook
                // added related objects.
                int selected = int.Parse(h.Run("30,-0.5").Trim().Split('\n').Last(l => l.EndsWith("selected")).Split(' ')[0]);
                Assert.True(selected > 1);
                h.Run("ERASE");
                // Erasing the middle node leaves only B-01 and B-03, ordered by name.
                Assert.Equal(new[] { "B-01", "B-03" }, h.Records("N").Select(n => n[4]).OrderBy(n => n));
                var pipe = h.Records("P").Single();
                // One P record remains, and its fields 2 and 3 hold field 1 of B-01 and B-03 in
                // that order, so it joins the two surviving nodes.
                Assert.Equal(h.Records("N").OrderBy(n => n[4]).Select(n => n[1]), new[] { pipe[2], pipe[3] });
            }
        }

        [Fact]
        public void HelpOpensTheGuideShippedBesideThePlugIn()
        {
            using (var h = new PluginHost())
            {
                // The guide must sit in a Help folder next to the plug-in assembly, and the
                // command must not print its not-found message.
                Assert.True(File.Exists(Path.Combine(Path.GetDirectoryName(typeof(Plugin).Assembly.Location), "Help", "Kilavuz.html")));
                Assert.DoesNotContain("Kılavuz bulunamadı", h.Run("SBYARDIM"));
            }
        }

        [Fact]
        public void AboutShowsTheLicenceStateAndOpensThePanel()
        {
            using (var h = new PluginHost())
            {
                // Inputs open the licence info button, cancel the panel it opens, then close the
                // about window.
                string about = h.Run("SBHAKKINDA", "[Lisans bilgileri]", "CANCEL", "[Kapat]");
                Assert.Contains("Lisans durumu: Bu bilgisayar için aktivasyon isteği gönderin: SBLISANS", about);
                Assert.Contains("=== RenbeRo — Lisans ===", about);
            }
        }

        [Fact]
        public void SelfTest131EndsWithEveryLinePass()
        {
            using (var h = new PluginHost())
            {
                // Keeps only PASS and FAIL lines; requiring exactly ten catches a dropped or extra
                // check as well as a failure.
                var lines = h.Run("SBTESTREV131").Split('\n').Where(l => l.StartsWith("PASS") || l.StartsWith("FAIL")).ToList();
                Assert.Equal(10, lines.Count);
                Assert.All(lines, l => Assert.StartsWith("PASS", l));
            }
        }
    }
}
