/*
 * Turns tagged entities in the current space into a Model and writes model changes back as tag
 * lists. Read sorts each entity by the first field of its data list. It then replaces pipe lengths
 * with manhole-to-manhole distances, lets ReadRouteFields fill route data from the key lookup, and
 * finds each basin's outlet. NewNode and NewPipe add the entity before saving, because SaveNode
 * and SavePipe open it by Id, and their field orders match the indexes Read parses. The remaining
 * helpers derive values from the model: a pipe from any linked entity, manhole inverts, flow
 * order, profile ranges and a comparable snapshot.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Gssoft.Gscad.DatabaseServices;
using Gssoft.Gscad.Geometry;
using Gssoft.Gscad.Runtime;

namespace Sebeke
{
    // The network model read from the drawing: manholes are circles ("N"), pipes lines ("P"),
    // labels "L", profile markers DBPoints ("R"), basins closed polylines ("H").
    public partial class Plugin : IExtensionApplication
    {
        static Model Read(Transaction t, Database db)
        {
            var m = new Model(); BlockTableRecord b = Space(t, db); m.Drawing = b.ObjectId;
            foreach (ObjectId id in b)
            {
                var e = t.GetObject(id, OpenMode.ForRead) as Entity; string[] data = Data(e);
                // Entities without a data list are skipped. Anything tagged but not matched below
                // goes to ReadBasin, including an "N" or "P" list that is too short or sits on the
                // wrong entity type.
                if (data == null || data.Length == 0) continue;
                // Label offsets are read only when both fields exist (more than six entries);
                // otherwise they default to 5 and -.8. Lists without index 8 get the status
                // "Manuel".
                if (data[0] == "N" && e is Circle && data.Length >= 5)
                    m.Nodes.Add(new Node { Id = id, Key = data[1], P = ((Circle)e).Center, Ground = Num(data[2]), Invert = Num(data[3]), Name = data[4],
                        LabelX = data.Length > 6 ? Num(data[5]) : 5, LabelY = data.Length > 6 ? Num(data[6]) : -.8, GroundAuto = data.Length > 7 && data[7] == "1", GroundStatus = data.Length > 8 ? data[8] : "Manuel" });
                else if (data[0] == "P" && e is Line && data.Length >= 8)
                    m.Pipes.Add(new Pipe { Id = id, Key = data[1], A = data[2], B = data[3], Route = data[4], Diameter = Num(data[5]), Za = Num(data[6]), Zb = Num(data[7]),
                        N = data.Length > 8 ? Num(data[8]) : .013, Role = data.Length > 9 ? data[9] : "Ana", Material = data.Length > 10 ? data[10] : "",
                        LockA = data.Length > 11 && data[11] == "1", LockB = data.Length > 12 && data[12] == "1", LockDiameter = data.Length > 13 && data[13] == "1", Length = ((Line)e).Length });
                else if (data[0] == "L") m.Labels.Add(id);
                else if (data[0] == "R" && e is DBPoint) m.Profiles.Add((DBPoint)e);
                else ReadBasin(m, e, data);
            }
            // Duplicate manhole keys are tolerated: the first node read wins in this lookup.
            var nodes = m.Nodes.GroupBy(n => n.Key).ToDictionary(g => g.Key, g => g.First());
            // A pipe whose two manholes both exist takes their plan distance as its length instead
            // of the line length; manholes at (0,0) and (30,40) give 50.
            foreach (var p in m.Pipes) if (nodes.ContainsKey(p.A) && nodes.ContainsKey(p.B)) p.Length = nodes[p.A].P.DistanceTo(nodes[p.B].P);
            ReadRouteFields(m, nodes);
            // A basin's outlet is the end of one of its pipes that no other pipe of the same basin
            // continues from. With a→b and b→c in the basin, b continues, so the outlet is c. If
            // every end continues, or the basin has no pipes, OutNode is null.
            foreach (var h in m.Basins) h.Input.OutNode = m.Pipes.Where(p => h.Input.Pipes.Contains(p.Key) && !m.Pipes.Any(q => q.A == p.B && h.Input.Pipes.Contains(q.Key))).Select(p => p.B).FirstOrDefault();
            return m;
        }
        static Node NewNode(Transaction t, BlockTableRecord b, Model m, Point3d p, double ground, double depth)
        {
            // The key is a 32-digit hex GUID and the position is flattened to Z 0. The invert is
            // derived from depth: ground 110 and depth 10 give invert 100.
            var n = new Node { Key = Guid.NewGuid().ToString("N"), P = new Point3d(p.X, p.Y, 0), Ground = ground, Invert = ground - depth, Name = NextNodeName(t, m) };
            // The circle must exist before SaveNode, which opens the node through its Id.
            n.Id = Add(t, b, new Circle(n.P, Vector3d.ZAxis, .5), "baca"); m.Nodes.Add(n); SaveNode(t, n); return n;
        }
        static Pipe NewPipe(Transaction t, BlockTableRecord b, Model m, Node start, Node end, double diameter, string route, double za, double zb, string material = "")
        {
            // Length comes from the manhole positions and a null material is stored as empty.
            // Roughness and role are not set here.
            var p = new Pipe { Key = Guid.NewGuid().ToString("N"), A = start.Key, B = end.Key, Route = route, Diameter = diameter, Za = za, Zb = zb, Material = material ?? "", Length = start.P.DistanceTo(end.P) };
            p.Id = Add(t, b, new Line(start.P, end.P), "Boru"); m.Pipes.Add(p); SavePipe(t, p); return p;
        }
        static void SaveNode(Transaction t, Node n)
        {
            // Writes all nine fields, so on the next pass Read finds the label offsets, auto flag
            // and status.
            Put((Entity)t.GetObject(n.Id, OpenMode.ForWrite), "N", n.Key, F(n.Ground), F(n.Invert), n.Name, F(n.LabelX), F(n.LabelY), n.GroundAuto ? "1" : "0", n.GroundStatus);
        }
        static void SaveNode(Transaction t, Model m, Node n) { SaveNode(t, n); }
        static void SavePipe(Transaction t, Pipe p)
        {
            // Field order must stay aligned with Read: diameter at 5, levels at 6 and 7, roughness
            // 8, role 9, material 10, locks 11 to 13.
            Put((Entity)t.GetObject(p.Id, OpenMode.ForWrite), "P", p.Key, p.A, p.B, p.Route, F(p.Diameter), F(p.Za), F(p.Zb), F(p.N), p.Role, p.Material,
                p.LockA ? "1" : "0", p.LockB ? "1" : "0", p.LockDiameter ? "1" : "0");
        }
        // A plan pipe, or the plan pipe a profile line ("PIPE" + handle) or a pipe label stands for.
        static Pipe ResolvePipe(Transaction t, Model m, ObjectId id)
        {
            // A null id returns the failed lookup result without opening anything.
            Pipe p = m.Pipes.FirstOrDefault(x => x.Id == id); if (p != null || id.IsNull) return p;
            string[] d = Data(t.GetObject(id, OpenMode.ForRead) as Entity); if (d == null || d.Length < 2) return null;
            // A profile line's list carries "PIPE" and the plan pipe's handle as text.
            if (d.Length >= 3 && d[1] == "PIPE") return m.Pipes.FirstOrDefault(x => x.Id.Handle.ToString() == d[2]);
            // Otherwise any later field matches a pipe key, either exactly or after a
            // one-character prefix and ':', as in "A:key".
            return m.Pipes.FirstOrDefault(x => d.Skip(1).Any(v => v == x.Key || v.Length > 2 && v[1] == ':' && v.Substring(2) == x.Key));
        }
        // A manhole's invert is the lowest end of the pipes that meet in it.
        static void SyncInverts(Transaction t, Model m)
        {
            foreach (var n in m.Nodes)
            {
                // Each pipe contributes the level at the end touching this manhole: Za when it
                // starts here, Zb when it ends here.
                var ends = m.Pipes.Where(p => p.A == n.Key || p.B == n.Key).Select(p => p.A == n.Key ? p.Za : p.Zb).ToList();
                // An inflow ending at 98.20 and an outflow starting at 98.00 set the invert to
                // 98.00. Manholes without pipes keep their value, and a node is saved only when it
                // changes.
                if (ends.Count > 0 && ends.Min() != n.Invert) { n.Invert = ends.Min(); SaveNode(t, n); }
            }
        }
        /// <summary>
        /// Nearest manhole within 1.5 drawing units of the point, or null.
        /// </summary>
        static Node Near(Model m, Point3d p) { return m.Nodes.Where(n => n.P.DistanceTo(p) < 1.5).OrderBy(n => n.P.DistanceTo(p)).FirstOrDefault(); }
        // One route's pipes in flow order, upstream first.
        static List<Pipe> Ordered(List<Pipe> pipes)
        {
            // Chain orders the edges, and each edge is mapped back to its pipe by key.
            return RouteTools.Chain(pipes.Select(RouteEdge)).Select(e => pipes.First(p => p.Key == e.Id)).ToList();
        }
        // A profile marker's list: R, route, datum, vertical and horizontal scale, first and last pipe keys.
        static string[] ProfileData(DBPoint marker)
        {
            // Short lists are padded to five entries, with ".5" at index 4 and "0" elsewhere;
            // ["R","A"] becomes ["R","A","0","0",".5"].
            var d = Data(marker).ToList(); while (d.Count < 5) d.Add(d.Count == 4 ? ".5" : "0"); return d.ToArray();
        }
        static List<Pipe> ProfilePipes(Model m, string[] d)
        {
            List<Pipe> route = Ordered(m.Pipes.Where(p => p.Route == d[1]).ToList());
            // Without both a first and a last pipe key, the whole ordered route is the profile.
            if (d.Length < 7 || string.IsNullOrEmpty(d[5]) || string.IsNullOrEmpty(d[6])) return route;
            var range = RouteTools.Range(route.Select(RouteEdge), d[5], d[6]);
            // Filtering the ordered route keeps flow order inside the chosen range.
            return route.Where(p => range.Contains(p.Key)).ToList();
        }
        // Each node and pipe as one comparable line: N+key and P+key -> values joined by '|'.
        static Dictionary<string, string> Snapshot(Model m)
        {
            var s = new Dictionary<string, string>();
            // Positions and levels pass through F, so values compare as formatted text. Ids and
            // lengths are left out.
            foreach (var n in m.Nodes) s["N" + n.Key] = string.Join("|", n.Name, F(n.P.X), F(n.P.Y), F(n.Ground), F(n.Invert));
            foreach (var p in m.Pipes) s["P" + p.Key] = string.Join("|", p.Route, F(p.Diameter), F(p.Za), F(p.Zb), F(p.N), p.Material, p.A, p.B,
                (p.LockA ? "1" : "0") + (p.LockB ? "1" : "0") + (p.LockDiameter ? "1" : "0"), p.Role);
            return s;
        }
    }
}
