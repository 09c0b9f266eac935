/*
 * Runs the network calculation used by diameter design and writes tables to an .xlsx workbook.
 * ComputeMethod chooses the rainfall or constant-flow engine and passes each pipe's flow to an
 * optional callback. CalibrateCrowns wraps that callback so each diameter change realigns crowns
 * and copies the new inverts into the trial edges, restoring the pipes unless told to persist.
 * FillLimit, PipeRule, DesignedCrown and AuditRules take fill and spacing limits from the PDF
 * standards table or the institution's fill table, and WriteXlsx assembles the workbook package
 * from zip entries.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security;
using System.Text;
using Gssoft.Gscad.ApplicationServices;
using Gssoft.Gscad.DatabaseServices;
using Gssoft.Gscad.Runtime;

namespace Sebeke
{
    // Calculation method, PDF (Standards) rules and the diameter design's compute step.
    public partial class Plugin : IExtensionApplication
    {
        // The network calculation: with a stored IDF scenario (RAIN: duration, intensity pairs) the rational method with travel
        // times, else constant basin flows. apply, when given, sets each pipe for the flow it carries before its hydraulics.
        static List<EdgeResult> ComputeMethod(Transaction t, Model m, List<EdgeInput> edges, Action<EdgeInput, double> apply)
        {
            var nodes = m.Nodes.Select(n => n.Key).ToList(); var basins = m.Basins.Select(h => h.Input).ToList(); DBPoint rain = Setting(t, "RAIN");
            // Values after field 0 alternate, so even positions become durations and odd ones
            // intensities: 5,120,10,90 gives durations 5,10 and intensities 120,90.
            if (rain != null) { double[] idf = Data(rain).Skip(1).Select(Num).ToArray(); return RationalRain.Calculate(nodes, edges, basins, idf.Where((v, i) => i % 2 == 0).ToArray(), idf.Where((v, i) => i % 2 == 1).ToArray(), apply); }
            List<EdgeResult> results = NetworkEngine.Calculate(nodes, edges, basins);
            // Without rain, flows are computed first and apply runs afterwards, so hydraulics are
            // recomputed for the pipe as apply left it.
            if (apply != null) foreach (EdgeResult r in results) { apply(r.Pipe, r.TotalLs); r.Hydraulic = NetworkEngine.Hydraulics(r.Pipe, r.TotalLs); }
            return results;
        }
        // The diameter design's compute: after each diameter the designer assigns, the trial pipes' inverts follow the crown
        // alignment that change brings (AlignChangedCrowns); the pipes are saved when persist, else put back afterwards.
        static List<EdgeResult> CalibrateCrowns(Transaction t, Model m, List<Pipe> pipes, List<EdgeInput> trial, Action<EdgeInput, double> assign, bool persist)
        {
            // state keeps diameter and both inverts for the restore; old keeps only diameters and
            // is what AlignChangedCrowns compares to find changed pipes.
            var state = pipes.ToDictionary(p => p.Key, p => new[] { p.Diameter, p.Za, p.Zb }); var old = pipes.ToDictionary(p => p.Key, p => p.Diameter);
            try
            {
                return ComputeMethod(t, m, trial, (e, q) =>
                {
                    // The designer's assignment runs first; pipes outside the list or with an
                    // unchanged diameter skip realignment.
                    assign(e, q); Pipe p = pipes.FirstOrDefault(x => x.Key == e.Id); if (p == null || p.Diameter == e.DiameterMm) return;
                    // old is updated after aligning so the same change is not aligned again on a
                    // later callback.
                    p.Diameter = e.DiameterMm; AlignChangedCrowns(t, m, old, persist); old[p.Key] = p.Diameter;
                    // Every trial edge is refreshed, since aligning one pipe can move its
                    // neighbours' inverts.
                    foreach (EdgeInput edge in trial) { Pipe match = pipes.FirstOrDefault(c => c.Key == edge.Id); if (match != null) { edge.UpInvert = match.Za; edge.DownInvert = match.Zb; } }
                });
            }
            finally { if (!persist) foreach (Pipe p in pipes) { p.Diameter = state[p.Key][0]; p.Za = state[p.Key][1]; p.Zb = state[p.Key][2]; } }
        }
        // Highest fill (y/D) a pipe may run at with diameter d: the PDF row's AS/YS fill, else the manual criteria.
        static double EdgeOperatingCrown(Transaction t, Model m, Pipe p, double d, EdgeInput e) { return FillLimit(t, m, p.Key, d, Criteria(t).MaxFill); }
        // The institution's designed fill table (CROWN:<institution>: diameter, fill % pairs): the first row at or above d.
        static double DesignedCrown(Transaction t, DBPoint setting, string from, string to, string[] data, double d)
        {
            // Field 0 is skipped and the rest read as diameter, fill % pairs. The loop stops at
            // the first row reaching d or at the last pair: with 150,70,300,80, d=200 gives 0.8,
            // d=100 gives 0.7, and d=400 also falls back to the last row, 0.8.
            double[] values = data.Skip(1).Select(Num).ToArray(); int i = 0;
            while (i + 3 < values.Length && values[i] + 1e-8 < d) i += 2;
            return values[i + 1] / 100;
        }
        static double FillLimit(Transaction t, Model m, string key, double diameter, double fallback)
        {
            // With the PDF profile off, or no exact row for this diameter, the fallback is
            // returned unchanged.
            Rule rule = PdfEnabled(t) ? Standards.Exact(Standards.Defaults(), diameter) : null;
            // Rain pipes take FillYs, others FillAt; both are percentages, so 75 becomes 0.75.
            return rule == null ? fallback : (RainPipeKeys(m).Contains(key) ? rule.FillYs : rule.FillAt) / 100;
        }
        // The PDF row of the pipe's diameter (or of diameter when given) while the PDF profile is on; null otherwise.
        static Rule PipeRule(Transaction t, Pipe p, double diameter)
        {
            // A diameter of 0 or less means the pipe's own diameter.
            return PdfEnabled(t) ? Standards.Exact(Standards.Defaults(), diameter > 0 ? diameter : p.Diameter) : null;
        }
        static void AuditRules(Transaction t, Model m, List<ProjectIssue> issues)
        {
            if (!PdfEnabled(t)) return;
            foreach (Pipe p in m.Pipes)
            {
                Rule rule = PipeRule(t, p, 0);
                // A diameter missing from the table blocks; otherwise length may exceed Spacing by
                // up to 1e-6 m before it blocks.
                if (rule == null) issues.Add(new ProjectIssue(p.Id, "Engel", PipeTitle(m, p), "Çap PDF tablosunda yok: " + S(p.Diameter) + " mm"));
                else if (p.Length > rule.Spacing + 1e-6) issues.Add(new ProjectIssue(p.Id, "Engel", PipeTitle(m, p), "Baca aralığı PDF sınırını aşıyor: " + S(p.Length) + " > " + S(rule.Spacing) + " m"));
            }
        }
        /// <summary>
        /// Returns the key unchanged.
        /// </summary>
        static string DkKey(string key) { return key; }
        static DocumentLockMode CurrentDocLockMode() { return Doc.LockMode(); }
        // Each table as one worksheet of an Office Open XML workbook (cells as text).
        static void WriteXlsx(string path, List<System.Data.DataTable> tables)
        {
            Func<string, string> escape = SecurityElement.Escape;
            // Zero-based index to column letters: 0 gives A, 25 gives Z, 27 gives AB; at most two
            // letters are produced.
            Func<int, string> col = i => (i >= 26 ? ((char)('A' + i / 26 - 1)).ToString() : "") + (char)('A' + i % 26);
            // ZipArchiveMode.Create needs a new file, so an existing one is deleted first.
            if (File.Exists(path)) File.Delete(path);
            using (var zip = ZipFile.Open(path, ZipArchiveMode.Create))
            {
                // Each part is written as UTF-8 without a byte order mark.
                Action<string, string> put = (name, text) => { using (var w = new StreamWriter(zip.CreateEntry(name).Open(), new UTF8Encoding(false))) w.Write(text); };
                string ns = "http://schemas.openxmlformats.org/", rels = ns + "officeDocument/2006/relationships";
                put("[Content_Types].xml", "<?xml version=\"1.0\" encoding=\"UTF-8\"?><Types xmlns=\"" + ns + "package/2006/content-types\"><Default Extension=\"rels\" ContentType=\"application/vnd.openxmlformats-package.relationships+xml\"/><Default Extension=\"xml\" ContentType=\"application/xml\"/><Override PartName=\"/xl/workbook.xml\" ContentType=\"application/vnd.openxmlformats-officedocument.spreadsheetml.sheet.main+xml\"/>"
                    + string.Concat(tables.Select((s, i) => "<Override PartName=\"/xl/worksheets/sheet" + (i + 1) + ".xml\" ContentType=\"application/vnd.openxmlformats-officedocument.spreadsheetml.worksheet+xml\"/>")) + "</Types>");
                put("_rels/.rels", "<?xml version=\"1.0\" encoding=\"UTF-8\"?><Relationships xmlns=\"" + ns + "package/2006/relationships\"><Relationship Id=\"rId1\" Type=\"" + rels + "/officeDocument\" Target=\"xl/workbook.xml\"/></Relationships>");
                put("xl/workbook.xml", "<?xml version=\"1.0\" encoding=\"UTF-8\"?><workbook xmlns=\"" + ns + "spreadsheetml/2006/main\" xmlns:r=\"" + rels + "\"><sheets>"
                    + string.Concat(tables.Select((s, i) => "<sheet name=\"" + escape(string.IsNullOrEmpty(s.TableName) ? "Sayfa" + (i + 1) : s.TableName.Length > 31 ? s.TableName.Substring(0, 31) : s.TableName) + "\" sheetId=\"" + (i + 1) + "\" r:id=\"rId" + (i + 1) + "\"/>")) + "</sheets></workbook>");
                put("xl/_rels/workbook.xml.rels", "<?xml version=\"1.0\" encoding=\"UTF-8\"?><Relationships xmlns=\"" + ns + "package/2006/relationships\">"
                    + string.Concat(tables.Select((s, i) => "<Relationship Id=\"rId" + (i + 1) + "\" Type=\"" + rels + "/worksheet\" Target=\"worksheets/sheet" + (i + 1) + ".xml\"/>")) + "</Relationships>");
                for (int i = 0; i < tables.Count; i++)
                {
                    // Row 1 carries the column names. Every value, numbers included, is written as
                    // inline string text, so the sheets hold no numeric cells.
                    var rows = new[] { tables[i].Columns.Cast<System.Data.DataColumn>().Select(c => (object)c.ColumnName).ToArray() }.Concat(tables[i].Rows.Cast<System.Data.DataRow>().Select(row => row.ItemArray));
                    put("xl/worksheets/sheet" + (i + 1) + ".xml", "<?xml version=\"1.0\" encoding=\"UTF-8\"?><worksheet xmlns=\"" + ns + "spreadsheetml/2006/main\"><sheetData>"
                        + string.Concat(rows.Select((cells, n) => "<row r=\"" + (n + 1) + "\">" + string.Concat(cells.Select((v, c) => "<c r=\"" + col(c) + (n + 1) + "\" t=\"inlineStr\"><is><t>" + escape(Convert.ToString(v)) + "</t></is></c>")) + "</row>")) + "</sheetData></worksheet>");
                }
            }
        }
    }
}
