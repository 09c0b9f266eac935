/*
 * Connects node ground levels to a terrain surface built from selected drawing entities, and keeps
 * design criteria in the drawing. The source choice lives on a hidden DBPoint marker whose network
 * data starts with T, then span and step. The source handles sit either directly after those
 * values or, with the XRECORD_V1 flag, in an Xrecord of the marker's extension dictionary.
 * LoadTerrain rebuilds the surface from the handles, UpdateTerrain writes heights into nodes
 * marked GroundAuto, and the profile routine samples the same surface. Criteria are stored both on
 * a C marker and under an institution-scoped setting, and TestV4 checks the whole chain.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Gssoft.Gscad.ApplicationServices;
using Gssoft.Gscad.DatabaseServices;
using Gssoft.Gscad.EditorInput;
using Gssoft.Gscad.Geometry;
using Gssoft.Gscad.Runtime;
using Gssoft.Gscad.Colors;
using Exception = System.Exception;

namespace Sebeke
{
 public partial class Plugin : IExtensionApplication
 {
  /// <summary>
  /// Handles from index 3 go into the Xrecord as type-1 strings; the marker's XData keeps code,
  /// span and step plus the XRECORD_V1 flag that tells TerrainValues where to look.
  /// </summary>
  static void SaveTerrainValues(Transaction t,DBPoint marker,string[] values)
  {
   if(!marker.IsWriteEnabled)marker.UpgradeOpen();
   if(marker.ExtensionDictionary.IsNull)marker.CreateExtensionDictionary();
   DBDictionary dict=(DBDictionary)t.GetObject(marker.ExtensionDictionary,OpenMode.ForWrite);Xrecord record;
   if(dict.Contains("SB_TERRAIN_SOURCES"))record=(Xrecord)t.GetObject(dict.GetAt("SB_TERRAIN_SOURCES"),OpenMode.ForWrite);
   else{record=new Xrecord();dict.SetAt("SB_TERRAIN_SOURCES",record);t.AddNewlyCreatedDBObject(record,true);}
   using(var buffer=new ResultBuffer(values.Skip(3).Select(v=>new TypedValue(1,v)).ToArray()))record.Data=buffer;
   Put(marker,new[]{values[0],values[1],values[2],"XRECORD_V1"});
  }
  static TerrainSurface LoadTerrain(Transaction t)
  {
   // Setting only matches a first value of exactly T, so a marker switched to T_OFF yields null
   // and no terrain. terrainStep is set as a side effect for the profile sampler.
   terrainError="";var marker=Setting(t,"T");if(marker==null)return null;
   string[] values=TerrainValues(t,marker);terrainStep=Num(values[2]);
   var ids=new List<ObjectId>();
   foreach(string handle in values.Skip(3)){
    // Handles are stored as hexadecimal text; any unparseable, missing or erased handle throws a
    // message naming it.
    try{var id=Doc.Database.GetObjectId(false,new Handle(long.Parse(handle,System.Globalization.NumberStyles.HexNumber)),0);
     if(id.IsNull||id.IsErased)throw new Exception();ids.Add(id);
    }catch{throw new Exception("Arazi kaynak nesnesi silinmiş veya bulunamıyor: "+handle+". SBARAZI ile yeniden bağlayın.");}}
   return BuildTerrain(t,ids,Num(values[1]),terrainStep);
  }
  static void UpdateTerrain(Transaction t,Model m)
  {
   activeTerrain=null;
   // Cancellation propagates; any other load failure is kept in terrainError and the node loop
   // still runs, so each automatic node records why it has no terrain height.
   try{activeTerrain=LoadTerrain(t);}catch(OperationCanceledException){throw;}
   catch(Exception ex){terrainError=ex.Message;Log("Terrain",ex.ToString());}
   foreach(Node n in m.Nodes.Where(n=>n.GroundAuto)){
    double z;string status;
    // When Height returns false the node keeps its previous Ground and only the status changes.
    try{if(activeTerrain==null)status=string.IsNullOrEmpty(terrainError)?"Arazi bağlantısı yok":terrainError;
     else if(activeTerrain.Height(n.P.X,n.P.Y,out z)){n.Ground=z;status="Arazi";}
     else status="Arazi kaynağı dışında / üçgen aralığı sınırı aşıldı";}
    catch(Exception ex){status=ex.Message;}
    n.GroundStatus=status;SaveNode(t,n);
   }
  }
  /// <summary>
  /// Returns true only when OK is pressed; allowed=false disables OK, leaving cancel as the only
  /// choice.
  /// </summary>
  static bool Preview(string title,DataTable table,string note,bool allowed=true)
  {
   using(var f=new Form{Text=title,Width=1100,Height=620,StartPosition=FormStartPosition.CenterParent}){
    var grid=new DataGridView{Dock=DockStyle.Fill,DataSource=table,ReadOnly=true,AllowUserToAddRows=false,AutoSizeColumnsMode=DataGridViewAutoSizeColumnsMode.AllCells};
    var lab=new Label{Text=note,Dock=DockStyle.Top,Height=64};
    var panel=new FlowLayoutPanel{Dock=DockStyle.Bottom,Height=50,FlowDirection=FlowDirection.RightToLeft};
    var cancel=new Button{Text="Vazgeç",DialogResult=DialogResult.Cancel,Width=110};
    var ok=new Button{Text="Değişiklikleri uygula",DialogResult=DialogResult.OK,Width=180,Enabled=allowed};
    panel.Controls.Add(cancel);panel.Controls.Add(ok);f.Controls.Add(grid);f.Controls.Add(lab);f.Controls.Add(panel);f.CancelButton=cancel;
    return ShowBrandedDialog(f)==DialogResult.OK;
   }
  }
  [CommandMethod("SBARAZI")]public void Terrain()
  {
   if(!RequireLicense())return;
   try{
    double span=100,step=10;using(var f=new Fields("Arazi kaynağı seçenekleri")){
     var spanInput=f.Number("En büyük üçgen kenarı (m)",100,.1,100000,1);
     var stepInput=f.Number("Polyline örnek aralığı (m)",10,.1,10000,1);
     f.Add("Kaynak kotu",new Label{Text="Z koordinatları gerçek kot olmalı. Nokta/polyline için TIN üretilir; dışına kot verilmez.",AutoSize=true});
     if(ShowBrandedDialog(f)!=DialogResult.OK)return;span=(double)spanInput.Value;step=(double)stepInput.Value;}
    var pr=Doc.Editor.GetSelection(new PromptSelectionOptions{MessageForAdding="\nArazi noktaları / kotlu polylineler VEYA 3DFACE yüzeylerini seçin: "});
    if(pr.Status!=PromptStatus.OK)return;var ids=pr.Value.GetObjectIds();
    // Reuses the T marker when present, otherwise adds a hidden one on SB_VERI; the stored list is
    // T, span, step, then each selected handle.
    Run((t,sp,m)=>{DBPoint marker=Setting(t,"T");if(marker==null){marker=new DBPoint(Point3d.Origin){Visible=false};Add(t,sp,marker,"SB_VERI");}SaveTerrainValues(t,marker,new[]{"T",F(span),F(step)}.Concat(ids.Select(i=>i.Handle.ToString())).ToArray());
     activeTerrain=BuildTerrain(t,ids,span,step);
     // Every node becomes automatic, including those outside the surface, which keep their old
     // Ground and are counted as bad.
     int ok=0,bad=0;foreach(Node n in m.Nodes){n.GroundAuto=true;double z;bool good=activeTerrain.Height(n.P.X,n.P.Y,out z);if(good){n.Ground=z;ok++;}else bad++;n.GroundStatus=good?"Arazi":"Yüzey dışında";SaveNode(t,n);}
     Doc.Editor.WriteMessage("\nArazi aktarıldı: "+ok+" nokta güncellendi, "+bad+" nokta yüzey dışında.");});
   }catch(Exception ex){Notice(ex.Message);}
  }
  [CommandMethod("SBARAZIKES")]public void TerrainOff()
  {
   if(!RequireLicense())return;
   // Replacing the data with T_OFF hides the marker from Setting(t,"T"), so later loads find no
   // terrain; nodes keep their last ground levels as manual values.
   Run((t,sp,m)=>{var marker=Setting(t,"T");if(marker!=null)Put(marker,new[]{"T_OFF"});
    foreach(Node n in m.Nodes){n.GroundAuto=false;n.GroundStatus="Manuel (araziden alınan son kot)";SaveNode(t,n);}
    Doc.Editor.WriteMessage("\nArazi bağlantısı kaldırıldı; son kapak kotları korundu.");});
  }
  static void DrawTerrainProfile(Transaction t,BlockTableRecord b,Node start,Node end,double offsetX,double hs,double vs,double datum,Point3d origin)
  {
   // A terrain that failed to load draws no ground line; with no terrain at all, a straight line
   // joins the two node ground levels.
   if(activeTerrain==null&&!string.IsNullOrEmpty(terrainError))return;
   if(activeTerrain==null){DraftLine(t,b,origin+new Vector3d(offsetX,36+(start.Ground-datum)*vs,0),origin+new Vector3d(offsetX+start.P.DistanceTo(end.P)*hs,36+(end.Ground-datum)*vs,0),"TurProfZemin",null);return;}
   // Samples are spaced at most min(step,5) m apart and capped at 2000; e.g. 47 m with step 10
   // gives ceil(47/5)=10 intervals and 11 points.
   double total=start.P.DistanceTo(end.P);int samples=Math.Min(2000,Math.Max(1,(int)Math.Ceiling(total/Math.Min(terrainStep,5))));
   Point3d? prev=null;for(int i=0;i<=samples;i++){double fraction=(double)i/samples;Point3d pt=start.P+(end.P-start.P)*fraction;double height;bool ok=false;try{ok=activeTerrain.Height(pt.X,pt.Y,out height);}catch{height=0;}
    // A point outside the surface resets prev, leaving a gap instead of bridging across it.
    if(!ok){prev=null;continue;}Point3d plotted=origin+new Vector3d(offsetX+total*fraction*hs,36+(height-datum)*vs,0);
    if(prev!=null)DraftLine(t,b,prev.Value,plotted,"TurProfZemin",null);prev=plotted;}
  }
  [CommandMethod("SBTESTV4")]public void TestV4()
  {
   // Runs TestV3 first, which runs TestV2, so this test works on the drawing those tests leave.
   if(!RequireLicense())return;TestV3();var results=new List<string>();
   string folder=Path.GetDirectoryName(typeof(Plugin).Assembly.Location);
   try{
    using(var t=Doc.Database.TransactionManager.StartTransaction()){
     Setup(t,Doc.Database);var sp=Space(t,Doc.Database);var m=Read(t,Doc.Database);var ids=new List<ObjectId>();
     // Four corner points lie on the plane Z = 102 - 0.02x + 0.01y, so every node inside them must
     // get exactly that height; e.g. (50,20) gives 101.2.
     var corners=new[]{new[]{-10.0,-10.0},new[]{110.0,-10.0},new[]{110.0,60.0},new[]{-10.0,60.0}};
     foreach(var corner in corners){var point=new DBPoint(new Point3d(corner[0],corner[1],102-.02*corner[0]+.01*corner[1]));ids.Add(Add(t,sp,point,"SB_VERI"));}
     var marker=new DBPoint(Point3d.Origin);Add(t,sp,marker,"SB_VERI");marker.Visible=false;
     // The marker is written in the inline form, with handles directly after T, 200 and 5 and no
     // XRECORD_V1 flag.
     var data=new List<string>{"T","200","5"};data.AddRange(ids.Select(id=>id.Handle.ToString()));Put(marker,data.ToArray());
     foreach(Node n in m.Nodes){n.GroundAuto=true;SaveNode(t,n);}
     SaveCriteria(t,sp,new DesignCriteria());t.Commit();}
    Refresh(Doc);
    using(var t=Doc.Database.TransactionManager.StartTransaction()){
     var m=Read(t,Doc.Database);AssertTest(m.Nodes.All(n=>n.GroundStatus=="Arazi"&&Math.Abs(n.Ground-(102-.02*n.P.X+.01*n.P.Y))<1e-8),"TIN kotları tüm bacalara doğru aktarıldı",results);
     AssertTest(m.Pipes.Any(p=>p.LockA&&p.Za==100),"Arazi aktarımı kilitli boru kotunu değiştirmedi",results);
     // Moving B-03 to (200,0) places it outside the corner x range of -10 to 110, so its ground
     // must stay at 100 and be flagged.
     var outside=m.Nodes.First(n=>n.Name=="B-03");((Circle)t.GetObject(outside.Id,OpenMode.ForWrite)).Center=new Point3d(200,0,0);t.Commit();}
    Refresh(Doc);
    using(var t=Doc.Database.TransactionManager.StartTransaction()){
     var m=Read(t,Doc.Database);var outside=m.Nodes.First(n=>n.Name=="B-03");
     AssertTest(outside.GroundStatus!="Arazi"&&Math.Abs(outside.Ground-100)<1e-8,"Yüzey dışına taşınan baca eski kotu korur ve geçersiz işaretlenir",results);
     AssertTest(Audit(t,m,Criteria(t)).Any(i=>i.Message.Contains("Arazi kaynağı dışında")),"Yüzey dışındaki baca hata listesinde bulunur",results);
     ((Circle)t.GetObject(outside.Id,OpenMode.ForWrite)).Center=new Point3d(100,0,0);t.Commit();}
    Refresh(Doc);
    using(var t=Doc.Database.TransactionManager.StartTransaction()){
     var m=Read(t,Doc.Database);var criteria=Criteria(t);var before=m.Pipes.Where(p=>p.LockA).ToDictionary(p=>p.Key,p=>p.Za);
     var designed=ElevationDesigner.Propose(DesignInput(m),criteria);
     foreach(var p in m.Pipes){var row=designed.First(d=>d.Key==p.Key);p.Za=row.Za;p.Zb=row.Zb;SavePipe(t,p);}
     AssertTest(m.Pipes.Where(p=>p.LockA).All(p=>before[p.Key]==p.Za),"CAD tasarım uygulaması kilitli uçları korur",results);
     var issues=Audit(t,m,criteria);AssertTest(!issues.Any(i=>i.Message.Contains("Eğim sınır")||i.Message.Contains("örtüsü yetersiz")||i.Message.Contains("kot eşiği")),"Tasarım eğim örtü ve birleşim kontrollerini sağlar",results);
     // Node invert is the lowest pipe end level at the node minus half that pipe's diameter; e.g.
     // ends 99.5 with D 0.3 and 99.4 with D 0.2 give min(99.35, 99.3) = 99.3.
     foreach(var n in m.Nodes){n.Invert=m.Pipes.Where(p=>p.A==n.Key||p.B==n.Key).Select(p=>(p.A==n.Key?p.Za:p.Zb)-p.Diameter/2).Min();SaveNode(t,n);}
     t.Commit();}
    Refresh(Doc);
    using(var t=Doc.Database.TransactionManager.StartTransaction()){
     // Raising every source point by 1 m shifts the plane to 103 - 0.02x + 0.01y, which the next
     // read must show in all node ground levels.
     DBPoint sourceMarker=Setting(t,"T");foreach(string handle in Data(sourceMarker).Skip(3)){ObjectId id=Doc.Database.GetObjectId(false,new Handle(long.Parse(handle,System.Globalization.NumberStyles.HexNumber)),0);var pt=(DBPoint)t.GetObject(id,OpenMode.ForWrite);pt.Position+=Vector3d.ZAxis;}t.Commit();}
    Refresh(Doc);
    using(var t=Doc.Database.TransactionManager.StartTransaction()){
     var m=Read(t,Doc.Database);
     AssertTest(m.Nodes.All(n=>Math.Abs(n.Ground-(103-.02*n.P.X+.01*n.P.Y))<1e-8),"Kaynak noktası revizyonu kapak kotlarını güncelledi",results);
     // More profile ground lines than pipes shows that the profile was sampled between nodes.
     AssertTest(Space(t,Doc.Database).Cast<ObjectId>().Select(id=>t.GetObject(id,OpenMode.ForRead)).OfType<Line>().Count(l=>BaseLayer(l.Layer)=="TurProfZemin")>m.Pipes.Count,"Profil arazisi ara noktalardan örneklendi",results);
     ZoomIssue(m.Nodes[0].Id);AssertTest(Doc.Editor.SelectImplied().Value.GetObjectIds().Contains(m.Nodes[0].Id),"Hata listesi nesneye yakınlaştırma ve seçim",results);
    }
    string savepath=Path.Combine(folder,"Ornek-v09.dwg");
    Doc.Database.SaveAs(savepath,DwgVersion.Newest);
    // The saved file is read into a separate side database to check that the terrain links and
    // criteria survive a DWG round trip.
    using(var db=new Database(false,true)){
     db.ReadDwgFile(savepath,FileOpenMode.OpenForReadAndAllShare,true,"");db.CloseInput(true);
     using(var t=db.TransactionManager.StartTransaction()){
      var m=Read(t,db);AssertTest(m.Nodes.All(n=>n.GroundAuto&&n.GroundStatus=="Arazi"),"Arazi bağları DWG yeniden okumada korundu",results);
      AssertTest(Space(t,db).Cast<ObjectId>().Select(id=>(Entity)t.GetObject(id,OpenMode.ForRead)).Any(e=>e!=null&&Data(e)!=null&&Data(e)[0]=="C"),"Tasarım kriterleri DWG içinde saklandı",results);
     }
    }
   }catch(Exception ex){results.Add("FAIL: "+ex);}
   File.WriteAllLines(Path.Combine(folder,"tasarim-cad-test-v09.txt"),results,Encoding.UTF8);Doc.Editor.WriteMessage("\n"+string.Join("\n",results));Doc.SendStringToExecute("_.ZOOM _E ",true,false,false);
  }
  static DesignCriteria Criteria(Transaction t)
  {
   string institution=DrawingStyle(t).Institution;
   // Looks for the institution-scoped C: setting first; only ILBANK falls back to the plain C
   // marker, and with neither the defaults are used.
   DBPoint marker=Setting(t,"C:"+institution)??(institution=="ILBANK"?Setting(t,"C"):null);if(marker==null)return new DesignCriteria();
   string[] values=Data(marker);
   // Index 0 is the code, so the nine criteria start at index 1, in the order SaveCriteria writes
   // them.
   return new DesignCriteria{MinSlope=Num(values[1]),MaxSlope=Num(values[2]),MinCover=Num(values[3]),MaxDepth=Num(values[4]),Wall=Num(values[5]),
    MinVelocity=Num(values[6]),MaxVelocity=Num(values[7]),MaxFill=Num(values[8]),SampleStep=Num(values[9])};
  }
  static void SaveCriteria(Transaction t,BlockTableRecord b,DesignCriteria criteria)
  {
   var marker=Setting(t,"C");
   if(marker==null){marker=new DBPoint(Point3d.Origin);Add(t,b,marker,"SB_VERI");marker.Visible=false;}
   Put(marker,new[]{"C",F(criteria.MinSlope),F(criteria.MaxSlope),F(criteria.MinCover),
    F(criteria.MaxDepth),F(criteria.Wall),F(criteria.MinVelocity),F(criteria.MaxVelocity),F(criteria.MaxFill),F(criteria.SampleStep)});
   // The same nine values are also stored under the current institution's key, which Criteria
   // reads first.
   StoreSetting(t,b,"C:"+DrawingStyle(t).Institution,new[]{F(criteria.MinSlope),F(criteria.MaxSlope),F(criteria.MinCover),
    F(criteria.MaxDepth),F(criteria.Wall),F(criteria.MinVelocity),F(criteria.MaxVelocity),F(criteria.MaxFill),F(criteria.SampleStep)});
  }
 }
}
