using System;
using System.Collections.Generic;

namespace DalvaNo
{
    // Layout of the runway intensity ladder along a runway centreline. Distances are in metres on a local tangent frame at the runway's first node.
    internal static class IhpLayout
    {
        public const double SPACING_M = 1.5; // centre-to-centre spacing of the IHPs along the centreline
        public const double BAR_PITCH_M = 3;
        public const int COUNT = 3;
        public const int LIGHT_MAX = 40;
        /// <summary>
        /// Approximate metres per degree of latitude; longitude degrees are scaled by the cosine of
        /// the first node's latitude.
        /// </summary>
        private const double M_PER_DEG_LAT = 111320;

        private sealed class Frame
        {
            public double Lat0;
            public double Lon0;
            public double K;
            public double Total;
            public double[] X;
            public double[] Y;
            public double[] Seg;
        }

        public struct Pt
        {
            public double Lat;
            public double Lon;
            public int Seg;
            public bool Ihp;
        }

        /// <summary>
        /// Builds the local frame, with X running north and Y running east. Returns null for fewer
        /// than two nodes or when the total length is zero or NaN. Repeated nodes give zero-length
        /// segments.
        /// </summary>
        private static Frame FrameOf(List<(double, double)> nodes)
        {
            if (nodes == null || nodes.Count < 2)
                return null;

            int numNodes = nodes.Count;
            double lat0 = nodes[0].Item1;
            double lon0 = nodes[0].Item2;
            double k = Math.Cos(lat0 * Math.PI / 180) * M_PER_DEG_LAT;

            Frame f = new Frame { Lat0 = lat0, Lon0 = lon0, K = k, X = new double[numNodes], Y = new double[numNodes], Seg = new double[numNodes - 1] };

            for (int i = 0; i < numNodes; i++)
            {
                f.X[i] = (nodes[i].Item1 - lat0) * M_PER_DEG_LAT;
                f.Y[i] = (nodes[i].Item2 - lon0) * k;
            }

            for (int i = 1; i < numNodes; i++)
            {
                double dx = f.X[i] - f.X[i - 1];
                double dy = f.Y[i] - f.Y[i - 1];
                double seg = Math.Sqrt(dx * dx + dy * dy);
                f.Seg[i - 1] = seg;
                f.Total += seg;
            }

            // The negated comparison also rejects NaN.
            if (!(f.Total > 0))
                return null;

            return f;
        }

        private static double Half(int n, double sp) => ((n - 1) / 2.0) * sp;

        /// <summary>
        /// Metres from the first node to the middle IHP. The middle IHP is clamped so the outer
        /// IHPs stay on the runway, and a runway too short for the span is centred. With total 100
        /// and three IHPs 1.5 m apart: centre 0 gives 1.5 and centre 1 gives 98.5.
        /// </summary>
        private static double CentreM(double total, int n, double sp, double? centre)
        {
            double halfRange = Half(n, sp);
            if (total < 2 * halfRange)
                return total / 2;

            double want = centre != null ? centre.Value * total : total / 2;
            return Math.Max(halfRange, Math.Min(total - halfRange, want));
        }

        private static Pt PointAt(Frame F, double s)
        {
            // Distances off either end are clamped onto the runway. The last segment takes any
            // remainder, so the walk never passes the final node.
            double t = Math.Max(0, Math.Min(F.Total, s));
            int segi = 0;

            while (segi < F.Seg.Length - 1 && t > F.Seg[segi])
            {
                t -= F.Seg[segi];
                segi++;
            }

            // A zero-length segment yields its start node rather than dividing by zero.
            double frac = F.Seg[segi] != 0 ? Math.Min(1, t / F.Seg[segi]) : 0;
            double dx = F.X[segi] + (F.X[segi + 1] - F.X[segi]) * frac;
            double dy = F.Y[segi] + (F.Y[segi + 1] - F.Y[segi]) * frac;
            return new Pt { Lat = F.Lat0 + dx / M_PER_DEG_LAT, Lon = F.Lon0 + dy / F.K, Seg = segi };
        }

        /// <summary>A straight line of IHPs along the centreline at the given spacing (COUNT and SPACING_M when not positive), centred at the fractional centre and clamped to the runway so none runs off the end.</summary>
        public static List<Pt> Positions(List<(double, double)> nodes, int count, double spacing, double? centre)
        {
            int n = count > 0 ? count : COUNT;
            double sp = spacing > 0 ? spacing : SPACING_M;
            List<Pt> outList = new List<Pt>(n);
            Frame F = FrameOf(nodes);
            if (F == null)
                return outList;

            double base0 = CentreM(F.Total, n, sp, centre);
            for (int j = 0; j < n; j++)
            {
                Pt pt = PointAt(F, base0 + (j - (n - 1) / 2.0) * sp);
                pt.Ihp = true;
                outList.Add(pt);
            }

            return outList;
        }

