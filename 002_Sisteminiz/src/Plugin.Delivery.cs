/*
 * Builds and checks the plotted deliverables of the network drawing. SheetTitles rewrites the
 * title text on each paper layout named "SB-…". DeliveryCheck (SBTESLIM) gathers plan, profile,
 * calculation and sheet issues into one list for ShowIssues. DrawCrossings marks utility crossings
 * in plan and on the profiles. PrepareRender hashes every node ("N:"), pipe ("P:") and profile
 * ("R:"), compares the hashes with those stored in BSH_RENDER10, fills dirtyRender and
 * pendingRender, and erases labels whose owner changed; NeedsRender then lets drawing code skip
 * unchanged owners, using the owner key that RenderOwner reads under OwnerApp.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web.Script.Serialization;
using Gssoft.Gscad.DatabaseServices;
using Gssoft.Gscad.Geometry;
using Gssoft.Gscad.Runtime;
using Exception = System.Exception;

namespace Sebeke {
public partial class Plugin : IExtensionApplication {

  /// <summary>
  /// Needs a BSH_TITLE10 record with at least four fields; with fewer, existing titles are left as
  /// they are. Earlier TITLE10-tagged entities on a sheet are erased before the new MText is added,
  /// so repeated runs do not stack titles.
  /// </summary>
  static void SheetTitles(Transaction t,Model m){
    string[] titles=ReadRecord(t,Doc.Database,"BSH_TITLE10");
    if(titles.Length<4)return;
    var dict=(DBDictionary)t.GetObject(Doc.Database.LayoutDictionaryId,OpenMode.ForRead);
    foreach(DBDictionaryEntry entry in dict){
      var lay=(Layout)t.GetObject(entry.Value,OpenMode.ForRead);
      if(lay.ModelType||!lay.LayoutName.StartsWith("SB-"))continue;
      var bt=(BlockTableRecord)t.GetObject(lay.BlockTableRecordId,OpenMode.ForWrite);
      // The sheet's profile is found through an entity tagged "V" whose second field is a profile
      // handle, compared without case; if several match, the last one wins.
      ObjectId profileId=ObjectId.Null;foreach(ObjectId id in bt){
        var entity=t.GetObject(id,OpenMode.ForRead)as Entity;if(entity==null)continue;
        var xd=Data(entity);
        if(xd!=null&&xd.Length>0&&xd[0]=="TITLE10"){entity.UpgradeOpen();entity.Erase();}
        if(xd!=null&&xd.Length>1&&xd[0]=="V"){var owner=m.Profiles.FirstOrDefault(v=>string.Equals(v.Handle.ToString(),xd[1],StringComparison.OrdinalIgnoreCase));if(owner!=null)profileId=owner.ObjectId;}}
      // A sheet with no tagged entity pointing at an existing profile keeps no title, because the
      // old one was already erased above.
      if(profileId.IsNull)continue;
      var profile=m.Profiles.First(v=>v.ObjectId==profileId);
      Point2d size;double width,height;SheetBounds(m,profile,out size,out width,out height);
      var profileData=ProfileData(profile);
      // "\\P" is an MText paragraph break, giving three lines. Each scale is 500 divided by a
      // profile field (4 for horizontal, 3 for vertical): a factor of 0.5 prints 1/1000.
      string title=(titles[0]+" | "+titles[1]+" | "+titles[2]+"\\P"+lay.LayoutName+" | Profil: "+profileData[1]+" | Yatay 1/"+S(500.0/Num(profileData[4]))+" Düşey 1/"+S(500.0/Num(profileData[3]))+"\\P"+titles[3]+" | MELVANIA CalriRio 13.1");
      // Placed at y=17, just under the viewport's lower edge at y=20 set by UpdateSheetViews, and
      // at least 100 units wide.
      var mt=new MText{Contents=title,Location=new Point3d(15,17,0),TextHeight=2.5,Width=Math.Max(100,width)};
      bt.AppendEntity(mt);t.AddNewlyCreatedDBObject(mt,true);Put(mt,"TITLE10");}}

  [CommandMethod("SBTESLIM")]
  public void DeliveryCheck(){
    // Any exception ends the whole check, and only its message is shown through Notice, with no
    // issue list.
    if(!RequireLicense())return;
    try{Refresh(Doc);using(var t=Doc.Database.TransactionManager.StartTransaction()){
      var m=Read(t,Doc.Database);var issues=SafeAudit(t,m);ParcelAudit(t,m,issues);
      // A calculation status not starting with "Güncel" is a blocker ("Engel"); a short title
      // record only warns ("Uyarı").
      if(!CalculationStatus(t,m).StartsWith("Güncel"))issues.Add(new ProjectIssue(ObjectId.Null,"Engel","Hesap",CalculationStatus(t,m)));
      if(ReadRecord(t,Doc.Database,"BSH_TITLE10").Length<4)issues.Add(new ProjectIssue(ObjectId.Null,"Uyarı","Antet","SBANTET ile proje bilgilerini girin."));
      // Field 1 of a profile's data is its route; each distinct pipe route with no matching
      // profile is warned once.
      foreach(var route in m.Pipes.Select(p=>p.Route).Distinct())if(!m.Profiles.Any(v=>ProfileData(v)[1]==route))issues.Add(new ProjectIssue(ObjectId.Null,"Uyarı",route,"Bu hat için profil bulunmuyor."));
      CrossingSourceIssues(t,issues);
      foreach(var c in Crossings(t,m))if(c.Violates)issues.Add(new ProjectIssue(c.Pipe.Id,"Engel",PipeTitle(m,c.Pipe),CrossingMessage(c)));
      var dict=(DBDictionary)t.GetObject(Doc.Database.LayoutDictionaryId,OpenMode.ForRead);
      foreach(DBDictionaryEntry entry in dict){
        var lay=(Layout)t.GetObject(entry.Value,OpenMode.ForRead);
        if(lay.ModelType||!lay.LayoutName.StartsWith("SB-"))continue;
        var pageSize=lay.PlotPaperSize;var bt=(BlockTableRecord)t.GetObject(lay.BlockTableRecordId,OpenMode.ForRead);
        foreach(ObjectId id in bt){
          // Only viewports carrying this plugin's XData are checked.
          var vp=t.GetObject(id,OpenMode.ForRead)as Viewport;if(vp==null||Data(vp)==null)continue;
          // Expects the state UpdateSheetViews leaves: on, locked and CustomScale 2 within 1e-8.
          if(!vp.On||!vp.Locked||Math.Abs(vp.CustomScale-2.0)>1e-8)issues.Add(new ProjectIssue(ObjectId.Null,"Engel",lay.LayoutName,"Profil görünüşü kapalı, kilitsiz veya ölçeği değişmiş."));
          // Compares against the longer paper side because orientation is unknown here: on 420×297
          // paper, a viewport centred at x=300 and 260 wide reaches 430 and is warned.
          if(pageSize.X>0&&pageSize.Y>0&&(vp.CenterPoint.X+vp.Width/2.0>Math.Max(pageSize.X,pageSize.Y)||vp.CenterPoint.Y+vp.Height/2.0>Math.Max(pageSize.X,pageSize.Y)))issues.Add(new ProjectIssue(ObjectId.Null,"Uyarı",lay.LayoutName,"Görünüş seçili kağıdı aşabilir; PLOT önizlemesinde kağıt yönü ve baskı alanını kontrol edin."));
        }
      }
      ShowIssues(issues,"Plan–profil–hesap teslim kontrolü");
    }}catch(Exception ex){Notice(ex.Message);}
  }

  static void DrawCrossings(Transaction t,BlockTableRecord b,Model m){
    // With nothing to mark, the layer is not created.
    var crossings=Crossings(t,m).Where(c=>c.IsCrossing||c.Violates).ToList();if(crossings.Count==0)return;
    EnsurePlanLayer(t,"SB_ALTYAPI_GECIS",3);
    foreach(var c in crossings){
      var marker=new Circle(c.Point,Vector3d.ZAxis,0.8);
      Add(t,b,marker,"SB_ALTYAPI_GECIS");Put(marker,"L");
      DraftText(t,b,c.Name+(c.IsCrossing?" düşey=":" yatay=")+S(c.IsCrossing?c.Gap:c.HorizontalGap),c.Point+new Vector3d(1,1,0),.7,"SB_ALTYAPI_GECIS",0);
      if(!c.IsCrossing)continue;
      foreach(var prof in m.Profiles){
        var raw=ProfileData(prof);var pipes=ProfilePipes(m,raw);if(!pipes.Contains(c.Pipe))continue;
        // Chainage is the length of the profile's pipes before the crossed one plus Ratio of its
        // own length: pipe lengths 40 and 30 with Ratio 0.5 on the second give 55.
        double chain=0;foreach(var p in pipes){if(p==c.Pipe){chain+=Length(m,p)*c.Ratio;break;}chain+=Length(m,p);}
        double hs=Num(raw[4]),vs=Num(raw[3]),datum=Num(raw[2]);
        // The profile base sits 36 units above the profile point; tick heights are (level − datum)
        // × vertical factor, so datum 100, factor 10 and top 102.5 give 25.
        var origin=prof.Position+new Vector3d(chain*hs,36,0);
        DraftLine(t,b,origin+new Vector3d(-1,(c.Bottom-datum)*vs,0),origin+new Vector3d(1,(c.Bottom-datum)*vs,0),"SB_ALTYAPI_GECIS");
        DraftLine(t,b,origin+new Vector3d(-1,(c.Top-datum)*vs,0),origin+new Vector3d(1,(c.Top-datum)*vs,0),"SB_ALTYAPI_GECIS");
        DraftText(t,b,c.Name,origin+new Vector3d(2,(c.Top-datum)*vs,0),.8,"SB_ALTYAPI_GECIS",0);
      }
    }
  }

  /// <summary>
  /// A null dirtyRender means PrepareRender has not run, so every owner is redrawn.
  /// </summary>
  static bool NeedsRender(string key){return dirtyRender==null||dirtyRender.Contains(key);}

  static string RenderOwner(Entity e){
    // Returns the second XData value as text, or null when there is no OwnerApp data or only one
    // value.
    using(var buffer=e.GetXDataForApplication(OwnerApp)){if(buffer==null)return null;
      var values=buffer.AsArray();return values.Length>1?Convert.ToString(values[1].Value):null;}
  }

  static void RegisterOwner(Transaction t,Database db){
    // XData can be attached only under a name in the RegApp table; the table is opened for write
    // only when the name is missing.
    var regApps=(RegAppTable)t.GetObject(db.RegAppTableId,OpenMode.ForRead);
    if(!regApps.Has(OwnerApp)){regApps.UpgradeOpen();var rec=new RegAppTableRecord{Name=OwnerApp};
      regApps.Add(rec);t.AddNewlyCreatedDBObject(rec,true);}
  }

  static void PrepareRender(Transaction t,Model m){
    // Stored lines are key|hash|label count; lines without exactly three fields are dropped.
    var old=ReadRecord(t,Doc.Database,"BSH_RENDER10").Select(s=>s.Split('|')).Where(a=>a.Length==3).ToDictionary(a=>a[0],a=>a);
    var now=new Dictionary<string,string>();
    // The style string enters every hash, so changing institution, scale or whole-number display
    // marks all keys dirty.
    var drawingStyle=DrawingStyle(t);var style="rev131|"+drawingStyle.Institution+"|"+F(drawingStyle.Scale)+"|"+drawingStyle.WholeNumbers;
    var rain=RainPipeKeys(m);
    var geo=Snapshot(m);
    var nodes=m.Nodes.GroupBy(n=>n.Key).ToDictionary(g=>g.Key,g=>g.First());
    // A self-loop pipe (A equals B) is listed once under its node.
    var pipesByNode=m.Pipes.SelectMany(p=>p.A==p.B?new[]{new{Key=p.A,Pipe=p}}:new[]{new{Key=p.A,Pipe=p},new{Key=p.B,Pipe=p}}).ToLookup(v=>v.Key,v=>v.Pipe);
    // Offset keys end in ":owner"; the text after the last colon groups moved labels by owner.
    var labelsByOwner=labelOffsets.ToLookup(v=>v.Key.Substring(v.Key.LastIndexOf(':')+1));
    foreach(var n in m.Nodes){
      var connections=string.Join(";",pipesByNode[n.Key].Select(p=>p.Route+":"+p.A+"-"+p.B+":"+Piece(geo,"P"+p.Key,1)+":"+Piece(geo,"P"+p.Key,2)+":"+Piece(geo,"P"+p.Key,3)+":"+LengthText(p)+":"+Piece(geo,"P"+p.Key,8)));
      var labels=string.Join(";",labelsByOwner[n.Key].OrderBy(v=>v.Key).Select(v=>v.Key+":"+F(v.Value.X)+","+F(v.Value.Y)));
      now["N:"+n.Key]=Hash(style+geo["N"+n.Key]+F(n.LabelX)+","+F(n.LabelY)+connections+labels);
    }
    // Pipes with a missing end node get no hash, so their old entries fall into the removed-key
    // pass below.
    foreach(var p in m.Pipes){Node nodeA,nodeB;if(!nodes.TryGetValue(p.A,out nodeA)||!nodes.TryGetValue(p.B,out nodeB))continue;
      var labels=string.Join(";",labelsByOwner[p.Key].OrderBy(v=>v.Key).Select(v=>v.Key+":"+F(v.Value.X)+","+F(v.Value.Y)));
      now["P:"+p.Key]=Hash(style+geo["P"+p.Key]+geo["N"+nodeA.Key]+geo["N"+nodeB.Key]+labels+rain.Contains(p.Key));}
    var allGeo=string.Join(";",geo.OrderBy(v=>v.Key).Select(v=>v.Value));
    // With no terrain cache the hash part is empty, so loading terrain later changes every profile
    // hash.
    var terrainHash=terrainCache.TryGetValue(Doc.Database.BlockTableId,out TerrainCache terrain)?terrain.Hash:"";
    foreach(var profile in m.Profiles){
      var data=allGeo;
      try{var raw=ProfileData(profile);var pipes=ProfilePipes(m,raw);
        var nodeKeys=new HashSet<string>(pipes.SelectMany(v=>new[]{v.A,v.B}));
        // Limits the data to the profile's own pipes and their nodes; if ProfileData or
        // ProfilePipes throws, the full snapshot is kept.
        data=string.Join(";",geo.Where(v=>(v.Key.StartsWith("P")&&pipes.Any(q=>v.Key=="P"+q.Key))||(v.Key.StartsWith("N")&&nodeKeys.Contains(v.Key.Substring(1)))).OrderBy(v=>v.Key).Select(v=>v.Value));
      }catch{}
      now["R:"+profile.Handle]=Hash(style+string.Join("|",ProfileData(profile))+profile.Position.ToString()+data+terrainHash);
    }
    bool forced=Doc.CommandInProgress.ToUpperInvariant().Contains("SBYENILE");
    var labelCounts=new Dictionary<string,int>();
    foreach(var id in m.Labels){
      var e=(Entity)t.GetObject(id,OpenMode.ForRead);
      var owner=RenderOwner(e);if(owner!=null){if(!labelCounts.ContainsKey(owner))labelCounts[owner]=0;labelCounts[owner]++;}}
    dirtyRender=new HashSet<string>();
    foreach(var kv in now){
      int actualLabels;labelCounts.TryGetValue(kv.Key,out actualLabels);
      // A key is dirty when forced, new or changed, or when its current label count differs from
      // the stored one, e.g. stored 3 after a label was erased.
      string[] stored;if(forced||!old.TryGetValue(kv.Key,out stored)||stored[1]!=kv.Value||stored[2]!=actualLabels.ToString())dirtyRender.Add(kv.Key);
    }
    foreach(string key in old.Keys.Except(now.Keys))dirtyRender.Add(key);
    // Only kept in pendingRender; nothing is written to BSH_RENDER10 here.
    pendingRender=now;
    foreach(var id in m.Labels){
      var e=(Entity)t.GetObject(id,OpenMode.ForRead);
      var owner=RenderOwner(e);
      // Ownerless labels and labels of dirty or vanished owners are erased so the render can draw
      // them again.
      if(owner==null||dirtyRender.Contains(owner)||!now.ContainsKey(owner)){
        e.UpgradeOpen();e.Erase();}
    }
  }
}
}
