/*
 * Adds drawing commands that edit sewer and stormwater routes, set profile invert levels, store
 * plan label settings, assign wastewater catchment capacity and keep a modeless live calculation
 * window current. Each command checks the license, then works inside Run with a transaction, block
 * record and Model. Pipes and profile markers are changed in memory, shown in a Preview table for
 * approval and only then written back with SavePipe, Put or SaveDemand. Route names are always
 * compared through Norm. The static live window fields are set when the window opens and cleared
 * when it closes, and UpdateLiveTable reads them.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO.Compression;
using System.Linq;
using System.Windows.Forms;
using Gssoft.Gscad.ApplicationServices;
using Gssoft.Gscad.DatabaseServices;
using Gssoft.Gscad.EditorInput;
using Gssoft.Gscad.Geometry;
using Gssoft.Gscad.Runtime;
using Exception = System.Exception;
using Application = Gssoft.Gscad.ApplicationServices.Application;

namespace Sebeke
{
    public partial class Plugin : IExtensionApplication
    {
        /// <summary>
        /// Returns the pipes a command should act on, chosen through a keyword prompt. An empty
        /// answer falls back to Aralik, and only Cancel aborts, by throwing
        /// OperationCanceledException so Run can unwind. Tumu returns every pipe. Secim returns the
        /// distinct pipes behind the selected objects. Hatlar widens that to every pipe whose
        /// normalized route matches a selected one. Boru returns one picked pipe and Hat returns
        /// its whole route. Aralik returns the pipes between two picked pipes, both ends included.
        /// </summary>
        static List<Pipe> PickScope(Transaction t, Model m)
        {
            var opts = new PromptKeywordOptions("\nKapsam [Boru/Secim/Aralik/Hat/Hatlar/Tumu] <Aralik>: ");
            foreach (var key in new[] { "Boru", "Secim", "Aralik", "Hat", "Hatlar", "Tumu" }) opts.Keywords.Add(key);
            opts.Keywords.Default = "Aralik"; opts.AllowNone = true;
            var scope = Doc.Editor.GetKeywords(opts);
            if (scope.Status == PromptStatus.Cancel) throw new OperationCanceledException();
            var kind = string.IsNullOrEmpty(scope.StringResult) ? "Aralik" : scope.StringResult;
            if (kind == "Tumu") return m.Pipes.ToList();
            if (kind == "Secim" || kind == "Hatlar")
            {
                var pick = Doc.Editor.GetSelection();
                if (pick.Status != PromptStatus.OK) throw new OperationCanceledException();
                // Objects that ResolvePipe cannot map to a pipe are dropped here, so a selection
                // with no network pipes gives an empty list rather than an error.
                var chosen = pick.Value.GetObjectIds().Select(id => ResolvePipe(t, m, id)).Where(p => p != null).Distinct().ToList();
                return kind == "Hatlar" ? m.Pipes.Where(p => chosen.Any(c => Norm(c.Route) == Norm(p.Route))).ToList() : chosen;
            }
            ObjectId idA = Pick("İlk boru (plan / profil): ", typeof(Line));
            if (idA.IsNull) throw new OperationCanceledException();
            var first = ResolvePipe(t, m, idA);
            if (first == null) throw new Exception("Şebeke borusu seçilmeli.");
            if (kind == "Boru") return new List<Pipe> { first };
            if (kind == "Hat") return m.Pipes.Where(p => Norm(p.Route) == Norm(first.Route)).ToList();
            ObjectId idB = Pick("Son boru (iki uç dahil): ", typeof(Line));
            if (idB.IsNull) throw new OperationCanceledException();
            var second = ResolvePipe(t, m, idB);
            if (second == null) throw new Exception("Şebeke borusu seçilmeli.");
            // RouteTools.Range works on the edge list of all pipes and returns keys from the first
            // pick to the second. Each key is then mapped back to its Pipe, and First throws if a
            // key has no pipe.
            var keys = RouteTools.Range(m.Pipes.Select(RouteEdge).ToList(), first.Key, second.Key);
            return keys.Select(k => m.Pipes.First(p => p.Key == k)).ToList();
        }
        /// <summary>
        /// SBTOPLU changes material, inner diameter, Manning n and diameter lock on the scoped
        /// pipes. Only the fields whose checkbox is ticked are applied, and the dialog ends with no
        /// change when none are ticked. Locked pipes keep their diameter both in the preview and in
        /// the update. For example, a 300 mm pipe with a lock stays "300 → 300" when 400 mm is
        /// asked for.
        /// </summary>
        [CommandMethod("SBTOPLU")]
        public void BatchProperties() { if (RequireLicense()) Run((t, b, m) => { var pipes = PickScope(t, m); if (pipes.Count == 0) throw new Exception("Boru seçilmedi."); Doc.Editor.SetImpliedSelection(pipes.Select(p => p.Id).ToArray()); using (var f = new Fields("Toplu boru özellikleri — " + pipes.Count + " boru")) { f.Height = 720; var changeType = f.Flag("Boru tipini değiştir", false); var pipeType = f.String("Yeni boru tipi", pipes[0].Material); var changeDiameter = f.Flag("Çapı değiştir", false); var newDiameter = f.Number("Yeni iç çap (mm)", pipes[0].Diameter, 1, 20000, 3); var changeN = f.Flag("Pürüzlülüğü değiştir", false); var newN = f.Number("Yeni Manning n", pipes[0].N, .001, 1, 6); var changeLock = f.Flag("Çap kilidini değiştir", false); var lockValue = f.Flag("Yeni çap kilidi", false); f.Add("Kapsam", new Label { Text = "Sadece işaretli alanlar değişir. Kilitli çaplar korunur; kilidi kaldırmak ayrı işlem gerektirir.", AutoSize = true }); if (ShowBrandedDialog(f) != DialogResult.OK || (!changeType.Checked && !changeDiameter.Checked && !changeN.Checked && !changeLock.Checked)) return;
            var table = new DataTable(); foreach (var c in new[] { "Boru", "Tip: eski → yeni", "Çap: eski → yeni", "n: eski → yeni", "Çap kilidi" }) table.Columns.Add(c);
            foreach (var p in pipes) table.Rows.Add(PipeTitle(m, p), p.Material + " → " + (changeType.Checked ? pipeType.Text.Trim() : p.Material), S(p.Diameter) + " → " + S(changeDiameter.Checked && !p.LockDiameter ? (double)newDiameter.Value : p.Diameter), S(p.N) + " → " + S(changeN.Checked ? (double)newN.Value : p.N), p.LockDiameter ? "Mevcut çap korunacak" : "Serbest");
            if (!Preview("Toplu değişiklik önizlemesi", table, pipes.Count + " boru seçildi. Çap değişiminde üst iç kotlar hizalanır; kilitli kotlar korunur. Havza bağlantıları korunur.")) return;
            // Diameters of all pipes are recorded before any change, so AlignChangedCrowns can
            // compare old and new sizes. crownScope limits the alignment to the keys just edited,
            // and the finally block clears it even when alignment throws.
            var oldDiameters = m.Pipes.ToDictionary(p => p.Key, p => p.Diameter);
            foreach (var p in pipes) { if (changeType.Checked) p.Material = pipeType.Text.Trim(); if (changeDiameter.Checked && !p.LockDiameter) p.Diameter = (double)newDiameter.Value; if (changeN.Checked) p.N = (double)newN.Value; if (changeLock.Checked) p.LockDiameter = lockValue.Checked; SavePipe(t, p); } crownScope = new HashSet<string>(pipes.Select(p => p.Key)); try { AlignChangedCrowns(t, m, oldDiameters); } finally { crownScope = null; } } }); }
        /// <summary>
        /// Sets field 1 of each profile marker whose normalized field 1 matches any of the old
        /// names to the new name, then writes the data back with Put.
        /// </summary>
        static void RenameMarkers(Transaction t, Model m, IEnumerable<string> oldNames, string name)
        { var old = new HashSet<string>(oldNames.Select(Norm)); foreach (var p in m.Profiles.Where(p => old.Contains(Norm(Get(ProfileData(p), 1))))) { var d = Data(p); d[1] = name; Put(p, d); } }
        /// <summary>
        /// The pipe is picked before Run opens its transaction. The route name and reverse flag
        /// passed to SetRouteSettings come from the stored LastRouteName, LastRoutePrefix and
        /// LastRouteReverse values, not from this command.
        /// </summary>
        [CommandMethod("SBHATAYAR")]
        public void RouteProperties()
        { if (!RequireLicense()) return; ObjectId id = Pick("Düzenlenecek hattan boru: ", typeof(Line)); if (id.IsNull) return; Run((t, b, m) => { var currentName = ResolveRoute(t, m, id); if (currentName == null) throw new Exception("Şebeke borusu seçilmeli."); if (!ConfirmManual("Havza sınırı, prefix ve ara bölge verileri yeni hat adına taşınacak. Şebeke akış doğrultusu isteğe bağlı olarak çevrilecek.", "Hat ayarlarını kaydet")) return; SetRouteSettings(t, m, currentName, LastRouteName, LastRoutePrefix, LastRouteReverse); }); }
        /// <summary>
        /// Moves every pipe from firstDownstream onward along the ordered route to newName. For
        /// example, with ordered pipes A, B, C, D and firstDownstream C, cut is 2, so C and D move.
        /// A cut of -1 (key not found) or 0 (the first pipe) is rejected, and so is a new name that
        /// any route already uses. Each profile marker of the old route is trimmed to five data
        /// fields. It also gets a copy placed 150 units lower in Y, registered in m.Profiles and
        /// carrying newName in field 1.
        /// </summary>
        static void SplitRouteAt(Transaction t, BlockTableRecord b, Model m, string route, string firstDownstream, string newName)
        { var pipes = Ordered(m.Pipes.Where(p => Norm(p.Route) == Norm(route)).ToList()); int cut = pipes.FindIndex(p => Norm(p.Key) == Norm(firstDownstream)); if (cut <= 0) throw new Exception("Bölme hattın ilk borusundan önce yapılamaz; ikinci parçanın ilk borusunu seçin."); if (m.Pipes.Any(p => Norm(p.Route) == Norm(newName))) throw new Exception("Yeni hat adı kullanımda."); foreach (var p in pipes.Skip(cut)) { p.Route = newName; SavePipe(t, p); } foreach (var p in m.Profiles.Where(p => Norm(Get(ProfileData(p), 1)) == Norm(route)).ToList()) { var d = ProfileData(p).Take(5).ToArray(); Put(p, d); d[1] = newName; var copy = new DBPoint(p.Position + new Vector3d(0, -150, 0)); Add(t, b, copy, "SB_VERI"); Put(copy, d); m.Profiles.Add(copy); } }
        /// <summary>
        /// The candidate name is checked against node and pipe names, ignoring case. If the base
        /// name is taken, a suffix starting at 2 is added and raised until the name is free.
        /// SplitRouteAt separately rejects a name already used as a route.
        /// </summary>
        [CommandMethod("SBHATBOL")]
        public void SplitRoute() { if (!RequireLicense()) return; ObjectId id = Pick("Bölmeden SONRAKİ parçanın ilk borusunu seçin: ", typeof(Line)); if (id.IsNull) return; Run((t, b, m) => { var pipe = ResolvePipe(t, m, id); if (pipe == null) throw new Exception("Şebeke borusu seçilmeli."); var sourceRoute = pipe.Route; var names = new HashSet<string>(m.Nodes.Select(n => n.Name).Concat(m.Pipes.Select(p => p.Name)), StringComparer.OrdinalIgnoreCase); var newRoute = "SMawSRtPlit"; for (int i = 2; names.Contains(newRoute); i++) newRoute = "SMawSRtPlit" + i; if (!ConfirmManual(Norm(sourceRoute) + " aralığı " + pipe.Name + " borusundan ayrılıp " + newRoute + " adlı yeni şebeke hattı olarak kaydedilecek. Bu işlem geri alınamaz.", "Hat böl")) return; SplitRouteAt(t, b, m, sourceRoute, pipe.Key, newRoute); }); }
        /// <summary>
        /// Puts every pipe of both routes under name and gives them the Role of the first route's
        /// first listed pipe. Chain runs over the combined edges before any pipe is changed, so
        /// anything it throws stops the merge with nothing saved. Of the two routes' profile
        /// markers, the one whose field 0 equals the first node's name plus "_" plus name is kept,
        /// or else the first found. The rest are erased and removed from the model, and the kept
        /// marker is trimmed to five fields and renamed.
        /// </summary>
        static void MergeRoutes(Transaction t, Model m, string first, string second, string name)
        { if (first == second) throw new Exception("İki farklı hat seçin."); var source = m.Pipes.Where(p => Norm(p.Route) == Norm(first) || Norm(p.Route) == Norm(second)).ToList(); RouteTools.Chain(source.Select(RouteEdge).ToList()); string role = source.First(p => Norm(p.Route) == Norm(first)).Role; foreach (var p in source) { p.Route = name; p.Role = role; SavePipe(t, p); } var profiles = m.Profiles.Where(p => Norm(Get(ProfileData(p), 1)) == Norm(first) || Norm(Get(ProfileData(p), 1)) == Norm(second)).ToList(); if (profiles.Count > 0) { var keep = profiles.FirstOrDefault(p => Norm(Get(ProfileData(p), 0)) == Norm(m.Nodes.First().Name + "_" + name)) ?? profiles[0]; foreach (var profile in profiles.Where(p => !ReferenceEquals(p, keep))) { profile.UpgradeOpen(); profile.Erase(); m.Profiles.Remove(profile); } var d = ProfileData(keep).Take(5).ToArray(); d[1] = name; Put(keep, d); } }
        /// <summary>
        /// Both commands take an upstream pipe and a downstream pipe and merge the second route
        /// into the first, keeping the first route's name. Equal names are rejected after
        /// normalization, before MergeRoutes repeats its own check.
        /// </summary>
        [CommandMethod("SBKOLBIRLESTIR"), CommandMethod("SBHATBIRLESTIR")]
        public void MergeRouteCommand() { if (!RequireLicense()) return; ObjectId firstId = Pick("Menba hattından boru: ", typeof(Line)); if (firstId.IsNull) return; ObjectId secondId = Pick("Mansap hattından boru: ", typeof(Line)); if (secondId.IsNull) return; Run((t, b, m) => { var first = ResolveRoute(t, m, firstId); var second = ResolveRoute(t, m, secondId); if (first == null || second == null || Norm(first) == Norm(second)) throw new Exception("İki farklı şebeke hattı seçin."); if (!ConfirmManual(Norm(second) + " hattı " + Norm(first) + " üzerine birleştirilecek; km değerleri yeniden numaralanacak ve çakışan boru adları prefix ile ayrılacak.", "Hatları birleştir")) return; MergeRoutes(t, m, first, second, first); }); }
        /// <summary>
        /// Saves the STYLE setting as four values: scale, label template, source text and a "1"/"0"
        /// whole-number flag. When ISKI is chosen and the source text was left unchanged, a fixed
        /// ISKI source text is stored in place of the old one.
        /// </summary>
        [CommandMethod("SBPLANAYAR")]
        public void PlanSettings()
        { if (!RequireLicense()) return; Run((t, b, m) => { var style = DrawingStyle(t); using (var f = new Fields("Plan ölçeği ve etiket düzeni")) { var scale = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList }; scale.Items.AddRange(new object[] { 200, 500, 1000 }); scale.SelectedItem = style.Scale; var institution = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList }; institution.Items.AddRange(new object[] { "ILBANK", "ISKI" }); institution.SelectedItem = style.Institution; f.Add("Plan ölçeği 1 /", scale); f.Add("Etiket şablonu", institution); var rounded = f.Flag("Boru boyu ve eğim paydasını tam sayı göster", style.WholeNumbers); f.Add("Yuvarlama", new Label { Text = "Plan ve boykesit etiketleri en yakın tam sayıya yuvarlanır. Geometri, kotlar ve hidrolik hesap değişmez.", AutoSize = true }); var source = f.String("Şartname / örnek / revizyon", style.Source); f.Add("Şablon durumu", new Label { Text = "İLBANK: verilen örnek düzeni. İSKİ: kullanıcı İSKİ.dxf örneği. Ölçek, etiket ve okları değiştirir; boru koordinatları/metraj aynı kalır.", AutoSize = true }); if (ShowBrandedDialog(f) != DialogResult.OK) return; StoreSetting(t, b, "STYLE", F(Convert.ToInt32(scale.SelectedItem)), institution.SelectedItem.ToString(), institution.SelectedItem.ToString() == "ISKI" && source.Text == style.Source ? "Kullanıcı İSKİ.dxf örneği" : source.Text.Trim(), rounded.Checked ? "1" : "0"); } }); }
        /// <summary>
        /// proposed maps each pipe key to a pair of levels, upstream at index 0 and downstream at
        /// index 1. A key missing from the map throws. A locked end may only receive its current
        /// level, within 1e-8, and non-finite levels are rejected. Levels are set on the pipes
        /// before Audit runs, so the check column reflects the new profile. SavePipe runs only
        /// after the preview is accepted.
        /// </summary>
        static void ApplyProfilePoints(Transaction t, Model m, List<Pipe> pipes, Dictionary<string, double[]> proposed)
        {
            foreach (var p in pipes)
            {
                var levels = proposed[p.Key];
                if ((p.LockA && Math.Abs(levels[0] - p.Za) > 1e-8) || (p.LockB && Math.Abs(levels[1] - p.Zb) > 1e-8)) throw new Exception("Çizgi kilitli boru ucunu değiştiriyor: " + PipeTitle(m, p));
                if (!NetworkEngine.Finite(levels[0]) || !NetworkEngine.Finite(levels[1])) throw new Exception("Geçersiz profil kotu."); p.Za = levels[0]; p.Zb = levels[1];
            }
            var issues = Audit(t, m, Criteria(t)); var table = new DataTable(); foreach (var c in new[] { "Boru", "Yeni menba", "Yeni mansap", "Kontrol" }) table.Columns.Add(c);
            foreach (var p in pipes) table.Rows.Add(PipeTitle(m, p), S(p.Za), S(p.Zb), string.Join("; ", issues.Where(i => i.Key == p.Key).Select(i => i.Message)));
            if (!Preview("Profil kot değişikliği", table, "Kotlar profil düşey ölçeğinden hesaplandı. Kriter aşımı düzenlemeyi engellemez; kilitli uçlar korunur. Uyarıları inceleyin.")) return; foreach (var p in pipes) SavePipe(t, p);
        }
        [CommandMethod("SBPROFILKOT")]
        public void ProfileInvert()
        { if (!RequireLicense()) return; var pick = Doc.Editor.GetEntity("\nDüzenlenecek boykesitte boru çizgisini seçin: "); if (pick.Status != PromptStatus.OK) return; Run((t, b, m) => { var p = ResolvePipe(t, m, pick.ObjectId); if (p == null || p.Za == null || p.Zb == null) throw new Exception("Profil kotu bulunan boru çizgisi seçin."); var limits = new DataTable(); foreach (var c in new[] { "Sınır", "Menba", "Mansap", "Boy (m)" }) limits.Columns.Add(c); limits.Rows.Add("Çizgi kilitli değilse", S(p.Za), S(p.Zb), S(Length(m, p))); var locks = new DataTable(); foreach (var c in new[] { "İlk uç kilidi", "Son uç kilidi" }) locks.Columns.Add(c); locks.Rows.Add(p.LockA ? "Korunur" : "Açık", p.LockB ? "Korunur" : "Açık"); if (!Preview("Profil kot aralığı", limits, "") || !Preview("Profil kilit durumu", locks, "Kilitli uçlar profil ölçeğinden değiştirilemez; bağlı borularla otomatik taşınmaz.")) return; var local = DrawingStyle(t).Institution != "ISKI"; var min = local ? RequiredDouble("İlk çizgi alt sınırı (Z)") : RequiredPositiveDouble("İlk çizgi minimum yüksekliği (m)"); var max = local ? RequiredDouble("Son çizgi üst sınırı (Z)") : RequiredPositiveDouble("Son çizgi maksimum yüksekliği (m)"); if (min >= max) throw new Exception("Üst sınır alt sınırdan büyük olmalıdır."); double length = Length(m, p); if (length <= 0) throw new Exception("Profil boyu sıfır."); /* The line's levels map linearly onto the limits: its higher end to the upper, its lower end to the lower; a locked end keeps its level. */ var menba = new Point3d(p.Xa, p.Ya, p.LockA ? p.Za : p.Za >= p.Zb ? max : min); var mansap = new Point3d(p.Xb, p.Yb, p.LockB ? p.Zb : p.Za >= p.Zb ? min : max); if (menba.Z > max || mansap.Z > max || mansap.Z < min || menba.Z < min - 1e-8) throw new Exception("Seçilen kot aralığı doğrusal profili dışarı taşıyor."); var table = new DataTable(); foreach (var c in new[] { "Boru", "Yeni ilk uç", "Yeni son uç" }) table.Columns.Add(c); table.Rows.Add(PipeTitle(m, p), S(menba.Z), S(mansap.Z)); if (!Preview("Profil kotu önizlemesi", table, "Çizginin plan geometrisi silinmez. Km ve boru boyu değiştirilmez.")) return; p.Za = menba.Z; p.Zb = mansap.Z; SavePipe(t, p); }); }
        /// <summary>
        /// Uses the straight plan or 3D distance between the pipe's incoming and outgoing nodes,
        /// not a stored length. First throws if either node key is missing.
        /// </summary>
        static double Length(Model m, Pipe p) { var a = m.Nodes.First(n => n.Key == p.IncomingNode); var b = m.Nodes.First(n => n.Key == p.OutgoingNode); return a.P.DistanceTo(b.P); }

        static void OpenLiveTable()
        {
            // Reopens the existing window instead of creating another instance.
            if (liveForm != null && !liveForm.IsDisposed)
            {
                // The target document is reset to the current one, so reopening from another
                // drawing switches the window to it.
                liveDocument = Doc;
                UpdateLiveTable(Doc);
                liveForm.Show();
                SelectCalculationTab();
                return;
            }
            liveDocument = Doc;
            liveForm = new Form { Text = "RenbeRo — Canlı hesap", Width = 1300, Height = 650 };
            var tabs = new TabControl { Dock = DockStyle.Fill };
            // The grid order matches the table order in UpdateLiveTable: wastewater, stormwater,
            // then checks.
            liveGrids = new DataGridView[3];
            for (int i = 0; i < 3; i++)
            {
                var page = new TabPage(new[] { "Atıksu", "Yağmursuyu", "Kontroller" }[i]);
                var grid = new DataGridView { Dock = DockStyle.Fill, ReadOnly = true, AllowUserToAddRows = false, AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.AllCells };
                liveGrids[i] = grid; page.Controls.Add(grid); tabs.TabPages.Add(page);
            }
            liveStatus = new Label { Dock = DockStyle.Top, Height = 48 };
            liveForm.Controls.Add(tabs); liveForm.Controls.Add(liveStatus);
            // Clearing these fields makes UpdateLiveTable return at once after the window is
            // closed, until OpenLiveTable builds a new one.
            liveForm.FormClosed += (s, e) => { liveDocument = null; liveGrids = null; };
            ApplyBrand(liveForm);
            Application.ShowModelessDialog(liveForm);
            UpdateLiveTable(Doc);
            SelectCalculationTab();
        }
        static void SelectCalculationTab()
        {
            if (liveForm == null) return;
            // The transaction only lets Active read the drawing's current calculation mode. "YS"
            // selects the stormwater tab, and any other value selects wastewater.
            using (var t = Doc.Database.TransactionManager.StartTransaction())
            {
                var tabs = liveForm.Controls.OfType<TabControl>().FirstOrDefault();
                if (tabs != null) tabs.SelectedIndex = Active(t, Doc.Database) == "YS" ? 1 : 0;
            }
        }
        static void UpdateLiveTable(Document d)
        {
            // Only the document the window was opened for refreshes it. Events from other
            // drawings, or a closed or disposed window, are ignored.
            if (d == null || liveDocument != d || liveForm == null || liveForm.IsDisposed || liveGrids == null) return;
            try
            {
                using (var t = d.Database.TransactionManager.StartTransaction())
                {
                    var m = Read(t, d.Database);
                    var results = Compute(t, m);
                    // The model is read again and computed on every refresh. The same results feed
                    // both reference tables, split by the boolean, and the checks table.
                    var tables = new[] { ReferenceResults(m, results, false), ReferenceResults(m, results, true), Results(m, results) };
                    for (int i = 0; i < 3; i++) liveGrids[i].DataSource = tables[i];
                    liveStatus.Text = d.Name + " — " + CalculationStatus(t, m) + " | Canlı önizleme: " + DateTime.Now.ToString("HH:mm:ss") + "\nİç akar kotu / Manning ön hesabı. Kurum uygunluğu doğrulanmadı.";
                }
            }
            catch (Exception ex)
            {
                // A broken dependency or unrepresentable hydraulic state must
                // not leave the previous result set looking like current data.
                foreach (var grid in liveGrids) grid.DataSource = null;
                liveStatus.Text = "Hesap üretilemedi; önceki sonuç temizlendi: " + ex.Message;
            }
        }
        [CommandMethod("SBATIKSU")]
        public void WasteDemand()
        {
            if (!RequireLicense()) return;
            // The polyline is picked before Run so the prompt is not inside the transaction.
            ObjectId id = Pick("Atıksu havza sınırını seçin: ", typeof(Polyline));
            if (id.IsNull) return;
            Run((t, b, m) =>
            {
                var outline = (Polyline)t.GetObject(id, OpenMode.ForRead);
                // The polyline area is taken by absolute value. An area below 1e-6 is rejected
                // because it would give a zero load.
                var pickedArea = outline.Area; if (Math.Abs(pickedArea) < 1e-6) throw new Exception("Alanı sıfır olan poligon seçildi.");
                using (var f = new Fields("Atıksu taban alanı yüklemesi"))
                {
                    var cap = f.Number("Kapasite (L/s/ha)", .05, .000001, 10, 6); var dwellings = f.Number("Daire sayısı", 1, 1, 10000000, 0);
                    if (ShowBrandedDialog(f) != DialogResult.OK) return;
                    // The area is divided by 10000 to give hectares, and the load is capacity
                    // times hectares. Example: 25000 area units give 2.5 ha, and at 0.05 L/s/ha
                    // that gives 0.125 L/s.
                    double area = Math.Abs(pickedArea) / 10000;
                    var total = (double)cap.Value * area;
                    var areaTable = new DataTable(); foreach(var c in new[]{"Hesap alanı","Taban kapasitesi"}) areaTable.Columns.Add(c); areaTable.Rows.Add(F(area) + " ha", F(total) + " L/s");
                    var sourceTable = new DataTable(); foreach (var c in new[] { "Kaynak ekleme", "Seçilen qₚ", "Debi biçimi", "Revizyon kapısı" }) sourceTable.Columns.Add(c); sourceTable.Rows.Add(F(total) + " L/s", F(total) + " L/s", "uzunluk²/zaman", "Taban alan kapasitesi");
                    if (!Preview("Atıksu pik debisi", areaTable, "") || !Preview("Atıksu hidrolik kaynağı", sourceTable, "Bu değer tüketim tabanını gösterir; Q=˷*")) return;
                    // The area is read again after the dialogs. A change larger than 0.001 or
                    // 0.001 percent of the picked area aborts; for 25000 the tolerance is 0.25.
                    var currentArea = outline.Area; if (Math.Abs(currentArea - pickedArea) > Math.Max(.001, Math.Abs(pickedArea) * .00001)) throw new Exception("Atıksu havza sınırı hesaplama sırasında değişti; hesap iptal edildi. Yeniden seçip önizleyin.");
                    // ResolveDemand maps the outline to a demand record. A null id, or one that
                    // does not match any model demand, stops the command before anything is saved.
                    var ownerId = ResolveDemand(t, m, null, id);
                    if (ownerId.IsNull || !m.Demands.Any(d => d.Id == ownerId)) throw new Exception("Havza bir düğüm veya boruyla eşleştirilemedi.");
                    // Capacity and throughput are both set to the entered value with a peaking
                    // factor of 1. The dwelling count is stored as the population, and the
                    // district population share is reset to 0.
                    var demand = m.Demands.First(x => x.Id == ownerId); demand.CapH = cap.Value; demand.Throughput = cap.Value; demand.Peaking = 1; demand.Population = dwellings.Value; demand.Source = HydraulicDemand.CapacitySource; demand.PopulationFromDistrict = 0; SaveDemand(t, demand);
                    if (!f.Checked && m.Demands.Any(x => x.Id != ownerId)) Note("Bu alan daha küçük havzalara bölünmedi; değer fiilen borularla ilişkilendirilmiştir. Ana havza hidrolik hesaba dahil edilmeyecek.");
                }
            });
        }
    }
}
