/*
 * Computes design flows and Manning open-channel hydraulics for a branched pipe network, and
 * interpolates ground heights from survey triangles. Calculate checks nodes, pipes and basins,
 * then spreads each basin's flow over its assigned pipes in proportion to their lengths. It then
 * walks the network downstream in topological order, adding each pipe's total flow to the node it
 * drains into. Each pipe's total goes to Hydraulics, which solves for depth in a partly full
 * circular pipe using Area and Discharge.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Sebeke
{
    public static class NetworkEngine
    {
        public static bool Finite(double x) { return !double.IsNaN(x) && !double.IsInfinity(x); }
        static void Require(bool condition, string message) { if (!condition) throw new InvalidOperationException(message); }
        /// <summary>
        /// Any failed check throws InvalidOperationException with a Turkish message. Results come
        /// back in processing order, not input order.
        /// </summary>
        public static List<EdgeResult> Calculate(IEnumerable<string> nodeIds, List<EdgeInput> edges, List<BasinInput> basins)
        {
            var nodeList=nodeIds.ToList(); Require(nodeList.Distinct().Count()==nodeList.Count,"Baca kimlikleri yineleniyor; kopyalanmış elemanları düzeltin."); var ids=new HashSet<string>(nodeList);
            Require(edges.Select(e=>e.Id).Distinct().Count()==edges.Count,"Boru kimlikleri yineleniyor.");
            foreach (var e in edges){Require(ids.Contains(e.From)&&ids.Contains(e.To),"Eksik baca bağlantısı: "+e.Route);Require(e.From!=e.To,"Boru aynı bacaya dönüyor.");Require(Finite(e.Length)&&e.Length>.000001,"Sıfır/geçersiz boru uzunluğu: "+e.Route);Require(Finite(e.DiameterMm)&&e.DiameterMm>0&&Finite(e.Roughness)&&e.Roughness>0,"Çap ve pürüzlülük pozitif olmalı.");Require(Finite(e.UpInvert)&&Finite(e.DownInvert),"Geçersiz uç kotu.");}
            // Each node may have at most one outgoing pipe, so flow never splits and upstream
            // totals can simply be added.
            Require(!edges.GroupBy(e=>e.From).Any(g=>g.Count()>1),"Bir bacadan birden çok mansap çıkışı var. Dal şebeke hesabı akış bölünmesini desteklemez.");
            var local=edges.ToDictionary(e=>e.Id,e=>0.0); var byId=edges.ToDictionary(e=>e.Id);
            // All rain basins must share one intensity and duration, within 1e-8, because peak
            // flows from different storms cannot be summed.
            var rain=basins.Where(b=>b.Kind=="Yagmur").ToList(); if(rain.Count>0) Require(rain.All(b=>Math.Abs(b.IntensityMmH-rain[0].IntensityMmH)<1e-8&&Math.Abs(b.DurationMin-rain[0].DurationMin)<1e-8),"Yağmursuyu senaryosunda tüm havzalar aynı sabit yağış şiddeti ve süresini kullanmalı. Farklı tepe debileri toplanamaz.");
            foreach(var b in basins){
                Require(b.Kind=="Atiksu"||b.Kind=="Yagmur","Bilinmeyen havza türü.");Require(Finite(b.AreaM2)&&b.AreaM2>0,"Havza alanı pozitif olmalı: "+b.Name);Require(Finite(b.DirectLs)&&b.DirectLs>=0,"Havza debisi negatif/geçersiz: "+b.Name);if(b.Kind=="Yagmur")Require(Finite(b.Runoff)&&b.Runoff>=0&&b.Runoff<=1&&Finite(b.IntensityMmH)&&b.IntensityMmH>0&&Finite(b.DurationMin)&&b.DurationMin>0,"Yağış girdileri geçersiz: "+b.Name);
                // Flow is split by length share. For example, FlowLs 10 over pipes of 30 m and 70
                // m gives 3 and 7 L/s.
                Require(b.Pipes.Count>0,"Boru atanmamış havza: "+b.Name);Require(b.Pipes.Distinct().Count()==b.Pipes.Count,"Havzada yinelenen boru ataması: "+b.Name);Require(b.Pipes.All(byId.ContainsKey),"Havzanın atanmış borusu silinmiş: "+b.Name+". Yeniden boru atayın.");double length=b.Pipes.Sum(id=>byId[id].Length);foreach(var p in b.Pipes) local[p]+=b.FlowLs*byId[p].Length/length;
            }
            var incoming=ids.ToDictionary(n=>n,n=>0); var upstream=ids.ToDictionary(n=>n,n=>0.0); var byFrom=edges.ToDictionary(e=>e.From); foreach(var e in edges) incoming[e.To]++;
            var queue=new Queue<string>(ids.Where(n=>incoming[n]==0)); var results=new List<EdgeResult>();
            // This is Kahn's algorithm: a node is queued only after every incoming pipe has added
            // its total to upstream. A node with no outgoing pipe, such as an outlet, is dequeued
            // and skipped.
            while(queue.Count>0){var n=queue.Dequeue();EdgeInput e; if(!byFrom.TryGetValue(n,out e))continue;double total=upstream[n]+local[e.Id];var r=new EdgeResult{Pipe=e,LocalLs=local[e.Id],UpstreamLs=upstream[n],TotalLs=total,Hydraulic=Hydraulics(e,total)};results.Add(r);upstream[e.To]+=total;if(--incoming[e.To]==0)queue.Enqueue(e.To);}            
            // Nodes on a cycle never reach zero incoming pipes, so their pipes are never processed
            // and the count falls short.
            Require(results.Count==edges.Count,"Şebekede çevrim var; akış yönlerini düzeltin.");
            // The basin kinds arriving at a pipe's start are combined with the kinds of basins
            // assigned to that pipe. More than one kind means wastewater and storm flow would mix.
            var kinds=ids.ToDictionary(n=>n,n=>new HashSet<string>()); foreach(var r in results){var set=new HashSet<string>(kinds[r.Pipe.From]);foreach(var b in basins.Where(b=>b.Pipes.Contains(r.Pipe.Id)))set.Add(b.Kind);Require(set.Count<=1,"Atıksu ve yağmursuyu aynı hatta birleşiyor: "+r.Pipe.Route);kinds[r.Pipe.To].UnionWith(set);}
            Require(!kinds.Values.Any(set=>set.Count>1),"Atıksu ve yağmursuyu ortak çıkış bacasında birleşiyor.");
            return results;
        }
        /// <summary>
        /// Uses the circular-segment area with central angle a = 2·acos(1−2r). At r = 0.5, a = π
        /// and the area is πd²/8, half the circle.
        /// </summary>
        public static double Area(double d,double ratio){if(ratio<=0)return 0;if(ratio>=1)return Math.PI*d*d/4;var a=2*Math.Acos(1-2*ratio);return d*d*(a-Math.Sin(a))/8;}
        /// <summary>
        /// Manning's formula Q = A·R^(2/3)·√S/n, with wetted perimeter d·a/2. With d in metres the
        /// result is in m³/s.
        /// </summary>
        public static double Discharge(double d,double slope,double n,double ratio){if(ratio<=0)return 0;double a=ratio>=1?2*Math.PI:2*Math.Acos(1-2*ratio),A=Area(d,ratio),P=d*a/2;return A*Math.Pow(A/P,2.0/3)*Math.Sqrt(slope)/n;}
        /// <summary>
        /// A ternary search over depth ratios 0.5 to 1 finds the peak discharge, which lies below
        /// full depth. Eighty steps shrink the interval by a factor of (2/3)^80.
        /// </summary>
        public static HydraulicResult Hydraulics(EdgeInput e,double qLs){var h=new HydraulicResult();double s=(e.UpInvert-e.DownInvert)/e.Length;if(s<=0){h.Warning="Sıfır/ters eğim; normal derinlik hesaplanmadı";h.DepthRatio=double.NaN;h.Velocity=double.NaN;return h;} double d=e.DiameterMm/1000,a=0.5,b=1; h.FullLs=Discharge(d,s,e.Roughness,1)*1000; for(int i=0;i<80;i++){double m1=a+(b-a)/3,m2=b-(b-a)/3;if(Discharge(d,s,e.Roughness,m1)<Discharge(d,s,e.Roughness,m2))a=m1;else b=m2;}double ratio=(a+b)/2;h.MaxFreeLs=Discharge(d,s,e.Roughness,ratio)*1000;
            // Bisection between 0 and the peak ratio finds the lower depth root for qLs. Velocity
            // is then Q/A. When qLs is 0, DepthRatio and Velocity keep their defaults.
            if(qLs>h.MaxFreeLs){h.Warning="Serbest yüzeyli Manning kapasitesi aşıldı; ileri analiz gerekli";h.DepthRatio=double.NaN;h.Velocity=double.NaN;return h;} if(qLs==0)return h; double low=0,high=ratio;for(int i=0;i<90;i++){double m=(low+high)/2;if(Discharge(d,s,e.Roughness,m)*1000<qLs)low=m;else high=m;}h.DepthRatio=(low+high)/2;h.Velocity=qLs/1000/Area(d,h.DepthRatio);if(qLs>h.FullLs)h.Warning="Tam dolu referans debisi aşıldı; düşük normal derinlik kökü gösteriliyor";return h;
        }
    }
    public class SurveyPoint { public double X,Y,Z; public SurveyPoint(double x,double y,double z){X=x;Y=y;Z=z;} }
    public class SurveyTriangle {
        public SurveyPoint A,B,C; public SurveyTriangle(SurveyPoint a,SurveyPoint b,SurveyPoint c){A=a;B=b;C=c;}
        /// <summary>
        /// The longest horizontal edge, in plan coordinates only.
        /// </summary>
        public double Span{get{return Math.Max(Distance(A,B),Math.Max(Distance(A,C),Distance(B,C)));}}
        public static double Distance(SurveyPoint a,SurveyPoint b){return Math.Sqrt((a.X-b.X)*(a.X-b.X)+(a.Y-b.Y)*(a.Y-b.Y));}
        /// <summary>
        /// Computes barycentric weights u, v, w. The denominator is near zero for a degenerate
        /// triangle. The −1e-8 tolerance accepts points lying on an edge.
        /// </summary>
        public bool Height(double x,double y,out double z){double den=(B.Y-C.Y)*(A.X-C.X)+(C.X-B.X)*(A.Y-C.Y);z=0;if(Math.Abs(den)<1e-12)return false;double u=((B.Y-C.Y)*(x-C.X)+(C.X-B.X)*(y-C.Y))/den,v=((C.Y-A.Y)*(x-C.X)+(A.X-C.X)*(y-C.Y))/den,w=1-u-v;if(Math.Min(u,Math.Min(v,w))<-1e-8)return false;z=u*A.Z+v*B.Z+w*C.Z;return true;}
    }
}
