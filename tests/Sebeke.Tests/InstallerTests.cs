using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

namespace Sebeke.Tests
{
    // The installer's jobs, each through RenbeRo-Kurulum.exe's own code: under mono as a process, or its Main
    // in this process where a message box or the setup window must be answered (the watcher below answers them).
    // Alone, not beside the in-process host tests: both use this process's windows and GstarCAD's profile key.
    [CollectionDefinition(nameof(InstallerTests), DisableParallelization = true), Collection(nameof(InstallerTests))]
    public class InstallerTests
    {
        /// <summary>
        /// Loads the installer by assembly name, so RenbeRo-Kurulum must sit beside the test
        /// assembly.
        /// </summary>
        static readonly Assembly Setup = Assembly.Load("RenbeRo-Kurulum");
        static readonly Type P = Setup.GetType("RenbeRo.Program");
        static readonly string Exe = Setup.Location, Repo = Up(AppDomain.CurrentDomain.BaseDirectory);
        static readonly string Cad = Path.Combine(Repo, "stubs", "GstarCAD2025", "bin", "gcad.exe");
        /// <summary>
        /// The default install folder. /remove accepts only this one, so the tests that remove
        /// install here.
        /// </summary>
        static readonly string Root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "BS Muhendislik", "RenbeRo");
        static string Up(string d) => File.Exists(Path.Combine(d, "RenbeRo.sln")) ? d : Up(Path.GetDirectoryName(d));
        /// <summary>
        /// Unique per run, so leftovers of an earlier run never clash.
        /// </summary>
        static readonly string Tmp = Path.Combine(Path.GetTempPath(), "kurulum-tests-" + Guid.NewGuid().ToString("N"));
        static string Temp() { string d = Path.Combine(Tmp, Guid.NewGuid().ToString("N")); Directory.CreateDirectory(d); return d; }
        /// <summary>
        /// Reflection on Program's private static methods. Exceptions arrive wrapped in
        /// TargetInvocationException.
        /// </summary>
        static object Call(string name, params object[] a) => P.GetMethod(name, BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, a);
        /// <summary>
        /// Deleted first so every install starts from an empty folder.
        /// </summary>
        static void Install(string root) { if (Directory.Exists(root)) Directory.Delete(root, true); Call("Install", root, Cad, true); }
        static bool Valid(string cuix) => (bool)Setup.GetType("RenbeRo.RibbonFiles").GetMethod("Valid", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, new object[] { cuix });

        /// <summary>Runs Program.Main(args) on an STA thread; each new window goes to drive (on its own thread),
        /// each message box is answered Yes and its text kept.</summary>
        static List<string> Main(Action<Form> drive, params string[] args)
        {
            var boxes = new List<string>(); var seen = new HashSet<Form>();
            // WinForms windows and message boxes need an STA thread.
            var t = new Thread(() => Call("Main", (object)args)); t.SetApartmentState(ApartmentState.STA); t.Start();
            // Polls every 200 ms until Main returns.
            while (!t.Join(200))
                try
                {
                    // ToArray snapshots OpenForms, which changes while windows open and close.
                    // seen makes each window handled only once. The catch skips a window whose
                    // handle is not ready yet.
                    foreach (Form f in Application.OpenForms.Cast<Form>().ToArray().Where(f => f.Text.StartsWith("RenbeRo") && seen.Add(f)))
                        f.BeginInvoke((Action)(() => { if (f.GetType().Name == "MessageBoxForm") { boxes.Add(f.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(f) as string); f.DialogResult = DialogResult.Yes; } else drive(f); }));
                }
                catch (InvalidOperationException) { }
            return boxes;
        }

        /// <summary>Runs `mono exe args` with this input; stops it once done() holds (a job that ends on a message box).
        /// With data, that folder is Mono's local application data (XDG_DATA_HOME), where the default install folder lies.</summary>
        static string Mono(string exe, string args, string input = "", string cwd = null, Func<bool> done = null, string data = null)
        {
            // The path is quoted for spaces. The working folder defaults to the exe's folder.
            var start = new ProcessStartInfo("mono", "\"" + exe + "\" " + args) { UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true, WorkingDirectory = cwd ?? Path.GetDirectoryName(exe) };
            if (data != null) start.EnvironmentVariables["XDG_DATA_HOME"] = data;
            var p = Process.Start(start);
            // Output is read asynchronously before input is written, so a full pipe cannot stall
            // the child.
            var o = p.StandardOutput.ReadToEndAsync(); var e = p.StandardError.ReadToEndAsync();
            p.StandardInput.Write(input); p.StandardInput.Close();
            // At most 600 × 100 ms = 60 s. Once done() holds, there is a 300 ms grace before Kill,
            // for jobs that would wait on a message box.
            for (int i = 0; i < 600 && !p.WaitForExit(100); i++) if (done != null && done()) { Thread.Sleep(300); p.Kill(); }
            Assert.True(p.WaitForExit(5000), "still running: " + exe + " " + args);
            return o.Result + e.Result;
        }

