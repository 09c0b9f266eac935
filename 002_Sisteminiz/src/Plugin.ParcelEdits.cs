/*
 * Edits a parcel pipe network held in tagged drawing entities: squares are nodes, lines are edges
 * that flow from A to B, and hidden points are group records. Each command checks the license,
 * takes its picks and then hands a lambda to Run, which calls the matching ParcelInsert,
 * ParcelRemove, ParcelReverse, ParcelSplit or ParcelJoin wrapper. Each wrapper reads a fresh
 * ParcelModel and calls one editing helper here. The helper changes the in-memory model and
 * rewrites only the records it touched. ValidateParcel then checks the whole network's topology,
 * and ParcelWarning reports pipes with flat or rising slope. FinishRender and ClearRender reset
 * static render state that is shared with drawing code.
 */
using System;
using System.Collections.Generic;
using System.Data;
using Gssoft.Gscad.Runtime;
using Gssoft.Gscad.DatabaseServices;
using Gssoft.Gscad.Geometry;
using System.Runtime.InteropServices;
using Gssoft.Gscad.EditorInput;
using System.Linq;
using System.IO.Compression;
using System.Text;
using System.Web.Script.Serialization;
using System.Security.Cryptography;

namespace Sebeke
{
    public partial class Plugin : IExtensionApplication
    {
        /// <summary>
        /// Both the pipe and the point are asked for before Run, so the lambda captures the prompt
        /// results. Cancelling either prompt ends the command with nothing changed.
        /// </summary>
        [CommandMethod("SBPARSELEKLE")] // Mevcut bir parsel hattının araya yeni bir bacasını ekle
        public void ParcelInsertCommand()
        {
            // A failed license check ends the command before any prompt is shown.
            if (!RequireLicense()) return;
            var r = Doc.Editor.GetEntity("\nAraya baca eklenecek parsel borusu: ");
            if (r.Status != PromptStatus.OK) return;
            var point = Doc.Editor.GetPoint("\nYeni baca yeri (boruya izdüşürülür): ");
            if (point.Status != PromptStatus.OK) return;
            // The picked point is projected onto the pipe's axis later, in InsertParcel, so it
            // does not need to lie exactly on the line.
            Run((t, b, m) => ParcelInsert(t, b, m, r, point.Value));
        }

        [CommandMethod("SBPARSELBACASIL")] // Parsel hattındaki ara bacayı kopmadan sil
        public void ParcelRemoveCommand()
        {
            // The same license gate applies here, before the square is picked.
            if (!RequireLicense()) return;
            var r = Doc.Editor.GetEntity("\nSilinip hattı tamamlanacak ara parsel bacası: ");
            if (r.Status != PromptStatus.OK) return;
            // The square must be an intermediate one with exactly one pipe in and one pipe out;
            // RemoveParcelNode rejects any other square with a message.
            Run((t, b, m) => ParcelRemove(t, b, m, r));
        }

        [CommandMethod("SBPARSELTERS")] // Parsel hattının yönünü ters çevir (kotlar korunur)
        public void ParcelReverseCommand()
        {
            if (!RequireLicense()) return;
            var r = Doc.Editor.GetEntity("\nTers çevrilecek parsel hattından boru (kotlar korunur): ");
            if (r.Status != PromptStatus.OK) return;
            // Only edges are swapped; node levels are left as they are, so the pipe slopes change
            // sign instead of the levels moving.
            Run((t, b, m) => ParcelReverse(t, b, m, r));
        }

