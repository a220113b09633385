/*
 * Applies one server snapshot of an airport's stop-bar state to the client. It drops payloads from
 * an older connection generation, and in contributor mode it matches the incoming holds against
 * signatures of this client's own pending edits to decide whether to adopt them. Every section is
 * parsed into fresh local collections, which are published together under _srvLock. Compact JSON
 * strings of the holds, the geometry and the lead lines are then compared with the ones last seen,
 * which leads to doing nothing, flagging a full relink through _needRelink, or queueing only the
 * changed bar ids in _relayIds. _sigLock guards the edit signatures and the per-bar and per-lead
 * signature maps.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Runtime.InteropServices;
using Microsoft.FlightSimulator.SimConnect;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace DalvaNo
{
    public partial class SimClient
    {
        /// <summary>
        /// Takes one decoded server payload; connectionGeneration, when given, ties it to the
        /// connection that fetched it. The method returns without touching state for a stale
        /// generation, an empty icao or an active editing lock.
        /// </summary>
        private void ApplyServerJson(JObject d, int? connectionGeneration = null)
        {
            // This early check avoids parsing a payload from an older connection; it is repeated
            // under _srvLock before publishing because the generation can change while parsing
            // runs.
            if (connectionGeneration.HasValue && connectionGeneration.Value != _connectionGeneration)
                return;

            var icao = (string)d["icao"];
            // A payload without an airport code is ignored entirely, so the previous state stays
            // in place.
            if (string.IsNullOrEmpty(icao)) return;

            // EDITING LOCK: no re-bake while a push runs or a local edit is under 2.5s old
            if (ContribMode && (_pushBusy || (uint)(Environment.TickCount - _draftEditTick) < 2500u))
                return;

            // holds is null when the key is missing or is not an array, and it is passed on as-is
            // to HoldsSig and ParseHolds.
            var holds = d["holds"] as JArray;
            // echo means the server shows the newest armed edit, quiet means it shows an earlier
            // armed edit while newer ones are pending, and selfCancel means the armed edits timed
            // out.
            bool echo = false, quiet = false, selfCancel = false;
            List<string> serverWon = null;
            if (ContribMode)
            {
                // curSig is matched against _ownSigs, the signatures of edits this client armed,
                // with the newest last.
                var curSig = HoldsSig(holds);
                lock (_sigLock)
                {
                    // An edit armed 10000 ms ago or more whose echo is not the server's signature is
                    // given up: only the bars we armed are handed back to the server's copy. A late
                    // echo of the last armed edit is still confirmed below.
                    if (_ownSigs.Count > 0 && (uint)(Environment.TickCount - _selfArmAt) >= SELF_ARM_MS
                        && curSig != _ownSigs[_ownSigs.Count - 1])
                    {
                        // NO ECHO inside the window: the server's current holds win
                        serverWon = new List<string>(_armedBars); // drafts snap back: only those bars
                        // After this clear _ownSigs is empty, so the next branch records curSig as
                        // the seen server signature.
                        _ownSigs.Clear(); _armedBars.Clear(); selfCancel = true;
                    }
                    // With no pending edits the server signature is simply recorded as seen.
                    if (_ownSigs.Count == 0) { _srvSigSeen = curSig; }
                    else if (curSig == _ownSigs[_ownSigs.Count - 1])
                    {
                        _ownSigs.Clear(); _armedBars.Clear(); _srvSigSeen = curSig;
                        echo = true;   // the LAST armed edit confirmed
                    }
                    else if (_ownSigs.Contains(curSig))
                        quiet = true;  // an EARLIER edit confirmed, newer ones still pending
                    else
                    {
                        _ownSigs.Clear(); _armedBars.Clear(); _srvSigSeen = curSig; // another editor's commit: server wins
                    }
                }
                // The log call and ServerWon run after _sigLock is released.
                if (selfCancel)
                    LogErr("in-sim edit not confirmed by the server in 10000 ms - its copy wins (nudge again if a bar jumped back)");
                if (serverWon != null) ServerWon(serverWon);
                // quiet only matters once drafts exist; without _draftHolds there is nothing to
                // keep, so the payload is adopted normally.
                if (quiet && _draftHolds == null) quiet = false; // no drafts yet
                if (echo) _reaimPend = true;
            }
            List<SrvBar> bars;
            if (quiet)
            {
                // an editor's OWN build, confirmed on an earlier poll while a later edit
                // is still in flight: re-adopting it would undo that in-flight edit
                lock (_srvLock) { bars = _srvBars; }
            }
            else
            {
                // Outside the quiet case the server holds are always parsed fresh.
                bars = ParseHolds(holds);
                if (ContribMode)
                {
                    // draft zones the server doesn't hold yet are appended to its holds
                    var merged = holds?.DeepClone() as JArray;
                    // Reading the field once into a local gives the loop a single reference for
                    // its whole run.
                    var draftZ = _draftZones;
                    if (merged != null && draftZ != null)
                        foreach (var z in draftZ)
                        {
                            var zid = (string)z["id"];
                            if (string.IsNullOrEmpty(zid)) continue;
                            bool seen = false;
                            // Linear scan by id for each draft zone. Example: server holds A and B
                            // with drafts B and C give merged A, B, C, keeping the server's copy
                            // of B.
                            foreach (JToken tk in merged)
                                if ((string)tk["id"] == zid) { seen = true; break; }
                            if (!seen) merged.Add(z.DeepClone());
                        }
                    // When holds is null, merged is null too, so the drafts are cleared.
                    _draftHolds = merged;
                }
            }
            // A selected bar deleted on another machine must drop out of the editor, not sit there
            if (ContribMode && _selBarId != null)
            {
                JToken found = null;
                if (_draftHolds != null)
                    foreach (var h in _draftHolds) { if ((string)h["id"] == _selBarId) { found = h; break; } }
                // When the selected bar is no longer among the drafts, the selection resets to no
                // bar and node 0.
                if (found == null) { _selBarId = null; _selNodeIdx = 0; }
                else
                {
                    var nd = found["nodes"] as JArray;
                    // Clamps the node index. Example: index 5 with 3 nodes becomes 2; with 0 nodes
                    // it becomes 0.
                    if (nd != null && _selNodeIdx >= nd.Count) _selNodeIdx = nd.Count > 0 ? nd.Count - 1 : 0;
                }
            }

            var status = new Dictionary<string, bool>();
            var st = d["status"] as JObject;
            // Each value is cast to bool without a catch, so a non-boolean value throws out of the
            // method before anything is published.
            if (st != null) foreach (var p in st.Properties()) status[p.Name] = (bool)p.Value;

            var ihp = new Dictionary<string, bool>();
            var ihpObj = d["ihp"] as JObject;
            if (ihpObj != null) foreach (var p in ihpObj.Properties()) ihp[p.Name] = (bool)p.Value;

            var inop = new HashSet<string>();
            var io = d["inop"] as JArray;
            // Null and empty ids are skipped, and duplicates collapse in the set.
            if (io != null) foreach (var t in io) { var h = (string)t; if (!string.IsNullOrEmpty(h)) inop.Add(h); }

            string controllers = "";
            var co = d["controllers"];
            // An array is joined with ", ", for example ["A","B"] gives "A, B"; a single string is
            // taken as-is; null or a missing key leaves "".
            if (co is JArray ca) controllers = string.Join(", ", ca.Select(x => (string)x));
            else if (co != null && co.Type != JTokenType.Null) controllers = (string)co;

            var thl = new List<SrvThl>();
            var thlArr = d["thl"] as JArray;
            if (thlArr != null) foreach (var th in thlArr)
            {
                var id = (string)th["id"]; var thr = th["thr"];
                // Threshold entries without an id or a thr object are skipped; a missing hdg
                // defaults to 0.
                if (!string.IsNullOrEmpty(id) && thr != null && thr.Type != JTokenType.Null)
                    thl.Add(new SrvThl { Id = id, Lat = (double)thr["lat"], Lon = (double)thr["lon"],
                                          Hdg = (double?)th["hdg"] ?? 0 });
            }

            var thlLen = new Dictionary<string, int>();
            var tl = d["thlLen"] as JObject;
            // Values that do not convert to int are silently dropped.
            if (tl != null) foreach (var p in tl.Properties()) { try { thlLen[p.Name] = (int)p.Value; } catch { } }

            var leads = new List<SrvLead>();
            // Local function shared by leadOn and leadOut; outbound marks which list each lead
            // came from.
            void ReadLead(string key, bool outbound)
            {
                var la = d[key] as JArray; if (la == null) return;
                foreach (var item in la)
                {
                    var id = (string)item["id"]; if (string.IsNullOrEmpty(id)) continue;
                    var lightArr = item["lights"] as JArray; if (lightArr == null || lightArr.Count < 2) continue;
                    var pts = new List<(double, double, double, bool)>();
                    foreach (var p in lightArr)
                    {
                        try
                        {
                            // Accepts two point shapes. A [lat, lon] array gets heading 0 and flag
                            // false. An object takes hdg when present and sets the flag only then.
                            // Points that fail to convert are skipped.
                            if (p is JArray pa && pa.Count >= 2)
                                pts.Add(((double)pa[0], (double)pa[1], 0.0, false));
                            else if (p is JObject pj && pj["lat"] != null && pj["lon"] != null)
                                pts.Add(((double)pj["lat"], (double)pj["lon"],
                                          (pj["hdg"] != null ? (double)pj["hdg"] : 0.0), pj["hdg"] != null));
                        }
                        catch { }
                    }
                    double face = 0; bool uni = false;
                    try { if (item["face"] != null && item["face"].Type != JTokenType.Null) face = (double)item["face"]; } catch { }
                    try { uni = item["uni"] != null && item["uni"].Type == JTokenType.Boolean && (bool)item["uni"]; } catch { }
                    // A lead needs two usable points even when its array had two or more entries.
                    // An lt of "ga" sets AmberAlt, and a missing lt counts as "g".
                    if (pts.Count >= 2) leads.Add(new SrvLead { Id = id, Bar = (string)item["bar"] ?? "", Lights = pts, Out = outbound,
                        AmberAlt = (((string)item["lt"]) ?? "g") == "ga", Face = face, Uni = uni });
                }
            }
            ReadLead("leadOn", false);
            ReadLead("leadOut", true);

            var leadCut = new Dictionary<string, int>();
            var lc = d["leadCut"] as JObject;
            if (lc != null) foreach (var p in lc.Properties())
                { try { int v = (int)p.Value; if (v > 0) leadCut[p.Name] = v; } catch { } } // 0 = unclipped - no entry

            // lead-on per-side count overrides
            var leadPlan = new Dictionary<string, int>();
            var leadPlanOff = new Dictionary<string, int>();
            var leadMaxN = new Dictionary<string, int>();
            var leadExcl = new HashSet<string>();
            // Records whether the key is present and non-null even when it is not an array, so an
            // explicit empty list can be told apart from an absent one.
            bool haveLeadPlanKey = d["leadPlan"] != null && !(d["leadPlan"].Type == JTokenType.Null);
            var lpl = d["leadPlan"] as JArray;
            if (lpl != null) foreach (var item in lpl)
            {
                string planId = null;
                try {
                    planId = (string)item["id"]; if (string.IsNullOrEmpty(planId)) continue;
                    bool isStatic = (((string)item["mode"]) ?? "sw") == "st";
                    // Any mode other than "st" stores -1; "st" stores staticN, or 0 without it.
                    // Example: {"id":"L1","mode":"st","staticN":3} gives 3, and {"id":"L2"} gives
                    // -1.
                    leadPlan[planId] = isStatic ? (item["staticN"] != null ? (int)item["staticN"] : 0) : -1;
                    if (item["maxN"] != null && item["maxN"].Type != JTokenType.Null) leadMaxN[planId] = (int)item["maxN"];
                    if (item["excl"] != null && item["excl"].Type == JTokenType.Boolean && (bool)item["excl"]) leadExcl.Add(planId);
                } catch { if (!string.IsNullOrEmpty(planId)) leadPlan[planId] = -1; }
            }
            var lpo = d["leadPlanOff"] as JArray;
            if (lpo != null) foreach (var item in lpo)
            {
                try {
                    var oid = (string)item["id"]; if (string.IsNullOrEmpty(oid)) continue;
                    bool isStatic = (((string)item["mode"]) ?? "sw") == "st";
                    // Same encoding as leadPlan but without maxN or excl, and a failed entry is
                    // dropped rather than defaulted.
                    leadPlanOff[oid] = isStatic ? (item["staticN"] != null ? (int)item["staticN"] : 0) : -1;
                } catch { }
            }

            var rel = new List<SrvRel>();
            var rl = d["rel"] as JArray;
            if (rl != null) foreach (var item in rl)
            {
                var id = (string)item["id"]; if (string.IsNullOrEmpty(id)) continue;
                var lightArr = item["lights"] as JArray; if (lightArr == null || lightArr.Count < 2) continue;
                // face is the heading given to object points that lack their own hdg.
                double face = (item["face"] != null && item["face"].Type != JTokenType.Null) ? (double)item["face"] : 0;
                var pts = new List<(double, double, double, bool)>();
                foreach (var p in lightArr)
                {
                    try
                    {
                        // Unlike leads, object points here always set the flag true and take face
                        // when hdg is missing, while array points still get heading 0 and flag
                        // false.
                        if (p is JArray pa && pa.Count >= 2)
                            pts.Add(((double)pa[0], (double)pa[1], 0.0, false));
                        else if (p is JObject pj && pj["lat"] != null && pj["lon"] != null)
                            pts.Add(((double)pj["lat"], (double)pj["lon"],
                                      (pj["hdg"] != null ? (double)pj["hdg"] : face), true));
                    }
                    catch { }
                }
                if (pts.Count < 2) continue;
                // rwyIdx is only accepted as a JSON integer; anything else gives -1.
                int rwyIdx = (item["rwyIdx"] != null && item["rwyIdx"].Type == JTokenType.Integer) ? (int)item["rwyIdx"] : -1;
                rel.Add(new SrvRel { Id = id, Rwy = (string)item["rwy"] ?? "",
                                     Right = (((string)item["side"]) ?? "") == "right", Face = face, RwyIdx = rwyIdx, Lights = pts });
            }


            var relAnchors = new List<SrvAnchor>();
            var ra = d["relAnchors"] as JArray;
            if (ra != null) foreach (var item in ra)
            {
                var id = (string)item["id"]; if (string.IsNullOrEmpty(id)) continue;
                var ns = item["nodes"] as JArray;
                if (ns == null || ns.Count < 2) continue;
                var pts = new List<(double, double)>();
                foreach (var n in ns)
                    try { var nj = n as JObject; if (nj != null && nj["lat"] != null && nj["lon"] != null) pts.Add(((double)nj["lat"], (double)nj["lon"])); } catch { }
                // An anchor is kept only with at least two nodes that converted.
                if (pts.Count >= 2) relAnchors.Add(new SrvAnchor { Id = id, Nodes = pts });
            }

            var unmanaged = new HashSet<string>(StringComparer.Ordinal);
            // Tells an absent key apart from an empty array; non-string items are ignored.
            bool haveUnmanagedKey = d["unmanaged"] is JArray;
            if (haveUnmanagedKey)
                foreach (var item in (JArray)d["unmanaged"])
                    if (item.Type == JTokenType.String) unmanaged.Add((string)item);
            // Computed before the lock from the local bars and inop set.
            var ihpOff = IhpOffline(bars, inop);

            lock (_srvLock)
            {
                // Re-checked under the lock so that a reconnect during parsing cannot be
                // overwritten by this older payload.
                if (connectionGeneration.HasValue && connectionGeneration.Value != _connectionGeneration)
                    return;

                // All fields are assigned inside one lock, so readers that take _srvLock see a
                // consistent snapshot.
                _srvBars = bars; _srvThl = thl; _srvRel = rel; _srvLead = leads; _srvAnchors = relAnchors;
                _status = status; _ihp = ihp; _ihpOff = ihpOff; _thlLen = thlLen; _leadCut = leadCut;
                _leadPlan = leadPlan; _leadPlanOff = leadPlanOff; _leadMax = leadMaxN; _leadExcl = leadExcl; _haveLeadPlanKey = haveLeadPlanKey; _inop = inop; _icao = icao;
                _controllers = controllers ?? ""; _unmanaged = unmanaged; _haveUnmanagedKey = haveUnmanagedKey;
                // True when any bar has a Type other than "bar".
                _haveIhpBars = bars.Any(b => b.Type != "bar");
            }
            // The service's vertical offset is taken when it changes; the Alignment slider writes
            // the same raw value through SetOffY.
            if (JNum(d["offset"], out double offv) && offv != _srvOffY) { _srvOffY = offv; SetOffY(offv); }

            int count = 0;
            // Ids ending in "__rev" are not counted, but bars with a null id are; the log line is
            // written only when the count changes.
            foreach (var bnd in bars) if (bnd.Id == null || !bnd.Id.EndsWith("__rev", StringComparison.Ordinal)) count++;
            if (count != _lastBarCount)
            {
                _lastBarCount = count;
                Log(icao + ": " + count + " stop bars" + (ContribMode ? " (draft)" : ""));
            }

            // In the quiet case the local holds string stands in for the server's, so the
            // confirmed earlier build is not seen as a change.
            var holdsStr = quiet ? _localHoldsStr : d["holds"]?.ToString(Formatting.None) ?? "";
            // Sections are joined with the unit separator; a missing section adds nothing to the
            // concatenation.
            var geoStr = d["thl"]?.ToString(Formatting.None) + "\u001F" + d["rel"]?.ToString(Formatting.None) + "\u001F" + d["relAnchors"]?.ToString(Formatting.None);
            var leadStr = d["leadOn"]?.ToString(Formatting.None) + "\u001F" + d["leadOut"]?.ToString(Formatting.None);
            if (holdsStr != _lastHoldsStr || geoStr != _lastGeoStr || leadStr != _lastLeadStr)
            {
                // True for a confirmed own edit where only the holds changed, with geometry and
                // leads the same as last time.
                bool echoGeoOnly = (echo || quiet) && geoStr == _lastGeoStr && leadStr == _lastLeadStr;
                // This flag is true when thl, rel or relAnchors changed; any such change
                // forces a full relink.
                bool geoChanged = geoStr != _lastGeoStr;
                // The last-seen strings are updated before the early returns below, so the same
                // payload is not processed again.
                _lastHoldsStr = holdsStr; _lastGeoStr = geoStr; _lastLeadStr = leadStr;

                // Per-bar diff: a bar is 'changed' if its record differs from what we
                // last pushed; removed bars count as changed.
                var curBarSig = new Dictionary<string, string>();
                // Per-bar compact JSON keyed by id, taken from the server holds even in the quiet
                // case.
                if (holds != null) foreach (var bt in holds) { var barId = (string)bt["id"]; if (!string.IsNullOrEmpty(barId)) curBarSig[barId] = bt.ToString(Formatting.None); }
                var curLLSig = new Dictionary<string, string>();
                foreach (var leadKey in new[] { "leadOn", "leadOut" })
                {
                    var lla = d[leadKey] as JArray; if (lla == null) continue;
                    foreach (var ls in lla)
                    {
                        var lsid = (string)ls["id"]; if (string.IsNullOrEmpty(lsid)) continue;
                        // The signature is prefixed with the bar id so AddLeadBar can recover the
                        // owning bar; for example "B7" followed by the separator and the JSON
                        // yields B7.
                        curLLSig[lsid] = (string)ls["bar"] + "\u001F" + ls.ToString(Formatting.None);
                    }
                }
                var leadBars = new List<string>(); // bars whose painted lead line changed
                void AddLeadBar(string sig)
                {
                    var leadBar = sig.Split(new[] { '\x1F' })[0];
                    if (!string.IsNullOrEmpty(leadBar) && !leadBars.Contains(leadBar)) leadBars.Add(leadBar);
                }
                lock (_sigLock)
                {
                    foreach (var kv in curLLSig)
                    {
                        // New or changed lead lines mark their bar.
                        if (!_lastLeadSig.TryGetValue(kv.Key, out var prevLL) || prevLL != kv.Value) AddLeadBar(kv.Value);
                    }
                    // Lead lines that disappeared mark the bar from their last signature.
                    foreach (var kv in _lastLeadSig) { if (!curLLSig.ContainsKey(kv.Key)) AddLeadBar(kv.Value); }
                    // Lead signatures are replaced even when one of the returns below is taken.
                    _lastLeadSig.Clear(); foreach (var kv in curLLSig) _lastLeadSig[kv.Key] = kv.Value;
                }
                // Returning here, or on a geometry change, leaves _lastBarSig as it was, so the
                // next per-bar diff compares against the older signatures.
                if (echoGeoOnly)
                {
                    LogDbg("echo: own committed geometry - no relink");
                    return;
                }
                if (geoChanged)
                {
                    // A geometry change skips the per-bar diff because the whole field is
                    // relinked.
                    _needRelink = true;
                    return;
                }
                {
                var changedBars = new List<string>();
                lock (_sigLock)
                {
                    foreach (var kv in curBarSig)
                    {
                        string prev;
                        if (!_lastBarSig.TryGetValue(kv.Key, out prev) || prev != kv.Value) changedBars.Add(kv.Key);
                    }
                    foreach (var kv in _lastBarSig)
                        if (!curBarSig.ContainsKey(kv.Key)) changedBars.Add(kv.Key); // removed bar: signature vs nothing

                    _lastBarSig.Clear();
                    foreach (var kv in curBarSig) _lastBarSig[kv.Key] = kv.Value;
                }

                foreach (var lb in leadBars) if (!changedBars.Contains(lb)) changedBars.Add(lb);
                // A full relink replaces the partial re-lay when nothing per-bar differs, when
                // more bars changed than RELAY_MAX, or when the count of changed bars equals the
                // count of bars held. Example: 4 bars held with 4 changed gives a relink. Removed
                // and lead bars also add to changedBars.
                if (changedBars.Count == 0 || changedBars.Count > RELAY_MAX || curBarSig.Count == changedBars.Count)
                {
                    _needRelink = true; // too wide to diff safely
                    return;
                }
                // Queues the changed ids without adding duplicates.
                lock (_sigLock) { foreach (var cb in changedBars) if (!_relayIds.Contains(cb)) _relayIds.Add(cb); }
                LogDbg("draft: " + changedBars.Count + " bar(s) changed - re-laying those, not the field");
                }
            }
        }

    }
}
