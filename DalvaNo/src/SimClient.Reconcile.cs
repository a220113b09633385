/*
 * Turns server-supplied bar, IHP, THL and REL descriptions into a flat list of light placements in
 * _placements. On each Reconcile tick it brings the simulator's spawned objects in line with that
 * list. The build helpers place each light geographically, often snapping it to the live runway
 * data in _runways, and most lights get one placement for the fixture body and another for its
 * glow. Reconcile drains queued removals, copies the server state under _srvLock, then walks the
 * placements in two passes: bars, THL and REL in list order, then lead and ftg lights
 * nearest-first via GreenOrder. For each placement it decides visibility and title, creates
 * missing objects through SimConnect within per-tick budgets, and queues removal of objects whose
 * visibility, title or height offset changed, with request ids from _reqSeq tying each create back
 * to its placement through _byReq.
 */
using System;
using System.Collections.Generic;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Net.WebSockets;
using Microsoft.FlightSimulator.SimConnect;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using WinForms = System.Windows.Forms;

namespace DalvaNo
{
    public partial class SimClient
    {
        /// <summary>
        /// Returns null unless the bar type is "ihp" or "bar+ihp". An IHP-only bar takes a
        /// fixed-count row of positions from IhpLayout; a mixed bar takes stations along its nodes,
        /// using the server light count only when it is 3 or more. Server IHP coordinates are used
        /// only when exactly IhpLayout.COUNT of them are given, and they replace the computed spot
        /// of each IHP-flagged station in order. Each tuple is (lat, lon, heading, isIhp).
        /// </summary>
        private static List<(double, double, double, bool)> IhpPoints(SrvBar b, double hdg)
        {
            bool ihpOnly = b.Type == "ihp";
            if (b.Type != "ihp" && b.Type != "bar+ihp") return null;
            var ihp = (b.IhpLights != null && b.IhpLights.Count == IhpLayout.COUNT) ? b.IhpLights : null;
            var stn = ihpOnly
                ? IhpLayout.Positions(b.Nodes, IhpLayout.COUNT, IhpLayout.SPACING_M, b.IhpCentre)
                : IhpLayout.Stations(b.Nodes, b.LightCount >= 3 ? (int?)b.LightCount : null, b.IhpCentre);
            var pts = new List<(double, double, double, bool)>(Math.Max(stn.Count, IhpLayout.COUNT));
            // With no stations from the layout, the result falls back to the server IHP points
            // alone, all flagged IHP and facing hdg. It is null when there are no usable points.
            if (stn.Count == 0)
            {
                if (ihp == null) return null;
                foreach (var t in ihp) pts.Add((t.Item1, t.Item2, hdg, true));
                return pts;
            }
            var faces = b.Faces;
            // Per-segment face bearings are trusted only when there is exactly one per
            // node-to-node segment; otherwise every light takes hdg.
            if (faces != null && faces.Length != b.Nodes.Count - 1) faces = null;
            int k = 0;
            foreach (var sp in stn)
            {
                double plat = sp.Lat, plon = sp.Lon;
                // k advances on every IHP-flagged station even without server points, so the i-th
                // flagged station always pairs with ihp[i].
                if (sp.Ihp) { if (ihp != null) { plat = ihp[k].Item1; plon = ihp[k].Item2; } k++; }
                // Lights face opposite to their segment's face bearing, folded into [0, 360): a
                // face of 270 gives 90, and a face of -30 gives 150.
                double lightHdg = faces != null ? ((faces[sp.Seg] + 180.0) % 360.0 + 360.0) % 360.0 : hdg;
                pts.Add((plat, plon, lightHdg, sp.Ihp));
            }
            return pts;
        }
        /// <summary>
        /// Stages a fixture and a glow placement per station, or only the glow when glowOnly is
        /// set; all share the id, runway and link. Returns the station count, not the number of
        /// placements added.
        /// </summary>
        private int AddBarStations(string id, string rwy, List<(double, double, double, bool)> pts,
                                   string link, bool glowOnly, bool ihpOnly)
        {
            foreach (var t in pts)
            {
                if (!glowOnly)
                    _placements.Add(new Placement { Id = id, Rwy = rwy, Lat = t.Item1, Lon = t.Item2, Hdg = t.Item3, Link = link, IsIhp = t.Item4, IhpOnly = ihpOnly });
                _placements.Add(new Placement { Id = id, Rwy = rwy, Lat = t.Item1, Lon = t.Item2, Hdg = t.Item3, Link = link, IsGlow = true, IsIhp = t.Item4, IhpOnly = ihpOnly });
            }
            return pts.Count;
        }

