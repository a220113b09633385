using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Xunit;

namespace DalvaNo.Tests
{
    // The pure parts the features rest on: ladder and strip geometry, server-health timing, the FTG
    // path cache and the BGL airport reader.
    public class PartsTests
    {
        const double M = 111320.0;   // metres per degree of latitude, as the parts use

        // A runway 100 m long running due north from 0,0 (at the equator a degree of longitude is M too).
        static readonly List<(double, double)> Rwy = new List<(double, double)> { (0, 0), (100 / M, 0) };

        static double North(IhpLayout.Pt p) { return p.Lat * M; }

        // The IHPs sit 1.5 m apart at the chosen centre, and the ladder's bars spread
        // evenly from them out to both runway ends.
        [Fact]
        public void IhpLadderOnAKnownRunway()
        {
            List<IhpLayout.Pt> ihps = IhpLayout.Positions(Rwy, 3, 1.5, 0.5);
            Assert.Equal(new[] { 48.5, 50.0, 51.5 }, ihps.Select(p => Math.Round(North(p), 3)));
            Assert.All(ihps, p => { Assert.True(p.Ihp); Assert.Equal(0, p.Lon, 9); });

            // 48.5 m each side at ~3 m a bar: 16 bars below, the 3 IHPs, 16 above.
            List<IhpLayout.Pt> ladder = IhpLayout.Stations(Rwy, null, 0.5);
            Assert.Equal(35, ladder.Count);
            Assert.Equal(new[] { 16, 17, 18 }, Enumerable.Range(0, 35).Where(i => ladder[i].Ihp));
            Assert.Equal(0, North(ladder[0]), 6);
            Assert.Equal(100, North(ladder[34]), 6);
            Assert.Equal(48.5 / 16, North(ladder[1]) - North(ladder[0]), 6);
            Assert.Equal(50, North(ladder[17]), 6);
        }

        // The ladder's rules: a centre at the end is pulled in so the outer IHP stays on the
        // runway, a set count is made odd and its bars split by the room each side, and the nudge
        // range and canonical centre stay inside [0, 1].
        [Fact]
        public void IhpLadderRules()
        {
            Assert.Equal(new[] { 0.0, 1.5, 3.0 }, IhpLayout.Positions(Rwy, 3, 1.5, 0).Select(p => Math.Round(North(p), 3)));

            // centre 30 m: 28.5 m below, 68.5 m above -> of 6 bars, 2 below and 4 above; 8 is made 9.
            foreach (int count in new[] { 9, 8 })
            {
                List<IhpLayout.Pt> ladder = IhpLayout.Stations(Rwy, count, 0.3);
                Assert.Equal(9, ladder.Count);
                Assert.Equal(new[] { 2, 3, 4 }, Enumerable.Range(0, 9).Where(i => ladder[i].Ihp));
                Assert.Equal(0, North(ladder[0]), 6);
                Assert.Equal(100, North(ladder[8]), 6);
            }

            Assert.True(IhpLayout.CentrePoint(Rwy, 1.0, out IhpLayout.Pt c, out double total));
            Assert.Equal(98.5, North(c), 6);
            Assert.Equal(100, total, 6);
            Assert.True(IhpLayout.CentreRange(Rwy, out double lo, out double hi, out _));
            Assert.Equal(0.015, lo, 9);
            Assert.Equal(0.985, hi, 9);
            Assert.False(IhpLayout.CentreRange(new List<(double, double)> { (0, 0), (2 / M, 0) }, out _, out _, out _));
            Assert.Equal(0.1235, IhpLayout.CanonCentre(0.12345));
            Assert.Null(IhpLayout.CanonCentre(1.01));
            Assert.Null(IhpLayout.CanonCentre(double.NaN));
            Assert.Empty(IhpLayout.Stations(new List<(double, double)> { (0, 0), (0, 0) }, null, 0.5));
        }

