/*
 * Keeps the simulator's light placements in step with server state, stores user settings, keeps a
 * diagnostics log and makes conditional HTTP fetches. The put-back routine copies shared server
 * and position state under two separate locks and decides whether greens may show. It rebuilds the
 * "ftgpb" placements only when a hash of its inputs changes, the aircraft has moved, or the set
 * has gone, and it reuses objects already at the same key. Removals go through QueueRemove and
 * RemoveAll, which queue object ids for deletion and drop pending request mappings. Log lines go
 * into a versioned 600-entry buffer, read through GetLogSince, and are also appended to a file.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.FlightSimulator.SimConnect;
using System.Windows;
using MessageBox = System.Windows.MessageBox;
using Newtonsoft.Json.Linq;

namespace DalvaNo
{
    public partial class SimClient
    {
        // Client-side put-back of the greens along the committed path. segs are the edges
        // kept by the server; the placements carry the id "ftgpb". Rebuilt only when the
        // applied key changes, the slow-moving aircraft has moved on, or the set went missing.
        private void ApplyFtgPutback()
        {
            // Snapshot the shared state; never hold both locks together.
            double aLat, aLon; List<double[]> segs; bool pubOwnPub, havePos; double gsMs; bool inAir;
            string pubKey;
            // The key defaults to an empty string so the length and index checks below never see
            // null.
            lock (_srvLock) { segs = _ftgPbSegs; pubOwnPub = _ftgNetOwnPub; pubKey = _ftgNetKey ?? ""; }
            // Counts as airborne only with a valid position and a height above ground of at least
            // AGL_LIMIT_M.
            lock (_posLock) { aLat = _lat; aLon = _lon; gsMs = _gsMs; havePos = _havePos; inAir = _havePos && _aglM >= AGL_LIMIT_M; }
            bool ftgAct = _ftgActiveNow && _ftgActIcao == Airport;
            string apt = Airport ?? "";
            // The key must be the airport code followed at once by '|'. With airport "ABCD", the
            // key "abcd|x" passes because the prefix match ignores case, while "ABCDE|x" fails
            // because index 4 holds 'E'. The length guard keeps that index in range.
            bool keyOk = apt.Length > 0 && pubKey.Length > apt.Length && pubKey[apt.Length] == '|'
                         && pubKey.StartsWith(apt, StringComparison.OrdinalIgnoreCase);
            bool allow = havePos && !inAir && pubOwnPub && keyOk && segs != null && segs.Count > 0
                         && !ftgAct && FtgRemovalsActive && GroundGateOpen && !PutbackDark;
            // Bus health is folded into the lowest bit of desiredKey, so a change in bus health
            // alone forces a rebuild even when the segments are the same.
            bool bidiOk = !BidiDead;
            // The applied state covers the segment set, the airport, the key, the radius and the bus health.
            int desiredKey = !allow ? 0 : ((((527 + segs.Count) * 31 + apt.GetHashCode()) * 31
                             + pubKey.GetHashCode()) * 31 + PutbackRadiusM) * 2 + (bidiOk ? 1 : 0);
            // Counts as a move only while slower than GATE_GS_MS and more than 150 m from the last
            // build point, so fast taxiing never triggers a rebuild.
            bool moving = allow && gsMs < GATE_GS_MS && Haversine(aLat, aLon, _pbAtLat, _pbAtLon) > 150.0;
            // Catches put-back placements that were dropped elsewhere while the key stayed the
            // same.
            bool missing = allow && !_placements.Any(pl => pl.Id == "ftgpb");
            // While the state is disallowed the key is 0, so after the first clear, later
            // disallowed calls return here.
            if (desiredKey == _pbAppliedKey && !moving && !missing) return;
            // Records the key and position before building, so the next call compares against this
            // build.
            _pbAppliedKey = desiredKey; _pbAtLat = aLat; _pbAtLon = aLon;
            var kept = new Dictionary<string, Placement>();
            // Indexes the existing put-back placements by PbKey. If two share a key, the later one
            // wins the dictionary slot.
            foreach (Placement pl in _placements) if (pl.Id == "ftgpb") kept[PbKey(pl)] = pl;
            if (!allow)
            {
                // With put-back disallowed, every "ftgpb" object is queued for removal and taken
                // out of the list.
                foreach (Placement pl in _placements) if (pl.Id == "ftgpb") QueueRemove(pl);
                _placements.RemoveAll(delegate (Placement pl) { return pl.Id == "ftgpb"; });
                return;
            }
            // A radius of 3000, the top of the range LoadSettings allows, means no distance limit.
            double rad = PutbackRadiusM >= 3000 ? double.MaxValue : PutbackRadiusM;
            // Chain consecutive segments into connected runs, then order the runs by distance.
            var grouped = new List<List<double[]>>();
            foreach (double[] sg in segs)
            {
                var lastGrp = grouped.Count > 0 ? grouped[grouped.Count - 1] : null;
                var lastSg = lastGrp != null ? lastGrp[lastGrp.Count - 1] : null;
                // Segments are read as start lat/lon in slots 0–1 and end lat/lon in slots 2–3. A
                // segment joins only the newest run, and only if its start lies within 0.5 of that
                // run's last end, so the input order decides the grouping.
                if (lastSg != null && Haversine(lastSg[2], lastSg[3], sg[0], sg[1]) < 0.5) lastGrp.Add(sg);
                else grouped.Add(new List<double[]> { sg });
            }
            // Each run is scored by its nearest segment midpoint. Runs beyond the radius plus 60 m
            // are dropped, and the nearest runs come first, so the 3000-object cap is spent close
            // to the aircraft. With no limit, rad + 60 stays at MaxValue, so every run passes.
            List<double[]> ordered = grouped
                .Select(c => new { c, d = c.Min(s => Haversine(aLat, aLon, (s[0] + s[2]) / 2, (s[1] + s[3]) / 2)) })
                .Where(x => x.d <= rad + 60.0)
                .OrderBy(x => x.d).SelectMany(x => x.c).ToList();
            // Null when there is no radius, so LayGreensWalk is given no rim test.
            Func<double, double, bool> beyondRim = rad == double.MaxValue ? (Func<double, double, bool>)null
                : delegate (double la, double lo) { return Haversine(aLat, aLon, la, lo) > rad; };
            // LayGreensWalk appends to _placements, so first marks where this build's output
            // begins.
            int capHit = 0, first = _placements.Count;
            int keepN = LayGreensWalk(ordered, "ftgpb", 3000, ref capHit, beyondRim, bidiOk);
            var restKeys = new HashSet<string>();
            // Drops newly appended placements whose key repeats within this build. The j-- keeps
            // the index right after each removal.
            for (int j = first; j < _placements.Count; j++)
                if (!restKeys.Add(PbKey(_placements[j]))) _placements.RemoveAt(j--);
            // Greens already placed at the same spot are retained; only the rest is removed.
            int nAdd = _placements.Count - first, reused = 0;
            // Walks backwards so RemoveAt never shifts entries not yet visited. A new placement
            // that matches an old key is discarded and the old live object stays, so afterwards
            // kept holds only the stale ones.
            for (int j = _placements.Count - 1; j >= first; j--)
                if (kept.Remove(PbKey(_placements[j]))) { _placements.RemoveAt(j); reused++; }
            // Stale objects are queued for removal in the simulator and then taken out of the
            // list.
            foreach (Placement pl in kept.Values) QueueRemove(pl);
            if (kept.Count > 0)
            {
                var left = new HashSet<Placement>(kept.Values);
                _placements.RemoveAll(delegate (Placement pl) { return left.Contains(pl); });
            }
            // The log line reports edges kept out of edges received, the radius, the green count,
            // and the reused, new and removed objects.
            LogDbg(string.Format("ftgpb: put-back -> {0}/{1} edges within ", keepN, segs.Count)
                + (rad == double.MaxValue ? "unlimited" : ((int)rad).ToString() + " m") + string.Format(
                ", {0} steady greens in {1} objects ({2} kept, {3} new, {4} gone)", capHit, nAdd, reused, nAdd - reused, kept.Count)
                + (capHit >= 3000 ? " (CAPPED)" : ""));
        }

        private void ClearServerLights()
        {
            // Does nothing in ContribMode. Otherwise _inop is cleared only when one of the other
            // collections held entries.
            if (ContribMode) return;
            bool any;
            lock (_srvLock)
            {
                any = _status.Count > 0 || _ihp.Count > 0 || _ihpOff.Count > 0 || _thlLen.Count > 0 || _leadCut.Count > 0;
                if (any) { _status.Clear(); _ihp.Clear(); _ihpOff.Clear(); _thlLen.Clear(); _leadCut.Clear(); _inop.Clear(); }
            }
            // Runs even when nothing was cleared, so the next poll fetches full bodies instead of
            // relying on cached ETags.
            ResetBodyGates();  // force a full refetch after the clear
            if (any) Log("airborne (>1000 ft AGL) - server-driven lights out");
        }
        private void ClearFtgGreens()
        {
            bool had;
            lock (_srvLock)
            {
                // Any path hash, lit id, window or nonzero draft sequence counts as state to
                // clear. The collections are replaced or emptied in one pass under the lock.
                had = _ftgPathsHash.Length > 0 || _ftgLitIds.Count > 0 || _ftgWins.Count > 0 || _ftgDraftSeq != 0;
                if (had)
                {
                    _ftgPaths = new List<double[][]>();
                    _ftgPathCs = new List<string>();
                    _ftgPathsHash = "";
                    _ftgWins.Clear();
                    _ftgHoldBars.Clear();
                    _ftgLitIds.Clear();
                    _ftgDraftSegs = new List<double[]>();
                    _ftgDraftSeq = 0;
                }
            }
            if (had) LogDbg("ftg: lit state cleared (airborne >1000 ft AGL)");
        }
        private void QueueRemove(Placement pl)
        {
            if (pl == null) return;
            // Only ids still held in _liveIds are queued, so a second call for the same placement
            // queues nothing.
            if (pl.ObjId != 0 && _liveIds.Remove(pl.ObjId)) _toRemove.Enqueue(pl.ObjId);
            pl.ObjId = 0;
            // Drops the mapping from the placement's last request id, so that id no longer
            // resolves to this placement.
            if (pl.Pending) { _byReq.Remove(pl.LastRid); pl.Pending = false; }
        }
        private void RemoveAll()
        {
            // Queues every live object for removal. The placements stay in the list, reset to
            // unplaced and not pending, and both request maps are emptied.
            foreach (uint id in _liveIds.Keys) _toRemove.Enqueue(id);
            _liveIds.Clear();
            foreach (Placement pl in _placements) { pl.ObjId = 0; pl.Pending = false; }
            _byReq.Clear();
            _bySend.Clear();
        }

        public void ToggleBar(string id)
        {
            if (id == null) return;
            // The lock covers only the bar lookup. The manual set is changed after the lock is
            // released.
            lock (_srvLock)
                foreach (SrvBar b in _srvBars)
                    if (b.Id == id && b.Type == "ihp") return;  // IHP bars are not toggled manually
            // Flips membership: an id already present is removed, otherwise it is added.
            if (!_manual.Remove(id)) _manual.Add(id);
        }
        public void SetTestAll(bool on) { TestAll = on; }
        /// <summary>
        /// Clears every manual toggle as well as test mode.
        /// </summary>
        public void AllOff() { _manual.Clear(); TestAll = false; }

        // ---- persistence ----
        private static string SettingsPath
        {
            // Resolves to a DalvaNo folder under the user's roaming application data.
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "DalvaNo", "settings.json"); }
        }
        private void LoadSettings()
        {
            // Any failure, such as unparsable JSON or a value of the wrong type, is swallowed.
            // Fields set before the failure keep their new values, and the rest keep their current
            // ones.
            try
            {
                // With no file, both one-time flags are set, so their migrations never run on a
                // fresh install. Nothing is saved at this point.
                if (!File.Exists(SettingsPath)) { FirstRun = true; HideOthersFtgOnce = true; FtgFlareOnce = true; return; }
                JObject o = JObject.Parse(File.ReadAllText(SettingsPath));
                if (o["dayBright"] != null) DayBright = Clamp((int)o["dayBright"]);
                if (o["duskBright"] != null) DuskBright = Clamp((int)o["duskBright"]);
                if (o["nightBright"] != null) NightBright = Clamp((int)o["nightBright"]);
                // FTG brightness falls back to the bar brightness.
                FtgDayBright = o["ftgDayBright"] != null ? Clamp((int)o["ftgDayBright"]) : DayBright;
                FtgDuskBright = o["ftgDuskBright"] != null ? Clamp((int)o["ftgDuskBright"]) : DuskBright;
                // If the file lacks a true ftgFlareOnce, the next lines overwrite these three with
                // their defaults and set _ftgFlareReset. That flag also resets FtgMinBright and
                // triggers a save.
                FtgNightBright = o["ftgNightBright"] != null ? Clamp((int)o["ftgNightBright"]) : NightBright;
                // One-time reset of the FTG brightness to its defaults.
                if (o["ftgFlareOnce"] != null && (bool)o["ftgFlareOnce"]) FtgFlareOnce = true;
                else { FtgDayBright = FTG_DAY_DEF; FtgDuskBright = FTG_DUSK_DEF; FtgNightBright = FTG_NIGHT_DEF; FtgFlareOnce = true; _ftgFlareReset = true; }
                if (o["autoBright"] != null) AutoBrightOn = (bool)o["autoBright"];
                if (o["minBright"] != null) MinBright = Clamp((int)o["minBright"]);
                if (o["maxBright"] != null) MaxBright = Clamp((int)o["maxBright"]);
                FtgMinBright = o["ftgMinBright"] != null ? Clamp((int)o["ftgMinBright"]) : MinBright;
                FtgMaxBright = o["ftgMaxBright"] != null ? Clamp((int)o["ftgMaxBright"]) : MaxBright;
                if (_ftgFlareReset) FtgMinBright = FTG_AUTO_MIN_DEF;
                if (o["suppressScenery"] != null) SuppressScenery = (bool)o["suppressScenery"];
                // Bits outside HIDE_ALL are masked off. The older boolean lightOnly is used only
                // when hideFixtures is missing.
                if (o["hideFixtures"] != null) HideFixtures = (int)o["hideFixtures"] & HIDE_ALL;
                else if (o["lightOnly"] != null && (bool)o["lightOnly"]) HideFixtures = HIDE_ALL;  // old toggle: all three hidden
                if (o["idRender"] != null) IdRender = (bool)o["idRender"];
                if (o["ftgAutoAccept"] != null) FtgAutoAccept = (bool)o["ftgAutoAccept"];
                if (o["hideFtgCard"] != null) HideFtgCard = (bool)o["hideFtgCard"];
                if (o["hideOthersFtg"] != null) HideOthersFtg = (bool)o["hideOthersFtg"];
                // Turns HideOthersFtg on once for files that predate the flag, even if the file
                // stored it as false.
                if (o["hideOthersFtgOnce"] != null && (bool)o["hideOthersFtgOnce"]) HideOthersFtgOnce = true;
                else { HideOthersFtg = true; HideOthersFtgOnce = true; _hideOthersFlipped = true; }  // one-time default flip ON
                // Clamped to the range 150..3000. For example, a stored 5000 becomes 3000, which
                // ApplyFtgPutback treats as unlimited.
                if (o["putbackRadius"] != null) PutbackRadiusM = Math.Max(150, Math.Min(3000, (int)o["putbackRadius"]));
                if (o["hidePutbackDay"] != null) HidePutbackDay = (bool)o["hidePutbackDay"];
                if (o["spawnRate"] != null) SpawnRate = NormSpawnRate((string)o["spawnRate"]);
                // The older lightSpill key is used only when false, which clears the mask. When
                // true, the current mask is kept.
                if (o["lightSpillMask"] != null) LightSpillMask = (int)o["lightSpillMask"] & SPILL_ALL;
                else if (o["lightSpill"] != null && !(bool)o["lightSpill"]) LightSpillMask = 0;  // old toggle
                if (o["startMinimized"] != null) StartMinimized = (bool)o["startMinimized"];
                if (o["logLevel"] != null) LogLevelSetting = Math.Max(0, Math.Min(1, (int)o["logLevel"]));
                var pubs = o["publishers"] as JObject;
                // Entries with a null or empty value are skipped, so they never override a map
                // entry.
                if (pubs != null) foreach (var kv in pubs)
                {
                    if (!string.IsNullOrEmpty((string)kv.Value)) _pubMap[kv.Key] = (string)kv.Value;
                }
                // PubPicks is a separate copy with case-insensitive keys.
                PubPicks = new Dictionary<string, string>(_pubMap, StringComparer.OrdinalIgnoreCase);
                // Saving only when a migration fired writes the once flags as true, so the next
                // load skips the migrations.
                if (_hideOthersFlipped || _ftgFlareReset) SaveSettings();   // persist the one-time changes
            }
            catch { }
        }
        private void SaveSettings()
        {
            try
            {
                // Creates the settings folder if needed. Every setting is written out in full, and
                // any write failure is swallowed.
                Directory.CreateDirectory(Path.GetDirectoryName(SettingsPath));
                var pubs = new JObject();
                foreach (KeyValuePair<string, string> kv in _pubMap) pubs[kv.Key] = kv.Value;
                JObject o = new JObject {
                    ["dayBright"] = DayBright, ["duskBright"] = DuskBright, ["nightBright"] = NightBright,
                    ["ftgDayBright"] = FtgDayBright, ["ftgDuskBright"] = FtgDuskBright, ["ftgNightBright"] = FtgNightBright,
                    ["autoBright"] = AutoBrightOn, ["minBright"] = MinBright, ["maxBright"] = MaxBright,
                    ["ftgMinBright"] = FtgMinBright, ["ftgMaxBright"] = FtgMaxBright, ["hideFixtures"] = HideFixtures,
                    ["idRender"] = IdRender, ["ftgAutoAccept"] = FtgAutoAccept, ["hideFtgCard"] = HideFtgCard,
                    ["hideOthersFtg"] = HideOthersFtg, ["hideOthersFtgOnce"] = HideOthersFtgOnce,
                    ["ftgFlareOnce"] = FtgFlareOnce, ["putbackRadius"] = PutbackRadiusM, ["hidePutbackDay"] = HidePutbackDay,
                    ["spawnRate"] = SpawnRate, ["lightSpillMask"] = LightSpillMask, ["startMinimized"] = StartMinimized,
                    ["suppressScenery"] = SuppressScenery, ["logLevel"] = LogLevelSetting, ["publishers"] = pubs,
                };
                File.WriteAllText(SettingsPath, o.ToString());
            }
            catch { }
        }

        // Bar states for the status window: bars, THLs, RELs and lead-outs.
        public List<BarState> SnapshotBars()
        {
            // Snapshots of server state taken under the lock let the rest of the method run
            // without holding it. _placements itself is read outside the lock.
            var dict = new Dictionary<string, bool>();
            var ihpdict = new Dictionary<string, bool>();
            var inopset = new HashSet<string>();
            var thlItems = new List<SrvThl>();
            var names = new Dictionary<string, string>();   // bar id -> display name
            var barRwy = new Dictionary<string, string>();  // bar id -> runway
            var barKind = new Dictionary<string, string>();  // bar id -> kind
            // Lead-out rows are named after their parent bar, or its runway for HP bars.
            string leadDisp(string bid)
            {
                string nm;
                // An unnamed parent bar whose id starts with HP and a digit and has a known runway
                // shows as "RWY " plus that runway. For example, HP3 on runway 09 shows as "RWY
                // 09". Otherwise the raw id is shown.
                if (!names.TryGetValue(bid ?? "", out nm))
                {
                    string r;
                    if (!System.Text.RegularExpressions.Regex.IsMatch(bid ?? "", @"^HP\d") || !barRwy.TryGetValue(bid, out r)) return bid;
                    return "RWY " + r;
                }
                return nm;
            }
            lock (_srvLock)
            {
                dict = new Dictionary<string, bool>(_status);
                ihpdict = new Dictionary<string, bool>(_ihp);
                inopset = new HashSet<string>(_inop);
                thlItems = _srvThl.ToList();
                foreach (SrvBar b in _srvBars)
                    if (b.Id != null)
                    {
                        if (!string.IsNullOrEmpty(b.Name)) names[b.Id] = b.Name;
                        if (!string.IsNullOrEmpty(b.Rwy)) barRwy[b.Id] = b.Rwy;
                        // "ihp" maps to IHP, "bar+ihp" to STOP+IHP, and any other type to STOP.
                        barKind[b.Id] = b.Type == "ihp" ? "IHP" : b.Type == "bar+ihp" ? "STOP+IHP" : "STOP";
                    }
            }
            var agg = new Dictionary<string, BarState>();
            var aggT = new Dictionary<string, BarState>();  // THL bars keyed by THL-* id
            var aggR = new Dictionary<string, BarState>();  // REL rows
            var aggL = new Dictionary<string, BarState>();  // lead-out rows
            // Builds one THL row per server id, with the first entry winning. For example,
            // "THL-09L" becomes the row "THL 09L".
            foreach (SrvThl t in thlItems)
                if (!string.IsNullOrEmpty(t.Id) && !aggT.ContainsKey(t.Id))
                {
                    string seg = t.Id.Replace("THL-", "");
                    bool sv; aggT[t.Id] = new BarState { Id = "THL " + seg, Disp = "THL " + seg, Link = "thl", Rwy = seg,
                        IsThl = true, ServerLit = dict.TryGetValue(t.Id, out sv) && sv, Inop = inopset.Contains(t.Id) };
                }
            foreach (Placement pl in _placements)
            {
                // Node, FTG and lead-out placements get no row. Lead rows come only from
                // placements flagged IsLead.
                if (pl.IsNode || pl.IsFtg) continue;
                if (pl.IsLeadOut) continue;
                bool lit; dict.TryGetValue(pl.Id, out lit);
                // When several flags are set, THL takes precedence, then REL, then lead, and
                // anything else counts as a bar.
                var src = pl.IsThl ? aggT : pl.IsRel ? aggR : pl.IsLead ? aggL : agg;
                BarState bs;
                if (!src.TryGetValue(pl.Id, out bs))
                {
                    string seg = (pl.Id ?? "").Replace("THL-", "").Replace("THL ", "");
                    // REL rows drop their "REL-RA-" or "REL-" prefix. Lead rows use their parent
                    // bar's name through leadDisp.
                    string disp = pl.IsRel ? (pl.Id ?? "").Replace("REL-RA-", "").Replace("REL-", "") : pl.IsThl ? "THL " + seg
                        : pl.IsLead ? leadDisp(pl.Rwy) : (names.TryGetValue(pl.Id ?? "", out string nm) ? nm
                        : (Regex.IsMatch(pl.Id ?? "", @"^HP\d") && !string.IsNullOrEmpty(pl.Rwy) ? "RWY " + pl.Rwy : pl.Id));
                    // Lead-outs show the runway of their parent bar; anything without a runway is APRON.
                    string brw = pl.IsThl ? seg : pl.IsLead ? (barRwy.TryGetValue(pl.Rwy ?? "", out string rr) ? rr : "APRON") : (string.IsNullOrEmpty(pl.Rwy) ? "APRON" : pl.Rwy);
                    // Lead rows take their parent bar's runway from barRwy. A bar with no runway
                    // is filed under APRON.
                    bool isBar = !pl.IsThl && !pl.IsRel && !pl.IsLead;  // bars = STOP bars + HPs only
                    string bk;
                    // Manual toggles never show on THL or REL rows, and amber shows only on bars
                    // whose IHP entry is true.
                    bs = new BarState { Id = pl.IsThl ? "THL " + seg : pl.Id, Disp = disp, Link = pl.Link, Rwy = brw,
                        ServerLit = lit, IsThl = pl.IsThl, IsRel = pl.IsRel, IsLead = pl.IsLead,
                        FocusId = pl.IsLead ? pl.Rwy : (pl.IsThl ? null : pl.Id),
                        ManualOn = !pl.IsThl && !pl.IsRel && _manual.Contains(pl.Id),
                        AmberLit = isBar && ihpdict.TryGetValue(pl.Id, out bool alt) && alt,
                        Kind = isBar && barKind.TryGetValue(pl.Id, out bk) ? bk : null,
                        Inop = inopset.Contains(pl.Id) };
                    src[pl.Id] = bs;
                }
                // A live object counts as placed; glows only when they are the "__rev" kind.
                if (pl.ObjId != 0 && (!pl.IsGlow || pl.Id.EndsWith("__rev", StringComparison.Ordinal))) bs.Placed = true;
            }
            // Inoperative THL and REL ids still get a row when no placement created one.
            foreach (string iid in inopset)  // inoperative THL/REL rows shown even without a placement
                if (iid.StartsWith("THL-") && !aggT.ContainsKey(iid))
                {
                    string seg = iid.Substring(4);
                    aggT[iid] = new BarState { Id = "THL " + seg, Disp = "THL " + seg, Link = "thl", Rwy = seg, IsThl = true, Inop = true };
                }
                else if (iid.StartsWith("REL-") && !aggR.ContainsKey(iid))
                {
                    string rid = iid.Replace("REL-RA-", "").Replace("REL-", "");
                    aggR[iid] = new BarState { Id = iid, Disp = rid, Link = "rel", Rwy = "", IsRel = true, Inop = true };
                }
            // The order here, bars then lead-outs, RELs and THLs, decides which duplicate keeps
            // its plain name before sorting.
            var all = new List<BarState>(agg.Values);
            all.AddRange(aggL.Values);
            all.AddRange(aggR.Values);
            all.AddRange(aggT.Values);
            // Disambiguate duplicate names per kind with " #2", " #3", ...
            var dispCount = new Dictionary<string, int>();
            foreach (BarState bs in all)
            {
                if (string.IsNullOrEmpty(bs.Disp)) bs.Disp = bs.Id;
                // Names are counted per kind, so a bar and a THL with the same name are not
                // numbered against each other. For example, two bars named A1 show as "A1" and "A1
                // #2".
                string dispKey = (bs.IsThl ? "t|" : bs.IsRel ? "r|" : bs.IsLead ? "l|" : "b|") + bs.Disp;
                int n; dispCount.TryGetValue(dispKey, out n);
                dispCount[dispKey] = n + 1;
                if (n > 0) bs.Disp = bs.Disp + " #" + (n + 1);
            }
            all.Sort((a, b) => string.Compare(a.Disp, b.Disp, StringComparison.OrdinalIgnoreCase));
            return all;
        }

        // ---- diagnostics ring buffer + file ----
        public string GetLogSince(ref int ver, out bool whole, out int n)
        {
            lock (_logLock)
            {
                // If the caller's version is negative, or more lines were added than the buffer
                // holds, the whole buffer is returned. For example, with 600 lines stored, ver 100
                // and _logVer 900, diff is 800, so all 600 come back. A version ahead of _logVer
                // yields an empty string.
                int diff = _logVer - ver;
                whole = ver < 0 || diff > _log.Count; n = whole ? _log.Count : diff; ver = _logVer;
                return n <= 0 ? "" : string.Join("\n", _log.GetRange(_log.Count - n, n));
            }
        }
        public void SetLogLevel(int lvl) { LogLevelSetting = Math.Max(0, Math.Min(1, lvl)); SaveSettings(); }  // 0 detailed / 1 info
        private void Log(int level, string s)
        {
            // The level also indexes LOG_TAG, so only levels that table covers are valid.
            if (level < LogLevelSetting) return;  // below the chosen level
            string line = DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss") + " [" + LOG_TAG[level] + "] " + s;
            lock (_logLock)
            {
                _log.Add(line);
                // Removing from the front keeps at most 600 lines. The version still grows by one
                // per line, which GetLogSince depends on.
                if (_log.Count > 600) _log.RemoveAt(0);  // bounded ring
                _logVer++;
            }
            // A separate lock for file writes keeps disk I/O out of the buffer lock. Write errors
            // are ignored.
            lock (_logFileLock) { try { File.AppendAllText(LogPath, line + Environment.NewLine); } catch { } }
        }
        private void Log(string s) { Log(1, s); }            // info
        private void LogDbg(string s) { Log(0, s); }         // detailed
        /// <summary>
        /// Errors go to the same level as info, so they are still written when the level is set to
        /// 1.
        /// </summary>
        private void LogErr(string s) { Log(1, s); }         // errors
        private void LogFileStart()
        {
            // An old log past ~2 MB is truncated at startup. Fail-soft.
            try { if (File.Exists(LogPath) && new FileInfo(LogPath).Length > 2000000L) File.WriteAllText(LogPath, ""); } catch { }
            // Appends a session header with the UTC start time.
            try { File.AppendAllText(LogPath, Environment.NewLine + "==== DalvaNo MSFS v1.6.5  " + DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss") + " UTC ====" + Environment.NewLine); } catch { }
        }

        // ---- HTTP ----
        // Conditional GET: null on 304. With an ETag and a park time the request long-polls.
        private static async Task<string> GetCond(string url, string etag, Action<string> setEtag, int waitS = 0, int budgetMs = 0)
        {
            waitS = ServerHealthTiming.ParkSeconds(waitS, budgetMs);
            // The request parks only when there is an ETag to compare against. The parameters are
            // appended with '&', so url must already have a query string.
            bool parked = waitS > 0 && !string.IsNullOrEmpty(etag);
            if (parked) url = url + "&live=1&wait=" + waitS;
            using (CancellationTokenSource cts = budgetMs > 0 ? new CancellationTokenSource(budgetMs) : null)
            using (var rq = new HttpRequestMessage(HttpMethod.Get, url))
            {
                if (!string.IsNullOrEmpty(etag)) rq.Headers.TryAddWithoutValidation("If-None-Match", etag);
                CancellationToken ct = cts != null ? cts.Token : CancellationToken.None;
                // Parked requests use the HttpWait client rather than Http.
                using (HttpResponseMessage rs = await (parked ? HttpWait : Http).SendAsync(rq, ct))
                {
                    // A 304 returns null and leaves the stored ETag unchanged.
                    if (rs.StatusCode == HttpStatusCode.NotModified) return null;
                    rs.EnsureSuccessStatusCode();
                    // Stores the new ETag, or null when the response has none, before the body is
                    // read.
                    setEtag(rs.Headers.ETag != null ? rs.Headers.ETag.ToString() : null);
                    return await rs.Content.ReadAsStringAsync();
                }
            }
        }
        private void ResetBodyGates()
        {
            // Emptying the previous bodies and ETags makes the next fetches unconditional and
            // their results count as changed.
            _pubBodyPrev = _stockBodyPrev = _nearBodyPrev = "";
            _pubEtag = _stockEtag = "";
            _ftgEtag = "";
            _ftgBodyPrev = "";
            _ftgPathCache.Reset();
        }
        private int DarkBudgetMs()
        {
            // Integer subtraction gives a correct elapsed time even when TickCount wraps.
            int since = Environment.TickCount - _lastOkMs;
            // The budget is the time left before SRV_DARK_MS is reached, capped at 20 s and never
            // less than 2 s.
            return Math.Max(2000, Math.Min(20000, SRV_DARK_MS - since));
        }
        private void NearSplitReset()
        {
            // Clears the cached near data, and a revision of -1 forces the next response to count
            // as new.
            _nearStatic = null;
            _nearMapRev = "";
            _nearLiveRev = -1;
        }
        /// <summary>
        /// Returns deep clones of entries whose id is missing or not in drop. Input that is not an
        /// array gives an empty array.
        /// </summary>
        private static JArray FilterById(JToken arr, HashSet<string> drop)
        {
            var kept = new JArray();
            var src = arr as JArray;
            if (src != null)
                foreach (JToken t in src)
                {
                    string id = (string)t["id"];
                    if (id == null || !drop.Contains(id)) kept.Add(t.DeepClone());
                }
            return kept;
        }
    }
}
