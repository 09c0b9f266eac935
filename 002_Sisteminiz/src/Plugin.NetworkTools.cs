/*
 * Covers drawing defaults, manhole renumbering, route renaming, an elevation fallback, crown
 * alignment and deletion, all acting on the Model that Run supplies. Dialogs collect values, and
 * changes are written in the same transaction through SaveNode, SavePipe, Put and StoreSetting.
 * LogicalNodes gives a downstream-to-upstream manhole order: renumbering uses it directly and
 * crown alignment uses it reversed. DeletePipes keeps basin assignments, profile markers and
 * manholes consistent with the pipes left after erasing.
 */
using System;
using System.Collections.Generic; using System.Data; using System.Diagnostics; using System.IO; using System.IO.Compression; using System.Linq; using System.Net; using System.Reflection; using System.Runtime.InteropServices; using System.Text; using System.Windows.Forms;
using System.Web.Script.Serialization;
using Gssoft.Gscad.ApplicationServices;
using Gssoft.Gscad.DatabaseServices;
using Gssoft.Gscad.Geometry;
using Gssoft.Gscad.EditorInput;
using Gssoft.Gscad.GraphicsInterface;
using Gssoft.Gscad.Runtime;
namespace Sebeke {
 public partial class Plugin : IExtensionApplication {
  /// <summary>
  /// Returns null when the dialog is cancelled. Otherwise it returns the stored defaults updated
  /// from the dialog, with Name set to the next route name NumberedName gives for the prefix.
  /// </summary>
  static DrawDefaults DrawSettings(Transaction t,Model m,bool poly){
   var s=ReadDrawSettings(t);
   using(var f=new Fields(poly?"Polyline → hat ayarları":"Yeni hat ayarları")){
    f.Height=650;
    var ground=f.Number("Varsayılan kapak kotu",s.Ground,-10000,100000,3);
    var depth=f.Number("Başlangıç derinliği m",s.Depth,.01,1000,2);
    var dia=f.Number("İç çap mm",s.Diameter,1,20000,0);
    var mat=f.String("Boru malzemesi",s.Material);
    var prefix=f.String("Hat ön eki",s.Prefix);
    var ndPrefix=f.String("Baca ön eki",s.NodePrefix);
    var reverse=f.Flag("Mansaptan menbaya çiz",s.Reverse);
    // Spacing can only be edited in polyline mode, but its value is still copied back below.
    var spacing=f.Number("Polyline en fazla aralık m",s.Spacing,1,10000,1);spacing.Enabled=poly;
    f.Add("Otomatik ad",new Label{Text="Örn. A-01, A-02… Kullanılmış adlar tekrarlanmaz. Ayarlar bu çizimde saklanır.",AutoSize=true});
    if(ShowBrandedDialog(f)!=DialogResult.OK)return null;
    s.Ground=(double)ground.Value;s.Depth=(double)depth.Value;s.Diameter=(double)dia.Value;s.Spacing=(double)spacing.Value;
    // Trailing dashes are dropped from the prefixes because numbering adds its own "-", as the
    // renumber command shows.
    s.Material=mat.Text.Trim();s.Prefix=prefix.Text.Trim().TrimEnd('-');s.NodePrefix=ndPrefix.Text.Trim().TrimEnd('-');s.Reverse=reverse.Checked;
    s.Name=NumberedName(m.Pipes.Select(p=>p.Route),s.Prefix);NumberedName(new string[0],s.NodePrefix);
    return s;
   }
  }
  static void SaveDrawSettings(Transaction t,BlockTableRecord b,DrawDefaults settings){
   // DRAW08 holds ground, depth, diameter, spacing, route prefix, material and the reverse flag,
   // in that order. The manhole prefix is kept separately under NAMING.
   StoreSetting(t,b,"DRAW08",F(settings.Ground),F(settings.Depth),F(settings.Diameter),F(settings.Spacing),settings.Prefix,settings.Material,settings.Reverse?"1":"0");
   StoreSetting(t,b,"NAMING",settings.NodePrefix);}
  /// <summary>
  /// Depth-first walk that starts at outlets, meaning manholes no pipe leaves, taken in X then Y
  /// order. From each manhole it follows leaving pipes and then entering pipes, each sorted by
  /// route and name. The seen set lists each manhole once, and the second loop appends any not
  /// reachable from an outlet, such as those on a closed loop.
  /// </summary>
  static List<Node> LogicalNodes(Model m){
   var result=new List<Node>();var seen=new HashSet<string>();
   Action<Node> visit=null;
   // A missing end node (null from m.Node) or a revisit stops the recursion.
   visit=n=>{if(n==null||!seen.Add(n.Key))return;result.Add(n);
    foreach(var p in m.Pipes.Where(p=>p.A==n.Key).OrderBy(p=>p.Route).ThenBy(p=>p.Name))visit(m.Node(p.B));
    foreach(var p in m.Pipes.Where(p=>p.B==n.Key).OrderBy(p=>p.Route).ThenBy(p=>p.Name))visit(m.Node(p.A));};
   foreach(var n in m.Nodes.Where(n=>!m.Pipes.Any(p=>p.A==n.Key)).OrderBy(n=>n.P.X).ThenBy(n=>n.P.Y))visit(n);
   foreach(var n in m.Nodes.OrderBy(n=>n.P.X).ThenBy(n=>n.P.Y))visit(n);return result;}
  [CommandMethod("SBNUMARA")] public void RenumberNodes(){
   if(!RequireLicense())return;
   Run((t,b,m)=>{using(var f=new Fields("Bacaları yeniden numaralandır")){
    var prefix=f.String("Baca ön eki",NodePrefix(t));
    var start=f.Number("Başlangıç numarası",1,1,1000000,0);
    f.Add("Sıra",new Label{Text="Mansaptan menbaya; önce ana hat, sonra yan kollar. Her baca bir kez numaralanır; bağlantı kimlikleri korunur.",AutoSize=true});
    if(ShowBrandedDialog(f)!=DialogResult.OK)return;
    var nodePrefix=prefix.Text.Trim().TrimEnd('-');NumberedName(new string[0],nodePrefix);
    var nodes=LogicalNodes(m);var table=new DataTable();table.Columns.Add("Eski ad");table.Columns.Add("Yeni ad");
    // New names use at least two digits: prefix "B" with start 1 gives B-01, B-02 and so on, and
    // the hundredth becomes B-100.
    for(int i=0;i<nodes.Count;i++)table.Rows.Add(nodes[i].Name,nodePrefix+"-"+((int)start.Value+i).ToString("00"));
    if(!Preview("Baca numara değişiklikleri",table,"Tüm bacalar bu sırayla yeniden adlandırılacak.",true))return;
    // Names are read back from the preview table's second column, matched to nodes by row index.
    // Keys stay unchanged, so pipe ends still find their manholes.
    for(int i=0;i<nodes.Count;i++){nodes[i].Name=(string)table.Rows[i][1];SaveNode(t,nodes[i]);}
    StoreSetting(t,b,"NAMING",nodePrefix);}});
  }
  [CommandMethod("SBHATLAR")] public void RouteManager(){
   if(!RequireLicense())return;
   Run((t,b,m)=>{
    var table=new DataTable();table.Columns.Add("Mevcut hat");table.Columns.Add("Yeni hat adı");table.Columns.Add("Boru sayısı",typeof(int));table.Columns.Add("Uzunluk m",typeof(double));
    // One row per existing route, with the old name prefilled as the new one and the total length
    // from Length.
    foreach(var g in m.Pipes.GroupBy(p=>p.Route).OrderBy(g=>g.Key))table.Rows.Add(g.Key,g.Key,g.Count(),g.Sum(p=>Length(m,p)));
    var f=new Form{Text="Hat isimleri ve uzunlukları",Width=850,Height=560,StartPosition=FormStartPosition.CenterParent};
    try{var grid=new DataGridView{Dock=DockStyle.Fill,DataSource=table,AllowUserToAddRows=false,AllowUserToDeleteRows=false,AutoSizeColumnsMode=DataGridViewAutoSizeColumnsMode.Fill};
     var apply=new Button{Text="İsimleri uygula",Dock=DockStyle.Bottom,Height=40};
     f.Controls.Add(grid);f.Controls.Add(apply);
     // Grid columns exist only after binding, so read-only is set on Shown; only the new-name
     // column stays editable.
     f.Shown+=(s,e)=>{foreach(DataGridViewColumn c in grid.Columns)if(c.Name!="Yeni hat adı")c.ReadOnly=true;};
     apply.Click+=(s,e)=>{
      // Commits a cell still being edited, so the last typed name reaches the table.
      grid.EndEdit();
      f.DialogResult=DialogResult.OK;};
     if(ShowBrandedDialog(f)!=DialogResult.OK)return;
     // Every pipe's route is a key here because the table holds all routes. A cleared cell becomes
     // an empty name.
     var renames=table.Rows.Cast<DataRow>().ToDictionary(r=>(string)r[0],r=>Convert.ToString(r[1]).Trim());
     RenameRouteState(t,renames);
     foreach(var p in m.Pipes){p.Route=renames[p.Route];SavePipe(t,p);}
     // Profile markers follow the rename through their route field at index 1.
     foreach(var profile in m.Profiles){var data=ProfileData(profile);if(renames.ContainsKey(data[1])){data[1]=renames[data[1]];Put(profile,data);}}
    }finally{if(f!=null)f.Dispose();}});
  }
  /// <summary>
  /// Prints the count and at most the first 15 issues, and nothing when the list is empty.
  /// </summary>
  static void ReportIssues(List<ProjectIssue>issues){if(issues.Count==0)return;Doc.Editor.WriteMessage("\nDüzenleme uygulanabilir; "+issues.Count+" kontrol uyarısı (ayrıntı: SBHATALAR).");foreach(var issue in issues.Take(15))Doc.Editor.WriteMessage("\n• "+issue.Element+": "+issue.Message);}
  /// <summary>
  /// Any audit exception becomes a single warning issue carrying its message.
  /// </summary>
  static List<ProjectIssue> SafeAudit(Transaction t,Model m){try{return Audit(t,m,Criteria(t));}catch(System.Exception ex){return new List<ProjectIssue>{new ProjectIssue(ObjectId.Null,"Uyarı","Kontrol",ex.Message)};}}
  /// <summary>
  /// Fallback for when the strict designer throws InvalidOperationException. It walks the pipes in
  /// the result list of a basin-free calculation. Za is the upstream cover limit (ground minus
  /// cover, diameter mm/1000 and wall), lowered to the lowest incoming Zb. Zb is the lower of the
  /// downstream cover limit and Za minus minimum slope times length. Locked ends keep their levels.
  /// </summary>
  static List<DesignProposal> RelaxedElevations(Model m,DesignCriteria c){
   var edges=DesignInput(m);
   try{return ElevationDesigner.Propose(edges,c);}catch(InvalidOperationException ex){
    var results=NetworkEngine.Calculate(m.Nodes.Select(n=>n.Key),DiameterEdges(m),new List<BasinInput>());
    var proposed=new Dictionary<string,DesignProposal>();
    foreach(var r in results){
     var p=m.Pipes.First(x=>x.Key==r.Key);var upstream=m.Node(p.A);var downstream=m.Node(p.B);
     double limit=p.LockA?p.Za:upstream.Ground-c.MinCover-p.Diameter/1000-c.Wall;
     var inflows=m.Pipes.Where(o=>o.B==upstream.Key).ToList();if(!p.LockA&&inflows.Count>0)limit=Math.Min(limit,inflows.Min(o=>o.Zb));
     // Example: cover 1, wall .05, 300 mm and upstream ground 100 give 98.65, and an inflow ending
     // at 98.40 lowers this to 98.40. With slope .005 over 50 m and downstream ground 99, Zb is
     // min(97.65, 98.15) = 97.65.
     double zb=p.LockB?p.Zb:Math.Min(downstream.Ground-c.MinCover-p.Diameter/1000-c.Wall,limit-c.MinSlope*Length(m,p));
     // When only the downstream end is locked, the start is raised as needed so the minimum slope
     // still holds.
     if(p.LockB&&!p.LockA)limit=Math.Max(limit,zb+c.MinSlope*Length(m,p));
     proposed[p.Key]=new DesignProposal{Key=p.Key,Za=limit,Zb=zb};}
    Doc.Editor.WriteMessage("\nKatı kriter çözümü bulunamadı; kilitleri koruyan öneri hazırlanıyor: "+ex.Message);
    return proposed.Values.ToList();}}
  /// <summary>
  /// Runs only when a diameter differs from the old map by more than .05 mm. Manholes are visited
  /// in reversed LogicalNodes order, upstream before downstream, and only those touching a changed
  /// pipe are aligned.
  /// </summary>
  static void AlignChangedCrowns(Transaction t,Model m,Dictionary<string,double> old,bool persist=true){
   var changed=new HashSet<string>(m.Pipes.Where(p=>old.ContainsKey(p.Key)&&Math.Abs(old[p.Key]-p.Diameter)>.05).Select(p=>p.Key));
   if(changed.Count==0)return;
   var nodes=LogicalNodes(m);nodes.Reverse();
   foreach(var node in nodes){
    var incoming=m.Pipes.Where(p=>p.B==node.Key).ToList();var outgoing=m.Pipes.Where(p=>p.A==node.Key).ToList();
    if(!incoming.Any(p=>changed.Contains(p.Key))&&!outgoing.Any(p=>changed.Contains(p.Key)))continue;
    // The reference crown comes from incoming pipes with locked downstream ends, or from all
    // incoming pipes if none is locked, and otherwise from outgoing starts. Old diameters are
    // used, so the reference is the crown before the change.
    var groupIn=incoming.Where(p=>p.LockB).ToList();if(groupIn.Count==0)groupIn=incoming;
    double crown=groupIn.Count>0?groupIn.Min(p=>p.Zb+(old.ContainsKey(p.Key)?old[p.Key]:p.Diameter)/1000):outgoing.Min(p=>p.Za+(old.ContainsKey(p.Key)?old[p.Key]:p.Diameter)/1000);
    foreach(var p in incoming.Concat(outgoing)){
     // A non-null crownScope limits which pipes may be moved.
     if (crownScope!=null && !crownScope.Contains(p.Key)) continue;
     // Each end is placed so its crown meets the reference: an incoming Zb of 98.00 at an old 300
     // mm gives crown 98.30, and the pipe's new 400 mm end goes to 97.90.
     bool atStart=p.A==node.Key;double target=crown-p.Diameter/1000;
     bool locked=atStart?p.LockA:p.LockB;double current=atStart?p.Za:p.Zb;
     // A locked end that would have to move is left as is and reported.
     if(locked&&Math.Abs(current-target)>0.0000001){Doc.Editor.WriteMessage("\nÜst iç kot hizalama uyarısı: "+node.Name+" / "+p.Route+" kot kilidi korunuyor.");continue;}
     // With persist false, only the model changes.
     if(atStart)p.Za=target;else p.Zb=target;if(persist)SavePipe(t,p);
    }}
  }
  static void DeletePipes(Transaction t,Model m,List<Pipe> selected,bool removeOrphans){
   // End manholes of the deleted pipes are remembered for orphan removal.
   var keys=new HashSet<string>(selected.Select(p=>p.Key));var touched=new HashSet<string>(selected.SelectMany(p=>new[]{p.A,p.B}));
   foreach(var p in selected){t.GetObject(p.Id,OpenMode.ForWrite).Erase();m.Pipes.Remove(p);}
   // Deleted keys are dropped from basin assignments; a basin left with none is still saved and
   // reported.
   foreach(var basin in m.Basins.Where(b=>b.Input.Pipes.Any(keys.Contains))){basin.Input.Pipes.RemoveAll(keys.Contains);SaveBasin(t,basin);if(basin.Input.Pipes.Count==0)Doc.Editor.WriteMessage("\n"+basin.Input.Name+": havzanın boru ataması kalmadı; SBATAMA ile düzenleyin.");}
   // ToList allows markers to be removed from m.Profiles during the loop.
   foreach(var profile in m.Profiles.ToList()){var data=ProfileData(profile);
    // Markers of a route with no pipes left are erased; they are open for read, so they need
    // UpgradeOpen first.
    if(!m.Pipes.Any(p=>p.Route==data[1])){profile.UpgradeOpen();profile.Erase();m.Profiles.Remove(profile);}
    else if(data.Skip(5).Take(2).Any(keys.Contains))Put(profile,data.Take(5).ToArray());}
   // Only end manholes of the deleted pipes that have no remaining pipe are erased.
   if(removeOrphans)foreach(var n in m.Nodes.Where(n=>touched.Contains(n.Key)&&!m.Pipes.Any(p=>p.A==n.Key||p.B==n.Key)).ToList()){t.GetObject(n.Id,OpenMode.ForWrite).Erase();m.Nodes.Remove(n);}
  }
  [CommandMethod("SBSIL")] public void DeleteElements(){
   if(!RequireLicense())return;
   var op=new PromptKeywordOptions("\nSil [Hat/Boru/Baca/Parsel] <Boru>: ");foreach(var s in new[]{"Hat","Boru","Baca","Parsel"})op.Keywords.Add(s);op.Keywords.Default="Boru";op.AllowNone=true;
   var kw=Doc.Editor.GetKeywords(op);if(kw.Status==PromptStatus.Cancel)return;
   // Parcel deletion has its own flow and needs no pick here.
   if(kw.StringResult=="Parsel"){DeleteParcel();return;}
   var picked=Doc.Editor.GetEntity("\nSilinecek eleman: ");if(picked.Status!=PromptStatus.OK)return;
   // The pick is matched both as a pipe and as a manhole. When it is not the kind the keyword asks
   // for, the command ends without a message.
   Run((t,b,m)=>{var kind=kw.StringResult;var p=m.Pipes.FirstOrDefault(x=>x.Id==picked.ObjectId);var node=m.Nodes.FirstOrDefault(x=>x.Id==picked.ObjectId);
    if(kind=="Hat"){if(p==null)return;
     if(MessageBox.Show(p.Route+" hattı silinsin mi?","Silme",MessageBoxButtons.YesNo)!=DialogResult.Yes)return;
     DeleteRoute(t,m,p.Route);}
    else if(kind=="Baca"){if(node==null)return;
     if(MessageBox.Show(node.Name+" bacası ve bağlı borular silinsin mi?","Silme",MessageBoxButtons.YesNo)!=DialogResult.Yes)return;
     // Removing every pipe at the manhole with orphan removal erases the manhole, plus any
     // neighbour left without pipes.
     DeletePipes(t,m,m.Pipes.Where(x=>x.A==node.Key||x.B==node.Key).ToList(),true);}
    else{if(p==null)return;
     if(MessageBox.Show(p.Name+" elemanı silinsin mi?","Silme",MessageBoxButtons.YesNo)!=DialogResult.Yes)return;
     // Deleting a single pipe keeps both of its end manholes.
     DeletePipes(t,m,new List<Pipe>{p},false);}});
  }
  /// <summary>
  /// The picked base point is flattened to Z 0 before LayoutDraft.
  /// </summary>
  [CommandMethod("SBKROKI")] public void Sketch(){if(!RequireLicense())return;var start=Doc.Editor.GetPoint("\nŞematik kroki başlangıcı: ");if(start.Status!=PromptStatus.OK)return;Run((t,b,m)=>LayoutDraft(t,m,new Point3d(start.Value.X,start.Value.Y,0)));}
 }
}