        // One strip per segment of a hold, centred on it, along its heading, 3 m wide;
        // the per-segment excl deltas grow the ends and sides (clamped to -3..12) and move the centre.
        [Fact]
        public void ExclusionStripsOnAKnownHold()
        {
            // 30 m east, then 20 m north, from the reference point 0,0.
            JObject hold = JObject.Parse("{'id':'A1','nodes':[{'lat':0,'lon':0},{'lat':0,'lon':" + 30 / M
                + "},{'lat':" + 20 / M + ",'lon':" + 30 / M + "}]}");
            List<ExcRect> r = ExcStrips.BarStrips(hold, 0, 0);
            Assert.Equal(2, r.Count);
            Assert.Equal(("bar", "A1", "A1", 0, 90.0, 30.0, 3.0), (r[0].Kind, r[0].Id, r[0].Bar, r[0].Seg, r[0].Heading, r[0].Length, r[0].Width));
            Assert.Equal(0, r[0].Lat * M, 0.01);
            Assert.Equal(15, r[0].Lon * M, 0.01);
            Assert.Equal((1, 0.0, 20.0, 3.0), (r[1].Seg, r[1].Heading, r[1].Length, r[1].Width));
            Assert.Equal(10, r[1].Lat * M, 0.01);
            Assert.Equal(30, r[1].Lon * M, 0.01);

            // seg 0: 2 m more at its start, 3 m more on its right (south); seg 1: start +20 -> +12.
            hold["excl"] = JArray.Parse("[{'a':2,'b':0,'l':0,'r':3},{'a':20}]");
            r = ExcStrips.BarStrips(hold, 0, 0);
            Assert.Equal((32.0, 6.0), (r[0].Length, r[0].Width));
            Assert.Equal(14, r[0].Lon * M, 0.01);
            Assert.Equal(-1.5, r[0].Lat * M, 0.01);
            Assert.Equal((32.0, 3.0), (r[1].Length, r[1].Width));
            Assert.Equal(4, r[1].Lat * M, 0.01);

            // Shrinking below a metre floors at 1 m.
            hold["excl"] = JArray.Parse("[{'l':-3,'r':-3}]");
            Assert.Equal(1.0, ExcStrips.BarStrips(hold, 0, 0)[0].Width);
        }

        // Strips' rules: no strips for noStrip holds, rels and reverse twins; a bad node skips its
        // segments without shifting later segment numbers; BarBoxFor takes the named hold only.
        [Fact]
        public void ExclusionStripsSkipRules()
        {
            string nodes = "'nodes':[{'lat':0,'lon':0},{'lat':0,'lon':0.0003}]";
            Assert.Empty(ExcStrips.BarStrips(JObject.Parse("{'id':'A1','noStrip':true," + nodes + "}"), 0, 0));
            Assert.Empty(ExcStrips.BarStrips(JObject.Parse("{'id':'R1','kind':'rel'," + nodes + "}"), 0, 0));
            Assert.Empty(ExcStrips.BarStrips(JObject.Parse("{'id':'A1__rev'," + nodes + "}"), 0, 0));

            JObject bad = JObject.Parse("{'id':'B2','nodes':[{'lat':0,'lon':0},{'lat':'x','lon':0},{'lat':0,'lon':0.0003},{'lat':0,'lon':0.0006}]}");
            Assert.Equal(new[] { 2 }, ExcStrips.BarStrips(bad, 0, 0).Select(x => x.Seg));

            JArray holds = JArray.Parse("[{'id':'A1'," + nodes + "},{'id':'B2'," + nodes + ",'excl':[{'a':4}]}]");
            List<ExcRect> box = ExcStrips.BarBoxFor(holds, "B2", 0, 0);
            Assert.Single(box);
            Assert.Equal("B2", box[0].Id);
            Assert.Equal(Math.Round(0.0003 * M + 4, 2), box[0].Length);
        }

