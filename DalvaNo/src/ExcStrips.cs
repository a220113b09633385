using System;
using System.Collections.Generic;
using System.Windows;
using Newtonsoft.Json.Linq;

namespace DalvaNo
{
    /// <summary>Exclusion strips for hold bars, computed in TANGENT-PLANE metres around a reference
    /// point, with half-constants as single doubles.</summary>
    internal static class ExcStrips
    {
        // ---- constants.
        public const double LeadHalfWidthM  = 2.0;
        public const double LeadMaxDevM     = 0.75;
        public const double LeadMergeM      = 5.0;
        public const double LeadParallelDeg = 15.0;
        public const double RwyEndSlackM    = 50.0;
        public const double BarPadAlongM    = 0.0;
        public const double BarHalfWidthM   = 1.5;
        public const double LeadChunkMaxM   = 60.0;
        public const double ShareCoverM     = 3.0;
        public const double ExclDeltaMinM   = -3.0;
        public const double ExclDeltaMaxM   = 12.0;
        public const double ExclFloorM      = 1.0;
        private const double SpacingStraightM = 15.0;
        private const double SpacingCurveM    = 7.5;
        private const double CurveRadiusM     = 400.0;
        private const double CurveReachM      = 60.0;
        private const double MaxLengthM       = 600.0;
        private const double SampleM          = 2.5;
        private const double RunCoverM        = 3.0;
        private const double RunShare         = 0.6;
        private const double KY               = 111320.0;   // metres per degree of latitude

        // Math.Round(v, d, AwayFromZero): halves round away from zero.
        private static double R7(double v) { return Math.Round(v, 7, MidpointRounding.AwayFromZero); }
        private static double R2(double v) { return Math.Round(v, 2, MidpointRounding.AwayFromZero); }
        private static double R1(double v) { return Math.Round(v, 1, MidpointRounding.AwayFromZero); }
        /// <summary>
        /// Halves always round toward positive infinity, so -2.5 gives -2, unlike the AwayFromZero
        /// helpers above.
        /// </summary>
        private static double JsRound(double v) { return Math.Floor(v + 0.5); }

        // ---- tiny geodesic helpers. Points are [lat, lon].
        private static double Dist(double[] a, double[] b) {
            double d = b[0] - a[0], c = b[1] - a[1];
            return Math.Sqrt(d * d + c * c);
        }
        private static double BearM(double[] a, double[] b) {
            return (Math.Atan2(b[0] - a[0], b[1] - a[1]) * 180.0 / Math.PI + 360.0) % 360.0;
        }
        // 1dp canon then [0,360): 360.0 -> 0.
        private static double Norm(double v) {
            double a = v % 360.0; if (a < 0) a += 360.0;
            // Rounding to 0.1 can yield 360.0 (for example 359.96 becomes 3600/10), and the last
            // modulo folds that to 0. The input is already non-negative, so Floor(v+0.5) rounds
            // halves up here.
            return (JsRound(a * 10.0) / 10.0) % 360.0;
        }
        private static double AngDist(double a, double b) {
            // The double modulo maps any signed difference into [0,360) before folding to the
            // shorter arc, so the result is always in [0,180].
            double d2 = Math.Abs(((a - b) % 360.0 + 360.0) % 360.0);
            return d2 > 180 ? 360 - d2 : d2;
        }
        // Cheap 2-point heading; NaN for a zero-length segment, negatives wrapped into [0,360).
        private static double SegBearing(double aLat, double aLon, double bLat, double bLon) {
            double dx = (bLon - aLon) * Math.Cos((aLat + bLat) / 2 * Math.PI / 180);
            double dy = bLat - aLat;
            // The threshold is in degrees. Coincident endpoints give NaN so callers can drop the
            // segment.
            if (Math.Sqrt(dx * dx + dy * dy) < 1e-9) return double.NaN;
            double b = Math.Atan2(dx, dy) * 180 / Math.PI;
            return b < 0 ? b + 360 : b;
        }

