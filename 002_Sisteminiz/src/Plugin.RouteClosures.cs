using System;
using System.Collections.Generic;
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
        private sealed partial class me
        {
            public void CreateOtherSystem(Transaction t, BlockTableRecord b, Model m)
            {
                Pipe a = ResolvePipe(t, m, id);
                if (a == null) throw new System.Exception("Etkin sistemden boru seçin. Sistem seçimi: SBSISTEM.");
                string c = Active(t, Doc.Database);
                string d = c == "AT" ? "YS" : "AT";
                SetActive(t, Doc.Database, d);
                List<string> e = Read(t, Doc.Database).Pipes.Select(p => p.Route).Distinct().ToList();
                SetActive(t, Doc.Database, c);
                using (Fields f = new Fields("Hattan diğer sistemi oluştur"))
                {
                    f.Height = 690;
                    f.Add("Kaynak → hedef", new Label() { AutoSize = true, Text = SystemName(c) + " / " + a.Route + " → " + SystemName(d) });
                    TextBox g = f.String("Yeni hat adı", NumberedName(e, d == "YS" ? "Y" : "A"));
                    ComboBox h = new ComboBox() { DropDownStyle = ComboBoxStyle.DropDownList };
                    h.Items.AddRange(new object[] { "Akış yönüne göre sol", "Akış yönüne göre sağ" });
                    h.SelectedIndex = 0;
                    f.Add("Ofset yönü", h);
                    NumericUpDown i = f.Number("Ofset mesafesi (m)", 2d, 0d, 1000d, 3);
                    NumericUpDown k = f.Number("Akar kot farkı (+ / − m)", 0d, -1000d, 1000d, 3);
                    NumericUpDown l = f.Number("Hat boyunca kaydırma (+ mansap / − menba m)", 0d, -1000d, 1000d, 3);
                    CheckBox n = f.Flag("Önceki kopyadaki ortak bacaya bağla", true);
                    f.Add("Kot ve bağlantı", new Label() { AutoSize = true, Text = "+ değer yükseltir; − değer düşürür. Ortak baca varsa onun plan konumu korunur; bu hattın uç kotları kendi kot farkını kullanır. Zemin kotları başlangıçta kaynaktan alınır. Havza / debi kopyalanmaz." });
                    if (ShowBrandedDialog(f) != DialogResult.OK) return;
                    if (string.IsNullOrWhiteSpace(g.Text)) throw new System.Exception("Hat adı boş olamaz.");
                    CopyOffset(t, b, m, a.Route, g.Text.Trim(), (double)i.Value * (h.SelectedIndex == 0 ? 1 : -1), (double)k.Value, n.Checked, (double)l.Value);
                }
            }
        }

        private sealed class PipeCompare
        {
            public Model m;
            public Pipe p;
            public Pipe q;
            public Dictionary<string, string> original;

            public bool MatchesEdge(EdgeResult e) => e.Pipe.Id == q.Key;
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
            public double Slope(Pipe p) => 100d * (p.Za - p.Zb) / Length(m, p);
            public double PipeLength(Pipe p) => Length(m, p);
        }

        private sealed class RouteTableState
        {
            public System.Data.DataTable table;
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
                foreach (DataGridViewColumn a in grid.Columns) a.ReadOnly = a.Name != "Görünür" && a.Name != "Hat adı yaz";
                grid.Columns["Sistem kodu"].Visible = false;
            }

            public void Finish()
            {
                grid.EndEdit();
                dialog.form.BindingContext[state.table].EndCurrentEdit();
                dialog.form.DialogResult = DialogResult.OK;
            }

            public void OnOk(object s, EventArgs e) => finish();

            public void OnSelect(object s, EventArgs e)
            {
                if (grid.CurrentRow == null) return;
                System.Data.DataRow a = ((System.Data.DataRowView)grid.CurrentRow.DataBoundItem).Row;
                state.selectSystem = (string)a[0];
                state.selectName = (string)a[2];
                a[3] = true;
                finish();
            }

            public void OnShowAll(object s, EventArgs e)
            {
                grid.EndEdit();
                foreach (System.Data.DataRow a in state.table.Rows) a[3] = true;
            }

            public void OnHideNames(object s, EventArgs e)
            {
                grid.EndEdit();
                foreach (System.Data.DataRow a in state.table.Rows) a[4] = false;
            }
        }

        private sealed class SystemFilter
        {
            public RouteTableState state;
            public string system;

            public bool Matches(System.Data.DataRow r) => (string)r[0] == system;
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

            public bool IsRendered(ObjectId id) => RenderOwner((Entity)texts.t.GetObject(id, OpenMode.ForRead)) == "R:" + marker.Handle;
            public bool IsRoute(System.Data.DataRow r) => (string)r[2] == p.Route;
        }

        private sealed class RouteHover
        {
            public Document doc;
            public Dictionary<ObjectId, HashSet<string>> owners;
            public ILookup<string, ObjectId> routes;
            public HashSet<ObjectId> lit;
            public string last;
            public Action clear;

            public void Clear()
            {
                using (Transaction a = doc.Database.TransactionManager.StartTransaction())
                {
                    foreach (ObjectId b in lit)
                    {
                        if (b.IsErased) continue;
                        Entity c = a.GetObject(b, OpenMode.ForRead) as Entity;
                        if (c != null) c.Unhighlight();
                    }
                }
                lit.Clear();
                last = null;
            }

            public void OnMonitor(object s, PointMonitorEventArgs e)
            {
                try
                {
                    HashSet<string> a = new HashSet<string>();
                    foreach (FullSubentityPath b in e.Context.GetPickedEntities())
                    {
                        foreach (ObjectId c in b.GetObjectIds())
                        {
                            HashSet<string> f;
                            if (owners.TryGetValue(c, out f)) a.UnionWith(f);
                        }
                    }
                    string g = string.Join(" | ", a.OrderBy(x => x));
                    if (g == last) return;
                    clear();
                    last = g;
                    if (a.Count == 0) return;
                    using (Transaction h = doc.Database.TransactionManager.StartTransaction())
                    {
                        foreach (ObjectId c in a.SelectMany(r => routes[r]).Distinct())
                        {
                            if (c.IsErased) continue;
                            Entity i = h.GetObject(c, OpenMode.ForRead) as Entity;
                            if (i != null && i.Visible)
                            {
                                i.Highlight();
                                lit.Add(c);
                            }
                        }
                    }
                    e.AppendToolTipText("Hat: " + g + (a.Count > 1 ? " (ortak baca; seçim için boruya gelin)" : ""));
                }
                catch (System.Exception k)
                {
                    Log("RouteHover", k.Message);
                }
            }
        }

        private sealed class ColorSnapshot
        {
            public Transaction t;

            public string Describe(ObjectId id)
            {
                Entity a = t.GetObject(id, OpenMode.ForRead) as Entity;
                return a == null ? "" : id.Handle + ":" + a.Color;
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
                if (changing) return;
                decimal a = ground() - depth.Value;
                if (a < invert.Minimum || a > invert.Maximum) return;
                changing = true;
                invert.Value = a;
                changing = false;
            }

            public void OnInvertChanged(object s, EventArgs e)
            {
                if (changing) return;
                changing = true;
                depth.Value = Math.Max(depth.Minimum, Math.Min(depth.Maximum, ground() - invert.Value));
                changing = false;
            }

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
                Node n = m.Nodes.FirstOrDefault(v => v.Id == pick.ObjectId);
                if (n == null)
                {
                    string[] data = Data((Entity)t.GetObject(pick.ObjectId, OpenMode.ForRead));
                    if (data != null && data.Length >= 3) n = m.Nodes.FirstOrDefault(v => v.Key == data[2] || data[2] == "N:" + v.Key || data[2] == "G:" + v.Key || data[2] == "I:" + v.Key);
                }
                if (n == null) throw new System.Exception("Baca seçilmeli.");
                List<Pipe> pipes = m.Pipes.Where(p => p.A == n.Key || p.B == n.Key).ToList();
                using (Fields form = new Fields(n.Name + " — uç derinlikleri"))
                {
                    form.Height = 650;
                    form.Add("Referans", new Label() { Text = "Derinlik = kapak kotu − ilgili boru akar kotu. Her uç ayrı; kilitli uçlar korunur.", AutoSize = true });
                    List<NumericUpDown> boxes = new List<NumericUpDown>();
                    foreach (Pipe f in pipes)
                    {
                        NumericUpDown g = form.Number(f.Route + " / " + (f.A == n.Key ? "Çıkış" : "Giriş") + " derinlik m", n.Ground - (f.A == n.Key ? f.Za : f.Zb), -1000d, 1000d, 3);
                        g.Enabled = !(f.A == n.Key ? f.LockA : f.LockB);
                        boxes.Add(g);
                    }
                    if (ShowBrandedDialog(form) != DialogResult.OK) return;
                    for (int h = 0; h < pipes.Count; h++)
                    {
                        if (!boxes[h].Enabled) continue;
                        Pipe f = pipes[h];
                        if (f.A == n.Key) f.Za = n.Ground - (double)boxes[h].Value; else f.Zb = n.Ground - (double)boxes[h].Value;
                        SavePipe(t, f);
                    }
                }
            }
        }

        private sealed class EdgeLookup
        {
            public Dictionary<string, EdgeInput> edges;
            public Model m;

            public double Length(string k) => edges[k].Length;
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
            public bool IsUpstream(Pipe q) => q.B == p.A;
        }

        private sealed partial class nm
        {
            public PromptPointResult point;

            public void DrawProfiles(Transaction t, BlockTableRecord b, Model m)
            {
                nn r = new nn();
                r.owner = this;
                r.m = m;
                double a = 500d / Ask("Yatay ölçek 1 /", 1000d);
                double c = 500d / Ask("Düşey ölçek 1 /", 100d);
                if (a <= 0d || c <= 0d || double.IsInfinity(a) || double.IsInfinity(c)) throw new System.Exception("Ölçek pozitif olmalı.");
                double d = point.Value.Y;
                var groups = r.m.Pipes.GroupBy(p => p.Route)
                    .OrderBy(g => g.Any(p => p.Role == "Ana") ? 0 : 1)
                    .ThenBy(g => r.LastNodeName(g), StringComparer.OrdinalIgnoreCase);
                foreach (IGrouping<string, Pipe> group in groups)
                {
                    nq o = new nq();
                    o.context = r;
                    o.owner = this;
                    o.g = group;
                    nr l = new nr();
                    l.cce = o;
                    l.ccf = r;
                    l.ccg = this;
                    List<Pipe> f = Ordered(o.g.ToList());
                    l.marker = r.m.Profiles.FirstOrDefault(o.ccd);
                    foreach (DBPoint h in r.m.Profiles.Where(l.cch).ToList())
                    {
                        h.UpgradeOpen();
                        h.Erase();
                        r.m.Profiles.Remove(h);
                    }
                    if (l.marker == null)
                    {
                        l.marker = new DBPoint(new Point3d(point.Value.X, d, 0d));
                        Add(t, b, l.marker, "SB_VERI");
                        r.m.Profiles.Add(l.marker);
                    }
                    else
                    {
                        l.marker.UpgradeOpen();
                        l.marker.Position = new Point3d(point.Value.X, d, 0d);
                    }
                    l.marker.Visible = false;
                    double i = Standards.Datum(f.Select(p => p.Zb));
                    Put(l.marker, new string[] { "R", o.g.Key, F(i), F(c), F(a) });
                    double k = f.SelectMany(p => new string[] { p.A, p.B }).Distinct().Max(key => r.GroundOf(key));
                    d -= Math.Max(90d, 60d + (k - i) * c) + 30d;
                }
                Doc.Editor.WriteMessage("\nAna ve yan hatlar kesintisiz profillendi. 60×90 paftalar için SBPAFTALAYOUT kullanın; uzun profiller paftada devam pencerelerine ayrılır.");
            }

            internal sealed class nn
            {
                public nm owner;
                public Model m;

                public string LastNodeName(IGrouping<string, Pipe> g) => m.Nodes.First(n => n.Key == Ordered(g.ToList()).Last().B).Name;

                public double GroundOf(string k) => m.Nodes.First(n => n.Key == k).Ground;
            }

            internal sealed partial class nq
            {
                public nn context;
                public nm owner;
                public IGrouping<string, Pipe> g;
            }
        }
    }
}