        // Idle definition, stale/loss windows and long-poll parking.
        [Fact]
        public void ServerHealthTimingRules()
        {
            Assert.False(ServerHealthTiming.IsIdle(false, true, true, 10, 304.8));
            Assert.True(ServerHealthTiming.IsIdle(false, false, true, 10, 304.8));
            Assert.True(ServerHealthTiming.IsIdle(false, true, false, 10, 304.8));
            Assert.True(ServerHealthTiming.IsIdle(false, true, true, 304.8, 304.8));
            Assert.False(ServerHealthTiming.IsIdle(true, false, false, 5000, 304.8));

            Assert.Equal(40000, ServerHealthTiming.StaleMs(true, 14000));
            Assert.Equal(14000, ServerHealthTiming.StaleMs(false, 14000));
            Assert.Equal(42000, ServerHealthTiming.LossMs(true, 16000));
            Assert.Equal(16000, ServerHealthTiming.LossMs(false, 16000));

            Assert.Equal(8, ServerHealthTiming.ParkSeconds(8, 0));
            Assert.Equal(8, ServerHealthTiming.ParkSeconds(8, 10000));
            Assert.Equal(0, ServerHealthTiming.ParkSeconds(8, 9999));
        }

        // Idle pinging: due at once, then every 30 s; a failed probe retries after 5, 10, 20,
        // then 30 s; a success restores the 30 s pace; the clock may wrap.
        [Fact]
        public void IdleProbeBacksOff()
        {
            var s = new IdleProbeSchedule();
            Assert.True(s.Due(0, false, 0));
            int t = 1000;
            foreach (int wait in new[] { 5000, 10000, 20000, 30000, 30000 })
            {
                s.Begin(t);
                s.Failed();
                Assert.False(s.Due(t + wait - 1, false, 0));
                Assert.True(s.Due(t + wait, false, 0));
                t += wait;
            }
            s.Begin(t);
            s.Succeeded();
            Assert.False(s.Due(t + 29999, true, t));
            Assert.True(s.Due(t + 30000, true, t));

            var w = new IdleProbeSchedule();
            w.Begin(int.MaxValue - 1000);
            w.Failed();
            Assert.False(w.Due(unchecked(int.MaxValue + 3999), false, 0));
            Assert.True(w.Due(unchecked(int.MaxValue + 4000), false, 0));
        }

        // FTG lookups back off per airport: 2, 4, 8, 16, 32 s then 50-60 s on errors, 10, 20, 40 s
        // then 50-60 s on 404, up to +20 % jitter, a Retry-After hint (capped at 5 min) wins when
        // longer, one early retry once a revised read has passed the hint, Keep drops other airports.
        [Fact]
        public void FtgNetRetryBacksOff()
        {
            var s = new FtgNetRetrySchedule(() => 0);
            Assert.Equal(new[] { 2000, 4000, 8000, 16000, 32000, 50000, 50000 }, Enumerable.Range(0, 7).Select(_ => s.Failed("EGLL|A", 0, false)));
            Assert.Equal(new[] { 10000, 20000, 40000, 50000 }, Enumerable.Range(0, 4).Select(_ => s.Failed("EGLL|B", 0, true)));
            Assert.Equal(2400, new FtgNetRetrySchedule(() => 1).Failed("EGLL|C", 0, false));
            Assert.Equal(60000, new FtgNetRetrySchedule(() => 1).Failed("EGLL|C", 0, true, 60000));

            Assert.Equal(300000, s.Failed("EGKK|", 0, false, 3600000));
            // failures run on while capped: logged only every 30 s.
            s.Failed("EGLL|A", 1000, false, -1, out bool log);
            Assert.False(log);
            s.Failed("EGLL|A", 30000, false, -1, out log);
            Assert.True(log);

            var d = new FtgNetRetrySchedule(() => 0);
            Assert.True(d.Due("EGLL|", 0));
            d.Failed("EGLL|", 1000, false, 500);        // wait 2000, hint 500
            Assert.False(d.Due("EGLL|", 2999));
            Assert.True(d.Due("EGLL|", 3000));
            Assert.False(d.Due("EGLL|", 1400, revised: true));
            Assert.True(d.Due("EGLL|", 1500));
            Assert.False(d.Due("EGLL|", 1600, revised: true));

            d.Failed("EGKK|", 0, false);
            d.Keep("EGLL");
            Assert.Equal(0, d.Failures("EGKK|"));
            Assert.Equal(1, d.Failures("EGLL|"));
            d.Succeeded("EGLL|");
            Assert.Equal(-1, d.WaitMs("EGLL|"));

            DateTimeOffset now = DateTimeOffset.UtcNow;
            Assert.Equal(-1, FtgNetRetrySchedule.RetryAfterMs(null, null, now));
            Assert.Equal(0, FtgNetRetrySchedule.RetryAfterMs(null, now.AddSeconds(-5), now));
            Assert.Equal(300000, FtgNetRetrySchedule.RetryAfterMs(TimeSpan.FromHours(1), null, now));
        }

