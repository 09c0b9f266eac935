/*
 * This file keeps the network connected when manholes are deleted, and it also draws flow arrows.
 * Before a native ERASE, BeforeCommand stores a snapshot of the nodes and pipes. When the command
 * ends, RepairNativeDeletion restores the erased manholes and their pipes, then merges each one
 * away through RemoveManholes in a nested transaction. SBBACASIL applies the same merge to a
 * picked circle. The merge replaces a manhole that has one incoming and one outgoing pipe with a
 * single pipe between its neighbours, and points basins and profiles at the new pipe.
 */
using Gssoft.Gscad.ApplicationServices;
using Gssoft.Gscad.DatabaseServices;
using Gssoft.Gscad.EditorInput;
using Gssoft.Gscad.Geometry;
using Gssoft.Gscad.Runtime;
using Gssoft.Gscad.GraphicsInterface;
using System.ComponentModel;
using System.Collections.Generic;
using System;
using System.IO;
using System.IO.Compression;
using System.Text;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using Microsoft.Win32;
using System.Security.Cryptography;
using System.Web.Script.Serialization;
using Exception = System.Exception;

namespace Sebeke
{
  public partial class Plugin : IExtensionApplication
  {
    static void FlowTriangle(Transaction t,BlockTableRecord b,Point3d tip,Point3d left,Point3d right,string layer,string key,bool useMask=true)
    {
      Point2dCollection points=new Point2dCollection(new[]{
        new Point2d(tip.X,tip.Y),new Point2d(left.X,left.Y),new Point2d(right.X,right.Y),new Point2d(tip.X,tip.Y)});
      Wipeout mask=null;
      if(useMask){
        // The wipeout uses the same closed outline as the triangle, so it blanks whatever lies
        // beneath the arrow.
        mask=new Wipeout();mask.SetFrom(points,Vector3d.ZAxis);Add(t,b,mask,layer);Put(mask,"L","ARROW_MASK",key);
      }
      var pl=new Polyline();pl.AddVertexAt(0,points[0],0,0,0);pl.AddVertexAt(1,points[1],0,0,0);pl.AddVertexAt(2,points[2],0,0,0);
      pl.Closed=true;Add(t,b,pl,layer);Put(pl,"L","ARROW",key);
      var order=(DrawOrderTable)t.GetObject(b.DrawOrderTableId,OpenMode.ForWrite);
      // Both objects go to the top of the draw order so nothing already drawn covers the arrow.
      order.MoveToTop(new ObjectIdCollection(mask==null?new[]{pl.ObjectId}:new[]{mask.ObjectId,pl.ObjectId}));
    }
    static void ClearDeletion(object sender,CommandEventArgs e)
    {var doc=sender as Document;if(doc!=null)deletionSnapshots.Remove(doc);}
    static void BeforeCommand(object sender,CommandEventArgs e)
    {
      Log("Command",e.GlobalCommandName);
      var doc=sender as Document;if(doc==null||busy)return;
      // Leading underscores and dots are stripped, so _ERASE and ._erase also match.
      if(e.GlobalCommandName.TrimStart('_','.').ToUpperInvariant()!="ERASE")return;
      try{using(var t=doc.Database.TransactionManager.StartTransaction()){
        var m=Read(t,doc.Database);deletionSnapshots[doc]=new DeletionSnapshot{Nodes=m.Nodes,Pipes=m.Pipes};
      }}catch(Exception ex){doc.Editor.WriteMessage("\nBaca silme ön kontrolü: "+ex.Message);}
    }
    static void RepairNativeDeletion(Document doc)
    {
      // The snapshot is removed before any work, so a repair runs at most once per erase.
      DeletionSnapshot snapshot;if(!deletionSnapshots.TryGetValue(doc,out snapshot))return;deletionSnapshots.Remove(doc);
      var erased=snapshot.Nodes.Where(delegate(Node n){return n.Id.IsErased;}).ToList();if(erased.Count==0)return;
      var keys=new HashSet<string>(erased.Select(delegate(Node n){return n.Key;}));
      // Erase(false) on an object opened with openErased true brings the erased manhole back, so
      // the merge sees the network as it was before ERASE.
      using(var t=doc.Database.TransactionManager.StartTransaction()){foreach(var n in erased)t.GetObject(n.Id,OpenMode.ForWrite,true).Erase(false);
        // Erased pipes attached to those manholes by either key are restored the same way.
        foreach(var p in snapshot.Pipes.Where(delegate(Pipe p){return keys.Contains(p.Key1) || keys.Contains(p.Key2);}))if(p.Id.IsErased)t.GetObject(p.Id,OpenMode.ForWrite,true).Erase(false);
        // The merge runs in a nested transaction. On failure that transaction is dropped, while
        // the outer commit keeps the restored manholes and pipes, leaving the network connected.
        using(var repair=doc.Database.TransactionManager.StartTransaction()){try{var m=Read(repair,doc.Database);var diameters=DiameterRelations(m);RemoveManholes(repair,Space(repair,doc.Database),m,keys);
          GuardDiameterRelations(repair,m,diameters);SyncInverts(repair,m);repair.Commit();
          doc.Editor.WriteMessage("\n"+erased.Count+" baca silindi; komşu bacalar bağlandı. Hidrolik hesabı yenileyin.");}
        catch(Exception ex){doc.Editor.WriteMessage("\nBaca silinmedi, bağlantılar korundu: "+ex.Message);}}
        t.Commit();}
    }
    static void RemoveManholes(Transaction t,BlockTableRecord b,Model m,IEnumerable<string> keys)
    {
      foreach(var key in keys.ToList()){
        var node=m.Nodes.FirstOrDefault(delegate(Node n){return n.Key==key;});if(node==null)continue;
        var incoming=m.Pipes.Where(delegate(Pipe p){return p.Key2==key && !p.Id.IsErased;}).ToList();
        var outgoing=m.Pipes.Where(delegate(Pipe p){return p.Key1==key && !p.Id.IsErased;}).ToList();
        if(incoming.Count==0 && outgoing.Count==0){t.GetObject(node.Id,OpenMode.ForWrite).Erase();m.Nodes.Remove(node);continue;}
        if(incoming.Count!=1 || outgoing.Count!=1) throw new Exception(node.Name+": yalnız bir giriş ve bir çıkışı olan ara baca otomatik birleştirilebilir. Uç veya birleşim bacasının hatlarını önce düzenleyin.");
        var first=incoming[0];var last=outgoing[0];
        // The merge is refused when the two pipes would join into a loop.
        if(first.A==last.B || first==last) throw new Exception("Çevrim oluşturulamaz.");
        if(first.Route!=last.Route || first.Role!=last.Role) throw new Exception("İki borunun hat adı ve türü farklı; önce hatları birleştirin.");
        if(first.Material!=last.Material || Math.Abs(first.N-last.N)>1e-10) throw new Exception("Boru malzemesi veya pürüzlülüğü farklı; önce toplu özelliklerle eşitleyin.");
        // The merged pipe takes the larger diameter, so 300 and 400 give 400; a diameter lock on
        // the smaller pipe makes the merge fail instead.
        double diameter=Math.Max(first.Diameter,last.Diameter);
        if((first.LockDiameter && first.Diameter!=diameter) || (last.LockDiameter && last.Diameter!=diameter))
          throw new Exception("Birleştirme küçük çap kilidini değiştiremez.");
        var nodeA=m.Nodes.First(delegate(Node n){return n.Key==first.Key1;});
        var nodeB=m.Nodes.First(delegate(Node n){return n.Key==last.Key2;});
        if(nodeA.P.DistanceTo(nodeB.P)<1e-8) throw new Exception("Komşu bacalar aynı konumda.");
        // The new pipe runs from the incoming pipe's upstream invert to the outgoing pipe's
        // downstream invert, and copies material, roughness, role and locks.
        var created=NewPipe(t,b,m,nodeA,nodeB,diameter,first.Route,first.Za,last.Zb);
        created.Material=first.Material;created.N=first.N;created.Role=first.Role;created.LockA=first.LockA;
        created.LockB=last.LockB;created.LockDiameter=first.LockDiameter || last.LockDiameter;SavePipe(t,created);
        foreach(var basin in m.Basins.Where(delegate(Basin x){return x.Input.Pipes.Contains(first.Key) || x.Input.Pipes.Contains(last.Key);})){
          // Both old keys are replaced by the new one, and Distinct keeps it only once.
          basin.Input.Pipes=basin.Input.Pipes.Where(delegate(string p){return p!=first.Key && p!=last.Key;}).Concat(new[]{created.Key}).Distinct().ToList();
          SaveBasin(t,basin);}
        foreach(var profile in m.Profiles){
          var data=ProfileData(profile);bool touched=false;
          // Only data fields 5 and 6 of a profile are checked for pipe keys.
          for(int i=5;i<Math.Min(7,data.Length);i++) if(data[i]==first.Key || data[i]==last.Key){data[i]=created.Key;touched=true;}
          if(touched)Put(profile,data);
        }
        t.GetObject(first.Id,OpenMode.ForWrite).Erase();t.GetObject(last.Id,OpenMode.ForWrite).Erase();
        // Removing them from the model lists keeps later keys in the loop from finding the old
        // pipes and node.
        t.GetObject(node.Id,OpenMode.ForWrite).Erase();m.Pipes.Remove(first);m.Pipes.Remove(last);m.Nodes.Remove(node);
      }
    }
    [CommandMethod("SBBACASIL")]public void DeleteManhole()
    {if(!RequireLicense())return;ObjectId id=Pick("Silinecek ara baca: ",typeof(Circle));
      if(id.IsNull)return;Run(delegate(Transaction t,BlockTableRecord b,Model m)
      {
        // Only a circle that maps to a node id is accepted; the exception is reported by Run,
        // which discards the change.
        var selected=m.Nodes.FirstOrDefault(delegate(Node n){return n.Id==id;});if(selected==null)throw new Exception("Seçilen daire baca olarak tanınamadı.");
        RemoveManholes(t,b,m,new[]{selected.Key});
      });}
    static string PlanTestDir{get{return Path.GetDirectoryName(typeof(Plugin).Assembly.Location);}}
    static void PlanLog(string file,List<string> log)
    {
      // The log file goes next to the plug-in assembly, written as UTF-8, and is echoed to the
      // command line.
      File.WriteAllLines(Path.Combine(PlanTestDir,file),log,Encoding.UTF8);
      Doc.Editor.WriteMessage("\n"+String.Join("\n",log));
    }
  }
}