        /// <summary>
        /// Walks the polyline summing Haversine segment lengths and interpolates lat/lon linearly
        /// on the segment where the running length reaches s, so s must be in Haversine's unit.
        /// Distances past the end clamp to the last node, because the final segment is always taken
        /// with f capped at 1. Example: with segment lengths 100 and 50 and s = 120, the first
        /// segment is passed (cum + l = 100), then f = (120 - 100) / 50 = 0.4 on segment 1.
        /// </summary>
        private static (double lat, double lon) PointAtArcLength(List<(double, double)> nodes, double s, out int segIdx)
        {
            segIdx = 0;
            if (s <= 0) return nodes[0];
            double cum = 0;
            for (int i = 1; i < nodes.Count; i++)
            {
                double l = Haversine(nodes[i - 1].Item1, nodes[i - 1].Item2, nodes[i].Item1, nodes[i].Item2);
                if (cum + l >= s || i == nodes.Count - 1)
                {
                    double f = l > 0 ? Math.Max(0.0, Math.Min(1.0, (s - cum) / l)) : 0.0;
                    segIdx = i - 1; // segment (i-1)->i
                    return (nodes[i - 1].Item1 + (nodes[i].Item1 - nodes[i - 1].Item1) * f,
                            nodes[i - 1].Item2 + (nodes[i].Item2 - nodes[i - 1].Item2) * f);
                }
                cum += l;
            }
            // Reached only when the list has fewer than two nodes, since the loop always returns
            // on its last segment; with one node this yields that node.
            segIdx = nodes.Count - 2;
            return (nodes[nodes.Count - 1].Item1, nodes[nodes.Count - 1].Item2);
        }

        /// <summary>
        /// Same interpolation over a precomputed running-length array: cum[i] is the length up to
        /// pts[i], must ascend and match pts in size, and is expected to start at 0, because any s
        /// between 0 and cum[0] would give pos 0. Values outside (0, cum[n-1]) clamp to the end
        /// points. Example: cum = {0, 100, 150} and s = 120 give insertion point 2, segLen 50 and f
        /// = 0.4 between pts[1] and pts[2].
        /// </summary>
        private static (double lat, double lon) PointAtArcLength(List<double[]> pts, double[] cum, double s)
        {
            int n = pts.Count;
            if (s <= 0) return (pts[0][0], pts[0][1]);
            if (s >= cum[n - 1]) return (pts[n - 1][0], pts[n - 1][1]);
            int pos = Array.BinarySearch(cum, s);
            // On an exact hit, pos stays as found and f comes out 1, yielding pts[pos].
            if (pos < 0) pos = ~pos; // insertion point; cum[pos-1] <= s < cum[pos]
            double segLen = cum[pos] - cum[pos - 1];
            double f = segLen > 0 ? (s - cum[pos - 1]) / segLen : 0.0;
            return (pts[pos - 1][0] + (pts[pos][0] - pts[pos - 1][0]) * f,
                    pts[pos - 1][1] + (pts[pos][1] - pts[pos - 1][1]) * f);
        }

        // MSFS runway string -> (number, designator): "08L"->(8,1) "09"->(9,0) "18"->(18,0).
        private static bool ParseRwyId(string id, out int num, out int des)
        {
            num = 0; des = 0;
            if (string.IsNullOrEmpty(id)) return false;
            int i = 0;
            while (i < id.Length && !char.IsDigit(id[i])) i++;
            int j = i;
            while (j < id.Length && char.IsDigit(id[j])) j++;
            if (j == i || !int.TryParse(id.Substring(i, j - i), out num)) return false;
            // Any suffix other than one of the listed single letters (after trimming) rejects the
            // id, e.g. "08X" or "08LL".
            string suf = id.Substring(j).Trim().ToUpperInvariant();
            switch (suf)
            {
                case "": des = 0; break;
                case "L": des = 1; break;
                case "R": des = 2; break;
                case "C": des = 3; break;
                case "W": des = 4; break;
                case "A": des = 5; break;
                case "B": des = 6; break;
                default: return false;
            }
            return true;
        }

