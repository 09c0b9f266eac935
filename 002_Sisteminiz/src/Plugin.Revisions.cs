/*
 * Serves the selection properties panel, label position locks, revision archives and the plan
 * marks and export rows built from them, and title block data. RefreshSelection fills the static
 * grid and remembers the listed pipes and their document in propertyTargets and
 * propertiesDocument; ApplySelection later acts only on those. Persistent state lives in named
 * records: the label lock list, an archive index plus one record per archive, a mark on/off flag
 * and the title fields. Archive comparison matches Snapshot entries by key ("N" + node key, "P" +
 * pipe key) between a saved record and the current model.
 */
using System;
using System.Xml.Serialization;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Windows.Forms;
using Gssoft.Gscad.ApplicationServices;
using Gssoft.Gscad.Runtime;
using Gssoft.Gscad.DatabaseServices;
using Gssoft.Gscad.Geometry;
using Gssoft.Gscad.EditorInput;
using Gssoft.Gscad.Colors;

namespace Sebeke
{
    public partial class Plugin : IExtensionApplication
    {
        /// <summary>
        /// Does nothing while there is no document, the panel is missing or disposed, the busy flag
        /// is set or a command is running.
        /// </summary>
        private static void RefreshSelection()
        {
            if (Doc == null || properties == null || properties.IsDisposed || busy
                || !string.IsNullOrEmpty(Doc.CommandInProgress))
                return;
            try
            {
                // Uses the pre-selected (implied) set; with no selection the table keeps only its
                // column headers.
                PromptSelectionResult implied = Doc.Editor.SelectImplied();
                ObjectId[] selected = implied.Status == PromptStatus.OK
                    ? implied.Value.GetObjectIds() : new ObjectId[0];
                // The transaction is disposed without Commit, so the refresh only reads.
                using (Transaction tr = Doc.Database.TransactionManager.StartTransaction())
                {
                    Model model = Read(tr, Doc.Database);
                    System.Data.DataTable table = new System.Data.DataTable();
                    foreach (string column in new string[] { "Tür", "Ad / hat", "Çap mm", "Menba / akar", "Mansap / kapak", "Manning n", "Malzeme" })
                        table.Columns.Add(column);
                    List<ObjectId> pipeIds = new List<ObjectId>();
                    foreach (ObjectId id in selected)
                    {
                        Pipe pipe = ResolvePipe(tr, model, id);
                        // Several selected ids can resolve to the same pipe; pipeIds keeps one row
                        // per pipe.
                        if (pipe != null && !pipeIds.Contains(pipe.Id))
                        {
                            table.Rows.Add("Boru", PipeTitle(model, pipe), S(pipe.Diameter),
                                S(pipe.Za), S(pipe.Zb), F(pipe.N), pipe.Material);
                            pipeIds.Add(pipe.Id);
                        }
                        // Nodes match only by their own object id, so only a picked manhole entity
                        // adds a manhole row.
                        Node node = model.Nodes.FirstOrDefault(item => item.Id == id);
                        if (node != null)
                            table.Rows.Add("Baca", node.Name, "", S(node.Invert), S(node.Ground), "", "");
                    }
                    // Remembered so ApplySelection edits exactly these pipes, and only in this
                    // document.
                    propertyTargets = pipeIds.ToArray();
                    propertiesDocument = Doc;
                    propertiesGrid.DataSource = table;
                    // The row count includes manholes, while the bulk change count covers pipes
                    // only.
                    propertiesStatus.Text = table.Rows.Count + " eleman; toplu alan değişikliği " +
                        pipeIds.Count + " boruya uygulanır.\n" + CalculationStatus(tr, model);
                }
            }
            catch (System.Exception ex) { propertiesStatus.Text = ex.Message; }
        }

        [CommandMethod("SBSECIMUYGULA")]
        public void ApplySelection()
        {
            if (!RequireLicense()) return;
            // If the active document changed since the last refresh, the stored targets belong to
            // another drawing and the command stops.
            if (Doc != propertiesDocument) return;
            // Copied into a new array so a refresh during Run cannot change the set being edited.
            ObjectId[] ids = propertyTargets.ToArray();
            Run((tr, space, model) => ApplySelectionTargets(tr, space, model, ids));
        }

