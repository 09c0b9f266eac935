using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Gssoft.Gscad.DatabaseServices;
using Gssoft.Gscad.EditorInput;
using Gssoft.Gscad.Geometry;
using Gssoft.Gscad.Runtime;

namespace Sebeke
{
    // Parcel line editing commands (SBPARSEL...), the parcel helpers and the record writers of systems, terrain, crossings and sheets.
    public partial class Plugin : IExtensionApplication
    {
        // SBPARSELEKLE / BACASIL / TERS / BOL / BIRLESTIR: the picked parcel pipe or square is edited, the parcel net checked, then the warning line.
        static void ParcelInsert(Transaction t, BlockTableRecord b, Model network, PromptEntityResult r, Point3d p)
        { var m = ReadParcels(t, b); InsertParcel(t, b, m, PickEdge(m, r.ObjectId), p); ValidateParcel(m); ParcelWarning(m); }
        /// <summary>
        /// Each edit runs in order: edit, ValidateParcel, then warning. Reverse and join validate
        /// inside their helpers.
        /// </summary>
        static void ParcelRemove(Transaction t, BlockTableRecord b, Model network, PromptEntityResult r)
        { var m = ReadParcels(t, b); RemoveParcelNode(t, b, m, PickNode(m, r.ObjectId)); ValidateParcel(m); ParcelWarning(m); }
        static void ParcelReverse(Transaction t, BlockTableRecord b, Model network, PromptEntityResult r)
        { var m = ReadParcels(t, b); ReverseParcel(t, m, PickEdge(m, r.ObjectId).Group); ParcelWarning(m); }
        static void ParcelSplit(Transaction t, BlockTableRecord b, Model network, PromptEntityResult r, string prefix)
        { var m = ReadParcels(t, b); var e = PickEdge(m, r.ObjectId); SplitParcel(t, b, m, e, FindParcelNode(m, e.A), prefix); ValidateParcel(m); ParcelWarning(m); }
        static void ParcelJoin(Transaction t, BlockTableRecord b, Model network, PromptEntityResult a, PromptEntityResult z)
        { var m = ReadParcels(t, b); JoinParcel(t, b, m, PickEdge(m, a.ObjectId), PickEdge(m, z.ObjectId)); ParcelWarning(m); }

        // What a plug-in entity marks: a parcel square is "PL08NODE" with its node key.
        private class ParcelMarker { public string Kind, Key; }
        static ParcelMarker Marker(Entity e)
        {
            // Fewer than two data fields means the entity is no marker. The tag "PN08" is reported
            // as "PL08NODE", and any other tag is passed through unchanged.
            var d = Data(e); if (d == null || d.Length < 2) return null;
            return new ParcelMarker { Kind = d[0] == "PN08" ? "PL08NODE" : d[0], Key = d[1] };
        }
        // SBPARSELAYAR: a free square's invert, slope and elevation link; a changed invert makes it a fixed level.
        static ParcelNode ParcelNodeForm(Transaction t, ParcelNode n)
        {
            using (var f = new Fields("Parsel bacası"))
            {
                var z = f.Number("Akar kotu", n.Z, -10000, 100000, 3); var den = f.Number("Eğim paydası 1 /", n.Denom, 1, 1000000, 2);
                var link = f.Flag("Kotu bağlı bacadan hesapla", n.Parent != "");
                // Cancelling returns null and leaves n untouched.
                if (ShowBrandedDialog(f) != DialogResult.OK) return null;
                // The link is kept only while the box stays ticked and the invert moves by no more
                // than 1e-9. A typed invert always becomes a fixed level.
                if (!link.Checked || Math.Abs((double)z.Value - n.Z) > 1e-9) n.Parent = "";
                n.Z = (double)z.Value; n.Denom = (double)den.Value; return n;
            }
        }
        // The squares whose level follows this one (through Parent links) take their levels again from it.
        static void ParcelRecalculateFrom(ParcelModel m, ParcelNode n)
        {
            // The seen set stops a loop of Parent links from repeating forever. Each child becomes
            // parent Z + Sign·distance/Denom, in memory only; Save writes it.
            var open = new Queue<ParcelNode>(new[] { n }); var seen = new HashSet<string> { n.Key };
            while (open.Count > 0) { var parent = open.Dequeue(); foreach (var child in m.Nodes.Where(x => x.Parent == parent.Key && seen.Add(x.Key)).ToList()) { child.Z = parent.Z + child.Sign * parent.P.DistanceTo(child.P) / child.Denom; open.Enqueue(child); } }
        }
        static void Save(Transaction t, ParcelModel m)
        {
            foreach (var n in m.Nodes) SaveParcelNode(t, n);
            foreach (var e in m.Edges) SaveParcelEdge(t, e);
        }
        static void RenderLocked(Action draw) { using (Doc.LockDocument()) draw(); }
        static void Del(Transaction t, ObjectId id) { t.GetObject(id, OpenMode.ForWrite).Erase(); }
        // After a square is deleted, the square it took its level from goes too when no pipe is left on it, and so on upstream.
        static void ParcelDeleteCascade(Transaction t, ParcelModel m, string key)
        {
            var n = m.FindNode(key);
            // The chain stops at a missing key, a main-network square, or a square that still
            // carries a pipe.
            if (n == null || n.Network != "" || m.Edges.Any(e => e.A == key || e.B == key)) return;
            foreach (var child in m.Nodes.Where(x => x.Parent == key)) { child.Parent = ""; SaveParcelNode(t, child); }
            Del(t, n.Id); m.Nodes.Remove(n); ParcelDeleteCascade(t, m, n.Parent);
        }

