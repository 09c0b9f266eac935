/*
 * This file holds the design-limit dialog, the project audit and the elevation proposal command,
 * plus helpers for settings and route names. Audit is the core: it validates the criteria and runs
 * the rule and diameter audits. It then checks duplicate keys, node connections, slope, cover and
 * depth at pipe ends, and along each pipe when a terrain surface is active. Last, it checks the
 * hydraulic results of Compute. SBHATALAR shows that list after a refresh. SBTASARIM writes
 * proposed inverts into the picked pipes in memory, audits them and saves only if the preview is
 * accepted.
 */
using Gssoft.Gscad.ApplicationServices;
using Gssoft.Gscad.Colors;
using System.Text;
using Gssoft.Gscad.Geometry;
using Gssoft.Gscad.EditorInput;
using Gssoft.Gscad.Interop;
using Gssoft.Gscad.Internal;
using Gssoft.Gscad.DatabaseServices;

using Gssoft.Gscad.Runtime;
using System;
using System.Collections.Generic;
using System.Collections;
using System.Linq;
using System.IO.Compression;
using System.Data;
using System.Drawing.Imaging;
using System.Windows.Forms;
using System.Web.Script.Serialization;
using System.Security.Cryptography;
using Exception = System.Exception;

namespace Sebeke
{
    public partial class Plugin : IExtensionApplication
    {
        [CommandMethod("SBKRITER")]
        public void CriteriaForm()
        {
            if (!RequireLicense()) return;
            Run((t, b, m) =>
            {
                var criteria = Criteria(t);
                using (var f = new Fields("Tasarım sınırları — kullanıcı kriterleri"))
                {
                    f.Height = 800;
                    var pdf = f.Flag("PDF çap tablosunu bütün olarak uygula", PdfEnabled(t));
                    // Slopes are stored as fractions but edited as the denominator of 1/x, so a
                    // stored 0.005 shows as 200.
                    var minSlope = f.Number("Minimum eğim 1 /", 1 / criteria.MinSlope, 1, 100000, 1);
                    var maxSlope = f.Number("Maksimum eğim 1 /", 1 / criteria.MaxSlope, 1, 100000, 1);
                    var cover = f.Number("En az dış tepe örtüsü (m)", criteria.MinCover, 0, 100, 2);
                    var depth = f.Number("En fazla taban derinliği (m)", criteria.MaxDepth, 0.1, 1000, 2);
                    var wall = f.Number("Varsayılan et kalınlığı (m)", criteria.Wall, 0, 5, 3);
                    var minV = f.Number("En küçük hız (m/s)", criteria.MinVelocity, 0, 100, 2);
                    var maxV = f.Number("En büyük hız (m/s)", criteria.MaxVelocity, 0.01, 100, 2);
                    var fill = f.Number("En fazla doluluk (%)", criteria.MaxFill * 100, 1, 100, 1);
                    var step = f.Number("Ara kontrol aralığı (m)", criteria.SampleStep, 0.1, 100, 1);
                    f.Add("Kriter kaynağı", new Label { Text = "PDF açıkken eğim/doluluk/aralık için çap tablosu kullanılır (SBKRITER13). Kapalıyken elle girilen kriterler geçerlidir. Hızlar yalnız kontrol edilir.", AutoSize = true });
                    // Returning here only leaves the lambda; Run still rereads the model, redraws
                    // and commits, without the new criteria.
                    if (ShowBrandedDialog(f) != DialogResult.OK) return;
                    StoreSetting(t, b, "CRITERIA13", pdf.Checked ? "1" : "0", "4", Standards.Source, "1");
                    // Each denominator is turned back into a fraction (250 gives 0.004) and the
                    // fill percent into a ratio (80 gives 0.8); Validate runs before the criteria
                    // are saved.
                    criteria.MinSlope = 1 / (double)minSlope.Value; criteria.MaxSlope = 1 / (double)maxSlope.Value; criteria.MinCover = (double)cover.Value; criteria.MaxDepth = (double)depth.Value; criteria.Wall = (double)wall.Value; criteria.MinVelocity = (double)minV.Value; criteria.MaxVelocity = (double)maxV.Value; criteria.MaxFill = (double)fill.Value / 100; criteria.SampleStep = (double)step.Value; criteria.Validate(); SaveCriteria(t, b, criteria);
                }
            });
        }

