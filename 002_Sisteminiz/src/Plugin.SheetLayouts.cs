using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;
using System.Windows.Forms;

using Gssoft.Gscad.ApplicationServices;
using Gssoft.Gscad.DatabaseServices;
using Gssoft.Gscad.EditorInput;
using Gssoft.Gscad.Geometry;
using Gssoft.Gscad.Runtime;
using Gssoft.Gscad.Windows;

[assembly: ExtensionApplication(typeof(Sebeke.Plugin))]
[assembly: CommandClass(typeof(Sebeke.Plugin))]

namespace Sebeke
{
    public partial class Plugin : IExtensionApplication
    {
        /// <summary>
        /// End-to-end check of route split and merge, template styles, export, sheet layouts and a
        /// DWG round trip. It builds on the drawing TestV4 leaves and writes its log beside the
        /// assembly.
        /// </summary>
        [CommandMethod("SBTESTV5")]
        public void TestV5()
        {
            if (!RequireLicense()) return;
            TestV4();
            List<string> log = new List<string>();
            string dir = Path.GetDirectoryName(typeof(Plugin).Assembly.Location);
            try
            {
                using (Transaction t = Doc.Database.TransactionManager.StartTransaction())
                {
                    Model model = Read(t, Doc.Database);
                    BlockTableRecord space = Space(t, Doc.Database);
                    // Keys are sorted so the identity check after the split does not depend on
                    // pipe order.
                    string[] before = model.Pipes.Select(p => p.Key).OrderBy(k => k).ToArray();
                    double totalBefore = Compute(t, model).Last().TotalLs;
                    List<Pipe> ana1 = Ordered(model.Pipes.Where(p => p.Route == "ANA1").ToList());
                    // ANA1 must hold at least two pipes. The split starts at the second, so only
                    // the first stays on ANA1.
                    SplitRouteAt(t, space, model, "ANA1", ana1[1].Key, "ANA2");
                    AssertTest(model.Pipes.Count(p => p.Route == "ANA1") == 1, "Hat bölme menba parçasını korur", log);
                    AssertTest(model.Profiles.Any(p => Data(p)[1] == "ANA2"), "Hat bölme mansap profili oluşturur", log);
                    AssertTest(before.SequenceEqual(model.Pipes.Select(p => p.Key).OrderBy(k => k)), "Hat bölme boru kimliklerini korur", log);
                    AssertTest(Math.Abs(Compute(t, model).Last().TotalLs - totalBefore) < 1e-8, "Hat bölme havza debisini korur", log);
                    MergeRoutes(t, model, "ANA1", "ANA2", "ANA-BIRLESIK");
                    // Three pipes means ANA1 began with three: one kept by the split and two moved
                    // to ANA2.
                    AssertTest(model.Pipes.Count(p => p.Route == "ANA-BIRLESIK") == 3, "Hat birleştirme üç borulu ana güzergah", log);
                    AssertTest(model.Profiles.Count(p => Data(p)[1] == "ANA-BIRLESIK") == 1, "Birleşimde tek profil korunur", log);
                    AssertTest(model.Pipes.Any(p => p.Route == "YAN1"), "Birleşim dışındaki yan hat korunur", log);
                    Pipe ana = model.Pipes.First(p => p.Route == "ANA-BIRLESIK"); ana.Role = "Ana"; ana.LockDiameter = true; ana.Material = "MBB"; SavePipe(t, ana);
                    StoreSetting(t, space, "STYLE", "1000", "ISKI", "Kullanıcı İSKİ.dxf örneği");
                    // Each style change is committed and Refresh runs outside the transaction, so
                    // the next transaction reads what Refresh redrew.
                    t.Commit();
                }
                Refresh(Doc);
                double planLength;
                using (Transaction t = Doc.Database.TransactionManager.StartTransaction())
                {
                    Model m = Read(t, Doc.Database);
                    planLength = m.Pipes.Sum(p => p.PlainLength);
                    AssertTest(m.Pipes.Any(p => p.LockDiameter && p.Material == "MBB"), "Çap kilidi ve tip XData ile geri okunur", log);
                    List<DBText> texts = m.Labels.Select(x => t.GetObject(x, OpenMode.ForRead)).OfType<DBText>().ToList();
                    // Label height follows plan scale: 2 at 1/1000 and 0.4 at 1/200 (2 × 200 /
                    // 1000).
                    AssertTest(texts.Any(tx => tx.Layer.EndsWith("_CapMalzeme") && Math.Abs(tx.Height - 2.0) < 1e-8), "İSKİ 1/1000 boru etiket yüksekliği 2", log);
                    AssertTest(texts.Any(tx => tx.TextString.Contains("1:")), "İSKİ eğim gösterimi 1:a", log);
                    AssertTest(texts.Any(tx => tx.TextString == "ÇAP MALZEME") && texts.Any(tx => tx.TextString == "GELEN KOL"), "İSKİ profil bant başlıkları", log);
                    AssertTest(m.Labels.Select(x => t.GetObject(x, OpenMode.ForRead)).OfType<Circle>().Any(c => Math.Abs(c.Radius - 4.0) < 1e-8), "İSKİ 1/1000 numara dairesi yarıçapı 4", log);
                    StoreSetting(t, Space(t, Doc.Database), "STYLE", "200", "ISKI", "Kullanıcı İSKİ.dxf örneği"); t.Commit();
                }
                Refresh(Doc);
                using (Transaction t = Doc.Database.TransactionManager.StartTransaction())
                {
                    Model m = Read(t, Doc.Database);
                    // Switching plan scale must only rescale annotation; pipe lengths come from
                    // the model and stay equal.
                    AssertTest(Math.Abs(m.Pipes.Sum(p => p.PlainLength) - planLength) < 1e-8, "Plan ölçeği gerçek boru boyunu değiştirmez", log);
                    AssertTest(m.Labels.Select(x => t.GetObject(x, OpenMode.ForRead)).OfType<DBText>().Any(tx => tx.Layer.EndsWith("_CapMalzeme") && Math.Abs(tx.Height - 0.4) < 1e-8), "İSKİ 1/200 boru etiket yüksekliği .4", log);
                    StoreSetting(t, Space(t, Doc.Database), "STYLE", "500", "ILBANK", "Kullanıcı İLBANK örneği"); t.Commit();
                }
                Refresh(Doc);
                using (Transaction t = Doc.Database.TransactionManager.StartTransaction())
                {
                    Model m = Read(t, Doc.Database);
                    AssertTest(m.Labels.Select(x => t.GetObject(x, OpenMode.ForRead)).OfType<DBText>().Any(tx => BaseLayer(tx.Layer) == "ILBANK_CapMalzeme" && Math.Abs(tx.Height - 1.0) < 1e-8), "İLBANK şablonuna dönüş", log);

                    List<DataTable> sheets = ExportSheets(t, m, Compute(t, m), Criteria(t), 1.0, 0.15);
                    string output = Path.Combine(dir, "Ornek-v09-hesap.xlsx");
                    WriteXlsx(output, sheets);
                    AssertTest(File.Exists(output), "Gerçek XLSX dosyası oluşturuldu", log);

                    string[] original = ProfileData(m.Profiles.First());
                    List<Pipe> ownPipes = Ordered(m.Pipes.Where(p => p.Route == original[1]).ToList());
                    // Keeps the first five profile fields and appends start pipe key, end pipe key
                    // and "1", limiting the profile to ownPipes[1]..[2]. The route needs at least
                    // three pipes. The record grows to eight fields, which the reopen check below
                    // expects (at least seven).
                    Put(m.Profiles.First(), original.Take(5).Concat(new[] { ownPipes[1].Key, ownPipes[2].Key, "1" }).ToArray());
                    AssertTest(ProfilePipes(m, Data(m.Profiles.First())).Count == 2, "Pafta aralığı sadece iki boruyu gösterir", log);
                    StoreSetting(t, Space(t, Doc.Database), "STYLE", "1000", "ISKI", "Kullanıcı İSKİ.dxf örneği"); t.Commit();
                }
                Refresh(Doc);
                // Runs the license check again, then builds one SB- layout per profile.
                SheetLayouts();
                using (Transaction t = Doc.Database.TransactionManager.StartTransaction())
                {
                    DBDictionary layouts = (DBDictionary)t.GetObject(Doc.Database.LayoutDictionaryId, OpenMode.ForRead);
                    AssertTest(layouts.Cast<DBDictionaryEntry>().Any(e => e.Key.StartsWith("SB-")), "Profil baskı yerleşimi oluşturuldu", log);
                }

                string dwg = Path.Combine(dir, "Ornek-v09.dwg");
                // The file is reopened in a side database with no document, so only what was
                // written to the DWG, XData included, can pass the check.
                Doc.Database.SaveAs(dwg, DwgVersion.Current);
                using (Database db = new Database(false, true))
                {
                    db.ReadDwgFile(dwg, FileOpenMode.OpenForReadAndAllShare, true, "");
                    // Reads all objects in and releases the file before the transaction starts.
                    db.CloseInput(true);
                    using (Transaction t = db.TransactionManager.StartTransaction())
                    {
                        Model m = Read(t, db);
                        AssertTest(m.Pipes.Any(p => p.LockDiameter) && m.Profiles.Any(p => Data(p).Length >= 7), "DWG yeniden açmada çap kilidi ve pafta aralığı korunur", log);
                    }
                }
                log.Add("TAMAMLANDI: v0.10 CAD entegrasyonu.");
            }
            catch (System.Exception ex) { log.Add("FAIL: " + ex); }
            File.WriteAllLines(Path.Combine(dir, "revizyon-cad-test-v09.txt"), log, Encoding.UTF8);
            Doc.Editor.WriteMessage("\n" + string.Join("\n", log));
            Doc.SendStringToExecute("_.ZOOM _E ", true, false, false);
        }

