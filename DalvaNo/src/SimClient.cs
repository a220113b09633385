/*
 * Keeps the simulator connection and the client-side state that decides which light objects are
 * lit, counted and shown. Callers set options such as the publisher, put-back radius, spawn rate,
 * suppression and VATSIM status, and these are saved through SaveSettings. Several locks guard
 * state shared across threads: _posLock covers the aircraft position, _traceLock covers trace
 * recording and editor pairing, _srvLock covers the server-fed segment lists and the _inop set,
 * and _noteLock covers the edit notices. Brightness comes either from the automatic level or from
 * the day, dusk or night settings, picked by _tod and snapped to LEVELS. The put-back hide
 * switches on a light reading that must hold its new state for a settle time.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Linq;
using System.Globalization;
using System.Net.Http;
using System.Text;
using System.Threading;
using Microsoft.FlightSimulator.SimConnect;
using Newtonsoft.Json.Linq;

namespace DalvaNo
{
    // Connects to MSFS and keeps the persistent objects alive in the sim.
    public partial class SimClient
    {
        public const int WM_SIMCONNECT = 0x0402;
        /// <summary>
        /// Airborne is true once the height above ground is at or above this many metres; below it
        /// the aircraft counts as on the ground, which TraceEligible requires.
        /// </summary>
        const double AGL_LIMIT_M = 304.8;
        const double GATE_GS_MS = 30.9;
        /// <summary>
        /// One of three switches that open GroundGateOpen; ContribMode or TestAll open it as well.
        /// </summary>
        bool _groundLatch;
        // DALVANO_HOST points every API call at another server (the stand-in in stubs/ for tests).
        internal static string HOST { get { return Environment.GetEnvironmentVariable("DALVANO_HOST") ?? "https://api.dalvano.example"; } }
        const string WEB = "https://dalvano.example";
        internal const string REMOVALS_HOST = "https://api.dalvano.example";
        const uint REQ_OBJ_BASE = 1000;
        /// <summary>
        /// Field names requested for an airport record; each F_ array below lists the field names
        /// for one kind of facility record.
        /// </summary>
        static readonly string[] F_AIRPORT =
        {
            "ICAO", "REGION", "LATITUDE", "LONGITUDE", "ALTITUDE", "MAGVAR", "TOWER_LATITUDE", "TOWER_LONGITUDE",
            "TOWER_ALTITUDE", "NAME"
        };
        static readonly string[] F_RUNWAY =
        {
            "LATITUDE", "LONGITUDE", "ALTITUDE", "HEADING", "LENGTH", "WIDTH", "PATTERN_ALTITUDE", "SLOPE",
            "TRUE_SLOPE", "SURFACE", "PRIMARY_ILS_ICAO", "PRIMARY_ILS_REGION", "PRIMARY_ILS_TYPE", "PRIMARY_NUMBER",
            "PRIMARY_DESIGNATOR", "SECONDARY_ILS_ICAO", "SECONDARY_ILS_REGION", "SECONDARY_ILS_TYPE",
            "SECONDARY_NUMBER", "SECONDARY_DESIGNATOR"
        };
        /// <summary>
        /// The first twenty names match F_RUNWAY in the same order, and eight more follow, so the
        /// shared fields keep the same positions in both lists.
        /// </summary>
        static readonly string[] F_RUNWAY_2024 =
        {
            "LATITUDE", "LONGITUDE", "ALTITUDE", "HEADING", "LENGTH", "WIDTH", "PATTERN_ALTITUDE", "SLOPE",
            "TRUE_SLOPE", "SURFACE", "PRIMARY_ILS_ICAO", "PRIMARY_ILS_REGION", "PRIMARY_ILS_TYPE", "PRIMARY_NUMBER",
            "PRIMARY_DESIGNATOR", "SECONDARY_ILS_ICAO", "SECONDARY_ILS_REGION", "SECONDARY_ILS_TYPE",
            "SECONDARY_NUMBER", "SECONDARY_DESIGNATOR", "EDGE_LIGHTS", "CENTER_LIGHTS", "PRIMARY_CLOSED",
            "SECONDARY_CLOSED", "PRIMARY_TAKEOFF", "PRIMARY_LANDING", "SECONDARY_TAKEOFF", "SECONDARY_LANDING"
        };
        static readonly string[] F_PAVEMENT = { "LENGTH", "WIDTH", "ENABLE" };
        static readonly string[] F_APPROACH_LIGHTS =
        {
            "SYSTEM", "STROBE_COUNT", "HAS_END_LIGHTS", "HAS_REIL_LIGHTS", "HAS_TOUCHDOWN_LIGHTS", "ON_GROUND",
            "ENABLE", "OFFSET", "SPACING", "SLOPE"
        };
        static readonly string[] F_VASI = { "TYPE", "BIAS_X", "BIAS_Z", "SPACING", "ANGLE" };
        static readonly string[] F_TAXI_POINT = { "TYPE", "ORIENTATION", "BIAS_X", "BIAS_Z" };
        static readonly string[] F_TAXI_PARKING =
        {
            "TYPE", "TAXI_POINT_TYPE", "NAME", "SUFFIX", "NUMBER", "ORIENTATION", "HEADING", "RADIUS", "BIAS_X",
            "BIAS_Z"
        };
        static readonly string[] F_TAXI_PATH =
        {
            "TYPE", "WIDTH", "LEFT_HALF_WIDTH", "RIGHT_HALF_WIDTH", "WEIGHT", "RUNWAY_NUMBER", "RUNWAY_DESIGNATOR",
            "LEFT_EDGE", "LEFT_EDGE_LIGHTED", "RIGHT_EDGE", "RIGHT_EDGE_LIGHTED", "CENTER_LINE",
            "CENTER_LINE_LIGHTED", "START", "END", "NAME_INDEX"
        };
        static readonly string[] F_TAXI_NAME = { "NAME" };
        static readonly string[] F_START =
        {
            "LATITUDE", "LONGITUDE", "ALTITUDE", "HEADING", "NUMBER", "DESIGNATOR", "TYPE"
        };
        static readonly string[] F_FREQUENCY = { "TYPE", "FREQUENCY", "NAME" };
        static readonly string[] F_HELIPAD =
        {
            "LATITUDE", "LONGITUDE", "ALTITUDE", "HEADING", "LENGTH", "WIDTH", "SURFACE", "TYPE"
        };
        static readonly string[] F_JETWAY = { "PARKING_GATE", "PARKING_SUFFIX", "PARKING_SPOT" };
        static readonly string[] F_VDGS =
        {
            "LATITUDE", "LONGITUDE", "ALTITUDE", "PARKING_NUMBER", "PARKING_GATE", "PARKING_SUFFIX", "PARKING_INDEX"
        };
        static readonly string[] F_AIRLINE = { "NAME" };
        SimConnect _sc;
        readonly IntPtr _hwnd;
        bool _running;
        uint _lastTry;
        int _simProcBusy;              // 0/1 - guards the Process scan
        SimConnect _scOpened;          // written on the worker, read by the UI tick
        int _scOpening;                // Interlocked handoff latch for the worker open
        Func<bool> _simProcHook;       // null = real Process probe; tests stub it
        Func<SimConnect> _openHook;    // null = real `new SimConnect` on the worker; tests stub it

        double _lat, _lon, _hdg;
        double _groundFt, _gsMs;
        bool _havePos;
        volatile bool _haveIhpBars;
        bool _haveLeadPlanKey;
        bool _haveUnmanagedKey;
        volatile bool _everReached;
        int _lastOkMs;                 // TickCount of the last passed frame - refresh watchdog
        const int DEAD_TITLE_FAILS = 3;
        const int DEAD_RETRY_MS = 60000;
        volatile bool _simRunning;
        bool _camSeen;
        int _connectedAtMs;
        int _flightOutAtMs;          // first sign of OFF; see SetFlightRunning
        bool _sweepKick;             // flight came back: run the keep-up sweep once
        /// <summary>
        /// Metres per degree of latitude, for turning metre offsets into degrees; for example 0.001
        /// degrees of latitude is about 111.3 m.
        /// </summary>
        const double M_PER_DEG_LAT = 111320.0;

        // ---------- Follow-the-Green edge writes ----------------------------------------------
        const double FT = 0.3048;
        /// <summary>
        /// THL layout distances are kept in feet and multiplied by FT to get metres: 375 ft is
        /// 114.3 m, 1500 ft is 457.2 m and 100 ft is 30.48 m.
        /// </summary>
        const double THL_START_FT = 375.0;
        const double THL_LEN_FT = 1500.0;
        const double THL_SPACE_FT = 100.0;
        const double THL_OFF_FT = 6.0;
        const double LIGHT_SPACE_M = 3.0;
        const int LIGHT_MAX = 40;
        Dictionary<string, string> _ftgExpectedPathTokens;
        int _ftgWinSeq;
        int _ftgWinStatSig;
        volatile bool _ftgRelayReq;
        int _ftgLastAccept;
        public bool FtgAutoAccept;
        public bool HideFtgCard;
        public bool HideOthersFtgOnce;
        public bool FtgFlareOnce;
        bool _ftgIdActive;
        string _ftgNetKey;
        int _ftgNetGen;                           // bumped on every path change that clears _ftgNetKey
        volatile bool _ftgNetPub;
        volatile string _ftgNetPubKey;
        volatile bool _ftgNetBusy;                // a fetch is in flight (no stacking)
        int _ftgDraftSeq;
        double _ftgDraftAtLat, _ftgDraftAtLon;    // where the in-flight fetch was issued
        FacAirport _facAp;
        bool _facApValid;
        double _aptRefLat, _aptRefLon;
        bool _aptRefValid;                        // a reference point has been established

        const double APT_RESET_KM = 15;

        int _lastReprobe;
        int _aptLockAt;
        double _reprobeLat, _reprobeLon;
        bool _reprobeRefValid;
        int _reprobeCursor;
        const int REPROBE_CHUNK = 32;
        int _reprobeWrote;
        int _reprobeSkipped;
        int _reprobeOutstanding;
        int _reprobeAllSentAt;
        bool _reprobeAllSent;
        Action<uint, uint> _probeSendHook;
        Action<uint, string> _createHook;
        const int PROBE_MISS_DEAD = 3;
        int _reprobeAnswered;
        int _excMark;
        int _noEvidSweeps;
        const int REPROBE_DRAIN_MS = 2000;
        public bool StockMapServed;

        /// <summary>
        /// Never changed in place: SetPublisher and SetExclusionPub each assign a fresh
        /// case-insensitive copy of _pubMap, so a reader on another thread sees either the old
        /// dictionary or the new one, never one half-built.
        /// </summary>
        internal static volatile Dictionary<string, string> PubPicks;

        bool _taxiSession;
        bool _colGreen;
        double _colRefLat, _colRefLon, _colRefHdg, _colRefGnd;
        double _trcRefLat, _trcRefLon, _trcRefHdg, _trcRefGnd;
        int _authorModeSeq;
        int _traceGeneration;
        /// <summary>
        /// ExpireTraceGraceLocked compares against this; after 30000 ms without re-pairing,
        /// retained trace segments are discarded.
        /// </summary>
        const int TRACE_PAIR_GRACE_MS = 30000;
        bool _tracePairGrace;
        int _tracePairLostAt;
        string _pairCode;
        volatile bool _focusPending;
        volatile bool _cursorMode;
        int _cursorSeekMs;
        const int FOCUS_PIN_MS = 2500;
        int _unpinAt;
        volatile bool _cursorGotoPend;
        double _cursorGotoLat, _cursorGotoLon;
        volatile bool _traceOn;
        volatile bool _traceArm;
        bool _traceSubscribed;
        double _traceLastLat, _traceLastLon;
        int _traceStillMs;
        double _focusLat, _focusLon, _focusHdg;
        int _focusReprobe1;
        int _focusReprobe2;
        JArray _draftHolds;
        JArray _draftZones;
        string _selBarId;
        int _selNodeIdx;
        int _draftEditTick;
        string _pushNextBody;
        volatile bool _pushBusy;
        public const double NUDGE_STEP_M = 0.5;
        int _nudgeAt;
        int _nudgeFirstAt;
        bool _nudgePend;
        const int NUDGE_QUIET_MS = 400;
        const int NUDGE_MAX_MS = 1200;
        const int RELAY_MAX = 24;
        volatile bool _reaimPend;
        string _srvSigSeen;
        int _selfArmAt;
        const int SELF_ARM_MS = 10000;
        string _pushNote;
        string _backNote;

        volatile bool _needRelink;

        public const string APP_VERSION = "1.6.5";

        volatile bool _vatConnected;
        volatile bool _forceConn;

        // One-click updater: an update exists AND the download host answered.
        public bool UpdateAvailable;

        static readonly int[] LEVELS;
        /// <summary>
        /// Default FTG brightness for day, dusk and night; EffFtgBright reads _tod as 1 for day, 3
        /// for night and anything else as dusk.
        /// </summary>
        public const int FTG_DAY_DEF = 100;
        public const int FTG_DUSK_DEF = 30;
        public const int FTG_NIGHT_DEF = 10;
        public bool AutoBrightOn;
        public const int FTG_AUTO_MIN_DEF = 10;
        int _autoLastChangeMs;
        int _autoLastChangeFtgMs;
        public bool ThlManual;
        /// <summary>
        /// DarkTick flips _simDark only after the raw light reading has disagreed with it for this
        /// long without changing again.
        /// </summary>
        const int GCAB_SETTLE_MS = 10000;
        bool _simDark;
        bool _simDarkHave;
        int _simDarkSeenAt;
        /// <summary>
        /// Bit flags for HideFixtures; HIDE_ALL is the three bits together, and LightOnly holds
        /// only when HideFixtures equals exactly this value.
        /// </summary>
        public const int HIDE_BAR = 1;
        public const int HIDE_THL = 2;
        public const int HIDE_REL = 4;
        public const int HIDE_ALL = 7;
        public int HideFixtures;
        public bool StartMinimized;
        public bool FirstRun;
        /// <summary>
        /// Bit flags for LightSpillMask, one per light family; SPILL_ALL is all five bits, and
        /// SPILL_DEFAULT (7) sets BAR, THL and REL but leaves LEAD and FTG clear.
        /// </summary>
        public const int SPILL_BAR = 1;
        public const int SPILL_THL = 2;
        public const int SPILL_REL = 4;
        public const int SPILL_LEAD = 8;
        public const int SPILL_FTG = 16;
        public const int SPILL_ALL = 31;
        public const int SPILL_DEFAULT = 7;
        volatile bool _autoCalOk;
        int _autoCalLastFetch;
        public const double OFF_Y_MAX = 5.0;
        public double OffY;
        double _offRawY;            // sign as received from the service
        int _offAt;
        const int SRV_STALE_MS = 14000;
        const int SRV_DARK_MS  = 16000;
        volatile bool _pkgPending;
        int _remBatch, _remLogMs;
        int _excUncorr;

        // ScanScenery builds the index; GetScenery tokens are matched against it.
        Dictionary<string, List<string[]>> _sceneryIndex;
        int _scyTries;
        int _scyRetryAt;
        volatile bool _scyBusy;
        volatile bool _sceneryEverLoaded;
        static readonly Dictionary<string, string> RECODES;
        internal static Func<List<ValueTuple<string, bool, bool>>> RootsHook;

        volatile FacSnap _facSnap;
        volatile FacSend _facDraft;
        volatile FacSend _facTaxi;
        int _greenOrderAt = int.MinValue;

        const double FTG_STRAIGHT_M = 15.0;       // placement pitch on a straight
        const double FTG_CURVE_M = 7.5;           // half pitch where the taxiway curves

        int _pbAppliedKey;
        double _pbAtLat, _pbAtLon;
        bool _hideOthersFlipped;
        bool _ftgFlareReset;
        int _logVer;
        static readonly string[] LOG_TAG;
        static readonly string LogPath;

        static readonly HttpClient Http = HttpWithTimeout(8);
        static readonly HttpClient FtgNetHttp;
        static readonly HttpClient HttpWait;
        const int NEAR_WAIT_S = 8;
        JObject _nearStatic;
        int _nearFullAt;
        static readonly string[] NEAR_STATIC_KEYS;

        bool _pubMatchedPrev, _stockMatchedPrev, _ftgActiveNow;
        int _ftgAnsSeq;
        volatile bool _srvLost;
        bool _pollWasIdle;

        // An INTENTIONAL shutdown bumps this FIRST: every completion still in flight
        // then recognises itself as stale and stays silent.
        volatile int _connectionGeneration;
        int _pollConnectionGeneration;

        /// <summary>
        /// A separate client with a 25-second timeout, so uploads get more time than the shared
        /// Http client allows.
        /// </summary>
        static readonly HttpClient UploadHttp = new HttpClient { Timeout = TimeSpan.FromSeconds(25) };

        public const double CENTRE_STEP_M = 0.25;
        const int PUSH_TRIES = 3;          // first attempt + 2 retries
        const int PUSH_BACKOFF_MS = 300;   // gap between attempts (doubling)
        const int PUSH_BUDGET_MS = 5000;   // a whole push never holds a button longer than this
        const double FOCUS_DIST_M = 15.0;

        // ---------------- EXCLUSION ZONES ----------
        volatile bool _ezOn;
        string _ezKey;
        List<ExcRect> _draftStrips;
        bool _stripsWarned;
        const int EZ_MAX_OBJ = 120;
        const int EZ_MAX_OBJ_RAILS = 300;
        volatile bool _ezRails;
        const double EZ_BAR_STEP_M = 2.5;
        const double EZ_LEAD_STEP_M = 10.0;
        const string EZ_ID = "EXCZ:";
        bool _exclEdit;
        int _ezPostBusy;
        volatile bool _ezPostAgain;
        Placement _ihpMark;
        string _ihpMarkKey;
        const string IHPC_ID = "IHPC:";
        const double FOCUS_REPROBE_M = 1000.0;
        const double GOTO_REPROBE_MIN_M = 100.0;
        const int SETTLED_ENOUGH = 2;
        string _reprobeWhy;
        bool _reprobeWhole;
        bool _reprobeCut;
        static readonly Comparison<Placement> BySweepKey;

        /// <summary>
        /// The three conditions are ORed, so any one of them opens the gate.
        /// </summary>
        bool GroundGateOpen
        {
            get { return _groundLatch || ContribMode || TestAll; }
        }

        /// <summary>
        /// Node placements and lead-out placements pass even while the ground gate is closed; a
        /// lead placement that is not a lead-out does not.
        /// </summary>
        bool GateOpenFor(Placement pl)
        {
            return GroundGateOpen || pl.IsNode || (pl.IsLead && pl.IsLeadOut);
        }

        public int SimProcessState { get { return _simProc; } }
        public double AutoBright { get { return _autoBright; } }
        public double AmbientLight { get { return _ambient; } }

        /// <summary>
        /// False only when both HIDE_BAR and HIDE_REL are set; for example HideFixtures 1 gives 1
        /// &amp; 5 = 1, which is live, while 5 or 7 gives 5, which is not.
        /// </summary>
        bool BodyTitleLive
        {
            get { return (HideFixtures & (HIDE_BAR | HIDE_REL)) != (HIDE_BAR | HIDE_REL); }
        }

        /// <summary>
        /// Checks in order: the body title while it is live, the THL title unless THL is hidden,
        /// any "DalvaNo Glow" title when both body and THL are hidden, and last any "DalvaNo Ihp"
        /// title when IHP bars exist.
        /// </summary>
        public bool PackageDead
        {
            get
            {
                if (BodyTitleLive && _deadTitles.ContainsKey(ActiveTitle)) { return true; }
                if ((HideFixtures & HIDE_THL) == 0 && _deadTitles.ContainsKey(ThlTitle)) { return true; }
                if (!BodyTitleLive && (HideFixtures & HIDE_THL) != 0
                    && _deadTitles.Keys.Any(t => t.StartsWith("DalvaNo Glow", StringComparison.Ordinal))) { return true; }
                return _haveIhpBars && _deadTitles.Keys.Any(t => t.StartsWith("DalvaNo Ihp", StringComparison.Ordinal));
            }
        }

        /// <summary>
        /// An OFF signal records only the first moment the flight went out; ON measures the gap
        /// since then with a uint cast, so TickCount wrap-around still gives a positive gap. A gap
        /// over 3000 ms, or no recorded OFF at all (uint.MaxValue), clears the dead-title and
        /// create-failure books. For example, OFF at 10000 and ON at 11500 gives 1500 ms, a
        /// transient dip, while ON at 15000 gives 5000 ms and the books are cleared.
        /// </summary>
        void SetFlightRunning(bool run, string why)
        {
            if (run)
            {
                uint gap = _flightOutAtMs == 0 ? uint.MaxValue : (uint)(Environment.TickCount - _flightOutAtMs);
                // Cleared before the early return, so a repeated ON still drops any stale OFF
                // timestamp.
                _flightOutAtMs = 0;
                if (_simRunning) { return; }                 // a second signal never resets anything
                _simRunning = true;
                _sweepKick = true;                  // resume points the keep-up sweep at the dropouts
                if (gap > 3000)
                {
                    // Sustained off = a real menu/slew.
                    _deadTitles.Clear();
                    _createFails.Clear();
                    Log("flight is running (" + why + ") - object creation enabled");
                }
                else
                {
                    Log("flight signal back (" + why + ") - transient dip, revalidating");
                }
                return;
            }
            if (!_simRunning) { return; }
            _simRunning = false;
            if (_flightOutAtMs == 0) { _flightOutAtMs = Environment.TickCount; }
            Log("flight not running (" + why + ") - creation held (books untouched)");
        }

        /// <summary>
        /// Drops each FTG candidate's placement references and sets the applied hash and window to
        /// the markers "?" and -1, so no earlier application is treated as current.
        /// </summary>
        void FtgBubbleDropped()
        {
            foreach (FtgCand cand in _ftgCand)
            {
                cand.Pl = null;
                cand.Pl2 = null;
            }
            _ftgAppliedHash = "?";
            _ftgWinApplied = -1;
        }

        /// <summary>
        /// Clamps to 150..3000 m, so 50 becomes 150 and 5000 becomes 3000; zeroing _pbAppliedKey
        /// means the put-back applied under the old radius is no longer taken as up to date.
        /// </summary>
        public void SetPutbackRadius(int m)
        {
            PutbackRadiusM = Math.Max(150, Math.Min(3000, m));
            _pbAppliedKey = 0;
            SaveSettings();
        }

        public void SetSpawnRate(string r)
        {
            SpawnRate = NormSpawnRate(r);
            SaveSettings();
        }

        /// <summary>
        /// Null becomes "" and the value is trimmed and lower-cased, so " Fast " gives "fast"; any
        /// value other than "fast" or "smooth", null included, gives "normal".
        /// </summary>
        static string NormSpawnRate(string r)
        {
            r = (r ?? "").Trim().ToLowerInvariant();
            return r == "fast" || r == "smooth" ? r : "normal";
        }

        public string FtgOwnOnlyAt { get { return _ftgOwnOnlyAt; } }

        public bool Connected { get; private set; }
        public bool MsfsQuit { get; private set; }       // true = MSFS closed, not an intentional disconnect
        public bool? IsMsfs2024 { get; private set; }    // true = 2024, false = 2020, null = unknown
        public bool TestAll { get; private set; }
        public bool SceneryResolved { get; private set; }

        /// <summary>
        /// FormKD splits accented letters into a base letter and combining marks, and maps
        /// compatibility forms such as full-width letters to plain ones. Marks and anything that is
        /// not a letter or digit are then dropped and the rest lower-cased, so "Café-Studio 2"
        /// gives "cafestudio2".
        /// </summary>
        static string NormPub(string s)
        {
            if (string.IsNullOrEmpty(s)) { return ""; }
            StringBuilder sb = new StringBuilder(s.Length);
            string norm = s.Normalize(NormalizationForm.FormKD);
            foreach (char ch in norm)
            {
                if (CharUnicodeInfo.GetUnicodeCategory(ch) != UnicodeCategory.NonSpacingMark && char.IsLetterOrDigit(ch))
                {
                    sb.Append(char.ToLowerInvariant(ch));
                }
            }
            return sb.ToString();
        }

        /// <summary>
        /// Null and empty both normalise to "", so they compare equal; "Foo Bar" and "foobar" also
        /// match.
        /// </summary>
        public static bool SamePub(string a, string b)
        {
            return NormPub(a) == NormPub(b);
        }

        /// <summary>
        /// True when either the chosen publisher or the creator read from the manifest is
        /// non-empty.
        /// </summary>
        public bool HasScenery
        {
            get { return !string.IsNullOrEmpty(SceneryCreator) || !string.IsNullOrEmpty(_manifestCreator); }
        }

        public bool ContribMode { get; private set; }

        /// <summary>
        /// Requires an active editor pairing with a code, plus either contributor mode or a taxi
        /// session.
        /// </summary>
        bool TraceUploadEligible
        {
            get { return _cursorMode && !string.IsNullOrEmpty(_cursorCode) && (ContribMode || _taxiSession); }
        }

        /// <summary>
        /// Outside contributor mode, TraceUploadEligible already requires _taxiSession, so the last
        /// branch is true there; in contributor mode the authoring mode must be "rel" or "lead".
        /// </summary>
        public bool TraceEligible
        {
            get
            {
                if (!TraceUploadEligible || !Connected || !_havePos || Airborne) { return false; }
                return ContribMode ? (RelAuthoring || LeadAuthoring) : _taxiSession;
            }
        }

        public bool RelAuthoring { get { return _authorMode == "rel"; } }
        public bool LeadAuthoring { get { return _authorMode == "lead"; } }
        public string AuthorMode { get { return _authorMode; } }
        public bool TaxiSession { get { return _taxiSession; } }
        public bool CursorPaired { get { return _cursorMode; } }

        /// <summary>
        /// Holds _traceLock so the code, pairing flag, publisher and trace buffers are all cleared
        /// together.
        /// </summary>
        void ClearCursorSession()
        {
            lock (_traceLock)
            {
                _cursorCode = "";
                _cursorMode = false;
                _cursorPublisher = "";
                DiscardTraceLocked();
            }
        }

        /// <summary>
        /// Caller must hold _traceLock. It clears recorded points and the upload queue and always
        /// bumps _traceGeneration, even when nothing was held, but logs only when something was.
        /// </summary>
        void DiscardTraceLocked(string reason = "editor session ended or replaced")
        {
            bool had = _traceOn || _traceArm || _tracePts.Count > 0 || _traceUpload.Count > 0 || _tracePairGrace;
            _traceOn = false;
            _traceArm = false;
            _tracePairGrace = false;
            _tracePts.Clear();
            _traceUpload.Clear();
            _traceGeneration++;
            if (had) { Log("trace: discarded - " + reason); }
        }

        void DiscardTrace()
        {
            lock (_traceLock) { DiscardTraceLocked(); }
        }

        /// <summary>
        /// Caller must hold _traceLock. Unlike DiscardTraceLocked, it leaves _traceUpload and
        /// _traceGeneration alone and calls TraceCutLocked, so segments already completed survive.
        /// </summary>
        void StopTraceLocked(string reason)
        {
            bool had = _traceOn || _traceArm || _tracePts.Count > 0;
            _traceOn = false;
            _traceArm = false;
            TraceCutLocked();
            if (had) { Log("trace: stopped - " + reason + "; completed segments retained"); }
        }

        void StopTraceForMode()
        {
            lock (_traceLock) { StopTraceLocked("BAR mode"); }
        }

        /// <summary>
        /// The uint cast keeps the elapsed time correct across TickCount wrap-around; for example,
        /// lost at 100000 and checked at 130000 gives 30000, which reaches the limit and discards.
        /// </summary>
        void ExpireTraceGraceLocked(int now)
        {
            if (_tracePairGrace && (uint)(now - _tracePairLostAt) >= TRACE_PAIR_GRACE_MS)
            {
                DiscardTraceLocked("editor pairing did not return within 30 seconds");
            }
        }

        /// <summary>
        /// Runs the expiry check first, so a grace period that ran out before this call discards
        /// the trace instead of being restored. Losing the pairing stops recording and starts the
        /// grace timer. Re-pairing within the grace keeps the retained segments, but recording
        /// stays off because the stop already cleared _traceOn.
        /// </summary>
        void SetCursorPairing(bool paired)
        {
            lock (_traceLock)
            {
                int now = Environment.TickCount;
                ExpireTraceGraceLocked(now);
                if (_cursorMode && !paired)
                {
                    StopTraceLocked("editor pairing temporarily unavailable");
                    _tracePairGrace = true;
                    _tracePairLostAt = now;
                }
                _cursorMode = paired;
                if (paired && _tracePairGrace)
                {
                    _tracePairGrace = false;
                    Log("trace: editor pairing restored; retained segments may upload; recording stays off");
                }
            }
        }

        /// <summary>
        /// An explicit rejection discards at once, with no grace period, unlike a temporary loss in
        /// SetCursorPairing.
        /// </summary>
        void RejectCursorPairing()
        {
            lock (_traceLock)
            {
                _cursorMode = false;
                DiscardTraceLocked("server explicitly rejected editor pairing");
            }
        }

        /// <summary>
        /// Clears the editor pairing and trace first, then drops the taxi session and its facility
        /// send.
        /// </summary>
        public void EndTaxiSession()
        {
            ClearCursorSession();
            _taxiSession = false;
            _facTaxi = null;
            Log("taxi-network session cancelled from the tray");
        }

        /// <summary>
        /// Returns whichever note is set, or both joined by a newline; it returns null when neither
        /// is set.
        /// </summary>
        public string EditNotice
        {
            get
            {
                lock (_noteLock)
                {
                    if (_pushNote == null) { return _backNote; }
                    if (_backNote == null) { return _pushNote; }
                    return _pushNote + "\n" + _backNote;
                }
            }
        }

        /// <summary>
        /// Names such as "Base map ...", "default", "gateway" or "default / gateway" (any case)
        /// become "", meaning no publisher. The pick is stored under _pubKey when one exists, and
        /// an empty pick removes that entry. The FTG network state is then reset, the segment
        /// collections are swapped for new empty instances under _srvLock, and a relay and a relink
        /// are requested.
        /// </summary>
        public void SetPublisher(string p)
        {
            p = (p ?? "").Trim();
            string low = p.ToLowerInvariant();
            if (low.StartsWith("base map") || low == "default" || low == "gateway" || low == "default / gateway")
            {
                p = "";
            }
            SceneryCreator = p;
            AdoptCandidateTitle();
            if (!string.IsNullOrEmpty(_pubKey))
            {
                if (string.IsNullOrEmpty(p)) { _pubMap.Remove(_pubKey); }
                else { _pubMap[_pubKey] = p; }
                PubPicks = new Dictionary<string, string>(_pubMap, StringComparer.OrdinalIgnoreCase);
                SaveSettings();
            }
            _ftgNetKey = null;
            _ftgNetPub = false;
            _ftgNetPubKey = null;
            _ftgNetOwnPub = true;
            _ftgNetRetry.Clear();
            lock (_srvLock)
            {
                _ftgPubSegs = new List<double[]>();
                _ftgPbSegs = new List<double[]>();
                _ftgPubById = new Dictionary<int, List<double[]>>();
            }
            _ftgRelayReq = true;
            _needRelink = true;
        }

        public void SetExclusionPub(string icao, string publisher)
        {
            if (string.IsNullOrWhiteSpace(icao)) { return; }
            string key = "@" + icao.Trim().ToUpperInvariant();
            publisher = (publisher ?? "").Trim();
            if (publisher.Length == 0) { _pubMap.Remove(key); }
            else { _pubMap[key] = publisher; }
            PubPicks = new Dictionary<string, string>(_pubMap, StringComparer.OrdinalIgnoreCase);
            SaveSettings();
        }

        /// <summary>
        /// Takes the title from the first candidate whose normalised publisher matches the chosen
        /// one and whose title is non-empty; with no match, SceneryTitle is left as it was.
        /// </summary>
        void AdoptCandidateTitle()
        {
            if (string.IsNullOrEmpty(SceneryCreator)) { return; }
            foreach (string[] cand in SceneryCandidates)
            {
                if (!string.IsNullOrEmpty(cand[0]) && NormPub(cand[1]) == NormPub(SceneryCreator))
                {
                    SceneryTitle = cand[0];
                    return;
                }
            }
        }

        /// <summary>
        /// A null callsign is stored as "".
        /// </summary>
        public void SetVatsim(bool connected, string callsign)
        {
            _vatConnected = connected;
            _vatCallsign = callsign ?? "";
        }

        public bool ForceConnect
        {
            get { return _forceConn; }
            set { _forceConn = value; }
        }

        string SimName
        {
            get
            {
                if (IsMsfs2024 == true) { return "MSFS 2024"; }
                if (IsMsfs2024 == false) { return "MSFS 2020"; }
                return "MSFS";
            }
        }

        public bool HavePos
        {
            get { lock (_posLock) { return _havePos; } }
        }

        /// <summary>
        /// Reads latitude and longitude under one lock so the pair is consistent; the outputs are
        /// filled even when no position has been received, and the return value says whether they
        /// are valid.
        /// </summary>
        public bool AircraftPos(out double lat, out double lon)
        {
            lock (_posLock)
            {
                lat = _lat;
                lon = _lon;
                return _havePos;
            }
        }

        public bool Airborne
        {
            get { lock (_posLock) { return _havePos && _aglM >= AGL_LIMIT_M; } }
        }

        /// <summary>
        /// Counts distinct Ids, so several placements sharing an Id count as one bar; THL, REL,
        /// lead, reversed "__rev" Ids and Ihp-titled placements are left out, as are placements
        /// whose ObjId is 0.
        /// </summary>
        public int BarsLit
        {
            get
            {
                return _placements
                    .Where(p => p.IsGlow && !p.IsThl && !p.IsRel && !p.IsLead && p.ObjId != 0
                        && !(p.Id ?? "").EndsWith("__rev", StringComparison.Ordinal)
                        && !(p.Ttl ?? "").StartsWith("DalvaNo Ihp", StringComparison.Ordinal))
                    .Select(p => p.Id).Distinct().Count();
            }
        }

        /// <summary>
        /// Distinct Ids of lead placements that are not lead-outs, whether lit or not; LeadLit
        /// narrows this to glow placements with a non-zero ObjId.
        /// </summary>
        public int LeadRows
        {
            get { return _placements.Where(p => p.IsLead && !p.IsLeadOut).Select(p => p.Id).Distinct().Count(); }
        }

        public int LeadLit
        {
            get
            {
                return _placements.Where(p => p.IsLead && !p.IsLeadOut && p.IsGlow && p.ObjId != 0)
                    .Select(p => p.Id).Distinct().Count();
            }
        }

        /// <summary>
        /// Counts distinct Ids of placements that are none of THL, glow, REL, node or FTG.
        /// </summary>
        public int BarCount
        {
            get
            {
                return _placements.Where(p => !p.IsThl && !p.IsGlow && !p.IsRel && !p.IsNode && !p.IsFtg)
                    .Select(p => p.Id).Distinct().Count();
            }
        }

        /// <summary>
        /// Unites the THL placement Ids with "THL-" entries from _inop (read under _srvLock); the
        /// set counts an Id found in both places once.
        /// </summary>
        public int ThlRunways
        {
            get
            {
                HashSet<string> ids = new HashSet<string>(_placements.Where(p => p.IsThl).Select(p => p.Id));
                lock (_srvLock)
                {
                    foreach (string e in _inop)
                    {
                        if (e.StartsWith("THL-")) { ids.Add(e); }
                    }
                }
                return ids.Count;
            }
        }

        /// <summary>
        /// Same union as ThlRunways, for REL placements and "REL-" entries.
        /// </summary>
        public int RelRows
        {
            get
            {
                HashSet<string> ids = new HashSet<string>(_placements.Where(p => p.IsRel).Select(p => p.Id));
                lock (_srvLock)
                {
                    foreach (string e in _inop)
                    {
                        if (e.StartsWith("REL-")) { ids.Add(e); }
                    }
                }
                return ids.Count;
            }
        }

        public int AutoLevel { get { return _autoLevelCur; } }
        public int AutoLevelFtg { get { return _autoLevelFtg; } }
        public int Tod { get { return _tod; } }
        public bool IsDay { get { return _tod == 1; } }

        /// <summary>
        /// Limits a brightness percentage to 0..100.
        /// </summary>
        static int Clamp(int b)
        {
            return Math.Max(0, Math.Min(100, b));
        }

        /// <summary>
        /// Returns the LEVELS entry nearest to b; on a tie the strict comparison keeps the earlier
        /// entry.
        /// </summary>
        static int Snap(int b)
        {
            int best = LEVELS[0];
            foreach (int lv in LEVELS)
            {
                if (Math.Abs(lv - b) < Math.Abs(best - b)) { best = lv; }
            }
            return best;
        }

        /// <summary>
        /// The automatic level wins when AutoOn is true; otherwise _tod picks day (1), night (3) or
        /// dusk, and the value is clamped and snapped.
        /// </summary>
        public int EffBright
        {
            get
            {
                if (AutoOn) { return _autoLevelCur; }
                return Snap(Clamp(_tod == 1 ? DayBright : _tod == 3 ? NightBright : DuskBright));
            }
        }

        public int EffFtgBright
        {
            get
            {
                if (AutoOn) { return _autoLevelFtg; }
                return Snap(Clamp(_tod == 1 ? FtgDayBright : _tod == 3 ? FtgNightBright : FtgDuskBright));
            }
        }

        /// <summary>
        /// The light reading decides only after a first sample has arrived and a positive dark
        /// threshold is set.
        /// </summary>
        bool PutbackByLight
        {
            get { return _simDarkHave && _pbDarkCenti > 0; }
        }

        /// <summary>
        /// With HidePutbackDay off, this is always false; otherwise "light" comes from the sim
        /// reading when PutbackByLight holds, and from _tod == 1 when it does not.
        /// </summary>
        bool PutbackDark
        {
            get
            {
                if (!HidePutbackDay) { return false; }
                return PutbackByLight ? !_simDark : _tod == 1;
            }
        }

        public bool SimLightDark
        {
            get { return PutbackByLight && _simDark; }
        }

        /// <summary>
        /// Stored in hundredths, so _pbDarkCenti 30 gives a threshold of 0.30.
        /// </summary>
        public double PutbackDarkGcab
        {
            get { return _pbDarkCenti / 100.0; }
        }

        /// <summary>
        /// Uses hysteresis: while dark, the threshold rises by 0.05 (capped at 1.0). With a
        /// threshold of 0.30, light turns dark below 0.30, and dark stays dark until the reading
        /// reaches 0.35. A NaN reading counts as light.
        /// </summary>
        bool SimDarkRaw
        {
            get
            {
                if (double.IsNaN(_autoBright)) { return false; }
                return _autoBright < (_simDark ? Math.Min(1.0, PutbackDarkGcab + 0.05) : PutbackDarkGcab);
            }
        }

        /// <summary>
        /// The raw state is read before the new reading is stored, so a change can be detected. The
        /// first sample sets _simDark at once; later flips of the raw state only restart the settle
        /// timer, and DarkTick applies them.
        /// </summary>
        void DarkSample(double gcab)
        {
            bool before = SimDarkRaw;
            _autoBright = gcab;
            if (!_simDarkHave)
            {
                _simDarkHave = true;
                _simDarkSeenAt = Environment.TickCount;
                if (SimDarkRaw)
                {
                    _simDark = true;
                    LogDark();
                }
                return;
            }
            if (SimDarkRaw != before) { _simDarkSeenAt = Environment.TickCount; }
        }

        /// <summary>
        /// Flips _simDark once the raw state has differed from it for at least GCAB_SETTLE_MS since
        /// the last raw change.
        /// </summary>
        void DarkTick()
        {
            if (!_simDarkHave || SimDarkRaw == _simDark || Environment.TickCount - _simDarkSeenAt < GCAB_SETTLE_MS) { return; }
            _simDark = !_simDark;
            LogDark();
        }

        void LogDark()
        {
            Log("sim light " + _autoBright.ToString("F2") + " (put-back under " + PutbackDarkGcab.ToString("F2") + "): "
                + (_simDark ? "dark - the put-back is on" : "light - Hide put-back in day VMC decides"));
        }

        /// <summary>
        /// Needs the user switch, availability, and a real (non-NaN) light reading.
        /// </summary>
        public bool AutoOn
        {
            get { return AutoBrightOn && AutoAvailable && !double.IsNaN(_autoBright); }
        }

        /// <summary>
        /// Returns early when nothing changes, so no save, Removals call or log line happens for a
        /// repeated value.
        /// </summary>
        public void SetSuppressScenery(bool on)
        {
            if (SuppressScenery == on) { return; }
            SuppressScenery = on;
            SaveSettings();
            Removals.SetEnabled(on);
            Log("suppress scenery lights -> " + (on ? "ON" : "OFF"));
        }

        public void SetStartMinimized(bool b)
        {
            StartMinimized = b;
            SaveSettings();
        }

        public bool LightOnly
        {
            get { return HideFixtures == HIDE_ALL; }
        }

        /// <summary>
        /// REL takes precedence over THL when both flags are true.
        /// </summary>
        static int HideBitFor(bool isThl, bool isRel)
        {
            if (isRel) { return HIDE_REL; }
            return isThl ? HIDE_THL : HIDE_BAR;
        }

        public string ActiveTitle { get { return "DalvaNo StopBar"; } }
        public string ObjTitle { get { return ActiveTitle; } }
        public string ThlTitle { get { return "DalvaNo THL"; } }

        string LitTitle(string stem, int fam, int pct)
        {
            // The " NS" variant is used only on MSFS 2024 when spill is off for this family. A pct
            // of 100 or more drops the number, so 100 gives "DalvaNo StopBar" and 40 gives
            // "DalvaNo StopBar 40".
            string ns = (LightSpillMask & fam) != 0 || IsMsfs2024 != true ? "" : " NS";
            return "DalvaNo " + stem + ns + (pct >= 100 ? "" : " " + pct.ToString());
        }

        /// <summary>
        /// pair[0] is the airport and pair[1] a publisher. A pair with an empty publisher counts
        /// only when the covered set exists and does not list the airport. Otherwise the pair
        /// counts when any scenery candidate's publisher matches under SamePub.
        /// </summary>
        public bool RemovalsActive
        {
            get
            {
                if (string.IsNullOrEmpty(Airport)) { return false; }
                bool is2020 = IsMsfs2024 == false;
                List<string[]> pairs = is2020 ? Removals.MountedPairs2020 : Removals.MountedPairs;
                HashSet<string> covered = is2020 ? Removals.Covered2020 : Removals.Covered2024;
                List<string[]> cands = SceneryCandidates;
                foreach (string[] pair in pairs)
                {
                    if (!Airport.Equals(pair[0], StringComparison.OrdinalIgnoreCase)) { continue; }
                    if (pair[1].Length == 0)
                    {
                        if (covered == null || covered.Contains(Airport)) { continue; }
                        return true;
                    }
                    foreach (string[] cand in cands)
                    {
                        if (cand.Length > 1 && SamePub(cand[1], pair[1])) { return true; }
                    }
                }
                return false;
            }
        }
    }
}
