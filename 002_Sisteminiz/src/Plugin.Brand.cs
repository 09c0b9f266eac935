/*
 * Handles the visual side of the plugin, adds a CAD-level test command and two label-drawing
 * helpers. CommandIcon draws small icons from line primitives, maps alias commands onto shared
 * drawings and caches them by name. ApplyBrand recolours a whole control tree, prefixes form
 * titles and owner-draws tab headers; ShowBrandedDialog applies it before showing a form modally
 * through the host. TestV6 checks diameter catalogue storage per style, diameter proposal, saving,
 * relabelling and a DWG round trip, and writes a log. CenteredDraftText and CalloutLeader add
 * tagged text and leader entities.
 */
using Gssoft.Gscad.Runtime;
using Gssoft.Gscad.ApplicationServices;
using Gssoft.Gscad.DatabaseServices;
using Gssoft.Gscad.Geometry;
using Gssoft.Gscad.EditorInput;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Windows.Forms;
namespace Sebeke
{
 public partial class Plugin : IExtensionApplication
 {
  static Image CommandIcon(string command) {
   // Alias commands are mapped before the cache lookup, so an alias and its base command share one
   // bitmap.
   if (command=="SBPARSELEKLE") command="SBEKLE";
   if (command=="SBPARSELBOL") command="SBHATBOL";
   if (command=="SBPARSELBIRLESTIR") command="SBHATBIRLESTIR";
   if (command=="SBPARSELTERS") command="SBTERS";
   // The same Bitmap instance is handed to every caller that asks for this command.
   Image cached; if (commandIcons.TryGetValue(command, out cached)) return cached;
   // All coordinates below are pixels inside this 28×28 transparent canvas.
   var bmp = new Bitmap(28, 28);
   using (var g = Graphics.FromImage(bmp)) {
    g.SmoothingMode = SmoothingMode.AntiAlias;
    g.Clear(Color.Transparent);
    // pen draws the main strokes, accent the secondary marks and brush the fills; all three are
    // disposed once drawing ends.
    using (var pen = new Pen(BrandOrange, 2f)) using (var accent = new Pen(Color.FromArgb(255, 205, 150), 2f)) using (var brush = new SolidBrush(BrandOrange)) {
     pen.EndCap = pen.StartCap = LineCap.Round;
     Action<float, float, float, float> line = (x1, y1, x2, y2) => g.DrawLine(pen, x1, y1, x2, y2);
     // node draws a 4 px white dot centred on the given point.
     Action<float, float> node = (x, y) => g.FillEllipse(Brushes.White, x - 2, y - 2, 4, 4);
     // Each branch covers commands sharing one base drawing, and some add an accent mark for one
     // of them.
     if (command == "SBCAPKATALOG" || command == "SBCAPTASARIM") {
      g.DrawEllipse(pen, 2, 12, 8, 8);
      g.DrawEllipse(pen, 13, 7, 13, 13);
      if (command == "SBCAPKATALOG") { g.DrawLine(accent, 15, 24, 18, 26); g.DrawLine(accent, 18, 26, 25, 21); }
      else { line(3, 6, 12, 6); line(8, 3, 12, 6); line(8, 9, 12, 6); }
     }
     else if (command == "SBHATBOL") { line(2, 14, 10, 14); line(18, 14, 26, 14); g.DrawLine(accent, 17, 3, 11, 25); node(3, 14); node(25, 14); }
     else if (command == "SBHATBIRLESTIR" || command == "SBATAMA") { line(3, 5, 14, 14); line(3, 23, 14, 14); line(14, 14, 25, 14); node(3, 5); node(3, 23); node(14, 14); node(25, 14); }
     else if (command == "SBEKLE") { line(2, 15, 26, 15); node(14, 15); g.DrawLine(accent, 19, 3, 19, 9); g.DrawLine(accent, 16, 6, 22, 6); }
     else if (command == "SBTASI" || command == "SBETIKET") { line(14, 2, 14, 26); line(2, 14, 26, 14); line(14, 2, 10, 6); line(14, 2, 18, 6); line(26, 14, 22, 10); line(26, 14, 22, 18); node(14, 14); }
     else if (command == "SBTERS") { line(3, 8, 24, 8); line(24, 8, 20, 4); line(24, 8, 20, 12); line(25, 20, 4, 20); line(4, 20, 8, 16); line(4, 20, 8, 24); }
     else if (command == "SBYENILE") { g.DrawArc(pen, 4, 4, 20, 20, 40, 280); line(25, 9, 21, 3); line(21, 3, 17, 8); }
     else if (command == "SBARAZI" || command == "SBARAZIKES") { g.DrawLines(pen, new[] { new Point(2, 23), new Point(10, 7), new Point(16, 16), new Point(21, 11), new Point(26, 23) }); line(2, 23, 26, 23); if (command == "SBARAZIKES") { g.DrawLine(accent, 18, 2, 26, 10); g.DrawLine(accent, 26, 2, 18, 10); } }
     else if (command == "SBYAGIS") { g.DrawArc(pen, 4, 3, 12, 11, 170, 180); g.DrawArc(pen, 13, 5, 11, 9, 180, 180); line(3, 13, 25, 13); line(8, 18, 6, 24); line(15, 18, 13, 24); line(22, 18, 20, 24); }
     else if (command == "SBATIKSU") { g.DrawEllipse(pen, 9, 2, 9, 9); g.DrawArc(pen, 4, 12, 20, 19, 180, 180); line(4, 22, 24, 22); }
     else if (command == "SBHAVZA") { g.FillPolygon(brush, new[] { new Point(3, 7), new Point(19, 3), new Point(25, 20), new Point(7, 25) }); g.DrawPolygon(pen, new[] { new Point(3, 7), new Point(19, 3), new Point(25, 20), new Point(7, 25) }); line(8, 12, 20, 12); line(10, 17, 21, 17); }
     else if (command == "SBPROFIL" || command == "SBPROFILKOT" || command == "SBPROFILAYAR") { line(3, 3, 3, 25); line(3, 25, 26, 25); g.DrawLines(pen, new[] { new Point(4, 8), new Point(11, 11), new Point(18, 10), new Point(25, 17) }); g.DrawLine(accent, 5, 16, 24, 22); if (command == "SBPROFILKOT") { line(17, 4, 25, 10); line(16, 5, 24, 11); } }
     else if (command == "SBPAFTA" || command == "SBPAFTALAYOUT" || command == "SBPLANAYAR") { g.DrawRectangle(pen, 3, 4, 22, 20); line(5, 19, 23, 19); line(17, 19, 17, 24); g.DrawLines(accent, new[] { new Point(6, 10), new Point(12, 14), new Point(21, 12) }); }
     else if (command == "SBHATALAR" || command == "SBKONTROL") { g.DrawPolygon(accent, new[] { new Point(14, 3), new Point(26, 24), new Point(2, 24) }); line(14, 10, 14, 16); g.FillEllipse(brush, 13, 19, 2, 2); }
     else if (command == "SBHESAP" || command == "SBCSV" || command == "SBEXCEL" || command == "SBDAGILIM") { g.DrawRectangle(pen, 3, 3, 22, 22); line(3, 10, 25, 10); line(3, 17, 25, 17); line(11, 3, 11, 25); if (command == "SBEXCEL" || command == "SBCSV") { g.DrawLine(accent, 17, 20, 26, 20); g.DrawLine(accent, 23, 17, 26, 20); g.DrawLine(accent, 23, 23, 26, 20); } }
     else if (command == "SBREVIZYON") { g.DrawArc(pen, 3, 3, 22, 22, 25, 310); line(14, 6, 14, 14); line(14, 14, 20, 18); }
     else if (command == "SBOZELLIK" || command == "SBTOPLU" || command == "SBKRITER" || command == "SBKURUM" || command == "SBHATAYAR" || command == "SBBORU" || command == "SBTASARIM") { for (int y = 6; y <= 22; y += 8) { line(3, y, 25, y); int x = y == 14 ? 18 : 9; g.FillRectangle(Brushes.Black, x - 2, y - 3, 4, 6); g.DrawRectangle(pen, x - 2, y - 3, 4, 6); } }
     else { line(4, 22, 14, 13); line(14, 13, 24, 6); line(5, 4, 14, 13); node(4, 22); node(14, 13); node(24, 6); node(5, 4); }
    }
   }
   // Stored under the mapped name, matching the lookup above.
   commandIcons[command] = bmp;
   return bmp;
  }
  static DialogResult ShowBrandedDialog(Form form) {
   // Branding is applied before the dialog opens, so nested controls show the brand colours from
   // the start.
   ApplyBrand(form);
   return Gssoft.Gscad.ApplicationServices.Application.ShowModalDialog(form);
  }
  static void ApplyBrand(Control control) {
   control.BackColor = BrandBackground;
   control.ForeColor = BrandText;
   var form = control as Form;
   // The StartsWith check adds the title prefix only once, even if ApplyBrand runs again.
   if (form != null && !form.Text.StartsWith("MELVANIA CalriRio")) form.Text = "MELVANIA CalriRio | " + form.Text;
   var button = control as Button;
   if (button != null) {
    button.UseVisualStyleBackColor = false;
    button.FlatStyle = FlatStyle.Flat;
    button.BackColor = BrandSurface;
    button.FlatAppearance.BorderColor = Color.FromArgb(92, 70, 48);
    button.FlatAppearance.MouseOverBackColor = Color.FromArgb(76, 47, 23);
    button.FlatAppearance.MouseDownBackColor = Color.FromArgb(110, 59, 17);
    // OK-result buttons and the save button get the orange background as the primary action.
    if (button.DialogResult == DialogResult.OK || button.Text == "Kaydet") {
     button.BackColor = BrandOrange;
     button.ForeColor = Color.Black;
    }
   }
   // Input controls get the surface colour, not the form background.
   if (control is TextBoxBase || control is ListBox || control is ComboBox || control is NumericUpDown) {
    control.BackColor = BrandSurface;
    control.ForeColor = BrandText;
   }
   var grid = control as DataGridView;
   if (grid != null) {
    grid.BackgroundColor = BrandBackground;
    grid.EnableHeadersVisualStyles = false;
    grid.GridColor = Color.FromArgb(69, 69, 73);
    grid.ColumnHeadersDefaultCellStyle.BackColor = BrandOrange;
    grid.ColumnHeadersDefaultCellStyle.ForeColor = Color.Black;
    grid.RowHeadersDefaultCellStyle.BackColor = BrandSurface;
    grid.RowHeadersDefaultCellStyle.ForeColor = BrandText;
    grid.DefaultCellStyle.BackColor = BrandSurface;
    grid.DefaultCellStyle.ForeColor = BrandText;
    grid.DefaultCellStyle.SelectionBackColor = Color.FromArgb(110, 59, 17);
    grid.DefaultCellStyle.SelectionForeColor = Color.White;
    grid.AlternatingRowsDefaultCellStyle.BackColor = Color.FromArgb(29, 29, 32);
   }
   var tabs = control as TabControl;
   // The DrawMode check stops a second DrawItem handler being attached when ApplyBrand runs on the
   // same TabControl again.
   if (tabs != null && tabs.DrawMode != TabDrawMode.OwnerDrawFixed) {
    tabs.DrawMode = TabDrawMode.OwnerDrawFixed;
    tabs.Padding = new Point(10, 7);
    tabs.DrawItem += (sender, e) => {
     using (var back = new SolidBrush(BrandSurface)) e.Graphics.FillRectangle(back, e.Bounds);
     // The selected tab gets an orange border and text; other tabs get a grey border.
     var selected = e.State.HasFlag(DrawItemState.Selected);
     using (var border = new Pen(selected ? BrandOrange : Color.FromArgb(68, 68, 72))) e.Graphics.DrawRectangle(border, e.Bounds.X, e.Bounds.Y, e.Bounds.Width - 1, e.Bounds.Height - 1);
     TextRenderer.DrawText(e.Graphics, tabs.TabPages[e.Index].Text, e.Font, e.Bounds, selected ? BrandOrange : BrandText, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
    };
   }
   // Recurses through every child control, so nested panels and tab pages are branded too.
   foreach (Control child in control.Controls) ApplyBrand(child);
  }
  [CommandMethod("SBTESTV6")]
  public void TestV6()
  {
    if (!RequireLicense()) return;
    // Runs the TestV5 checks first, then continues on the active drawing.
    TestV5();
    var lines=new List<string>();
    string dir=Path.GetDirectoryName(typeof(Plugin).Assembly.Location);
    // First transaction: saves a catalogue, switches the STYLE setting and checks that each style
    // keeps its own catalogue and options.
    try{using(var t=Doc.Database.TransactionManager.StartTransaction()){var ms=Space(t,Doc.Database);
    SaveDiameterSettings(t,ms,new DiameterOptions{Sizes=new double[]{200,300,400,500,600,800,1000,1200},AutoGrow=true,DownstreamLock=true});
    AssertTest(DiameterSettings(t).Sizes.Contains(800)&&!DiameterSettings(t).Sizes.Contains(700),"İSKİ kataloğu seçili çapları saklar",lines);
    StoreSetting(t,ms,"STYLE",new[]{"500","ILBANK","Test"});SaveDiameterSettings(t,ms,new DiameterOptions{Sizes=new double[]{300,600,900},AutoGrow=false,DownstreamLock=false});
    AssertTest(DiameterSettings(t).Sizes.Contains(900)&&!DiameterSettings(t).AutoGrow,"İLBANK kataloğu ve seçenekleri bağımsız",lines);
    StoreSetting(t,ms,"STYLE",new[]{"1000","ISKI","Kullanıcı İSKİ.dxf örneği"});
    // Switching back to the first style must bring back its earlier sizes and its DownstreamLock
    // setting.
    AssertTest(!DiameterSettings(t).Sizes.Contains(900)&&DiameterSettings(t).DownstreamLock,"Kurum değişiminde önceki katalog geri gelir",lines);t.Commit();}
    // This transaction is disposed without Commit, so the temporary shrink to 100 is not written.
    using(var t=Doc.Database.TransactionManager.StartTransaction()){var m=Read(t,Doc.Database);var old=DiameterRelations(m);var p=m.Pipes.First(q=>q.StartNode.Equals(m.Pipes.First().StartNode));var oldDiameter=p.Diameter;p.Diameter=100;bool blocked=false;
    try{GuardDiameterRelations(t,m,old);}catch{blocked=true;}AssertTest(!blocked,"Manuel çap daralması düzenlemeyi engellemeden uyarılır",lines);p.Diameter=oldDiameter;
    AssertTest(DiameterRelations(m).All(kv=>kv.Value<1e-8),"Değişmeyen bağlantı kilidi ihlal etmez",lines);}
    using(var t=Doc.Database.TransactionManager.StartTransaction()){var m=Read(t,Doc.Database);var settings=DiameterSettings(t);
    // The callback runs ComputeMethod for each candidate edge set the designer tries.
    var proposal=DiameterDesigner.Propose(DiameterEdges(m),m.Pipes.Select(p=>p.Key),new string[0],settings.Sizes,true,.75,20,0,(edges,set)=>ComputeMethod(t,m,edges,set),false);
    AssertTest(proposal.Count==m.Pipes.Count,"CAD modelinden tüm çap önerileri hesaplanır",lines);
    AssertTest(proposal.All(r=>r.Pipe.DiameterMm>=r.Pipe.OriginalDiameterMm),"CAD önerisinde hiçbir çap küçülmez",lines);
    AssertTest(DiameterDesigner.Reductions(proposal.Select(r=>r.Pipe)).All(x=>x.Value<1e-8),"CAD önerisi akış yönünde küçülmez",lines);
    // Proposed diameters are matched back to model pipes through DkKey and saved.
    foreach(var r in proposal){var p=m.Pipes.First(x=>DkKey(x.Key)==r.Pipe.Key);p.Diameter=r.Pipe.DiameterMm;SavePipe(t,p);}
    t.Commit();}
    // Refresh runs between transactions so the labels are regenerated before the re-read checks.
    Refresh(Doc);
    using(var t=Doc.Database.TransactionManager.StartTransaction()){var m=Read(t,Doc.Database);
    AssertTest(DiameterRelations(m).All(x=>x.Value<1e-8),"Kaydedilen çaplar yeniden okumada korunur",lines);
    // Expects some regenerated DBText to contain "400" after the proposal.
    AssertTest(m.Labels.Select(id=>id.GetObject(OpenMode.ForRead)).OfType<DBText>().Any(tx=>tx.TextString.Contains("400")),"Çap sonrası çizim etiketleri yeniden üretildi",lines);}
    // Saves next to the assembly and re-reads into a separate database to check what survives in
    // the file.
    var path=Path.Combine(dir,"Ornek-v09.dwg");Doc.Database.SaveAs(path,DwgVersion.Current);
    using(var db=new Database(false,true)){db.ReadDwgFile(path,FileOpenMode.OpenForReadAndAllShare,true,"");db.CloseInput(true);
     // Catalogue records are DBPoints whose first data field starts with "DIAMETERS:". Two are
     // expected, and the third field of one of them must be "1".
     using(var t=db.TransactionManager.StartTransaction()){var catalogs=Space(t,db).Cast<ObjectId>().Select(id=>id.GetObject(OpenMode.ForRead)).OfType<DBPoint>().Select(Data).Where(x=>x!=null&&x[0].StartsWith("DIAMETERS:")).ToList();
      AssertTest(catalogs.Count==2,"İki kurumun çap kataloğu DWG yeniden açmada korunur",lines);
      AssertTest(catalogs.First(x=>x[0]=="DIAMETERS:ISKI")[2]=="1","Çap geçiş kilidi DWG içinde korunur",lines);}}
    lines.Add("TAMAMLANDI: v0.10 çap kataloğu CAD testleri.");
   }catch(System.Exception ex){lines.Add("FAIL: "+ex);}File.WriteAllLines(Path.Combine(dir,"cap-cad-test-v09.txt"),lines,Encoding.UTF8);Doc.Editor.WriteMessage("\n"+string.Join("\n",lines));
  }
  static void FlushRouteGraphics() { Doc.Database.TransactionManager.QueueForGraphicsFlush(); Doc.Editor.UpdateScreen(); }
  /// <summary>
  /// Creates the text at the origin and measures it. If half its diagonal exceeds fitRadius, the
  /// height is scaled down, e.g. half-diagonal 5 and fitRadius 4 give height × 0.8. It then centres
  /// on the origin, rotates, and moves to center plus any stored offset for key.
  /// </summary>
  static DBText CenteredDraftText(Transaction t,BlockTableRecord b,string value,Point3d center,double height,string layer,double angle,string key,double fitRadius)
  {layer=SeparateLabelLayer(t,layer,key);var text=new DBText{TextString=value,Position=Point3d.Origin,Height=height,WidthFactor=.8,TextStyleId=StableTextStyle(t)};
   Add(t,b,text,layer);Extents3d extents=text.GeometricExtents;double w=extents.MaxPoint.X-extents.MinPoint.X,h=extents.MaxPoint.Y-extents.MinPoint.Y;
   if(fitRadius>0){double actual=Math.Sqrt(w*w+h*h)/2;if(actual>fitRadius){text.Height*=fitRadius/actual;extents=text.GeometricExtents;}}
   Point3d mid=new Point3d((extents.MinPoint.X+extents.MaxPoint.X)/2,(extents.MinPoint.Y+extents.MaxPoint.Y)/2,0);
   // Centring before the rotation makes the text turn about its own middle rather than its
   // insertion point.
   text.TransformBy(Matrix3d.Displacement(Point3d.Origin-mid));text.TransformBy(Matrix3d.Rotation(angle,Vector3d.ZAxis,Point3d.Origin));
   // A user offset stored for this key is kept across redraws; without one, the offset is zero.
   Vector3d offset;if(!labelOffsets.TryGetValue(key, out offset)) offset = new Vector3d(0,0,0);
   text.TransformBy(Matrix3d.Displacement(center-Point3d.Origin+offset));
   // Records the key, final position and offset on the entity.
   Put(text,new[]{"L","TEXT",key,F(text.Position.X),F(text.Position.Y),F(offset.X),F(offset.Y)});return text;}
 /// <summary>
 /// Draws a line from the rim of the node circle to the rim of the label circle, and nothing when
 /// they touch or overlap. Example: node (0,0), centre (10,0), radii 1 and 2 give a line from (1,0)
 /// to (8,0).
 /// </summary>
 static void CalloutLeader(Transaction t,BlockTableRecord b,Point3d node,Point3d center,double nodeRadius,double radius,string layer,string key)
 {Vector3d v=center-node;double d=v.Length;if(d<=nodeRadius+radius)return;Vector3d u=v/d;var line=new Line(node+u*nodeRadius,center-u*radius);Add(t,b,line,layer);Put(line,new[]{"L","LEADER",key});}
 }
}
