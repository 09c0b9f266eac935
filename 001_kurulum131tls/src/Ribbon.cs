/*
 * Builds a customized ribbon package for the CAD host and a startup script that loads it. Ensure
 * checks that the DLL exists and regenerates the .cuix when forced or when Valid rejects the
 * current one. It then writes a script that loads the DLL and the menu. RibbonMaker.Make copies
 * the host's base package and injects a macro group, a tab, one panel per Groups row and workspace
 * tab references into three XML entries inside the zip. Valid recognizes a generated package by
 * the BSH_ prefix on the added UIDs.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Text;
using System.Xml;
using System.Xml.Linq;
namespace RenbeRo {
internal static class RibbonFiles {
  /// <summary>
  /// Returns true only when all three entries exist and each parsed document contains "BSH_". A
  /// missing file, a non-zip file or malformed XML yields false instead of throwing.
  /// </summary>
  internal static bool Valid(string path) {
    try {
      using (ZipArchive z=ZipFile.OpenRead(path)) foreach(string f in new[]{"MenuGroup.cui","RibbonRoot.cui","WorkspaceRoot.cui"}) { ZipArchiveEntry entry=z.GetEntry(f); if(entry==null) return false; using(Stream s=entry.Open()) if(!XDocument.Load(s).ToString().Contains("BSH_")) return false; }
      return true;
    } catch(IOException) { return false; } catch(InvalidDataException) { return false; } catch(XmlException) { return false; }
  }
  /// <summary>
  /// Converts backslashes to forward slashes and adds quotes, so C:\a\b.dll becomes "C:/a/b.dll"
  /// inside the script's string literals.
  /// </summary>
  private static string Quote(string path) { return "\"" + path.Replace('\\','/') + "\""; }
  internal static void Ensure(string root, string cad, bool force) {
    string dll=Path.Combine(root,"MELVANIA-CalriRio-v12.4.dll"), cui=Path.Combine(root,"CalriRio.cuix");
    if(!File.Exists(dll)) throw new FileNotFoundException("MELVANIA CalriRio DLL bulunamadı. Kurulumu yeniden çalıştırın.", dll);
    if(force || !Valid(cui)) {
      // A unique temporary name lets generation fail without touching the existing package. After
      // a successful Replace or Move the temporary file is gone, so the finally only deletes
      // leftovers from a failed attempt.
      string tmp=Path.Combine(root,"CalriRio-"+Guid.NewGuid().ToString("N")+".cuix");
      // The base package is found relative to cad's folder. For example, cad = X\gcad.exe gives
      // X\UserDataCache\Support\gcad.cuix. File.Replace is used only when the target already
      // exists.
      try { RibbonMaker.Make(Path.Combine(Path.GetDirectoryName(cad), "UserDataCache", "Support", "gcad.cuix"),tmp,Path.Combine(root,"icons")); if(!Valid(tmp)) throw new InvalidDataException("Üretilen menü doğrulanamadı."); if(File.Exists(cui)) File.Replace(tmp,cui,null); else File.Move(tmp,cui); }
      finally { if(File.Exists(tmp)) File.Delete(tmp); }
    }
    // The script runs in this order: NETLOAD the DLL, load the menu with FILEDIA set to 0 so no
    // file dialog appears, restore FILEDIA (or alert if the menu is missing), then _RIBBON and
    // SBLICENSESTART.
    string script="(command \"_NETLOAD\" "+Quote(dll)+")\n"
      +"(progn (setq bsm "+Quote(cui)+") (if (findfile bsm) (progn (setq bsf (getvar \"FILEDIA\")) (setvar \"FILEDIA\" 0) (command \"_MENU\" bsm) (setvar \"FILEDIA\" bsf)) (alert \"MELVANIA CalriRio menu dosyasi bulunamadi. Menu Onar aracini calistirin.\")) (princ))\n_RIBBON\nSBLICENSESTART\n(princ)\n";
    // UTF8Encoding(false) writes the script without a byte-order mark.
    File.WriteAllText(Path.Combine(root,"baslat-1310.scr"),script,new UTF8Encoding(false));
  }
}
public static class RibbonMaker {
  /// <summary>
  /// In each row, the first element is the panel title and the rest are "label|command" pairs. The
  /// command name builds the macro UID, the row and button UIDs and the icon file name, so command
  /// names must be unique across all rows.
  /// </summary>
  public static readonly string[][] Groups=new string[][] {
    new[]{"Başlangıç","Panel|SBPANEL","Sistemler|SBSISTEM","Yenile|SBYENILE","Lisans|SBLISANS","Kılavuz|SBYARDIM","Hakkında|SBHAKKINDA"},
    new[]{"Rev01","Kriter tablosu|SBKRITER13","Derinlik|SBDERINLIK","3B model|SB3B","Çakışmalar|SBSISTEMCAKIS","Düşü tasarımı|SBDUSUTASARIM"},
    new[]{"Şebeke","Hat çiz|SBHAT","Baca ekle|SBEKLE","Özellikler|SBOZELLIK"},
    new[]{"Hat yönetimi","Hat seç|SBHATSEC","Hat tablosu|SBHATYONET","Geçici renkler|SBHATRENK"},
    new[]{"Parsel","Parsel çiz|SBPARSEL","Polyline aktar|SBPARSELPOLY","Parsel düzenle|SBPARSELAYAR"},
    new[]{"Havza","Havza tanımla|SBHAVZA","Boru ata|SBATAMA","Dağılım tablosu|SBDAGILIM"},
    new[]{"Arazi / profil","Arazi bağla|SBARAZI","Profil oluştur|SBPROFIL","Profil kotları|SBPROFILKOT"},
    new[]{"Hesap","Hesapla|SBHESAP","Çap tasarımı|SBCAPTASARIM","Hata listesi|SBHATALAR"},
    new[]{"Çıktı","Plan ayarları|SBPLANAYAR","Excel / metraj|SBEXCEL","Profil paftaları|SBPAFTA"}
  };
  public static void Make(string baseCui,string target,string iconFolder) {
    // Overwrites any existing target. The three entries read below must exist in the base package.
    File.Copy(baseCui,target,true);
    using (ZipArchive z=ZipFile.Open(target,ZipArchiveMode.Update)) {
      XDocument menu=Read(z,"MenuGroup.cui"), ribbon=Read(z,"RibbonRoot.cui"), space=Read(z,"WorkspaceRoot.cui");
      XElement macros=new XElement("MacroGroup",new XAttribute("Name","RenbeRo")); menu.Root.Add(macros);
      XElement tab=new XElement("RibbonTabSource",new XAttribute("Text","MELVANIA CalriRio"),new XAttribute("UID","BSH_TAB"),new XAttribute("WorkspaceBehavior","MergeOrAddTab"),new XAttribute("DisplayType","Full"),Rev(),new XElement("Name","MELVANIA CalriRio"),new XElement("Alias","BSH_TAB"));
      ribbon.Root.Element("RibbonTabSourceCollection").Add(tab);
      for(int i=0;i<Groups.Length;i++) {
        string panel="BSH_PANEL_"+i;
        XElement source=new XElement("RibbonPanelSource",new XAttribute("UID",panel),new XAttribute("Text",Groups[i][0]),Rev(),new XElement("Name",Groups[i][0]));
        ribbon.Root.Element("RibbonPanelSourceCollection").Add(source);
        // The reference's PanelId matches the panel source UID built from the row index.
        tab.Add(new XElement("RibbonPanelSourceReference",new XAttribute("UID","BSH_REF_"+i),new XAttribute("PanelId",panel),new XAttribute("ResizeStyle","Default"),Rev()));
        for(int b=1;b<Groups[i].Length;b++) {
          // For example, "Hat çiz|SBHAT" gives label "Hat çiz" and id "BSH_SBHAT".
          string[] item=Groups[i][b].Split('|'); string id="BSH_"+item[1];
          // The macro text is "^C^C" plus the command plus a space, for example "^C^CSBHAT ". The
          // cancels clear any running command and the trailing space acts as Enter.
          macros.Add(new XElement("MenuMacro",new XAttribute("UID",id),new XElement("Macro",new XAttribute("type","Any"),Rev(),new XElement("Name",item[0]),new XElement("Command","^C^C"+item[1]+" "),new XElement("HelpString",item[0]),new XElement("SmallImage",new XAttribute("Name",Path.Combine(iconFolder,item[1]+".png"))),new XElement("LargeImage",new XAttribute("Name",Path.Combine(iconFolder,item[1]+".png"))))));
          // MenuMacroID ties this button to the macro with the same id.
          source.Add(new XElement("RibbonRow",new XAttribute("UID",id+"_ROW"),Rev(),new XElement("RibbonCommandButton",new XAttribute("UID",id+"_BTN"),new XAttribute("Id","AcRibbonCommandButton"),new XAttribute("Text",item[0]),new XAttribute("ButtonStyle","SmallWithText"),new XAttribute("MenuMacroID",id),new XElement("TooltipTitle",item[0]),Rev())));
        }
      }
      // In every workspace ribbon root, existing tabs are deactivated and the new tab is inserted
      // first as the active one. Each reference gets fresh GUID-based UIDs.
      foreach(XElement root in space.Descendants("WSRibbonRoot")) {
        foreach(XElement r in root.Elements("WSRibbonTabSourceReference")) r.SetAttributeValue("IsActive","false");
        XElement wsTab=new XElement("WSRibbonTabSourceReference",new XAttribute("MenuGroup",menu.Root.Attribute("Name").Value),new XAttribute("TabId","BSH_TAB"),new XAttribute("Show","true"),new XAttribute("IsActive","true"),new XAttribute("UID","BSH_WS_"+Guid.NewGuid().ToString("N")),Rev());
        for(int i=0;i<Groups.Length;i++) wsTab.Add(new XElement("WSRibbonPanelSourceReference",new XAttribute("PanelId","BSH_PANEL_"+i),new XAttribute("Orientation","Docked"),new XAttribute("Show","true"),new XAttribute("PanelResizeOrder",100),new XAttribute("UID","BSH_WSP_"+Guid.NewGuid().ToString("N")),Rev()));
        root.AddFirst(wsTab);
      }
      // Entries are written only after all three documents are complete.
      Write(z,"MenuGroup.cui",menu); Write(z,"RibbonRoot.cui",ribbon); Write(z,"WorkspaceRoot.cui",space);
    }
  }
  private static XElement Rev() { return new XElement("ModifiedRev",new XAttribute("MajorVersion",0),new XAttribute("MinorVersion",0),new XAttribute("UserVersion",1)); }
  private static XDocument Read(ZipArchive z,string name) { using(Stream s=z.GetEntry(name).Open()) return XDocument.Load(s); }
  /// <summary>
  /// Deleting and recreating the entry avoids leftover bytes when the new XML is shorter than the
  /// old.
  /// </summary>
  private static void Write(ZipArchive z,string name,XDocument document) { z.GetEntry(name).Delete(); using(Stream s=z.CreateEntry(name).Open()) document.Save(s); }
}
}
