using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace DalvaNo
{
    // The app's own removal packages: "suppress scenery lights" mounts or unmounts the staging
    // folders dalvano-removals, dalvano-exclusions and zzz-dalvano-exclusions in every Community
    // folder, and publishes what each edition has mounted.
    //
    // Mounted = the folder sits in a Community folder under its plain name, so the sim loads it.
    // Unmounted = parked outside Community, at <root>\dalvano-off\<Community leaf>\<name>: the sim
    // loads every folder inside Community whatever its name, so a rename in place would not keep
    // it out. The park stays on the same drive as Community, so parking is a plain move.
    //
    // A removal package lists what it removes in pairs.txt at the package's top level, one pair
    // a line: the airport ICAO, then optionally whitespace and the publisher whose scenery it
    // applies to. A line with the ICAO alone applies to any scenery at that airport.
    //     EGLL
    //     KSEA FlyTampa
    // MSFS reads only the files its layout.json names, so the list is inert in the sim.
    //
    // The sim reads Community packages only at its start, so a change is applied only while the
    // sim is not running and stays pending otherwise. All disk work runs on one background worker;
    // the lists and sets are replaced, never changed in place.
    static class Removals
    {
        static readonly string[] Staging = { "dalvano-removals", "dalvano-exclusions", "zzz-dalvano-exclusions" };
        const string PAIRS_FILE = "pairs.txt";
        const string PARK_DIR = "dalvano-off";

        public static volatile List<string[]> MountedPairs = new List<string[]>();      // 2024 (and unknown edition)
        public static volatile List<string[]> MountedPairs2020 = new List<string[]>();
        public static volatile HashSet<string> Covered2024;    // null until the first index walk
        public static volatile HashSet<string> Covered2020;

        internal static Func<bool> SimHook;    // null = SimProcRunning; tests stub it

        static int _want = -1;                 // pending mount state: -1 none, 0 off, 1 on
        static volatile bool _exitDue;         // the sim quit: refresh once its process is gone
        static volatile bool _known;           // the lists were read at least once
        static int _lastKick = Environment.TickCount - 60000;
        static readonly object _lock = new object();
        static bool _due, _busy;
        static Task _worker = Task.CompletedTask;

        // The worker that handles the latest request; tests wait on it.
        internal static Task Worker { get { lock (_lock) { return _worker; } } }

        public static bool SimProcRunning()
        {
            // MSFS 2020 runs as FlightSimulator, MSFS 2024 as FlightSimulator2024.
            foreach (string name in new[] { "FlightSimulator", "FlightSimulator2024" })
            {
                try
                {
                    Process[] ps = Process.GetProcessesByName(name);
                    foreach (Process p in ps) { p.Dispose(); }
                    if (ps.Length > 0) { return true; }
                }
                catch { }
            }
            return false;
        }

        public static void SetEnabled(bool on)
        {
            Volatile.Write(ref _want, on ? 1 : 0);
            Kick();
        }

        public static void Pump(bool airborneAndConnected)
        {
            // In flight the sim is running, so nothing could be applied, and no disk walk is
            // started under it. Otherwise a pending change is retried every 5 s.
            if (airborneAndConnected) { return; }
            if (Volatile.Read(ref _want) < 0 && !_exitDue && _known) { return; }
            int now = Environment.TickCount;
            if (unchecked((uint)(now - _lastKick)) < 5000) { return; }
            _lastKick = now;
            Kick();
        }

        public static void SyncNow(string reason)
        {
            // Called as the sim quits ("sim exit"); its process usually lingers a few seconds, so
            // Pump keeps retrying until it is gone.
            _exitDue = true;
            Kick();
        }

        static void Kick()
        {
            lock (_lock)
            {
                _due = true;
                if (_busy) { return; }
                _busy = true;
                _worker = Task.Run(Work);
            }
        }

        static void Work()
        {
            while (true)
            {
                lock (_lock)
                {
                    if (!_due) { _busy = false; return; }
                    _due = false;
                }
                try { SyncOnce(); }
                catch { }
            }
        }

        static void SyncOnce()
        {
            if ((SimHook ?? SimProcRunning)())
            {
                // What the running sim loaded is what is on disk now; read it once, apply nothing.
                if (!_known) { Refresh(); }
                return;
            }
            int want = Volatile.Read(ref _want);
            if (want >= 0)
            {
                Mount(want == 1);
                // A newer SetEnabled during the move keeps its own request pending.
                Interlocked.CompareExchange(ref _want, -1, want);
            }
            _exitDue = false;
            Refresh();
        }

        static void Mount(bool on)
        {
            foreach (var (dir, _, _) in SimClient.CommunityFolders())
            {
                string park = Path.Combine(Path.GetDirectoryName(dir), PARK_DIR, Path.GetFileName(dir));
                foreach (string name in Staging)
                {
                    string live = Path.Combine(dir, name), parked = Path.Combine(park, name);
                    try
                    {
                        if (on && !Directory.Exists(live) && Directory.Exists(parked))
                        {
                            Directory.Move(parked, live);
                        }
                        else if (!on && Directory.Exists(live))
                        {
                            // The live folder is the current one; a stale parked copy gives way.
                            if (Directory.Exists(parked)) { Directory.Delete(parked, true); }
                            Directory.CreateDirectory(park);
                            Directory.Move(live, parked);
                        }
                    }
                    catch { /* a locked folder stays as it is */ }
                }
            }
        }

        static void Refresh()
        {
            var p2020 = new List<string[]>();
            var p2024 = new List<string[]>();
            foreach (var (dir, v2020, v2024) in SimClient.CommunityFolders())
            {
                foreach (string name in Staging)
                {
                    string file = Path.Combine(dir, name, PAIRS_FILE);
                    if (!File.Exists(file)) { continue; }
                    foreach (string line in File.ReadAllLines(file))
                    {
                        string t = line.Trim();
                        if (t.Length == 0) { continue; }
                        int sp = t.IndexOfAny(new[] { ' ', '\t' });
                        string[] pair = sp < 0 ? new[] { t, "" } : new[] { t.Substring(0, sp), t.Substring(sp + 1).Trim() };
                        if (v2020) { p2020.Add(pair); }
                        if (v2024) { p2024.Add(pair); }
                    }
                }
            }
            MountedPairs2020 = p2020;
            MountedPairs = p2024;
            Covered2020 = new HashSet<string>(SimClient.BuildSceneryIndex(only2020: true).Keys, StringComparer.OrdinalIgnoreCase);
            Covered2024 = new HashSet<string>(SimClient.BuildSceneryIndex(only2024: true).Keys, StringComparer.OrdinalIgnoreCase);
            _known = true;
        }
    }
}
