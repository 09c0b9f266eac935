/*
 * Turns computed network results into report tables, lays out profile drawings on 900 × 600
 * paper-space sheets, and finds plan crossings between the two pipe systems. Tables walks the
 * results in order, spreading basin areas over pipes and carrying flow from node to node, then
 * emits one row per pipe of the requested system. ProfileAll draws profiles and calls Layouts,
 * which rebuilds one layout per sheet tile and relies on UpdateViewport to aim each tagged
 * viewport. SystemCrossings reads the other system by briefly switching the active-system record,
 * and SystemCrossingsCommand turns its results into issue rows against a user-given clearance.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Linq;
using Gssoft.Gscad.ApplicationServices;
using Gssoft.Gscad.Colors;
using Gssoft.Gscad.DatabaseServices;
using Gssoft.Gscad.EditorInput;
using Gssoft.Gscad.Geometry;
using Gssoft.Gscad.Runtime;
using Gssoft.Gscad.Windows;

namespace Sebeke
{
    public partial class Plugin : IExtensionApplication
    {
        /// <summary>
        /// Builds the rain or wastewater sheet. Results must list upstream pipes before downstream
        /// ones, because a pipe's running total reads accumulated[From] as already filled by the
        /// pipes feeding that node.
        /// </summary>
        static DataTable Tables(Model m, List<EdgeResult> results, bool rain)
        {
            var sheet=new DataTable(rain?"YAĞMURSUYU":"ATIKSU");
            string[] headers=rain
                ?new[]{"Baca dan","Baca ya","Havza ha","Akış emsali C","İzafi havza ha","Toplam izafi havza ha","Toplanma zamanı dak","Şiddet L/s/ha","İlave debi L/s","Hesap debisi L/s","Mecra eğimi 1/n","Zemin eğimi 1/n","Çap mm","Cins","Hız m/s","Doluluk y/D %","Boru boyu m","Akış zamanı dak","Dolu debi L/s","Dolu hız m/s","Zemin başta","Zemin sonda","Akar başta","Akar sonda","Derinlik başta","Derinlik sonda"}
                :new[]{"Baca başta","Baca sonda","Mecra uzunluğu m","Su veren mecra","Kendi debisi L/s","Uç debi L/s","Yekûn L/s","Zemin başta","Zemin sonda","İç üst kot başta","İç üst kot sonda","Akar başta","Akar sonda","Alt derinlik başta","Alt derinlik sonda","Üst derinlik başta","Üst derinlik sonda","Kot farkı m","Eğim 1/n","Çap mm","Cins","Doluluk y/D %","Dolu debi L/s","Hız m/s","Dolu hız m/s"};
            foreach(var h in headers)sheet.Columns.Add(h);
            var edges=results.ToDictionary(r=>r.Pipe.Id,r=>r.Pipe);
            var accumulated=m.Nodes.ToDictionary(n=>n.Key,n=>0.0);
            var rainIds=RainPipeKeys(m);
            foreach(var result in results)
            {
                var edge=result.Pipe;
                var pipe=m.Pipes.First(q=>q.Key==edge.Id);
                var up=m.Nodes.First(n=>n.Key==edge.From);
                var down=m.Nodes.First(n=>n.Key==edge.To);
                double area=0,inflow=0;
                // Every basin that lists this pipe gives it a share of its area, in proportion to
                // length among the basin's pipes present in results. A 2 ha basin on pipes of 60 m
                // and 40 m gives the 60 m pipe 1.2 ha, which with runoff 0.5 is an inflow of 0.6.
                var basins=m.Basins.Where(h=>h.Input.Pipes.Contains(edge.Id)).Select(h=>h.Input).ToList();
                foreach(var basin in basins)
                {
                    var ids=basin.Pipes.Where(edges.ContainsKey);
                    double totalLength=ids.Sum(id=>edges[id].Length);
                    // A basin whose pipes have no length in results adds nothing, which avoids
                    // dividing by zero.
                    if(totalLength<=0)continue;
                    double haPart=basin.AreaM2/10000*edge.Length/totalLength;
                    area+=haPart;
                    inflow+=haPart*basin.Runoff;
                }
                // Accumulation happens before the system filter, so pipes of the other system
                // still add to the node totals.
                double total=accumulated[edge.From]+inflow; accumulated[edge.To]+=total;
                if(rain!=rainIds.Contains(edge.Id))continue;
                // Diameter is converted from mm to m; the crown levels are invert plus diameter.
                double diameter=edge.DiameterMm/1000,crownUp=edge.UpInvert+diameter,crownDown=edge.DownInvert+diameter;
                // Full-pipe velocity is full flow in m³/s over the circle area: 100 L/s in a 300
                // mm pipe gives 0.1 / 0.0707 ≈ 1.41 m/s.
                double fullVelocity=result.Hydraulic.FullLs/1000/(Math.PI*diameter*diameter/4);
                string slope=Reciprocal(edge.Length,edge.UpInvert-edge.DownInvert,false);
                if(rain)
                {
                    // Intensity falls back from the result to this pipe's first basin, then to the
                    // one distinct intensity shared by all rain basins. If those basins hold
                    // several different values, it stays unknown and prints "—".
                    double intensity=NetworkEngine.Finite(result.RainIntensity)?result.RainIntensity:basins.Select(h=>h.IntensityMmH).DefaultIfEmpty(double.NaN).First();
                    if(!NetworkEngine.Finite(intensity)){var values=m.Basins.Where(h=>h.Input.Kind=="Yagmur").Select(h=>h.Input.IntensityMmH).Distinct().ToList(); if(values.Count==1)intensity=values[0];}
                    // When the result has no duration, the longest duration among this pipe's
                    // basins is used.
                    double duration=NetworkEngine.Finite(result.RainDuration)?result.RainDuration:basins.Select(h=>h.DurationMin).DefaultIfEmpty(double.NaN).Max();
                    // Dividing mm/h by 0.36 gives L/s/ha (1 mm/h = 10 m³/ha per hour ≈ 2.78
                    // L/s/ha), so 100 mm/h prints 277.8. C is inflow over area, the extra-flow
                    // column is always "0", and flow time is length / velocity in minutes.
                    sheet.Rows.Add(up.Name,down.Name,S(area),area>0?S(inflow/area):"—",S(inflow),S(total),NetworkEngine.Finite(duration)?S(duration):"—",NetworkEngine.Finite(intensity)?S(intensity/0.36):"—","0",S(result.TotalLs),slope,Reciprocal(edge.Length,up.Ground-down.Ground,false),S(edge.DiameterMm),pipe.Material,S(result.Hydraulic.Velocity),S(result.Hydraulic.DepthRatio*100),S(edge.Length),result.Hydraulic.Velocity>0?S(edge.Length/result.Hydraulic.Velocity/60):"—",S(result.Hydraulic.FullLs),S(fullVelocity),S(up.Ground),S(down.Ground),S(edge.UpInvert),S(edge.DownInvert),S(up.Ground-edge.UpInvert),S(down.Ground-edge.DownInvert));
                    continue;
                }
                // The feeding-pipe column joins the diameters of every pipe ending at this pipe's
                // upstream node; depths are ground minus invert and ground minus crown.
                sheet.Rows.Add(up.Name,down.Name,S(edge.Length),string.Join(" / ",m.Pipes.Where(q=>q.To==edge.From).Select(q=>S(q.DiameterMm))),S(result.LocalLs),S(result.UpstreamLs),S(result.TotalLs),S(up.Ground),S(down.Ground),S(crownUp),S(crownDown),S(edge.UpInvert),S(edge.DownInvert),S(up.Ground-edge.UpInvert),S(down.Ground-edge.DownInvert),S(up.Ground-crownUp),S(down.Ground-crownDown),S(edge.UpInvert-edge.DownInvert),slope,S(edge.DiameterMm),pipe.Material,S(result.Hydraulic.DepthRatio*100),S(result.Hydraulic.FullLs),S(result.Hydraulic.Velocity),S(fullVelocity));
            }
            return sheet;
        }
        /// <summary>
        /// Places one profile per pipe in Id order, starting from the picked point. A profile is
        /// shifted 1950 units right when the A node lies right of the To node. The next one steps
        /// 120 down after the lowest Id and 128 after the others. The sheets are built last.
        /// </summary>
        static void ProfileAll(){var pick=Doc.Editor.GetPoint("\nToplu profil başlangıcı: ");if(pick.Status!=PromptStatus.OK)return;Run((t,b,m)=>{double x=pick.Value.X,y=pick.Value.Y;foreach(var pipe in m.Pipes.OrderBy(q=>q.Id)){ if(m.Node(pipe.A).P.X<=m.Node(pipe.To).P.X)BuildProfile(t,m,pipe.Id,x,y);else BuildProfile(t,m,pipe.Id,x+1950,y);if(m.Pipes.Min(q=>q.Id)==pipe.Id)y-=120;else y-=128;}});Layouts();}
        /// <summary>
        /// Refreshes the drawing, then for each profile tiles its bounds into 850 × 520 viewport
        /// cells. It creates or reuses one layout per cell, replacing its own earlier border, title
        /// and viewport there.
        /// </summary>
        static void Layouts()
        {
            try
            {
                Refresh(Doc);
                // Profile ids are gathered in a separate pass; each sheet below re-reads the model
                // in its own transaction.
                ObjectId[] profileIds={}; using(var t0=Doc.Database.TransactionManager.StartTransaction())profileIds=Read(t0,Doc.Database).Profiles.Select(v=>v.ObjectId).ToArray();
                // made starts at 1 and the message prints made - 1, the number of sheets built.
                int made=1;
                foreach(var profileId in profileIds)
                {
                    double width,vpHeight;Point2d min;
                    using(var t0=Doc.Database.TransactionManager.StartTransaction())
                    {
                        var m=Read(t0,Doc.Database);
                        SheetBounds(m,m.Profiles.First(x=>x.ObjectId==profileId),out min,out width,out vpHeight);
                    }
                    // Tile counts round up, with at least one of each: a width of 2000 gives 3
                    // columns, and a height of 500 gives 1 row.
                    int columns=Math.Max(1,(int)Math.Ceiling(width/850)); int rows=Math.Max(1,(int)Math.Ceiling(vpHeight/520));
                    for(int row=0;row<rows;row++)for(int column=0;column<columns;column++)
                    {
                        // The name holds the profile handle and the tile position, so a rerun
                        // finds and reuses the same layout.
                        string layoutName="SB13-"+profileId.Handle+"-"+column+"-"+row; ObjectId layoutId;
                        using(var t0=Doc.Database.TransactionManager.StartTransaction()){var dict=(DBDictionary)t0.GetObject(Doc.Database.LayoutDictionaryId,OpenMode.ForRead);layoutId=dict.Contains(layoutName)?dict.GetAt(layoutName):ObjectId.Null;}
                        if(layoutId.IsNull)layoutId=LayoutManager.Current.CreateLayout(layoutName);
                        using(var t=Doc.Database.TransactionManager.StartTransaction())
                        {
                            var layout=(Layout)t.GetObject(layoutId,OpenMode.ForWrite);
                            var btr=(BlockTableRecord)t.GetObject(layout.BlockTableRecordId,OpenMode.ForWrite);
                            // Erases entities tagged "SHEET13..." and viewports tagged "V13" left
                            // by an earlier run, so the sheet is rebuilt rather than stacked.
                            foreach(ObjectId id in btr){ var entity=t.GetObject(id,OpenMode.ForRead) as Entity;if(entity==null)continue;var data=Data(entity);if((data!=null&&(data[0].StartsWith("SHEET13"))) ||(entity is Viewport && data!=null && data[0]=="V13")){entity.UpgradeOpen();entity.Erase();}}
                            // The border is 900 × 600 paper units, matching the 900×600 mm sheet
                            // plotted at 1:1 in the closing message.
                            var border=new Polyline();border.AddVertexAt(0,new Point2d(0,0),0,0,0);border.AddVertexAt(1,new Point2d(900,0),0,0,0);border.AddVertexAt(2,new Point2d(900,600),0,0,0);border.AddVertexAt(3,new Point2d(0,600),0,0,0);border.Closed=true;btr.AppendEntity(border);t.AddNewlyCreatedDBObject(border,true);Put(border,"SHEET13");
                            // The viewport tag stores the profile handle, column and row, which
                            // UpdateViewport reads back as data[1..3].
                            var vp=new Viewport();vp.CenterPoint=new Point3d(450,310,0);vp.Width=850;vp.Height=520;vp.ViewDirection=Vector3d.ZAxis;vp.ViewTarget=Point3d.Origin;btr.AppendEntity(vp);t.AddNewlyCreatedDBObject(vp,true);Put(vp,"V13",profileId.Handle.ToString(),column.ToString(),row.ToString());
                            var m=Read(t,Doc.Database);UpdateViewport(t,m,vp,Data(vp));
                            // The title shows the profile's second data field and the tile
                            // position as 1-based counts.
                            var text=new DBText();text.TextString="MELVANIA Mühendislik | "+Data(m.Profiles.First(x=>x.ObjectId==profileId))[1]+" | 60 x 90 cm | Devam "+(column+1)+"/"+columns+" - "+(row+1)+"/"+rows;text.Position=new Point3d(25,25,0);text.Height=3;btr.AppendEntity(text);t.AddNewlyCreatedDBObject(text,true);Put(text,"SHEET13");
                            t.Commit();made++;
                        }
                    }
                }
                Doc.Editor.WriteMessage("\n"+(made-1)+" adet 900×600 mm pafta çerçevesi ve kilitli görünüş hazır. PLOT: 1:1 mm; yazıcınızda 900×600 özel kağıt seçin. Güncellemede mevcut aynı adlı paftalar yenilenir.");
            }catch(System.Exception ex){Notice(ex.Message);}
        }
        /// <summary>
        /// Aims a tagged viewport at its tile of the profile. It switches the viewport off when the
        /// handle in data[1] no longer matches any profile.
        /// </summary>
        static void UpdateViewport(Transaction t,Model m,Entity e,string[] data)
        {
            var vp=e as Viewport;if(vp==null||data.Length<4)return;var profile=m.Profiles.FirstOrDefault(x=>x.ObjectId.Handle.ToString()==data[1]);vp.UpgradeOpen();
            if(profile==null){vp.On=false;return;}
            Point2d min;double width,height;SheetBounds(m,profile,out min,out width,out height);int column=int.Parse(data[2]),row=int.Parse(data[3]);
            // At custom scale 2 the 850 × 520 viewport shows 425 × 260 model units, so tiles step
            // 425 across and 260 up, with 212.5 and 130 being half a tile. Tile (0, 0) starts at
            // min minus a quarter of width and height. The viewport is unlocked for the change and
            // locked again afterwards.
            vp.Locked=false;vp.ViewCenter=new Point2d(min.X-width/4+212.5+column*425,min.Y-height/4+130+row*260);vp.ViewHeight=260;
            vp.CustomScale=2;vp.On=true;vp.Locked=true;
        }
        /// <summary>
        /// Asks for a vertical clearance (default 0.3 m), rejects negatives, and stores it under
        /// CROSS13. It then lists each crossing with its position and whether its gap falls short.
        /// </summary>
        [CommandMethod("SBSISTEMCAKIS")]public void SystemCrossingsCommand()
        {
            if(!RequireLicense())return;Run((t,b,m)=>{double clearance=Ask("Gerekli düşey açıklık m",.3);if(clearance<0)throw new System.Exception("Açıklık negatif olamaz.");StoreSetting(t,b,"CROSS13",F(clearance));
                // Value is the distance from the pipe's A end (fraction × length); a gap less than
                // 1e-6 below the clearance still counts as met.
                var issues=SystemCrossings(t,m).Select(crossing=>new ProjectIssue{
                    File="Planda seçim",
                    Pipe=crossing.Pipe.Id+" × "+crossing.Other.Id,
                    Value=crossing.Fraction*crossing.Pipe.Length,
                    Level=crossing.Gap+1e-6<clearance?"Gerekli açıklık sağlanmıyor":"Belirtilen açıklık",
                    Message="Dış kot farkı "+(crossing.Gap*100).ToString("0")+" cm; gerekli düşey açıklık "+(clearance*100).ToString("0")+" cm. X "+F(crossing.Point.X)+", Y "+F(crossing.Point.Y)
                }).ToList();
                ShowIssues(issues,"İki sistemin plandaki kesişimleri — dış kot açıklığı");WriteRecord(t,Doc.Database,"BSH_RENDER10");});
        }
        /// <summary>
        /// Checks each pipe of the active system against the other system's pipes in plan. It
        /// returns every intersection with the vertical gap between the two outer envelopes.
        /// </summary>
        static List<SystemCrossing>SystemCrossings(Transaction t,Model m)
        {
            var crossings=new List<SystemCrossing>();string active=Active(t,Doc.Database);
                // The other system is read by writing the opposite code ("AT" or "YS") into the
                // active-system record; the finally block writes the original back even if Read
                // throws.
                WriteRaw(t,Doc.Database,"BSH_SYS_ACTIVE12",active=="AT"?"YS":"AT");Model other;
                try{other=Read(t,Doc.Database);}finally{WriteRaw(t,Doc.Database,"BSH_SYS_ACTIVE12",active);}
                var nodes=m.Nodes.ToDictionary(n=>n.Key);
                var otherNodes=other.Nodes.ToDictionary(n=>n.Key);
                // Other pipes with both nodes known are sorted by their left X, so the inner loop
                // can stop once a pipe starts right of the current one.
                var otherPipes=other.Pipes.Where(em=>otherNodes.ContainsKey(em.A)&&otherNodes.ContainsKey(em.B)).OrderBy(em=>Math.Min(otherNodes[em.A].P.X,otherNodes[em.B].P.X)).ToList();
                foreach(var pipe in m.Pipes)
                {
                    if(!nodes.ContainsKey(pipe.A)||!nodes.ContainsKey(pipe.B))continue;
                    var a=nodes[pipe.A].P;var b=nodes[pipe.B].P;
                    double minX=Math.Min(a.X,b.X),maxX=Math.Max(a.X,b.X);
                    foreach(var otherPipe in otherPipes)
                    {
                        var c=otherNodes[otherPipe.A].P;var d=otherNodes[otherPipe.B].P;
                        if(Math.Min(c.X,d.X)>maxX)break;
                        // Pairs whose plan boxes miss in X or Y cannot intersect and are skipped.
                        if(Math.Max(c.X,d.X)<minX||Math.Max(c.Y,d.Y)<Math.Min(a.Y,b.Y)||Math.Min(c.Y,d.Y)>Math.Max(a.Y,b.Y))continue;
                        double dx1=b.X-a.X,dy1=b.Y-a.Y;
                        double dx2=d.X-c.X,dy2=d.Y-c.Y;
                        // den is the 2D cross product of the two directions; a value near zero
                        // means parallel or collinear lines, which are skipped.
                        double den=dx1*dy2-dy1*dx2;
                        if(Math.Abs(den)<1e-10)continue;
                        // u is the position along this pipe and v the position along the other,
                        // both in 0..1 inside the segments; touching ends count as crossings.
                        double u=((c.X-a.X)*dy2-(c.Y-a.Y)*dx2)/den;
                        double v=((c.X-a.X)*dy1-(c.Y-a.Y)*dx1)/den;
                        if(u<0||u>1||v<0||v>1)continue;
                        double pipeZ=pipe.Za+(pipe.Zb-pipe.Za)*u;
                        double otherZ=otherPipe.Za+(otherPipe.Zb-otherPipe.Za)*v;
                        double cover=Criteria(t).Wall;
                        // Each pipe spans from Z - wall to Z + diameter + wall, and gap is the
                        // higher bottom minus the lower top. Example: Z 100 with 300 mm and Z 101
                        // with 200 mm, wall 0.05, gives 100.95 - 100.35 = 0.6 m. A negative gap
                        // means the envelopes overlap.
                        double gap=Math.Max(pipeZ-cover,otherZ-cover)-Math.Min(pipeZ+pipe.Diameter/1000+cover,otherZ+otherPipe.Diameter/1000+cover);
                        // Point lies on this pipe's plan segment at fraction u.
                        crossings.Add(new SystemCrossing{Pipe=pipe,Other=otherPipe,Point=a+(b-a)*u,Fraction=u,OtherZ=otherZ,Gap=gap});
                    }
                }
            return crossings;
        }
    }
}
