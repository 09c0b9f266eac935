/*
 * Small holder classes keep a transaction, model, pipe, node or name as public fields and expose
 * predicates and lookups over pipes, nodes, issues and profile markers; their fields must be set
 * before a member is called. Some link to an outer holder (Outer, Model, Before, Pick) to reach
 * shared state. Several also carry a command body taking a transaction, block and model: profile
 * scale settings, terrain linking, route rename, split and merge. These bodies resolve the picked
 * pipe, ask for input, and return without writing when a dialog or preview is declined.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Gssoft.Gscad.ApplicationServices;
using Gssoft.Gscad.Colors;
using Gssoft.Gscad.DatabaseServices;
using Gssoft.Gscad.EditorInput;
using Gssoft.Gscad.Geometry;
using Gssoft.Gscad.GraphicsInterface;
using Gssoft.Gscad.Runtime;

namespace Sebeke
{
    public partial class Plugin : IExtensionApplication
    {
        private sealed partial class ProfileSettingsScope
        {
            /// <summary>
            /// Entity picked by the user; Edit resolves it to a plan pipe and does nothing when it
            /// is not one.
            /// </summary>
            public ObjectId id;
            public void Edit(Transaction t, BlockTableRecord b, Model m)
            {
                Pipe p = ResolvePipe(t, m, id);
                if (p == null) return;
                // A profile marker's second data field is its route name, so every profile of the
                // picked pipe's route is edited together.
                List<DBPoint> profiles = m.Profiles.Where(a => Data(a)[1] == p.Route).ToList();
                if (profiles.Count == 0) throw new System.Exception("Bu hatta profil yok.");
                string[] data = Data(profiles[0]);
                using (Fields dialog = new Fields("Profil ayarları — " + p.Route))
                {
                    NumericUpDown datum = dialog.Number("Kıyas kotu", Num(data[2]), -10000d, 100000d, 3);
                    // Scales are stored as 500 / denominator: a stored 0.5 shows as 1/1000. A
                    // marker without the fifth field defaults to 1/1000 horizontally.
                    NumericUpDown horizontal = dialog.Number("Yatay ölçek: 1 /", data.Length > 4 ? 500d / Num(data[4]) : 1000d, 1d, 100000d, 1);
                    NumericUpDown vertical = dialog.Number("Düşey ölçek: 1 /", 500d / Num(data[3]), 1d, 100000d, 1);
                    dialog.Add("Uygulama", new Label { Text = "Aynı hattın tüm profilleri güncellenir. Çizim birimi: metre; pafta temel ölçeği 1/500.", AutoSize = true });
                    if (ShowBrandedDialog(dialog) != DialogResult.OK) return;
                    foreach (DBPoint marker in profiles)
                    {
                        // Each marker is flagged as having a manually set datum before its values
                        // are replaced.
                        StoreSetting(t, b, "DATUM_MANUAL13:" + marker.Handle, new[] { "1" });
                        string[] values = ProfileData(marker);
                        values[2] = F((double)datum.Value);
                        // Reverse of the dialog conversion: a vertical 1/100 is stored as 500 /
                        // 100 = 5.
                        values[3] = F(500d / (double)vertical.Value);
                        values[4] = F(500d / (double)horizontal.Value);
                        Put(marker, values);
                    }
                }
            }
        }

        private sealed class LabelKeyScope
        {
            public string labelKey;

            /// <summary>
            /// A label text matches when its data has exactly seven fields and the third equals
            /// labelKey.
            /// </summary>
            public bool Matches(DBText e) => Data(e).Length == 7 && Data(e)[2] == labelKey;
        }

        private sealed class LabelReadScope
        {
            public LabelKeyScope Outer;
            public Transaction t;

            public DBObject Open(ObjectId id) => t.GetObject(id, OpenMode.ForRead);
        }

        private sealed class LabelObjectScope
        {
            public LabelKeyScope Outer;
            public Transaction t;

            public DBObject Open(ObjectId id) => t.GetObject(id, OpenMode.ForRead);
        }

        private sealed class EdgeLengthScope
        {
            public Dictionary<string, EdgeInput> edges;

            /// <summary>
            /// Throws KeyNotFoundException for an id missing from edges.
            /// </summary>
            public double LengthOf(string id) => edges[id].Length;
        }

        private sealed class EdgeScope
        {
            public EdgeLengthScope Lengths;
            public EdgeInput e;

            public bool IsFrom(Node n) => n.Key == e.From;
            public bool IsTo(Node n) => n.Key == e.To;
            /// <summary>
            /// True when the basin lists this edge's id among the pipes it drains into.
            /// </summary>
            public bool ServesBasin(Basin h) => h.Input.Pipes.Contains(e.Id);
        }

        private sealed class VertexScope
        {
            public Transaction t;

            /// <summary>
            /// The cast throws when the id is not a 3D polyline vertex.
            /// </summary>
            public Point3d PositionOf(ObjectId v) => ((PolylineVertex3d)t.GetObject(v, OpenMode.ForRead)).Position;
        }

        private sealed class TerrainLinkScope
        {
            public double span;
            public double step;
            public ObjectId[] ids;

            /// <summary>
            /// Builds a surface from the chosen source objects and previews, per manhole, the old
            /// and new cover level. Nothing is written unless the preview is accepted; then the
            /// link is stored and every manhole is switched to automatic ground level, whether or
            /// not it lies on the surface.
            /// </summary>
            public void Apply(Transaction t, BlockTableRecord b, Model m)
            {
                TerrainSurface terrain = BuildTerrain(t, ids, span, step);
                DataTable table = new DataTable();
                foreach (string column in new[] { "Baca", "Eski kapak kotu", "Yeni kapak kotu", "Durum" })
                    table.Columns.Add(column);
                int covered = 0;
                foreach (Node n in m.Nodes)
                {
                    double z;
                    // Height reports whether the point falls on the surface; z is used only then.
                    bool inside = terrain.Height(n.P.X, n.P.Y, out z);
                    if (inside) covered++;
                    table.Rows.Add(n.Name, S(n.Ground), inside ? S(z) : "—", inside ? "Güncellenecek" : "Eski kot korunacak; tasarımda engel");
                }
                string note = "Boru uç kotları korunur. Baca konumu veya kaynak geometri değiştiğinde kapak kotu tekrar hesaplanır.\n"
                    + terrain.Faces.Count + " üçgen; " + covered + " / " + m.Nodes.Count
                    + " baca kapsamda. Sıfır kotlu 2B çizimlerin gerçek arazi olup olmadığını kontrol edin.";
                // The last argument is true only when at least one manhole is covered or the model
                // has none.
                if (!Preview("Arazi kotu önizleme", table, note, covered > 0 || m.Nodes.Count == 0)) return;
                // The link lives in a single hidden point under key T on SB_VERI, created on first
                // use and reused afterwards.
                DBPoint setting = Setting(t, "T");
                if (setting == null)
                {
                    setting = new DBPoint(Point3d.Origin);
                    Add(t, b, setting, "SB_VERI");
                    setting.Visible = false;
                }
                // Stored as T, span, step and then the hex handle of each source object: two
                // sources give five values.
                List<string> values = new List<string> { "T", F(span), F(step) };
                values.AddRange(ids.Select(id => id.Handle.ToString()));
                SaveTerrainValues(t, setting, values.ToArray());
                foreach (Node n in m.Nodes)
                {
                    n.GroundAuto = true;
                    SaveNode(t, n);
                }
                Doc.Editor.WriteMessage("\nArazi bağlantısı kaydedildi. Boru kotları değiştirilmedi.");
            }
        }

        private sealed class NodeIssueScope
        {
            public Node node;

            /// <summary>
            /// Only issues of level Engel on this exact manhole count.
            /// </summary>
            public bool IsBlocking(ProjectIssue issue) => issue.Id == node.Id && issue.Level == "Engel";
        }

        private sealed class BeforeLevelsScope
        {
            public Dictionary<string, double> before;

            /// <summary>
            /// Exact comparison of the upstream level with the snapshot taken under the pipe key; a
            /// pipe missing from the snapshot throws.
            /// </summary>
            public bool Unchanged(Pipe p) => p.Za == before[p.Key];
        }

        private sealed class ProposalPipeScope
        {
            public BeforeLevelsScope Before;
            public Pipe p;

            public bool Matches(DesignProposal item) => item.Key == p.Key;
        }

        private sealed class NodeLevelScope
        {
            public BeforeLevelsScope Before;
            public Node n;

            public bool Touches(Pipe p) => p.A == n.Key || p.B == n.Key;
            /// <summary>
            /// Assumes the pipe touches the node: the upstream level when it starts there,
            /// otherwise the downstream one.
            /// </summary>
            public double LevelAt(Pipe p) => p.A == n.Key ? p.Za : p.Zb;
        }

        private sealed class ObjectReadScope
        {
            public Transaction t;

            public DBObject Open(ObjectId id) => t.GetObject(id, OpenMode.ForRead);
        }

        private sealed class EntityReadScope
        {
            public Transaction t;

            public Entity OpenEntity(ObjectId id) => t.GetObject(id, OpenMode.ForRead) as Entity;
        }

        private sealed class PipeEndsScope
        {
            public Pipe p;

            public bool IsStart(Node n) => n.Key == p.A;
            public bool IsEnd(Node n) => n.Key == p.B;
        }

        private sealed class NodePipesScope
        {
            public Node n;

            public bool Touches(Pipe p) => p.A == n.Key || p.B == n.Key;
            public bool IsOutgoing(Pipe p) => p.A == n.Key;
            public bool IsIncoming(Pipe p) => p.B == n.Key;
            /// <summary>
            /// Same test as IsOutgoing.
            /// </summary>
            public bool StartsHere(Pipe p) => p.A == n.Key;
        }

        private sealed class OutgoingScope
        {
            public NodePipesScope Node;
            public Pipe outgoing;

            /// <summary>
            /// An incoming pipe whose downstream level lies more than 1e-6 below the outgoing
            /// pipe's upstream level: Zb 99.50 against Za 99.60 is true.
            /// </summary>
            public bool IsBelow(Pipe p) => p.Zb < outgoing.Za - 1e-06;
        }

        private sealed class PipeNodeScope
        {
            public Pipe p;

            public bool IsStart(Node n) => n.Key == p.A;
            public bool IsEnd(Node n) => n.Key == p.B;
        }

        private sealed class ResultPipeScope
        {
            public EdgeResult r;

            /// <summary>
            /// Compares the result's pipe id with the candidate's key, not its object id.
            /// </summary>
            public bool Matches(Pipe candidate) => candidate.Key == r.Pipe.Id;
        }

        private sealed class DesignEdgeScope
        {
            public Model m;

            /// <summary>
            /// Copies a pipe's levels, locks and diameter into a design edge, with ground levels
            /// from its end manholes. Length is the straight distance between the manhole points:
            /// (0,0) to (30,40) gives 50. A missing end manhole throws.
            /// </summary>
            public DesignEdge ToDesignEdge(Pipe p)
            {
                Node a = m.Nodes.FirstOrDefault(n => n.Key == p.A);
                Node b = m.Nodes.FirstOrDefault(n => n.Key == p.B);
                if (a == null || b == null) throw new System.Exception("Eksik baca bağlantısı.");
                return new DesignEdge
                {
                    Key = p.Key,
                    From = p.A,
                    To = p.B,
                    Length = a.P.DistanceTo(b.P),
                    GroundA = a.Ground,
                    GroundB = b.Ground,
                    DiameterMm = p.Diameter,
                    Za = p.Za,
                    Zb = p.Zb,
                    LockA = p.LockA,
                    LockB = p.LockB
                };
            }
        }

        private sealed class ModelScope
        {
            public Model m;
        }

        private sealed class ProposalScope
        {
            public ModelScope Model;
            public Pipe p;

            public bool Matches(DesignProposal candidate) => candidate.Key == p.Key;
        }

        private sealed class PipeIssueScope
        {
            public ModelScope Model;
            public Pipe p;

            /// <summary>
            /// An issue concerns the pipe when it is on the pipe, has no object at all, or is on
            /// either end manhole.
            /// </summary>
            public bool Concerns(ProjectIssue issue)
            {
                return issue.Id == p.Id || issue.Id.IsNull
                    || Model.m.Nodes.Any(n => n.Id == issue.Id && (n.Key == p.A || n.Key == p.B));
            }
        }

        private sealed class NodeLevelModelScope
        {
            public ModelScope Model;
            public Node n;

            public bool Touches(Pipe p) => p.A == n.Key || p.B == n.Key;
            public double LevelAt(Pipe p) => p.A == n.Key ? p.Za : p.Zb;
        }

        private sealed class RouteNameScope
        {
            public string name;

            public bool OnRoute(Pipe p) => p.Route == name;
        }

        private sealed class RoutePickScope
        {
            public Pipe first;
            public Transaction t;
            public Model m;

            public Pipe Resolve(ObjectId id) => ResolvePipe(t, m, id);
            public bool SameRoute(Pipe p) => p.Route == first.Route;
            /// <summary>
            /// Throws when no pipe has the key.
            /// </summary>
            public Pipe ByKey(string k) => m.Pipes.First(p => p.Key == k);
        }

        private sealed class ChosenRoutesScope
        {
            public RoutePickScope Pick;
            public List<Pipe> chosen;

            /// <summary>
            /// True for a pipe on the route of any chosen pipe.
            /// </summary>
            public bool OnChosenRoute(Pipe p) => chosen.Any(q => q.Route == p.Route);
        }

        private sealed class OldNamesScope
        {
            public IEnumerable<string> oldNames;

            /// <summary>
            /// Reads the route name from the marker's second data field.
            /// </summary>
            public bool OnOldRoute(DBPoint marker) => oldNames.Contains(Data(marker)[1]);
        }

        private sealed class RouteRenameScope
        {
            public ObjectId id;

            /// <summary>
            /// Asks for the new name before the role dialog, so cancelling the role dialog changes
            /// nothing. Every pipe of the old route gets the new name and role, then hidden/named
            /// route state and profile markers follow the new name.
            /// </summary>
            public void Apply(Transaction t, BlockTableRecord b, Model m)
            {
                Pipe pipe = ResolvePipe(t, m, id);
                if (pipe == null) throw new System.Exception("Şebeke borusu seçilmeli.");
                string old = pipe.Route;
                string name = NewRouteName(m, "Yeni hat adı", old, new[] { old });
                using (Fields dialog = new Fields("Hat türü"))
                {
                    ComboBox role = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList };
                    role.Items.AddRange(new object[] { "Ana", "Yan" });
                    // Any role other than Yan shows as Ana.
                    role.SelectedIndex = pipe.Role == "Yan" ? 1 : 0;
                    dialog.Add("Hat türü", role);
                    if (ShowBrandedDialog(dialog) != DialogResult.OK) return;
                    foreach (Pipe routePipe in m.Pipes.Where(q => q.Route == old))
                    {
                        routePipe.Route = name;
                        routePipe.Role = (string)role.SelectedItem;
                        SavePipe(t, routePipe);
                    }
                    RenameRouteState(t, new Dictionary<string, string> { { old, name } });
                    RenameMarkers(t, m, new[] { old }, name);
                }
            }
        }

        private sealed class RouteSplitScope
        {
            public string route;
            public string firstDownstream;
            public string newName;

            public bool OnRoute(Pipe p) => p.Route == route;
            public bool IsFirstDownstream(Pipe p) => p.Key == firstDownstream;
            public bool OnNewRoute(Pipe p) => p.Route == newName;
            public bool MarksRoute(DBPoint marker) => Data(marker)[1] == route;
        }

        private sealed class RouteSplitCommandScope
        {
            public ObjectId id;

            /// <summary>
            /// The default name for the downstream part is the route name plus -2; the picked
            /// pipe's key is where SplitRouteAt divides the route.
            /// </summary>
            public void Apply(Transaction t, BlockTableRecord b, Model m)
            {
                Pipe pipe = ResolvePipe(t, m, id);
                if (pipe == null) throw new System.Exception("Şebeke borusu seçilmeli.");
                string name = NewRouteName(m, "Mansap parçasının yeni hat adı", pipe.Route + "-2", new string[0]);
                SplitRouteAt(t, b, m, pipe.Route, pipe.Key, name);
                Doc.Editor.WriteMessage("\nHat ortak bacada ikiye ayrıldı. Mevcut profil menba parçasını gösterir; yeni profil 150 m aşağıdadır. Profil işaretini taşıyarak yerleştirebilirsiniz.");
            }
        }

        private sealed class RouteMergeScope
        {
            public string first;
            public string second;

            public bool OnEither(Pipe p) => p.Route == first || p.Route == second;
            public bool OnFirst(Pipe p) => p.Route == first;
            public bool MarksEither(DBPoint marker) => Data(marker)[1] == first || Data(marker)[1] == second;
            public bool MarksFirst(DBPoint marker) => Data(marker)[1] == first;
        }

        private sealed class RouteMergeCommandScope
        {
            public ObjectId first;
            public ObjectId second;

            /// <summary>
            /// Joins the upstream route of the first pick with the downstream route of the second
            /// under one name, then renumbers pipe codes. The chain built from both routes' pipes
            /// must start on the first route, so the picks must be in flow order.
            /// </summary>
            public void Apply(Transaction t, BlockTableRecord b, Model m)
            {
                Pipe a = ResolvePipe(t, m, first);
                Pipe z = ResolvePipe(t, m, second);
                if (a == null || z == null) throw new System.Exception("İki şebeke borusu seçin.");
                string name = NewRouteName(m, "Birleşik hat adı", a.Route, new[] { a.Route, z.Route });
                DataTable table = new DataTable();
                table.Columns.Add("Hat");
                table.Columns.Add("Boru sayısı");
                foreach (string route in new[] { a.Route, z.Route })
                    table.Rows.Add(route, m.Pipes.Count(p => p.Route == route));
                List<EdgeInput> chain = RouteTools.Chain(m.Pipes.Where(p => p.Route == a.Route || p.Route == z.Route).Select<Pipe, EdgeInput>(RouteEdge));
                // Only the chain's first edge is checked.
                if (chain.First().Route != a.Route) throw new System.Exception("Önce menba, sonra mansap hattını seçin.");
                if (!Preview("Hatları birleştir", table, "Ortak bacalı, aynı akış yönünde kesintisiz hatlar birleşir. Birinci hattın türü ve bir profili korunur; iki hattın diğer profil işaretleri kaldırılır. Borular ve havza atamaları korunur.", true)) return;
                MergeRoutes(t, m, a.Route, z.Route, name);
                List<Pipe> ordered = Ordered(m.Pipes.Where(p => p.Route == name).ToList());
                // Rows are key|code; a row is dropped when it starts with a merged pipe's key plus
                // the bar, so key P1 does not remove the row of P12.
                List<string> codes = ReadRecord(t, Doc.Database, "BSH_PIPECODES13")
                    .Where(row => !ordered.Any(p => row.StartsWith(p.Key + "|")))
                    .ToList();
                // Codes follow the upstream-to-downstream order with three-digit numbers: name K1
                // over three pipes gives K1-001, K1-002, K1-003.
                for (int i = 0; i < ordered.Count; i++)
                    codes.Add(ordered[i].Key + "|" + name + "-" + (i + 1).ToString("000"));
                WriteRecord(t, Doc.Database, "BSH_PIPECODES13", codes);
                Doc.Editor.WriteMessage("\nBoru kodları " + name + "-001 ile başlayarak menbadan mansaba düzenlendi.");
            }
        }

        private sealed class IssueModelScope
        {
            public Model m;
        }

        private sealed class RoutePipeIssueScope
        {
            public IssueModelScope Model;
            public Pipe p;

            public bool Concerns(ProjectIssue issue)
            {
                // Same rule as PipeIssueScope: on the pipe, without an object, or on either end
                // manhole.
                return issue.Id == p.Id || issue.Id.IsNull
                    || Model.m.Nodes.Any(n => n.Id == issue.Id && (n.Key == p.A || n.Key == p.B));
            }
        }
    }
}
