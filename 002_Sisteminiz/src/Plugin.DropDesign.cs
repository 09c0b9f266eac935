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
                var src = PickScope(t, m);
                if (src.Count == 0) throw new InvalidOperationException("Boru seçilmedi.");
                var c = Criteria(t);
                DataTable tb = new DataTable();
                foreach (string h in new[] { "Boru", "Yeni ara baca", "Düşüler m", "Sonuç" })
                    tb.Columns.Add(h);
                var plans = new Dictionary<string, List<DropReach>>();
                foreach (Pipe p0 in src)
                {
                    try
                    {
                        var rule = PipeRule(t, p0, 0);
                        if (PdfEnabled(t) && rule == null) throw new InvalidOperationException("Çap PDF tablosunda yok.");
                        var a = m.Nodes.First(p => p.Key == p0.Na);
                        var z = m.Nodes.First(p => p.Key == p0.Nb);
                        double len = Length(m, p0);
                        Func<double, double> ground = x =>
                        {
                            double tt = x / len;
                            Point3d q = a.P + (z.P - a.P) * tt;
                            double g = a.Ground + (z.Ground - a.Ground) * tt, gh;
                            if (activeTerrain != null && activeTerrain.Height(q.X, q.Y, out gh)) g = gh;
                            return g;
                        };
                        var plan = DropPlanner.Plan(len, p0.Za, p0.Zb, rule == null ? c.MinSlope : rule.MinSlope, rule == null ? c.MaxSlope : rule.MaxSlope, Math.Min(len, Spacing(t, p0)), ground, c.MinCover + p0.Diameter / 1000.0 + c.Wall, c.MaxDepth, 1, 4);
                        plans[p0.Key] = plan;
                        tb.Rows.Add(PipeTitle(m, p0), plan.Count - 1, string.Join(" / ", plan.Skip(1).Select((r, j) => plan[j].Zb - r.Za).Where(d => d > .001).Select(S)), plan.Count == 1 ? "Mevcut boru yeterli" : "Uç kotları korunur; 1–4 m düşü / aralık koşulları sağlandı");
                    }
                    catch (InvalidOperationException ex)
                    {
                        tb.Rows.Add(PipeTitle(m, p0), 0, "—", "DEĞİŞMEYECEK: " + ex.Message);
                    }
                }
                if (!Preview($"İsteğe bağlı düşü tasarımı — seçili {src.Count} boru", tb, "Yalnız seçili borular değerlendirilir. Gerektiğinde ara baca eklenir; pozitif düşüler 1–4 m'dir. Mevcut uç kotları/kilitler korunur. Uygulanamayan borular değiştirilmez. Havza atamaları yeni parçalara aktarılır. Örtü/derinlik ara noktalarda da kontrol edilir.", true)) return;
                foreach (Pipe p0 in src)
                {
                    List<DropReach> plan;
                    if (!plans.TryGetValue(p0.Key, out plan) || plan.Count < 2) continue;
                    var a = m.Nodes.First(p => p.Key == p0.Na);
                    var z = m.Nodes.First(p => p.Key == p0.Nb);
                    double L = Length(m, p0);
                    Node cur = a;
                    var outp = new List<Pipe>();
                    for (int i = 0; i < plan.Count; i++)
                    {
                        var r = plan[i]; double tt = r.End / L;
                        Point3d p = a.P + (z.P - a.P) * tt;
                        double g = a.Ground + (z.Ground - a.Ground) * tt;
                        double th;
                        if (activeTerrain != null && activeTerrain.Height(p.X, p.Y, out th)) g = th;
                        var end = i == plan.Count - 1 ? z : NewNode(t, b, m, p, g, g - r.Zb);
                        var np = NewPipe(t, b, m, cur, end, p0.Diameter, p0.Route, r.Za, r.Zb);
                        np.Material = p0.Material; np.N = p0.N; np.Role = p0.Role;
                        np.LockA = i == 0 && p0.LockA; np.LockB = i == plan.Count - 1 && p0.LockB; np.LockDiameter = p0.LockDiameter;
                        SavePipe(t, np); outp.Add(np); cur = end;
                    }
                    foreach (var bs in m.Basins.Where(x => x.Input.Pipes.Contains(p0.Key))) { bs.Input.Pipes.Remove(p0.Key); bs.Input.Pipes.AddRange(outp.Select(q => q.Key)); SaveBasin(t, bs); }
                    foreach (DBPoint q in m.Profiles) { var d = ProfileData(q); if (d.Length < 7) continue; if (d[5] == p0.Key) d[5] = outp.First().Key; if (d[6] == p0.Key) d[6] = outp.Last().Key; Put(q, d); }
                    var obj = (Entity)t.GetObject(p0.Id, OpenMode.ForWrite); obj.Erase(); m.Pipes.Remove(p0);
                }
                SyncInverts(t, m); ReportIssues(SafeAudit(t, m));
            }
            );
        }
        static List<Point3d> DrawProfilePath(Model m, List<Pipe> route, Point3d origin, double hs, double vs, double datum)
        {
            var stations = new List<double> { origin.X }; foreach (var p in route) stations.Add(stations.Last() + Length(m, p) * hs);
            var pts = new List<Point3d>();
            while (true)
            {
                var jig = new InvertJig(pts, stations.ToArray(), vs, datum, origin.Y + 36, Math.Max(.15, hs * .5));
                var r = Doc.Editor.Drag(jig);
                if (jig.RequestedDrop || (r.Status == PromptStatus.Keyword && r.StringResult == "Dusu"))
                { if (pts.Count == 0) continue; if (!stations.Any(x => Math.Abs(x - pts.Last().X) < .0000001)) { Doc.Editor.WriteMessage("\nDüşü için önce baca istasyonuna tıklayın (istasyon yakınında otomatik yakalanır)."); continue; } var o = new PromptDoubleOptions("\nDüşü miktarı (1–4 m) <1>: "); o.DefaultValue = 1; o.UseDefaultValue = true; o.AllowNegative = false; o.AllowZero = false; var dr = Doc.Editor.GetDouble(o); if (dr.Status != PromptStatus.OK) throw new OperationCanceledException(); if (dr.Value < 1 || dr.Value > 4) { Doc.Editor.WriteMessage("\nDüşü 1–4 m arasında olmalı."); continue; } if (pts.Count > 1 && Math.Abs(pts[pts.Count - 2].X - pts.Last().X) < 1e-07) { Doc.Editor.WriteMessage("\nAynı bacada üst üste düşü eklenemez; yeni baca istasyonuna geçin."); continue; } pts.Add(pts.Last() - new Vector3d(0, dr.Value * vs, 0)); }
                else if ((jig.Finished || r.Status == PromptStatus.None) && pts.Count >= 2) return pts;
                else
                {
                    if (r.Status != PromptStatus.OK) throw new OperationCanceledException();
                    var p = jig.Current; if (pts.Count > 0)
                    {
                    var last = pts.Last();
                    if (p.X < last.X - .0000001) { Doc.Editor.WriteMessage("\nSoldan sağa ilerleyin."); continue; }
                    if (Math.Abs(p.X - last.X) < .0000001)
                    {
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
            var pts = points.Select(p => new double[] { p.X, datum + (p.Y - origin.Y - 36) / vs }).ToList();
            double station = 0;
            foreach (var p in route)
            {
                double a = origin.X + station * hs, z = a + Length(m, p) * hs; station += Length(m, p);
                bool ok1 = a >= points[0].X - 1e-08 && a <= points.Last().X + 1e-08;
                bool ok2 = z >= points[0].X - 1e-08 && z <= points.Last().X + 1e-08;
                if (ok1 || ok2)
                {
                    targets.Add(p);
                    changes[p.Key] = new[] { ok1 ? ProfilePath.At(pts, a, true) : p.Za, ok2 ? ProfilePath.At(pts, z, false) : p.Zb };
                }
            }
            if (targets.Count == 0) throw new InvalidOperationException("Çizgi hiçbir baca istasyonunu kapsamıyor.");
        }
        static void ResolveCallouts(Transaction t, BlockTableRecord b, Model m)
        {
            var ents = b.Cast<ObjectId>().Where(id=>!id.IsErased).Select(id=>(Entity)t.GetObject(id, OpenMode.ForRead)).Where(e=>e!=null&&e.Visible).ToList();
            var c = ents.Where(e=>e is DBText&&PlanText((DBText)e)||e is Circle&&Data(e)!=null&&Data(e).Length>=3&&Data(e)[1]=="CALLOUT").ToList();
            var cc = c.OfType<Circle>().Where(e=>{var d=Data(e); return d!=null&&d.Length>=3&&d[1]=="CALLOUT";}).GroupBy(e=>Data(e)[2]).ToDictionary(g=>g.Key,g=>g.First());
            var tx = c.OfType<DBText>().Where(e=>Data(e).Length>=3).ToLookup(e=>Data(e)[2]);
            var ln = b.Cast<ObjectId>().Where(id=>!id.IsErased).Select(id=>t.GetObject(id, OpenMode.ForRead)).OfType<Line>().Where(e=>Data(e)!=null&&Data(e).Length>=3&&Data(e)[1]=="LEADER").ToLookup(e=>Data(e)[2]);
            var locked = RestoreLocks(t,b); double k=DrawingStyle(t).Scale/500.0; double cell=Math.Max(1,12*k);
            var cells=new Dictionary<string,List<Entity>>();
            Func<Extents3d,IEnumerable<string>> keys=ex=>{long ix0=(long)Math.Floor(ex.MinPoint.X/cell),iy0=(long)Math.Floor(ex.MinPoint.Y/cell),ix1=(long)Math.Floor(ex.MaxPoint.X/cell),iy1=(long)Math.Floor(ex.MaxPoint.Y/cell);var res=new List<string>();for(long ix=ix0;ix<=ix1;ix++)for(long iy=iy0;iy<=iy1;iy++)res.Add(ix+"/"+iy);return res;};
            Action<Entity> add=e=>{foreach(var kv2 in keys(e.GeometricExtents)){List<Entity> lst;if(!cells.TryGetValue(kv2,out lst))cells[kv2]=lst=new List<Entity>();lst.Add(e);}};
            foreach(Entity ent in c)add(ent);
            int failed=0;
            foreach(var nd in m.Nodes.OrderBy(n=>n.Key,StringComparer.Ordinal))
            {
                Circle cir; if(!cc.TryGetValue(nd.Key,out cir)) continue;
                var own=new List<Entity>{cir}; foreach(string pref in new[]{"N:","G:","I:"}) own.AddRange(tx[pref+nd.Key]);
                if(own.Any(e=>locked.Contains(e.ObjectId)||e is DBText&&labelOffsets.TryGetValue(Data(e)[2],out var mo)&&mo.Length>1e-8)) continue;
                var own2=new HashSet<ObjectId>(own.Select(e=>e.ObjectId)); var bounds=own.Select(e=>e.GeometricExtents).ToArray();
                Func<Vector3d,bool> fit=tv=>{foreach(var bb0 in bounds){Extents3d bb=new Extents3d(bb0.MinPoint+tv,bb0.MaxPoint+tv);Vector3d pad=new Vector3d(3*k,2*k,0);foreach(var kk in keys(new Extents3d(bb.MinPoint-pad,bb.MaxPoint+pad))){List<Entity> lst;if(!cells.TryGetValue(kk,out lst))continue;foreach(Entity e in lst)if(own2.Contains(e.ObjectId))continue;else if(Overlap(bb,e.GeometricExtents,2,2))return false;}}return true;};
                if(fit(new Vector3d(0,0,0)))continue; Vector3d best=new Vector3d(0,0,0);bool got=false;
                for(int r=1;r<=24&&!got;r++)for(int s=0;s<16;s++){double ang=s*Math.PI/8;Vector3d v=new Vector3d(Math.Cos(ang)*r*2*k,Math.Sin(ang)*r*2*k,0);if(fit(v)){best=v;got=true;break;}}
                if(!got){failed++;continue;}
                foreach(Entity ent in own)
                {
                    ((DBObject)ent).UpgradeOpen();ent.TransformBy(Matrix3d.Displacement(best));var dt=Data(ent);
                    if(ent is DBText&&dt.Length==7){dt[3]=F(((DBText)ent).Position.X);dt[4]=F(((DBText)ent).Position.Y);Put(ent,dt);}    
                    add(ent);
                }
                {var cd=Data(cir);cd[3]=F(cir.Center.X);cd[4]=F(cir.Center.Y);Put(cir,cd);} nd.LabelX=cir.Center.X-nd.P.X;nd.LabelY=cir.Center.Y-nd.P.Y;SaveNode(t,nd);
                foreach(var ld in ln[nd.Key]){((DBObject)ld).UpgradeOpen();Vector3d v=cir.Center-nd.P;double l=v.Length;if(l<=cir.Radius+.5){ld.Visible=false;continue;}Vector3d u=v/l;ld.StartPoint=nd.P+u*.5;ld.EndPoint=cir.Center-u*cir.Radius;ld.Visible=true;}
            }
            if(failed>0)Doc.Editor.WriteMessage("\n"+failed+" baca etiketi için boş yer bulunamadı; SBETIKET ile konumlandırın.");
        }
    }
}