        static string PipeTitle(Model m, Pipe p) 
        {
            // A missing end node shows as ?, so a title can still be built for a pipe with a
            // broken link.
            var a = m.Nodes.FirstOrDefault(n => n.Key == p.NodeA); var b = m.Nodes.FirstOrDefault(n => n.Key == p.NodeB);
            return p.Route + " / " + (a == null ? "?" : a.Name) + " → " + (b == null ? "?" : b.Name);
        }

        static List<ProjectIssue> Audit(Transaction t, Model m, DesignCriteria criteria)
        {
            criteria.Validate();
            var issues = new List<ProjectIssue>();
            // The institution and rule audits run only while the PDF diameter table is off;
            // DiameterAudit and AuditRules run in either case.
            if (!PdfEnabled(t)) { InstitutionAudit(t, m, issues); RuleAudit(t, m, issues); }
            DiameterAudit(t, m, issues);
            AuditRules(t, m, issues);
            // Every node that shares a key is reported, not just the second copy.
            foreach (var g in m.Nodes.GroupBy(n => n.Key).Where(g => g.Count() > 1))
                foreach (var n in g) issues.Add(new ProjectIssue(n.Id, "Engel", n.Name, "Yinelenen baca kimliği; COPY ile çoğaltılmış olabilir."));
            foreach (var g in m.Pipes.GroupBy(p => p.Key).Where(g => g.Count() > 1))
                foreach (var p in g) issues.Add(new ProjectIssue(p.Id, "Engel", PipeTitle(m, p), "Yinelenen boru kimliği."));
            foreach (var n in m.Nodes)
            {
                if (n.GroundAuto && n.GroundStatus != "Arazi") issues.Add(new ProjectIssue(n.Id, "Engel", n.Name, "Kapak kotu güncel değil: " + n.GroundStatus));
                if (!m.Pipes.Any(p => p.NodeA == n.Key || p.NodeB == n.Key)) issues.Add(new ProjectIssue(n.Id, "Uyarı", n.Name, "Bağlantısız baca."));
                // More than one pipe leaving a node blocks the branched flow calculation.
                if (m.Pipes.Count(p => p.NodeA == n.Key) > 1) issues.Add(new ProjectIssue(n.Id, "Engel", n.Name, "Birden çok mansap çıkışı; dal şebeke akışı bölünemez."));
                // Akış kotlarında yalnız küçük ölçüm gürültüsü ±1 mm sayısal sınır olarak kabul edilir.
                var inflow = m.Pipes.Where(p => p.NodeB == n.Key).ToList();
                // An outgoing upstream invert more than 1 mm above any incoming downstream invert
                // is a step against the flow; incoming Zb 100.000 with outgoing Za 100.002 is
                // flagged, while 100.0005 is not.
                foreach (var outgoing in m.Pipes.Where(p => p.NodeA == n.Key))
                    if (inflow.Any(incoming => outgoing.Za > incoming.Zb + 1e-3)) issues.Add(new ProjectIssue(n.Id, "Engel", n.Name, "Mansap çıkış akar kotu gelen borudan yüksek; akışta kot eşiği var."));
            }
            foreach (var p in m.Pipes)
            {
                var a = m.Nodes.FirstOrDefault(n => n.Key == p.NodeA); var b = m.Nodes.FirstOrDefault(n => n.Key == p.NodeB);
                var title = PipeTitle(m, p);
                if (a == null || b == null) { issues.Add(new ProjectIssue(p.Id, "Engel", title, "Eksik baca bağlantısı.")); continue; }
                // Length is the plan distance between the node points; a zero length skips the
                // slope and cover checks, which would divide by it.
                double length = a.P.DistanceTo(b.P); if (length < 1e-6) { issues.Add(new ProjectIssue(p.Id, "Engel", title, "Sıfır boru uzunluğu.")); continue; }
                // A positive slope means a fall from A to B; Za 100.5 and Zb 100.0 over 50 m give
                // 0.01. A rule found by PipeRule replaces both slope limits taken from the
                // criteria.
                var slope = (p.Za - p.Zb) / length; var rule = PipeRule(t, p, 0);
                var minSlope = rule == null ? criteria.MinSlope : rule.MinSlope;
                var maxSlope = rule == null ? criteria.MaxSlope : rule.MaxSlope;
                if (slope < minSlope - 1e-8 || slope > maxSlope + 1e-8) issues.Add(new ProjectIssue(p.Id, "Engel", title, "Eğim sınır dışında: " + Reciprocal(length, p.Za - p.Zb, false)));
                // This is the outer height of the pipe: the diameter converted from mm to metres
                // plus the wall. 300 mm with a 0.05 m wall gives 0.35 m, so cover is measured to
                // the outside top.
                var ext = p.Diameter / 1000 + criteria.Wall;
                // Cover takes the worse end and depth the deeper end, both measured from ground to
                // invert.
                double cover = Math.Min(a.Ground - p.Za - ext, b.Ground - p.Zb - ext), depth = Math.Max(a.Ground - p.Za, b.Ground - p.Zb);
                if (cover < criteria.MinCover - 1e-6) issues.Add(new ProjectIssue(p.Id, "Engel", title, "Uçlarda dış tepe örtüsü yetersiz: " + S(cover) + " m"));
                if (depth > criteria.MaxDepth + 1e-6) issues.Add(new ProjectIssue(p.Id, "Engel", title, "Uçlarda taban derinliği fazla: " + S(depth) + " m"));
                // Arazi yüzeyi varsa her boru uçlar dışında da kontrol edilir.
                // Aralık SBKRITER'deki "Ara kontrol aralığı" değeridir; en fazla 10000 örnek denenir.
                if (activeTerrain != null)
                {
                    // A 25 m pipe with a 10 m step gives ceil(2.5) = 3 intervals, sampled at
                    // fractions 0, 1/3, 2/3 and 1, ends included.
                    int samples = Math.Max(1, (int)Math.Ceiling(length / criteria.SampleStep));
                    if (samples > 10000) { issues.Add(new ProjectIssue(p.Id, "Engel", title, "Ara kontrol 10000 örneği aşıyor; örnek aralığını artırın.")); continue; }
                    bool offGround = false, lowCover = false, tooDeep = false;
                    for (int i = 0; i <= samples; i++)
                    {
                        double fraction = (double)i / samples;
                        var point = a.P + (b.P - a.P) * fraction;
                        double z;
                        // A false return or any exception from the terrain counts as a gap, and
                        // that sample is not checked for cover or depth.
                        try { if (!activeTerrain.Height(point.X, point.Y, out z)) { offGround = true; continue; } }
                        catch { offGround = true; continue; }
                        // The invert is interpolated linearly between the two end inverts at the
                        // same fraction as the plan point.
                        double invert = p.Za + (p.Zb - p.Za) * fraction;
                        // The flags accumulate, so each kind of failure is reported once per pipe
                        // however many samples fail.
                        lowCover |= z - invert - ext < criteria.MinCover - 1e-6;
                        tooDeep |= z - invert > criteria.MaxDepth + 1e-6;
                    }
                    if (offGround) issues.Add(new ProjectIssue(p.Id, "Engel", title, "Güzergâh boyunca arazi kotu boşluğu / çelişkisi var."));
                    if (lowCover) issues.Add(new ProjectIssue(p.Id, "Engel", title, "Güzergâh örneklerinde örtü sınırı sağlanmıyor."));
                    if (tooDeep) issues.Add(new ProjectIssue(p.Id, "Engel", title, "Güzergâh örneklerinde derinlik sınırı aşılıyor."));
                }
            }
            if (!string.IsNullOrEmpty(terrainError)) issues.Add(new ProjectIssue(ObjectId.Null, "Engel", "Arazi", terrainError));
            try
            {
                // Any exception from Compute or from this loop becomes one blocking issue instead
                // of ending the audit.
                var edges = Compute(t, m);
                if (m.Basins.Count == 0) issues.Add(new ProjectIssue(ObjectId.Null, "Uyarı", "Hesap", "Havza/debi yok; kapasite ve hız kontrolü için debi atayın."));
                foreach (var r in edges)
                {
                    var p = m.Pipes.First(x => x.Key == r.Edge.Id); var title = PipeTitle(m, p);
                    if (!string.IsNullOrEmpty(r.Hydraulic.Warning)) issues.Add(new ProjectIssue(p.Id, "Engel", title, r.Hydraulic.Warning));
                    // PDF 13 borular için satırdaki doluluk sınırı SBKRITER'deki genel üst sınırdan önceliklidir.
                    if (r.Hydraulic.DepthRatio > FillLimit(t, m, p.Key, p.Diameter, criteria.MaxFill) + 1e-8) issues.Add(new ProjectIssue(p.Id, "Engel", title, "Doluluk sınırı aşılıyor: %" + S(r.Hydraulic.DepthRatio * 100)));
                    if (r.Hydraulic.Velocity > criteria.MaxVelocity) issues.Add(new ProjectIssue(p.Id, "Engel", title, "Hız üst sınırı aşılıyor: " + S(r.Hydraulic.Velocity) + " m/s"));
                    // Low velocity is only a warning, and only for pipes that carry flow.
                    if (r.TotalLs > 0 && r.Hydraulic.Velocity < criteria.MinVelocity) issues.Add(new ProjectIssue(p.Id, "Uyarı", title, "Hız alt sınırın altında: " + S(r.Hydraulic.Velocity) + " m/s"));
                }
            }
            catch (Exception ex) { issues.Add(new ProjectIssue(ObjectId.Null, "Engel", "Şebeke hesabı", ex.Message)); }
            return issues;
        }

