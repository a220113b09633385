using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading;
using Microsoft.FlightSimulator.SimConnect;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace DalvaNo
{
    public partial class SimClient
    {
        // ── SimConnect receive ──────────────────────────────────────────────
        // The sim's track lines: the jump break, the 0.5 m dedup
        private void OnSimData(SimConnect s, SIMCONNECT_RECV_SIMOBJECT_DATA data)
        {
            if (data.dwRequestID == (uint)REQ.Trace)
            {
                AcData t = (AcData)data.dwData[0];
                lock (_traceLock)
                {
                    // Checked under the lock so a trace toggled off from another thread cannot get
                    // one more row appended after it stopped.
                    if (!_traceOn || !TraceEligible) return;
                    double[] row = { t.lat, t.lon, Math.Round(t.hdg, 1), Math.Round(t.gs, 1) };
                    if (_tracePts.Count == 0)
                    {
                        Log($"trace: first fix {t.lat:F5},{t.lon:F5}");
                        _tracePts.Add(row);
                        _traceLastLat = t.lat; _traceLastLon = t.lon; _traceStillMs = Environment.TickCount;
                        return;
                    }
                    // Distance is measured from the last kept point, not the last sample, so slow
                    // taxiing still adds a point once it has crept 0.5 m in total.
                    double step = Haversine(_traceLastLat, _traceLastLon, t.lat, t.lon);
                    // A step of 60 m or more between two replies is treated as a teleport or slew,
                    // not flight; the segment is cut and the new fix starts a fresh one so no line
                    // is drawn across the gap.
                    if (step >= 60.0)
                    {
                        Log($"trace: jump {step:F0} m - segment cut");
                        TraceCutLocked();
                        _tracePts.Add(row);
                        _traceLastLat = t.lat; _traceLastLon = t.lon;
                        return;
                    }
                    // Steps under 0.5 m are dropped and the anchor is left alone, so a parked
                    // aircraft adds no rows.
                    if (step >= 0.5)
                    {
                        _tracePts.Add(row);
                        _traceLastLat = t.lat; _traceLastLon = t.lon;
                    }
                }
                return;
            }

            // positional replies on the cadence poll; the camera state decides whether a flight is running
            if (data.dwRequestID == (uint)REQ.Ac)
            {
                AcData d = (AcData)data.dwData[0];
                lock (_posLock)
                {
                    _lat = d.lat; _lon = d.lon;
                    _aglM = d.aglFt * FT;
                    // Ground elevation in feet is MSL minus AGL; the AGL value in metres uses FT
                    // as the feet-to-metre factor.
                    _groundFt = d.mslFt - d.aglFt;
                    _hdg = d.hdg; _gsMs = d.gs; _havePos = true;
                }
                // The latch is one-way: once the aircraft has been on the ground below the gate
                // speed it stays set, even after takeoff.
                if (!_groundLatch && d.onGround >= 0.5 && d.gs < GATE_GS_MS)
                {
                    _groundLatch = true;
                    Log("on the ground under 60 kt - laying the field");
                }
                int camR = (int)Math.Round(d.camState);
                if (camR >= 1) _camSeen = true;                              // launch happened on this sim
                // Camera states 2 through 10 count as a running flight; 0 and 1, and anything
                // above 10, do not.
                SetFlightRunning(camR >= 2 && camR <= 10, "camera " + camR);
                // Day/night is live now - the day + automatic-night variants swap on it
                int todR = (int)Math.Round(d.tod);
                // Clamped into 1..3: anything below 1 (including 0 before the sim reports) counts
                // as dusk/dawn, anything above 3 as night. Example: 0 becomes 2, 4 becomes 3.
                todR = todR < 1 ? 2 : todR > 3 ? 3 : todR;
                if (todR != _tod) { _tod = todR; LogDbg("time-of-day -> " + (_tod == 1 ? "day" : _tod == 3 ? "night" : "dusk/dawn")); }
                return;
            }
            // Scenery light state (automatic-night packages)
            if (data.dwRequestID == (uint)REQ.LightTest)
            {
                LightData lt = (LightData)data.dwData[0];
                DarkSample(lt.autoBright);
                _ambient = lt.ambient;
                ComputeAutoLevel();
                return;
            }
            // Placement re-probe reply: rewrite ONLY if it actually moved
            if (_reprobeReq.TryGetValue(data.dwRequestID, out Placement rp))
            {
                _reprobeReq.Remove(data.dwRequestID);
                // Guarded so a late or duplicate reply cannot drive the outstanding count
                // negative.
                if (_reprobeOutstanding > 0) _reprobeOutstanding--;
                _reprobeAnswered++;
                // Any reply proves the object is still there, so the miss and removal counters
                // reset even if nothing is rewritten.
                rp.ProbeMiss = 0; rp.RemovedN = 0;
                // Returns after the counters are updated so the bookkeeping stays right for an
                // object that was removed or recreated while the probe was in flight.
                if (rp.ObjId == 0) return; // recreated/removed by another path meanwhile
                ProbeData o = (ProbeData)data.dwData[0];
                // Drift means the height above ground is off by 1 cm or more, or latitude or
                // longitude by more than 1e-6 degrees (about 0.1 m); anything smaller is left
                // alone to avoid a rewrite every round.
                bool drift = Math.Abs(o.aglFt * FT - rp.PlOffY) >= 0.01
                    || Math.Abs(o.lat - rp.Lat) > 1e-6
                    || Math.Abs(o.lon - rp.Lon) > 1e-6;
                if (!drift)
                {
                    // Settled counts up to 2 and stops there.
                    _reprobeSkipped++; if (rp.Settled < SETTLED_ENOUGH) rp.Settled++;
                    return;
                }
                _reprobeWrote++; rp.Settled = 0; // a placement being corrected isn't settled
                TeleportData rt = new TeleportData
                {
                    lat = rp.Lat, lon = rp.Lon,
                    alt = o.mslFt - o.aglFt + rp.PlOffY / FT, hdg = rp.Hdg // lifted: anchor att 0
                };
                try { _sc.SetDataOnSimObject(DEF.Teleport, rp.ObjId, SIMCONNECT_DATA_SET_FLAG.DEFAULT, rt); }
                catch { /* object removed meanwhile - the next probe round restores it */ }
                return;
            }
            if (_reprobeStrag.TryGetValue(data.dwRequestID, out Placement rs))
            {
                _reprobeStrag.Remove(data.dwRequestID);
                rs.ProbeMiss = 0; rs.RemovedN = 0;
                return;
            }
            // Requests that are in none of the three maps are ignored.
            if (!_probeReq.TryGetValue(data.dwRequestID, out Placement pl)) return;
            _probeReq.Remove(data.dwRequestID);
            if (pl.ObjId == 0) return;
            ProbeData p = (ProbeData)data.dwData[0];
            TeleportData tp = new TeleportData
            {
                lat = p.lat, lon = p.lon,
                // raw agl + our offset: sits exactly on the terrain we just sampled
                alt  = p.mslFt - p.aglFt + pl.PlOffY / FT, hdg = p.hdg // lifted: anchor att 0
            };
            try { _sc.SetDataOnSimObject(DEF.Teleport, pl.ObjId, SIMCONNECT_DATA_SET_FLAG.DEFAULT, tp); }
            catch { /* object removed meanwhile - next ensure round recreates */ }
        }

        private void OnObjRemoved(SimConnect s, SIMCONNECT_RECV_EVENT_OBJECT_ADDREMOVE data)
        {
            // Only event 102 is handled here; other add/remove events arriving on this handler are
            // ignored.
            if (data.uEventID != (uint)SEVT.ObjRemoved) return; // AI aircraft removals share this event
            uint objId = data.dwData;
            // An id that is not in the live map is not tracked here and is left alone.
            if (!_liveIds.TryGetValue(objId, out Placement pl)) return; // not mine - trust the object count
            _liveIds.Remove(objId);
            pl.ObjId = 0; pl.Pending = false; pl.ProbeMiss = 0;
            // stamp + count the event NOW, act once it's behind us: a mass rig removal arrives
            // as a burst and launching a new spawn round under it reads "corrupt install"
            pl.RemovedAtMs = Environment.TickCount | 1;
            // Capped at 12 so the counter cannot grow without bound across repeated removals.
            if (pl.RemovedN < 12) pl.RemovedN++;
            _remBatch++;
            _remLogMs = Environment.TickCount | 1;       // anchor moves with every removal - RemovedFlushTick reads it
            // Eight or more removals in one batch while the flight is running are taken as the sim
            // ending the flight.
            if (_remBatch >= 8 && _simRunning)
                // a mass removal is the sim taking the marks down
                SetFlightRunning(false, "object-removal storm");
        }

        // periodic snapshot of the removal burst - the counter resets so every count
        // SINCE the last line is logged exactly once, burst or not; quiet when empty
        private void RemovedFlushTick()
        {
            if (_remBatch == 0) return;
            // quiet period since the LAST removal, not the first: a ramping storm keeps
            // growing until it actually ends, then collapses into ONE summary
            if (unchecked((uint)(Environment.TickCount - _remLogMs)) < 1500) return;
            Log($"sim removed {_remBatch} tracked object(s) - book entries cleared");
            // Both reset together; a zero anchor lets the next removal start a new burst.
            _remBatch = 0; _remLogMs = 0;
            // drop probe requests whose object is already gone
            var stale = _probeReq.Where(kv => kv.Value.ObjId == 0).Select(kv => kv.Key).ToList();
            foreach (uint sid in stale) _probeReq.Remove(sid);
        }

        private void OnAssignedId(SimConnect s, SIMCONNECT_RECV_ASSIGNED_OBJECT_ID data)
        {
            if (_byReq.TryGetValue(data.dwRequestID, out Placement pl))
            {
                _byReq.Remove(data.dwRequestID);
                // a placement that got an id did VALIDATE its title (create succeeded)
                if (pl.Ttl != null)
                {
                    // A successful create clears the failure count and unparks the title, so three
                    // later failures are needed to park it again.
                    _createFails.Remove(pl.Ttl);
                    if (_deadTitles.Remove(pl.Ttl))
                        Log($"\"{pl.Ttl}\" creates fine again - resuming");
                }
                // Only a placement still waiting with no object gets the id; anything else, and
                // any unknown request, falls through and the object is queued for removal.
                if (pl.Pending && pl.ObjId == 0)
                {
                    pl.ObjId = data.dwObjectID;
                    pl.Pending = false;
                    pl.ProbeMiss = 0; // A recreated object starts unobserved
                    _liveIds[data.dwObjectID] = pl;
                    // Freezing and the first terrain probe are done only when the sim is known not
                    // to be 2024; a null value also skips them.
                    if (IsMsfs2024 == false) FreezeObject(data.dwObjectID, pl);
                    return;
                }
            }
            // stale duplicate (an old Pending probe that outlived its own timeout landing late):
            // the object is already tracked under its live id - remove the extra
            _toRemove.Enqueue(data.dwObjectID);
        }

        private void FreezeObject(uint objId, Placement pl)
        {
            // freeze position, altitude and attitude, then probe the terrain under the object
            try
            {
                _sc.TransmitClientEvent(objId, EVT.FreezeLatLon, 1, (GRP)SimConnect.SIMCONNECT_GROUP_PRIORITY_HIGHEST, SIMCONNECT_EVENT_FLAG.GROUPID_IS_PRIORITY);
                _sc.TransmitClientEvent(objId, EVT.FreezeAlt, 1, (GRP)SimConnect.SIMCONNECT_GROUP_PRIORITY_HIGHEST, SIMCONNECT_EVENT_FLAG.GROUPID_IS_PRIORITY);
                _sc.TransmitClientEvent(objId, EVT.FreezeAtt, 1, (GRP)SimConnect.SIMCONNECT_GROUP_PRIORITY_HIGHEST, SIMCONNECT_EVENT_FLAG.GROUPID_IS_PRIORITY);
                // The request id comes from the same counter as other requests, so it cannot
                // collide with a live probe or re-probe id in the maps.
                uint sid = ++_reqSeq;
                _probeReq[sid] = pl;
                _sc.RequestDataOnSimObject((REQ)sid, DEF.Probe, objId, SIMCONNECT_PERIOD.ONCE, SIMCONNECT_DATA_REQUEST_FLAG.DEFAULT, 0, 0, 0);
            }
            catch (Exception ex) { LogErr("freeze failed: " + ex.Message); }
        }

        private void OnRecvException(SimConnect s, SIMCONNECT_RECV_EXCEPTION data)
        {
            string exName = ((SIMCONNECT_EXCEPTION)data.dwException).ToString();
            Placement pl = null;
            // The send id maps to the request id, which maps to the placement; both entries are
            // dropped so a late id for that request is not matched.
            if (_bySend.TryGetValue(data.dwSendID, out uint rid))
            {
                _bySend.Remove(data.dwSendID);
                if (_byReq.TryGetValue(rid, out pl)) _byReq.Remove(rid);
            }
            // A failed CREATE from the rig (CREATE_OBJECT_FAILED=22) is counted per
            // title; a title that keeps failing is parked
            if (pl != null && data.dwException == (uint)SIMCONNECT_EXCEPTION.CREATE_OBJECT_FAILED)
            {
                pl.Pending = false;
                _createFails.TryGetValue(pl.Ttl, out int nFail);
                _createFails[pl.Ttl] = ++nFail;
                LogExc($"{exName} creating \"{pl.Ttl}\"");
                // From the third failure on, the park time is refreshed on every further failure;
                // the error is logged only when the title is first parked.
                if (nFail >= DEAD_TITLE_FAILS)
                {
                    if (!_deadTitles.ContainsKey(pl.Ttl))
                        LogErr($"\"{pl.Ttl}\" failed {nFail}x - pausing it (one probe retry per minute)."
                            + " The dalvano-stopbar package isn't loaded in this sim: restart MSFS after"
                            + " installing" + (IsMsfs2024 == false ? " (and note MSFS 2020 cannot read the 2024-built package)" : "") + ".");
                    _deadTitles[pl.Ttl] = Environment.TickCount; // park it: throttled reprobe re-validates creation
                }
                return; // the row retries on the next ensure round - until the cap
            }
            // uncorrelated refusals while a re-probe round is queued are counted
            if (pl == null && _reprobeQueue.Count > 0)
            {
                // Only generic errors and unrecognised ids count, and only while a re-probe round
                // is queued.
                if (data.dwException == (uint)SIMCONNECT_EXCEPTION.ERROR
                 || data.dwException == (uint)SIMCONNECT_EXCEPTION.UNRECOGNIZED_ID)
                {
                    _excUncorr++;
                }
            }
            LogExc($"{exName}" + (pl != null ? $" (\"{pl.Ttl}\")" : " (uncorrelated)"),
                   pl == null ? $" - first sendID {data.dwSendID}, index {(data.dwIndex == uint.MaxValue ? "-" : data.dwIndex.ToString())}" : null);
        }

        // First of a burst in a window is logged immediately (a normal ensure cycle
        // produces none of these), the rest are counted and summarized at the budget
        private void LogExc(string key, string firstDetail = null)
        {
            // Within 5 s repeats of the same key are only counted. The subtraction
            // is int, so after a TickCount wrap the difference can go negative and the entry keeps
            // counting until the next check.
            if (_excSeen.TryGetValue(key, out var st) && Environment.TickCount - st.Item1 < 5000)
            {
                _excSeen[key] = (st.Item1, st.Item2 + 1);
                return;
            }
            // Any count left from the previous window for this key is logged before the new window
            // starts.
            FlushExc(key);
            _excSeen[key] = (Environment.TickCount, 0);
            LogErr("SimConnect exception " + key + firstDetail);
        }
        private void FlushExc(string only = null)
        {
            // With no key every entry is flushed and removed; ToArray copies the keys so removal
            // inside the loop is allowed.
            foreach (var k in only != null ? new[] { only } : _excSeen.Keys.ToArray())
            {
                if (_excSeen.TryGetValue(k, out var st) && st.Item2 > 0)
                    LogErr("SimConnect exception " + k + " (x" + st.Item2 + " more)");
                _excSeen.Remove(k);
            }
        }

        // ── Geometry helpers (mirror the X-Plane client) ────────────────────

        private static double Haversine(double lat1, double lon1, double lat2, double lon2)
        {
            const double R = 6371000.0;
            const double D = Math.PI / 180.0;
            double dLat = (lat2 - lat1) * D;
            double dLon = (lon2 - lon1) * D;
            double h = Math.Sin(dLat / 2) * Math.Sin(dLat / 2)
                     + Math.Cos(lat1 * D) * Math.Cos(lat2 * D)
                     * Math.Sin(dLon / 2) * Math.Sin(dLon / 2);
            // Clamping to 1 keeps Asin in range; without it two nearly antipodal or rounding-heavy
            // fixes give NaN, and NaN compares false against both the 60 m jump and the 0.5 m
            // dedup, so the point would be silently dropped.
            return R * 2 * Math.Asin(Math.Min(1.0, Math.Sqrt(h))); // Clamp - fp rounding can push sqrt(h) past 1 and NaN the jump check
        }

        // Initial great-circle bearing from 1 to 2, 0..360
        private static double BearingDeg(double lat1, double lon1, double lat2, double lon2)
        {
            const double D = Math.PI / 180.0;
            double dLon = (lon2 - lon1) * D;
            double y = Math.Sin(dLon) * Math.Cos(lat2 * D);
            double x = Math.Cos(lat1 * D) * Math.Sin(lat2 * D) - Math.Sin(lat1 * D) * Math.Cos(lat2 * D) * Math.Cos(dLon);
            double brg = Math.Atan2(y, x) / D;
            return brg < 0 ? brg + 360.0 : brg;
        }

        private static (double lat, double lon) GeoOffset(double lat, double lon, double hdgDeg, double alongM, double perpM)
        {
            double hr = hdgDeg * Math.PI / 180.0;
            double cosLat = Math.Cos(lat * Math.PI / 180.0);
            // Along runs on the heading, perp 90° clockwise of it. Example: heading 90, along 10
            // gives 10 m east and 0 north.
            double east  = alongM * Math.Sin(hr) + perpM * Math.Cos(hr);
            double north = alongM * Math.Cos(hr) - perpM * Math.Sin(hr);
            // Flat-earth offset: north shifts latitude directly, east is scaled by cos(lat),
            // floored at 1e-6 so the poles give no division by zero.
            return (lat + north / M_PER_DEG_LAT,
                    lon + east / (M_PER_DEG_LAT * (cosLat > 1e-6 ? cosLat : 1e-6)));
        }

        // Flat-earth (ENU) metres -> geodetic on the WGS84 ellipsoid, iterated.
        // Facility runway ends carry altitude, so the 2D threshold math lifts onto the
        // real surface without terrain probes
        private static (double lat, double lon) EnuToGeo(double lat0, double lon0, double h0, double e, double n)
        {
            const double D = Math.PI / 180.0;
            double s0 = Math.Sin(lat0 * D), c0 = Math.Cos(lat0 * D);
            double l0 = Math.Sin(lon0 * D), k0 = Math.Cos(lon0 * D);
            // WGS84 semi-major axis in metres and first eccentricity squared.
            const double a = 6378137.0, e2 = 0.0066943799901413165;
            double N = a / Math.Sqrt(1 - e2 * s0 * s0);
            // The ENU offset (up = 0) is rotated into ECEF and added to the origin's ECEF position
            // at height h0.
            double X = (N + h0) * c0 * k0 - l0 * e - s0 * k0 * n;
            double Y = (N + h0) * c0 * l0 + k0 * e - s0 * l0 * n;
            double Z = (N * (1 - e2) + h0) * s0 + c0 * n;
            double p = Math.Sqrt(X * X + Y * Y), lat = Math.Atan2(Z, p * (1 - e2));
            // Five fixed iterations refine the latitude for the ellipsoid.
            for (int i = 0; i < 5; i++)
            {
                double sl = Math.Sin(lat), Nn = a / Math.Sqrt(1 - e2 * sl * sl);
                lat = Math.Atan2(Z, p * (1 - e2 * Nn / (Nn + (p / Math.Cos(lat) - Nn))));
            }
            return (lat / D, Math.Atan2(Y, X) / D);
        }

        // A facility runway's two ends from its centre, heading and length (ENU),
        // altitude components kept
        private static ((double lat, double lon) a, (double lat, double lon) b) RunwayEnds(FacRunway r)
        {
            double hr = r.heading * Math.PI / 180.0, half = r.length / 2.0;
            double e = half * Math.Sin(hr), n = half * Math.Cos(hr);
            // End a is half a length behind the centre along the heading, end b half a length
            // ahead; altitude comes from the runway record.
            return (EnuToGeo(r.lat, r.lon, r.alt, -e, -n), EnuToGeo(r.lat, r.lon, r.alt, e, n));
        }

        private void SetupFacility(bool is2024)
        {
            _sc.RegisterFacilityDataDefineStruct<FacAirport>(SIMCONNECT_FACILITY_DATA_TYPE.AIRPORT);
            // Runway records use a different struct on 2024, so the layout registered here has to
            // match the sim.
            if (is2024) _sc.RegisterFacilityDataDefineStruct<FacRunway24>(SIMCONNECT_FACILITY_DATA_TYPE.RUNWAY);
            else _sc.RegisterFacilityDataDefineStruct<FacRunway>(SIMCONNECT_FACILITY_DATA_TYPE.RUNWAY);
            _sc.RegisterFacilityDataDefineStruct<FacPavement>(SIMCONNECT_FACILITY_DATA_TYPE.PAVEMENT);
            _sc.RegisterFacilityDataDefineStruct<FacApproachLights>(SIMCONNECT_FACILITY_DATA_TYPE.APPROACH_LIGHTS);
            _sc.RegisterFacilityDataDefineStruct<FacVasi>(SIMCONNECT_FACILITY_DATA_TYPE.VASI);
            _sc.RegisterFacilityDataDefineStruct<FacTaxiPoint>(SIMCONNECT_FACILITY_DATA_TYPE.TAXI_POINT);
            _sc.RegisterFacilityDataDefineStruct<FacTaxiParking>(SIMCONNECT_FACILITY_DATA_TYPE.TAXI_PARKING);
            _sc.RegisterFacilityDataDefineStruct<FacTaxiPath>(SIMCONNECT_FACILITY_DATA_TYPE.TAXI_PATH);
            _sc.RegisterFacilityDataDefineStruct<FacTaxiName>(SIMCONNECT_FACILITY_DATA_TYPE.TAXI_NAME);
            _sc.RegisterFacilityDataDefineStruct<FacStart>(SIMCONNECT_FACILITY_DATA_TYPE.START);
            _sc.RegisterFacilityDataDefineStruct<FacFrequency>(SIMCONNECT_FACILITY_DATA_TYPE.FREQUENCY);
            _sc.RegisterFacilityDataDefineStruct<FacHelipad>(SIMCONNECT_FACILITY_DATA_TYPE.HELIPAD);
            _sc.RegisterFacilityDataDefineStruct<FacJetway>(SIMCONNECT_FACILITY_DATA_TYPE.JETWAY);
            // 2024-only facility types
            if (is2024)
            {
                _sc.RegisterFacilityDataDefineStruct<FacVdgs>(SIMCONNECT_FACILITY_DATA_TYPE.VDGS);
                _sc.RegisterFacilityDataDefineStruct<FacAirline>(SIMCONNECT_FACILITY_DATA_TYPE.TAXI_PARKING_AIRLINE);
            }
            // The data definition is built only after every struct is registered.
            BuildFacilityDef(is2024);
        }

        private static double DistKm(double lat1, double lon1, double lat2, double lon2)
        {
            // Same formula as Haversine but in kilometres.
            double R = 6371.0;
            const double D = Math.PI / 180.0;
            double dLat = (lat2 - lat1) * D;
            double dLon = (lon2 - lon1) * D;
            double h = Math.Sin(dLat / 2) * Math.Sin(dLat / 2)
                     + Math.Cos(lat1 * D) * Math.Cos(lat2 * D)
                     * Math.Sin(dLon / 2) * Math.Sin(dLon / 2);
            return R * 2 * Math.Asin(Math.Min(1.0, Math.Sqrt(h)));
        }

        // ── Facility data -> placement spec (request worker thread) ─────────
        private void RequestFacility(string icao)
        {
            _facIcaoDone = icao;
            // Placement gate: latch the aircraft's current position as the airport reference
            lock (_posLock) { _aptRefLat = _lat; _aptRefLon = _lon; _aptRefValid = _havePos; }
            _aptLockAt = Environment.TickCount;
            // the windowed re-probe is airport-scoped: a new airport
            // clears its per-session state - reference, queue, cursor, in-flight.
            _reprobeRefValid = false;
            _reprobeQueue.Clear(); _reprobeCursor = 0; _reprobeReq.Clear(); _reprobeOutstanding = 0; _reprobeAllSent = false; _reprobeStrag.Clear(); _reprobeAnswered = 0;
            _scyTries = 0; _scyRetryAt = Environment.TickCount;
            _facLegacyTried = ""; // a new airport earns a fresh legacy-path shot
            // The field is swapped out - every marking and procedural runway dies with it
            RemoveAll();
            _placements.Clear();
            _runways.Clear();
            _facApValid = false;
            _txPoints.Clear(); _txParkings.Clear(); _txPaths.Clear(); _txNames.Clear(); _rwyMore.Clear();
            _facRwyUid.Clear(); _facParkUid.Clear();
            _txAirlines.Clear();
            _facStarts.Clear(); _facFreqs.Clear(); _facHelipads.Clear(); _facJetways.Clear(); _facVdgs.Clear();
            _facSnap = null;
            FtgBubbleDropped();
            try
            {
                _sc.RequestFacilityData(DEF.Fac, REQ.Fac, icao, "");
                LogDbg("requesting facility (taxi network) for " + icao);
            }
            catch (Exception ex) { LogErr("facility request failed: " + ex.Message); }
            // Runs even if the facility request threw, so scenery detection does not depend on it.
            DetectScenery(icao);
        }

        private void DetectScenery(string icao)
        {
            // Detection runs once per ICAO; asking again for the same one does nothing.
            if (string.IsNullOrEmpty(icao) || icao == _sceneryIcaoDone) return;
            _sceneryIcaoDone = icao;
            System.Threading.Tasks.Task.Run(() =>
            {
                _scyBusy = true;
                try
                {
                    // The manifest walk takes ~1.3s for a 5,900-dir 2024 Community - too
                    // long for the sim thread it used to run on
                    if (_sceneryIndex == null || _sceneryIndex.Count == 0)
                    {
                        _sceneryIndex = BuildSceneryIndex(IsMsfs2024 == true, IsMsfs2024 == false);
                        LogDbg($"scenery index: {_sceneryIndex.Count} airports covered by active custom packages"
                            + (IsMsfs2024 == true ? " (2024 slice)" : IsMsfs2024 == false ? " (2020 slice)" : ""));
                    }
                    // An index that ever WAS populated says the walk worked
                    if (_sceneryIndex.Count > 0) _sceneryEverLoaded = true;
                    // CANDIDATES: every active package mapping this ICAO, in detection order
                    // (first = the winner). The owner picks the one they fly; adopted via AdoptCandidateTitle
                    // A package found only by a .bgl file name (rank 0) counts when its scenery declares this airport.
                    double refLat, refLon;
                    lock (_posLock) { refLat = _aptRefValid ? _aptRefLat : double.NaN; refLon = _aptRefValid ? _aptRefLon : double.NaN; }
                    List<string[]> cands = _sceneryIndex.TryGetValue(icao, out var all)
                        ? all.Where(c => c[5] != "0" || BglScan.Defines(c[7], icao, refLat, refLon)).ToList() : null;
                    if (cands != null && cands.Count > 0)
                    {
                        SceneryCandidates = new List<string[]>(cands);
                        var first = cands[0];
                        SceneryTitle = first[0]; _manifestCreator = first[1];
                        SceneryInfo = $"custom: \"{first[0]}\" by {first[1]} v{first[2]}";
                        SceneryResolved = true;
                        string also = cands.Count > 1
                            ? $"  (+{cands.Count - 1} more active: {string.Join(", ", cands.Skip(1).Select(p => p[3]))})" : "";
                        Log($"scenery [{icao}]: ACTIVE custom \"{first[0]}\" by {first[1]} v{first[2]}  [{first[3]}]{also}");
                    }
                    else
                    {
                        SceneryCandidates = new List<string[]>();
                        SceneryTitle = _manifestCreator = "";
                        SceneryInfo = "default";
                        SceneryResolved = true;
                        Log($"scenery [{icao}]: default (no active custom package covers it)");
                    }
                    // With no custom package, the publisher map is keyed by "@" plus the ICAO.
                    _pubKey = !string.IsNullOrEmpty(SceneryTitle) ? SceneryTitle : "@" + icao;
                    SceneryCreator = _pubMap.TryGetValue(_pubKey, out var pubName) ? pubName : "";
                    // The pick list is every publisher with a sceneries row for this ICAO
                    // on the right sim
                    try
                    {
                        JObject pj = null;
                        // Up to three tries with a pause between; after the third the exception is
                        // rethrown to the outer catch, which leaves the list as it was.
                        for (int pTry = 1; ; pTry++)
                            try { pj = JObject.Parse(Http.GetStringAsync(HOST + "/api/scenery/publishers?icao="
                                + Uri.EscapeDataString(icao) + "&platform=msfs").GetAwaiter().GetResult()); break; }
                            catch (Exception pe)
                            {
                                // One failed fetch must not strand the dropdown on Base map for
                                // the whole session
                                if (pTry >= 3) { LogErr($"publishers fetch failed for {icao} after {pTry} tries: {pe.Message} - dropdown stays on Base map until re-detect"); throw; }
                                System.Threading.Thread.Sleep(2000);
                            }
                        var arr = pj["publishers"] as JArray;
                        // Non-string or empty entries are dropped; a missing array gives an empty
                        // list.
                        KnownPublishers = arr != null ? arr.Select(x => (string)x).Where(s => !string.IsNullOrEmpty(s)).ToList() : new List<string>();
                        // the PUBLISHER (manifest creator) is the portable identity - a matching
                        // package means this same person has built for this airport before
                        if (string.IsNullOrEmpty(SceneryCreator))
                        {
                            string pubMatch = string.IsNullOrEmpty(_manifestCreator) ? null
                                : KnownPublishers.FirstOrDefault(p => SamePub(p, _manifestCreator));
                            // Any CANDIDATE's creator matching is as good as the winner's
                            if (pubMatch == null)
                                foreach (string[] c in SceneryCandidates)
                                {
                                    // Candidates whose entry has no creator field are skipped.
                                    pubMatch = c.Length > 1 && !string.IsNullOrEmpty(c[1])
                                        ? KnownPublishers.FirstOrDefault(p => SamePub(p, c[1])) : null;
                                    if (pubMatch != null) break;
                                }
                            if (pubMatch != null)
                            {
                                SceneryCreator = pubMatch;
                                Log($"scenery [{icao}]: auto-matched published publisher \"{pubMatch}\"");
                            }
                        }
                    }
                    catch { /* the publisher list is optional */ }
                    // Runs whether or not the publisher fetch worked.
                    AdoptCandidateTitle();
                    return;
                }
                catch (Exception ex) { LogErr("scenery detect failed: " + ex.Message); return; }
                finally { _scyBusy = false; }
            });
        }

        /// <summary>
        /// Returns the mapped code for an upper-cased ICAO, otherwise the upper-cased input; null
        /// and empty pass through unchanged.
        /// </summary>
        internal static string AliasIcao(string icao) =>
            string.IsNullOrEmpty(icao) ? icao : RECODES.TryGetValue(icao.ToUpperInvariant(), out var r) ? r : icao.ToUpperInvariant();
        /// <summary>
        /// Reverse lookup; null for empty input or when no entry maps to this ICAO.
        /// </summary>
        internal static string LegacyIcao(string icao) =>
            string.IsNullOrEmpty(icao) ? null : RECODES.FirstOrDefault(kv => kv.Value == icao.ToUpperInvariant()).Key;
    }
}
