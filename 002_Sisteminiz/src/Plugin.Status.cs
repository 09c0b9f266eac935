using System;
using System.IO;
using System.IO.Compression;
using System.Data;
using System.Text;
using System.Linq;
using System.Xml.Serialization;
using System.Reflection;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using System.Collections.Generic;
using System.Web.Script.Serialization;
using System.Security.Cryptography;
using System.Windows.Forms;
using Gssoft.Gscad.Runtime;
using Gssoft.Gscad.Geometry;
using Gssoft.Gscad.EditorInput;
using Gssoft.Gscad.ApplicationServices;
using Gssoft.Gscad.DatabaseServices;
using Exception=System.Exception;
using Timer=System.Windows.Forms.Timer;


namespace Sebeke
{
    public partial class Plugin : IExtensionApplication
    {
        static TerrainSurface CachedTerrain(Transaction t,List<SurveyPoint> points,List<SurveyTriangle> faces,double span,double step,int sources)
        {
            var key=new StringBuilder(F(span)+"|"+F(step));
            foreach(var p in points)key.Append("|P"+F(p.X)+","+F(p.Y)+","+F(p.Z));
            foreach(var f in faces) foreach(var p in new[]{f.A,f.B,f.C})key.Append("|F"+F(p.X)+","+F(p.Y)+","+F(p.Z));
            var bounds=ReadTerrainConstraints(t);
            foreach(var r in bounds)key.Append("|"+r);
            var hash=Hash(key.ToString());
            TerrainCache old;
            if(terrainCache.TryGetValue(Doc.Database.BlockTableId,out old)&&old.Hash==hash){old.Hits++;return old.Surface;}
            var sw=Stopwatch.StartNew();
            var surface=faces.Count==0?BuildWithProgress(points,span):new TerrainSurface{Faces=faces,MaxSpan=span};
            ApplyTerrainConstraints(surface,bounds);
            surface.PrepareIndex();sw.Stop();
            terrainCache[Doc.Database.BlockTableId]=new TerrainCache{Hash=hash,Surface=surface,Sources=sources,Points=points.Count,Builds=old==null?1:old.Builds+1,Milliseconds=sw.Elapsed.TotalMilliseconds};
            Log("TerrainBuild","sources="+sources+" points="+points.Count+" faces="+surface.Faces.Count+" ms="+sw.ElapsedMilliseconds);
            return surface;
        }
        static TerrainSurface BuildWithProgress(List<SurveyPoint> points,double span)
        {
            if(points.Count<1000)return TerrainSurface.FromPoints(points,span,null);
            using(var token=new CancellationTokenSource())using(var f=new Form{Text="Arazi yüzeyi hazırlanıyor",Width=470,Height=170,StartPosition=FormStartPosition.CenterParent,ControlBox=false}){
                var bar=new ProgressBar{Dock=DockStyle.Top,Height=30};var label=new Label{Dock=DockStyle.Top,Height=40,Text=points.Count+" örnek noktası; üçgenleme"};
                var cancel=new Button{Text="İptal",Dock=DockStyle.Bottom,Height=36};
                f.Controls.Add(bar);f.Controls.Add(label);f.Controls.Add(cancel);
                cancel.Click+=(s,e)=>token.Cancel();
                int progress=0;var task=Task.Factory.StartNew(()=>TerrainSurface.FromPoints(points,span,u=>Interlocked.Exchange(ref progress,Math.Max(0,Math.Min(100,(int)Math.Round(u*100)))),token.Token));
                using(var timer=new Timer{Interval=100}){
                timer.Tick+=(s,e)=>{int value=Interlocked.CompareExchange(ref progress,0,0);if(bar.Value!=value)bar.Value=value;if(task.IsFaulted||task.IsCanceled||task.IsCompleted)f.Close();};
                timer.Start();ShowBrandedDialog(f);timer.Stop();}
                if(token.IsCancellationRequested)throw new OperationCanceledException();
                try{return task.GetAwaiter().GetResult();}catch(AggregateException ex){throw ex.GetBaseException();}
            }
        }
        static string CalculationHash(Transaction t,Model m)
        {
            var s=new StringBuilder();
            foreach(var entry in Snapshot(m).OrderBy(v=>v.Key))s.Append(entry.Key+":"+entry.Value+";");
            foreach(var b in m.Basins.OrderBy(v=>v.Input.Id))
            {
                var e=(Entity)t.GetObject(b.Id,OpenMode.ForRead);
                s.Append(string.Join("|",Data(e)));
                s.Append("|pipes="+string.Join(",",b.Input.Pipes));
                var curve=e as Polyline;
                if(curve!=null)s.Append(F(curve.Area));
            }
            foreach(ObjectId id in Space(t,Doc.Database))
            {
                var p=t.GetObject(id,OpenMode.ForRead) as DBPoint;if(p==null)continue;
                var d=Data(p);if(d==null||d.Length==0)continue;
                if(d[0].StartsWith("C")||d[0].StartsWith("RULE")||d[0].StartsWith("DIAMETERS")||d[0]=="RAIN")s.Append(string.Join("|",d));
            }
            s.Append(string.Join("|",ReadRecord(t,Doc.Database,"BSH_RULES10")));
            return Hash(s.ToString());
        }
        static string CalculationStatus(Transaction t,Model m)
        {
            var record=ReadRecord(t,Doc.Database,"BSH_CALC10");
            if(record.Length<2)return"Hesap kaydı yok";
            return(record[0]==CalculationHash(t,m)?"Güncel":"GÜNCEL DEĞİL — yeniden hesaplayın")+" | Son hesap: "+record[1];
        }
        static void MarkCalculation()
        {
            try{using(var t=Doc.Database.TransactionManager.StartTransaction()){var m=Read(t,Doc.Database);Compute(t,m);WriteRecord(t,Doc.Database,"BSH_CALC10",new[]{CalculationHash(t,m),DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"),Version});t.Commit();}}
            catch(Exception e){Log("Calculate",e.ToString());Notice("Hesap kaydı oluşturulamadı: "+e.Message);}
        }
        [CommandMethod("SBSURUM")]public void VersionInfo(){
            if(!RequireLicense())return;
            Notice("RenbeRo "+Version+"\nDerleme: "+File.GetLastWriteTime(typeof(Plugin).Assembly.Location).ToString("yyyy-MM-dd HH:mm")+"\nVeri şeması: 12\nGünlükler: "+LogPath+"\nEski DLL ile v0.12 veri kaydı düzenlenmemelidir.");}
        [CommandMethod("SBARAZIYONET")]public void TerrainManager()
        {
            if(!RequireLicense())return;
            try{using(var t=Doc.Database.TransactionManager.StartTransaction())
            {
                var rows=new List<ProjectIssue>();Action<string,string> Add=(o,v)=>rows.Add(new ProjectIssue(ObjectId.Null,o,v,""));
                var setting=Setting(t,"T");if(setting==null){Notice("Arazi bağlantısı yok. SBARAZI ile bağlayın.");return;}
                var values=TerrainValues(t,setting);var point=values.ToList().Skip(3).ToList();Add("Kaynak sayısı",point.Count.ToString());Add("Örnek aralığı",values[2]);Add("En büyük üçgen kenarı",values[1]);
                int missing=0;var kinds=new Dictionary<string,int>();foreach(var h in point){try{var id=Doc.Database.GetObjectId(false,new Handle(long.Parse(h,System.Globalization.NumberStyles.HexNumber)),0);
                if(id.IsErased)throw new Exception();var o=t.GetObject(id,OpenMode.ForRead);string k=o.GetType().Name;if(!kinds.ContainsKey(k))kinds[k]=0;kinds[k]++;}catch{missing++;rows.Add(new ProjectIssue(ObjectId.Null,"Engel","Eksik kaynak "+h,"SBARAZI ile kaynakları yeniden bağlayın. Silinmiş kaynak çizimde seçilemez."));}}
                foreach(var kv in kinds)Add("Kaynak türü "+kv.Key,kv.Value.ToString());
                if(missing==0)LoadTerrain(t);TerrainCache cache;bool cached=terrainCache.TryGetValue(Doc.Database.BlockTableId,out cache)&&missing==0;
                if(cached){Add("Örnek / üçgen",cache.Points+" / "+cache.Surface.Faces.Count);Add("Son üretim (ms)",S(cache.Milliseconds));Add("Üretim / önbellekten kullanım",cache.Builds+" / "+cache.Hits);
                    var pts=cache.Surface.Faces.SelectMany(v=>new[]{v.A,v.B,v.C}).ToList();if(pts.Count>0)Add("Yüzey kapsamı XY","X: "+S(pts.Min(v=>v.X))+" … "+S(pts.Max(v=>v.X))+"; Y: "+S(pts.Min(v=>v.Y))+" … "+S(pts.Max(v=>v.Y)));}
                var m=Read(t,Doc.Database);foreach(var n in m.Nodes){double z;bool ok=missing==0&&cached&&cache.Surface.Height(n.P.X,n.P.Y,out z);if(!ok)rows.Add(new ProjectIssue(n.Id,"Uyarı",n.Name,"Yüzey dışında / kaynak eksik. Bu satırı seçerek bacaya gidin."));}
                ShowIssues(rows,"Arazi yöneticisi — SBARAZI: bağla; SBARAZIKES: ayır");
            }}catch(Exception e){Log("TerrainManager",e.ToString());Notice(e.Message);}
        }
        static void RefreshStages(int count,string[] names,params Action[] stages)
        {
            stages=stages.Select((u,i)=>(Action)delegate{
                if((i==4||i==6)&&CurrentDocLockMode()!=DocumentLockMode.ExclusiveWrite)Log("DocumentLockBug","Aşama "+(i+1)+" yalnızca okuyucu kilidinde çalışıyor; açık MarkForWrite ve Commit sınırı gerekir.");
                u();
            }).ToArray();
            if(count<1000){foreach(var u in stages)u();return;}
            using(var f=new Form{Text="Şebeke yenileniyor",Width=520,Height=190,StartPosition=FormStartPosition.CenterParent,ControlBox=false})
            {
                var label=new Label{Dock=DockStyle.Top,Height=58,Text=count+" şebeke elemanı"};var progress=new ProgressBar{Dock=DockStyle.Top,Maximum=stages.Length,Height=28};var cancel=new Button{Dock=DockStyle.Bottom,Height=38,Text="İptal — aşama sonunda geri al"};
                f.Controls.Add(progress);f.Controls.Add(label);f.Controls.Add(cancel);
                int next=0;bool cancelled=false,running=false;Exception error=null;bool oldBusy=busy;busy=true;
                cancel.Click+=delegate{cancelled=true;f.Close();};
                using(var timer=new Timer{Interval=80}){timer.Tick+=delegate
                {
                    if(running||cancelled||next>=stages.Length)return;running=true;
                    try{label.Text=names[next];stages[next]();progress.Value=++next;if(next>=stages.Length){timer.Stop();f.Close();}}
                    catch(TargetInvocationException e){error=e.InnerException??e;timer.Stop();f.Close();}
                    catch(Exception e){error=e;timer.Stop();f.Close();}
                    finally{running=false;}
                };
                try{timer.Start();ShowBrandedDialog(f);}finally{timer.Stop();busy=oldBusy;}}
                if(error!=null)throw error;
                if(cancelled)throw new OperationCanceledException();
            }
        }
        [CommandMethod("SBDURUM")]public void ShowCalculationStatus(){if(!RequireLicense())return;try{using(var t=Doc.Database.TransactionManager.StartTransaction()){var m=Read(t,Doc.Database);Notice(CalculationStatus(t,m)+"\nBaca: "+m.Nodes.Count+" Boru: "+m.Pipes.Count+" Havza: "+m.Basins.Count);}}catch(Exception e){Notice(e.Message);}}
        [CommandMethod("SBBORUHESAP")]public void ExplainPipe()
        {
            if(!RequireLicense())return;var id=Pick("Hesabı açıklanacak boru: ",typeof(Line));if(id.IsNull)return;
            try{using(var t=Doc.Database.TransactionManager.StartTransaction()){var m=Read(t,Doc.Database);var p=ResolvePipe(t,m,id);if(p==null)throw new Exception("Şebeke borusu seçin.");
                var r=Compute(t,m);var e=r.First(v=>v.Pipe.Key==p.Key);
                var d=new DataTable();d.Columns.Add("Konu");d.Columns.Add("Değer / açıklama");d.Rows.Add("Boru",PipeTitle(m,p));d.Rows.Add("Hesap durumu",CalculationStatus(t,m));
                d.Rows.Add("Yerel / menba / toplam L/s",S(e.LocalLs)+" / "+S(e.UpstreamLs)+" / "+S(e.TotalLs));d.Rows.Add("İç çap / Manning n",S(p.Diameter)+" mm / "+F(p.N));
                d.Rows.Add("Eğim",S((p.Za-p.Zb)/Length(m,p)*100)+" %");d.Rows.Add("Hız / doluluk",S(e.Hydraulic.Velocity)+" m/s / "+S(e.Hydraulic.DepthRatio*100)+" %");d.Rows.Add("Tam dolu kapasite",S(e.Hydraulic.FullLs)+" L/s");
                foreach(var line in ReadRecord(t,Doc.Database,"BSH_DIAM_TRACE10").Where(v=>v.StartsWith(p.Key+"\t")))d.Rows.Add("Son çap değişikliği",line.Substring(p.Key.Length+1).Replace('\t',' '));
                d.Rows.Add("Yöntem","Dairesel boru, Manning düzgün serbest akım. Geri su/basınç çözümü değildir.");
                foreach (var upstreamPipe in m.Pipes.Where(v=>v.B==p.A)) d.Rows.Add("Gelen boru",PipeTitle(m,upstreamPipe));
                foreach (var terminalBasin in m.Basins.Where(v=>v.Input.OutNode==p.A)) d.Rows.Add("Atanmış havza",terminalBasin.Input.Name);
                foreach (var audit in SafeAudit(t,m).Where(v=>v.Key==p.Key)) d.Rows.Add(audit.Level,audit.Message);
                Table("Boru hesabının açıklaması",d);}}catch(Exception e){Notice(e.Message);}
        }
        static List<SurveyPoint> ConstraintPoints(string row)
        {
            var values=row.Split('|').Skip(1);
            return values.Select(v=>{var c=v.Split(',');return new SurveyPoint(Num(c[0]),Num(c[1]),Num(c[2]));}).ToList();
        }
        static string[] ReadTerrainConstraints(Transaction t)
        {
            var result=new List<string>();
            foreach(var row in ReadRecord(t,Doc.Database,"BSH_TERRAIN_BOUND10"))
            {
                var parts=row.Split('|');ObjectId id;
                try{id=Doc.Database.GetObjectId(false,new Handle(long.Parse(parts[1],System.Globalization.NumberStyles.HexNumber)),0);}
                catch{throw new Exception("Arazi sınırı/kırık çizgisi bulunamadı: "+parts[1]);}
                var entity=t.GetObject(id,OpenMode.ForRead) as Entity;
                if(entity==null || entity.IsErased)throw new Exception("Arazi sınır kaynağı silinmiş: "+parts[1]);
                Polyline line=entity as Polyline;Polyline3d line3=entity as Polyline3d;bool closed;List<Point3d> points=new List<Point3d>();
                if(line!=null){closed=line.Closed;for(int i=0;i<line.NumberOfVertices;i++){if(Math.Abs(line.GetBulgeAt(i))>1e-10)throw new Exception("Arazi sınırlarında yay segmenti desteklenmiyor.");points.Add(line.GetPoint3dAt(i));}}
                else if(line3!=null){closed=line3.Closed;points.AddRange(line3.Cast<ObjectId>().Select(v=>((PolylineVertex3d)t.GetObject(v,OpenMode.ForRead)).Position));}
                else throw new Exception("Sınır/kırık çizgi düz 2B veya 3B polyline olmalı.");
                if(parts[0]!="BREAK" && (!closed||points.Count<3))throw new Exception("Arazi dış sınırı/boşluğu en az üç köşeli ve kapalı olmalı.");
                if(points.Count<2)throw new Exception("Kırık çizgi en az iki noktalı olmalı.");
                var values=new List<string>{parts[0]};
                for(int i=0;i<points.Count;i++)values.Add(F(points[i].X)+","+F(points[i].Y)+","+F(points[i].Z));
                if(closed)values.Add(values[1]);
                result.Add(String.Join("|",values));
            }
            return result.ToArray();
        }
        static void ApplyTerrainConstraints(TerrainSurface surface,string[] constraints)
        {
            foreach(var row in constraints)
            {
                string kind=row.Split('|')[0];
                List<SurveyPoint> pts=ConstraintPoints(row);
                if(kind=="OUTER")surface.Outer.Add(pts);
                else if(kind=="HOLE")surface.Holes.Add(pts);
                else surface.RecoverBreakline(pts);
            }
        }
        static HashSet<string> UpstreamKinds(Model m,Pipe pipe)
        {
            var keys=new HashSet<string>{pipe.Key};var nodes=new HashSet<string>{pipe.A};bool c=true;
            while(c){c=false;foreach(var x in m.Pipes.Where(z=>nodes.Contains(z.B)))if(keys.Add(x.Key)){nodes.Add(x.A);c=true;}}
            var result=new HashSet<string>(m.Basins.Where(h=>h.Input.OutNode!=null&&nodes.Contains(h.Input.OutNode)).Select(h=>h.Input.Kind));
            return result;
        }
    }
}
