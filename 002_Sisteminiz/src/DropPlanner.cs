/*
 * Searches for a pipe profile between fixed end inverts za and zb, splitting the length into n
 * equal reaches. Each intermediate joint may carry a vertical drop between minDrop and maxDrop. A
 * forward pass keeps, per joint, non-overlapping invert intervals reachable under the slope and
 * depth limits. When zb fits at the last joint, a backward pass walks the Parent chain to pick
 * concrete inverts, and the result is checked by sampling cover. The reach count runs from
 * ceiling(length/spacing) to floor(length), capped at 500, and the first n that works wins.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Sebeke
{
    public static class DropPlanner
    {
        /// <summary>
        /// Lo..Hi is the invert range leaving a joint and InLo..InHi the range arriving there. They
        /// differ only on a Drop state; Parent is the state at the previous joint.
        /// </summary>
        private class State { public double Lo, Hi, InLo, InHi; public bool Drop; public State Parent; }
        /// <summary>
        /// Adds only the parts of item not already covered by existing states, so earlier intervals
        /// win. Example: existing [10,12] and new [11,14] adds just [12,14]. Pieces keep item's
        /// arrival range and parent.
        /// </summary>
        private static void Add(List<State> states, State item)
        {
            var parts = new List<State> { item };
            foreach (var old in states)
            {
                var next = new List<State>();
                foreach (var cur in parts)
                {
                    // Disjoint parts are kept whole; overlapping ones keep only the leftovers
                    // beyond old on either side.
                    if (cur.Hi < old.Lo - 1e-9 || cur.Lo > old.Hi + 1e-9) next.Add(cur);
                    else
                    {
                        if (cur.Lo < old.Lo - 1e-9) next.Add(new State{Lo=cur.Lo,Hi=old.Lo,InLo=cur.InLo,InHi=cur.InHi,Drop=cur.Drop,Parent=cur.Parent});
                        if (cur.Hi > old.Hi + 1e-9) next.Add(new State{Lo=old.Hi,Hi=cur.Hi,InLo=cur.InLo,InHi=cur.InHi,Drop=cur.Drop,Parent=cur.Parent});
                    }
                }
                parts = next;
                // Item fully covered: nothing is added.
                if (parts.Count == 0) return;
            }
            states.AddRange(parts);
        }
        public static List<DropReach> Plan(double length, double za, double zb, double minSlope,
            double maxSlope, double spacing, Func<double,double> ground, double minDepth,
            double maxDepth, double minDrop=1d, double maxDrop=4d)
        {
            if ((new []{length,za,zb,minSlope,maxSlope,spacing,minDepth,maxDepth,minDrop,maxDrop}).Any(v=>!NetworkEngine.Finite(v)) || length<=0 || minSlope<=0 || maxSlope<minSlope || spacing<=0 || minDepth<0 || maxDepth<minDepth || minDrop<=0 || maxDrop<minDrop) throw new InvalidOperationException("Düşü tasarım girdileri geçersiz.");
            // Cover check at station x: ground minus invert must lie within [minDepth, maxDepth],
            // with a small tolerance.
            Func<double,double,bool> ok=(x,z)=> { double g=ground(x); return NetworkEngine.Finite(g) && g-z>=minDepth-1e-7 && g-z<=maxDepth+1e-7; };
            if (!ok(0,za) || !ok(length,zb)) throw new InvalidOperationException("Sabit uç kotlarında örtü/derinlik sağlanmıyor. Önce kot tasarımıyla uçları düzenleyin.");
            // Example: minSlope 0.005 over 100 m needs za − zb ≥ 0.5; drops only lower the line,
            // so a shortfall here cannot be solved.
            if (za-zb < minSlope*length-1e-8) throw new InvalidOperationException("Mevcut uç kotları minimum eğime yetmiyor; düşü bunu düzeltemez.");
            // maxN = floor(length) keeps each reach at least 1 m long. Example: length 120 and
            // spacing 50 give n from 3 to 120.
            int minN=Math.Max(1,(int)Math.Ceiling(length/spacing)), maxN=Math.Min(500,(int)Math.Floor(length));
            for (int n=minN;n<=maxN;n++)
            {
                double run=length/n; var states=new List<State>{new State{Lo=za,Hi=za}};
                for (int i=1;i<=n && states.Count>0;i++)
                {
                    double x=i*run, g=ground(x); if(!NetworkEngine.Finite(g)) throw new InvalidOperationException("Arazi kotu eksik.");
                    var next=new List<State>();
                    foreach(var s in states)
                    {
                        // lo is the deepest reachable invert (steepest slope or maximum depth) and
                        // hi the shallowest (flattest slope or minimum depth).
                        double lo=Math.Max(s.Lo-maxSlope*run,g-maxDepth), hi=Math.Min(s.Hi-minSlope*run,g-minDepth);
                        if (lo > hi + 1e-9) continue;
                        // At the outlet joint no drop is planned; only a state whose range
                        // contains zb can finish.
                        if (i==n)
                        {
                            if (zb>=lo-1e-8 && zb<=hi+1e-8)
                            {
                                var reaches=new List<DropReach>(); double outlet=zb; State cur=s;
                                for(int k=n;k>=1;k--)
                                {
                                    // Picks the inlet of reach k from the outlet back up, within
                                    // the state's range and the slope limits.
                                    double upper=Math.Min(cur.Hi,outlet+maxSlope*run); double inlet=Math.Max(upper,Math.Max(cur.Lo,outlet+minSlope*run));
                                    reaches.Add(new DropReach{Start=(k-1)*run,End=k*run,Za=inlet,Zb=outlet});
                                    // Moving upstream, a drop joint needs the upstream arrival
                                    // invert at least minDrop above the departure, and within the
                                    // state's arrival range.
                                    if(k>1){ outlet=cur.Drop?Math.Max(cur.InLo,inlet+minDrop):inlet; if(outlet>cur.InHi+1e-7 || (cur.Drop && outlet-inlet>maxDrop+1e-7)) throw new InvalidOperationException("Düşü geri çözüm hatası."); cur=cur.Parent; }
                                }
                                reaches.Reverse();
                                // Samples 11 points per reach, because ground between joints can
                                // break cover even when the joints fit. A failed sample drops this
                                // candidate and the search continues.
                                bool allFit=true; foreach(var r in reaches) for(int j=0;j<=10;j++){ double f=j/10.0; if(!ok(r.Start+(r.End-r.Start)*f,r.Za+(r.Zb-r.Za)*f)) allFit=false; }
                                if(allFit) return reaches;
                            }
                        }
                        else
                        {
                            // No-drop continuation: arrival and departure ranges are the same.
                            Add(next,new State{Lo=lo,Hi=hi,InLo=lo,InHi=hi,Parent=s});
                            // Drop continuation: departure is lowered minDrop..maxDrop below the
                            // arrival range, clipped to the depth limits at this ground. Example:
                            // arrival [98,99] with drops of 1..4 gives [94,98] before clipping.
                            double packLo=Math.Max(g-maxDepth,lo-maxDrop), packHi=Math.Min(g-minDepth,hi-minDrop);
                            if(packLo<=packHi+1e-9) Add(next,new State{Lo=packLo,Hi=packHi,InLo=lo,InHi=hi,Parent=s,Drop=true});
                        }
                    }
                    states=next;
                    // Caps the interval count per joint to bound the search.
                    if(states.Count>2000) throw new InvalidOperationException("Düşü araması çok karmaşık; daha kısa bir aralık seçin.");
                }
            }
            throw new InvalidOperationException("1–4 m düşü, en az 1 m boru boyu, eğim ve örtü/derinlik koşullarıyla çözüm bulunamadı; mevcut boru korunur.");
        }
    }
    public static class ProfilePath
    {
        /// <summary>
        /// Where points share the given x (within 1e-7), returns the last one's value for outgoing
        /// and the first one's otherwise, so a vertical step reads either side. Otherwise it
        /// interpolates linearly between the consecutive pair whose x values strictly bracket x.
        /// </summary>
        public static double At(IList<double[]> points,double x,bool outgoing)
        {
            var matches=points.Where(p=>Math.Abs(p[0]-x)<1e-7).ToList();
            if(matches.Count>0) return outgoing?matches.Last()[1]:matches.First()[1];
            for(int i=1;i<points.Count;i++) if(x>points[i-1][0] && x<points[i][0]) return points[i-1][1]+(points[i][1]-points[i-1][1])*(x-points[i-1][0])/(points[i][0]-points[i-1][0]);
            throw new InvalidOperationException("Profil aralığı dışında.");
        }
    }
}