        // Semantic JSON true only.
        private static bool IsTrue(JToken t) { return t != null && t.Type == JTokenType.Boolean && (bool)t; }
        // JSON number (float or integer) and finite.
        private static bool Num(JToken t, out double v) {
            v = 0;
            if (t == null || (t.Type != JTokenType.Float && t.Type != JTokenType.Integer)) return false;
            v = (double)t;
            return !double.IsNaN(v) && !double.IsInfinity(v);
        }
        // A hold, not a derived rel, and not a reverse twin.
        private static bool Strippable(JToken h) {
            if (h == null || h.Type != JTokenType.Object) return false;
            if ((string)h["kind"] == "rel") return false;
            JToken idT = h["id"];
            if (idT == null || idT.Type != JTokenType.String) return false;
            string id = (string)idT;
            // Ids ending in "__rev" are reverse twins of another hold. Skipping them stops the
            // same bar from being stripped twice.
            return !string.IsNullOrEmpty(id) && !id.EndsWith("__rev", StringComparison.Ordinal);
        }
        // Per edge {a,b,l,r}, each clamped to [-3,12].
        private static double ClampD(JToken t) {
            double v;
            // A missing, non-numeric or non-finite delta counts as 0, so the rectangle keeps its
            // base size on that side.
            if (!Num(t, out v)) return 0.0;
            return Math.Min(ExclDeltaMaxM, Math.Max(ExclDeltaMinM, v));
        }
        // k-th exclusion or null; missing {a,b,l,r} -> 0 per field.
        internal static double[] ExclOf(JToken excl, int k) {
            JArray a = excl as JArray;
            // When excl is absent or shorter than the node list, the later segments get no deltas
            // rather than an error.
            if (a == null || k >= a.Count) return null;
            // A non-object entry yields null.
            JObject o = a[k] as JObject;
            if (o == null) return null;
            return new[] { ClampD(o["a"]), ClampD(o["b"]), ClampD(o["l"]), ClampD(o["r"]) };
        }

        // A flat ExcRect over pts[i]..pts[i+1], or null. Length is the span plus 2*pad along the
        // segment axis u, width is 2*halfW across it; deltas grow the ends (a, b) and sides (l, r)
        // and shift the centre accordingly, floored at ExclFloorM.
        private static ExcRect RectOf(string kind, string id, string bar, int seg,
            double[] a, double[] b, double pad, double halfW, Frame F, double[] d = null) {
            // The heading comes from the lat/lon pair with a mid-latitude cosine, not from the
            // frame, so it does not depend on the reference point.
            double brg = SegBearing(a[0], a[1], b[0], b[1]);
            if (double.IsNaN(brg)) return null;          // zero-length segment
            double[] A = F.ToM(a[0], a[1]), B = F.ToM(b[0], b[1]);
            double dm = Dist(A, B);
            // The negated test also rejects NaN, and catches segments that pass the 1e-9 degree
            // check but map to zero metres.
            if (!(dm > 0.0)) return null;
            double midx = (A[0] + B[0]) / 2.0, midy = (A[1] + B[1]) / 2.0;
            double L = dm + 2.0 * pad, W = 2.0 * halfW;
            if (d != null) {
                // Frame.ToM gives [east, north] metres, so this unit vector runs from A toward B;
                // a extends the A end and b the B end.
                double ux = (B[0] - A[0]) / dm, uy = (B[1] - A[1]) / dm;  // outward along-axis unit
                // This is (ux,uy) turned clockwise, so it points to the right of travel from A to
                // B; r widens that side and l the left.
                double ox = uy, oy = -ux;                                // cross-axis unit
                L += d[0] + d[1]; W += d[2] + d[3];
                // Shifting the centre by half of each delta difference keeps the opposite edge
                // fixed. For example, with dm=10, halfW 1.5 and d={2,0,0,3}, L=12 and W=6, and the
                // centre moves 1 m toward A and 1.5 m to the right.
                midx += ux * (d[1] - d[0]) / 2.0 + ox * (d[3] - d[2]) / 2.0;
                midy += uy * (d[1] - d[0]) / 2.0 + oy * (d[3] - d[2]) / 2.0;
                // Negative deltas can shrink a side below zero, so both dimensions are floored at
                // 1 m. The floor applies only when deltas are given.
                if (L < ExclFloorM) L = ExclFloorM;
                if (W < ExclFloorM) W = ExclFloorM;
            }
            double[] ll = F.ToLL(new[] { midx, midy });
            return new ExcRect {
                Kind = kind, Id = id, Bar = bar, Seg = seg, Lat = ll[0], Lon = ll[1],
                Heading = Norm(brg), Length = R2(L), Width = R2(W),
            };
        }

