/*
 * Holds the client's shared state and starts the client. The fields fall into groups: locks, saved
 * settings, airport and scenery, position and light readings, sim-object bookkeeping, server data,
 * airport facility data, HTTP, follow-the-greens, editor and log. The static constructor builds
 * the tables and HTTP clients that every instance shares. The instance constructor opens the log
 * and loads settings, hands the suppress state to Removals, and only then starts
 * EnsureSceneryPackage and PollLoop on the thread pool. ServerIdle and ServerLive turn position
 * and server timing into health answers, and the setters clamp or mask a value before they store
 * and save it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Threading.Tasks;

namespace DalvaNo
{
    // State, settings and the start of the client.
    public partial class SimClient
    {
        // ---------- locks ----------
        readonly object _srvLock = new object();
        readonly object _posLock = new object();
        readonly object _sigLock = new object();
        readonly object _traceLock = new object();
        readonly object _noteLock = new object();
        readonly object _pushLock = new object();
        readonly object _logLock = new object();
        /// <summary>
        /// Static, like LogPath, so it is one object for all instances rather than one per client.
        /// </summary>
        static readonly object _logFileLock = new object();
        readonly object _openLock = new object();
        readonly object _ftgAnsLock = new object();

        // ---------- settings (settings.json) ----------
        public int DayBright = 100;
        public int DuskBright = 60;
        public int NightBright = 30;
        public int FtgDayBright = FTG_DAY_DEF;
        public int FtgDuskBright = FTG_DUSK_DEF;
        public int FtgNightBright = FTG_NIGHT_DEF;
        public int MinBright = 10;
        public int MaxBright = 100;
        public int FtgMinBright = FTG_AUTO_MIN_DEF;
        public int FtgMaxBright = 100;
        public bool SuppressScenery;
        public bool IdRender = true;
        public bool HideOthersFtg = true;
        public int PutbackRadiusM = 3000;          // 3000 = unlimited
        public bool HidePutbackDay;
        public string SpawnRate = "normal";
        public int LightSpillMask = SPILL_DEFAULT;
        public int LogLevelSetting = 1;            // 0 detailed / 1 info
        /// <summary>
        /// Keys ignore case, and the constructor copies this map into PubPicks when LoadSettings
        /// leaves PubPicks null.
        /// </summary>
        readonly Dictionary<string, string> _pubMap = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        public int ThlManualLen = (int)THL_LEN_FT;

        // ---------- airport, scenery, publisher ----------
        public string Airport { get; private set; } = "";
        public string SceneryCreator { get; private set; } = "";
        public string SceneryTitle { get; private set; } = "";
        public string SceneryInfo { get; private set; } = "";
        public List<string[]> SceneryCandidates { get; private set; } = new List<string[]>();
        public List<string> KnownPublishers { get; private set; } = new List<string>();
        string _manifestCreator;
        string _pubKey;
        string _sceneryIcaoDone;

        // ---------- position, light, process ----------
        double _aglM = 1e9;
        /// <summary>
        /// NaN means no reading; every comparison with NaN is false, so a reader must test it with
        /// double.IsNaN rather than compare.
        /// </summary>
        double _autoBright = double.NaN;
        double _ambient = double.NaN;
        int _autoLevelCur, _autoLevelFtg;
        int _tod;
        int _pbDarkCenti;
        /// <summary>
        /// Volatile, so a read on any thread fetches the latest written value instead of a cached
        /// one.
        /// </summary>
        volatile int _simProc = -1;                // -1 until the first probe answers
        int _simProcSaid = -1;

        // ---------- sim objects ----------
        readonly List<Placement> _placements = new List<Placement>();
        readonly Dictionary<uint, Placement> _byReq = new Dictionary<uint, Placement>();
        readonly Dictionary<uint, uint> _bySend = new Dictionary<uint, uint>();
        readonly Dictionary<uint, Placement> _probeReq = new Dictionary<uint, Placement>();
        readonly Dictionary<uint, Placement> _reprobeReq = new Dictionary<uint, Placement>();
        readonly Dictionary<uint, Placement> _reprobeStrag = new Dictionary<uint, Placement>();
        readonly Dictionary<uint, Placement> _liveIds = new Dictionary<uint, Placement>();
        readonly Queue<uint> _toRemove = new Queue<uint>();
        uint _reqSeq = REQ_OBJ_BASE;
        readonly List<Placement> _reprobeQueue = new List<Placement>();
        int _reprobeSlowMs = 300000;               // 5 min keepalive, doubling to 20 min
        readonly Dictionary<string, int> _deadTitles = new Dictionary<string, int>();
        readonly Dictionary<string, int> _createFails = new Dictionary<string, int>();
        readonly Dictionary<string, (int, int)> _excSeen = new Dictionary<string, (int, int)>();
        readonly HashSet<string> _manual = new HashSet<string>();
        int[] _greenOrder = Array.Empty<int>();
        Placement[] _greenOrderRef = Array.Empty<Placement>();
        /// <summary>
        /// No list can have a count of -1, so this never equals a real count, not even the 0 of the
        /// empty arrays above.
        /// </summary>
        int _greenOrderCount = -1;
        readonly List<Placement> _trcInd = new List<Placement>();
        readonly List<Placement> _colInd = new List<Placement>();
        readonly List<Placement> _ezInd = new List<Placement>();
        int _trcRefLive, _colRefLive, _ezSetAt;
        readonly List<int> _ezCorners = new List<int>();
        string _ezInfo = "";

        // ---------- server state, swapped under _srvLock ----------
        string _icao = "";
        List<SrvBar> _srvBars = new List<SrvBar>();
        List<SrvThl> _srvThl = new List<SrvThl>();
        List<SrvRel> _srvRel = new List<SrvRel>();
        List<SrvLead> _srvLead = new List<SrvLead>();
        List<SrvAnchor> _srvAnchors = new List<SrvAnchor>();
        Dictionary<string, bool> _status = new Dictionary<string, bool>();
        Dictionary<string, bool> _ihp = new Dictionary<string, bool>();
        /// <summary>
        /// Compared ordinally, so ids that differ only in case stay apart; _pubMap, by contrast,
        /// ignores case.
        /// </summary>
        HashSet<string> _ihpOff = new HashSet<string>(StringComparer.Ordinal);
        HashSet<string> _inop = new HashSet<string>();
        Dictionary<string, int> _thlLen = new Dictionary<string, int>();
        Dictionary<string, int> _leadCut = new Dictionary<string, int>();
        Dictionary<string, int> _leadPlan = new Dictionary<string, int>();
        Dictionary<string, int> _leadPlanOff = new Dictionary<string, int>();
        Dictionary<string, int> _leadMax = new Dictionary<string, int>();
        HashSet<string> _leadExcl = new HashSet<string>();
        HashSet<string> _unmanaged = new HashSet<string>(StringComparer.Ordinal);
        string _controllers = "";
        double _srvOffY;

        // ---------- airport facility data (RequestFacility clears, OnFacilityData fills) ----------
        readonly List<FacRunway> _runways = new List<FacRunway>();
        /// <summary>
        /// This list is index-aligned with _runways: entry i holds runway i's pavements, approach
        /// lights, VASI and 2024 flags. The two lists must therefore be cleared and grown in step.
        /// </summary>
        readonly List<RwyMore> _rwyMore = new List<RwyMore>();
        readonly Dictionary<uint, int> _facRwyUid = new Dictionary<uint, int>();
        readonly Dictionary<uint, int> _facParkUid = new Dictionary<uint, int>();
        readonly List<FacTaxiPoint> _txPoints = new List<FacTaxiPoint>();
        readonly List<FacTaxiParking> _txParkings = new List<FacTaxiParking>();
        /// <summary>
        /// Holds the airline names from the TAXI_PARKING_AIRLINE children, which BuildFacilityDef
        /// nests under each TAXI_PARKING and requests only for 2024.
        /// </summary>
        readonly List<List<string>> _txAirlines = new List<List<string>>();
        readonly List<FacTaxiPath> _txPaths = new List<FacTaxiPath>();
        readonly List<FacTaxiName> _txNames = new List<FacTaxiName>();
        readonly List<FacStart> _facStarts = new List<FacStart>();
        readonly List<FacFrequency> _facFreqs = new List<FacFrequency>();
        readonly List<FacHelipad> _facHelipads = new List<FacHelipad>();
        readonly List<FacJetway> _facJetways = new List<FacJetway>();
        readonly List<FacVdgs> _facVdgs = new List<FacVdgs>();
        string _facIcaoDone = "";
        string _facLegacyTried;

        // ---------- HTTP gates and health ----------
        readonly IdleProbeSchedule _idleProbes = new IdleProbeSchedule();
        int _lastBeacon;
        string _pubBodyPrev = "", _stockBodyPrev = "", _nearBodyPrev = "";
        string _pubEtag, _stockEtag, _ftgEtag;
        string _ftgBodyPrev = "";
        string _nearMapRev = "";
        long _nearLiveRev = -1;

        // ---------- follow-the-greens ----------
        List<double[][]> _ftgPaths = new List<double[][]>();
        List<string> _ftgPathCs = new List<string>();
        List<string> _ftgPathTokens = new List<string>();
        string _ftgPathsHash = "";
        List<double[]> _ftgPubSegs = new List<double[]>();
        List<double[]> _ftgPbSegs = new List<double[]>();
        List<double[]> _ftgDraftSegs = new List<double[]>();
        Dictionary<int, List<double[]>> _ftgPubById = new Dictionary<int, List<double[]>>();
        HashSet<int> _ftgLitIds = new HashSet<int>();
        Dictionary<string, double[]> _ftgWins = new Dictionary<string, double[]>();
        Dictionary<string, string> _ftgHoldBars = new Dictionary<string, string>();
        /// <summary>
        /// Starts true, and volatile makes a write on one thread visible to the next read on any
        /// other.
        /// </summary>
        volatile bool _ftgNetOwnPub = true;
        readonly FtgNetRetrySchedule _ftgNetRetry = new FtgNetRetrySchedule();
        readonly FtgPathCache _ftgPathCache = new FtgPathCache();
        List<FtgCand> _ftgCand = new List<FtgCand>();
        List<string> _ftgCandCs = new List<string>();
        List<string> _ftgCandTokens = new List<string>();
        List<double[][]> _ftgCandPaths = new List<double[][]>();
        readonly HashSet<string> _clampWarn = new HashSet<string>();
        string _ftgAppliedHash;
        bool _ftgAppliedOwnPub;
        int _ftgWinApplied = -1;
        int _ftgDraftAppliedSeq, _ftgDraftAt, _ftgPollAt;
        /// <summary>
        /// Volatile covers each single read or write, not a read-then-write pair, so checking one
        /// of these strings and then updating it is not atomic.
        /// </summary>
        volatile string _ftgReqIcao = "", _ftgReqWaitIcao = "", _ftgActIcao = "", _ftgOwnOnlyAt = "";
        readonly Dictionary<string, int> _ftgAnsGen = new Dictionary<string, int>();

        // ---------- editor, echo, cursor, notes ----------
        string _authorMode = "bar";
        string _cursorCode = "";
        string _cursorPublisher;
        volatile string _vatCallsign = "";
        readonly List<string> _ownSigs = new List<string>();
        readonly List<string> _armedBars = new List<string>();
        readonly List<string> _echoIds = new List<string>();
        readonly List<string> _relayIds = new List<string>();
        readonly List<string> _pushPend = new List<string>();
        readonly List<string> _pushBad = new List<string>();
        readonly List<string> _backBad = new List<string>();
        readonly HashSet<string> _nudgeIds = new HashSet<string>();
        readonly Dictionary<string, string> _lastBarSig = new Dictionary<string, string>();
        readonly Dictionary<string, string> _lastLeadSig = new Dictionary<string, string>();
        int _lastBarCount = -1, _lastDraftFocusSeq = -1;
        string _lastHoldsStr = "", _lastGeoStr = "", _lastLeadStr = "", _localHoldsStr = "", _draftStripsRev = "";

        // ---------- trace and log ----------
        readonly List<double[]> _tracePts = new List<double[]>();
        readonly List<double[][]> _traceUpload = new List<double[][]>();
        readonly List<string> _log = new List<string>();

        static SimClient()
        {
            // Brightness levels with a title variant in the package; 100 has no suffix.
            LEVELS = new[] { 10, 20, 30, 40, 50, 60, 70, 80, 90, 100 };
            // Legacy ICAO -> current ICAO.
            RECODES = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            // Ordered like LogLevelSetting's values: 0 gives DBG, 1 gives INF.
            LOG_TAG = new[] { "DBG", "INF" };
            // The log sits next to the executable, and the path is one static value for all
            // instances.
            LogPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "DalvaNo-MSFS.log");
            // HttpClient.Timeout covers the whole request, so an FtgNetHttp call still running
            // after 30 s fails with TaskCanceledException.
            FtgNetHttp = HttpWithTimeout(30);
            // A parked long-poll waits up to NEAR_WAIT_S on the server, plus a margin.
            HttpWait = HttpWithTimeout(NEAR_WAIT_S + 12);
            NEAR_STATIC_KEYS = new[] { "holds", "thl", "rel", "leadOn", "leadOut", "relAnchors", "offset" };
            // Used with List.Sort, this comparison orders placements by ascending SweepKey.
            BySweepKey = (a, b) => a.SweepKey.CompareTo(b.SweepKey);
        }

        /// <summary>
        /// The order matters: LoadSettings runs before Removals.SetEnabled reads SuppressScenery
        /// and before either background task starts. Both therefore see the saved settings rather
        /// than the field defaults.
        /// </summary>
        public SimClient(IntPtr hwnd)
        {
            _hwnd = hwnd;
            _running = true;
            LogFileStart();
            LoadSettings();
            // This builds a new dictionary rather than sharing _pubMap, so later changes to one
            // leave the other alone; both ignore case.
            if (PubPicks == null) { PubPicks = new Dictionary<string, string>(_pubMap, StringComparer.OrdinalIgnoreCase); }
            // LoadSettings sets the field silently; the saved suppress state is handed on here.
            Removals.SetEnabled(SuppressScenery);
            // Backdates _autoCalLastFetch by 300001 ms, one past five minutes, so the first check
            // already finds the last fetch more than five minutes old.
            _autoCalLastFetch = Environment.TickCount - 300001;
            // Both tasks run on the thread pool, and the constructor returns at once.
            // EnsureSceneryPackage may sleep up to a minute waiting for the sim, and PollLoop runs
            // alongside it.
            Task.Run(EnsureSceneryPackage);
            Task.Run(PollLoop);
        }

        /// <summary>
        /// Each call makes its own HttpClient, so FtgNetHttp and HttpWait keep separate timeouts.
        /// </summary>
        static HttpClient HttpWithTimeout(int seconds)
        {
            return new HttpClient { Timeout = TimeSpan.FromSeconds(seconds) };
        }

        bool ServerIdle
        {
            // One idle definition for poll and watchdog.
            get { lock (_posLock) { return ServerHealthTiming.IsIdle(ContribMode, Connected, _havePos, _aglM, AGL_LIMIT_M); } }
        }

        public bool ServerLive
        {
            get
            {
                // The unchecked uint subtraction survives TickCount wrapping. With _lastOkMs =
                // 2147483000 and TickCount = -2147483000, the difference is 1296 ms. A _lastOkMs
                // ahead of now turns into a huge value and reads as stale.
                return _everReached && !_srvLost
                    && unchecked((uint)(Environment.TickCount - _lastOkMs)) <= (uint)ServerHealthTiming.StaleMs(ServerIdle, SRV_STALE_MS);
            }
        }

        // The light simvars are registered only on MSFS 2024, and the levels need the calibration.
        public bool AutoAvailable { get { return IsMsfs2024 == true && _autoCalOk; } }

        // The put-back of greens follows the same removal packages as the bars.
        bool FtgRemovalsActive { get { return RemovalsActive; } }

        public void SetOffY(double v)
        {
            // Pump adopts the raw value once it has held for 250 ms.
            _offRawY = Math.Max(-OFF_Y_MAX, Math.Min(OFF_Y_MAX, v));
            _offAt = Environment.TickCount;
        }

        public void SetFtgAutoAccept(bool b)
        {
            // Like the other setters below, this saves all settings on every call, so each toggle
            // writes settings.json.
            FtgAutoAccept = b;
            SaveSettings();
        }

        public void SetHideFtgCard(bool b)
        {
            HideFtgCard = b;
            SaveSettings();
        }

        public void SetHideOthersFtg(bool b)
        {
            HideOthersFtg = b;
            SaveSettings();
        }

        public void SetHideFixtures(int bits)
        {
            // Masking with HIDE_ALL drops any bit outside that mask before the value is stored and
            // saved.
            HideFixtures = bits & HIDE_ALL;
            SaveSettings();
        }

        public void SetLightSpillMask(int bits)
        {
            // Works the same as SetHideFixtures, with SPILL_ALL as the mask.
            LightSpillMask = bits & SPILL_ALL;
            SaveSettings();
        }
    }
}
