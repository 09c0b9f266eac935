/*
 * Proposes invert levels at both ends of every pipe. Each end gets a ceiling from ground minus
 * cover and pipe height, and a floor from ground minus maximum depth; locked ends are fixed.
 * Slope, joint and drop rules become difference constraints between ends. The ceilings are lowered
 * Bellman-Ford style until every constraint holds, so each free end ends up as high as the rules
 * allow. Partial handles one pipe alone.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Sebeke
{
    public static class ElevationDesigner
    {
        /// <summary>
        /// Means upper[B] may be at most upper[A]+C, with A and B as end indices 2i (From) and 2i+1
        /// (To).
        /// </summary>
        private class Constraint
        {
            public int A, B;
            public double C;

            public Constraint(int a, int b, double c)
            {
                A = a;
                B = b;
                C = c;
            }
        }

        public static List<DesignProposal> Propose(List<DesignEdge> edges, DesignCriteria criteria)
        {
            criteria.Validate();
            if (edges.Count == 0) throw new InvalidOperationException("Tasarım için boru yok.");
            if (edges.Select(e => e.Key).Distinct().Count() != edges.Count)
                throw new InvalidOperationException("Boru kimliği yineleniyor.");

            // The result of this engine run is not used here.
            NetworkEngine.Calculate(edges.SelectMany(e => new[] { e.From, e.To }).Distinct(),
                edges.Select(e => new EdgeInput
                {
                    Id = e.Key,
                    From = e.From,
                    To = e.To,
                    Length = e.Length,
                    DiameterMm = e.DiameterMm,
                    UpInvert = e.Za,
                    DownInvert = e.Zb
                }).ToList(), new List<BasinInput>());

            int count = edges.Count * 2;
            var upper = new double[count];
            var lower = new double[count];
            var constraints = new List<Constraint>();
            for (var i = 0; i < edges.Count; i++)
            {
                var e = edges[i];
                var pipeHeight = e.DiameterMm / 1000.0 + criteria.Wall;
                // Ground minus cover minus diameter and wall keeps the outer crown at least
                // MinCover below ground.
                upper[2 * i] = e.LockA ? e.Za : e.GroundA - criteria.MinCover - pipeHeight;
                upper[2 * i + 1] = e.LockB ? e.Zb : e.GroundB - criteria.MinCover - pipeHeight;
                lower[2 * i] = e.LockA ? e.Za : e.GroundA - criteria.MaxDepth;
                lower[2 * i + 1] = e.LockB ? e.Zb : e.GroundB - criteria.MaxDepth;
                if (!NetworkEngine.Finite(e.GroundA) || !NetworkEngine.Finite(e.GroundB)) throw new InvalidOperationException("Geçersiz kapak kotu.");
                // Locked levels must meet cover and depth themselves, within a 1e-8 tolerance.
                if (e.LockA && (e.GroundA - e.Za < pipeHeight + criteria.MinCover - 1e-8 || e.GroundA - e.Za > criteria.MaxDepth + 1e-8) ||
                    e.LockB && (e.GroundB - e.Zb < pipeHeight + criteria.MinCover - 1e-8 || e.GroundB - e.Zb > criteria.MaxDepth + 1e-8))
                    throw new InvalidOperationException("Kilitli kot örtü/derinlik sınırı dışında: " + e.Key);
                // Zb ≤ Za − slope·L; at 0.003 over 100 m the To end lies at least 0.3 m below the
                // From end.
                constraints.Add(new Constraint(2 * i, 2 * i + 1, -(e.MinSlope13 > 0 ? e.MinSlope13 : criteria.MinSlope) * e.Length));
                // Za ≤ Zb + maxSlope·L caps how steep the pipe may fall.
                constraints.Add(new Constraint(2 * i + 1, 2 * i, (e.MaxSlope13 > 0 ? e.MaxSlope13 : criteria.MaxSlope) * e.Length));
                for (var j = 0; j < edges.Count; j++)
                    if (edges[j].To == e.From)
                    {
                        // A pipe may not start above the end of any pipe flowing into its start
                        // node.
                        constraints.Add(new Constraint(2 * j + 1, 2 * i, 0));
                        // Limits how far the incoming pipe's end may sit above this pipe's start.
                        if (e.MaxDrop13 > 0) constraints.Add(new Constraint(2 * i, 2 * j + 1, e.MaxDrop13));
                    }
            }
            var changed = false;
            // Ceilings only ever go down, and count+1 passes are enough for any constraint set
            // with a solution.
            for (var pass = 0; pass <= count; pass++)
            {
                changed = false;
                foreach (var c in constraints)
                {
                    var limit = upper[c.A] + c.C;
                    if (upper[c.B] > limit + 1e-10)
                    {
                        upper[c.B] = limit;
                        changed = true;
                    }
                }
                for (var i = 0; i < count; i++)
                    if (upper[i] < lower[i] - 1e-8)
                        throw new InvalidOperationException("Kilitli kotlar ve seçilen eğim/örtü/derinlik sınırları birlikte sağlanamıyor. Boru: " + edges[i / 2].Key);
                if (!changed) break;
            }
            // Still changing after all passes means the constraints keep lowering each other.
            if (changed) throw new InvalidOperationException("Kot kısıtları çözülemedi.");
            // Locked ends return their given level rather than a ceiling that may differ by the
            // tolerance.
            return edges.Select((e, i) => new DesignProposal { Key = e.Key, Za = e.LockA ? e.Za : upper[2 * i], Zb = e.LockB ? e.Zb : upper[2 * i + 1] }).ToList();
        }

        // One pipe on its own, when the joined constraints cannot all be met: locked ends stay, a free end moves only as
        // far as the pipe's own minimum slope (MinSlope13) needs.
        public static DesignProposal Partial(DesignEdge e)
        {
            // With Za 100, Zb 99.9, slope 0.005 and 40 m, need is 0.2; the 0.1 m fall is too
            // small, so a free To end moves to 99.8.
            double za = e.Za, zb = e.Zb, need = e.MinSlope13 * e.Length;
            if (za - zb < need && !e.LockB) zb = za - need;
            else if (za - zb < need && !e.LockA) za = zb + need;
            return new DesignProposal { Key = e.Key, Za = za, Zb = zb };
        }
    }
}