        [CommandMethod("SBPARSELBOL")] // Parsel hattını seçilen bacasında menba/mansap olarak böl
        public void ParcelSplitCommand()
        {
            if (!RequireLicense()) return;
            var r = Doc.Editor.GetEntity("\nMenba bacasında bölünecek parsel borusu: ");
            if (r.Status != PromptStatus.OK) return;
            var reply = Doc.Editor.GetString(new PromptStringOptions(
                "\nYeni menba hattı ön eki <P>: ") { AllowSpaces = false });
            // None is accepted alongside OK, so pressing Enter at the prompt falls through to the
            // default prefix instead of cancelling.
            if (reply.Status != PromptStatus.OK && reply.Status != PromptStatus.None) return;
            // An empty or blank answer becomes "P". Spaces are already blocked by AllowSpaces =
            // false.
            string prefix = string.IsNullOrWhiteSpace(reply.StringResult) ? "P" : reply.StringResult;
            Run((t, b, m) => ParcelSplit(t, b, m, r, prefix));
        }

        [CommandMethod("SBPARSELBIRLESTIR")] // İki parsel hattını birleştir
        public void ParcelJoinCommand()
        {
            if (!RequireLicense()) return;
            var first  = Doc.Editor.GetEntity("\nAdı korunacak ilk parsel hattı borusu (ayrık hatlarda menba): ");
            if (first.Status != PromptStatus.OK) return;
            var second = Doc.Editor.GetEntity("\nİkinci parsel hattı borusu (ayrık hatlarda mansap): ");
            if (second.Status != PromptStatus.OK) return;
            // The first pick's group is later passed as the merged group and the second's as the
            // kept group to MergeParcelGroups. When the lines are apart, the connecting pipe runs
            // from the first line's outlet to the second line's head.
            Run((t, b, m) => ParcelJoin(t, b, m, first, second));
        }

        /// <summary>
        /// Counts label entities (first data field "L") per render owner, then writes one
        /// BSH_RENDER10 row for each pending entry as key|value|count, using 0 when an owner has no
        /// labels. For example, an owner with three labels gives "key|value|3". All three static
        /// render fields are cleared afterwards, even when nothing was pending.
        /// </summary>
        static void FinishRender(Transaction t, BlockTableRecord b)
        {
            var counts = new Dictionary<string, int>();
            foreach (ObjectId id in b)
            {
                var e = t.GetObject(id, OpenMode.ForRead) as Entity;
                if (e == null) continue;
                var d = Data(e);
                if (d == null || d[0] != "L") continue;
                string owner = RenderOwner(e);
                if (owner == null) continue;
                if (!counts.ContainsKey(owner)) counts[owner] = 0;
                counts[owner]++;
            }
            if (pendingRender != null)
                WriteRecord(t, Doc.Database, "BSH_RENDER10",
                    pendingRender.Select(x => x.Key + "|" + x.Value + "|" + (counts.ContainsKey(x.Key) ? counts[x.Key] : 0)));
            renderOwner = null;
            dirtyRender = null;
            pendingRender = null;
        }
        /// <summary>
        /// Drops the pending render state without writing the BSH_RENDER10 record.
        /// </summary>
        static void ClearRender()
        {
            renderOwner = null;
            dirtyRender = null;
            pendingRender = null;
        }

        // ------------------------------------------------ Parsel boru ağı
        static ParcelNode FindParcelNode(ParcelModel m, string key)
        {
            // First throws when the key is absent. ValidateParcel checks every edge's keys before
            // it calls this method for edge ends.
            return m.Nodes.First(x => x.Key == key);
        }

        /// <summary>
        /// Membership comes from the group's edges, not from each node's Group field. A square
        /// where two lines meet is therefore returned for both groups, which JoinParcel relies on
        /// to find the shared square.
        /// </summary>
        static List<ParcelNode> GroupMembers(ParcelModel m, string group)
        {
            var keys = new HashSet<string>(m.Edges.Where(e => e.Group == group)
                .SelectMany(e => new[] { e.A, e.B }));
            return m.Nodes.Where(n => keys.Contains(n.Key)).ToList();
        }

        static ParcelEdge PickEdge(ParcelModel m, ObjectId id)
        {
            var e = m.Edges.FirstOrDefault(x => x.Id == id);
            if (e == null)
                throw new System.Exception("Parsel borusunun düz çizgisini seçin.");
            return e;
        }

