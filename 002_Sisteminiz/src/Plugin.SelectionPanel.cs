/*
 * Defines three commands on the shared plugin class: two self-check routines and a modeless panel
 * for bulk-editing the pipes picked in the drawing. The self-checks drive the terrain cache,
 * labels, records, crossings and a DWG round trip through the plugin's own helpers. They collect
 * messages in a results list through AssertTest, turn any exception into a "FAIL:" entry, and hand
 * the list to PlanLog. Afterwards each one drops the current database's entry from terrainCache.
 * The panel keeps its form, grid and status label in shared fields; a 600 ms timer refreshes them,
 * and closing the form resets them to null.
 */
using System;
using System.Globalization;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using Gssoft.Gscad.ApplicationServices;
using Gssoft.Gscad.DatabaseServices;
using Gssoft.Gscad.EditorInput;
using Gssoft.Gscad.Geometry;
using Gssoft.Gscad.Runtime;

namespace Sebeke
{
    public partial class Plugin : IExtensionApplication
    {
        /// <summary>
        /// Stress check: links a terrain definition to four new points and sets automatic ground on
        /// every node. It then moves the first node's circle 30 times, refreshing after each move,
        /// and expects the node count to hold and the terrain to come from the cache. The
        /// transaction t is never committed.
        /// </summary>
        [CommandMethod("SBSTRES10")]
        public void Stress10()
        {
            if (!RequireLicense()) return;
            var results = new List<string>();
            try { using (var t = Doc.Database.TransactionManager.StartTransaction()) {
                var model = Read(t, Doc.Database);
                // The first node is moved below, so an empty model has to stop here; the exception
                // ends up as the FAIL entry.
                if (model.Nodes.Count == 0) throw new System.Exception("Önce test örneği oluşturun.");
                // The first node's Id must open as a Circle, because of the casts below; origin
                // keeps its start centre so the last step can put it back.
                BlockTableRecord space = Space(t, Doc.Database); Node sample = model.Nodes.First(); Point3d origin = sample.P;
                // Four points at the corners of a 300 × 300 square, with elevations 105, 102, 101
                // and 104, become the terrain source; their handles are stored next.
                var ids = new List<ObjectId>(); foreach (Point3d p in new[] { new Point3d(-100, -100, 105), new Point3d(200, -100, 102), new Point3d(200, 200, 101), new Point3d(-100, 200, 104) }) ids.Add(Add(t, space, new DBPoint(p), "SB_VERI"));
                // Reuses the "T" setting point when one exists, otherwise adds a hidden DBPoint at
                // the origin to carry the values.
                DBPoint setting = Setting(t, "T"); if (setting == null) { setting = new DBPoint(Point3d.Origin) { Visible = false }; Add(t, space, setting, "SB_VERI"); }
                // Stored layout is three header values, "T", "500" and "5", followed by the four
                // point handles.
                SaveTerrainValues(t, setting, new[] { "T", "500", "5" }.Concat(ids.Select(id => id.Handle.ToString())).ToArray());
                // Set before the loop, so all 30 refreshes run with GroundAuto on every node.
                foreach (Node node in model.Nodes) { node.GroundAuto = true; SaveNode(t, node); }
                // Each round shifts the circle's X by i % 3 (0, 1, 2, 0, ...), which changes the
                // geometry but not the four terrain points. The model is then re-read so the
                // refresh sees the moved circle.
                for (int i = 0; i < 30; ++i) {
                    ((Circle)t.GetObject(sample.Id, OpenMode.ForWrite)).Center = origin + new Vector3d(i % 3, 0, 0);
                    model = Read(t, Doc.Database); RefreshInTransaction(Doc, t, model); AssertTest(Read(t, Doc.Database).Nodes.Count == model.Nodes.Count, "Karma yenileme turu " + (i + 1) + ": düğüm sayısı korundu", results);
                }
                // Only non-terrain geometry changed over the 30 refreshes, so at most one of them
                // may build the surface; 29 hits is the floor.
                TerrainCache cache = terrainCache[Doc.Database.BlockTableId]; AssertTest(cache.Hits >= 29, "30 düzenlemede değişmeyen arazi önbellekten kullanıldı", results);
                ((Circle)t.GetObject(sample.Id, OpenMode.ForWrite)).Center = origin;
            } } catch (System.Exception ex) { results.Add("FAIL: " + ex); }
            // Runs after success or failure alike: writes the log, then removes this database's
            // cache entry so its Hits and Builds counters do not carry into the next run.
            PlanLog("v10-stress-test.txt", results); terrainCache.Remove(Doc.Database.BlockTableId);
        }

