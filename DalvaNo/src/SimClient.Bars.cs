using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows;
using Microsoft.FlightSimulator.SimConnect;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace DalvaNo
{
    public partial class SimClient
    {
        /// <summary>The whole taxi network - points, paths, parkings, names - together with the runways, start positions,
        /// radio frequencies, helipads, jetways and VDGS of the current airport, as one compact JSON snapshot. Kept in
        /// memory for the upload and also written to the temp folder.</summary>
        private void DumpTaxiNet()
        {
            string Trimmed(string v) => (v ?? "").Trim();
            string desig(int d) => d == 1 ? "L" : d == 2 ? "R" : d == 3 ? "C" : "";
            JArray LatLon(double lat, double lon) => new JArray(Math.Round(lat, 7), Math.Round(lon, 7));
            JArray LatLonOf((double lat, double lon) p) => LatLon(p.lat, p.lon);
            // Newtonsoft writes NaN and infinity as bare tokens, which is not JSON, so a
            // non-finite value goes out as null.
            JToken RoundOrNull(double v, int digits) => double.IsNaN(v) || double.IsInfinity(v) ? JValue.CreateNull() : new JValue(Math.Round(v, digits));
            // A slot the sim never filled is still the default struct and goes out as null.
            JToken PavementJson(FacPavement p) => p.Equals(default(FacPavement)) ? null
                : new JObject { ["length"] = RoundOrNull(p.length, 1), ["width"] = RoundOrNull(p.width, 1), ["enable"] = p.enable };
            JToken ApproachLightsJson(FacApproachLights a) => a.Equals(default(FacApproachLights)) ? null
                : new JObject { ["system"] = a.system, ["strobes"] = a.strobeCount, ["end"] = a.hasEndLights,
                    ["reil"] = a.hasReilLights, ["tdz"] = a.hasTouchdownLights, ["onGround"] = a.onGround, ["enable"] = a.enable,
                    ["offset"] = RoundOrNull(a.offset, 1), ["spacing"] = RoundOrNull(a.spacing, 1), ["slope"] = RoundOrNull(a.slope, 2) };
            JToken VasiJson(FacVasi v) => v.Equals(default(FacVasi)) ? null
                : new JObject { ["type"] = v.type, ["biasX"] = RoundOrNull(v.biasX, 1), ["biasZ"] = RoundOrNull(v.biasZ, 1),
                    ["spacing"] = RoundOrNull(v.spacing, 1), ["angle"] = RoundOrNull(v.angle, 2) };
            try
            {
                // Nothing is written until the facility data for a finished airport with at least
                // one path is in; otherwise the last snapshot stays as it is.
                if (!_facApValid || _txPaths.Count == 0 || string.IsNullOrEmpty(_facIcaoDone)) return;
                double lat0 = _facAp.lat, lon0 = _facAp.lon, h0 = _facAp.alt;
                JArray BiasPos(float bx, float bz) => LatLonOf(EnuToGeo(lat0, lon0, h0, bx, bz));

                // points / linked parkings
                var pts = new JArray();
                foreach (var p in _txPoints)
                    pts.Add(new JObject { ["pos"] = BiasPos(p.biasX, p.biasZ), ["type"] = p.type,
                        ["orient"] = p.orientation });

                var pks = new JArray();
                for (int i = 0; i < _txParkings.Count; i++)
                {
                    var k = _txParkings[i];
                    var o = new JObject { ["pos"] = BiasPos(k.biasX, k.biasZ), ["type"] = k.type, ["name"] = k.name,
                        ["suffix"] = k.suffix, ["number"] = k.number, ["heading"] = Math.Round(k.heading, 1),
                        ["radius"] = Math.Round(k.radius, 1), ["tptype"] = k.taxiPointType, ["orient"] = k.orientation };
                    // Per-gate airline list, when one was captured for this parking
                    if (i < _txAirlines.Count && _txAirlines[i] != null) o["airlines"] = JArray.FromObject(_txAirlines[i]);
                    pks.Add(o);
                }

                // taxiway names, indexed by the paths' nameIndex
                var nms = new JArray();
                foreach (var nn in _txNames) nms.Add((nn.name ?? "").Trim());

                // paths
                var paths = new JArray();
                foreach (var p in _txPaths)
                    paths.Add(new JObject {
                        ["type"] = p.type, ["start"] = p.start, ["end"] = p.end, ["width"] = Math.Round(p.width, 1),
                        ["lighted"] = p.centerLineLighted, ["center"] = p.centerLine, ["ledge"] = p.leftEdge, ["redge"] = p.rightEdge,
                        ["name"] = (p.nameIndex >= 0 && p.nameIndex < _txNames.Count) ? (_txNames[p.nameIndex].name ?? "").Trim() : "",
                        ["lhw"] = RoundOrNull(p.leftHalfWidth, 1), ["rhw"] = RoundOrNull(p.rightHalfWidth, 1), ["weight"] = p.weight,
                        ["rwy"] = new JArray(p.runwayNumber, p.runwayDesignator),
                        ["ledgeLit"] = p.leftEdgeLighted, ["redgeLit"] = p.rightEdgeLighted });

                // runways - each end nested with its own pavement params, approach lighting and VASI
                var rwys = new JArray();
                for (int i = 0; i < _runways.Count; i++)
                {
                    var rw = _runways[i];
                    // A runway without captured extra data gets a default RwyMore, so its ends
                    // still serialize.
                    var mr = i < _rwyMore.Count ? _rwyMore[i] : new RwyMore();
                    JObject End(int e) {
                        var o = new JObject();
                        // Pav holds three entries per end (threshold, blastpad, overrun) and Vasi
                        // two, so end e reads Pav[3e..3e+2] and Vasi[2e..2e+1].
                        o["threshold"] = PavementJson(mr.Pav[e * 3]); o["blastpad"] = PavementJson(mr.Pav[e * 3 + 1]); o["overrun"] = PavementJson(mr.Pav[e * 3 + 2]);
                        o["lights"] = ApproachLightsJson(mr.App[e]);
                        o["vasi"] = new JArray(VasiJson(mr.Vasi[e * 2]), VasiJson(mr.Vasi[e * 2 + 1]));
                        return o;
                    }
                    var (a, b) = RunwayEnds(rw);
                    var ro = new JObject { ["a"] = LatLonOf(a), ["b"] = LatLonOf(b), ["width"] = Math.Round(rw.width, 1),
                        ["name"] = string.Format("{0:00}{1}/{2:00}{3}", rw.primaryNumber, desig(rw.primaryDesignator), rw.secondaryNumber, desig(rw.secondaryDesignator)),
                        ["surface"] = rw.surface, ["slope"] = RoundOrNull(rw.slope, 2), ["trueSlope"] = RoundOrNull(rw.trueSlope, 2), ["patternAlt"] = RoundOrNull(rw.patternAlt, 1),
                        ["ils"] = new JArray(
                            new JObject { ["icao"] = Trimmed(rw.primaryIlsIcao), ["region"] = Trimmed(rw.primaryIlsRegion), ["type"] = rw.primaryIlsType },
                            new JObject { ["icao"] = Trimmed(rw.secondaryIlsIcao), ["region"] = Trimmed(rw.secondaryIlsRegion), ["type"] = rw.secondaryIlsType }),
                        ["ends"] = new JArray(End(0), End(1))
                    };
                    // Flags are packed per runway: 2 and 3 are the closed state of each end, 4 and
                    // 6 takeoff, 5 and 7 landing.
                    if (mr.Flags != null) { ro["edgeLights"] = mr.Flags[0]; ro["centerLights"] = mr.Flags[1];
                        ro["closed"] = new JArray(mr.Flags[2], mr.Flags[3]); ro["takeoff"] = new JArray(mr.Flags[4], mr.Flags[6]);
                        ro["landing"] = new JArray(mr.Flags[5], mr.Flags[7]); }
                    rwys.Add(ro);
                }

                var starts = new JArray();
                foreach (var s in _facStarts) starts.Add(new JObject { ["pos"] = LatLon(s.lat, s.lon), ["alt"] = RoundOrNull(s.alt, 1),
                    ["heading"] = RoundOrNull(s.heading, 1), ["number"] = s.number, ["designator"] = s.designator, ["type"] = s.type });

                var freqs = new JArray();
                foreach (var f in _facFreqs) freqs.Add(new JObject { ["type"] = f.type, ["hz"] = f.frequency, ["name"] = Trimmed(f.name) });

                var helis = new JArray();
                foreach (var h in _facHelipads) helis.Add(new JObject { ["pos"] = LatLon(h.lat, h.lon), ["alt"] = RoundOrNull(h.alt, 1),
                    ["heading"] = RoundOrNull(h.heading, 1), ["length"] = RoundOrNull(h.length, 1), ["width"] = RoundOrNull(h.width, 1), ["surface"] = h.surface, ["type"] = h.type });

                var jets = new JArray();
                foreach (var w in _facJetways) jets.Add(new JObject { ["gate"] = w.parkingGate, ["suffix"] = w.parkingSuffix, ["spot"] = w.parkingSpot });

                var vdgs = new JArray();
                foreach (var v in _facVdgs) vdgs.Add(new JObject { ["pos"] = LatLon(v.lat, v.lon), ["alt"] = RoundOrNull(v.alt, 1),
                    ["number"] = v.parkingNumber, ["gate"] = v.parkingGate, ["suffix"] = v.parkingSuffix, ["parking"] = v.parkingIndex });

                var doc = new JObject { ["v"] = 3, ["icao"] = _facIcaoDone, ["ref"] = new JArray(lat0, lon0),
                    ["alt"] = Math.Round(h0, 1), ["sim"] = IsMsfs2024 == true ? 2024 : IsMsfs2024 == false ? 2020 : 0,
                    ["airport"] = new JObject { ["icao"] = Trimmed(_facAp.icao), ["region"] = Trimmed(_facAp.region), ["name"] = Trimmed(_facAp.name),
                        ["magvar"] = RoundOrNull(_facAp.magvar, 2), ["tower"] = new JArray(Math.Round(_facAp.towerLat, 7), Math.Round(_facAp.towerLon, 7), Math.Round(_facAp.towerAlt, 1)) },
                    ["points"] = pts, ["parkings"] = pks, ["paths"] = paths, ["names"] = nms, ["runways"] = rwys,
                    ["starts"] = starts, ["frequencies"] = freqs, ["helipads"] = helis, ["jetways"] = jets, ["vdgs"] = vdgs };
                // Compact one-line JSON
                var text = doc.ToString(Formatting.None);
                // The in-memory snapshot is set before the disk write, so a failing write still
                // leaves the upload data in place.
                _facSnap = new FacSnap { Icao = _facIcaoDone, Json = text };
                // the same snapshot on disk, in the temp folder
                string dir = Path.Combine(Path.GetTempPath(), "lorveno-taxinet");
                Directory.CreateDirectory(dir);
                string tx = Path.Combine(dir, _facIcaoDone + ".json");
                File.WriteAllText(tx, text);
                LogDbg($"taxi network dumped: {_txPoints.Count} points, {_txPaths.Count} paths, {_txParkings.Count} parkings -> {tx}");
            }
            catch (Exception e) { LogErr("taxi network dump failed: " + e.Message); }
        }

        /// <summary>Drives the airport layout upload: once the snapshot belongs to the same airport it is sent, with a
        /// backoff between tries; after a successful send the server is probed every 60 s whether it still has it.</summary>
        private void PumpFacility(FacSend fs)
        {
            if (fs == null || fs.Busy || fs.GaveUp || fs.Code.Length == 0) return;
            int now = Environment.TickCount;
            if (fs.Sent)
            {
                // Probe-only until the server reports the layout missing
                if (unchecked(now - fs.ProbeAt) < 0) return;
                fs.ProbeAt = now + 60000;
                fs.Busy = true;
                ProbeFacility(fs);
                return;
            }
            var snap = _facSnap;
            // The snapshot must belong to the airport this FacSend was opened for; a snapshot of
            // another airport is never uploaded under this code.
            if (snap == null || !string.Equals(snap.Icao, fs.Icao, StringComparison.OrdinalIgnoreCase)) return;
            // Same wrap-safe test as the probe; NextAt set to "now" by a probe or a first send
            // passes at once.
            if (unchecked(now - fs.NextAt) < 0) return;
            // Busy is set before the async send starts, so a pump that runs while the request is
            // in flight returns early instead of posting twice.
            fs.Busy = true; fs.Tries++; // owned here until the send lands it
            SendFacility(fs, snap);
        }

        private async void SendFacility(FacSend fs, FacSnap snap)
        {
            int status = 0;
            try
            {
                string query = "?code=" + fs.Code + "&icao=" + Uri.EscapeDataString(snap.Icao ?? "");
                using (var content = new StringContent(snap.Json, Encoding.UTF8, "application/json"))
                using (var resp = await UploadHttp.PostAsync(HOST + "/api/msfs/facility" + query, content))
                    status = (int)resp.StatusCode;
            }
            catch (Exception e) { LogErr("editor: sending the SimConnect layout failed - " + e.Message); }
            if (status >= 200 && status < 300)
            {
                fs.ProbeAt = Environment.TickCount + 60000;
                fs.Sent = true;
                Log("editor: sent the SimConnect layout of " + snap.Icao + " (" + (snap.Json.Length / 1024).ToString() + " KB)");
            }
            else if (status == 0 /* transport - no response this attempt */ || status == 429 || status >= 500)
            {
                // Backoff doubles from 5 s per try and is capped at
                // 30 s: with Tries 1, 2, 3 the wait is 5, 10, 20 s.
                // Tries is at least 1 here because PumpFacility increments it before sending, so
                // the shift is never negative.
                if (fs.Tries < 6) { fs.NextAt = Environment.TickCount + Math.Min(30000, 5000 << (fs.Tries - 1)); Log("editor: the SimConnect layout did not go (" + status + "), trying again"); }
                else { fs.GaveUp = true; Log("editor: gave up on the SimConnect layout after " + fs.Tries + " tries (" + status + ")"); }
            }
            else { fs.GaveUp = true; Log("editor: the server refused the SimConnect layout (" + status + ")"); }
            // Cleared last and on every path, so the next PumpFacility can act; while Busy,
            // PumpFacility skips this FacSend and no second send or probe overlaps.
            fs.Busy = false;
        }

        /// <summary>Asks the server whether it still has the layout; if not, the next PumpFacility re-sends the snapshot
        /// held in memory.</summary>
        private async void ProbeFacility(FacSend fs)
        {
            try
            {
                var j = JObject.Parse(await Http.GetStringAsync(HOST + "/api/msfs/facility-state?code=" + fs.Code));
                // A missing or non-boolean "available" is not false, so only an explicit false
                // triggers a re-send; a parse or network failure leaves Sent as it is and the
                // probe is simply repeated after 60 s.
                if ((bool?)j["available"] == false)
                {
                    // Tries is reset so the re-send gets the full retry budget again, and NextAt =
                    // now makes it due on the very next pump.
                    fs.Tries = 0; fs.NextAt = Environment.TickCount; fs.Sent = false; // re-send; the next pump opens it
                    Log("editor: the server no longer has the SimConnect layout - sending it again");
                }
            }
            catch { /* transient */ }
            finally { fs.Busy = false; }
        }

        /// <summary>Rebuilds all placements of the current airport from the server's bars, THLs, RELs and lead lines,
        /// plus the draggable authoring nodes in contributor mode.</summary>
        private void DeriveAndLink()
        {
            List<SrvBar> bars; List<SrvThl> srvT; List<SrvRel> srvR; List<SrvLead> srvL; List<SrvAnchor> anchors;
            lock (_srvLock)
            {
                // The server lists are copied under the lock and used outside it, so a concurrent
                // refresh cannot change them mid-build.
                if (_icao != _facIcaoDone) return; // airport moved on - don't derive/link for the airport being left
                bars  = _srvBars.ToList();
                srvT  = _srvThl.ToList();
                srvR  = _srvRel.ToList();
                srvL  = _srvLead.ToList();
                anchors = _srvAnchors.ToList();
            }
            // Everything placed before is removed first; PlaceRaw also clears _placements, so the
            // build starts from an empty set each time.
            RemoveAll();
            int PlaceRaw(string link)
            {
                _placements.Clear();
                FtgBubbleDropped(); // placement is rebuilt wholesale
                int n = 0;
                foreach (var b in bars) n += AddBar(b, link);
                if (ContribMode)
                {
                    if (AuthorMode == "bar" || AuthorMode == "lead")
                    {
                        // Existing nodes of the draft zones being authored - one draggable node each, kept in _placements
                        var drZones = _draftZones;
                        if (drZones != null)
                        {
                            foreach (var z in drZones)
                            {
                                string id = (string)z["id"];
                                var nodes = z["nodes"] as JArray;
                                if (string.IsNullOrEmpty(id) || nodes == null) continue;
                                for (int i = 0; i < nodes.Count; i++)
                                {
                                    double lt, ln;
                                    // A node without a readable numeric lat/lon is skipped, but
                                    // the index i still advances so NodeIdx keeps matching the
                                    // node's position in the draft's array.
                                    try { lt = (double)nodes[i]["lat"]; ln = (double)nodes[i]["lon"]; }
                                    catch { continue; }
                                    _placements.Add(new Placement { Id = id, Lat = lt, Lon = ln, Hdg = 0, Link = "node", IsNode = true, NodeIdx = i });
                                }
                            }
                        }
                    }
                }
                // REL authoring: each anchor's first and last node as draggable nodes
                // (Id "RELA:{anchor id}", NodeIdx 0 = start, 1 = end)
                if (ContribMode && RelAuthoring)
                    foreach (var a in anchors)
                    {
                        // Assumes every anchor has at least one node; with a single node both
                        // draggable nodes sit on the same spot.
                        var s = a.Nodes[0]; var e = a.Nodes[a.Nodes.Count - 1];
                        _placements.Add(new Placement { Id = "RELA:" + a.Id, Lat = s.Item1, Lon = s.Item2, Hdg = 0, Link = "node", IsNode = true, NodeIdx = 0 });
                        _placements.Add(new Placement { Id = "RELA:" + a.Id, Lat = e.Item1, Lon = e.Item2, Hdg = 0, Link = "node", IsNode = true, NodeIdx = 1 });
                    }
                return n;
            }
            int raw = PlaceRaw("raw");
            LogDbg($"placement: {bars.Count} bars, {raw} lights");
            // THLs, RELs and lead lines are added after the bars, on top of the rebuilt
            // _placements; PairLeadTwins, run from BuildLead, sees every lead light already
            // staged.
            BuildThl(srvT);
            BuildRel(srvR);
            BuildLead(srvL);
        }

        /// <summary>Stages the lights of every lead-on and lead-out line from the server, then pairs the
        /// unidirectional inbound and outbound lights that share a spot.</summary>
        private void BuildLead(List<SrvLead> leads)
        {
            if (leads == null || leads.Count == 0) return;
            int n = 0;
            foreach (var L in leads)
            {
                // A light with its own flag set faces its own yaw, otherwise the line's face
                for (int i = 0; i < L.Lights.Count; i++)
                {
                    var lt = L.Lights[i];
                    // Normalizes any heading, negative included, into [0, 360): -30 gives ((-30 %
                    // 360) + 360) % 360 = 330, and 400 gives 40.
                    double hdg = ((lt.Item4 ? lt.Item3 : L.Face) % 360 + 360) % 360;
                    _placements.Add(new Placement { Id = L.Id, Rwy = L.Bar, Link = L.Out ? "leadout" : "lead",
                        IsLead = true, IsGlow = true, IsAmber = L.AmberAlt && i % 2 == 1,
                        IsLeadOut = L.Out, IsUni = L.Uni, NodeIdx = i, Lat = lt.Item1, Lon = lt.Item2, Hdg = hdg });
                    n++;
                }
            }
            int outN = 0; foreach (var L in leads) if (L.Out) outN++;
            LogDbg($"lead-on: {leads.Count - outN} lines + {outN} outbound -> {n} lights staged");
            PairLeadTwins();
        }

        /// <summary>Links each unidirectional outbound lead light ("{id}-out") with the inbound light of "{id}" at the same
        /// position when the two face roughly opposite ways (within 20 degrees).</summary>
        private void PairLeadTwins()
        {
            // Keyed on exact id and coordinates: an outbound light only finds its inbound twin
            // when both came out bit-identical at the same spot.
            var inbound = new Dictionary<(string, double, double), Placement>();
            foreach (var p in _placements)
            {
                if (!p.IsLead) continue;
                // Old links are cleared first so pairing is rebuilt from scratch, and a placement
                // is never left pointing at a light from an earlier build.
                p.Twin = null;
                if (!p.IsLeadOut && p.IsUni) inbound[(p.Id, p.Lat, p.Lon)] = p;
            }
            foreach (var p in _placements)
            {
                if (!p.IsLead || !p.IsLeadOut || !p.IsUni || p.Id == null || !p.Id.EndsWith("-out", StringComparison.Ordinal)) continue;
                // Strips the 4-character "-out" suffix to get the inbound line's id; an inbound
                // light that already has a twin is not paired a second time.
                if (!inbound.TryGetValue((p.Id.Substring(0, p.Id.Length - 4), p.Lat, p.Lon), out var twin) || twin.Twin != null) continue;
                // The heading difference is folded into [0, 360) so opposite faces come out near
                // 180 either way: 10 and 190 give 180, 350 and 175 give 175.
                double diff = ((p.Hdg - twin.Hdg) % 360 + 360) % 360;
                if (Math.Abs(diff - 180) > 20) continue;
                p.Twin = twin;
                twin.Twin = p;
            }
        }

        /// <summary>Places one bar: as stations, along its polyline, or as a straight row around its center. A "__rev"
        /// bar only gets glow lights.</summary>
        private int AddBar(SrvBar b, string link)
        {
            // A face points the lights the opposite way (face + 180); without a face the heading
            // is the bearing turned 90 degrees, and with neither it defaults to 90.
            double hdg = !double.IsNaN(b.Face) ? (b.Face + 180) % 360 : double.IsNaN(b.Brg) ? 90 : (b.Brg + 90) % 360;
            bool glowOnly = b.Id != null && b.Id.EndsWith("__rev", StringComparison.Ordinal);
            int n;
            if (b.Nodes != null && b.Nodes.Count >= 2)
            {
                // IHP stations take precedence; when IhpPoints yields nothing the bar is spread
                // along its polyline instead.
                var stations = IhpPoints(b, hdg);
                n = stations != null
                    ? AddBarStations(b.Id, b.Rwy, stations, link, glowOnly, b.Type == "ihp")
                    : AddBarPolyline(b.Id, b.Rwy, b.Nodes, hdg, link, b.Faces, b.LightCount, glowOnly);
            }
            else
            {
                // The bar's lights run perpendicular to the heading, so the row direction is hdg +
                // 90.
                n = AddBarLights(b.Id, b.Rwy, b.Clat, b.Clon, (hdg + 90) % 360, b.Len, hdg, link, b.LightCount, glowOnly);
            }
            if (ContribMode && !glowOnly)
            {
                if (AuthorMode == "bar" || AuthorMode == "lead")
                {
                    if (b.Nodes != null)
                        for (int i = 0; i < b.Nodes.Count; i++)
                            _placements.Add(new Placement { Id = b.Id, Rwy = b.Rwy, Lat = b.Nodes[i].Item1, Lon = b.Nodes[i].Item2, Hdg = 0, Link = "node", IsNode = true, NodeIdx = i });
                }
            }
            return n;
        }

        private int AddBarLights(string id, string rwy, double clat, double clon, double barDir, double len, double hdg, string link, int lightCount = 0, bool glowOnly = false)
        {
            var pts = LinePoints(clat, clon, barDir, len, hdg, lightCount);
            foreach (var p in pts)
            {
                if (!glowOnly)
                    _placements.Add(new Placement { Id = id, Rwy = rwy, Lat = p.lat, Lon = p.lon, Hdg = p.hdg, Link = link });
                // A glow light is always added at each point; glowOnly bars ("__rev") get only the
                // glow, which is why the return counts points, not placements.
                _placements.Add(new Placement { Id = id, Rwy = rwy, Lat = p.lat, Lon = p.lon, Hdg = p.hdg, Link = link, IsGlow = true });
            }
            return pts.Count;
        }

        /// <summary>Evenly spaced lights along a straight bar centered on (clat, clon); about one per 3 m unless the
        /// count is given, capped at LIGHT_MAX.</summary>
        private static List<(double lat, double lon, double hdg)> LinePoints(double clat, double clon, double barDir, double len, double hdg, int lightCount)
        {
            // An explicit count of 2 or more wins; otherwise about one light every 3 m plus one
            // for the ends, with bars under 1.5 m getting a single center light. For 12 m:
            // round(12 / 3) + 1 = 5 lights.
            int n = lightCount >= 2 ? lightCount : len < 1.5 ? 1 : Math.Max(2, (int)Math.Round(len / LIGHT_SPACE_M) + 1);
            if (n > LIGHT_MAX) n = LIGHT_MAX;
            var pts = new List<(double lat, double lon, double hdg)>(n);
            for (int i = 0; i < n; i++)
            {
                // Offsets run from -len/2 to +len/2 so the row is centered on (clat, clon); a
                // single light sits on the center.
                double off = n == 1 ? 0 : ((double)i / (n - 1) - 0.5) * len;
                var g = GeoOffset(clat, clon, barDir, off, 0);
                pts.Add((g.Item1, g.Item2, hdg));
            }
            return pts;
        }

        /// <summary>Evenly spaced lights along a polyline; with one face per segment each light takes the opposite of
        /// its segment's face, otherwise the given heading.</summary>
        private static List<(double lat, double lon, double hdg)> PolylinePoints(List<(double, double)> nodes, double hdg, double[] faces, int lightCount)
        {
            double total = 0;
            for (int i = 1; i < nodes.Count; i++)
                total += Haversine(nodes[i - 1].Item1, nodes[i - 1].Item2, nodes[i].Item1, nodes[i].Item2);
            int n = lightCount >= 2 ? lightCount : total < 1.5 ? 1 : Math.Max(2, (int)Math.Round(total / LIGHT_SPACE_M) + 1);
            if (n > LIGHT_MAX) n = LIGHT_MAX;
            // Per-segment faces are only used when there is exactly one per segment; any other
            // count falls back to the single heading.
            if (faces != null && faces.Length != nodes.Count - 1) faces = null;
            var pts = new List<(double lat, double lon, double hdg)>(n);
            for (int i = 0; i < n; i++)
            {
                // Distances are spread evenly over the whole arc length, so lights keep equal
                // spacing across segment joins; a single light goes to the midpoint.
                double dist = n == 1 ? total / 2 : (double)i / (n - 1) * total;
                var g = PointAtArcLength(nodes, dist, out int seg);
                // The extra + 360 keeps a negative face inside [0, 360).
                double h = faces != null ? ((faces[seg] + 180) % 360 + 360) % 360 : hdg;
                pts.Add((g.Item1, g.Item2, h));
            }
            return pts;
        }

        private int AddBarPolyline(string id, string rwy, List<(double, double)> nodes, double hdg, string link, double[] faces = null, int lightCount = 0, bool glowOnly = false)
        {
            var pts = PolylinePoints(nodes, hdg, faces, lightCount);
            foreach (var p in pts)
            {
                if (!glowOnly)
                    _placements.Add(new Placement { Id = id, Rwy = rwy, Lat = p.lat, Lon = p.lon, Hdg = p.hdg, Link = link });
                _placements.Add(new Placement { Id = id, Rwy = rwy, Lat = p.lat, Lon = p.lon, Hdg = p.hdg, Link = link, IsGlow = true });
            }
            return pts.Count;
        }

        /// <summary>Whether an IHP light shows amber: never when red or not IHP; always in an IHP-only test; otherwise
        /// the server's choice while the gate is on and the off-state choice while it is off.</summary>
        private static bool IhpAmber(bool isIhp, bool red, bool test, bool ihpOnly, bool gateOn, bool srvAmber, bool offAmber)
        {
            // Red overrides everything, and only IHP lights can show amber at all.
            if (red || !isIhp) return false;
            if (test && ihpOnly) return true;
            return gateOn ? srvAmber : offAmber;
        }

        /// <summary>Ids of the non-"bar" bars flagged IhpNonLvp that are not inoperative themselves (nor, for a "__rev"
        /// bar, through its forward bar).</summary>
        private static HashSet<string> IhpOffline(List<SrvBar> bars, HashSet<string> inop)
        {
            var ids = new HashSet<string>(StringComparer.Ordinal);
            foreach (var b in bars)
            {
                if (b.Id == null || !b.IhpNonLvp || b.Type == "bar" || inop.Contains(b.Id)) continue;
                // A "__rev" bar is also left out when its forward bar, the id without the
                // 5-character "__rev" suffix, is inoperative.
                if (b.Id.EndsWith("__rev", StringComparison.Ordinal) && inop.Contains(b.Id.Substring(0, b.Id.Length - 5))) continue;
                ids.Add(b.Id);
            }
            return ids;
        }
    }
}