        [CommandMethod("SBHATALAR")]
        public void IssueList()
        {
            if (!RequireLicense()) return;
            try
            {
                Refresh(Doc);
                List<ProjectIssue> issues;
                // The issues come from a read-only transaction that is never committed, after
                // Refresh has redrawn the labels in its own transaction.
                using (var t = Doc.Database.TransactionManager.StartTransaction()) { var m = Read(t, Doc.Database); issues = Audit(t, m, Criteria(t)); }
                ShowIssues(issues, "Proje hata listesi");
            }
            catch (Exception ex) { Notice(ex.Message); }
        }

        static void ZoomIssue(ObjectId id)
        {
            using (var t = Doc.Database.TransactionManager.StartTransaction())
            {
                var e = (Entity)t.GetObject(id, OpenMode.ForRead);
                var extents = e.GeometricExtents;
                using (var view = Doc.Editor.GetCurrentView())
                {
                    view.ViewDirection = Vector3d.ZAxis;
                    view.Target = Point3d.Origin;
                    view.ViewTwist = 0;
                    view.CenterPoint = new Point2d((extents.MinPoint.X + extents.MaxPoint.X) / 2, (extents.MinPoint.Y + extents.MaxPoint.Y) / 2);
                    var ratio = view.Width / view.Height;
                    // The view height is the largest of 15, 1.5 times the extents height, or 1.5
                    // times the extents width divided by the aspect ratio. A 40 by 10 object in a
                    // 2:1 view gives height 30 and width 60.
                    view.Height = Math.Max(15, Math.Max((extents.MaxPoint.Y - extents.MinPoint.Y) * 1.5, (extents.MaxPoint.X - extents.MinPoint.X) * 1.5 / ratio));
                    view.Width = view.Height * ratio;
                    Doc.Editor.SetCurrentView(view);
                }
                // The object is also left selected after the zoom.
                Doc.Editor.SetImpliedSelection(new[] { id });
            }
        }

