/*
 * Holds the design limits and the per-pipe data that ElevationDesigner works on. Validate checks
 * that the limits are finite and consistent. DesignEdge stores each pipe's ground and invert
 * levels, locks and per-pipe slope limits. Several of its properties are aliases over the same
 * fields.
 */
using System;
using System.Linq;

namespace Sebeke
{
    public class DesignCriteria
    {
        /// <summary>
        /// Slopes are fractions multiplied by length; Wall, MinCover and MaxDepth are metres,
        /// matching DiameterMm/1000 in ElevationDesigner.
        /// </summary>
        public double MinSlope = 0.003, MaxSlope = 0.15, MinCover = 1, MaxDepth = 6, Wall = 0.05, MinVelocity = 0.5, MaxVelocity = 5, MaxFill = .8, SampleStep = 5;
        public void Validate()
        {
            double[] values = { MinSlope, MaxSlope, MinCover, MaxDepth, Wall, MinVelocity, MaxVelocity, MaxFill, SampleStep };
            // MaxDepth must exceed MinCover and MaxVelocity must exceed MinVelocity; MaxFill must
            // lie in (0,1].
            if (values.Any(v => !NetworkEngine.Finite(v)) || MinSlope <= 0 || MaxSlope < MinSlope || MinCover < 0 || MaxDepth <= MinCover || Wall < 0 || MinVelocity < 0 || MaxVelocity <= MinVelocity || MaxFill <= 0 || MaxFill > 1 || SampleStep <= 0)
                throw new InvalidOperationException("Tasarım sınırları geçersiz.");
        }
    }
    public class DesignEdge
    {
        public string Key, From, To;
        /// <summary>
        /// Za and Zb are the invert levels at From and To; slope or drop limits of zero or less
        /// make Propose fall back to criteria or skip the limit.
        /// </summary>
        public double Length, DiameterMm, GroundA, GroundB, Za, Zb, MinSlope13, MaxSlope13, MaxDrop13;
        public bool LockA, LockB;
        public string Route, Title; public object Id; public double Slope, MinCover, MinCoverB, MinOutOfFlowDepth, Subbase; public bool EqualSlope; public string Phase; public double[] MaterialAvailableDiameters;
        /// <summary>
        /// These properties read and write the backing fields, so setting Diameter also changes
        /// DiameterMm.
        /// </summary>
        public double Diameter { get { return DiameterMm; } set { DiameterMm = value; } } public double MinSlope { get { return MinSlope13; } set { MinSlope13 = value; } } public double MaxSlope { get { return MaxSlope13; } set { MaxSlope13 = value; } }
        public string SourceNodeKey { get { return From; } set { From = value; } } public string TargetNodeKey { get { return To; } set { To = value; } }
        public DesignEdge() { }
        public DesignEdge(string key, string from, string to, string route, object id, string title) { Key = key; From = from; To = to; Route = route; Id = id; Title = title; }
    }
    public class DesignProposal
    {
        public string Key;
        public double Za;
        public double Zb;
        /// <summary>
        /// Both aliases return Key.
        /// </summary>
        public string Pipe { get { return Key; } } public string EdgeId { get { return Key; } }
    }
}
