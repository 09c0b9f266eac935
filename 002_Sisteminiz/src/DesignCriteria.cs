using System;
using System.Linq;

namespace Sebeke
{
    public class DesignCriteria
    {
        public double MinSlope = 0.003, MaxSlope = 0.15, MinCover = 1, MaxDepth = 6, Wall = 0.05, MinVelocity = 0.5, MaxVelocity = 5, MaxFill = .8, SampleStep = 5;
        public void Validate()
        {
            double[] c = { MinSlope, MaxSlope, MinCover, MaxDepth, Wall, MinVelocity, MaxVelocity, MaxFill, SampleStep };
            if (c.Any(v => !NetworkEngine.Finite(v)) || MinSlope <= 0 || MaxSlope < MinSlope || MinCover < 0 || MaxDepth <= MinCover || Wall < 0 || MinVelocity < 0 || MaxVelocity <= MinVelocity || MaxFill <= 0 || MaxFill > 1 || SampleStep <= 0)
                throw new InvalidOperationException("Tasarım sınırları geçersiz.");
        }
    }
    public class DesignEdge
    {
        public string Key, From, To;
        public double Length, DiameterMm, GroundA, GroundB, Za, Zb, MinSlope13, MaxSlope13, MaxDrop13;
        public bool LockA, LockB;
    }
    public class DesignProposal
    {
        public string Key;
        public double Za;
        public double Zb;
    }
}
