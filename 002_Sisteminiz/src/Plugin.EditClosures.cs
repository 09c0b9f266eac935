/*
 * Edits the sewer and storm network drawing from interactive commands: pick a node, pipe, basin
 * boundary or callout, prompt for values or show a dialog, then write the changes back through
 * SaveNode, SavePipe or SaveBasin inside the caller's transaction. Most edit classes take a
 * Transaction, the space record and an already read Model, and change the Node, Pipe or Basin
 * objects in that model in place before saving them. The small nested classes hold one captured
 * value, such as a pipe, node, id or node dictionary, and supply the predicates, lookups and
 * coordinate helpers used by LINQ queries and profile layout.
 */
using Gssoft.Gscad.ApplicationServices;
using Gssoft.Gscad.Colors;
using Gssoft.Gscad.DatabaseServices;
using Gssoft.Gscad.EditorInput;
using Gssoft.Gscad.Geometry;
using Gssoft.Gscad.Runtime;
using System;
using System.Collections.Generic;
using System.IO.Compression;
using System.Linq;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Exception = System.Exception;
namespace Sebeke
{
    public partial class Plugin : IExtensionApplication
    {
        private sealed partial class ProfileStartScope
        {
            /// <summary>
            /// The picked entity id that is matched against Pipe.Id; the placement command is tied
            /// to that pipe's route.
            /// </summary>
            public ObjectId id;
            public void PlaceProfileStart(Transaction t, BlockTableRecord b, Model m)
            {
                // A pick that is not a model pipe, or a cancelled point prompt, ends the command
                // quietly without adding anything.
                Pipe p = m.Pipes.FirstOrDefault(x => x.Id == id);
                if (p == null) return;
                PromptPointResult start = Doc.Editor.GetPoint("\nProfil yerleşim başlangıcı: ");
                if (start.Status != PromptStatus.OK) return;
                // The default reference level comes from Standards.Datum over the downstream
                // inverts (Zb) of every pipe on the same route. The two scale answers are
                // denominators, so 100 means 1/100.
                double datum = Ask("Referans kotu", Standards.Datum(m.Pipes.Where(q => q.Route == p.Route).Select(q => q.Zb))), vertical = Ask("Düşey ölçek paydası (1/100 için 100)", 100), horizontal = Ask("Yatay ölçek paydası (1/1000 için 1000)", 1000);
                // This check runs after all three prompts and before the marker is created, so a
                // zero or negative scale adds nothing to the drawing.
                if (vertical <= 0 || horizontal <= 0) throw new Exception("Büyütme pozitif olmalı.");
                DBPoint marker = new DBPoint(new Point3d(start.Value.X, start.Value.Y, 0));
                Add(t, b, marker, "SB_VERI");
                // The stored factors are 500 divided by each denominator: vertical 100 gives 5 and
                // horizontal 1000 gives 0.5. This matches the "95", "5", ".5" marker that the test
                // command writes for route TEST-01.
                Put(marker, "R", p.Route, F(datum), F(500 / vertical), F(500 / horizontal));
            }
        }
        private sealed class LineReader
        {
            public Transaction t;
            public Line GetLine(ObjectId id) => t.GetObject(id, OpenMode.ForRead) as Line;
        }
        private sealed class NodePipeFilter
        {
            public LineReader reader;
            public Node n;
            /// <summary>
            /// A pipe touches the node when either endpoint key equals the node key. Direction is
            /// ignored.
            /// </summary>
            public bool Touches(Pipe p) => p.A == n.Key || p.B == n.Key;
        }
        private sealed class PipeEndsFilter
        {
            public Pipe p;
            public bool IsStart(Node x) => x.Key == p.A;
            public bool IsEnd(Node x) => x.Key == p.B;
        }
        private sealed class PipeEndsLookup
        {
            public Pipe p;
            public bool IsStart(Node n) => n.Key == p.A;
            public bool IsEnd(Node n) => n.Key == p.B;
        }
        private sealed class GeneratedNameFilter
        {
            public int i;
            /// <summary>
            /// Generated names are "B" plus the index padded to three digits, so i = 7 matches
            /// "B007" and i = 123 matches "B123".
            /// </summary>
            public bool Matches(Node n) => n.Name == "B" + i.ToString("000");
        }
        private sealed class OldPipeFilter
        {
            public Pipe old;
            /// <summary>
            /// Finds basins whose assigned pipe key list still contains the old pipe's key.
            /// </summary>
            public bool UsesOldPipe(Basin h) => h.Input.Pipes.Contains(old.Key);
            public bool IsOldKey(string k) => k == old.Key;
        }
        private sealed class PipeNodeMatcher
        {
            public Pipe p;
            public bool IsStart(Node x) => x.Key == p.A;
            public bool IsEnd(Node x) => x.Key == p.B;
        }
        private sealed class MainPipeFilter
        {
            public Pipe main;
            public bool IsMain(EdgeResult r) => r.Pipe.Id == main.Key;
        }
        private sealed class LineFetcher
        {
            public Transaction t;
            public Line GetLine(ObjectId id) => t.GetObject(id, OpenMode.ForRead) as Line;
        }
        private sealed class CollinearPipeFilter
        {
            public LineFetcher fetcher;
            public Model m;
            public Node n;
            public bool Touches(Pipe p) => p.A == n.Key || p.B == n.Key;
            /// <summary>
            /// A pipe counts as collinear when both endpoints of its drawn line lie on the infinite
            /// line through its two node points, within a cross-product tolerance of 1e-8. Each
            /// endpoint must also lie closer to its own node than Length(m, p).
            /// </summary>
            public bool IsCollinear(Pipe p)
            {
                Line l = (Line)fetcher.t.GetObject(p.Id, OpenMode.ForRead);
                // First throws if either end key has no node in the model, so the pipe must
                // reference existing nodes.
                Point3d a = m.Nodes.First(v => v.Key == p.A).P, b = m.Nodes.First(v => v.Key == p.B).P;
                Vector3d axis = (b - a).GetNormal();
                return (l.StartPoint - a).CrossProduct(axis).Length < 1e-8 && (l.EndPoint - a).CrossProduct(axis).Length < 1e-8
                && l.StartPoint.DistanceTo(a) < Length(m, p) && l.EndPoint.DistanceTo(b) < Length(m, p);
            }
        }
        private sealed class PropertiesEditor
        {
            public PromptEntityResult pick;
            public void Edit(Transaction t, BlockTableRecord b, Model m)
            {
                // A picked node takes precedence. The pipe branch runs only when no node has that
                // id, and anything else throws.
                Node n = m.Nodes.FirstOrDefault(x => x.Id == pick.ObjectId);
                Pipe p = ResolvePipe(t, m, pick.ObjectId);
                if (n != null)
                {
                    // The depth field shows ground minus invert. It is recomputed whenever the
                    // ground value changes, so the dialog shows the depth before it is accepted.
                    using (Fields f = new Fields("Baca özellikleri — " + n.Name)) { var name = f.String("Baca numarası", n.Name); var ground = f.Number("Zemin kotu (m)", n.Ground, -10000, 100000, 3); var auto = f.Flag("Kapak kotunu araziden güncelle", n.GroundAuto); var inv = f.Number("Referans taban kotu (m)", n.Invert, -10000, 100000, 3); var dep = DepthField(f, "↕ Baca derinliği (m)", () => ground.Value, inv); ground.ValueChanged += (s, e) => dep.Value = ground.Value - inv.Value; f.Add("Bağlı uç kotları", new Label { Text = "Kilitli uçlar korunur; diğerleri kot farkıyla ötelenir.", AutoSize = true }); if (ShowBrandedDialog(f) != DialogResult.OK) return;
                    // The new number must be non-empty and not used by any other node; names are
                    // compared after trimming. The invert change is carried to connected pipe ends
                    // unless they are locked. For example, invert 100.00 to 100.50 gives shift
                    // 0.50, so an unlocked Za of 100.20 becomes 100.70 while a locked end keeps
                    // its value.
                    if (string.IsNullOrWhiteSpace(name.Text) || m.Nodes.Any(x => x.Key != n.Key && x.Name == name.Text.Trim())) throw new Exception("Baca numarası boş veya kullanımda."); var shift = (double)inv.Value - n.Invert; n.Name = name.Text.Trim(); n.GroundAuto = auto.Checked; n.GroundStatus = auto.Checked ? "Yenilenecek" : "Manuel"; n.Ground = (double)ground.Value; n.Invert = (double)inv.Value; SaveNode(t, n); foreach (var q in m.Pipes.Where(x => x.A == n.Key || x.B == n.Key)) { if (q.A == n.Key && !q.LockA) q.Za += shift; if (q.B == n.Key && !q.LockB) q.Zb += shift; SavePipe(t, q); } }
                }
                else if (p != null) { using (Fields f = new Fields("Boru özellikleri — " + p.Route)) { var route = f.String("Hat / kol adı", p.Route); var dia = f.Number("İç çap (mm)", p.Diameter, 1, 20000, 1); var pipeType = f.String("Boru tipi (ör. BB)", p.Material); var manning = f.Number("Manning n (kullanıcı girdisi)", p.N, 0.001, 1, 4); var za = f.Number("Menba taban kotu (m)", p.Za, -10000, 100000, 3); var zb = f.Number("Mansap taban kotu (m)", p.Zb, -10000, 100000, 3); DepthField(f, "↕ Menba derinliği (m)", () => (decimal)m.Nodes.First(v => v.Key == p.A).Ground, za); DepthField(f, "↕ Mansap derinliği (m)", () => (decimal)m.Nodes.First(v => v.Key == p.B).Ground, zb); var la = f.Flag("Menba kotunu kilitle", p.LockA); var lb = f.Flag("Mansap kotunu kilitle", p.LockB); za.Enabled = !la.Checked; zb.Enabled = !lb.Checked; la.CheckedChanged += (s, e) => za.Enabled = !la.Checked; lb.CheckedChanged += (s, e) => zb.Enabled = !lb.Checked; if (ShowBrandedDialog(f) != DialogResult.OK) return; if (string.IsNullOrWhiteSpace(route.Text)) throw new Exception("Hat adı boş olamaz."); p.Material = pipeType.Text.Trim(); p.Route = route.Text.Trim(); if (!p.LockDiameter) p.Diameter = (double)dia.Value; p.N = (double)manning.Value; if (!p.LockA || !la.Checked) p.Za = (double)za.Value; if (!p.LockB || !lb.Checked) p.Zb = (double)zb.Value; p.LockA = la.Checked; p.LockB = lb.Checked; SavePipe(t, p); } }
                else throw new Exception("Bir şebeke elemanı seçin.");
            }
        }
        private sealed class ReverseCommand
        {
            public ObjectId id;
            /// <summary>
            /// Reverses flow direction either for one pipe or for every pipe on its route, chosen
            /// by keyword.
            /// </summary>
            public void Reverse(Transaction t, BlockTableRecord b, Model m)
            {
                Pipe p = ResolvePipe(t, m, id);
                if (p == null) return;
                PromptKeywordOptions options = new PromptKeywordOptions(
    "\nKapsam [Hat/Boru] <Hat>: ");
                options.Keywords.Add("Hat");
                options.Keywords.Add("Boru");
                options.Keywords.Default = "Hat";
                // With AllowNone, pressing Enter does not cancel. Its result is not "Boru", so
                // like "Hat" it reverses the whole route. Only Cancel aborts.
                options.AllowNone = true;
                PromptResult r = Doc.Editor.GetKeywords(options);
                if (r.Status == PromptStatus.Cancel) return;
                // "Boru" restricts the change to the picked pipe's key; any other accepted result
                // selects all pipes sharing its Route.
                foreach (Pipe pipe in m.Pipes.Where(x => r.StringResult ==
    "Boru" ? x.Key == p.Key : x.Route == p.Route))
                {
                    // End keys, inverts and locks are swapped together, so each physical end keeps
                    // its elevation and lock state after its role changes.
                    var oldA = pipe.A;
                    pipe.A = pipe.B;
                    pipe.B = oldA;
                    var oldZ = pipe.Za;
                    pipe.Za = pipe.Zb;
                    pipe.Zb = oldZ;
                    bool oldLock = pipe.LockA;
                    pipe.LockA = pipe.LockB;
                    pipe.LockB = oldLock;
                    SavePipe(t, pipe);
                }
            }
        }
        private sealed class BasinEditor
        {
            public ObjectId id;
            public void Edit(Transaction t, BlockTableRecord b, Model m)
            {
                // The boundary must pass ValidateBoundary before any dialog. An unknown polyline
                // gets a new Basin named "H" plus the current basin count plus one, so with two
                // basins it becomes "H3".
                Polyline boundary = (Polyline)t.GetObject(id, OpenMode.ForRead); ValidateBoundary(boundary); Basin basin = m.Basins.FirstOrDefault(candidate => candidate.Id == id) ?? new Basin { Id = id, Input = new BasinInput { Id = Guid.NewGuid().ToString("N"), Name = "H" + (m.Basins.Count + 1), AreaM2 = boundary.Area } }; BasinInput input = basin.Input;
                // The system combo is set from the drawing's active system ("YS" selects rain) and
                // is disabled. The enabled state of the fields therefore follows that fixed
                // choice. When a RAIN setting exists, intensity comes from the IDF table and is
                // disabled, and the duration field is relabelled as inlet time.
                bool timedRain = Setting(t, "RAIN") != null; using (Fields f = new Fields("Havza özellikleri")) { f.Height = 650; var name = f.String("Havza adı", input.Name); var kind = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList }; kind.Items.AddRange(new object[] { "Atıksu — doğrudan debi", "Yağmursuyu — proje yağış yöntemi" }); kind.SelectedIndex = Active(t, Doc.Database) == "YS" ? 1 : 0; kind.Enabled = false; f.Add("Sistem / yöntem", kind); f.Add("Sınır alanı (m²)", new Label { Text = boundary.Area.ToString("N2") }); var flow = f.Number("Atıksu toplam debisi (L/s)", input.DirectLs, 0, 1e7, 3); var runoff = f.Number("Yağmursuyu akış katsayısı C", input.Runoff, 0, 1, 3); var intensity = f.Number("Sabit yağış şiddeti (mm/h)", input.IntensityMmH, .001, 100000, 3); var duration = f.Number(timedRain ? "Yüzeysel giriş süresi (dakika)" : "Senaryo süresi (dakika)", input.DurationMin, .001, 100000, 2); Action enabled = () => { flow.Enabled = kind.SelectedIndex == 0; runoff.Enabled = duration.Enabled = kind.SelectedIndex == 1; intensity.Enabled = kind.SelectedIndex == 1 && !timedRain; }; kind.SelectedIndexChanged += (s, e) => enabled(); enabled(); f.Add("Hesap sınırı", new Label { Text = timedRain ? "IDF proje tablosundan alınır. Süre alanı bu havzanın yüzeysel giriş süresidir." : "Sabit yağış: aynı şiddet ve süre. Süreye bağlı yöntem için SBYAGIS.", AutoSize = true });
                    if (ShowBrandedDialog(f) != DialogResult.OK) return;
                    if (string.IsNullOrWhiteSpace(name.Text)) throw new Exception("Havza adı boş olamaz.");
                    // The area is always refreshed from the current boundary, so reshaping the
                    // polyline and editing again updates AreaM2.
                    input.Name = name.Text.Trim(); input.Kind = kind.SelectedIndex == 1 ? "Yagmur" : "Atiksu"; input.AreaM2 = boundary.Area; input.DirectLs = (double)flow.Value; input.Runoff = (double)runoff.Value; input.IntensityMmH = (double)intensity.Value; input.DurationMin = (double)duration.Value; SaveBasin(t, basin); Doc.Editor.WriteMessage("\nHavza kaydedildi. Boru ataması: SBATAMA."); }
            }
        }
        private sealed class BasinAssignment
        {
            public ObjectId id;
            public void Assign(Transaction t, BlockTableRecord b, Model m)
            {
                // The basin must already exist for the picked boundary. Only LINE entities can be
                // selected. Picks that resolve to no pipe are skipped and duplicate keys are added
                // once. The resulting list replaces the previous assignment rather than merging
                // with it.
                Basin basin = m.Basins.FirstOrDefault(h => h.Id == id) ?? throw new Exception("Önce SBHAVZA ile havza tanımlayın."); PromptSelectionResult selection = Doc.Editor.GetSelection(new PromptSelectionOptions { MessageForAdding = "\nDebi dağıtılacak boruları seçin (önceki atama değiştirilir): " }, new SelectionFilter(new[] { new TypedValue((int)DxfCode.Start, "LINE") })); if (selection.Status != PromptStatus.OK) return; List<String> keys = new List<string>(); foreach (ObjectId picked in selection.Value.GetObjectIds()) { Pipe p = ResolvePipe(t, m, picked); if (p != null && !keys.Contains(p.Key)) keys.Add(p.Key); } if (keys.Count == 0) throw new Exception("Şebeke borusu seçilmedi."); basin.Input.Pipes = keys; SaveBasin(t, basin); Doc.Editor.WriteMessage("\n" + keys.Count + " boruya uzunluk oranında atama kaydedildi.");
            }
        }
        private sealed class EdgeInputBuilder
        {
            public Dictionary<string, Node> nodes;
            /// <summary>
            /// Length is the straight distance between the two node points. It falls back to 0 when
            /// either end key is missing from the dictionary.
            /// </summary>
            public EdgeInput Build(Pipe p) => new EdgeInput { Id = p.Key, From = p.A, To = p.B, Route = p.Route, Length = nodes.ContainsKey(p.A) && nodes.ContainsKey(p.B) ? nodes[p.A].P.DistanceTo(nodes[p.B].P) : 0, DiameterMm = p.Diameter, UpInvert = p.Za, DownInvert = p.Zb, Roughness = p.N };
        }
        private sealed class EdgeEndsFilter
        {
            public EdgeInput e;
            public bool IsFrom(Node n) => n.Key == e.From;
            public bool IsTo(Node n) => n.Key == e.To;
        }
        private sealed class EdgeLengthBuilder
        {
            public Dictionary<string, Node> nodes;
            /// <summary>
            /// Unlike EdgeInputBuilder, a missing end node gives NaN length, and no diameter,
            /// inverts or roughness are copied.
            /// </summary>
            public EdgeInput Build(Pipe p) => new EdgeInput { Id = p.Key, From = p.A, To = p.B, Route = p.Route, Length = nodes.ContainsKey(p.A) && nodes.ContainsKey(p.B) ? nodes[p.A].P.DistanceTo(nodes[p.B].P) : double.NaN };
        }
        private sealed class ProfileLayout
        {
            public Point3d origin;
            public Dictionary<string, Node> nodes;
            /// <summary>
            /// Call this before PipeLength: PipeLength indexes the dictionary directly and throws
            /// for a pipe whose end node is absent.
            /// </summary>
            public bool IsDetached(Pipe p) => !nodes.ContainsKey(p.A) || !nodes.ContainsKey(p.B);
            public Point3d At(double xx, double yy) => origin + new Vector3d(xx, yy, 0);
            public double PipeLength(Pipe p) => nodes[p.A].P.DistanceTo(nodes[p.B].P);
        }
        private sealed class ProfileNodeScope
        {
            public List<Pipe> route;
            public Node n;
            public double xx;
            public Point3d origin;
            /// <summary>
            /// Profile coordinates are relative to the origin, offset by the node's running
            /// chainage xx plus dx. For example, with xx = 50 and dx = 2, the point is origin +
            /// (52, y).
            /// </summary>
            public Point3d At(double dx, double y) => origin + new Vector3d(xx + dx, y, 0);
            public bool Touches(Pipe p) => p.A == n.Key || p.B == n.Key;
            /// <summary>
            /// Gives the pipe's invert at this node: Za when the node is the pipe's start,
            /// otherwise Zb.
            /// </summary>
            public double InvertAt(Pipe p) => p.A == n.Key ? p.Za : p.Zb;
            /// <summary>
            /// A side inflow is a pipe that ends at this node but is not part of the profiled route
            /// list.
            /// </summary>
            public bool IsSideInflow(Pipe p) => p.B == n.Key && !route.Contains(p);
        }
        private sealed class RouteStartFilter
        {
            public ProfileNodeScope scope;
            public Pipe p;
            public bool IsStart(Node v) => v.Key == p.A;
        }
        private sealed class CalloutMover
        {
            public PromptEntityResult r;
            /// <summary>
            /// Accepts either the node itself or a callout circle whose data reads CALLOUT followed
            /// by a node key. The label position is stored as an offset from the node point: node
            /// at (10, 20) and pick (13, 25) give LabelX 3 and LabelY 5.
            /// </summary>
            public void Move(Transaction t, BlockTableRecord b, Model m) { Node n = m.Nodes.FirstOrDefault(a => a.Id == r.ObjectId); if (n == null) { string[] data = Data((Entity)t.GetObject(r.ObjectId, OpenMode.ForRead)); if (data != null && data.Length >= 3 && data[1] == "CALLOUT") n = m.Nodes.FirstOrDefault(a => a.Key == data[2]); } if (n == null) throw new Exception("Baca gövdesi / numara dairesi seçilmeli."); var p = Doc.Editor.GetPoint("\nNumara dairesinin yeni merkezi: "); if (p.Status != PromptStatus.OK) return; n.LabelX = p.Value.X - n.P.X; n.LabelY = p.Value.Y - n.P.Y; SaveNode(t, n); }
        }
        private sealed partial class ObjectScope
        {
            public ObjectId id;
        }
    }
}