        /// <summary>
        /// Needs at least three data fields with field 1 equal to "TEXT"; the key is field 2,
        /// prefixed "PC:" when field 0 is "PL08", so the same field 2 under both kinds gives two
        /// different keys.
        /// </summary>
        private static string LabelKey(DBText tx)
        {
            string[] data = Data(tx);
            if (data == null || data.Length < 3 || data[1] != "TEXT") return null;
            return (data[0] == "PL08" ? "PC:" : "") + data[2];
        }

        /// <summary>
        /// Each record line splits on '|' and is keyed by field 0; two lines with the same key make
        /// ToDictionary throw.
        /// </summary>
        private static Dictionary<string, string[]> LabelLocks(Transaction t)
        {
            return ReadRecord(t, Doc.Database, "BSH_LABEL_LOCKS10")
                .Select(r => r.Split('|'))
                .ToDictionary(r => r[0]);
        }

        /// <summary>
        /// Same five-field layout as a lock line: key, text center X and Y, rotation, height;
        /// RestoreLocks reads fields 1–4.
        /// </summary>
        private static string[] LabelState(DBText tx, string key)
        {
            return new string[] { key, F(TextCenter(tx).X), F(TextCenter(tx).Y), F(tx.Rotation), F(tx.Height) };
        }

        /// <summary>
        /// Refreshes the stored state of keys already locked; it never adds a key. When several
        /// texts share a key, the last one met in the block wins.
        /// </summary>
        private static void CaptureLocks(Transaction t, BlockTableRecord b)
        {
            Dictionary<string, string[]> locks = LabelLocks(t);
            if (locks.Count == 0) return;
            foreach (ObjectId id in b)
            {
                DBText text = t.GetObject(id, OpenMode.ForRead) as DBText;
                if (text == null) continue;
                string key = LabelKey(text);
                if (key != null && locks.ContainsKey(key)) locks[key] = LabelState(text, key);
            }
            WriteRecord(t, Doc.Database, "BSH_LABEL_LOCKS10", locks.Values.Select(r => string.Join("|", r)));
        }

        /// <summary>
        /// Moves each text with a locked key back to its stored center, rotation and height, and
        /// returns the ids it moved.
        /// </summary>
        private static HashSet<ObjectId> RestoreLocks(Transaction t, BlockTableRecord b)
        {
            Dictionary<string, string[]> locks = LabelLocks(t);
            HashSet<ObjectId> restored = new HashSet<ObjectId>();
            foreach (ObjectId id in b)
            {
                DBText text = t.GetObject(id, OpenMode.ForRead) as DBText;
                if (text == null) continue;
                string key = LabelKey(text);
                string[] state;
                if (key != null && locks.TryGetValue(key, out state))
                {
                    text.UpgradeOpen();
                    PlaceText(text, new Point3d(Num(state[1]), Num(state[2]), 0), Num(state[3]), Num(state[4]));
                    string[] data = Data(text);
                    // Texts whose data starts "L" with exactly seven fields also hold a copy of
                    // their position in fields 3 and 4, which must follow the move.
                    if (data[0] == "L" && data.Length == 7)
                    {
                        data[3] = F(text.Position.X);
                        data[4] = F(text.Position.Y);
                        Put(text, data);
                    }
                    restored.Add(id);
                }
            }
            return restored;
        }

