using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using System.Collections.Generic;
using Gssoft.Gscad.DatabaseServices;
using Gssoft.Gscad.EditorInput;
using G = Gssoft.Gscad.Geometry;
namespace Sebeke {
 public partial class Plugin : Gssoft.Gscad.Runtime.IExtensionApplication {
  void PipeProfile(PromptEntityResult pick,Transaction t,BlockTableRecord b,Model m){
   var a=t.GetObject(pick.ObjectId,OpenMode.ForRead) as Line;var d=a==null?null:Data(a);if(d==null||d.Length!=3||d[0]!="L"||d[1]!="PIPE")throw new Exception("Plan yerine boykesit borusu seçilmeli.");
   var p=ResolvePipe(t,m,pick.ObjectId);if(p==null)throw new Exception("Profil kaynak borusu bulunamadı.");
   var same=m.Profiles.Where(x=>Data(x)[1]==p.Route).ToList();
   var candidates=new List<Tuple<DBPoint,List<Pipe>,double>>();
   foreach(var item in same){var chain=ProfilePipes(m,Data(item));if(!chain.Any(q=>q.Key==p.Key))continue;double start=0;foreach(var x in chain){if(x.Key==p.Key)break;start+=Length(m,x);}
    var xd=Data(item);double scale=xd.Length>4?Num(xd[4]):0.5;double score=Math.Abs(a.StartPoint.X-(item.Position.X+start*scale))+Math.Abs(a.StartPoint.Y-(item.Position.Y+36+(p.Za-Num(xd[2]))*Num(xd[3])));candidates.Add(Tuple.Create(item,chain,score));}
   var owner=candidates.OrderBy(q=>q.Item3).FirstOrDefault();if(owner==null)throw new Exception("Profil işareti bulunamadı.");
   var marker=owner.Item1;var chainToEdit=owner.Item2;var sd=Data(marker);double datum=Num(sd[2]),scaleY=Num(sd[3]),scaleX=sd.Length>4?Num(sd[4]):0.5;
   var origin=marker.Position;
   var keys=new PromptKeywordOptions("\nDüzenleme [Uc/Cizgi] <Uc>: ");keys.Keywords.Add("Uc");keys.Keywords.Add("Cizgi");keys.Keywords.Default="Uc";keys.AllowNone=true;
   var mode=Doc.Editor.GetKeywords(keys);if(mode.Status==PromptStatus.Cancel)return;
   var changes=new Dictionary<string,double[]>();var changed=new List<Pipe>();
   if(mode.StringResult!="Cizgi"){
    bool gripA=pick.PickedPoint.DistanceTo(a.StartPoint)<=pick.PickedPoint.DistanceTo(a.EndPoint);
    var second=Doc.Editor.GetPoint("\nYeni akar kotunun profil konumunu seçin (X sabit, Y kotu belirler): ");if(second.Status!=PromptStatus.OK)return;
    double newDatum=datum+(second.Value.Y-origin.Y-36)/scaleY;changes[p.Key]=new[]{gripA?newDatum:p.Za,gripA?p.Zb:newDatum};changed.Add(p);
   } else {
    var previewPoints=DrawProfilePath(m,chainToEdit,origin,scaleX,scaleY,datum);
    ProfileChanges(m,chainToEdit,origin,scaleX,scaleY,datum,previewPoints,changed,changes);
   }
   ApplyProfilePoints(t,m,changed,changes);
  }
  void BasinWaste(ObjectId id,Transaction t,BlockTableRecord b,Model m){
   var a=m.Basins.FirstOrDefault(x=>x.Id==id);if(a==null||a.Input.Kind!="Atiksu")throw new Exception("Önce atıksu havzası tanımlayın.");
   var old=Setting(t,"W:"+a.Input.Id);var d=old==null?new[]{"","0","150","0.8","2","0"}:Data(old);
   using(var f=new Fields("Nüfustan atıksu debisi")){
    var people=f.Number("Tasarım nüfusu",Num(d[1]),0,1e8,0);var use=f.Number("Tüketim (L/kişi/gün)",Num(d[2]),0,1e5,3);var ret=f.Number("Atıksuya dönüş oranı",Num(d[3]),0,1,4);var peak=f.Number("Pik katsayısı",Num(d[4]),1,100,4);var fixedq=f.Number("Toplam sızma (L/s)",Num(d[5]),0,1e5,4);
    f.Add("Yöntem",new Label(){Text="Q = N × tüketim × dönüş × pik / 86400 + sızma. Katsayılar kullanıcı girdisidir; kurum varsayımı değildir.",AutoSize=true});
    if(ShowBrandedDialog(f)!=DialogResult.OK)return;
    a.Input.DirectLs=DemandMethods.Waste((double)people.Value,(double)use.Value,(double)ret.Value,(double)peak.Value,(double)fixedq.Value);SaveBasin(t,a);
    StoreSetting(t,b,"W:"+a.Input.Id,F((double)people.Value),F((double)use.Value),F((double)ret.Value),F((double)peak.Value),F((double)fixedq.Value));
    Doc.Editor.WriteMessage("\nHavza debisi: "+S(a.Input.DirectLs)+" L/s");
   }
  }
  void ProfileBooks(PromptPointResult first,Transaction t,BlockTableRecord b,Model m){
   double h=Ask("Yatay ölçek paydası",1000),v=Ask("Düşey ölçek paydası",100),maxl=Ask("Bir profil parçasındaki en fazla güzergâh uzunluğu (m)",300);
   if(h<=0||v<=0||maxl<=0)throw new Exception("Ölçek ve uzunluk pozitif olmalı.");
   double y=first.Value.Y;foreach(var g in m.Pipes.GroupBy(p=>p.Route).OrderBy(g=>g.Key)){
    var ordered=Ordered(g.ToList());var sections=new List<List<Pipe>>();var cur=new List<Pipe>();double length=0;
    foreach(var p in ordered){double pl=Length(m,p);if(pl>maxl)throw new Exception("Tek boru pafta sınırından uzun; araya baca ekleyin: "+PipeTitle(m,p));
     if(cur.Count>0&&length+pl>maxl){sections.Add(cur);cur=new List<Pipe>();length=0;}cur.Add(p);length+=pl;}
    if(cur.Count>0)sections.Add(cur);int counter=0;
    foreach(var s in sections){var ids=s.SelectMany(p=>new[]{p.A,p.B}).Distinct();var nodes=ids.Select(k=>m.Nodes.First(n=>n.Key==k)).ToList();
     double datum=Math.Floor(s.Min(p=>Math.Min(p.Za,p.Zb)))-2;var o=new DBPoint(new G.Point3d(first.Value.X,y,0));Add(t,b,o,"SB_VERI");
     Put(o,"R",g.Key,F(datum),F(500/v),F(500/h),s.First().Key,s.Last().Key,(++counter).ToString());m.Profiles.Add(o);
     double height=60+(nodes.Max(n=>n.Ground)-datum)*500/v;y-=height+30;
    }
   }
   Doc.Editor.WriteMessage("\nProfil parçaları model alanına yerleştirildi. Ölçek tabanı 1/500; baskı için model pencerelerini seçin. Mevcut profiller korunur.");
  }
 }
}
