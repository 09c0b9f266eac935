/*
 * Splits one drawing into two systems, AT and YS, and opens with a test command that checks parcel
 * editing against the main network. The active system is a raw record under BSH_SYS_ACTIVE12, and
 * the shown flags are a two-value record under BSH_SYS_VISIBLE12. Each network entity carries a
 * SystemApp XData tag, and its layer gets a BS_AT_ or BS_YS_ prefix. Keys passed through
 * ReadRecord and WriteRecord get a YS12_ prefix while YS is active, so both systems keep separate
 * settings in one dictionary. The commands change these records and then call SystemLayers so
 * layer placement and on/off state follow them.
 */
using System; using System.Collections; using System.Collections.Generic; using System.Globalization; using System.IO; using System.Linq; using System.Reflection; using System.Text; using System.Windows.Forms;
using Gssoft.Gscad.ApplicationServices; using Gssoft.Gscad.DatabaseServices; using Gssoft.Gscad.EditorInput; using Gssoft.Gscad.Geometry; using Gssoft.Gscad.Runtime; using Gssoft.Gscad.Colors; using Gssoft.Gscad.Windows; using Gssoft.Gscad.GraphicsInterface;
namespace Sebeke{public partial class Plugin:IExtensionApplication{
/// <summary>
/// Test run inside one transaction that is never committed, so disposing it rolls back every parcel
/// edit; the assertion results go to a log file through PlanLog.
/// </summary>
[CommandMethod("SBTESTPARSEL11")]public void TestParcel11(){if(!RequireLicense())return;var log=new List<string>();try{using(var t=Doc.Database.TransactionManager.StartTransaction()){
Setup(t,Doc.Database);ParcelLayers(t);
var owner=Space(t,Doc.Database);
var model=Read(t,Doc.Database);
// Hash of the main network taken before any parcel edit; the last assertion recomputes it to show
// that parcel work leaves the main calculation unchanged.
var hash=CalculationHash(t,model);
var pm=new ParcelModel();
var group=CreateParcelGroup(t,owner,pm,"TEST11");
var options=new ParcelOptions{StartZ=100,Denom=200};
var n1=CreateParcelNode(t,owner,pm,model,group.Key,new Point3d(25000,25000,0),100,null,options);
var middle=CreateParcelNode(t,owner,pm,model,group.Key,new Point3d(25020,25000,0),99.9,n1,options);
var n2=CreateParcelNode(t,owner,pm,model,group.Key,new Point3d(25040,25000,0),99.8,middle,options);
var e1=NewParcelEdge(t,owner,pm,group.Key,n1,middle,new ParcelEdge());
var e2=NewParcelEdge(t,owner,pm,group.Key,middle,n2,e1);
ValidateParcel(pm);
// The click at (25010,25007) is projected onto e1, giving (25010,25000), halfway along n1 to
// middle, so Z is interpolated as (100+99.9)/2 = 99.95.
var inserted=InsertParcel(t,owner,pm,e1,new Point3d(25010,25007,0));
AssertTest(inserted.P.DistanceTo(new Point3d(25010,25000,0))<1e-8,"Yeni baca boruya izdüşürülür",log);
AssertTest(Math.Abs(inserted.Z-99.95)<1e-8,"Yeni akar kotu doğrusal hesaplanır",log);
AssertTest(pm.Nodes.Count==4&&pm.Edges.Count==3,"Ekleme bir baca ve bir boru artırır",log);
AssertTest(middle.Parent==inserted.Key&&inserted.Parent==n1.Key,"Otomatik kot bağı araya eklenen bacadan devam eder",log);
RemoveParcelNode(t,owner,pm,inserted);
AssertTest(pm.Nodes.Count==3&&pm.Edges.Count==2&&e1.B==middle.Key,"Ara baca silme hattı tamamlar",log);
AssertTest(Math.Abs(middle.Z-99.9)<1e-8&&Math.Abs(n2.Z-99.8)<1e-8,"Silme uç kotları korur",log);
AssertTest(!pm.Nodes.Any(n=>n.Parent==inserted.Key||n.Child==inserted.Key),"Silinen bacaya kot bağı kalmaz",log);

// Splitting at middle gives e1 a new group while e2 keeps the original one; middle belongs to both
// groups without being duplicated.
var splitKey=SplitParcel(t,owner,pm,e2,middle,"TEST11");
AssertTest(pm.Groups.Count==2&&pm.Nodes.Count==3&&pm.Edges.Count==2,"Bölme ortak bacayı çoğaltmaz",log);
AssertTest(e1.Group==splitKey&&e2.Group==group.Key,"Menba ve mansap ayrı hat adını alır",log);
AssertTest(GroupMembers(pm,splitKey).Any(c=>c.Key==middle.Key)&&GroupMembers(pm,group.Key).Any(c=>c.Key==middle.Key),"Ortak baca iki hat üyeliğinde bulunur",log);
ValidateParcel(pm);

JoinParcel(t,owner,pm,e2,e1);
AssertTest(pm.Groups.Count==1 && pm.Edges.All(e=>e.Group==group.Key),"Ortak bacada birleştirme ilk hat adını korur",log);
AssertTest(pm.Edges.Count==2 && pm.Nodes.Count==3,"Birleştirme mükerrer geometri oluşturmaz",log);
// Start node of each edge before reversing; after one reversal every end node must equal it, and a
// second reversal restores it.
var original=pm.Edges.ToDictionary(p=>p.Key,p=>p.A);
ReverseParcel(t,pm,group.Key);
AssertTest(pm.Edges.All(p=>p.B==original[p.Key]),"Hat yönü bütün borularda ters çevrilir",log);
AssertTest(n1.Z==100&&Math.Abs(n2.Z-99.8)<1e-8,"Ters çevirme fiziksel kotları korur",log);
ReverseParcel(t,pm,group.Key);
AssertTest(pm.Edges.All(p=>p.A==original[p.Key]),"İkinci ters çevirme başlangıç yönünü geri getirir",log);
// Removing an end node, or a node with a non-empty Network, must throw; Network is reset
// afterwards so later steps can edit middle.
var anchorFailed=false;try{RemoveParcelNode(t,owner,pm,n1);}catch{anchorFailed=true;}
AssertTest(anchorFailed&&pm.Nodes.Count==3,"Uç baca hat tamamlama ile silinmez",log);
middle.Network="test-anchor";var inUseFailed=false;
try{RemoveParcelNode(t,owner,pm,middle);}catch{inUseFailed=true;}
AssertTest(inUseFailed,"Şebeke bağlantı bacası korunur",log);middle.Network="";
splitKey=SplitParcel(t,owner,pm,e2,middle,"TEST11");
DeleteParcelGroup(t,pm,group.Key);
AssertTest(pm.Nodes.Any(n=>n.Key==middle.Key)&&middle.Group==splitKey,"Grup silme ortak bacayı kalan hatta aktarır",log);
AssertTest(pm.Edges.Count==1&&pm.Nodes.Count==2,"Grup silme sadece kendi bağımsız elemanlarını kaldırır",log);
ValidateParcel(pm);
var second=CreateParcelGroup(t,owner,pm,"TEST11");
var secondStart=CreateParcelNode(t,owner,pm,model,second.Key,new Point3d(25050,25000,0),99.75,null,options);
var secondEnd=CreateParcelNode(t,owner,pm,model,second.Key,new Point3d(25070,25000,0),99.65,secondStart,options);
var secondEdge=NewParcelEdge(t,owner,pm,second.Key,secondStart,secondEnd,e1);
JoinParcel(t,owner,pm,e1,secondEdge);
AssertTest(pm.Groups.Count==1&&pm.Edges.Count==3,"Ayrık iki hat araya bağlantı borusu eklenerek birleşir",log);
AssertTest(pm.Edges.Any(e=>e.A==middle.Key&&e.B==secondStart.Key),"Yeni bağlantı ilk mansaptan ikinci menbaya gider",log);
RenderParcels(t,owner);
var reloaded=ReadParcels(t,owner);
AssertTest(pm.Nodes.All(n=>reloaded.Nodes.Any(r=>r.Key==n.Key&&r.Group==n.Group&&r.P.DistanceTo(n.P)<1e-6)),"Düzenlenen bacalar CAD verisinden yeniden okunur",log);
AssertTest(pm.Edges.All(e=>reloaded.Edges.Any(r=>r.Key==e.Key&&r.A==e.A&&r.B==e.B)),"Boru uçları CAD verisinde korunur",log);
AssertTest(CalculationHash(t,Read(t,Doc.Database))==hash,"Parsel düzenlemeleri ana şebeke hesabını değiştirmez",log);
}}catch(System.Exception ex){log.Add("FAIL: "+ex);}PlanLog("v11-parsel-test.txt",log);}
/// <summary>
/// A missing or empty record, or any value other than YS, means AT.
/// </summary>
static string Active(Transaction t,Database db){var raw=ReadRaw(t,db,"BSH_SYS_ACTIVE12");return raw.Length>0&&raw[0]=="YS"?"YS":"AT";}
static string SystemName(string s){return s=="YS"?"Yağmursuyu":"Atıksu";}
/// <summary>
/// Label offsets and the terrain cache belong to one system, so they are reset whenever the active
/// system changes.
/// </summary>
static void SetActive(Transaction t,Database db,string s){WriteRaw(t,db,"BSH_SYS_ACTIVE12",new[]{s});labelOffsets.Clear();terrainCache.Remove(db.BlockTableId);activeTerrain=null;terrainError="";}
/// <summary>
/// Example: under YS, key BSH_X becomes YS12_BSH_X; under AT it stays BSH_X. BSH_SCHEMA and
/// BSH_SYS_ keys are shared by both systems.
/// </summary>
static string ScopedKey(Transaction t,Database db,string key){return key=="BSH_SCHEMA"||key.StartsWith("BSH_SYS_")?key:(Active(t,db)=="YS"?"YS12_":"")+key;}
static string[] ReadRecord(Transaction t,Database db,string key){return ReadRaw(t,db,ScopedKey(t,db,key));}
static void WriteRecord(Transaction t,Database db,string key,IEnumerable<string> values){WriteRaw(t,db,ScopedKey(t,db,key),values);}
/// <summary>
/// An entity without the SystemApp tag counts as AT, so untagged drawings read as AT.
/// </summary>
static string EntitySystem(Entity e){using(var xdata=e.GetXDataForApplication(SystemApp)){if(xdata==null)return "AT";var v=xdata.AsArray();return v.Length>1&&Convert.ToString(v[1].Value)=="YS"?"YS":"AT";}}
/// <summary>
/// Without a database or an open top transaction no filtering happens, and the entity is treated as
/// part of the system.
/// </summary>
static bool InSystem(Entity e){if(e.Database==null)return true;var t=e.Database.TransactionManager.TopTransaction;return t==null||EntitySystem(e)==Active(t,e.Database);}
static string BaseLayer(string layer){return layer.StartsWith("BS_AT_")||layer.StartsWith("BS_YS_")?layer.Substring(6):layer;}
/// <summary>
/// Index 0 is AT and 1 is YS; fewer than two flags means shown, and only "0" hides.
/// </summary>
static bool Shown(Transaction t,Database db,string system){var raw=ReadRaw(t,db,"BSH_SYS_VISIBLE12");return raw.Length<2||raw[system=="YS"?1:0]!="0";}
/// <summary>
/// Example: layer Pipe or BS_AT_Pipe for system YS gives BS_YS_Pipe. A new layer copies color,
/// lineweight, linetype and plot flag from the unprefixed layer when that layer exists, and starts
/// off when its system is hidden.
/// </summary>
static string SystemLayer(Transaction t,Database db,string layer,string system){
var baseName=BaseLayer(layer);var name="BS_"+system+"_"+baseName;
var lt=(LayerTable)t.GetObject(db.LayerTableId,OpenMode.ForRead);
if(!lt.Has(name)){LayerTableRecord rec;var created=new LayerTableRecord{Name=name};rec=created;
if(lt.Has(baseName)){var source=(LayerTableRecord)t.GetObject(lt[baseName],OpenMode.ForRead);rec.Color=source.Color;rec.LineWeight=source.LineWeight;rec.LinetypeObjectId=source.LinetypeObjectId;rec.IsPlottable=source.IsPlottable;}
rec.IsOff=!Shown(t,db,system);lt.UpgradeOpen();lt.Add(rec);t.AddNewlyCreatedDBObject(rec,true);}
return name;
}
static void RegisterSystem(Transaction t,Database db){var apps=(RegAppTable)t.GetObject(db.RegAppTableId,OpenMode.ForRead);
if(!apps.Has(SystemApp)){apps.UpgradeOpen();RegAppTableRecord record;var created=new RegAppTableRecord{Name=SystemApp};record=created;apps.Add(record);t.AddNewlyCreatedDBObject(record,true);}
}
/// <summary>
/// Skips tagging when the entity has no database or no top transaction. An entity that already has
/// a system tag or network data from a system other than the active one throws, so data cannot move
/// between systems unnoticed.
/// </summary>
static void TagSystem(Entity e){
if(e.Database==null)return;var t=e.Database.TransactionManager.TopTransaction;if(t==null)return;
RegisterSystem(t,e.Database);
var active=Active(t,e.Database);
using(var oldSys=e.GetXDataForApplication(SystemApp)){using(var oldApp=e.GetXDataForApplication(AppName)){
if((oldSys!=null||oldApp!=null)&&EntitySystem(e)!=active)throw new System.Exception("Bu nesne diğer sisteme ait. Önce SBSISTEM ile etkin sistemi değiştirin.");
}}
var rb=new ResultBuffer(new TypedValue(1001,SystemApp),new TypedValue(1000,active));try{e.XData=rb;}finally{if(rb!=null)rb.Dispose();}
e.Layer=SystemLayer(t,e.Database,e.Layer,active);
}
/// <summary>
/// Moves every model-space entity with AppName data onto the layer of its own tagged system, then
/// turns each BS_ layer off or on from the visibility flags.
/// </summary>
static void SystemLayers(Transaction t,Database db){
var space=Space(t,db);
foreach(ObjectId id in space){var e=t.GetObject(id,OpenMode.ForRead) as Entity;if(e==null)continue;
using(var xdata=e.GetXDataForApplication(AppName)){if(xdata==null)continue;}
string target=SystemLayer(t,db,e.Layer,EntitySystem(e));
if(e.Layer!=target){e.UpgradeOpen();e.Layer=target;}
}
var lt=(LayerTable)t.GetObject(db.LayerTableId,OpenMode.ForRead);
foreach(ObjectId id in lt){var rec=(LayerTableRecord)t.GetObject(id,OpenMode.ForRead);if(!rec.Name.StartsWith("BS_AT_")&&!rec.Name.StartsWith("BS_YS_"))continue;bool off=!Shown(t,db,rec.Name.StartsWith("BS_YS_")?"YS":"AT");if(rec.IsOff!=off){rec.UpgradeOpen();rec.IsOff=off;}}
}
[CommandMethod("SBSISTEM")]public void SystemManager(){if(!RequireLicense())return;
Run((t,b,model)=>{string active=Active(t,Doc.Database);
using(var f=new Fields("Atıksu / yağmursuyu sistemleri")){f.Height=510;
var sys=new ComboBox{DropDownStyle=ComboBoxStyle.DropDownList};sys.Items.AddRange(new object[]{"Atıksu","Yağmursuyu"});sys.SelectedIndex=active=="YS"?1:0;f.Add("Etkin çizim ve hesap sistemi",sys);
var wasteVisible=f.Flag("Atıksu sistemini göster",Shown(t,Doc.Database,"AT"));
var rainVisible=f.Flag("Yağmursuyu sistemini göster",Shown(t,Doc.Database,"YS"));
f.Add("Çalışma kapsamı",new Label{AutoSize=true,Text="Çizim, düzenleme, havza, hesap ve profil komutları etkin sistemde çalışır. Görünürlük hesabı değiştirmez. Eski çizimler ilk açılışta Atıksu kabul edilir; yağmursuyu ise SBSISTEMTURU kullanın."});
if(ShowBrandedDialog(f)!=DialogResult.OK)return;
// Visibility is written before SystemLayers runs, so the layer on/off state uses the new flags.
WriteRaw(t,Doc.Database,"BSH_SYS_VISIBLE12",new[]{wasteVisible.Checked?"1":"0",rainVisible.Checked?"1":"0"});
SetActive(t,Doc.Database,sys.SelectedIndex==1?"YS":"AT");SystemLayers(t,Doc.Database);Doc.Editor.WriteMessage("\nEtkin sistem: "+SystemName(Active(t,Doc.Database)));}});}
[CommandMethod("SBATIKSUACIKAPAT")]public void ToggleWaste(){if(!RequireLicense())return;ToggleSystem("AT");}
[CommandMethod("SBYAGMURACIKAPAT")]public void ToggleRain(){if(!RequireLicense())return;ToggleSystem("YS");}
static void ToggleSystem(string system){
// Both current flags are read, so the record is rewritten with the other system's flag unchanged.
Run((t,b,model)=>{var visible=new[]{Shown(t,Doc.Database,"AT")?"1":"0",Shown(t,Doc.Database,"YS")?"1":"0"};int index=system=="YS"?1:0;
visible[index]=visible[index]=="1"?"0":"1";
WriteRaw(t,Doc.Database,"BSH_SYS_VISIBLE12",visible);
SystemLayers(t,Doc.Database);Doc.Editor.WriteMessage("\nSistem görselliği güncellendi.");});}
[CommandMethod("SBSISTEMTURU")]public void ConvertLegacy(){if(!RequireLicense())return;
// The target is made active only long enough to Read its model within the same transaction, then
// the old system is restored; conversion is refused unless the target has no nodes, pipes or
// basins.
Run((t,b,m)=>{string old=Active(t,Doc.Database),target=old=="AT"?"YS":"AT";SetActive(t,Doc.Database,target);var model=Read(t,Doc.Database);bool empty=model.Nodes.Count+model.Pipes.Count+model.Basins.Count==0;SetActive(t,Doc.Database,old);if(!empty)throw new System.Exception("Hedef sistem dolu. Tür değiştirme yalnız boş hedef sisteme yapılır.");
using(var f=new Fields("Mevcut sistemin türünü değiştir")){f.Add("İşlem",new Label{Text=SystemName(old)+" → "+SystemName(target)+". Etkin sistemin bütün elemanları ve ayarları aktarılır. Havza yöntemlerini ayrıca kontrol edin.",AutoSize=true});if(ShowBrandedDialog(f)!=DialogResult.OK)return;}
// Data returns a list only for entities of the still-active old system, so only those are
// collected.
var entities=new List<Entity>();foreach(ObjectId id in b){var e=t.GetObject(id,OpenMode.ForRead) as Entity;if(e!=null&&Data(e)!=null)entities.Add(e);}
// The tag is written directly because TagSystem would tag with the active system, which is still
// the old one here.
foreach(var e in entities){e.UpgradeOpen();var rb=new ResultBuffer(new TypedValue(1001,SystemApp),new TypedValue(1000,target));try{e.XData=rb;}finally{if(rb!=null)rb.Dispose();}e.Layer=SystemLayer(t,Doc.Database,e.Layer,target);}
var dictionary=(DBDictionary)t.GetObject(Doc.Database.NamedObjectsDictionaryId,OpenMode.ForRead);var updates=new Dictionary<string,string[]>();
// Source records are copied, not removed: AT to YS prefixes BSH_ keys with YS12_, and YS to AT
// strips the five-character YS12_ prefix; shared keys are skipped. Writes wait until after the
// loop, so the dictionary is not changed while it is enumerated.
foreach(DBDictionaryEntry item in dictionary){string key=item.Key;if(key=="BSH_SCHEMA"||key.StartsWith("BSH_SYS_"))continue;
if(old=="AT"&&key.StartsWith("BSH_"))updates["YS12_"+key]=ReadRaw(t,Doc.Database,key);
if(old=="YS"&&key.StartsWith("YS12_BSH_"))updates[key.Substring(5)]=ReadRaw(t,Doc.Database,key);}
foreach(var item in updates)WriteRaw(t,Doc.Database,item.Key,item.Value);SetActive(t,Doc.Database,target);SystemLayers(t,Doc.Database);});}
}}
