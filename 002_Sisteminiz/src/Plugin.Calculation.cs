/*
 * Handles the database side of basins and pipe splitting, plus a CAD integration test, command
 * entry points, boundary checks and the calculation table. A basin's pipe list lives in an Xrecord
 * in the entity's extension dictionary, and its data array carries "XRECORD_V1" at index 8.
 * Without that marker the list is read inline from index 9. SplitPipe replaces a pipe with two at
 * an interpolated invert, and TransferBasins moves basin assignments onto them. Compute validates
 * every basin boundary, builds edge inputs and calls ComputeMethod; Results turns its output into
 * a grid.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.ComponentModel;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Windows.Forms;
using Gssoft.Gscad.ApplicationServices;
using Gssoft.Gscad.DatabaseServices;
using Gssoft.Gscad.EditorInput;
using Gssoft.Gscad.Geometry;
using Gssoft.Gscad.Runtime;
using System.Web.Script.Serialization;
using CoreApp = Gssoft.Gscad.ApplicationServices.Core.Application;
using Exception = System.Exception;
namespace Sebeke
{
    public partial class Plugin : IExtensionApplication
    {
        /// <summary>
        /// Re-read on each access, so it follows the document active at that moment.
        /// </summary>
        static Document Doc => CoreApp.DocumentManager.MdiActiveDocument;
        /// <summary>
        /// Uses the top transaction, so it must be called inside one. It throws, naming data[2],
        /// when the dictionary or record is missing. The empty-list placeholder is filtered out, so
        /// an empty list round-trips as empty.
        /// </summary>
        static List<string> ReadBasinPipes(Entity entity, string[] data)
        {
            if (data[8]!="XRECORD_V1") return data.Skip(9).ToList();
            Transaction t=entity.Database.TransactionManager.TopTransaction;
            if(entity.ExtensionDictionary.IsNull) throw new Exception("Havzanın boru kayıt alanı yok: "+data[2]);
            var dictionary=(DBDictionary)t.GetObject(entity.ExtensionDictionary,OpenMode.ForRead);
            if(!dictionary.Contains(BasinRecord)) throw new Exception("Havzanın boru listesi bulunamadı: "+data[2]);
            var record=(Xrecord)t.GetObject(dictionary.GetAt(BasinRecord),OpenMode.ForRead);
            using(ResultBuffer buffer=record.Data)
            return buffer==null?new List<string>():buffer.AsArray().Select(v=>Convert.ToString(v.Value)).Where(v=>v!="__EMPTY122__").ToList();
        }
        static void SaveBasin(Transaction t, Basin basin)
        {
            BasinInput input = basin.Input;
            Entity entity=(Entity)t.GetObject(basin.Id,OpenMode.ForWrite);
            // The dictionary and record are created on first save and reused afterwards.
            if(entity.ExtensionDictionary.IsNull) entity.CreateExtensionDictionary();
            DBDictionary dictionary=(DBDictionary)t.GetObject(entity.ExtensionDictionary,OpenMode.ForWrite);
            Xrecord record;
            if (dictionary.Contains(BasinRecord)) record=(Xrecord)t.GetObject(dictionary.GetAt(BasinRecord),OpenMode.ForWrite);
            else { record=new Xrecord(); dictionary.SetAt(BasinRecord,record); t.AddNewlyCreatedDBObject(record,true); }
            // An empty list is stored as one placeholder value, which ReadBasinPipes removes
            // again.
            string[] keys = input.Pipes.Count==0 ? new[]{"__EMPTY122__"} : input.Pipes.ToArray();
            using(ResultBuffer buffer = new ResultBuffer(keys.Select(k=>new TypedValue(1, k)).ToArray())) record.Data=buffer;
            // Field order matters: ReadBasinPipes checks index 8 for the marker and identifies the
            // basin by index 2.
            Put(entity,new []{"H",input.Id,input.Name,input.Kind,F(input.DirectLs),F(input.Runoff),F(input.IntensityMmH),F(input.DurationMin),"XRECORD_V1"});
            string[] verify=Data(entity);
            // Reads both stores back and throws unless the pipe list matches the input exactly, in
            // order.
            if(verify==null || verify.Length<9 || verify[0]!="H" || !ReadBasinPipes(entity,verify).SequenceEqual(input.Pipes)) throw new Exception("Havza kaydı doğrulanamadı; işlem geri alındı.");
        
        }
        static void TransferBasins(Transaction t, Model m, Pipe old, Pipe left, Pipe right)
        {
            // Every copy of the old key is removed and one key for each half is appended at the
            // end. Example: [A,B] with A split becomes [B,A1,A2].
            foreach(Basin basin in m.Basins.Where(b=>b.Input.Pipes.Contains(old.Key)))
            {
                basin.Input.Pipes.RemoveAll(k=>k==old.Key);
                basin.Input.Pipes.Add(left.Key); basin.Input.Pipes.Add(right.Key); SaveBasin(t,basin);
            }
        }
        static void SplitPipe(Transaction t, BlockTableRecord b, Model m, Pipe p, Point3d pos)
        {
            Node upstream = m.Nodes.First(n=>n.Key==p.UpperNode), downstream = m.Nodes.First(n=>n.Key==p.DownstreamNode);
            double length = upstream.P.DistanceTo(downstream.P); if (length<1e-6) throw new Exception("Sıfır uzunluk.");
            // fraction is the distance from the upstream node to pos over the node-to-node length.
            // Example: 25 m on a 50 m pipe gives 0.5, so inverts 100→99 give 99.5 at the new node,
            // and ground is interpolated the same way.
            double fraction = upstream.P.DistanceTo(pos)/length;
            if(fraction<.01 || fraction>.99) throw new Exception("Boru uçlarından uzakta konum seçin.");
            double invert = p.Za + (p.Zb-p.Za)*fraction, ground = upstream.Ground + (downstream.Ground-upstream.Ground)*fraction;
            Node mid=NewNode(t,b,m,pos,ground,ground-invert);
            ((Entity)t.GetObject(p.Id,OpenMode.ForWrite)).Erase(); m.Pipes.Remove(p);
            Pipe upperPipe=NewPipe(t,b,m,upstream,mid,p.Diameter,p.Route,p.Za,invert), lowerPipe=NewPipe(t,b,m,mid,downstream,p.Diameter,p.Route,invert,p.Zb);
            // Shared attributes are copied to both halves. LockA stays on the upper half only and
            // LockB on the lower half only, so the new middle node starts unlocked.
            upperPipe.Material=lowerPipe.Material=p.Material; upperPipe.LockDiameter=lowerPipe.LockDiameter=p.LockDiameter; upperPipe.Role=lowerPipe.Role=p.Role; upperPipe.N=lowerPipe.N=p.N; upperPipe.LockA=p.LockA; lowerPipe.LockB=p.LockB; SavePipe(t,upperPipe); SavePipe(t,lowerPipe);
            TransferBasins(t,m,p,upperPipe,lowerPipe);
        }
        /// <summary>
        /// Throws on the first failing check, so later checks are skipped; each passing check is
        /// logged.
        /// </summary>
        static void AssertTest(bool condition, string message, List<string> log)
        {
            if(!condition) throw new Exception(message);
            log.Add("PASS: " + message);
        }
        /// <summary>
        /// Needs an empty drawing. It builds a main line of three nodes plus a branch, assigns an
        /// 18 L/s basin to the main and branch pipes, and checks the flow split, splitting, moving
        /// a node and a DWG round trip. The log is always written and echoed.
        /// </summary>
        [CommandMethod("SBTESTV2")] public void TestV2()
        {
            if(!RequireLicense()) return;
            var log=new List<string>();
            Document doc=Doc; string folder=Path.GetDirectoryName(typeof(Plugin).Assembly.Location);
            try
            {
                using (Transaction t=doc.Database.TransactionManager.StartTransaction())
                {
                    Setup(t, doc.Database); var m=Read(t,doc.Database);
                    if(m.Nodes.Count>0) throw new Exception("SBTESTV2 boş çizimde çalıştırılmalı.");
                    var space=Space(t,doc.Database);
                    var n1=NewNode(t,space,m,new Point3d(0,0,0),102,2); var n2=NewNode(t,space,m,new Point3d(50,0,0),101,2); var n3=NewNode(t,space,m,new Point3d(100,0,0),100,2); var branchNode=NewNode(t,space,m,new Point3d(50,40,0),102,2);
                    var main=NewPipe(t,space,m,n1,n2,300,"ANA1",100,99); NewPipe(t,space,m,n2,n3,400,"ANA1",99,98); var branch=NewPipe(t,space,m,branchNode,n2,300,"YAN1",100,99);
                    main.LockA=true; main.N=.015; SavePipe(t,main);
                    // The rectangle from (-5,10) to (45,30) is 50 × 20 = 1000 m², matching AreaM2.
                    var pl=new Polyline(); pl.AddVertexAt(0,new Point2d(-5,10),0,0,0); pl.AddVertexAt(1,new Point2d(45,10),0,0,0); pl.AddVertexAt(2,new Point2d(45,30),0,0,0); pl.AddVertexAt(3,new Point2d(-5,30),0,0,0); pl.Closed=true; var basin=new Basin{Id=Add(t,space,pl,"SB_VERI"),Input=new BasinInput{Id=Guid.NewGuid().ToString("N"),Name="H1",AreaM2=1000,DirectLs=18,Pipes=new List<string>{main.Key,branch.Key}}}; SaveBasin(t,basin); m.Basins.Add(basin);
                    var calcs=Compute(t,m);
                    AssertTest(Math.Abs(calcs.Last().TotalLs-18)<1e-8,"Yan kol debileri 18 L/s olarak çıkışta korunur",log);
                    // The main pipe is 50 m and the branch 40 m, so the main pipe's share is 18 ×
                    // 50/90 = 10 L/s.
                    AssertTest(Math.Abs(calcs.First(x=>x.Pipe.Id==main.Key).LocalLs-10)<1e-8,"50/90 uzunluk payı 10 L/s",log);
                    var profile=new DBPoint(new Point3d(0,-160,0)); Add(t,space,profile,"SB_VERI"); Put(profile,new[]{"R","ANA1","95","5"});
                    // After splitting the main pipe at x = 25, the basin holds the branch plus two
                    // halves, three pipes.
                    SplitPipe(t,space,m,main,new Point3d(25,0,0));
                    AssertTest(basin.Input.Pipes.Count==3,"Bölme sonrası havza iki yeni boruya bağlandı",log);
                    AssertTest(Math.Abs(Compute(t,m).Last().TotalLs-18)<1e-8,"Bölme toplam debiyi korudu",log);
                    AssertTest(m.Pipes.Any(p=>p.LockA && Math.Abs(p.N-.015)<1e-10),"Bölme kot kilidi ve pürüzlülüğü korudu",log);
                    t.Commit();
                }
                Refresh(doc);
                using(var t=doc.Database.TransactionManager.StartTransaction())
                {
                    var m=Read(t,doc.Database); var n=m.Nodes.First(x=>x.Name=="B-02");
                    ((Circle)t.GetObject(n.Id,OpenMode.ForWrite)).Center=new Point3d(55,5,0);
                    t.Commit();
                }
                Refresh(doc);
                using(var t=doc.Database.TransactionManager.StartTransaction())
                {
                    var m=Read(t,doc.Database); AssertTest(Math.Abs(Compute(t,m).Last().TotalLs-18)<1e-8,"Taşıma sonrası dağılım toplamı korundu",log);
                    var n=m.Nodes.First(x=>x.Name=="B-02"); AssertTest(m.Pipes.Where(p=>p.UpperNode==n.Key || p.DownstreamNode==n.Key).All(p=>((Line)t.GetObject(p.Id,OpenMode.ForRead)).GetClosestPointTo(n.P,true).DistanceTo(n.P)<1e-6),"Bağlı plan geometrisi güncellendi",log);
                    var pick=Space(t,doc.Database).Cast<ObjectId>().Select(id=>t.GetObject(id,OpenMode.ForRead) as Line).First(l=>l!=null && Data(l)!=null && Data(l).Length==3 && Data(l)[1]=="PIPE");
                    AssertTest(ResolvePipe(t,m,pick.ObjectId)!=null,"Profil-plan boru kimliği çözüldü",log);
                    // The two halves, the second main pipe and the branch make four rows.
                    var table=Results(m,Compute(t,m)); AssertTest(table.Rows.Count==4,"Hesap tablosu dört boruyu içeriyor",log);
                }
                string dest=Path.Combine(folder,"Ornek-v09.dwg"); doc.Database.SaveAs(dest,DwgVersion.AC1032);
                using(Database db=new Database(false,true)){ db.ReadDwgFile(dest,FileOpenMode.OpenForReadAndAllShare,true,""); db.CloseInput(true);
                    using(Transaction t=db.TransactionManager.StartTransaction())
                    { Model m=Read(t,db); AssertTest(m.Basins.Count==1 && m.Basins[0].Input.Pipes.Count==3,"DWG yeniden okumada havza ataması korundu",log); AssertTest(Math.Abs(Compute(t,m).Last().TotalLs-18)<1e-8,"DWG yeniden okumada hesap aynı",log); }
                }
                log.Add("TAMAMLANDI: GstarCAD veritabanı entegrasyon testi.");
            }catch(Exception ex){ log.Add("FAIL: "+ex); }
            File.WriteAllLines(Path.Combine(folder,"cad-test-v09.txt"),log,System.Text.Encoding.UTF8);
            doc.Editor.WriteMessage("\n"+string.Join("\n",log)); doc.SendStringToExecute("_.ZOOM _E ",true,false,false);
        }
        /// <summary>
        /// Enter or the first keyword returns false and the second returns true; Cancel throws
        /// OperationCanceledException.
        /// </summary>
        static bool AskReverse()
        {
            var options = new PromptKeywordOptions("\nÇizim yönü [Menbadan/Mansaptan] <Menbadan>: ");
            options.Keywords.Add("Menbadan"); options.Keywords.Add("Mansaptan"); options.Keywords.Default="Menbadan"; options.AllowNone=true;
            var result=Doc.Editor.GetKeywords(options);
            if(result.Status==PromptStatus.Cancel) throw new OperationCanceledException();
            return result.StringResult=="Mansaptan";
        }
        static void Notice(string message)
        {
            CoreApp.ShowAlertDialog(message);
        }
        [CommandMethod("SBOZELLIK")] public void Properties()
        { if(!RequireLicense()) return; var pick=Doc.Editor.GetEntity("\nPlan bacası veya plan/profil borusu seçin: "); if(pick.Status!=PromptStatus.OK) return; Run(new PropertiesEditor{pick=pick}.Edit); }
        [CommandMethod("SBTERS")] public void Reverse()
        { if(!RequireLicense()) return; ObjectId id=Pick("Akış yönü değiştirilecek hattan boru seçin: ",typeof(Line)); if(id.IsNull) return; Run(new ReverseCommand{id=id}.Reverse); }

        /// <summary>
        /// Requires a closed, straight-segment polyline with positive area, no zero-length
        /// segments, and no crossing or touching between non-adjacent segments. The pair test is
        /// O(n²) in the vertex count.
        /// </summary>
        static void ValidateBoundary(Polyline pl)
        {
            if(!(pl.Closed) || pl.NumberOfVertices<3 || pl.Area<=1e-6) throw new Exception("Pozitif alanlı kapalı polyline seçin.");
            int n = pl.NumberOfVertices;
            for(int i=0;i<n;i++) {
                if (Math.Abs(pl.GetBulgeAt(i))>1e-9) throw new Exception("Havza sınırı düz segmentlerden oluşmalı.");
                if (pl.GetPoint2dAt(i).GetDistanceTo(pl.GetPoint2dAt((i+1)%n))<1e-8) throw new Exception("Havza sınırında sıfır uzunluklu segment var.");
            }
            for(int i=0;i<n;i++) for(int j=i+1;j<n;j++) {
                // Adjacent segments, including the last and first, share a vertex by design and
                // are skipped.
                if (j==i+1 || (i==0 && j==n-1)) continue;
                Point2d a=pl.GetPoint2dAt(i), b=pl.GetPoint2dAt((i+1)%n), c=pl.GetPoint2dAt(j), d=pl.GetPoint2dAt((j+1)%n);
                if (Intersect(a,b,c,d)) throw new Exception("Havza sınırı kendini kesiyor/dokunuyor.");
            }
        }
        static double Cross(Point2d a, Point2d b, Point2d c) { return (b.X-a.X)*(c.Y-a.Y)-(b.Y-a.Y)*(c.X-a.X); }
        static bool Intersect(Point2d a, Point2d b, Point2d c, Point2d d)
        {
            double d1=Cross(a,b,c), d2=Cross(a,b,d), d3=Cross(c,d,a), d4=Cross(c,d,b);
            // Opposite orientation signs on both segments, with ≤ 0 counting a touch as a hit. The
            // bounding-box overlap handles the collinear case, where all signs are zero.
            return d1*d2<=0 && d3*d4<=0 && Math.Max(Math.Min(a.X,b.X),Math.Min(c.X,d.X))<=Math.Min(Math.Max(a.X,b.X),Math.Max(c.X,d.X))+1e-9 && Math.Max(Math.Min(a.Y,b.Y),Math.Min(c.Y,d.Y))<=Math.Min(Math.Max(a.Y,b.Y),Math.Max(c.Y,d.Y))+1e-9;
        }
        [CommandMethod("SBHAVZA")] public void Catchment()
        { if(!RequireLicense()) return; ObjectId id=Pick("Kapalı havza polyline seçin: ",typeof(Polyline)); if(id.IsNull) return; Run(new BasinEditor{id=id}.Edit); }
        [CommandMethod("SBATAMA")] public void Assign()
        { if(!RequireLicense()) return; ObjectId id=Pick("Boru atanacak havza sınırı: ",typeof(Polyline)); if(id.IsNull) return; Run(new BasinAssignment{id=id}.Assign); }

        static List<EdgeResult> Compute(Transaction t, Model m)
        {
            foreach(Basin b in m.Basins) ValidateBoundary((Polyline)t.GetObject(b.Id,OpenMode.ForRead));
            // When node keys are duplicated, the first node with each key is used.
            var nodes=m.Nodes.GroupBy(n=>n.Key).ToDictionary(g=>g.Key,g=>g.First());
            var edges=m.Pipes.Select(new EdgeInputBuilder{nodes=nodes}.Build).ToList();
            var results=ComputeMethod(t,m,edges,null);
            return results;
        }

        static DataTable Results(Model m, List<EdgeResult> results)
        {
            var table = new DataTable();
            foreach(var c in new[]{"Hat","Menba","Mansap","Uzunluk m","İç çap mm","Eğim %","Manning n","Yerel L/s","Menba L/s","Toplam L/s","Tam dolu L/s","y/D","Hız m/s","Durum"}) table.Columns.Add(c);
            foreach(var r in results) {
                // Slope % = 100 × invert drop / length; e.g. a 1 m drop over 50 m gives 2. An
                // empty warning becomes the default preliminary-result text.
                Pipe p=m.Pipes.First(x=>x.Key==r.Pipe.Id); table.Rows.Add(p.Route, m.Nodes.First(n=>n.Key==p.UpperNode).Name, m.Nodes.First(n=>n.Key==p.DownstreamNode).Name, S(p.Length), S(p.DiameterMm), S(100*(p.UpInvert-p.DownInvert)/p.Length), p.Roughness.ToString("0.0000"), S(r.LocalLs), S(r.UpstreamLs), S(r.TotalLs), S(r.Hydraulic.FullLs), S(r.Hydraulic.DepthRatio), S(r.Hydraulic.Velocity), string.IsNullOrEmpty(r.Hydraulic.Warning) ? "Ön hesap; kurum kontrolü yok" : r.Hydraulic.Warning);
            }
            return table;
        }
        static string S(double v) { return NetworkEngine.Finite(v)?v.ToString("0.###"):"—"; }
        static void Table(string title, DataTable data)
        {
            using(Form form=new Form(){Text=title,Width=1250,Height=600,StartPosition=FormStartPosition.CenterParent})
            {
                // The grid is read-only and bound to a snapshot, which is why the label asks for a
                // reopen after revisions.
                DataGridView grid=new DataGridView(){Dock=DockStyle.Fill,ReadOnly=true,AllowUserToAddRows=false,AllowUserToDeleteRows=false,AutoSizeColumnsMode=DataGridViewAutoSizeColumnsMode.AllCells,DataSource=data}; form.Controls.Add(grid);
                form.Controls.Add(new Label(){Dock=DockStyle.Top,Height=48,Text="Bu rapor açıldığı andaki veriyi gösterir; revizyondan sonra yeniden açın."}); ShowBrandedDialog(form);
            }
        }
        [CommandMethod("SBHESAP")] public void Calculate()
        {
            if(!RequireLicense()) return;
            // With automatic diameter growth on, diameters in the picked scope are proposed before
            // the calculation is marked and the live table opens.
            Run((t,b,m)=>{ if(DiameterSettings(t).AutoGrow && m.Pipes.Count>0) ProposeDiameters(t,b,m,PickScope(t,m)); });
            MarkCalculation();
            OpenLiveTable();
        }
    }
}
