using System;
using System.Collections.Generic;
using System.IO.Compression;
using System.Linq;
using System.Security;

namespace Sebeke
{
    public class Rule
    {
        public double Diameter; public double MinDen, MaxDen, ExceptionalMinDen, ExceptionalMaxDen;
        public double FillAt, FillYs, Spacing;
        /// <summary>
        /// Slopes are stored as the n of 1/n, so a larger n is a flatter slope. For 200 mm, 1/300 ≈
        /// 0.0033 and 1/7 ≈ 0.143, which is why Validate demands MinDen ≥ MaxDen.
        /// </summary>
        public double MinSlope { get { return 1 / MinDen; } }
        public double MaxSlope { get { return 1 / MaxDen; } }
    }

    public static class Standards
    {
        public const string Source = "Kullanıcı PDF: OSB/KSS beton ve betonarme boru kriterleri, 20.04.2004";
        public static List<Rule> Defaults()
        {
            // These are parallel arrays: index i of each one belongs to diameters[i], so all of
            // them must keep the same length.
            double[] diameters = {200,300,400,500,600,700,800,900,1000,1200,1400,1600,2000,3000};
            double[] mins = {300,500,600,800,1000,1000,1200,1500,2000,2050,2100,2150,2250,2500}, maxs = {7,7,25,25,25,50,50,50,75,75,75,75,75,75};
            double[] emin = {0,0,900,1000,1500,1500,1800,1800,2500,2500,2500,2500,2500,2500}, emax = {5,7,15,15,15,0,0,0,0,0,0,0,0,0};
            double[] fillAt = {40,50,60,60,60,60,60,60,70,70,80,80,80,80}, fillYs = {60,70,80,80,90,90,90,90,90,90,100,100,100,100}, space = {50,60,70,70,70,80,80,100,100,125,150,150,150,150};
            return diameters.Select((v,i) => new Rule { Diameter=v, MinDen=mins[i], MaxDen=maxs[i], ExceptionalMinDen=emin[i], ExceptionalMaxDen=emax[i], FillAt=fillAt[i], FillYs=fillYs[i], Spacing=space[i] }).ToList();
        }
        public static Rule Exact(IEnumerable<Rule> rules, double diameter)
        { return rules.FirstOrDefault(r => Math.Abs(r.Diameter - diameter) < 0.001); }
        public static void Validate(Rule r)
        {
            var values = new[] { r.Diameter, r.MinDen, r.MaxDen, r.Spacing, r.FillAt, r.FillYs, r.ExceptionalMinDen, r.ExceptionalMaxDen };
            if (values.Any(x => !NetworkEngine.Finite(x)) || r.Diameter<=0 || r.MaxDen<=0 || r.MinDen<r.MaxDen || r.Spacing<=0 || r.FillAt<=0 || r.FillAt>100 || r.FillYs<=0 || r.FillYs>100 || r.ExceptionalMinDen<0 || r.ExceptionalMaxDen<0)
                throw new InvalidOperationException("Çap/eğim/doluluk/aralık değerleri geçersiz.");
        }
        /// <summary>
        /// A minimum of 12.7 gives 10, and -0.3 gives -3. An empty sequence throws from Min.
        /// </summary>
        public static double Datum(IEnumerable<double> values) { return Math.Floor(values.Min()) - 2; }
    }
}