        // The FTG paths sidecar: a 304 keeps the cached paths for the routes whose revision did not
        // move, then drops the ETag so the next poll refetches; embedded paths bypass the cache;
        // an airport change forgets it; a body for another airport is rejected.
        [Fact]
        public async Task FtgPathCacheKeepsPathsOn304()
        {
            var cache = new FtgPathCache();
            var sent = new List<string>();
            string reply = null;
            Func<string, Action<string>, Task<string>> fetch = (etag, setEtag) =>
            {
                sent.Add(etag);
                if (reply != null) setEtag("t1");
                return Task.FromResult(reply);
            };
            JObject Live(int seq, string r2) { return JObject.Parse("{'pathEpoch':'e','pathSeq':" + seq + ",'pathRev':{'R1':'a','R2':'" + r2 + "'}}"); }

            reply = "{'icao':'EGLL','pathEpoch':'e','pathSeq':1,'pathRev':{'R1':'a','R2':'b'},'paths':{'R1':[[1,2]],'R2':[[3,4]]}}";
            Assert.Equal(new[] { "R1", "R2" }, (await cache.ResolveAsync("EGLL", Live(1, "b"), fetch)).Select(p => p.Key));
            Assert.Equal(new Dictionary<string, string> { ["R1"] = "e:a", ["R2"] = "e:b" }, FtgPathCache.ExpectedTokens(Live(1, "b")));

            reply = null;   // 304
            Assert.Equal(new[] { "R1" }, (await cache.ResolveAsync("EGLL", Live(2, "c"), fetch)).Select(p => p.Key));
            Assert.Equal(new[] { "", "t1" }, sent);
            await cache.ResolveAsync("EGLL", Live(2, "c"), fetch);
            Assert.Equal("", sent[2]);

            // Same generation as the cache: no fetch.
            Assert.Equal(2, (await cache.ResolveAsync("EGLL", Live(1, "b"), fetch)).Count());
            Assert.Equal(3, sent.Count);

            // Another airport forgets EGLL's paths, and a body naming EGLL is not taken for it.
            reply = "{'icao':'EGLL','pathEpoch':'e','pathSeq':1,'pathRev':{'R1':'a'},'paths':{'R1':[[1,2]]}}";
            Assert.Empty(await cache.ResolveAsync("EGKK", Live(1, "b"), fetch));
            Assert.Equal(4, sent.Count);

            JObject embedded = JObject.Parse("{'paths':{'R9':[[5,6]]}}");
            Assert.Null(FtgPathCache.ExpectedTokens(embedded));
            Assert.Equal(new[] { "R9" }, (await cache.ResolveAsync("EGKK", embedded, fetch)).Select(p => p.Key));
            Assert.Equal(4, sent.Count);
        }

        // ---- BGL ----

        // One airport record for the BGL writer: type 0x56 (named) or 0x113 (no ident), its size.
        internal struct Apt { public ushort Type; public int Size; public string Icao; public double Lat, Lon; }

        internal static Apt Named(string icao, int size = BglScan.DEFINE_MIN_BYTES) { return new Apt { Type = 0x56, Size = size, Icao = icao, Lat = 51.47, Lon = -0.45 }; }

        static void Put32(byte[] b, int o, uint v) { BitConverter.GetBytes(v).CopyTo(b, o); }

        // Ident packed base-38 above bit 5: digits 2-11, letters 12-37.
        static uint Ident(string s)
        {
            uint v = 0;
            foreach (char c in s) v = v * 38 + (uint)(char.IsDigit(c) ? 2 + c - '0' : 12 + c - 'A');
            return v << 5;
        }

