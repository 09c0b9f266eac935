/*
 * Draws one node's column on a longitudinal profile, stores per-institution design rules and
 * audits a model against them, and runs an undo/redo self-test. Rules are saved under "RULE:" plus
 * the drawing style's institution: SBKURUM writes them and InstitutionAudit reads them back by
 * index. The test commands chain through SendStringToExecute: SBTESTATOMIK edits a pipe, then UNDO
 * runs before SBTESTUNDO, and REDO runs before SBTESTREDO. The commands share undoPipe,
 * undoMaterial and undoLog across these separate command calls.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.IO.Compression;
using System.Web.Script.Serialization;
using Gssoft.Gscad.ApplicationServices;
using Gssoft.Gscad.Colors;
using Gssoft.Gscad.DatabaseServices;
using Gssoft.Gscad.EditorInput;
using Gssoft.Gscad.Geometry;
using Gssoft.Gscad.Runtime;
using Gssoft.Gscad.Windows;
using System.Text;
namespace Sebeke
{
 public partial class Plugin : IExtensionApplication
 {
  static void DrawIskiProfileNode(Transaction t,BlockTableRecord b,Model m,List<Pipe> route,Node n,double nodeX,double datum,double vs,Point3d origin,string layer,string key)
  {
   // Maps profile-local coordinates to drawing points, shifted horizontally by this node's
   // station.
   Func<double,double,Point3d> P=(x,y)=>new Point3d(origin.X+nodeX+x,origin.Y+y,origin.Z);
   // Collects distinct positive water levels of pipes ending at this node, in ascending order; Min
   // below needs at least one such pipe or it throws.
   var waterLevels=route.Where(p=>p.End==n.Key&&p.WaterLevel>0).Select(p=>p.WaterLevel).Distinct().OrderBy(v=>v).ToList();
   // Elevations become heights as 36 + (elevation - datum) * vs; for example, datum 100, vs 10 and
   // ground 102.5 give groundY 61.
   double top=36+(waterLevels.Min()-datum)*vs,groundY=36+(n.Ground-datum)*vs;
   DraftLine(t,b,P(0,31),P(0,groundY),layer);
   // Outlines the node as a 0.6-wide column from the lowest water level up to ground, closed by a
   // cap line at ground.
   DraftLine(t,b,P(-.3,top),P(-.3,groundY),layer);DraftLine(t,b,P(.3,top),P(.3,groundY),layer);DraftLine(t,b,P(-.3,groundY),P(.3,groundY),layer);
   DraftText(t,b,n.Name,P(.3,25),1,layer,0,key+"N"+n.Key);DraftText(t,b,D2(n.Ground),P(.3,15),1,layer,Math.PI/2,key+"G"+n.Key);
   // Each water level gets its own rotated label, stepped 1.5 units right, so several incoming
   // levels don't overlap.
   for(int i=0;i<waterLevels.Count;i++) DraftText(t,b,D2(waterLevels[i]),P(.3+1.5*i,8),1,layer,Math.PI/2,key+"I"+n.Key+i);
   // Depth is ground minus the lowest water level, e.g. 102.5 - 100.8 gives 1.70.
   DraftText(t,b,D2(n.Ground-waterLevels.Min()),P(.3,groundY+.5),.75,layer,Math.PI/2,key+"DEP"+n.Key);
   var branches=m.Pipes.Where(p=>p.Start==n.Key).ToList();
   // Lists the route names of all pipes leaving this node, joined by " / ".
   if(branches.Count>0) DraftText(t,b,string.Join(" / ",branches.Select(p=>p.Route)),P(.3,29),1,layer,0,key+"BR"+n.Key);
  }
  [CommandMethod("SBKURUM")]public void InstitutionRules(){
   // With no stored rule, defaults give an empty source and all three limits 0, which means each
   // check is off.
   if(!RequireLicense())return;Run((t,b,m)=>{var inst=DrawingStyle(t).Institution;var rule=Setting(t,"RULE:"+inst);var stored=rule==null?new[]{"","","0","0","0"}:Data(rule);using(var f=new Fields(inst+" — kaynaklı proje kuralları")){f.Height=650;
   var source=f.String("Belge adı / tarih / madde",stored[1]);
   var minDiameter=f.Number("En küçük çap mm (0: kapalı)",Num(stored[2]),0,20000,1);
   var maxSpacing=f.Number("En fazla baca aralığı m (0: kapalı)",Num(stored[3]),0,100000,2);
   var maxDrop=f.Number("En fazla baca düşüsü m (0: kapalı)",Num(stored[4]),0,1000,3);
   f.Add("Kural durumu",new System.Windows.Forms.Label{Text="Değerleri proje şartnamesinden girin. Kaynak kaydı kurum onayı değildir. Eğim/hız/örtü/doluluk SBKRITER ile bu kurum profiline kaydedilir.",AutoSize=true});
   if(ShowBrandedDialog(f)!=System.Windows.Forms.DialogResult.OK)return;
   // A source text is required, so every saved rule records where its limits came from.
   if(string.IsNullOrWhiteSpace(source.Text))throw new System.Exception("Kural kaynağını yazın.");
   // The values are passed in the order whose indexes 1 to 4 are read back here and in
   // InstitutionAudit.
   StoreSetting(t,b,"RULE:"+inst,source.Text.Trim(),F((double)minDiameter.Value),F((double)maxSpacing.Value),F((double)maxDrop.Value));
  }});}
  static void InstitutionAudit(Transaction t,Model m,List<ProjectIssue> issues)
  {
   string inst=DrawingStyle(t).Institution;var rule=Setting(t,"RULE:"+inst);
   // Without a stored rule, the audit adds a single warning and skips all checks.
   if(rule==null){issues.Add(new ProjectIssue(ObjectId.Null,"Uyarı",inst,"Kurum kuralları kaynaklı olarak tanımlanmamış. SBKURUM ile proje şartnamesini girin."));return;}
   var values=Data(rule);var minDiameter=Num(values[2]);var maxSpacing=Num(values[3]);var drop=Num(values[4]);
   foreach(var p in m.Pipes){
    if(minDiameter>0&&p.Diameter<minDiameter)issues.Add(new ProjectIssue(p.Id,"Engel",PipeTitle(m,p),"Kurum profili: çap alt sınırı. Kaynak: "+values[1]));
    // Spacing is checked only when both end nodes exist in the model.
    if(maxSpacing>0&&m.Nodes.Any(n=>n.Key==p.Start)&&m.Nodes.Any(n=>n.Key==p.End)&&Length(m,p)>maxSpacing)issues.Add(new ProjectIssue(p.Id,"Engel",PipeTitle(m,p),"Kurum profili: baca aralığı sınırı. Kaynak: "+values[1]));
   }
   if(drop>0)foreach(var n in m.Nodes){
    var upstream=m.Pipes.Where(p=>p.End==n.Key).ToList();
    // A drop is an upstream end invert minus an outgoing start invert; 98.40 - 97.60 = 0.80
    // exceeds a 0.5 limit, and one issue is added per offending outgoing pipe.
    foreach(var outgoing in m.Pipes.Where(p=>p.Start==n.Key))if(upstream.Any(p=>p.SegmentEndInvert-outgoing.StartInvert>drop))
     issues.Add(new ProjectIssue(n.Id,"Engel",n.Name,"Kurum profili: baca düşüsü sınırı. Kaynak: "+values[1]));
   }
  }
  /// <summary>
  /// Changes the first pipe's material to a marker, then queues UNDO and SBTESTUNDO so the undo
  /// acts on this whole command.
  /// </summary>
  [CommandMethod("SBTESTATOMIK")]public void TestAtomic(){if(!RequireLicense())return;undoLog.Clear();Run((t,b,m)=>{var p=m.Pipes.First();undoPipe=p.Key;undoMaterial=p.Material;p.Material="UNDO_TEST";SavePipe(t,p);});Doc.SendStringToExecute("_.U\nSBTESTUNDO\n",true,false,false);}
  /// <summary>
  /// Asserts the pipe and its labels were restored, writes the log beside the assembly, then queues
  /// REDO and the redo check.
  /// </summary>
  [CommandMethod("SBTESTUNDO",CommandFlags.NoBlockEditor)]public void TestUndo(){if(!RequireLicense())return;try{using(var t=Doc.Database.TransactionManager.StartTransaction()){var m=Read(t,Doc.Database);AssertTest(m.Pipes.First(p=>p.Key==undoPipe).Material==undoMaterial,"Tek UNDO boru değişikliğini geri aldı",undoLog);AssertTest(!m.Labels.Select(id=>t.GetObject(id,OpenMode.ForRead)).OfType<DBText>().Any(tx=>tx.TextString.Contains("UNDO_TEST")),"Tek UNDO etiketleri aynı işlemde geri aldı",undoLog);}}catch(System.Exception ex){undoLog.Add("FAIL: "+ex);}File.WriteAllLines(Path.Combine(Path.GetDirectoryName(typeof(Plugin).Assembly.Location),"undo-test-v09.txt"),undoLog,Encoding.UTF8);Doc.SendStringToExecute("_.REDO\nSBTESTREDO\n",true,false,false);}
  /// <summary>
  /// After checking the redo, restores the original material so the drawing is left as it was
  /// before the test.
  /// </summary>
  [CommandMethod("SBTESTREDO",CommandFlags.NoBlockEditor)]public void TestRedo(){if(!RequireLicense())return;try{using(var t=Doc.Database.TransactionManager.StartTransaction()){var m=Read(t,Doc.Database);AssertTest(m.Pipes.First(p=>p.Key==undoPipe).Material=="UNDO_TEST","REDO boru değişikliğini yeniden uyguladı",undoLog);AssertTest(m.Labels.Select(id=>t.GetObject(id,OpenMode.ForRead)).OfType<DBText>().Any(tx=>tx.TextString.Contains("UNDO_TEST")),"REDO etiketleri yeniden uyguladı",undoLog);}}catch(System.Exception ex){undoLog.Add("FAIL: "+ex);}File.WriteAllLines(Path.Combine(Path.GetDirectoryName(typeof(Plugin).Assembly.Location),"undo-test-v09.txt"),undoLog,Encoding.UTF8);Run((t,b,m)=>{var p=m.Pipes.First(pipe=>pipe.Key==undoPipe);p.Material=undoMaterial;SavePipe(t,p);});}
 }

  
}
