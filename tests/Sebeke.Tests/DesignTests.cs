/*
 * Unit checks call the design classes directly with small inputs built by EngineTests' E and B
 * helpers, and compare each result with a figure worked by hand in the comments. They cover
 * wastewater and IDF demand, rain timing, level, diameter and drop proposals, route ordering and
 * the distribution table. Failures are checked through the messages of InvalidOperationException.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Sebeke;
using Xunit;
using static Sebeke.Tests.EngineTests;

namespace Sebeke.Tests
{
    // Debi yöntemleri, kot/çap/düşü tasarımı, hat zinciri ve dağılım tablosu.
    public class DesignTests
    {
        [Fact]
        public void WastewaterFlowAndIdfIntensity()
        {
            // 1000 kişi·200 L/gün·0.8·2/86400 + 0.5 = 4.2037 L/s
            Assert.Equal(4.2037, DemandMethods.Waste(1000, 200, .8, 2, .5), 4);
            // The same call is refused when the third argument is 1.2 instead of 0.8.
            Assert.Throws<InvalidOperationException>(() => DemandMethods.Waste(1000, 200, 1.2, 2, 0));
            double[] t = { 5, 10, 20 }, i = { 120, 90, 60 };
            // 15 min lies between 10 and 20 min, so the intensity is interpolated linearly: 90 -
            // 30·5/10 = 75.
            Assert.Equal(75, DemandMethods.Intensity(15, t, i), 9);
            Assert.Contains("dışında", Assert.Throws<InvalidOperationException>(() => DemandMethods.Intensity(25, t, i)).Message);
            // The table 90, 120, 60, which rises before it falls, is refused.
            Assert.Throws<InvalidOperationException>(() => DemandMethods.Intensity(7, t, new double[] { 90, 120, 60 }));
        }

        [Fact]
        public void RationalRainAddsTravelTimeToInletTime()
        {
            // A·C = Qdolu/2·3600/72 ise yarı dolu akış: hız Vdolu, süre 10 + 100/Vdolu/60 = 11.218 dk.
            var basin = B("Yagmur", "p1"); basin.Runoff = 1; basin.AreaM2 = FullLs / 2 * 3600 / 72;
            var r = RationalRain.Calculate(new[] { "a", "b" }, new List<EdgeInput> { E("p1", "a", "b") }, new List<BasinInput> { basin }, new double[] { 5, 60 }, new double[] { 72, 72 })[0];
            Assert.Equal(11.218, r.RainDuration, 2); Assert.Equal(72, r.RainIntensity, 9);
            Assert.Equal(FullLs / 2, r.TotalLs, 2); Assert.Equal(FullV, r.Hydraulic.Velocity, 3);
        }

        [Fact]
        public void ElevationProposalKeepsCoverSlopeAndJoins()
        {
            var c = new DesignCriteria();
            Func<string, string, string, DesignEdge> d = (k, a, b) => new DesignEdge { Key = k, From = a, To = b, Length = 100, DiameterMm = 300, GroundA = 105, GroundB = 105 };
            var p = ElevationDesigner.Propose(new List<DesignEdge> { d("p1", "a", "b"), d("p2", "b", "c") }, c);
            // Üst sınır 105 - 1 örtü - 0.3 çap - 0.05 et = 103.65; en az eğim 0.003·100 = 0.30 m.
            Assert.Equal(new[] { 103.65, 103.35, 103.35, 103.05 }, p.SelectMany(x => new[] { Math.Round(x.Za, 6), Math.Round(x.Zb, 6) }));
            // A locked start of 104.5 is above the 103.65 limit, so no proposal can keep it.
            var locked = d("p1", "a", "b"); locked.LockA = true; locked.Za = 104.5;
            Assert.Contains("Kilitli kot", Assert.Throws<InvalidOperationException>(() => ElevationDesigner.Propose(new List<DesignEdge> { locked }, c)).Message);
        }

        [Fact]
        public void DiameterProposalTakesSmallestFittingSize()
        {
            Func<double, double, List<EdgeResult>> run = (q, fill) => DiameterDesigner.Propose(new List<EdgeInput> { E("p1", "a", "b", d: 200) }, new[] { "p1" }, new string[0], new double[] { 400, 200, 300 }, true, fill, 5, 0,
                (es, set) => { set(es[0], q); return NetworkEngine.Calculate(new[] { "a", "b" }, es, new List<BasinInput>()); });
            // 60 L/s: D200 dolu kapasitesi 32.8 L/s yetmez; D300'de Q/Qdolu = 0.62, y/D ≈ 0.57.
            var r = run(60, .8)[0].Pipe;
            Assert.Equal(300, r.DiameterMm); Assert.Equal(200, r.OriginalDiameterMm);
            // At a fill limit of 0.5, the D300 depth ratio of 0.57 is too high, so 400 is taken.
            Assert.Equal(400, run(60, .5)[0].Pipe.DiameterMm);
            Assert.Contains("Katalogda yeterli çap yok", Assert.Throws<InvalidOperationException>(() => run(1000, .8)).Message);
            // p1 at 400 mm feeds p2 at the default 300 mm, a reduction of 100 mm stored under p2's
            // id.
            Assert.Equal(100, DiameterDesigner.Reductions(new[] { E("p1", "a", "b", d: 400), E("p2", "b", "c") })["p2"]);
        }

        [Fact]
        public void DropPlanNeedsThreeReachesForTenMetres()
        {
            // Eğimle en çok 0.05·100 = 5 m iner; iki parçada bir düşü (≤4 m) ile 9 m, üç parçada iki düşüyle 13 m.
            var r = DropPlanner.Plan(100, 100, 90, .005, .05, 50, x => 102, 1, 13);
            Assert.Equal(3, r.Count); Assert.Equal(100, r[0].Za, 6); Assert.Equal(90, r[2].Zb, 6); Assert.Equal(100, r[2].End, 6);
            for (int k = 0; k < 3; k++)
            {
                Assert.InRange((r[k].Za - r[k].Zb) / (r[k].End - r[k].Start), .005 - 1e-9, .05 + 1e-9);
                // The pieces meet at the same chainage, and each drop at a join is between 1 and 4
                // m, within a small rounding tolerance.
                if (k > 0) { Assert.Equal(r[k - 1].End, r[k].Start, 6); Assert.InRange(r[k - 1].Zb - r[k].Za, 1 - 1e-7, 4 + 1e-7); }
            }
            // A 0.1 m fall over 100 m is a slope of 0.001, under the 0.005 minimum.
            Assert.Contains("minimum eğime", Assert.Throws<InvalidOperationException>(() => DropPlanner.Plan(100, 100, 99.9, .005, .05, 50, x => 102, 1, 13)).Message);
        }

        [Fact]
        public void RouteChainAndRange()
        {
            var edges = new List<EdgeInput> { E("p2", "b", "c"), E("p3", "c", "d"), E("p1", "a", "b") };
            Assert.Equal(new[] { "p1", "p2", "p3" }, RouteTools.Chain(edges).Select(e => e.Id));
            // Range returns the upstream-first order even when the end pipe is named first.
            Assert.Equal(new[] { "p1", "p2", "p3" }, RouteTools.Range(edges, "p3", "p1"));
            edges.Add(E("p4", "b", "x"));
            // p4 also leaves b, so the route branches and no single chain exists.
            Assert.Contains("çatallanma", Assert.Throws<InvalidOperationException>(() => RouteTools.Chain(edges)).Message);
            Assert.Contains("aynı akış yolu", Assert.Throws<InvalidOperationException>(() => RouteTools.Range(edges, "p3", "p4")).Message);
        }

        [Fact]
        public void DistributionTableSplitsBasinFlowOverPipes()
        {
            var edges = new List<EdgeInput> { E("p1", "a", "b"), E("p2", "b", "c", 50) };
            var names = new Dictionary<string, string> { { "a", "K1" }, { "b", "K2" }, { "c", "K3" } };
            var empty = B("Atiksu"); empty.Name = "Boş";
            // The 30 L/s direct flow is split by length: the 100 m p1 gets 30·100/150 = 20 and the
            // 50 m p2 gets 10, and column 7 shows p1's 66.667 % share.
            var t = DistributionReport.Build(new List<BasinInput> { B("Atiksu", "p1", "p2"), empty }, edges, names, null, false, "");
            Func<int, int, double> n = (row, col) => double.Parse((string)t.Rows[row][col]);
            Assert.Equal("K1 → K2", t.Rows[0]["Boru"]); Assert.Equal(66.667, n(0, 7)); Assert.Equal(20, n(0, 8)); Assert.Equal(10, n(1, 8));
            Assert.Equal("Atama geçerli", t.Rows[1]["Durum"]); Assert.Contains("Boru atanmamış", (string)t.Rows[2]["Durum"]);
            // Yağmur: sabit şiddette .5·72·3600/3600 = 36 L/s; süreli yöntemde satırın IDF şiddeti (100) ile 50 L/s.
            var rain = new List<BasinInput> { B("Yagmur", "p1") };
            Assert.Equal("36", DistributionReport.Build(rain, edges, names, null, false, "").Rows[0][3]);
            var timed = new List<EdgeResult> { new EdgeResult { Pipe = edges[0], RainIntensity = 100 } };
            Assert.Equal("50", DistributionReport.Build(rain, edges, names, timed, true, "").Rows[0][3]);
            // In timed mode, a result with no intensity set gives a status note instead of a flow.
            var untimed = DistributionReport.Build(rain, edges, names, new List<EdgeResult> { new EdgeResult { Pipe = edges[0] } }, true, "");
            Assert.Contains("IDF debisi hesaplanamadı", (string)untimed.Rows[0]["Durum"]);
        }
    }
}
