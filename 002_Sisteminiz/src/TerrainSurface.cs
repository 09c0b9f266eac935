/*
 * Builds a triangulated terrain surface from survey points and answers elevation queries on it.
 * FromPoints removes duplicate points, scales the rest, runs an incremental Delaunay triangulation
 * and keeps only the faces on real points. RecoverBreakline then flips edges so that each
 * breakline segment becomes a mesh edge that later flips may not cross. Height first tests the
 * point against the Outer and Holes rings, then asks a bounding-box tree for candidate faces and
 * interpolates. The tree is rebuilt lazily whenever Faces.Count differs from the count it was
 * built for, so code that changes faces without changing their count must reset indexedCount.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Sebeke
{
    public class TerrainSurface
    {
        public List<SurveyTriangle> Faces = new List<SurveyTriangle>();
        /// <summary>
        /// Height skips faces whose Span exceeds this value, which leaves gaps instead of long
        /// interpolating triangles.
        /// </summary>
        public double MaxSpan = 100.0;
        /// <summary>
        /// Rings that limit the queryable area: an empty Outer sets no outer limit, and a point
        /// inside any hole is excluded.
        /// </summary>
        public List<List<SurveyPoint>> Outer = new List<List<SurveyPoint>>(), Holes = new List<List<SurveyPoint>>();
        /// <summary>
        /// Endpoint pairs of recovered breakline sub-edges; edge flips may neither remove nor cross
        /// them.
        /// </summary>
        private readonly List<SurveyPoint[]> protectedEdges = new List<SurveyPoint[]>();
        /// <summary>
        /// Vertex indices into the working point list, used only during triangulation.
        /// </summary>
        private sealed class Tri { public int A,B,C; public Tri(int a,int b,int c){A=a;B=b;C=c;} }
        /// <summary>
        /// Node of the bounding-box tree: leaves hold Items, and inner nodes hold Left and Right.
        /// </summary>
        private sealed class Box
        {
            public double X0, Y0, X1, Y1; public Box Left, Right; public List<SurveyTriangle> Items;
        }
        private Box spatialRoot;
        /// <summary>
        /// Returns false with z=0 outside the domain or when no eligible face covers the point. The
        /// index returns faces whose boxes match, so each face's own Height decides coverage. A
        /// point on a shared edge is hit by several faces, whose values must agree within 0.01.
        /// </summary>
        public bool Height(double x,double y,out double z)
        {
            z=0; if(!InDomain(x,y)) return false;
            bool found=false; double value;
            foreach(SurveyTriangle f in QueryFaces(x,y))
            {
                if(f.Span>MaxSpan || !f.Height(x,y,out value)) continue;
                if(found && Math.Abs(z-value)>0.01) throw new InvalidOperationException("Üst üste gelen yüzeylerde farklı kotlar var."); z=value; found=true;
            }
            return found;
        }
        /// <summary>
        /// Standard in-circle determinant on coordinates taken relative to p. It is positive when p
        /// lies inside the circumcircle of a counter-clockwise abc, so orient reverses the test for
        /// clockwise triangles. The 1e-14 margin makes cocircular points count as outside, and it
        /// is meaningful because FromPoints scales the input to a unit box.
        /// </summary>
        private static bool InCircle(SurveyPoint p,SurveyPoint a,SurveyPoint b,SurveyPoint c)
        {
            double adx=a.X-p.X,ady=a.Y-p.Y,bdx=b.X-p.X,bdy=b.Y-p.Y,cdx=c.X-p.X,cdy=c.Y-p.Y;
            double det=(adx*adx+ady*ady)*(bdx*cdy-cdx*bdy)-(bdx*bdx+bdy*bdy)*(adx*cdy-cdx*ady)+(cdx*cdx+cdy*cdy)*(adx*bdy-bdx*ady);
            double orient=(b.X-a.X)*(c.Y-a.Y)-(b.Y-a.Y)*(c.X-a.X);
            return orient>0 ? det>1e-14 : det<-1e-14;
        }
        /// <summary>
        /// Turns the integer percentage into a 0..1 fraction (50 becomes 0.5) and checks the token
        /// at each report, so cancellation is seen only when the inner overload reports progress.
        /// </summary>
        public static TerrainSurface FromPoints(List<SurveyPoint> source,double maxSpan,Action<double> progress,System.Threading.CancellationToken token)
        { return FromPoints(source,maxSpan,percent=>{token.ThrowIfCancellationRequested();progress(percent/100.0);}); }
        public static TerrainSurface FromPoints(List<SurveyPoint> source,double maxSpan,Action<int> progress=null)
        {
            List<SurveyPoint> points=new List<SurveyPoint>();
            foreach(SurveyPoint p in source)
            {
                // Reports 0 during deduplication, which compares each point with every point
                // already kept.
                if(progress!=null && points.Count%100==0) progress(0);
                if(!NetworkEngine.Finite(p.X)||!NetworkEngine.Finite(p.Y)||!NetworkEngine.Finite(p.Z)) throw new InvalidOperationException("Geçersiz arazi koordinatı.");
                // Points within 1e-6 of each other in XY are the same location; a repeat is
                // dropped if its Z matches within 0.01, and otherwise the input is rejected.
                SurveyPoint duplicate=points.FirstOrDefault(q=>SurveyTriangle.Distance(p,q)<1e-6);
                if(duplicate!=null) { if(Math.Abs(duplicate.Z-p.Z)>0.01) throw new InvalidOperationException("Aynı XY konumunda çelişkili arazi kotları var."); }
                else points.Add(p);
            }
            if(points.Count<3) throw new InvalidOperationException("En az üç farklı arazi noktası gerekli.");
            // span is the larger extent, so scaling keeps the aspect ratio; for example, points
            // (0,0),(10,0),(0,5) give span 10 and map to (0,0),(1,0),(0,0.5).
            double minx=points.Min(p=>p.X),miny=points.Min(p=>p.Y),span=Math.Max(points.Max(p=>p.X)-minx,points.Max(p=>p.Y)-miny);
            if(span<1e-9) throw new InvalidOperationException("Arazi noktaları alan oluşturmuyor.");
            // Indices 0..n-1 match in both lists, so finished triangles can be mapped back to the
            // unscaled points.
            List<SurveyPoint> original=points;
            points=points.Select(p=>new SurveyPoint((p.X-minx)/span,(p.Y-miny)/span,p.Z)).ToList(); int n=points.Count;
            // A super triangle at indices n..n+2 encloses the unit square, so every inserted point
            // has a triangle that contains it.
            points.Add(new SurveyPoint(-20,-20,0)); points.Add(new SurveyPoint(20,-20,0)); points.Add(new SurveyPoint(0,20,0));
            var tris=new List<Tri>{new Tri(n,n+1,n+2)};
            for(int i=0;i<n;i++)
            {
                // For example, n=200 and i=50 reports 25.
                if(progress!=null && i%25==0) progress(i*100/n);
                // Bowyer-Watson step: the triangles whose circumcircle holds the new point form a
                // cavity.
                var bad=tris.Where(t=>InCircle(points[i],points[t.A],points[t.B],points[t.C])).ToList();
                var edges=new Dictionary<string,int[]>();
                foreach(Tri tri in bad)
                {
                    foreach(int[] e in new[]{new[]{tri.A,tri.B},new[]{tri.B,tri.C},new[]{tri.C,tri.A}})
                    {
                        // An edge shared by two cavity triangles is seen twice and cancelled,
                        // leaving only the cavity boundary, with each edge kept in its triangle's
                        // direction.
                        string key=Math.Min(e[0],e[1])+":"+Math.Max(e[0],e[1]);
                        if(edges.ContainsKey(key)) edges.Remove(key); else edges[key]=e;
                    }
                    tris.Remove(tri);
                }
                // Joins the new point to each boundary edge to refill the cavity.
                foreach(int[] e in edges.Values) tris.Add(new Tri(e[0],e[1],i));
            }
            var result=new TerrainSurface { MaxSpan=maxSpan };
            // Drops every triangle that touches a super-triangle vertex.
            foreach(Tri t in tris.Where(t=>t.A<n&&t.B<n&&t.C<n))
                result.Faces.Add(new SurveyTriangle(original[t.A],original[t.B],original[t.C]));
            // Collinear input leaves only faces that touch the super triangle.
            if(result.Faces.Count==0) throw new InvalidOperationException("Arazi noktaları aynı doğrultuda; yüzey oluşturulamadı.");
            return result;
        }
        public bool InDomain(double x,double y)
        {
            return (Outer.Count==0 || Outer.Any(r=>SurveyGeometry.Inside(r,x,y)))
                && !Holes.Any(r=>SurveyGeometry.Inside(r,x,y));
        }
        /// <summary>
        /// Compares position in XY only.
        /// </summary>
        private static bool Same(SurveyPoint a,SurveyPoint b){return SurveyTriangle.Distance(a,b)<1e-7;}
        /// <summary>
        /// True only for a crossing strictly inside both segments, so segments that meet at or near
        /// an endpoint do not count.
        /// </summary>
        private static bool Proper(SurveyPoint a,SurveyPoint b,SurveyPoint c,SurveyPoint d)
        {
            double t,u; return SurveyGeometry.Crossing(a,b,c,d,out t,out u)
                && t>1e-8 && t<0.99999999 && u>1e-8 && u<0.99999999;
        }
        /// <summary>
        /// Exact round-trip text of X and Y, independent of culture; Z is ignored.
        /// </summary>
        private static string VertexKey(SurveyPoint p)
        {
            return p.X.ToString("R",System.Globalization.CultureInfo.InvariantCulture)+","+
                p.Y.ToString("R",System.Globalization.CultureInfo.InvariantCulture);
        }
        /// <summary>
        /// Ordering the two keys ordinally gives the same key for both directions of an edge.
        /// </summary>
        private static string EdgeKey(SurveyPoint a,SurveyPoint b)
        {
            string ka=VertexKey(a),kb=VertexKey(b);
            return string.CompareOrdinal(ka,kb)<0?ka+"|"+kb:kb+"|"+ka;
        }
        /// <summary>
        /// Each chain segment must start and end on existing mesh vertices. The mesh vertices lying
        /// on it split it into sub-edges, which are recovered in order starting from a. Faces and
        /// protected edges are copied first and restored on any exception, so a failed chain leaves
        /// the surface as it was.
        /// </summary>
        public void RecoverBreakline(List<SurveyPoint> chain)
        {
            List<SurveyTriangle> faces=Faces.ToList(); List<SurveyPoint[]> edges=protectedEdges.ToList(); try{
            for(int i=1;i<chain.Count;i++)
            {
                SurveyPoint a=chain[i-1],b=chain[i];
                if(Same(a,b)) continue;
                // Breaklines may meet only at shared vertices, not cross.
                if(protectedEdges.Any(e=>Proper(a,b,e[0],e[1]))) throw new InvalidOperationException("Kırık çizgiler kesişiyor; kesişimde ortak kotlu düğüm oluşturun.");
                double length=SurveyTriangle.Distance(a,b);
                // Collects unique vertices within a length-scaled tolerance of the line and lying
                // between a and b, sorted by distance from a.
                List<SurveyPoint> seq=Faces.SelectMany(f=>new[]{f.A,f.B,f.C})
                    .GroupBy(VertexKey).Select(g=>g.First())
                    .Where(p=>Math.Abs(SurveyGeometry.Cross(a,b,p))<1e-7*length &&
                        SurveyTriangle.Distance(a,p)+SurveyTriangle.Distance(p,b)<=length+1e-7)
                    .OrderBy(p=>SurveyTriangle.Distance(a,p)).ToList();
                if(seq.Count<2 || !Same(seq[0],a) || !Same(seq.Last(),b))
                    throw new InvalidOperationException("Kırık çizgi uçları arazi üçgenlerinde bulunamadı. Kotlu çizgiyi nokta/polyline yüzeyiyle kullanın.");
                if(Math.Abs(seq[0].Z-a.Z)>0.01 || Math.Abs(seq.Last().Z-b.Z)>0.01)
                    throw new InvalidOperationException("Kırık çizgi ile yüzey uç kotları çelişiyor.");
                for(int k=1;k<seq.Count;k++) RecoverEdge(seq[k-1],seq[k]);
            }
            }catch{Faces.Clear();Faces.AddRange(faces);protectedEdges.Clear();protectedEdges.AddRange(edges);indexedCount=-1;throw;}
            // Flips keep Faces.Count unchanged, so without this reset the index would not notice
            // them.
            indexedCount=-1;
        }
        /// <summary>
        /// Flips one diagonal crossed by a-b at a time until a-b is itself an edge, then protects
        /// it. Adjacency is rebuilt on each pass because every flip changes it. A flip is made only
        /// when the quad is convex, shown by the new diagonal c-d crossing the old one, and when
        /// c-d crosses no protected edge. If no flip applies or the guard runs out, the exception
        /// at the end is raised.
        /// </summary>
        private void RecoverEdge(SurveyPoint a,SurveyPoint b)
        {
            string target=EdgeKey(a,b);
            for(int guard=0;guard < Math.Max(100,Faces.Count*4);guard++)
            {
                var edges=new Dictionary<string,List<SurveyTriangle>>();
                var lookup=new Dictionary<string,SurveyPoint[]>();
                foreach(SurveyTriangle t in Faces)
                {
                    foreach(SurveyPoint[] vertices in new[]{new[]{t.A,t.B},new[]{t.B,t.C},new[]{t.C,t.A}})
                    {
                        string k=EdgeKey(vertices[0],vertices[1]);
                        if(!edges.ContainsKey(k)){edges[k]=new List<SurveyTriangle>();lookup[k]=vertices;}
                        edges[k].Add(t);
                    }
                }
                if(edges.ContainsKey(target)) {protectedEdges.Add(new[]{a,b});return;}
                bool changed=false;
                // Only interior edges, with a triangle on each side, can be flipped.
                foreach(var pair in edges.Where(e=>e.Value.Count==2))
                {
                    SurveyPoint[] edge=lookup[pair.Key]; if(!Proper(a,b,edge[0],edge[1])
                        || protectedEdges.Any(v=>EdgeKey(v[0],v[1])==pair.Key)) continue;
                    SurveyTriangle t1=pair.Value[0],t2=pair.Value[1];
                    SurveyPoint c=new[]{t1.A,t1.B,t1.C}.First(p=>!Same(p,edge[0])&&!Same(p,edge[1]));
                    SurveyPoint d=new[]{t2.A,t2.B,t2.C}.First(p=>!Same(p,edge[0])&&!Same(p,edge[1]));
                    if(!Proper(edge[0],edge[1],c,d) || protectedEdges.Any(v=>Proper(c,d,v[0],v[1]))) continue;
                    Faces.Remove(t1); Faces.Remove(t2);
                    // The two new triangles share the diagonal c-d and together cover the same
                    // quad.
                    Faces.Add(new SurveyTriangle(c,d,edge[0])); Faces.Add(new SurveyTriangle(d,c,edge[1]));
                    changed=true; break;
                }
                if(!changed) break;
            }
            throw new InvalidOperationException("Kırık çizgi kenarı güvenli biçimde oluşturulamadı; çizgiyi bölüp veriyi kontrol edin. Arazi güncellenmedi.");
        }
        /// <summary>
        /// Records the face count the tree was built for, which QueryFaces compares against.
        /// </summary>
        public void PrepareIndex(){ spatialRoot=MakeBox(Faces,0); indexedCount=Faces.Count; }
        /// <summary>
        /// Splits at the median along the wider box axis, ordering faces by summed vertex
        /// coordinates (three times the centroid); 12 faces or fewer make a leaf.
        /// </summary>
        private static Box MakeBox(List<SurveyTriangle> faces,int depth)
        {
            if(faces.Count==0) return null;
            Box result=new Box {
                X0=faces.Min(f=>Math.Min(f.A.X,Math.Min(f.B.X,f.C.X))),
                Y0=faces.Min(f=>Math.Min(f.A.Y,Math.Min(f.B.Y,f.C.Y))),
                X1=faces.Max(f=>Math.Max(f.A.X,Math.Max(f.B.X,f.C.X))),
                Y1=faces.Max(f=>Math.Max(f.A.Y,Math.Max(f.B.Y,f.C.Y)))
            };
            if(faces.Count<=12) { result.Items=faces; return result; }
            bool alongX=result.X1-result.X0>=result.Y1-result.Y0;
            var ordered=faces.OrderBy(f=>alongX?f.A.X+f.B.X+f.C.X:f.A.Y+f.B.Y+f.C.Y).ToList();
            int half=ordered.Count/2;
            result.Left=MakeBox(ordered.Take(half).ToList(),depth+1);
            result.Right=MakeBox(ordered.Skip(half).ToList(),depth+1);
            return result;
        }
        private static IEnumerable<SurveyTriangle> SearchBox(Box box,double x,double y)
        {
            // The tolerance scales with box size so that points on a box border still match.
            if(box==null) yield break; double tol=1e-8*Math.Max(1,Math.Max(box.X1-box.X0,box.Y1-box.Y0));
            if(x<box.X0-tol||x>box.X1+tol||y<box.Y0-tol||y>box.Y1+tol) yield break;
            // Yields whole leaves; exact containment is left to the caller.
            if(box.Items!=null){foreach(SurveyTriangle f in box.Items)yield return f;yield break;}
            foreach(SurveyTriangle f in SearchBox(box.Left,x,y))yield return f;
            foreach(SurveyTriangle f in SearchBox(box.Right,x,y))yield return f;
        }
        private int indexedCount=-1;
        private IEnumerable<SurveyTriangle> QueryFaces(double x,double y)
        {
            if(indexedCount!=Faces.Count) PrepareIndex(); return SearchBox(spatialRoot,x,y);
        }
    }
}