        // The smallest BGL BglScan reads: the 56-byte header (magic, one section), one airport
        // section (type 3) with one 16-byte subsection entry, and the records back to back.
        internal static string WriteBgl(string pkg, string name, Apt[] aps, uint magic = 0x19920201)
        {
            int recBytes = aps.Sum(a => a.Size);
            byte[] b = new byte[92 + recBytes];
            Put32(b, 0, magic); Put32(b, 20, 1);
            Put32(b, 56, 3); Put32(b, 64, 1); Put32(b, 68, 76);
            Put32(b, 80, (uint)aps.Length); Put32(b, 84, 92); Put32(b, 88, (uint)recBytes);
            int o = 92;
            foreach (Apt a in aps)
            {
                b[o] = (byte)a.Type; b[o + 1] = (byte)(a.Type >> 8);
                Put32(b, o + 2, (uint)a.Size);
                Put32(b, o + 12, (uint)Math.Round((a.Lon + 180) * 0x30000000 / 360.0));
                Put32(b, o + 16, (uint)Math.Round((90 - a.Lat) * 0x20000000 / 180.0));
                if (a.Icao != null) Put32(b, o + 40, Ident(a.Icao));
                o += a.Size;
            }
            string dir = Path.Combine(pkg, "scenery", "world");
            Directory.CreateDirectory(dir);
            string f = Path.Combine(dir, name + ".bgl");
            File.WriteAllBytes(f, b);
            return f;
        }

        // BglScan: a package defines the airport when its scenery holds a substantive (>= 4 KB)
        // record named for the ICAO, or an unnamed one within 5 km; stubs, packs of more than
        // 12 airports and files without the BGL magic do not count.
        [Fact]
        public void BglScanFindsTheAirportRecord()
        {
            string root = Directory.CreateTempSubdirectory("dalvano-bgl-").FullName;
            try
            {
                string Pkg(string name, Apt[] aps, uint magic = 0x19920201)
                {
                    string p = Path.Combine(root, name);
                    WriteBgl(p, "ap", aps, magic);
                    return p;
                }
                string egll = Pkg("egll", new[] { Named("EG1L", 60), Named("EGLL") });
                List<BglScan.Ap> aps = BglScan.Airports(Path.Combine(egll, "scenery", "world", "ap.bgl"));
                Assert.Equal(new[] { "EG1L", "EGLL" }, aps.Select(a => a.Icao));
                Assert.Equal(51.47, aps[1].Lat, 1e-5);
                Assert.Equal(-0.45, aps[1].Lon, 1e-5);
                Assert.True(BglScan.Defines(egll, "egll", double.NaN, double.NaN));
                Assert.False(BglScan.Defines(egll, "EG1L", double.NaN, double.NaN));   // a stub record
                Assert.False(BglScan.Defines(egll, "EGKK", double.NaN, double.NaN));

                string unnamed = Pkg("unnamed", new[] { new Apt { Type = 0x113, Size = 4096, Lat = 51.47, Lon = -0.45 } });
                Assert.True(BglScan.Defines(unnamed, "EGLL", 51.48, -0.45));    // ~1.1 km
                Assert.False(BglScan.Defines(unnamed, "EGLL", 51.52, -0.45));   // ~5.6 km
                Assert.False(BglScan.Defines(unnamed, "EGLL", double.NaN, double.NaN));

                Apt[] pack = Enumerable.Range(0, 13).Select(i => Named("EGX" + (char)('A' + i), 60)).Append(Named("EGLL")).ToArray();
                Assert.False(BglScan.Defines(Pkg("pack", pack), "EGLL", double.NaN, double.NaN));
                Assert.False(BglScan.Defines(Pkg("nomagic", new[] { Named("EGLL") }, 0x12345678), "EGLL", double.NaN, double.NaN));
                Assert.False(BglScan.Defines(Path.Combine(root, "missing"), "EGLL", double.NaN, double.NaN));
            }
            finally { Directory.Delete(root, true); }
        }
    }
}
