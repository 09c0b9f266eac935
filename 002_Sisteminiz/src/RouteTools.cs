/*
 * Orders pipes along a single unbranched route and picks the pipes lying between two given pipes.
 * Chain rejects duplicate ids and any node with two outgoing or two incoming pipes. It then
 * requires exactly one start and follows each pipe's To to the next pipe's From. Range walks
 * downstream from one end pipe to the other, trying both orders.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Sebeke
{
    public static class RouteTools
    {
        public static List<EdgeInput> Chain(IEnumerable<EdgeInput> source)
        {
            var edges = source.ToList();
            if (edges.Count == 0) throw new InvalidOperationException("Hat boş.");
            if (edges.Select(e => e.Id).Distinct().Count() != edges.Count) throw new InvalidOperationException("Yinelenen boru kimliği.");
            if (edges.GroupBy(e => e.From).Any(g => g.Count() > 1) || edges.GroupBy(e => e.To).Any(g => g.Count() > 1)) throw new InvalidOperationException("Hat içinde çatallanma var.");
            // The start is a pipe whose From is no pipe's To; for A→B and B→C only A→B qualifies,
            // and a closed loop has none.
            var roots = edges.Where(e => !edges.Any(p => p.To == e.From)).ToList();
            if (roots.Count != 1) throw new InvalidOperationException("Hat kesintisiz ve çevrimsiz olmalı.");
            var ordered = new List<EdgeInput>();
            EdgeInput next = roots[0];
            while (next != null)
            {
                if (ordered.Contains(next)) throw new InvalidOperationException("Çevrim var.");
                ordered.Add(next);
                next = edges.FirstOrDefault(e => e.From == next.To);
            }
            // Pipes left over form a part not joined to the start, such as a separate loop.
            if (ordered.Count != edges.Count) throw new InvalidOperationException("Hat parçaları bağlı değil.");
            return ordered;
        }

        public static List<string> Range(IEnumerable<EdgeInput> source, string first, string last)
        {
            var edges = source.ToList();
            if (!edges.Any(e => e.Id == first) || !edges.Any(e => e.Id == last)) throw new InvalidOperationException("Aralık uçları bulunamadı.");
            bool fork = false;
            // Follows pipes whose From equals the current To, including both ends. It returns null
            // on a fork, a dead end or a repeated pipe.
            Func<string, string, List<string>> walk = delegate (string startId, string endId)
            {
                var route = new List<string>();
                var e = edges.First(x => x.Id == startId);
                while (e != null && !route.Contains(e.Id))
                {
                    route.Add(e.Id);
                    if (e.Id == endId) return route;
                    var next = edges.Where(x => x.From == e.To).ToList();
                    if (next.Count > 1) { fork = true; return null; }
                    e = next.FirstOrDefault();
                }
                return null;
            };
            // Trying both orders lets first and last be given either way; the result always runs
            // in flow direction.
            var downstream = walk(first, last) ?? walk(last, first);
            // The message depends on whether either walk met a fork.
            if (downstream == null) throw new InvalidOperationException(fork ? "Aralık akış yönünde tek olmalı." : "Seçilen borular aynı akış yolu üzerinde değil.");
            return downstream;
        }
    }
}
