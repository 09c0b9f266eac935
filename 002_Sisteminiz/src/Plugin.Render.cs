using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Gssoft.Gscad.DatabaseServices;
using Gssoft.Gscad.Geometry;
using Gssoft.Gscad.Runtime;

namespace Sebeke
{
    // What the redraw (RefreshInTransaction) runs through besides the renderers themselves.
    public partial class Plugin : IExtensionApplication
    {
        // Pipes that carry rain water: every pipe of the storm-water system, else those of rain basins and all below them.
        static HashSet<string> RainPipeKeys(Model m)
        {
            Transaction t = Doc.Database.TransactionManager.TopTransaction;
            // Every pipe of the "YS" system counts as rain. This check only applies when a top
            // transaction is open; otherwise the basin walk below decides.
            if (t != null && Active(t, Doc.Database) == "YS") return new HashSet<string>(m.Pipes.Select(p => p.Key));
            var rain = new HashSet<string>(m.Basins.Where(h => h.Input.Kind == "Yagmur").SelectMany(h => h.Input.Pipes));
            var open = new Queue<string>(rain);
            // Breadth-first walk downstream to pipes that start where the current one ends.
            // rain.Add returns false for keys already seen, so loops end.
            while (open.Count > 0) { Pipe p = m.Pipes.FirstOrDefault(x => x.Key == open.Peek()); open.Dequeue(); if (p != null) foreach (var q in m.Pipes.Where(x => x.A == p.B && rain.Add(x.Key))) open.Enqueue(q.Key); }
            return rain;
        }
        // Field i of one Snapshot line.
        static string Piece(Dictionary<string, string> snapshot, string key, int i)
        {
            // A missing key or a short line gives "" instead of throwing.
            string line; if (!snapshot.TryGetValue(key, out line)) return ""; var parts = line.Split('|'); return i < parts.Length ? parts[i] : "";
        }
        static string LengthText(Pipe p) { return F(p.Length); }
        static bool Overlap(Extents3d a, Extents3d b, double gapX, double gapY)
        {
            // The comparisons are strict, so boxes that only touch at the widened edge do not
            // overlap.
            return a.MinPoint.X < b.MaxPoint.X + gapX && a.MaxPoint.X > b.MinPoint.X - gapX && a.MinPoint.Y < b.MaxPoint.Y + gapY && a.MaxPoint.Y > b.MinPoint.Y - gapY;
        }
        // Pipes on the longest chain from a source down to this pipe (the sketch column of its lower manhole).
        static int Rank(Model m, Pipe p) { return Rank(m, p, new HashSet<string>()); }
        static int Rank(Model m, Pipe p, HashSet<string> seen)
        {
            // A pipe already on the current path counts 0, which stops cycles.
            if (!seen.Add(p.Key)) return 0;
            // The key is removed on return, so another branch can count the same pipe again.
            int r = 1 + m.Pipes.Where(q => q.B == p.A).Select(q => Rank(m, q, seen)).DefaultIfEmpty(0).Max(); seen.Remove(p.Key); return r;
        }
        // The profile's datum follows its pipes (Standards.Datum) until the user sets it (DATUM_MANUAL13).
        static void AutoDatum(Transaction t, Model m, DBPoint marker)
        {
            // Once the manual-datum setting exists for this marker's handle, the datum is no
            // longer recalculated.
            if (Setting(t, "DATUM_MANUAL13:" + marker.Handle) != null) return;
            string[] d = ProfileData(marker); List<Pipe> pipes;
            // A chain ProfilePipes cannot build leaves the datum as it is.
            try { pipes = ProfilePipes(m, d); } catch (InvalidOperationException) { return; }
            if (pipes.Count == 0) return; string datum = F(Standards.Datum(pipes.Select(p => p.Zb)));
            // The marker is written only when the formatted datum differs, so an unchanged profile
            // is not modified.
            if (d[2] != datum) { d[2] = datum; Put(marker, d); }
        }
        // The plug-in's own text style, whatever the drawing's current style is.
        static ObjectId StableTextStyle(Transaction t)
        {
            var styles = (TextStyleTable)t.GetObject(Doc.Database.TextStyleTableId, OpenMode.ForRead);
            // The style is created once and reused afterwards.
            if (styles.Has("SB_YAZI")) return styles["SB_YAZI"];
            styles.UpgradeOpen(); var style = new TextStyleTableRecord { Name = "SB_YAZI", FileName = "txt.shx" };
            ObjectId id = styles.Add(style); t.AddNewlyCreatedDBObject(style, true); return id;
        }
        // Snapshot keys: N+node key, P+pipe key.
        static bool NodeMatchesKey(Node n, string key) { return key == "N" + n.Key; }
        static bool PipeMatchesKey(Pipe p, string key) { return key == "P" + p.Key; }
        static bool IsPipeStart(Node n, Pipe p) { return n.Key == p.A; }
        static bool IsPipeEnd(Node n, Pipe p) { return n.Key == p.B; }
        static DataTable Sheet(string title, string[] columns)
        {
            var table = new DataTable(title); foreach (string c in columns) table.Columns.Add(c); return table;
        }
    }
}
