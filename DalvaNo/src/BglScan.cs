/*
 * Lists the airport records in BGL files and decides whether a package's scenery folder declares
 * the live airport. Airports walks one file's header, section table, subsection table and record
 * chains, and memoizes the result in a shared locked cache keyed by path. Defines collects those
 * lists across the package's scenery tree, then applies the count cap, the size floor and the
 * ICAO-or-distance test.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace DalvaNo {
    // Minimal native BGL reader: just enough to learn whether a package's scenery
    // declares a substantive airport (a record of at least DEFINE_MIN_BYTES) at the
    // live airport, matched by ICAO or, lacking an ident, by position within
    // DEFINE_RADIUS_M. Packages holding more than DEFINE_MAX_AIRPORTS airports do
    // not count.
    static class BglScan {
        /// <summary>
        /// One airport record: Icao is empty for records without an ident, and Size is the record's
        /// byte length, which is compared against DEFINE_MIN_BYTES.
        /// </summary>
        internal struct Ap { public string Icao; public double Lat, Lon; public uint Size; }
        sealed class Entry { public long Size, Ticks; public List<Ap> Aps; }
        static readonly Dictionary<string, Entry> _cache = new Dictionary<string, Entry>(StringComparer.OrdinalIgnoreCase);
        static readonly object _lock = new object();
        internal const double DEFINE_RADIUS_M = 5000.0;
        internal const int DEFINE_MIN_BYTES = 4096;
        internal const int DEFINE_MAX_AIRPORTS = 12;

        /// <summary>
        /// Reads the bits above the low five as base 38, least significant digit first: 2-11 map to
        /// '0'-'9', 12-37 map to 'A'-'Z', and 0 or 1 stops decoding. For example, 15008 &gt;&gt; 5
        /// = 469 gives 13 ('B') and then 12 ('A'), which reverse to "AB".
        /// </summary>
        static string Ident(uint dword) {
            uint val = dword >> 5;
            char[] ch = new char[8];
            int i = 0;
            while (val > 0 && i < 8) {
                uint r = val % 38; val /= 38;
                if (r >= 2 && r <= 11)       ch[i++] = (char)('0' + (r - 2));
                else if (r >= 12 && r <= 37) ch[i++] = (char)('A' + (r - 12));
                else break;
            }
            if (i == 0) return "";
            Array.Reverse(ch, 0, i);
            return new string(ch, 0, i);
        }

        static uint U32(byte[] b, int o) { return (uint)b[o] | ((uint)b[o+1]<<8) | ((uint)b[o+2]<<16) | ((uint)b[o+3]<<24); }
        static ushort U16(byte[] b, int o) { return (ushort)((uint)b[o] | ((uint)b[o+1]<<8)); }
        /// <summary>
        /// Maps raw values onto degrees: for Lon, 0 is -180 and 0x30000000 is +180; for Lat, 0 is
        /// +90 and 0x20000000 is -90.
        /// </summary>
        static double Lon(uint d) { return (double)d * (360.0/0x30000000) - 180.0; }
        static double Lat(uint d) { return 90.0 - (double)d * (180.0/0x20000000); }

        // Each file's outcome is remembered by size+mtime so repeated polls do not
        // rescan it from disk.
        internal static List<Ap> Airports(string file) {
            try {
                var fi = new FileInfo(file);
                // Missing files, files under 56 bytes and files over 64 MiB return an empty list
                // without touching the cache.
                if (!fi.Exists || fi.Length < 56 || fi.Length > 64L * 1024 * 1024) return new List<Ap>();
                lock (_lock) {
                    Entry hit;
                    // A hit needs both the length and the last-write ticks to match, so an edited
                    // file is rescanned.
                    if (_cache.TryGetValue(file, out hit) && hit.Size == fi.Length && hit.Ticks == fi.LastWriteTimeUtc.Ticks) return hit.Aps;
                }
                var found = new List<Ap>();
                using (var s = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)) {
                    byte[] hdr = new byte[56];
                    if (s.Read(hdr, 0, 56) != 56) return Cache(file, fi, found);
                    if (U32(hdr, 0) != 0x19920201) return Cache(file, fi, found);
                    uint nsec = U32(hdr, 20);
                    if (nsec > 4096) return Cache(file, fi, found);   // implausible; nothing useful in this file
                    byte[] rec = new byte[20];
                    for (uint i = 0; i < nsec; i++) {
                        long roff = 56 + (long)i * 20;
                        if (roff + 20 > s.Length) break;
                        s.Position = roff;
                        if (s.Read(rec, 0, 20) != 20) break;
                        // Only sections whose first field is 3 are walked for airport records.
                        if (U32(rec, 0) != 3) continue;
                        uint sub = U32(rec, 4), count = U32(rec, 8), subOff = U32(rec, 12);
                        if (count > 65536) continue;   // sanity
                        // Bit 0x10000 of the subsection field picks the entry size: when clear,
                        // 0x40000 >> 14 = 16; when set, 0x50000 >> 14 = 20.
                        int rawLen = (int)(sub & 0x10000) | 0x40000;
                        int rs = (rawLen >> 14) & ~3;
                        if (rs != 16 && rs != 20) continue;   // unknown subsection record size
                        byte[] ur = new byte[rs];
                        for (uint j = 0; j < count; j++) {
                            long aroff = subOff + (long)j * rs;
                            if (aroff + rs > s.Length) break;
                            s.Position = aroff;
                            if (s.Read(ur, 0, rs) != rs) break;
                            uint recCount = U32(ur, 4), recStart = U32(ur, 8), recSize = U32(ur, 12);
                            if (recCount > 100000) continue;
                            if ((long)recStart + recSize > s.Length) continue;
                            long o = recStart;
                            byte[] ar = new byte[44];
                            // Records are chained: each starts with a 2-byte type and a 4-byte
                            // size, and o advances by that size.
                            for (uint k = 0; k < recCount && o + 6 <= (long)recStart + recSize; k++) {
                                s.Position = o;
                                int got = s.Read(ar, 0, ar.Length);
                                if (got < 6) break;
                                ushort ds = U16(ar, 0);
                                uint dsz = U32(ar, 2);
                                // A size below 6 would stall o, and a size overrunning the
                                // subsection would read past it, so either one ends this chain.
                                if (dsz < 6 || o + dsz > (long)recStart + recSize) break;
                                if (ds == 86 || ds == 275) {   // 0x56 / 0x113 airport records
                                    // The ident at offset 40 and the coordinates at 12 and 16 need
                                    // a full 44-byte read; type 275 records get an empty ident and
                                    // can match only by position.
                                    if (got >= 44) found.Add(new Ap {
                                        Icao = ds == 86 ? Ident(U32(ar, 40)) : "",
                                        Lon = Lon(U32(ar, 12)), Lat = Lat(U32(ar, 16)), Size = dsz });
                                }
                                o += dsz;
                            }
                        }
                    }
                }
                // The file is read outside the lock, so two callers may scan the same file, and
                // the later Cache call overwrites the earlier one.
                return Cache(file, fi, found);
            } catch { return new List<Ap>(); }
        }
        static List<Ap> Cache(string file, FileInfo fi, List<Ap> aps) {
            lock (_lock) {
                // Clearing every entry past 4000 bounds memory, at the cost of rescanning files.
                if (_cache.Count > 4000) _cache.Clear();
                _cache[file] = new Entry { Size = fi.Length, Ticks = fi.LastWriteTimeUtc.Ticks, Aps = aps };
            }
            return aps;
        }

        // True if this package's own scenery/ tree embeds at least one substantive
        // (record size >= DEFINE_MIN_BYTES) airport declaration whose ICAO matches the
        // session's or, when the record has no ident, whose decoded position is within
        // DEFINE_RADIUS_M of the live airport.
        internal static bool Defines(string pkg, string icao, double lat, double lon) {
            string dir = Path.Combine(pkg, "scenery");
            string[] files = null;
            try { if (Directory.Exists(dir)) files = Directory.GetFiles(dir, "*.bgl", SearchOption.AllDirectories); }
            catch {}
            if (files == null) return false;   // missing or unreadable folder
            var all = new List<Ap>();
            foreach (string f in files) {
                all.AddRange(Airports(f));
                // The cap counts every airport, small ones included, and is checked after each
                // file so a large pack stops early.
                if (all.Count > DEFINE_MAX_AIRPORTS) return false;   // dense/multi-file pack cap
            }
            // NaN coordinates disable the position fallback, which leaves only ICAO matches.
            bool havePos = !double.IsNaN(lat) && !double.IsNaN(lon);
            foreach (Ap a in all) {
                if (a.Size < DEFINE_MIN_BYTES) continue;
                if (a.Icao.Length > 0 && a.Icao.Equals(icao, StringComparison.OrdinalIgnoreCase)) return true;
                if (a.Icao.Length == 0 && havePos) {
                    double dn = (a.Lat - lat) * 111320.0;
                    // Flat-earth metres: a latitude offset of 0.03 degree is 0.03 * 111320 = 3340
                    // m, inside the 5000 m radius, while 0.05 degree is 5566 m, outside it.
                    double de = (a.Lon - lon) * 111320.0 * Math.Cos(lat * Math.PI / 180.0);
                    if (Math.Sqrt(de * de + dn * dn) <= DEFINE_RADIUS_M) return true;
                }
            }
            return false;
        }
    }
}
