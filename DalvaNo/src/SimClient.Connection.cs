/*
 * Keeps one SimConnect session alive and drives all periodic sim work from Pump. While no handle
 * exists, ConnectTick checks on a background task whether the sim process is running and opens
 * SimConnect off-thread. The opened handle is passed back through _scOpened under _openLock, and a
 * later Pump gives it to TryConnect, which wires the handlers, data definitions and subscriptions.
 * Once connected, Pump handles airport and scenery re-detection, deferred SimConnect calls,
 * relinks, ground re-probes and lights, and ends with Reconcile. Disconnect resets all per-session
 * state so the next connect starts fresh, and Stop removes the AI objects before disposing the
 * handle.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.FlightSimulator.SimConnect;

namespace DalvaNo;
/// <summary>SimConnect surface - objects, airport-relative nudge, scenery/airport detection, HW lights, teleport, freeze.</summary>
public partial class SimClient
{
    /// <summary>
    /// Clears _running under _openLock, so a background open that finishes afterwards disposes its
    /// own handle instead of publishing it. A handle that was published but not yet taken by
    /// ConnectTick is disposed here.
    /// </summary>
    public void Stop()
    {
        SimConnect deferred;
        lock (_openLock) { _running = false; deferred = _scOpened; _scOpened = null; }
        if (deferred != null) { try { deferred.Dispose(); } catch { } }
        ClearCursorSession();
        FlushExc();
        // With no live connection there are no sim objects to remove, so the removal and dispose
        // steps are skipped.
        if (_sc == null) return;
        RemoveAll();
        // Drains _toRemove with one AIRemoveObject per queued id, each under a fresh request id
        // from _reqSeq. A failing call is swallowed so the remaining removals are still sent.
        while (_toRemove.Count > 0)
        {
            try { _sc.AIRemoveObject(_toRemove.Dequeue(), (REQ)(int)++_reqSeq); }
            catch { }
        }
        Thread.Sleep(150);
        try { _sc.Dispose(); } catch { }
        _sc = null;
    }
    public void ReceiveMessage()
    {
        // Any exception during receive counts as a lost connection. Disconnect clears _sc, so the
        // next Pump goes back to ConnectTick.
        try { _sc?.ReceiveMessage(); }
        catch (Exception e) { LogErr("SimConnect receive failed: " + e.Message); Disconnect(); }
    }
    public void Pump()
    {
        // Runs before the connection check, so removals are pumped even while disconnected, with
        // false passed in that case.
        Removals.Pump(Airborne && Connected);
        if (_sc == null) { ConnectTick(); return; }
        string icao;
        double lat, lon;
        bool havePos;
        // Once the aircraft is more than APT_RESET_KM from the airport reference point, all
        // airport and scenery identity is cleared and _icao is emptied, so the next detection
        // starts from scratch.
        if (_aptRefValid)
        {
            lock (_posLock) { lat = _lat; lon = _lon; havePos = _havePos; }
            if (havePos && DistKm(lat, lon, _aptRefLat, _aptRefLon) > APT_RESET_KM)
            {
                Log("left " + Airport + " (aircraft > " + (int)APT_RESET_KM + " km away) -> re-detecting airport");
                Airport = ""; SceneryTitle = ""; SceneryCreator = ""; _manifestCreator = ""; SceneryInfo = ""; SceneryResolved = false;
                _facIcaoDone = ""; _aptRefValid = false;
                lock (_srvLock) _icao = "";
            }
        }
        lock (_srvLock) icao = _icao;
        // A new ICAO that differs from _facIcaoDone triggers a facility request. Otherwise, if a
        // facility is resolved but no scenery title is known, detection is retried at most 20
        // times, at least 4000 ms apart. For example, OnRecvOpen at tick 10000 sets _scyRetryAt to
        // 13000, so the first retry can run once the tick passes 17000.
        if (!string.IsNullOrEmpty(icao) && icao != _facIcaoDone) { Airport = icao; RequestFacility(icao); }
        else if (!string.IsNullOrEmpty(_facIcaoDone) && string.IsNullOrEmpty(SceneryTitle) && !_scyBusy && !_sceneryEverLoaded && _scyTries < 20
                 && unchecked(Environment.TickCount - _scyRetryAt) > 4000)
        {
            _scyTries++;
            _scyRetryAt = Environment.TickCount;
            _sceneryIndex = null; _sceneryIcaoDone = "";
            Log("scenery re-detect (try " + _scyTries + "/20) for " + _facIcaoDone);
            DetectScenery(_facIcaoDone);
        }
        // nudge commit: after the slider has been idle 400 ms (or a 1.2 s max-wait)
        if (_nudgePend && ((unchecked((uint)(Environment.TickCount - _nudgeAt)) >= NUDGE_QUIET_MS) || (unchecked((uint)(Environment.TickCount - _nudgeFirstAt)) >= NUDGE_MAX_MS)))
            CommitNudge();
        // A re-aim relays every echoed id against the current server bars. It is skipped while a
        // relink is pending, because the relink branch below removes all objects and runs
        // DeriveAndLink instead.
        if (_reaimPend)
        {
            _reaimPend = false;
            if (!_needRelink)
            {
                List<SrvBar> srvSnap;
                // _srvBars is read as a reference and _echoIds is copied with ToList, so RelayBar
                // runs without holding either lock.
                lock (_srvLock) srvSnap = _srvBars;
                List<string> echoSnap;
                lock (_sigLock) echoSnap = _echoIds.ToList();
                foreach (string sig in echoSnap) RelayBar(sig, srvSnap);
            }
        }
        // A relink discards the queued relay ids because every object is removed and linked anew.
        // Otherwise the ids are taken and cleared in one step under _sigLock, so ids added during
        // this tick wait for the next Pump.
        if (_needRelink)
        {
            _needRelink = false;
            lock (_sigLock) _relayIds.Clear();
            RemoveAll();
            DeriveAndLink();
        }
        else
        {
            List<string> placeSigs = null;
            lock (_sigLock)
                if (_relayIds.Count > 0) { placeSigs = _relayIds.ToList(); _relayIds.Clear(); }
            if (placeSigs != null)
            {
                List<SrvBar> srv;
                lock (_srvLock) srv = _srvBars;
                foreach (string sig in placeSigs) RelayBar(sig, srv);
            }
        }
        // _unpinAt is a tick deadline where 0 means none. The signed difference reaches 0 or more
        // once the deadline has passed.
        if (_unpinAt != 0 && Environment.TickCount - _unpinAt >= 0) UnpinUser();
        // deferred SimConnect calls, run from Pump so the message loop never touches SimConnect
        if (_focusPending)
        {
            _focusPending = false;
            DoFocus(_focusLat, _focusLon, _focusHdg);
        }
        if (_cursorGotoPend)
        {
            _cursorGotoPend = false;
            DoCursorGoto(_cursorGotoLat, _cursorGotoLon);
        }
        TraceIndicatorTick();
        RemovedFlushTick();
        PairBeaconTick();
        ExclusionZoneTick();
        CentreMarkerTick();
        // trace subscription follows the trace toggle
        if (_traceOn != _traceSubscribed && _sc != null)
        {
            try
            {
                _sc.RequestDataOnSimObject(REQ.Trace, DEF.Ac, SimConnect.SIMCONNECT_OBJECT_ID_USER,
                    _traceOn ? SIMCONNECT_PERIOD.SIM_FRAME : SIMCONNECT_PERIOD.NEVER, SIMCONNECT_DATA_REQUEST_FLAG.CHANGED, 0, 0, 0);
                _traceSubscribed = _traceOn;
                Log(_traceOn ? "trace: RECORDING (drive/slew the lines; stop ~3 s to cut a segment)" : "trace: off");
            }
            catch { }
        }
        FocusReprobeTick(); ReprobePump();
        // ground self-heal: fallback periodic re-probe, only while on the ground
        if (_reprobeQueue.Count == 0
            && unchecked((uint)(Environment.TickCount - _lastReprobe)) > 3000)
        {
            if (_placements.Any(p => p.ObjId != 0))
            {
                double plat, plon, pagl, pgs; bool phave;
                lock (_posLock) { plat = _lat; plon = _lon; pagl = _aglM; pgs = _gsMs; phave = _havePos; }
                // For 90 s after _aptLockAt, burst allows a probe on every 3 s fallback tick.
                bool burst = _aptLockAt != 0 && unchecked((uint)(Environment.TickCount - _aptLockAt)) < 90000;
                // probe triggers: reference moved (>20 m), a suspect, a slow keepalive or an explicit kick
                bool fresh = !_reprobeRefValid || DistKm(plat, plon, _reprobeLat, _reprobeLon) > 0.02;
                bool firstProbe = fresh && !_reprobeRefValid;
                // A taxi re-aim needs movement of more than 20 m from the last probe point and
                // more than 60000 ms since the last probe.
                bool taxiReaim = fresh && _reprobeRefValid && unchecked((uint)(Environment.TickCount - _lastReprobe)) > 60000;
                bool slow = unchecked((uint)(Environment.TickCount - _lastReprobe)) > (uint)_reprobeSlowMs;
                bool haveSuspect = _placements.Any(p => p.ObjId != 0 && p.ProbeMiss > 0);
                bool kick = _sweepKick;
                // Probing happens only while the flight runs, the position is known, the aircraft
                // is below AGL_LIMIT_M and it moves slower than GATE_GS_MS.
                if (_simRunning && phave && pagl < AGL_LIMIT_M && pgs < GATE_GS_MS)
                    if (burst || firstProbe || taxiReaim || slow || _sweepKick || haveSuspect)
                    {
                        _lastReprobe = Environment.TickCount; _reprobeLat = plat; _reprobeLon = plon; _reprobeRefValid = true;
                        _sweepKick = false;
                        // moved or kicked: back to the 5 min keepalive
                        if (fresh || kick) _reprobeSlowMs = 300000;
                        // The log reason is chosen in priority order. "settling" covers a probe
                        // triggered only by burst.
                        _reprobeWhy = kick ? "kick" : firstProbe ? "first" : taxiReaim ? "taxi" : slow ? "slow" : haveSuspect ? "suspect" : "settling";
                        // The first argument is true for a first, taxi, slow or kicked probe. The
                        // 1000 is passed only for a pure taxi re-aim. Example: moved 30 m, last
                        // probe 70 s ago with a 300000 ms keepalive, no kick gives (true, 1000).
                        ReprobeGround(firstProbe || taxiReaim || slow || kick,
                            taxiReaim && !firstProbe && !slow && !kick ? 1000 : 0);
                    }
            }
        }
        // parked-offset slider: the new setting must hold 250 ms before the markers are removed
        if (OffY != _offRawY && unchecked((uint)(Environment.TickCount - _offAt)) > 250)
        {
            OffY = _offRawY;
            RemoveAll();
        }
        if (_excSeen.Count > 0)
            foreach (string af in _excSeen.Where(kv => unchecked(Environment.TickCount - kv.Value.Item1) >= 5000).Select(kv => kv.Key).ToList())
                FlushExc(af);
        bool airborne;
        // Airborne needs a known position at or above AGL_LIMIT_M. After Disconnect, _havePos is
        // false, so a disconnected client never counts as airborne.
        lock (_posLock) airborne = _havePos && _aglM >= AGL_LIMIT_M;
        if (airborne)
        {
            // airborne: clear lights and reset the ground latch
            if (_groundLatch) { _groundLatch = false; LogDbg("gate: airborne - ground latch reset"); }
            ClearServerLights();
            ClearFtgGreens();
            // _ftgActiveNow makes the FTG session end get announced once per climb-out rather than
            // on every Pump.
            if (_ftgActiveNow)
            {
                _ftgActiveNow = false; _ftgReqIcao = ""; FtgSession?.Invoke(_ftgActIcao, false);
                Log("FTG: airborne (>1000 ft AGL) - session ended + greens cleared");
            }
            _ftgOwnOnlyAt = "";
        }
        ApplyFtg();
        SyncFtgWin();
        ApplyFtgDraft();
        DarkTick();
        ComputeAutoLevel();
        ApplyFtgPutback();
        // camera fallback: once connected >20 s with no camera signal and position is
        // flowing, treat the flight as running; wait 2 s after an OUT signal first
        if (!_simRunning && !_camSeen && _connectedAtMs != 0
            && unchecked((uint)(Environment.TickCount - _connectedAtMs)) > 20000
            && (_flightOutAtMs == 0 || unchecked((uint)(Environment.TickCount - _flightOutAtMs)) > 2000))
        {
            bool streaming;
            lock (_posLock) streaming = _havePos;
            // Without a position stream, the fallback keeps waiting, so a connected sim sitting at
            // the menu is not marked as running.
            if (streaming)
                SetFlightRunning(true, "position streaming, no camera signal");
        }
        // Runs last, after any relink, offset change or light clearing made earlier in this tick.
        Reconcile();
    }
    void ConnectTick()
    {
        // A handle published by the background open is connected on the first tick after it
        // appears, before the 2 s gate applies.
        var opened = Interlocked.Exchange(ref _scOpened, null);
        if (opened != null) { TryConnect(opened); return; }
        // The unsigned subtraction keeps the 2000 ms gate correct across a TickCount wrap.
        uint now = (uint)Environment.TickCount;
        if (now - _lastTry <= 2000) return;
        _lastTry = now;
        // SimConnect_Open blocks - probe the process and open off-thread so Pump stays instant
        if (Interlocked.CompareExchange(ref _simProcBusy, 1, 0) == 0)
        {
            // _simProcBusy allows only one process probe at a time. _simProcHook can replace the
            // check.
            var check = _simProcHook ?? Removals.SimProcRunning;
            Task.Run(() => { try { _simProc = check() ? 1 : 0; } finally { Volatile.Write(ref _simProcBusy, 0); } });
        }
        // Reads the result of an earlier probe. The probe started in this call answers on a later
        // tick. -1 means no result since Disconnect.
        int pv = _simProc;
        if (pv < 0) return;   // first probe still in flight
        // Logs only changes between running and not running.
        if (pv != _simProcSaid) { _simProcSaid = pv; Log(pv == 1 ? "MSFS is running - connecting" : "MSFS is not running - no SimConnect until it is"); }
        if (pv == 0) return;
        // _scOpening allows only one open in flight. It is cleared in the task's finally block.
        if (Interlocked.CompareExchange(ref _scOpening, 1, 0) != 0) return;
        var open = _openHook ?? (() => new SimConnect("DalvaNo", _hwnd, WM_SIMCONNECT, null, 0));   // hook: tests run without a real sim
        Task.Run(() =>
        {
            SimConnect o = null;
            try
            {
                o = open();
            }
            catch { /* retried after the 2 s gate */ }
            finally
            {
                // hand off UNDER the lock before clearing the busy flag, so Stop can never see
                // a half-opened handle it doesn't own (leak) nor miss one that just appeared
                if (o != null) lock (_openLock)
                {
                    if (_running) { _scOpened = o; o = null; }
                }
                if (o != null) { try { o.Dispose(); } catch { } }   // Stop won the race: this dispose is ours
                Volatile.Write(ref _scOpening, 0);
            }
        });
    }
    void TryConnect(SimConnect sc)
    {
        // If any step fails, the handle is dropped and disposed and Connected stays false, so
        // ConnectTick tries again later.
        try
        {
            _sc = sc;
            // A QUIT from the sim syncs removals before disconnecting.
            _sc.OnRecvQuit += (s, d) => { MsfsQuit = true; Log("MSFS sent QUIT - the sim is closing"); Removals.SyncNow("sim exit"); Disconnect(); };
            _sc.OnRecvException += OnRecvException;
            _sc.OnRecvEvent += (s, d) =>
            {   // "Sim" event: 1 = user in flight, 0 = main menu / unloading
                if (d.uEventID != (uint)SEVT.SimState) return;
                if (d.dwData == 0)
                {
                    // A camera signal takes precedence. The "Sim" event only changes the running
                    // state while no camera state has been seen.
                    if (!_camSeen) SetFlightRunning(false, "\"Sim\" event 0");
                }
                // guarded ON: only without a camera signal and after a 20 s post-connect settle
                else if (!_camSeen && _connectedAtMs != 0 && unchecked((uint)(Environment.TickCount - _connectedAtMs)) > 20000)
                { _deadTitles.Clear(); _createFails.Clear(); SetFlightRunning(true, "\"Sim\" event 1"); }
            };
            _sc.SubscribeToSystemEvent(SEVT.SimState, "Sim");
            _sc.OnRecvEventObjectAddremove += OnObjRemoved;
            _sc.SubscribeToSystemEvent(SEVT.ObjRemoved, "ObjectRemoved");
            _sc.OnRecvOpen += (s, d) =>
            {
                // Fires when the session opens. It arms the 20 s settle window that the Sim-event
                // and camera fallbacks wait for, and it clears per-session caches.
                IsMsfs2024 = d.dwApplicationVersionMajor >= 12;   // MSFS 2024 = v12+
                Log("sim: " + d.szApplicationName + " v" + d.dwApplicationVersionMajor + " (" + (IsMsfs2024 == true ? "MSFS 2024" : "MSFS 2020") + ")");
                _connectedAtMs = Environment.TickCount;   // settle window arms here
                _deadTitles.Clear(); _createFails.Clear();   // new session = new sim object space
                _sceneryIndex = null; _sceneryIcaoDone = "";   // index is session state: re-read once per session
                // The first scenery retry waits at least 3000 ms plus the 4000 ms spacing after
                // open.
                _scyTries = 0; _scyRetryAt = Environment.TickCount + 3000;
                try
                {
                    // The light-test values are defined only when the major version is 12 or
                    // higher. If they fail, the failure is only logged and the connection
                    // continues.
                    if (IsMsfs2024 == true)
                    {
                        _sc.AddToDataDefinition(DEF.LightTest, "GLASSCOCKPIT AUTOMATIC BRIGHTNESS", "Number", SIMCONNECT_DATATYPE.FLOAT64, 0, SimConnect.SIMCONNECT_UNUSED);
                        _sc.AddToDataDefinition(DEF.LightTest, "AMBIENT LIGHT SENSOR", "Number", SIMCONNECT_DATATYPE.FLOAT64, 0, SimConnect.SIMCONNECT_UNUSED);
                        _sc.RegisterDataDefineStruct<LightData>(DEF.LightTest);
                        _sc.RequestDataOnSimObject(REQ.LightTest, DEF.LightTest, SimConnect.SIMCONNECT_OBJECT_ID_USER, SIMCONNECT_PERIOD.SECOND, SIMCONNECT_DATA_REQUEST_FLAG.CHANGED, 0, 0, 0);
                    }
                }
                catch (Exception ex) { LogDbg("light-test simvars unavailable: " + ex.Message); }
                try { SetupFacility(IsMsfs2024 == true); }
                catch (Exception ex) { LogErr("facility definition failed: " + ex.Message); }
            };
            _sc.OnRecvSimobjectData += OnSimData;
            _sc.OnRecvAssignedObjectId += OnAssignedId;
            _sc.OnRecvFacilityData += OnFacilityData;
            _sc.OnRecvFacilityDataEnd += OnFacilityEnd;
            // The order of the DEF.Ac fields must match the field layout of AcData, because
            // RegisterDataDefineStruct maps values by position.
            _sc.AddToDataDefinition(DEF.Ac, "PLANE LATITUDE", "degrees", SIMCONNECT_DATATYPE.FLOAT64, 0, SimConnect.SIMCONNECT_UNUSED);
            _sc.AddToDataDefinition(DEF.Ac, "PLANE LONGITUDE", "degrees", SIMCONNECT_DATATYPE.FLOAT64, 0, SimConnect.SIMCONNECT_UNUSED);
            _sc.AddToDataDefinition(DEF.Ac, "PLANE ALT ABOVE GROUND", "feet", SIMCONNECT_DATATYPE.FLOAT64, 0, SimConnect.SIMCONNECT_UNUSED);
            _sc.AddToDataDefinition(DEF.Ac, "PLANE ALTITUDE", "feet", SIMCONNECT_DATATYPE.FLOAT64, 0, SimConnect.SIMCONNECT_UNUSED);
            _sc.AddToDataDefinition(DEF.Ac, "PLANE HEADING DEGREES TRUE", "degrees", SIMCONNECT_DATATYPE.FLOAT64, 0, SimConnect.SIMCONNECT_UNUSED);
            _sc.AddToDataDefinition(DEF.Ac, "TIME OF DAY", "Enum", SIMCONNECT_DATATYPE.FLOAT64, 0, SimConnect.SIMCONNECT_UNUSED);   // day/night
            _sc.AddToDataDefinition(DEF.Ac, "CAMERA STATE", "Enum", SIMCONNECT_DATATYPE.FLOAT64, 0, SimConnect.SIMCONNECT_UNUSED);
            _sc.AddToDataDefinition(DEF.Ac, "GROUND VELOCITY", "meters per second", SIMCONNECT_DATATYPE.FLOAT64, 0, SimConnect.SIMCONNECT_UNUSED);
            _sc.AddToDataDefinition(DEF.Ac, "SIM ON GROUND", "Bool", SIMCONNECT_DATATYPE.FLOAT64, 0, SimConnect.SIMCONNECT_UNUSED);
            _sc.RegisterDataDefineStruct<AcData>(DEF.Ac);
            // The aircraft data arrives at most once per second and only when a value has changed.
            _sc.RequestDataOnSimObject(REQ.Ac, DEF.Ac, SimConnect.SIMCONNECT_OBJECT_ID_USER, SIMCONNECT_PERIOD.SECOND, SIMCONNECT_DATA_REQUEST_FLAG.CHANGED, 0, 0, 0);
            // The Teleport, InitPos and Probe definitions are only registered here. They are not
            // requested.
            _sc.AddToDataDefinition(DEF.Teleport, "PLANE LATITUDE", "degrees", SIMCONNECT_DATATYPE.FLOAT64, 0, SimConnect.SIMCONNECT_UNUSED);
            _sc.AddToDataDefinition(DEF.Teleport, "PLANE LONGITUDE", "degrees", SIMCONNECT_DATATYPE.FLOAT64, 0, SimConnect.SIMCONNECT_UNUSED);
            _sc.AddToDataDefinition(DEF.Teleport, "PLANE ALTITUDE", "feet", SIMCONNECT_DATATYPE.FLOAT64, 0, SimConnect.SIMCONNECT_UNUSED);
            _sc.AddToDataDefinition(DEF.Teleport, "PLANE HEADING DEGREES TRUE", "degrees", SIMCONNECT_DATATYPE.FLOAT64, 0, SimConnect.SIMCONNECT_UNUSED);
            _sc.RegisterDataDefineStruct<TeleportData>(DEF.Teleport);
            _sc.AddToDataDefinition(DEF.InitPos, "Initial Position", "", SIMCONNECT_DATATYPE.INITPOSITION, 0, SimConnect.SIMCONNECT_UNUSED);
            _sc.RegisterDataDefineStruct<SIMCONNECT_DATA_INITPOSITION>(DEF.InitPos);
            // Maps client events to the sim's freeze events for position, altitude and attitude.
            _sc.MapClientEventToSimEvent(EVT.FreezeLatLon, "FREEZE_LATITUDE_LONGITUDE_SET");
            _sc.MapClientEventToSimEvent(EVT.FreezeAlt, "FREEZE_ALTITUDE_SET");
            _sc.MapClientEventToSimEvent(EVT.FreezeAtt, "FREEZE_ATTITUDE_SET");
            _sc.AddToDataDefinition(DEF.Probe, "PLANE LATITUDE", "degrees", SIMCONNECT_DATATYPE.FLOAT64, 0, SimConnect.SIMCONNECT_UNUSED);
            _sc.AddToDataDefinition(DEF.Probe, "PLANE LONGITUDE", "degrees", SIMCONNECT_DATATYPE.FLOAT64, 0, SimConnect.SIMCONNECT_UNUSED);
            _sc.AddToDataDefinition(DEF.Probe, "PLANE ALT ABOVE GROUND", "feet", SIMCONNECT_DATATYPE.FLOAT64, 0, SimConnect.SIMCONNECT_UNUSED);
            _sc.AddToDataDefinition(DEF.Probe, "PLANE ALTITUDE", "feet", SIMCONNECT_DATATYPE.FLOAT64, 0, SimConnect.SIMCONNECT_UNUSED);
            _sc.AddToDataDefinition(DEF.Probe, "PLANE HEADING DEGREES TRUE", "degrees", SIMCONNECT_DATATYPE.FLOAT64, 0, SimConnect.SIMCONNECT_UNUSED);
            _sc.RegisterDataDefineStruct<ProbeData>(DEF.Probe);
            // Set only after every definition succeeded.
            Connected = true; MsfsQuit = false;
            Log("connected to MSFS");
        }
        catch { _sc = null; try { sc.Dispose(); } catch { } }
    }
    /// <summary>
    /// Resets every session-bound field, so nothing from the old sim object space survives into the
    /// next connection.
    /// </summary>
    void Disconnect()
    {
        if (_sc != null) { try { _sc.Dispose(); } catch { } _sc = null; }
        Connected = false; IsMsfs2024 = null;
        _simDarkHave = false; _simDark = false;
        InvalidateDisconnectedState();
        // If a scenery package is pending, EnsureSceneryPackage runs on a background task.
        if (_pkgPending) Task.Run(EnsureSceneryPackage);
        foreach (Placement p in _placements)
        {
            // ObjId 0 marks a placement that has no sim object, so a later Reconcile can create it
            // again.
            p.ObjId = 0; p.Pending = false; p.ProbeMiss = 0; p.Settled = 0; p.RemovedAtMs = 0; p.RemovedN = 0;
        }
        _byReq.Clear(); _bySend.Clear(); _probeReq.Clear(); _liveIds.Clear(); _toRemove.Clear();
        _reprobeQueue.Clear(); _reprobeCursor = 0; _reprobeReq.Clear();
        _reprobeOutstanding = 0; _reprobeAllSent = false; _reprobeStrag.Clear(); _reprobeAnswered = 0; _sweepKick = false;
        _deadTitles.Clear(); _createFails.Clear();
        // _aglM is set to 1e9 and _havePos to false, so no stale position passes the ground or
        // airborne checks.
        lock (_posLock) { _havePos = false; _aglM = 1e9; }
        // _simProc is set to -1, so ConnectTick waits for a fresh process probe before opening
        // again.
        _simRunning = false; _camSeen = false; _connectedAtMs = 0; _simProc = -1; _flightOutAtMs = 0;
        _remBatch = 0; _remLogMs = 0;
        FlushExc();                       // don't push into a dead connection
        _facIcaoDone = "";        // SimConnect session reset: resolve the next flight's airport fresh
        Log("MSFS disconnected");
    }
}