        static ParcelNode PickNode(ParcelModel m, ObjectId id)
        {
            var n = m.Nodes.FirstOrDefault(x => x.Id == id);
            if (n == null)
                throw new System.Exception("Parsel bacasının kare sembolünü seçin.");
            return n;
        }

        /// <summary>
        /// The new pipe runs from a to z, takes its diameter and material from source, gets a fresh
        /// GUID key and is added both to the drawing (layer BC-Boru) and to m, so later checks in
        /// the same edit see it.
        /// </summary>
        static ParcelEdge NewParcelEdge(Transaction t, BlockTableRecord b, ParcelModel m, string group,
                                 ParcelNode a, ParcelNode z, ParcelEdge source)
        {
            var seg = new ParcelEdge {
                Key = Guid.NewGuid().ToString("N"), Group = group, A = a.Key, B = z.Key,
                Diameter = source.Diameter, Material = source.Material
            };
            seg.Id = Add(t, b, new Line(a.P, z.P), "BC-Boru");
            SaveParcelEdge(t, seg);
            m.Edges.Add(seg);
            return seg;
        }

        /// <summary>
        /// Stores how the child's level follows the parent, as a sign and a slope denominator.
        /// Example: child Z 10.0, parent Z 9.5, 50 apart gives drop 0.5, Sign 1 and Denom 100.
        /// ParcelRecalculateFrom then rebuilds 9.5 + 50/100 = 10.0. An equal level gives Sign 0 and
        /// Denom 200, so the child stays at the parent's level.
        /// </summary>
        static void Bind(ParcelNode child, ParcelNode parent)
        {
            double drop = child.Z - parent.Z;
            child.Parent = parent.Key;
            child.Sign = Math.Sign(drop);
            child.Denom = Math.Abs(drop) < 1e-10 ? 200 :
                child.P.DistanceTo(parent.P) / Math.Abs(drop);
        }

        /// <summary>
        /// Throws on the first broken rule: an edge end that is not a known node, a self-loop, a
        /// zero-length pipe, a node with two outlets, the same pair of squares joined twice in
        /// either direction, a closed flow loop, or a connected part touching more than one
        /// non-empty Network.
        /// </summary>
        static void ValidateParcel(ParcelModel m)
        {
            var keys = new HashSet<string>(m.Nodes.Select(n => n.Key));
            var downstreamOf = new Dictionary<string, string>();
            var pairs = new HashSet<string>();
            foreach (var e in m.Edges)
            {
                if (!keys.Contains(e.A) || !keys.Contains(e.B) || e.A == e.B)
                    throw new System.Exception("Geçersiz parsel bağlantısı.");
                if (FindParcelNode(m, e.A).P.DistanceTo(FindParcelNode(m, e.B).P) < 1e-6)
                    throw new System.Exception("Sıfır uzunluklu parsel borusu oluşturulamaz.");
                if (downstreamOf.ContainsKey(e.A))
                    throw new System.Exception("Bu işlem ikinci mansap çıkışı oluşturur. Önce ilgili kolu ayırın.");
                downstreamOf[e.A] = e.B;
                // The two keys are ordered before they are joined, so A→B and B→A give the same
                // string and count as a duplicate.
                string pair = string.CompareOrdinal(e.A, e.B) < 0 ? e.A + e.B : e.B + e.A;
                if (!pairs.Add(pair)) throw new System.Exception("Mükerrer parsel borusu.");
            }
            foreach (var n in m.Nodes)
            {
                var seen = new HashSet<string>();
                string cur = n.Key;
                // Each node has at most one outlet at this point, so following the outlets traces
                // a single chain. Meeting a key a second time means the chain loops.
                while (downstreamOf.ContainsKey(cur)) {
                    if (!seen.Add(cur))
                        throw new System.Exception("Parsel akışında çevrim oluşturulamaz.");
                    cur = downstreamOf[cur];
                }
            }
            var rest = new HashSet<string>(keys);
            // Breadth-first search over edges in both directions splits the nodes into connected
            // parts. A square with no pipe forms a part of its own.
            while (rest.Count > 0)
            {
                var component = new HashSet<string> { rest.First() };
                var q = new Queue<string>(component);
                while (q.Count > 0)
                {
                    string cur = q.Dequeue();
                    foreach (var e in m.Edges.Where(e => e.A == cur || e.B == cur))
                    {
                        string other = e.A == cur ? e.B : e.A;
                        if (component.Add(other)) q.Enqueue(other);
                    }
                }
                rest.ExceptWith(component);
                if (m.Nodes.Where(n => component.Contains(n.Key))
                    .Select(n => n.Network).Where(k => k != "").Distinct().Count() > 1)
                    throw new System.Exception(
                        "Bağlantılı parsel ağı iki farklı şebeke bacasına bağlanamaz.");
            }
        }

