/*
 * Changes sewer design through the network model: DesignDrops, DrawProfilePath, ProfileChanges and
 * ResolveCallouts. DesignDrops plans extra manholes with drops for the selected pipes, shows a
 * preview table, and on confirmation splits each pipe into pieces. The pieces take over the
 * original's properties, basin links and profile references. DrawProfilePath lets the user draw a
 * left-to-right invert line over a long section, and ProfileChanges turns that line into new end
 * inverts for the route pipes it covers. ResolveCallouts moves node callouts away from overlapping
 * plan labels, using a grid of cells to find free space.
 */
using System; using System.Collections.Generic; using System.Globalization; using System.IO; using System.Linq; using System.Reflection; using System.Text; using System.Data;
using Gssoft.Gscad; using Gssoft.Gscad.ApplicationServices; using Gssoft.Gscad.DatabaseServices; using Gssoft.Gscad.EditorInput; using Gssoft.Gscad.Geometry; using Gssoft.Gscad.Runtime;

namespace Sebeke
{
    public partial class Plugin : IExtensionApplication
    {
        static void DesignDrops()
        {
            Run(delegate(Transaction t, BlockTableRecord b, Model m)
            {
                // PickScope supplies the selection, and an empty selection aborts the whole Run
                // through the exception.
                var scope = PickScope(t, m);
                if (scope.Count == 0) throw new InvalidOperationException("Boru seçilmedi.");
                var criteria = Criteria(t);
                DataTable table = new DataTable();
                foreach (string h in new[] { "Boru", "Yeni ara baca", "Düşüler m", "Sonuç" })
                    table.Columns.Add(h);
                var plans = new Dictionary<string, List<DropReach>>();
                foreach (Pipe pipe in scope)
                {
                    try
                    {
                        // If PDF rules are enabled, a diameter without a rule is refused.
                        // Otherwise a missing rule falls back to the general slope criteria.
                        var rule = PipeRule(t, pipe, 0);
                        if (PdfEnabled(t) && rule == null) throw new InvalidOperationException("Çap PDF tablosunda yok.");
                        var upper = m.Nodes.First(n => n.Key == pipe.Na);
                        var lower = m.Nodes.First(n => n.Key == pipe.Nb);
                        double len = Length(m, pipe);
                        // Ground level at distance x along the pipe is interpolated between the
                        // two node ground levels. A terrain height is used instead wherever
                        // activeTerrain returns one.
                        Func<double, double> ground = x =>
                        {
                            double fraction = x / len;
                            Point3d point = upper.P + (lower.P - upper.P) * fraction;
                            double g = upper.Ground + (lower.Ground - upper.Ground) * fraction, gh;
                            if (activeTerrain != null && activeTerrain.Height(point.X, point.Y, out gh)) g = gh;
                            return g;
                        };
                        // The required depth is minimum cover plus the diameter in metres plus the
                        // wall allowance. Drops are limited to 1–4 m, and the spacing never
                        // exceeds the pipe length.
                        var plan = DropPlanner.Plan(len, pipe.Za, pipe.Zb, rule == null ? criteria.MinSlope : rule.MinSlope, rule == null ? criteria.MaxSlope : rule.MaxSlope, Math.Min(len, Spacing(t, pipe)), ground, criteria.MinCover + pipe.Diameter / 1000.0 + criteria.Wall, criteria.MaxDepth, 1, 4);
                        plans[pipe.Key] = plan;
                        // Each reach after the first contributes the previous reach's Zb minus its
                        // own Za as a drop, and only drops above 1 mm are listed. Count − 1 is the
                        // number of new manholes.
                        table.Rows.Add(PipeTitle(m, pipe), plan.Count - 1, string.Join(" / ", plan.Skip(1).Select((r, j) => plan[j].Zb - r.Za).Where(d => d > .001).Select(S)), plan.Count == 1 ? "Mevcut boru yeterli" : "Uç kotları korunur; 1–4 m düşü / aralık koşulları sağlandı");
                    }
                    catch (InvalidOperationException ex)
                    {
                        // Only InvalidOperationException marks a pipe as unchanged. Any other
                        // exception ends the Run, and nothing is applied.
                        table.Rows.Add(PipeTitle(m, pipe), 0, "—", "DEĞİŞMEYECEK: " + ex.Message);
                    }
                }
                if (!Preview($"İsteğe bağlı düşü tasarımı — seçili {scope.Count} boru", table, "Yalnız seçili borular değerlendirilir. Gerektiğinde ara baca eklenir; pozitif düşüler 1–4 m'dir. Mevcut uç kotları/kilitler korunur. Uygulanamayan borular değiştirilmez. Havza atamaları yeni parçalara aktarılır. Örtü/derinlik ara noktalarda da kontrol edilir.", true)) return;
                foreach (Pipe pipe in scope)
                {
                    List<DropReach> plan;
                    // Pipes that failed, or whose plan is a single reach, are left untouched.
                    if (!plans.TryGetValue(pipe.Key, out plan) || plan.Count < 2) continue;
                    var upper = m.Nodes.First(n => n.Key == pipe.Na);
                    var lower = m.Nodes.First(n => n.Key == pipe.Nb);
                    double length = Length(m, pipe);
                    Node cur = upper;
                    var pieces = new List<Pipe>();
                    for (int i = 0; i < plan.Count; i++)
                    {
                        // Each reach end is placed by its distance along the original pipe. Ground
                        // comes from terrain where available and otherwise from interpolation, as
                        // in the planning step.
                        var reach = plan[i]; double fraction = reach.End / length;
                        Point3d p = upper.P + (lower.P - upper.P) * fraction;
                        double g = upper.Ground + (lower.Ground - upper.Ground) * fraction;
                        double th;
                        if (activeTerrain != null && activeTerrain.Height(p.X, p.Y, out th)) g = th;
                        // Intermediate reach ends get a new node whose depth is ground minus the
                        // reach's outlet invert. The last reach ends at the original lower node.
                        var end = i == plan.Count - 1 ? lower : NewNode(t, b, m, p, g, g - reach.Zb);
                        var piece = NewPipe(t, b, m, cur, end, pipe.Diameter, pipe.Route, reach.Za, reach.Zb);
                        piece.Material = pipe.Material; piece.N = pipe.N; piece.Role = pipe.Role;
                        // End locks stay on the outer ends only: LockA on the first piece and
                        // LockB on the last piece.
                        piece.LockA = i == 0 && pipe.LockA; piece.LockB = i == plan.Count - 1 && pipe.LockB; piece.LockDiameter = pipe.LockDiameter;
                        SavePipe(t, piece); pieces.Add(piece); cur = end;
                    }
                    // Basins that drained to the original pipe now list all its pieces instead.
                    foreach (var basin in m.Basins.Where(x => x.Input.Pipes.Contains(pipe.Key))) { basin.Input.Pipes.Remove(pipe.Key); basin.Input.Pipes.AddRange(pieces.Select(q => q.Key)); SaveBasin(t, basin); }
                    // Profile markers that start or end on the original pipe are redirected to the
                    // first or last piece.
                    foreach (DBPoint profile in m.Profiles) { var data = ProfileData(profile); if (data.Length < 7) continue; if (data[5] == pipe.Key) data[5] = pieces.First().Key; if (data[6] == pipe.Key) data[6] = pieces.Last().Key; Put(profile, data); }
                    var obj = (Entity)t.GetObject(pipe.Id, OpenMode.ForWrite); obj.Erase(); m.Pipes.Remove(pipe);
                }
                // Inverts are synchronised after all splits, and the audit runs on the final
                // model.
                SyncInverts(t, m); ReportIssues(SafeAudit(t, m));
            }
            );
        }
        static List<Point3d> DrawProfilePath(Model m, List<Pipe> route, Point3d origin, double hs, double vs, double datum)
        {
            // Station x positions start at origin.X and add each pipe's length times hs, so they
            // mark the node positions along the profile.
            var stations = new List<double> { origin.X }; foreach (var p in route) stations.Add(stations.Last() + Length(m, p) * hs);
            var pts = new List<Point3d>();
            while (true)
            {
                var jig = new InvertJig(pts, stations.ToArray(), vs, datum, origin.Y + 36, Math.Max(.15, hs * .5));
                var r = Doc.Editor.Drag(jig);
                // A drop needs the last point to sit on a station, an amount from 1 to 4 m, and no
                // drop just before it at the same station. The new point lies straight below by
                // drop·vs.
                if (jig.RequestedDrop || (r.Status == PromptStatus.Keyword && r.StringResult == "Dusu"))
                { if (pts.Count == 0) continue; if (!stations.Any(x => Math.Abs(x - pts.Last().X) < .0000001)) { Doc.Editor.WriteMessage("\nDüşü için önce baca istasyonuna tıklayın (istasyon yakınında otomatik yakalanır)."); continue; } var options = new PromptDoubleOptions("\nDüşü miktarı (1–4 m) <1>: "); options.DefaultValue = 1; options.UseDefaultValue = true; options.AllowNegative = false; options.AllowZero = false; var drop = Doc.Editor.GetDouble(options); if (drop.Status != PromptStatus.OK) throw new OperationCanceledException(); if (drop.Value < 1 || drop.Value > 4) { Doc.Editor.WriteMessage("\nDüşü 1–4 m arasında olmalı."); continue; } if (pts.Count > 1 && Math.Abs(pts[pts.Count - 2].X - pts.Last().X) < 1e-07) { Doc.Editor.WriteMessage("\nAynı bacada üst üste düşü eklenemez; yeni baca istasyonuna geçin."); continue; } pts.Add(pts.Last() - new Vector3d(0, drop.Value * vs, 0)); }
                else if ((jig.Finished || r.Status == PromptStatus.None) && pts.Count >= 2) return pts;
                else
                {
                    // Any other non-OK drag result cancels the whole drawing.
                    if (r.Status != PromptStatus.OK) throw new OperationCanceledException();
                    var p = jig.Current; if (pts.Count > 0)
                    {
                    var last = pts.Last();
                    // Points must advance from left to right, with a tolerance of 1e-7.
                    if (p.X < last.X - .0000001) { Doc.Editor.WriteMessage("\nSoldan sağa ilerleyin."); continue; }
                    if (Math.Abs(p.X - last.X) < .0000001)
                    {
                        // A vertical step is converted back to metres: a 10-unit step at vs 5 is a
                        // 2 m drop and is accepted.
                        double dh = (last.Y - p.Y) / vs;
                        if (!stations.Any(x => Math.Abs(x - p.X) < .0000001) || dh < .9999999 || dh > 4.0000001 || pts.Count > 1 && Math.Abs(pts[pts.Count - 2].X - p.X) < .0000001)
                        { Doc.Editor.WriteMessage("\nDikey düşü yalnız baca istasyonunda tek adımda 1–4 m olabilir."); continue; }
                    }
                }
                    pts.Add(p);
                }
            }
        }
        static void ProfileChanges(Model m, List<Pipe> route, Point3d origin, double hs, double vs, double datum, List<Point3d> points, List<Pipe> targets, Dictionary<string, double[]> changes)
        {
            // Each point is turned back into a level with datum + (y − origin.Y − 36)/vs, which
            // reverses the y mapping used when the profile is drawn.
            var path = points.Select(p => new double[] { p.X, datum + (p.Y - origin.Y - 36) / vs }).ToList();
            double station = 0;
            foreach (var p in route)
            {
                double startX = origin.X + station * hs, endX = startX + Length(m, p) * hs; station += Length(m, p);
                // A pipe is a target when its start or end station lies within the drawn x span,
                // with a tolerance of 1e-8.
                bool coversStart = startX >= points[0].X - 1e-08 && startX <= points.Last().X + 1e-08;
                bool coversEnd = endX >= points[0].X - 1e-08 && endX <= points.Last().X + 1e-08;
                if (coversStart || coversEnd)
                {
                    targets.Add(p);
                    // A covered end reads its new level from the path, with the flag set to true
                    // for a start and false for an end. An uncovered end keeps its current invert.
                    changes[p.Key] = new[] { coversStart ? ProfilePath.At(path, startX, true) : p.Za, coversEnd ? ProfilePath.At(path, endX, false) : p.Zb };
                }
            }
            if (targets.Count == 0) throw new InvalidOperationException("Çizgi hiçbir baca istasyonunu kapsamıyor.");
        }
        static void ResolveCallouts(Transaction t, BlockTableRecord b, Model m)
        {
            // Only visible, non-erased entities of the block are considered.
            var ents = b.Cast<ObjectId>().Where(id=>!id.IsErased).Select(id=>(Entity)t.GetObject(id, OpenMode.ForRead)).Where(e=>e!=null&&e.Visible).ToList();
            var candidates = ents.Where(e=>e is DBText&&PlanText((DBText)e)||e is Circle&&Data(e)!=null&&Data(e).Length>=3&&Data(e)[1]=="CALLOUT").ToList();
            // A node with several callout circles uses the first one found.
            var circles = candidates.OfType<Circle>().Where(e=>{var d=Data(e); return d!=null&&d.Length>=3&&d[1]=="CALLOUT";}).GroupBy(e=>Data(e)[2]).ToDictionary(g=>g.Key,g=>g.First());
            var texts = candidates.OfType<DBText>().Where(e=>Data(e).Length>=3).ToLookup(e=>Data(e)[2]);
            var leaders = b.Cast<ObjectId>().Where(id=>!id.IsErased).Select(id=>t.GetObject(id, OpenMode.ForRead)).OfType<Line>().Where(e=>Data(e)!=null&&Data(e).Length>=3&&Data(e)[1]=="LEADER").ToLookup(e=>Data(e)[2]);
            // Grid cells are 12 scaled units wide, and never smaller than 1.
            var locked = RestoreLocks(t,b); double scale=DrawingStyle(t).Scale/500.0; double cell=Math.Max(1,12*scale);
            var cells=new Dictionary<string,List<Entity>>();
            // Lists every grid cell that an extents box touches, so large items are registered in
            // several cells.
            Func<Extents3d,IEnumerable<string>> keys=ext=>{long ix0=(long)Math.Floor(ext.MinPoint.X/cell),iy0=(long)Math.Floor(ext.MinPoint.Y/cell),ix1=(long)Math.Floor(ext.MaxPoint.X/cell),iy1=(long)Math.Floor(ext.MaxPoint.Y/cell);var res=new List<string>();for(long ix=ix0;ix<=ix1;ix++)for(long iy=iy0;iy<=iy1;iy++)res.Add(ix+"/"+iy);return res;};
            Action<Entity> add=e=>{foreach(var cellKey in keys(e.GeometricExtents)){List<Entity> lst;if(!cells.TryGetValue(cellKey,out lst))cells[cellKey]=lst=new List<Entity>();lst.Add(e);}};
            foreach(Entity ent in candidates)add(ent);
            int failed=0;
            // Nodes are handled in ordinal key order, so each item moved earlier becomes an
            // obstacle for those that follow.
            foreach(var node in m.Nodes.OrderBy(n=>n.Key,StringComparer.Ordinal))
            {
                Circle circle; if(!circles.TryGetValue(node.Key,out circle)) continue;
                var own=new List<Entity>{circle}; foreach(string pref in new[]{"N:","G:","I:"}) own.AddRange(texts[pref+node.Key]);
                // Nodes with a locked item or a manually offset label are left where they are.
                if(own.Any(e=>locked.Contains(e.ObjectId)||e is DBText&&labelOffsets.TryGetValue(Data(e)[2],out var offset)&&offset.Length>1e-8)) continue;
                var ownIds=new HashSet<ObjectId>(own.Select(e=>e.ObjectId)); var bounds=own.Select(e=>e.GeometricExtents).ToArray();
                // A shift fits when no shifted bounding box overlaps another entity, other than
                // the node's own, in the cells near it. The cells are searched with a (3,2)·scale
                // pad.
                Func<Vector3d,bool> fit=shift=>{foreach(var bb0 in bounds){Extents3d bb=new Extents3d(bb0.MinPoint+shift,bb0.MaxPoint+shift);Vector3d pad=new Vector3d(3*scale,2*scale,0);foreach(var cellKey in keys(new Extents3d(bb.MinPoint-pad,bb.MaxPoint+pad))){List<Entity> lst;if(!cells.TryGetValue(cellKey,out lst))continue;foreach(Entity e in lst)if(ownIds.Contains(e.ObjectId))continue;else if(Overlap(bb,e.GeometricExtents,2,2))return false;}}return true;};
                if(fit(new Vector3d(0,0,0)))continue; Vector3d best=new Vector3d(0,0,0);bool found=false;
                // Searches 24 rings, each 2·scale further out, in 16 directions 22.5° apart, and
                // takes the first shift that fits. At scale 1 the farthest try is 48 units away.
                for(int ring=1;ring<=24&&!found;ring++)for(int sector=0;sector<16;sector++){double ang=sector*Math.PI/8;Vector3d v=new Vector3d(Math.Cos(ang)*ring*2*scale,Math.Sin(ang)*ring*2*scale,0);if(fit(v)){best=v;found=true;break;}}
                if(!found){failed++;continue;}
                foreach(Entity ent in own)
                {
                    ent.UpgradeOpen();ent.TransformBy(Matrix3d.Displacement(best));var data=Data(ent);
                    // Texts with a seven-field tag get their stored position rewritten after the
                    // move.
                    if(ent is DBText&&data.Length==7){data[3]=F(((DBText)ent).Position.X);data[4]=F(((DBText)ent).Position.Y);Put(ent,data);}    
                    // Moved items are added to the grid at their new cells, so later nodes avoid
                    // them.
                    add(ent);
                }
                {var data=Data(circle);data[3]=F(circle.Center.X);data[4]=F(circle.Center.Y);Put(circle,data);} node.LabelX=circle.Center.X-node.P.X;node.LabelY=circle.Center.Y-node.P.Y;SaveNode(t,node);
                // A leader is hidden when the callout is within radius + 0.5 of the node.
                // Otherwise it runs from 0.5 outside the node centre to the circle's rim.
                foreach(var leader in leaders[node.Key]){leader.UpgradeOpen();Vector3d v=circle.Center-node.P;double l=v.Length;if(l<=circle.Radius+.5){leader.Visible=false;continue;}Vector3d u=v/l;leader.StartPoint=node.P+u*.5;leader.EndPoint=circle.Center-u*circle.Radius;leader.Visible=true;}
            }
            if(failed>0)Doc.Editor.WriteMessage("\n"+failed+" baca etiketi için boş yer bulunamadı; SBETIKET ile konumlandırın.");
        }
    }
}