        /// <summary>Waits for the processes whose command line names this path (those a job started on its own) and ends them.</summary>
        static void Kill(string part)
        {
            // Up to 300 × 100 ms = 30 s for the process to appear.
            for (int i = 0; i < 300; i++, Thread.Sleep(100))
            {
                var ids = Running(part);
                foreach (var d in ids) Process.GetProcessById(int.Parse(Path.GetFileName(d))).Kill();
                // Returns after the first round that found and ended any.
                if (ids.Count > 0) return;
            }
            Assert.Fail("not started: " + part);
        }
        /// <summary>
        /// Reads each /proc/&lt;pid&gt;/cmdline (Linux only). A process that exits mid-read is
        /// skipped by the catch.
        /// </summary>
        static List<string> Running(string part) => Directory.GetDirectories("/proc").Where(d => { try { return Path.GetFileName(d).All(char.IsDigit) && File.ReadAllText(d + "/cmdline").Contains(part); } catch (Exception) { return false; } }).ToList();

        static void FirstStart() => Mono(Cad, "/p \"<<Unnamed Profile>>\"", "QUIT\n");   // GstarCAD started once with the user's normal profile

        [Fact]
        public void SetupWindow_InstallsIntoTestKurulumAndLaunches()
        {
            FirstStart();
            // A fixed folder beside the installer, cleared first so old files cannot satisfy the
            // checks.
            string root = Path.Combine(Path.GetDirectoryName(Exe), "TestKurulum"), status = null;
            if (Directory.Exists(root)) Directory.Delete(root, true);
            var boxes = Main(f =>
            {
                var c = f.Controls.Cast<Control>().ToList();
                c.OfType<TextBox>().Single().Text = Cad;
                var s = c.Single(l => l.Text.StartsWith("TEST:"));
                // The status is read right after Kur, before the launch can change it.
                c.OfType<Button>().Single(b => b.Text == "Kur").PerformClick(); status = s.Text;
                c.OfType<Button>().Single(b => b.Text == "RenbeRo'i aç").PerformClick();
            }, "/test");
            Assert.Empty(boxes);
            Assert.Equal("Kurulum tamamlandı. RenbeRo'i açabilirsiniz.", status);
            foreach (var f in new[] { "MELVANIA-CalriRio-v12.4.dll", "Help/Kilavuz.html", "RenbeRo-2026.ico", "RenbeRo-1310.exe", "CalriRio.cuix", "RENBERO_INSTALL_1" }) Assert.True(File.Exists(Path.Combine(root, f)), f);
            // Trim drops a byte order mark the file may begin with.
            Assert.Equal(Cad, File.ReadAllText(Path.Combine(root, "gstarcad.txt")).Trim('\uFEFF'));
            Kill(root + "/baslat-1310.scr");   // the host, started by the launch with the install's script
            // Up to 10 s for the ended processes to leave /proc before the next test.
            for (int i = 0; i < 100 && Running(root).Count > 0; i++) Thread.Sleep(100);
        }

        [Fact]
        public void Launch_StartsHostWithProfileTemplateAndScript()
        {
            FirstStart();
            // The menu file is deleted so the launch must write it again.
            string root = Temp(); Install(root); File.Delete(Path.Combine(root, "CalriRio.cuix"));
            // The input answers the host's prompts and then quits it.
            string output = Mono(Path.Combine(root, "RenbeRo-1310.exe"), "", "CANCEL\nQUIT\n");
            Assert.Contains("Menu loaded: " + root + "/CalriRio.cuix", output);
            Assert.True(Valid(Path.Combine(root, "CalriRio.cuix")));
            using (var k = Registry.CurrentUser.OpenSubKey(@"Software\Gstarsoft\GstarCAD\R25\gcad\Profiles")) Assert.Equal("<<Unnamed Profile>>", k.GetValue(""));   // the profile /p switched to is undone
            Assert.Contains("Lisans yönetimi: SBLISANS", output);   // the plug-in loaded, SBLICENSESTART ran and the licence check refused
        }

        [Fact]
        public void MenuRepair_RewritesMenuAndScriptOfTheInstall()
        {
            Install(Root); File.WriteAllText(Path.Combine(Root, "CalriRio.cuix"), "bozuk"); File.Delete(Path.Combine(Root, "baslat-1310.scr"));
            // The same executable under this file name runs the menu repair job.
            string dir = Temp(), tool = Path.Combine(dir, "RenbeRo-Menu-Onar.exe"); File.Copy(Exe, tool);
            // The job ends on a message box, so it is stopped once the script is back.
            Mono(tool, "", done: () => File.Exists(Path.Combine(Root, "baslat-1310.scr")));
            Assert.Contains("SBLICENSESTART", File.ReadAllText(Path.Combine(Root, "baslat-1310.scr")));
            Assert.True(Valid(Path.Combine(Root, "CalriRio.cuix")));
        }

