/*
 * Draws and edits the exclusion-zone, centre-marker, trace and pairing-beacon markers in the sim,
 * and keeps the paired draft in step with the server. The JSON helpers read and rewrite the hold
 * objects in `_draftHolds`: they mirror a bar onto its "__rev" reciprocal, lay out amber light
 * positions and nudge the light centre. Edits reach the server through background POSTs that
 * collapse bursts of changes. Each *Tick method compares a key string, or a snapshot of position,
 * heading and spawned count, with the last one it stored. It rebuilds or teleports its placements
 * in the shared `_placements` list only when that comparison differs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Microsoft.FlightSimulator.SimConnect;

namespace DalvaNo
{
    public partial class SimClient
    {
        // ---- exclusion-zone display + editor --
        public bool ShowExclusionRails { get { return _ezRails; } }
        /// <summary>
        /// Only stores the flag; `ExcZoneKey` puts it into the zone key, so the next
        /// `ExclusionZoneTick` rebuilds the zone.
        /// </summary>
        public void SetExclusionRails(bool on) { _ezRails = on; }
        public bool ExclEditMode { get { return _exclEdit; } }
        public bool ShowExclusionZone { get { return _ezOn; } }
        /// <summary>
        /// Stamps the change time and then posts the new state to the server.
        /// </summary>
        public void SetExclusionZone(bool on) { _ezOn = on; _ezSetAt = Environment.TickCount; PostExclShow(); }
        // tells the server whether we show it
        async void PostExclShow()
        {
            // Sets the repeat flag before trying to take the busy flag. A call made while a post
            // is in flight then makes the running loop post once more with the newest `_ezOn`,
            // instead of starting a second post at the same time.
            _ezPostAgain = true;
            if (Interlocked.Exchange(ref _ezPostBusy, 1) == 1) return;
            try
            {
                // Keeps posting until no further call arrived during the await; each post reads
                // `_ezOn` at send time.
                while (_ezPostAgain)
                {
                    _ezPostAgain = false;
                    // With no pair code the method returns without posting, and the finally block
                    // still releases the busy flag.
                    string code = _pairCode; if (string.IsNullOrEmpty(code)) return;
                    try
                    {
                        var body = new Newtonsoft.Json.Linq.JObject { ["show"] = _ezOn };
                        using (var c = new System.Net.Http.StringContent(body.ToString(), System.Text.Encoding.UTF8, "application/json"))
                            await Http.PostAsync(HOST + "/api/plugin/draft/" + code + "/plugin-excl", c);
                    }
                    catch { }
                }
            }
            finally { Interlocked.Exchange(ref _ezPostBusy, 0); }
        }
        public string ExclusionZoneInfo { get { return _ezInfo; } }

        /// <summary>
        /// Copies the nodes of the hold named `id` onto its counterpart and records the counterpart
        /// in `ids`. Either direction works: "B1__rev" copies onto "B1", and "B1" copies onto
        /// "B1__rev". Nothing changes unless both holds exist and the source has a nodes array.
        /// </summary>
        static void MirrorBidiNodes(Newtonsoft.Json.Linq.JArray dh, string id, List<string> ids)
        {
            if (string.IsNullOrEmpty(id)) return;
            // Strips the five-character "__rev" suffix, or appends it, to get the other
            // direction's id.
            string pair = id.EndsWith("__rev", StringComparison.Ordinal) ? id.Substring(0, id.Length - 5) : id + "__rev";
            Newtonsoft.Json.Linq.JObject fwd = null, rev = null;
            foreach (var t in dh)
            {
                string bid = (string)t["id"];
                if (bid == id) fwd = t as Newtonsoft.Json.Linq.JObject;
                else if (bid == pair) rev = t as Newtonsoft.Json.Linq.JObject;
            }
            if (fwd == null || rev == null) return;
            var src = fwd["nodes"] as Newtonsoft.Json.Linq.JArray; if (src == null) return;
            // Deep clone, so later edits to one hold's nodes do not show up in the other.
            rev["nodes"] = src.DeepClone();
            // `ids` collects the changed ids without duplicates.
            if (!ids.Contains(pair)) ids.Add(pair);
        }
        // copies the forward bar's centre offset onto its reciprocal
        static void MirrorBidiCentre(Newtonsoft.Json.Linq.JArray dh, string baseId)
        {
            // `baseId` is taken as the forward id. If the forward hold has no centre, the
            // reciprocal's centre is removed so the two stay equal.
            Newtonsoft.Json.Linq.JObject fwd = null, rev = null;
            foreach (var t in dh)
            {
                string bid = (string)t["id"];
                if (bid == baseId) fwd = t as Newtonsoft.Json.Linq.JObject;
                else if (bid == baseId + "__rev") rev = t as Newtonsoft.Json.Linq.JObject;
            }
            if (fwd == null || rev == null) return;
            if (fwd["ihpCentre"] != null) rev["ihpCentre"] = fwd["ihpCentre"].DeepClone();
            else rev.Remove("ihpCentre");
        }
        /// <summary>
        /// Recomputes "ihpLights" as an array of [lat, lon] pairs for the first hold with this id.
        /// Holds that are not amber-capable are left untouched. The key is removed when the hold
        /// has fewer than two valid nodes or the layout returns no positions.
        /// </summary>
        static void RelayIhpLights(Newtonsoft.Json.Linq.JArray dh, string id)
        {
            if (string.IsNullOrEmpty(id)) return;
            foreach (var t in dh)
            {
                var h = t as Newtonsoft.Json.Linq.JObject; if (h == null || (string)h["id"] != id) continue;
                if (!IsAmberCapable(h)) return;
                var nodes = NodesOf(h);
                var lights = nodes != null && nodes.Count >= 2 ? IhpLayout.Positions(nodes, IhpLayout.COUNT, IhpLayout.SPACING_M, CentreOf(h))
                    : new List<IhpLayout.Pt>();
                if (lights.Count == 0) { h.Remove("ihpLights"); return; }
                var m = new Newtonsoft.Json.Linq.JArray();
                foreach (var p in lights) m.Add(new Newtonsoft.Json.Linq.JArray(Round7(p.Lat), Round7(p.Lon)));
                h["ihpLights"] = m;
                return;
            }
        }
        /// <summary>
        /// Rounds to seven decimal places, with midpoints rounded away from zero.
        /// </summary>
        static double Round7(double v) { return Math.Round(v, 7, MidpointRounding.AwayFromZero); }
        /// <summary>
        /// The type must be a JSON string equal to "ihp" or "bar+ihp"; a missing or non-string
        /// token gives false.
        /// </summary>
        static bool IsAmberCapable(Newtonsoft.Json.Linq.JObject h)
        {
            var t = h["type"];
            return t != null && t.Type == Newtonsoft.Json.Linq.JTokenType.String
                && ((string)t == "ihp" || (string)t == "bar+ihp");
        }
        /// <summary>
        /// Returns the centre only if it is a finite number within [0, 1]; 1.2 or the string "0.5"
        /// give null.
        /// </summary>
        static double? CentreOf(Newtonsoft.Json.Linq.JObject h)
        {
            double c;
            return JNum(h["ihpCentre"], out c) && c >= 0 && c <= 1 ? (double?)c : (double?)null;
        }
        /// <summary>
        /// Accepts only JSON float or integer tokens, so numeric strings are rejected; NaN and
        /// infinities are rejected too.
        /// </summary>
        static bool JNum(Newtonsoft.Json.Linq.JToken t, out double v)
        {
            v = 0;
            if (t == null || (t.Type != Newtonsoft.Json.Linq.JTokenType.Float && t.Type != Newtonsoft.Json.Linq.JTokenType.Integer)) return false;
            v = (double)t;
            return !double.IsNaN(v) && !double.IsInfinity(v);
        }
        /// <summary>
        /// All or nothing: returns null for fewer than two nodes, or if any node lacks a numeric
        /// lat or lon.
        /// </summary>
        static List<(double, double)> NodesOf(Newtonsoft.Json.Linq.JObject h)
        {
            var arr = h["nodes"] as Newtonsoft.Json.Linq.JArray;
            if (arr == null || arr.Count < 2) return null;
            var list = new List<(double, double)>(arr.Count);
            foreach (var jn in arr)
            {
                double lat, lon;
                if (!JNum(jn["lat"], out lat) || !JNum(jn["lon"], out lon)) return null;
                list.Add((lat, lon));
            }
            return list;
        }
        public bool SelBarAmberCapable
        {
            get
            {
                // Reads the shared fields into locals once, so a concurrent swap cannot change
                // them midway through the getter.
                var holds = _draftHolds; string id = _selBarId;
                if (holds == null || string.IsNullOrEmpty(id)) return false;
                var h = FindBaseHold(holds, id);
                return h != null && IsAmberCapable(h);
            }
        }
        /// <summary>
        /// Shifts the selected amber bar's centre by one `CENTRE_STEP_M` step in direction `dir`.
        /// It then writes the value back, mirrors it onto the reciprocal and queues the forward id
        /// for a deferred push.
        /// </summary>
        public void NudgeCentre(int dir)
        {
            if (!ContribMode || dir == 0) return;
            var holds = _draftHolds; string id = _selBarId;
            if (holds == null || string.IsNullOrEmpty(id)) return;
            var h = FindBaseHold(holds, id);
            if (h == null || !IsAmberCapable(h)) return;
            var nodes = NodesOf(h);
            double lo, hi, lat0;
            if (nodes == null || !IhpLayout.CentreRange(nodes, out lo, out hi, out lat0)) return;
            // A bar with no stored centre is treated as sitting at the midpoint, 0.5.
            double c = CentreOf(h) ?? 0.5;
            int last = nodes.Count - 1;
            double along = BearingDeg(nodes[0].Item1, nodes[0].Item2, nodes[last].Item1, nodes[last].Item2);
            double face = BarFaceForNode(h, (Newtonsoft.Json.Linq.JArray)h["nodes"], 0);
            // Normalises the bearing first-to-last node minus (face + 90) into [-180, 180) and
            // picks +1 when it lies within 90°. For along 90 and face 0 the difference is 0,
            // giving +1; for along 270 and face 0 it is -180, giving -1. The same key therefore
            // moves the centre the same way relative to the face, whatever order the nodes are in.
            // A NaN face gives +1.
            int sign = Math.Abs(double.IsNaN(face) ? 0 : ((along - (face + 90)) % 360 + 540) % 360 - 180) <= 90 ? 1 : -1;
            // The step is divided by the `lat0` value returned from `CentreRange`, then added to
            // the centre and clamped to [lo, hi].
            double delta = sign * dir * CENTRE_STEP_M / lat0;
            double? v = IhpLayout.CanonCentre(Math.Max(lo, Math.Min(hi, c + delta)));
            string fwdId = (string)h["id"];
            // When `CanonCentre` returns null the key is removed rather than stored.
            if (v != null) h["ihpCentre"] = v.Value; else h.Remove("ihpCentre");
            MirrorBidiCentre(holds, fwdId);
            _draftEditTick = Environment.TickCount;
            // `_nudgeIds` is shared and guarded by `_sigLock`.
            lock (_sigLock) _nudgeIds.Add(fwdId);
            // `_nudgeFirstAt` marks the start of a pending burst, while `_nudgeAt` moves with
            // every press.
            if (!_nudgePend) _nudgeFirstAt = Environment.TickCount;
            _nudgeAt = Environment.TickCount; _nudgePend = true;
        }
        /// <summary>
        /// Despawns every lead whose Rwy is this bar, and the bar's own placements except THL, REL
        /// and FTG ones. It then lays the bar out again from `bars` and rebuilds its leads from a
        /// snapshot of `_srvLead` taken under `_srvLock`.
        /// </summary>
        void RelayBar(string barId, List<SrvBar> bars)   // add/update broadcast: despawn + re-spawn the bar + its lead
        {
            if (string.IsNullOrEmpty(barId)) return;
            // Iterates backwards so `RemoveAt` does not skip the element after each removal.
            for (int i = _placements.Count - 1; i >= 0; i--)
            {
                var pl = _placements[i];
                if ((pl.IsLead && pl.Rwy == barId) || (pl.Id == barId && !pl.IsThl && !pl.IsRel && !pl.IsFtg)) { QueueRemove(pl); _placements.RemoveAt(i); }
            }
            var b = bars.FirstOrDefault(x => x.Id == barId);
            if (b != null) LogDbg("re-laid bar " + barId + ": " + AddBar(b, "raw") + " lights");
            List<SrvLead> curLeads; lock (_srvLock) curLeads = _srvLead;
            if (curLeads != null)
            {
                var rl = curLeads.Where(lead => lead != null && lead.Bar == barId).ToList();
                if (rl.Count > 0) BuildLead(rl);
            }
            // Clearing `_ezKey` makes the next `ExclusionZoneTick` see a changed key and rebuild
            // the zone.
            if (_ezInd.Count > 0) _ezKey = null;   // placements changed: exclusion rectangle re-anchors
        }
        public void TraceKeyUnavailable() { LogErr("Could not register Ctrl+Shift+T; another app may be using it"); }
        public void CentreKeysUnavailable() { LogErr("Ctrl+Alt+arrows taken by another app (Intel graphics?) - the centre nudge is unavailable from the sim; it still works with the DalvaNo window focused"); }

        // per-segment face if the hold carries one per segment, else the hold's single face, else NaN
        static double BarFaceForNode(Newtonsoft.Json.Linq.JObject hold, Newtonsoft.Json.Linq.JArray nodes, int idx)
        {
            var faces = hold["faces"] as Newtonsoft.Json.Linq.JArray;
            // Per-segment faces count only when there is exactly one per segment. The last node
            // maps to the last segment: with 4 nodes and 3 faces, idx 3 uses faces[2] and idx 1
            // uses faces[1]. A non-numeric entry falls back to the single face.
            if (faces != null && faces.Count == nodes.Count - 1 && nodes.Count >= 2)
            {
                int seg = idx < nodes.Count - 1 ? idx : idx - 1;
                if (seg >= 0 && seg < faces.Count
                    && (faces[seg].Type == Newtonsoft.Json.Linq.JTokenType.Float || faces[seg].Type == Newtonsoft.Json.Linq.JTokenType.Integer))
                    return (double)faces[seg];
            }
            var f = hold["face"];
            if (f != null && (f.Type == Newtonsoft.Json.Linq.JTokenType.Float || f.Type == Newtonsoft.Json.Linq.JTokenType.Integer))
                return (double)f;
            return double.NaN;
        }

        // single-flight + collapse: only the newest body is posted, retried on transient failures
        void PushDraftHolds(Newtonsoft.Json.Linq.JArray holds, List<string> bars = null)
        {
            if (string.IsNullOrEmpty(_pairCode) || holds == null) return;
            string code = _pairCode;
            // Deep-clones and serialises the holds before taking the lock, so the caller may keep
            // editing its array.
            var copy = (Newtonsoft.Json.Linq.JArray)holds.DeepClone();
            string body = new Newtonsoft.Json.Linq.JObject { ["holds"] = copy }.ToString(Newtonsoft.Json.Formatting.None);
            lock (_pushLock)
            {
                // Overwrites any body not yet sent, so only the newest is posted; bar ids
                // accumulate in `_pushPend` across calls.
                _pushNextBody = body;
                if (bars != null)
                    foreach (var id in bars) if (!_pushPend.Contains(id)) _pushPend.Add(id);
                // A worker is already running and will pick this body up on its next pass.
                if (_pushBusy) return;
                _pushBusy = true;
            }
            System.Threading.Tasks.Task.Run(async () =>
            {
                while (true)
                {
                    string b;
                    lock (_pushLock)
                    {
                        b = _pushNextBody; _pushNextBody = null;
                        // The exit check and the clearing of `_pushBusy` happen under the same
                        // lock. A caller therefore either sees busy and its body is picked up, or
                        // sees idle and starts a new worker.
                        if (b == null) { _draftEditTick = Environment.TickCount; _pushBusy = false; break; }
                    }
                    int t0 = Environment.TickCount;
                    int kind = -1, http = 0; string err = null; bool newer = false;
                    for (int t = 1; t <= PUSH_TRIES; t++)
                    {
                        kind = -1; http = 0; err = null;
                        try
                        {
                            using (var c = new System.Net.Http.StringContent(b, System.Text.Encoding.UTF8, "application/json"))
                            {
                                var resp = await Http.PostAsync(HOST + "/api/plugin/draft/" + code + "/plugin-holds", c);
                                // Success leaves `kind` at -1, which is reported through `PushOk`.
                                if (resp.IsSuccessStatusCode) break;
                                http = (int)resp.StatusCode;
                            }
                        }
                        catch (Exception ex) { err = ex.Message; }
                        // 0 = transient (retry), 1 = not found, 2 = other rejection
                        kind = err != null ? 0 : http == 404 ? 1 : (http >= 500 || http == 408 || http == 429) ? 0 : 2;
                        // Stops on a non-transient result, the last try or an exhausted time
                        // budget. The uint cast keeps the elapsed time correct when
                        // `Environment.TickCount` wraps.
                        if (kind != 0 || t == PUSH_TRIES || (uint)(Environment.TickCount - t0) >= PUSH_BUDGET_MS) break;
                        // Backoff grows linearly, `PUSH_BACKOFF_MS` × try number.
                        await System.Threading.Tasks.Task.Delay(PUSH_BACKOFF_MS * t);
                        lock (_pushLock) newer = _pushNextBody != null;
                        // A newer body queued during the delay abandons this one without any
                        // report; the outer loop sends the newer body next.
                        if (newer) break;
                    }
                    if (!newer)
                    {
                        // A failure is reported only if the client is still paired with the same
                        // code this push used.
                        if (kind < 0) PushOk();
                        else if (_pairCode == code) PushFailed(kind, http, err);
                    }
                }
            });
        }

        /// <summary>
        /// Selects the bar locally, focuses it, then tells the server about the focus.
        /// </summary>
        public void SelectBarFromGui(string id)
        {
            SelectBarForEdit(id);
            FocusBarById(id);
            PushPluginFocus(id);
        }
        void PushPluginFocus(string id)
        {
            string code = _pairCode;
            if (string.IsNullOrEmpty(code) || string.IsNullOrEmpty(id)) return;
            var body = new Newtonsoft.Json.Linq.JObject { ["id"] = id }.ToString(Newtonsoft.Json.Formatting.None);
            // Fire and forget: any failure of the focus post is ignored.
            System.Threading.Tasks.Task.Run(async () =>
            {
                try { using (var c = new System.Net.Http.StringContent(body, System.Text.Encoding.UTF8, "application/json"))
                        await Http.PostAsync(HOST + "/api/plugin/draft/" + code + "/plugin-focus", c); }
                catch { }
            });
        }
        static string NewPairCode()
        {
            // random nonce from a cryptographic generator, hex-encoded
            var b = new byte[16];
            // Sixteen random bytes become a 32-character lowercase hex string.
            using (var r = System.Security.Cryptography.RandomNumberGenerator.Create()) r.GetBytes(b);
            var sb = new System.Text.StringBuilder(32);
            foreach (var x in b) sb.Append(x.ToString("x2"));
            return sb.ToString();
        }

        void TraceIndicatorTick()
        {
            // a gate collapse while recording stops the session now
            lock (_traceLock) { ExpireTraceGraceLocked(Environment.TickCount); if (!TraceEligible) { if (_traceOn || _traceArm) StopTraceLocked("recording unavailable"); } }
            if (!_traceOn)
            {
                // While not recording, any indicator placements are despawned and dropped from
                // `_placements`.
                if (_trcInd.Count != 0)
                {
                    foreach (var t in _trcInd) { QueueRemove(t); _placements.Remove(t); }
                    _trcInd.Clear();
                }
                return;
            }
            double lat, lon, h, g; bool have;
            lock (_posLock) { lat = _lat; lon = _lon; h = _hdg; g = _groundFt; have = _havePos; }
            if (!have) return;
            // Six indicators, k = 0..5, are created once at the aircraft position; `GeoOffset`
            // below spreads them along the heading by k.
            if (_trcInd.Count == 0)
                for (int k = 0; k <= 5; k++)
                {
                    var t = new Placement { Id = "trcind", Link = "trcind", IsNode = true, Lat = lat, Lon = lon, Hdg = 0 };
                    _placements.Add(t); _trcInd.Add(t);
                }
            int live = 0;
            // Counts placements with a non-zero ObjId, so a newly spawned object changes the count
            // and forces a teleport.
            foreach (var t in _trcInd) if (t.ObjId != 0) live++;
            // Teleports only when position moved by more than 1e-7°, heading by more than 0.25°,
            // ground by more than 0.05, or the live count changed.
            bool nudge = (_trcRefLive != live) || Math.Abs(lat - _trcRefLat) > 1e-7 || Math.Abs(lon - _trcRefLon) > 1e-7
                         || Math.Abs(h - _trcRefHdg) > 0.25 || Math.Abs(g - _trcRefGnd) > 0.05;
            for (int k = 0; k < _trcInd.Count; k++)
            {
                var p = GeoOffset(lat, lon, h, k, 0.0);
                var t = _trcInd[k]; t.Lat = p.Item1; t.Lon = p.Item2;
                if (nudge && t.ObjId != 0 && _sc != null)
                {
                    var td = new TeleportData { lat = p.Item1, lon = p.Item2, alt = g, hdg = h };
                    try { _sc.SetDataOnSimObject(DEF.Teleport, t.ObjId, SIMCONNECT_DATA_SET_FLAG.DEFAULT, td); } catch { }
                }
            }
            // The reference snapshot advances only on ticks that teleported.
            if (nudge) { _trcRefLat = lat; _trcRefLon = lon; _trcRefHdg = h; _trcRefGnd = g; _trcRefLive = live; }
        }

        void PairBeaconTick()
        {
            // Beacons are wanted only in cursor mode, and then only in a taxi session, outside
            // contributor mode, or while REL or lead authoring is active.
            bool want = _cursorMode && (_taxiSession || !ContribMode || RelAuthoring || LeadAuthoring);
            // Also rebuilds when the first beacon has been removed from `_placements` elsewhere.
            if (_colInd.Count > 0 && (!want || !_placements.Contains(_colInd[0])))
            {
                foreach (var t in _colInd) { QueueRemove(t); _placements.Remove(t); }
                _colInd.Clear();
            }
            if (!want) return;
            double lat, lon, h, g; bool have;
            // The local function captures `lat` and `lon` and is called only after they are read
            // below.
            void AddBeacon(Placement pl) { pl.Lat = lat; pl.Lon = lon; _placements.Add(pl); _colInd.Add(pl); }
            lock (_posLock) { lat = _lat; lon = _lon; h = _hdg; g = _groundFt; have = _havePos; }
            if (!have) return;
            if (_colInd.Count > 0 && _colGreen != _taxiSession)   // taxi whitelist flipped: rebuild the colour
            {
                foreach (var t in _colInd) { QueueRemove(t); _placements.Remove(t); }
                _colInd.Clear();
            }
            if (_colInd.Count == 0)
            {
                _colGreen = _taxiSession;
                // Offsets -20..20 except 0, at 5 ft each, give 40 points spanning ±100 ft; a taxi
                // session adds an FTG placement at each point.
                for (int o = -20; o <= 20; o++)
                {
                    if (o == 0) continue;
                    if (_taxiSession) AddBeacon(new Placement { Id = "paircol", Link = "paircol", IsFtg = true, NodeIdx = -1, AlongFt = o * 5 });
                    AddBeacon(new Placement { Id = "paircol", Link = "paircol", IsNode = true, NodeIdx = -1, AlongFt = o * 5 });
                }
                AddBeacon(new Placement { Id = "paircol", Link = "paircol", IsNode = true, NodeIdx = -2, AlongFt = 0 });
                // At ±100 ft, placements with NodeIdx 3, 6, 9 and 12 are stacked; NodeIdx is used
                // as the height in metres at teleport time.
                foreach (int s in new int[] { -100, 100 })
                    for (int t = 3; t <= 12; t += 3)
                        AddBeacon(new Placement { Id = "paircol", Link = "paircol", IsNode = true, NodeIdx = t, AlongFt = s });
            }
            int alive = 0;
            foreach (var c in _colInd) if (c.ObjId != 0) alive++;
            bool changed = (_colRefLive != alive) || Math.Abs(lat - _colRefLat) > 1e-7 || Math.Abs(lon - _colRefLon) > 1e-7
                      || Math.Abs(h - _colRefHdg) > 0.25 || Math.Abs(g - _colRefGnd) > 0.05;
            foreach (var c in _colInd)
            {
                var p = GeoOffset(lat, lon, h, c.AlongFt, 0);
                c.Lat = p.Item1; c.Lon = p.Item2;
                if (changed && c.ObjId != 0 && _sc != null)
                {
                    // A positive NodeIdx on a node placement is a height in metres, divided by
                    // `FT` before being added to ground altitude `g`.
                    double heightM = c.IsNode && c.NodeIdx > 0 ? c.NodeIdx : 0;
                    var td = new TeleportData { lat = p.Item1, lon = p.Item2, alt = g + heightM / FT, hdg = h };
                    try { _sc.SetDataOnSimObject(DEF.Teleport, c.ObjId, SIMCONNECT_DATA_SET_FLAG.DEFAULT, td); } catch { }
                }
            }
            if (changed) { _colRefLat = lat; _colRefLon = lon; _colRefHdg = h; _colRefGnd = g; _colRefLive = alive; }
        }

        void ExclusionZoneTick()
        {
            string key = ExcZoneKey();
            // Edit mode cannot outlive the zone, so it is dropped whenever no key is available.
            if (_exclEdit && key == null) _exclEdit = false;
            if (_ezInd.Count > 0 && (key == null || key != _ezKey || !_placements.Contains(_ezInd[0])))
                ClearExclusionZone();
            if (key == null)
            {
                _ezKey = null;
                // The hint shows only when the zone is on, the client is paired in contributor
                // mode without REL authoring, and no bar is selected.
                _ezInfo = _ezOn && ContribMode && !string.IsNullOrEmpty(_pairCode) && !RelAuthoring
                          && string.IsNullOrEmpty(_selBarId) ? "select a bar to see its exclusion zone" : ""; return;
            }
            // Rebuilds only on a key change; `ClearExclusionZone` resets `_ezKey`, which forces a
            // rebuild.
            if (key == _ezKey) return;
            BuildExclusionZone(key);
        }
        void ClearExclusionZone()
        {
            foreach (var t in _ezInd) { QueueRemove(t); _placements.Remove(t); }
            _ezInd.Clear(); _ezCorners.Clear(); _ezKey = null; _ezInfo = "";
        }

        // centre marker for the selected amber-capable bar, rebuilt whenever its nodes or centre change
        void CentreMarkerTick()
        {
            // The key joins the selected id, the serialised nodes and the centre with \x1f, so
            // changing any of them replaces the marker.
            string key = null; List<(double, double)> nodes = null; double? ihpCentre = null;
            Newtonsoft.Json.Linq.JObject hold = null;
            if (ContribMode && !RelAuthoring && _draftHolds != null && !string.IsNullOrEmpty(_selBarId)
                && (hold = FindBaseHold(_draftHolds, _selBarId)) != null && IsAmberCapable(hold)
                && ((nodes = NodesOf(hold)) != null)) {
                ihpCentre = CentreOf(hold);
                key = _selBarId + "\x1f" + hold["nodes"]?.ToString(Newtonsoft.Json.Formatting.None)
                      + "\x1f" + hold["ihpCentre"]?.ToString(Newtonsoft.Json.Formatting.None);
            }
            if (_ihpMark != null && (key == null || key != _ihpMarkKey || !_placements.Contains(_ihpMark)))
            { QueueRemove(_ihpMark); _placements.Remove(_ihpMark); _ihpMark = null; _ihpMarkKey = null; }
            if (key == null || key == _ihpMarkKey) return;
            // The key is stored before `CentrePoint`, so a layout that fails is not retried until
            // the key changes.
            _ihpMarkKey = key;
            IhpLayout.Pt pt; double centre;
            if (!IhpLayout.CentrePoint(nodes, ihpCentre, out pt, out centre)) return;
            double face = BarFaceForNode(hold, hold["nodes"] as Newtonsoft.Json.Linq.JArray, pt.Seg);
            // Turns the face round and normalises it into [0, 360): face 270 gives 90, face 200
            // gives 20, and face -90 gives 90.
            double hdg = double.IsNaN(face) ? 0 : ((face + 180.0) % 360.0 + 360.0) % 360.0;
            _ihpMark = new Placement { Id = IHPC_ID + (string)hold["id"], Link = "node", IsNode = true,
                                       NodeIdx = -3, Lat = pt.Lat, Lon = pt.Lon, Hdg = hdg };
            _placements.Add(_ihpMark);
        }

        string ExcZoneKey()
        {
            // A null key means no zone: the zone is off, the client is unpaired or not
            // contributing, or REL authoring is active.
            if (!_ezOn || !ContribMode || string.IsNullOrEmpty(_pairCode) || RelAuthoring) return null;
            string rk = _ezRails ? "\x1f" + "rails" : "";
            var holds = _draftHolds; string id = _selBarId;
            if (holds == null || string.IsNullOrEmpty(id)) return null;   // nothing to anchor on
            // The exclusion zone is read from the base hold, so both directions of a bar share one
            // zone while using their own nodes.
            string bid = id.EndsWith("__rev", StringComparison.Ordinal) ? id.Substring(0, id.Length - 5) : id;
            Newtonsoft.Json.Linq.JToken excl = null;   // the base hold's exclusion zone
            foreach (var h in holds) if ((string)h["id"] == bid) { excl = h["excl"]; break; }
            // The key changes when the rails flag, the selected hold's nodes or noStrip, the strip
            // revision or the base exclusion zone changes; an id not present in the holds gives
            // null.
            foreach (var h in holds)
                if ((string)h["id"] == id) return id + rk + "\x1f" + h["nodes"]?.ToString(Newtonsoft.Json.Formatting.None)
                    + "\x1f" + _draftStripsRev + "\x1f" + h["noStrip"]?.ToString(Newtonsoft.Json.Formatting.None) + "\x1f" + excl?.ToString(Newtonsoft.Json.Formatting.None);
            return null;
        }

    }
}