        /// <summary>
        /// Counts pipes whose fall per metre from A to B is under 1e-6, for example A and B both at
        /// 10.0. Every caller validates first, so pipe lengths are non-zero.
        /// </summary>
        static void ParcelWarning(ParcelModel m)
        {
            int zero = m.Edges.Count(e => (FindParcelNode(m, e.A).Z - FindParcelNode(m, e.B).Z) /
                FindParcelNode(m, e.A).P.DistanceTo(FindParcelNode(m, e.B).P) < 1e-6);
            Doc.Editor.WriteMessage("\nParsel düzenlendi. Kotlar korundu." + (zero > 0 ?
                " UYARI: " + zero + " boruda sıfır / ters eğim var. SBPARSELKONTROL ile inceleyin." : ""));
        }

        /// <summary>
        /// Splits edge e at the projection of p. Example: a at (0,0), z at (10,0) and p at (4,3)
        /// give fraction 0.4, a square at (4,0) and a level of a.Z + 0.4·(z.Z − a.Z). Points within
        /// 1e-6 of either end, or beyond them, are rejected.
        /// </summary>
        static ParcelNode InsertParcel(Transaction t, BlockTableRecord b, ParcelModel m,
                                         ParcelEdge e, Point3d p)
        {
            var a = FindParcelNode(m, e.A);
            var z = FindParcelNode(m, e.B);
            var axis = z.P - a.P;
            double fraction = (p - a.P).DotProduct(axis) / axis.LengthSqrd;
            if (fraction <= 1e-6 || fraction >= 1 - 1e-6)
                throw new System.Exception("Boru uçlarından uzakta, boru içinde bir nokta seçin.");
            var n = new ParcelNode {
                Key = Guid.NewGuid().ToString("N"), Group = e.Group,
                P = a.P + axis * fraction, Z = a.Z + (z.Z - a.Z) * fraction
            };
            n.Id = Add(t, b, new BlockReference(n.P, ParcelBlock(t)), "BC-baca");
            m.Nodes.Add(n);
            // When one end's level follows the other, the link is routed through the new square in
            // both directions of dependency. Bind recomputes Sign and Denom from the current
            // levels, so no stored level changes.
            if (z.Parent == a.Key) { Bind(n, a); Bind(z, n); SaveParcelNode(t, z); }
            else if (a.Parent == z.Key) { Bind(n, z); Bind(a, n); SaveParcelNode(t, a); }
            SaveParcelNode(t, n);
            // The existing record keeps its key and entity but now ends at the new square. The
            // second half, from the new square to z, copies e's group, diameter and material.
            e.B = n.Key;
            SaveParcelEdge(t, e);
            NewParcelEdge(t, b, m, e.Group, n, z, e);
            return n;
        }

