/*
 * Edits and builds profile data kept on marker points whose fields are "R", route, datum, vertical
 * scale and horizontal scale. PipeProfile finds the marker a picked profile pipe was drawn from,
 * turns one picked height or a whole chain edit into new invert pairs keyed by pipe, and passes
 * them to ApplyProfilePoints. BasinWaste sets a wastewater basin's flow from population inputs and
 * stores those inputs. ProfileBooks cuts each route into length-limited sections and stacks one
 * marker per section downward.
 */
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
  /// <summary>
  /// The owner is the route profile containing the pipe whose expected spot is nearest the line's
  /// start: X = marker X + (chain length before the pipe) × horizontal scale, Y = marker Y + 36 +
  /// (Za − datum) × vertical scale. With a marker at (100, 200), 50 m before, scale 0.5, datum 10,
  /// scale 5 and Za 12, that spot is (125, 246). The score adds the X and Y distances.
  /// </summary>
  void PipeProfile(PromptEntityResult pick,Transaction t,BlockTableRecord b,Model m){
   // Only a Line whose data has exactly three fields starting "L", "PIPE" qualifies; anything else
   // throws.
   var line=t.GetObject(pick.ObjectId,OpenMode.ForRead) as Line;var data=line==null?null:Data(line);if(data==null||data.Length!=3||data[0]!="L"||data[1]!="PIPE")throw new Exception("Plan yerine boykesit borusu seçilmeli.");
   var p=ResolvePipe(t,m,pick.ObjectId);if(p==null)throw new Exception("Profil kaynak borusu bulunamadı.");
   var routeProfiles=m.Profiles.Where(x=>Data(x)[1]==p.Route).ToList();
   var candidates=new List<Tuple<DBPoint,List<Pipe>,double>>();
   // Profiles whose chain lacks the pipe are skipped; lengths are summed up to, not including, the
   // picked pipe.
   foreach(var item in routeProfiles){var chain=ProfilePipes(m,Data(item));if(!chain.Any(q=>q.Key==p.Key))continue;double start=0;foreach(var pipe in chain){if(pipe.Key==p.Key)break;start+=Length(m,pipe);}
    var xd=Data(item);double scale=xd.Length>4?Num(xd[4]):0.5;double score=Math.Abs(line.StartPoint.X-(item.Position.X+start*scale))+Math.Abs(line.StartPoint.Y-(item.Position.Y+36+(p.Za-Num(xd[2]))*Num(xd[3])));candidates.Add(Tuple.Create(item,chain,score));}
   var owner=candidates.OrderBy(q=>q.Item3).FirstOrDefault();if(owner==null)throw new Exception("Profil işareti bulunamadı.");
   var marker=owner.Item1;var chainToEdit=owner.Item2;var markerData=Data(marker);double datum=Num(markerData[2]),scaleY=Num(markerData[3]),scaleX=markerData.Length>4?Num(markerData[4]):0.5;
   var origin=marker.Position;
   var options=new PromptKeywordOptions("\nDüzenleme [Uc/Cizgi] <Uc>: ");options.Keywords.Add("Uc");options.Keywords.Add("Cizgi");options.Keywords.Default="Uc";options.AllowNone=true;
   var mode=Doc.Editor.GetKeywords(options);if(mode.Status==PromptStatus.Cancel)return;
   var changes=new Dictionary<string,double[]>();var changed=new List<Pipe>();
   // Any answer but "Cizgi", an empty one included, edits a single end.
   if(mode.StringResult!="Cizgi"){
    // The end nearer the click is edited; a tie picks the start end.
    bool gripA=pick.PickedPoint.DistanceTo(line.StartPoint)<=pick.PickedPoint.DistanceTo(line.EndPoint);
    var second=Doc.Editor.GetPoint("\nYeni akar kotunun profil konumunu seçin (X sabit, Y kotu belirler): ");if(second.Status!=PromptStatus.OK)return;
    // Reverses the drawing formula: datum 10, scale 5, marker Y 200 and picked Y 256 give 10 + 20
    // / 5 = 14. The other end keeps its invert.
    double newDatum=datum+(second.Value.Y-origin.Y-36)/scaleY;changes[p.Key]=new[]{gripA?newDatum:p.Za,gripA?p.Zb:newDatum};changed.Add(p);
   } else {
    var previewPoints=DrawProfilePath(m,chainToEdit,origin,scaleX,scaleY,datum);
    ProfileChanges(m,chainToEdit,origin,scaleX,scaleY,datum,previewPoints,changed,changes);
   }
   ApplyProfilePoints(t,m,changed,changes);
  }
  void BasinWaste(ObjectId id,Transaction t,BlockTableRecord b,Model m){
   var basin=m.Basins.FirstOrDefault(x=>x.Id==id);if(basin==null||basin.Input.Kind!="Atiksu")throw new Exception("Önce atıksu havzası tanımlayın.");
   // Stored inputs sit at indexes 1–5; without a stored setting the dialog opens at 0, 150, 0.8, 2
   // and 0.
   var old=Setting(t,"W:"+basin.Input.Id);var stored=old==null?new[]{"","0","150","0.8","2","0"}:Data(old);
   using(var f=new Fields("Nüfustan atıksu debisi")){
    var people=f.Number("Tasarım nüfusu",Num(stored[1]),0,1e8,0);var consumption=f.Number("Tüketim (L/kişi/gün)",Num(stored[2]),0,1e5,3);var returnRatio=f.Number("Atıksuya dönüş oranı",Num(stored[3]),0,1,4);var peak=f.Number("Pik katsayısı",Num(stored[4]),1,100,4);var infiltration=f.Number("Toplam sızma (L/s)",Num(stored[5]),0,1e5,4);
    f.Add("Yöntem",new Label(){Text="Q = N × tüketim × dönüş × pik / 86400 + sızma. Katsayılar kullanıcı girdisidir; kurum varsayımı değildir.",AutoSize=true});
    if(ShowBrandedDialog(f)!=DialogResult.OK)return;
    basin.Input.DirectLs=DemandMethods.Waste((double)people.Value,(double)consumption.Value,(double)returnRatio.Value,(double)peak.Value,(double)infiltration.Value);SaveBasin(t,basin);
    StoreSetting(t,b,"W:"+basin.Input.Id,F((double)people.Value),F((double)consumption.Value),F((double)returnRatio.Value),F((double)peak.Value),F((double)infiltration.Value));
    Doc.Editor.WriteMessage("\nHavza debisi: "+S(basin.Input.DirectLs)+" L/s");
   }
  }
  void ProfileBooks(PromptPointResult first,Transaction t,BlockTableRecord b,Model m){
   double horizontal=Ask("Yatay ölçek paydası",1000),vertical=Ask("Düşey ölçek paydası",100),maxLength=Ask("Bir profil parçasındaki en fazla güzergâh uzunluğu (m)",300);
   if(horizontal<=0||vertical<=0||maxLength<=0)throw new Exception("Ölçek ve uzunluk pozitif olmalı.");
   double y=first.Value.Y;foreach(var route in m.Pipes.GroupBy(p=>p.Route).OrderBy(g=>g.Key)){
    var ordered=Ordered(route.ToList());var sections=new List<List<Pipe>>();var current=new List<Pipe>();double length=0;
    foreach(var p in ordered){double pipeLength=Length(m,p);if(pipeLength>maxLength)throw new Exception("Tek boru pafta sınırından uzun; araya baca ekleyin: "+PipeTitle(m,p));
     // A section closes when the next pipe would pass the limit: with 300 m, pipes of 120, 150 and
     // 80 m give [120, 150] and [80].
     if(current.Count>0&&length+pipeLength>maxLength){sections.Add(current);current=new List<Pipe>();length=0;}current.Add(p);length+=pipeLength;}
    if(current.Count>0)sections.Add(current);int counter=0;
    foreach(var section in sections){var ids=section.SelectMany(p=>new[]{p.A,p.B}).Distinct();var nodes=ids.Select(k=>m.Nodes.First(n=>n.Key==k)).ToList();
     // Datum is the lowest invert rounded down minus 2: 12.7 gives 10.
     double datum=Math.Floor(section.Min(p=>Math.Min(p.Za,p.Zb)))-2;var marker=new DBPoint(new G.Point3d(first.Value.X,y,0));Add(t,b,marker,"SB_VERI");
     Put(marker,"R",route.Key,F(datum),F(500/vertical),F(500/horizontal),section.First().Key,section.Last().Key,(++counter).ToString());m.Profiles.Add(marker);
     // With ground 20, datum 10 and 1/100 (factor 5), height is 60 + 50 = 110 and y drops 140; y
     // carries on across routes.
     double height=60+(nodes.Max(n=>n.Ground)-datum)*500/vertical;y-=height+30;
    }
   }
   Doc.Editor.WriteMessage("\nProfil parçaları model alanına yerleştirildi. Ölçek tabanı 1/500; baskı için model pencerelerini seçin. Mevcut profiller korunur.");
  }
 }
}
