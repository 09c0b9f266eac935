/*
 * Keeps and checks the records behind the drawing checks: terrain boundary roles, per-institution
 * design rules, and links to other utility lines. Each is a named list of strings that ReadRecord
 * reads and WriteRecord replaces as a whole. Editing commands change these lists inside Run.
 * Checking commands open their own transaction, read the network Model, collect ProjectIssue
 * entries from RuleAudit, ParcelAudit, Crossings and CrossingSourceIssues, and pass them to
 * ShowIssues. ShowIssues lists the findings in a filterable grid and zooms to the chosen element.
 * The checking commands never call Commit on their transaction.
 */
using Gssoft.Gscad.ApplicationServices;
using Gssoft.Gscad.DatabaseServices;
using Gssoft.Gscad.EditorInput;
using Gssoft.Gscad.Geometry;
using Gssoft.Gscad.Runtime;
using System;using System.Collections.Generic;using System.Data;using System.Globalization;using System.Linq;using System.Windows.Forms;
namespace Sebeke
{
    public partial class Plugin : IExtensionApplication
    {
        /// <summary>
        /// Tags a picked curve as the terrain's outer boundary, a hole or a break line, or clears
        /// every tag with Temizle. Each record row is "KIND|handle". A curve holds only one role at
        /// a time, because its old row is removed before the new one is added.
        /// </summary>
        [CommandMethod("SBARAZISINIR")]
        public void TerrainBoundary()
        {
            if(!RequireLicense()) return;
            // Temizle needs no curve, so the pick is skipped for it. For every other keyword, an
            // empty pick ends the command before Run starts.
            var opt=new PromptKeywordOptions("\nArazi sınırı [Dis/Bosluk/Kirik/Temizle] <Dis>: ");foreach(var k in new[]{"Dis","Bosluk","Kirik","Temizle"})opt.Keywords.Add(k);opt.Keywords.Default="Dis";opt.AllowNone=true;var r=Doc.Editor.GetKeywords(opt);if(r.Status==PromptStatus.Cancel)return;ObjectId id=ObjectId.Null;if(r.StringResult!="Temizle")id=Pick("Kaynak polyline seçin (kırık çizgi kotlu olmalı): ",typeof(Curve));if(id.IsNull&&r.StringResult!="Temizle")return;Run((t,b,m)=>
            {
                // The rows are read before the Temizle branch so that the update path can reuse
                // them. Temizle writes an empty list instead.
                var rows=ReadRecord(t,Doc.Database,"BSH_TERRAIN_BOUND10").ToList();
                if(r.StringResult=="Temizle"){WriteRecord(t,Doc.Database,"BSH_TERRAIN_BOUND10",new string[0]);return;}
                // Suppose a polyline with handle 2A is first saved as "OUTER|2A" and is then
                // picked again with Bosluk. The old row is dropped and "HOLE|2A" is added, so the
                // row count does not change.
                string kind=r.StringResult=="Bosluk"?"HOLE":r.StringResult=="Kirik"?"BREAK":"OUTER",handle=id.Handle.ToString();rows.RemoveAll(v=>v.Split('|')[1]==handle);rows.Add(kind+"|"+handle);
                // ReadTerrainConstraints runs after the write so that it sees the new list. The
                // terrain is rebuilt only when a terrain setting "T" already exists.
                WriteRecord(t,Doc.Database,"BSH_TERRAIN_BOUND10",rows);ReadTerrainConstraints(t);if(Setting(t,"T")!=null)LoadTerrain(t);
                Doc.Editor.WriteMessage("\nArazi "+(kind=="OUTER"?"dış sınırı":kind=="HOLE"?"boşluğu":"kırık çizgisi")+" kaydedildi; "+rows.Count+" sınır / kırık çizgi.");
            });
        }

