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
        private sealed partial class CrossingEdit
        {
            public void Edit(Gssoft.Gscad.DatabaseServices.Transaction t, Gssoft.Gscad.DatabaseServices.BlockTableRecord b, Plugin.Model m)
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
        private sealed class CrossingListDialog
        {
            public System.Windows.Forms.Form f;
            public void OnOk(object s, System.EventArgs e) => f.DialogResult = System.Windows.Forms.DialogResult.OK;
        }
        private sealed class CrossingRowFilter
        {
            public Plugin.CrossingListDialog dialog;
            public System.Collections.Generic.HashSet<int> @remove;
            public bool IsKept(string v, int i) => !@remove.Contains(i);
        }
        private sealed class PipeEndNodes
        {
            public Plugin.Pipe p;
            public bool IsStart(Plugin.Node n) => n.Key == p.A;
            public bool IsEnd(Plugin.Node n) => n.Key == p.B;
        }
        private sealed class CrossingIssues
        {
            public Plugin.Model m;
            public Plugin.ProjectIssue ToIssue(Plugin.Crossing c) => new Plugin.ProjectIssue(c.Pipe.Id, c.Violates ? "Engel" : "Bilgi", Plugin.PipeTitle(m, c.Pipe), Plugin.CrossingMessage(c));
        }
        private sealed class RenderedCheck
        {
            public Gssoft.Gscad.DatabaseServices.Transaction t;
            public bool IsRendered(Gssoft.Gscad.DatabaseServices.ObjectId id) => Plugin.RenderOwner((Gssoft.Gscad.DatabaseServices.Entity)t.GetObject(id, Gssoft.Gscad.DatabaseServices.OpenMode.ForRead)) != null;
        }
        private sealed class OwnerStages
        {
            public Plugin.RenderedCheck check;
            public string owner;
            public int completedStages;
            public bool IsOwned(Gssoft.Gscad.DatabaseServices.ObjectId id) => Plugin.RenderOwner((Gssoft.Gscad.DatabaseServices.Entity)check.t.GetObject(id, Gssoft.Gscad.DatabaseServices.OpenMode.ForRead)) == owner;
            public void CompleteStage() => completedStages++;
        }
        private sealed class CancelStage
        {
            public Plugin.OwnerStages stages;
            public Plugin.RenderedCheck check;
            public Gssoft.Gscad.DatabaseServices.Transaction nested;
            public void RunStage()
            {
                Plugin.WriteRecord(nested, Plugin.Doc.Database, "BSH_CANCEL_TEST10", new string[] { "değişiklik" });
                stages.completedStages++;
                foreach (System.Windows.Forms.Form form in System.Windows.Forms.Application.OpenForms) if (form.Text.EndsWith("Şebeke yenileniyor")) foreach (System.Windows.Forms.Control control in form.Controls) { System.Windows.Forms.Button button = control as System.Windows.Forms.Button; if (button != null) button.PerformClick(); }
            }
        }
        private sealed class HandleCheck
        {
            public Gssoft.Gscad.DatabaseServices.Database db;
            public bool Exists(string h) => !db.GetObjectId(false, new Gssoft.Gscad.DatabaseServices.Handle(long.Parse(h, System.Globalization.NumberStyles.HexNumber)), 0).IsNull;
        }
        private sealed class PropertiesPanelHandlers
        {
            public System.Windows.Forms.CheckBox dc;
            public System.Windows.Forms.NumericUpDown dv;
            public System.Windows.Forms.CheckBox nc;
            public System.Windows.Forms.NumericUpDown nv;
            public System.Windows.Forms.CheckBox mc;
            public System.Windows.Forms.TextBox mv;
            public System.Windows.Forms.Timer timer;
            public void OnApply(object s, System.EventArgs e)
            {
                if (Plugin.Doc == null || Plugin.Doc != Plugin.propertiesDocument || Plugin.propertyTargets.Length == 0) { Plugin.propertiesStatus.Text = "Önce bu çizimden boru seçin."; return; }
                Plugin.changeDiameter = dc.Checked; Plugin.changeN = nc.Checked; Plugin.changeMaterial = mc.Checked;
                Plugin.diameterValue = (double)dv.Value; Plugin.nValue = (double)nv.Value; Plugin.materialValue = mv.Text;
                Plugin.Doc.SendStringToExecute("SBSECIMUYGULA ", true, false, false);
            }
            public void OnClosed(object s, System.Windows.Forms.FormClosedEventArgs e)
            {
                timer.Stop(); timer.Dispose(); Plugin.propertiesDocument = null; Plugin.propertyTargets = new Gssoft.Gscad.DatabaseServices.ObjectId[0];
            }
        }
        private sealed class NodeIdMatch
        {
            public Gssoft.Gscad.DatabaseServices.ObjectId id;
            public bool Matches(Plugin.Node v) => v.Id == id;
        }
        private sealed class SelectionTargetsEdit
        {
            public Gssoft.Gscad.DatabaseServices.ObjectId[] ids;
            public void Apply(Gssoft.Gscad.DatabaseServices.Transaction t, Gssoft.Gscad.DatabaseServices.BlockTableRecord b, Plugin.Model m)
            {
                System.Collections.Generic.List<Plugin.Pipe> pipes = m.Pipes.Where(p => ids.Contains(p.Id)).ToList();
                if (pipes.Count == 0) throw new System.Exception("Seçili boru kalmadı.");
                if (!Plugin.changeDiameter && !Plugin.changeN && !Plugin.changeMaterial) throw new System.Exception("Değiştirilecek alanı işaretleyin.");
                foreach (Plugin.Pipe pipe in pipes) { if (Plugin.changeDiameter) pipe.Diameter = Plugin.diameterValue; if (Plugin.changeN) pipe.N = Plugin.nValue; if (Plugin.changeMaterial) pipe.Material = Plugin.materialValue; Plugin.SavePipe(t, pipe); }
                Plugin.Doc.Editor.WriteMessage("\n" + pipes.Count + " boru güncellendi.");
            }
        }
        private sealed class LabelLockEdit
        {
            public Gssoft.Gscad.EditorInput.PromptSelectionResult selected;
            public Gssoft.Gscad.EditorInput.PromptResult choice;
            public void Apply(Gssoft.Gscad.DatabaseServices.Transaction t, Gssoft.Gscad.DatabaseServices.BlockTableRecord b, Plugin.Model m)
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
        private sealed class SnapshotKeyMatch
        {
            public string key;
            public bool IsNode(Plugin.Node n) => "N" + n.Key == key;
            public bool IsPipe(Plugin.Pipe p) => "P" + p.Key == key;
        }
        private sealed class RevisionMarkEdit
        {
            public Gssoft.Gscad.EditorInput.PromptResult result;
            public void Apply(Gssoft.Gscad.DatabaseServices.Transaction t, Gssoft.Gscad.DatabaseServices.BlockTableRecord b, Plugin.Model m)
            {
                if (result.StringResult != "Kapat" && Plugin.ReadRecord(t, Plugin.Doc.Database, "BSH_ARCHIVES10").Length == 0) throw new System.Exception("Önce SBARSIV Kaydet ile karşılaştırma kaydı oluşturun.");
                Plugin.WriteRecord(t, Plugin.Doc.Database, "BSH_REVISION_MARK10", new string[] { result.StringResult == "Kapat" ? "0" : "1" });
            }
        }
        private sealed class SnapshotPipeMatch
        {
            public string key;
            public Plugin.Pipe p;
            public bool IsNode(Plugin.Node v) => "N" + v.Key == key;
            public bool IsPipe(Plugin.Pipe v) => "P" + v.Key == key;
            public bool IsStart(Plugin.Node v) => v.Key == p.A;
            public bool IsEnd(Plugin.Node v) => v.Key == p.B;
        }
        private sealed class ProfileIdMatch
        {
            public Gssoft.Gscad.DatabaseServices.ObjectId profileId;
            public bool IsProfile(Gssoft.Gscad.DatabaseServices.DBPoint p) => p.ObjectId == profileId;
        }
        private sealed class ProfileHandleMatch
        {
            public Plugin.ProfileIdMatch idMatch;
            public string[] d;
            public bool Matches(Gssoft.Gscad.DatabaseServices.DBPoint p) => p.Handle.ToString() == d[1];
        }
        private sealed class ProfileRouteMatch
        {
            public string route;
            public bool IsRoute(Gssoft.Gscad.DatabaseServices.DBPoint p) => Plugin.ProfileData(p)[1] == route;
        }
        private sealed class PipeSnapshot
        {
            public System.Collections.Generic.HashSet<string> rain;
            public System.Collections.Generic.Dictionary<string, string> snapshot;
            public Plugin.Model m;
            public string Describe(Plugin.Pipe p) => snapshot["P" + p.Key] + (snapshot.ContainsKey("N" + p.A) ? snapshot["N" + p.A] : "") + (snapshot.ContainsKey("N" + p.B) ? snapshot["N" + p.B] : "") + " rain=" + rain.Contains(p.Key);
        }
        private sealed class SnapshotNodeFilter
        {
            public Plugin.PipeSnapshot pipeSnapshot;
            public System.Collections.Generic.HashSet<string> nodes;
            public bool Touches(System.Collections.Generic.KeyValuePair<string, string> v)
            {
                return v.Key.StartsWith("N") ? nodes.Contains(v.Key.Substring(1)) : pipeSnapshot.m.Pipes.Any(p => "P" + p.Key == v.Key && (nodes.Contains(p.A) || nodes.Contains(p.B)));
            }
        }
        private sealed class RowCounts
        {
            public System.Collections.Generic.Dictionary<string, int> counts;
            public string Format(System.Collections.Generic.KeyValuePair<string, string> kv) => kv.Key + "|" + kv.Value + "|" + (counts.ContainsKey(kv.Key) ? counts[kv.Key] : 0);
        }
        private sealed class ParcelKeyMatch
        {
            public string key;
            public bool Matches(Plugin.ParcelNode n) => n.Key == key;
        }
        private sealed class GroupMembersScope
        {
            public System.Collections.Generic.HashSet<string> keys;
            public string group;
            public bool IsGroupEdge(Plugin.ParcelEdge e) => e.Group == group;
            public bool IsMember(Plugin.ParcelNode n) => keys.Contains(n.Key) || n.Group == group;
        }
        private sealed class ParcelEdgeIdMatch
        {
            public Gssoft.Gscad.DatabaseServices.ObjectId id;
            public bool Matches(Plugin.ParcelEdge e) => e.Id == id;
        }
        private sealed class ParcelNodeIdMatch
        {
            public Gssoft.Gscad.DatabaseServices.ObjectId id;
            public bool Matches(Plugin.ParcelNode n) => n.Id == id;
        }
        private sealed class ParcelComponentScope
        {
            public System.Collections.Generic.HashSet<string> component;
            public bool IsLinked(Plugin.ParcelNode n) => component.Contains(n.Key) && n.Network != "";
        }
        private sealed class ParcelComponentEdges
        {
            public Plugin.ParcelComponentScope componentScope;
            public string key;
            public bool Touches(Plugin.ParcelEdge e) => e.A == key || e.B == key;
        }
        private sealed class ParcelSlopeCheck
        {
            public Plugin.ParcelModel m;
            public bool RisesOrFlat(Plugin.ParcelEdge e) => Plugin.FindParcelNode(m, e.A).Z <= Plugin.FindParcelNode(m, e.B).Z;
        }
        private sealed class ParcelNodeLinks
        {
            public Plugin.ParcelNode n;
            public bool EndsAt(Plugin.ParcelEdge e) => e.B == n.Key;
            public bool StartsAt(Plugin.ParcelEdge e) => e.A == n.Key;
            public bool IsChild(Plugin.ParcelNode x) => x.Parent == n.Key;
        }
        private sealed class ParcelSplitScope
        {
            public System.Collections.Generic.HashSet<string> upstream;
            public string old;
            public Plugin.ParcelEdge downstream;
            public Plugin.ParcelNode boundary;
            public bool IsUpstreamEdge(Plugin.ParcelEdge e) => e.Group == downstream.Group && upstream.Contains(e.B);
            public bool IsMovedEdge(Plugin.ParcelEdge e) => e.Group == downstream.Group && upstream.Contains(e.B);
            public bool IsMovedNode(Plugin.ParcelNode n) => n.Group == old && n.Key != boundary.Key && upstream.Contains(n.Key);
        }
        private sealed class ParcelSplitNodeScope
        {
            public Plugin.ParcelSplitScope split;
            public Plugin.ParcelNode n;
            public bool TouchesOldGroup(Plugin.ParcelEdge e) => e.Group == split.old && (e.A == n.Key || e.B == n.Key);
        }
        private sealed class ParcelReverseScope
        {
            public string group;
            public bool InGroup(Plugin.ParcelEdge e) => e.Group == group;
        }
        private sealed class ParcelReverseNodeScope
        {
            public Plugin.ParcelReverseScope reverse;
            public Plugin.ParcelNode n;
            public bool Touches(Plugin.ParcelEdge e) => e.A == n.Key || e.B == n.Key;
        }
        private sealed class ParcelJoinScope
        {
            public Plugin.ParcelModel m;
            public bool IsDownstreamEnd(Plugin.ParcelNode n) => !m.Edges.Any(e => e.A == n.Key);
            public bool IsUpstreamEnd(Plugin.ParcelNode n) => !m.Edges.Any(e => e.B == n.Key);
        }
        private sealed class ParcelGroupScope
        {
            public string group;
            public bool IsGroupEdge(Plugin.ParcelEdge e) => e.Group == group;
            public bool IsGroupNode(Plugin.ParcelNode n) => n.Group == group;
            public bool IsGroup(Plugin.ParcelGroup x) => x.Key == group;
        }
        private sealed class ParcelGroupNodeScope
        {
            public Plugin.ParcelGroupScope groupScope;
            public Plugin.ParcelNode n;
            public bool Touches(Plugin.ParcelEdge e) => e.A == n.Key || e.B == n.Key;
            public bool IsChild(Plugin.ParcelNode x) => x.Parent == n.Key;
        }
        private sealed class ParcelInsertEdit
        {
            public Gssoft.Gscad.EditorInput.PromptEntityResult r;
            public Gssoft.Gscad.EditorInput.PromptPointResult p;
            public void Edit(Gssoft.Gscad.DatabaseServices.Transaction t, Gssoft.Gscad.DatabaseServices.BlockTableRecord b, Plugin.Model network) { Plugin.ParcelModel m = Plugin.ReadParcels(t, b); Plugin.InsertParcel(t, b, m, Plugin.PickEdge(m, r.ObjectId), p.Value); Plugin.ValidateParcel(m); Plugin.ParcelWarning(m); }
        }
        private sealed class ParcelRemoveEdit
        {
            public Gssoft.Gscad.EditorInput.PromptEntityResult r;
            public void Edit(Gssoft.Gscad.DatabaseServices.Transaction t, Gssoft.Gscad.DatabaseServices.BlockTableRecord b, Plugin.Model network) { Plugin.ParcelModel m = Plugin.ReadParcels(t, b); Plugin.RemoveParcelNode(t, b, m, Plugin.PickNode(m, r.ObjectId)); Plugin.ValidateParcel(m); Plugin.ParcelWarning(m); }
        }
        private sealed class ParcelReverseEdit
        {
            public Gssoft.Gscad.EditorInput.PromptEntityResult r;
            public void Edit(Gssoft.Gscad.DatabaseServices.Transaction t, Gssoft.Gscad.DatabaseServices.BlockTableRecord b, Plugin.Model network) { Plugin.ParcelModel m = Plugin.ReadParcels(t, b); Plugin.ReverseParcel(t, m, Plugin.PickEdge(m, r.ObjectId).Group); Plugin.ParcelWarning(m); }
        }
        private sealed class ParcelSplitEdit
        {
            public Gssoft.Gscad.EditorInput.PromptEntityResult r;
            public string prefix;
            public void Edit(Gssoft.Gscad.DatabaseServices.Transaction t, Gssoft.Gscad.DatabaseServices.BlockTableRecord b, Plugin.Model network) { Plugin.ParcelModel m = Plugin.ReadParcels(t, b); Plugin.ParcelEdge edge = Plugin.PickEdge(m, r.ObjectId); Plugin.SplitParcel(t, b, m, edge, Plugin.FindParcelNode(m, edge.A), prefix); Plugin.ValidateParcel(m); Plugin.ParcelWarning(m); }
        }
        private sealed class ParcelJoinEdit
        {
            public Gssoft.Gscad.EditorInput.PromptEntityResult a;
            public Gssoft.Gscad.EditorInput.PromptEntityResult z;
            public void Edit(Gssoft.Gscad.DatabaseServices.Transaction t, Gssoft.Gscad.DatabaseServices.BlockTableRecord b, Plugin.Model network) { Plugin.ParcelModel m = Plugin.ReadParcels(t, b); Plugin.JoinParcel(t, b, m, Plugin.PickEdge(m, a.ObjectId), Plugin.PickEdge(m, z.ObjectId)); Plugin.ParcelWarning(m); }
        }
        private sealed class ParcelTestScope
        {
            public Plugin.ParcelGroup g;
            public Plugin.ParcelNode z;
            public Plugin.ParcelNode inserted;
            public System.Collections.Generic.Dictionary<string, string> original;
            public Plugin.ParcelNode c;
            public Plugin.ParcelModel persisted;
            public bool IsInsertedChild(Plugin.ParcelNode n) => n.Parent == inserted.Key;
            public bool IsTailInSplit(Plugin.ParcelNode n) => n.Key == z.Key;
            public bool IsTailInOld(Plugin.ParcelNode n) => n.Key == z.Key;
            public bool InOldGroup(Plugin.ParcelEdge p) => p.Group == g.Key;
            public bool IsReversed(Plugin.ParcelEdge p) => p.B == original[p.Key];
            public bool IsRestored(Plugin.ParcelEdge p) => p.A == original[p.Key];
            public bool IsTailKept(Plugin.ParcelNode n) => n.Key == z.Key;
            public bool IsJoinLink(Plugin.ParcelEdge p) => p.A == z.Key && p.B == c.Key;
            public bool IsReloadedNode(Plugin.ParcelNode n) => persisted.Nodes.Any(x => x.Key == n.Key);
            public bool IsReloadedEdge(Plugin.ParcelEdge e) => persisted.Edges.Any(x => x.Key == e.Key && x.A == e.A && x.B == e.B);
        }
        private sealed class SystemToggle
        {
            public string system;
            public void Toggle(Gssoft.Gscad.DatabaseServices.Transaction t, Gssoft.Gscad.DatabaseServices.BlockTableRecord b, Plugin.Model m)
            {
                bool wasteShown = Plugin.Shown(t, Plugin.Doc.Database, "AT");
                bool rainShown = Plugin.Shown(t, Plugin.Doc.Database, "YS");
                if (system == "AT") wasteShown = !wasteShown; else rainShown = !rainShown;
                Plugin.WriteRaw(t, Plugin.Doc.Database, "BSH_SYS_VISIBLE12", new string[] { wasteShown ? "1" : "0", rainShown ? "1" : "0" });
                Plugin.SystemLayers(t, Plugin.Doc.Database);
            }
        }
        private sealed class OffsetCopyScope
        {
            public Plugin.Model source;
            public string route;
            public string name;
            public bool IsSourcePipe(Plugin.Pipe p) => p.Route == route;
            public Plugin.Node SourceNode(string k)
            {
                return source.Nodes.First(n => n.Key == k);
            }
            public bool HasTargetName(Plugin.Pipe p) => string.Equals(p.Route, name, System.StringComparison.OrdinalIgnoreCase);
        }
        private sealed class OffsetLinkScope
        {
            public Plugin.OffsetCopyScope copy;
            public Plugin.Node a;
            public Plugin.Node z;
            public bool Joins(Plugin.Pipe p) => (p.A == a.Key && p.B == z.Key) || (p.A == z.Key && p.B == a.Key);
            public bool StartsAtFirst(Plugin.Pipe p) => p.A == a.Key;
        }
        private sealed class OffsetKeyScope
        {
            public Plugin.OffsetCopyScope copy;
            public string key;
            public bool StartsAt(Plugin.Pipe e) => e.A == key;
        }
        private sealed partial class OtherSystemCommand
        {
            public Gssoft.Gscad.DatabaseServices.ObjectId id;
            private static System.Func<Plugin.Pipe, string> routeOf;
        }
    }
}