        /// <summary>
        /// Full regression check: runs TestV9 first, then exercises a series of features in one
        /// transaction that is never committed. These are the terrain cache, sampling limits, a 10
        /// 000-point surface, calculation hashes, label locks, schema checks, selective
        /// regeneration, crossings, revision export, staged refresh and rule validation. Last, it
        /// saves and reopens a side DWG holding 10 000 terrain links.
        /// </summary>
        [CommandMethod("SBTESTV10")]
        public void TestV10()
        {
            // folder is the directory of the plugin assembly; the side DWG is written there.
            if (!RequireLicense()) return; TestV9(); var results = new List<string>(); string folder = Path.GetDirectoryName(typeof(Plugin).Assembly.Location);
            try { using (var t = Doc.Database.TransactionManager.StartTransaction()) {
                Setup(t, Doc.Database); BlockTableRecord space = Space(t, Doc.Database);
                var source = new List<SurveyPoint> { new SurveyPoint(4000, 4000, 100), new SurveyPoint(4020, 4000, 102), new SurveyPoint(4020, 4020, 106), new SurveyPoint(4000, 4020, 104) };
                WriteRecord(t, Doc.Database, "BSH_TERRAIN_BOUND10");
                // Builds is read after the first call, so the next two calls can be compared
                // against it.
                TerrainSurface surface = CachedTerrain(t, source, new List<SurveyTriangle>(), 50, 5, 4); long builds = terrainCache[Doc.Database.BlockTableId].Builds;
                TerrainSurface cached = CachedTerrain(t, source, new List<SurveyTriangle>(), 50, 5, 4);
                // Passing the same source again must return the very same surface object and leave
                // Builds unchanged.
                AssertTest(ReferenceEquals(surface, cached) && terrainCache[Doc.Database.BlockTableId].Builds == builds, "Kaynak değişmeden yüzey tekrar üretilmez", results);
                // The assertion requires that raising one source elevation by 1 yields a new
                // surface object and exactly one more build.
                source[0].Z += 1; TerrainSurface changed = CachedTerrain(t, source, new List<SurveyTriangle>(), 50, 5, 4);
                AssertTest(!ReferenceEquals(surface, changed) && terrainCache[Doc.Database.BlockTableId].Builds == builds + 1, "Kaynak kot revizyonu önbelleği yeniler", results);
                // Sampling X from 0 to 9999 at step 1 gives points 0, 1, ..., 9999: that is 10 000
                // points with both ends counted, which the assertion treats as the allowed
                // maximum.
                var densified = new List<SurveyPoint>(); SampleSegment(densified, new Point3d(0, 0, 0), new Point3d(9999, 0, 1), 1);
                AssertTest(densified.Count == 10000, "Polyline örneklemesi son uç dahil tam 10000 noktayı kabul eder", results);
                // A further segment on a full list must throw. The next assertion also needs the
                // list to stay at 10 000, so no partial points may be appended before the throw.
                bool densifyLimit = false; try { SampleSegment(densified, new Point3d(0, 1, 0), new Point3d(1, 1, 0), 1); } catch { densifyLimit = true; }
                AssertTest(densifyLimit && densified.Count == 10000, "Örnek sınırı aşımında liste değişmez", results);
                // Builds a 100 × 100 grid with x = i % 100, y = i / 100 and z = 100 + 0.1x + 0.2y.
                // This is a plane, so interpolating on any triangulation gives the exact value.
                var many = new List<ObjectId>(); for (int i = 0; i < 10000; ++i) many.Add(Add(t, space, new DBPoint(new Point3d(i % 100, i / 100, 100 + (i % 100) * .1 + (i / 100) * .2)), "SB_VERI"));
                // At (50.25, 40.75): 100 + 5.025 + 8.15 = 113.175, checked to 1e-7.
                TerrainSurface manySurface = BuildTerrain(t, many, 5, 1); double tenThousand; AssertTest(manySurface.Height(50.25, 40.75, out tenThousand) && Math.Abs(tenThousand - 113.175) < .0000001, "CAD 10000 kaynak noktası yüzey ve kot hesabı", results);
                // A 10 001st object is added outside the 0..99 grid. The assertion requires
                // BuildTerrain to accept more than 10 000 source objects, with the interior height
                // still 113.175.
                many.Add(Add(t, space, new DBPoint(new Point3d(101, 101, 100)), "SB_VERI"));
                manySurface = BuildTerrain(t, many, 5, 1); AssertTest(manySurface.Height(50.25, 40.75, out tenThousand) && Math.Abs(tenThousand - 113.175) < .0000001, "CAD 10001 kaynak nesne kabul edilir", results);
                // The stored hash matches the model just read, so the status must start with
                // "Güncel". A 0.001 change in the first pipe's N must flip it, and N is restored
                // right after.
                var loaded = Read(t, Doc.Database); string createdHash = CalculationHash(t, loaded);
                WriteRecord(t, Doc.Database, "BSH_CALC10", createdHash, "test tarihi");
                AssertTest(CalculationStatus(t, loaded).StartsWith("Güncel"), "Hesap kaydı aynı veriyle güncel", results);
                loaded.Pipes[0].N += .001; AssertTest(CalculationStatus(t, loaded).StartsWith("GÜNCEL DEĞİL"), "Pürüzlülük revizyonu hesabı geçersiz kılar", results); loaded.Pipes[0].N -= .001;
                // The label is owned by "A:LOCKTEST"; its lock state is saved to BSH_LABEL_LOCKS10
                // as "|"-joined values before the label is moved.
                var label = CenteredDraftText(t, space, "101.50", new Point3d(4000, 4100, 0), 1, "akar1", 0, "A:LOCKTEST", 0);
                WriteRecord(t, Doc.Database, "BSH_LABEL_LOCKS10", string.Join("|", LabelState(label, "A:LOCKTEST")));
                // After a (9, 8) displacement, RestoreLocks must bring the centre back within
                // 1e-8. A later text change must survive the same restore.
                Point3d before = TextCenter(label); label.TransformBy(Matrix3d.Displacement(new Vector3d(9, 8, 0))); RestoreLocks(t, space);
                AssertTest(TextCenter(label).DistanceTo(before) < 1e-8, "Etiket kilidi gerçek konumu geri yükler", results);
                label.TextString = "99.99"; RestoreLocks(t, space); AssertTest(label.TextString == "99.99" && TextCenter(label).DistanceTo(before) < 1e-8, "Kilitli etikette kot metni güncellenebilir", results);
                // Setup must have written schema "12"; writing "99" must make Schema throw. The
                // record is then reset to "12" with Version before the model is read again.
                string[] schema = ReadRecord(t, Doc.Database, "BSH_SCHEMA"); AssertTest(schema[0] == "12", "Veri şeması kaydı", results);
                WriteRecord(t, Doc.Database, "BSH_SCHEMA", "99"); bool ahead = false; try { Schema(t, Doc.Database); } catch { ahead = true; }
                AssertTest(ahead, "Bilinmeyen ileri veri sürümü reddedilir", results);
                WriteRecord(t, Doc.Database, "BSH_SCHEMA", "12", Version); loaded = Read(t, Doc.Database); RefreshInTransaction(Doc, t, loaded);
                // Labels alive after one refresh must still be alive after a second refresh with
                // unchanged data.
                loaded = Read(t, Doc.Database); var priorLabels = loaded.Labels; var firstCreatedLabel = priorLabels.Where(i => !i.IsErased).ToArray();
                RefreshInTransaction(Doc, t, loaded);
                AssertTest(firstCreatedLabel.Length > 0 && firstCreatedLabel.All(id => !id.IsErased), "Değişmeyen ana şebeke ve profil elemanları yeniden üretilmez", results);
                // Labels owned by "P:" plus the first pipe's key are collected before its material
                // changes; after the refresh, every one of them must be erased.
                loaded = Read(t, Doc.Database); Pipe editedPipe = loaded.Pipes.First(); string key = "P:" + editedPipe.Key;
                ObjectId[] replacedLabels = loaded.Labels.Where(id => OwnerMatches((Entity)t.GetObject(id, OpenMode.ForRead), key)).ToArray();
                editedPipe.Material = "TEST10"; SavePipe(t, editedPipe); RefreshInTransaction(Doc, t, Read(t, Doc.Database));
                AssertTest(replacedLabels.Length > 0 && replacedLabels.All(id => id.IsErased), "Değişen borunun etiketleri yeniden üretilir", results);
                // A plain line, registered in BSH_CROSS10 by its handle plus tab-separated fields,
                // serves as the external utility; the test expects one crossing result per pipe.
                var altCenter = new Line(new Point3d(5000, 5000, 0), new Point3d(5010, 5000, 0)); Add(t, space, altCenter, "SB_VERI");
                WriteRecord(t, Doc.Database, "BSH_CROSS10", altCenter.Handle + "\tDeneme\t100\t101\t.3\t1\t.5");
                AssertTest(Crossings(t, loaded).Count == loaded.Pipes.Count, "Altyapı için kesişim ve yaklaşım mesafeleri hesaplanır", results);
                // Erasing the line must yield one source issue and no crossings, and a later
                // refresh must still keep the pipe count.
                altCenter.Erase(); var missingAlt = new List<ProjectIssue>(); CrossingSourceIssues(t, missingAlt);
                AssertTest(missingAlt.Count == 1 && Crossings(t, loaded).Count == 0, "Silinen altyapı kaynağı raporlanır; yenilemeyi durdurmaz", results);
                RefreshInTransaction(Doc, t, Read(t, Doc.Database)); AssertTest(Read(t, Doc.Database).Pipes.Count == loaded.Pipes.Count, "Eksik altyapı kaynağı varken şebeke yenilenebilir", results);
                // Clears the crossing record. It then stores an archive of the current snapshot, a
                // "Test" header followed by key-tab-value lines, and lists its key in
                // BSH_ARCHIVES10.
                WriteRecord(t, Doc.Database, "BSH_CROSS10"); string archiveKey = "BSH_ARCHIVE_TEST10";
                WriteRecord(t, Doc.Database, archiveKey, new[] { "Test" }.Concat(Snapshot(loaded).Select(pair => pair.Key + "\t" + pair.Value)).ToArray());
                WriteRecord(t, Doc.Database, "BSH_ARCHIVES10", archiveKey);
                // A 100 mm diameter change against the archive must give exactly one revision row
                // whose second column reads "Değişti"; the diameter is restored after.
                loaded.Pipes[0].Diameter += 100; var revisions = RevisionExport(t, loaded);
                AssertTest(revisions.Rows.Count == 1 && Convert.ToString(revisions.Rows[0][1]) == "Değişti", "Arşivden Excel revizyon farkı çap değişimini bulur", results);
                loaded.Pipes[0].Diameter -= 100;
                // RefreshStages runs the two actions inside a nested transaction. No
                // OperationCanceledException is expected, and the second action must set
                // completedStages. After the nested commit, the outer transaction must read the
                // record as a single value.
                bool cancelled = false; int completedStages = 0; try { using (var nested = Doc.Database.TransactionManager.StartTransaction()) { RefreshStages(1000, new[] { "Test değişikliği", "İptal sonrası çalışmamalı" }, () => WriteRecord(nested, Doc.Database, "BSH_CANCEL_TEST10", "OLMAMALI"), () => completedStages = 1); nested.Commit(); } } catch (OperationCanceledException) { cancelled = true; }
                AssertTest(!cancelled && completedStages == 1 && ReadRecord(t, Doc.Database, "BSH_CANCEL_TEST10").Length == 1, "CAD aşamaları bitince pencere kapanır; iptal edilmeyen iş korunur", results);
                // The first rule has 200 below 500 and a source text. The second swaps the range,
                // leaves the source empty, and must throw.
                ValidateRule("ILBANK", "*", "BB", "200", "500", "40", ".3", "15", "1", "Deneme / 2026 / 1"); AssertTest(true, "Kaynaklı çap kuralı kabul edilir", results);
                bool badRule = false; try { ValidateRule("ILBANK", "*", "BB", "500", "200", "40", ".3", "15", "1", ""); } catch { badRule = true; }
                AssertTest(badRule, "Kaynağı eksik ve aralığı ters kural reddedilir", results);
            }
                // settingHandle carries the hidden setting point's handle as hex text from the
                // save step to the reopen step.
                string path = Path.Combine(folder, "v10-10000-kaynak.dwg"), settingHandle;
                // The side database is built with Setup and the 10 000 handles follow the three
                // header values "T", "5" and "1".
                using (var db = new Database(true, true)) {
                    using (var t = db.TransactionManager.StartTransaction()) {
                        Setup(t, db); BlockTableRecord space = Space(t, db);
                        var values = new List<string> { "T", "5", "1" };
                        for (int i = 0; i < 10000; ++i) values.Add(Add(t, space, new DBPoint(new Point3d(i % 100, i / 100, 100)), "SB_VERI").Handle.ToString());
                        var setting = new DBPoint(Point3d.Origin) { Visible = false }; Add(t, space, setting, "SB_VERI");
                        // Committed before SaveAs, so the points and their links are in the saved
                        // file.
                        SaveTerrainValues(t, setting, values.ToArray()); settingHandle = setting.Handle.ToString(); t.Commit();
                    }
                    db.SaveAs(path, DwgVersion.AC1032);
                }
                // A second database reads the saved file back; handles are parsed from hex with
                // NumberStyles.HexNumber.
                using (var db = new Database(false, true)) {
                    db.ReadDwgFile(path, FileOpenMode.OpenForReadAndAllShare, true, ""); db.CloseInput(true);
                    using (var t = db.TransactionManager.StartTransaction()) {
                        ObjectId settingId = db.GetObjectId(false, new Handle(long.Parse(settingHandle, NumberStyles.HexNumber)), 0);
                        var setting = (DBPoint)t.GetObject(settingId, OpenMode.ForRead); string[] values = TerrainValues(t, setting);
                        // 10 003 is the three header values plus 10 000 handles, and every handle
                        // must resolve to a live object in the reopened file.
                        AssertTest(values.Length == 10003, "10000 Xrecord bağlantısı DWG kaydet-aç ile korunur", results);
                        AssertTest(values.Skip(3).All(handle => { ObjectId id = db.GetObjectId(false, new Handle(long.Parse(handle, NumberStyles.HexNumber)), 0); return !id.IsNull && !id.IsErased; }), "Yeniden açılan DWG kaynak kimliklerinin tamamı çözümlenir", results);
                        // The setting point's XData must stay at 4 entries however long the list
                        // is.
                        AssertTest(Data(setting).Length == 4, "Uzun bağlantı listesi XData alanını büyütmez", results);
                        AssertTest(ReadRecord(t, db, "BSH_SCHEMA")[0] == "12", "Yan veritabanı şeması yeniden açmada korunur", results);
                    }
                }
            } catch (System.Exception ex) { results.Add("FAIL: " + ex); Log("TestV10", ex.ToString()); }
            PlanLog("v10-test.txt", results); terrainCache.Remove(Doc.Database.BlockTableId);
        }

