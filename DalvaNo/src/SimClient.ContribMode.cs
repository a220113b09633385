/*
 * Runs the simulator side of contribution mode: it pairs the sim with a web editor through a
 * random pair code and a separate cursor code, builds the editor URLs, and exchanges state with
 * the server. EnterContribMode, EnterStockContribMode and TaxiEditorUrl set up the codes and
 * FacSend objects. PollDraft applies the editor's draft: mode, exclusion display, strips, holds
 * and focus. CursorPump uploads queued trace segments and the aircraft cursor. ExitContribMode
 * tears it all down. _traceLock guards the trace queue and cursor code, _srvLock the server bars
 * and _sigLock the id sets; hold nudges edit _draftHolds in place and are batched until
 * CommitNudge republishes them.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using Microsoft.FlightSimulator.SimConnect;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Windows.Forms;

namespace DalvaNo
{
    public partial class SimClient
    {
        /// <summary>
        /// Returns the response undisposed, so the caller owns it and must dispose it; the request
        /// content is disposed once the post completes.
        /// </summary>
        private static async Task<HttpResponseMessage> SendEditorPost(string path, string body)
        {
            using (var content = new StringContent(body, System.Text.Encoding.UTF8, "application/json"))
                return await Http.PostAsync(HOST + path, content);
        }
        /// <summary>
        /// Only a 403 whose JSON error field matches this exact text counts as a refused pairing;
        /// other statuses or an unparsable body give false, so ordinary failures keep the pairing.
        /// </summary>
        private static bool PairingRefused(HttpResponseMessage response, string body)
        {
            if (response.StatusCode != System.Net.HttpStatusCode.Forbidden) return false;
            try { return (string)JObject.Parse(body)["error"] == "not paired to an editor"; }
            catch { return false; }
        }
        /// <summary>
        /// Works in three phases: snapshot the trace queue under the lock, upload each segment with
        /// the lock released, then post the cursor and apply the server's answer. The send
        /// parameter defaults to SendEditorPost and can be replaced with another poster.
        /// </summary>
        private async Task CursorPump(JToken cursorWanted, string ficao, string mycs, double lat, double lon,
            Func<string, string, Task<HttpResponseMessage>> send = null)
        {
            send = send ?? SendEditorPost;
            string code, publisher;
            int generation;
            double[][][] segments;
            lock (_traceLock)
            {
                // With an array, pairing is on only if our code is among its entries, each
                // upper-cased before comparing; the generated code is always upper case. A
                // non-array value leaves pairing unchanged.
                if (cursorWanted is JArray)
                    SetCursorPairing(!string.IsNullOrEmpty(_cursorCode) && ((JArray)cursorWanted).Any(
                        x => ((string)x ?? "").ToUpperInvariant() == _cursorCode));
                ExpireTraceGraceLocked(Environment.TickCount);
                if (!TraceEligible && (_traceOn || _traceArm)) StopTraceLocked("recording unavailable");
                if (!TraceUploadEligible) return;
                code = _cursorCode;
                publisher = _cursorPublisher ?? "";
                generation = _traceGeneration;
                // Taking and clearing the queue inside the lock means points added during the
                // uploads go into a fresh queue instead of being sent twice.
                segments = _traceUpload.ToArray();
                _traceUpload.Clear();
            }
            for (int segmentIndex = 0; segmentIndex < segments.Length; segmentIndex++)
            {
                lock (_traceLock)
                {
                    ExpireTraceGraceLocked(Environment.TickCount);
                    // A new trace generation or cursor code since the snapshot means this batch
                    // belongs to an old session, so it is abandoned rather than sent under the new
                    // code.
                    if (generation != _traceGeneration || code != _cursorCode) return;
                    if (!TraceUploadEligible)
                    {
                        // During pairing grace the unsent segments, from segmentIndex on, go back
                        // at the front of the queue so they stay ahead of newer data; otherwise
                        // they are dropped.
                        if (_tracePairGrace) _traceUpload.InsertRange(0,
                            System.Linq.Enumerable.Skip(segments, segmentIndex));
                        return;
                    }
                }
                try
                {
                    var points = new JArray();
                    // A point with four or more values sends its first four, any shorter one only
                    // its first two; e.g. [lat, lon, alt] becomes [lat, lon].
                    foreach (var p in segments[segmentIndex]) points.Add(p.Length >= 4 ? new JArray(p[0], p[1], p[2], p[3]) : new JArray(p[0], p[1]));
                    var cbody = new JObject { ["callsign"] = mycs, ["icao"] = ficao, ["code"] = code, ["platform"] = "msfs", ["publisher"] = publisher, ["pts"] = points };
                    using (var r = await send("/api/ftg/trace", cbody.ToString()))
                    {
                        string body = await r.Content.ReadAsStringAsync();
                        lock (_traceLock)
                        {
                            if (generation != _traceGeneration || code != _cursorCode) return;
                            // A pairing refusal discards the rest of the batch, while any other
                            // failed status or exception is only logged and the next segment is
                            // still tried.
                            if (PairingRefused(r, body)) { RejectCursorPairing(); Log("trace: upload rejected - remaining batch discarded"); return; }
                        }
                        if (!r.IsSuccessStatusCode) Log("trace: upload REFUSED (" + (int)r.StatusCode + ") - " + body.Trim());
                        else LogDbg("trace: segment stored (" + segments[segmentIndex].Length + " pts)");
                    }
                }
                catch (Exception e) { Log("trace: upload failed - " + e.Message); }
            }
            JObject cursorBody;
            lock (_traceLock)
            {
                if (generation != _traceGeneration || code != _cursorCode) return;
                // An armed trace turns on only after a pass that had queued segments, and only if
                // recording is still eligible.
                if (segments.Length > 0 && _traceArm && TraceEligible) { _traceArm = false; _traceOn = true; Log("trace: ON (queued start)"); }
                if (!_cursorMode) return;
                double hdg;
                lock (_posLock) hdg = _hdg;
                // The cursor is identified by the cursor code, not the pilot's callsign.
                cursorBody = new JObject { ["callsign"] = code, ["lat"] = lat, ["lon"] = lon, ["hdg"] = hdg, ["trace"] = _traceOn };
                if (_traceOn && _tracePts.Count >= 2)
                {
                    var pts = new JArray();
                    // Sends at most the newest 1500 points, lat and lon only; with 2000 points
                    // this starts at index 500.
                    for (int i = Math.Max(0, _tracePts.Count - 1500); i < _tracePts.Count; i++) pts.Add(new JArray { _tracePts[i][0], _tracePts[i][1] });
                    cursorBody["pts"] = pts;
                }
            }
            try
            {
                using (var r = await send("/api/ftg/cursor", cursorBody.ToString()))
                {
                    string body = await r.Content.ReadAsStringAsync();
                    lock (_traceLock)
                    {
                        // A missing "wanted" field leaves pairing as is, and only an explicit
                        // false clears it. A goto array with at least two values stores a pending
                        // jump target.
                        if (generation != _traceGeneration || code != _cursorCode) return;
                        if (PairingRefused(r, body)) { RejectCursorPairing(); return; }
                        if (!r.IsSuccessStatusCode) return;
                        var j = JObject.Parse(body);
                        if ((bool?)j["wanted"] == false) { SetCursorPairing(false); return; }
                        var g = j["goto"] as JArray;
                        if (g != null && g.Count >= 2) { _cursorGotoLat = (double)g[0]; _cursorGotoLon = (double)g[1]; _cursorGotoPend = true; }
                    }
                }
            }
            catch { }
        }
        /// <summary>
        /// Network and parse errors are not caught here and reach the caller. Nothing happens until
        /// the editor reports the pair as paired, and "ended" leaves contribution mode.
        /// </summary>
        private async Task PollDraft()
        {
            if (string.IsNullOrEmpty(_pairCode)) return;
            var j = JObject.Parse(await Http.GetStringAsync(HOST + "/api/plugin/draft/" + _pairCode + "?v=" + APP_VERSION));
            if (!((bool?)j["paired"] ?? false)) return;
            if ((bool?)j["ended"] ?? false) { ExitContribMode(); return; }

            PumpFacility(_facDraft);

            // The mode is re-read only when modeSeq changes. Unknown names fall back to "bar".
            // Leaving both rel and lead authoring stops any trace.
            if (j["modeSeq"] != null && j["modeSeq"].Type == JTokenType.Integer)
            {
                int seq = (int)j["modeSeq"];
                if (seq != _authorModeSeq)
                {
                    _authorModeSeq = seq;
                    string want = (string)j["mode"] ?? "bar";
                    string wantMode = want == "rel" || want == "lead" ? want : "bar";
                    if (wantMode != _authorMode)
                    {
                        _authorMode = wantMode; _needRelink = true;
                        if (!RelAuthoring && !LeadAuthoring) StopTraceForMode();
                        Log("authoring mode: " + wantMode.ToUpperInvariant());
                    }
                }
            }

            var exEv = j["exclShow"];
            // For 4000 ms after a local change the editor's flag is ignored. The unsigned
            // subtraction keeps the age right when TickCount wraps from int.MaxValue to negative
            // values.
            if (exEv != null && exEv.Type == JTokenType.Boolean && unchecked((uint)(Environment.TickCount - _ezSetAt)) > 4000)
            {
                bool want = (bool)exEv;
                if (want != _ezOn) Log("exclusion zone: " + (want ? "SHOW" : "HIDE") + " (from the editor)");
                _ezOn = want;
            }

            // Each strip missing a required field is skipped on its own, and seg defaults to 0.
            // When no strips array arrives, the strips and their revision are cleared.
            var strips = j["strips"] as JArray;
            if (strips != null)
            {
                var stripsNew = new List<ExcRect>(strips.Count);
                foreach (var st in strips)
                {
                    try { stripsNew.Add(new ExcRect {
                            Kind = (string)st["kind"], Id = (string)st["id"], Bar = (string)st["bar"],
                            Seg = st["seg"] != null ? (int)st["seg"] : 0,
                            Lat = (double)st["lat"], Lon = (double)st["lon"], Heading = (double)st["heading"],
                            Length = (double)st["length"], Width = (double)st["width"] }); }
                    catch { }
                }
                _draftStrips = stripsNew;
                _draftStripsRev = (string)j["stripsRev"] ?? "";
            }
            else { _draftStrips = null; _draftStripsRev = ""; }

            _draftZones = j["exclZones"] as JArray;
            ApplyServerJson(j, null);

            var fv = j["focus"] as JObject;
            // Acts once per new focus seq. A new target id ends any exclusion edit. The heading
            // comes from the matching bar, else the zone, and an explicit face overrides both.
            if (fv != null && fv["seq"] != null)
            {
                int seq = (int)fv["seq"];
                if (seq != _lastDraftFocusSeq)
                {
                    _lastDraftFocusSeq = seq;
                    string fid = (string)fv["id"];
                    double face = double.NaN;
                    if (!string.IsNullOrEmpty(fid))
                    {
                        if (fid != _selBarId) _exclEdit = false;
                        _selBarId = fid; _selNodeIdx = 0;
                        List<SrvBar> barsFoc;
                        lock (_srvLock) barsFoc = _srvBars;
                        var b = System.Linq.Enumerable.FirstOrDefault(barsFoc, x => x.Id == fid);
                        if (b != null) face = b.Face;
                        else { var zf = ZoneById(fid); if (zf != null) face = ZoneFace(zf); }
                    }
                    // If the explicit face cannot be converted, the heading already found is kept.
                    if (fv["face"] != null && fv["face"].Type != JTokenType.Null) try { face = (double)fv["face"]; } catch { }
                    // Explicit coordinates win; otherwise the bar centre, or failing that the zone
                    // centre, is used, and nothing happens if neither exists.
                    if (fv["lat"] != null && fv["lat"].Type != JTokenType.Null && fv["lon"] != null)
                        RequestFocus((double)fv["lat"], (double)fv["lon"], face);
                    else if (!string.IsNullOrEmpty(fid))
                    {
                        List<SrvBar> barsF; lock (_srvLock) barsF = _srvBars;
                        var b = System.Linq.Enumerable.FirstOrDefault(barsF, x => x.Id == fid);
                        if (b != null) RequestFocus(b.Clat, b.Clon, b.Face);
                        else { var zt = ZoneById(fid); var zc = zt != null ? ZoneCentre(zt) : null; if (zc != null) RequestFocus(zc[0], zc[1], ZoneFace(zt)); }
                    }
                }
            }
        }

        /// <summary>
        /// Encodes each runway as "lat1,lon1,lat2,lon2,width,name", using seven decimals and
        /// invariant culture, joined by ';' and URL-escaped; no runways gives "".
        /// </summary>
        private string RwysParam()
        {
            // Designator 1, 2 and 3 map to L, R and C, anything else to nothing; e.g. numbers 9/27
            // with designators 1/2 give "09L-27R".
            string desig(int d) { switch (d) { case 2: return "R"; case 3: return "C"; case 1: return "L"; default: return ""; } }
            if (_runways.Count == 0) return "";
            var parts = new List<string>();
            foreach (var r in _runways)
            {
                var ends = RunwayEnds(r);
                var e1 = ends.Item1; var e2 = ends.Item2;
                string name = string.Format("{0:00}{1}-{2:00}{3}", r.primaryNumber, desig(r.primaryDesignator),
                    r.secondaryNumber, desig(r.secondaryDesignator));
                parts.Add(e1.Item1.ToString("F7", CultureInfo.InvariantCulture) + "," + e1.Item2.ToString("F7", CultureInfo.InvariantCulture) + "," +
                    e2.Item1.ToString("F7", CultureInfo.InvariantCulture) + "," + e2.Item2.ToString("F7", CultureInfo.InvariantCulture) + "," +
                    r.width.ToString("F1", CultureInfo.InvariantCulture) + "," + name);
            }
            return Uri.EscapeDataString(String.Join(";", parts));
        }

        // Six random unambiguous characters.
        private string NewCursorCode()
        {
            // 32 symbols divide 256 evenly, so each symbol is reached by exactly 8 byte values and
            // the modulo adds no bias.
            const string alpha = "ABCDEFGHJKLMNPQRSTUVWXYZ23456789";
            var sb = new System.Text.StringBuilder();
            using (var rng = System.Security.Cryptography.RandomNumberGenerator.Create())
            {
                var bytes = new byte[6];
                rng.GetBytes(bytes);
                for (int i = 0; i < 6; i++) sb.Append(alpha[bytes[i] % alpha.Length]);
            }
            return sb.ToString();
        }

        /// <summary>
        /// The bool overload can only pick rel or bar, never lead.
        /// </summary>
        public void SetAuthorMode(bool rel) { SetAuthorMode(rel ? "rel" : "bar"); }

        // Tell the open editor (if any) which mode to show. Fire-and-forget;
        // with no pairing, or on any failure, only local state changes.
        public async void SetAuthorMode(string mode)
        {
            // The local mode change happens before any await, so it applies even without pairing.
            // Success sets the seq to -1 so the next PollDraft takes the editor's mode whatever
            // seq it reports.
            string m = mode == "rel" || mode == "lead" ? mode : "bar";
            if (_authorMode == m) return;
            _authorMode = m; _needRelink = true;
            if (m == "bar") StopTraceForMode();
            if (string.IsNullOrEmpty(_pairCode)) return;
            try
            {
                var body = new JObject { ["mode"] = m };
                using (var content = new StringContent(body.ToString(), System.Text.Encoding.UTF8, "application/json"))
                using (var r = await Http.PostAsync(HOST + "/api/plugin/draft/" + _pairCode + "/plugin-mode", content))
                    if (r.IsSuccessStatusCode) _authorModeSeq = -1; // re-read the editor's answer
            }
            catch { }
        }

        /// <summary>
        /// Returns null without an airport. Each call starts a fresh cursor session, replacing the
        /// previous code. Marking it a taxi session keeps it alive through ExitContribMode. The
        /// publisher is the given creator, else SceneryCreator, else "".
        /// </summary>
        public string TaxiEditorUrl(string creator)
        {
            if (string.IsNullOrEmpty(Airport)) return null;
            var url = WEB + "/console/network.html?icao=" + Uri.EscapeDataString(Airport)
                + "&platform=msfs&simlayout=1&publisher=" + Uri.EscapeDataString(creator ?? SceneryCreator ?? "");
            string rw = RwysParam(); if (rw.Length > 0) url += "&rwys=" + rw;
            ClearCursorSession();
            _cursorCode = NewCursorCode(); _cursorPublisher = creator ?? SceneryCreator ?? "";
            _taxiSession = true;
            _facTaxi = new FacSend(_cursorCode, Airport);
            url += "&cursor=" + _cursorCode;
            return url;
        }

        /// <summary>
        /// Returns null when already on or when no creator is found. The creator comes from the
        /// chosen value, then SceneryCreator, then the manifest. The title comes from the chosen
        /// value, then SceneryTitle, then the airport code.
        /// </summary>
        public string EnterContribMode(string chosenTitle = null, string chosenCreator = null)
        {
            if (ContribMode) return null;
            string creator = !string.IsNullOrWhiteSpace(chosenCreator) ? chosenCreator.Trim()
                           : !string.IsNullOrEmpty(SceneryCreator) ? SceneryCreator : _manifestCreator;
            if (string.IsNullOrEmpty(creator))
            {
                LogDbg("contribution: no 3rd-party scenery detected here (Default is the built-in map)");
                return null;
            }
            string title = string.IsNullOrWhiteSpace(chosenTitle)
                ? (string.IsNullOrEmpty(SceneryTitle) ? (Airport ?? "") : SceneryTitle)
                : chosenTitle.Trim();
            // Resetting the last-seen values to -1 or "" makes the first poll and relay of the new
            // draft treat everything as changed.
            _pairCode = NewPairCode();
            _lastDraftFocusSeq = -1; _lastBarCount = -1; _lastHoldsStr = ""; _lastLeadStr = ""; ResetEcho();
            _authorMode = "bar"; _authorModeSeq = 0;
            ContribMode = true;
            var cands = new List<string>();
            // Candidates with both fields empty are skipped and duplicates are dropped
            // case-insensitively; fields are joined with \x1F and records with \x1E.
            foreach (var c in SceneryCandidates) { if (string.IsNullOrEmpty(c[0]) && string.IsNullOrEmpty(c[1])) continue; var rec = c[0] + "\x1F" + c[1]; if (!System.Linq.Enumerable.Any(cands, x => string.Equals(x, rec, StringComparison.OrdinalIgnoreCase))) cands.Add(rec); }
            var url = WEB + "/console/edit.html?pair=" + _pairCode
                + "&msfs=1&simlayout=1"
                + "&title=" + Uri.EscapeDataString(title)
                + "&creator=" + Uri.EscapeDataString(creator)
                + "&icao=" + Uri.EscapeDataString(Airport ?? "")
                + (cands.Count > 0 ? "&cands=" + Uri.EscapeDataString(String.Join("\x1E", cands)) : "");
            ClearCursorSession();
            // Unlike TaxiEditorUrl this is not a taxi session, so exiting clears the cursor code
            // as well.
            _taxiSession = false; _cursorCode = NewCursorCode(); _cursorPublisher = creator; url += "&cursor=" + _cursorCode;
            string rw = RwysParam(); if (rw.Length > 0) url += "&rwys=" + rw;
            _facDraft = new FacSend(_pairCode, Airport);
            Log("contribution mode ON - mapping \"" + title + "\" by " + creator);
            return url;
        }

        /// Stock-facility contribution: the pilot maps the simulator's own
        /// taxi lines. Same draft protocol and cursor as the 3rd-party flow;
        /// the draft is marked stock.
        public string EnterStockContribMode()
        {
            // Needs an airport, since the stock draft is keyed only by ICAO; the publisher stays
            // empty.
            if (ContribMode) return null;
            if (string.IsNullOrEmpty(Airport)) return null;
            _pairCode = NewPairCode();
            _lastDraftFocusSeq = -1; _lastBarCount = -1; _lastHoldsStr = ""; _lastLeadStr = ""; ResetEcho();
            _authorMode = "bar"; _authorModeSeq = 0;
            ContribMode = true;
            var url = WEB + "/console/edit.html?pair=" + _pairCode
                + "&msfs=1&stock=1&simlayout=1"
                + "&icao=" + Uri.EscapeDataString(Airport);
            ClearCursorSession();
            _taxiSession = false; _cursorCode = NewCursorCode(); _cursorPublisher = ""; url += "&cursor=" + _cursorCode;
            string rw = RwysParam(); if (rw.Length > 0) url += "&rwys=" + rw;
            _facDraft = new FacSend(_pairCode, Airport);
            Log("contribution mode ON - mapping MSFS · Stock for " + Airport);
            return url;
        }

        /// <summary>
        /// Clears draft, selection, nudge, strip and exclusion state. It keeps a taxi session's
        /// cursor and sends FreezeAlt with 0 to give altitude control back, ignoring any failure.
        /// </summary>
        public void ExitContribMode()
        {
            if (!ContribMode) return;
            ContribMode = false; _pairCode = null;
            _lastBarCount = -1; _lastHoldsStr = ""; _lastLeadStr = ""; ResetEcho();
            _facDraft = null; _draftHolds = null; _selBarId = null; _selNodeIdx = 0; _nudgePend = false;
            _draftStrips = null; _draftStripsRev = ""; _stripsWarned = false; _draftZones = null;
            lock (_sigLock) { _relayIds.Clear(); _lastBarSig.Clear(); _lastLeadSig.Clear(); }
            _exclEdit = false; _ezRails = false; _ezOn = false;
            if (!_taxiSession) ClearCursorSession();
            try {
                // Return control to the sim.
                UnpinUser();
                _sc?.TransmitClientEvent(SimConnect.SIMCONNECT_OBJECT_ID_USER, EVT.FreezeAlt, 0,
                    (GRP)SimConnect.SIMCONNECT_GROUP_PRIORITY_HIGHEST,
                    SIMCONNECT_EVENT_FLAG.GROUPID_IS_PRIORITY);
            } catch { }
            // New collections are assigned rather than existing ones cleared, so snapshots other
            // code copied out under _srvLock stay unchanged.
            lock (_srvLock) { _srvBars = new List<SrvBar>(); _status = new Dictionary<string, bool>(); _ihp = new Dictionary<string, bool>(); _ihpOff = new HashSet<string>(StringComparer.Ordinal); _inop = new HashSet<string>(); }
            ResetBodyGates();
            _needRelink = true;
            Log("contribution mode OFF - back to live");
        }

        /// <summary>
        /// Only stores the target and raises _focusPending; NaN is the default face when no heading
        /// is known.
        /// </summary>
        public void RequestFocus(double lat, double lon, double face = double.NaN)
        { _focusLat = lat; _focusLon = lon; _focusHdg = face; _focusPending = true; }

        public void FocusBarById(string id)
        {
            List<SrvBar> bars; lock (_srvLock) bars = _srvBars;
            var b = System.Linq.Enumerable.FirstOrDefault(bars, x => x.Id == id);
            if (b != null) RequestFocus(b.Clat, b.Clon, b.Face);
        }

        public string SelBarId { get { return _selBarId; } }
        /// <summary>
        /// Looks up the selected hold's name in the draft by id, giving null when there is no
        /// draft, no selection or no match.
        /// </summary>
        public string SelBarName
        {
            get
            {
                var holds = _draftHolds;
                if (holds == null || _selBarId == null) return null;
                foreach (JToken h in holds)
                    if ((string)h["id"] == _selBarId) return (string)h["name"];
                return null;
            }
        }
        public int SelNodeIdx { get { return _selNodeIdx; } }
        /// <summary>
        /// Counts the nodes of the selected hold, giving 0 when it is missing or has no nodes
        /// array.
        /// </summary>
        public int SelNodeCount
        {
            get
            {
                var holds = _draftHolds;
                if (holds == null || _selBarId == null) return 0;
                foreach (JToken h in holds)
                    if ((string)h["id"] == _selBarId && h["nodes"] is JArray n) return n.Count;
                return 0;
            }
        }

        public void SelectBarForEdit(string id)
        {
            // A different hold ends any exclusion edit.
            if (id != _selBarId) _exclEdit = false;
            _selBarId = id; _selNodeIdx = 0;
        }

        public void CycleSelNode()
        {
            int n = SelNodeCount;
            // Wraps around: with three nodes the index goes 0, 1, 2, 0.
            if (n > 0) _selNodeIdx = (_selNodeIdx + 1) % n;
        }

        /// <summary>
        /// Moves the selected node in place inside _draftHolds. The offsets in metres are rotated
        /// by the stop face: with face 0, along 2 and across 0 give north 0 and east 2.
        /// </summary>
        public void NudgeSel(double along, double across)
        {
            if (!ContribMode) return;
            var holds = _draftHolds;
            if (holds == null || _selBarId == null) return;
            JObject hold = null;
            foreach (JToken h in holds)
                if ((string)h["id"] == _selBarId) { hold = (JObject)h; break; }
            if (hold == null || !(hold["nodes"] is JArray nodes) || _selNodeIdx >= nodes.Count) return;
            // along = +fwd/-back, across = +right/-left, relative to the hold's stop face.
            double fa = BarFaceForNode(hold, nodes, _selNodeIdx);
            if (double.IsNaN(fa)) return;
            double ar = fa * Math.PI / 180.0;
            double cosFace = Math.Cos(ar), sinFace = Math.Sin(ar);
            double northM = across * cosFace - along * sinFace, eastM = across * sinFace + along * cosFace;
            var node = (JObject)nodes[_selNodeIdx];
            double plat = (double)node["lat"], plon = (double)node["lon"];
            // A degree of longitude shrinks with cos(latitude); the fallback to 1 avoids dividing
            // by zero there.
            double mdlon = M_PER_DEG_LAT * Math.Cos(plat * Math.PI / 180.0);
            node["lat"] = plat + northM / M_PER_DEG_LAT;
            node["lon"] = plon + eastM / (mdlon != 0 ? mdlon : 1.0);
            _draftEditTick = Environment.TickCount;
            lock (_sigLock) _nudgeIds.Add(_selBarId);
            // A burst of nudges keeps its first and latest times, and the ids are collected for
            // CommitNudge.
            if (!_nudgePend) _nudgeFirstAt = Environment.TickCount;
            _nudgeAt = Environment.TickCount;
            _nudgePend = true;
        }

        /// <summary>
        /// Clears the pending flag first. Outside contribution mode, or without a draft, the queued
        /// ids are simply dropped.
        /// </summary>
        private void CommitNudge()
        {
            _nudgePend = false;
            var holds = _draftHolds;
            if (!ContribMode || holds == null) { lock (_sigLock) _nudgeIds.Clear(); return; }
            List<string> moved;
            lock (_sigLock) { moved = new List<string>(_nudgeIds); _nudgeIds.Clear(); }
            // Iterates a copy because MirrorBidiNodes receives the moved list itself and may
            // change it.
            foreach (string mid in new List<string>(moved)) MirrorBidiNodes(holds, mid, moved);
            // Refresh the stop lights from the nudged geometry right away.
            foreach (string mid in moved) RelayIhpLights(holds, mid);
            _localHoldsStr = BarsOnlyStr(holds);
            var local = ParseHolds(holds);
            // The rebuilt bars replace _srvBars under the lock before each moved bar is relayed.
            // An empty batch asks for a relink instead.
            lock (_srvLock) _srvBars = local;
            if (moved.Count == 0) _needRelink = true;
            foreach (string mid in moved) RelayBar(mid, local);
            ArmEcho(holds);
            var bl = BarLabels(holds, moved);
            lock (_sigLock) { _echoIds.Clear(); _echoIds.AddRange(moved); foreach (string b in bl) if (!_armedBars.Contains(b)) _armedBars.Add(b); }
            // The nudged bars lose their back-side notes before the note text is rebuilt and the
            // holds are pushed.
            lock (_noteLock) { if (_backBad.Count > 0) { foreach (string b in bl) _backBad.Remove(b); BackNoteText(); } }
            PushDraftHolds(holds, bl);
        }
    }
}
