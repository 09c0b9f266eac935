/*
 * Licensing, help and about commands, plus a built-in regression test. A single cached license
 * client is created lazily from a server address file in the per-user local data folder and a
 * fixed public key string. The license dialog rewrites that file and clears the cache before each
 * request or verification, so the next client reads the new address. Other commands call
 * RequireLicense or LicenseLocal before they work. The test command builds a small network in an
 * empty drawing, asserts design and labelling behaviour, and writes the results beside the
 * assembly.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Gssoft.Gscad;
using Gssoft.Gscad.ApplicationServices;
using Gssoft.Gscad.ApplicationServices.Core;
using Gssoft.Gscad.DatabaseServices;
using Gssoft.Gscad.EditorInput;
using Gssoft.Gscad.Geometry;
using Gssoft.Gscad.Runtime;
using Application = Gssoft.Gscad.ApplicationServices.Application;
using Exception = System.Exception;

namespace Sebeke
{
    public partial class Plugin : IExtensionApplication
    {
        private static string LicenseFolder
        {
            // Per-user folder under LocalApplicationData; the client also receives it as its
            // storage location.
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "AlleLin", "CalriRioLicense"); }
        }
        private static RenbeRo.Licensing.LicenseClient LicenseInstance()
        {
            // The client is built once and reused. Setting licenseClient to null is the only way
            // shown to make it reread server.txt.
            if (licenseClient == null)
            {
                // The server address is the trimmed contents of server.txt when the file exists;
                // otherwise the built-in default address is used.
                string file = Path.Combine(LicenseFolder, "server.txt");
                licenseClient = new RenbeRo.Licensing.LicenseClient(File.Exists(file) ? File.ReadAllText(file).Trim() : "https://calririo.example/license", "<RSAKeyValue><Modulus>pPQphumghL8G49QokGoLog8419OQa5u/iKo1z21bGRO+WZN9goPvVGPzRklNr6v1Q8dG+p0axl5TgbfOdLSlfq4yxBXV7hAKSlqJsmtuvH/6BAE13+iPGE0CCpTnLXZBShlamBARR3kFOB/ZtyjHHsJwG4vpDQJnFdkc9N3gMyRlvfdi5Ck8260a00/rpYbNo+nP5Sa0yT5OohUfprCmQX/5fgpJ9Baob+Ugqm1KNFSe2zuIJ0IfQRv9qdrbSixGYV6sxw7VF6ZEuwB2ac+uNq99wJJ4Y++/QrpVV/09x1xLkXZ+pEpFnP4rNFnn2Ka9LnUgwFOatFEtdQum2t0sRh3mbdkcLqYQXM89/58mcgBC5DXfin0KtHVkNrxgKxG/6mYbReCNI1esd0OgWdkBqExVtKGxaNquSECWeeY3rFG8JcATzdCNkCZpRNfXS7vwS2BBnicd3EgPLtjSCJmAPr3Nmc93eg8uFRO0nXgNkMZzV4edU/tDZSv/PCgEiODx</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>", LicenseFolder);
            }
            return licenseClient;
        }
        private static bool RequireLicense()
        {
            // Check(false) is the online-capable check. On failure it returns false and prints the
            // client's message along with the command for license management. Exceptions are
            // reported as text rather than thrown, so callers only see false.
            try { var c = LicenseInstance(); if (c.Check(false)) return true; if (Doc != null) Doc.Editor.WriteMessage("\nRenbeRo: " + c.Message + "\nLisans yönetimi: SBLISANS\n"); }
            catch (Exception ex) { if (Doc != null) Doc.Editor.WriteMessage("\nLisans: " + ex.Message); }
            return false;
        }
        private static bool LicenseLocal()
        {
            // Calls the two-argument Check; any exception counts as unlicensed.
            try { return LicenseInstance().Check(false, false); } catch { return false; }
        }
        [CommandMethod("SBLICENSESTART")]
        public void LicenseStartup()
        {
            // Opens the license panel only when the check fails.
            if (!RequireLicense()) LicensePanel();
        }
        [CommandMethod("SBLISANS")]
        public void LicensePanel()
        {
            using (Form f = new Form { Text = "RenbeRo — Lisans", ClientSize = new Size(600, 360), StartPosition = FormStartPosition.CenterScreen, BackColor = Color.FromArgb(22, 25, 30), ForeColor = Color.White, Font = new Font("Segoe UI", 10f) })
            {
                var title = new Label { Text = "FENLALIO  /  LİSANS", Left = 22, Top = 20, Width = 550, Height = 35, ForeColor = Color.FromArgb(255, 144, 31), Font = new Font("Segoe UI", 16f, FontStyle.Bold) };
                var l1 = new Label { Text = "Lisans sunucusu", Left = 22, Top = 72, Width = 540 };
                var url = new TextBox { Left = 22, Top = 96, Width = 550, Text = File.Exists(Path.Combine(LicenseFolder, "server.txt")) ? File.ReadAllText(Path.Combine(LicenseFolder, "server.txt")) : "https://calririo.example/license" };
                var l2 = new Label { Text = "Çalışan / bilgisayar adı", Left = 22, Top = 134, Width = 540 };
                var name = new TextBox { Left = 22, Top = 158, Width = 550, Text = Environment.UserName + " / " + Environment.MachineName };
                var info = new Label { Left = 22, Top = 205, Width = 550, Height = 72, Text = "Önce aktivasyon isteği gönderin. Yönetici onayından sonra doğrulayın. Çevrimdışı izin en fazla 72 saattir." };
                var act = new Button { Text = "Aktivasyon isteği gönder", Left = 22, Top = 294, Width = 255, Height = 40, BackColor = Color.FromArgb(255, 144, 31), ForeColor = Color.Black };
                var ver = new Button { Text = "Lisansı doğrula", Left = 300, Top = 294, Width = 270, Height = 40 };
                // Shared verify handler. It saves the typed address, drops the cached client so
                // the new address is used, and runs Verify with the employee or machine name. The
                // log entry is written only when automatic is false and verification succeeded.
                Action<bool> save = automatic =>
                {
                    try
                    {
                        Directory.CreateDirectory(LicenseFolder);
                        // Writing the file before clearing the cache matters: LicenseInstance
                        // reads server.txt when it rebuilds the client.
                        File.WriteAllText(Path.Combine(LicenseFolder, "server.txt"), url.Text.Trim()); licenseClient = null;
                        var c = LicenseInstance();
                        bool ok = c.Verify(name.Text.Trim());
                        info.Text = c.Message;
                        if (!ok) return;
                        if (!automatic) WriteLog("RenbeRo lisansı doğrulandı: " + name.Text.Trim());
                    }
                    catch (Exception ex) { info.Text = "Doğrulama yapılamadı: " + ex.Message; }
                };
                // The activation request follows the same save-and-rebuild steps but calls
                // Request. Only a successful request is logged.
                act.Click += (s, e) =>
                {
                    try
                    {
                        Directory.CreateDirectory(LicenseFolder);
                        File.WriteAllText(Path.Combine(LicenseFolder, "server.txt"), url.Text.Trim()); licenseClient = null;
                        var c = LicenseInstance();
                        bool ok = c.Request(name.Text.Trim());
                        info.Text = c.Message;
                        if (ok)
                            WriteLog("RenbeRo aktivasyon isteği gönderildi: " + name.Text.Trim());
                    }
                    catch (Exception ex) { info.Text = "Aktivasyon isteği gönderilemedi: " + ex.Message; }
                };
                ver.Click += (s, e) => save(false);
                f.Controls.AddRange(new Control[] { title, l1, url, l2, name, info, act, ver });
                // Shown through the host's modal dialog call rather than Form.ShowDialog.
                Application.ShowModalDialog(f);
            }
        }
        [CommandMethod("SBYARDIM")]
        public void HelpOpen()
        {
            try
            {
                // The guide is expected in a Help folder next to the loaded assembly.
                string help=Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location),"Help","Kilavuz.html");
                // A missing file raises an IOException whose message reaches the user through the
                // catch below.
                if(!File.Exists(help))throw new IOException("Kılavuz bulunamadı. Güncel kurulumu yeniden çalıştırın.");
                // UseShellExecute opens the HTML file with the system's default handler.
                Process.Start(new ProcessStartInfo(help){UseShellExecute=true});
            }
            catch(Exception ex){Gssoft.Gscad.ApplicationServices.Core.Application.ShowAlertDialog(ex.Message);}
        }
        [CommandMethod("SBHAKKINDA")]
        public void AboutOpen()
        {
            using(var f=new Form{Text="RenbeRo — Hakkında",ClientSize=new Size(650,480),StartPosition=FormStartPosition.CenterScreen,BackColor=Color.FromArgb(22,23,26),ForeColor=Color.White,Font=new Font("Segoe UI",10f),FormBorderStyle=FormBorderStyle.FixedDialog,MaximizeBox=false})
            {
                var title=new Label{Text="RenbeRo",Left=24,Top=20,Width=595,Height=48,Font=new Font("Segoe UI",25f,FontStyle.Bold),ForeColor=Color.FromArgb(255,133,0)};
                // The license status line uses the two-argument check's message, or the exception
                // text if the check throws.
                string licence;try{var client=LicenseInstance();client.Check(false,false);licence=client.Message;}catch(Exception ex){licence=ex.Message;}
                var text=new TextBox{Left=24,Top=82,Width=595,Height=310,Multiline=true,ReadOnly=true,BorderStyle=BorderStyle.None,BackColor=f.BackColor,ForeColor=f.ForeColor,ScrollBars=ScrollBars.Vertical,Text="Sürüm: 13.1 • GstarCAD 2025\r\nAtıksu ve yağmursuyu şebeke tasarımı\r\n\r\nProje sahibi ve mühendislik tasarımı\r\nDeniz Aksoy — QuasaNor\r\n\r\nYazılım geliştirme\r\nDeniz Aksoy yönlendirmesiyle, OpenAI Codex desteğiyle\r\n\r\nProgram / lisans hak sahibi: QuasaNor\r\nBu oturumun Windows kullanıcısı: "+Environment.UserName+"\r\nLisans durumu: "+licence+"\r\nÇevrimdışı kullanım: son doğrulamadan itibaren en fazla 72 saat."};
                var help=new Button{Text="Kullanım kılavuzu",Left=24,Top=416,Width=185,Height=38};help.Click+=(s,e)=>HelpOpen();
                var lic=new Button{Text="Lisans bilgileri",Left=225,Top=416,Width=185,Height=38};lic.Click+=(s,e)=>LicensePanel();
                var close=new Button{Text="Kapat",Left=434,Top=416,Width=185,Height=38};close.Click+=(s,e)=>f.Close();
                f.Controls.AddRange(new Control[]{title,text,help,lic,close});Application.ShowModalDialog(f);
            }
        }

        [CommandMethod("SBTESTREV131")]
        public void Test131()
        {
            // Runs only in an empty, licensed drawing. The network is built in one transaction,
            // and an exception before Commit discards it and records the failure.
            if (!RequireLicense()) return;
            var r = new List<string>();
            string folder = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            try {
            using (var tr = Doc.Database.TransactionManager.StartTransaction()) {
                Setup(tr, Doc.Database);
                var s = Space(tr, Doc.Database);
                var m = Read(tr, Doc.Database);
                if (m.Nodes.Count > 0 || m.Pipes.Count > 0)
                    throw new InvalidOperationException("Test yalnız boş çizimde çalışır.");
                // Three nodes 50 units apart with ground levels 105, 104 and 103. The two pipes on
                // route TEST-01 fall 1 m each, from 103 to 102 and from 102 to 101.
                var upper = NewNode(tr, s, m, new Point3d(0, 0, 0), 105, 2);
                var middle = NewNode(tr, s, m, new Point3d(50, 0, 0), 104, 2);
                var lower = NewNode(tr, s, m, new Point3d(100, 0, 0), 103, 2);
                var upperPipe = NewPipe(tr, s, m, upper, middle, 300, "TEST-01", 103, 102);
                var lowerPipe = NewPipe(tr, s, m, middle, lower, 300, "TEST-01", 102, 101);
                upperPipe.Material = lowerPipe.Material = "PVC"; SavePipe(tr, upperPipe); SavePipe(tr, lowerPipe);

                var criteria = new DesignCriteria();
                SaveCriteria(tr, s, criteria);
                // The CRITERIA13 setting switches the standard rules on ("1") or off ("0"). The
                // asserts check that a rule with spacing 60 applies when on and that manual
                // criteria are kept when off.
                StoreSetting(tr, s, "CRITERIA13", "1", "4",
                    Standards.Source, "1");
                AssertTest(PipeRule(tr, upperPipe, 0) != null &&
                    PipeRule(tr, upperPipe, 0).Spacing == 60,
                    "PDF açık: malzemeden bağımsız bütün profil", r);
                AssertTest(EligibleSizes(tr, new[] { 250D, 300D, 500D, 1800D })
                    .SequenceEqual(new[] { 300D, 500D }),
                    "PDF dışı katalog çapları otomatik seçilmez", r);
                StoreSetting(tr, s, "CRITERIA13", "0", "4",
                    Standards.Source, "1");
                AssertTest(PipeRule(tr, upperPipe, 0) == null &&
                    Criteria(tr).MinSlope == criteria.MinSlope,
                    "PDF kapalı: elle kriterler korunur", r);

                // The elevation proposal is scoped to the upper pipe, so the lower pipe's rows
                // must keep its current Za and Zb.
                var rows = ScopedElevations(tr, m, criteria, new List<Pipe> { upperPipe });
                AssertTest(rows.First(v => v.Pipe == lowerPipe.Key).Za == lowerPipe.Za &&
                    rows.First(v => v.Pipe == lowerPipe.Key).Zb == lowerPipe.Zb,
                    "Kot önerisinde seçim dışı boru değişmez", r);
                upperPipe.LockA = true; rows = ScopedElevations(tr, m, criteria, new List<Pipe> { upperPipe });
                AssertTest(rows.First(v => v.Pipe == upperPipe.Key).Za == upperPipe.Za,
                    "Seçili borunun kot kilidi korunur", r); upperPipe.LockA = false;

                var old = m.Pipes.ToDictionary(v => v.Key, v => v.Diameter);
                // crownScope limits crown alignment to the listed keys. It is cleared afterwards
                // and in the finally block, so it cannot leak into later commands.
                crownScope = new HashSet<string> { upperPipe.Key };
                double lowerZa = lowerPipe.Za, lowerZb = lowerPipe.Zb; upperPipe.Diameter = 500;
                AlignChangedCrowns(tr, m, old, true);
                AssertTest(lowerPipe.Za == lowerZa && lowerPipe.Zb == lowerZb,
                    "Toplu çapta seçim dışı kotlar korunur", r);
                crownScope = null;

                var map = new Dictionary<string, double[]>();
                var affected = new List<Pipe>();
                // The arguments after the origin (.5, 5, 90) are passed along with four profile
                // points, two per pipe. The expected upper outlet is 99 and the lower inlet is 97,
                // showing that each pipe end receives its own value.
                ProfileChanges(m, new List<Pipe> { upperPipe, lowerPipe }, Point3d.Origin,
                    .5, 5, 90, new List<Point3d> {
                        new Point3d(0,86,0), new Point3d(25,81,0),
                        new Point3d(25,71,0), new Point3d(50,66,0) }, affected, map);
                AssertTest(Math.Abs(map[upperPipe.Key][1] - 99) < 1e-8 &&
                    Math.Abs(map[lowerPipe.Key][0] - 97) < 1e-8,
                    "Profil düşüsü giriş ve çıkışa ayrı aktarılır", r);

                StoreSetting(tr, s, "STYLE", "500", "ILBANK", "Test131", "0");
                RefreshInTransaction(Doc, tr, m);
                var entities = s.Cast<ObjectId>().Where(id => !id.IsErased)
                    .Select(id => tr.GetObject(id, OpenMode.ForWrite) as Entity)
                    .Where(e => e != null).ToList();
                // Finds the diameter label of the upper pipe that reads Ø500 after the diameter
                // change above.
                var txt = entities.OfType<DBText>()
                    .First(v => Get(Data(v), 2) == "D:" + upperPipe.Key && v.TextString.StartsWith("Ø500"));
                Point3d containedAtStart = TextCenter(txt);
                // The node's callout is deliberately placed on that label's centre. The refresh is
                // expected to move it more than 1 unit away and clear of the label's extents.
                upper.LabelX = containedAtStart.X - upper.P.X;
                upper.LabelY = containedAtStart.Y - upper.P.Y;
                SaveNode(tr, upper);
                m = Read(tr, Doc.Database); RefreshInTransaction(Doc, tr, m);
                var callout = s.Cast<ObjectId>().Where(id => !id.IsErased)
                    .Select(id => tr.GetObject(id, OpenMode.ForWrite) as DBObject)
                    .OfType<Circle>().First(v => Get(Data(v), 1) == "CALLOUT" && Get(Data(v), 2) == upper.Key);
                AssertTest(callout.Center.DistanceTo(containedAtStart) > 1,
                    "Çakışan baca balonu otomatik taşınır", r);
                AssertTest(!TextBoxesOverlap(callout.GeometricExtents, txt.GeometricExtents, 0),
                    "Baca balonu çap etiketinden ayrılır", r);
                Point3d moved = callout.Center;
                // A second refresh must leave the moved callout within 1e-6 of its position, so
                // automatic placement is stable.
                m = Read(tr, Doc.Database); RefreshInTransaction(Doc, tr, m);
                callout = s.Cast<ObjectId>().Where(id => !id.IsErased)
                    .Select(id => tr.GetObject(id, OpenMode.ForWrite) as DBObject)
                    .OfType<Circle>().First(v => Get(Data(v), 1) == "CALLOUT" && Get(Data(v), 2) == upper.Key);
                AssertTest(callout.Center.DistanceTo(moved) < 1e-6,
                    "Yenilemede otomatik balon konumu sabit kalır", r);

                var marker = new DBPoint(new Point3d(0, -100, 0));
                Add(tr, s, marker, "SB_VERI");
                // Adds a profile marker in the same form as ProfileStartScope: datum 95 and
                // factors 5 and 0.5, which correspond to the 1/100 vertical and 1/1000 horizontal
                // scales.
                Put(marker, "R", "TEST-01", "95", "5", ".5");
                m = Read(tr, Doc.Database); RefreshInTransaction(Doc, tr, m);
                tr.Commit();
            }
            // The resulting drawing is saved next to the assembly only after the transaction
            // commits successfully.
            Doc.Database.SaveAs(Path.Combine(folder, "Rev131-Test.dwg"),
                DwgVersion.Newest);
            Doc.SendStringToExecute("_.ZOOM _E ", true, false, false);
            } catch (Exception ex) { r.Add("FAIL " + ex); }
            finally { crownScope = null; }
            // Results are written even after a failure, because the catch adds a FAIL line instead
            // of rethrowing.
            File.WriteAllLines(Path.Combine(folder, "Rev131-Test.txt"), r, Encoding.UTF8);
            Doc.Editor.WriteMessage("\n" + string.Join("\n", r));
        }
    }
}
