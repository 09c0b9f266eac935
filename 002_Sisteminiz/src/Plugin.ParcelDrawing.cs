/*
 * Draws house-connection lines as square nodes joined by directed pipes, collected into groups,
 * and keeps their inverts and labels in step with the main network. StartParcel reads the parcel
 * model and asks for options. It creates or reuses a first node, then hands each further point to
 * ParcelSegment, which adds a node or merges groups and appends an edge after checking for
 * duplicates, second outlets and cycles. A node's invert follows from its parent as parent invert
 * plus sign times distance over Denom. RenderParcels erases the old labels, ties nodes to network
 * manholes, recomputes the inverts along the parent chains and redraws arrows and texts. The
 * settings and delete commands change the model, then save it and render it again under
 * RenderLocked.
 */
using System;
using System.Collections.Generic;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Gssoft.Gscad.Runtime;
using Gssoft.Gscad.ApplicationServices;
using Gssoft.Gscad.DatabaseServices;
using Gssoft.Gscad.Geometry;
using Gssoft.Gscad.EditorInput;
using Exception = System.Exception;
namespace Sebeke
{
    public partial class Plugin : IExtensionApplication
    {
        static ParcelNode CreateParcelNode(Transaction t, BlockTableRecord b, ParcelModel m, Model network, string group, Point3d p, double z, ParcelNode parent, ParcelOptions options)
        {
            var n = new ParcelNode { Key = Guid.NewGuid().ToString("N"), Group = group, P = new Point3d(p.X, p.Y, 0), Z = z, Parent = parent == null ? "" : parent.Key, Denom = options.Denom, Sign = options.Reverse ? 1 : -1 };
            var networkNode = Near(network, p);
            if (networkNode != null)
            {
                // A point near a network manhole snaps to that manhole's position and records its
                // key.
                n.Network = networkNode.Key; n.P = networkNode.P;
                // Every group may tie to at most one manhole, so a second, different manhole in
                // the same group is refused.
                if (m.Nodes.Any(delegate (ParcelNode x) { return x.Group == group && x.Network != "" && x.Network != n.Network; })) throw new Exception("Parsel grubu birden fazla şebeke bacasına bağlanamaz.");
            }
            // For example, parent invert 100.00, distance 20 and Denom 50 with Sign -1 give 100 -
            // 20/50 = 99.60.
            if (parent != null) n.Z = parent.Z + n.Sign * parent.P.DistanceTo(n.P) / n.Denom;
            ChooseParcelAnchor(n, network, options);
            n.Id = Add(t, b, new BlockReference(n.P, ParcelBlock(t)), "BC-baca");
            SaveParcelNode(t, n);
            m.Nodes.Add(n);
            return n;
        }
        static void MergeParcelGroups(Transaction t, ParcelModel m, string from, string to)
        {
            // Merging a group into itself does nothing.
            if (from == to) return;
            var keys = m.Nodes.Where(delegate (ParcelNode n) { return n.Group == from || n.Group == to; }).Select(delegate (ParcelNode n) { return n.Network; }).Distinct().Where(delegate (string k) { return k != ""; }).ToList();
            // The two groups together may reference only one manhole key, so two groups tied to
            // different manholes are refused.
            if (keys.Count > 1) throw new Exception("Farklı şebeke bağlantılı parsel grupları birleştirilemez.");
            foreach (var n in m.Nodes.Where(delegate (ParcelNode x) { return x.Group == from; }))
            {
                n.Group = to; SaveParcelNode(t, n);
            }
            foreach (var e in m.Edges.Where(delegate (ParcelEdge x) { return x.Group == from; }))
            {
                e.Group = to; SaveParcelEdge(t, e);
            }
            // Once its nodes and edges have moved, the source group's object is erased and the
            // group is dropped from the model.
            var old = m.Groups.First(delegate (ParcelGroup g) { return g.Key == from; });
            t.GetObject(old.Id, OpenMode.ForWrite).Erase();
            m.Groups.Remove(old);
        }
        static void ParcelSegment(Transaction t, BlockTableRecord b, ParcelModel m, Model network, ref ParcelNode previous, Point3d position, ParcelOptions options)
        {
            // A click near an existing parcel node reuses that node.
            var node = NearParcel(m, position);
            // A click on the previous node adds nothing.
            if (node == previous) return;
            var sign = options.Reverse ? 1 : -1;
            // A new node takes its invert from the previous node by the slope rule. An existing
            // node in another group brings the previous group into that node's group, so
            // previous.Group already holds the merged key when the edge is built.
            if (node == null)
                node = CreateParcelNode(t, b, m, network, previous.Group, position, previous.Z + sign * previous.P.DistanceTo(position) / options.Denom, previous, options);
            else if (node.Group != previous.Group)
                MergeParcelGroups(t, m, previous.Group, node.Group);
            if (node.P.DistanceTo(previous.P) < 1e-6) throw new Exception("Sıfır uzunluklu parsel borusu.");
            // a is the upstream end and z the downstream end of the new edge; Reverse swaps which
            // clicked node plays each role.
            var a = options.Reverse ? node.Key : previous.Key;
            var z = options.Reverse ? previous.Key : node.Key;
            if (m.Edges.Any(delegate (ParcelEdge x) { return x.A == a && x.B == z; })) throw new Exception("Bu iki parsel düğümü zaten bağlı.");
            // A node may have only one outgoing edge, which keeps each node to one downstream
            // path.
            if (m.Edges.Any(delegate (ParcelEdge x) { return x.A == a; })) throw new Exception("Parsel düğümünde ikinci mansap çıkışı oluşturulamaz. Çizim yönünü değiştirin.");
            var reachable = new HashSet<string> { z }; var changed = true;
            // Collects every node reachable downstream from z by following edges from A to B until
            // the set stops growing. If a is among them, the edge a to z would close a loop. For
            // example, with the edges z→p and p→a, a is reached and the edge is refused.
            while (changed) { var before = reachable.Count; foreach (var e in m.Edges.Where(delegate (ParcelEdge x) { return reachable.Contains(x.A); })) reachable.Add(e.B); changed = before != reachable.Count; }
            if (reachable.Contains(a)) throw new Exception("Parsel hattında çevrim oluşturulamaz.");
            var edge = new ParcelEdge { Key = Guid.NewGuid().ToString("N"), A = a, B = z, Group = previous.Group, Diameter = options.Diameter, Material = options.Material };
            edge.Id = Add(t, b, new Line(options.Reverse ? node.P : previous.P, options.Reverse ? previous.P : node.P), "BC-Boru");
            SaveParcelEdge(t, edge);
            m.Edges.Add(edge);
            var expected = previous.Z + sign * previous.P.DistanceTo(node.P) / options.Denom;
            // An existing node keeps its own invert, and only a message is shown when it differs
            // from the slope rule by more than 1 mm.
            if (Math.Abs(node.Z - expected) > 0.001) Doc.Editor.WriteMessage("\nMevcut bağlantı kotu korundu; son parsel borusunun gerçek eğimi iki uç kotundan yazılacak.");
            // previous is passed by ref, so the caller's next segment starts from this node.
            previous = node;
            FlushRouteGraphics();
        }
        static void StartParcel(Transaction t, BlockTableRecord b, Model network, List<Point3d> points, bool interactive)
        {
            ParcelLayers(t);
            var m = ReadParcels(t, b);
            var options = ParcelForm(t, m);
            if (options == null) return;
            options.AskNetwork = true;
            // The options are stored before any point is asked for, so they are kept even if
            // picking is cancelled.
            StoreSetting(t, b, "PARCEL_DRAW08", new string[] { options.Prefix, F(options.StartZ), F(options.Denom), options.Reverse ? "1" : "0", F(options.Diameter), options.Material });
            Point3d start;
            if (interactive)
            {
                var first = Doc.Editor.GetPoint("\nİlk parsel noktası / mevcut beyaz bağlantı: ");
                if (first.Status != PromptStatus.OK) return;
                start = first.Value;
            }
            else
            {
                // A polyline needs at least two vertices to give one pipe.
                if (points.Count < 2) throw new Exception("En az iki köşe gerekli.");
                start = points[0];
            }
            // Starting on an existing node continues its group and invert. Otherwise the group
            // chosen in the form is used, or a new group with the prefix is made, and the form's
            // start invert applies.
            var prev = NearParcel(m, start);
            if (prev == null)
            {
                var group = m.Groups.FirstOrDefault(delegate (ParcelGroup g) { return g.Key == options.GroupKey; }) ?? CreateParcelGroup(t, b, m, options.Prefix);
                prev = CreateParcelNode(t, b, m, network, group.Key, start, options.StartZ, null, options);
            }
            else Doc.Editor.WriteMessage("\nMevcut parsel kotu ve grubu kullanılıyor: " + m.Groups.First(delegate (ParcelGroup g) { return g.Key == prev.Group; }).Name + " / " + D2(prev.Z));
            if (interactive)
            {
                FlushRouteGraphics();
                while (true)
                {
                    var next = Doc.Editor.GetPoint(new PromptPointOptions("\nSonraki parsel noktası; bitir Enter: ") { UseBasePoint = true, BasePoint = prev.P, AllowNone = true });
                    // Enter is allowed (AllowNone) and gives a status other than OK, so both Enter
                    // and cancel end the loop.
                    if (next.Status != PromptStatus.OK) break;
                    ParcelSegment(t, b, m, network, ref prev, next.Value, options);
                }
            }
            else foreach (var p in points.Skip(1)) ParcelSegment(t, b, m, network, ref prev, p, options);
        }
        [CommandMethod("SBPARSEL")]
        public void DrawParcel()
        {
            if (!RequireLicense()) return;
            Run(delegate (Transaction t, BlockTableRecord b, Model m) { StartParcel(t, b, m, null, true); });
        }
        [CommandMethod("SBPARSELPOLY")]
        public void PolyParcel()
        {
            if (!RequireLicense()) return;
            var id = Pick("Parsel polyline: ", typeof(Polyline));
            if (id.IsNull) return;
            // Only the vertices are read, so arc segments of the polyline become straight pipes
            // between their ends.
            Run(delegate (Transaction t, BlockTableRecord b, Model m) { var outline = (Polyline)t.GetObject(id, OpenMode.ForRead); var points = new List<Point3d>(); for (int i = 0; i < outline.NumberOfVertices; i++) points.Add(outline.GetPoint3dAt(i)); StartParcel(t, b, m, points, false); });
        }