        /// <summary>
        /// Joins the two pipes at an intermediate square into one. The inbound pipe is extended to
        /// the outlet's far end, and the outbound pipe and the square are erased.
        /// </summary>
        static void RemoveParcelNode(Transaction t, BlockTableRecord b, ParcelModel m, ParcelNode n)
        {
            var inbound = m.Edges.Where(e => e.B == n.Key).ToList();
            var outbound = m.Edges.Where(e => e.A == n.Key).ToList();
            // Squares linked to the main network are refused before the pipe count is checked.
            if (n.Network != "")
                throw new System.Exception("Şebeke bağlantı bacası bu komutla silinemez.");
            if (inbound.Count != 1 || outbound.Count != 1)
                throw new System.Exception(
                    "Hat tamamlama için bir giriş ve bir çıkışı olan ara baca seçin. Uç / dallanma bacası seçilemez.");
            var first = inbound[0]; var second = outbound[0];
            if (first.Group != second.Group)
                throw new System.Exception("Hat sınırındaki bacayı silmeden önce parsel hatlarını birleştirin.");
            if (first.Diameter != second.Diameter || first.Material != second.Material)
                throw new System.Exception(
                    "İki borunun çap ve malzemesi farklı. Önce özelliklerini eşitleyin.");
            var a = FindParcelNode(m, first.A);
            var z = FindParcelNode(m, second.B);
            // Refused when merging would give a zero-length pipe.
            if (a.P.DistanceTo(z.P) < 1e-6)
                throw new System.Exception("Uç bacalar çakışıyor.");
            // Squares whose level followed the removed one become free (Parent empty) and keep
            // their current Z.
            foreach (var child in m.Nodes.Where(x => x.Parent == n.Key)) {
                child.Parent = ""; SaveParcelNode(t, child);
            }
            first.B = z.Key;
            SaveParcelEdge(t, first);
            t.GetObject(second.Id, OpenMode.ForWrite).Erase();
            m.Edges.Remove(second);
            t.GetObject(n.Id, OpenMode.ForWrite).Erase();
            m.Nodes.Remove(n);
        }

        /// <summary>
        /// Moves everything upstream of boundary into a new group named from prefix, and returns
        /// that group's key. The picked edge must leave from boundary, so the downstream part keeps
        /// the old group.
        /// </summary>
        static string SplitParcel(Transaction t, BlockTableRecord b, ParcelModel m,
                                    ParcelEdge downstream, ParcelNode boundary, string prefix)
        {
            if (downstream.A != boundary.Key)
                throw new System.Exception("Seçilen borunun menba bacasında bölünür; bu baca uygun değil.");
            var upstream = new HashSet<string> { boundary.Key };
            bool changed = true;
            // Repeats until nothing changes, adding the A end of every edge that flows into the
            // set. This collects all squares that drain through boundary, whatever their group.
            while (changed) {
                changed = false;
                foreach (var e in m.Edges.Where(e => upstream.Contains(e.B))) {
                    if (upstream.Add(e.A)) changed = true;
                }
            }
            var upstreamEdges = m.Edges.Where(e => upstream.Contains(e.A) && upstream.Contains(e.B)).ToList();
            if (upstreamEdges.Count == 0)
                throw new System.Exception("Bu borunun menba ucunda bölünecek önceki boru yok.");
            string sourceGroup = downstream.Group;
            var group = CreateParcelGroup(t, b, m, prefix);
            foreach (var e in upstreamEdges) { e.Group = group.Key; SaveParcelEdge(t, e); }
            // A square still touched by an edge of the source group keeps its old group. Example:
            // for the chain P1→P2→P3→P4 with P3→P4 picked, P1→P2 and P2→P3 move, and P3 stays put
            // because P3→P4 still touches it.
            foreach (var n in m.Nodes.Where(n => upstream.Contains(n.Key) && n.Key != boundary.Key))
                if (!m.Edges.Any(e => e.Group == sourceGroup && (e.A == n.Key || e.B == n.Key))) {
                    n.Group = group.Key;
                    SaveParcelNode(t, n);
                }
            return group.Key;
        }

