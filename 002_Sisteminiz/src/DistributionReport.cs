/*
 * Builds a display table with one row per basin and assigned pipe. Each row shows the basin's
 * flow, the pipe's length share of the basin's assigned pipes, and the local flow that share
 * carries. Each basin's assignment is validated first, and the first failing check blocks the
 * share calculation for all of that basin's rows. Hydraulic results are only consulted for the
 * rain intensity of rain basins when timed rain is on.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO.Compression;
using System.Linq;
using System.Windows.Forms;

namespace Sebeke
{
    public static class DistributionReport
    {
        public static DataTable Build(List<BasinInput> basins, List<EdgeInput> edges, Dictionary<string,string> names, List<EdgeResult> calculated, bool timedRain, string calculationError)
        {
            var dt = new DataTable();
            foreach (var n in new[] {"Havza","Tür","Alan m²","Havza eşdeğer L/s (satır şiddetinde)","Hat","Boru","Uzunluk m","Pay %","Yerel L/s","Durum"}) dt.Columns.Add(n);
            // Lookups by id make missing or duplicated pipe ids visible as a count other than one.
            var edgesById = edges.ToLookup(e => e.Id);
            // A null result list behaves as empty, so every result lookup then yields null.
            var results = (calculated ?? new List<EdgeResult>()).ToLookup(r => r.Pipe.Id);
            // Non-finite values show as a dash instead of NaN or infinity.
            Func<double, string> num = v => NetworkEngine.Finite(v) ? v.ToString("0.###") : "—";
            foreach (var basin in basins)
            {
                var pipes = basin.Pipes; string issue = "";
                // The checks run in order and only the first failing one sets the issue text.
                if (pipes.Count == 0) issue = "Boru atanmamış; SBATAMA kullanın.";
                else if (pipes.Distinct().Count() != pipes.Count) issue = "Yinelenen boru ataması.";
                else if (pipes.Any(k => edgesById[k].Count() != 1)) issue = "Atanmış boru eksik veya kimliği yinelenmiş; atamayı kontrol edin.";
                else if (pipes.Any(k => !NetworkEngine.Finite(edgesById[k].First().Length) || edgesById[k].First().Length <= 1e-6)) issue = "Atanmış borunun uzunluğu geçersiz veya baca bağlantısı eksik.";
                // NaN total whenever there is an issue. Example: assigned pipes of 50 m and 40 m
                // give a total of 90, a share of 50/90 ≈ 0.556, and a local flow of 18 × 0.556 =
                // 10 L/s.
                double total = issue != "" ? double.NaN : pipes.Sum(k => edgesById[k].First().Length);
                // A basin with no pipes still gets one row, with dashes for everything pipe
                // related.
                if (pipes.Count == 0)
                    dt.Rows.Add(basin.Name, basin.Kind, num(basin.AreaM2), "—", "—", "—", "—", "—", "—", issue);
                else foreach (var id in pipes)
                {
                    // edge is null for an id not found in edges; the pipe column then shows the
                    // raw id and route and length show dashes.
                    var edge = edgesById[id].FirstOrDefault(); var r = results[id].FirstOrDefault();
                    double q = basin.FlowLs;
                    // Area in m² times intensity in mm/h gives litres per hour, so dividing by
                    // 3600 yields L/s. Example: 1000 m² × 0.5 × 36 / 3600 = 5 L/s. A missing or
                    // non-finite intensity makes q NaN.
                    if (basin.Kind == "Yagmur" && timedRain) q = r != null && NetworkEngine.Finite(r.RainIntensity) ? basin.AreaM2 * basin.Runoff * r.RainIntensity / 3600 : double.NaN;
                    double share = issue == "" ? edge.Length / total : double.NaN;
                    string pipeName = edge == null ? id : (names.TryGetValue(edge.From, out var fromName) ? fromName : "?") + " → " + (names.TryGetValue(edge.To, out var toName) ? toName : "?");
                    string status = issue;
                    // The calculation error is appended to every row's status.
                    if (calculationError != "") status += (status == "" ? "" : " ") + "Hidrolik hesap üretilemedi: " + calculationError;
                    if (basin.Kind == "Yagmur" && timedRain != false && !NetworkEngine.Finite(q)) status += " IDF debisi hesaplanamadı.";
                    // Rows that collected no issue text are reported as valid.
                    if (status == "") status = "Atama geçerli";
                    dt.Rows.Add(basin.Name, basin.Kind, num(basin.AreaM2), num(q), edge == null ? "—" : edge.Route,
                        pipeName, edge == null ? "—" : num(edge.Length), num(share * 100), num(q * share), status);
                }
            }
            return dt;
        }
    }
}