        static void ParcelText(Transaction t, BlockTableRecord b, string value, Point3d center, double height, string layer, double angle, string key)
        {
            var text = CenteredDraftText(t, b, value, center, height, layer, angle, "PC:" + key, 0);
            // The label is tagged with PL08, TEXT and its key.
            Put(text, new string[] { "PL08", "TEXT", key });
        }
        static void ParcelArrow(Transaction t, BlockTableRecord b, Line line, ParcelEdge edge, Point3d start, Point3d end, double scale, double startClear = 0.4, double endClear = 0.4)
        {
            var d = end - start; var len = d.Length;
            // Too short to fit both clearances: the line is hidden and no arrowhead is drawn.
            if (len <= startClear + endClear) { line.Visible = false; return; }
            line.Visible = true;
            var u = d / len;
            var tip = end - u * endClear;
            // For example, length 10, scale 1 and both clearances 0.4 place the tip 9.6 from the
            // start. The bend is min(1.2, 9.2·0.35) = 1.2 back from the tip, at 8.4, and the
            // head's half-width is min(0.4, 0.7) = 0.4.
            var bend = tip - u * Math.Min(1.2 * scale, (len - startClear - endClear) * .35);
            var n = new Vector3d(-u.Y, u.X, 0) * Math.Min(.4 * scale, len * .07);
            line.StartPoint = start + u * startClear;
            line.EndPoint = bend;
            var arrow = new Polyline();
            var points = new Point3d[] { tip, bend + n, bend - n };
            for (int i = 0; i < 3; i++) arrow.AddVertexAt(i, new Point2d(points[i].X, points[i].Y), 0, 0, 0);
            arrow.Closed = true;
            Add(t, b, arrow, "BC-Boru");
            Put(arrow, new string[] { "PL08", "ARROW", edge.Key });
        }
        static void RenderParcels(Transaction t, BlockTableRecord b)
        {
            var m = ReadParcels(t, b);
            // With no groups and no labels there is nothing to draw.
            if (m.Groups.Count == 0 && m.Labels.Count == 0) return;
            ParcelLayers(t);
            // All labels are erased here and drawn again below, so each render replaces the
            // earlier texts.
            foreach (var id in m.Labels) t.GetObject(id, OpenMode.ForWrite).Erase();
            var network = Read(t, Doc.Database);
            foreach (var n in m.Nodes.Where(delegate (ParcelNode x) { return x.Network != ""; }))
            {
                var main = network.Nodes.FirstOrDefault(delegate (Node x) { return x.Key == n.Network; });
                // A node tied to a manhole moves with it. If it follows the network, it loses its
                // parent and takes the manhole invert, which then feeds the nodes below it.
                if (main != null) { n.P = main.P; if (n.FollowNetwork) { n.Parent = ""; n.Z = main.Invert; } }
            }
            var map = m.Nodes.ToDictionary(delegate (ParcelNode n) { return n.Key; });
            var done = new HashSet<string>();
            var visiting = new HashSet<string>();
            Action<ParcelNode> resolve = null;
            // Resolves the parent chain depth first, so each parent's invert is final before a
            // child's is computed. visiting detects a loop in the parent links. A node whose
            // parent key is missing keeps its own invert.
            resolve = delegate (ParcelNode n)
            {
                if (done.Contains(n.Key)) return;
                if (n.Parent == "") { done.Add(n.Key); return; }
                if (visiting.Contains(n.Key)) throw new Exception("Parsel bağlantısında çevrim var.");
                if (!map.ContainsKey(n.Parent)) { done.Add(n.Key); return; }
                visiting.Add(n.Key);
                var parent = map[n.Parent];
                resolve(parent);
                // For example, a parent at 50.00 with Sign -1, distance 12 and Denom 60 gives 50 -
                // 0.2 = 49.80.
                n.Z = parent.Z + n.Sign * parent.P.DistanceTo(n.P) / n.Denom;
                visiting.Remove(n.Key);
                done.Add(n.Key);
            };
            foreach (var n in m.Nodes)
            {
                resolve(n);
                SaveParcelNode(t, n);
                var block = EnsureParcelBlock(t, b, n);
                // The square is turned along its incoming pipe and is hidden when it sits on a
                // network manhole that still exists.
                var incoming = m.Edges.FirstOrDefault(delegate (ParcelEdge x) { return x.B == n.Key; });
                var angle = 0.0;
                if (incoming != null && map.ContainsKey(incoming.A) && map.ContainsKey(incoming.B))
                {
                    var dir = map[incoming.B].P - map[incoming.A].P;
                    angle = Math.Atan2(dir.Y, dir.X);
                }
                block.Position = n.P;
                block.Rotation = angle;
                block.Visible = !network.Nodes.Any(delegate (Node x) { return x.Key == n.Network; });
            }
            // Sizes scale with the drawing scale over 500; for example, a scale of 1000 gives 2,
            // and a text height of 1.8.
            var scale = DrawingStyle(t).Scale / 500.0;
            var textH = .9 * scale;
            foreach (var e in m.Edges)
            {
                // Edges whose ends are missing, or which have zero length, are skipped.
                if (!map.ContainsKey(e.A) || !map.ContainsKey(e.B)) continue;
                var a = map[e.A]; var z = map[e.B];
                var length = a.P.DistanceTo(z.P);
                if (length < 1e-6) continue;
                var d = (z.P - a.P) / length;
                var line = (Line)t.GetObject(e.Id, OpenMode.ForWrite);
                line.StartPoint = a.P + d * Math.Min(.4, length * .1);
                line.EndPoint = z.P - d * Math.Min(.4, length * .1);
                ParcelArrow(t, b, line, e, a.P, z.P, scale, ParcelClearance(t, a, d, network), ParcelClearance(t, z, d, network));
                var angle = Math.Atan2(d.Y, d.X);
                // The angle is folded into the range -90° to 90° so that labels read left to
                // right; a pipe pointing at 180° is labelled at 0°.
                if (angle > Math.PI / 2) angle -= Math.PI;
                if (angle < -Math.PI / 2) angle += Math.PI;
                var u = new Vector3d(Math.Cos(angle), Math.Sin(angle), 0);
                var n = new Vector3d(-u.Y, u.X, 0);
                var center = a.P + (z.P - a.P) * .5;
                ParcelText(t, b, "Ø" + F(e.Diameter) + e.Material, center + n * scale, textH, "BC-cap", angle, e.Key + ":D");
                ParcelText(t, b, "L=" + LabelNumber(length, DrawingStyle(t).WholeNumbers, "0.00"), center - u * (length * .2) - n * scale, textH, "BC-Uzunluk", angle, e.Key + ":L");
                // The slope label comes from the length and the fall from the upstream invert to
                // the downstream invert.
                ParcelText(t, b, Reciprocal(length, a.Z - z.Z, DrawingStyle(t).WholeNumbers), center + u * (length * .2) - n * scale, textH, "BC-Egim", angle, e.Key + ":S");
                // The invert labels sit near each end, inset by min(3·scale, 22% of the length).
                ParcelInvert(t, b, D2(a.Z), a.P + d * Math.Min(3 * scale, length * .22) + n * scale, textH, angle, e.Key + ":A", Math.Max(.05, length * .3), n);
                ParcelInvert(t, b, D2(z.Z), z.P - d * Math.Min(3 * scale, length * .22) + n * scale, textH, angle, e.Key + ":B", Math.Max(.05, length * .3), n);
            }
            foreach (var g in m.Groups)
            {
                // The group name goes beside the group's manhole-tied node if it has one,
                // otherwise beside its first node.
                var n = m.Nodes.FirstOrDefault(delegate (ParcelNode x) { return x.Group == g.Key && x.Network != ""; }) ?? m.Nodes.FirstOrDefault(delegate (ParcelNode x) { return x.Group == g.Key; });
                if (n != null) ParcelText(t, b, g.Name, n.P + new Vector3d(10 * scale, -5 * scale, 0), textH, "BC-HatAdi", 0, g.Key);
            }
        }
        [CommandMethod("SBPARSELAYAR")]
        public void ParcelSettings()
        {
            if (!RequireLicense()) return;
            var r = Doc.Editor.GetEntity("\nParsel kare düğümü: ");
            if (r.Status != PromptStatus.OK) return;
            Run(delegate (Transaction t, BlockTableRecord b, Model m)
            {
                var block = t.GetObject(r.ObjectId, OpenMode.ForRead) as BlockReference;
                var marker = Marker(block);
                // Only parcel squares can be edited; squares tied to a network manhole are left
                // alone.
                if (marker == null || marker.Kind != "PL08NODE") return;
                var pm = ReadParcels(t, b); var n = pm.FindNode(marker.Key);
                if (n == null || n.Network != "") return;
                var oldInvert = n.ManualInvert;
                var oldParent = n.Parent;
                if (ParcelNodeForm(t, n) == null) return;
                // Editing by hand stops the node from following the network invert.
                n.FollowNetwork = false;
                // The recalculation from this node runs only when the manual invert or the parent
                // has changed.
                if (oldInvert != n.ManualInvert || oldParent != n.Parent) ParcelRecalculateFrom(pm, n);
                RenderLocked(delegate () { Save(t, pm); RenderParcels(t, b); });
            });
        }
        static void DeleteParcel()
        {
            var r = Doc.Editor.GetEntity("\nSilinecek parsel grubundan boru / kare: ");
            if (r.Status != PromptStatus.OK) return;
            Run(delegate (Transaction t, BlockTableRecord b, Model m)
            {
                var line = t.GetObject(r.ObjectId, OpenMode.ForRead) as Line;
                var block = t.GetObject(r.ObjectId, OpenMode.ForRead) as BlockReference;
                // A picked line's edge key is its second data item.
                var edgeKey = line == null ? "" : (Data(line)?.ElementAtOrDefault(1) ?? "");
                string key;
                if (block != null)
                {
                    var marker = Marker(block);
                    if (marker == null || marker.Kind != "PL08NODE") return;
                    key = marker.Key;
                }
                else
                {
                    if (edgeKey == "") return;
                    key = null;
                }
                var parcels = ReadParcels(t, b);
                ParcelEdge edge;
                ParcelNode node;
                string groupKey;
                var answer = DialogResult.No;
                if (line != null)
                {
                    if (edgeKey == "") return;
                    edge = parcels.Edges.FirstOrDefault(delegate (ParcelEdge x) { return x.Key == edgeKey; });
                    if (edge == null) return;
                    node = null;
                    groupKey = edge.Group;
                    // A pipe that has downstream pipes after it asks whether they go too; Cancel
                    // stops, and No removes only this pipe.
                    if (parcels.Edges.Any(delegate (ParcelEdge x) { return x.A == edge.B; }) && (answer = MessageBox.Show("Bu parsel borusunu izleyen mansap boruları da silinsin mi? Hayır: yalnız bu boru", "Parsel", MessageBoxButtons.YesNoCancel)) == DialogResult.Cancel) return;
                }
                else
                {
                    node = parcels.FindNode(key);
                    if (node == null || node.Network != "") return;
                    edge = parcels.Edges.FirstOrDefault(delegate (ParcelEdge x) { return x.B == node.Key; });
                    if (edge == null) return;
                    groupKey = node.Group;
                    // Only an end square can be deleted: one with no outgoing pipe and no child
                    // node. Its incoming pipe goes with it.
                    if (parcels.Edges.Any(delegate (ParcelEdge x) { return x.A == node.Key; }) || parcels.Nodes.Any(delegate (ParcelNode x) { return x.Parent == node.Key; })) return;
                }
                Del(t, edge.Id);
                string start;
                if (node != null)
                {
                    Del(t, node.Id);
                    parcels.Nodes.Remove(node);
                    // The cascade starts from the deleted square's parent, or from the square
                    // itself when it has no parent.
                    start = node.Parent == "" ? node.Key : node.Parent;
                }
                else start = edge.A;
                parcels.Edges.Remove(edge);
                // Yes: the downstream pipes that follow this one go too, with the squares they leave bare.
                for (var next = answer == DialogResult.Yes ? parcels.Edges.FirstOrDefault(x => x.A == edge.B) : null; next != null; next = parcels.Edges.FirstOrDefault(x => x.A == next.B))
                { Del(t, next.Id); parcels.Edges.Remove(next); ParcelDeleteCascade(t, parcels, next.A); }
                // When the group has no pipes left, its object is erased together with its squares
                // that no longer touch any pipe.
                var count = parcels.Edges.Count(delegate (ParcelEdge x) { return x.Group == groupKey; });
                if (count == 0)
                {
                    var g = parcels.Groups.FirstOrDefault(delegate (ParcelGroup x) { return x.Key == groupKey; });
                    if (g != null) { t.GetObject(g.Id, OpenMode.ForWrite).Erase(); parcels.Groups.Remove(g); }
                    foreach (var x in parcels.Nodes.Where(v => v.Group == groupKey && !parcels.Edges.Any(w => w.A == v.Key || w.B == v.Key)).ToList()) { Del(t, x.Id); parcels.Nodes.Remove(x); }
                }
                else if (node != null) ParcelDeleteCascade(t, parcels, start);
                RenderLocked(delegate () { Save(t, parcels); RenderParcels(t, b); });
                Doc.Editor.WriteMessage("\nParsel silindi.");
            });
        }
    }
}
