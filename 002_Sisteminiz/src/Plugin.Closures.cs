using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using Gssoft.Gscad.ApplicationServices;
using Gssoft.Gscad.DatabaseServices;
using Gssoft.Gscad.Geometry;
using Gssoft.Gscad.Runtime;

namespace Sebeke
{
    public partial class Plugin : Gssoft.Gscad.Runtime.IExtensionApplication
    {
        private sealed partial class jy
        {
            public void bul(Gssoft.Gscad.DatabaseServices.Transaction t, Gssoft.Gscad.DatabaseServices.BlockTableRecord b, Plugin.Model m)
            {
                using (Plugin.Fields fields = new Plugin.Fields("Altyapı geçişi — dış kot ve açıklık"))
                {
                    System.Windows.Forms.TextBox nameBox = fields.String("Altyapı adı", "İçmesuyu");
                    System.Windows.Forms.NumericUpDown topBox = fields.Number("Üst dış kot", 100d, -10000d, 100000d, 3);
                    System.Windows.Forms.NumericUpDown bottomBox = fields.Number("Alt dış kot", 99.8, -10000d, 100000d, 3);
                    System.Windows.Forms.NumericUpDown verticalBox = fields.Number("Gerekli düşey açıklık m", 0.3, 0d, 100d, 3);
                    System.Windows.Forms.NumericUpDown widthBox = fields.Number("Diğer altyapı dış genişliği m", 0.2, 0.001, 100d, 3);
                    System.Windows.Forms.NumericUpDown horizontalBox = fields.Number("Gerekli yatay açıklık m", 0.5, 0d, 100d, 3);
                    fields.Add("Tanım", new System.Windows.Forms.Label() { Text = "Kotlar çizgi boyunca sabittir. Yatay kontrol kesişmeyen hatlara uygulanır.\nGerekli açıklıkları proje şartnamesinden girin.", AutoSize = true });
                    if (Plugin.ShowBrandedDialog(fields) != System.Windows.Forms.DialogResult.OK) return;
                    if (bottomBox.Value > topBox.Value) throw new System.Exception("Alt kot üst kottan büyük olamaz.");
                    if (string.IsNullOrWhiteSpace(nameBox.Text) || nameBox.Text.Contains("\t")) throw new System.Exception("Geçerli bir altyapı adı girin.");
                    string[] existing = Plugin.ReadRecord(t, Plugin.Doc.Database, "BSH_CROSS10");
                    System.Collections.Generic.List<string> rows = existing.Where(v => v.Split('\t')[0] != id.Handle.ToString()).ToList();
                    rows.Add(string.Join("\t", new string[] { id.Handle.ToString(), nameBox.Text, Plugin.F((double)bottomBox.Value), Plugin.F((double)topBox.Value), Plugin.F((double)verticalBox.Value), Plugin.F((double)widthBox.Value), Plugin.F((double)horizontalBox.Value) }));
                    Plugin.WriteRecord(t, Plugin.Doc.Database, "BSH_CROSS10", rows);
                }
            }
        }
        private sealed class jz
        {
            public System.Windows.Forms.Form f;
            public void bun(object s, System.EventArgs e) => f.DialogResult = System.Windows.Forms.DialogResult.OK;
        }
        private sealed class ka
        {
            public Plugin.jz buo;
            public System.Collections.Generic.HashSet<int> @remove;
            public bool bup(string v, int i) => !@remove.Contains(i);
        }
        private sealed class kb
        {
            public Plugin.Pipe p;
            public bool buq(Plugin.Node n) => n.Key == p.A;
            public bool bur(Plugin.Node n) => n.Key == p.B;
        }
        private sealed class kc
        {
            public Plugin.Model m;
            public Plugin.ProjectIssue bus(Plugin.Crossing c) => new Plugin.ProjectIssue(c.Pipe.Id, c.Violates ? "Engel" : "Bilgi", Plugin.PipeTitle(m, c.Pipe), Plugin.CrossingMessage(c));
        }
        private sealed class kd
        {
            public Gssoft.Gscad.DatabaseServices.Transaction t;
            public bool but(Gssoft.Gscad.DatabaseServices.ObjectId id) => Plugin.RenderOwner((Gssoft.Gscad.DatabaseServices.Entity)t.GetObject(id, Gssoft.Gscad.DatabaseServices.OpenMode.ForRead)) != null;
        }
        private sealed class ke
        {
            public Plugin.kd buu;
            public string owner;
            public int completedStages;
            public bool buv(Gssoft.Gscad.DatabaseServices.ObjectId id) => Plugin.RenderOwner((Gssoft.Gscad.DatabaseServices.Entity)buu.t.GetObject(id, Gssoft.Gscad.DatabaseServices.OpenMode.ForRead)) == owner;
            public void buw() => completedStages++;
        }
        private sealed class kf
        {
            public Plugin.ke bux;
            public Plugin.kd buy;
            public Gssoft.Gscad.DatabaseServices.Transaction nested;
            public void buz()
            {
                Plugin.WriteRecord(nested, Plugin.Doc.Database, "BSH_CANCEL_TEST10", new string[] { "değişiklik" });
                bux.completedStages++;
                foreach (System.Windows.Forms.Form form in System.Windows.Forms.Application.OpenForms) if (form.Text.EndsWith("Şebeke yenileniyor")) foreach (System.Windows.Forms.Control control in form.Controls) { System.Windows.Forms.Button button = control as System.Windows.Forms.Button; if (button != null) button.PerformClick(); }
            }
        }
        private sealed class kg
        {
            public Gssoft.Gscad.DatabaseServices.Database db;
            public bool bva(string h) => !db.GetObjectId(false, new Gssoft.Gscad.DatabaseServices.Handle(long.Parse(h, System.Globalization.NumberStyles.HexNumber)), 0).IsNull;
        }
        private sealed class kh
        {
            public System.Windows.Forms.CheckBox dc;
            public System.Windows.Forms.NumericUpDown dv;
            public System.Windows.Forms.CheckBox nc;
            public System.Windows.Forms.NumericUpDown nv;
            public System.Windows.Forms.CheckBox mc;
            public System.Windows.Forms.TextBox mv;
            public System.Windows.Forms.Timer timer;
            public void bvb(object s, System.EventArgs e)
            {
                if (Plugin.Doc == null || Plugin.Doc != Plugin.propertiesDocument || Plugin.propertyTargets.Length == 0) { Plugin.propertiesStatus.Text = "Önce bu çizimden boru seçin."; return; }
                Plugin.changeDiameter = dc.Checked; Plugin.changeN = nc.Checked; Plugin.changeMaterial = mc.Checked;
                Plugin.diameterValue = (double)dv.Value; Plugin.nValue = (double)nv.Value; Plugin.materialValue = mv.Text;
                Plugin.Doc.SendStringToExecute("SBSECIMUYGULA ", true, false, false);
            }
            public void bvc(object s, System.Windows.Forms.FormClosedEventArgs e)
            {
                timer.Stop(); timer.Dispose(); Plugin.propertiesDocument = null; Plugin.propertyTargets = new Gssoft.Gscad.DatabaseServices.ObjectId[0];
            }
        }
        private sealed class ki
        {
            public Gssoft.Gscad.DatabaseServices.ObjectId id;
            public bool bvd(Plugin.Node v) => v.Id == id;
        }
        private sealed class kj
        {
            public Gssoft.Gscad.DatabaseServices.ObjectId[] ids;
            public void bve(Gssoft.Gscad.DatabaseServices.Transaction t, Gssoft.Gscad.DatabaseServices.BlockTableRecord b, Plugin.Model m)
            {
                System.Collections.Generic.List<Plugin.Pipe> pipes = m.Pipes.Where(p => ids.Contains(p.Id)).ToList();
                if (pipes.Count == 0) throw new System.Exception("Seçili boru kalmadı.");
                if (!Plugin.changeDiameter && !Plugin.changeN && !Plugin.changeMaterial) throw new System.Exception("Değiştirilecek alanı işaretleyin.");
                foreach (Plugin.Pipe pipe in pipes) { if (Plugin.changeDiameter) pipe.Diameter = Plugin.diameterValue; if (Plugin.changeN) pipe.N = Plugin.nValue; if (Plugin.changeMaterial) pipe.Material = Plugin.materialValue; Plugin.SavePipe(t, pipe); }
                Plugin.Doc.Editor.WriteMessage("\n" + pipes.Count + " boru güncellendi.");
            }
        }
        private sealed class kk
        {
            public Gssoft.Gscad.EditorInput.PromptSelectionResult selected;
            public Gssoft.Gscad.EditorInput.PromptResult choice;
            public void bvh(Gssoft.Gscad.DatabaseServices.Transaction t, Gssoft.Gscad.DatabaseServices.BlockTableRecord b, Plugin.Model m)
            {
                System.Collections.Generic.Dictionary<string, string[]> locks = Plugin.LabelLocks(t);
                int count = 0;
                foreach (Gssoft.Gscad.DatabaseServices.ObjectId objectId in selected.Value.GetObjectIds())
                {
                    Gssoft.Gscad.DatabaseServices.DBText text = t.GetObject(objectId, Gssoft.Gscad.DatabaseServices.OpenMode.ForRead) as Gssoft.Gscad.DatabaseServices.DBText;
                    if (text == null) continue;
                    string key = Plugin.LabelKey(text);
                    if (key == null) continue;
                    if (choice.StringResult == "Ac")
                    {
                        locks.Remove(key);
                        if (key.StartsWith("PC:")) Plugin.labelOffsets.Remove(key); else { string[] data = Plugin.Data(text); if (data.Length == 7) { text.UpgradeOpen(); data[5] = "0"; data[6] = "0"; Plugin.Put(text, data); } }
                    }
                    else locks[key] = Plugin.LabelState(text, key);
                    count++;
                }
                Plugin.WriteRecord(t, Plugin.Doc.Database, "BSH_LABEL_LOCKS10", locks.Values.Select(r => string.Join("|", r)));
                Plugin.Doc.Editor.WriteMessage("\n" + count + " etiket: " + choice.StringResult + ". Kilit yalnız konum/dönüş/boyutu korur; kot metni güncellenir.");
            }
        }
        private sealed class kl
        {
            public string key;
            public bool bvj(Plugin.Node n) => "N" + n.Key == key;
            public bool bvk(Plugin.Pipe p) => "P" + p.Key == key;
        }
        private sealed class km
        {
            public Gssoft.Gscad.EditorInput.PromptResult result;
            public void bvl(Gssoft.Gscad.DatabaseServices.Transaction t, Gssoft.Gscad.DatabaseServices.BlockTableRecord b, Plugin.Model m)
            {
                if (result.StringResult != "Kapat" && Plugin.ReadRecord(t, Plugin.Doc.Database, "BSH_ARCHIVES10").Length == 0) throw new System.Exception("Önce SBARSIV Kaydet ile karşılaştırma kaydı oluşturun.");
                Plugin.WriteRecord(t, Plugin.Doc.Database, "BSH_REVISION_MARK10", new string[] { result.StringResult == "Kapat" ? "0" : "1" });
            }
        }
        private sealed class kn
        {
            public string key;
            public Plugin.Pipe p;
            public bool bvm(Plugin.Node v) => "N" + v.Key == key;
            public bool bvn(Plugin.Pipe v) => "P" + v.Key == key;
            public bool bvo(Plugin.Node v) => v.Key == p.A;
            public bool bvp(Plugin.Node v) => v.Key == p.B;
        }
        private sealed class ko
        {
            public Gssoft.Gscad.DatabaseServices.ObjectId profileId;
            public bool bvq(Gssoft.Gscad.DatabaseServices.DBPoint p) => p.ObjectId == profileId;
        }
        private sealed class kp
        {
            public Plugin.ko bvr;
            public string[] d;
            public bool bvs(Gssoft.Gscad.DatabaseServices.DBPoint p) => p.Handle.ToString() == d[1];
        }
        private sealed class kq
        {
            public string route;
            public bool bvt(Gssoft.Gscad.DatabaseServices.DBPoint p) => Plugin.ProfileData(p)[1] == route;
        }
        private sealed class ks
        {
            public System.Collections.Generic.HashSet<string> rain;
            public System.Collections.Generic.Dictionary<string, string> snapshot;
            public Plugin.Model m;
            public string bvw(Plugin.Pipe p) => snapshot["P" + p.Key] + (snapshot.ContainsKey("N" + p.A) ? snapshot["N" + p.A] : "") + (snapshot.ContainsKey("N" + p.B) ? snapshot["N" + p.B] : "") + " rain=" + rain.Contains(p.Key);
        }
        private sealed class kt
        {
            public Plugin.ks bvx;
            public System.Collections.Generic.HashSet<string> nodes;
            public bool bvy(System.Collections.Generic.KeyValuePair<string, string> v)
            {
                return v.Key.StartsWith("N") ? nodes.Contains(v.Key.Substring(1)) : bvx.m.Pipes.Any(p => "P" + p.Key == v.Key && (nodes.Contains(p.A) || nodes.Contains(p.B)));
            }
        }
        private sealed class kw
        {
            public System.Collections.Generic.Dictionary<string, int> counts;
            public string bwc(System.Collections.Generic.KeyValuePair<string, string> kv) => kv.Key + "|" + kv.Value + "|" + (counts.ContainsKey(kv.Key) ? counts[kv.Key] : 0);
        }
        private sealed class kx
        {
            public string key;
            public bool bwd(Plugin.ParcelNode n) => n.Key == key;
        }
        private sealed class ky
        {
            public System.Collections.Generic.HashSet<string> keys;
            public string group;
            public bool bwe(Plugin.ParcelEdge e) => e.Group == group;
            public bool bwf(Plugin.ParcelNode n) => keys.Contains(n.Key) || n.Group == group;
        }
        private sealed class kz
        {
            public Gssoft.Gscad.DatabaseServices.ObjectId id;
            public bool bwg(Plugin.ParcelEdge e) => e.Id == id;
        }
        private sealed class lc
        {
            public Gssoft.Gscad.DatabaseServices.ObjectId id;
            public bool bwh(Plugin.ParcelNode n) => n.Id == id;
        }
        private sealed class ld
        {
            public System.Collections.Generic.HashSet<string> component;
            public bool bwi(Plugin.ParcelNode n) => component.Contains(n.Key) && n.Network != "";
        }
        private sealed class le
        {
            public Plugin.ld bwj;
            public string key;
            public bool bwk(Plugin.ParcelEdge e) => e.A == key || e.B == key;
        }
        private sealed class lf
        {
            public Plugin.ParcelModel m;
            public bool bwl(Plugin.ParcelEdge e) => Plugin.FindParcelNode(m, e.A).Z <= Plugin.FindParcelNode(m, e.B).Z;
        }
        private sealed class lg
        {
            public Plugin.ParcelNode n;
            public bool bwm(Plugin.ParcelEdge e) => e.B == n.Key;
            public bool bwn(Plugin.ParcelEdge e) => e.A == n.Key;
            public bool bwo(Plugin.ParcelNode x) => x.Parent == n.Key;
        }
        private sealed class lh
        {
            public System.Collections.Generic.HashSet<string> upstream;
            public string old;
            public Plugin.ParcelEdge downstream;
            public Plugin.ParcelNode boundary;
            public bool bwp(Plugin.ParcelEdge e) => e.Group == downstream.Group && upstream.Contains(e.B);
            public bool bwq(Plugin.ParcelEdge e) => e.Group == downstream.Group && upstream.Contains(e.B);
            public bool bwr(Plugin.ParcelNode n) => n.Group == old && n.Key != boundary.Key && upstream.Contains(n.Key);
        }
        private sealed class li
        {
            public Plugin.lh bws;
            public Plugin.ParcelNode n;
            public bool bwt(Plugin.ParcelEdge e) => e.Group == bws.old && (e.A == n.Key || e.B == n.Key);
        }
        private sealed class lj
        {
            public string group;
            public bool bwu(Plugin.ParcelEdge e) => e.Group == group;
        }
        private sealed class lk
        {
            public Plugin.lj bwv;
            public Plugin.ParcelNode n;
            public bool bww(Plugin.ParcelEdge e) => e.A == n.Key || e.B == n.Key;
        }
        private sealed class ll
        {
            public Plugin.ParcelModel m;
            public bool bwx(Plugin.ParcelNode n) => !m.Edges.Any(e => e.A == n.Key);
            public bool bwy(Plugin.ParcelNode n) => !m.Edges.Any(e => e.B == n.Key);
        }
        private sealed class lo
        {
            public string group;
            public bool bxd(Plugin.ParcelEdge e) => e.Group == group;
            public bool bxe(Plugin.ParcelNode n) => n.Group == group;
            public bool bxf(Plugin.ParcelGroup x) => x.Key == group;
        }
        private sealed class lp
        {
            public Plugin.lo bxg;
            public Plugin.ParcelNode n;
            public bool bxh(Plugin.ParcelEdge e) => e.A == n.Key || e.B == n.Key;
            public bool bxi(Plugin.ParcelNode x) => x.Parent == n.Key;
        }
        private sealed class lq
        {
            public Gssoft.Gscad.EditorInput.PromptEntityResult r;
            public Gssoft.Gscad.EditorInput.PromptPointResult p;
            public void bxj(Gssoft.Gscad.DatabaseServices.Transaction t, Gssoft.Gscad.DatabaseServices.BlockTableRecord b, Plugin.Model network) { Plugin.ParcelModel m = Plugin.ReadParcels(t, b); Plugin.InsertParcel(t, b, m, Plugin.PickEdge(m, r.ObjectId), p.Value); Plugin.ValidateParcel(m); Plugin.ParcelWarning(m); }
        }
        private sealed class lr
        {
            public Gssoft.Gscad.EditorInput.PromptEntityResult r;
            public void bxk(Gssoft.Gscad.DatabaseServices.Transaction t, Gssoft.Gscad.DatabaseServices.BlockTableRecord b, Plugin.Model network) { Plugin.ParcelModel m = Plugin.ReadParcels(t, b); Plugin.RemoveParcelNode(t, b, m, Plugin.PickNode(m, r.ObjectId)); Plugin.ValidateParcel(m); Plugin.ParcelWarning(m); }
        }
        private sealed class ls
        {
            public Gssoft.Gscad.EditorInput.PromptEntityResult r;
            public void bxl(Gssoft.Gscad.DatabaseServices.Transaction t, Gssoft.Gscad.DatabaseServices.BlockTableRecord b, Plugin.Model network) { Plugin.ParcelModel m = Plugin.ReadParcels(t, b); Plugin.ReverseParcel(t, m, Plugin.PickEdge(m, r.ObjectId).Group); Plugin.ParcelWarning(m); }
        }
        private sealed class lt
        {
            public Gssoft.Gscad.EditorInput.PromptEntityResult r;
            public string prefix;
            public void bxm(Gssoft.Gscad.DatabaseServices.Transaction t, Gssoft.Gscad.DatabaseServices.BlockTableRecord b, Plugin.Model network) { Plugin.ParcelModel m = Plugin.ReadParcels(t, b); Plugin.ParcelEdge edge = Plugin.PickEdge(m, r.ObjectId); Plugin.SplitParcel(t, b, m, edge, Plugin.FindParcelNode(m, edge.A), prefix); Plugin.ValidateParcel(m); Plugin.ParcelWarning(m); }
        }
        private sealed class lu
        {
            public Gssoft.Gscad.EditorInput.PromptEntityResult a;
            public Gssoft.Gscad.EditorInput.PromptEntityResult z;
            public void bxn(Gssoft.Gscad.DatabaseServices.Transaction t, Gssoft.Gscad.DatabaseServices.BlockTableRecord b, Plugin.Model network) { Plugin.ParcelModel m = Plugin.ReadParcels(t, b); Plugin.JoinParcel(t, b, m, Plugin.PickEdge(m, a.ObjectId), Plugin.PickEdge(m, z.ObjectId)); Plugin.ParcelWarning(m); }
        }
        private sealed class lv
        {
            public Plugin.ParcelGroup g;
            public Plugin.ParcelNode z;
            public Plugin.ParcelNode inserted;
            public System.Collections.Generic.Dictionary<string, string> original;
            public Plugin.ParcelNode c;
            public Plugin.ParcelModel persisted;
            public bool bxo(Plugin.ParcelNode n) => n.Parent == inserted.Key;
            public bool bxp(Plugin.ParcelNode n) => n.Key == z.Key;
            public bool bxq(Plugin.ParcelNode n) => n.Key == z.Key;
            public bool bxr(Plugin.ParcelEdge p) => p.Group == g.Key;
            public bool bxs(Plugin.ParcelEdge p) => p.B == original[p.Key];
            public bool bxt(Plugin.ParcelEdge p) => p.A == original[p.Key];
            public bool bxu(Plugin.ParcelNode n) => n.Key == z.Key;
            public bool bxv(Plugin.ParcelEdge p) => p.A == z.Key && p.B == c.Key;
            public bool bxw(Plugin.ParcelNode n) => persisted.Nodes.Any(x => x.Key == n.Key);
            public bool bxx(Plugin.ParcelEdge e) => persisted.Edges.Any(x => x.Key == e.Key && x.A == e.A && x.B == e.B);
        }
        private sealed class ly
        {
            public string system;
            public void byc(Gssoft.Gscad.DatabaseServices.Transaction t, Gssoft.Gscad.DatabaseServices.BlockTableRecord b, Plugin.Model m)
            {
                bool wasteShown = Plugin.Shown(t, Plugin.Doc.Database, "AT");
                bool rainShown = Plugin.Shown(t, Plugin.Doc.Database, "YS");
                if (system == "AT") wasteShown = !wasteShown; else rainShown = !rainShown;
                Plugin.WriteRaw(t, Plugin.Doc.Database, "BSH_SYS_VISIBLE12", new string[] { wasteShown ? "1" : "0", rainShown ? "1" : "0" });
                Plugin.SystemLayers(t, Plugin.Doc.Database);
            }
        }
        private sealed class lz
        {
            public Plugin.Model source;
            public string route;
            public string name;
            public bool byd(Plugin.Pipe p) => p.Route == route;
            public Plugin.Node bye(string k)
            {
                return source.Nodes.First(n => n.Key == k);
            }
            public bool byf(Plugin.Pipe p) => string.Equals(p.Route, name, System.StringComparison.OrdinalIgnoreCase);
        }
        private sealed class mb
        {
            public Plugin.lz byi;
            public Plugin.Node a;
            public Plugin.Node z;
            public bool byj(Plugin.Pipe p) => (p.A == a.Key && p.B == z.Key) || (p.A == z.Key && p.B == a.Key);
            public bool byk(Plugin.Pipe p) => p.A == a.Key;
        }
        private sealed class md
        {
            public Plugin.lz byl;
            public string key;
            public bool bym(Plugin.Pipe e) => e.A == key;
        }
        private sealed partial class me
        {
            public Gssoft.Gscad.DatabaseServices.ObjectId id;
            private static System.Func<Plugin.Pipe, string> byn;
        }
    }
}
