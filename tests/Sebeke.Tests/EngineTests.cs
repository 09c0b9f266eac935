/*
 * NetworkEngine results are checked against hand-worked figures: basin flow spread over pipes by
 * length and summed downstream, Manning full and part-full hydraulics for the D300 case in FullLs
 * and FullV, and the refusal of broken networks. E and B build the default pipe and basin that
 * DesignTests also imports.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Sebeke;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Sebeke.Tests
{
    // NetworkEngine: debi dağıtımı, birikim, Manning hidroliği ve şebeke denetimleri.
    public class EngineTests
    {
        // D300, n .013, eğim 0.01 için elle: Qdolu = (1/n)·(πD²/4)·(D/4)^(2/3)·√S = 96.70 L/s, Vdolu = 1.368 m/s.
        internal const double FullLs = 96.70, FullV = 1.368;
        /// <summary>
        /// The defaults give a 100 m, 300 mm pipe falling from 100 to 99, a slope of 0.01, the case
        /// behind FullLs and FullV.
        /// </summary>
        internal static EdgeInput E(string id, string a, string b, double len = 100, double up = 100, double down = 99, double d = 300)
        { return new EdgeInput { Id = id, From = a, To = b, Route = "H1", Length = len, UpInvert = up, DownInvert = down, DiameterMm = d }; }
        /// <summary>
        /// Every basin has 3600 m², 30 L/s of direct flow, C 0.5 and 72 mm/h for 10 min; only kind,
        /// id and pipes vary.
        /// </summary>
        internal static BasinInput B(string kind, params string[] pipes)
        { return new BasinInput { Id = kind, Name = kind, Kind = kind, AreaM2 = 3600, DirectLs = 30, Runoff = .5, IntensityMmH = 72, DurationMin = 10, Pipes = pipes.ToList() }; }

        [Fact]
        public void SpreadsBasinFlowByLengthAndAccumulatesDownstream()
        {
            // Nodes are listed downstream first and edges out of order, yet the results come back
            // upstream first.
            var r = NetworkEngine.Calculate(new[] { "c", "b", "a" }, new List<EdgeInput> { E("p2", "b", "c", 50, 99, 98.5), E("p1", "a", "b") }, new List<BasinInput> { B("Atiksu", "p1", "p2") });
            Assert.Equal(new[] { "p1", "p2" }, r.Select(x => x.Id));
            // 30 L/s over 150 m of pipe gives 20 on the 100 m p1 and 10 on the 50 m p2, which then
            // carries 20 + 10.
            Assert.Equal(20, r[0].LocalLs, 9); Assert.Equal(10, r[1].LocalLs, 9);
            Assert.Equal(20, r[1].UpstreamLs, 9); Assert.Equal(30, r[1].TotalLs, 9);
            Assert.Equal(FullLs, r[1].Hydraulic.FullLs, 2);
            // Yağmur havzası: Q = C·i·A/3600 = .5·72·3600/3600 = 36 L/s (doğrudan debi katılmaz).
            Assert.Equal(36, NetworkEngine.Calculate(new[] { "a", "b" }, new List<EdgeInput> { E("p1", "a", "b") }, new List<BasinInput> { B("Yagmur", "p1") })[0].TotalLs, 9);
        }

        [Fact]
        public void ManningPartFullAndCapacity()
        {
            var e = E("p", "a", "b");
            var half = NetworkEngine.Hydraulics(e, FullLs / 2);
            Assert.Equal(FullLs, half.FullLs, 2);
            // In a circular pipe, half the full flow runs at half depth, where the velocity equals
            // the full-pipe value.
            Assert.Equal(.5, half.DepthRatio, 3); Assert.Equal(FullV, half.Velocity, 3);
            Assert.True(string.IsNullOrEmpty(half.Warning));
            var over = NetworkEngine.Hydraulics(e, 2 * FullLs);
            Assert.Contains("kapasitesi aşıldı", over.Warning); Assert.True(double.IsNaN(over.Velocity));
            Assert.InRange(over.MaxFreeLs, 1.07 * FullLs, 1.08 * FullLs);
            // up 99 equals the default down level, so the slope is zero and no depth ratio is
            // given.
            var flat = NetworkEngine.Hydraulics(E("p", "a", "b", up: 99), 10);
            Assert.Contains("Sıfır/ters eğim", flat.Warning); Assert.True(double.IsNaN(flat.DepthRatio));
        }

        [Theory]
        [InlineData("unknown", "Eksik baca bağlantısı")]
        [InlineData("cycle", "çevrim")]
        [InlineData("mixed", "Atıksu ve yağmursuyu")]
        [InlineData("split", "birden çok mansap")]
        [InlineData("deleted", "silinmiş")]
        public void RefusesBrokenNetworks(string fault, string message)
        {
            var nodes = new List<string> { "a", "b", "c" };
            var edges = new List<EdgeInput> { E("p1", "a", "b"), E("p2", "b", "c") };
            var basins = new List<BasinInput> { B("Atiksu", "p1") };
            if (fault == "unknown") edges[1].To = "x";
            if (fault == "cycle") edges.Add(E("p3", "c", "a"));
            if (fault == "mixed") basins.Add(B("Yagmur", "p2"));
            // p3 gives node a a second outgoing pipe.
            if (fault == "split") edges.Add(E("p3", "a", "c"));
            if (fault == "deleted") basins[0].Pipes.Add("p9");
            var ex = Assert.Throws<InvalidOperationException>(() => NetworkEngine.Calculate(nodes, edges, basins));
            Assert.Contains(message, ex.Message);
        }
    }
}
