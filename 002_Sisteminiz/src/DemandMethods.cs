/*
 * Works out design flows and pipe section levels for a drainage network. Waste gives a sewage flow
 * in L/s from population, daily use, return ratio, peaking factor and infiltration. Intensity
 * reads rainfall intensity from an IDF table by linear interpolation. RationalRain.Calculate runs
 * NetworkEngine.Calculate once on copies of the basins, then walks the results in list order. For
 * each pipe it adds up the contributing area and the longest inflow time at each node, and solves
 * each pipe's rain duration by iteration. SectionGeometry turns an inside invert into the outer
 * crown and outer bottom levels.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Sebeke
{
    public static class DemandMethods
    {
        public static double Waste(double population,double litresPerDay,double returnRatio,double peak,double infiltrationLs)
        {
            var values=new[]{population,litresPerDay,returnRatio,peak,infiltrationLs};
            // Any non-finite input, a return ratio outside 0..1, or a peak factor below 1 is
            // rejected before the flow is computed.
            if(values.Any(v=>!NetworkEngine.Finite(v))||population<0||litresPerDay<0||returnRatio<0||returnRatio>1||peak<1||infiltrationLs<0)throw new InvalidOperationException("Atıksu girdileri geçersiz.");
            // Dividing by 86400 turns litres per day into litres per second; for example 10000
            // people at 150 L/d, ratio 0.8 and peak 2 give 2400000/86400 ≈ 27.78 L/s, and
            // infiltration is then added.
            return population*litresPerDay*returnRatio*peak/86400.0+infiltrationLs;
        }
        public static double Intensity(double minutes,double[] durations,double[] values)
        {
            if(durations.Length<2||durations.Length!=values.Length||!NetworkEngine.Finite(minutes))throw new InvalidOperationException("En az iki IDF noktası gerekli.");
            // Durations must rise strictly and intensities must not rise, so the table is a
            // decreasing IDF curve.
            for(var i=0;i<durations.Length;i++)if(!NetworkEngine.Finite(durations[i])||!NetworkEngine.Finite(values[i])||durations[i]<=0||values[i]<=0||(i>0&&(durations[i]<=durations[i-1]||values[i]>values[i-1])))throw new InvalidOperationException("IDF süreleri artmalı, şiddetleri artmamalı.");
            // Durations outside the table are not extrapolated; callers clamp up to durations[0]
            // before calling.
            if(minutes<durations[0]||minutes>durations[durations.Length-1])throw new InvalidOperationException("Süre IDF tablosunun dışında.");
            // Linear interpolation in the first interval that contains the duration; with
            // durations {5,10}, values {100,80} and 7.5 min the result is 100+(80-100)*2.5/5 = 90.
            for(var i=1;i<durations.Length;i++)if(minutes<=durations[i])return values[i-1]+(values[i]-values[i-1])*(minutes-durations[i-1])/(durations[i]-durations[i-1]);
            return values[values.Length-1];
        }
    }
    public static class SectionGeometry
    {
        public static double OutsideCrown(double insideInvert,double innerDiameterMm,double wall)
        {
            // DiameterMm/1000 turns millimetres into metres; invert 100, 300 mm and wall 0.05 give
            // 100.35.
            return insideInvert+innerDiameterMm/1000.0+wall;
        }
        public static double OutsideBottom(double insideInvert,double wall)
        {
            return insideInvert-wall;
        }
    }
    public static class RationalRain
    {
        /// <summary>
        /// ensure, when given, is called with a pipe and a trial flow before each hydraulic
        /// evaluation of that pipe.
        /// </summary>
        public static List<EdgeResult> Calculate(IEnumerable<string> nodes,List<EdgeInput> edges,List<BasinInput> basins,double[] durations,double[] intensities,Action<EdgeInput,double> ensure=null)
        {
            // The basin copies carry unit intensity and duration and their own Pipes list, so the
            // engine run does not alter the caller's basins.
            var rainBasins=basins.Select(h=>new BasinInput{Id=h.Id,Name=h.Name,Kind=h.Kind,AreaM2=h.AreaM2,DirectLs=h.DirectLs,Runoff=h.Runoff,IntensityMmH=1,DurationMin=1,Pipes=new List<string>(h.Pipes)}).ToList();
            var results=NetworkEngine.Calculate(nodes,edges,rainBasins);
            var byId=edges.ToDictionary(e=>e.Id);
            // upstreamArea holds the summed area times runoff that has reached each node, and
            // duration holds the longest time for flow to reach it, in minutes.
            var upstreamArea=nodes.ToDictionary(n=>n,n=>0.0);
            var duration=nodes.ToDictionary(n=>n,n=>0.0);
            // Nodes reached by rain flow; a pipe is handled as a rain pipe only once its start
            // node is in this set.
            var reached=new HashSet<string>();
            foreach(var r in results)
            {
                var local=0.0;var maxDuration=0.0;
                foreach(var basin in basins.Where(h=>h.Kind=="Yagmur"&&h.Pipes.Contains(r.Pipe.Id)))
                {
                    if(!NetworkEngine.Finite(basin.DurationMin)||basin.DurationMin<=0)throw new InvalidOperationException("Yüzeysel giriş süresi pozitif olmalı: "+basin.Name);
                    // The basin's effective area is shared among its pipes by length; area 10000
                    // m², runoff 0.5 and pipes of 60 m and 40 m give the 60 m pipe 3000 m².
                    local+=basin.AreaM2*basin.Runoff*r.Pipe.Length/basin.Pipes.Sum(k=>byId[k].Length);
                    maxDuration=Math.Max(maxDuration,basin.DurationMin);
                    reached.Add(r.Pipe.From);
                }
                // A pipe with no rain reaching its start keeps the flow from the engine run; only
                // its hydraulics are recomputed, after ensure is called.
                if(!reached.Contains(r.Pipe.From)){if(ensure!=null){ensure(r.Pipe,r.TotalLs);r.Hydraulic=NetworkEngine.Hydraulics(r.Pipe,r.TotalLs);}continue;}
                reached.Add(r.Pipe.To);
                // Adding to the To node lets pipes that meet at one node sum their areas there.
                var totalArea=upstreamArea[r.Pipe.From]+local;upstreamArea[r.Pipe.To]+=totalArea;
                var pathDuration=Math.Max(duration[r.Pipe.From],maxDuration);
                // With zero contributing area, flows are zeroed but duration and intensity are
                // still recorded and carried downstream.
                if(totalArea<=0)
                {
                    r.LocalLs=r.UpstreamLs=r.TotalLs=0;
                    if(ensure!=null)ensure(r.Pipe,0);
                    r.Hydraulic=NetworkEngine.Hydraulics(r.Pipe,0);
                    r.RainDuration=pathDuration;r.RainIntensity=DemandMethods.Intensity(Math.Max(pathDuration,durations[0]),durations,intensities);
                    duration[r.Pipe.To]=Math.Max(duration[r.Pipe.To],pathDuration);continue;
                }
                // Starts at the table's first duration at least, since Intensity throws below it.
                var rainMinutes=Math.Max(pathDuration,durations[0]);
                var solved=false;HydraulicResult hydraulic=null;var intensity=0.0;
                for(var pass=0;pass<100;pass++)
                {
                    intensity=DemandMethods.Intensity(rainMinutes,durations,intensities);
                    // Area in m² times intensity in mm/h gives litres per hour, since 1 mm on 1 m²
                    // is 1 L; dividing by 3600 gives L/s.
                    var q=totalArea*intensity/3600.0;
                    if(ensure!=null)ensure(r.Pipe,q);
                    hydraulic=NetworkEngine.Hydraulics(r.Pipe,q);
                    // The travel time needs a positive finite velocity and no hydraulic warning;
                    // otherwise the loop could not go on.
                    if(!NetworkEngine.Finite(hydraulic.Velocity)||hydraulic.Velocity<=0||!string.IsNullOrEmpty(hydraulic.Warning))throw new InvalidOperationException("Yağış süresi çözümü için geçerli serbest akım gerekli: "+r.Pipe.Route);
                    // Duration at the pipe's end is the inflow time plus the travel time in
                    // minutes; for example 10 min plus 120 m at 1 m/s gives 12 min.
                    var next=pathDuration+r.Pipe.Length/hydraulic.Velocity/60.0;
                    if(Math.Abs(next-rainMinutes)<0.00001){solved=true;break;}
                    // Moving halfway toward the new estimate damps swings between intensity and
                    // velocity.
                    rainMinutes=(rainMinutes+next)/2;
                }
                if(!solved)throw new InvalidOperationException("Yağış süresi iterasyonu yakınsamadı: "+r.Pipe.Route);
                r.RainDuration=rainMinutes;r.RainIntensity=intensity;
                // Local and upstream flows use the same converged intensity, so TotalLs equals
                // totalArea*intensity/3600.
                r.LocalLs=local*intensity/3600.0;r.UpstreamLs=upstreamArea[r.Pipe.From]*intensity/3600.0;r.TotalLs=r.LocalLs+r.UpstreamLs;
                r.Hydraulic=hydraulic;
                duration[r.Pipe.To]=Math.Max(duration[r.Pipe.To],rainMinutes);
            }
            return results;
        }
    }
}