        // THL geometry = the live MSFS runway: threshold = bumper face, "green" direction =
        // the runway heading itself.
        private void BuildThl(List<SrvThl> thls)
        {
            // Lights per side count both ends of the run: a length of ten spacings yields 11
            // lights.
            int lightsPerSide = (int)Math.Round(THL_LEN_FT / THL_SPACE_FT) + 1;
            int aligned = 0;
            foreach (var t in thls)
            {
                var tt = t;
                int num, des;
                if (ParseRwyId(tt.Id, out num, out des))
                {
                    // The first runway whose primary or secondary end matches wins. The threshold
                    // moves to that end, half the runway length from the runway centre along its
                    // heading, and the heading is reversed for the secondary end. With no match,
                    // the server's own position and heading are kept, which the log reports as
                    // server-fallback.
                    foreach (var r in _runways)
                    {
                        double half = r.length / 2.0;
                        if (num == r.primaryNumber && des == r.primaryDesignator)
                        {
                            var c = GeoOffset(r.lat, r.lon, r.heading, -half, 0);
                            tt = new SrvThl { Id = tt.Id, Lat = c.Item1, Lon = c.Item2, Hdg = r.heading };
                            aligned++; break;
                        }
                        if (num == r.secondaryNumber && des == r.secondaryDesignator)
                        {
                            var c = GeoOffset(r.lat, r.lon, r.heading, half, 0);
                            tt = new SrvThl { Id = tt.Id, Lat = c.Item1, Lon = c.Item2, Hdg = (r.heading + 180.0) % 360.0 };
                            aligned++; break;
                        }
                    }
                }
                // Two parallel rows, one per side at THL_OFF_FT across, with lights THL_SPACE_FT
                // apart starting at THL_START_FT along the heading, converted through FT. AlongFt
                // holds each light's distance from the first light so Reconcile can shorten the
                // row to the live length.
                for (int side = -1; side <= 1; side += 2)
                    for (int k = 0; k < lightsPerSide; k++)
                    {
                        var p = GeoOffset(tt.Lat, tt.Lon, tt.Hdg,
                                          (THL_START_FT + k * THL_SPACE_FT) * FT, side * THL_OFF_FT * FT);
                        _placements.Add(new Placement { Id = tt.Id, Link = "thl", IsThl = true, AlongFt = k * (int)THL_SPACE_FT, Lat = p.Item1, Lon = p.Item2, Hdg = tt.Hdg });
                        _placements.Add(new Placement { Id = tt.Id, Link = "thl", IsThl = true, IsGlow = true, AlongFt = k * (int)THL_SPACE_FT, Lat = p.Item1, Lon = p.Item2, Hdg = tt.Hdg });
                    }
            }
            // The staged count is light positions; the placements are twice that, because each
            // position also gets a glow.
            if (thls.Count > 0)
                LogDbg(string.Format("thl: {0} runways ({1} MSFS-aligned, {2} server-fallback) -> {3} lights staged",
                    thls.Count, aligned, thls.Count - aligned, thls.Count * lightsPerSide * 2));
        }

        // Flat-earth axial coords on the RUNWAY's own axis: along = +x (along the runway heading),
        // across = +y (right-hand).
        private static (double along, double across) RwyAxis(double lat, double lon, FacRunway r)
        {
            // Equirectangular projection about the runway centre, then a rotation by the runway
            // heading, in metres. Example: at heading 0, along equals the north metres and across
            // the east metres; at heading 90, a point north of the centre gets a negative across,
            // i.e. it is on the left.
            double coslat = M_PER_DEG_LAT * Math.Cos(r.lat * Math.PI / 180.0);
            double de = (lon - r.lon) * coslat;     // East meters
            double dn = (lat - r.lat) * M_PER_DEG_LAT; // North meters
            double th = r.heading * Math.PI / 180.0;
            double sh = Math.Sin(th), ch = Math.Cos(th);
            return (de * sh + dn * ch, de * ch - dn * sh);
        }

        private const double REL_OUT_M = 0.6;  // sideways light offset