        /// <summary>
        /// Frames the profile drawn at a marker: 32 units left of it, 12 past its scaled length, 4
        /// below, and at least 58 above or 42 plus the highest ground over datum. Width and height
        /// are doubled into paper units because viewports use scale 2. Example: length 100, hScale
        /// 1, max ground 10 over datum, vScale 2 give width (112 + 32) × 2 = 288 and height (62 +
        /// 4) × 2 = 132. Throws when the profile range has no pipes.
        /// </summary>
        static void SheetBounds(Model m, DBPoint marker, out Point2d center, out double width, out double height)
        {
            string[] data = ProfileData(marker);
            List<Pipe> pipes = ProfilePipes(m, data);
            if (pipes.Count == 0) throw new System.Exception("Pafta profili boş.");
            double hScale = Num(data[4]), vScale = Num(data[3]), datum = Num(data[2]);
            var nodes = pipes.SelectMany(p => new[] { p.A, p.B }).Distinct().Select(id => m.Node(id)).ToList();
            double left = marker.Position.X - 32.0;
            double right = marker.Position.X + pipes.Sum(p => p.PlainLength) * hScale + 12.0;
            double bottom = marker.Position.Y - 4.0;
            double top = marker.Position.Y + Math.Max(58.0, 42.0 + (nodes.Max(n => n.Ground) - datum) * vScale);
            width = (right - left) * 2.0;
            height = (top - bottom) * 2.0;
            center = new Point2d((left + right) / 2.0, (bottom + top) / 2.0);
        }