        [CommandMethod("SBETIKETKILIT")]
        public void LockLabels()
        {
            if (!RequireLicense()) return;
            Editor editor = Doc.Editor;
            PromptSelectionOptions selectOptions = new PromptSelectionOptions();
            selectOptions.MessageForAdding = "\nKonumu kilitlenecek / açılacak etiket yazılarını seçin: ";
            // The filter admits only single-line TEXT entities.
            PromptSelectionResult selected = editor.GetSelection(selectOptions,
                new SelectionFilter(new TypedValue[] { new TypedValue((int)DxfCode.Start, "TEXT") }));
            if (selected.Status != PromptStatus.OK) return;
            PromptKeywordOptions options = new PromptKeywordOptions("\nEtiket [Kilitle/Ac] <Kilitle>: ");
            options.Keywords.Add("Kilitle");
            options.Keywords.Add("Ac");
            options.Keywords.Default = "Kilitle";
            options.AllowNone = true;
            PromptResult choice = Doc.Editor.GetKeywords(options);
            if (choice.Status == PromptStatus.Cancel) return;
            Run((tr, space, model) => ApplyLabelLocks(tr, space, model, selected, choice));
        }

        /// <summary>
        /// Both command names run the same save-or-compare flow.
        /// </summary>
        [CommandMethod("SBREVIZYON")]
        [CommandMethod("SBARSIV")]
        public void Archive()
        {
            if (!RequireLicense()) return;
            PromptKeywordOptions options = new PromptKeywordOptions("\nRevizyon arşivi [Kaydet/Karsilastir] <Karsilastir>: ");
            options.Keywords.Add("Kaydet");
            options.Keywords.Add("Karsilastir");
            options.Keywords.Default = "Karsilastir";
            options.AllowNone = true;
            PromptResult choice = Doc.Editor.GetKeywords(options);
            if (choice.Status == PromptStatus.Cancel) return;
            try
            {
                using (Transaction tr = Doc.Database.TransactionManager.StartTransaction())
                {
                    Model model = Read(tr, Doc.Database);
                    if (choice.StringResult == "Kaydet")
                    {
                        string description;
                        using (Fields fields = new Fields("Revizyon kaydı"))
                        {
                            TextBox box = fields.String("Revizyon açıklaması", "");
                            // Cancelling here returns before any record is written; the
                            // transaction is disposed uncommitted.
                            if (ShowBrandedDialog(fields) != DialogResult.OK) return;
                            description = box.Text;
                        }
                        // Millisecond timestamps keep names apart; Substring(12) drops the
                        // 12-character "BSH_ARCHIVE_" prefix for the notice.
                        string name = "BSH_ARCHIVE_" + DateTime.Now.ToString("yyyyMMdd_HHmmss_fff");
                        List<string> lines = new List<string> { description };
                        lines.AddRange(Snapshot(model).OrderBy(x => x.Key).Select(x => x.Key + "\t" + x.Value));
                        WriteRecord(tr, Doc.Database, name, lines);
                        // The index keeps names in save order, so its last entry is the newest
                        // archive.
                        string[] archives = ReadRecord(tr, Doc.Database, "BSH_ARCHIVES10")
                            .Concat(new string[] { name }).ToArray();
                        WriteRecord(tr, Doc.Database, "BSH_ARCHIVES10", archives);
                        // Only the save branch commits; the compare branch leaves the drawing
                        // untouched.
                        tr.Commit();
                        Notice("Revizyon kaydedildi: " + name.Substring(12));
                        return;
                    }
                    string[] archiveNames = ReadRecord(tr, Doc.Database, "BSH_ARCHIVES10");
                    // Thrown and caught below, so the user sees it as a notice.
                    if (archiveNames.Length == 0) throw new System.Exception("Önce SBARSIV Kaydet ile kayıt oluşturun.");
                    string selected;
                    using (Fields fields = new Fields("Karşılaştırılacak revizyon"))
                    {
                        ComboBox combo = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 430 };
                        // Listed newest first; each item shows the archive name and its
                        // description line.
                        foreach (string name in Enumerable.Reverse(archiveNames))
                        {
                            string[] record = ReadRecord(tr, Doc.Database, name);
                            combo.Items.Add(name + " | " + record[0]);
                        }
                        combo.SelectedIndex = 0;
                        fields.Add("Tarih / açıklama", combo);
                        if (ShowBrandedDialog(fields) != DialogResult.OK) return;
                        // The combo index is mapped back through the same reversed order.
                        selected = Enumerable.Reverse(archiveNames).ElementAt(combo.SelectedIndex);
                    }
                    // Skips the description line and splits at the first tab only, so a value
                    // containing tabs stays whole.
                    Dictionary<string, string> before = ReadRecord(tr, Doc.Database, selected).Skip(1)
                        .Select(v => v.Split(new char[] { '\t' }, 2))
                        .ToDictionary(v => v[0], v => v[1]);
                    Dictionary<string, string> now = Snapshot(model);
                    List<ProjectIssue> issues = new List<ProjectIssue>();
                    // The key union makes elements missing on one side appear as added or removed.
                    foreach (string key in before.Keys.Union(now.Keys))
                    {
                        string oldValue, newValue;
                        before.TryGetValue(key, out oldValue);
                        now.TryGetValue(key, out newValue);
                        if (oldValue == newValue) continue;
                        ObjectId id = ObjectId.Null;
                        // A key matching a pipe takes the pipe id; one matching nothing keeps
                        // ObjectId.Null.
                        Node node = model.Nodes.FirstOrDefault(n => NodeMatchesKey(n, key));
                        Pipe pipe = model.Pipes.FirstOrDefault(p => PipeMatchesKey(p, key));
                        if (node != null) id = node.Id;
                        if (pipe != null) id = pipe.Id;
                        // No old value means added ("Eklendi"), no new value means removed
                        // ("Silindi"), otherwise changed ("Değişti").
                        issues.Add(new ProjectIssue(id,
                            oldValue == null ? "Eklendi" : newValue == null ? "Silindi" : "Değişti",
                            key, "Önce: " + (oldValue ?? "—") + " / Sonra: " + (newValue ?? "—")));
                    }
                    ShowIssues(issues, "Revizyon arşivi — seçerek değişen elemanı vurgulayın");
                }
            }
            catch (System.Exception ex) { Notice(ex.Message); }
        }

