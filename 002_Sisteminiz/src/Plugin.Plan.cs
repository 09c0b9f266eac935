/*
 * Draws plan extras and handles the parcel records. A schematic sketch is drawn at each sketch
 * marker, label layers are named by kind, invert text is stacked when it does not fit its slot,
 * and a half-disc hatch marks squares with a drop. A selection handler pulls in a node's labels,
 * and label drag offsets are captured into node records and labelOffsets. The parcel model is read
 * from and written to entity data through Data and Put, and the draw form and group records are
 * built here. SaveParcelNode and SaveParcelEdge must write fields in the same order ReadParcels
 * reads them.
 */
using System;
using System.Collections.Generic;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Gssoft.Gscad.ApplicationServices;
using Gssoft.Gscad.Colors;
using Gssoft.Gscad.Customization;
using Gssoft.Gscad.Geometry;
using Gssoft.Gscad.DatabaseServices;
using Gssoft.Gscad.DatabaseServices.Filters;
using Gssoft.Gscad.EditorInput;
using Gssoft.Gscad.Runtime;
namespace Sebeke
{
    public partial class Plugin : IExtensionApplication
    {
        /// <summary>
        /// Nodes are placed in columns by rank, the highest Rank among their incoming pipes (0 when
        /// none), 30 units apart, and stacked 22 apart within a column. Example: the third node of
        /// rank 2 sits at (60,44), then the whole layout is shifted to each sketch marker.
        /// </summary>
        static void UpdateSketches(Transaction t, BlockTableRecord b, Model m)
        {
            var sketches = b.Cast<ObjectId>().Select(id => t.GetObject(id, OpenMode.ForRead)).OfType<DBPoint>().Where(e => Data(e) != null && Data(e)[0] == "SKETCH08").ToList();
            if (sketches.Count == 0) return;
            EnsurePlanLayer(t, "SB_KROKI", 7);
            var nodes = LogicalNodes(m);
            var ranks = new Dictionary<string, int>();
            foreach (var n in nodes) ranks[n.Key] = m.Pipes.Where(p => p.B == n.Key).Select(p => Rank(m, p)).DefaultIfEmpty(0).Max();
            var positions = new Dictionary<string, Point3d>();
            foreach (var g in nodes.GroupBy(n => ranks[n.Key])) { int i = 0; foreach (var n in g) positions[n.Key] = new Point3d(g.Key * 30, i++ * 22, 0); }
            foreach (var sketch in sketches)
            {
                var shift = sketch.Position - Point3d.Origin;
                foreach (var p in m.Pipes) { if (!positions.ContainsKey(p.A) || !positions.ContainsKey(p.B)) continue; DraftLine(t, b, positions[p.A] + shift, positions[p.B] + shift, "SB_KROKI", null); }
                // Each route's label sits at the midpoint of its middle non-zero segment. The
                // length shown is the sum over all pipes of the route.
                foreach (var route in m.Pipes.GroupBy(p => p.Route)) { var segments = route.Where(q => Math.Abs(q.Length) > 1e-8 && positions.ContainsKey(q.A) && positions.ContainsKey(q.B)).ToList(); if (segments.Count == 0) continue; var p = segments[segments.Count / 2]; var mid = positions[p.A] + (positions[p.B] - positions[p.A]) * .5 + shift; DraftText(t, b, route.Key + "  L=" + route.Sum(x => x.Length).ToString("0.00", DraftCulture) + " m", mid + Vector3d.YAxis * 2, 1, "SB_KROKI", 0, null); }
                DraftText(t, b, "ŞEMATİK ŞEBEKE — ÖLÇEKSİZ", sketch.Position + new Vector3d(0, -8, 0), 1, "SB_KROKI", 0, null);
            }
        }
        /// <summary>
        /// Does nothing when the layer exists. Otherwise the table is upgraded to write and the new
        /// layer is added with the given color index.
        /// </summary>
        static void EnsurePlanLayer(Transaction t, string name, short color)
        {
            var layers = (LayerTable)t.GetObject(Doc.Database.LayerTableId, OpenMode.ForRead);
            if (layers.Has(name)) return;
            layers.UpgradeOpen();
            var rec = new LayerTableRecord { Name = name, Color = Color.FromColorIndex(ColorMethod.ByAci, color) };
            layers.Add(rec);
            t.AddNewlyCreatedDBObject(rec, true);
        }
        /// <summary>
        /// A key of the form "L:…" (second character ':') chooses a layer from its first letter.
        /// Example: layer "ASU_x" with key "S:k" gives "ASU_Egim". Layers starting "BC-", unknown
        /// letters and other keys keep the given layer. ILBANK layers get color 1 and the others 7.
        /// </summary>
        static string SeparateLabelLayer(Transaction t, string layer, string key)
        {
            if (key == null || key.Length < 3 || key[1] != ':') return layer;
            string kind = key.Substring(0, 1);
            string kit = layer.StartsWith("YSU") ? "YSU" : layer.StartsWith("ASU") ? "ASU" : "ILBANK";
            if (layer.StartsWith("BC-")) return layer;
            string suffix = kind == "L" ? "Uzunluk" : kind == "S" ? "Egim" : kind == "D" ? "CapMalzeme" : kind == "N" ? "BacaAdi" : kind == "G" ? "BacaKotu" : (kind == "A" || kind == "B" || kind == "I") ? "AkarKotu" : null;
            if (suffix == null) return layer;
            string name = kit + "_" + suffix;
            EnsurePlanLayer(t, name, (short)(kit == "ILBANK" ? 1 : 7));
            return name;
        }
        /// <summary>
        /// The text's width and depth are measured on a clone rotated back by −angle, so they are
        /// along and across the pipe. If the width fits slot, the text stays. Otherwise it is
        /// redrawn turned 90°, shifted half its width along normal and scaled so its depth fits
        /// slot, limited to between 0.1 and 1.
        /// </summary>
        static DBText AdaptiveInvert(Transaction t, BlockTableRecord b, string text, Point3d center, double height, string layer, double angle, string key, double slot, Vector3d normal)
        {
            var first = CenteredDraftText(t, b, text, center, height, layer, angle, key, 0);
            double width, depth;
            using (var clone = (DBText)first.Clone())
            {
                clone.TransformBy(Matrix3d.Rotation(-angle, Vector3d.ZAxis, Point3d.Origin));
                var ext = clone.GeometricExtents;
                width = ext.MaxPoint.X - ext.MinPoint.X;
                depth = ext.MaxPoint.Y - ext.MinPoint.Y;
            }
            if (width <= slot) { invertAngles[first.ObjectId] = angle; return first; }
            first.Erase();
            double stackAngle = angle + Math.PI / 2;
            // The stacked angle is kept within (−π/2, π/2] so the text does not read upside down.
            // Example: angle π/4 gives 3π/4, which becomes −π/4.
            if (stackAngle > Math.PI / 2) stackAngle -= Math.PI;
            double scale = Math.Min(1, Math.Max(.1, slot / Math.Max(depth, 1e-8)));
            var stacked = CenteredDraftText(t, b, text, center + normal * (width / 2), height * scale, layer, stackAngle, key, 0);
            // The pipe angle, not the stacked angle, is stored for the new text.
            invertAngles[stacked.ObjectId] = angle;
            return stacked;
        }
        /// <summary>
        /// Marks a square when some incoming pipe's end level differs from some outgoing pipe's
        /// start level by more than 1e-8.
        /// </summary>
        static void DropHatch(Transaction t, BlockTableRecord b, Model m, Node node)
        {
            var incoming = m.Pipes.Where(p => p.B == node.Key).ToList(); var outgoing = m.Pipes.Where(p => p.A == node.Key).ToList(); if (!incoming.Any(p => outgoing.Any(o => Math.Abs(p.Zb - o.Za) > 1e-8))) return;
            EnsurePlanLayer(t, "SB_BACA_DUSU", 1);
            var center = node.P;
            var boundary = new Polyline();
            // A bulge of 1 makes the first segment a semicircle, and closing the polyline adds the
            // straight edge, giving a half disc of radius 0.5. The shape is then turned toward the
            // first outgoing pipe's far square.
            boundary.AddVertexAt(0, new Point2d(center.X + .5, center.Y), 1, 0, 0);
            boundary.AddVertexAt(1, new Point2d(center.X - .5, center.Y), 0, 0, 0);
            boundary.Closed = true; boundary.Visible = false;
            var exit = m.Pipes.FirstOrDefault(p => p.A == node.Key);
            if (exit != null) { var next = m.Nodes.FirstOrDefault(n => n.Key == exit.B); if (next != null) { var v = next.P - node.P; boundary.TransformBy(Matrix3d.Rotation(Math.Atan2(v.Y, v.X), Vector3d.ZAxis, node.P)); } }
            Add(t, b, boundary, "SB_BACA_DUSU"); Put(boundary, "L", "DROP_BOUNDARY", node.Key);
            var hatch = new Hatch();
            // The boundary and the hatch are both added to the database before the loop is
            // appended, because the loop refers to the boundary by ObjectId.
            Add(t, b, hatch, "SB_BACA_DUSU");
            hatch.SetHatchPattern(HatchPatternType.PreDefined, "SOLID");
            hatch.Associative = false;
            hatch.AppendLoop(HatchLoopTypes.Outermost, new ObjectIdCollection(new[] { boundary.ObjectId }));
            hatch.EvaluateHatch(true); Put(hatch, "L", "DROP", node.Key);
        }
        /// <summary>
        /// When nodes or their labels are selected, this adds the node entities and every TEXT or
        /// CALLOUT label sharing their keys. The addingRelated flag blocks re-entry while the
        /// handler runs. The transaction only reads and is never committed, and errors go to the
        /// command line.
        /// </summary>
        static void SelectRelated(object sender, SelectionAddedEventArgs e)
        {
            if (addingRelated || busy || Doc == null) return;
            addingRelated = true;
            try
            {
                using (var t = Doc.Database.TransactionManager.StartTransaction())
                {
                    var model = Read(t, Doc.Database);
                    var keys = new HashSet<string>();
                    foreach (ObjectId id in e.AddedObjects.GetObjectIds())
                    {
                        var entity = t.GetObject(id, OpenMode.ForRead) as Entity;
                        var d = entity == null ? null : Data(entity);
                        if (d == null) continue;
                        if (d[0] == "N" && d.Length > 1) keys.Add(d[1]);
                        // TEXT label keys carry a two-character kind prefix ("N:", "G:" or "I:"),
                        // which is stripped to get the node key.
                        if (d.Length >= 3 && d[0] == "L" && d[1] == "TEXT" && (d[2].StartsWith("N:") || d[2].StartsWith("G:") || d[2].StartsWith("I:"))) keys.Add(d[2].Substring(2));
                        if (d.Length >= 3 && d[0] == "L" && d[1] == "CALLOUT") keys.Add(d[2]);
                    }
                    if (keys.Count == 0) return;
                    var related = model.Nodes.Where(n => keys.Contains(n.Key)).Select(n => n.Id).ToList();
                    foreach (ObjectId id in model.Labels)
                    {
                        var d = Data((Entity)t.GetObject(id, OpenMode.ForRead));
                        bool belongs = d.Length >= 3 && ((d[1] == "CALLOUT" && keys.Contains(d[2])) || (d[1] == "TEXT" && d[2].Length > 2 && new[] { "N:", "G:", "I:" }.Contains(d[2].Substring(0, 2)) && keys.Contains(d[2].Substring(2))));
                        if (belongs) related.Add(id);
                    }
                    if (related.Count > 0)
                        foreach (ObjectId id in related.Except(e.Selection.GetObjectIds()))
                            e.Add(new SelectedObject(id, SelectionMethod.NonGraphical, IntPtr.Zero));
                }
            }
            catch (System.Exception ex) { Doc.Editor.WriteMessage("\nEtiket seçimi: " + ex.Message); }
            finally { addingRelated = false; }
        }
        /// <summary>
        /// Stores label positions the user has changed. A callout circle moved from its stored
        /// centre (d[3], d[4]) saves its new offset into the node. If it did not move but the node
        /// moved from its stored position (d[5], d[6]), that shift is recorded instead.
        /// </summary>
        static void CaptureLabels(Transaction t, Model m)
        {
            labelOffsets = new Dictionary<string, Vector3d>();
            var calloutOffsets = new Dictionary<string, Vector3d>();
            foreach (ObjectId id in m.Labels)
            {
                var circle = t.GetObject(id, OpenMode.ForRead) as Circle;
                if (circle == null) continue;
                var d = Data(circle);
                if (d == null || d.Length < 5 || d[1] != "CALLOUT") continue;
                var node = m.Nodes.FirstOrDefault(n => n.Key == d[2]);
                if (node == null) continue;
                var actual = circle.Center - new Point3d(Num(d[3]), Num(d[4]), 0);
                if (actual.Length > 1e-8)
                {
                    node.LabelX = circle.Center.X - node.P.X;
                    node.LabelY = circle.Center.Y - node.P.Y;
                    SaveNode(t, node);
                    calloutOffsets[node.Key] = actual;
                }
                else if (d.Length >= 7)
                {
                    var natural = node.P - new Point3d(Num(d[5]), Num(d[6]), 0);
                    if (natural.Length > 1e-8) calloutOffsets[node.Key] = natural;
                }
            }
            foreach (ObjectId id in m.Labels)
            {
                var tx = t.GetObject(id, OpenMode.ForRead) as DBText;
                if (tx == null) continue;
                var d = Data(tx);
                if (d == null || d.Length != 7 || d[1] != "TEXT") continue;
                var actual = tx.Position - new Point3d(Num(d[3]), Num(d[4]), 0);
                var key = d[2];
                Vector3d calloutOffset;
                // A text that moved by exactly its callout's shift only followed the callout, so
                // that shift is removed. Example: stored offset (1,0) and a solo move of (0.5,0.5)
                // give (1.5,0.5).
                if (key.Length > 2 && calloutOffsets.TryGetValue(key.Substring(2), out calloutOffset) && (actual - calloutOffset).Length < 1e-6) actual -= calloutOffset;
                labelOffsets[key] = new Vector3d(Num(d[5]), Num(d[6]), 0) + actual;
            }
        }
        /// <summary>
        /// Builds the model from tagged entities: PG08 groups, PN08 squares, PE08 pipes and PL08
        /// labels. A square's position is its block insertion point, or else the centre of its
        /// extents. FollowNetwork is true only when a ninth field holds "1".
        /// </summary>
        static ParcelModel ReadParcels(Transaction t, BlockTableRecord b)
        {
            var m = new ParcelModel();
            foreach (ObjectId id in b)
            {
                var e = t.GetObject(id, OpenMode.ForRead) as Entity; if (e == null) continue; var d = Data(e); if (d == null || d.Length < 1) continue;
                if (d[0] == "PG08") m.Groups.Add(new ParcelGroup { Id = id, Key = d[1], Name = d[2] });
                if (d[0] == "PN08") { var extents = e.GeometricExtents; m.Nodes.Add(new ParcelNode { Id = id, Key = d[1], Group = d[2], Z = Num(d[3]), Parent = d[4], Denom = Num(d[5]), Sign = Num(d[6]), Network = d[7], FollowNetwork = d.Length > 8 && d[8] == "1", P = e is BlockReference ? ((BlockReference)e).Position : new Point3d((extents.MinPoint.X + extents.MaxPoint.X) / 2, (extents.MinPoint.Y + extents.MaxPoint.Y) / 2, 0) }); }
                if (d[0] == "PE08") m.Edges.Add(new ParcelEdge { Id = id, Key = d[1], Group = d[2], A = d[3], B = d[4], Diameter = Num(d[5]), Material = d[6] });
                if (d[0] == "PL08") m.Labels.Add(id);
            }
            // N counts the nodes whose level follows this one, and Child holds the first of them,
            // or "" when there are none.
            foreach (var n in m.Nodes) { var children = m.Nodes.Where(x => x.Parent == n.Key).ToList(); n.N = children.Count; n.Child = children.Count > 0 ? children[0].Key : ""; }
            return m;
        }
        /// <summary>
        /// The field order must match the indices ReadParcels uses for PN08 records.
        /// </summary>
        static void SaveParcelNode(Transaction t, ParcelNode n) { Put((Entity)t.GetObject(n.Id, OpenMode.ForWrite), "PN08", n.Key, n.Group, F(n.Z), n.Parent, F(n.Denom), F(n.Sign), n.Network, n.FollowNetwork ? "1" : "0"); }
        static void SaveParcelEdge(Transaction t, ParcelEdge edge) { Put((Entity)t.GetObject(edge.Id, OpenMode.ForWrite), "PE08", edge.Key, edge.Group, edge.A, edge.B, F(edge.Diameter), edge.Material); }
        static void ParcelLayers(Transaction t) { foreach (var layer in new[] { "BC-Boru", "BC-baca", "BC-akar1", "BC-Uzunluk", "BC-Egim", "BC-cap", "BC-HatAdi" }) EnsurePlanLayer(t, layer, 7); }
        /// <summary>
        /// Defaults come from the saved PARCEL_DRAW08 setting when it exists. Cancelling returns
        /// null. List index 0 means a new group, and index i maps to m.Groups[i−1]. The prefix is
        /// trimmed and loses trailing '-' characters.
        /// </summary>
        static ParcelOptions ParcelForm(Transaction t, ParcelModel m)
        {
            var options = new ParcelOptions();
            var saved = Setting(t, "PARCEL_DRAW08");
            if (saved != null) { var d = Data(saved); options.Prefix = d[1]; options.StartZ = Num(d[2]); options.Denom = Num(d[3]); options.Reverse = d[4] == "1"; options.Diameter = Num(d[5]); options.Material = d[6]; }
            using (var f = new Fields("Parsel hattı — hesap dışı")
            {
                Height = 640,
            })
            {
                var target = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList };
                target.Items.Add("Yeni bağlantı grubu"); foreach (var g in m.Groups) target.Items.Add(g.Name); target.SelectedIndex = 0;
                f.Add("Eklenecek grup / kol", target);
                var prefix = f.String("Yeni grup ön eki", options.Prefix);
                var z0 = f.Number("İlk akar kotu", options.StartZ, -10000, 100000, 3);
                var den = f.Number("Eğim paydası 1 /", options.Denom, 1, 1000000, 2);
                var rev = f.Flag("Mansaptan menbaya çiz", options.Reverse);
                var dia = f.Number("Etikette çap mm", options.Diameter, 1, 20000, 0);
                var mat = f.String("Etikette malzeme", options.Material);
                f.Add("Bağlantı", new Label { Text = "Mevcut beyaz düğümden başlarsanız onun adı ve kotu kullanılır. Aynı şebeke bağlantısının kolları tek grup adını taşır. Hidrolik hesap yapılmaz.", AutoSize = true });
                if (ShowBrandedDialog(f) != DialogResult.OK) return null;
                options.Prefix = prefix.Text.Trim().TrimEnd('-'); NumberedName(new string[0], options.Prefix); options.StartZ = (double)z0.Value; options.Denom = (double)den.Value; options.Reverse = rev.Checked; options.Diameter = (double)dia.Value; options.Material = mat.Text.Trim();
                if (target.SelectedIndex > 0) options.Group = m.Groups[target.SelectedIndex - 1].Key;
                return options;
            }
        }
        /// <summary>
        /// Returns the closest square within 1.6 drawing units of pos, or null when none is that
        /// close.
        /// </summary>
        static ParcelNode NearParcel(ParcelModel m, Point3d pos) { return m.Nodes.Where(n => n.P.DistanceTo(pos) < 1.6).OrderBy(n => n.P.DistanceTo(pos)).FirstOrDefault(); }
        /// <summary>
        /// The group record is an invisible point at the origin on SB_VERI. It is added to m.Groups
        /// at once, so a later NumberedName call in the same edit sees the new name.
        /// </summary>
        static ParcelGroup CreateParcelGroup(Transaction t, BlockTableRecord b, ParcelModel m, string prefix)
        {
            var g = new ParcelGroup { Key = Guid.NewGuid().ToString("N"), Name = NumberedName(m.Groups.Select(x => x.Name), prefix) };
            var marker = new DBPoint(Point3d.Origin) { Visible = false };
            g.Id = Add(t, b, marker, "SB_VERI");
            Put(marker, "PG08", g.Key, g.Name);
            m.Groups.Add(g);
            return g;
        }
    }
}