        [CommandMethod("SBPAFTALAYOUT")]
        public void SheetLayouts() { if (!RequireLicense()) return; OldSheetLayouts(); }

        /// <summary>
        /// One paper layout per profile marker, named SB- plus the marker handle. Existing names
        /// are skipped, so reruns only add layouts for new profiles.
        /// </summary>
        public void OldSheetLayouts()
        {
            try
            {
                Refresh(Doc);
                ObjectId[] markers;
                // Marker ids are collected first; each layout is then built in its own
                // transaction.
                using (Transaction t = Doc.Database.TransactionManager.StartTransaction()) markers = Read(t, Doc.Database).Profiles.Select(p => p.ObjectId).ToArray();
                if (markers.Length == 0) throw new System.Exception("Önce profil veya SBPAFTA üretin.");
                int count = 0;
                foreach (ObjectId markerId in markers)
                {
                    string name = "SB-" + markerId.Handle.ToString();
                    using (Transaction t = Doc.Database.TransactionManager.StartTransaction())
                    { DBDictionary layouts = (DBDictionary)t.GetObject(Doc.Database.LayoutDictionaryId, OpenMode.ForRead); if (layouts.Contains(name)) continue; }
                    // CreateLayout runs between transactions. If filling the layout fails, it is
                    // deleted and the error goes on to the Notice below.
                    ObjectId layoutId = LayoutManager.Current.CreateLayout(name);
                    try {
                    using (Transaction t = Doc.Database.TransactionManager.StartTransaction())
                    {
                        Model m = Read(t, Doc.Database);
                        DBPoint marker = m.Profiles.First(p => p.ObjectId == markerId);
                        Layout layout = (Layout)t.GetObject(layoutId, OpenMode.ForWrite);
                        BlockTableRecord space = (BlockTableRecord)t.GetObject(layout.BlockTableRecordId, OpenMode.ForWrite);
                        Point2d center; double width, height;
                        SheetBounds(m, marker, out center, out width, out height);
                        // The viewport's lower-left corner sits at paper (15, 20). A ViewHeight of
                        // half the paper height makes paper twice the model extent, matching
                        // CustomScale 2.
                        Viewport vp = new Viewport { CenterPoint = new Point3d(15.0 + width / 2.0, 20.0 + height / 2.0, 0), Width = width, Height = height, ViewDirection = Vector3d.ZAxis, ViewTarget = Point3d.Origin, ViewCenter = center, ViewHeight = height / 2.0 };
                        space.AppendEntity(vp); t.AddNewlyCreatedDBObject(vp, true);
                        // These are set after the viewport is appended; On only takes effect for a
                        // viewport already in the database.
                        vp.CustomScale = 2.0; vp.On = true; vp.Locked = true;
                        // The marker handle in XData ties the viewport to its profile.
                        Put(vp, "V", markerId.Handle.ToString());
                        // The title sits 6 units above the viewport's top edge (20 + height).
                        DBText title = new DBText { TextString = "ŞEBEKE / " + Data(marker)[1] + " / " + name, Position = new Point3d(15.0, height + 26.0, 0), Height = 3.0 };
                        space.AppendEntity(title); t.AddNewlyCreatedDBObject(title, true); Put(title, "V_TITLE", markerId.Handle.ToString());
                        t.Commit(); count++;
                    }
                    } catch { LayoutManager.Current.DeleteLayout(name); throw; }
                }
                // Titles are refreshed only when at least one layout was added.
                if (count > 0) using (Transaction t = Doc.Database.TransactionManager.StartTransaction()) { SheetTitles(t, Read(t, Doc.Database)); t.Commit(); }
                Doc.Editor.WriteMessage("\n" + count + " baskı yerleşimi oluşturuldu. Kilitli görünüş oranı: 2 kağıt mm / profil çizim birimi. PLOT'ta kağıt birimini mm, baskıyı 1:1 seçin; yazıcı ve uygun kağıt boyutunu belirleyin. Mevcut SB yerleşimleri tekrar oluşturulmaz.");
            }
            catch (System.Exception ex) { Notice(ex.Message); }
        }

    }
}