        /// <summary>
        /// Same comparison as Archive, always against the newest archive; with no archive it
        /// returns the empty table with headers, and missing sides become empty strings.
        /// </summary>
        private static System.Data.DataTable RevisionExport(Transaction t, Model m)
        {
            System.Data.DataTable table = Sheet("Son revizyon farkı", new string[] { "Eleman", "Durum", "Önce", "Şimdi" });
            string[] archives = ReadRecord(t, Doc.Database, "BSH_ARCHIVES10");
            if (archives.Length == 0) return table;
            Dictionary<string, string> before = ReadRecord(t, Doc.Database, archives.Last()).Skip(1)
                .Select(v => v.Split(new char[] { '\t' }, 2))
                .ToDictionary(v => v[0], v => v[1]);
            Dictionary<string, string> now = Snapshot(m);
            foreach (string key in before.Keys.Union(now.Keys))
            {
                string oldValue, newValue;
                before.TryGetValue(key, out oldValue);
                now.TryGetValue(key, out newValue);
                if (oldValue != newValue)
                    table.Rows.Add(key,
                        oldValue == null ? "Eklendi" : newValue == null ? "Silindi" : "Değişti",
                        oldValue ?? "", newValue ?? "");
            }
            return table;
        }

        [CommandMethod("SBARSIVISARET")]
        public void RevisionMarkInput()
        {
            if (!RequireLicense()) return;
            PromptKeywordOptions options = new PromptKeywordOptions("\nSon arşive göre plan revizyon işaretleri [Ac/Kapat] <Ac>: ");
            options.Keywords.Add("Ac");
            options.Keywords.Add("Kapat");
            options.Keywords.Default = "Ac";
            options.AllowNone = true;
            PromptResult result = Doc.Editor.GetKeywords(options);
            if (result.Status == PromptStatus.Cancel) return;
            Run((tr, space, model) => ApplyRevisionMarks(tr, space, model, result));
        }