        /// <summary>
        /// Stages REL lights. Each row, minus its RwyIdx entry, is trimmed where it first enters
        /// the nearest runway surface. One more light may be added where the row's inbound line
        /// meets that runway's centreline. Every light yields a fixture and a glow placement pushed
        /// REL_OUT_M sideways.
        /// </summary>
        private void BuildRel(List<SrvRel> rels)
        {
            int lights = 0;
            foreach (var rel in rels)
            {
                // Offsets the light REL_OUT_M toward bearing hd + 270 when rel.Right is set, else
                // toward hd + 90, and faces it along hd + 180. lights counts positions, not
                // placements.
                Action<double, double, double> addLight = (la, lo, hd) =>
                {
                    var p = GeoOffset(la, lo, (hd + (rel.Right ? 270.0 : 90.0)) % 360.0, REL_OUT_M, 0);
                    double lightHdg = (hd + 180.0) % 360.0;
                    _placements.Add(new Placement { Id = rel.Id, Rwy = rel.Rwy, Link = "rel", IsRel = true, Lat = p.Item1, Lon = p.Item2, Hdg = lightHdg });
                    _placements.Add(new Placement { Id = rel.Id, Rwy = rel.Rwy, Link = "rel", IsRel = true, IsGlow = true, Lat = p.Item1, Lon = p.Item2, Hdg = lightHdg });
                    lights++;
                };
                var raw = new List<(double la, double lo, double hd)>();
                for (int i = 0; i < rel.Lights.Count; i++)
                {
                    // The entry at RwyIdx is skipped. A light's own heading is used only when its
                    // fourth field is set; otherwise the row's Face is used.
                    if (i == rel.RwyIdx) continue;
                    var l = rel.Lights[i]; raw.Add((l.Item1, l.Item2, l.Item4 ? l.Item3 : rel.Face));
                }
                if (raw.Count < 1) continue;
                FacRunway host = default(FacRunway);
                bool haveHost = false;
                double hostD = double.MaxValue;
                // The host runway is the one nearest the row's last light, measured to the
                // centreline segment: distance along beyond half the length, combined with the
                // across offset. A point beside the runway therefore scores its across offset
                // alone.
                var far = raw[raw.Count - 1];
                foreach (var r in _runways)
                {
                    var ax = RwyAxis(far.la, far.lo, r);
                    double dal = Math.Max(0, Math.Abs(ax.along) - r.length / 2.0);
                    double d = Math.Sqrt(dal * dal + ax.across * ax.across);
                    if (d < hostD) { hostD = d; host = r; haveHost = true; }
                }
                var pts = new List<(double la, double lo, double hd)>();
                foreach (var q in raw)
                {
                    if (haveHost)
                    {
                        var ax = RwyAxis(q.la, q.lo, host);
                        // Lights are kept in order until the first one inside the host surface
                        // (within half width plus 0.3 m across and half length plus half width
                        // along). That light and all after it are dropped.
                        if (Math.Abs(ax.across) < host.width / 2.0 + 0.3 &&
                            Math.Abs(ax.along) <= host.length / 2.0 + host.width / 2.0)
                            break;
                    }
                    pts.Add(q);
                }
                if (pts.Count < 1) continue;
                bool hasEndLight = false;
                double cela = 0, celo = 0, celh = 0;
                if (haveHost)
                {
                    // The inbound bearing comes from the last two kept lights, as a compass
                    // bearing from flat-earth east/north deltas. With only one light it is the
                    // reverse of the row face.
                    double brg; // inbound heading
                    if (pts.Count >= 2)
                    {
                        var prev = pts[pts.Count - 2];
                        var last = pts[pts.Count - 1];
                        double kx = M_PER_DEG_LAT * Math.Cos(prev.la * Math.PI / 180.0);
                        brg = Math.Atan2((last.lo - prev.lo) * kx, (last.la - prev.la) * M_PER_DEG_LAT) * 180.0 / Math.PI;
                    }
                    else
                        brg = (rel.Face + 180.0) % 360.0;
                    var tip = pts[pts.Count - 1];
                    var ax = RwyAxis(tip.la, tip.lo, host);
                    double th = brg * Math.PI / 180.0;
                    double dh = host.heading * Math.PI / 180.0;
                    // dens equals sin(brg - heading), the across change per metre travelled on
                    // brg, and alongHit equals cos(brg - heading), the along change. Near-parallel
                    // approaches, with |dens| tiny, get no end light.
                    double dens = Math.Sin(th) * Math.Cos(dh) - Math.Cos(th) * Math.Sin(dh);
                    if (Math.Abs(dens) > 1e-6)
                    {
                        double s = -ax.across / dens; // distance to the centreline (across == 0)
                        double alongHit = Math.Sin(th) * Math.Sin(dh) + Math.Cos(th) * Math.Cos(dh);
                        double alongEnd = ax.along + alongHit * s;
                        // The end light needs the centreline ahead by more than REL_OUT_M and at
                        // most 120 m, with the hit point inside the runway's extended length.
                        // Example: a tip 30 m left of the centreline (across -30) heading at right
                        // angles toward it gives dens 1 and s 30, so the light goes 29.4 m ahead.
                        if (s > REL_OUT_M && s <= 120.0 && Math.Abs(alongEnd) <= host.length / 2.0 + host.width / 2.0)
                        {
                            // Beyond the derived outbound tip: flush-with-the-end light
                            var c = GeoOffset(tip.la, tip.lo, brg, s - REL_OUT_M, 0);
                            // celh is the reverse bearing, so addLight turns the end light back to
                            // face along brg.
                            cela = c.Item1; celo = c.Item2; celh = (brg + 180.0) % 360.0;
                            hasEndLight = true;
                        }
                    }
                }
                foreach (var q in pts)
                    addLight(q.la, q.lo, q.hd);
                if (hasEndLight)
                    addLight(cela, celo, celh);
            }
            if (rels.Count > 0)
                LogDbg(string.Format("rel: {0} rows -> {1} lights staged (MSFS-clipped)",
                    rels.Count, lights));
        }

