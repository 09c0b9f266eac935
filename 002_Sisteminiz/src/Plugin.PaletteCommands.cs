/*
 * Runs the palette and ribbon commands, each of which returns at once unless RequireLicense
 * passes. Most bodies run inside Run, which hands them a transaction, a block table record and the
 * network model. The rain-scenario command shows the stored RAIN values as duration and intensity
 * pairs in a grid, then writes them back as a flat list or erases them. The route-colour toggle
 * keeps one RouteView per document and repaints it after every command. The route table switches
 * the active system to read each system's routes, then puts the original system back.
 */
using System;
using System.Data;
using System.Linq;
using System.Windows.Forms;
using Gssoft.Gscad.ApplicationServices;
using Gssoft.Gscad.Colors;
using Gssoft.Gscad.DatabaseServices;
using Gssoft.Gscad.EditorInput;
using Gssoft.Gscad.Runtime;

namespace Sebeke
{
    // The palette's and the ribbon's commands, each joined to the body that does its work.
    public partial class Plugin : IExtensionApplication
    {
        [CommandMethod("SBKRITER13")] public void CriteriaProfile() { if (!RequireLicense()) return; CriteriaProfileTable(); }
        [CommandMethod("SBPAFTA")] public void ProfileSheets() { if (!RequireLicense()) return; ProfileAll(); }
        [CommandMethod("SBDUSUTASARIM")] public void DropDesign() { if (!RequireLicense()) return; DesignDrops(); }
        /// <summary>
        /// PickScope is an argument of the ProposeDiameters call, so the scope is asked for inside
        /// the transaction, before any proposal is made.
        /// </summary>
        [CommandMethod("SBCAPTASARIM")] public void DiameterDesign() { if (!RequireLicense()) return; Run((t, b, m) => ProposeDiameters(t, b, m, PickScope(t, m))); }
        [CommandMethod("SBDERINLIK")]
        public void EndDepths()
        {
            if (!RequireLicense()) return;
            // The bacа is picked before Run opens its transaction; the prompt result goes into
            // EndDepthEdit, whose Edit method is the body that Run executes.
            var pick = Doc.Editor.GetEntity("\nUç derinlikleri girilecek bacayı seçin: "); if (pick.Status != PromptStatus.OK) return;
            Run(new EndDepthEdit { pick = pick }.Edit);
        }
        // SBEXCEL: the waste and rain sheets, the quantities and the difference to the last archived revision in one workbook.
        [CommandMethod("SBEXCEL")]
        public void Excel()
        {
            if (!RequireLicense()) return;
            Run((t, b, m) =>
            {
                // Arguments are evaluated left to right, so the two prompts appear after Compute
                // and Criteria have run; the revision difference sheet is appended after the
                // others.
                var sheets = ExportSheets(t, m, Compute(t, m), Criteria(t), Ask("Hendek çalışma payı m", 1), Ask("Yatak kalınlığı m", .15)); sheets.Add(RevisionExport(t, m));
                using (var dlg = new SaveFileDialog { Filter = "Excel hesap ve metraj|*.xlsx", FileName = "Sebeke-hesap.xlsx" })
                {
                    // A cancelled save dialog discards the sheets already built, and no file is
                    // written.
                    if (dlg.ShowDialog() != DialogResult.OK) return;
                    WriteXlsx(dlg.FileName, sheets); Note("Excel kaydedildi: " + dlg.FileName);
                }
            });
        }
        // SBYAGIS: the IDF scenario (RAIN: duration min, intensity mm/h pairs) the rain calculation reads; an empty table goes back to constant rain.
        [CommandMethod("SBYAGIS")]
        public void RainScenario()
        {
            if (!RequireLicense()) return;
            Run((t, b, m) =>
            {
                // The first stored item is skipped, and the rest are read as numbers that
                // alternate between duration and intensity; with no RAIN setting the grid starts
                // empty.
                DBPoint rain = Setting(t, "RAIN"); double[] stored = rain == null ? new double[0] : Data(rain).Skip(1).Select(Num).ToArray();
                var table = new DataTable(); table.Columns.Add("Süre dk", typeof(double)); table.Columns.Add("Şiddet mm/h", typeof(double));
                // Values are taken two at a time, so a trailing odd value is dropped: stored
                // 5,120,10,90,15 gives the rows (5,120) and (10,90).
                for (int i = 0; i + 1 < stored.Length; i += 2) table.Rows.Add(stored[i], stored[i + 1]);
                using (var f = new Form { Text = "IDF yağış senaryosu", Width = 520, Height = 520, StartPosition = FormStartPosition.CenterParent })
                {
                    var grid = new DataGridView { Dock = DockStyle.Fill, DataSource = table, AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill };
                    // EndEdit commits a cell that is still being typed in, so its value reaches
                    // the table before the dialog closes.
                    var save = new Button { Text = "Kaydet", Dock = DockStyle.Bottom, Height = 40 }; save.Click += (s, e) => { grid.EndEdit(); f.DialogResult = DialogResult.OK; };
                    f.Controls.Add(grid); f.Controls.Add(new Label { Dock = DockStyle.Top, Height = 60, Text = "Süreler artan, şiddetler azalan sırada; en az iki nokta. Boş tablo: havzaların sabit yağış şiddeti kullanılır." }); f.Controls.Add(save);
                    // Closing without Kaydet leaves the stored scenario as it was.
                    if (ShowBrandedDialog(f) != DialogResult.OK) return;
                }
                // Rows that were deleted, or that have either cell empty, count as absent.
                var rows = table.Rows.Cast<DataRow>().Where(r => r.RowState != DataRowState.Deleted && !(r[0] is DBNull) && !(r[1] is DBNull)).ToList();
                // An empty table erases the stored RAIN point, if there is one, which returns the
                // calculation to constant rain.
                if (rows.Count == 0) { if (rain != null) { rain.UpgradeOpen(); rain.Erase(); } Note("IDF senaryosu kaldırıldı; sabit yağış şiddeti kullanılır."); return; }
                double[] durations = rows.Select(r => (double)r[0]).ToArray(), intensities = rows.Select(r => (double)r[1]).ToArray(); DemandMethods.Intensity(durations[0], durations, intensities);
                // Stores the pairs as one flat list in row order, written through F: duration,
                // intensity, duration, intensity and so on.
                StoreSetting(t, b, "RAIN", rows.SelectMany(r => new[] { F((double)r[0]), F((double)r[1]) }).ToArray());
                Note("IDF senaryosu kaydedildi: " + rows.Count + " nokta. Yağmursuyu debileri süreye bağlı hesaplanır.");
            });
        }
        // SBHATRENK: on and off, each route of the active system shown in a colour of its own (on screen only, by the route colour overrule).
        [CommandMethod("SBHATRENK")]
        public void RouteColors()
        {
            if (!RequireLicense()) return;
            // The first call for a document creates its view, and routeViews keeps it for that
            // document from then on.
            Document doc = Doc; RouteView view; if (!routeViews.TryGetValue(doc, out view)) routeViews[doc] = view = new RouteView();
            // visualHooks.Add is true only the first time for a document, so the CommandEnded
            // repaint handler is attached once per document, however often the command is toggled.
            view.Enabled = !view.Enabled; if (visualHooks.Add(doc)) doc.CommandEnded += (s, e) => PaintRoutes(doc);
            // The regen makes the screen show the newly filled or emptied colour map.
            PaintRoutes(doc); doc.Editor.Regen();
            Note(view.Enabled ? "Geçici hat renkleri açık; çizimdeki renkler değişmez. Kapatmak için SBHATRENK." : "Geçici hat renkleri kapalı.");
        }
        // The colour of every pipe, manhole and label of each route, kept per route as the drawing changes.
        static void PaintRoutes(Document doc)
        {
            // Does nothing when the document has no view or the view is switched off.
            RouteView view; if (!routeViews.TryGetValue(doc, out view) || !view.Enabled) return;
            // The map is cleared and rebuilt on each pass, so erased objects drop out, and objects
            // that have moved to another route pick up its colour.
            view.Drawables.Clear();
            using (var t = doc.Database.TransactionManager.StartTransaction())
                foreach (var pair in RouteObjects(t, Read(t, doc.Database)))
                {
                    // An object that belongs to several routes takes the colour of the
                    // alphabetically first route; an object with no route is skipped.
                    string route = pair.Value.OrderBy(r => r).FirstOrDefault(); Color color; if (route == null) continue;
                    // A new route gets a random ACI index from 1 to 254, because Next's upper
                    // bound is exclusive. The draw is repeated while that colour is already taken,
                    // until 254 routes hold colours, after which repeats are allowed. Because
                    // colours are kept in view.Colors, a route keeps its colour across repaints.
                    if (!view.Colors.TryGetValue(route, out color)) { do color = Color.FromColorIndex(ColorMethod.ByAci, (short)view.Random.Next(1, 255)); while (view.Colors.ContainsValue(color) && view.Colors.Count < 254); view.Colors[route] = color; }
                    view.Drawables[pair.Key] = color;
                }
        }
        // SBHATYONET: the routes of both systems in one table: shown on the plan or hidden, named along their pipes or not;
        // a chosen row's route is shown and selected (its system becomes the active one).
        [CommandMethod("SBHATYONET")]
        public void RouteTable()
        {
            if (!RequireLicense()) return;
            // The columns are used by position later: 0 is the system code, 2 the route name, 3
            // the visible flag and 4 the named flag.
            var state = new RouteTableState { table = new DataTable() }; string[] systems = { "AT", "YS" };
            foreach (var c in new[] { "Sistem kodu", "Sistem", "Hat adı" }) state.table.Columns.Add(c);
            state.table.Columns.Add("Görünür", typeof(bool)); state.table.Columns.Add("Hat adı yaz", typeof(bool));
            Run((t, b, m) =>
            {
                // Reading a system's routes requires making that system active, so the current one
                // is remembered here and put back after the table is filled.
                string active = Active(t, Doc.Database);
                foreach (string s in systems)
                {
                    SetActive(t, Doc.Database, s); var hidden = Routes(t, HiddenRoutes); var named = Routes(t, NamedRoutes);
                    // Each distinct route of the system gets one row; it is ticked visible unless
                    // it is in the hidden record, and ticked named if it is in the named record.
                    foreach (string r in Read(t, Doc.Database).Pipes.Select(p => p.Route).Distinct().OrderBy(r => r)) state.table.Rows.Add(s, SystemName(s), r, !hidden.Contains(r), named.Contains(r));
                }
                SetActive(t, Doc.Database, active);
                var dialog = new DialogHolder { form = new Form { Text = "Hat yönetimi / görünürlük", Width = 760, Height = 560, StartPosition = FormStartPosition.CenterParent } };
                using (dialog.form)
                {
                    var grid = new DataGridView { Dock = DockStyle.Fill, DataSource = state.table, AllowUserToAddRows = false, AllowUserToDeleteRows = false, AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill };
                    var handlers = new RouteTableHandlers { dialog = dialog, state = state, grid = grid }; handlers.finish = handlers.Finish; grid.DataBindingComplete += handlers.OnBound;
                    var buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 48 };
                    foreach (var entry in new[] { Tuple.Create("Uygula", (EventHandler)handlers.OnOk), Tuple.Create("Seç ve göster", (EventHandler)handlers.OnSelect), Tuple.Create("Tümünü göster", (EventHandler)handlers.OnShowAll), Tuple.Create("Hat adlarını gizle", (EventHandler)handlers.OnHideNames) })
                    { var button = new Button { Text = entry.Item1, AutoSize = true }; button.Click += entry.Item2; buttons.Controls.Add(button); }
                    dialog.form.Controls.Add(grid); dialog.form.Controls.Add(buttons);
                    // Closing without OK returns before anything is written, so both systems keep
                    // their records.
                    if (ShowBrandedDialog(dialog.form) != DialogResult.OK) return;
                }
                foreach (string s in systems)
                {
                    // Rows are split by system code, so each system's records are written only
                    // from its own rows.
                    var rows = state.table.Rows.Cast<DataRow>().Where(new SystemFilter { state = state, system = s }.Matches).ToList();
                    // The earlier visibility is restored before the new hidden and named lists are
                    // written and applied.
                    SetActive(t, Doc.Database, s); RestoreRouteVisibility(t);
                    WriteRecord(t, Doc.Database, HiddenRoutes, rows.Where(r => !(bool)r[3]).Select(r => (string)r[2]));
                    WriteRecord(t, Doc.Database, NamedRoutes, rows.Where(r => (bool)r[4]).Select(r => (string)r[2]));
                    ApplyRouteVisibility(t, Read(t, Doc.Database));
                }
                // A route chosen with "Seç ve göster" makes its system the active one; otherwise
                // the system that was active at the start stays active.
                SetActive(t, Doc.Database, state.selectSystem ?? active);
            });
            // Selection happens after Run has returned, outside the transaction.
            if (state.selectName != null) SelectRoute(state.selectName);
        }
    }
}
