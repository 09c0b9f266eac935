/*
 * Decides where parcel lines attach and how far they stay clear of a node, writes parcel invert
 * labels, and pushes plan invert labels apart so they do not overlap. The collision pass works on
 * one block table record: texts with a pending angle in invertAngles are moved in ordinal key
 * order, and every other plan text is a fixed obstacle. It also builds a "Şebeke" tab with
 * collapsible groups of command buttons.
 */
using System;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Gssoft.Gscad.ApplicationServices;
using Gssoft.Gscad.Colors;
using Gssoft.Gscad.DatabaseServices;
using Gssoft.Gscad.EditorInput;
using Gssoft.Gscad.Geometry;
using Gssoft.Gscad.Runtime;
using Microsoft.Win32;

namespace Sebeke {
 public partial class Plugin : IExtensionApplication {
static double ParcelClearance(Transaction t,ParcelNode n,Vector3d direction,Model network=null){
// A parcel linked to a manhole found in the model takes that circle's radius. Otherwise, for a
// unit direction, it returns the distance to the edge of a square with 0.4 half-width, aligned
// with the block rotation. Along an axis this is 0.4; at 45° it is 0.4/0.7071 ≈ 0.566.
if(!string.IsNullOrEmpty(n.Network)){var main=(network??Read(t,Doc.Database)).Nodes.FirstOrDefault(x=>SameId(EntityKey(t,x.Id),n.Network));if(main!=null)return ((Circle)t.GetObject(main.Id,OpenMode.ForRead)).Radius;}var block=t.GetObject(n.Id,OpenMode.ForRead)as BlockReference;double angle=block==null?0:block.Rotation;var u=new Vector3d(Math.Cos(angle),Math.Sin(angle),0);var v=new Vector3d(-u.Y,u.X,0);return .4/Math.Max(Math.Abs(direction.DotProduct(u)),Math.Abs(direction.DotProduct(v)));}
/// <summary>
/// Yes clears Parent and copies the manhole invert into Z. No only clears FollowNetwork and leaves
/// Parent and Z as they were.
/// </summary>
static void SetParcelAnchorChoice(ParcelNode n,Node main,bool useNetwork){n.FollowNetwork=useNetwork;if(useNetwork){n.Parent="";n.Z=main.Invert;}}
static void ChooseParcelAnchor(ParcelNode n,Model network,ParcelOptions options){
// Nothing changes when the prompt is off, when the parcel has no network key, or when that manhole
// is not in the model.
if(!options.AskNetwork||n.Network=="")return;var main=network.Nodes.FirstOrDefault(x=>SameId(x.Key,n.Network));if(main==null)return;
var choice=MessageBox.Show("Şebeke bacasının akar kotuna bağlanılsın mı?\n\nBaca: "+main.Name+"\nŞebeke akar kotu: "+D2(main.Invert)+"\nParselin hesaplanan / başlangıç kotu: "+D2(n.Z)+"\n\nEvet: şebeke akar kotunu kullan ve sonraki revizyonları takip et.\nHayır: parselin kendi kotunu ve eğim bağıntısını koru.\nİptal: bu çizim işlemini geri al.","Kuzey CalriRio | Parsel bağlantısı",MessageBoxButtons.YesNoCancel,MessageBoxIcon.Question);
// Cancel is raised as an exception, so the caller's whole operation stops instead of going on with
// a default.
if(choice==DialogResult.Cancel)throw new OperationCanceledException();
SetParcelAnchorChoice(n,main,choice==DialogResult.Yes);
}
static void ParcelInvert(Transaction t,BlockTableRecord b,string text,Point3d center,double height,double angle,string key,double slot,Vector3d normal){var tx=AdaptiveInvert(t,b,text,center,height,"BC-akar1",angle,"PC:"+key,slot,normal);Put(tx,"PL08","TEXT",key);}
/// <summary>
/// Each box is widened by gap, so boxes closer than gap count as overlapping. For example, a.MinX=5
/// against b.MaxX=4.9 with gap 0.12 gives 5&lt;5.02, which is a collision.
/// </summary>
static bool TextBoxesOverlap(Extents3d a,Extents3d b,double gap){return a.MinPoint.X<b.MaxPoint.X+gap&&a.MaxPoint.X>b.MinPoint.X-gap&&a.MinPoint.Y<b.MaxPoint.Y+gap&&a.MaxPoint.Y>b.MinPoint.Y-gap;}
static Point3d TextCenter(DBText tx){var e=tx.GeometricExtents;return e.MinPoint+(e.MaxPoint-e.MinPoint)*.5;}
static void PlaceText(DBText tx,Point3d center,double angle,double height){tx.Rotation=angle;tx.Height=height;tx.TransformBy(Matrix3d.Displacement(center-TextCenter(tx)));}
/// <summary>
/// A plan text is a PL08 text, or an L text whose key is one of the letters NGIABDLS, then ':' and
/// at least one more character.
/// </summary>
static bool PlanText(DBText tx){var d=Data(tx);return d!=null&&d.Length>=3&&d[1]=="TEXT"&&(d[0]=="PL08"||(d[0]=="L"&&d[2].Length>2&&d[2][1]==':'&&"NGIABDLS".Contains(d[2].Substring(0,1))));}
static void ResolvePlanTextCollisions(Transaction t,BlockTableRecord b){
var locked=RestoreLocks(t,b);
var texts=b.Cast<ObjectId>().Select(id=>t.GetObject(id,OpenMode.ForRead)).OfType<DBText>().Where(PlanText).ToList();
var ordered=texts.Where(tx=>invertAngles.ContainsKey(tx.ObjectId)).OrderBy(tx=>Data(tx)[2],StringComparer.Ordinal).ToList();
// Texts without a pending angle are never moved; they only block placement.
var occupied=texts.Except(ordered).Select(tx=>tx.GeometricExtents).ToList();
int unresolved=0;foreach(var tx in ordered){tx.UpgradeOpen();var parts=Data(tx);
// A label with a manual offset keeps its place but still reserves its box.
if(parts[0]=="L"&&labelOffsets.TryGetValue(parts[2],out var manualOffset)&&manualOffset.Length>1e-8){occupied.Add(tx.GeometricExtents);continue;}
double angle=invertAngles[tx.ObjectId];double height=tx.Height;double gap=.12*height;var center=TextCenter(tx);
Func<bool> clear=()=>{var e=tx.GeometricExtents;return!occupied.Any(x=>TextBoxesOverlap(e,x,gap))&&!locked.Any(x=>TextBoxesOverlap(e,((Entity)t.GetObject(x,OpenMode.ForRead)).GeometricExtents,gap));};
if(!clear()){
// The text turns square to the invert direction and is kept readable. At angle 0 it stays at π/2;
// at π/4, 3π/4 becomes -π/4.
double textAngle=angle+Math.PI/2;if(textAngle>Math.PI/2)textAngle-=Math.PI;
PlaceText(tx,center,textAngle,height);
// The label shrinks by 0.85 up to five times, down to about 0.44 of its height.
for(int attempt=1;attempt<=5&&!clear();attempt++)PlaceText(tx,center,textAngle,height*Math.Pow(.85,attempt));
if(!clear()){
// Left normal of the invert direction; the text is shifted this way in steps of at least 0.15, up
// to 40 times, at its last shrunk height.
var outside=new Vector3d(-Math.Sin(angle),Math.Cos(angle),0);
double step=Math.Max(height*1.5,.15);
for(int attempt=1;attempt<=40&&!clear();attempt++)PlaceText(tx,center+outside*(step*attempt),textAngle,tx.Height);
}
if(!clear())unresolved++;
}
// Even an unresolved label is recorded, so labels handled later avoid it.
occupied.Add(tx.GeometricExtents);
// Seven-part L records store the new position in fields 3 and 4.
if(parts[0]=="L"&&parts.Length==7){parts[3]=F(tx.Position.X);parts[4]=F(tx.Position.Y);Put(tx,parts);}
}
// Clearing the angles means a later run moves only labels that receive new angles.
invertAngles.Clear();
if(unresolved>0)Doc.Editor.WriteMessage("\n"+unresolved+" kot etiketinin yerleşimi elle kontrol edilmeli.");
}
static void GroupedNetworkTab(TabControl tabs,string[] commands){
var page=new TabPage("Şebeke");
var flow=new FlowLayoutPanel{Dock=DockStyle.Fill,FlowDirection=FlowDirection.TopDown,WrapContents=false,AutoScroll=true,Padding=new Padding(6)};
flow.Controls.Add(new Label{Text="Kuzey CalriRio / KUZEY TEKNİK\nv13.1 • metre / L/s",Width=310,Height=48});
var groups=new[]{new[]{"Hat çizimi","SBHAT","SBPOLY","SBEKLE"},new[]{"Düzenleme","SBTASI","SBOZELLIK","SBTOPLU","SBTERS"},new[]{"Hatlar ve numaralar","SBHATSEC","SBHATYONET","SBHATRENK","SBHATBOL","SBHATBIRLESTIR","SBHATAYAR","SBHATLAR","SBNUMARA"},new[]{"Parsel hatları","SBPARSEL","SBPARSELPOLY","SBPARSELAYAR","SBPARSELEKLE","SBPARSELBACASIL","SBPARSELTERS","SBPARSELBOL","SBPARSELBIRLESTIR"},new[]{"Etiket ve görünüm","SBPLANAYAR","SBETIKET","SBKROKI","SBYENILE"},new[]{"Silme","SBBACASIL","SBSIL"}};
// Entries are "label|command". A duplicate command makes ToDictionary throw, and a grouped command
// missing from the entries makes the lookup below throw.
var labels=commands.Select(c=>c.Split('|')).ToDictionary(c=>c[1],c=>c[0]);
foreach(var group in groups){
var card=new FlowLayoutPanel{Width=312,AutoSize=true,AutoSizeMode=AutoSizeMode.GrowAndShrink,FlowDirection=FlowDirection.TopDown,WrapContents=false,Margin=new Padding(0,2,0,2)};
var body=new FlowLayoutPanel{Width=308,AutoSize=true,AutoSizeMode=AutoSizeMode.GrowAndShrink,FlowDirection=FlowDirection.TopDown,WrapContents=false,Margin=new Padding(0)};
// Only the first group starts expanded.
bool expanded=group[0]=="Hat çizimi";
string title=group[0];
var header=new Button{Width=306,Height=35,Text=(expanded?"▼  ":"▶  ")+title,TextAlign=ContentAlignment.MiddleLeft,Font=new Font("Segoe UI",10f,FontStyle.Bold),AccessibleName=title+" grubu"};
foreach(var command in group.Skip(1)){
var button=CommandButton(labels[command],command);button.Tag=command;button.Click+=delegate(object sender,EventArgs e){Doc.SendStringToExecute(command+"\n",true,false,false);};
body.Controls.Add(button);
}
body.Visible=expanded;
// Each header toggles its own captured expanded flag and shows or hides its body.
header.Click+=delegate{expanded=!expanded;body.Visible=expanded;header.Text=(expanded?"▼  ":"▶  ")+title;};
card.Controls.Add(header);card.Controls.Add(body);flow.Controls.Add(card);
}page.Controls.Add(flow);tabs.TabPages.Add(page);
}
 }
}
