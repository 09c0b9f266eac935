/*
 * Plane geometry on the X and Y of survey points: orientation, segment crossing,
 * segment-to-segment distance and point-in-polygon tests. SegmentDistance calls Crossing first.
 * When the segments do not cross, it falls back to projecting each endpoint onto the other
 * segment.
 */
using System;
using System.Collections.Generic;

namespace Sebeke
{
    public static class SurveyGeometry
    {
        /// <summary>
        /// Returns 0 when the segments cross; otherwise it returns the smallest endpoint-to-segment
        /// distance, with t and u as the positions of the closest points along ab and cd.
        /// </summary>
        public static double SegmentDistance(SurveyPoint a, SurveyPoint b, SurveyPoint c, SurveyPoint d, out double t, out double u)
        {
            if (Crossing(a, b, c, d, out t, out u)) return 0;
            var best = double.MaxValue; double bestT = 0, bestU = 0;
            // Projects p onto s–e, clamped to the segment, with a degenerate segment using its
            // start. EndRatio is p's own position, 0 or 1. Squared distances are compared and the
            // square root is taken once.
            Action<SurveyPoint,SurveyPoint,SurveyPoint,bool,double> less = (p, s, e, onFirst, endRatio) =>
            {
                double dx = e.X - s.X, dy = e.Y - s.Y, den = dx*dx + dy*dy;
                double r = den < 1e-20 ? 0 : Math.Max(0, Math.Min(1, ((p.X - s.X) * dx + (p.Y - s.Y) * dy) / den));
                double ex = s.X + r * dx - p.X, ey = s.Y + r * dy - p.Y, d2 = ex*ex + ey*ey;
                if (d2 < best) { best = d2; bestT = onFirst ? endRatio : r; bestU = onFirst ? r : endRatio; }
            };
            less(a, c, d, true, 0); less(b, c, d, true, 1); less(c, a, b, false, 0); less(d, a, b, false, 1);
            t = bestT; u = bestU; return Math.Sqrt(best);
        }

        /// <summary>
        /// Twice the signed triangle area, positive when c lies left of a→b.
        /// </summary>
        public static double Cross(SurveyPoint a, SurveyPoint b, SurveyPoint c)
        { return (b.X - a.X)*(c.Y - a.Y) - (b.Y - a.Y)*(c.X - a.X); }

        /// <summary>
        /// A point within 1e-8 of an edge counts as inside; otherwise even-odd ray casting is used.
        /// The loop starts with j at the last vertex, so the ring needs no repeated closing point,
        /// and an empty ring gives false.
        /// </summary>
        public static bool Inside(IList<SurveyPoint> ring, double x, double y)
        {
            bool inside = false; var p = new SurveyPoint(x, y, 0);
            for (int i = 0, j = ring.Count - 1; i < ring.Count; j = i++)
            {
                var a = ring[j]; var b = ring[i];
                if (Math.Abs(Cross(a, b, p)) < 1e-8 && x >= Math.Min(a.X, b.X) - 1e-8 && x <= Math.Max(a.X, b.X) + 1e-8 &&
                    y >= Math.Min(a.Y, b.Y) - 1e-8 && y <= Math.Max(a.Y, b.Y) + 1e-8) return true;
                if ((a.Y > y) != (b.Y > y) && x < (b.X - a.X) * (y - a.Y) / (b.Y - a.Y) + a.X) inside = !inside;
            }
            return inside;
        }

        public static bool Crossing(SurveyPoint a, SurveyPoint b, SurveyPoint c, SurveyPoint d, out double t, out double u)
        {
            double rx = b.X - a.X, ry = b.Y - a.Y, sx = d.X - c.X, sy = d.Y - c.Y;
            double det = rx * sy - ry * sx;
            t = u = 0;
            // Parallel or degenerate segments return false with t and u at 0, so collinear
            // overlaps are not reported as crossings.
            if (Math.Abs(det) < 1e-12) return false;
            t = ((c.X - a.X) * sy - (c.Y - a.Y) * sx) / det;
            u = ((c.X - a.X) * ry - (c.Y - a.Y) * rx) / det;
            // Touching at an endpoint counts as crossing.
            return t >= 0 && t <= 1 && u >= 0 && u <= 1;
        }
    }
}