        /// <summary>
        /// Opens, or re-shows, a single modeless panel: its grid lists the selected objects, and
        /// the ticked fields are written to every selected pipe.
        /// </summary>
        [CommandMethod("SBSECIMPANEL")]
        public void SelectionPanel()
        {
            if (!RequireLicense()) return;
            // A live form is shown again instead of building a second one.
            if (properties != null && !properties.IsDisposed) { properties.Show(); return; }
            properties = new Form { Text = "RenbeRo — Seçim özellikleri", Width = 680, Height = 620 };
            propertiesGrid = new DataGridView { Dock = DockStyle.Fill, ReadOnly = true, AllowUserToAddRows = false, AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.AllCells };
            propertiesStatus = new Label { Dock = DockStyle.Top, Height = 58, Text = "Çizimde boru veya baca seçin. Çoklu seçim için Ctrl / pencere seçimi kullanın." };
            var actions = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 170, AutoScroll = true };
            // Each value is applied only while its check box is ticked. Diameter ranges from 1 to
            // 20000 mm (default 300); n ranges from 0.001 to 1 with four decimals (default 0.013).
            CheckBox diameterBox = new CheckBox { Text = "Çap mm", Width = 100 }; NumericUpDown diameter = new NumericUpDown { Minimum = 1, Maximum = 20000, Value = 300, Width = 110 };
            CheckBox nBox = new CheckBox { Text = "Manning n", Width = 110 }; NumericUpDown n = new NumericUpDown { Minimum = .001M, Maximum = 1M, DecimalPlaces = 4, Increment = .001M, Value = .013M, Width = 110 };
            CheckBox materialBox = new CheckBox { Text = "Malzeme", Width = 100 }; TextBox material = new TextBox { Text = "BB", Width = 110 };
            Button apply = new Button { Text = "İşaretli alanları seçilen borulara uygula", Width = 310, Height = 36 };
            Button editor = new Button { Text = "Ayrıntılı özellik formu", Width = 220, Height = 36 };
            actions.Controls.AddRange(new Control[] { diameterBox, diameter, nBox, n, materialBox, material, apply, editor });
            properties.Controls.Add(propertiesGrid); properties.Controls.Add(propertiesStatus); properties.Controls.Add(actions);
            apply.Click += delegate {
                // Does nothing with no active document; changed turns true once any selected id
                // maps to a pipe.
                if (Doc == null) return; bool changed = false;
                // The document stays locked for all saves and for the selection refresh that
                // follows.
                using (Doc.LockDocument()) { foreach (ObjectId id in SelectedIds())
                    {
                        // Ids that do not map to a pipe are skipped.
                        Pipe pipe = PipeForEntity(id); if (pipe == null) continue; changed = true;
                        if (diameterBox.Checked) pipe.Diameter = (double)diameter.Value;
                        // n is left alone on manholes even when its box is ticked.
                        if (nBox.Checked && !pipe.IsManhole) pipe.N = (double)n.Value;
                        if (materialBox.Checked) pipe.Material = material.Text;
                    // Every matched pipe is saved, even when no box is ticked.
                    SavePipeForm(pipe, Doc.Database); }
                    // The grid is refreshed once after the loop, and only if a pipe was found.
                    if (changed) RefreshSelection();
                }
            };
            // Hands off to the SBOZELLIK command through the command line; the trailing space ends
            // the command name.
            editor.Click += delegate { if (Doc != null) Doc.SendStringToExecute("SBOZELLIK ", true, false, false); };
            // The panel follows the selection by polling it every 600 ms.
            var timer = new Timer { Interval = 600 }; timer.Tick += delegate { RefreshSelection(); };
            // Closing stops the timer and nulls the shared fields, so the next SBSECIMPANEL builds
            // a fresh form.
            properties.FormClosed += delegate { timer.Stop(); propertiesGrid = null; propertiesStatus = null; properties = null; };
            // The timer starts only after the dialog is shown.
            ApplyBrand(properties); Gssoft.Gscad.ApplicationServices.Application.ShowModelessDialog(properties); timer.Start();
        }
    }
}
