using System;

namespace DalvaNo
{
    // Idle clients ping less often and tolerate longer silence. Pure timing policy.
    internal static class ServerHealthTiming
    {
        internal const int IdlePingMs = 30000;
        internal const int IdleStaleMs = 40000;
        internal const int IdleLossMs = 42000;

        internal static bool IsIdle(bool contribution, bool connected,
                                    bool havePosition, double agl, double limit)
        {
            // A contribution keeps the client active regardless of connection or altitude.
            // Otherwise it is idle when disconnected, when it has no position, or at or above the
            // AGL limit.
            return !contribution && (!connected || !havePosition || agl >= limit);
        }

        internal static int StaleMs(bool idle, int active)
        {
            return idle ? IdleStaleMs : active;
        }

        internal static int LossMs(bool idle, int active)
        {
            return idle ? IdleLossMs : active;
        }

        // Parks for the requested time only when the budget is unlimited or covers
        // that time plus a 2 s margin; otherwise it does not park at all.
        internal static int ParkSeconds(int requested, int budgetMs)
        {
            // A budget of 0 or less counts as unlimited. For example, requested 10 with a budget
            // of 12000 parks for 10 s, while a budget of 11999 returns 0.
            return budgetMs <= 0 || budgetMs >= requested * 1000 + 2000 ? requested : 0;
        }

        // Attempt time is tracked apart from success time, or a silent server would
        // be retried every thread pass instead of every IdlePingMs.
        internal static bool PingDue(int now, bool everReached, int lastOk,
                                     bool attempted, int lastAttempt, int retryMs = IdlePingMs)
        {
            // Tick differences are taken as unsigned so a wrapped millisecond counter still yields
            // the true elapsed time. A server never reached is due at once unless an attempt is
            // still inside its retry window.
            return (!everReached || unchecked((uint)(now - lastOk)) >= IdlePingMs) &&
                   (!attempted || (long)(uint)unchecked(now - lastAttempt) >= retryMs);
        }
    }

    // A failed probe backs off exponentially (5 s, 10 s, 20 s, then 30 s).
    // Pure clock policy, no network.
    internal sealed class IdleProbeSchedule
    {
        private bool attempted;
        private int lastAttempt;
        private int failures;

        internal int RetryMs
        {
            get { return failures == 0 ? ServerHealthTiming.IdlePingMs
                : Math.Min(ServerHealthTiming.IdlePingMs, 5000 << Math.Min(failures - 1, 3)); }
        }

        internal bool Due(int now, bool reached, int lastOk)
        {
            return ServerHealthTiming.PingDue(now, reached, lastOk, attempted, lastAttempt, RetryMs);
        }
        internal void Begin(int now) { attempted = true; lastAttempt = now; }
        internal void Failed() { failures = Math.Min(4, failures + 1); }
        internal void Succeeded() { failures = 0; }
        internal void Reset() { attempted = false; failures = 0; }
    }

    // Per-airport backoff for FTG lookups. No airport becomes immediately
    // due again, and the wait grows with consecutive failures. Clock-agnostic.
    internal sealed class FtgNetRetrySchedule
    {
        internal const int HintCapMs = 5 * 60 * 1000;
        internal const int LogEveryMs = 30000;

        private sealed class Entry
        {
            public int failures; public int at; public int wait; public int hint;
            public int logged; public bool early; public bool revised;
        }

        // Injectable jitter stream; defaults to a fresh Random.
        private readonly Func<double> _jitter;

        internal FtgNetRetrySchedule(Func<double> jitter = null)
        {
            _jitter = jitter ?? new Random().NextDouble;
        }

        private readonly System.Collections.Generic.Dictionary<string, Entry> _entries
            = new System.Collections.Generic.Dictionary<string, Entry>();
        private readonly object _gate = new object();

