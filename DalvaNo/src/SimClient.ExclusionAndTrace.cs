/*
 * Builds the exclusion-zone markers for the selected bar, lets the user edit that bar's exclusion
 * margins, and handles the trace, cursor-goto, focus and ground re-probe flows. BuildExclusionZone
 * derives rectangles from the draft holds and strips, turns each into frame offsets with
 * RectMarkers, and adds them as placements, collecting bar corner indices in _ezCorners.
 * ToggleExclEdit enables editing only when that set is non-empty, and NudgeExclEdge rewrites the
 * base hold's "excl" array through WriteExcl and records it for a later send. DoCursorGoto and
 * DoFocus move the user through SimConnect and arm timed passes, which FocusReprobeTick runs
 * through ReprobeGround.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using Microsoft.FlightSimulator.SimConnect;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace DalvaNo
{
    public partial class SimClient
    {
        // Exclusion-zone markers for the selected bar: its own boxes, plus the lead-on rails
        // when rails mode is on. Every marker is a placement keyed EZ_ID + bar id.
        void BuildExclusionZone(string key)
        {
            // The key is stored before any early return, so ToggleExclEdit can compare it with
            // ExcZoneKey() even when this build draws nothing.
            _ezKey = key;
            _ezInfo = "";
            var dh = _draftHolds; string sel = _selBarId;
            if (dh == null || string.IsNullOrEmpty(sel)) return;
            double refLat, refLon;
            // Reference point for BarBoxFor: the facility airport position when valid, otherwise
            // the first node of the selected hold.
            if (_facApValid) { refLat = _facAp.lat; refLon = _facAp.lon; }
            else
            {
                // NaN means no node was found. A malformed hold (a failed cast) or a selection
                // without nodes ends the build with nothing drawn.
                refLat = double.NaN; refLon = 0;
                try
                {
                    foreach (var h in dh)
                    {
                        if ((string)h["id"] != sel) continue;
                        var hn = h["nodes"] as JArray;
                        if (hn != null && hn.Count > 0) { refLat = (double)hn[0]["lat"]; refLon = (double)hn[0]["lon"]; break; }
                    }
                }
                catch { return; }
                if (double.IsNaN(refLat)) return;
            }
            // Drops the five-character "__rev" suffix, e.g. "B7__rev" -> "B7", so a reverse twin
            // shows its base bar's boxes and rails; the placements are still keyed by the full
            // selected id.
            string own = sel.EndsWith("__rev", StringComparison.Ordinal) ? sel.Substring(0, sel.Length - 5) : sel;
            List<ExcRect> rects; int railCount;
            try
            {
                var boxes = ExcStrips.BarBoxFor(dh, own, refLat, refLon);
                var strips = _draftStrips;
                // Rails are the base bar's strips of any kind other than "bar". They are counted
                // even when not drawn, so the info text can report them.
                var rails = strips == null ? new List<ExcRect>() : strips.Where(r => r.Bar == own && r.Kind != "bar").ToList();
                // Logged once per client, because _stripsWarned is never reset here.
                if (strips == null && !_stripsWarned)
                {
                    _stripsWarned = true;
                    Log("exclusion zone: server sends no strips - lead-on rails unavailable (older server)");
                }
                rects = _ezRails ? boxes.Concat(rails).ToList() : boxes;
                railCount = rails.Count;
            }
            catch (Exception ex) { LogErr("exclusion zone: derivation failed: " + ex.Message); return; }
            // With no rectangles there are no corners to edit, so edit mode is switched off.
            if (rects.Count == 0)
            {
                _ezInfo = railCount > 0 ? "no box on this bar (" + railCount + " lead-on rail(s) not drawn)" : "no strip for this bar";
                if (_exclEdit) { _exclEdit = false; Log("exclusion edit: OFF - no strip on this bar any more"); }
                Log("exclusion zone: " + sel + " -> no rectangles (noStrip, or its row is covered by another bar's)");
                return;
            }
            // Maps each rectangle id to its highest segment number, e.g. segments 0, 1, 2 of one
            // id give 2. RectMarkers uses this to draw rail end edges only at the first and last
            // segment.
            var lastSeg = new Dictionary<string, int>();
            foreach (var r in rects)
            {
                int s;
                if (!lastSeg.TryGetValue(r.Id, out s) || r.Seg > s) lastSeg[r.Id] = r.Seg;
            }
            // The corner set is rebuilt from this build alone.
            _ezCorners.Clear();
            int placed = 0, dropped = 0;
            for (int z = 0; z < rects.Count; z++)
            {
                var rc = rects[z];
                var marks = RectMarkers(rc, rc.Seg == 0, rc.Seg == lastSeg[rc.Id]);
                // The budget is checked before a rectangle's markers are added, so a rectangle is
                // either drawn whole or dropped together with all later ones. With 5 rectangles
                // and the limit reached at z = 3, dropped = 2.
                if (placed + marks.Count > (_ezRails ? EZ_MAX_OBJ_RAILS : EZ_MAX_OBJ)) { dropped = rects.Count - z; break; }
                foreach (var mk in marks)
                {
                    var g = GeoOffset(rc.Lat, rc.Lon, rc.Heading, mk.along, mk.across);
                    // The corner index is unique across segments: segment 2, corner 3 gives 11.
                    // Rail markers and the markers between corners get -1.
                    int corner = rc.Kind == "bar" && mk.corner >= 0 ? rc.Seg * 4 + mk.corner : -1;
                    // The heading is brought into [0,360), e.g. 300 + 90 = 390 -> 30. The second
                    // modulo also handles negative sums.
                    var pl = new Placement
                    {
                        Id = EZ_ID + sel, Link = "exczone", IsNode = true, NodeIdx = mk.end ? -2 : -1, Corner = corner,
                        Lat = g.Item1, Lon = g.Item2, Hdg = ((rc.Heading + mk.turn) % 360.0 + 360.0) % 360.0
                    };
                    if (corner >= 0) _ezCorners.Add(corner);
                    _placements.Add(pl);
                    _ezInd.Add(pl);
                    placed++;
                }
            }
            _ezInfo = (rects.Count - dropped) + (rects.Count - dropped == 1 ? " rectangle · " : " rectangles · ") + placed + " markers"
                + (dropped > 0 ? " (" + dropped + " past the " + (_ezRails ? EZ_MAX_OBJ_RAILS : EZ_MAX_OBJ) + "-object budget)" : "")
                + (_ezRails ? " · incl. lead-on rails" : railCount > 0 ? " · " + railCount + " lead-on rail(s) not drawn" : "");
            Log("exclusion zone: " + sel + " -> " + _ezInfo);
        }
        // Marker offsets (along, across) in the rectangle frame. Bars get corner indices
        // 0..3 on their four corners; lead-on rails draw their end edges only at the
        // first/last segment.
        static List<(double along, double across, bool end, int corner, double turn)> RectMarkers(ExcRect r, bool first, bool last)
        {
            // "along" is measured lengthwise from the rectangle centre and "across" sideways; hl
            // and hw are the half length and half width.
            var m = new List<(double along, double across, bool end, int corner, double turn)>();
            double hl = r.Length / 2, hw = r.Width / 2;
            if (r.Kind == "bar")
            {
                // Places ns+1 stations along each long side, at least two. Both ends are included,
                // so these loops set all four corners: start left 0, start right 1, end right 2,
                // end left 3.
                int ns = Math.Max(1, (int)Math.Round(r.Length / EZ_BAR_STEP_M));
                for (int i = 0; i <= ns; i++)
                {
                    double a = -hl + r.Length * i / ns;
                    bool end = i == 0 || i == ns;
                    int cl = i == 0 ? 0 : i == ns ? 3 : -1;
                    int cr = i == 0 ? 1 : i == ns ? 2 : -1;
                    m.Add((a, -hw, end, cl, 0.0));
                    m.Add((a, hw, end, cr, 0.0));
                }
                // The short edges take only interior points, because the corners already exist.
                // Turn 90 rotates these markers. With nw = 1 no point is added.
                int nw = Math.Max(1, (int)Math.Round(r.Width / EZ_BAR_STEP_M));
                for (int i = 1; i < nw; i++)
                {
                    double c = -hw + r.Width * i / nw;
                    m.Add((-hl, c, false, -1, 90.0));
                    m.Add((hl, c, false, -1, 90.0));
                }
            }
            else
            {
                // Later segments start at i = 1, so the station shared with the previous segment's
                // end is not placed twice.
                int ns = Math.Max(1, (int)Math.Round(r.Length / EZ_LEAD_STEP_M));
                for (int i = first ? 0 : 1; i <= ns; i++)
                {
                    double a = -hl + r.Length * i / ns;
                    // Only the outer ends of the whole rail chain are flagged as ends.
                    bool end = first && i == 0 || last && i == ns;
                    m.Add((a, -hw, end, -1, 0.0));
                    m.Add((a, hw, end, -1, 0.0));
                }
                // End edges are split roughly every 4 m, into at least two parts, so at least the
                // middle point is drawn. Width 10 gives Math.Round(2.5) = 2 (round-half-even),
                // which is one centre point.
                int nw = Math.Max(2, (int)Math.Round(r.Width / 4.0));
                for (int i = 1; i < nw; i++)
                {
                    double c = -hw + r.Width * i / nw;
                    if (first) m.Add((-hl, c, false, -1, 90.0));
                    if (last) m.Add((hl, c, false, -1, 90.0));
                }
            }
            return m;
        }
        /// <summary>
        /// Linear search of the draft zones. Returns null when there is no list, the id is empty,
        /// or nothing matches.
        /// </summary>
        JToken ZoneById(string id)
        {
            var zones = _draftZones;
            if (zones == null || string.IsNullOrEmpty(id)) return null;
            foreach (var z in zones) if ((string)z["id"] == id) return z;
            return null;
        }
        static double ZoneFace(JToken z)
        {
            // NaN stands for no usable face: the field is missing, null, or not convertible.
            try { return z["face"] != null && z["face"].Type != JTokenType.Null ? (double)z["face"] : double.NaN; }
            catch { return double.NaN; }
        }
        static double[] ZoneCentre(JToken z)
        {
            // Plain mean of the node degrees. Nodes whose lat or lon fail to convert are skipped,
            // and null is returned when none are usable.
            double sLat = 0, sLon = 0; int cnt = 0;
            var nodes = z["nodes"] as JArray;
            if (nodes != null)
                foreach (var nd in nodes)
                {
                    try { sLat += (double)nd["lat"]; sLon += (double)nd["lon"]; cnt++; }
                    catch { }
                }
            if (cnt <= 0) return null;
            return new[] { sLat / cnt, sLon / cnt };
        }
        static bool IsZone(JToken h)
        {
            // Only a JSON boolean true counts; a string "true" does not mark a zone.
            return h != null && h["exclOnly"] != null && h["exclOnly"].Type == JTokenType.Boolean && (bool)h["exclOnly"];
        }
        static string BarsOnlyStr(JArray dh)
        {
            // Serializes, compactly, every hold that is not a zone; an empty string stands for no
            // draft.
            if (dh == null) return "";
            var bars = new JArray();
            foreach (var h in dh) if (!IsZone(h)) bars.Add(h);
            return bars.ToString(Formatting.None);
        }
        // The "__rev" twin of a bar shares its base hold.
        static JObject FindBaseHold(JArray dh, string sel)
        {
            // Returns null when no hold has the id, or when the match is not a JObject.
            string id = sel.EndsWith("__rev", StringComparison.Ordinal) ? sel.Substring(0, sel.Length - 5) : sel;
            foreach (var h in dh) if ((string)h["id"] == id) return h as JObject;
            return null;
        }
        public void ToggleExclEdit()
        {
            // Turning the mode off has no preconditions.
            if (_exclEdit) { _exclEdit = false; Log("exclusion edit: OFF - arrows move the bar again"); return; }
            // Turning it on needs contrib mode, a pair code, and no relative authoring; otherwise
            // it returns without a log.
            if (!ContribMode || string.IsNullOrEmpty(_pairCode) || RelAuthoring) return;
            var dh = _draftHolds; string sel = _selBarId;
            if (dh == null || string.IsNullOrEmpty(sel)) { Log("exclusion edit: select a bar first"); return; }
            var it = FindBaseHold(dh, sel);
            if (it == null || (string)it["kind"] == "rel" || (it["noStrip"] is JValue nsv && nsv.Type == JTokenType.Boolean && (bool)nsv))
            { Log("exclusion edit: no strip on this bar (REL rows and noStrip bars have no zone)"); return; }
            // The rebuild refreshes _ezCorners, which the next check relies on.
            SetExclusionZone(true); // rebuild rectangles
            // Only "bar" rectangles produce corners. A current build with no corners means the row
            // is drawn as another bar's rectangle.
            if (_ezKey != null && _ezKey == ExcZoneKey() && _ezCorners.Count == 0) { Log("exclusion edit: no zone on this bar (its row is another bar's rectangle)"); return; }
            _exclEdit = true;
            Log("exclusion edit: ON - Ctrl+Shift+arrows grow the box edge, +Alt shrink, +E done");
        }
        /// <summary>
        /// Keeps each margin within the limits ExcStrips defines.
        /// </summary>
        static double ClampAuth(double v) { return Math.Min(ExcStrips.ExclDeltaMaxM, Math.Max(ExcStrips.ExclDeltaMinM, v)); }
        /// <summary>
        /// Worked example: 0.125 -&gt; floor(12.5 + 0.5) / 100 = 0.13.
        /// </summary>
        static double Cm(double v) { return Math.Floor(v * 100 + 0.5) / 100; } // round to 1 cm
        public void NudgeExclEdge(double along, double across, bool grow)
        {
            // Nudges are ignored unless edit mode is on with at least one corner.
            if (!_exclEdit || !ContribMode || _ezCorners.Count == 0) return;
            var dh = _draftHolds; string sel = _selBarId;
            if (dh == null || string.IsNullOrEmpty(sel)) return;
            var it = FindBaseHold(dh, sel); JArray n;
            if (it == null || (n = it["nodes"] as JArray) == null || n.Count < 2) return;
            // The margins are always written to the base hold and its nodes. Only the face angle
            // comes from the selected hold, which may be the "__rev" twin, when it exists with
            // nodes.
            var frameHold = it; var frameNodes = n; // the selected bar's own nodes give the edit frame
            if (!sel.Equals((string)it["id"], StringComparison.Ordinal))
                foreach (var x in dh) if ((string)x["id"] == sel)
                    { var xb = x as JObject; if (xb != null && xb["nodes"] is JArray xn) { frameHold = xb; frameNodes = xn; break; } }
            // Edit frame = the bar's face axis; the arrows are turned into it.
            double fFace = BarFaceForNode(frameHold, frameNodes, 0);
            if (double.IsNaN(fFace)) return;
            // Turns the (along, across) arrow input by the face angle into a planar push (fdx,
            // fdy); with face 0 this gives fdx = across and fdy = along.
            double fr = fFace * Math.PI / 180.0, fhx = Math.Cos(fr), fhy = Math.Sin(fr);
            double fdx = across * fhx - along * fhy, fdy = across * fhy + along * fhx;
            int nn = n.Count - 1;
            double aLat = (double)n[0]["lat"], aLon = (double)n[0]["lon"], bLat = (double)n[nn]["lat"], bLon = (double)n[nn]["lon"];
            // sClose is metres per degree of longitude at the mean latitude, giving a local metric
            // chord from the first node to the last.
            double sClose = M_PER_DEG_LAT * Math.Cos((aLat + bLat) / 2 * Math.PI / 180.0);
            double clx = (bLon - aLon) * sClose, cly = (bLat - aLat) * M_PER_DEG_LAT;
            double cclen = Math.Sqrt(clx * clx + cly * cly);
            // If the first and last nodes coincide, as in a closed ring, the chord is taken from
            // the first node to the second. If that is also degenerate, nothing changes.
            if (cclen < 1e-6) { bLat = (double)n[1]["lat"]; clx = ((double)n[1]["lon"] - aLon) * sClose; cly = (bLat - aLat) * M_PER_DEG_LAT; cclen = Math.Sqrt(clx * clx + cly * cly); if (cclen < 1e-6) return; }
            clx /= cclen; cly /= cclen; // end-to-end chord unit (closed ring: first->second instead)
            // The push is projected onto the chord and across it; the larger magnitude decides
            // whether an end margin or the side margins change.
            double ad = fdy * clx + fdx * cly, xd = fdy * cly - fdx * clx;
            // The step is the larger input magnitude, with its sign set by grow: along 0.1, across
            // 0, shrink -> -0.1.
            double step = (grow ? 1 : -1) * Math.Max(Math.Abs(along), Math.Abs(across));
            if (Math.Abs(ad) >= Math.Abs(xd))
            {
                // along the chord: the end behind the push
                int seg = ad < 0 ? 0 : nn - 1;
                // Slots 0 to 3 are written as "a", "b", "l" and "r" by WriteExcl. A pair without
                // an entry starts from zeros.
                double[] ex = ExcStrips.ExclOf(it["excl"], seg) ?? new double[4];
                if (ad < 0) ex[0] = ClampAuth(ex[0] + step);
                else ex[1] = ClampAuth(ex[1] + step);
                WriteExcl(it, nn, seg, ex);
            }
            else
            {
                // across: every node pair's side on the pushed side
                for (int j = 0; j < nn; j++)
                {
                    double p1 = (double)n[j]["lat"], q1 = (double)n[j]["lon"], p2 = (double)n[j + 1]["lat"];
                    double sx = ((double)n[j + 1]["lon"] - q1) * sClose, sy = (p2 - p1) * M_PER_DEG_LAT;
                    double sl = Math.Sqrt(sx * sx + sy * sy);
                    if (!(sl < 1e-6))
                    {
                        double[] ex = ExcStrips.ExclOf(it["excl"], j) ?? new double[4];
                        if ((fdy * sy - fdx * sx) / sl < 0) ex[2] = ClampAuth(ex[2] + step);
                        else ex[3] = ClampAuth(ex[3] + step);
                        WriteExcl(it, nn, j, ex);
                    }
                }
            }
            // Marks the draft as edited and queues the base hold id under _sigLock. _nudgeFirstAt
            // is set only when no nudge is pending, while _nudgeAt moves on every nudge, so both
            // the start and the latest time of a burst are kept.
            _draftEditTick = Environment.TickCount;
            lock (_sigLock) _nudgeIds.Add((string)it["id"]);
            if (!_nudgePend) _nudgeFirstAt = Environment.TickCount;
            _nudgeAt = Environment.TickCount; _nudgePend = true;
        }
        // Rewrite one node pair's exclusion entry. Other pairs keep their values (null when
        // empty) and the trailing all-null tail is trimmed.
        static void WriteExcl(JObject hold, int segCount, int seg, double[] vals)
        {
            // Builds a fresh array of segCount entries, so old entries beyond that count are
            // dropped.
            var old = hold["excl"] as JArray;
            var exa = new JArray();
            for (int i = 0; i < segCount; i++)
            {
                var e = i == seg ? vals : ExcStrips.ExclOf(old, i);
                // Values are rounded to the centimetre and zero fields are left out. An all-zero
                // entry becomes null, e.g. {0, 0.5, 0, 0} -> {"b":0.5}.
                JToken ent = JValue.CreateNull();
                if (e != null)
                {
                    double a = Cm(e[0]), b = Cm(e[1]), ll = Cm(e[2]), rr = Cm(e[3]);
                    var o = new JObject();
                    if (a != 0) o["a"] = a; if (b != 0) o["b"] = b; if (ll != 0) o["l"] = ll; if (rr != 0) o["r"] = rr;
                    if (o.Count > 0) ent = o;
                }
                exa.Add(ent);
            }
            while (exa.Count > 0 && exa[exa.Count - 1].Type == JTokenType.Null) exa.RemoveAt(exa.Count - 1);
            hold["excl"] = exa;
        }
        public void ToggleTrace()
        {
            lock (_traceLock)
            {
                // An ineligible trace is stopped instead of toggled.
                if (!TraceEligible) { StopTraceLocked("shortcut unavailable"); return; }
                if (_traceOn)
                {
                    _traceOn = false; _traceArm = false; TraceCutLocked();
                    Log("trace: OFF - segment cut");
                    return;
                }
                // The states run in order: on -> off with a cut; armed -> disarmed; an upload
                // still pending -> armed; otherwise on.
                if (_traceArm) { _traceArm = false; return; } // toggled while still off: un-arm
                if (_traceUpload.Count > 0) { _traceArm = true; Log("trace: previous segment still uploading - will start right after"); return; }
                _traceOn = true;
                Log("trace: ON - drive/slew the line; Ctrl+Shift+T cuts the segment");
            }
        }
        /// <summary>
        /// Runs with _traceLock held, as in ToggleTrace.
        /// </summary>
        void TraceCutLocked()
        {
            if (_tracePts.Count >= 2)
            {
                // The length is the sum of the great-circle distances between consecutive points.
                double len = 0;
                for (int i = 0; i + 1 < _tracePts.Count; i++) len += Haversine(_tracePts[i][0], _tracePts[i][1], _tracePts[i + 1][0], _tracePts[i + 1][1]);
                // Segments shorter than 10 m are discarded; the log text below states the same
                // limit.
                if (len >= 10.0)
                {
                    Log("trace: segment cut (" + _tracePts.Count + " pts, " + len.ToString("F0") + " m) - queued for upload");
                    // >3000-pt segments split
                    for (int off = 0; off + 1 < _tracePts.Count; off += 2999)
                    {
                        int cn = Math.Min(3000, _tracePts.Count - off);
                        _traceUpload.Add(_tracePts.GetRange(off, cn).ToArray());
                        if (off + cn >= _tracePts.Count) break;
                    }
                }
                else Log("trace: segment discarded (" + _tracePts.Count + " pts, " + len.ToString("F0") + " m < 10 m)");
            }
            else if (_tracePts.Count > 0) Log("trace: segment discarded (1 pt)");
            // The points are cleared whether the segment was queued or discarded.
            _tracePts.Clear();
        }
        void UnpinUser()
        {
            // Clears any pending unpin deadline and sends FreezeLatLon 0. A missing connection is
            // skipped and send errors are ignored.
            _unpinAt = 0;
            try { _sc?.TransmitClientEvent(SimConnect.SIMCONNECT_OBJECT_ID_USER, EVT.FreezeLatLon, 0, (GRP)SimConnect.SIMCONNECT_GROUP_PRIORITY_HIGHEST, SIMCONNECT_EVENT_FLAG.GROUPID_IS_PRIORITY); } catch { /* ignore */ }
        }
        void DoCursorGoto(double lat, double lon)
        {
            if (_sc == null) return;
            // Releases a freeze left by DoFocus before moving the user.
            UnpinUser();
            double gAlt, gHdg, cLat, cLon; bool cHave;
            // One snapshot under _posLock gives the ground altitude, the heading and the current
            // position used for the jump distance.
            lock (_posLock) { gAlt = _groundFt; gHdg = _hdg; cHave = _havePos; cLat = _lat; cLon = _lon; }
            if (!cHave) return; // no position yet - never move blind
            try
            {
                var init = new SIMCONNECT_DATA_INITPOSITION
                {
                    Latitude = lat, Longitude = lon, Altitude = gAlt,
                    Pitch = 0, Bank = 0, Heading = gHdg, OnGround = 1, Airspeed = 0
                };
                _sc.SetDataOnSimObject(DEF.InitPos, SimConnect.SIMCONNECT_OBJECT_ID_USER, 0, init);
                // The jump is measured from the position before the move to the target.
                ArmAfterGoto(cLat, cLon, lat, lon, Environment.TickCount);
                LogDbg("editor cursor -> " + lat.ToString("F6", CultureInfo.InvariantCulture) + "," + lon.ToString("F6", CultureInfo.InvariantCulture));
            }
            catch (Exception ex) { LogErr("cursor goto failed: " + ex.Message); }
        }
        // Stand the user on the ground 15 m out from the point along its face, turned back
        // toward it, and freeze lat/lon for FOCUS_PIN_MS.
        void DoFocus(double lat, double lon, double face)
        {
            if (_sc == null) return;
            double gAlt; bool gHave;
            lock (_posLock) { gAlt = _groundFt; gHave = _havePos; }
            if (!gHave) return; // no position -> cannot pin; refuse rather than move blind
            // Without a face the user stands north of the point and faces south.
            double hdg = double.IsNaN(face) ? 0 : face;
            var o = GeoOffset(lat, lon, hdg, FOCUS_DIST_M, 0); // 15 m out along the face
            double freezeHdg = (hdg + 180.0) % 360.0; // looking back at the point
            try
            {
                var init = new SIMCONNECT_DATA_INITPOSITION
                {
                    Latitude = o.Item1, Longitude = o.Item2, Altitude = gAlt,
                    Pitch = 0, Bank = 0, Heading = freezeHdg, OnGround = 1, Airspeed = 0
                };
                _sc.SetDataOnSimObject(DEF.InitPos, SimConnect.SIMCONNECT_OBJECT_ID_USER, 0, init);
                _sc.TransmitClientEvent(SimConnect.SIMCONNECT_OBJECT_ID_USER, EVT.FreezeLatLon, 1, (GRP)SimConnect.SIMCONNECT_GROUP_PRIORITY_HIGHEST, SIMCONNECT_EVENT_FLAG.GROUPID_IS_PRIORITY);
                // Deadline tick for releasing the freeze started just above.
                _unpinAt = Environment.TickCount + FOCUS_PIN_MS;
                ArmFocusPasses(Environment.TickCount);
                Log("focus -> " + lat.ToString("F5", CultureInfo.InvariantCulture) + "," + lon.ToString("F5", CultureInfo.InvariantCulture) + " (on ground)");
            }
            catch (Exception ex) { LogErr("focus failed: " + ex.Message); }
        }
        // Two verification re-probes after a move.
        void ArmFocusPasses(int now)
        {
            // Deadlines in TickCount milliseconds, 1.5 s and 4 s after the move. Zero means not
            // armed.
            _focusReprobe1 = now + 1500;
            _focusReprobe2 = now + 4000;
        }
        void ArmAfterGoto(double fromLat, double fromLon, double lat, double lon, int now)
        {
            // only a jump of more than 100 m re-probes
            if (Haversine(fromLat, fromLon, lat, lon) > GOTO_REPROBE_MIN_M)
                ArmFocusPasses(now);
        }
        void FocusReprobeTick(int? now = null)
        {
            // The tick can be supplied by the caller; otherwise the current TickCount is used.
            int t = now ?? Environment.TickCount;
            // Subtracting before comparing keeps the test correct across TickCount wraparound.
            bool due1 = _focusReprobe1 != 0 && t - _focusReprobe1 >= 0;
            bool due2 = _focusReprobe2 != 0 && t - _focusReprobe2 >= 0;
            if (!due1 && !due2) return;
            // A build is still in flight: drop its unsent rest; the pass stays due for the next tick.
            if (_reprobeQueue.Count > 0)
            {
                int w = _reprobeQueue.Count - _reprobeCursor;
                if (w > 0)
                {
                    _reprobeQueue.RemoveRange(_reprobeCursor, w); _reprobeCut = true;
                    // A cut whole-field pass is re-armed through _reprobeRefValid when it was the
                    // "first" pass, otherwise through _sweepKick.
                    if (_reprobeWhole) { if (_reprobeWhy == "first") _reprobeRefValid = false; else _sweepKick = true; } // whole-field reprobe: re-arm it
                    LogDbg("reprobe: focus due, dropped " + w + " unsent (why=" + (_reprobeWhy ?? "?") + ")" + (_reprobeWhole ? ", whole field re-armed" : ""));
                }
                // Also returns when everything was sent but the queue is still in use, so the
                // focus pass waits for it.
                return;
            }
            _reprobeWhy = "focus";
            // If ReprobeGround refuses (no connection, sim not running, queue busy), both
            // deadlines stay due.
            if (!ReprobeGround(full: true, nearM: FOCUS_REPROBE_M)) return;
            // Each started pass clears one deadline, the first one if due. When both are due, the
            // second fires on a later tick.
            if (due1) { _focusReprobe1 = 0; return; }
            _focusReprobe2 = 0;
        }
        // Queue one reprobe pass over the ground-level placements: 'full' takes every row,
        // otherwise only rows not yet settled; with a position, nearest first and within nearM.
        bool ReprobeGround(bool full = true, double nearM = 0)
        {
            // A probe send hook can stand in for the SimConnect connection.
            if (_sc == null && _probeSendHook == null) return false;
            if (!_simRunning) return false;
            if (_reprobeQueue.Count > 0) return false;
            double myLat, myLon; bool myHave;
            lock (_posLock) { myLat = _lat; myLon = _lon; myHave = _havePos; }
            if (!myHave) nearM = 0; // no position: whole field
            bool guardGate = GroundGateOpen;
            for (int i = 0; i < _placements.Count; i++)
            {
                var pl = _placements[i];
                // Skips placements without an object id and the "paircol" and "trcind" links.
                if (pl.ObjId == 0 || pl.Link == "paircol" || pl.Link == "trcind") continue;
                // While the ground gate is closed, only lead placements that are also lead-outs
                // qualify.
                if (!(guardGate || pl.IsLead && pl.IsLeadOut)) continue;
                if (!full && pl.Settled >= SETTLED_ENOUGH) continue;
                if (myHave)
                {
                    double sd = Haversine(myLat, myLon, pl.Lat, pl.Lon);
                    if (nearM > 0 && sd > nearM) continue;
                    // Packs the distance in cm into the high 32 bits and the row index into the
                    // low 32 bits, so sorting is nearest first with index ties. 12.345 m at row 7
                    // -> (1234 << 32) | 7.
                    pl.SweepKey = ((ulong)(sd * 100 < 4294967295d ? sd * 100 : 4294967295d) << 32) | (uint)i; // distance in cm (clamped) above the row index
                }
                _reprobeQueue.Add(pl);
            }
            // Without a position, the queue keeps placement order.
            if (myHave) _reprobeQueue.Sort(BySweepKey);
            // Resets all pass counters. _reprobeWhole is true only for a full pass with no
            // distance limit, which FocusReprobeTick checks when it cuts a pass.
            _reprobeWhole = full && nearM <= 0; _reprobeCut = false; _reprobeCursor = 0; _reprobeWrote = 0; _reprobeSkipped = 0; _reprobeReq.Clear();
            _reprobeOutstanding = 0; _reprobeAllSent = false; _reprobeAnswered = 0;
            _excMark = _excUncorr;
            if (_reprobeQueue.Count > 0) LogDbg("reprobe: start n=" + _reprobeQueue.Count + " why=" + (_reprobeWhy ?? "?") + (full ? " full" : " settling-only") + (nearM > 0 ? " within " + (int)nearM + "m" : ""));
            // Returns true even when no placement qualified and the queue is empty.
            return true;
        }
    }
}