        void Reconcile()
        {
            // Removals run first: up to 250 queued object ids per tick go to SimConnect, each with
            // a fresh request id. A failure is ignored and that id is not requeued.
            int removeBudget = 250;
            while (_toRemove.Count > 0 && removeBudget-- > 0)
            {
                uint o = _toRemove.Dequeue();
                try { if (_sc != null) _sc.AIRemoveObject(o, (REQ)(++_reqSeq)); } catch { }
            }
            if (_toRemove.Count > 96) return; // overlay back-pressure: removals must
            if (_bySend.Count > 4096)         // drain before we add more; hard-capped + stale-trimmed as well
            {
                // Once the map exceeds 4096 entries, those whose request id is more than 600
                // behind the current sequence are dropped.
                foreach (var ev in _bySend.Where(kv => kv.Value + 600 < _reqSeq).Select(kv => kv.Key).ToList())
                    _bySend.Remove(ev);
            }
            // The gate is on when _vatConnected, ContribMode or _forceConn holds. Only with the
            // gate on can server status switch lights.
            bool gateOn = _vatConnected || ContribMode || _forceConn;
            Dictionary<string, bool> st; Dictionary<string, bool> ihp; Dictionary<string, int> thlLen;
            HashSet<string> ihpOff;
            Dictionary<string, int> leadCut, leadPlan, leadMax; HashSet<string> leadExcl, unmanaged;
            bool haveLp, haveUnmg, noCtrl;
            // Server-fed tables are copied under _srvLock so the whole tick works on one
            // consistent snapshot. With the gate off, _ihpOff applies; if the off lead plan is
            // non-empty, it replaces the live plan and the per-line caps are dropped.
            lock (_srvLock)
            {
                st = new Dictionary<string, bool>(_status);
                ihp = new Dictionary<string, bool>(_ihp);
                thlLen = new Dictionary<string, int>(_thlLen);
                ihpOff = gateOn ? null : new HashSet<string>(_ihpOff, StringComparer.Ordinal);
                leadCut = new Dictionary<string, int>(_leadCut);
                bool planOff = !gateOn && _leadPlanOff.Count > 0;
                leadPlan = new Dictionary<string, int>(planOff ? _leadPlanOff : _leadPlan);
                haveLp = _haveLeadPlanKey;
                leadMax = planOff ? new Dictionary<string, int>() : new Dictionary<string, int>(_leadMax);
                leadExcl = new HashSet<string>(_leadExcl);
                unmanaged = _unmanaged;
                haveUnmg = _haveUnmanagedKey;
                noCtrl = string.IsNullOrEmpty(_controllers);
            }
            double off = OffY;
            bool srvStale = !ServerLive && !ContribMode;
            bool removalsActive = RemovalsActive;
            bool pbDark = this.PutbackDark;
            int ringM = (this.PutbackRadiusM >= 3000 || ContribMode || TestAll) ? 0 : this.PutbackRadiusM; // 3000 = unlimited (max slider)
            // The own position is read only when a ring radius applies. Without a known position
            // (rHave false), the ring does not filter anything.
            double rLat = 0, rLon = 0; bool rHave = false;
            if (ringM > 0)
                lock (_posLock) { rLat = _lat; rLon = _lon; rHave = _havePos; }
            string actTitle = ActiveTitle, thlTitle = ThlTitle;
            // Titles are resolved once per tick from the brightness and spill settings, so every
            // placement compares against the same strings.
            string glowTitle = LitTitle("Glow", SPILL_BAR, EffBright), ihpTitle = LitTitle("Ihp", SPILL_BAR, EffBright);
            string thlGlow = LitTitle("Glow", SPILL_THL, EffBright);
            string relGlow = LitTitle("RelGlow", SPILL_REL, EffBright);
            string gnTitle  = LitTitle("Green", SPILL_FTG, EffFtgBright);
            string gnTitleU = LitTitle("GreenU", SPILL_FTG, EffFtgBright);
            string gIndTitle = LitTitle("Green", SPILL_LEAD, EffFtgBright);
            string aIndTitle = LitTitle("Amber", SPILL_LEAD, EffFtgBright);
            string gIndU = LitTitle("GreenU", SPILL_LEAD, EffFtgBright);
            string aIndU = LitTitle("AmberU", SPILL_LEAD, EffFtgBright);
            string gIndB = LitTitle("GreenB", SPILL_LEAD, EffFtgBright);
            string aIndB = LitTitle("AmberB", SPILL_LEAD, EffFtgBright);
            string gSpill = LitTitle("GreenB", SPILL_FTG, EffFtgBright);
            bool bidiDead = BidiDead;
            // Whether a lead light shows. The server's lead plan holds -1 for a switched line,
            // which follows its status like a bar (or a test / manual toggle), and N >= 0 for a
            // static line, whose first N lights stay on whatever the status. Without a plan key
            // every line is switched. An excluded line never shows; the cut (live) and the cap
            // (plan) drop every light from index N on.
            bool leadVis(Placement p)
            {
                if (leadExcl.Contains(p.Id)) return false;
                if (leadCut.TryGetValue(p.Id, out int cut) && p.NodeIdx >= cut) return false;
                if (leadMax.TryGetValue(p.Id, out int maxN) && p.NodeIdx >= maxN) return false;
                int plan;
                if (!haveLp || !leadPlan.TryGetValue(p.Id, out plan)) plan = -1;
                bool sw = (gateOn && st.TryGetValue(p.Id, out bool on) && on) || TestAll || _manual.Contains(p.Id);
                // Example: a plan of 3 on a line whose status is off shows lights 0 to 2 only; a
                // cut of 2 would hide light 2 onward even then.
                return sw || (plan >= 0 && p.NodeIdx < plan);
            }
            // Fixture bodies and inbound lead lights show while their bar is actively managed
            // (gate on, server live, a controller online, the bar not listed unmanaged); otherwise
            // only as a put-back of what the removals took out, under the same dark rule and ring
            // as ApplyFtgPutback (PutbackRadiusM, 3000 = unlimited).
            bool gateEwShow(Placement p)
            {
                if (ContribMode || TestAll) return true;
                // For lead lights, the owning bar is the placement's Rwy field; for everything
                // else it is the Id.
                string bar = p.IsLead ? p.Rwy : p.Id;
                if (gateOn && !srvStale && !noCtrl && !(haveUnmg && unmanaged.Contains(bar))) return true;
                // A ringM of 0, or no known position, means no distance limit.
                return removalsActive && !pbDark && (ringM == 0 || !rHave || Haversine(rLat, rLon, p.Lat, p.Lon) <= ringM);
            }
            // An inbound uni light carries the two-way bulb for itself and its outbound twin only
            // when both show and the carrier can be created now; a dead two-way title turns
            // carrying off.
            bool leadAdmit(Placement p)
            {
                return !bidiDead && p.IsUni && p.Twin != null && leadVis(p) && leadVis(p.Twin)
                    && gateEwShow(p) && GateOpenFor(p);
            }
            // fogCap limits how many lead lights and "ftgpb" ftg lights are created or recomposed
            // per tick: 96 in contrib, test or fast mode, 12 for smooth, and 32 otherwise.
            int createdThis = 0, removedThis = 0, fogCreated = 0, fogRemoved = 0, fogCap = (ContribMode || TestAll) ? 96 : (SpawnRate == "fast" ? 96 : (SpawnRate == "smooth" ? 12 : 32));
            for (int shapePass = 0; shapePass < 2; shapePass++)
            {
                // Pass 0 handles every non-lead, non-ftg placement in list order. Pass 1 handles
                // lead and ftg placements nearest-first, calling GreenOrder before _greenOrder is
                // indexed so that the order is current.
                int pi = 0, pn = shapePass == 0 ? _placements.Count : GreenOrder().Length;
                for (; pi < pn; pi++)
                {
                    Placement q = _placements[shapePass == 0 ? pi : _greenOrder[pi]];
                    if ((q.IsLead || q.IsFtg) != (shapePass == 1)) continue;
                    // If a create request gets no object id within 5 s, its request
                    // linkage is dropped and Pending is cleared. The placement can then be pushed
                    // again on a later tick.
                    if (q.Pending && q.ObjId == 0 && Environment.TickCount - q.PendingSince > 5000)
                    { q.Pending = false; _byReq.Remove(q.LastRid); } // send stuck: drop linkage, re-push later
                    bool statusOn = gateOn && st.TryGetValue(q.Id, out bool srvOn) && srvOn;
                    bool shouldShow, ihpAmber = false;
                    if (q.IsThl)
                    {
                        bool thlOn = ThlManual || TestAll || statusOn;
                        int len;
                        // Manual or test mode shows the row up to ThlManualLen. Otherwise the
                        // server length for the id, or the full THL_LEN_FT, limits lights by
                        // AlongFt.
                        len = (ThlManual || TestAll) ? ThlManualLen : (thlLen.TryGetValue(q.Id, out int srvLen) ? srvLen : (int)THL_LEN_FT);
                        shouldShow = thlOn && q.AlongFt <= len;
                    }
                    else if (q.IsRel)
                    {
                        shouldShow = statusOn;  // REL = fixed MSFS lights, no THL clamp
                    }
                    else if (q.IsLead)
                    {
                        shouldShow = leadVis(q);
                    }
                    else
                    {
                        // For bars and IHP, contrib or manual mode shows the fixture unless it is
                        // IHP-only. IhpAmber decides whether the IHP amber state shows, which also
                        // switches the glow to ihpTitle.
                        bool contrib = TestAll || _manual.Contains(q.Id);
                        bool showFac = statusOn || (contrib && !q.IhpOnly);
                        bool ihpLive = ihp.TryGetValue(q.Id, out bool ihpOn) && ihpOn;
                        ihpAmber = IhpAmber(q.IsIhp, showFac, contrib, q.IhpOnly, gateOn, ihpLive, ihpOff != null && ihpOff.Contains(q.Id));
                        shouldShow = showFac || ihpAmber;
                    }
                    // leadWants marks an inbound lead that will carry the two-way bulb. nodeShown
                    // marks an outbound lead whose inbound twin qualifies to carry it.
                    bool leadWants = q.IsLead && !q.IsLeadOut && shouldShow && leadAdmit(q);
                    bool nodeShown = q.IsLead && q.IsLeadOut && q.Twin != null && shouldShow && leadAdmit(q.Twin);
                    // The outbound light hides when its twin already exists as carrier. It also
                    // hides when it has no object and nothing pending while its twin is pending as
                    // carrier, or is about to be created as one this tick.
                    bool twinCarries = nodeShown && (   // node dot rides its twin's bulb while it exists/places
                        (q.Twin.Carrier && q.Twin.ObjId != 0) ||
                        (q.ObjId == 0 && !q.Pending &&
                         ((q.Twin.Carrier && q.Twin.Pending)
                          || (q.Twin.ObjId == 0 && !q.Twin.Pending && leadAdmit(q.Twin)))));
                    // hide toggles: nodes/ftg/lead exempt
                    bool show = (q.IsNode || q.IsFtg || (q.IsGlow ? shouldShow : true))
                        && !(HideFixtures != 0 && !ContribMode && !q.IsGlow && !q.IsNode && !q.IsFtg && !q.IsLead
                             && (HideFixtures & HideBitFor(q.IsThl, q.IsRel)) != 0);
                    // Bodies and inbound lead lights must also pass gateEwShow; outbound leads,
                    // nodes and ftg skip it.
                    if (show && !q.IsNode && !q.IsFtg && ((q.IsLead && !q.IsLeadOut) || !q.IsGlow)
                        && !gateEwShow(q))
                        show = false;
                    if (twinCarries) show = false; // bulb upgraded to carrier/node in this same tick
                    // Node markers take their title from link, selection and the NodeIdx codes -3
                    // and -2. Lead lights use the carrier (B), uni (U) or plain title in amber or
                    // green. Ftg lights use bidi spill, uni or plain. Glows are titled by kind,
                    // and bodies use thlTitle for THL and actTitle otherwise.
                    string baseTitle = q.IsNode ? (q.Link == "exczone" ? (_exclEdit && q.Corner >= 0 ? "DalvaNo NodeBigAmber" : "DalvaNo EdgeAmber")
                        : (q.NodeIdx == -3 ? "DalvaNo NodeBigAmber"
                        : ((q.Id == _selBarId && q.NodeIdx == _selNodeIdx) ? "DalvaNo NodeBig"
                        : (q.NodeIdx == -2 ? "DalvaNo NodeBig" : "DalvaNo Node"))))
                        : (q.IsLead ? (leadWants ? (q.IsAmber ? aIndB : gIndB) : (q.IsUni ? (q.IsAmber ? aIndU : gIndU) : (q.IsAmber ? aIndTitle : gIndTitle)))
                           : (q.IsFtg ? (q.IsBidi ? gSpill : (q.IsUni ? gnTitleU : gnTitle)) : (q.IsGlow ? (q.IsRel ? relGlow : (q.IsThl ? thlGlow : (ihpAmber ? ihpTitle : glowTitle))) : (q.IsThl ? thlTitle : actTitle))));
                    string wantedTitle = baseTitle;
                    // A carrier that no longer wants to carry keeps its current object and title
                    // until its twin has an object of its own, so the bulb does not go dark in
                    // between.
                    if (q.Carrier && q.ObjId != 0 && !leadWants && shouldShow && q.Twin != null && q.Twin.ObjId == 0 && leadVis(q.Twin))
                    { show = true; wantedTitle = q.Ttl; } // node hands the bulb back to its own carrier
                    if (show && q.ObjId == 0 && !q.Pending)
                    {
                        if (_simRunning && GateOpenFor(q))
                        {
                            if (q.RemovedAtMs != 0)
                            {
                                // A recently removed placement waits FOCUS_PIN_MS for each
                                // recorded removal before it can be recreated.
                                if (Environment.TickCount - q.RemovedAtMs < FOCUS_PIN_MS * q.RemovedN) continue;
                                q.RemovedAtMs = 0; // pin elapsed: allow re-add this tick (budget below)
                            }
                            if (createdThis >= 96) continue; // per-tick create cap: bound startup SimConnect load
                            bool fogCls = q.IsLead || (q.IsFtg && q.Id == "ftgpb");
                            if (fogCls && fogCreated >= fogCap) continue;
                            int deadBoot;
                            // A title the sim rejected is retried at most once per DEAD_RETRY_MS.
                            // The unsigned difference stays correct across TickCount wrap, and
                            // each retry restamps the time.
                            if (_deadTitles.TryGetValue(wantedTitle, out deadBoot))
                            {
                                if (unchecked((uint)(Environment.TickCount - deadBoot)) < DEAD_RETRY_MS)
                                    continue; // boot-rejected this exact title: retry at best 1/min (never 2/s)
                                _deadTitles[wantedTitle] = Environment.TickCount;
                            }
                            createdThis++; if (fogCls) fogCreated++;
                            double createdY = 0.0;
                            uint onG = 1;
                            // With a height offset, non-node objects are placed at ground height
                            // plus off divided by FT, with OnGround 0; otherwise they get OnGround
                            // 1 and altitude 0. Without a known position the light is skipped this
                            // tick.
                            if (off != 0 && !q.IsNode)
                            {
                                double gFt;
                                lock (_posLock) { gFt = _groundFt; if (!_havePos) continue; }
                                createdY = gFt + off / FT;
                                onG = 0;
                            }
                            var pos = new SIMCONNECT_DATA_INITPOSITION
                            {
                                Latitude = q.Lat,
                                Longitude = q.Lon,
                                Altitude = createdY,
                                Pitch = 0.0,
                                Bank = 0.0,
                                Heading = q.Hdg,
                                OnGround = onG, // REL + footstep lead markers sit ON the
                                // paint — a 10cm float point-samples high slope tiles and they hover
                                Airspeed = 0
                            };
                            // The request id links the reply back to q through _byReq. Ttl,
                            // Carrier and PlOffY record what was requested, so later ticks can
                            // detect a change and recompose.
                            uint rid = ++_reqSeq;
                            _byReq[rid] = q;
                            q.LastRid = rid; q.Pending = true; q.PendingSince = Environment.TickCount; q.Ttl = wantedTitle; q.Carrier = leadWants;
                            q.PlOffY = q.IsNode ? 0.0 : off;
                            try
                            {
                                // A set _createHook replaces the SimConnect call. Otherwise the
                                // last sent packet id is mapped to the request id in _bySend. A
                                // failed send clears Pending and the linkage, so the next tick
                                // tries again.
                                if (_createHook != null) _createHook(rid, wantedTitle);
                                else { _sc.AICreateSimulatedObject(wantedTitle, pos, (REQ)rid);
                                       try { _bySend[_sc.GetLastSentPacketID()] = rid; } catch { }
                                     }
                            }
                            catch (Exception ex) { q.Pending = false; _byReq.Remove(rid); LogErr("create failed: " + ex.Message); }
                        }
                    }
                    else if (q.ObjId != 0)
                    {
                        // An existing object is queued for removal when it is hidden, retitled or
                        // its height offset changed. One that is still shown comes back on a later
                        // tick with the new title.
                        if (!show || q.Ttl != wantedTitle || q.PlOffY != off)
                        {
                            // A carrier whose twin is no longer visible counts as a retirement and
                            // bypasses the recompose budgets.
                            bool waitFinal = q.Carrier && q.Twin != null && !leadVis(q.Twin);
                            // recompose/removal budgets: smooth re-placements across ticks,
                            // but NEVER cap a retirement (hide immediately); the removal
                            // queue enforces pacing.
                            if (show && !waitFinal && removedThis >= 96) continue;
                            bool fogCls = q.IsLead || (q.IsFtg && q.Id == "ftgpb");
                            if ((show && !waitFinal) && fogCls && fogRemoved >= fogCap) continue;
                            if (show) { removedThis++; if (fogCls) fogRemoved++; }
                            QueueRemove(q);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Returns indices of lead and ftg placements, sorted nearest-first from the own position.
        /// The order is cached for 5 s while the placement count is unchanged and every cached
        /// index still points at the same Placement object. Without a position, all distances are 0
        /// and list order is kept.
        /// </summary>
        int[] GreenOrder()
        {
            int n = _placements.Count;
            if (n == _greenOrderCount && unchecked((uint)(Environment.TickCount - _greenOrderAt)) < 5000u)
            {
                bool same = true;
                for (int k = 0; k < _greenOrder.Length; k++)
                    if (!ReferenceEquals(_placements[_greenOrder[k]], _greenOrderRef[k])) { same = false; break; }
                if (same) return _greenOrder;
            }
            double myLat, myLon; bool have;
            lock (_posLock) { myLat = _lat; myLon = _lon; have = _havePos; }
            var idx = new List<int>(n);
            var dist = new List<double>(n);
            for (int i = 0; i < n; i++)
            {
                Placement p = _placements[i];
                if (p.IsLead || p.IsFtg)
                {
                    idx.Add(i);
                    dist.Add(have ? Haversine(myLat, myLon, p.Lat, p.Lon) : 0.0);
                }
            }
            var ord = idx.ToArray();
            // Array.Sort reorders the index array by the distance keys; the sorted copy of the
            // keys is discarded.
            if (have) Array.Sort(dist.ToArray(), ord);
            var refs = new Placement[ord.Length];
            for (int i = 0; i < ord.Length; i++) refs[i] = _placements[ord[i]];
            _greenOrder = ord;
            _greenOrderRef = refs;
            _greenOrderCount = n;
            _greenOrderAt = Environment.TickCount;
            return _greenOrder;
        }
    }
}
