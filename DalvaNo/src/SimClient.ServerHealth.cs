using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace DalvaNo
{
    public partial class SimClient
    {
        internal int FtgAnswerNext(string icao)
        {
            // The sequence is global, not per airport, so generation numbers never repeat across
            // icaos. A null icao shares the "" slot.
            lock (_ftgAnsLock)
                return _ftgAnsGen[icao ?? ""] = ++_ftgAnsSeq;
        }

        internal bool FtgAnswerCurrent(string icao, int gen)
        {
            lock (_ftgAnsLock)
                return _ftgAnsGen.TryGetValue(icao ?? "", out var g) && g == gen;
        }

        public event Action<string, string> FtgPrompt;   // (icao, display name) - show the accept dialog
        public event Action<string> FtgPromptGone;        // icao - server superseded/reconnected: cancel
        public event Action<string, bool> FtgSession;      // icao - their session with OTHER ATC (NoScope)

        public void FtgRespond(string icao, bool accept)
        {
            string mycs = (_vatCallsign ?? "").Trim().ToUpperInvariant();
            // Without a callsign the server cannot attribute the answer, so nothing is sent and
            // nothing is logged.
            if (string.IsNullOrEmpty(icao) || mycs.Length == 0) return;
            var body = new JObject { ["callsign"] = mycs, ["accept"] = accept }.ToString();
            // Taken before the send so this call becomes the current answer for the icao. Any
            // earlier in-flight retry for the same icao then stops at its next check.
            int gen = FtgAnswerNext(icao);
            FtgRespondSend(HOST + "/api/ftg/" + Uri.EscapeDataString(icao) + "/respond",
                body, icao, accept, null, () => FtgAnswerCurrent(icao, gen));
            Log("FTG: " + (accept ? "ACCEPTED" : "declined/cancelled") + " @ " + icao);
        }

        // One answer gets up to 3 retries: right after connect the server is draining the
        // previous session. 4xx is the answer and never retried: 409 = the prompt timed out or was
        // answered from EuroScope; what was sent must not be re-sent.
        internal async System.Threading.Tasks.Task<bool> FtgRespondSend(string url, string body, string icao,
            bool accept, int[] waitsMs = null, Func<bool> current = null)
        {
            int[] waits = waitsMs ?? new[] { 2000, 4000, 6000 };
            for (int attempt = 0; ; attempt++)
            {
                // Checked before every send, including the first. A newer FtgRespond for the same
                // icao bumps the generation, so a stale answer still waiting out its delay is
                // dropped rather than overwriting the later one.
                if (current != null && !current()) { Log("FTG: a later answer or request stands @ " + icao + " - this answer is not sent again"); return false; }
                int status = 0;
                try
                {
                    using (var resp = await Http.PostAsync(url, new StringContent(body, Encoding.UTF8, "application/json")))
                    {
                        if (resp.IsSuccessStatusCode) return true;
                        status = (int)resp.StatusCode;
                    }
                }
                catch { /* timeout / connection refused / draining */ }
                // Any 4xx other than 429 is the server's verdict and ends the loop. Status 0
                // (exception), 429 and 5xx fall through to the wait-and-retry path.
                if (status != 0 && status != 429 && status < 500)
                {
                    // 409 after one of our own attempts = the answer already landed (lost response),
                    // nothing to report.
                    if (attempt > 0 && status == 409) return true;
                    // 409 on a FRESH accept = the request expired while we were
                    // dialling; the UI said "accepted" but nothing happened. Say so.
                    if (accept)
                        Log("FTG: the request had already expired @ " + icao + " (HTTP " + status + ") - ask ATC to send it again");
                    return false;
                }
                // With the default schedule this is one send plus three retries. The waits are
                // 2 s, then 4 s, then 6 s, and the failure is logged only after the
                // last one.
                if (attempt >= waits.Length) { Log("FTG: the answer did not reach the server @ " + icao); return false; }
                await System.Threading.Tasks.Task.Delay(waits[attempt]);
            }
        }

        // Asks the server whether a baseline taxi network is available for the current airport.
        public async System.Threading.Tasks.Task<bool> FtgBaselineAvailable()
        {
            if (string.IsNullOrEmpty(Airport)) return false;
            try
            {
                string body = await Http.GetStringAsync(HOST + "/api/ftg/" + Uri.EscapeDataString(Airport)
                    + "/net?platform=xplane&avail=1");
                // A missing or non-boolean "available" counts as false, as does any fetch or parse
                // error.
                return (bool?)JObject.Parse(body)["available"] == true;
            }
            catch { return false; }
        }

        // Throws on failure so no caller caches a placeholder as the real map.
        // The retry schedule is keyed by the publisher, shared by every element
        // that draws from it.
        private async System.Threading.Tasks.Task<string> FtgNetFetch(string netKey, string ficao, string url)
        {
            System.Net.Http.HttpResponseMessage resp;
            try { resp = await FtgNetHttp.GetAsync(url); }
            catch (Exception ex) { FtgNetFailed(netKey, ficao, "no answer (" + ex.GetType().Name + ")", false, -1); throw; }
            using (resp)
            {
                if (!resp.IsSuccessStatusCode)
                {
                    var ra = resp.Headers.RetryAfter;
                    // A 404 is reported separately so the schedule can treat a missing network
                    // differently from a transient failure. Retry-After, given as a delta or a
                    // date, is converted to ms relative to now.
                    FtgNetFailed(netKey, ficao, "HTTP " + (int)resp.StatusCode, resp.StatusCode == System.Net.HttpStatusCode.NotFound,
                        FtgNetRetrySchedule.RetryAfterMs(ra?.Delta, ra?.Date, DateTimeOffset.UtcNow));
                    // Only a non-success response reaches here, so this line always throws.
                    resp.EnsureSuccessStatusCode();     // existing callers still see the throw
                }
                _ftgNetRetry.Succeeded(netKey);
                return await resp.Content.ReadAsStringAsync();
            }
        }

        private void FtgNetFailed(string netKey, string ficao, string why, bool notFound, int retryAfterMs)
        {
            bool firstFailure;
            int delay = _ftgNetRetry.Failed(netKey, Environment.TickCount, notFound, retryAfterMs, out firstFailure);
            // Only the first failure in a streak is logged, so repeated retries do not flood the
            // log.
            if (!firstFailure) return;
            Log("FTG: taxi network fetch failed for " + ficao + " (publisher \"" + (string.IsNullOrEmpty(SceneryCreator) ? "Default" : SceneryCreator)
                + "\") - " + why + ", next try in " + (delay / 1000.0).ToString("F1", CultureInfo.InvariantCulture) + " s");
        }

        private void MarkServerBack()
        {
            _idleProbes.Succeeded();
            if (_srvLost) Log("server link back");
            _srvLost = false;
        }

        internal void InvalidateDisconnectedState()
        {
            lock (_srvLock)
            {
                // Bumping the generation makes the next PreparePollHealth reset the body gates and
                // near split, forcing a full static map before deltas.
                _connectionGeneration++;
                // In contributor mode the draft poll drives the lights, so the server-fed tables
                // are left as they are.
                if (ContribMode) return;
                _status.Clear(); _ihp.Clear(); _ihpOff.Clear(); _thlLen.Clear(); _leadCut.Clear(); _inop.Clear();
            }
        }

        internal async System.Threading.Tasks.Task PreparePollHealth(bool idle, Func<System.Threading.Tasks.Task> probe)
        {
            // True only on the poll that follows idle polls. It triggers a probe before live
            // polling resumes.
            bool idleResume = _pollWasIdle && !idle;
            _pollWasIdle = idle;
            if (idle) return;
            _idleProbes.Reset();

            if (ContribMode) return;
            int gen = _connectionGeneration;
            if (_pollConnectionGeneration != gen)
            {
                // A new connection needs a fresh full static map before
                // live deltas are applied.
                ResetBodyGates(); NearSplitReset(); _pollConnectionGeneration = gen; idleResume = true;
            }

            // Probes only on resume from idle or after a connection change. Even then it skips
            // when the server answered within the last 6 s. The uint cast keeps the elapsed time
            // correct across TickCount wraparound.
            if (!idleResume || _everReached && unchecked((uint)(Environment.TickCount - _lastOkMs)) <= 6000)
                return;
            // If the probe throws, the reached and last-OK stamps are not updated and the
            // exception reaches the caller.
            await probe();
            _everReached = true;
            _lastOkMs = Environment.TickCount;
            MarkServerBack();
        }

        internal System.Threading.Tasks.Task<string> GetNearestLive(string baseUrl, bool aloft)
        {
            // Long-poll parking is off while FTG is active or the aircraft is aloft, so those
            // updates are fetched without a server-side wait.
            int parkS = _ftgActiveNow || aloft ? 0
                : ServerHealthTiming.ParkSeconds(NEAR_WAIT_S, DarkBudgetMs());
            return HttpWait.GetStringAsync(baseUrl + "&live=1&mapRev=" + _nearMapRev
                + (parkS > 0 ? "&liveRev=" + _nearLiveRev + "&wait=" + parkS : ""));
        }

        internal async System.Threading.Tasks.Task PollIdleHealth(Func<System.Threading.Tasks.Task> probe)
        {
            // Paused or waiting for a driver does not make the server unreachable.
            int now = Environment.TickCount;
            // Due decides pacing from the last success. Begin marks a probe in flight before
            // awaiting, and Failed records the miss before rethrowing.
            if (!_idleProbes.Due(now, _everReached, _lastOkMs)) return;
            _idleProbes.Begin(now);
            try
            {
                await probe();
                _everReached = true;
                _lastOkMs = Environment.TickCount;
                MarkServerBack();
            }
            catch { _idleProbes.Failed(); throw; }
        }

        internal void CheckServerHealth()
        {
            // Loss is declared once, only after the server was reached at least once and the
            // silence exceeds the loss threshold. Further calls return early until MarkServerBack
            // clears _srvLost.
            if (!_everReached || _srvLost ||
                unchecked((uint)(Environment.TickCount - _lastOkMs)) <= ServerHealthTiming.LossMs(ServerIdle, SRV_DARK_MS))
                return;
            _srvLost = true;
            if (!ContribMode)
            {
                lock (_srvLock)
                {
                    // A dead feed must not keep lights lit. In contributor mode
                    // the draft poll keeps driving them instead.
                    _status.Clear(); _ihp.Clear(); _ihpOff.Clear(); _thlLen.Clear(); _leadCut.Clear(); _inop.Clear();
                }
                ResetBodyGates(); NearSplitReset();
                Log("server link lost -> all server-driven lights out");
            }
            else Log("server link lost - the draft keeps driving the lights here");
        }

        // Overlay the live half onto the cached static half of the last /near
        // read. Hidden ids are filtered out of thl and rel, lead-off ids out of
        // leadOut.
        private JObject NearMerge(JObject live)
        {
            var merged = new JObject();
            // A missing "hidden" or "leadOffIds" array gives an empty filter set, so nothing is
            // removed.
            var dead = new HashSet<string>((live["hidden"] as JArray ?? new JArray()).Select(x => (string)x));
            var leadOff = new HashSet<string>((live["leadOffIds"] as JArray ?? new JArray()).Select(x => (string)x));
            foreach (var p in live)
                if (p.Key != "hidden" && p.Key != "leadOffIds") merged[p.Key] = p.Value.DeepClone();
            merged["holds"] = _nearStatic["holds"] != null ? _nearStatic["holds"].DeepClone() : new JArray();
            merged["thl"] = FilterById(_nearStatic["thl"], dead);
            merged["rel"] = FilterById(_nearStatic["rel"], dead);
            merged["leadOn"] = _nearStatic["leadOn"] != null ? _nearStatic["leadOn"].DeepClone() : new JArray();
            merged["leadOut"] = FilterById(_nearStatic["leadOut"], leadOff);
            // relAnchors and offset are added only when cached, unlike the list keys, which always
            // appear as arrays.
            if (_nearStatic["relAnchors"] != null) merged["relAnchors"] = _nearStatic["relAnchors"].DeepClone();
            if (_nearStatic["offset"] != null) merged["offset"] = _nearStatic["offset"].DeepClone();
            return merged;
        }
    }
}
