using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using Gssoft.Gscad.ApplicationServices;
using Gssoft.Gscad.DatabaseServices;
using Gssoft.Gscad.EditorInput;
using Gssoft.Gscad.Geometry;
using Gssoft.Gscad.Runtime;
using Exception = System.Exception;

namespace Sebeke
{
    // Routes, selections, labels and revisions: what the editing commands share (SBHATAYAR, SBSIL, SBKROKI, SBSECIMPANEL, SBETIKET, SBARSIV ...).
    public partial class Plugin : IExtensionApplication
    {
        /// <summary>
        /// Defaults the route form offers next time, kept across commands. renderingIski is true
        /// only while RenderIski draws the reference body.
        /// </summary>
        static string LastRouteName, LastRoutePrefix; static bool LastRouteReverse; static bool renderingIski;
        /// <summary>
        /// Returns an empty string for null data or an out-of-range index, never throwing.
        /// </summary>
        static string Get(string[] d, int i) { return d != null && i >= 0 && i < d.Length ? d[i] : ""; }
        // Each pipe's plan ends, as Read finds them.
        static void ReadRouteFields(Model m, Dictionary<string, Node> nodes)
        {
            // A pipe whose end manhole is missing keeps its previous coordinates.
            foreach (var p in m.Pipes) if (nodes.ContainsKey(p.A) && nodes.ContainsKey(p.B)) { p.Xa = nodes[p.A].P.X; p.Ya = nodes[p.A].P.Y; p.Xb = nodes[p.B].P.X; p.Yb = nodes[p.B].P.Y; }
        }
        // The route of a picked plan / profile pipe or pipe label; its name and prefix (the name before its last '-') become the route form's defaults.
        static string ResolveRoute(Transaction t, Model m, ObjectId id)
        {
            Pipe p = ResolvePipe(t, m, id); if (p == null) return null;
            // "A-B-3" gives prefix "A-B". A name with no dash, or only a leading one, is its own
            // prefix. The reverse flag resets on each pick.
            int dash = p.Route.LastIndexOf('-'); LastRouteName = p.Route; LastRoutePrefix = dash > 0 ? p.Route.Substring(0, dash) : p.Route; LastRouteReverse = false; return p.Route;
        }
        static bool ConfirmManual(string message, string action)
        {
            using (var f = new Fields(action)) { f.Add("Onay", new Label { Text = message, AutoSize = true }); return ShowBrandedDialog(f) == DialogResult.OK; }
        }
        // SBHATAYAR's form: the route's new name (empty: the next free name with the prefix), type and flow direction; its profiles and hidden / named state follow the name.
        static void SetRouteSettings(Transaction t, Model m, string route, string name, string prefix, bool reverse)
        {
            // Matching is by Norm. The route needs at least one pipe, since pipes[0] sets the type
            // default.
            var pipes = m.Pipes.Where(p => Norm(p.Route) == Norm(route)).ToList();
            using (var f = new Fields("Hat adı ve türü — " + route))
            {
                var nameBox = f.String("Yeni hat adı", name); var pre = f.String("Hat ön eki", prefix); var rev = f.Flag("Akış yönünü ters çevir", reverse);
                var role = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList }; role.Items.AddRange(new object[] { "Ana", "Yan" }); role.SelectedItem = pipes[0].Role == "Yan" ? "Yan" : "Ana"; f.Add("Hat türü", role);
                if (ShowBrandedDialog(f) != DialogResult.OK) return;
                LastRoutePrefix = pre.Text.Trim(); LastRouteReverse = rev.Checked; LastRouteName = nameBox.Text.Trim() == "" ? NumberedName(m.Pipes.Select(p => p.Route), LastRoutePrefix) : nameBox.Text.Trim();
                // Refused only when another route already uses the name; a change Norm ignores is
                // allowed. Nothing is written before this check.
                if (Norm(LastRouteName) != Norm(route) && m.Pipes.Any(p => Norm(p.Route) == Norm(LastRouteName))) throw new Exception("Bu hat adı zaten kullanılıyor.");
                // The map covers every current route, so the hidden and named records keep only
                // routes that still have pipes.
                RenameRouteState(t, m.Pipes.Select(p => p.Route).Distinct().ToDictionary(r => r, r => Norm(r) == Norm(route) ? LastRouteName : r));
                RenameMarkers(t, m, new[] { route }, LastRouteName);
                foreach (var p in pipes)
                {
                    p.Route = LastRouteName; p.Role = (string)role.SelectedItem;
                    // Ends swap together with their invert levels and locks: flow reverses while
                    // each physical end keeps its level and lock.
                    if (rev.Checked) { string oldA = p.A; p.A = p.B; p.B = oldA; double oldZ = p.Za; p.Za = p.Zb; p.Zb = oldZ; bool oldLock = p.LockA; p.LockA = p.LockB; p.LockB = oldLock; }
                    SavePipe(t, p);
                }
            }
        }
        static double RequiredDouble(string label) { return RequiredDouble(label, true); }
        static double RequiredPositiveDouble(string label) { return RequiredDouble(label, false); }
        /// <summary>
        /// signed allows negative and zero; the positive variant refuses both. Cancelling throws
        /// OperationCanceledException.
        /// </summary>
        static double RequiredDouble(string label, bool signed)
        {
            var r = Doc.Editor.GetDouble(new PromptDoubleOptions("\n" + label + ": ") { AllowNegative = signed, AllowZero = signed });
            if (r.Status != PromptStatus.OK) throw new OperationCanceledException(); return r.Value;
        }
        // A waste-water basin as a demand: its flow is the base capacity (L/s/ha) over its area, times the peaking factor.
        class HydraulicDemand
        {
            public const string CapacitySource = "Taban alan kapasitesi";
            public ObjectId Id; public Basin Basin; public decimal CapH, Throughput, Population; public double Peaking = 1, PopulationFromDistrict; public string Source = "";
        }
        // The demand a basin boundary stands for, when the basin drains into pipes (given a pipe, a basin without pipes drains into it).
        static ObjectId ResolveDemand(Transaction t, Model m, Pipe pipe, ObjectId boundary)
        {
            // Only a basin with no pipes takes the given pipe. A demand still without pipes yields
            // a null id.
            var demand = m.Demands.FirstOrDefault(x => x.Id == boundary); if (demand == null) return ObjectId.Null;
            if (pipe != null && demand.Basin.Input.Pipes.Count == 0) demand.Basin.Input.Pipes.Add(pipe.Key);
            return demand.Basin.Input.Pipes.Count > 0 ? demand.Id : ObjectId.Null;
        }
        static void SaveDemand(Transaction t, HydraulicDemand demand)
        {
            // m² / 10000 gives hectares. 0.5 L/s/ha on 20000 m² with peaking 2 gives 0.5 × 2 × 2 =
            // 2 L/s.
            demand.Basin.Input.DirectLs = (double)demand.Throughput * demand.Basin.Input.AreaM2 / 10000 * demand.Peaking; SaveBasin(t, demand.Basin);
        }
        static void DeleteRoute(Transaction t, Model m, string route) { DeletePipes(t, m, m.Pipes.Where(p => p.Route == route).ToList(), true); }
        // A schematic sketch: a hidden marker the redraw (UpdateSketches) draws the network at.
        static void LayoutDraft(Transaction t, Model m, Point3d at)
        {
            var marker = new DBPoint(at) { Visible = false }; Add(t, Space(t, Doc.Database), marker, "SB_VERI"); Put(marker, "SKETCH08");
        }
        // SBHATSEC's pick: while the cursor moves, the route(s) under it are highlighted and named in the tool tip.
        static PromptEntityResult PickRouteHover()
        {
            Document d = Doc; Dictionary<ObjectId, HashSet<string>> owners; var lit = new List<ObjectId>(); string last = null;
            // Route membership is read once before the prompt, and the hover uses that snapshot
            // throughout.
            using (var t = d.Database.TransactionManager.StartTransaction()) owners = RouteObjects(t, Read(t, d.Database));
            var routes = owners.SelectMany(o => o.Value.Select(r => new { r, o.Key })).ToLookup(x => x.r, x => x.Key);
            // The highlighted entities are kept by id and opened again to take their highlight off.
            Action unlight = () => { using (var t = d.Database.TransactionManager.StartTransaction()) foreach (var id in lit.Where(i => !i.IsErased)) ((Entity)t.GetObject(id, OpenMode.ForRead)).Unhighlight(); lit.Clear(); };
            PointMonitorEventHandler hover = (s, e) =>
            {
                var names = new HashSet<string>(e.Context.GetPickedEntities().SelectMany(p => p.GetObjectIds()).Where(owners.ContainsKey).SelectMany(id => owners[id]));
                string now = string.Join(" | ", names.OrderBy(x => x));
                // Highlights change only when the routes under the cursor change, not on every
                // mouse move.
                if (now != last)
                {
                    last = now; unlight();
                    using (var t = d.Database.TransactionManager.StartTransaction())
                        foreach (var id in names.SelectMany(r => routes[r]).Distinct().Where(i => !i.IsErased)) { var entity = (Entity)t.GetObject(id, OpenMode.ForRead); if (entity.Visible) { entity.Highlight(); lit.Add(id); } }
                }
                if (names.Count > 0) e.AppendToolTipText("Hat: " + now + (names.Count > 1 ? " (ortak baca; seçim için boruya gelin)" : ""));
            };
            d.Editor.PointMonitor += hover;
            // The monitor is removed and highlights cleared even when the prompt is cancelled.
            try { return d.Editor.GetEntity("\nSeçilecek hattın borusu veya boru etiketi: "); } finally { d.Editor.PointMonitor -= hover; unlight(); }
        }
        static bool OwnerMatches(Entity e, string owner) { return RenderOwner(e) == owner; }
        static ObjectId[] SelectedIds() { var r = Doc.Editor.SelectImplied(); return r.Status == PromptStatus.OK ? r.Value.GetObjectIds() : new ObjectId[0]; }
        // The plan pipe an entity (plan / profile line, pipe label) stands for, read in its own transaction; null for anything else.
        static Pipe PipeForEntity(ObjectId id) { using (var t = Doc.Database.TransactionManager.StartTransaction()) return ResolvePipe(t, Read(t, Doc.Database), id); }
        /// <summary>
        /// Runs on the open document holding db; First throws when none does.
        /// </summary>
        static void SavePipeForm(Pipe p, Database db) { Run(Gssoft.Gscad.ApplicationServices.Application.DocumentManager.Cast<Document>().First(d => d.Database == db), (t, b, m) => SavePipe(t, p)); }
        static void WriteRecord(Transaction t, Database db, string key, params string[] values) { WriteRecord(t, db, key, (IEnumerable<string>)values); }
        // SBSECIMUYGULA: the palette's marked fields on its selected pipes (asked here when none is marked).
        static void ApplySelectionTargets(Transaction t, BlockTableRecord b, Model m, ObjectId[] ids)
        {
            var pipes = m.Pipes.Where(p => ids.Contains(p.Id)).ToList(); if (pipes.Count == 0) throw new Exception("Seçili boru kalmadı.");
            // The palette's marks and values win. The dialog appears only when none is marked, and
            // cancelling it changes nothing.
            bool cd = changeDiameter, cn = changeN, cm = changeMaterial; double dval = diameterValue, nval = nValue; string mval = materialValue;
            if (!cd && !cn && !cm)
                using (var f = new Fields("Seçilen borulara uygula — " + pipes.Count + " boru"))
                {
                    // Diameter is limited to 1..20000 mm and Manning n to 0.001..1 with 4
                    // decimals. Both start from the first pipe's values.
                    var dc = f.Flag("Çap değişsin", false); var dv = f.Number("Çap mm", pipes[0].Diameter, 1, 20000, 0); var nc = f.Flag("Manning n değişsin", false); var nv = f.Number("Manning n", pipes[0].N, .001, 1, 4);
                    var mc = f.Flag("Malzeme değişsin", false); var mv = f.String("Malzeme", pipes[0].Material); if (ShowBrandedDialog(f) != DialogResult.OK) return;
                    cd = dc.Checked; cn = nc.Checked; cm = mc.Checked; dval = (double)dv.Value; nval = (double)nv.Value; mval = mv.Text.Trim();
                }
            if (!cd && !cn && !cm) throw new Exception("Değiştirilecek alanı işaretleyin.");
            foreach (var p in pipes) { if (cd) p.Diameter = dval; if (cn) p.N = nval; if (cm) p.Material = mval; SavePipe(t, p); }
            Note(pipes.Count + " boru güncellendi.");
        }
        // SBETIKETKILIT: the chosen label texts keep (Kilitle) or give up (Ac) their place, turn and size.
        static void ApplyLabelLocks(Transaction t, BlockTableRecord b, Model m, PromptSelectionResult selected, PromptResult choice)
        {
            var locks = LabelLocks(t); int count = 0;
            foreach (ObjectId id in selected.Value.GetObjectIds())
            {
                var text = t.GetObject(id, OpenMode.ForRead) as DBText; string key = text == null ? null : LabelKey(text); if (key == null) continue; count++;
                // Any choice other than "Ac" locks, storing the text's current state under its
                // key. Texts without a label key are not counted.
                if (choice.StringResult != "Ac") { locks[key] = LabelState(text, key); continue; }
                locks.Remove(key); string[] data = Data(text);
                // Unlocking a PC: label drops its stored offset; a 7-field label has fields 5 and
                // 6 zeroed.
                if (key.StartsWith("PC:")) labelOffsets.Remove(key); else if (data.Length == 7) { data[5] = data[6] = "0"; Put(text, data); }
            }
            // Each lock is stored as its fields joined by '|'.
            WriteRecord(t, Doc.Database, "BSH_LABEL_LOCKS10", locks.Values.Select(r => string.Join("|", r)));
            Note(count + " etiket: " + choice.StringResult + ". Kilit yalnız konum/dönüş/boyutu korur; kot metni güncellenir.");
        }
        static void ApplyRevisionMarks(Transaction t, BlockTableRecord b, Model m, PromptResult choice)
        {
            // Anything but "Kapat" turns marks on, which needs at least one archive record.
            bool on = choice.StringResult != "Kapat";
            if (on && ReadRecord(t, Doc.Database, "BSH_ARCHIVES10").Length == 0) throw new Exception("Önce SBARSIV Kaydet ile karşılaştırma kaydı oluşturun.");
            WriteRecord(t, Doc.Database, "BSH_REVISION_MARK10", on ? "1" : "0");
        }
        // İSKİ template: the İLBANK drawing, then a leader from each manhole to its number balloon, a mask under each flow arrow,
        // slopes written 1:a and İSKİ's profile band titles, on what this pass drew.
        static void RenderIski(Transaction t, BlockTableRecord b, Model m, PlanOptions o)
        {
            string[] titles = { "ÇAP MALZEME", "EĞİM 1:a", "KÜMÜLATİF MESAFE", "ARA MESAFE", "BACA DERİNLİĞİ", "AKAR KOTU", "ZEMİN KOTU", "BACA NO", "GELEN KOL" };
            // Entities past the count taken before RenderReferenceBody are the ones it added. The
            // flag is reset even when it throws.
            int start = b.Cast<ObjectId>().Count(); renderingIski = true; try { RenderReferenceBody(t, b, m); } finally { renderingIski = false; }
            // ToList fixes the list first, since the loop appends leaders and triangles to the
            // same block.
            foreach (ObjectId id in b.Cast<ObjectId>().Skip(start).ToList())
            {
                // renderOwner holds each entity's owner while the loop adds to it, and is cleared
                // after the loop.
                var e = t.GetObject(id, OpenMode.ForRead) as Entity; string[] d = Data(e); renderOwner = RenderOwner(e); if (d == null || d.Length < 3 || d[0] != "L") continue;
                var heading = Regex.Match(d[2], @"^R:.*:H(\d)$"); var text = e as DBText;
                if (d[1] == "CALLOUT")
                {
                    var balloon = (Circle)e; var node = new Point3d(Num(d[5]), Num(d[6]), 0);
                    // A leader is drawn only when the manhole lies more than 0.5 outside the
                    // balloon.
                    if (node.DistanceTo(balloon.Center) > .5 + balloon.Radius) CalloutLeader(t, b, node, balloon.Center, .5, balloon.Radius, e.Layer, d[2]);
                    else { var leader = new Line(node, balloon.Center) { Visible = false }; Add(t, b, leader, e.Layer); Put(leader, "L", "LEADER", d[2]); } // shown by ResolveCallouts once the balloon leaves the manhole
                }
                else if (d[1] == "ARROW") { var pl = (Polyline)e; FlowTriangle(t, b, pl.GetPoint3dAt(0), pl.GetPoint3dAt(1), pl.GetPoint3dAt(2), e.Layer, d[2]); e.UpgradeOpen(); e.Erase(); }
                else if (text != null && d[2].StartsWith("S:")) { text.UpgradeOpen(); text.TextString = text.TextString.Replace("1/", "1:"); }
                else if (text != null && heading.Success) { text.UpgradeOpen(); text.TextString = titles[int.Parse(heading.Groups[1].Value)]; }
            }
            renderOwner = null;
        }
        // SBETIKET: the ends of the plan pipes at the manhole's old centre follow it.
        static void MoveAdjacentPipes(Transaction t, Circle c, Point3d from, Point3d to)
        {
            foreach (ObjectId id in Space(t, c.Database))
            {
                var l = t.GetObject(id, OpenMode.ForRead) as Line; if (l == null || Get(Data(l), 0) != "P") continue; l.UpgradeOpen();
                // An end within the radius (plus 1e-6) of the old centre moves by the same offset.
                // Each end is tested on its own.
                if (l.StartPoint.DistanceTo(from) <= c.Radius + 1e-6) l.StartPoint += to - from; if (l.EndPoint.DistanceTo(from) <= c.Radius + 1e-6) l.EndPoint += to - from;
            }
        }
        // Writes the model's manholes and pipes back to their entities.
        static void Store(Transaction t, Database db, Model m) { foreach (var n in m.Nodes) SaveNode(t, n); foreach (var p in m.Pipes) SavePipe(t, p); }
        // A number asked on the command line, offering the last one given for the same key in this drawing; null when not given.
        static double? Value(Transaction t, string label, string key)
        {
            // Each accepted value is stored under "VALUE:"+key and offered as the default next
            // time.
            DBPoint stored = Setting(t, "VALUE:" + key); var options = new PromptDoubleOptions("\n" + label + ": ") { AllowNone = true, UseDefaultValue = stored != null, DefaultValue = stored == null ? 0 : Num(Data(stored)[1]) };
            var r = Doc.Editor.GetDouble(options); if (r.Status != PromptStatus.OK) return null;
            StoreSetting(t, Space(t, Doc.Database), "VALUE:" + key, F(r.Value)); return r.Value;
        }
        // SBPROFILAYAR: datum (kept from then on, with the units), vertical and horizontal scale of the profile whose chart holds the point.
        static void Tagged(Point3d at, Dictionary<string, string> tags)
        {
            // Must run inside an open transaction; it uses the top one.
            Transaction t = Doc.Database.TransactionManager.TopTransaction; Model m = Read(t, Doc.Database);
            // Picks the nearest marker that is no higher than the point and at most 30 units right
            // of it.
            DBPoint marker = m.Profiles.Where(p => p.Position.X - 30 <= at.X + 1e-6 && p.Position.Y <= at.Y + 1e-6).OrderBy(p => p.Position.DistanceTo(at)).FirstOrDefault();
            if (marker == null) throw new Exception("Seçilen çizgi bir profile ait değil.");
            // Fields 2 to 4 take the datum and scales, and the setting marks the datum as manual,
            // with the units.
            string[] d = ProfileData(marker); d[2] = tags["DATUM"]; d[3] = tags["VS"]; d[4] = tags["HS"]; Put(marker, d);
            StoreSetting(t, Space(t, Doc.Database), "DATUM_MANUAL13:" + marker.Handle, "1", tags["UNITS"]);
        }
        static void CloseVisual(Document d) { routeViews.Remove(d); visualHooks.Remove(d); }
        static bool SameId(string a, string b) { return Norm(a) == Norm(b); }
        /// <summary>
        /// Field 1 of the entity's data, or empty when it has none.
        /// </summary>
        static string EntityKey(Transaction t, ObjectId id) { return Get(Data(t.GetObject(id, OpenMode.ForRead) as Entity), 1); }

        // The members of the crossing and profile closures (Plugin.Closures.cs, Plugin.RouteClosures.cs) that their other parts use.
        private sealed partial class CrossingEdit { public ObjectId id; }
        private sealed partial class ProfilesCommand
        {
            internal sealed partial class ProfileGroupScope { public bool IsGroupProfile(DBPoint p) { return ProfileData(p)[1] == g.Key; } }
            /// <summary>
            /// True for profiles in the same group by key, excluding the marker itself by
            /// reference.
            /// </summary>
            internal sealed class ProfileMarkerScope { public ProfileGroupScope groupScope; public ProfilesContext context; public ProfilesCommand owner; public DBPoint marker; public bool IsOtherProfile(DBPoint p) { return p != marker && ProfileData(p)[1] == groupScope.g.Key; } }
        }
    }
}
