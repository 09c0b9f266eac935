/*
 * Small classes that hold captured values and expose one-line predicates or edit methods for other
 * parts of Plugin. The predicates filter pipes, nodes, parcel nodes and edges, snapshot entries
 * and profile points. The Edit and Apply methods have the (Transaction, BlockTableRecord, Model)
 * shape. Several edit classes re-read the parcel model from the block, apply one parcel operation,
 * then validate and warn. PropertiesPanelHandlers passes the panel's choices through static Plugin
 * fields to the SBSECIMUYGULA command, which SelectionTargetsEdit applies to the picked pipes.
 * Shared state lives in those static fields and in named drawing records such as BSH_CROSS10 and
 * BSH_LABEL_LOCKS10.
 */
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
        private sealed partial class CrossingEdit
        {
            /// <summary>
            /// Asks for a crossing's name, outer levels and clearances, then replaces this line's
            /// row in BSH_CROSS10. Cancelling writes nothing. Validation runs only after OK and
            /// throws on bad input.
            /// </summary>
            public void Edit(Transaction t, BlockTableRecord b, Model m)
            {
                using (Fields fields = new Fields("Altyapı geçişi — dış kot ve açıklık"))
                {
                    TextBox nameBox = fields.String("Altyapı adı", "İçmesuyu");
                    NumericUpDown topBox = fields.Number("Üst dış kot", 100d, -10000d, 100000d, 3);
                    NumericUpDown bottomBox = fields.Number("Alt dış kot", 99.8, -10000d, 100000d, 3);
                    NumericUpDown verticalBox = fields.Number("Gerekli düşey açıklık m", 0.3, 0d, 100d, 3);
                    NumericUpDown widthBox = fields.Number("Diğer altyapı dış genişliği m", 0.2, 0.001, 100d, 3);
                    NumericUpDown horizontalBox = fields.Number("Gerekli yatay açıklık m", 0.5, 0d, 100d, 3);
                    fields.Add("Tanım", new Label() { Text = "Kotlar çizgi boyunca sabittir. Yatay kontrol kesişmeyen hatlara uygulanır.\nGerekli açıklıkları proje şartnamesinden girin.", AutoSize = true });
                    if (ShowBrandedDialog(fields) != DialogResult.OK) return;
                    // Equal levels are allowed, which gives a zero-height line.
                    if (bottomBox.Value > topBox.Value) throw new System.Exception("Alt kot üst kottan büyük olamaz.");
                    // A tab in the name would break the tab-separated row, so it is rejected.
                    if (string.IsNullOrWhiteSpace(nameBox.Text) || nameBox.Text.Contains("\t")) throw new System.Exception("Geçerli bir altyapı adı girin.");
                    string[] existing = ReadRecord(t, Doc.Database, "BSH_CROSS10");
                    // Any earlier row for the same handle is dropped, so each line keeps a single
                    // record.
                    List<string> rows = existing.Where(v => v.Split('\t')[0] != id.Handle.ToString()).ToList();
                    // The order handle, name, bottom, top, vertical, width, horizontal is the
                    // seven-field layout that Crossings reads: width from index 5 and horizontal
                    // clearance from index 6.
                    rows.Add(string.Join("\t", new string[] { id.Handle.ToString(), nameBox.Text, F((double)bottomBox.Value), F((double)topBox.Value), F((double)verticalBox.Value), F((double)widthBox.Value), F((double)horizontalBox.Value) }));
                    WriteRecord(t, Doc.Database, "BSH_CROSS10", rows);
                }
            }
        }
        private sealed class CrossingListDialog
        {
            public Form f;
            /// <summary>
            /// Setting DialogResult on the form closes a modal dialog with OK.
            /// </summary>
            public void OnOk(object s, EventArgs e) => f.DialogResult = DialogResult.OK;
        }
        private sealed class CrossingRowFilter
        {
            public CrossingListDialog dialog;
            public HashSet<int> removed;
            /// <summary>
            /// The (value, index) signature fits the indexed Where overload, so rows are kept by
            /// position, not by content.
            /// </summary>
            public bool IsKept(string v, int i) => !removed.Contains(i);
        }
        private sealed class PipeEndNodes
        {
            public Pipe p;
            /// <summary>
            /// Matches the pipe's start and end nodes by key.
            /// </summary>
            public bool IsStart(Node n) => n.Key == p.A;
            public bool IsEnd(Node n) => n.Key == p.B;
        }
        private sealed class CrossingIssues
        {
            public Model m;
            /// <summary>
            /// Unlike CrossingCheck, a crossing that does not violate becomes a Bilgi entry rather
            /// than being skipped.
            /// </summary>
            public ProjectIssue ToIssue(Crossing c) => new ProjectIssue(c.Pipe.Id, c.Violates ? "Engel" : "Bilgi", PipeTitle(m, c.Pipe), CrossingMessage(c));
        }
        private sealed class RenderedCheck
        {
            public Transaction t;
            /// <summary>
            /// True when RenderOwner finds an owner for the entity. The cast throws for an object
            /// that is not an Entity.
            /// </summary>
            public bool IsRendered(ObjectId id) => RenderOwner((Entity)t.GetObject(id, OpenMode.ForRead)) != null;
        }
        private sealed class OwnerStages
        {
            public RenderedCheck check;
            public string owner;
            public int completedStages;
            /// <summary>
            /// Compares the render owner with the stored owner string. completedStages counts
            /// finished stages.
            /// </summary>
            public bool IsOwned(ObjectId id) => RenderOwner((Entity)check.t.GetObject(id, OpenMode.ForRead)) == owner;
            public void CompleteStage() => completedStages++;
        }
        private sealed class CancelStage
        {
            public OwnerStages stages;
            public RenderedCheck check;
            public Transaction nested;
            /// <summary>
            /// Writes a test record through the nested transaction and counts the stage. It then
            /// presses every button on any open form whose title ends with "Şebeke yenileniyor".
            /// </summary>
            public void RunStage()
            {
                WriteRecord(nested, Doc.Database, "BSH_CANCEL_TEST10", new string[] { "değişiklik" });
                stages.completedStages++;
                foreach (Form form in System.Windows.Forms.Application.OpenForms) if (form.Text.EndsWith("Şebeke yenileniyor")) foreach (Control control in form.Controls) { Button button = control as Button; if (button != null) button.PerformClick(); }
            }
        }
        private sealed class HandleCheck
        {
            public Database db;
            /// <summary>
            /// The handle text must be hexadecimal, or long.Parse throws. Existence here means only
            /// that the lookup returns a non-null id.
            /// </summary>
            public bool Exists(string h) => !db.GetObjectId(false, new Handle(long.Parse(h, System.Globalization.NumberStyles.HexNumber)), 0).IsNull;
        }
        private sealed class PropertiesPanelHandlers
        {
            public CheckBox dc;
            public NumericUpDown dv;
            public CheckBox nc;
            public NumericUpDown nv;
            public CheckBox mc;
            public TextBox mv;
            public Timer timer;
            public void OnApply(object s, EventArgs e)
            {
                // Refuses when the active document is not the one the panel was opened for, or no
                // pipes are targeted.
                if (Doc == null || Doc != propertiesDocument || propertyTargets.Length == 0) { propertiesStatus.Text = "Önce bu çizimden boru seçin."; return; }
                // The choices are copied into static fields because the queued command runs later
                // and reads them from there.
                changeDiameter = dc.Checked; changeN = nc.Checked; changeMaterial = mc.Checked;
                diameterValue = (double)dv.Value; nValue = (double)nv.Value; materialValue = mv.Text;
                // The trailing space submits the command.
                Doc.SendStringToExecute("SBSECIMUYGULA ", true, false, false);
            }
            public void OnClosed(object s, FormClosedEventArgs e)
            {
                // Clearing the document and targets makes a later Apply refuse until pipes are
                // picked again.
                timer.Stop(); timer.Dispose(); propertiesDocument = null; propertyTargets = new ObjectId[0];
            }
        }
        private sealed class NodeIdMatch
        {
            public ObjectId id;
            public bool Matches(Node v) => v.Id == id;
        }
        private sealed class SelectionTargetsEdit
        {
            public ObjectId[] ids;
            public void Apply(Transaction t, BlockTableRecord b, Model m)
            {
                // Keeps only targets that still exist as pipes. If all of them are gone, it throws
                // instead of doing nothing.
                List<Pipe> pipes = m.Pipes.Where(p => ids.Contains(p.Id)).ToList();
                if (pipes.Count == 0) throw new System.Exception("Seçili boru kalmadı.");
                if (!changeDiameter && !changeN && !changeMaterial) throw new System.Exception("Değiştirilecek alanı işaretleyin.");
                // Only the checked fields change; for example, ticking just the material leaves
                // the diameter and n as they were. Each pipe is saved on its own.
                foreach (Pipe pipe in pipes) { if (changeDiameter) pipe.Diameter = diameterValue; if (changeN) pipe.N = nValue; if (changeMaterial) pipe.Material = materialValue; SavePipe(t, pipe); }
                Doc.Editor.WriteMessage("\n" + pipes.Count + " boru güncellendi.");
            }
        }
        private sealed class LabelLockEdit
        {
            public PromptSelectionResult selected;
            public PromptResult choice;
            public void Apply(Transaction t, BlockTableRecord b, Model m)
            {
                Dictionary<string, string[]> locks = LabelLocks(t);
                int count = 0;
                // Objects that are not DBText, and texts without a label key, are skipped and not
                // counted.
                foreach (ObjectId objectId in selected.Value.GetObjectIds())
                {
                    DBText text = t.GetObject(objectId, OpenMode.ForRead) as DBText;
                    if (text == null) continue;
                    string key = LabelKey(text);
                    if (key == null) continue;
                    if (choice.StringResult == "Ac")
                    {
                        locks.Remove(key);
                        // Unlocking a PC: key drops its stored offset. Any other label with seven
                        // data items has items 5 and 6 reset to "0" and written back after
                        // UpgradeOpen.
                        if (key.StartsWith("PC:")) labelOffsets.Remove(key); else { string[] data = Data(text); if (data.Length == 7) { text.UpgradeOpen(); data[5] = "0"; data[6] = "0"; Put(text, data); } }
                    }
                    else locks[key] = LabelState(text, key);
                    count++;
                }
                // The whole lock set is written back, with each entry joined by '|'.
                WriteRecord(t, Doc.Database, "BSH_LABEL_LOCKS10", locks.Values.Select(r => string.Join("|", r)));
                Doc.Editor.WriteMessage("\n" + count + " etiket: " + choice.StringResult + ". Kilit yalnız konum/dönüş/boyutu korur; kot metni güncellenir.");
            }
        }
        private sealed class SnapshotKeyMatch
        {
            public string key;
            /// <summary>
            /// Snapshot keys carry a prefix, so node "12" is "N12" and pipe "12" is "P12".
            /// </summary>
            public bool IsNode(Node n) => "N" + n.Key == key;
            public bool IsPipe(Pipe p) => "P" + p.Key == key;
        }
        private sealed class RevisionMarkEdit
        {
            public PromptResult result;
            public void Apply(Transaction t, BlockTableRecord b, Model m)
            {
                // Turning the mark on needs at least one archive row. Turning it off with Kapat
                // never does.
                if (result.StringResult != "Kapat" && ReadRecord(t, Doc.Database, "BSH_ARCHIVES10").Length == 0) throw new System.Exception("Önce SBARSIV Kaydet ile karşılaştırma kaydı oluşturun.");
                // The stored flag is "0" for Kapat and "1" for anything else.
                WriteRecord(t, Doc.Database, "BSH_REVISION_MARK10", new string[] { result.StringResult == "Kapat" ? "0" : "1" });
            }
        }
        private sealed class SnapshotPipeMatch
        {
            public string key;
            public Pipe p;
            public bool IsNode(Node v) => "N" + v.Key == key;
            public bool IsPipe(Pipe v) => "P" + v.Key == key;
            public bool IsStart(Node v) => v.Key == p.A;
            public bool IsEnd(Node v) => v.Key == p.B;
        }
        private sealed class ProfileIdMatch
        {
            public ObjectId profileId;
            public bool IsProfile(DBPoint p) => p.ObjectId == profileId;
        }
        private sealed class ProfileHandleMatch
        {
            public ProfileIdMatch idMatch;
            public string[] d;
            /// <summary>
            /// Compares the point's handle text with the second data item.
            /// </summary>
            public bool Matches(DBPoint p) => p.Handle.ToString() == d[1];
        }
        private sealed class ProfileRouteMatch
        {
            public string route;
            /// <summary>
            /// Matches a profile point whose data item 1 equals the route.
            /// </summary>
            public bool IsRoute(DBPoint p) => ProfileData(p)[1] == route;
        }
        private sealed class PipeSnapshot
        {
            public HashSet<string> rain;
            public Dictionary<string, string> snapshot;
            public Model m;
            /// <summary>
            /// The pipe's own "P" entry must exist, or the indexer throws. End-node entries are
            /// optional and add nothing when absent. The rain flag is appended last.
            /// </summary>
            public string Describe(Pipe p) => snapshot["P" + p.Key] + (snapshot.ContainsKey("N" + p.A) ? snapshot["N" + p.A] : "") + (snapshot.ContainsKey("N" + p.B) ? snapshot["N" + p.B] : "") + " rain=" + rain.Contains(p.Key);
        }
        private sealed class SnapshotNodeFilter
        {
            public PipeSnapshot pipeSnapshot;
            public HashSet<string> nodes;
            public bool Touches(KeyValuePair<string, string> v)
            {
                // A node entry is kept when its key is in the set. A pipe entry is kept only when
                // a pipe in the current model has that key and an end in the set, so pipes missing
                // from the model drop out.
                return v.Key.StartsWith("N") ? nodes.Contains(v.Key.Substring(1)) : pipeSnapshot.m.Pipes.Any(p => "P" + p.Key == v.Key && (nodes.Contains(p.A) || nodes.Contains(p.B)));
            }
        }
        private sealed class RowCounts
        {
            public Dictionary<string, int> counts;
            /// <summary>
            /// Formats "key|value|count", using 0 when the key has no count.
            /// </summary>
            public string Format(KeyValuePair<string, string> kv) => kv.Key + "|" + kv.Value + "|" + (counts.ContainsKey(kv.Key) ? counts[kv.Key] : 0);
        }
        private sealed class ParcelKeyMatch
        {
            public string key;
            public bool Matches(ParcelNode n) => n.Key == key;
        }
        private sealed class GroupMembersScope
        {
            public HashSet<string> keys;
            public string group;
            public bool IsGroupEdge(ParcelEdge e) => e.Group == group;
            /// <summary>
            /// A node belongs when its key was collected or its group matches.
            /// </summary>
            public bool IsMember(ParcelNode n) => keys.Contains(n.Key) || n.Group == group;
        }
        private sealed class ParcelEdgeIdMatch
        {
            public ObjectId id;
            public bool Matches(ParcelEdge e) => e.Id == id;
        }
        private sealed class ParcelNodeIdMatch
        {
            public ObjectId id;
            public bool Matches(ParcelNode n) => n.Id == id;
        }
        private sealed class ParcelComponentScope
        {
            public HashSet<string> component;
            /// <summary>
            /// Linked means inside the component and tied to a network node, which is a non-empty
            /// Network.
            /// </summary>
            public bool IsLinked(ParcelNode n) => component.Contains(n.Key) && n.Network != "";
        }
        private sealed class ParcelComponentEdges
        {
            public ParcelComponentScope componentScope;
            public string key;
            public bool Touches(ParcelEdge e) => e.A == key || e.B == key;
        }
        private sealed class ParcelSlopeCheck
        {
            public ParcelModel m;
            /// <summary>
            /// The same flat-or-reverse condition that ParcelAudit reports, looked up through
            /// FindParcelNode.
            /// </summary>
            public bool RisesOrFlat(ParcelEdge e) => FindParcelNode(m, e.A).Z <= FindParcelNode(m, e.B).Z;
        }
        private sealed class ParcelNodeLinks
        {
            public ParcelNode n;
            public bool EndsAt(ParcelEdge e) => e.B == n.Key;
            public bool StartsAt(ParcelEdge e) => e.A == n.Key;
            public bool IsChild(ParcelNode x) => x.Parent == n.Key;
        }
        private sealed class ParcelSplitScope
        {
            public HashSet<string> upstream;
            public string old;
            public ParcelEdge downstream;
            public ParcelNode boundary;
            /// <summary>
            /// Both edge predicates test the downstream edge's group and whether the edge ends at
            /// an upstream node.
            /// </summary>
            public bool IsUpstreamEdge(ParcelEdge e) => e.Group == downstream.Group && upstream.Contains(e.B);
            public bool IsMovedEdge(ParcelEdge e) => e.Group == downstream.Group && upstream.Contains(e.B);
            /// <summary>
            /// The boundary node stays in the old group even when it is upstream.
            /// </summary>
            public bool IsMovedNode(ParcelNode n) => n.Group == old && n.Key != boundary.Key && upstream.Contains(n.Key);
        }
        private sealed class ParcelSplitNodeScope
        {
            public ParcelSplitScope split;
            public ParcelNode n;
            public bool TouchesOldGroup(ParcelEdge e) => e.Group == split.old && (e.A == n.Key || e.B == n.Key);
        }
        private sealed class ParcelReverseScope
        {
            public string group;
            public bool InGroup(ParcelEdge e) => e.Group == group;
        }
        private sealed class ParcelReverseNodeScope
        {
            public ParcelReverseScope reverse;
            public ParcelNode n;
            public bool Touches(ParcelEdge e) => e.A == n.Key || e.B == n.Key;
        }
        private sealed class ParcelJoinScope
        {
            public ParcelModel m;
            /// <summary>
            /// An end has no outgoing edge (downstream) or no incoming edge (upstream), so an
            /// isolated node counts as both.
            /// </summary>
            public bool IsDownstreamEnd(ParcelNode n) => !m.Edges.Any(e => e.A == n.Key);
            public bool IsUpstreamEnd(ParcelNode n) => !m.Edges.Any(e => e.B == n.Key);
        }
        private sealed class ParcelGroupScope
        {
            public string group;
            public bool IsGroupEdge(ParcelEdge e) => e.Group == group;
            public bool IsGroupNode(ParcelNode n) => n.Group == group;
            public bool IsGroup(ParcelGroup x) => x.Key == group;
        }
        private sealed class ParcelGroupNodeScope
        {
            public ParcelGroupScope groupScope;
            public ParcelNode n;
            public bool Touches(ParcelEdge e) => e.A == n.Key || e.B == n.Key;
            public bool IsChild(ParcelNode x) => x.Parent == n.Key;
        }
        private sealed class ParcelInsertEdit
        {
            public PromptEntityResult r;
            public PromptPointResult p;
            /// <summary>
            /// Each parcel edit ignores the network model. It re-reads the parcel model from b,
            /// applies one operation, validates, and warns.
            /// </summary>
            public void Edit(Transaction t, BlockTableRecord b, Model network) { ParcelModel m = ReadParcels(t, b); InsertParcel(t, b, m, PickEdge(m, r.ObjectId), p.Value); ValidateParcel(m); ParcelWarning(m); }
        }
        private sealed class ParcelRemoveEdit
        {
            public PromptEntityResult r;
            public void Edit(Transaction t, BlockTableRecord b, Model network) { ParcelModel m = ReadParcels(t, b); RemoveParcelNode(t, b, m, PickNode(m, r.ObjectId)); ValidateParcel(m); ParcelWarning(m); }
        }
        private sealed class ParcelReverseEdit
        {
            public PromptEntityResult r;
            /// <summary>
            /// Reversing a whole group skips ValidateParcel and only warns.
            /// </summary>
            public void Edit(Transaction t, BlockTableRecord b, Model network) { ParcelModel m = ReadParcels(t, b); ReverseParcel(t, m, PickEdge(m, r.ObjectId).Group); ParcelWarning(m); }
        }
        private sealed class ParcelSplitEdit
        {
            public PromptEntityResult r;
            public string prefix;
            /// <summary>
            /// The split starts at the picked edge's A node.
            /// </summary>
            public void Edit(Transaction t, BlockTableRecord b, Model network) { ParcelModel m = ReadParcels(t, b); ParcelEdge edge = PickEdge(m, r.ObjectId); SplitParcel(t, b, m, edge, FindParcelNode(m, edge.A), prefix); ValidateParcel(m); ParcelWarning(m); }
        }
        private sealed class ParcelJoinEdit
        {
            public PromptEntityResult a;
            public PromptEntityResult z;
            /// <summary>
            /// Joining takes two picked edges and, like reversing, skips ValidateParcel.
            /// </summary>
            public void Edit(Transaction t, BlockTableRecord b, Model network) { ParcelModel m = ReadParcels(t, b); JoinParcel(t, b, m, PickEdge(m, a.ObjectId), PickEdge(m, z.ObjectId)); ParcelWarning(m); }
        }
        private sealed class ParcelTestScope
        {
            public ParcelGroup g;
            public ParcelNode z;
            public ParcelNode inserted;
            public Dictionary<string, string> original;
            public ParcelNode c;
            public ParcelModel persisted;
            public bool IsInsertedChild(ParcelNode n) => n.Parent == inserted.Key;
            public bool IsTailInSplit(ParcelNode n) => n.Key == z.Key;
            public bool IsTailInOld(ParcelNode n) => n.Key == z.Key;
            public bool InOldGroup(ParcelEdge p) => p.Group == g.Key;
            /// <summary>
            /// original maps an edge key to a node key. An edge counts as reversed when its B now
            /// equals that node, and as restored when its A does. A key missing from original
            /// throws.
            /// </summary>
            public bool IsReversed(ParcelEdge p) => p.B == original[p.Key];
            public bool IsRestored(ParcelEdge p) => p.A == original[p.Key];
            public bool IsTailKept(ParcelNode n) => n.Key == z.Key;
            public bool IsJoinLink(ParcelEdge p) => p.A == z.Key && p.B == c.Key;
            public bool IsReloadedNode(ParcelNode n) => persisted.Nodes.Any(x => x.Key == n.Key);
            /// <summary>
            /// An edge counts as reloaded only when the persisted model has the same key with the
            /// same A and B.
            /// </summary>
            public bool IsReloadedEdge(ParcelEdge e) => persisted.Edges.Any(x => x.Key == e.Key && x.A == e.A && x.B == e.B);
        }
        private sealed class SystemToggle
        {
            public string system;
            /// <summary>
            /// Flips only the named system: "AT" for waste, anything else for rain. For example,
            /// with both shown and "YS" chosen, it writes "1","0". SystemLayers then applies the
            /// new flags.
            /// </summary>
            public void Toggle(Transaction t, BlockTableRecord b, Model m)
            {
                bool wasteShown = Shown(t, Doc.Database, "AT");
                bool rainShown = Shown(t, Doc.Database, "YS");
                if (system == "AT") wasteShown = !wasteShown; else rainShown = !rainShown;
                WriteRaw(t, Doc.Database, "BSH_SYS_VISIBLE12", new string[] { wasteShown ? "1" : "0", rainShown ? "1" : "0" });
                SystemLayers(t, Doc.Database);
            }
        }
        private sealed class OffsetCopyScope
        {
            public Model source;
            public string route;
            public string name;
            public bool IsSourcePipe(Pipe p) => p.Route == route;
            public Node SourceNode(string k)
            {
                // First throws when no node has the key.
                return source.Nodes.First(n => n.Key == k);
            }
            /// <summary>
            /// The case-insensitive comparison finds pipes whose route already uses the new name.
            /// </summary>
            public bool HasTargetName(Pipe p) => string.Equals(p.Route, name, StringComparison.OrdinalIgnoreCase);
        }
        private sealed class OffsetLinkScope
        {
            public OffsetCopyScope copy;
            public Node a;
            public Node z;
            /// <summary>
            /// Matches a pipe joining the two nodes in either direction.
            /// </summary>
            public bool Joins(Pipe p) => (p.A == a.Key && p.B == z.Key) || (p.A == z.Key && p.B == a.Key);
            public bool StartsAtFirst(Pipe p) => p.A == a.Key;
        }
        private sealed class OffsetKeyScope
        {
            public OffsetCopyScope copy;
            public string key;
            public bool StartsAt(Pipe p) => p.A == key;
        }
        private sealed partial class OtherSystemCommand
        {
            public ObjectId id;
            private static Func<Pipe, string> routeOf;
        }
    }
}