        static List<DesignEdge> DesignInput(Model m)
        {
            // Ground is NaN for an end whose node is not found in the model.
            return m.Pipes.Select(p => new DesignEdge(p.Key, p.NodeA, p.NodeB, p.Route, p.Id, PipeTitle(m, p)) { Za = p.Za, Zb = p.Zb, LockA = p.LockA, LockB = p.LockB, Diameter = p.Diameter, Slope = p.Slope, MinSlope = p.MinSlope, MaxSlope = p.MaxSlope, EqualSlope = p.EqualSlope, MinCover = p.MinCover, MinCoverB = p.MinCoverB, MinOutOfFlowDepth = p.MinOutOfFlowDepth, Phase = p.Phase, Subbase = p.Subbase, SourceNodeKey = p.SourceNodeKey, TargetNodeKey = p.TargetNodeKey, MaterialAvailableDiameters = p.MaterialAvailableDiameters, Length = p.Length, GroundA = m.Node(p.A)?.Ground ?? double.NaN, GroundB = m.Node(p.B)?.Ground ?? double.NaN }).ToList();
        }

        [CommandMethod("SBTASARIM")]
        public void Design()
        {
            if (!RequireLicense()) return;
            try
            {
                Refresh(Doc);
                Run((t, b, m) =>
                {
                    var pick = PickScope(t, m);
                    var criteria = Criteria(t);
                    // Proposals cover only the picked pipes and are written into the in-memory
                    // pipes before the audit, so the audit and the table judge the proposed
                    // inverts.
                    var proposals = ScopedElevations(t, m, criteria, pick);
                    // The old inverts are captured first for the before and after columns.
                    var old = m.Pipes.ToDictionary(p => p.Key, p => new[] { p.Za, p.Zb });
                    foreach (var p in pick) { var proposal = proposals.First(d => d.EdgeId == p.Key); p.Za = proposal.Za; p.Zb = proposal.Zb; }
                    var issues = Audit(t, m, criteria);
                    bool allowed = true;
                    var table = new DataTable();
                    foreach (var h in new[] { "Boru", "Eski menba", "Yeni menba", "Menba kilit", "Eski mansap", "Yeni mansap", "Mansap kilit", "Kontrol" }) table.Columns.Add(h);
                    foreach (var p in pick) table.Rows.Add(PipeTitle(m, p), S(old[p.Key][0]), S(p.Za), p.LockA ? "Evet" : "Hayır", S(old[p.Key][1]), S(p.Zb), p.LockB ? "Evet" : "Hayır", string.Join("; ", issues.Where(i => i.Id == p.Id).Select(i => i.Message)));
                    string text = "Çaplar korunur. Kot önerisi, uçlarda izin verilen en sığ çözümü arar; hidrolik optimizasyon değildir.\n" + issues.Count(i => i.Level == "Engel") + " engel, " + issues.Count(i => i.Level == "Uyarı") + " uyarı. Kriter aşımları uyarıdır; öneri uygulanabilir. SBHATALAR ile inceleyin.";
                    // Nothing is saved unless the preview is accepted; declining still lets Run
                    // redraw and commit the unchanged drawing.
                    if (!Preview("Kot tasarım önerisi", table, text, allowed)) return;
                    foreach (var p in pick) SavePipe(t, p);
                    // Each node's invert becomes the lowest upstream invert of its outgoing pipes;
                    // a node with no outgoing pipe keeps its own.
                    foreach (var n in m.Nodes) { var inverts = m.Pipes.Where(p => p.NodeA == n.Key).Select(p => p.Za).ToList(); if (inverts.Count > 0) { n.Invert = inverts.Min(); SaveNode(t, n); } }
                    SaveCriteria(t, b, criteria);
                });
            }
            catch (Exception ex) { Notice(ex.Message); }
        }

