/*
 * Runs the client's background polling cycle against the server until `_running` is cleared. Each
 * pass does the following in order. It copies the aircraft position under `_posLock`. It may send
 * a throttled beacon and refresh auto-calibration. It then takes one of three branches: builder
 * mode (draft plus cursor), connected and below the AGL limit (scenery resolution followed by the
 * FTG poll), or an idle health ping. It ends with a health check and a cadence delay. Data meant
 * for rendering (paths, lit ids, network segments, drafts) is swapped under `_srvLock`. The
 * published network fetch runs in a background task, guarded by `_ftgNetBusy` and a generation
 * counter so a stale result is not adopted under the wrong key.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Net.WebSockets;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media.Effects;
using Microsoft.FlightSimulator.SimConnect;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace DalvaNo
{
    public partial class SimClient
    {
        /// <summary>
        /// Every step inside a pass is awaited in sequence, so a slow server stretches the whole
        /// cycle instead of overlapping passes. Only the published network fetch runs detached
        /// through `Task.Run`. Exceptions from the main body end at the outer catch, so the loop
        /// keeps running.
        /// </summary>
        private async Task PollLoop()
        {
            // `_running` is checked only at the top of a pass, so a pass already under way
            // finishes, including its final delay.
            while (_running)
            {
                double gMsl;
                double lat, lon, agl;
                bool have;
                // All five position fields are read in one lock so they come from the same sample.
                // Later steps use these locals, although some blocks read `_aglM` or `_lat` again.
                lock (_posLock) { lat = _lat; lon = _lon; agl = _aglM; gMsl = _groundFt; have = _havePos; }
                // One idle definition for poll and watchdog -- see ServerHealthTiming.IsIdle.
                bool idle = ServerHealthTiming.IsIdle(ContribMode, Connected, have, agl, AGL_LIMIT_M);
                // VAT multi-sim beacon: at most one call per 20s; a failure
                // retries after 5s.
                if (_vatConnected && !string.IsNullOrEmpty(_vatCallsign) && Environment.TickCount - _lastBeacon > 20000)
                {
                    // The timestamp is taken before the POST, so a slow or throwing request cannot
                    // cause a second beacon on the next pass.
                    _lastBeacon = Environment.TickCount;
                    // Any exception while the body is built or posted lands in the catch below and
                    // schedules the 5s retry.
                    try
                    {
                        // The body always carries callsign, sim name and app version. Every other
                        // field is added only when known.
                        var b = new JObject { ["callsign"] = _vatCallsign, ["sim"] = SimName, ["version"] = APP_VERSION };
                        // `ftg` is true only when the published network's key names
                        // THIS airport and publisher.
                        b["ftg"] = _ftgNetPubKey == Airport + "|" + SceneryCreator && _ftgNetPub;
                        // `icao` and `publisher` are left out entirely when empty rather than sent
                        // as empty strings.
                        b["ftgState"] = _ftgActiveNow ? "controlled" : "idle";
                        if (!string.IsNullOrEmpty(Airport)) b["icao"] = Airport;
                        if (!string.IsNullOrEmpty(SceneryCreator)) b["publisher"] = SceneryCreator;
                        // Loaded sceneries: each candidate's creator (else its name),
                        // once each, capped at 150 characters.
                        {
                            // `seenC` compares ignoring case, so creators differing only in letter
                            // case are listed once.
                            var loaded = new StringBuilder();
                            var seenC = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                            foreach (var cand in SceneryCandidates)
                            {
                                // The second element is preferred when present, non-blank and not
                                // "?". For example, a candidate of {"Some Field", "?"} contributes
                                // "Some Field".
                                var cr = (cand.Length > 1 && !string.IsNullOrWhiteSpace(cand[1]) && cand[1] != "?")
                                           ? cand[1] : cand[0];
                                // Blank names and repeats are skipped before the length test, so a
                                // duplicate never uses up room.
                                if (string.IsNullOrWhiteSpace(cr) || !seenC.Add(cr)) continue;
                                // The cap applies only once something is already listed, so a
                                // single first name longer than 150 characters still goes in
                                // whole. Example: 140 characters so far plus a 9-character name
                                // plus the 2-character separator gives 151, which is over 150, so
                                // the loop stops.
                                if (loaded.Length > 0 && loaded.Length + cr.Length + 2 > 150) break;
                                if (loaded.Length > 0) loaded.Append(", ");
                                loaded.Append(cr.Trim());
                            }
                            // When no candidate gives a name, `_manifestCreator` stands in. If
                            // that is empty too, no `scenery` field is sent.
                            if (loaded.Length > 0) b["scenery"] = loaded.ToString();
                            else if (!string.IsNullOrEmpty(_manifestCreator)) b["scenery"] = _manifestCreator;
                        }
                        // Position fields are sent only when a position is known. Otherwise the
                        // beacon goes out with identity and scenery only.
                        if (have)
                        {
                            b["lat"] = lat;
                            b["lon"] = lon;
                            // `agl` is in metres (it is compared against `AGL_LIMIT_M`). Dividing
                            // by `FT` puts it into the unit of `_groundFt`, so the sum on the next
                            // line gives an MSL figure. Both values are rounded to whole numbers.
                            b["agl"] = (int)Math.Round(agl / FT);
                            b["msl"] = (int)Math.Round(gMsl + agl / FT);
                        }
                        // `using` disposes the request content once the POST has completed or
                        // failed.
                        using (var content = new StringContent(b.ToString(), Encoding.UTF8, "application/json"))
                        {
                            // A non-success status does not throw here. It is handled by the
                            // status check below.
                            var rb = await Http.PostAsync(HOST + "/api/beacon", content);
                            if (!rb.IsSuccessStatusCode)
                            {
                                // Moving the stamp 15000 ms into the past leaves only 5000 ms
                                // before the 20000 ms test passes again. Example: a failure at
                                // tick T makes the stamp T-15000, so a retry is due after T+5000.
                                _lastBeacon = Environment.TickCount - 15000;
                            }
                            else { _everReached = true; _lastOkMs = Environment.TickCount; MarkServerBack(); }
                        }
                    }
                    catch
                    {
                        // A thrown request, such as a network failure or timeout, gets the same 5s
                        // retry as a bad status.
                        _lastBeacon = Environment.TickCount - 15000;
                    }
                }

                // Sweep-boundary refresh: every 5 min.
                if ((uint)(Environment.TickCount - _autoCalLastFetch) > 300000u)
                {
                    // The stamp is set before the awaited fetch, so a failing `FetchAutoCal` is
                    // not retried until the next 5 minute boundary. The uint cast keeps the
                    // elapsed test correct when `Environment.TickCount` wraps from positive to
                    // negative.
                    _autoCalLastFetch = Environment.TickCount;
                    await FetchAutoCal();
                }

                try
                {
                    // Runs on every pass before any branch. It receives the shared idle verdict
                    // and a ping delegate it may invoke.
                    await PreparePollHealth(idle, () => Http.GetStringAsync(HOST + "/api/ping"));
                    // Builder mode comes first. When it is set, the scenery and nearest branch
                    // below is skipped regardless of position.
                    if (ContribMode)
                    {
                        // FTG-only builder mode: no zone resolving, only the draft
                        // poll plus the ping above.
                        await PollDraft();
                        // Reached only if `PollDraft` returned without throwing. A throw goes to
                        // the outer catch, and the server is not marked reachable on this pass.
                        _everReached = true; _lastOkMs = Environment.TickCount;
                        MarkServerBack();
                        // Parked here, the aircraft IS the cursor.
                        try
                        {
                            // A null `Airport` becomes an empty string, which skips the cursor
                            // step.
                            string cicao = Airport ?? "";
                            // The cursor step also needs a non-empty `_cursorCode`.
                            if (!string.IsNullOrEmpty(cicao) && _cursorCode.Length > 0)
                            {
                                JToken wanted = null;
                                // Follow mode needs no server read. Only the seeking probe does, every 3s.
                                if (!_cursorMode && (uint)(Environment.TickCount - _cursorSeekMs) > 3000u)
                                {
                                    _cursorSeekMs = Environment.TickCount;
                                    // Only `cursorWanted` is taken from this reply. A missing
                                    // field gives a null token.
                                    var pj = await Http.GetStringAsync($"{HOST}/api/ftg/{Uri.EscapeDataString(cicao)}");
                                    wanted = JObject.Parse(pj)["cursorWanted"];
                                }
                                double lLat, lLon;
                                // Latitude and longitude are read again under the lock because the
                                // awaits above may have taken time since the snapshot at the top
                                // of the pass.
                                lock (_posLock) { lLat = _lat; lLon = _lon; }
                                // The callsign is normalised with trim and upper case, and null
                                // becomes an empty string, matching how `mycs` is built in the FTG
                                // section.
                                await CursorPump(wanted, cicao,
                                    (_vatCallsign ?? "").Trim().ToUpperInvariant(),
                                    lLat, lLon, null);
                            }
                        }
                        catch { }
                    }
                    // Connected, with a position, below the AGL limit.
                    else if (Connected && have && agl < AGL_LIMIT_M)
                    {
                        // Captured once before any await and passed to every `ApplyServerJson`
                        // call in this pass. All replies applied in the pass therefore carry the
                        // same generation value, even if `_pollConnectionGeneration` changes while
                        // a request is in flight.
                        var generation = _pollConnectionGeneration;
                        // Becomes true once the exact or stock published scenery matched. When it
                        // stays false, the nearest lookup runs instead.
                        bool used = false;
                        // Title first; falls back to the ICAO when no title is known.
                        string scTitle = string.IsNullOrEmpty(SceneryTitle)
                                         ? (Airport ?? "") : SceneryTitle;
                        // Without a creator the exact-scenery request is skipped, and only the
                        // stock or nearest paths remain.
                        string scCreator = SceneryCreator;
                        // Timed so a fast scenery answer can pull the next FTG poll forward.
                        int pubStartMs = Environment.TickCount;
                        bool aloft;
                        // Read again under the lock rather than from the snapshot, because the
                        // aircraft may have climbed since the top of the pass.
                        lock (_posLock) { aloft = _havePos && _aglM >= AGL_LIMIT_M; }
                        // No park wait under a live FTG session, request, cursor or draft,
                        // or aloft; otherwise a ground park of up to 8s.
                        bool ftgLive = _ftgActiveNow || !string.IsNullOrEmpty(_ftgReqIcao)
                                           || !string.IsNullOrEmpty(_ftgReqWaitIcao) || _cursorMode || _ftgDraftSeq > 0;
                        // The park wait is zero whenever any FTG activity is live or the aircraft
                        // is aloft. Otherwise `ServerHealthTiming.ParkSeconds` chooses it from
                        // `NEAR_WAIT_S` and the current dark budget.
                        int pubWaitS = (ftgLive || aloft || ContribMode)
                            ? 0 : ServerHealthTiming.ParkSeconds(NEAR_WAIT_S, DarkBudgetMs());
                        // Exact scenery first, then the sim's stock overlay -- both
                        // conditional (a cached 304 means nothing changed).
                        if (!string.IsNullOrEmpty(scCreator) && !string.IsNullOrEmpty(scTitle))
                        {
                            // The etag is passed in with a setter lambda so `GetCond` can store a
                            // new etag. A null return means the cached answer still holds.
                            string body = await GetCond(
                                $"{HOST}/api/msfs/published?title={Uri.EscapeDataString(scTitle)}&creator={Uri.EscapeDataString(scCreator)}&icao={Uri.EscapeDataString(Airport ?? "")}",
                                _pubEtag, v => _pubEtag = v, pubWaitS, DarkBudgetMs());
                            // Same body as before -> skip the re-apply.
                            if (body != null && body != _pubBodyPrev)
                            {
                                var pb = JObject.Parse(body);
                                // The match flag is stored so a later unchanged reply still
                                // counts. Example: pass 1 returns `matched` true and the reply is
                                // applied. On pass 2 the body is null, nothing is re-applied, but
                                // `_pubMatchedPrev` is still true, so `used` is set.
                                _pubMatchedPrev = (bool?)pb["matched"] == true;
                                if (_pubMatchedPrev) ApplyServerJson(pb, generation);
                                _pubBodyPrev = body;
                            }
                            // An exact scenery match means the stock overlay is not what is being
                            // shown.
                            if (_pubMatchedPrev) { used = true; StockMapServed = false; }
                        }
                        // The stock overlay is tried only when exact scenery did not match and the
                        // loaded scenery is reported as "default".
                        if (!used && SceneryInfo == "default" && !string.IsNullOrEmpty(Airport))
                        {
                            string body = await GetCond(
                                $"{HOST}/api/msfs/published?stock=1&icao={Uri.EscapeDataString(Airport)}",
                                _stockEtag, v => _stockEtag = v, pubWaitS, DarkBudgetMs());
                            if (body != null && body != _stockBodyPrev)
                            {
                                // Same caching as the exact request: the match flag survives
                                // unchanged replies, and an identical body is not applied twice.
                                var sb = JObject.Parse(body);
                                _stockMatchedPrev = (bool?)sb["matched"] == true;
                                if (_stockMatchedPrev) ApplyServerJson(sb, generation);
                                _stockBodyPrev = body;
                            }
                            if (_stockMatchedPrev) { used = true; StockMapServed = true; }
                        }
                        // Clears the stock flag whenever neither published source served this
                        // pass.
                        if (!used) StockMapServed = false;
                        if (!used)
                        {
                            // Delta merge: while the last full reply's static parts are
                            // cached (map revision known, under 5 min old), a tick fetches
                            // only the live section and merges. Any mismatch drops the
                            // cache and falls back to the full fetch below.
                            string url = $"{HOST}/api/nearest?lat={lat.ToString("F6", CultureInfo.InvariantCulture)}&lon={lon.ToString("F6", CultureInfo.InvariantCulture)}";
                            // Stays false unless a live-only reply was merged. Then the full fetch
                            // below runs.
                            bool merged = false;
                            // The delta path needs all of the following: a cached static part, a
                            // known map revision, a live revision of at least 0, and a full reply
                            // under 300000 ms old (wrap-safe uint test). Any one missing forces a
                            // full fetch.
                            if (_nearStatic != null && _nearMapRev.Length > 0 && _nearLiveRev >= 0
                                && (uint)(Environment.TickCount - _nearFullAt) < 300000u)
                            {
                                // The dark flag is taken fresh under the lock and handed to
                                // `GetNearestLive`.
                                bool nearDark; lock (_posLock) { nearDark = _havePos && _aglM >= AGL_LIMIT_M; }
                                try
                                {
                                    // Network, parse and cast failures all end in the catch below.
                                    // That clears the split cache and falls through to the full
                                    // fetch in this same pass.
                                    var dj = JObject.Parse(await GetNearestLive(url, nearDark));
                                    // Shape: the live revision must be present.
                                    if (dj["liveRev"] == null) NearSplitReset();
                                    // Claims: the static parts apply to a different map revision.
                                    else if ((string)dj["mapRev"] != _nearMapRev) NearSplitReset();
                                    // A live reply carrying `holds` is not merged: full reply instead.
                                    else if (dj["holds"] != null) NearSplitReset();
                                    else
                                    {
                                        // The live revision is stored before merging, so the next
                                        // live request builds on it.
                                        _nearLiveRev = (long)dj["liveRev"];
                                        // `NearMerge` rebuilds a full reply from this live part
                                        // and the cached static keys. It is serialised compactly
                                        // so it can be compared with the last applied body.
                                        var mj = NearMerge(dj);
                                        string mb = mj.ToString(Formatting.None);
                                        if (mb != _nearBodyPrev)
                                        {
                                            ApplyServerJson(mj, generation);
                                            _nearBodyPrev = mb;
                                        }
                                        // Set even when the merged body matched the previous one,
                                        // so an unchanged live reply also skips the full fetch.
                                        merged = true;
                                    }
                                }
                                catch { NearSplitReset(); }
                            }
                            if (!merged)
                            {
                                // Unlike the live request, a failure here is not caught locally.
                                // It reaches the outer catch, which skips the FTG section and the
                                // reachability marks for this pass.
                                string body = await Http.GetStringAsync(url);
                                var nj = JObject.Parse(body);
                                // Adopt the caches ONLY from a reply that actually carries the
                                // new fields.
                                if (nj["mapRev"] != null && nj["liveRev"] != null && nj["holds"] is JArray)
                                {
                                    // The revisions and static cache are adopted only when
                                    // `mapRev`, `liveRev` and a `holds` array are all present.
                                    // Older reply shapes leave the cache empty and keep every tick
                                    // on full fetches.
                                    _nearMapRev = (string)nj["mapRev"];
                                    _nearLiveRev = (long)nj["liveRev"];
                                    var st = new JObject();
                                    // Each static key is deep-cloned, so the cache does not share
                                    // token objects with `nj`, which is passed to
                                    // `ApplyServerJson` below.
                                    foreach (var key in NEAR_STATIC_KEYS)
                                        if (nj[key] != null) st[key] = nj[key].DeepClone();
                                    _nearStatic = st;   // only after the full shape verified
                                    _nearFullAt = Environment.TickCount;
                                }
                                // An identical full body is not applied again. `_nearBodyPrev` is
                                // shared with the merge path, so either path suppresses a repeat
                                // of the other's last body.
                                if (body != _nearBodyPrev) { ApplyServerJson(nj, generation); _nearBodyPrev = body; }
                            }
                        }
                        // Reached only when every awaited scenery or nearest request above
                        // completed without throwing.
                        _everReached = true; _lastOkMs = Environment.TickCount;
                        MarkServerBack();
                        // A scenery answer that came back well inside the park wait
                        // makes the next FTG poll due at once.
                        if (pubWaitS > 0 && (uint)(Environment.TickCount - pubStartMs) < pubWaitS * 1000 - 500) _ftgPollAt = -60000;
                        // ------------ FTG ------------
                        try
                        {
                            string ficao = Airport ?? "";
                            // Called every pass with the current ICAO before any FTG request,
                            // including passes where the ICAO is empty.
                            _ftgNetRetry.Keep(ficao);
                            // Under a session, request, cursor or draft the FTG poll runs every tick.
                            bool ftgReqNow = _ftgActiveNow || !string.IsNullOrEmpty(_ftgReqIcao)
                                 || !string.IsNullOrEmpty(_ftgReqWaitIcao) || _cursorMode || _ftgDraftSeq > 0;
                            // The FTG poll runs every pass when something is live, otherwise once
                            // per 3000 ms. The fast-scenery shortcut writes `_ftgPollAt = -60000`,
                            // which makes the elapsed test pass at once. Example: an 8s park gives
                            // a 7500 ms threshold, so a scenery answer in 2000 ms triggers this
                            // poll even if the last one ran 1s ago.
                            if (!string.IsNullOrEmpty(ficao)
                                 && (ftgReqNow || (uint)(Environment.TickCount - _ftgPollAt) >= 3000u))
                            {
                                // The stamp is set before the request, so a failing poll still
                                // waits the full interval.
                                _ftgPollAt = Environment.TickCount;
                                // FTG polls never park: the wait and budget are both 0. A null
                                // reply means unchanged, and the last body is reused below.
                                string ftxt = await GetCond($"{HOST}/api/ftg/{Uri.EscapeDataString(ficao)}?paths=0",
                                    _ftgEtag, v => _ftgEtag = v, 0, 0);
                                // A 304 says nothing changed: keep the previous body.
                                if (ftxt != null) _ftgBodyPrev = ftxt;
                                // Until a first body arrives, this parses "{}", so every lookup
                                // below finds nothing and the requests and sessions read as
                                // absent. This relies on `_ftgBodyPrev` never being null.
                                var fj = JObject.Parse(_ftgBodyPrev.Length > 0 ? _ftgBodyPrev : "{}");
                                // Can be null. In that case no windows are published here, and
                                // path tokens below stay empty.
                                var expectedTokens = FtgPathCache.ExpectedTokens(fj);
                                var nw = new Dictionary<string, double[]>();
                                // Window keys are upper-cased, and entries with fewer than two
                                // numbers are dropped. Example: "a1": [12.5, 40] becomes nw["A1"]
                                // = {12.5, 40}.
                                if (fj["windows"] is JObject wo)
                                    foreach (var kv in wo)
                                        if (kv.Value is JArray wa && wa.Count >= 2)
                                            nw[kv.Key.ToUpperInvariant()] = new[] { (double)wa[0], (double)wa[1] };
                                var nhb = new Dictionary<string, string>();   // hold bars
                                // Only string values are kept. Other value types are ignored
                                // without an error.
                                if (fj["holdBars"] is JObject hbo)
                                    foreach (var kv in hbo)
                                        if (kv.Value.Type == JTokenType.String) nhb[kv.Key.ToUpperInvariant()] = (string)kv.Value;
                                // Windows are published early here, before the awaited path
                                // resolution. They are published again under `_srvLock` together
                                // with the new paths.
                                if (expectedTokens != null) PublishFtgWindows(nw, nhb, expectedTokens);

                                // Paths come through the path cache, which fetches /paths
                                // conditionally only when it needs to.
                                IEnumerable<KeyValuePair<string, JToken>> resolvedPaths = await _ftgPathCache.ResolveAsync(ficao, fj,
                                    (etag, setEtag) => GetCond($"{HOST}/api/ftg/{Uri.EscapeDataString(ficao)}/paths", etag, setEtag, 0, 0));

                                // An empty callsign makes both the request and active checks
                                // false, so no FTG session or prompt can start.
                                var mycs = (_vatCallsign ?? "").Trim().ToUpperInvariant();
                                // Callsigns are compared after upper-casing both sides. Null
                                // entries count as empty strings.
                                bool reqOut = mycs.Length > 0 && fj["requests"] is JArray rq
                                    && rq.Any(x => ((string)x ?? "").ToUpperInvariant() == mycs);
                                var act = mycs.Length > 0 && fj["active"] is JArray av
                                    && av.Any(x => ((string)x ?? "").ToUpperInvariant() == mycs);
                                // Scenery verdict already in hand: no wait needed.
                                bool ftgAlreadyPublished = _ftgNetPubKey == ficao + "|" + SceneryCreator;
                                // True while a request for us is outstanding and not active, has
                                // not yet been handled for this airport, and the published network
                                // for this airport and creator is not yet known. The same flag
                                // also forces a network fetch below.
                                bool ftgDecidableNow = reqOut && !act
                                    && _ftgReqIcao != ficao
                                    && !ftgAlreadyPublished;
                                // On the first pass a request is seen, neither `_ftgReqIcao` nor
                                // `_ftgReqWaitIcao` names this airport yet, so `FtgAnswerNext` is
                                // called. The steps below then set one of the two, so later passes
                                // skip this call for the same request.
                                if (reqOut && !act && _ftgReqIcao != ficao
                                    && _ftgReqWaitIcao != ficao)
                                    FtgAnswerNext(ficao);
                                // No verdict yet: the request waits until the taxi network lands.
                                if (ftgDecidableNow && _ftgReqWaitIcao != ficao)
                                {
                                    // Set once, so the waiting message is logged only on the first
                                    // pass. The request is decided on a later pass once
                                    // `_ftgNetPubKey` matches.
                                    _ftgReqWaitIcao = ficao;
                                    Log($"FTG: a control request for {mycs} @ {ficao} waits for the taxi network");
                                }
                                if (reqOut && !act && _ftgReqIcao != ficao
                                    && ftgAlreadyPublished)
                                {
                                    // Marks the request as handled for this airport and ends any
                                    // wait, so the accept, decline or prompt below runs once per
                                    // request.
                                    _ftgReqIcao = ficao; _ftgReqWaitIcao = "";
                                    string fromT = "";
                                    // The requester's name comes from `reqBy` under our callsign.
                                    // When it is missing, the logs and prompt fall back to "ATC"
                                    // or an empty name.
                                    if (fj["reqBy"] is JObject rbo && rbo[mycs] != null)
                                        fromT = (string)rbo[mycs] ?? "";
                                    // `ftgAlreadyPublished` guarantees that `_ftgNetPub` describes
                                    // this airport and creator, so false here means the fetch
                                    // found no usable segments.
                                    if (!_ftgNetPub)
                                    {
                                        // Nothing published for this airport+sim => FTG can't run here.
                                        Log($"FTG: request declined - no published taxi network for {ficao} (publisher \"{(string.IsNullOrEmpty(SceneryCreator) ? "Default" : SceneryCreator)}\")");
                                        FtgRespond(ficao, false);
                                    }
                                    else if (FtgAutoAccept) { _ftgLastAccept = Environment.TickCount; Log($"FTG: auto-accepting control request from {(fromT.Length > 0 ? fromT : "ATC")} for {mycs} @ {ficao}"); FtgRespond(ficao, true); }
                                    else { Log($"FTG: {(fromT.Length > 0 ? fromT : "ATC")} requests control of {mycs} @ {ficao}"); FtgPrompt?.Invoke(ficao, fromT); }
                                }
                                // Gone (expired or declined) -> clear our side
                                if (!reqOut)
                                {
                                    // A request already handed to the user gets a gone
                                    // notification. One that was still waiting only gets a log
                                    // line. An active session produces neither.
                                    if (_ftgReqIcao == ficao && !act)
                                    { Log($"FTG: the request for {mycs} @ {ficao} is gone (expired or withdrawn)"); FtgPromptGone?.Invoke(ficao); }
                                    else if (_ftgReqWaitIcao == ficao && !act)
                                        Log($"FTG: the request for {mycs} @ {ficao} is gone before the taxi network arrived");
                                    // Both markers are cleared whenever no request is listed, so a
                                    // new request later starts again from the first-sighting path.
                                    _ftgReqIcao = ""; _ftgReqWaitIcao = "";
                                }
                                // Session start is detected on an edge: it fires once when `act`
                                // turns true and records the airport.
                                if (act && !_ftgActiveNow) { _ftgActiveNow = true; _ftgActIcao = ficao; Log($"FTG session ACTIVE @ {ficao}"); FtgSession?.Invoke(ficao, true); }
                                // The session ends only when the reply is for the airport where it
                                // started. A poll at a different airport leaves it running.
                                if (!act && _ftgActiveNow && _ftgActIcao == ficao) { _ftgActiveNow = false; Log($"FTG session ended @ {ficao}"); FtgSession?.Invoke(ficao, false); }
                                // A missing `ownOnly` field reads as false.
                                bool ownOnly = (bool?)fj["ownOnly"] == true;
                                // vACC rule: while the session is active, the sim shows our
                                // own route only, whatever the toggle says.
                                if (!act) ownOnly = false;
                                // An empty string means no own-only rule. Comparing it with
                                // `_ftgOwnOnlyAt` means the change is logged only on transitions.
                                var ownOnlyIcao = ownOnly ? ficao : "";
                                if (ownOnlyIcao != _ftgOwnOnlyAt)
                                {
                                    if (ownOnlyIcao.Length > 0) Log($"FTG @ {ownOnlyIcao}: own route only (vACC rule)");
                                    else if (_ftgOwnOnlyAt == ficao) Log($"FTG @ {ficao}: vACC rule lifted, the toggle decides");
                                    _ftgOwnOnlyAt = ownOnlyIcao;
                                }
                                // The three lists run in parallel: index i in each describes the
                                // same path, namely its points, callsign and token.
                                var newPaths = new List<double[][]>(); var newPathCs = new List<string>(); var newPathTokens = new List<string>();
                                var pathHash = new StringBuilder();
                                foreach (var pr in resolvedPaths)
                                {
                                    // With others hidden or own-only in force, only our callsign's
                                    // path is kept.
                                    if ((HideOthersFtg || ownOnly) && (pr.Key ?? "").ToUpperInvariant() != mycs) continue;
                                    if (pr.Value is JArray pp)
                                    {
                                        var prc = (pr.Key ?? "").ToUpperInvariant();
                                        string ptoken = "";
                                        // The token stays empty when there is no expected-token
                                        // map. When the map lacks the callsign, `TryGetValue`
                                        // writes null.
                                        if (expectedTokens != null) expectedTokens.TryGetValue(prc, out ptoken);
                                        // The hash covers callsign, token and every point at 5
                                        // decimals, for example "ABC|tok|47.12345,8.54321;". Any
                                        // change to the route or its token changes the hash.
                                        pathHash.Append(prc).Append('|').Append(ptoken).Append('|');
                                        var pl = new List<double[]>();
                                        foreach (var pt in pp)
                                            if (pt is JArray pa && pa.Count >= 2)
                                            {
                                                // Points with fewer than two coordinates are
                                                // skipped.
                                                pl.Add(new[] { (double)pa[0], (double)pa[1] });
                                                pathHash.Append(((double)pa[0]).ToString("F5", CultureInfo.InvariantCulture))
                                                        .Append(',').Append(((double)pa[1]).ToString("F5", CultureInfo.InvariantCulture)).Append(';');
                                            }
                                        // A path needs at least two points to be drawn. A shorter
                                        // one is dropped from the lists, although its points are
                                        // still in the hash.
                                        if (pl.Count >= 2) { newPaths.Add(pl.ToArray()); newPathCs.Add(prc); newPathTokens.Add(ptoken); }
                                    }
                                }
                                // Lit point ids come from `greens` keys that parse as integers and
                                // have the value true.
                                var pointIds = new HashSet<int>();
                                if (fj["greens"] is JObject grn)
                                    foreach (var kv in grn)
                                        if (kv.Value.Type == JTokenType.Boolean && (bool)kv.Value && int.TryParse(kv.Key, out int li))
                                            pointIds.Add(li);
                                // With others hidden, ids listed only by other callsigns'
                                // routes are dropped; ids our own route shares stay lit.
                                if (HideOthersFtg || ownOnly)
                                {
                                    if (fj["routes"] is JObject rto)
                                    {
                                        var mineIds = new HashSet<int>();
                                        var otherIds = new HashSet<int>();
                                        foreach (var pr in rto)
                                            if (pr.Value is JArray pa)
                                                foreach (var t in pa)
                                                    if (t.Type == JTokenType.Integer)
                                                    {
                                                        // Ids outside 0 to `int.MaxValue` are skipped before
                                                        // the cast, so the cast cannot overflow.
                                                        long iid = (long)t;
                                                        if (iid < 0 || iid > int.MaxValue) continue;
                                                        ((pr.Key ?? "").ToUpperInvariant() == mycs ? mineIds : otherIds).Add((int)iid);
                                                    }
                                        // Example: ours {3,4} and others {4,5} leave others as
                                        // {5}. Greens {3,4,5} then become {3,4}, so a shared id
                                        // stays lit.
                                        otherIds.ExceptWith(mineIds);
                                        pointIds.ExceptWith(otherIds);
                                    }
                                }

                                // Hash guard: a changed path set invalidates the cached network key.
                                string newHash = pathHash.ToString();
                                // `pathsChanged` is true only for a non-empty hash that differs
                                // from the stored one. An empty set still overwrites the stored
                                // hash, so the next non-empty set counts as a change.
                                bool pathsChanged; lock (_srvLock)
                                {
                                    pathsChanged = newHash.Length > 0 && newHash != _ftgPathsHash;
                                    // The lists are swapped by reference under the same lock the
                                    // renderer reads under, so it sees either the old set or the
                                    // new one, never a mix.
                                    _ftgPaths = newPaths; _ftgPathCs = newPathCs; _ftgPathTokens = newPathTokens;
                                    _ftgPathsHash = newHash;
                                    // A changed lit set asks the renderer for a relay pass.
                                    if (!_ftgLitIds.SetEquals(pointIds))
                                    {
                                        _ftgLitIds = pointIds;
                                        if (IdRender) _ftgRelayReq = true;
                                    }
                                    // Republished inside the lock so windows and paths change
                                    // together for readers of `_srvLock`.
                                    PublishFtgWindows(nw, nhb, expectedTokens);
                                }
                                // Clearing the key forces a network refetch. Raising the
                                // generation makes a fetch already in flight store a null key, so
                                // it runs again.
                                if (pathsChanged) { _ftgNetGen++; _ftgNetKey = null; }
                                // The published network (segments + lane ids) is fetched in the
                                // background and lands under the shared lock in one block; a
                                // failed fetch leaves the previous snapshot untouched.
                                string netKey = ficao + "|" + SceneryCreator;
                                // One fetch at a time, enforced by `_ftgNetBusy`. It runs only
                                // when the key differs from the last adopted one and
                                // `_ftgNetRetry` agrees. A path change or a waiting request is
                                // passed to `Due` as the force flag.
                                if (netKey != _ftgNetKey && !_ftgNetBusy && _ftgNetRetry.Due(
                                    netKey, Environment.TickCount, pathsChanged || ftgDecidableNow))
                                {
                                    // Set on the loop thread before the task starts, so the next
                                    // pass cannot launch a second fetch. The task's finally clears
                                    // it, even on failure or an early return.
                                    _ftgNetBusy = true;
                                    // The generation at launch, compared again when the result is
                                    // stored.
                                    int netGen = _ftgNetGen;
                                    _ = Task.Run(async () =>
                                    {
                                        try
                                        {
                                            var segs = new List<double[]>();
                                            var pbSegs = new List<double[]>();
                                            var byId = new Dictionary<int, List<double[]>>();
                                            // Stays true when the server does not describe a
                                            // publisher network, or when the fetch fails before
                                            // the check below.
                                            bool ownPub = true;
                                            try
                                            {
                                                var ntxt = await FtgNetFetch(netKey, ficao,
                                                    $"{HOST}/api/ftg/{Uri.EscapeDataString(ficao)}/net?graph=1&platform=msfs&publisher={Uri.EscapeDataString(SceneryCreator ?? "")}");
                                                var nj = JObject.Parse(ntxt);
                                                // Only this publisher's own network counts.
                                                if ((string)nj["source"] == "publisher" && nj["graph"] is JObject gr
                                                    && gr["nodes"] is JObject nodes
                                                    && gr["edges"] is JArray edges)
                                                {
                                                    foreach (var ed in edges)
                                                    {
                                                        // Runway edges and edges carrying `na` add no
                                                        // segments.
                                                        if ((string)ed["type"] == "runway" || ed["na"] != null) continue;  // paths never include runways
                                                        // Both endpoints must resolve in `nodes` to arrays
                                                        // of at least two numbers. Otherwise the whole edge
                                                        // is skipped.
                                                        if (!(nodes[(string)ed["n1"]] is JArray p1) || !(nodes[(string)ed["n2"]] is JArray p2)
                                                              || p1.Count < 2 || p2.Count < 2) continue;
                                                        // `cid` is the layout lane; -1 when absent or not an integer.
                                                        int cid = (ed["cid"] != null && ed["cid"].Type == JTokenType.Integer) ? (int)ed["cid"] : -1;
                                                        // `bypass`: a connector, not a pushback leg; `hold`: shape
                                                        // vertex indices that are stops.
                                                        bool bypass = ed["bypass"] != null;
                                                        // Hold indices count the pieces of this edge, not
                                                        // the shape points.
                                                        var holds = new HashSet<int>();
                                                        if (ed["hold"] is JArray hb)
                                                            foreach (var h in hb)
                                                                if (h.Type == JTokenType.Integer) holds.Add((int)h);
                                                        // `pi` counts pieces over the valid shape points
                                                        // plus the final piece. Example: two valid shape
                                                        // points give pieces 0 and 1, and the closing piece
                                                        // is 2. A `hold` of [2] keeps that last piece out of
                                                        // `pbSegs` only.
                                                        int pi = 0;
                                                        List<double[]> lane = null;
                                                        // Edges sharing a `cid` append to the same lane
                                                        // list. Edges with cid -1 belong to no lane.
                                                        if (cid >= 0 && !byId.TryGetValue(cid, out lane))
                                                            byId[cid] = lane = new List<double[]>();
                                                        // The first piece starts at the node's own coordinate.
                                                        double cx = (double)p1[0], cy = (double)p1[1];
                                                        if (ed["shape"] is JArray sh)
                                                            foreach (var t in sh)
                                                            {
                                                                if (!(t is JArray pt) || pt.Count < 2) continue;
                                                                // Every segment is stored as {x1, y1, x2, y2}. The
                                                                // same array object goes into each list that takes
                                                                // it.
                                                                var seg = new[] { cx, cy, (double)pt[0], (double)pt[1] };
                                                                segs.Add(seg);
                                                                var isHold = holds.Contains(pi++);
                                                                // The pushback list leaves out bypass edges entirely
                                                                // and any piece marked as a hold.
                                                                if (!bypass && !isHold) pbSegs.Add(seg);
                                                                lane?.Add(seg);
                                                                cx = (double)pt[0]; cy = (double)pt[1];
                                                            }
                                                        // The closing piece runs from the last valid shape
                                                        // point, or from the first node if there is none, to
                                                        // the second node.
                                                        var last = new[] { cx, cy, (double)p2[0], (double)p2[1] };
                                                        segs.Add(last);
                                                        var lastHold = holds.Contains(pi++);
                                                        if (!bypass && !lastHold) pbSegs.Add(last);
                                                        lane?.Add(last);
                                                    }
                                                    var fowner = nj["publisher"];
                                                    var fdisp = (string)fowner ?? "";
                                                    // `ownPub` is false only when the server named the
                                                    // publisher as an empty string while this client has
                                                    // a creator.
                                                    ownPub = fowner == null || string.IsNullOrEmpty(SceneryCreator) || fdisp.Length > 0;
                                                    Log($"FTG: published taxi network for {ficao} - {segs.Count} edges, served: {(fowner == null ? "unknown (server did not name the row)" : fdisp.Length > 0 ? "publisher \"" + fdisp + "\"" : "the DEFAULT map")}{(fowner != null && fdisp != (SceneryCreator ?? "") ? " (asked for \"" + (string.IsNullOrEmpty(SceneryCreator) ? "Default" : SceneryCreator) + "\")" : "")}");
                                                }
                                                else
                                                    Log($"FTG: no published taxi network for {ficao} (publisher \"{(string.IsNullOrEmpty(SceneryCreator) ? "Default" : SceneryCreator)}\") - FTG unavailable here");
                                            }
                                            catch { return; }
                                            // Drop a stale completion: a sim switch during the GET
                                            // must not publish the old network under the new key
                                            if (Airport + "|" + SceneryCreator != netKey) return;
                                            // These three fields are written outside `_srvLock`.
                                            // `_ftgNetPubKey` is what the beacon and
                                            // `ftgAlreadyPublished` compare against.
                                            _ftgNetPub = segs.Count > 0;
                                            _ftgNetOwnPub = _ftgNetPub && ownPub;
                                            _ftgNetPubKey = netKey;
                                            // All four network fields are swapped together under
                                            // the lock, so the renderer never sees segments from
                                            // one fetch with lanes from another. Paths that changed
                                            // during the fetch leave the key unset, so it runs again.
                                            lock (_srvLock) { _ftgNetKey = netGen == _ftgNetGen ? netKey : null; _ftgPubSegs = segs; _ftgPbSegs = pbSegs; _ftgPubById = byId; }
                                            // The relay is requested after every stored fetch,
                                            // even when the new network is empty.
                                            _ftgRelayReq = true;
                                        }
                                        finally { _ftgNetBusy = false; }
                                    });
                                }
                                // Uses the position snapshot from the top of the pass, unlike
                                // builder mode, which reads the position again.
                                await CursorPump(fj["cursorWanted"], ficao, mycs, lat, lon, null);
                                // The taxi facility is pumped only while a taxi session and cursor
                                // mode are both on.
                                if (_taxiSession && _cursorMode) PumpFacility(_facTaxi);
                                // ---- FTG LIVE DRAFT ----
                                // A builder's uncommitted network. Polled while a draft is on
                                // screen or the cursor is live, otherwise every ~10s to notice
                                // one appearing.
                                if (_ftgDraftSeq > 0 || _cursorMode
                                    || (uint)(Environment.TickCount - _ftgDraftAt) >= 10000u)
                                {
                                    // The stamp is set before the request, so a failing draft poll
                                    // waits the full 10s unless a draft or cursor is live.
                                    _ftgDraftAt = Environment.TickCount;
                                    try
                                    {
                                        // `code` passes the cursor's personality code.
                                        var dtxt = await Http.GetStringAsync($"{HOST}/api/ftg/{Uri.EscapeDataString(ficao)}/netdraft?platform=msfs&publisher={Uri.EscapeDataString(SceneryCreator ?? "")}&code={Uri.EscapeDataString(_cursorCode ?? "")}");
                                        // Parse and network failures are dropped by the empty
                                        // catch below, and the previous draft stays on screen.
                                        var dj = JObject.Parse(dtxt);
                                        // A missing `seq` counts as 0, meaning no draft.
                                        int seq = (int?)dj["seq"] ?? 0;
                                        // Segments are rebuilt only when `seq` changes. The same
                                        // `seq` with new content is not picked up.
                                        if (seq != _ftgDraftSeq)
                                        {
                                            var segs = new List<double[]>();
                                            // A `seq` of 0 or less leaves `segs` empty, which
                                            // clears the draft when it is stored below.
                                            bool drafting = seq > 0;
                                            if (drafting && dj["nodes"] is JObject nodes
                                                && dj["edges"] is JArray edges)
                                            {
                                                // With a `lit` list only the listed edges render;
                                                // without one, every edge but runways.
                                                HashSet<int> litIds = null;
                                                // Entries that cannot be cast to int are dropped one
                                                // by one without discarding the rest of the list.
                                                if (dj["lit"] is JArray litA)
                                                  { litIds = new HashSet<int>(); foreach (var lv in litA) try { litIds.Add((int)lv); } catch { } }
                                                // `ei` counts every edge, including skipped ones, so
                                                // `lit` indices refer to positions in the full
                                                // `edges` array.
                                                int ei = -1;
                                                foreach (var ed in edges)
                                                {
                                                    ei++;
                                                    if (litIds != null) { if (!litIds.Contains(ei)) continue; }
                                                    else if ((bool?)ed["rwy"] == true) continue;
                                                    // Draft edges use endpoint keys `a` and `b`.
                                                    // Unresolvable or short coordinates skip the edge.
                                                    if (!(nodes[(string)ed["a"]] is JArray p1) || !(nodes[(string)ed["b"]] is JArray p2)
                                                          || p1.Count < 2 || p2.Count < 2) continue;
                                                    // Shape points between the endpoints when the reply
                                                    // carries them; otherwise the edge renders straight.
                                                    double px = (double)p1[0], py = (double)p1[1];
                                                    if (ed["shape"] is JArray dsh)
                                                        foreach (var t in dsh)
                                                        {
                                                            if (!(t is JArray pt) || pt.Count < 2) continue;
                                                            segs.Add(new[] { px, py, (double)pt[0], (double)pt[1] });
                                                            px = (double)pt[0]; py = (double)pt[1];
                                                        }
                                                    // Each edge ends with a piece to its second node, so
                                                    // an edge with no shape becomes one straight
                                                    // segment.
                                                    segs.Add(new[] { px, py, (double)p2[0], (double)p2[1] });
                                                }
                                            }
                                            // Segments and `seq` are stored together, so a reader
                                            // under `_srvLock` never pairs a new `seq` with old
                                            // segments.
                                            lock (_srvLock) { _ftgDraftSegs = segs; _ftgDraftSeq = seq; }
                                            Log(seq <= 0 ? "FTG: live network draft ended" : $"FTG: live network draft #{seq} ({segs.Count} taxi edges) - greens render around the aircraft");
                                        }
                                    }
                                    catch { }
                                }
                            }
                        }
                        catch { }
                    }
                    // Not connected / no position / too high: only the idle health ping.
                    else await PollIdleHealth(() => Http.GetStringAsync(HOST + "/api/ping"));
                } catch { /* retried on next poll */ }
                // Runs after the outer catch, so a pass that threw still reaches the health check.
                CheckServerHealth();
                bool dark;
                // Read fresh after the pass's awaits, so the delay reflects the current height,
                // not the height at the start.
                lock (_posLock) { dark = _havePos && _aglM >= AGL_LIMIT_M; }
                // Cadence: 500ms in builder mode, 3s aloft, 600ms while any status
                // flag is set, otherwise 1.5s.
                bool anyStatus; lock (_srvLock) { anyStatus = _status.Values.Any(v => v); }
                // Precedence is builder mode (500), then aloft (3000), then any status flag (600),
                // then 1500. Example: aloft with a status flag set still waits 3000 ms.
                await Task.Delay(ContribMode ? 500 : dark ? 3000 : anyStatus ? 600 : 1500);
            }
        }
    }
}