        /// <summary>Bar strips: one rect per segment of a strippable hold with 2+ nodes; holds marked
        /// noStrip, rels and reverse twins yield none; per-segment excl deltas apply.</summary>
        public static List<ExcRect> BarStrips(JToken h, double cLat, double cLon)
            => BarStrips(h, new Frame(cLat, cLon));
        private static List<ExcRect> BarStrips(JToken h, Frame F) {
            var rects = new List<ExcRect>();
            if (!Strippable(h) || IsTrue(h["noStrip"])) return rects;
            JArray nodes = h["nodes"] as JArray;                        // 2+ only
            if (nodes == null || nodes.Count < 2) return rects;
            string id = (string)h["id"];
            // A segment with any non-numeric endpoint is skipped, but the index i still advances.
            // Seg therefore keeps matching the node position and the excl entry.
            for (int i = 0; i + 1 < nodes.Count; i++) {
                double x0, y0, x1, y1;                                  // num() both endpoints
                if (!Num(nodes[i]["lat"], out x0) || !Num(nodes[i]["lon"], out y0)
                    || !Num(nodes[i + 1]["lat"], out x1) || !Num(nodes[i + 1]["lon"], out y1)) continue;
                // Bar holds use the hold id both as Id and as Bar.
                var er = RectOf("bar", id, id, i, new[] { x0, y0 }, new[] { x1, y1},
                    BarPadAlongM, BarHalfWidthM, F, ExclOf(h["excl"], i));
                if (er != null) rects.Add(er);
            }
            return rects;
        }

        /// <summary>Bar rects of the first hold whose id matches barId.</summary>
        public static List<ExcRect> BarBoxFor(JArray holds, string barId, double cLat, double cLon) {
            var list = new List<ExcRect>();
            if (holds == null || string.IsNullOrEmpty(barId)) return list;
            foreach (JToken hh in holds) {
                // Only the first matching hold is used, even when later holds share the id. A
                // match that is not strippable, or is marked noStrip, returns an empty list.
                if ((string)hh["id"] == barId) {
                    list.AddRange(BarStrips(hh, new Frame(cLat, cLon)));
                    break;
                }
            }
            return list;
        }

        private struct Frame {          // tangent plane around the reference point
            public double CLat, CLon, Kx;
            /// <summary>
            /// Near the poles cos(lat) goes to 0; the floor keeps ToLL from dividing by zero.
            /// </summary>
            public Frame(double lat, double lon) { CLat = lat; CLon = lon; Kx = KY * Math.Cos(lat * Math.PI / 180); if (Math.Abs(Kx) < 1e-6) Kx = 1e-6; }
            /// <summary>
            /// This is an equirectangular approximation with one east scale, fixed at the reference
            /// latitude. Accuracy drops with distance from the reference point.
            /// </summary>
            public double[] ToM(double lat, double lon) { return new[] { (lon - CLon) * Kx, (lat - CLat) * KY }; }
            public double[] ToLL(double[] m) { return new[] { R7(CLat + m[1] / KY), R7(CLon + m[0] / Kx) }; }
        }
    }
}
