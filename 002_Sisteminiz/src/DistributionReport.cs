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
            var groups = edges.ToLookup(e => e.Id);
            var results = (calculated ?? new List<EdgeResult>()).ToLookup(r => r.Pipe.Id);
            Func<double, string> num = v => NetworkEngine.Finite(v) ? v.ToString("0.###") : "—";
            foreach (var b in basins)
            {
                var pipes = b.Pipes; string issue = "";
                if (pipes.Count == 0) issue = "Boru atanmamış; SBATAMA kullanın.";
                else if (pipes.Distinct().Count() != pipes.Count) issue = "Yinelenen boru ataması.";
                else if (pipes.Any(k => groups[k].Count() != 1)) issue = "Atanmış boru eksik veya kimliği yinelenmiş; atamayı kontrol edin.";
                else if (pipes.Any(k => !NetworkEngine.Finite(groups[k].First().Length) || groups[k].First().Length <= 1e-6)) issue = "Atanmış borunun uzunluğu geçersiz veya baca bağlantısı eksik.";
                double total = issue != "" ? double.NaN : pipes.Sum(k => groups[k].First().Length);
                if (pipes.Count == 0)
                    dt.Rows.Add(b.Name, b.Kind, num(b.AreaM2), "—", "—", "—", "—", "—", "—", issue);
                else foreach (var id in pipes)
                {
                    var e = groups[id].FirstOrDefault(); var r = results[id].FirstOrDefault();
                    double q = b.FlowLs;
                    if (b.Kind == "Yagmur" && timedRain) q = r != null && NetworkEngine.Finite(r.RainIntensity) ? b.AreaM2 * b.Runoff * r.RainIntensity / 3600 : double.NaN;
                    double f = issue == "" ? e.Length / total : double.NaN;
                    string line = e == null ? id : (names.TryGetValue(e.From, out var fa) ? fa : "?") + " → " + (names.TryGetValue(e.To, out var tb) ? tb : "?");
                    string row = issue;
                    if (calculationError != "") row += (row == "" ? "" : " ") + "Hidrolik hesap üretilemedi: " + calculationError;
                    if (b.Kind == "Yagmur" && timedRain != false && !NetworkEngine.Finite(q)) row += " IDF debisi hesaplanamadı.";
                    if (row == "") row = "Atama geçerli";
                    dt.Rows.Add(b.Name, b.Kind, num(b.AreaM2), num(q), e == null ? "—" : e.Route,
                        line, e == null ? "—" : num(e.Length), num(f * 100), num(q * f), row);
                }
            }
            return dt;
        }
    }
}