        static PlanOptions DrawingStyle(Transaction t)
        {
            var setting = Setting(t, "STYLE"); if (setting == null) return new PlanOptions(); var data = Data(setting);
            // Field 0 is not read; fields past the third are optional, so Source defaults to empty
            // and WholeNumbers to false.
            return new PlanOptions { Scale = (int)Num(data[1]), Institution = data[2], Source = data.Length > 3 ? data[3] : "", WholeNumbers = data.Length > 4 && data[4] == "1" };
        }
        static void StoreSetting(Transaction t, BlockTableRecord b, string code, params string[] values)
        {
            var setting = Setting(t, code);
            // A missing setting is created as an invisible point at the origin on layer SB_VERI,
            // and the code is always written as the first value, ahead of the others.
            if (setting == null) { setting = new DBPoint(Point3d.Origin); setting.Visible = false; Add(t, b, setting, "SB_VERI"); }
            Put(setting, new[] { code }.Concat(values).ToArray());
        }
        static EdgeInput RouteEdge(Pipe p) { return new EdgeInput { Id = p.Key, From = p.A, To = p.B, Route = p.Route }; }
        static string NewRouteName(Model m, string prompt, string value, IEnumerable<string> allowed)
        {
            var options = new PromptStringOptions("\n" + prompt + ": ") { AllowSpaces = true, DefaultValue = value, UseDefaultValue = true };
            var r = Doc.Editor.GetString(options); if (r.Status != PromptStatus.OK) throw new OperationCanceledException();
            // A name must be 1 to 80 characters after trimming, and it may match an existing route
            // name only when that name is in allowed.
            var name = r.StringResult.Trim(); if (name.Length == 0 || name.Length > 80) throw new Exception("Hat adı 1–80 karakter olmalı."); if (m.Pipes.Any(p => p.Route == name) && !allowed.Contains(name)) throw new Exception("Bu hat adı zaten kullanılıyor."); return name;
        }
    }
}
