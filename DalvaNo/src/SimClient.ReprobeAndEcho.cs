/*
 * Sends probe requests for placed objects to the sim in chunks, one chunk per call to ReprobePump.
 * It ends each sweep with a short drain grace, strikes against objects that stay silent, and a
 * longer or shorter gap before the next sweep. It also turns the server's hold JSON into SrvBar
 * records and builds an order-independent signature of those holds. ArmEcho files that signature
 * in _ownSigs under _sigLock, and ResetEcho clears it. The rest writes the user-facing notes for
 * failed pushes and overridden nudges, with pending bars kept under _pushLock and note text under
 * _noteLock.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.WebSockets;
using System.Text;
using System.Windows;
using Microsoft.FlightSimulator.SimConnect;
using Newtonsoft.Json.Linq;

namespace DalvaNo
{
    public partial class SimClient
    {
        /// <summary>
        /// Each call sends at most REPROBE_CHUNK queue entries from _reprobeCursor, so a long queue
        /// is spread over many calls. Because &amp;&amp; binds tighter than ||, the guard returns
        /// when neither _sc nor the send hook exists, or when the queue is empty. The optional now
        /// replaces Environment.TickCount for the timing checks.
        /// </summary>
        private void ReprobePump(int? now = null)
        {
            if (_sc == null && _probeSendHook == null || _reprobeQueue.Count == 0) return;
            int tick = now ?? Environment.TickCount;
            // For example, with 10 queued entries and the cursor at 8, end is 10, whatever the
            // chunk size.
            int end = Math.Min(_reprobeCursor + REPROBE_CHUNK, _reprobeQueue.Count);
            while (_reprobeCursor < end)
            {
                var pl = _reprobeQueue[_reprobeCursor];
                // An entry with ObjId 0 gets no request but still moves the cursor.
                if (pl.ObjId != 0)
                {
                    try
                    {
                        // The id is taken before the send, so every attempt, even a failed one,
                        // uses a fresh number.
                        uint req = ++_reqSeq;
                        // When set, the hook replaces the SimConnect call and gets the same
                        // request id and object id.
                        if (_probeSendHook != null) _probeSendHook(req, pl.ObjId);
                        else _sc.RequestDataOnSimObject((REQ)req, DEF.Probe, pl.ObjId,
                            SIMCONNECT_PERIOD.ONCE, SIMCONNECT_DATA_REQUEST_FLAG.DEFAULT, 0, 0, 0);
                        // Only reached when the send did not throw: a failed send leaves no map
                        // entry and no outstanding count, and that entry is not retried this
                        // sweep.
                        _reprobeReq[req] = pl;
                        _reprobeOutstanding++;
                    }
                    catch { }
                }
                // The cursor always moves, so a failing entry cannot stall the sweep.
                _reprobeCursor++;
            }
            if (_reprobeCursor >= _reprobeQueue.Count)
            {
                // The time all requests went out is recorded once per sweep and later calls reuse
                // it. The grace check below casts the difference to uint, so a TickCount wrap
                // between the two readings still gives the elapsed milliseconds.
                if (!_reprobeAllSent) { _reprobeAllSent = true; _reprobeAllSentAt = tick; }
                // Retire with a tail grace, so answers still in flight across a sweep boundary
                // get used instead of being discarded.
                if (_reprobeOutstanding > 0 && (uint)(tick - _reprobeAllSentAt) < REPROBE_DRAIN_MS)
                    return;
                // Silence belt: with a running sim and evidence of traffic (answers this sweep,
                // or exceptions since the sweep started), each unanswered marker gets a strike;
                // three strikes drop it.
                if (_simRunning && (_reprobeAnswered > 0 || _excUncorr != _excMark))
                {
                    // The evidence branch zeroes the streak, so the backstop below counts only
                    // consecutive sweeps that had no evidence.
                    _noEvidSweeps = 0;
                    int dropped = 0;
                    // Only placements still in _reprobeReq get a strike, and one reaching
                    // PROBE_MISS_DEAD is removed from the queue.
                    foreach (var pl in _reprobeReq.Values)
                        if (pl.ObjId != 0 && ++pl.ProbeMiss >= PROBE_MISS_DEAD) { dropped++; QueueRemove(pl); }
                    if (dropped > 0)
                        Log("silence belt: " + dropped + " object(s) ignored 3 probe sweeps - presumed dead, rebuilding");
                }
                else if (_reprobeReq.Count > 0)
                {
                    // Mute-sim backstop: no answers and no exceptions. After 10 such sweeps in a
                    // row every placement's miss count starts over.
                    _noEvidSweeps++;
                    // For example, nine silent sweeps followed by one sweep with an answer start
                    // the count again from zero.
                    if (_noEvidSweeps >= 10)
                    {
                        _noEvidSweeps = 0;
                        foreach (var pl in _placements) pl.ProbeMiss = 0; // fresh sweeps after the rebuild
                    }
                }
                // Copies the request map before it is cleared below, so the id-to-placement pairs
                // of this sweep outlive the reset.
                _reprobeStrag.Clear();
                foreach (var kv in _reprobeReq) _reprobeStrag[kv.Key] = kv.Value;
                LogDbg("reprobe: done n=" + _reprobeQueue.Count + " wrote=" + _reprobeWrote + " skipped=" + _reprobeSkipped
                    + (_reprobeOutstanding > 0 ? " lost=" + _reprobeOutstanding : "") + (_reprobeCut ? " cut" : ""));
                // Spacing: a productive sweep resets it to 5 min; empty sweeps double it,
                // capped at 20 min.
                if (_reprobeWrote > 0) _reprobeSlowMs = 300000;
                else if (!_reprobeCut) _reprobeSlowMs = Math.Min(1200000, _reprobeSlowMs * 2);
                // Per-sweep state is reset only after the log and spacing code have read it.
                // Empty, uncut sweeps grow the gap from 300000 to 600000 and then 1200000 ms,
                // where it stays; a cut sweep leaves it as it is.
                _reprobeQueue.Clear();
                _reprobeCursor = 0;
                _reprobeReq.Clear();
                _reprobeOutstanding = 0;
                _reprobeAllSent = false;
                _lastReprobe = tick;
            }
        }
        /// <summary>
        /// JObject.Parse throws on malformed JSON or a non-object root, and nothing here catches
        /// that.
        /// </summary>
        private void ParseNearest(string body)
        {
            ApplyServerJson(JObject.Parse(body));
        }
        /// <summary>
        /// A null array gives an empty list, and zone entries or holds without nodes are skipped.
        /// The centre is the mean of all node coordinates, while length and bearing use only the
        /// first and last node.
        /// </summary>
        private List<SrvBar> ParseHolds(JArray holds)
        {
            var outList = new List<SrvBar>();
            if (holds == null) return outList;
            foreach (var h in holds)
            {
                if (IsZone(h)) continue; // hold-zone entries (id contains '#') are not stop-bars
                var nodes = h["nodes"] as JArray;
                if (nodes == null || nodes.Count == 0) continue;
                double clat = 0, clon = 0; int nn = 0;
                var nodeL = new List<(double, double)>();
                foreach (var n in nodes)
                {
                    double la = (double)n["lat"], lo = (double)n["lon"];
                    clat += la; clon += lo; nn++;
                    nodeL.Add((la, lo));
                }
                if (nn == 0) continue;
                double brg = double.NaN, len = 0;
                // A single-node hold keeps Len 0 and Brg NaN, and a bearing is kept only when the
                // end-to-end distance exceeds 0.5.
                if (nodes.Count >= 2)
                {
                    double la1 = (double)nodes[0]["lat"], lo1 = (double)nodes[0]["lon"];
                    double la2 = (double)nodes[nodes.Count - 1]["lat"], lo2 = (double)nodes[nodes.Count - 1]["lon"];
                    len = Haversine(la1, lo1, la2, lo2);
                    if (len > 0.5) brg = BearingDeg(la1, lo1, la2, lo2);
                }
                // Face is NaN when the key is missing or JSON null.
                double face = (h["face"] != null && h["face"].Type != JTokenType.Null) ? (double)h["face"] : double.NaN;
                double[] faces = null;
                var fa = h["faces"] as JArray;
                // Faces must have one entry per arc between neighbouring nodes: 4 nodes need
                // exactly 3 entries, otherwise Faces stays null.
                if (fa != null && nodeL.Count >= 2 && fa.Count == nodeL.Count - 1)
                {
                    // Per-arc variant only when every entry is a number.
                    faces = new double[fa.Count];
                    for (int q = 0; q < fa.Count; q++)
                    {
                        // One non-numeric entry throws away the whole per-arc array, leaving only
                        // the single face.
                        if (fa[q].Type != JTokenType.Integer && fa[q].Type != JTokenType.Float) { faces = null; break; }
                        faces[q] = (double)fa[q];
                    }
                }
                var rw = h["runways"] as JArray;
                // Runway ids are joined with spaces, so ["09","27"] becomes "09 27".
                string rwy = (rw != null && rw.Count > 0) ? string.Join(" ", rw.Select(x => (string)x)) : "";
                int lc = (h["lightCount"] != null && h["lightCount"].Type == JTokenType.Integer) ? (int)h["lightCount"] : 0;
                // type/ihpLights/ihpCentre are optional; absent values default to a plain bar.
                string type = (h["type"] != null && h["type"].Type == JTokenType.String) ? (string)h["type"] : "bar";
                // Any type string other than "ihp" or "bar+ihp" falls back to "bar".
                if (type != "ihp" && type != "bar+ihp") type = "bar";
                List<(double, double)> ihpL = null;
                var il = h["ihpLights"] as JArray;
                if (il != null)
                {
                    ihpL = new List<(double, double)>(il.Count);
                    // Points are two-item arrays, and a point that is not an array, is too short
                    // or fails conversion is dropped alone. A missing key leaves IhpLights null,
                    // while an empty array gives an empty list.
                    foreach (var pt in il) { try { var a = pt as JArray; if (a != null && a.Count >= 2) ihpL.Add(((double)a[0], (double)a[1])); } catch { } }
                }
                double? ihpC = null;
                // A value outside 0 to 1 leaves IhpCentre null.
                if (JNum(h["ihpCentre"], out double dc) && dc >= 0 && dc <= 1) ihpC = dc;
                // Non-LVP intent: an IHP type with ihp == 3.
                bool nonLvp = type != "bar" && h["ihp"] != null && h["ihp"].Type == JTokenType.Integer && (long)h["ihp"] == 3;
                outList.Add(new SrvBar { Id = (string)h["id"], Name = (string)h["name"], Rwy = rwy,
                    Clat = clat / nn, Clon = clon / nn, Brg = brg, Len = len, Face = face, Faces = faces, Nodes = nodeL, LightCount = lc,
                    Type = type, IhpLights = ihpL, IhpCentre = ihpC, IhpNonLvp = nonLvp });
            }
            return outList;
        }
        // Order-normalized signature of the server's markings: holds sorted by id and their
        // properties by name (both Ordinal), so member order does not change the result.
        // '__rev' variants and exclOnly holds are left out.
        static string HoldsSig(JArray holds)
        {
            // Each kept hold becomes "name=value;" pairs ending in '|'. For example,
            // {"lat":1.0,"id":"A"} gives "id=A;lat=1;|".
            if (holds == null) return "";
            var sb = new StringBuilder();
            var kept = holds.OfType<JObject>()
                .Where(h => !((string)h["id"] ?? "").EndsWith("__rev", StringComparison.Ordinal))
                .Where(h => !(h["exclOnly"] != null && h["exclOnly"].Type == JTokenType.Boolean && (bool)h["exclOnly"]))
                .OrderBy(h => (string)h["id"] ?? "", StringComparer.Ordinal);
            foreach (var h in kept)
            {
                foreach (var p in h.Properties().OrderBy(x => x.Name, StringComparer.Ordinal))
                {
                    if (p.Name == "faces" || p.Name == "ihpLights") continue; // per-arc/per-light detail is not part of the signature
                    // An empty excl array is skipped, so it signs the same as a hold without excl.
                    if (p.Name == "excl" && p.Value is JArray xa && xa.Count == 0) continue;
                    sb.Append(p.Name); sb.Append('='); SigTok(p.Value, sb); sb.Append(';');
                }
                sb.Append('|');
            }
            return sb.ToString();
        }
        // Tokens are written by kind, so equal numbers always format the same way.
        static void SigTok(JToken t, StringBuilder sb)
        {
            switch (t.Type)
            {
                case JTokenType.Object:
                    sb.Append('{');
                    // Nested object keys are sorted too, so the whole tree is order-independent.
                    foreach (var p in ((JObject)t).Properties().OrderBy(x => x.Name, StringComparer.Ordinal)) { sb.Append(p.Name); sb.Append(':'); SigTok(p.Value, sb); sb.Append(','); }
                    sb.Append('}');
                    break;
                case JTokenType.Array:
                    sb.Append('[');
                    foreach (var x in (JArray)t) { SigTok(x, sb); sb.Append(','); }
                    sb.Append(']');
                    break;
                case JTokenType.Integer:
                case JTokenType.Float:
                    // Integer 2 and float 2.0 both give "2", and 0.123456789 gives "0.1234568".
                    // The invariant culture keeps '.' as the decimal separator.
                    sb.Append(Math.Round((double)t, 7).ToString("0.#######", System.Globalization.CultureInfo.InvariantCulture));
                    break;
                case JTokenType.Boolean:
                    sb.Append((bool)t ? '1' : '0');
                    break;
                case JTokenType.Null:
                case JTokenType.Undefined:
                    sb.Append('~'); // never matches any number form
                    break;
                default:
                    // Strings and other kinds use their plain text, without quotes.
                    sb.Append(t.ToString());
                    break;
            }
        }
        /// <summary>
        /// Clears all echo and note state. Each group is cleared under the lock that guards it, and
        /// the locks are taken one after another, never nested.
        /// </summary>
        private void ResetEcho()
        {
            _lastGeoStr = ""; _lastLeadStr = "";
            _localHoldsStr = "";
            _reaimPend = false;
            lock (_sigLock) { _ownSigs.Clear(); _nudgeIds.Clear(); _echoIds.Clear(); _armedBars.Clear(); _srvSigSeen = null; _selfArmAt = 0; }
            lock (_pushLock) { _pushPend.Clear(); }
            lock (_noteLock) { _pushNote = null; _backNote = null; _pushBad.Clear(); _backBad.Clear(); }
        }
        // Bar names for the notes: the hold's name, id as fallback, '__rev' suffix folded.
        private static List<string> BarLabels(JArray dh, IEnumerable<string> ids)
        {
            var outL = new List<string>();
            foreach (var raw in ids)
            {
                if (string.IsNullOrEmpty(raw)) continue;
                // Drops the five-character "__rev" suffix, so "X__rev" and "X" give one label.
                string u = raw.EndsWith("__rev", StringComparison.Ordinal) ? raw.Substring(0, raw.Length - 5) : raw;
                string nm = u;
                // The first hold with a matching id wins, and an empty name keeps the id as the
                // label.
                if (dh != null) foreach (var h in dh) if ((string)h["id"] == u) { string nh = (string)h["name"]; if (string.IsNullOrEmpty(nh)) break; nm = nh; break; }
                if (!outL.Contains(nm)) outL.Add(nm);
            }
            return outL;
        }
        private static string JoinBars(List<string> names)
        {
            if (names == null || names.Count == 0) return "the bar you moved";
            // Sorts a copy, so the caller's list keeps its order.
            var s = names.ToList();
            s.Sort(StringComparer.Ordinal); // stable order
            // Six names give "A, B, C, D and 2 more".
            if (s.Count > 4) return string.Join(", ", s.Take(4)) + " and " + (s.Count - 4) + " more";
            return string.Join(", ", s);
        }
        /// <summary>
        /// Called here from inside _noteLock, which guards _backBad and _backNote.
        /// </summary>
        private void BackNoteText()
        {
            _backNote = _backBad.Count == 0 ? null
                : JoinBars(_backBad) + " went back to where the server has them - those nudges never reached it. Move them again.";
        }
        private void ServerWon(List<string> bars)
        {
            string fire;
            lock (_noteLock)
            {
                foreach (var b in bars) if (!_backBad.Contains(b)) _backBad.Add(b);
                string before = _backNote;
                BackNoteText();
                // _backBad only grows here, so reporting the same bars again leaves the text
                // unchanged and logs nothing.
                if (_backNote == before) return; // nothing new - note unchanged
                fire = _backNote;
            }
            LogErr(fire); // once per distinct set
        }
        private void PushOk()
        {
            // Pending bars are cleared even when no note was showing, but the recovery message is
            // logged only if a failure note was active.
            lock (_pushLock) { _pushPend.Clear(); }
            lock (_noteLock)
            {
                if (_pushNote == null) return;
                _pushNote = null; _pushBad.Clear();
            }
            Log("draft push recovered - the server's copy is up to date again");
        }
        // kind: 1 editing session expired / 2 edit refused by the server / anything else no answer.
        private void PushFailed(int kind, int http, string err)
        {
            // An http of 0 means there was no HTTP status, so the error text, or "?", is logged
            // instead.
            LogDbg("draft push attempt failed: " + (http == 0 ? (err ?? "?") : "HTTP " + http));
            List<string> batch;
            // Takes a snapshot and releases _pushLock before taking _noteLock, so the two locks
            // are never held together. _pushPend is not cleared here and stays until PushOk.
            lock (_pushLock) { batch = _pushPend.ToList(); }
            string note;
            lock (_noteLock)
            {
                foreach (var b in batch) if (!_pushBad.Contains(b)) _pushBad.Add(b);
                string names = JoinBars(_pushBad);
                switch (kind)
                {
                    case 1:  note = "Not saved: " + names + " - this editing session has expired on the server. Switch Contribution Mode off and on, then redo the move."; break;
                    case 2:  note = "Not saved: " + names + " - the server turned the edit down (HTTP " + http + "). Nudging again won't fix it; redo the move in the web editor."; break;
                    default: note = "Not saved: " + names + " - the server isn't answering. The moves are still only in the sim; when it answers again, one more nudge sends the whole draft."; break;
                }
                // A repeat failure of the same kind with the same bars logs nothing. A new kind or
                // a new bar changes the text and logs it.
                if (_pushNote == note) return; // same note as before: logged once
                _pushNote = note;
            }
            LogErr(note);
        }
        private void ArmEcho(JArray dh)
        {
            // The signature is built outside the lock, which then only guards the list updates.
            string nowSig = HoldsSig(dh);
            lock (_sigLock)
            {
                // An empty ring starts with the last server sighting as its head.
                if (_ownSigs.Count == 0 && _srvSigSeen != null) _ownSigs.Add(_srvSigSeen);
                // Our own write joins the ring unless it is already the newest entry.
                if (_ownSigs.Count == 0 || _ownSigs[_ownSigs.Count - 1] != nowSig) _ownSigs.Add(nowSig);
                // RemoveAt(1) keeps index 0, so the head stays pinned. When a 17th entry arrives,
                // the second-oldest is dropped.
                if (_ownSigs.Count > 16) _ownSigs.RemoveAt(1);
                // The bounded echo wait starts at arm time.
                _selfArmAt = Environment.TickCount;
            }
        }
    }
}
