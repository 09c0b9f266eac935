/*
 * Builds and caches terrain surfaces, fingerprints the network to tell whether the stored
 * calculation is current, and runs long work behind progress dialogs. CachedTerrain hashes the
 * sample points, faces, spacing and the boundary rows returned by ReadTerrainConstraints. On a
 * matching hash it reuses the cached surface; otherwise it builds one through BuildWithProgress,
 * applies the constraints and indexes it. MarkCalculation stores CalculationHash with a timestamp
 * and Version in the BSH_CALC10 record, and CalculationStatus recomputes the hash and compares it
 * with that first field. Each command here checks the licence first and reports through Notice,
 * ShowIssues or Table.
 */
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
            // The key covers span, step, every point, every face vertex and every constraint row,
            // so moving any point or boundary vertex yields a new hash and forces a rebuild.
            var key=new StringBuilder(F(span)+"|"+F(step));
            foreach(var p in points)key.Append("|P"+F(p.X)+","+F(p.Y)+","+F(p.Z));
            foreach(var f in faces) foreach(var p in new[]{f.A,f.B,f.C})key.Append("|F"+F(p.X)+","+F(p.Y)+","+F(p.Z));
            // Constraints are read before the cache check, so a missing or invalid boundary source
            // throws even when a cached surface exists.
            var bounds=ReadTerrainConstraints(t);
            foreach(var bound in bounds)key.Append("|"+bound);
            var hash=Hash(key.ToString());
            TerrainCache old;
            // A hit only increments Hits and returns the same surface instance.
            if(terrainCache.TryGetValue(Doc.Database.BlockTableId,out old)&&old.Hash==hash){old.Hits++;return old.Surface;}
            var sw=Stopwatch.StartNew();
            // With no faces supplied the points are triangulated; otherwise the given faces are
            // wrapped with the span.
            var surface=faces.Count==0?BuildWithProgress(points,span):new TerrainSurface{Faces=faces,MaxSpan=span};
            ApplyTerrainConstraints(surface,bounds);
            // The index is prepared after the constraints are applied, so it reflects the outer
            // ring, the holes and the recovered breaklines.
            surface.PrepareIndex();sw.Stop();
            // Builds is 1 for the first surface and old.Builds+1 after that. Hits starts at its
            // default because a new entry object is created.
            terrainCache[Doc.Database.BlockTableId]=new TerrainCache{Hash=hash,Surface=surface,Sources=sources,Points=points.Count,Builds=old==null?1:old.Builds+1,Milliseconds=sw.Elapsed.TotalMilliseconds};
            Log("TerrainBuild","sources="+sources+" points="+points.Count+" faces="+surface.Faces.Count+" ms="+sw.ElapsedMilliseconds);
            return surface;
        }
        static TerrainSurface BuildWithProgress(List<SurveyPoint> points,double span)
        {
            // Below 1000 points the triangulation runs synchronously with no progress callback or
            // dialog.
            if(points.Count<1000)return TerrainSurface.FromPoints(points,span,null);
            using(var token=new CancellationTokenSource())using(var form=new Form{Text="Arazi yüzeyi hazırlanıyor",Width=470,Height=170,StartPosition=FormStartPosition.CenterParent,ControlBox=false}){
                var bar=new ProgressBar{Dock=DockStyle.Top,Height=30};var label=new Label{Dock=DockStyle.Top,Height=40,Text=points.Count+" örnek noktası; üçgenleme"};
                var cancel=new Button{Text="İptal",Dock=DockStyle.Bottom,Height=36};
                form.Controls.Add(bar);form.Controls.Add(label);form.Controls.Add(cancel);
                cancel.Click+=(s,e)=>token.Cancel();
                // The worker maps a fraction to a percent, clamped to 0..100; for example u=0.456
                // gives 46. Interlocked is used because the worker thread writes while the UI
                // timer reads.
                int progress=0;var task=Task.Factory.StartNew(()=>TerrainSurface.FromPoints(points,span,u=>Interlocked.Exchange(ref progress,Math.Max(0,Math.Min(100,(int)Math.Round(u*100)))),token.Token));
                using(var timer=new Timer{Interval=100}){
                // This runs on the UI thread every 100 ms. CompareExchange(ref,0,0) is an atomic
                // read, and the form closes once the task has ended in any state.
                timer.Tick+=(s,e)=>{int value=Interlocked.CompareExchange(ref progress,0,0);if(bar.Value!=value)bar.Value=value;if(task.IsFaulted||task.IsCanceled||task.IsCompleted)form.Close();};
                timer.Start();ShowBrandedDialog(form);timer.Stop();}
                // Clicking cancel only signals the token, and the dialog stays open until the task
                // ends. Afterwards a requested cancel is reported as OperationCanceledException
                // even if the task finished.
                if(token.IsCancellationRequested)throw new OperationCanceledException();
                // A task failure surfaces as its base exception rather than the AggregateException
                // wrapper.
                try{return task.GetAwaiter().GetResult();}catch(AggregateException ex){throw ex.GetBaseException();}
            }
        }
        /// <summary>
        /// Snapshot entries are sorted by key and basins by input id, so enumeration order cannot
        /// change the hash. Basin data, pipe lists and polyline areas, the C/RULE/DIAMETERS/RAIN
        /// points and the BSH_RULES10 record all feed the hash.
        /// </summary>
        static string CalculationHash(Transaction t,Model m)
        {
            var sb=new StringBuilder();
            foreach(var entry in Snapshot(m).OrderBy(v=>v.Key))sb.Append(entry.Key+":"+entry.Value+";");
            foreach(var basin in m.Basins.OrderBy(v=>v.Input.Id))
            {
                var entity=(Entity)t.GetObject(basin.Id,OpenMode.ForRead);
                sb.Append(string.Join("|",Data(entity)));
                sb.Append("|pipes="+string.Join(",",basin.Input.Pipes));
                var curve=entity as Polyline;
                // Only polyline basins add an area term.
                if(curve!=null)sb.Append(F(curve.Area));
            }
            foreach(ObjectId id in Space(t,Doc.Database))
            {
                var p=t.GetObject(id,OpenMode.ForRead) as DBPoint;if(p==null)continue;
                var data=Data(p);if(data==null||data.Length==0)continue;
                if(data[0].StartsWith("C")||data[0].StartsWith("RULE")||data[0].StartsWith("DIAMETERS")||data[0]=="RAIN")sb.Append(string.Join("|",data));
            }
            sb.Append(string.Join("|",ReadRecord(t,Doc.Database,"BSH_RULES10")));
            return Hash(sb.ToString());
        }
        static string CalculationStatus(Transaction t,Model m)
        {
            var record=ReadRecord(t,Doc.Database,"BSH_CALC10");
            // The record holds the hash in field 0 and the timestamp in field 1; fewer than two
            // fields means no calculation has been stored.
            if(record.Length<2)return"Hesap kaydı yok";
            return(record[0]==CalculationHash(t,m)?"Güncel":"GÜNCEL DEĞİL — yeniden hesaplayın")+" | Son hesap: "+record[1];
        }
        static void MarkCalculation()
        {
            // Reading, computing and writing happen in one transaction that commits only on
            // success. On failure the exception is logged, the user is notified and the earlier
            // record stays unchanged.
            try{using(var t=Doc.Database.TransactionManager.StartTransaction()){var m=Read(t,Doc.Database);Compute(t,m);WriteRecord(t,Doc.Database,"BSH_CALC10",new[]{CalculationHash(t,m),DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"),Version});t.Commit();}}
            catch(Exception ex){Log("Calculate",ex.ToString());Notice("Hesap kaydı oluşturulamadı: "+ex.Message);}
        }
        [CommandMethod("SBSURUM")]public void VersionInfo(){
            if(!RequireLicense())return;
            Notice("RenbeRo "+Version+"\nDerleme: "+File.GetLastWriteTime(typeof(Plugin).Assembly.Location).ToString("yyyy-MM-dd HH:mm")+"\nVeri şeması: 12\nGünlükler: "+LogPath+"\nEski DLL ile v0.12 veri kaydı düzenlenmemelidir.");}
        [CommandMethod("SBARAZIYONET")]public void TerrainManager()
        {
            if(!RequireLicense())return;
            try{using(var t=Doc.Database.TransactionManager.StartTransaction())
            {
                var rows=new List<ProjectIssue>();Action<string,string> addRow=(name,value)=>rows.Add(new ProjectIssue(ObjectId.Null,name,value,""));
                var setting=Setting(t,"T");if(setting==null){Notice("Arazi bağlantısı yok. SBARAZI ile bağlayın.");return;}
                // Setting values: index 1 is the largest triangle edge, index 2 is the sample
                // spacing, and every entry from index 3 on is a source handle in hex.
                var values=TerrainValues(t,setting);var handles=values.ToList().Skip(3).ToList();addRow("Kaynak sayısı",handles.Count.ToString());addRow("Örnek aralığı",values[2]);addRow("En büyük üçgen kenarı",values[1]);
                // A handle that fails to parse, is unknown or is erased lands in the catch and
                // counts as missing. Valid sources are tallied by runtime type name.
                int missing=0;var kinds=new Dictionary<string,int>();foreach(var handle in handles){try{var id=Doc.Database.GetObjectId(false,new Handle(long.Parse(handle,System.Globalization.NumberStyles.HexNumber)),0);
                if(id.IsErased)throw new Exception();var source=t.GetObject(id,OpenMode.ForRead);string kind=source.GetType().Name;if(!kinds.ContainsKey(kind))kinds[kind]=0;kinds[kind]++;}catch{missing++;rows.Add(new ProjectIssue(ObjectId.Null,"Engel","Eksik kaynak "+handle,"SBARAZI ile kaynakları yeniden bağlayın. Silinmiş kaynak çizimde seçilemez."));}}
                foreach(var kv in kinds)addRow("Kaynak türü "+kv.Key,kv.Value.ToString());
                // The terrain is loaded, and cache statistics are shown, only when no source is
                // missing.
                if(missing==0)LoadTerrain(t);TerrainCache cache;bool cached=terrainCache.TryGetValue(Doc.Database.BlockTableId,out cache)&&missing==0;
                if(cached){addRow("Örnek / üçgen",cache.Points+" / "+cache.Surface.Faces.Count);addRow("Son üretim (ms)",S(cache.Milliseconds));addRow("Üretim / önbellekten kullanım",cache.Builds+" / "+cache.Hits);
                    // The XY extent is the min/max over all face vertices.
                    var pts=cache.Surface.Faces.SelectMany(v=>new[]{v.A,v.B,v.C}).ToList();if(pts.Count>0)addRow("Yüzey kapsamı XY","X: "+S(pts.Min(v=>v.X))+" … "+S(pts.Max(v=>v.X))+"; Y: "+S(pts.Min(v=>v.Y))+" … "+S(pts.Max(v=>v.Y)));}
                // A node gets a warning when the surface is unavailable or Height reports the
                // point outside it.
                var m=Read(t,Doc.Database);foreach(var n in m.Nodes){double z;bool ok=missing==0&&cached&&cache.Surface.Height(n.P.X,n.P.Y,out z);if(!ok)rows.Add(new ProjectIssue(n.Id,"Uyarı",n.Name,"Yüzey dışında / kaynak eksik. Bu satırı seçerek bacaya gidin."));}
                ShowIssues(rows,"Arazi yöneticisi — SBARAZI: bağla; SBARAZIKES: ayır");
            }}catch(Exception ex){Log("TerrainManager",ex.ToString());Notice(ex.Message);}
        }
        static void RefreshStages(int count,string[] names,params Action[] stages)
        {
            stages=stages.Select((stage,i)=>(Action)delegate{
                // Stages at index 4 and 6 write a log entry whenever the current document lock is
                // not ExclusiveWrite, then run anyway.
                if((i==4||i==6)&&CurrentDocLockMode()!=DocumentLockMode.ExclusiveWrite)Log("DocumentLockBug","Aşama "+(i+1)+" yalnızca okuyucu kilidinde çalışıyor; açık MarkForWrite ve Commit sınırı gerekir.");
                stage();
            }).ToArray();
            // Under 1000 elements the stages run inline, and their exceptions propagate directly.
            if(count<1000){foreach(var stage in stages)stage();return;}
            using(var form=new Form{Text="Şebeke yenileniyor",Width=520,Height=190,StartPosition=FormStartPosition.CenterParent,ControlBox=false})
            {
                var label=new Label{Dock=DockStyle.Top,Height=58,Text=count+" şebeke elemanı"};var progress=new ProgressBar{Dock=DockStyle.Top,Maximum=stages.Length,Height=28};var cancel=new Button{Dock=DockStyle.Bottom,Height=38,Text="İptal — aşama sonunda geri al"};
                form.Controls.Add(progress);form.Controls.Add(label);form.Controls.Add(cancel);
                int next=0;bool cancelled=false,running=false;Exception error=null;bool oldBusy=busy;busy=true;
                cancel.Click+=delegate{cancelled=true;form.Close();};
                using(var timer=new Timer{Interval=80}){timer.Tick+=delegate
                {
                    // The running flag keeps a later tick from starting a stage while the previous
                    // one is still executing.
                    if(running||cancelled||next>=stages.Length)return;running=true;
                    // Each tick runs one stage and advances the bar. With 8 stages, ticks 1..8
                    // move the bar to 1..8 and the eighth closes the form.
                    try{label.Text=names[next];stages[next]();progress.Value=++next;if(next>=stages.Length){timer.Stop();form.Close();}}
                    catch(TargetInvocationException ex){error=ex.InnerException??ex;timer.Stop();form.Close();}
                    catch(Exception ex){error=ex;timer.Stop();form.Close();}
                    finally{running=false;}
                };
                try{timer.Start();ShowBrandedDialog(form);}finally{timer.Stop();busy=oldBusy;}}
                // An error takes precedence over cancellation. Stages that already ran are not
                // undone here.
                if(error!=null)throw error;
                if(cancelled)throw new OperationCanceledException();
            }
        }
        [CommandMethod("SBDURUM")]public void ShowCalculationStatus(){if(!RequireLicense())return;try{using(var t=Doc.Database.TransactionManager.StartTransaction()){var m=Read(t,Doc.Database);Notice(CalculationStatus(t,m)+"\nBaca: "+m.Nodes.Count+" Boru: "+m.Pipes.Count+" Havza: "+m.Basins.Count);}}catch(Exception ex){Notice(ex.Message);}}
        [CommandMethod("SBBORUHESAP")]public void ExplainPipe()
        {
            if(!RequireLicense())return;var id=Pick("Hesabı açıklanacak boru: ",typeof(Line));if(id.IsNull)return;
            try{using(var t=Doc.Database.TransactionManager.StartTransaction()){var m=Read(t,Doc.Database);var p=ResolvePipe(t,m,id);if(p==null)throw new Exception("Şebeke borusu seçin.");
                // First throws when no result exists for the pipe key; the catch below shows that
                // as a notice.
                var results=Compute(t,m);var result=results.First(v=>v.Pipe.Key==p.Key);
                var table=new DataTable();table.Columns.Add("Konu");table.Columns.Add("Değer / açıklama");table.Rows.Add("Boru",PipeTitle(m,p));table.Rows.Add("Hesap durumu",CalculationStatus(t,m));
                table.Rows.Add("Yerel / menba / toplam L/s",S(result.LocalLs)+" / "+S(result.UpstreamLs)+" / "+S(result.TotalLs));table.Rows.Add("İç çap / Manning n",S(p.Diameter)+" mm / "+F(p.N));
                // Slope = (Za−Zb)/length·100; for example Za 10.5, Zb 10.2 and length 30 give 1 %.
                table.Rows.Add("Eğim",S((p.Za-p.Zb)/Length(m,p)*100)+" %");table.Rows.Add("Hız / doluluk",S(result.Hydraulic.Velocity)+" m/s / "+S(result.Hydraulic.DepthRatio*100)+" %");table.Rows.Add("Tam dolu kapasite",S(result.Hydraulic.FullLs)+" L/s");
                // Trace lines have the form "key<TAB>details". Matching on the key plus a tab
                // keeps key P1 from matching P10.
                foreach(var line in ReadRecord(t,Doc.Database,"BSH_DIAM_TRACE10").Where(v=>v.StartsWith(p.Key+"\t")))table.Rows.Add("Son çap değişikliği",line.Substring(p.Key.Length+1).Replace('\t',' '));
                table.Rows.Add("Yöntem","Dairesel boru, Manning düzgün serbest akım. Geri su/basınç çözümü değildir.");
                // Incoming pipes are those whose end node B is this pipe's start node A; assigned
                // basins are those whose outlet is also A.
                foreach (var upstreamPipe in m.Pipes.Where(v=>v.B==p.A)) table.Rows.Add("Gelen boru",PipeTitle(m,upstreamPipe));
                foreach (var terminalBasin in m.Basins.Where(v=>v.Input.OutNode==p.A)) table.Rows.Add("Atanmış havza",terminalBasin.Input.Name);
                foreach (var audit in SafeAudit(t,m).Where(v=>v.Key==p.Key)) table.Rows.Add(audit.Level,audit.Message);
                Table("Boru hesabının açıklaması",table);}}catch(Exception ex){Notice(ex.Message);}
        }
        static List<SurveyPoint> ConstraintPoints(string row)
        {
            // The row is "KIND|x,y,z|x,y,z…", so the kind part is skipped.
            var values=row.Split('|').Skip(1);
            return values.Select(v=>{var c=v.Split(',');return new SurveyPoint(Num(c[0]),Num(c[1]),Num(c[2]));}).ToList();
        }
        static string[] ReadTerrainConstraints(Transaction t)
        {
            var result=new List<string>();
            foreach(var row in ReadRecord(t,Doc.Database,"BSH_TERRAIN_BOUND10"))
            {
                // parts[1] is the source handle in hex. A parse or lookup failure is rethrown with
                // that handle in the message.
                var parts=row.Split('|');ObjectId id;
                try{id=Doc.Database.GetObjectId(false,new Handle(long.Parse(parts[1],System.Globalization.NumberStyles.HexNumber)),0);}
                catch{throw new Exception("Arazi sınırı/kırık çizgisi bulunamadı: "+parts[1]);}
                var entity=t.GetObject(id,OpenMode.ForRead) as Entity;
                if(entity==null || entity.IsErased)throw new Exception("Arazi sınır kaynağı silinmiş: "+parts[1]);
                Polyline line=entity as Polyline;Polyline3d line3=entity as Polyline3d;bool closed;List<Point3d> points=new List<Point3d>();
                // Any vertex with a bulge above 1e-10 in magnitude is an arc, and arcs are
                // rejected.
                if(line!=null){closed=line.Closed;for(int i=0;i<line.NumberOfVertices;i++){if(Math.Abs(line.GetBulgeAt(i))>1e-10)throw new Exception("Arazi sınırlarında yay segmenti desteklenmiyor.");points.Add(line.GetPoint3dAt(i));}}
                else if(line3!=null){closed=line3.Closed;points.AddRange(line3.Cast<ObjectId>().Select(v=>((PolylineVertex3d)t.GetObject(v,OpenMode.ForRead)).Position));}
                else throw new Exception("Sınır/kırık çizgi düz 2B veya 3B polyline olmalı.");
                // Outer and hole rows need a closed polyline with at least three vertices, while
                // BREAK rows need only two points.
                if(parts[0]!="BREAK" && (!closed||points.Count<3))throw new Exception("Arazi dış sınırı/boşluğu en az üç köşeli ve kapalı olmalı.");
                if(points.Count<2)throw new Exception("Kırık çizgi en az iki noktalı olmalı.");
                var values=new List<string>{parts[0]};
                for(int i=0;i<points.Count;i++)values.Add(F(points[i].X)+","+F(points[i].Y)+","+F(points[i].Z));
                // A closed source repeats its first vertex, so a four-vertex square is stored as
                // five points.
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
                // OUTER rows go to the outer rings and HOLE rows to the holes. Every other kind is
                // recovered as a breakline, in row order.
                if(kind=="OUTER")surface.Outer.Add(pts);
                else if(kind=="HOLE")surface.Holes.Add(pts);
                else surface.RecoverBreakline(pts);
            }
        }
        static HashSet<string> UpstreamKinds(Model m,Pipe pipe)
        {
            // This is a fixed-point walk: starting from the pipe's start node A, each pass adds
            // every pipe ending at a collected node and then its start node. The walk stops after
            // a pass that adds nothing, and the key set stops cycles from looping.
            var keys=new HashSet<string>{pipe.Key};var nodes=new HashSet<string>{pipe.A};bool grew=true;
            while(grew){grew=false;foreach(var upstream in m.Pipes.Where(z=>nodes.Contains(z.B)))if(keys.Add(upstream.Key)){nodes.Add(upstream.A);grew=true;}}
            // Only basins draining into A or further upstream count, because the pipe's end node B
            // is never collected.
            var result=new HashSet<string>(m.Basins.Where(h=>h.Input.OutNode!=null&&nodes.Contains(h.Input.OutNode)).Select(h=>h.Input.Kind));
            return result;
        }
    }
}
