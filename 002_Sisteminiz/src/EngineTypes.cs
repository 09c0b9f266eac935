/*
 * Carries data into and out of the hydraulic engine. The inputs are pipes and basins. Each result
 * pairs an input pipe with its hydraulic figures and flows. A basin's flow is either given
 * directly or computed by the rational method.
 */
using System.Collections.Generic;

namespace Sebeke
{
    // Hidrolik motorun girdi ve sonuçları: boru, havza, boru sonucu.
    public class EdgeInput
    {
        public string Id, From, To, Route; public double Length, DiameterMm, Roughness = .013, UpInvert, DownInvert, OriginalDiameterMm;
        public string Key { get { return Id; } }
    }
    public class HydraulicResult { public double DepthRatio, Velocity, FullLs, MaxFreeLs; public string Warning; }
    public class EdgeResult
    {
        public EdgeInput Pipe; public HydraulicResult Hydraulic; public double LocalLs, UpstreamLs, TotalLs, RainDuration = double.NaN, RainIntensity = double.NaN;
        public string Id { get { return Pipe.Id; } }
        public string Key { get { return Pipe.Id; } }
        public EdgeInput Edge { get { return Pipe; } }
    }
    public class BasinInput
    {
        /// <summary>
        /// Any Kind other than exactly "Yagmur" uses DirectLs. For example, C 0.5, i 72 mm/h and A
        /// 1000 m² give 0.5·72·1000/3600 = 10 L/s.
        /// </summary>
        public string Id, Name, Kind = "Atiksu", OutNode; public double AreaM2, DirectLs, Runoff, IntensityMmH, DurationMin; public List<string> Pipes = new List<string>();
        // Atıksu: doğrudan debi; yağmursuyu: rasyonel yöntem Q = C·i·A/3600 (L/s; A m², i mm/h).
        public double FlowLs { get { return Kind == "Yagmur" ? Runoff * IntensityMmH * AreaM2 / 3600 : DirectLs; } }
    }
}
