/*
 * Keeps profile sheets in step with the model, stores each institution's diameter catalog and
 * proposes larger diameters. UpdateSheetViews resizes, relabels or switches off viewports and
 * titles tagged with a profile handle. DiameterCatalog (SBCAPKATALOG) edits the DiameterOptions
 * that DiameterSettings and SaveDiameterSettings read and write under a per-institution key, and
 * DiameterAudit and GuardDiameterRelations check pipes against that catalog and its downstream
 * lock. ProposeDiameters runs DiameterDesigner with CalibrateCrowns as a non-persisting trial
 * calculation, shows a preview, and writes a trace record and saves the pipes only after
 * acceptance.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Gssoft.Gscad.ApplicationServices;
using Gssoft.Gscad.DatabaseServices;
using Gssoft.Gscad.EditorInput;
using Gssoft.Gscad.Geometry;
using Gssoft.Gscad.Runtime;
using Criteria = Sebeke.DesignCriteria;

namespace Sebeke
{
    public partial class Plugin : IExtensionApplication
    {
        static void UpdateSheetViews(Transaction t, Model m)
        {
            DBDictionary layouts = (DBDictionary)t.GetObject(Doc.Database.LayoutDictionaryId, OpenMode.ForRead);
            foreach (DBDictionaryEntry entry in layouts)
            {
                Layout layout = (Layout)t.GetObject(entry.Value, OpenMode.ForRead);
                // Every paper layout is scanned, not only the SB- ones.
                if (layout.ModelType) continue;
                BlockTableRecord block = (BlockTableRecord)t.GetObject(layout.BlockTableRecordId, OpenMode.ForRead);
                foreach (ObjectId id in block)
                {
                    Entity e = t.GetObject(id, OpenMode.ForRead) as Entity;
            if (e == null) continue;
            string[] sd = Data(e);
            // V13-tagged entities go to UpdateViewport whatever their type.
            if (sd != null && sd.Length > 0 && sd[0] == "V13") { UpdateViewport(t, m, e, sd); continue; }
                    // The older tags need exactly two fields, the tag and a profile handle;
                    // anything else is skipped.
                    if (sd == null || sd.Length != 2 || (sd[0] != "V" && sd[0] != "V_TITLE")) continue;
                    if (sd[0] == "V_TITLE")
                    {
                        // The handle is matched with exact case here, unlike in SheetTitles.
                        DBPoint owner = m.Profiles.FirstOrDefault(p => p.Handle.ToString() == sd[1]);
                        DBText title = e as DBText;
                        if (title != null)
                        {
                            e.UpgradeOpen();
                            // A title whose profile is gone is kept with a notice, not erased.
                            if (owner == null) title.TextString = "Kaynak profil kaldırıldı";
                            else try
                            {
                                Point2d center; double w, h; SheetBounds(m, owner, out center, out w, out h);
                                // The viewport spans y=20 to 20+h, so the title sits 6 units above
                                // its top edge; h=120 puts it at y=146.
                                title.Position = new Point3d(15, 20 + h + 6, 0); title.TextString = "ŞEBEKE / " + Data(owner)[1] + " / " + layout.LayoutName;
                            }
                            catch { title.TextString = "Profil aralığı geçersiz"; }
                        }
                        continue;
                    }
                    Viewport vp = e as Viewport;
                    if (vp == null) continue;
                    DBPoint profile = m.Profiles.FirstOrDefault(p => p.Handle.ToString() == sd[1]);
                    // The viewport of a removed profile is switched off and stays on the layout.
                    if (profile == null) { e.UpgradeOpen(); vp.On = false; continue; }
                    try
                    {
                        Point2d center; double w, h;
                        SheetBounds(m, profile, out center, out w, out h);
                        e.UpgradeOpen();
                        // Unlocked before resizing and locked again at the end; DeliveryCheck
                        // reports tagged viewports left off, unlocked or not at scale 2.
                        vp.Locked = false; vp.Width = w; vp.Height = h; vp.CenterPoint = new Point3d(15 + w / 2, 20 + h / 2, 0);
                        // A paper height h shows h/2 model units, which matches CustomScale 2:
                        // h=180 shows 90 units.
                        vp.ViewCenter = center; vp.ViewHeight = h / 2; vp.CustomScale = 2; vp.On = true; vp.Locked = true;
                    }
                    catch { e.UpgradeOpen(); vp.On = false; }
                }
            }
        }
        /// <summary>
        /// Keyed by institution, so each institution keeps its own list in the same drawing.
        /// </summary>
        static string DiameterCode(Transaction t) { return "DIAMETERS:" + DrawingStyle(t).Institution; }
        static DiameterOptions DiameterSettings(Transaction t)
        {
            // Without a stored setting, a new DiameterOptions is returned. Field 1 is the
            // auto-grow flag, field 2 the downstream lock flag and fields 3 onward the sizes, the
            // order SaveDiameterSettings writes.
            DiameterOptions options = new DiameterOptions(); DBPoint setting = Setting(t, DiameterCode(t)); if (setting == null) return options; string[] data = Data(setting);
            options.AutoGrow = data[1] == "1";
            options.DownstreamLock = data[2] == "1"; options.Sizes = DiameterDesigner.Catalog(data.Skip(3).Select(Num)); return options;
        }
        static void SaveDiameterSettings(Transaction t, BlockTableRecord b, DiameterOptions options)
        {
            // Flags go before the sizes as "1" or "0", so the list reads back through
            // DiameterSettings.
            StoreSetting(t, b, DiameterCode(t), new[] { options.AutoGrow ? "1" : "0", options.DownstreamLock ? "1" : "0" }.Concat(options.Sizes.Select(F)).ToArray());
        }
        [CommandMethod("SBCAPKATALOG")]
        public void DiameterCatalog()
        {
            if (!RequireLicense()) return;
            Run((t, b, m) =>
            {
                // The common sizes are offered next to the stored ones; only stored sizes start
                // checked.
                DiameterOptions options = DiameterSettings(t); double[] common = { 100, 150, 200, 250, 300, 350, 400, 450, 500, 600, 700, 800, 900, 1000, 1100, 1200, 1400, 1600, 1800, 2000, 2200, 2400, 2600, 2800, 3000 };
                using (Form form = new Form { Text = DrawingStyle(t).Institution + " — kullanılacak iç çaplar", Width = 680, Height = 700, MinimumSize = new Size(600, 600), StartPosition = FormStartPosition.CenterParent, Font = new Font("Segoe UI", 10f), BackColor = Color.White })
                {
                    TableLayoutPanel root = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 5, Padding = new Padding(18) };
                    root.RowStyles.Add(new RowStyle(SizeType.Absolute, 76)); root.RowStyles.Add(new RowStyle(SizeType.Percent, 100)); root.RowStyles.Add(new RowStyle(SizeType.Absolute, 52)); root.RowStyles.Add(new RowStyle(SizeType.Absolute, 106)); root.RowStyles.Add(new RowStyle(SizeType.Absolute, 52));
                    root.Controls.Add(new Label { Dock = DockStyle.Fill, Text = "Kullanılacak çapları işaretleyin (mm).\n700 ve 900 gibi kullanılmayan çapları kapatabilirsiniz. Liste ve seçenekler bu DWG'de, seçili kurum için saklanır." }, 0, 0);
                    CheckedListBox list = new CheckedListBox { Dock = DockStyle.Fill, CheckOnClick = true, MultiColumn = true, ColumnWidth = 145, IntegralHeight = false };
                    // The union keeps stored non-standard sizes in the list, sorted ascending.
                    foreach (double size in common.Union(options.Sizes).OrderBy(d => d)) list.Items.Add(size, options.Sizes.Contains(size));
                    root.Controls.Add(list, 0, 1);
                    FlowLayoutPanel custom = new FlowLayoutPanel { Dock = DockStyle.Fill };
                    NumericUpDown number = new NumericUpDown { Minimum = 1, Maximum = 20000, DecimalPlaces = 1, Value = 650, Width = 125 };
                    Button add = CommandButton("Özel çap ekle", "SBEKLE"); add.Width = 205; add.Height = 36;
                    // The entry is rounded to 0.1 mm. A size already listed within 0.0001 is just
                    // checked; otherwise it is appended at the end, checked and selected, and its
                    // order is fixed on save.
                    add.Click += delegate { double value = Math.Round((double)number.Value, 1); bool found = false; for (int i = 0; i < list.Items.Count; i++) if (Math.Abs((double)list.Items[i] - value) < 0.0001) { list.SetItemChecked(i, true); found = true; } if (!found) { int i = list.Items.Add(value); list.SetItemChecked(i, true); list.SelectedIndex = i; } };
                    custom.Controls.Add(number); custom.Controls.Add(add);
                    root.Controls.Add(custom, 0, 2);
                    FlowLayoutPanel checks = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, WrapContents = false };
                    CheckBox grow = new CheckBox { Text = "Hesapla komutunda yetersiz çapları büyütme önerisi hazırla", Checked = options.AutoGrow, AutoSize = true };
                    CheckBox lockDown = new CheckBox { Text = "Akış yönünde çap küçülmesini denetle", Checked = options.DownstreamLock, AutoSize = true };
                    checks.Controls.Add(grow); checks.Controls.Add(lockDown); checks.Controls.Add(new Label { Text = "Sabit çap kilitleri korunur. Değişiklikler önizlemede Uygula ile kaydedilir.", AutoSize = true });
                    root.Controls.Add(checks, 0, 3);
                    FlowLayoutPanel footer = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.RightToLeft };
                    Button save = new Button { Text = "Kaydet", Width = 110, Height = 36 }; Button cancel = new Button { Text = "İptal", Width = 100, Height = 36, DialogResult = DialogResult.Cancel };
                    footer.Controls.Add(save); footer.Controls.Add(cancel); root.Controls.Add(footer, 0, 4); form.Controls.Add(root); form.CancelButton = cancel; form.AcceptButton = save;
                    save.Click += delegate
                    {
                        List<double> selected = new List<double>();
                        // Items are boxed doubles, preset and custom alike, so the cast holds.
                        foreach (object item in list.CheckedItems)
                            selected.Add((double)item);
                        // Sizes are sorted before storing; setting DialogResult to OK closes the
                        // modal form.
                        options.Sizes = selected.OrderBy(d => d).ToArray(); options.AutoGrow = grow.Checked; options.DownstreamLock = lockDown.Checked; form.DialogResult = DialogResult.OK;
                    };
                    // Cancel or closing leaves the settings untouched, and saving changes only the
                    // catalog, never a pipe.
                    if (ShowBrandedDialog(form) != DialogResult.OK) return;
                    SaveDiameterSettings(t, b, options); Doc.Editor.WriteMessage("\nÇap kataloğu kaydedildi. Mevcut borular değiştirilmedi; SBHESAP ile öneriyi inceleyin.");
                }
            });
        }
        static List<EdgeInput> DiameterEdges(Model m)
        {
            // One EdgeInput per pipe; when node keys repeat, the first node is used.
            return m.Pipes.Select(new EdgeInputBuilder { nodes = m.Nodes.GroupBy(n => n.Key).ToDictionary(g => g.Key, g => g.First()) }.Build).ToList();
        }
        static Dictionary<string, double> DiameterRelations(Model m)
        {
            // Only key, ends and diameter are passed; DiameterAudit treats a positive value for a
            // pipe as a downstream reduction.
            return DiameterDesigner.Reductions(m.Pipes.Select(p => new EdgeInput { Id = p.Key, From = p.A, To = p.B, DiameterMm = p.Diameter }));
        }
        static void GuardDiameterRelations(Transaction t, Model m, Dictionary<string, double> prior)
        {
            if (!DiameterSettings(t).DownstreamLock) return;
            Dictionary<string, double> after = DiameterRelations(m); double before;
            // Warns only where a pipe's value rose above its prior (a missing or negative prior
            // counts as 0); the edit is never undone.
            foreach (Pipe p in m.Pipes) { prior.TryGetValue(p.Key, out before); if (after[p.Key] > Math.Max(before, 0) + 0.00000001) Doc.Editor.WriteMessage("\nUYARI: Akış yönünde çap küçülmesi kilidi: " + PipeTitle(m, p) + ". Mansap çapını kontrol edin; düzenleme engellenmedi."); }
        }
        static void DiameterAudit(Transaction t, Model m, List<ProjectIssue> issues)
        {
            DiameterOptions options = DiameterSettings(t); Dictionary<string, double> required = DiameterRelations(m);
            foreach (Pipe p in m.Pipes)
            {
                // Catalog membership uses exact double equality.
                if (!options.Sizes.Contains(p.Diameter)) issues.Add(new ProjectIssue(p.Id, "Uyarı", PipeTitle(m, p), "İç çap seçili kurum kataloğunda yok: " + S(p.Diameter) + " mm"));
                if (options.DownstreamLock && required[p.Key] > 0.00000001) issues.Add(new ProjectIssue(p.Id, "Engel", PipeTitle(m, p), "Mansap çapı gelen borulardan küçük; çap geçiş kilidi etkin."));
            }
        }
        static void ProposeDiameters(Transaction t, BlockTableRecord b, Model m, List<Pipe> selected)
        {
            // Each basin boundary is validated before any calculation.
            foreach (Basin basin in m.Basins) ValidateBoundary((Polyline)t.GetObject(basin.Id, OpenMode.ForRead));
            // crownScope holds the selected keys until finally clears it. Trials run
            // CalibrateCrowns with persist false, so each trial restores diameters and inverts;
            // fill per trial diameter comes from the institution's CROWN table when stored, else
            // from EdgeOperatingCrown.
            DiameterOptions options = DiameterSettings(t); Criteria criteria = Criteria(t); criteria.Validate(); DBPoint decision = Setting(t, "RULE:" + DrawingStyle(t).Institution); double minimumDiameter = 0; crownScope = new HashSet<string>(selected.Select(p => p.Key)); try { List<EdgeResult> proposals = DiameterDesigner.Propose(DiameterEdges(m), selected.Select(p => p.Key), m.Pipes.Where(p => p.LockDiameter).Select(p => p.Key), EligibleSizes(t, options.Sizes), options.DownstreamLock, criteria.MaxFill, criteria.MaxVelocity, minimumDiameter, delegate(List<EdgeInput> trial, Action<EdgeInput, double> assign) { return CalibrateCrowns(t, m, m.Pipes, trial, assign, false); }, true, delegate(EdgeInput e, double d) { DBPoint p = Setting(t, "CROWN:" + DrawingStyle(t).Institution); return p == null ? EdgeOperatingCrown(t, m, m.Pipes.First(x => x.Key == e.Id), d, e) : DesignedCrown(t, p, e.From, e.To, Data(p), d); });
            Dictionary<string, double> old = m.Pipes.ToDictionary(p => p.Key, p => p.Diameter);
            Dictionary<string, string> reasons = new Dictionary<string, string>();
            foreach (EdgeResult proposed in proposals)
            {
                EdgeInput edge = DiameterEdges(m).First(e => e.Id == proposed.Pipe.Id); HydraulicResult hydraulic = NetworkEngine.Hydraulics(edge, proposed.TotalLs); Pipe original = m.Pipes.First(q => q.Key == proposed.Pipe.Id); List<string> why = new List<string>(); if (hydraulic.Warning != "" && !string.IsNullOrEmpty(hydraulic.Warning)) why.Add(hydraulic.Warning);
                // Fill is compared against the limit for the pipe's current diameter, not the
                // proposed one.
                if (hydraulic.DepthRatio > FillLimit(t, m, original.Key, original.Diameter, criteria.MaxFill)) why.Add("Doluluk üst sınırı"); if (original.Diameter < minimumDiameter) why.Add("Kurum minimum çapı");
                // Continuity is cited when another pipe starts at this pipe's downstream node and
                // does not end there, for pipes that are not self-loops.
                if (options.DownstreamLock && m.Pipes.Any(q => q.A == original.B && original.A != original.B && q.B != original.B))
                    why.Add("Mansap çap devamlılığı");
                // With no specific reason, a generic one is recorded so every proposal has text in
                // the preview.
                if (why.Count == 0) why.Add("Katalog / birleşim / yinelemeli debi kontrolü"); reasons[original.Key] = string.Join("; ", why);
            }
            // Diameters change only on the in-memory model here; nothing is saved yet.
            foreach (EdgeResult r in proposals) m.Pipes.First(p => p.Key == r.Pipe.Id).Diameter = r.Pipe.DiameterMm;
            List<Pipe> changed = m.Pipes.Where(p => Math.Abs(old[p.Key] - p.Diameter) > 0.00000001).ToList();
            // If no pipe changed by more than 1e-8 mm, only the audit is reported.
            if (changed.Count == 0) { ReportIssues(SafeAudit(t, m)); Doc.Editor.WriteMessage("\nUygulanabilecek çap değişikliği bulunmadı. Kilit, eğim ve kapasite uyarıları için SBHATALAR."); return; }
            // Inverts from before the preview alignment, put back on every pipe before saving.
            Dictionary<string, double[]> profileInvert = m.Pipes.ToDictionary(p => p.Key, p => new[] { p.Za, p.Zb });
            // Aligns crowns without persisting so Audit and Compute see the new layout.
            AlignChangedCrowns(t, m, old, false);
            List<ProjectIssue> impact = Audit(t, m, criteria);
            // A failing calculation only prints its message; the preview rows then read "Hesap
            // yok".
            List<EdgeResult> previewResults = null; try { previewResults = Compute(t, m); } catch (System.Exception ex) { Doc.Editor.WriteMessage("\nYeni çap/kot hesabı: " + ex.Message); }
            DataTable preview = new DataTable();
            foreach (string name in new[] { "Boru", "Eski mm", "Yeni mm", "Neden", "Doluluk %", "Hız m/s", "Kontrol" }) preview.Columns.Add(name);
            // Depth ratio is shown as a percentage (0.62 becomes 62); pipes outside the selection
            // are marked in the reason.
            foreach (Pipe p in changed) { EdgeResult r = previewResults == null ? null : previewResults.FirstOrDefault(x => x.Pipe.Id == p.Key); preview.Rows.Add(PipeTitle(m, p), S(old[p.Key]), S(p.Diameter), reasons[p.Key] + (selected.Contains(p) ? "" : " (seçim dışı mansap)"), r == null ? "Hesap yok" : S(r.Hydraulic.DepthRatio * 100), r == null ? "Hesap yok" : S(r.Hydraulic.Velocity), string.Join("; ", impact.Where(i => i.Id == p.Id).Select(i => i.Message))); }
            // Only blockers with no scope or scope "Element" are added as extra rows.
            List<ProjectIssue> blockers = impact.Where(i => i.Level == "Engel").ToList(); foreach (ProjectIssue i in blockers.Where(x => x.Scope == null || x.Scope == "Element")) preview.Rows.Add(i.Element, "—", "—", "Proje engeli", "—", "—", i.Message);
            // Cancel returns before anything is written; only in-memory diameters have changed.
            if (!Preview("Çap büyütme — " + changed.Count + " boru", preview, "Yalnız katalogdaki eşit/büyük çaplar kullanılır. Büyüyen çaplarda bağlantı üst iç kotları hizalanır; kilit çakışmaları uyarılır. Seçim dışı borular korunur; mansap çap devamlılığı sağlanamazsa uyarılır. Hız sınırları çap büyütme nedeni değildir. Kriter aşımı uygulanmayı engellemez; İptal hiçbir çapı değiştirmez.", true)) return;
            // Existing trace lines are kept only when non-empty with a tab after the first
            // character.
            List<string> trace = ReadRecord(t, Doc.Database, "BSH_DIAM_TRACE10").Where(l => !string.IsNullOrEmpty(l) && l.IndexOf("\t") > 0).ToList();
            // Each line is key, timestamp, old and new diameter, and reasons, separated by tabs.
            foreach (Pipe p in changed) trace.Add(string.Join("\t", new[] { p.Key, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"), F(old[p.Key]), F(p.Diameter), reasons[p.Key] }));
            WriteRecord(t, Doc.Database, "BSH_DIAM_TRACE10", trace);
            // Every pipe is saved with its new diameter and the inverts taken before the preview
            // alignment.
            foreach (Pipe p in m.Pipes) { p.Za = profileInvert[p.Key][0]; p.Zb = profileInvert[p.Key][1]; SavePipe(t, p); }
            // Clears crownScope on every path, including early returns and exceptions.
            ReportIssues(impact); } finally { crownScope = null; }
        }
        static Button CommandButton(string caption, string command)
        {
            // The leading spaces separate the caption from the command icon.
            return new Button { Text = "  " + caption, AccessibleName = caption, Width = 300, Height = 44, Image = CommandIcon(command), ImageAlign = ContentAlignment.MiddleLeft, TextAlign = ContentAlignment.MiddleLeft, TextImageRelation = TextImageRelation.ImageBeforeText, Padding = new Padding(8, 2, 3, 2), FlatStyle = FlatStyle.Flat, BackColor = BrandSurface, ForeColor = BrandText, Font = new Font("Segoe UI", 9.25f) };
        }
    }
}