        // A plain dialog with labelled fields at given places (SBOFSETSISTEM).
        private class GForm : Form
        {
            public GForm(string title, int width, int height)
            { Text = title; ClientSize = new Size(width, height); FormBorderStyle = FormBorderStyle.FixedDialog; MaximizeBox = MinimizeBox = false; StartPosition = FormStartPosition.CenterParent; }
            public void Add(string label, int x, int y, int w, int h, Control c, int width)
            { Controls.Add(new Label { Text = label, Location = new Point(x, y + 3), Size = new Size(w, h) }); c.Location = new Point(x + w + 10, y); c.Width = width; Controls.Add(c); }
        }
        static void WriteRaw(Transaction t, Database db, string key, params string[] values) { WriteRaw(t, db, key, (IEnumerable<string>)values); }

        // SBPAFTA: one profile marker for the pipe, its datum two metres under its lower invert, 1/100 by 1/1000.
        static void BuildProfile(Transaction t, Model m, ObjectId id, double x, double y)
        {
            Pipe p = m.Pipes.First(q => q.Id == id); var marker = new DBPoint(new Point3d(x, y, 0)); Add(t, Space(t, Doc.Database), marker, "SB_VERI");
            // Datum is the floor of the lower invert minus 2. For example, inverts 12.37 and 11.84
            // give 11 − 2 = 9.
            Put(marker, "R", p.Route, F(Math.Floor(Math.Min(p.Za, p.Zb)) - 2), "5", ".5", p.Key, p.Key); m.Profiles.Add(marker);
        }
        // Excel: the waste and rain calculation sheets and the quantities (trench = outer diameter + working width, bedding under the pipe).
        static List<DataTable> ExportSheets(Transaction t, Model m, List<EdgeResult> results, DesignCriteria criteria, double workWidth, double bedding)
        {
            var quantities = Sheet("METRAJ", new[] { "Hat", "Baca başta", "Baca sonda", "Çap mm", "Cins", "Uzunluk m", "Ortalama kazı derinliği m", "Hendek genişliği m", "Kazı m3", "Yatak m3" });
            foreach (var p in m.Pipes.OrderBy(x => x.Route))
            {
                // Pipes whose end squares cannot be found are left out of the sheet.
                Node a = m.Node(p.A), z = m.Node(p.B); if (a == null || z == null) continue;
                // Diameter is in millimetres. For example, 200 mm, wall 0.02 and working width 0.6
                // give width 0.2 + 0.04 + 0.6 = 0.84. Depths of 2.0 and 2.4 with bedding 0.1 give
                // 2.2 + 0.02 + 0.1 = 2.32.
                double width = p.Diameter / 1000 + 2 * criteria.Wall + workWidth, depth = (a.Ground - p.Za + z.Ground - p.Zb) / 2 + criteria.Wall + bedding;
                quantities.Rows.Add(p.Route, a.Name, z.Name, S(p.Diameter), p.Material, S(p.Length), S(depth), S(width), S(p.Length * width * depth), S(p.Length * width * bedding));
            }
            return new List<DataTable> { Tables(m, results, false), Tables(m, results, true), quantities };
        }
        // SBGECIS: the other utility's line kept as one BSH_CROSS10 row: handle, name, bottom, top, vertical clearance, outer width, horizontal clearance.
        static void WriteIdentifier(Transaction t, ObjectId owner, ObjectId id, string kind, string name)
        {
            var line = (Curve)t.GetObject(id, OpenMode.ForRead); if (!((BlockTableRecord)t.GetObject(owner, OpenMode.ForRead)).Cast<ObjectId>().Contains(id)) throw new System.Exception(kind + " model alanında olmalı.");
            // Each default comes from the answer before it: top defaults to bottom, and width
            // defaults to top − bottom.
            double bottom = Ask(kind + " alt kotu m", line.StartPoint.Z), top = Ask(kind + " üst kotu m", bottom), gap = Ask("Gerekli düşey açıklık m", .3),
                width = Ask(kind + " dış genişliği m", top - bottom), side = Ask("Gerekli yatay açıklık m", 0);
            if (top < bottom || gap < 0 || width < 0 || side < 0) throw new System.Exception("Alt kot üst kottan büyük veya açıklık negatif olamaz.");
            // The handle is the row key, so asking again replaces the old row instead of adding a
            // second.
            var rows = ReadRecord(t, Doc.Database, "BSH_CROSS10").Where(r => r.Split('\t')[0] != id.Handle.ToString()).ToList();
            rows.Add(string.Join("\t", id.Handle.ToString(), name, F(bottom), F(top), F(gap), F(width), F(side)));
            WriteRecord(t, Doc.Database, "BSH_CROSS10", rows);
        }
        // A depth field beside an invert field: depth = ground - invert; typing a depth moves the invert.
        static NumericUpDown DepthField(Fields f, string label, Func<decimal> ground, NumericUpDown invert)
        {
            var d = f.Number(label, (double)(ground() - invert.Value), -10000, 100000, 3);
            // Each handler clamps to the other field's range and writes only on change, which
            // keeps the two ValueChanged handlers from firing each other endlessly.
            d.ValueChanged += (s, e) => { decimal z = Math.Max(invert.Minimum, Math.Min(invert.Maximum, ground() - d.Value)); if (invert.Value != z) invert.Value = z; };
            invert.ValueChanged += (s, e) => { decimal v = Math.Max(d.Minimum, Math.Min(d.Maximum, ground() - invert.Value)); if (d.Value != v) d.Value = v; };
            return d;
        }
    }
}