        // `log` is a CUMULATIVE condition: true while the run is still advancing or
        // 30 s have passed since the last logged failure.
        internal int Failed(string key, int now, bool notFound, int retryAfterMs = -1)
            { bool log; return Failed(key, now, notFound, retryAfterMs, out log); }
        internal int Failed(string key, int now, bool notFound, int retryAfterMs, out bool log)
        {
            lock (_gate)
            {
                Entry entry;
                if (!_entries.TryGetValue(key, out entry)) _entries[key] = entry = new Entry();
                int previous = entry.failures;
                entry.failures = Math.Min(6, entry.failures + 1);
                // 404 is a cheap miss; other failures start from a 2 s backoff.
                // The Retry-After hint is honored, clamped to five minutes.
                // The ladder is exponential power-of-two and capped.
                int exponential = notFound ? entry.failures <= 3 ? 10000 << (entry.failures - 1) : 0
                    : entry.failures <= 5 ? 2000 << (entry.failures - 1) : 0;
                double jitter = _jitter();
                // Up to +20 % on the ladder, or 50 s + up to 10 s once it runs out:
                // one central outage cannot put every pilot on the same second.
                int deterministic = exponential > 0 ? exponential + (int)(exponential * 0.2 * jitter)
                    : 50000 + (int)(10000 * jitter);
                // A negative hint, meaning absent, becomes 0, so it never lowers the deterministic
                // wait.
                entry.hint = Math.Min(HintCapMs, Math.Max(0, retryAfterMs));
                entry.wait = Math.Max(deterministic, entry.hint);
                entry.at = now;
                // Cumulative with a 30 s pace: true while the run is still advancing
                // or 30 s after the last logged failure.
                log = entry.failures > previous || unchecked((uint)(now - entry.logged)) >= LogEveryMs;
                if (log) entry.logged = now;
                return entry.wait;
            }
        }

        // A revised read lets one eligible airport query early once. Two revised
        // updates in the same window are not allowed to repeat that immediate query.
        internal bool Due(string key, int now, bool revised = false)
        {
            lock (_gate)
            {
                Entry entry;
                // An airport with no recorded failure is always due.
                if (!_entries.TryGetValue(key, out entry)) return true;
                uint elapsed = unchecked((uint)(now - entry.at));
                if (elapsed >= unchecked((uint)entry.wait)) return true;
                // The revised flag stays set until the entry is removed. The early query fires at
                // most once per entry, and only after the server hint has elapsed.
                if (revised) entry.revised = true;
                if (entry.revised && !entry.early && elapsed >= unchecked((uint)entry.hint))
                    { entry.early = true; return true; }
                return false;
            }
        }

        internal void Succeeded(string key) { lock (_gate) { _entries.Remove(key); } }
        internal void Keep(string icao)
        {
            lock (_gate)
            {
                // "ICAO|" prefix: plain "ICAO" would also keep keys of other
                // airports whose identifier starts with the same letters.
                string prefix = icao + "|";
                System.Collections.Generic.List<string> drop = null;
                // Removals are collected first because the dictionary cannot be modified while it
                // is being enumerated.
                foreach (string key in _entries.Keys)
                    if (!key.StartsWith(prefix, StringComparison.Ordinal))
                        (drop != null ? drop : drop = new System.Collections.Generic.List<string>()).Add(key);
                for (int i = 0; drop != null && i < drop.Count; i++) _entries.Remove(drop[i]);
            }
        }
        internal void Clear() { lock (_gate) { _entries.Clear(); } }
        internal int WaitMs(string key) { lock (_gate) { Entry entry; return _entries.TryGetValue(key, out entry) ? entry.wait : -1; } }
        internal int Failures(string key) { lock (_gate) { Entry entry; return _entries.TryGetValue(key, out entry) ? entry.failures : 0; } }

        // Converts Retry-After (a delta or an HTTP-date) to a clamped millisecond
        // value. -1 means the header was absent.
        internal static int RetryAfterMs(TimeSpan? delta, DateTimeOffset? date, DateTimeOffset now)
        {
            if (!delta.HasValue && !date.HasValue) return -1;
            double ms = delta.HasValue ? delta.Value.TotalMilliseconds : (date.Value - now).TotalMilliseconds;
            // A date in the past gives a negative delta, which is clamped to 0.
            return (int)Math.Max(0, Math.Min(HintCapMs, ms));
        }
    }
}
