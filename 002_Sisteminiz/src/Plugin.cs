/*
 * Registers the plugin's drawing commands for a sewer network of manholes (plan circles, "baca")
 * and pipes (plan lines), and builds a tabbed palette whose buttons send those commands to the
 * active document. Each command checks the license first. Most then do their work inside Run,
 * which supplies a transaction, the current space and a Model read from the drawing. Commands edit
 * Node and Pipe objects and persist them through NewNode, NewPipe, SaveNode and SavePipe. SBORNEK
 * builds a four-manhole example, and SBTEST runs move, profile-to-plan resolution and split on
 * that example in separate transactions, calling Refresh between them.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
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
namespace Sebeke
{
    public partial class Plugin : IExtensionApplication
    {
        /// <summary>
        /// Builds the palette only while the palette field is null. Later calls reuse the same
        /// PaletteSet and only show it, resize it and pull it back onto a screen.
        /// </summary>
        [CommandMethod("SBPANEL")]
        public void Panel()
        {
            if (!RequireLicense())
                return;
            // Runs on every call, before the palette check, so it is not skipped when the palette
            // already exists.
            Hook(Doc);

            if (palette == null)
            {
                palette = new PaletteSet("MELVANIA CalriRio • v13.1");
                palette.MinimumSize = new Size(340, 560);

                TabControl tabs = new TabControl { Dock = DockStyle.Fill };
                // Each entry has the form "label|COMMAND". Tab sends this "Şebeke" list to
                // GroupedNetworkTab instead of building the flat button list that the other tabs
                // get.
                Tab(tabs, "Şebeke", new[] {
                    "Ana / yan hat çiz|SBHAT", "Polyline dönüştür|SBPOLY",
                    "Araya baca ekle|SBEKLE", "Baca taşı|SBTASI",
                    "Baca sil ve hattı tamamla|SBBACASIL", "Özellik formu|SBOZELLIK",
                    "Toplu / aralık özellikleri|SBTOPLU", "Hattı ikiye böl|SBHATBOL",
                    "Hatları birleştir|SBHATBIRLESTIR", "Hat adı ve türü|SBHATAYAR", "Hat isimleri tablosu|SBHATLAR",
                    "Hat seç|SBHATSEC", "Geçici hat renkleri|SBHATRENK",
                    "Hat yönetimi / görünürlük|SBHATYONET",
                    "Baca yeniden numaralandır|SBNUMARA", "Hat / boru / baca sil|SBSIL",
                    "Şematik şebeke krokisi|SBKROKI", "Parsel hattı çiz|SBPARSEL",
                    "Parsel polyline dönüştür|SBPARSELPOLY",
                    "Parsel kot / eğim düzenle|SBPARSELAYAR",
                    "Parsel baca ekle|SBPARSELEKLE",
                    "Parsel baca sil / tamamla|SBPARSELBACASIL",
                    "Parsel hattı ters çevir|SBPARSELTERS",
                    "Parsel hattı böl|SBPARSELBOL",
                    "Parsel hatlarını birleştir|SBPARSELBIRLESTIR",
                    "Plan ölçeği / kurum etiketi|SBPLANAYAR",
                    "Akış yönünü ters çevir|SBTERS",
                    "Baca etiketini taşı|SBETIKET", "Yenile|SBYENILE"});
                Tab(tabs, "Sistemler", new[] {
                    "Etkin sistem / görünürlük|SBSISTEM",
                    "Hattan diğer sistemi oluştur|SBOFSETSISTEM",
                    "Atıksu aç / kapat|SBATIKSUACIKAPAT",
                    "Yağmursuyu aç / kapat|SBYAGMURACIKAPAT",
                    "Mevcut sistem türünü değiştir|SBSISTEMTURU" });
                Tab(tabs, "Yönetim", new[] {
                    "Lisans / aktivasyon|SBLISANS", "Çap / eğim / düşü kriterleri|SBKRITER13", "Derinlikten akar kotu|SBDERINLIK",
                    "Otomatik ara baca / düşü|SBDUSUTASARIM", "Sistem çakışmaları|SBSISTEMCAKIS", "3B şebeke modeli|SB3B",
                    "Sürüm / günlük bilgisi|SBSURUM", "Arazi yöneticisi|SBARAZIYONET",
                    "Arazi sınırı / kırık çizgi|SBARAZISINIR",
                    "Seçim özellik paneli|SBSECIMPANEL",
                    "Hesap güncelliği|SBDURUM",
                    "Boru hesabı açıklaması|SBBORUHESAP",
                    "Çizim sağlık kontrolü|SBSAGLIK",
                    "Onarım önizlemesi|SBONAR",
                    "Etiket konumu kilitle / aç|SBETIKETKILIT",
                    "Çapa bağlı kurum kuralları|SBKURUMTABLO",
                    "Parsel bağlantı kontrolü|SBPARSELKONTROL",
                    "Altyapı geçişi tanımla|SBGECIS",
                    "Altyapı geçişlerini kontrol et|SBGECISKONTROL",
                    "Altyapı kayıtlarını yönet|SBGECISYONET",
                    "Tarihli revizyon arşivi|SBARSIV",
                    "Revizyonları planda işaretle|SBARSIVISARET",
                    "Teslim ve pafta kontrolü|SBTESLIM",
                    "Pafta bilgileri / antet|SBANTET"});
                Tab(tabs, "Havza", new[] {
                    "Havza tanımla / düzenle|SBHAVZA", "Nüfustan atıksu debisi|SBATIKSU",
                    "IDF yağış senaryosu|SBYAGIS", "Havzaya boru ata|SBATAMA", "Havza dağılım tablosu|SBDAGILIM" });
                Tab(tabs, "Profil", new[] {
                    "Profil oluştur|SBPROFIL", "Profilde akar çiz / uç taşı|SBPROFILKOT", "Toplu profil paftaları|SBPAFTA", "Baskı yerleşimleri oluştur|SBPAFTALAYOUT",
                    "Profil ölçeği / kıyas kotu|SBPROFILAYAR",
                    "Boru / baca özellikleri|SBOZELLIK", "Boru uç kotları|SBBORU", "Yenile|SBYENILE" });
                Tab(tabs, "Arazi / Tasarım", new[] {
                    "Arazi seç / bağla|SBARAZI", "Arazi bağlantısını kaldır|SBARAZIKES",
					"Tasarım sınırları|SBKRITER", "Kurum kuralları ve kaynak|SBKURUM",
					"Kot tasarım önerisi|SBTASARIM", "Çap kataloğu ve kilitler|SBCAPKATALOG",
					"Yetersiz çapları büyüt|SBCAPTASARIM",
					"Proje hata listesi|SBHATALAR" });
                // A command may appear on more than one tab (SBCAPKATALOG, SBHATALAR, SBLISANS,
                // SBOZELLIK, SBYENILE). Each button only sends its command string, so duplicates
                // behave the same.
                Tab(tabs, "Hesap", new[] {
                    "Hesapla / çapları kontrol et|SBHESAP", "Çap kataloğu ve kilitler|SBCAPKATALOG",
					"CSV hesap cetveli|SBCSV", "Excel ve metraj|SBEXCEL",
					"Revizyon kaydet / karşılaştır|SBREVIZYON", "Proje hata listesi|SBHATALAR",
					"Bağlantı denetle|SBKONTROL", "Örnek oluştur|SBORNEK"});
                Tab(tabs, "Yardım", new[] {
                    "Kullanım kılavuzu|SBYARDIM", "Hakkında|SBHAKKINDA", "Lisans / aktivasyon|SBLISANS" });
                ApplyBrand(tabs);
                palette.Add("MELVANIA CalriRio", tabs);
            }
            // The palette is made visible before its size is forced. The size and on-screen
            // position are then reapplied on every call, not only on first creation.
            palette.Visible = true;
            // Palet ilk açılışta sekmeleri gösterecek genişlikte başlasın;
            // daha sonra kullanıcı boyutunu değiştirebilir.
            palette.Size = new Size(370, 650);
            // Taşınmış çalışma alanında önceki palet konumu monitör dışına kalmış olabilir.
            // Görünür monitör yoksa paleti ekranın içine, sol-orta başlangıç noktasına al.
            if(!Screen.AllScreens.Any(screen => screen.WorkingArea.Contains(new Rectangle(palette.Location, palette.Size))))
                palette.Location = new Point(30, 180);
        }

        /// <summary>
        /// Adds one tab page: a top-down, non-wrapping, scrolling flow panel that holds a header
        /// label and then one button per "label|COMMAND" entry, in the order given.
        /// </summary>
        static void Tab(TabControl tabs, string title, string[] commands)
        {
            if (title == "Şebeke")
            {
                GroupedNetworkTab(tabs, commands);
                return;
            }

            TabPage page = new TabPage(title);
            FlowLayoutPanel panel = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoScroll = true, Padding = new Padding(8) };
            panel.Controls.Add(new Label { Text = "MELVANIA CalriRio  /  MELVANIA MÜHENDİSLİK\nv13.1 • metre / L/s", Width = 310, Height = 54, ForeColor = BrandOrange, Font = new Font("Segoe UI", 10F, FontStyle.Bold) });
            foreach (var item in commands)
            {
                // Every entry must contain a '|'. An entry without one makes parts[1] throw
                // IndexOutOfRangeException while the palette is being built.
                string[] parts = item.Split('|'); string cmd = parts[1];
                // cmd is declared inside the loop, so each click handler captures its own command.
                // The trailing "\n" acts as Enter, and Doc is read at click time, so the command
                // goes to whichever document Doc returns then.
                Button button = CommandButton(parts[0], cmd); button.Click += (sender, e) => Doc.SendStringToExecute(cmd + "\n", true, false, false); panel.Controls.Add(button);
            }
            page.Controls.Add(panel); tabs.TabPages.Add(page);
        }
        /// <summary>
        /// Draws a chain of pipes by clicking manholes one after another until Enter. Each click
        /// either reuses a nearby manhole or creates a new one.
        /// </summary>
        [CommandMethod("SBHAT")]
        public void Draw()
        {
            if (!RequireLicense())
                return;
            Run((t, b, m) =>
            {
                // The flag false is the plain-drawing variant (SBPOLY passes true). A null result
                // means the settings prompt was cancelled, and nothing is drawn or saved.
                DrawDefaults defaults = DrawSettings(t, m, false); if (defaults == null) return;
                // The defaults are saved before any point is picked, so they persist even if the
                // user then cancels the first point.
                SaveDrawSettings(t, b, defaults);
                PromptPointResult first = Doc.Editor.GetPoint("\nİlk baca (mevcut bacaya 1.5 m içinde bağlanır): ");
                if (first.Status != PromptStatus.OK) return;
                // Near returns an existing manhole close to the pick; the prompt says within 1.5
                // m. Otherwise a new manhole is created with the chosen ground elevation and
                // depth.
                Node from = Near(m, first.Value) ?? NewNode(t, b, m, first.Value, defaults.Ground, defaults.Depth);
                FlushRouteGraphics();
                for (; ; )
                {
                    // BasePoint draws a rubber band from the previous manhole. AllowNone lets an
                    // empty Enter return a non-OK status, which ends the loop.
                    var options = new PromptPointOptions("\nSonraki baca; bitirmek için Enter: ") { UseBasePoint = true, BasePoint = from.P, AllowNone = true };
                    var next = Doc.Editor.GetPoint(options); if (next.Status != PromptStatus.OK) break;
                    Node to = Near(m, next.Value) ?? NewNode(t, b, m, next.Value, defaults.Ground, defaults.Depth);
                    // Clicking the same manhole again is ignored and from stays unchanged, so no
                    // zero-length pipe is created.
                    if (to.Key == from.Key) continue;
                    // With Reverse set, each pipe runs from the newly clicked manhole back to the
                    // previous one, so flow is opposite to the clicking order. Each end elevation
                    // is taken from that end manhole's Invert.
                    Pipe pipe = defaults.Reverse
                        ? NewPipe(t, b, m, to, from, defaults.Diameter, defaults.Name, to.Invert, from.Invert)
                        : NewPipe(t, b, m, from, to, defaults.Diameter, defaults.Name, from.Invert, to.Invert);
                    // Material is set after NewPipe returns, so SavePipe is needed to write it to
                    // the drawing.
                    pipe.Material = defaults.Material; SavePipe(t, pipe);
                    // The next segment starts at the manhole just reached, which chains the pipes
                    // end to end.
                    from = to;
                    FlushRouteGraphics();
                }
            });
        }
        /// <summary>
        /// Converts a straight-segment polyline into manholes and pipes, subdividing long segments
        /// by the chosen spacing, then erases the polyline.
        /// </summary>
        [CommandMethod("SBPOLY")]
        public void Poly()
        {
            if (!RequireLicense())
                return;
            ObjectId id = Pick("Düz parçalardan oluşan polyline seçin: ", typeof(Polyline));
            if (!id.IsNull) Run((t, b, m) =>
            {
                var line = (Polyline)t.GetObject(id, OpenMode.ForWrite);
                DrawDefaults defaults = DrawSettings(t, m, true); if (defaults == null) return;
                SaveDrawSettings(t, b, defaults);
                // Açık veya kapalı fark etmez; ilk modelde yalnız çizgi biçiminde korunur.
                var points = Enumerable.Range(0, line.NumberOfVertices).Select(i => line.GetPoint3dAt(i)).ToList(); if (line.Closed) points.Add(points[0]);
                // For a closed polyline, the first vertex has already been appended again so the
                // closing segment is converted too. Reversing the list flips the pipe direction,
                // which is why Reverse is not applied again when each pipe is created.
                if (defaults.Reverse) points.Reverse();
                // Bilgi kaybetmemek için satır satır değil toplu dönüşüm.
                Node from = Near(m, points[0]) ?? NewNode(t, b, m, points[0], defaults.Ground, defaults.Depth);
                // Each segment is cut into ceil(length / Spacing − 1e-9) equal pieces, with at
                // least 1. For example, a 95 m segment at 40 m spacing gives 2.375 → 3 pieces of
                // about 31.7 m. An exact 80 m segment gives 2 pieces, because the tolerance stops
                // rounding noise from adding a third.
                for (int i = 1; i < points.Count; i++)
                    for (int k = 1, parts = Math.Max(1, (int)Math.Ceiling(points[i - 1].DistanceTo(points[i]) / defaults.Spacing - 1e-9)); k <= parts; k++)
                    {
                        // Interpolates k/parts of the way along the segment. When k equals parts,
                        // the point lands on the segment's end vertex, which becomes the next
                        // segment's start.
                        Point3d q = points[i - 1] + (points[i] - points[i - 1]) * ((double)k / parts);
                        // Reuses a nearby manhole where one exists. A point that resolves to the
                        // current manhole is skipped, so no zero-length pipe is created.
                        Node to = Near(m, q) ?? NewNode(t, b, m, q, defaults.Ground, defaults.Depth); if (to.Key == from.Key) continue;
                        NewPipe(t, b, m, from, to, defaults.Diameter, defaults.Name, from.Invert, to.Invert, defaults.Material); from = to;
                    }
                // The polyline is erased in the same transaction only after all pipes are created.
                // If any step throws inside Run, the polyline is not erased.
                line.Erase();
            });
        }
        /// <summary>
        /// Moves one manhole to a picked point and drags its label and the ends of every connected
        /// pipe with it.
        /// </summary>
        [CommandMethod("SBTASI")]
        public void Move()
        {
            if (!RequireLicense())
                return;
            ObjectId id = Pick("Taşınacak baca: ", typeof(Circle));
            if (id.IsNull) return;
            Run((t, b, m) =>
            {
                // The picked circle must belong to a manhole in the Model. Any other circle makes
                // the command end silently.
                Node n = m.Nodes.FirstOrDefault(x => x.Id == id); if (n == null) return;
                // Connected pipes are collected by node key before the position changes, so the
                // list does not depend on geometry that is about to move.
                List<Pipe> pipes = m.Pipes.Where(p => p.A == n.Key || p.B == n.Key).ToList();
                PromptPointResult pr = Doc.Editor.GetPoint("\nYeni konum: ");
                if (pr.Status != PromptStatus.OK) return;
                // The label is placed at a fixed (1.6, 1.6) offset from the new centre rather than
                // keeping its previous offset.
                n.P = pr.Value;
                // Gerçek modeldeki baca etiket konumunu koru (fare orijinine ışınlanma)
                n.Label = n.P + new Vector3d(1.6, 1.6, 0);
                // The circle centre is flattened to Z = 0, whatever the picked point's Z value.
                var circle = (Circle)t.GetObject(n.Id, OpenMode.ForWrite); circle.Center = new Point3d(n.P.X, n.P.Y, 0);
                // n.Label is set first because MoveLabel uses the node's updated label position.
                MoveLabel(t, n);
                // Bağlı boru uca senkronla
                foreach (var p in pipes) MoveEndpoint(t, p, n);
            });
        }
        [CommandMethod("SBKOT")]
        public void Elev()
        {
            if (!RequireLicense())
                return;
            ObjectId id = Pick("Kotu düzenlenecek plan bacası: ", typeof(Circle));
            // Only circles that map to a manhole are edited. Each prompt offers the current value
            // as its default, and the new ground and invert are written back through SaveNode in
            // one step.
            if (id.IsNull) return; Run((t, b, m) => { Node n = m.Nodes.FirstOrDefault(x => x.Id == id); if (n == null) return; Prompt("Zemin kotu", n.Ground, out double ground); Prompt("Dip kotu", n.Invert, out double invert); n.Ground = ground; n.Invert = invert; SaveNode(t, m, n); });
        }
        [CommandMethod("SBBORU")]
        public void PipeEdit()
        {
            if (!RequireLicense())
                return;
            ObjectId id = Pick("Boru seçin: ", typeof(Line));
            // ResolvePipe maps the picked line to a Model pipe; SBTEST shows it also resolves a
            // profile pipe line to its plan pipe. The diameter, both end elevations and the
            // material are prompted with current values as defaults and saved together.
            if (id.IsNull) return; Run((t, _, m) => { Pipe p = ResolvePipe(t, m, id); if (p == null) return; Prompt("Çap DN when 300", p.Diameter, out double diameter); Prompt("Başlangıç boru ucu kotu", p.Za, out double za); Prompt("Bitiş boru ucu kotu", p.Zb, out double zb); Prompt("Malzeme", p.Material, out string material); p.Diameter = diameter; p.Za = za; p.Zb = zb; p.Material = material; SavePipe(t, p); });
        }
        /// <summary>
        /// Inserts a manhole part-way along a pipe and replaces that pipe with two pipes that keep
        /// its diameter, route name and material.
        /// </summary>
        [CommandMethod("SBEKLE")]
        public void Split()
        {
            if (!RequireLicense())
                return;
            ObjectId id = Pick("Baca eklenecek plan borusu: ", typeof(Line));
            if (id.IsNull) return; Run((t, b, m) =>
            {
                Pipe p = ResolvePipe(t, m, id); if (p == null) return; PromptPointResult pr = Doc.Editor.GetPoint("\nAra baca: "); if (pr.Status != PromptStatus.OK) return;
                Line line = (Line)t.GetObject(p.Id, OpenMode.ForWrite);
                // The pick must be within 3 drawing units of the pipe line itself, without
                // extension. Otherwise the command only shows a note.
                Point3d nearest = line.GetClosestPointTo(pr.Value, false); if (pr.Value.DistanceTo(nearest) > 3) { Note("Boru üzerine seçin."); return; }
                // For a Line, parameter divided by EndParam gives the fraction along the pipe,
                // clamped to 0.1–0.9 so the new manhole never sits on an end. For example, a pick
                // 2 m along a 50 m pipe gives 0.04 → 0.1, so 5 m. The position is interpolated
                // between the two manholes rather than between the line ends.
                Node from = m.Nodes.FirstOrDefault(x => x.Key == p.A), to = m.Nodes.FirstOrDefault(x => x.Key == p.B); double ratio = Math.Max(0.1, Math.Min(.9, line.GetParameterAtPoint(nearest) / line.EndParam)); Point3d mid = new Point3d(from.P.X + (to.P.X - from.P.X) * ratio, from.P.Y + (to.P.Y - from.P.Y) * ratio, 0);
                // Ground and invert are interpolated linearly. For example, ends with ground
                // 102/101 and invert 100/99 at ratio 0.5 give ground 101.5 and invert 99.5.
                double midGround = from.Ground + (to.Ground - from.Ground) * ratio, midInvert = from.Invert + (to.Invert - from.Invert) * ratio;
                // NewNode takes a depth, so ground minus invert is passed (101.5 − 99.5 = 2 in the
                // example above).
                Node midNode = NewNode(t, b, m, mid, midGround, midGround - midInvert);
                // Mevcut boru uçlarını aynen koru; iki yeni boru ara bacada
                // bölme oranıyla bulunan ara dip kotunda birleşir.
                line.Erase(); m.Pipes.Remove(p);
                // The upper pipe keeps the old start elevation Za and ends at the interpolated
                // invert. The lower pipe below starts there and keeps the old Zb.
                NewPipe(t, b, m, from, midNode, p.Diameter, p.Route, p.Za, midInvert, p.Material);
                NewPipe(t, b, m, midNode, to, p.Diameter, p.Route, midInvert, p.Zb, p.Material);
            });
        }
        /// <summary>
        /// Draws a longitudinal profile for every pipe sharing the picked pipe's route name,
        /// placing stations along a horizontal axis at the chart origin.
        /// </summary>
        [CommandMethod("SBPROFIL")]
        public void Profile()
        {
            if (!RequireLicense())
                return;
            ObjectId id = Pick("Profili oluşturulacak hattan bir boru seçin: ", typeof(Line));
            if (id.IsNull) return;
            Run((t, b, m) =>
            {
                // The options dialog comes first. If it is not accepted, nothing is resolved or
                // drawn.
                ProfileSettings settings = ProfileOptions(Doc);
                if (!settings.Accepted) return;
                // Ordered arranges the route's pipes. firstGround is the ground elevation at the
                // first pipe's start manhole, or 0 if that manhole is missing.
                Pipe start = ResolvePipe(t, m, id); if (start == null) return; List<Pipe> route = Ordered(m.Pipes.Where(p => p.Route == start.Route).ToList()); double along = 0, firstGround = m.Nodes.FirstOrDefault(x => x.Key == route[0].A)?.Ground ?? 0;
                // Horizontal scaling changes the drawn station spacing only.
                // Elevation values and slopes remain the measured hydraulic data.
                double hRatio = settings.HorizontalScale / settings.VerticalScale;
                // The axis starts at station 0 at (ChartX, BaseY). It is reopened for write on
                // each pipe so its end can be extended.
                Line axis = (Line)t.GetObject(ProfileAxis(t, b, route[0].A, 0, settings.ChartX, settings.BaseY), OpenMode.ForWrite);
                // Vertex labels left from an earlier profile of these pipes are cleared before
                // redrawing, so rerunning the command does not stack labels.
                CleanupProfileVertexLabels(t, b, route.Select(p => p.Id));
                // The comparison level is the first ground elevation when ComparisonAtStart is
                // set, and 0 otherwise. It feeds the paper, the ditch and the vertex labels.
                double compareGround = settings.ComparisonAtStart ? firstGround : 0.0;
                DrawProfilePaper(t, b, settings.ChartX, settings.BaseY, MaxLength(route),
                    firstGround, firstGround, settings.VerticalScale, Math.Max(route.Count * 10.0, hRatio), route[0], compareGround, settings.TitleBlock);
                DrawProfileVertexLabel(t, b, route[0], settings.ChartX, settings.BaseY,
                    settings.VerticalScale, hRatio, firstGround, compareGround);
                // previousX and previousZ carry the last pipe start into PPipe. labelCounter
                // continues the intermediate-vertex numbering across pipes.
                double previousX = settings.ChartX, previousZ = firstGround; int labelCounter = 1;
                foreach (var p in route)
                {
                    // The axis end is copied from the ProfileAxis entry for this pipe's downstream
                    // manhole at the current station, before along is advanced.
                    axis.UpgradeOpen(); axis.EndPoint = ((Line)t.GetObject(ProfileAxis(t, b, p.B, along, settings.ChartX, settings.BaseY), OpenMode.ForRead)).EndPoint;
                    double endGround = (m.Nodes.FirstOrDefault(x => x.Key == p.B)?.Ground ?? 0) - settings.AxisGround;
                    // Elevations are shifted by BaseInvert (or AxisGround for ground) before
                    // drawing, so plotted heights are relative to those reference values.
                    double previousInvert = (m.Nodes.FirstOrDefault(x => x.Key == p.A)?.Invert ?? p.Za) - settings.BaseInvert;
                    Line prev = (Line)t.GetObject(PPipe(t, b, p.A, previousX, previousZ, settings.ChartX, settings.BaseY, settings.VerticalScale, hRatio), OpenMode.ForWrite);
                    // Pipes in the UNMATCHED_PIPES route are placed from their plan geometry and
                    // skipped with continue. They do not advance along, so they add no station
                    // length.
                    if (p.Route == "UNMATCHED_PIPES")
                    {
                        // Eşleşmeyen plan boruları aynı kot hattında çizilmez.
                        var planLine = (Line)t.GetObject(p.Id, OpenMode.ForRead);
                        double lowX = Math.Min(planLine.StartPoint.X, planLine.EndPoint.X);
                        // Uses the larger plan Y of the line, taken relative to firstGround and
                        // divided by hRatio, as the height for this placement.
                        double rawTop = firstGround + (Math.Max(planLine.StartPoint.Y, planLine.EndPoint.Y) - firstGround) / hRatio;
                        prev.UpgradeOpen(); prev.StartPoint = new Point3d(prev.StartPoint.X, prev.StartPoint.Y, rawTop - settings.AxisGround); prev.EndPoint = new Point3d(prev.EndPoint.X, prev.EndPoint.Y, rawTop - settings.AxisGround);
                        prev.StartPoint = new Point3d(planLine.StartPoint.X - lowX + previousX, prev.StartPoint.Y, prev.StartPoint.Z); prev.EndPoint = new Point3d(planLine.EndPoint.X - lowX + settings.ChartX + along, settings.BaseY - settings.BaseInvert + (planLine.EndPoint.Y - firstGround) / hRatio, prev.EndPoint.Z);
                        continue;
                    }
                    double aInvert = (m.Nodes.FirstOrDefault(x => x.Key == p.A)?.Invert ?? p.Za) - settings.BaseInvert, bInvert = (m.Nodes.FirstOrDefault(x => x.Key == p.B)?.Invert ?? p.Zb) - settings.BaseInvert;
                    // Stations are scaled by hRatio. For example, 50 m along with hRatio 10 draws
                    // at ChartX + 500.
                    previousX = settings.ChartX + along * hRatio;
                    Line axisLine = (Line)t.GetObject(ProfileAxis(t, b, p.B, along, settings.ChartX, settings.BaseY), OpenMode.ForWrite);
                    // Converts the axis line's drawn X back to metres by undoing the hRatio
                    // scaling.
                    double axisStation = (axisLine.StartPoint.X - settings.ChartX) / hRatio;
                    prev.UpgradeOpen(); prev.EndPoint = new Point3d(prev.EndPoint.X, prev.EndPoint.Y, previousInvert);
                    // The ticks are redrawn for every pipe with the same extent, max(pipe count ×
                    // 10, hRatio).
                    DrawVerticalTicks(t, b, settings.ChartX, settings.BaseY, settings.VerticalScale, Math.Max(route.Count * 10.0, hRatio));
                    // The drawn Y is BaseY plus the shifted invert times VerticalScale. The start
                    // uses the running station and the end adds this pipe's length.
                    DrawDitchProfile(t, b, settings.ChartX + along * hRatio, settings.BaseY + aInvert * settings.VerticalScale,
                        settings.ChartX + (along + p.Length) * hRatio, settings.BaseY + bInvert * settings.VerticalScale,
                        p.Za, p.Zb, firstGround, settings.AxisGround, settings.BaseY + compareGround * settings.VerticalScale,
                        settings.ChartX, settings.BaseY, settings.VerticalScale, hRatio, p);
                    // The returned counter is kept so vertex numbers continue on the next pipe.
                    labelCounter = DrawIntermediateVertices(t, b, p, settings.ChartX, settings.BaseY,
                        settings.VerticalScale, hRatio, firstGround, settings.AxisGround, settings.BaseY + compareGround * settings.VerticalScale,
                        labelCounter);
                    // Baca üzerindeki boru ucu borunun kendi dip kotuna aittir;
                    // her boru için yalnız kendi uçları etiketlenir.
                    DrawPipeStationLabel(t, b, settings.ChartX, settings.BaseY, axisStation, p.Za, settings.AxisGround, "Baca");
                    // The downstream label sits one pipe length further along the axis and shows
                    // the pipe's own Zb.
                    DrawPipeStationLabel(t, b, settings.ChartX, settings.BaseY, axisStation + p.Length, p.Zb, settings.AxisGround, "Sonraki baca");
                    DrawProfileVertexLabel(t, b, p, settings.ChartX, settings.BaseY,
                        settings.VerticalScale, hRatio, firstGround, compareGround);
                    double criticalInvert = CriticalInvert(settings.CriticalDepth - firstGround + settings.AxisGround);
                    // A vertical line and a 0.35-radius marker are drawn only when
                    // ComparisonAtStart is set and the computed critical level lies above the
                    // shifted end ground. The marker colour index is 2 when Za is below that
                    // ground, and 1 otherwise.
                    if (settings.ComparisonAtStart && criticalInvert > endGround)
                    {
                        double x = settings.ChartX + (along + p.Length) * hRatio;
                        DrawProfileLine(t, b, x, settings.BaseY + compareGround * settings.VerticalScale, x, settings.BaseY + criticalInvert * settings.VerticalScale, 1);
                        Circle marker = new Circle(new Point3d(x, settings.BaseY + criticalInvert * settings.VerticalScale, 0), Vector3d.ZAxis, .35); marker.Layer = "0"; marker.ColorIndex = p.Za < endGround ? 2 : 1; Add(t, b, marker, CommandLayer(t, "0", 1));
                    }
                    // along advances only after all drawing for this pipe, so each pipe starts
                    // where the previous one ended.
                    along += p.Length;
                }
                Line last = (Line)t.GetObject(ProfileAxis(t, b, route[route.Count - 1].B, along, settings.ChartX, settings.BaseY), OpenMode.ForWrite);
                // The final axis end is set to ChartX plus MaxLength(route), the same width used
                // for the paper.
                last.EndPoint = new Point3d(settings.ChartX + MaxLength(route), settings.BaseY, 0);
                double lastInvert = (m.Nodes.FirstOrDefault(x => x.Key == route[route.Count - 1].B)?.Invert ?? route[route.Count - 1].Zb) - settings.BaseInvert;
                Line final = (Line)t.GetObject(PPipe(t, b, route[route.Count - 1].B, previousX, previousZ, settings.ChartX, settings.BaseY, settings.VerticalScale, hRatio), OpenMode.ForWrite);
                // The last pipe line ends at the final station and at the last manhole's invert,
                // falling back to Zb.
                final.UpgradeOpen(); final.EndPoint = new Point3d(settings.ChartX + along * hRatio, settings.BaseY + lastInvert * settings.VerticalScale, 0);
                DrawVerticalTicks(t, b, settings.ChartX, settings.BaseY, settings.VerticalScale, Math.Max(route.Count * 10.0, hRatio));
            });
        }
        [CommandMethod("SBYENILE")]
        public void Update()
        {
            if (!RequireLicense())
                return;
            // The same refresh that SBTEST calls after each committed transaction.
            Refresh(Doc);
        }
        [CommandMethod("SBORNEK")]
        public void Example()
        {
            if (!RequireLicense())
                return;
            // Builds a fixed test network of four manholes and three pipes in an empty drawing.
            Run((t, b, m) =>
            {
                // Throwing inside Run aborts the whole example when any manhole already exists.
                if (m.Nodes.Count > 0) throw new System.Exception("Örnek için şebeke içermeyen boş çizim kullanın.");
                // Every manhole has depth 2. Pipe ANA1 falls 100 → 99 → 98 over two 50 m runs, a
                // 2% slope each. Side branch YAN1 drops from 100 to 99.2 over 40 m into the middle
                // manhole, also 2%.
                Node n0 = NewNode(t, b, m, new Point3d(0, 0, 0), 102, 2), n1 = NewNode(t, b, m, new Point3d(50, 0, 0), 101, 2), n2 = NewNode(t, b, m, new Point3d(100, 0, 0), 100, 2), n3 = NewNode(t, b, m, new Point3d(50, 40, 0), 102, 2);
                NewPipe(t, b, m, n0, n1, 300, "ANA1", 100, 99); NewPipe(t, b, m, n1, n2, 300, "ANA1", 99, 98); NewPipe(t, b, m, n3, n1, 250, "YAN1", 100, 99.2);
                // A data point on layer SB_VERI carries an "R" record for route ANA1.
                var marker = new DBPoint(new Point3d(0, -160, 0)); Add(t, b, marker, "SB_VERI"); Put(marker, "R", "ANA1", "95", "5");
            });
            // Zoom extents is queued to run after this command finishes.
            Doc.SendStringToExecute("_.ZOOM _E ", true, false, false);
        }
        [CommandMethod("SBTEST")]
        public void Test()
        {
            // Results build up in r. Any exception adds a single FAIL line with its details, and
            // the remaining checks are skipped.
            if(!RequireLicense()) return; var r=new List<string>(); var doc=Doc;
            try{
                using(var t=doc.Database.TransactionManager.StartTransaction()){
                    // Expects exactly the SBORNEK network (4 manholes, 3 pipes).
                    var m=Read(t,doc.Database); if(m.Nodes.Count!=4||m.Pipes.Count!=3) throw new System.Exception("Önce boş çizimde SBORNEK çalıştırın.");
                    // The circle is moved directly, not through SBTASI. After the commit, Refresh
                    // is expected to bring the connected pipe ends to the new centre.
                    var node=m.Nodes.First(n=>n.Name=="B-02"); ((Circle)t.GetObject(node.Id,OpenMode.ForWrite)).Center=new Point3d(55,5,0); t.Commit();
                } Refresh(doc);
                using(var t=doc.Database.TransactionManager.StartTransaction()){
                    var m=Read(t,doc.Database); var node=m.Nodes.First(n=>n.Name=="B-02"); var enabled=m.Pipes.Where(p=>p.Route!="UNMATCHED_PIPES"&&(p.A==node.Key||p.B==node.Key));
                    // Each connected pipe must lie on the manhole centre when extended (tolerance
                    // 1e-8), and its matching end must be within 3 units of it.
                    foreach(var p in enabled){var ln=(Line)t.GetObject(p.Id,OpenMode.ForRead); var end=(p.A==node.Key?ln.StartPoint:ln.EndPoint); if(ln.GetClosestPointTo(node.P,true).DistanceTo(node.P)>1e-8||end.DistanceTo(node.P)>3) throw new System.Exception("Baca taşıma bağlantısı güncellenmedi.");}
                    r.Add("PASS: Baca tasima -> bagli uc borunun geometrisi guncellendi.");
                    // Finds the first line whose data has three fields with "PIPE" second. Such a
                    // line must already exist, or the test fails.
                    Line profilePipe=Space(t,doc.Database).Cast<ObjectId>().Select(oid=>t.GetObject(oid,OpenMode.ForRead) as Line).FirstOrDefault(line=>line!=null&&Data(line)!=null&&Data(line).Length==3&&Data(line)[1]=="PIPE");
                    if(profilePipe==null) throw new System.Exception("Profil borusu bulunamadı.");
                    Pipe resolved=ResolvePipe(t,m,profilePipe.ObjectId);
                    if(resolved==null) throw new System.Exception("Profil-plan kimlik bağı yok.");
                    // This Za of 100.25 is what the last block checks after the refresh.
                    resolved.Za=100.25; SavePipe(t,resolved);
                    r.Add("PASS: Profil borusu plan borusuna cozuldu ve kotu kaydedildi.");
                    t.Commit();
                } Refresh(doc);
                using(var t=doc.Database.TransactionManager.StartTransaction()){
                    var m=Read(t,doc.Database); var space=Space(t,doc.Database); var pipe=m.Pipes.First(x=>x.Route=="ANA1");
                    Node from=m.Nodes.First(n=>n.Key==pipe.A), to=m.Nodes.First(n=>n.Key==pipe.B);
                    double ground=(from.Ground+to.Ground)/2, invert=(pipe.Za+pipe.Zb)/2;
                    // Splits the first ANA1 pipe at its midpoint, using the mean ground and mean
                    // end elevation of the pipe.
                    Node mid=NewNode(t,space,m,from.P+(to.P-from.P)*0.5,ground,ground-invert);
                    ((Entity)t.GetObject(pipe.Id,OpenMode.ForWrite)).Erase(); m.Pipes.Remove(pipe);
                    Pipe upper=NewPipe(t,space,m,from,mid,pipe.Diameter,pipe.Route,pipe.Za,invert), lower=NewPipe(t,space,m,mid,to,pipe.Diameter,pipe.Route,invert,pipe.Zb);
                    // N is copied to both halves. The start lock goes to the upper pipe and the
                    // end lock to the lower one.
                    upper.N=lower.N=pipe.N; upper.LockA=pipe.LockA; lower.LockB=pipe.LockB;
                    // Basin assignments of the removed pipe are moved to the two new pipes.
                    SavePipe(t,upper); SavePipe(t,lower); TransferBasins(t,m,pipe,upper,lower);
                    var route=Ordered(m.Pipes.Where(x=>x.Route=="ANA1").ToList());
                    // After the split, Ordered must give three ANA1 pipes that chain end to start.
                    if(route.Count!=3||route[0].B!=route[1].A||route[1].B!=route[2].A) throw new System.Exception("Bölme sonrası güzergâh sırası hatalı.");
                    r.Add("PASS: Araya baca ekleme ve profil baglanti sirasi.");
                    t.Commit();
                } Refresh(doc);
                using(var t=doc.Database.TransactionManager.StartTransaction()){
                    var m=Read(t,doc.Database);
                    // The network must now hold 5 manholes and 4 pipes: the example plus one
                    // split.
                    if(m.Nodes.Count!=5||m.Pipes.Count!=4) throw new System.Exception("Son eleman sayısı yanlış.");
                    if(!m.Pipes.Any(p=>Math.Abs(p.Za-100.25)<1e-8)) throw new System.Exception("Düzenlenen kot korunmadı.");
                    r.Add("PASS: Yenileme sonrasi 5 baca, 4 boru ve duzenlenen kot korundu.");
                }
                r.Add("Hidrolik ve kurum uygunlugu bu testin kapsami disindadir.");
            }catch(System.Exception e){r.Add("FAIL: "+e);}
            // The results file is written next to the plugin assembly, overwriting any earlier
            // run, and the same lines are printed to the command line.
            string folder=Path.GetDirectoryName(typeof(Plugin).Assembly.Location);
            File.WriteAllLines(Path.Combine(folder,"test-sonuclari.txt"),r,Encoding.UTF8);doc.Editor.WriteMessage("\n"+string.Join("\n",r));
        }
        /// <summary>
        /// Reports structural problems only: duplicated manhole keys, pipes with a missing end
        /// manhole, and pipes that do not fall from start to end.
        /// </summary>
        [CommandMethod("SBKONTROL")]
        public void Check()
        {
            if (!RequireLicense())
                return;
            Run((t, _, m) =>
            {
                int issues = 0;
                // More than one circle with the same key shows up here, which the message links to
                // copying circles.
                foreach (var group in m.Nodes.GroupBy(n => n.Key).Where(g => g.Count() > 1))
                {
                    Doc.Editor.WriteMessage("\nKopyalanmış baca kimliği: " + group.First().Name + ". COPY yerine şebeke komutlarını kullanın."); issues++;
                }
                foreach (Pipe p in m.Pipes)
                {
                    Node
                        from = m.Nodes.FirstOrDefault(n => n.Key == p.A),
                        to = m.Nodes.FirstOrDefault(n => n.Key == p.B);
                    if (from == null || to == null)
                    {
                        issues++; Doc.Editor.WriteMessage("\n" + p.Route + ": eksik baca bağlantısı.");
                    }
                    else if (p.Za <= p.Zb)
                    {
                        // Reached only when both manholes exist. Za ≤ Zb is flagged, so equal ends
                        // such as 99 and 99 count as zero slope.
                        issues++; Doc.Editor.WriteMessage("\n" + p.Route + ": sıfır/ters eğim.");
                    }
                }
                Doc.Editor.WriteMessage("\n" + m.Nodes.Count + " baca, " + m.Pipes.Count + " boru; " + issues + " uyarı. Bu kontrol hidrolik/kurum uygunluk hesabı değildir.");
            });
        }
        /// <summary>
        /// Returns the lowest unused number, so gaps are reused: with B001 and B003 present, it
        /// returns B002. Numbers pad to three digits, and from 1000 they simply grow longer.
        /// </summary>
        static string NextName(Model m)
        {
            int i = 1;
            while (m.Nodes.Any(n => n.Name == "B" + i.ToString("000"))) i++;
            return "B" + i.ToString("000");
        }
        static void ReadBasin(Model m, Entity e, string[] data)
        {
            // Only "H" records on polylines with at least nine fields are read. Anything else is
            // ignored without an error.
            if (data[0] != "H" || !(e is Polyline) || data.Length < 9) return;
            Polyline outline = (Polyline)e;
            // Area is the polyline's enclosed area in squared drawing units, or 0 for an open
            // outline. Fields 4–7 are parsed with Num, and the assigned pipes come from
            // ReadBasinPipes.
            m.Basins.Add(new Basin { Id = e.ObjectId, Input = new BasinInput { Id = data[1], Name = data[2], Kind = data[3], AreaM2 = outline.Closed ? outline.Area : 0, DirectLs = Num(data[4]), Runoff = Num(data[5]), IntensityMmH = Num(data[6]), DurationMin = Num(data[7]), Pipes = ReadBasinPipes(e, data) } });
        }
    }
}
