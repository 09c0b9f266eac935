// Stands in for GstarCAD 2025's menu customization (its host program), written for this project: reads a
// customization file's parts (a .cuix is a zip of MenuGroup.cui, RibbonRoot.cui, WorkspaceRoot.cui) as the
// installer's RibbonMaker writes them, for the host's MENU and RIBBON commands.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;

namespace Gssoft.Gscad.Customization
{
    internal static class Menu
    {
        /// <summary>One line per ribbon tab the (first) workspace shows, the active one starred: its panels
        /// and their buttons with the macros they run.</summary>
        internal static List<string> Ribbon(Func<string, XDocument> read)
        {
            var macros = read("MenuGroup.cui").Descendants("MenuMacro").ToDictionary(m => (string)m.Attribute("UID"), m => (string)m.Descendants("Command").FirstOrDefault());
            var ribbon = read("RibbonRoot.cui");
            var panels = ribbon.Descendants("RibbonPanelSource").ToDictionary(p => (string)p.Attribute("UID"));
            var tabs = ribbon.Descendants("RibbonTabSource").ToDictionary(t => (string)t.Attribute("UID"));
            string Button(XElement b) => (string)b.Attribute("Text") + (macros.TryGetValue((string)b.Attribute("MenuMacroID") ?? "", out var m) ? " = " + m.Trim() : "");
            string Panel(XElement r) => panels.TryGetValue((string)r.Attribute("PanelId"), out var p) ? (string)p.Attribute("Text") + ": " + string.Join(", ", p.Descendants("RibbonCommandButton").Select(Button)) : "";
            return read("WorkspaceRoot.cui").Descendants("WSRibbonRoot").First().Elements("WSRibbonTabSourceReference")
                .Where(w => (string)w.Attribute("Show") != "false" && tabs.ContainsKey((string)w.Attribute("TabId")))
                .Select(w => ((string)w.Attribute("IsActive") == "true" ? "* [" : "  [") + (string)tabs[(string)w.Attribute("TabId")].Attribute("Text") + "] "
                    + string.Join("; ", tabs[(string)w.Attribute("TabId")].Elements("RibbonPanelSourceReference").Select(Panel))).ToList();
        }
    }
}