        /// <summary>
        /// Only an unbranched line with no network link can be reversed. Every member may touch at
        /// most two of the group's pipes.
        /// </summary>
        static void ReverseParcel(Transaction t, ParcelModel m, string group)
        {
            var edges = m.Edges.Where(e => e.Group == group).ToList();
            if (edges.Count == 0) throw new System.Exception("Parsel hattı boş.");
            foreach (var n in GroupMembers(m, group))
            {
                if (m.Edges.Count(e => e.Group == group && (e.A == n.Key || e.B == n.Key)) > 2)
                    throw new System.Exception(
                        "Dallanmış hat tek seferde ters çevrilemez. Önce ilgili kolu bölün.");
                if (n.Network != "")
                    throw new System.Exception(
                        "Şebekeye bağlı hat şebekeden dışarı akacak şekilde ters çevrilemez.");
            }
            // Edges are saved only after ValidateParcel passes, so a reversal rejected by the
            // network checks writes no edge record.
            foreach (var e in edges) { string tmp = e.A; e.A = e.B; e.B = tmp; }
            ValidateParcel(m);
            foreach (var e in edges) SaveParcelEdge(t, e);
        }

        static void JoinParcel(Transaction t, BlockTableRecord b, ParcelModel m,
                                 ParcelEdge first, ParcelEdge second)
        {
            // Two picks on the same line are refused.
            if (first.Group == second.Group)
                throw new System.Exception("İki farklı parsel hattı seçin.");
            string keep = second.Group; string merge = first.Group;
            var mergeNodes = GroupMembers(m, merge); var keepNodes = GroupMembers(m, keep);
            var shared = mergeNodes.Select(n => n.Key).Intersect(keepNodes.Select(n => n.Key)).ToList();
            if (shared.Count > 1)
                throw new System.Exception("Hatlar birden fazla ortak baca içeriyor.");
            // With no shared square, the lines are joined by a new pipe from the first line's only
            // outlet-free square to the second line's only inflow-free square. The new pipe copies
            // the first pick's diameter and material.
            if (shared.Count == 0)
            {
                var left = mergeNodes.Where(n => !m.Edges.Any(e => e.A == n.Key)).ToList();
                var right = keepNodes.Where(n => !m.Edges.Any(e => e.B == n.Key)).ToList();
                if (left.Count != 1 || right.Count != 1)
                    throw new System.Exception(
                        "Ayrık hatlarda ilk hattın tek mansabı ve ikinci hattın tek menbası olmalı. " +
                        "Dallanmış hatları önce ortak bacada bağlayın.");
                // A square linked to the main network cannot become the start of another pipe.
                if (left[0].Network != "")
                    throw new System.Exception(
                        "Şebeke bağlantısından sonra parsel borusu eklenemez.");
                NewParcelEdge(t, b, m, merge, left[0], right[0], first);
            }
            // Validation runs before the groups are merged, so a rejected join does not merge the
            // group records.
            ValidateParcel(m);
            MergeParcelGroups(t, m, keep, merge);
        }

        /// <summary>
        /// Erases the group's pipes. Squares of the group still touched by another pipe move to
        /// that pipe's group; the rest are erased and their dependants freed. Finally the group's
        /// record point is erased, and First throws if that record is absent.
        /// </summary>
        static void DeleteParcelGroup(Transaction t, ParcelModel m, string group)
        {
            foreach (var e in m.Edges.Where(e => e.Group == group).ToList())
            {
                t.GetObject(e.Id, OpenMode.ForWrite).Erase();
                m.Edges.Remove(e);
            }
            foreach (var n in m.Nodes.Where(n => n.Group == group).ToList())
            {
                var other = m.Edges.FirstOrDefault(e => e.A == n.Key || e.B == n.Key);
                if (other != null) { n.Group = other.Group; SaveParcelNode(t, n); }
                else {
                    foreach (var child in m.Nodes.Where(x => x.Parent == n.Key))
                    { child.Parent = ""; SaveParcelNode(t, child); }
                    t.GetObject(n.Id, OpenMode.ForWrite).Erase();
                    m.Nodes.Remove(n);
                }
            }
            var rec = m.Groups.First(x => x.Key == group);
            t.GetObject(rec.Id, OpenMode.ForWrite).Erase();
            m.Groups.Remove(rec);
        }
    }
}
