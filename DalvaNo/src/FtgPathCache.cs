/*
 * Decides which path entries of a polled live object are usable. Embedded paths pass straight
 * through. Otherwise a fetched paths body is kept per airport and reused only for paths whose
 * revision still matches. ResolveAsync reads state under _gate and fetches outside it, then checks
 * _reset to discard results that an airport change or Reset overtook.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;

namespace DalvaNo {
    /// FTG paths-sidecar cache for the MSFS bridge: reuses only a matching generation,
    /// drops everything on an airport change or reset, and revalidates with an ETag.
    /// The fetch closure is injected by the caller.
    internal sealed class FtgPathCache {
        private readonly object _gate = new object();
        private string _icao = "";
        private string _etag = "";
        private JObject _body;
        /// <summary>
        /// Bumped by every clear, so an async call can tell that the state changed while it
        /// awaited.
        /// </summary>
        private int _reset;

        public void Reset() { lock (_gate) { _icao = _etag = ""; _body = null; _reset++; } }

        private static string Epoch(JObject body) { return (string)body["pathEpoch"] ?? ""; }

        /// null when live embeds its paths. Empty when live omits pathRev.
        public static Dictionary<string, string> ExpectedTokens(JObject live) {
            if (live["paths"] is JObject) return null;
            var tokens = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            var pathRev = live["pathRev"] as JObject;
            if (pathRev != null) foreach (var pr in pathRev)
                if (pr.Value.Type == JTokenType.String && !string.IsNullOrEmpty((string)pr.Value))
                    tokens[pr.Key] = Epoch(live) + ":" + (string)pr.Value;
            return tokens;
        }

        private static bool SameGeneration(JObject live, JObject cached) {
            // Same generation means an integer pathSeq equal to the cached one, the same epoch and
            // an identical pathRev object; in that case no fetch is needed.
            return cached != null && live["pathSeq"] is JValue && live["pathSeq"].Type == JTokenType.Integer
                   && JToken.DeepEquals(live["pathSeq"], cached["pathSeq"])
                   && Epoch(live) == Epoch(cached)
                   && live["pathRev"] is JObject
                   && JToken.DeepEquals(live["pathRev"], cached["pathRev"]);
        }

        /// <summary>
        /// Lazy iterator that runs only when the caller enumerates it, yielding each cached path
        /// whose non-empty revision string in live pathRev equals the cached one under the same
        /// epoch.
        /// </summary>
        private static IEnumerable<KeyValuePair<string, JToken>> MatchingPaths(JObject live, JObject cached) {
            if (cached == null || Epoch(live) != Epoch(cached)) yield break;
            var wanted = live["pathRev"] as JObject;
            var have = cached["pathRev"] as JObject;
            if (wanted == null || have == null) yield break;
            var snapshot = cached["paths"] as JObject;
            if (snapshot == null) yield break;
            foreach (var path in snapshot) {
                if (live["pathRev"] is JObject && (wanted[path.Key] == null || wanted[path.Key].Type != JTokenType.String))
                    continue;
                if (live["pathRev"] is JObject && have[path.Key] != null && have[path.Key].Type == JTokenType.String
                    && !string.IsNullOrEmpty((string)wanted[path.Key]) && (string)wanted[path.Key] == (string)have[path.Key])
                    yield return path;
            }
        }

        /// fetch(etag, onETag) returns the body text, or null when there is no new body.
        public async Task<IEnumerable<KeyValuePair<string, JToken>>> ResolveAsync(
            string icao, JObject live, Func<string, Action<string>, Task<string>> fetch) {
            var embedded = live["paths"] as JObject;
            // With embedded paths the sidecar is not needed, so the cache is cleared and those
            // paths are returned as they are.
            if (embedded != null) { Reset(); return (IEnumerable<KeyValuePair<string, JToken>>)embedded; }
            string etag; JObject cached; int reset;
            lock (_gate) {
                // A new airport clears the body and the ETag and bumps _reset, which invalidates
                // calls still in flight for the old airport.
                if (_icao != icao) { _icao = icao; _etag = ""; _body = null; _reset++; }
                cached = _body; etag = _etag; reset = _reset;
            }
            if (!SameGeneration(live, cached)) {
                try {
                    string nextEtag = etag;
                    // The ETag is sent only when a body is cached, and the callback records any
                    // new ETag into nextEtag.
                    string text = await fetch(cached == null ? "" : etag, e => nextEtag = e);
                    if (text != null) {
                        var cand = JObject.Parse(text);
                        // A body for another airport, or one lacking paths, pathRev or an integer
                        // pathSeq, throws, so the catch keeps the old body and ETag.
                        if (!string.Equals((string)cand["icao"], icao, StringComparison.OrdinalIgnoreCase)
                            || !(cand["paths"] is JObject) || !(cand["pathRev"] is JObject)
                            || cand["pathSeq"] == null || cand["pathSeq"].Type != JTokenType.Integer
                            || (cand["pathEpoch"] != null && cand["pathEpoch"].Type != JTokenType.String))
                            throw new FormatException("Invalid FTG paths response");
                        cached = cand;
                    }
                    lock (_gate) {
                        // Reset or an airport change happened during the await, so this result
                        // belongs to stale state and is dropped.
                        if (_reset != reset) return Enumerable.Empty<KeyValuePair<string, JToken>>();
                        // No new body while the generation still differs: drop the ETag so the
                        // next poll refetches.
                        _body = cached;
                        _etag = text == null && !SameGeneration(live, cached) ? "" : nextEtag;
                    }
                } catch { /* keep the cached body */ }
            }
            lock (_gate) if (_reset != reset) return Enumerable.Empty<KeyValuePair<string, JToken>>();
            return MatchingPaths(live, cached);
        }
    }
}
