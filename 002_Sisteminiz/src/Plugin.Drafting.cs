/*
 * Draws and refreshes the plan and long-section annotations of a pipe network, and provides the
 * commands that report, export and adjust them. Distribution and Csv each read a Model inside a
 * transaction, run Compute, and send the results to a table or a semicolon-separated file.
 * RenderReference redraws nodes, pipes, drop hatches and profile markers. Every drawn item is
 * tagged through Put so that later passes and the label commands can find it by key. MoveLabel and
 * ProfileSettings change node offsets or profile settings, call Store, and then redraw through
 * RenderReference. The shared renderOwner is set before each item is drawn and is cleared when the
 * pass ends.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Windows.Forms;
using System.Web.Script.Serialization;
using Gssoft.Gscad.ApplicationServices;
using Gssoft.Gscad.Geometry;
using Gssoft.Gscad.Colors;
using Gssoft.Gscad.DatabaseServices;
using Gssoft.Gscad.EditorInput;
using Gssoft.Gscad.Runtime;
using Exception = System.Exception;

namespace Sebeke {
 public partial class Plugin:IExtensionApplication {
  /// <summary>
  /// Nodes are grouped by key and the first of each key is kept, so duplicate keys do not make
  /// ToDictionary throw. A failure in Compute is logged and its message is passed to the report,
  /// which is still built with a null result list. The rain flag is true whenever a RAIN setting
  /// exists, whatever its value.
  /// </summary>
  [CommandMethod("SBDAGILIM")] public void Distribution() { if(!RequireLicense()) return; try { using(Transaction t=Doc.Database.TransactionManager.StartTransaction()){ var m=Read(t,Doc.Database); if(m.Basins.Count==0) { Notice("Etkin sistem: "+SystemName(Active(t,Doc.Database))+". Bu sistemde havza bulunamadı. SBSISTEM ile kaynak sistemi kontrol edin; SBHAVZA ile havza tanımlayın. Ofset işlemi havzaları diğer sisteme kopyalamaz."); return;} var nodes=m.Nodes.GroupBy(n=>n.Key).ToDictionary(g=>g.Key,g=>g.First()); var edges=m.Pipes.Select(p=>new EdgeInput{Id=p.Key,From=p.A,To=p.B,Route=p.Route,UpInvert=p.Za,DownInvert=p.Zb,DiameterMm=p.Diameter,Length=p.Length,Roughness=p.Roughness}).ToList(); List<EdgeResult> r=null; var err=""; try{r=Compute(t,m);}catch(Exception failure){err=failure.Message; Log("Distribution",failure.ToString());} var table=DistributionReport.Build(m.Basins.Select(h=>h.Input).ToList(),edges,nodes.ToDictionary(n=>n.Key,n=>n.Value.Name),r,Setting(t,"RAIN")!=null,err); Table(SystemName(Active(t,Doc.Database))+" — Havza–boru atamaları ve dağılım",table); } }catch(Exception ex){Notice(ex.Message);} }
  /// <summary>
  /// Cancel at the keyword prompt ends the command, while pressing Enter takes the default Atiksu.
  /// The file has a fixed notice line, then a header row, then one row per table row, each cell
  /// quoted and joined with ';', written as UTF-8.
  /// </summary>
  [CommandMethod("SBCSV")] public void Csv() { if(!RequireLicense()) return; try { using(Transaction t=Doc.Database.TransactionManager.StartTransaction()){ var m=Read(t,Doc.Database); if(m.Basins.Count==0) throw new Exception("Havza ve debi ataması yok."); var pko=new PromptKeywordOptions("\nCetvel [Atiksu/Yagmur] <Atiksu>: ");pko.Keywords.Add("Atiksu");pko.Keywords.Add("Yagmur");pko.Keywords.Default="Atiksu";pko.AllowNone=true; var pkr=Doc.Editor.GetKeywords(pko); if(pkr.Status==PromptStatus.Cancel)return; var table=ReferenceResults(m,Compute(t,m),pkr.StringResult=="Yagmur"); using(var dlg=new SaveFileDialog{Filter="CSV hesap cetveli|*.csv",FileName="Sebeke-hesap.csv"}){ if(dlg.ShowDialog()!=DialogResult.OK)return; var lines=new List<string>{"\"ÖN HESAP — Kurum uygunluğu doğrulanmadı; sabit debi / Manning\""}; lines.Add(string.Join(";",table.Columns.Cast<DataColumn>().Select(c=>Quote(c.ColumnName)))); foreach(DataRow row in table.Rows)lines.Add(string.Join(";",row.ItemArray.Select(v=>Quote(Convert.ToString(v)))));File.WriteAllLines(dlg.FileName,lines,Encoding.UTF8);Doc.Editor.WriteMessage("\nCSV kaydedildi: "+dlg.FileName);}}}catch(Exception ex){Notice(ex.Message);} }
  /// <summary>
  /// Wraps the value in double quotes and doubles any inner quote, so a"b becomes "a""b".
  /// </summary>
  static string Quote(string v){return "\"" + v.Replace("\"", "\"\"") + "\"";}
  static string D2(double x) { return x.ToString("0.00",DraftCulture); }
  /// <summary>
  /// With whole set, midpoints round away from zero, so 12.5 gives "13" and -12.5 gives "-13";
  /// otherwise the caller's format is used.
  /// </summary>
  static string LabelNumber(double value,bool whole,string format) { return whole?Math.Round(value,0,MidpointRounding.AwayFromZero).ToString("0",DraftCulture):value.ToString(format,DraftCulture); }
  /// <summary>
  /// Slopes are shown as one-in-n: length 50 with drop 0.25 gives "1/200". A drop below 1e-10 gives
  /// YATAY, and a negative drop adds the TERS prefix while n uses the absolute drop.
  /// </summary>
  static string Reciprocal(double length,double drop,bool whole=false) { return Math.Abs(drop)<1e-10?"YATAY":(drop<0?"TERS 1/":"1/")+LabelNumber(length/Math.Abs(drop),whole,"0.##"); }
  static void ReferenceLayers(Transaction t,Database db) {
   var lt=(LayerTable)t.GetObject(db.LayerTableId,OpenMode.ForRead);
   var defs=new[]{"Boru","baca","cap","akar1","Egim","bacacirc","bacano","bacakapak","TurProfCizgi","TurProfZemin","TurProfBaca","TurProfBoru","TurProfTxt","TurProfOlcek","TurProfTablo"};
   // Line weights pair with defs by index, so both arrays must keep the same length and order.
   var weights=new[]{50,50,13,0,0,30,0,0,9,9,9,30,9,9,9};
   // Missing layers are added and existing ones are left as they are. Colour index 10 goes only to
   // index 0 (Boru). Indexes 1–7 and 11 (TurProfBoru) get 7, and all others get 1, so TurProfCizgi
   // at index 8 gets 1.
   for(int i=0;i<defs.Length;i++) if(!lt.Has(defs[i])){lt.UpgradeOpen();var rec=new LayerTableRecord{Name=defs[i],LineWeight=(LineWeight)weights[i]};rec.Color=Color.FromColorIndex(ColorMethod.ByAci,(short)(i==0?10:i<8||i==11?7:1));lt.Add(rec);t.AddNewlyCreatedDBObject(rec,true);} }
  /// <summary>
  /// When key has a stored offset in labelOffsets, that offset is added to the position, so manual
  /// moves survive a redraw. Keyed text is tagged with its final position and offset, and unkeyed
  /// text only gets the plain L tag.
  /// </summary>
  static DBText DraftText(Transaction t,BlockTableRecord b,string value,Point3d p,double h,string layer,double angle,string key=null) { Vector3d off; if(key==null || !labelOffsets.TryGetValue(key,out off))off=new Vector3d(0,0,0);layer=SeparateLabelLayer(t,layer,key);var txt=new DBText{TextString=value,Position=p+off,Height=h,Rotation=angle,WidthFactor=.8,TextStyleId=StableTextStyle(t)}; Add(t,b,txt,layer);if(key==null)Put(txt,"L");else Put(txt,"L","TEXT",key,F(txt.Position.X),F(txt.Position.Y),F(off.X),F(off.Y));return txt; }
  /// <summary>
  /// A line drawn for a pipe carries that pipe's handle in its tag, so it can be traced back to the
  /// pipe entity.
  /// </summary>
  static void DraftLine(Transaction t,BlockTableRecord b,Point3d a,Point3d z,string layer,Pipe pipe=null) { var l=new Line(a,z);Add(t,b,l,layer);if(pipe==null)Put(l,"L");else Put(l,"L","PIPE",pipe.Id.Handle.ToString()); }
  /// <summary>
  /// The finally block clears renderOwner even when drawing throws, so a failed pass leaves no item
  /// marked as being rendered.
  /// </summary>
  static void RenderReference(Transaction t,BlockTableRecord b,Model m) { try { RenderReferenceBody(t,b,m); DrawSystemCrossings(t,b,m); } finally { renderOwner=null; } }
  /// <summary>
  /// When the style institution is ISKI and renderingIski is not set, the whole pass goes to
  /// RenderIski. Otherwise sizes scale with Scale/500, so a 1:1000 style doubles text and circle
  /// sizes.
  /// </summary>
  static void RenderReferenceBody(Transaction t,BlockTableRecord b,Model m) { var style=DrawingStyle(t); if(style.Institution=="ISKI"&&!renderingIski){RenderIski(t,b,m,style);return;} var scale=style.Scale/500.0; var nodes=m.Nodes.GroupBy(n=>n.Key).ToDictionary(g=>g.Key,g=>g.First());
   // An offset exactly equal to (5,-0.8) is treated as the default, and the callout goes to
   // (1.7,-5.2) times the scale. Any other stored offset is used as is, without scaling.
   foreach(var n in m.Nodes) { if(!NeedsRender("N:"+n.Key)) continue; renderOwner="N:"+n.Key; var c=(Circle)t.GetObject(n.Id,OpenMode.ForWrite);c.Layer="baca";c.Center=n.P;c.Radius=.5;var callout=Math.Abs(n.LabelX-5)<1e-8&&Math.Abs(n.LabelY+.8)<1e-8?n.P+new Vector3d(1.7*scale,-5.2*scale,0):n.P+new Vector3d(n.LabelX,n.LabelY,0);var cir=new Circle(callout,Vector3d.ZAxis,2*scale);Add(t,b,cir,"bacacirc");Put(cir,"L","CALLOUT",n.Key,F(callout.X),F(callout.Y),F(n.P.X),F(n.P.Y));var angle=0.0;var normal=new Vector3d(-Math.Sin(angle),Math.Cos(angle),0);
    CenteredDraftText(t,b,n.Name,callout,scale,"bacano",angle,"N:"+n.Key,1.8*scale);
    CenteredDraftText(t,b,"("+D2(n.Ground)+")",callout+normal*(3*scale),scale,"bacakapak",angle,"G:"+n.Key,0); }
   foreach(var p in m.Pipes) { if(!NeedsRender("P:"+p.Key)) continue; renderOwner="P:"+p.Key; if(!nodes.ContainsKey(p.A)||!nodes.ContainsKey(p.B))continue;var a=nodes[p.A].P;var z=nodes[p.B].P;var l=(Line)t.GetObject(p.Id,OpenMode.ForWrite);l.StartPoint=a;l.EndPoint=z;l.Layer="Boru";
    // The text angle is folded into [-90°,90°] so labels never read upside down: a pipe pointing
    // at 135° is labelled at -45°. The normal is taken from this folded direction, so it always
    // points to the reading side.
    var len=a.DistanceTo(z);if(len<1e-8) continue;var u=(z-a)/len;double ang=Math.Atan2(u.Y,u.X);if(ang>Math.PI/2)ang-=Math.PI;if(ang<-Math.PI/2)ang+=Math.PI;var w=new Vector3d(Math.Cos(ang),Math.Sin(ang),0);var normal=new Vector3d(-w.Y,w.X,0);var mid=a+(z-a)*.5;
    CenteredDraftText(t,b,"Ø"+p.Diameter.ToString("0.#",DraftCulture)+p.Material,mid+normal*scale,scale,"cap",ang,"D:"+p.Key,0);
    // Length and slope labels sit 23% of the pipe length before and after the midpoint, on the
    // opposite side from the diameter label.
    CenteredDraftText(t,b,"L="+LabelNumber(len,style.WholeNumbers,"0.00"),mid-w*(len*.23)-normal*(1.1*scale),scale,"Egim",ang,"L:"+p.Key,0);
    CenteredDraftText(t,b,Reciprocal(len,p.Za-p.Zb,style.WholeNumbers),mid+w*(len*.23)-normal*(1.1*scale),scale,"Egim",ang,"S:"+p.Key,0);
    // Invert labels are set back from each end by 4.5 scaled units, or by 23% of the length on
    // short pipes.
    double inv=Math.Min(4.5*scale,len*.23);double clear=1.0*scale;
    AdaptiveInvert(t,b,D2(p.Za),a+u*inv+normal*clear,scale,"akar1",ang,"A:"+p.Key,Math.Max(.1,len*.35),normal);
    AdaptiveInvert(t,b,D2(p.Zb),z-u*inv+normal*clear,scale,"akar1",ang,"B:"+p.Key,Math.Max(.1,len*.35),normal);
    // Pipes of length 1 or less are hidden. Otherwise the line is trimmed 0.5 at each end, about
    // the node circle radius, and ends at the arrow base. On a 10-unit pipe at scale 1 the arrow
    // is 1.5 long and 1 wide.
    if(len<=1) { l.Visible=false; continue; } l.Visible=true;l.StartPoint=a+u*.5;var end=z-u*.5;var arrowBase=end-u*Math.Min(1.7*scale,len*.15);var side=new Vector3d(-u.Y,u.X,0)*Math.Min(.5*scale,len*.05);l.EndPoint=arrowBase;FlowTriangle(t,b,end,arrowBase+side,arrowBase-side,"Boru",p.Key,false); }
   // Drop hatches are drawn in a second node pass, after all pipes have been repositioned.
   foreach(var n in m.Nodes) { if(!NeedsRender("N:"+n.Key)) continue; renderOwner="N:"+n.Key; DropHatch(t,b,m,n); }
   foreach(var marker in m.Profiles) { if(!NeedsRender("R:"+marker.Handle)) continue; renderOwner="R:"+marker.Handle; RenderProfile(t,b,m,nodes,marker); }
  }
  static void RenderProfile(Transaction t,BlockTableRecord b,Model m,Dictionary<string,Node> nodes,DBPoint marker) {
   // The marker data holds the title, datum, vertical scale and an optional horizontal scale that
   // defaults to 0.5. With fewer than four fields nothing is drawn.
   AutoDatum(t,m,marker); var data=Data(marker); if(data.Length<4)return;double datum=Num(data[2]),vs=Num(data[3]),hs=data.Length>4?Num(data[4]):.5;var title=data[1];
   var origin=marker.Position;var key="R:"+marker.ObjectId.Handle+":";
   List<Pipe> route;
   // A route error, including a pipe whose end node is missing, is drawn as text at the marker
   // instead of a profile.
   try{route=ProfilePipes(m,data);if(route.Any(r=>!nodes.ContainsKey(r.A)||!nodes.ContainsKey(r.B)))throw new Exception("Eksik baca bağlantısı");}catch(Exception ex){DraftText(t,b,ex.Message,origin,1.3,"TurProfTxt",0,key+"ERROR");return;}
   if(route.Count==0)return;
   Func<double,double,Point3d> p=(x,y)=>origin+new Vector3d(x,y,0);
   // The table width is the total plan length of the route times hs.
   var width=route.Sum(r=>nodes[r.A].P.DistanceTo(nodes[r.B].P));var w=width*hs;
   // Ten row boundaries give nine bands, one for each label. Label i is centred between rows[i]
   // and rows[i+1].
   var rows=new[]{0.0,3,6,9,12,15,21,27,30,33};
   var labels=new[]{"KESİT VE TİPİ","EĞİMLER 1/a","BİRİKEN MESAFE","BACA ARA MESAFE","BACA DERİNLİĞİ","AKAR KOT","KAPAK ÜST KOTU","BACA NO","BACASINDAN GELEN KOL"};
   for(int r=0;r<rows.Length;r++)DraftLine(t,b,p(-30,rows[r]),p(w,rows[r]),"TurProfTablo",null);
   foreach(double x in new[]{-30,0,w})DraftLine(t,b,p(x,0),p(x,33),"TurProfTablo",null);
   for(int i=0;i<labels.Length;i++)DraftText(t,b,labels[i],p(-29,(rows[i]+rows[i+1])/2-.5),i==2?1:1.25,"TurProfTxt",0,key+"H"+i);
   DraftText(t,b,"BOYKESİT — "+title,p(-30,49),1.8,"TurProfTxt",0,key+"TITLE");
   DraftText(t,b,"Kıyas Kotu="+datum.ToString("0.000",DraftCulture),p(-30,34),1,"TurProfCizgi",0,key+"DATUM");
   DraftLine(t,b,p(-19,36),p(-9,36),"TurProfOlcek",null);DraftLine(t,b,p(-19,36),p(-19,46),"TurProfOlcek",null);
   // Scale captions are 500 divided by the factor: hs 0.5 gives 1:1000 and vs 5 gives 1:100.
   DraftText(t,b,"1:"+(500/hs).ToString("0.##",DraftCulture),p(-18,37),1,"TurProfTxt",0,key+"HS");DraftText(t,b,"1:"+(500/vs).ToString("0.##",DraftCulture),p(-20,37),1,"TurProfTxt",Math.PI/2,key+"VS");
   double station=0;
   for(int i=0;i<route.Count;i++) {
    var pipe=route[i];var a=nodes[pipe.A];var z=nodes[pipe.B];
    double dist=station*hs,end=(station+a.P.DistanceTo(z.P))*hs;
    // Levels map to y = 36 + (level − datum)·vs, so an invert of 102.5 with datum 100 and vs 5 is
    // drawn at y 48.5, above the table.
    var p1=p(dist,36+(pipe.Za-datum)*vs);var p2=p(end,36+(pipe.Zb-datum)*vs);
    // The second line is offset by the diameter in metres times vs, giving the pipe crown.
    DraftLine(t,b,p1,p2,"TurProfBoru",pipe);DraftLine(t,b,p1+new Vector3d(0,pipe.Diameter/1000*vs,0),p2+new Vector3d(0,pipe.Diameter/1000*vs,0),"TurProfBoru",pipe);
    DrawTerrainProfile(t,b,a,z,dist,hs,vs,datum,origin);
    double center=(dist+end)/2;double len=a.P.DistanceTo(z.P);
    DraftText(t,b,"Ø"+pipe.Diameter.ToString("0.#",DraftCulture)+pipe.Material,p(center-2,1),1,"TurProfTxt",0,key+"D"+pipe.Key);
    DraftText(t,b,Reciprocal(len,pipe.Za-pipe.Zb,DrawingStyle(t).WholeNumbers),p(center-2,4),1,"TurProfTxt",0,key+"S"+pipe.Key);
    DraftText(t,b,LabelNumber(len,DrawingStyle(t).WholeNumbers,"0.00"),p(center-2,10),1,"TurProfTxt",0,key+"L"+pipe.Key);
    // Each pipe draws its upstream node, and only the last pipe also draws its downstream node, so
    // interior nodes are drawn once.
    DrawProfileNode(t,b,m,route,a,dist,station,datum,vs,origin,key);
    if(i==route.Count-1)DrawProfileNode(t,b,m,route,z,end,station+len,datum,vs,origin,key);
    station+=len;
   } }
  static void DrawProfileNode(Transaction t,BlockTableRecord b,Model m,List<Pipe> route,Node n,double position,double station,double datum,double vs,Point3d origin,string key) {
   Func<double,double,Point3d> p=(x,y)=>origin+new Vector3d(position+x,y,0);
   // Collects every invert the route has at this node: Za where the node is a pipe's start and Zb
   // where it is its end. The levels are made distinct and sorted, and the lowest is used as the
   // shaft bottom.
   var levels=route.Where(r=>r.A==n.Key||r.B==n.Key).Select(r=>r.A==n.Key?r.Za:r.Zb).Distinct().OrderBy(v=>v).ToList();
   var invert=levels.Min();
   double ground=36+(n.Ground-datum)*vs,bottom=36+(invert-datum)*vs;
   // Draws the shaft as a 0.6-wide rectangle from the lowest invert up to the ground level.
   DraftLine(t,b,p(-.3,bottom),p(-.3,ground),"TurProfBaca",null);DraftLine(t,b,p(.3,bottom),p(.3,ground),"TurProfBaca",null);DraftLine(t,b,p(-.3,ground),p(.3,ground),"TurProfBaca",null);DraftLine(t,b,p(-.3,bottom),p(.3,bottom),"TurProfBaca",null);
   DraftLine(t,b,p(0,30),p(0,bottom),"TurProfCizgi",null);DraftText(t,b,n.Name,p(.3,28),1,"TurProfTxt",0,key+"N"+n.Key);
   DraftText(t,b,D2(n.Ground),p(-.3,21.5),1,"TurProfTxt",Math.PI/2,key+"G"+n.Key);
   // Each distinct invert is written vertically, 1.4 units apart.
   for(int i=0;i<levels.Count;i++)DraftText(t,b,D2(levels[i]),p(-.3+i*1.4,15.4),1,"TurProfTxt",Math.PI/2,key+"I"+n.Key+":"+i);
   DraftText(t,b,D2(n.Ground-invert),p(.3,13),1,"TurProfTxt",0,key+"DEP"+n.Key);
   DraftText(t,b,D2(station),p(.3,7),1,"TurProfTxt",0,key+"CHAIN"+n.Key);
   DraftLine(t,b,p(0,0),p(0,33),"TurProfTablo",null);
   // Branches are pipes touching this node that are not on the route and whose other end is a
   // known node. Their far node names are written 5 units apart in the top band.
   var conns=m.Pipes.Where(pp=>(pp.A==n.Key||pp.B==n.Key)&&!route.Contains(pp)&&m.Nodes.Any(q=>q.Key==(pp.A==n.Key?pp.B:pp.A))).ToList();
   if(conns.Count>0) { DraftText(t,b,D2(station),p(.3,7),1,"TurProfTxt",0,key+"STA"+n.Key);
    for(int i=0;i<conns.Count;i++) { var pipe=conns[i];
     DraftText(t,b,m.Nodes.First(q=>q.Key==(pipe.A==n.Key?pipe.B:pipe.A)).Name,p(.3+i*5,31),.85,"TurProfTxt",0,key+"BR"+pipe.Key); }
    }
   }
  [CommandMethod("SBETIKET")] public void MoveLabel() {
   if(!RequireLicense()) return;
   var entity=Doc.Editor.GetEntity("\nBaca gövdesini veya numara dairesini seçin: ");
   if(entity.Status!=PromptStatus.OK)return;
   Run((t,b,m)=>{
   var id=entity.ObjectId;Node node=null;
   // The picked entity is matched first as a node itself. Next it is checked as a reference of a
   // node block, where errors count as no match. Last it is checked as a callout circle tagged
   // with the node key.
   foreach(var n in m.Nodes){if(n.Id==id){node=n;break;}}
   if(node==null){
    node=m.Nodes.FirstOrDefault(n=>{try{using(var block=(BlockTableRecord)t.GetObject(n.Id,OpenMode.ForRead)){return block.GetBlockReferenceIds(true,false).Cast<ObjectId>().Contains(id);}}catch{return false;}});
    if(node==null){ string key=null;
     var tag=Data((Entity)t.GetObject(id,OpenMode.ForRead));if(tag.Length>=3&&tag[0]=="L"&&tag[1]=="CALLOUT")key=tag[2];
     node=m.Nodes.FirstOrDefault(n=>n.Key==key);
    }
   if(node==null)return;
   }
   var pick=Doc.Editor.GetPoint(new PromptPointOptions("\nTanzim edilen ölçü yerini gösterin: "){BasePoint=node.P,UseBasePoint=true});
   if(pick.Status!=PromptStatus.OK)return;
   var current=((Circle)t.GetObject(node.Id,OpenMode.ForRead)).Center;
   var p=pick.Value;
   double ratio=DrawingStyle(t).Scale/500.0;
   // v is the new offset from the node centre minus the stored label offset, which is the
   // displacement applied to the label texts and the callout.
   var v=new Vector3d(p.X-current.X-node.LabelX,p.Y-current.Y-node.LabelY,0);
   var c=(Circle)t.GetObject(node.Id,OpenMode.ForWrite);
   var old=c.Center;
   c.Center=p+new Vector3d(2*ratio,0,0);
   MoveAdjacentPipes(t,c,old,p);
   node.LabelX+=v.X;node.LabelY+=v.Y;
   // Only texts tagged with this node's N: or G: key are shifted by v.
   foreach(ObjectId textId in ((BlockTableRecord)t.GetObject(m.Drawing,OpenMode.ForWrite))) { DBText dt=t.GetObject(textId,OpenMode.ForWrite) as DBText; if(dt==null)continue;var data=Data(dt);if(data.Length>=5&&data[0]=="L"&&data[1]=="TEXT"&&(data[2]=="N:"+node.Key||data[2]=="G:"+node.Key))dt.Position+=v; }
   // Callout circles move by v and have their stored centre and anchor point rewritten in their
   // tags.
   foreach(ObjectId circleId in ((BlockTableRecord)t.GetObject(m.Drawing,OpenMode.ForWrite))) { Circle dc=t.GetObject(circleId,OpenMode.ForWrite) as Circle;if(dc==null)continue;var data=Data(dc);if(data.Length>=7&&data[0]=="L"&&data[1]=="CALLOUT"&&data[2]==node.Key){dc.Center=dc.Center+v;data[3]=F(dc.Center.X);data[4]=F(dc.Center.Y);data[5]=F(p.X);data[6]=F(p.Y);Put(dc,data);} }
   // The model is stored before redrawing, so the render reads the new label offsets.
   Store(t,Doc.Database,m);
   RenderReference(t,(BlockTableRecord)t.GetObject(m.Drawing,OpenMode.ForWrite),m);
   });
  }
  [CommandMethod("SBPROFILAYAR")] public void ProfileSettings() {
   if(!RequireLicense()) return;
   var id=Pick("Profilde bir boru seçin: ",typeof(Line));if(id.IsNull)return;
   Run((t,b,m)=>{
   var l=(Line)t.GetObject(id,OpenMode.ForRead);
   // The settings are attached at the lower-left corner of the picked line's extents.
   Point3d marker=l.GeometricExtents.MinPoint;
   var datum=Value(t,"Profil kıyas kotu","Z");if(datum==null)return;
   if(Math.Abs(datum.Value-Math.Round(datum.Value))>1e-9){Notice("Profil kotu tamsayi olmalidir.");return;}
   var vertical=Value(t,"Düşey ölçek 1:500 de","VS");if(vertical==null)return;double vs=vertical.Value;
   // 500/vs must be a whole number: vs 5 gives 1:100 and is accepted, while vs 3 gives 166.67 and
   // is rejected. The horizontal scale below follows the same rule.
   if(Math.Abs(500/vs-Math.Round(500/vs))>1e-9){Notice("Düşey ölçek tamsayı olmalıdır.");return;}
   var horizontal=Value(t,"Yatay ölçek 1:500 de","HS");if(horizontal==null)return;
   if(Math.Abs(500/horizontal.Value-Math.Round(500/horizontal.Value))>1e-9){Notice("Yatay ölçek tamsayı olmalıdır.");return;}
   var units=Doc.Editor.GetInteger(new PromptIntegerOptions("\nProfil koordinatları [Mm] <0>: "){LowerLimit=0,UpperLimit=1,DefaultValue=0,AllowNone=true});
   if(units.Status!=PromptStatus.OK && units.Status!=PromptStatus.None)return;
   var settings=new Dictionary<string,string>{{"DATUM",F(datum.Value)},{"VS",F(vs)},{"HS",F(horizontal.Value)}};
   // Pressing Enter or entering 0 stores Millimetre; only an explicit 1 stores Metre.
   settings["UNITS"]=units.Status==PromptStatus.OK&&units.Value==1?"Metre":"Millimetre";
   Tagged(marker,settings);Store(t,Doc.Database,m);
   RenderReference(t,(BlockTableRecord)t.GetObject(m.Drawing,OpenMode.ForWrite),m);
   });
  }
 }
}