        /// <summary>The whole intensity ladder as one list, bottom to top: the bars below the IHPs, the three IHPs, then the bars above. With count set (at least COUNT, made odd, at most 39) the bars are split between the two sides in proportion to the room on each; otherwise each side gets about one bar per BAR_PITCH_M. The bars total at most 36, are kept to an even number and are spread evenly out to the runway ends.</summary>
        public static List<Pt> Stations(List<(double, double)> nodes, int? count, double? centre)
        {
            List<Pt> outList = new List<Pt>();
            Frame F = FrameOf(nodes);
            if (F == null)
                return outList;

            double c = CentreM(F.Total, COUNT, SPACING_M, centre);
            double halfRange = Half(COUNT, SPACING_M);
            double avail1 = Math.Max(0, c - halfRange);
            double avail2 = Math.Max(0, F.Total - c - halfRange);
            int n1, n2;
            double sum = avail1 + avail2;
            // Even counts are raised to the next odd value, but only up to 39. The bars left after
            // the IHPs are then split in proportion to the room on each side. With count 9, avail1
            // 30 and avail2 70, the 6 bars split as 2 below and 4 above.
            if (count != null && count.Value >= COUNT)
            {
                int odd = count.Value % 2 == 1 ? count.Value : Math.Min(count.Value + 1, 39);
                int rest = odd - COUNT;
                n1 = sum > 0 ? (int)Math.Floor(rest * avail1 / sum + 0.5) : 0;
                n2 = rest - n1;
            }
            else
            {
                n1 = (int)Math.Floor(avail1 / BAR_PITCH_M + 0.5);
                n2 = (int)Math.Floor(avail2 / BAR_PITCH_M + 0.5);
                // An odd bar total is made even on the roomier side. That side takes whichever of
                // one more or one fewer bar gives a pitch closer to BAR_PITCH_M. Adding is allowed
                // only while each bar keeps at least a metre.
                if ((n1 + n2) % 2 == 1)
                {
                    bool near1 = avail1 >= avail2;
                    double dim = near1 ? avail1 : avail2;
                    int nGo = near1 ? n1 : n2;
                    double errUp = nGo + 1 <= Math.Floor(dim) ? Math.Abs(dim / (nGo + 1) - BAR_PITCH_M) : double.PositiveInfinity;
                    double errDown = nGo >= 1 ? Math.Abs(dim / (nGo - 1 == 0 ? 1 : nGo - 1) - BAR_PITCH_M) : double.PositiveInfinity;
                    int best = errUp <= errDown ? nGo + 1 : nGo - 1;
                    if (near1) n1 = best; else n2 = best;
                }
            }

            // Over 36 bars, the total is reset to 36 and split in the same proportion.
            if (n1 + n2 > 36)
            {
                n1 = sum > 0 ? (int)Math.Floor(36 * avail1 / sum + 0.5) : 0;
                n2 = 36 - n1;
            }

            // Each side keeps at least one metre per bar, which can make the total odd again. It
            // is then evened by adding on a side with spare metres, or otherwise by dropping one
            // bar from the larger side.
            n1 = Math.Min(n1, (int)Math.Floor(avail1));
            n2 = Math.Min(n2, (int)Math.Floor(avail2));
            if ((n1 + n2) % 2 == 1)
            {
                int extra = (int)Math.Floor(avail1) - n1;
                int extra2 = (int)Math.Floor(avail2) - n2;
                if (n1 + n2 < 36 && (extra > 0 || extra2 > 0))
                {
                    if (extra > 0 && (avail1 >= avail2 || extra2 <= 0))
                        n1++;
                    else
                        n2++;
                }
                else if (n1 >= n2 && n1 > 0)
                    n1--;
                else if (n2 > 0)
                    n2--;
            }

            // The pitch is avail/n, so the outermost bar lands exactly on the runway end. With n1
            // at zero the loop does not run, so the zero division is never reached.
            for (int j = n1; j >= 1; j--)
                outList.Add(PointAt(F, c - halfRange - j * (avail1 / n1)));
            for (int j = 0; j < COUNT; j++)
            {
                // The offset (j - 1) centres the IHPs on c only while COUNT is 3.
                Pt ihp = PointAt(F, c + (j - 1) * SPACING_M);
                ihp.Ihp = true;
                outList.Add(ihp);
            }

            for (int j = 1; j <= n2; j++)
                outList.Add(PointAt(F, c + halfRange + j * (avail2 / n2)));

            return outList;
        }

        /// <summary>Where the ladder's centre IHP sits and how long the centreline is; false when the runway has no usable nodes.</summary>
        public static bool CentrePoint(List<(double, double)> nodes, double? centre, out Pt p, out double total)
        {
            p = default;
            total = 0;
            Frame F = FrameOf(nodes);
            if (F == null)
                return false;

            p = PointAt(F, CentreM(F.Total, COUNT, SPACING_M, centre));
            total = F.Total;
            return true;
        }

        /// <summary>The fractional centre range that keeps the outer IHPs on the runway, and the centreline's length; false when the runway has no usable nodes or is too short.</summary>
        public static bool CentreRange(List<(double, double)> nodes, out double lo, out double hi, out double total)
        {
            lo = hi = total = 0;
            Frame F = FrameOf(nodes);
            if (F == null)
                return false;

            double halfRange = Half(COUNT, SPACING_M);
            total = F.Total;
            // Needs strictly more length than the IHP span. For a total of 100, lo is 0.015 and hi
            // is 0.985.
            if (!(F.Total > 2 * halfRange))
                return false;

            lo = halfRange / F.Total;
            hi = 1 - halfRange / F.Total;
            return true;
        }

        /// <summary>A centre rounded to four decimals, null if not a finite fraction in [0, 1].</summary>
        public static double? CanonCentre(double v)
        {
            if (double.IsNaN(v) || double.IsInfinity(v) || v < 0 || v > 1)
                return null;

            // Rounds half up, so 0.12345 becomes 0.1235.
            return Math.Floor(v * 10000 + 0.5) / 10000;
        }
    }
}