        /// <summary>
        /// Draws only when the mark record's first line is "1", which RevisionMarkInput's choice
        /// controls through ApplyRevisionMarks.
        /// </summary>
        private static void DrawRevisionMarks(Transaction t, BlockTableRecord b, Model m)
        {
            string[] state = ReadRecord(t, Doc.Database, "BSH_REVISION_MARK10");
            if (state.Length == 0 || state[0] != "1") return;
            EnsurePlanLayer(t, "SB_REVIZYON_FARK", 30);
            foreach (System.Data.DataRow row in RevisionExport(t, m).Rows)
            {
                string key = Convert.ToString(row[0]);
                Node node = m.Nodes.FirstOrDefault(n => NodeMatchesKey(n, key));
                Pipe pipe = m.Pipes.FirstOrDefault(p => PipeMatchesKey(p, key));
                Point3d center;
                // A manhole is marked at its point, a pipe at the midpoint of its end manholes:
                // (0, 0) and (10, 4) give (5, 2).
                if (node != null)
                    center = node.P;
                else if (pipe != null)
                {
                    Node start = m.Nodes.FirstOrDefault(n => IsPipeStart(n, pipe));
                    Node end = m.Nodes.FirstOrDefault(n => IsPipeEnd(n, pipe));
                    // Removed elements and pipes lacking an end node are no longer in the model
                    // and get no mark.
                    if (start == null || end == null) continue;
                    center = start.P + (end.P - start.P) * 0.5;
                }
                else
                    continue;
                Circle circle = new Circle(center, Vector3d.ZAxis, 2.0);
                Add(t, b, circle, "SB_REVIZYON_FARK");
                // The circle gets a one-field "L" data tag like the plug-in's other drawn items.
                Put(circle, new string[] { "L" });
                DraftText(t, b, "REV: " + row[1], center + new Vector3d(2.0, 2.0, 0.0), 0.8, "SB_REVIZYON_FARK", 0.0, null);
            }
        }

        /// <summary>
        /// Appends name/value rows describing the active system, calculation state, an issue count
        /// with the number of "Engel" issues, the criteria source for the drawing style's
        /// institution and one row per diameter rule line.
        /// </summary>
        private static void ExportMetadata(Transaction t, Model m, System.Data.DataTable methods, List<ProjectIssue> issues)
        {
            methods.Rows.Add("Sistem", SystemName(Active(t, Doc.Database)));
            methods.Rows.Add("Tam sürüm", "13.1 / veri şeması 12");
            methods.Rows.Add("Hesap güncelliği", CalculationStatus(t, m));
            methods.Rows.Add("Uyarı özeti",
                issues.Count + " bulgu; " + issues.Count(v => v.Level == "Engel") + " engel");
            DBPoint rule = Setting(t, "RULE:" + DrawingStyle(t).Institution);
            // Field 1 of the institution's rule setting is shown as the source; without that
            // setting the row says it is undefined.
            methods.Rows.Add("Kriter kaynağı", rule == null ? "Tanımlanmamış" : Data(rule)[1]);
            foreach (string line in ReadRecord(t, Doc.Database, "BSH_RULES10"))
                methods.Rows.Add("Çapa bağlı kural", line.Replace('\t', ' '));
        }

        [CommandMethod("SBANTET")]
        public void TitleInput()
        {
            if (!RequireLicense()) return;
            Run((t, b, m) =>
            {
                // Fields are project, author, revision and legend in that order; a field not
                // stored yet is filled with its default.
                string[] title = ReadRecord(t, Doc.Database, "BSH_TITLE10");
                using (Fields fields = new Fields("Pafta ve teslim bilgileri"))
                {
                    TextBox project = fields.String("Proje adı", title.Length > 0 ? title[0] : "");
                    TextBox author = fields.String("Hazırlayan", title.Length > 1 ? title[1] : "Örnek Proje Ofisi");
                    TextBox revision = fields.String("Revizyon", title.Length > 2 ? title[2] : "R00");
                    TextBox legend = fields.String("Lejant / not", title.Length > 3 ? title[3] : "Şebeke: kırmızı; parsel: beyaz; yarım tarama: kot farkı");
                    // Cancelling leaves the stored title untouched.
                    if (ShowBrandedDialog(fields) != DialogResult.OK) return;
                    WriteRecord(t, Doc.Database, "BSH_TITLE10",
                        new string[] { project.Text, author.Text, revision.Text, legend.Text });
                }
            });
        }
    }
}