        [Fact]
        public void SelfTest_InstallsIntoTheFolderAndPasses()
        {
            // the default GstarCAD folder is Program Files\Gstarsoft\GstarCAD2025; Mono has no Program Files,
            // so the path stays relative to the working folder
            string cwd = Temp(), cad = Path.Combine(cwd, "Gstarsoft", "GstarCAD2025"), dir = Path.Combine(cwd, "kurulum");
            // Only these three files of the host are copied into a relative Gstarsoft/GstarCAD2025
            // tree.
            foreach (var f in new[] { "gcad.exe", "GcMgd.dll", "UserDataCache/Support/gcad.cuix" }) { Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(cad, f))); File.Copy(Path.Combine(Path.GetDirectoryName(Cad), f), Path.Combine(cad, f)); }
            Mono(Exe, "/selftest \"" + dir + "\"", cwd: cwd);
            var lines = File.ReadAllLines(Path.Combine(dir, "selftest.txt"));
            // Exactly six checks, all passing.
            Assert.Equal(6, lines.Length); Assert.All(lines, l => Assert.StartsWith("PASS", l));
        }

        [Fact]
        public void Remove_DeletesTheInstallButKeepsDrawings()
        {
            // A drawing in the folder must survive the removal.
            Install(Root); File.WriteAllText(Path.Combine(Root, "proje.dwg"), "çizim");
            var boxes = Main(null, "/remove", Root);
            Assert.Equal(new[] { "RenbeRo kaldırıldı. Çizim dosyalarınız korunmuştur." }, boxes);
            Assert.Equal(new[] { "proje.dwg" }, Directory.GetFiles(Root, "*", SearchOption.AllDirectories).Select(Path.GetFileName));
            // Any folder other than the default is refused.
            Assert.Contains("Kurulum klasörü doğrulanamadı.", Main(null, "/remove", Temp()));   // only the default install folder
        }

        /// <summary>Installs into the default folder under a new local application data folder; returns the install folder.</summary>
        static string Installed(string data) { string root = Path.Combine(data, "BS Muhendislik", "RenbeRo"); Install(root); return root; }
        /// <summary>Runs `/remove dir` from the install folder with that local application data; stops on its closing message.</summary>
        static void Remove(string data, string root, string dir) => Mono(Exe, "/remove " + dir, cwd: root, data: data, done: () => !File.Exists(Path.Combine(root, "RENBERO_INSTALL_1")));

        [Fact]
        public void Remove_AfterALaunchLeavesAFolderThatSetupTakesAgain()
        {
            FirstStart();
            string data = Temp(), root = Installed(data);
            Mono(Path.Combine(root, "RenbeRo-1310.exe"), "", "CANCEL\nQUIT\n");   // the launch keeps the normal profile's name in the folder
            Assert.NotEmpty(Directory.GetFiles(root, "normal-profile-*.txt"));
            Remove(data, root, "\"" + root + "\"");
            Assert.Empty(Directory.GetFileSystemEntries(root));
            // Installing again into the emptied folder must not fail.
            Call("Install", root, Cad, true);
        }

        [Fact]
        public void Remove_OfTheFolderGivenRelativelyDeletesTheInstall()
        {
            string data = Temp(), root = Installed(data);
            // "." is resolved against the working folder, which is the install itself.
            Remove(data, root, ".");
            Assert.Empty(Directory.GetFileSystemEntries(root));
        }

        [Fact]
        public void Uninstall_AsksThenRemovesFromACopy()
        {
            Install(Root);
            // Copies left by earlier runs are noted so the new one can be told apart.
            var before = Directory.GetFiles(Path.GetTempPath(), "RenbeRo-kaldir-*.exe");
            var boxes = Main(null, "/uninstall");
            Assert.Contains("kaldırılsın mı", boxes.Single());
            string copy = Directory.GetFiles(Path.GetTempPath(), "RenbeRo-kaldir-*.exe").Except(before).Single();
            // Waits up to 30 s for the copy to remove the install marker.
            for (int i = 0; i < 300 && File.Exists(Path.Combine(Root, "RENBERO_INSTALL_1")); i++) Thread.Sleep(100);
            // The copy keeps running after the removal, so it is ended and deleted.
            Kill(copy); File.Delete(copy);
            Assert.Empty(Directory.GetFiles(Root, "*", SearchOption.AllDirectories));
        }
    }
}
