/*
 * Small helper classes that carry state into lambdas, predicates and UI event handlers used by
 * route, profile and manhole commands. CreateOtherSystem copies a picked pipe's route into the
 * other system after asking for a name, offset, invert change and shift. RouteTableHandlers drives
 * a route table dialog whose rows hold system code, route name, a visible flag and a name-label
 * flag; RouteHover highlights whole routes under the cursor and remembers what it lit so it can
 * undo it. DepthLink keeps a depth box and an invert box consistent against a ground value, and
 * EndDepthEdit edits each pipe end's depth at one manhole. ProfilesCommand lays out one hidden
 * marker per route and writes its scale and datum data.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Windows.Forms;
using Gssoft.Gscad.ApplicationServices;
using Gssoft.Gscad.DatabaseServices;
using Gssoft.Gscad.EditorInput;
using Gssoft.Gscad.Geometry;
using Gssoft.Gscad.Runtime;

namespace Sebeke
{
    public partial class Plugin : IExtensionApplication
    {
        private sealed partial class OtherSystemCommand
        {
            /// <summary>
            /// Uses the command's id to find the source pipe; "AT" targets "YS" and any other
            /// system targets "AT".
            /// </summary>
            public void CreateOtherSystem(Transaction t, BlockTableRecord b, Model m)
            {
                Pipe pipe = ResolvePipe(t, m, id);
                if (pipe == null) throw new System.Exception("Etkin sistemden boru seçin. Sistem seçimi: SBSISTEM.");
                string current = Active(t, Doc.Database);
                string target = current == "AT" ? "YS" : "AT";
                // The target system is made active only long enough to read its route names, then
                // the current system is restored before the dialog opens.
                SetActive(t, Doc.Database, target);
                List<string> targetRoutes = Read(t, Doc.Database).Pipes.Select(p => p.Route).Distinct().ToList();
                SetActive(t, Doc.Database, current);
                using (Fields f = new Fields("Hattan diğer sistemi oluştur"))
                {
                    f.Height = 690;
                    f.Add("Kaynak → hedef", new Label() { AutoSize = true, Text = SystemName(current) + " / " + pipe.Route + " → " + SystemName(target) });
                    // The default name comes from NumberedName over the target routes, with prefix
                    // "Y" for YS and "A" otherwise.
                    TextBox nameBox = f.String("Yeni hat adı", NumberedName(targetRoutes, target == "YS" ? "Y" : "A"));
                    ComboBox sideBox = new ComboBox() { DropDownStyle = ComboBoxStyle.DropDownList };
                    sideBox.Items.AddRange(new object[] { "Akış yönüne göre sol", "Akış yönüne göre sağ" });
                    sideBox.SelectedIndex = 0;
                    f.Add("Ofset yönü", sideBox);
                    NumericUpDown offsetBox = f.Number("Ofset mesafesi (m)", 2d, 0d, 1000d, 3);
                    NumericUpDown dropBox = f.Number("Akar kot farkı (+ / − m)", 0d, -1000d, 1000d, 3);
                    NumericUpDown shiftBox = f.Number("Hat boyunca kaydırma (+ mansap / − menba m)", 0d, -1000d, 1000d, 3);
                    CheckBox connectBox = f.Flag("Önceki kopyadaki ortak bacaya bağla", true);
                    f.Add("Kot ve bağlantı", new Label() { AutoSize = true, Text = "+ değer yükseltir; − değer düşürür. Ortak baca varsa onun plan konumu korunur; bu hattın uç kotları kendi kot farkını kullanır. Zemin kotları başlangıçta kaynaktan alınır. Havza / debi kopyalanmaz." });
                    if (ShowBrandedDialog(f) != DialogResult.OK) return;
                    if (string.IsNullOrWhiteSpace(nameBox.Text)) throw new System.Exception("Hat adı boş olamaz.");
                    // Left of the flow direction keeps the offset sign, right negates it: 2 m
                    // right becomes −2.
                    CopyOffset(t, b, m, pipe.Route, nameBox.Text.Trim(), (double)offsetBox.Value * (sideBox.SelectedIndex == 0 ? 1 : -1), (double)dropBox.Value, connectBox.Checked, (double)shiftBox.Value);
                }
            }
        }

        /// <summary>
        /// Holds the model, two pipes and an earlier Snapshot for pipe and edge comparisons.
        /// </summary>
        private sealed class PipeCompare
        {
            public Model m;
            public Pipe p;
            public Pipe q;
            public Dictionary<string, string> original;

            public bool MatchesEdge(EdgeResult e) => e.Pipe.Id == q.Key;
            /// <summary>
            /// Builds a fresh Snapshot on each call; the indexers throw if the pipe's "P" key is
            /// absent on either side.
            /// </summary>
            public bool Unchanged(Pipe e) => Snapshot(m)["P" + e.Key] == original["P" + e.Key];
            public bool MissingPipe(Pipe e) => !m.Pipes.Any(s => s.Key == e.Key);
            public bool MissingNode(Node e) => !m.Nodes.Any(s => s.Key == e.Key);
            public bool IsSame(Pipe e) => e.Key == p.Key;
        }

        private sealed class KeyFilter
        {
            public Model m;

            public bool IsOrphan(string k) => !m.Pipes.Any(p => p.Key == k);
        }

        private sealed class NameMap
        {
            public Dictionary<string, string> map;

            /// <summary>
            /// Values with no mapping pass through unchanged.
            /// </summary>
            public string Map(string v) => map.ContainsKey(v) ? map[v] : v;
        }

        private sealed class RouteFilter
        {
            public HashSet<string> enabled;

            public bool IsEnabled(Pipe p) => enabled.Contains(p.Route);
        }

        private sealed class HiddenFilter
        {
            public HashSet<string> hidden;

            public bool IsShown(string r) => !hidden.Contains(r);
        }

        private sealed class OwnerFilter
        {
            public string route;

            public bool OwnsRoute(KeyValuePair<ObjectId, HashSet<string>> e) => e.Value.Contains(route);
        }

        private sealed class SlopeCalc
        {
            public Model m;

            public bool HasLength(Pipe p) => Length(m, p) > 1e-08;
            /// <summary>
            /// Percent slope from the end inverts: Za 12, Zb 11.5 over 50 m gives 1.0. Filtering
            /// with HasLength first keeps zero-length pipes out of the division.
            /// </summary>
            public double Slope(Pipe p) => 100d * (p.Za - p.Zb) / Length(m, p);
            public double PipeLength(Pipe p) => Length(m, p);
        }

        /// <summary>
        /// Row layout used by the handlers: column 0 system code, 2 route name, 3 visible flag, 4
        /// name-label flag.
        /// </summary>
        private sealed class RouteTableState
        {
            public DataTable table;
            public string selectSystem;
            public string selectName;
        }

        private sealed class DialogHolder
        {
            public Form form;
        }

        private sealed class RouteTableHandlers
        {
            public DialogHolder dialog;
            public RouteTableState state;
            public DataGridView grid;
            public Action finish;

            public void OnBound(object s, EventArgs e)
            {
                // Only the "Görünür" and "Hat adı yaz" columns are editable; the system code
                // column is hidden but kept for Matches and OnSelect.
                foreach (DataGridViewColumn column in grid.Columns) column.ReadOnly = column.Name != "Görünür" && column.Name != "Hat adı yaz";
                grid.Columns["Sistem kodu"].Visible = false;
            }

            public void Finish()
            {
                // Commits the grid's open cell edit and then the binding's current edit, so a
                // just-clicked checkbox reaches the table before the dialog closes with OK.
                grid.EndEdit();
                dialog.form.BindingContext[state.table].EndCurrentEdit();
                dialog.form.DialogResult = DialogResult.OK;
            }

            public void OnOk(object s, EventArgs e) => finish();

            /// <summary>
            /// Records the current row's system and route, forces that row visible and closes
            /// through finish; with no current row it does nothing.
            /// </summary>
            public void OnSelect(object s, EventArgs e)
            {
                if (grid.CurrentRow == null) return;
                DataRow row = ((DataRowView)grid.CurrentRow.DataBoundItem).Row;
                state.selectSystem = (string)row[0];
                state.selectName = (string)row[2];
                row[3] = true;
                finish();
            }

            public void OnShowAll(object s, EventArgs e)
            {
                // Ends any open cell edit first, so it cannot overwrite the bulk change afterward.
                grid.EndEdit();
                foreach (DataRow row in state.table.Rows) row[3] = true;
            }

            public void OnHideNames(object s, EventArgs e)
            {
                grid.EndEdit();
                foreach (DataRow row in state.table.Rows) row[4] = false;
            }
        }

        private sealed class SystemFilter
        {
            public RouteTableState state;
            public string system;

            public bool Matches(DataRow r) => (string)r[0] == system;
        }

        private sealed class TextReader
        {
            public Transaction t;

            public DBText GetText(ObjectId id) => t.GetObject(id, OpenMode.ForRead) as DBText;
            public DBText GetLabel(ObjectId id) => t.GetObject(id, OpenMode.ForRead) as DBText;
        }

        private sealed class ProfileOwner
        {
            public TextReader texts;
            public Pipe p;
            public DBPoint marker;

            /// <summary>
            /// A text is part of this profile when its render owner is "R:" plus the marker handle.
            /// </summary>
            public bool IsRendered(ObjectId id) => RenderOwner((Entity)texts.t.GetObject(id, OpenMode.ForRead)) == "R:" + marker.Handle;
            public bool IsRoute(DataRow r) => (string)r[2] == p.Route;
        }

        /// <summary>
        /// owners maps each entity to the routes it belongs to, routes maps each route back to its
        /// entities, and lit and last hold what is highlighted and its tooltip text.
        /// </summary>
        private sealed class RouteHover
        {
            public Document doc;
            public Dictionary<ObjectId, HashSet<string>> owners;
            public ILookup<string, ObjectId> routes;
            public HashSet<ObjectId> lit;
            public string last;
            public Action clear;

            /// <summary>
            /// Unhighlights every lit entity that still exists, then forgets the set and the last
            /// text so the next hover redraws.
            /// </summary>
            public void Clear()
            {
                using (Transaction t = doc.Database.TransactionManager.StartTransaction())
                {
                    foreach (ObjectId id in lit)
                    {
                        if (id.IsErased) continue;
                        Entity entity = t.GetObject(id, OpenMode.ForRead) as Entity;
                        if (entity != null) entity.Unhighlight();
                    }
                }
                lit.Clear();
                last = null;
            }

            public void OnMonitor(object s, PointMonitorEventArgs e)
            {
                try
                {
                    HashSet<string> hovered = new HashSet<string>();
                    foreach (FullSubentityPath path in e.Context.GetPickedEntities())
                    {
                        foreach (ObjectId id in path.GetObjectIds())
                        {
                            HashSet<string> names;
                            if (owners.TryGetValue(id, out names)) hovered.UnionWith(names);
                        }
                    }
                    string text = string.Join(" | ", hovered.OrderBy(x => x));
                    // The same route set as last time returns early, so moving inside one route
                    // does not clear and highlight again.
                    if (text == last) return;
                    clear();
                    last = text;
                    if (hovered.Count == 0) return;
                    using (Transaction t = doc.Database.TransactionManager.StartTransaction())
                    {
                        // Every visible entity of every hovered route is highlighted and
                        // remembered for the next clear.
                        foreach (ObjectId id in hovered.SelectMany(r => routes[r]).Distinct())
                        {
                            if (id.IsErased) continue;
                            Entity entity = t.GetObject(id, OpenMode.ForRead) as Entity;
                            if (entity != null && entity.Visible)
                            {
                                entity.Highlight();
                                lit.Add(id);
                            }
                        }
                    }
                    // More than one route means the cursor is on a shared manhole, so the tooltip
                    // hints to hover a pipe instead.
                    e.AppendToolTipText("Hat: " + text + (hovered.Count > 1 ? " (ortak baca; seçim için boruya gelin)" : ""));
                }
                catch (System.Exception ex)
                {
                    // Errors are only logged so a failure never escapes the point monitor event.
                    Log("RouteHover", ex.Message);
                }
            }
        }

        private sealed class ColorSnapshot
        {
            public Transaction t;

            public string Describe(ObjectId id)
            {
                Entity entity = t.GetObject(id, OpenMode.ForRead) as Entity;
                // Returns "handle:color", or an empty string for non-entities, for
                // ColorCheck-style comparison.
                return entity == null ? "" : id.Handle + ":" + entity.Color;
            }
        }

        private sealed class ColorCheck
        {
            public RouteView v;

            public bool Unchanged(KeyValuePair<string, string> x) => v.Colors[x.Key].ToString() == x.Value;
        }

        private sealed class DepthLink
        {
            public NumericUpDown depth;
            public bool changing;
            public Func<decimal> ground;
            public NumericUpDown invert;

            public void OnDepthChanged(object s, EventArgs e)
            {
                // The changing flag stops the loop where setting one box fires the other's handler
                // back.
                if (changing) return;
                // Invert = ground − depth: ground 100 and depth 2.5 give 97.5. An invert outside
                // the invert box's range is dropped and the box keeps its value.
                decimal invertValue = ground() - depth.Value;
                if (invertValue < invert.Minimum || invertValue > invert.Maximum) return;
                changing = true;
                invert.Value = invertValue;
                changing = false;
            }

            public void OnInvertChanged(object s, EventArgs e)
            {
                if (changing) return;
                changing = true;
                // The depth is clamped into the depth box's range instead of being dropped.
                depth.Value = Math.Max(depth.Minimum, Math.Min(depth.Maximum, ground() - invert.Value));
                changing = false;
            }

            /// <summary>
            /// The depth box follows the invert box's enabled state.
            /// </summary>
            public void OnInvertEnabledChanged(object s, EventArgs e) => depth.Enabled = invert.Enabled;
        }

        private sealed class KeyMatch
        {
            public string key;

            public bool Matches(Pipe v) => v.Key == key;
        }

        private sealed class NodePipes
        {
            public Node n;

            public bool EndsAt(Pipe p) => p.B == n.Key;
            public bool StartsAt(Pipe p) => p.A == n.Key;
        }

        private sealed class EndDepthEdit
        {
            public PromptEntityResult pick;

            public void Edit(Transaction t, BlockTableRecord b, Model m)
            {
                // A manhole is found by its own entity id, or by a picked entity whose data field
                // 2 is the manhole key alone or with "N:", "G:" or "I:" in front.
                Node n = m.Nodes.FirstOrDefault(v => v.Id == pick.ObjectId);
                if (n == null)
                {
                    string[] data = Data((Entity)t.GetObject(pick.ObjectId, OpenMode.ForRead));
                    if (data != null && data.Length >= 3) n = m.Nodes.FirstOrDefault(v => v.Key == data[2] || data[2] == "N:" + v.Key || data[2] == "G:" + v.Key || data[2] == "I:" + v.Key);
                }
                if (n == null) throw new System.Exception("Baca seçilmeli.");
                // Every pipe starting or ending at the manhole gets one box; a pipe with both ends
                // there is treated as its start end.
                List<Pipe> pipes = m.Pipes.Where(p => p.A == n.Key || p.B == n.Key).ToList();
                using (Fields form = new Fields(n.Name + " — uç derinlikleri"))
                {
                    form.Height = 650;
                    form.Add("Referans", new Label() { Text = "Derinlik = kapak kotu − ilgili boru akar kotu. Her uç ayrı; kilitli uçlar korunur.", AutoSize = true });
                    List<NumericUpDown> boxes = new List<NumericUpDown>();
                    foreach (Pipe pipe in pipes)
                    {
                        // Starting depth is ground minus that end's invert: ground 100 and Za 98.2
                        // give 1.8. Locked ends are shown but disabled.
                        NumericUpDown box = form.Number(pipe.Route + " / " + (pipe.A == n.Key ? "Çıkış" : "Giriş") + " derinlik m", n.Ground - (pipe.A == n.Key ? pipe.Za : pipe.Zb), -1000d, 1000d, 3);
                        box.Enabled = !(pipe.A == n.Key ? pipe.LockA : pipe.LockB);
                        boxes.Add(box);
                    }
                    if (ShowBrandedDialog(form) != DialogResult.OK) return;
                    // Boxes and pipes were built in the same order, so index i pairs them;
                    // disabled boxes are skipped, so locked inverts stay.
                    for (int i = 0; i < pipes.Count; i++)
                    {
                        if (!boxes[i].Enabled) continue;
                        Pipe pipe = pipes[i];
                        if (pipe.A == n.Key) pipe.Za = n.Ground - (double)boxes[i].Value; else pipe.Zb = n.Ground - (double)boxes[i].Value;
                        SavePipe(t, pipe);
                    }
                }
            }
        }

        private sealed class EdgeLookup
        {
            public Dictionary<string, EdgeInput> edges;
            public Model m;

            public double Length(string k) => edges[k].Length;
            /// <summary>
            /// Describes a pipe as "route:start manhole name"; First throws when the start node is
            /// missing.
            /// </summary>
            public string Describe(Pipe q) => q.Route + ":" + m.Nodes.First(n => n.Key == q.A).Name;
        }

        private sealed class EdgeContext
        {
            public EdgeLookup lookup;
            public EdgeInput e;
            public Pipe p;

            public bool IsPipe(Pipe v) => v.Key == e.Id;
            public bool IsFrom(Node n) => n.Key == e.From;
            public bool IsTo(Node n) => n.Key == e.To;
            public bool IsRainBasin(Basin h) => h.Input.Pipes.Contains(e.Id) && h.Input.Kind == "Yagmur";
            /// <summary>
            /// A pipe is upstream when it ends where this pipe starts.
            /// </summary>
            public bool IsUpstream(Pipe q) => q.B == p.A;
        }

        private sealed partial class ProfilesCommand
        {
            public PromptPointResult point;

            public void DrawProfiles(Transaction t, BlockTableRecord b, Model m)
            {
                ProfilesContext shared = new ProfilesContext();
                shared.owner = this;
                shared.m = m;
                // Scales are stored as 500 / denominator, so 1/1000 gives 0.5 and 1/100 gives 5. A
                // zero answer gives infinity and a negative one a negative scale, and the next
                // check rejects both.
                double horizontal = 500d / Ask("Yatay ölçek 1 /", 1000d);
                double vertical = 500d / Ask("Düşey ölçek 1 /", 100d);
                if (horizontal <= 0d || vertical <= 0d || double.IsInfinity(horizontal) || double.IsInfinity(vertical)) throw new System.Exception("Ölçek pozitif olmalı.");
                double y = point.Value.Y;
                // Routes with any "Ana" pipe come first, then routes by the name of their last
                // downstream manhole, ignoring case.
                var groups = shared.m.Pipes.GroupBy(p => p.Route)
                    .OrderBy(g => g.Any(p => p.Role == "Ana") ? 0 : 1)
                    .ThenBy(g => shared.LastNodeName(g), StringComparer.OrdinalIgnoreCase);
                foreach (IGrouping<string, Pipe> group in groups)
                {
                    ProfileGroupScope groupScope = new ProfileGroupScope();
                    groupScope.context = shared;
                    groupScope.owner = this;
                    groupScope.g = group;
                    ProfileMarkerScope markerScope = new ProfileMarkerScope();
                    markerScope.groupScope = groupScope;
                    markerScope.context = shared;
                    markerScope.owner = this;
                    List<Pipe> pipes = Ordered(groupScope.g.ToList());
                    markerScope.marker = shared.m.Profiles.FirstOrDefault(groupScope.IsGroupProfile);
                    // Profiles picked by IsOtherProfile are erased from the drawing and the model;
                    // ToList lets the loop remove from the list it reads.
                    foreach (DBPoint profile in shared.m.Profiles.Where(markerScope.IsOtherProfile).ToList())
                    {
                        profile.UpgradeOpen();
                        profile.Erase();
                        shared.m.Profiles.Remove(profile);
                    }
                    // The route's existing marker is reused and moved; only a route without one
                    // gets a new marker.
                    if (markerScope.marker == null)
                    {
                        markerScope.marker = new DBPoint(new Point3d(point.Value.X, y, 0d));
                        Add(t, b, markerScope.marker, "SB_VERI");
                        shared.m.Profiles.Add(markerScope.marker);
                    }
                    else
                    {
                        markerScope.marker.UpgradeOpen();
                        markerScope.marker.Position = new Point3d(point.Value.X, y, 0d);
                    }
                    markerScope.marker.Visible = false;
                    double datum = Standards.Datum(pipes.Select(p => p.Zb));
                    // The data is rewritten to five fields, so any section fields stored earlier
                    // are dropped.
                    Put(markerScope.marker, new string[] { "R", groupScope.g.Key, F(datum), F(vertical), F(horizontal) });
                    double top = pipes.SelectMany(p => new string[] { p.A, p.B }).Distinct().Max(key => shared.GroundOf(key));
                    // Space per route is at least 90 plus a 30 gap: top ground 105, datum 95 and
                    // scale 5 give max(90, 110) + 30 = 140.
                    y -= Math.Max(90d, 60d + (top - datum) * vertical) + 30d;
                }
                Doc.Editor.WriteMessage("\nAna ve yan hatlar kesintisiz profillendi. 60×90 paftalar için SBPAFTALAYOUT kullanın; uzun profiller paftada devam pencerelerine ayrılır.");
            }

            internal sealed class ProfilesContext
            {
                public ProfilesCommand owner;
                public Model m;

                /// <summary>
                /// Name of the downstream end manhole of the route's last ordered pipe; used as the
                /// sort key above.
                /// </summary>
                public string LastNodeName(IGrouping<string, Pipe> g) => m.Nodes.First(n => n.Key == Ordered(g.ToList()).Last().B).Name;

                public double GroundOf(string k) => m.Nodes.First(n => n.Key == k).Ground;
            }

            internal sealed partial class ProfileGroupScope
            {
                public ProfilesContext context;
                public ProfilesCommand owner;
                public IGrouping<string, Pipe> g;
            }
        }
    }
}
