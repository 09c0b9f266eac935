/*
 * Resizes targeted pipes to standard catalog diameters while a caller-supplied network computation
 * runs. Propose validates its limits, then copies the input edges and hands an apply callback to
 * compute. Compute calls apply with a pipe and its flow, and apply raises each target pipe to the
 * smallest catalog size that meets its floor and fill limit. The candidate copies, the inflow
 * lookup and the tracking sets are shared by the callback and the checks that run after compute,
 * so those checks see diameters as the callback left them.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Sebeke
{
    // Standart çap artışı önerisi.
    public static class DiameterDesigner
    {
        /// <summary>
        /// Duplicates are removed and sizes sorted ascending, so Propose's FirstOrDefault finds the
        /// smallest fitting size and Last the largest; for example {300, 200, 300} becomes [200,
        /// 300].
        /// </summary>
        public static double[] Catalog(IEnumerable<double> values)
        {
            var result = values.Distinct().OrderBy(x => x).ToArray();
            if (result.Length == 0 || result.Length > 100 || result.Any(x =>
                    !NetworkEngine.Finite(x) || x <= 0 || x > 20000))
                throw new InvalidOperationException("Katalog: 1–100 adet, 0–20000 mm aralığında pozitif iç çap girin.");
            return result;
        }

        /// <summary>
        /// For each edge, gives how much the widest pipe ending at its From node exceeds it, or 0
        /// when none is wider or none ends there; feeders of 400 and 300 into a 250 pipe give 150.
        /// A duplicate Id makes ToDictionary throw.
        /// </summary>
        public static Dictionary<string, double> Reductions(IEnumerable<EdgeInput> source)
        {
            var list = source.ToList();
            var incoming = list.ToLookup(e => e.To);
            return list.ToDictionary(e => e.Id, e => Math.Max(0,
                incoming[e.From].Select(p => p.DiameterMm).DefaultIfEmpty(0).Max() - e.DiameterMm));
        }

        public static List<EdgeResult> Propose(
            List<EdgeInput> source, IEnumerable<string> targets, IEnumerable<string> locked,
            double[] sizes, bool downstreamLock, double maxFill, double maxVelocity,
            double minDiameter, Func<List<EdgeInput>, Action<EdgeInput, double>, List<EdgeResult>> compute,
            bool permissive = false, Func<EdgeInput, double, double> fillLimit = null)
        {
            var catalog = Catalog(sizes);
            var target = new HashSet<string>(targets);
            var locks = new HashSet<string>(locked);
            if (!NetworkEngine.Finite(maxFill) || maxFill <= 0 || maxFill > 1 ||
                !NetworkEngine.Finite(maxVelocity) || maxVelocity <= 0 ||
                !NetworkEngine.Finite(minDiameter) || minDiameter < 0)
                throw new InvalidOperationException("Çap tasarım sınırları geçersiz.");

            // Sizing works on copies, so the caller's edges keep their diameters, and
            // OriginalDiameterMm holds each copy's starting size.
            var candidate = source.Select(e => new EdgeInput
            {
                Id = e.Id, From = e.From, To = e.To, Route = e.Route, Length = e.Length,
                DiameterMm = e.DiameterMm, UpInvert = e.UpInvert, DownInvert = e.DownInvert,
                Roughness = e.Roughness, OriginalDiameterMm = e.DiameterMm
            }).ToList();
            // The lookup holds the copies themselves, so a floor reads diameters already raised by
            // earlier apply calls, and the order in which compute visits pipes decides the floor
            // each one sees.
            var incoming = candidate.ToLookup(e => e.To);
            var changed = new HashSet<string>();
            var flows = new Dictionary<string, double>(); var shortfall = new HashSet<string>();

            Action<EdgeInput, double> apply = (e, q) =>
            {
                // With downstreamLock a pipe may not be narrower than the widest pipe entering its
                // upstream node.
                var floor = downstreamLock
                    ? incoming[e.From].Select(p => p.DiameterMm).DefaultIfEmpty(0).Max()
                    : 0;
                if (!target.Contains(e.Id)) return;
                flows[e.Id] = q;
                // In permissive mode a zero or reverse slope pipe keeps its size but its flow is
                // still recorded, so it still gets a result below.
                if (permissive && e.UpInvert <= e.DownInvert) return;
                if (e.UpInvert <= e.DownInvert)
                    throw new InvalidOperationException($"Sıfır/ters eğim çap artırarak düzeltilemez: {e.Route} / {e.Id}");
                // For example, an existing 250 mm pipe with a floor of 300 and a minDiameter of
                // 200 needs at least 300.
                var required = Math.Max(e.DiameterMm, Math.Max(floor, minDiameter));
                // A size fits when a trial pipe of that diameter gives no hydraulic warning and a
                // finite depth ratio within the per-pipe fillLimit, or within maxFill when none is
                // given.
                Func<double, bool> fits = d =>
                {
                    var trial = new EdgeInput { Length = e.Length, DiameterMm = d,
                        UpInvert = e.UpInvert, DownInvert = e.DownInvert, Roughness = e.Roughness };
                    var hyd = NetworkEngine.Hydraulics(trial, q);
                    return string.IsNullOrEmpty(hyd.Warning) && NetworkEngine.Finite(hyd.DepthRatio)
                        && hyd.DepthRatio <= (fillLimit == null ? maxFill : fillLimit(e, d)) + 1e-8;
                };
                // A locked pipe keeps its size; outside permissive mode it must still meet the
                // requirement, be a catalog size and fit.
                if (locks.Contains(e.Id))
                {
                    if (permissive) return;
                    if (e.DiameterMm + 1e-8 < required || !catalog.Contains(e.DiameterMm) || !fits(e.DiameterMm))
                        throw new InvalidOperationException($"Sabit çap kilidi gereksinimle çakışıyor: {e.Route} / {e.Id}");
                    return;
                }
                // Catalog sizes are all positive, so 0 here means no size both reaches the
                // requirement and fits.
                var chosen = catalog.FirstOrDefault(d => d + 1e-8 >= required && fits(d));
                // The shortfall is recorded, and the pipe takes the larger of its current size and
                // the largest catalog size.
                if (chosen == 0 && permissive) { shortfall.Add(e.Id); chosen = Math.Max(e.DiameterMm, catalog.Last()); }
                if (chosen == 0)
                    throw new InvalidOperationException($"Katalogda yeterli çap yok (en büyük {catalog.Last()} mm): {e.Route} / {e.Id}");
                if (chosen > e.DiameterMm + 1e-8) changed.Add(e.Id);
                e.DiameterMm = chosen;
            };

            List<EdgeResult> result;
            // Compute runs the network calculation and calls apply for each pipe it sizes.
            try { result = compute(candidate, apply); }
            catch (InvalidOperationException ex)
            {
                // In permissive mode, only messages containing one of the three listed phrases are
                // turned into NaN results that carry the message; every other exception is
                // rethrown.
                if (!permissive || (!ex.Message.Contains("serbest akım") &&
                    !ex.Message.Contains("yakınsamadı") && !ex.Message.Contains("IDF tablosunun dışında")))
                    throw;
                result = candidate.Select(e => new EdgeResult { Pipe = e,
                    LocalLs = double.NaN, UpstreamLs = double.NaN, TotalLs = double.NaN,
                    Hydraulic = new HydraulicResult { DepthRatio = double.NaN, Velocity = double.NaN,
                        FullLs = double.NaN, Warning = "Hesap tamamlanamadı: " + ex.Message } }).ToList();
            }
            // Permissive: every pipe sized here gets a result; no result, or no catalog size that fits, is said in its warning.
            if (permissive)
                foreach (var e in candidate.Where(x => flows.ContainsKey(x.Id)))
                {
                    var r = result.FirstOrDefault(x => x.Pipe.Id == e.Id);
                    // A pipe that apply saw but that has no result gets a NaN placeholder carrying
                    // its recorded flow.
                    if (r == null) result.Add(r = new EdgeResult { Pipe = e, TotalLs = flows[e.Id], LocalLs = double.NaN, UpstreamLs = double.NaN,
                        Hydraulic = new HydraulicResult { DepthRatio = double.NaN, Velocity = double.NaN, FullLs = double.NaN, Warning = "Hesap sonucu yok; çap yeterliliği doğrulanmadı" } });
                    // The shortfall note is added only if the result has no warning already.
                    if (shortfall.Contains(e.Id) && string.IsNullOrEmpty(r.Hydraulic.Warning)) r.Hydraulic.Warning = $"Katalogda yeterli çap yok (en büyük {catalog.Last()} mm)";
                }
            // Apply may raise a feeder after the pipe below it was already sized, so narrowing
            // along the flow is checked again over the final diameters.
            if (downstreamLock && !permissive)
            {
                var decrease = Reductions(candidate);
                if (candidate.Any(e => (target.Contains(e.Id) || changed.Contains(e.Id)) && decrease[e.Id] > 1e-8))
                    throw new InvalidOperationException("Akış yönünde çap küçülmesi giderilemedi.");
            }
            return result;
        }
    }
}
