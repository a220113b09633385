/*
 * Builds an in-memory map from four-character airport ids to the scenery and airport packages that
 * may supply them, and collects SimConnect facility records for one airport request.
 * BuildSceneryIndex walks the folders yielded by AllPackageFolders, whose roots come from
 * PackageRoots and RootsFrom, and reads each manifest.json. It drops packages that Content.xml
 * switches off, using LoadContentEntries and MatchContent, and files one string-array row for each
 * id that IcaosForPackage finds, then sorts each id's rows best first. File and directory errors
 * are swallowed at several levels, so one unreadable path loses only its own rows. The facility
 * handlers add records to instance lists one at a time and link child records to their runway or
 * parking through request ids; the end message either retries once under a legacy id or hands off
 * to DeriveAndLink and DumpTaxiNet.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Linq;
using System.Windows.Interop;
using Microsoft.FlightSimulator.SimConnect;

namespace DalvaNo
{
    public partial class SimClient
    {
        /// <summary>
        /// Index of the installed scenery/airport packages by airport id. Each entry is
        /// [title, creator, version, folder, priority, rank, named, path], best candidate first.
        /// </summary>
        internal static Dictionary<string, List<string[]>> BuildSceneryIndex(bool only2024 = false, bool only2020 = false)
        {
            // Content.xml entries are read once here and then scanned linearly for every package
            // by MatchContent.
            var entries = LoadContentEntries(only2024, only2020);
            // Keys compare ordinally ignoring case, so a lookup by "egll" finds rows filed under
            // "EGLL".
            var index = new Dictionary<string, List<string[]>>(StringComparer.OrdinalIgnoreCase);
            foreach (var pkg in AllPackageFolders(only2024, only2020))
            {
                // Each package has its own try, so a missing file, malformed JSON or failed cast
                // skips only that package and the loop goes on.
                try
                {
                    string manifest = System.IO.Path.Combine(pkg, "manifest.json");
                    if (!System.IO.File.Exists(manifest)) continue;
                    var m = Newtonsoft.Json.Linq.JObject.Parse(System.IO.File.ReadAllText(manifest));
                    // A missing content_type becomes an empty string, which fails both tests
                    // below; upper-casing lets "scenery" or "Airport" through.
                    string ct = ((string)m["content_type"] ?? "").ToUpperInvariant();
                    if (ct != "SCENERY" && ct != "AIRPORT") continue;
                    string folder = System.IO.Path.GetFileName(pkg);
                    // A folder with no Content.xml entry comes back as (false, true, 0) and is
                    // kept with priority 0; only an entry that is found and inactive drops the
                    // package.
                    var (inCfg, active, priority) = MatchContent(entries, folder);
                    if (inCfg && !active) continue; // explicitly toggled off in Content.xml
                    string title = (string)m["title"], creator = (string)m["creator"];
                    // The named flag needs both title and creator to be non-blank; it is the
                    // second sort key below.
                    bool named = !string.IsNullOrWhiteSpace(title) && !string.IsNullOrWhiteSpace(creator);
                    string entryTitle = !string.IsNullOrWhiteSpace(title) ? title : folder;
                    // Only paths containing a separator followed by "Community" (which also covers
                    // "Community2024") get their .bgl files searched; other packages are matched
                    // by title and folder name alone.
                    bool deep = pkg.IndexOf(System.IO.Path.DirectorySeparatorChar + "Community", StringComparison.OrdinalIgnoreCase) >= 0;
                    // Each id is filed under itself and, when AliasIcao returns a different
                    // string, under that alias as well with an identical row, so a lookup by
                    // either id finds the package.
                    foreach (var (icao, mark) in IcaosForPackage(pkg, deep, title))
                        foreach (string k in AliasIcao(icao) != icao ? new[] { icao, AliasIcao(icao) } : new[] { icao })
                        {
                            if (!index.TryGetValue(k, out var list)) index[k] = list = new List<string[]>();
                            // Row slots 4, 5 and 6 hold priority, rank and the named flag as
                            // strings that the sort parses back; a missing creator or
                            // package_version is stored as "?".
                            list.Add(new[] { entryTitle, creator ?? "?", (string)m["package_version"] ?? "?", folder, priority.ToString(), mark.ToString(), named ? "1" : "0", pkg });
                        }
                }
                catch { /* a broken package folder shouldn't kill the index build */ }
            }
            // Each list sorts by rank descending, then named before unnamed, then priority
            // descending, then folder descending. Example: a rank-2 unnamed row precedes a rank-1
            // named row; two rank-1 named rows with priorities 5 and 0 put the 5 first.
            foreach (var l in index.Values)
                l.Sort((a, b) =>
                {
                    int ma = int.Parse(a[5]), mb = int.Parse(b[5]);
                    if (ma != mb) return mb.CompareTo(ma); // higher id rank first
                    int na = int.Parse(a[6]), nb = int.Parse(b[6]);
                    if (na != nb) return nb.CompareTo(na); // a fully named (creator) package over an unnamed one
                    int pa = int.Parse(a[4]), pb = int.Parse(b[4]);
                    // Equal priorities compare folder names with the arguments reversed, so
                    // "zz-pack" lands ahead of "aa-pack".
                    return pa == pb ? string.Compare(b[3], a[3], StringComparison.OrdinalIgnoreCase) : pb.CompareTo(pa);
                });
            return index;
        }

        /// <summary>
        /// Content.xml entries (package name, active, priority) of the local MSFS 2020 and 2024 installs.
        /// </summary>
        private static List<(string pkg, bool active, int priority)> LoadContentEntries(bool only2024 = false, bool only2020 = false)
        {
            // Entries from all chosen files go into one list in the order of cfgs, and
            // MatchContent takes the first hit, so a 2020 entry outranks a 2024 entry with the
            // same name.
            var entries = new List<(string, bool, int)>();
            string appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            string local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            var cfgs = new List<string>();
            // only2024 skips the 2020 files and only2020 skips the 2024 files; setting both leaves
            // no files and returns an empty list.
            if (!only2024)
            {
                cfgs.Add(System.IO.Path.Combine(appData, "Microsoft Flight Simulator", "Content.xml"));
                cfgs.Add(System.IO.Path.Combine(local, "Packages", "Microsoft.FlightSimulator_8wekyb3d8bbwe", "LocalCache", "Content.xml"));
            }
            if (!only2020)
            {
                cfgs.Add(System.IO.Path.Combine(appData, "Microsoft Flight Simulator 2024", "Content.xml"));
                cfgs.Add(System.IO.Path.Combine(local, "Packages", "Microsoft.Limitless_8wekyb3d8bbwe", "LocalCache", "Content.xml"));
            }
            foreach (string p in cfgs)
                try
                {
                    if (!System.IO.File.Exists(p)) continue;
                    // Only self-closing Package elements are matched; each attribute is then found
                    // by its own regex, so attribute order within the element does not matter.
                    foreach (System.Text.RegularExpressions.Match m in System.Text.RegularExpressions.Regex.Matches(System.IO.File.ReadAllText(p),
                        @"<Package\s+([^>]*?)/>"))
                    {
                        string a = m.Groups[1].Value;
                        var mn = System.Text.RegularExpressions.Regex.Match(a, "name=\"([^\"]+)\"");
                        // An element without a name attribute is skipped.
                        if (mn.Success)
                        {
                            var act = System.Text.RegularExpressions.Regex.Match(a, @"active=""([^""]+)""");
                            var pri = System.Text.RegularExpressions.Regex.Match(a, @"priority=""(-?\d+)""");
                            // an active value of false, or naming deactivated, disabled or notfound, switches the entry off; anything else loads
                            bool on = !act.Success || (!act.Groups[1].Value.Equals("false", StringComparison.OrdinalIgnoreCase)
                                && act.Groups[1].Value.IndexOf("deact", StringComparison.OrdinalIgnoreCase) < 0
                                && act.Groups[1].Value.IndexOf("disabl", StringComparison.OrdinalIgnoreCase) < 0
                                && act.Groups[1].Value.IndexOf("notfound", StringComparison.OrdinalIgnoreCase) < 0);
                            // A missing active attribute counts as on and a missing priority as 0;
                            // a priority too large for int makes int.Parse throw, and the catch
                            // below abandons the rest of that file while keeping entries already
                            // added.
                            entries.Add((mn.Groups[1].Value, on, pri.Success ? int.Parse(pri.Groups[1].Value) : 0));
                        }
                    }
                }
                catch { }
            return entries;
        }

        /// <summary>The Content.xml entry of a package folder, by exact name or a "-folder" suffix; (false, true, 0) when there is none.</summary>
        private static (bool found, bool active, int priority) MatchContent(List<(string pkg, bool active, int priority)> entries, string folder)
        {
            // Names compare ordinally ignoring case; the suffix test lets folder "egll-scenery"
            // match an entry "vendor-egll-scenery".
            foreach (var e in entries)
                if (e.pkg.Equals(folder, StringComparison.OrdinalIgnoreCase) || e.pkg.EndsWith("-" + folder, StringComparison.OrdinalIgnoreCase))
                    return (true, e.active, e.priority);
            // No match is treated as active with priority 0, so packages unknown to Content.xml
            // stay in the index.
            return (false, true, 0);
        }

        /// <summary>Airport ids a package can provide: the manifest title (rank 2), the folder name (rank 1), then .bgl stems for Community packages only (rank 0).</summary>
        private static IEnumerable<(string id, int rank)> IcaosForPackage(string pkg, bool deepBgl, string title)
        {
            // Keeping one set per source removes duplicates within a source and lets the yields
            // below rank across sources.
            var titleIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase); // manifest title
            var folderIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase); // folder name
            var bglIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase); // .bgl stems (Community only)
            // Only strings of exactly four letters or digits qualify, stored upper-cased: "ksea"
            // gives "KSEA", while "KSEA Seattle" or "KSE" give nothing.
            void add(HashSet<string> s, string w) { if (w != null && w.Length == 4 && w.All(char.IsLetterOrDigit)) s.Add(w.ToUpperInvariant()); }
            add(titleIds, title);
            add(folderIds, System.IO.Path.GetFileName(pkg));
            // The recursive search stays under the package's scenery subfolder; an IO error drops
            // every .bgl id of the package but keeps the title and folder ids.
            if (deepBgl) try
                {
                    string sc = System.IO.Path.Combine(pkg, "scenery");
                    if (System.IO.Directory.Exists(sc))
                        foreach (string f in System.IO.Directory.GetFiles(sc, "*.bgl", System.IO.SearchOption.AllDirectories))
                            add(bglIds, System.IO.Path.GetFileNameWithoutExtension(f));
                }
                catch { }
            // Each id comes out once at its best rank. Example: title "KSEA", folder "ksea" and
            // file KSEA.bgl yield only (KSEA, 2).
            foreach (var x in titleIds) yield return (x, 2);
            foreach (var x in folderIds) if (!titleIds.Contains(x)) yield return (x, 1);
            foreach (var x in bglIds) if (!titleIds.Contains(x) && !folderIds.Contains(x)) yield return (x, 0);
        }

        /// <summary>
        /// Every installed Community/Official package folder, under both simulators, every known local store (Store, Steam, Xbox, per user), the installed-packages paths from
        /// each UserCfg.opt, and a scan of every fixed drive for the WpSystem+Packages or XboxGames+Content signatures.
        /// </summary>
        private static IEnumerable<string> AllPackageFolders(bool only2024 = false, bool only2020 = false)
        {
            // The method is an iterator, so folders are listed lazily while BuildSceneryIndex
            // reads manifests. A root is skipped under only2024 unless it holds 2024, and under
            // only2020 unless it holds 2020.
            foreach (var (root, v2020, v2024) in PackageRoots())
            {
                if (only2024 && !v2024) continue;
                if (only2020 && !v2020) continue;
                // An unreadable root leaves tops null and is skipped.
                string[] tops = null; try { tops = System.IO.Directory.GetDirectories(root); } catch { }
                if (tops == null) continue;
                foreach (var dir in tops)
                {
                    string leaf = System.IO.Path.GetFileName(dir);
                    // Under only2020 these subfolders of a root are passed over before the kind
                    // checks below.
                    if (only2020 && (leaf.Equals("Community2024", StringComparison.OrdinalIgnoreCase) || leaf.Equals("Official2020", StringComparison.OrdinalIgnoreCase)
                        || leaf.Equals("Official2024", StringComparison.OrdinalIgnoreCase) || leaf.StartsWith("StreamedPackages", StringComparison.OrdinalIgnoreCase))) continue;
                    // Community folders hold packages one level down, Official folders two levels
                    // down, and StreamedPackages folders yield an instance folder plus its content
                    // subfolder.
                    if (leaf.StartsWith("Community", StringComparison.OrdinalIgnoreCase))
                    {
                        string[] pkgs2 = null; try { pkgs2 = System.IO.Directory.GetDirectories(dir); } catch { }
                        if (pkgs2 != null) foreach (var pkg in pkgs2)
                            {
                                string n = System.IO.Path.GetFileName(pkg); // the app's own exclusion/removal staging folders stay out of the index
                                bool staged = false;
                                // A name equal to a staging name, or that name followed by a dot
                                // and any suffix such as "dalvano-removals.old", is left out.
                                foreach (var bad in new[] { "dalvano-exclusions", "dalvano-removals", "zzz-dalvano-exclusions" })
                                    if (n.Equals(bad, StringComparison.OrdinalIgnoreCase) || n.StartsWith(bad + ".", StringComparison.OrdinalIgnoreCase)) { staged = true; break; }
                                if (!staged) yield return pkg;
                            }
                    }
                    else if (leaf.StartsWith("Official", StringComparison.OrdinalIgnoreCase))
                    {
                        string[] subs = null; try { subs = System.IO.Directory.GetDirectories(dir); } catch { }
                        if (subs != null) foreach (var sub in subs)
                            {
                                string[] pkgs = null; try { pkgs = System.IO.Directory.GetDirectories(sub); } catch { }
                                if (pkgs != null) foreach (var pkg in pkgs) yield return pkg;
                            }
                    }
                    else if (leaf.StartsWith("StreamedPackages", StringComparison.OrdinalIgnoreCase)) // Marketplace: each package is a licensed folder with the pack inside
                    {
                        string[] inst = null; try { inst = System.IO.Directory.GetDirectories(dir); } catch { }
                        if (inst != null) foreach (var ins in inst)
                            {
                                string n = System.IO.Path.GetFileName(ins);
                                // Only instance folders whose names contain "airport" or "scenery"
                                // are yielded; both the instance folder and its content subfolder
                                // go out, and BuildSceneryIndex keeps whichever has a qualifying
                                // manifest.json.
                                if (n.IndexOf("airport", StringComparison.OrdinalIgnoreCase) < 0 && n.IndexOf("scenery", StringComparison.OrdinalIgnoreCase) < 0) continue;
                                yield return ins; // the licensed folder
                                string sub = System.IO.Path.Combine(ins, "content");
                                if (System.IO.Directory.Exists(sub)) yield return sub; // the pack (manifest.json + scenery/)
                            }
                    }
                }
            }
        }

        /// <summary>
        /// Every known package root with which editions each may contain. Tests can override the scan.
        /// </summary>
        internal static IEnumerable<(string path, bool v2020, bool v2024)> PackageRoots()
        {
            // Returns the text between the first two double quotes on the first
            // InstalledPackagesPath line, e.g. InstalledPackagesPath "D:\Sim\Packages" gives
            // D:\Sim\Packages; a quoteless key line, a missing file or a read error gives null.
            string ReadUserCfgInstalledPath(string cfg)
            {
                try
                {
                    if (!System.IO.File.Exists(cfg)) return null;
                    foreach (string line in System.IO.File.ReadAllLines(cfg))
                    {
                        string t = line.Trim();
                        if (!t.StartsWith("InstalledPackagesPath", StringComparison.OrdinalIgnoreCase)) continue;
                        string rest = t.Substring("InstalledPackagesPath".Length);
                        // The key must be followed by whitespace or a quote, so a longer key such
                        // as InstalledPackagesPathX is not taken.
                        if (rest.Length == 0 || !(char.IsWhiteSpace(rest[0]) || rest[0] == '"')) continue;
                        int q1 = t.IndexOf('"');
                        if (q1 < 0) return null;
                        int q2 = t.IndexOf('"', q1 + 1);
                        return q2 > q1 ? t.Substring(q1 + 1, q2 - q1 - 1) : null;
                    }
                }
                catch { }
                return null;
            }
            // When RootsHook is set, neither the config files nor the drives are read.
            if (RootsHook != null) return RootsHook();
            var cfgs = new List<(string path, bool v2020, bool v2024)>();
            void add(string p, bool is2020, bool is2024)
            { if (p != null) cfgs.Add((p, is2020, is2024)); }
            // cfgs hold roots named by UserCfg.opt files and guesses hold roots found by probing
            // drives; RootsFrom treats the two kinds differently.
            var guesses = new List<(string path, bool v2020, bool v2024)>();
            string appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            string local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            // Each UserCfg.opt location is tagged with its edition; add ignores null, so absent or
            // unreadable files contribute nothing.
            add(ReadUserCfgInstalledPath(System.IO.Path.Combine(appData, "Microsoft Flight Simulator", "UserCfg.opt")), true, false);
            add(ReadUserCfgInstalledPath(System.IO.Path.Combine(local, "Packages", "Microsoft.FlightSimulator_8wekyb3d8bbwe", "LocalCache", "UserCfg.opt")), true, false);
            add(ReadUserCfgInstalledPath(System.IO.Path.Combine(local, "MSFSPackages", "UserCfg.opt")), true, false);
            add(ReadUserCfgInstalledPath(System.IO.Path.Combine(appData, "Microsoft Flight Simulator 2024", "UserCfg.opt")), false, true);
            add(ReadUserCfgInstalledPath(System.IO.Path.Combine(local, "Packages", "Microsoft.Limitless_8wekyb3d8bbwe", "LocalCache", "UserCfg.opt")), false, true);
            // If the drive list cannot be read there are no guesses; an error on one drive skips
            // only the rest of that drive.
            try
            {
                foreach (var drv in System.IO.DriveInfo.GetDrives())
                {
                    // Only fixed drives are probed; removable, network and optical drives are
                    // skipped.
                    if (drv.DriveType != System.IO.DriveType.Fixed) continue;
                    string d = drv.RootDirectory.FullName;
                    try
                    {
                        string users = System.IO.Path.Combine(d, "WpSystem"); // find other usernames' stores
                        if (System.IO.Directory.Exists(users))
                            foreach (var wp in System.IO.Directory.GetDirectories(users))
                            {
                                string store2020 = System.IO.Path.Combine(wp, "AppData", "Local", "Packages", "Microsoft.FlightSimulator_8wekyb3d8bbwe", "LocalCache");
                                string store2024 = System.IO.Path.Combine(wp, "AppData", "Local", "Packages", "Microsoft.Limitless_8wekyb3d8bbwe", "LocalCache");
                                add(ReadUserCfgInstalledPath(System.IO.Path.Combine(store2020, "UserCfg.opt")), true, false);
                                add(ReadUserCfgInstalledPath(System.IO.Path.Combine(store2024, "UserCfg.opt")), false, true);
                                // A store becomes a guess only when its Packages folder has a
                                // Community subfolder, and the Packages folder itself is the root.
                                if (System.IO.Directory.Exists(System.IO.Path.Combine(store2020, "Packages", "Community"))) guesses.Add((System.IO.Path.Combine(store2020, "Packages"), true, false));
                                if (System.IO.Directory.Exists(System.IO.Path.Combine(store2024, "Packages", "Community"))) guesses.Add((System.IO.Path.Combine(store2024, "Packages"), false, true));
                            }
                        string xg = System.IO.Path.Combine(d, "XboxGames");
                        if (System.IO.Directory.Exists(xg))
                            foreach (var g in System.IO.Directory.GetDirectories(xg, "Microsoft Flight Simulator*"))
                            {
                                string cont = System.IO.Path.Combine(g, "Content");
                                if (System.IO.Directory.Exists(System.IO.Path.Combine(cont, "Community")))
                                    { bool is2024Game = System.IO.Path.GetFileName(g).Contains("2024"); guesses.Add((cont, !is2024Game, is2024Game)); }
                            }
                    }
                    catch { }
                }
            }
            catch { }
            return RootsFrom(cfgs, guesses);
        }

        /// <summary>
        /// Combines configured and guessed roots. Duplicate paths merge their supported simulator
        /// editions; guesses do not claim an edition the configured roots already prove.
        /// </summary>
        internal static List<(string path, bool v2020, bool v2024)> RootsFrom(IEnumerable<(string path, bool v2020, bool v2024)> cfgs, IEnumerable<(string path, bool v2020, bool v2024)> guesses)
        {
            // Keys ignore case, so "C:\X" and "c:\x" merge into one root.
            var res = new Dictionary<string, (bool v2020, bool v2024)>(StringComparer.OrdinalIgnoreCase);
            void add(string p, bool is2020, bool is2024)
            {
                // An empty path or one claiming neither edition is ignored; for a new path
                // TryGetValue leaves c as (false, false), so the flags below start clean.
                if (string.IsNullOrEmpty(p) || !(is2020 || is2024)) return;
                res.TryGetValue(p, out var c);
                res[p] = (c.v2020 || is2020, c.v2024 || is2024);
            }
            // These record whether any configured root covers each edition.
            bool cfg2020 = false, cfg2024 = false;
            foreach (var (p, is2020, is2024) in cfgs)
                if (!string.IsNullOrEmpty(p)) { add(p, is2020, is2024); cfg2020 |= is2020; cfg2024 |= is2024; }
            // A guess loses every edition that some configured root already covers. Example: a
            // 2020 config path exists, so a guessed 2020-only root becomes (false, false) and is
            // dropped, while a guessed 2024 root is kept.
            foreach (var (p, is2020, is2024) in guesses)
                add(p, is2020 && !cfg2020, is2024 && !cfg2024);
            return res.Select(kv => (kv.Key, kv.Value.v2020, kv.Value.v2024)).ToList();
        }

        /// <summary>
        /// Collects one facility record of the current airport request into the matching list.
        /// </summary>
        private void OnFacilityData(SimConnect s, SIMCONNECT_RECV_FACILITY_DATA d)
        {
            // Each record's Data is an object array whose first element is the struct; the record
            // type picks the list, and unknown types are ignored.
            switch ((SIMCONNECT_FACILITY_DATA_TYPE)d.Type)
            {
                // _facApValid tells OnFacilityEnd whether an airport record arrived, which decides
                // the legacy retry.
                case SIMCONNECT_FACILITY_DATA_TYPE.AIRPORT: _facAp = (FacAirport)((object[])d.Data)[0]; _facApValid = true; break;
                case SIMCONNECT_FACILITY_DATA_TYPE.RUNWAY:
                    var rmore = new RwyMore();
                    // A FacRunway24 supplies its Common part plus eight flags; a plain FacRunway
                    // leaves rmore with default flags. Either way _runways and _rwyMore grow
                    // together, so index i matches across both.
                    if (((object[])d.Data)[0] is FacRunway24 r24) { _runways.Add(r24.Common); rmore.Flags = new[] { r24.edgeLights, r24.centerLights, r24.primaryClosed, r24.secondaryClosed, r24.primaryTakeoff, r24.primaryLanding, r24.secondaryTakeoff, r24.secondaryLanding }; }
                    else _runways.Add((FacRunway)((object[])d.Data)[0]);
                    // The request id maps to the runway index, so child records can find their
                    // runway through ParentUniqueRequestId.
                    _rwyMore.Add(rmore); _facRwyUid[d.UniqueRequestId] = _rwyMore.Count - 1; break;
                // pavement, approach lights and VASI belong to the runway that requested them; airlines to their parking
                case SIMCONNECT_FACILITY_DATA_TYPE.PAVEMENT: if (_facRwyUid.TryGetValue(d.ParentUniqueRequestId, out int ri1) && _rwyMore[ri1].NPav < 6) _rwyMore[ri1].Pav[_rwyMore[ri1].NPav++] = (FacPavement)((object[])d.Data)[0]; break;
                case SIMCONNECT_FACILITY_DATA_TYPE.APPROACH_LIGHTS: if (_facRwyUid.TryGetValue(d.ParentUniqueRequestId, out int ri2) && _rwyMore[ri2].NApp < 2) _rwyMore[ri2].App[_rwyMore[ri2].NApp++] = (FacApproachLights)((object[])d.Data)[0]; break;
                case SIMCONNECT_FACILITY_DATA_TYPE.VASI: if (_facRwyUid.TryGetValue(d.ParentUniqueRequestId, out int ri3) && _rwyMore[ri3].NVasi < 4) _rwyMore[ri3].Vasi[_rwyMore[ri3].NVasi++] = (FacVasi)((object[])d.Data)[0]; break;
                case SIMCONNECT_FACILITY_DATA_TYPE.TAXI_POINT: _txPoints.Add((FacTaxiPoint)((object[])d.Data)[0]); break;
                // A null placeholder keeps _txAirlines parallel to _txParkings; the list is
                // created only when a first airline arrives.
                case SIMCONNECT_FACILITY_DATA_TYPE.TAXI_PARKING: _txParkings.Add((FacTaxiParking)((object[])d.Data)[0]); _txAirlines.Add(null); _facParkUid[d.UniqueRequestId] = _txParkings.Count - 1; break;
                // Airline names are trimmed, and a null name is stored as an empty string.
                case SIMCONNECT_FACILITY_DATA_TYPE.TAXI_PARKING_AIRLINE: if (_facParkUid.TryGetValue(d.ParentUniqueRequestId, out int pi)) (_txAirlines[pi] ?? (_txAirlines[pi] = new List<string>())).Add((((FacAirline)((object[])d.Data)[0]).name ?? "").Trim()); break;
                case SIMCONNECT_FACILITY_DATA_TYPE.TAXI_PATH: _txPaths.Add((FacTaxiPath)((object[])d.Data)[0]); break;
                case SIMCONNECT_FACILITY_DATA_TYPE.TAXI_NAME: _txNames.Add((FacTaxiName)((object[])d.Data)[0]); break;
                // starts, frequencies, helipads, jetways, VDGS
                case SIMCONNECT_FACILITY_DATA_TYPE.START: _facStarts.Add((FacStart)((object[])d.Data)[0]); break;
                case SIMCONNECT_FACILITY_DATA_TYPE.FREQUENCY: _facFreqs.Add((FacFrequency)((object[])d.Data)[0]); break;
                case SIMCONNECT_FACILITY_DATA_TYPE.HELIPAD: _facHelipads.Add((FacHelipad)((object[])d.Data)[0]); break;
                case SIMCONNECT_FACILITY_DATA_TYPE.JETWAY: _facJetways.Add((FacJetway)((object[])d.Data)[0]); break;
                case SIMCONNECT_FACILITY_DATA_TYPE.VDGS: _facVdgs.Add((FacVdgs)((object[])d.Data)[0]); break;
                default: return;
            }
        }

        /// <summary>
        /// Runs when a facility request finishes. _facLegacyTried is set to the id before the retry
        /// is sent, so the next end message for the same id skips the retry and derives, limiting
        /// the retry to one per id.
        /// </summary>
        private void OnFacilityEnd(SimConnect s, SIMCONNECT_RECV_FACILITY_DATA_END d)
        {
            // no airport record came back: retry once under the legacy id before deriving from what arrived
            if (!_facApValid && _facIcaoDone.Length > 0 && _facLegacyTried != _facIcaoDone)
            {
                // A null from LegacyIcao means there is no alternate id, so derivation runs on
                // whatever records arrived.
                string alt = LegacyIcao(_facIcaoDone);
                if (alt != null)
                {
                    _facLegacyTried = _facIcaoDone;
                    try
                    {
                        // The collection lists are not cleared here, so records from the retry are
                        // appended to those already gathered; if sending throws, the error is
                        // logged and derivation runs at once.
                        _sc.RequestFacilityData(DEF.Fac, REQ.Fac, alt, "");
                        LogDbg("facility empty for " + _facIcaoDone + " -> retrying under " + alt);
                        return;
                    }
                    catch (Exception ex) { LogErr("facility legacy retry failed: " + ex.Message); }
                }
            }
            // DeriveAndLink runs before DumpTaxiNet.
            DeriveAndLink(); DumpTaxiNet();
        }
    }
}