        /// <summary>
        /// Opens the rule table in a grid and rewrites the whole BSH_RULES10 record on save. Slopes
        /// are stored as percent but shown as 1/n. The mapping x → 100/x is its own inverse: a
        /// stored 0.5 shows as 200, and 200 saves back as 0.5. Zero means off and is never
        /// converted.
        /// </summary>
        [CommandMethod("SBKURUMTABLO")]
        public void RuleTable()
        {
            if(!RequireLicense())return;
            Run((t,b,m)=>{
                var dt=new DataTable();string[] hdr={"Kurum","Tür (* / Atiksu / Yagmur)","Malzeme (* tümü)","Çap alt mm","Çap üst mm","Baca aralığı m (0 kapalı)","Minimum eğim 1/n (0 kapalı)","Maksimum eğim 1/n (0 kapalı)","Örtü alt m (0 kapalı)","Kaynak belge/tarih/madde"};foreach(var h in hdr)dt.Columns.Add(h);
                var rules=ReadRecord(t,Doc.Database,"BSH_RULES10");for(int i=0;i<rules.Length;i++){var fields=rules[i].Split('\t');for(int j=6;j<=7;j++)if(Num(fields[j])>0)fields[j]=F(100/Num(fields[j]));dt.Rows.Add(fields);}
                using(var form=new Form{Text="Çap ve malzemeye bağlı proje kuralları",Width=1300,Height=600,StartPosition=FormStartPosition.CenterParent}){
                    // The dialog stays open when a row fails validation, because DialogResult is
                    // set only after every row passes. Deleted rows are skipped. The slope columns
                    // are turned back to percent before ValidateRule, so the min/max check
                    // compares percent values. Closing the dialog any other way throws
                    // OperationCanceledException out of Run.
                    var grid=new DataGridView{Dock=DockStyle.Fill,DataSource=dt,AutoSizeColumnsMode=DataGridViewAutoSizeColumnsMode.AllCells};var ok=new Button{Text="Doğrula ve kaydet",Dock=DockStyle.Bottom,Height=40};form.Controls.Add(grid);form.Controls.Add(ok);form.Controls.Add(new Label{Dock=DockStyle.Top,Height=54,Text="Kurum: ILBANK / ISKI. Tür: * / Atiksu / Yagmur. Malzeme: * veya BB gibi kod. Ondalık ayırıcı nokta.\nKaynak zorunlu. Eşleşen bütün kurallar denetlenir; bunlar otomatik kurum onayı değildir."});ok.Click+=(s,e)=>{try{var rows=new List<string>();foreach(DataRow row in dt.Rows){if(row.RowState==DataRowState.Deleted)continue;foreach(DataColumn c in dt.Columns)if((row[c]??"").ToString().Contains("\t")||(row[c]??"").ToString().Contains("\n"))throw new System.Exception("Tab/newline kullanmayın.");var values=row.ItemArray.Select(v=>v.ToString()).ToArray();for(int j=6;j<=7;j++)if(Num(values[j])>0)values[j]=F(100/Num(values[j]));ValidateRule(values);rows.Add(string.Join("\t",values));}WriteRecord(t,Doc.Database,"BSH_RULES10",rows.ToArray());form.DialogResult=DialogResult.OK;}catch(System.Exception ex){MessageBox.Show(ex.Message);}};if(ShowBrandedDialog(form)!=DialogResult.OK)throw new OperationCanceledException();
                }});
        }
        /// <summary>
        /// A valid rule has exactly ten fields: a known institution, a kind of *, Atiksu or Yagmur,
        /// a non-blank material, and a non-blank source. Fields 3–8 must be finite and not
        /// negative. The upper diameter must not be below the lower one. A non-zero maximum slope
        /// must not be below the minimum; for example, 10 % against 0.5 % passes.
        /// </summary>
        static void ValidateRule(params string[] fields){if(fields.Length!=10||(fields[0]!="ILBANK"&&fields[0]!="ISKI")||(fields[1]!="*"&&fields[1]!="Atiksu"&&fields[1]!="Yagmur")||!string.IsNullOrWhiteSpace(fields[2])==false||string.IsNullOrWhiteSpace(fields[9])||fields.Any(v=>v.Contains("\t")||v.Contains("\n")))throw new System.Exception("Kurum, tür, malzeme ve kaynak alanlarını kontrol edin.");for(int i=3;i<=8;i++)if(!NetworkEngine.Finite(Num(fields[i]))||Num(fields[i])<0)throw new System.Exception("Kural sayıları sonlu ve negatif olmayan değerler olmalı.");if(Num(fields[4])<Num(fields[3])||Num(fields[7])>0&&Num(fields[7])<Num(fields[6]))throw new System.Exception("Kural alt/üst sınırı ters.");}
        /// <summary>
        /// Each stored rule is revalidated, so one corrupt row throws and stops the audit. A rule
        /// applies only when its institution matches the drawing style. A pipe is checked when its
        /// diameter is within the range, inclusive, and its material and upstream kind match. The
        /// slope is in percent: Za 100, Zb 99.5 over 50 m gives 1 %. Cover is the smaller
        /// ground-minus-invert of the two ends, less the diameter in metres and the wall. For
        /// example, 2.0 − 0.3 − 0.05 gives 1.65.
        /// </summary>
        static void RuleAudit(Transaction t,Model m,List<ProjectIssue> issues){foreach(var row in ReadRecord(t,Doc.Database,"BSH_RULES10")){var fields=row.Split('\t');ValidateRule(fields);if(fields[0]!=DrawingStyle(t).Institution)continue;foreach(var p in m.Pipes){if(p.Diameter<Num(fields[3])||p.Diameter>Num(fields[4])||fields[2]!="*"&&!fields[2].Equals(p.Material,StringComparison.OrdinalIgnoreCase))continue;var kinds=UpstreamKinds(m,p);if(fields[1]!="*"&&!kinds.Contains(fields[1]))continue;var length=Length(m,p);if(length<=0)continue;var slope=(p.Za-p.Zb)/length*100;var ends=m.Nodes.Where(q=>q.Key==p.A||q.Key==p.B).ToList();if(ends.Count!=2)continue;var cover=Math.Min(ends.First(q=>q.Key==p.A).Ground-p.Za,ends.First(q=>q.Key==p.B).Ground-p.Zb)-p.Diameter/1000-Criteria(t).Wall;
                // A zero field turns its check off. Every rule that matches and fails adds its own
                // Engel issue, so one pipe can be reported once for each rule.
                var violations=new List<string>();if(Num(fields[5])>0&&length>Num(fields[5]))violations.Add("baca aralığı");if(Num(fields[6])>0&&slope<Num(fields[6]))violations.Add("minimum eğim");if(Num(fields[7])>0&&slope>Num(fields[7]))violations.Add("maksimum eğim");if(Num(fields[8])>0&&cover<Num(fields[8]))violations.Add("minimum örtü");if(violations.Count>0)issues.Add(new ProjectIssue(p.Id,"Engel",PipeTitle(m,p),"Çapa bağlı kural: "+string.Join(", ",violations)+". Kaynak: "+fields[9]));}}}
        /// <summary>
        /// Each parcel node tied to a network node must find that node and match its invert within
        /// 1 mm. Parcel Z 99.95 against invert 100.00 is below the network and is an Engel. A
        /// parcel above the invert is only an Uyarı. Parcel edges run from A to B, so an upstream Z
        /// that is not higher than the downstream Z is reported.
        /// </summary>
        static void ParcelAudit(Transaction t,Model m,List<ProjectIssue> issues){var pm=ReadParcels(t,Space(t,Doc.Database));foreach(var n in pm.Nodes.Where(v=>v.Network!="")){var network=m.Nodes.FirstOrDefault(q=>q.Key==n.Network);if(network==null)issues.Add(new ProjectIssue(n.Id,"Engel","Parsel","Şebeke bağlantısı bulunamadı."));else if(Math.Abs(n.Z-network.Invert)>.001)issues.Add(new ProjectIssue(n.Id,n.Z<network.Invert?"Engel":"Uyarı","Parsel → "+network.Name,"Bağlantı akar kotu farkı: "+S(n.Z-network.Invert)+" m. Parsel kotu bağımsız bırakılmış olabilir."));}foreach(var e in pm.Edges){var upstream=pm.Nodes.FirstOrDefault(v=>v.Key==e.A);var downstream=pm.Nodes.FirstOrDefault(v=>v.Key==e.B);if(upstream==null||downstream==null)issues.Add(new ProjectIssue(e.Id,"Engel","Parsel","Eksik uç bağlantısı."));else if(upstream.Z<=downstream.Z)issues.Add(new ProjectIssue(e.Id,"Engel","Parsel","Akış yönünde yatay veya ters eğim."));}}
        /// <summary>
        /// Runs only the parcel audit, inside a transaction that is disposed without Commit. Any
        /// exception is shown through Notice.
        /// </summary>
        [CommandMethod("SBPARSELKONTROL")]
        public void ParcelCheck(){if(!RequireLicense())return;try{using(var t=Doc.Database.TransactionManager.StartTransaction()){var issues=new List<ProjectIssue>();ParcelAudit(t,Read(t,Doc.Database),issues);ShowIssues(issues,"Parsel bağlantı kontrolü");}}catch(System.Exception ex){Notice(ex.Message);}}
        /// <summary>
        /// Lists the issues and, once the dialog closes, zooms to the one picked with the button or
        /// a double-click. Closing any other way leaves the target null, so no zoom happens. The
        /// same applies to issues that carry ObjectId.Null.
        /// </summary>
        static void ShowIssues(List<ProjectIssue> issues,string title)
        {
            using(var form=new Form{Text=title,Width=1200,Height=650,StartPosition=FormStartPosition.CenterParent})
            {
                // The "No" column stores each issue's index in the list. A row stays tied to its
                // issue even after the view is filtered.
                var dt=new DataTable();string[] hdr={"No","Düzey","Eleman","Açıklama","İzlenecek adım"};foreach(var h in hdr)dt.Columns.Add(h);for(int i=0;i<issues.Count;i++){var issue=issues[i];dt.Rows.Add(i.ToString(),issue.Level,issue.Element,issue.Message,IssueHelp(issue.Message));}
                var grid=new DataGridView{Dock=DockStyle.Fill,DataSource=dt,ReadOnly=true,AllowUserToAddRows=false,AutoSizeColumnsMode=DataGridViewAutoSizeColumnsMode.AllCells,SelectionMode=DataGridViewSelectionMode.FullRowSelect};
                // The LIKE wildcards and brackets are wrapped in brackets so that they match
                // literally, and single quotes are doubled. For example, typing 50% builds the
                // pattern 50[%].
                var filter=new TextBox{Dock=DockStyle.Top};filter.TextChanged+=delegate{var pattern=System.Text.RegularExpressions.Regex.Replace(filter.Text,@"[\[\]*%]","[$0]").Replace("'","''");dt.DefaultView.RowFilter="No like '%"+pattern+"%' or Düzey like '%"+pattern+"%' or Eleman like '%"+pattern+"%' or Açıklama like '%"+pattern+"%'";};
                // The variable visible is first the grid row index, which matches DefaultView
                // order because the grid is bound to it. It is then reused for the parsed "No"
                // value, which is range-checked before it indexes issues.
                var ok=new Button{Text="Seçili bulguyu çizimde göster",Dock=DockStyle.Bottom,Height=40};ObjectId target=ObjectId.Null;Action choose=delegate{var visible=grid.SelectedRows.Count>0?grid.SelectedRows[0].Index:(grid.CurrentRow!=null?grid.CurrentRow.Index:-1);if(visible>=0&&int.TryParse(dt.DefaultView[visible]["No"].ToString(),out visible)&&visible>=0&&visible<issues.Count)target=issues[visible].Id;};
                ok.Click+=delegate{choose();form.DialogResult=DialogResult.OK;};grid.CellDoubleClick+=delegate{choose();form.DialogResult=DialogResult.OK;};
                form.Controls.Add(grid);form.Controls.Add(filter);form.Controls.Add(new Label{Dock=DockStyle.Top,Height=42,Text=issues.Count+" bulgu. Filtre: düzey, hat/eleman veya açıklama yazın. Çift tıklayarak çizime gidin."});form.Controls.Add(ok);ShowBrandedDialog(form);if(!target.IsNull)ZoomIssue(target);
            }
        }
        /// <summary>
        /// The checks are ordinal and case-sensitive, and the first match wins. A rule message such
        /// as "Çapa bağlı kural: minimum eğim" misses "çap" because of the capital Ç, so it gets
        /// the profile advice through "eğim".
        /// </summary>
        static string IssueHelp(string message){if(message.Contains("kimli"))return "COPY yerine şebeke çizim araçlarını kullanın; yinelenen elemanı inceleyin.";if(message.Contains("Arazi")||message.Contains("arazi")||message.Contains("Yüzey"))return "SBARAZIYONET: kaynakları ve yüzey kapsamını kontrol edin.";if(message.Contains("çap")||message.Contains("doluluk")||message.Contains("kapasite"))return "SBBORUHESAP ve SBCAPKATALOG: debi, katalog ve çap kilidini inceleyin.";if(message.Contains("kot")||message.Contains("eğim")||message.Contains("örtü"))return "Profilde kotları ve kilitleri inceleyin; SBOZELLIK / SBTASARIM.";return "Elemanı çizimde gösterin; kaynak veriyi ve proje kriterini kontrol edin.";}
        /// <summary>
        /// Runs the general, parcel and crossing-source audits. It then warns about every node that
        /// has no name tag, which is a label whose data has "TEXT" at index 1 and "N:"+key at index
        /// 2.
        /// </summary>
        [CommandMethod("SBSAGLIK")]
        public void Health()
        {
            // Labels that are not entities, or whose Data is null or shorter than three items, are
            // dropped before the tag lookup.
            if(!RequireLicense())return;try{using(Transaction t=Doc.Database.TransactionManager.StartTransaction()){var m=Read(t,Doc.Database);var issues=SafeAudit(t,m);ParcelAudit(t,m,issues);CrossingSourceIssues(t,issues);var tags=m.Labels.Select(id=>t.GetObject(id,OpenMode.ForRead) as Entity).Where(e=>(object)e!=null).Select(Data).Where(x=>x!=null&&x.Length>2&&x[1]=="TEXT").ToList();
                    foreach(var n in m.Nodes)if(!tags.Any(x=>x[2]=="N:"+n.Key))issues.Add(new ProjectIssue(n.Id,"Uyarı",n.Name,"Baca ad etiketi eksik. SBYENILE ile yeniden üretin."));
                    ShowIssues(issues,"Çizim sağlık kontrolü — veriyi değiştirmez");}}catch(System.Exception ex){Notice(ex.Message);}
        }
        /// <summary>
        /// Shows counts of what would be rebuilt, and asks for confirmation. The only change it
        /// makes is emptying the BSH_RENDER10 record; refusing throws OperationCanceledException.
        /// </summary>
        [CommandMethod("SBONAR")]
        public void RepairPreview(){if(!RequireLicense())return;Run((t,b,m)=>{var dt=new DataTable();dt.Columns.Add("İşlem");dt.Columns.Add("Kapsam");dt.Rows.Add("Etiket ve profil çizimini yeniden üret",m.Nodes.Count+" baca / "+m.Pipes.Count+" boru / "+m.Profiles.Count+" profil");dt.Rows.Add("Parsel görünümünü güncelle",ReadParcels(t,b).Nodes.Count+" parsel bacası");if(!Preview("Çizim onarımı önizlemesi",dt,"Yalnız modelden üretilen görünüm yeniden kurulur. Kotlar, çaplar ve bağlantılar korunur. Yinelenen kimlik ve kopuk bağlantılar için SBSAGLIK listesindeki elemanları ayrıca düzeltin.",true))throw new OperationCanceledException();WriteRecord(t,Doc.Database,"BSH_RENDER10",new string[0]);});}
        [CommandMethod("SBGECIS")]
        public void CrossingInput()
        {
            // Stores a name for a picked LINE through WriteIdentifier, with "Altyapı" as the
            // default. Nothing is written when Prompt returns false.
            if(!RequireLicense())return;var id=Pick("Diğer altyapının düz LINE elemanını seçin: ",typeof(Line));if(id.IsNull)return;Run((t,b,m)=>{var line=(Line)t.GetObject(id,OpenMode.ForRead);string name="Altyapı";if(Prompt("Hat/altyapı adı:",ref name))WriteIdentifier(t,b.ObjectId,line.ObjectId,"Altyapı",name);});
        }
        [CommandMethod("SBGECISYONET")]
        public void CrossingManager()
        {
            // List item i is built from row i in the same order. This lets the checked indices
            // select which rows to drop. A row without a tab shows as "Bozuk kayıt" and can still
            // be removed.
            if(!RequireLicense())return;Run((t,b,m)=>{var rows=ReadRecord(t,Doc.Database,"BSH_CROSS10").ToList();using(var form=new Form{Text="Altyapı kayıtları — kaynak çizgi korunur",Width=800,Height=480,StartPosition=FormStartPosition.CenterParent}){var list=new CheckedListBox{Dock=DockStyle.Fill,CheckOnClick=true};foreach(var row in rows){var v=row.Split('\t');list.Items.Add(v[0]+" | "+(v.Length>1?v[1]:"Bozuk kayıt"));}var ok=new Button{Text="İşaretli kayıt ilişkilerini kaldır",Dock=DockStyle.Bottom,Height=42};ok.Click+=delegate{form.DialogResult=DialogResult.OK;};form.Controls.Add(list);form.Controls.Add(ok);if(ShowBrandedDialog(form)!=DialogResult.OK)throw new OperationCanceledException();var remove=new HashSet<int>(list.CheckedIndices.Cast<int>());WriteRecord(t,Doc.Database,"BSH_CROSS10",rows.Where((v,i)=>!remove.Contains(i)));}});
        }
        /// <summary>
        /// Accepts a crossing row only when it has 5 or 7 fields, every field from index 2 on
        /// parses to a finite number, and field 0 is a hex handle of a Line that is not erased. Any
        /// parse or lookup exception yields false. fields is set before the checks, so callers can
        /// still report field 0 of a bad row.
        /// </summary>
        static bool CrossingSource(Transaction t,string row,out string[] fields,out Line line)
        {
            fields=row.Split('\t');line=null;
            try{if(fields.Length!=5&&fields.Length!=7)return false;for(int i=2;i<fields.Length;i++)if(!NetworkEngine.Finite(Num(fields[i])))return false;var id=Doc.Database.GetObjectId(false,new Handle(long.Parse(fields[0],NumberStyles.HexNumber)),0);if(id.IsErased)return false;line=t.GetObject(id,OpenMode.ForRead) as Line;return line!=null;}catch{return false;}
        }
        static void CrossingSourceIssues(Transaction t,List<ProjectIssue> issues)
        {
            // These issues carry ObjectId.Null, so ShowIssues cannot zoom to them.
            foreach(var row in ReadRecord(t,Doc.Database,"BSH_CROSS10")){string[] fields;Line line;if(!CrossingSource(t,row,out fields,out line))issues.Add(new ProjectIssue(ObjectId.Null,"Engel","Altyapı kaynağı "+fields[0],"Kaynak çizgi silinmiş veya kayıt bozuk. SBGECISYONET ile kaydı kaldırıp SBGECIS ile yeniden tanımlayın."));}
        }
        /// <summary>
        /// Pairs every valid crossing row with every pipe that has both end nodes, whether or not
        /// the two actually meet.
        /// </summary>
        static List<Crossing> Crossings(Transaction t,Model m)
        {
            var list=new List<Crossing>();
            foreach(var row in ReadRecord(t,Doc.Database,"BSH_CROSS10"))
            {
                string[] fields;Line line;if(!CrossingSource(t,row,out fields,out line))continue;
                foreach(var p in m.Pipes)
                {
                    var a=m.Nodes.FirstOrDefault(n=>n.Key==p.A);var b=m.Nodes.FirstOrDefault(n=>n.Key==p.B);if(a==null||b==null)continue;
                    var pa=a.P;var pb=b.P;
                    // crosses records whether the plan segments intersect. The ratio from this
                    // call is overwritten by the next one.
                    bool crosses=SurveyGeometry.Crossing(Survey(pa),Survey(pb),Survey(line.StartPoint),Survey(line.EndPoint),out double ratio,out double lineRatio);
                    // The gap is the plan distance less the pipe's outer radius (Diameter/2000),
                    // the wall, and half the other line's width. Width is field 5 in seven-field
                    // rows and top minus bottom otherwise. For example, 1.0 − 0.2 − 0.05 − 0.1
                    // gives 0.65.
                    double horizontalGap=SurveyGeometry.SegmentDistance(Survey(pa),Survey(pb),Survey(line.StartPoint),Survey(line.EndPoint),out ratio,out lineRatio)-p.Diameter/2000-Criteria(t).Wall-(fields.Length>5?Num(fields[5]):Num(fields[3])-Num(fields[2]))/2;
                    // The invert is interpolated at the ratio from SegmentDistance.
                    var invert=p.Za+(p.Zb-p.Za)*ratio;
                    var pipeBottom=invert-Criteria(t).Wall;
                    var pipeTop=invert+p.Diameter/1000+Criteria(t).Wall;
                    var otherBottom=Num(fields[2]);
                    var otherTop=Num(fields[3]);
                    // Whichever line is higher, this gives the clear distance between the outer
                    // faces, and it is negative when they overlap. For example, a pipe top of
                    // 98.35 and another bottom of 99.8 give 1.45.
                    var gap=Math.Max(otherBottom-pipeTop,pipeBottom-otherTop);
                    // Five-field rows have no horizontal requirement, so 0 is used.
                    list.Add(new Crossing{Pipe=p,Name=fields[1],Point=pa+(pb-pa)*ratio,Ratio=ratio,Bottom=otherBottom,Top=otherTop,Gap=gap,Required=Num(fields[4]),IsCrossing=crosses,HorizontalGap=horizontalGap,RequiredHorizontal=fields.Length>6?Num(fields[6]):0});
                }
            }
            return list;
        }
        /// <summary>
        /// Both gaps are always printed, but the limit quoted is the vertical one for a real
        /// crossing and the horizontal one for an approach.
        /// </summary>
        static string CrossingMessage(Crossing c){return c.Name+": "+(c.IsCrossing?"kesişim":"yaklaşım")+"; düşey dış açıklık "+S(c.Gap)+" m; yatay dış açıklık "+S(c.HorizontalGap)+" m. Denetlenen sınır: "+(c.IsCrossing?"düşey "+S(c.Required):"yatay "+S(c.RequiredHorizontal))+" m.";}
        /// <summary>
        /// Only crossings flagged as Violates are listed. Real crossings are Engel and approaches
        /// are Uyarı, and broken source rows are added after them.
        /// </summary>
        [CommandMethod("SBGECISKONTROL")]
        public void CrossingCheck(){if(!RequireLicense())return;try{using(var t=Doc.Database.TransactionManager.StartTransaction()){var m=Read(t,Doc.Database);var issues=Crossings(t,m).Where(c=>c.Violates).Select(c=>new ProjectIssue(c.Pipe.Id,c.IsCrossing?"Engel":"Uyarı",c.Name,CrossingMessage(c))).ToList();CrossingSourceIssues(t,issues);ShowIssues(issues,"Altyapı geçişleri ve yatay yaklaşım");}}catch(System.Exception ex){Notice(ex.Message);}}
    }
}
