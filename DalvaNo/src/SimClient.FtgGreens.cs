/*
 * Turns cleared taxi routes into follow-the-greens centreline lights and switches them on and off
 * as clearance windows change. ApplyFtg snapshots the routes and published segments under
 * _srvLock. It takes segments from lit ids, the published network or facility taxi paths, and
 * fills any route stretches they leave uncovered. It adds curved fillets at corners and turns each
 * resulting light into a candidate carrying its route chainages. SyncFtgWin then lights a
 * candidate only where its chainage falls in a window published by PublishFtgWindows, optionally
 * cut short at a held stop bar, and removes it otherwise. LayGreensWalk and LayChain space lights
 * along chains of segments, closer on bends, and ApplyFtgDraft lays a separate draft set near the
 * aircraft.
 */
using System; using System.Collections.Generic; using System.Linq; namespace DalvaNo { public partial class SimClient { 

/// <summary>
/// Rebuilds the FTG candidate set from the current routes. nodeKey rounds each coordinate to a
/// 1/9e4-degree grid, so segment ends that meet within that step share a key; for example, a
/// latitude of 51.0 becomes 4590000.
/// </summary>
private void ApplyFtg() { Func<double,double,string> nodeKey = (la, lo) => (Math.Round(la * 9e4)).ToString() + "," + (Math.Round(lo * 9e4)).ToString(); 
// Takes one consistent snapshot of the route data under _srvLock and consumes the relay request
// flag inside the same lock, so each request is handled once; the bubble-drop call runs outside
// the lock.
List<double[][]> paths; List<string> pcs, ptok; string phash; List<double[]> pub; Dictionary<int, List<double[]>> pubById; HashSet<int> lits; bool idr, req; lock (_srvLock){paths=_ftgPaths;pcs=_ftgPathCs;ptok=_ftgPathTokens;phash=_ftgPathsHash;pub=_ftgPubSegs;pubById=_ftgPubById;lits=_ftgLitIds;idr=IdRender;req=_ftgRelayReq;_ftgRelayReq=false;}if(req){FtgBubbleDropped();} 
bool ownPub = _ftgNetOwnPub; 
// Nothing is rebuilt unless the path hash or the published-map flag has changed; both are recorded
// before any early return, so a cleared or suppressed state is also applied only once.
if (phash == _ftgAppliedHash && ownPub == _ftgAppliedOwnPub) return;
 _ftgAppliedHash = phash; _ftgAppliedOwnPub = ownPub; 
// Removes the previous route lights, walking backwards so RemoveAt keeps the remaining indices
// valid; draft ("ftgd") and "ftgpb" placements are kept.
for (int i = _placements.Count - 1; i >= 0; i--) { var k = _placements[i]; if (k.IsFtg && k.Id != "ftgd" && k.Id != "ftgpb") { QueueRemove(k); _placements.RemoveAt(i); } }
 
// Without a published map the candidate list is emptied, so SyncFtgWin has nothing to light.
if (!ownPub) { _ftgCand.Clear(); _ftgCandCs = new List<string>(); LogDbg("ftg: no FTG map published for this scenery - greens suppressed");
 return;
 }
if (paths == null || paths.Count == 0) { _ftgCand.Clear();
 _ftgCandCs = new List<string>(); LogDbg("ftg: routes cleared"); return; }
// cosr converts longitude degrees to metres at the airport latitude for BiasToLatLon and
// SkipPastRouteEnd; the floor prevents division by zero near a pole.
double cosr = Math.Cos(_facAp.lat * Math.PI / 180.0); if (cosr < 1e-6) cosr = 1e-6;
 
// terms holds, for each route end, the terminal point and the unit east/north direction pointing
// out of the route: from the next-to-last vertex to the last, or from the second vertex to the
// first. SkipPastRouteEnd uses these terms.
var terms = new List<double[]>(); foreach (var pp in paths) { int npp = pp.Length; for (int side = 0; side < 2; side++) { var tp = side == 0 ? pp[npp - 1] : pp[0]; var prv = side == 0 ? pp[npp - 2] : pp[1]; double sxu = M_PER_DEG_LAT * Math.Cos(tp[0] * Math.PI / 180.0); double dx = (tp[1] - prv[1]) * sxu, dy = (tp[0] - prv[0]) * M_PER_DEG_LAT, mg = Math.Sqrt(dx * dx + dy * dy); 
// A zero-length end segment has no direction and yields no term.
if (mg < 1e-6) continue; terms.Add(new double[] { tp[0], tp[1], dx / mg, dy / mg }); } }
 
// Sources are tried in order of preference. With id rendering, the published segments of each lit
// id are used, and ids with none are counted so the origin reads partial. Otherwise the published
// network is used, keeping only the segments that LayIfOnRoute finds on a route.
var laid = new List<double[]>(); bool idActive = idr && pubById != null && pubById.Count > 0 && lits != null && lits.Count > 0; int noOwner = 0; if (idActive) foreach (int pgid in lits) { if (!pubById.TryGetValue(pgid, out var pgsegs)) { noOwner++; continue; } foreach (var s in pgsegs) laid.Add(s); } bool idLaid = idActive && laid.Count > 0; string origin = idLaid ? (noOwner > 0 ? "id-render(partial)" : "id-render") : "corridor fallback"; if (!idLaid && pub != null && pub.Count > 0) { foreach (var ph in pub) LayIfOnRoute(ph[0], ph[1], ph[2], ph[3]); if (laid.Count > 0) origin = "published network"; }
 // The last resort is the facility taxi paths, converted from bias metres to lat/lon around the
 // airport reference.
 if (laid.Count == 0 && _facApValid && _txPaths.Count > 0 && _txPoints.Count > 0)
 { 
// Types 2, 5 and 6 are skipped. Type 3 ends at a parking spot and other types end at a taxi point;
// an out-of-range index drops the path.
foreach (var tx in _txPaths) { if (tx.type == 2 || tx.type == 5 || tx.type == 6) continue; if (tx.start < 0 || tx.start >= _txPoints.Count) continue; var startPt = BiasToLatLon(_txPoints[tx.start].biasX, _txPoints[tx.start].biasZ); ValueTuple<double, double> endPt; if (tx.type == 3) { if (tx.end < 0 || tx.end >= _txParkings.Count) continue; endPt = BiasToLatLon(_txParkings[tx.end].biasX, _txParkings[tx.end].biasZ); } else { if (tx.end < 0 || tx.end >= _txPoints.Count) continue; endPt = BiasToLatLon(_txPoints[tx.end].biasX, _txPoints[tx.end].biasZ); } LayIfOnRoute(startPt.Item1, startPt.Item2, endPt.Item1, endPt.Item2); } 
if (laid.Count > 0) origin = "facility paths"; } 
// captured marks how many segments came from a source; every segment after it is route fill.
int captured = laid.Count; 
// anchorCov[i] is the distance from segment i's midpoint to its nearest route. It is used below to
// tie each segment to the route it lies closest to.
var anchorCov = new double[captured]; for (int i = 0; i < captured; i++) { var s = laid[i]; double amid = (s[0] + s[2]) * 0.5, omid = (s[1] + s[3]) * 0.5, best = 1e18; foreach (var pp in paths) { double d; ChainWithDir(pp, amid, omid, out d, out _, out _); if (d < best) best = d; } anchorCov[i] = best; }
 
// Route fill runs only when id rendering did not supply the segments. cum holds the cumulative
// metres at each vertex, and routes under 4 m are skipped. A captured segment counts for a route
// only if its midpoint is within 3 m of its best route distance and its projected ends span more
// than 0.3 m. The gaps between sorted intervals, and the tail after them, are filled from the
// route. Example: a 200 m route covered on [0,50] and [80,120] gets fill on 50–80 and 120–200.
if (!idLaid) foreach (var pp in paths) { if (pp.Length < 2) continue; var cum = new double[pp.Length]; double t = 0; for (int i = 0; i + 1 < pp.Length; i++) { double sx = M_PER_DEG_LAT * Math.Cos(pp[i][0] * Math.PI / 180), dx = (pp[i + 1][1] - pp[i][1]) * sx, dy = (pp[i + 1][0] - pp[i][0]) * M_PER_DEG_LAT; t += Math.Sqrt(dx * dx + dy * dy); cum[i + 1] = t; } if (t < 4.0) continue; var ivs = new List<double[]>(); for (int i = 0; i < captured; i++) { var s = laid[i]; double amid = (s[0] + s[2]) * 0.5, omid = (s[1] + s[3]) * 0.5; ChainWithDir(pp, amid, omid, out double dId, out _, out _); if (dId > anchorCov[i] + 3.0) continue; double t1 = ChainWithDir(pp, s[0], s[1], out _, out _, out _), t2 = ChainWithDir(pp, s[2], s[3], out _, out _, out _); double lo = Math.Min(t1, t2), hi = Math.Max(t1, t2); if (hi - lo <= 0.3) continue; ivs.Add(new double[] { lo, hi }); } ivs.Sort((a, b) => a[0].CompareTo(b[0])); double covEnd = 0; foreach (var iv in ivs) { if (iv[0] > covEnd) FillRouteStretch(pp, cum, covEnd, iv[0], covEnd > 0.5, true); if (iv[1] > covEnd) covEnd = iv[1]; } if (covEnd < t) FillRouteStretch(pp, cum, covEnd, t, covEnd > 0.5, false); }
 
// If every segment came from fill, the origin is reported as corridor fallback.
if (laid.Count > captured) origin = captured == 0 ? "corridor fallback" : origin + " + canonical fill"; 
// keyOcc lists every (segment index, end) pair touching each rounded endpoint key; the fillet step
// reads it.
var keyOcc = new Dictionary<string, List<int[]>>(); for (int i = 0; i < laid.Count; i++) for (int side = 0; side < 2; side++) { string k = nodeKey(laid[i][side * 2], laid[i][side * 2 + 1]); if (!keyOcc.TryGetValue(k, out var lst)) keyOcc[k] = lst = new List<int[]>(); lst.Add(new int[] { i, side }); }
 // A fillet is built only where exactly two different segments share an endpoint, within about
 // 1/9e4 degree from nodeKey. The corner angle must lie between about 40 and 160 degrees (cos between
 // 0.766 and -0.940). The radius is 40% of the shorter leg, capped at 35 m; corners with a radius
 // under 5 m are skipped. Example: legs of 50 m and 100 m give a 20 m radius.
 var corners = new List<double[]>(); foreach (var kv in keyOcc) { if (kv.Value.Count != 2 || kv.Value[0][0] == kv.Value[1][0]) continue; var sa = laid[kv.Value[0][0]]; var sb = laid[kv.Value[1][0]]; int ea = kv.Value[0][1], ba = kv.Value[1][1]; double ax2 = sa[ea * 2], ay2 = sa[ea * 2 + 1]; double ax1 = sa[(1 - ea) * 2], ay1 = sa[(1 - ea) * 2 + 1]; double bx1 = sb[(1 - ba) * 2], by1 = sb[(1 - ba) * 2 + 1]; double sx0 = M_PER_DEG_LAT * Math.Cos(ax2 * Math.PI / 180); double vx = (ay1 - ay2) * sx0, vy = (ax1 - ax2) * M_PER_DEG_LAT; double ux = (by1 - ay2) * sx0, uy = (bx1 - ax2) * M_PER_DEG_LAT; double lv = Math.Sqrt(vx * vx + vy * vy), lu = Math.Sqrt(ux * ux + uy * uy); if (lv < 1e-6 || lu < 1e-6) continue; vx /= lv; vy /= lv; ux /= lu; uy /= lu; double cos = vx * ux + vy * uy; if (cos < -0.93969 || cos > 0.76604) continue; double rad = Math.Min(35.0, Math.Min(lv, lu) * 0.4); if (rad < 5.0) continue; double turn = Math.PI - Math.Acos(Math.Max(-1.0, Math.Min(1.0, cos))); corners.Add(new double[] { ax2, ay2, rad, ax2 + vy * rad / M_PER_DEG_LAT, ay2 + vx * rad / sx0, ax2 + uy * rad / M_PER_DEG_LAT, ay2 + ux * rad / sx0, rad * turn }); } 
// baseCount marks where this pass's lights start in _placements. These lights are temporary and
// become candidates below. The 1800 budget counts lights, two per point.
int baseCount = _placements.Count, budget = 1800, lights = 0; 
// Straight lights are laid first, skipping points ahead of a route end; used counts segments
// walked, not lights.
int used = LayGreensWalk(laid, "ftg", 1800, ref lights, SkipPastRouteEnd);
 // Each fillet is a quadratic Bézier running from the tangent point on one leg to the tangent
 // point on the other, with the shared vertex as control point. It takes n+1 samples, at least
 // four, about one per FTG_CURVE_M of arc. The heading follows the curve's derivative, and each
 // point gets two opposite-facing lights.
 foreach (var c in corners) { if (lights >= budget) break; double sxc = M_PER_DEG_LAT * Math.Cos(c[0] * Math.PI / 180); int n = Math.Max(3, (int)Math.Round(c[7] / FTG_CURVE_M)); for (int i = 0; i <= n && lights < budget; i++) { double t = (double)i / n, u = 1.0 - t, qLat = u * u * c[3] + 2 * u * t * c[0] + t * t * c[5], qLon = u * u * c[4] + 2 * u * t * c[1] + t * t * c[6]; if (SkipFilletPoint(qLat, qLon)) continue; double tx = u * (c[0] - c[3]) + t * (c[5] - c[0]), ty = (u * (c[1] - c[4]) + t * (c[6] - c[1])) * sxc; double theta = (Math.Atan2(ty, tx * M_PER_DEG_LAT) * 180.0 / Math.PI + 360.0) % 360.0; _placements.Add(new Placement { Id = "ftg", Link = "ftg", IsFtg = true, IsUni = true, Lat = qLat, Lon = qLon, Hdg = theta }); _placements.Add(new Placement { Id = "ftg", Link = "ftg", IsFtg = true, IsUni = true, Lat = qLat, Lon = qLon, Hdg = (theta + 180.0) % 360.0 }); lights += 2; } }
 
// Each temporary light becomes a candidate whose Spans list a (route index, chainage) pair for
// every route within 35 m. Routes whose local direction lies within about 35 degrees of the
// light's heading, in either sense, are preferred (0.819 is cos 35°). The other routes count only
// when none qualify.
var cands = new List<FtgCand>(_placements.Count - baseCount); for (int i = baseCount; i < _placements.Count; i++) { var pl = _placements[i]; double th = pl.Hdg * Math.PI / 180.0; double tsx = Math.Sin(th), tsy = Math.Cos(th); var primary = new List<double[]>(2); var fallback = new List<double[]>(2); for (int j = 0; j < paths.Count; j++) { double d; double ch = ChainWithDir(paths[j], pl.Lat, pl.Lon, out d, out double cxs, out double cys); if (d > 35.0) continue; double align = Math.Abs(tsx * cxs + tsy * cys); if (align >= 0.81915204) primary.Add(new double[] { j, ch }); else fallback.Add(new double[] { j, ch }); } if (primary.Count == 0) primary = fallback; cands.Add(new FtgCand { Lat = pl.Lat, Lon = pl.Lon, Hdg = pl.Hdg, Spans = primary }); } 
// The temporary placements are dropped; SyncFtgWin re-adds the ones its windows allow.
_placements.RemoveRange(baseCount, _placements.Count - baseCount); 
// Setting _ftgWinApplied to -1 forces the sync to run even when the window sequence is unchanged.
// Clearing _clampWarn lets clamp messages log again.
_ftgCand = cands; _ftgCandCs = pcs; _ftgCandPaths = paths; _ftgCandTokens = ptok; _ftgIdActive = idLaid; _ftgWinApplied = -1; _clampWarn.Clear(); SyncFtgWin(); 
LogDbg(string.Format("ftg: {0} route(s) -> {1} segments + {2} fillet(s), {3} green lights [{4}]", paths.Count, used, corners.Count, lights, origin) + (lights >= budget ? " (CAPPED)" : ""));
 // Facility bias (east = biasX, north = biasZ, metres) from the airport reference, flat-earth like GeoOffset.
 (double lat, double lon) BiasToLatLon(double bx, double bz) { return (_facAp.lat + bz / M_PER_DEG_LAT, _facAp.lon + bx / (M_PER_DEG_LAT * cosr)); }
 // FtgChain plus the unit (east, north) direction of the path segment the chainage falls on.
 double ChainWithDir(double[][] pp, double la, double lo, out double d, out double ue, out double un) { double ch = FtgChain(pp, la, lo, out d), acc = 0.0, sx = M_PER_DEG_LAT * Math.Cos(la * Math.PI / 180.0); ue = 0.0; un = 1.0; for (int i = 0; i + 1 < pp.Length; i++) { double ex = (pp[i + 1][1] - pp[i][1]) * sx, ny = (pp[i + 1][0] - pp[i][0]) * M_PER_DEG_LAT, m2 = ex * ex + ny * ny; if (m2 < 1e-9) continue; double len = Math.Sqrt(m2); ue = ex / len; un = ny / len; acc += len; if (acc >= ch) break; } return ch; }
 // A segment is laid only when both ends and its midpoint lie within FTG_STRAIGHT_M (15 m, the
 // straight pitch, well inside the 35 m span radius) of one cleared route; otherwise the whole
 // network would light up.
 void LayIfOnRoute(double la1, double lo1, double la2, double lo2) { foreach (var pp in paths) { ChainWithDir(pp, la1, lo1, out double d1, out _, out _); ChainWithDir(pp, la2, lo2, out double d2, out _, out _); ChainWithDir(pp, (la1 + la2) * 0.5, (lo1 + lo2) * 0.5, out double dm, out _, out _); if (Math.Max(dm, Math.Max(d1, d2)) <= FTG_STRAIGHT_M) { laid.Add(new double[] { la1, lo1, la2, lo2 }); return; } } }
 // The route itself from chainage a to b, vertex by vertex. An end that abuts laid cover is pulled
 // back half a pitch (FTG_CURVE_M) so the fill never doubles the light at the joint.
 void FillRouteStretch(double[][] pp, double[] cum, double a, double b, bool aCov, bool bCov) { if (aCov) a += FTG_CURVE_M; if (bCov) b -= FTG_CURVE_M; if (b <= a) return; var pl = pp.ToList(); var q = PointAtArcLength(pl, cum, a); for (int i = 0; i < pp.Length; i++) { if (cum[i] <= a || cum[i] >= b) continue; laid.Add(new double[] { q.lat, q.lon, pp[i][0], pp[i][1] }); q = (pp[i][0], pp[i][1]); } var e = PointAtArcLength(pl, cum, b); laid.Add(new double[] { q.lat, q.lon, e.lat, e.lon }); }
 // A light past a route's end (ahead of the terminus, within FTG_STRAIGHT_M either side of its
 // outward line) is skipped unless it sits on a route, i.e. within half a pitch (FTG_CURVE_M) of one.
 bool SkipPastRouteEnd(double la, double lo) { foreach (var tm in terms) { double ex = (lo - tm[1]) * M_PER_DEG_LAT * cosr, ny = (la - tm[0]) * M_PER_DEG_LAT; if (ex * tm[2] + ny * tm[3] <= 0.0 || Math.Abs(ex * tm[3] - ny * tm[2]) > FTG_STRAIGHT_M) continue; foreach (var pp in paths) { ChainWithDir(pp, la, lo, out double d, out _, out _); if (d <= FTG_CURVE_M) return false; } return true; } return false; }
 // Fillet points take the same test as the straight lights.
 bool SkipFilletPoint(double la, double lo) { return SkipPastRouteEnd(la, lo); }
 }
 

/// <summary>
/// Returns the chainage along pp, in metres, of the point nearest (qLat, qLon), and puts that
/// distance in dOut. Each segment is projected in a flat metre frame centred on the query, with t
/// clamped to 0..1. Zero-length segments are never chosen and add no length, and on a tie the
/// earlier segment wins. With fewer than two vertices it returns 0 and dOut is 1e18. Example: a
/// query beside the midpoint of a single 100 m segment gives chainage 50 and its sideways offset as
/// the distance.
/// </summary>
private double FtgChain(double[][] pp, double qLat, double qLon, out double dOut) { 
double best = 1e18, bestCh = 0.0, cum = 0.0; 
double sx = M_PER_DEG_LAT * Math.Cos(qLat * Math.PI / 180.0);
 for (int i = 0; i + 1 < pp.Length; i++) { double ax = (pp[i][1] - qLon) * sx, ay = (pp[i][0] - qLat) * M_PER_DEG_LAT; double bx = (pp[i + 1][1] - qLon) * sx, by = (pp[i + 1][0] - qLat) * M_PER_DEG_LAT; double vx = bx - ax, wy = by - ay, m2 = vx * vx + wy * wy; double segLen = Math.Sqrt(m2); double t = m2 < 1e-9 ? 0.0 : -(ax * vx + ay * wy) / m2; if (t < 0) t = 0; else if (t > 1) t = 1; double d = Math.Sqrt((ax + t * vx) * (ax + t * vx) + (ay + t * wy) * (ay + t * wy)); if (d < best && m2 >= 1e-9) { best = d; bestCh = cum + t * segLen; } cum += segLen; } 
dOut = best; return bestCh; }
 

/// <summary>
/// Under _srvLock, replaces the window, hold-bar and expected-token maps and bumps _ftgWinSeq only
/// when their content differs. Windows are compared on their first two values only, and a null
/// expected map matches only null. Unchanged input therefore leaves the sequence alone, so
/// SyncFtgWin can return early.
/// </summary>
private void PublishFtgWindows(Dictionary<string, double[]> windows, Dictionary<string, string> bars, Dictionary<string, string> expected) { lock (_srvLock) { bool same = windows.Count == _ftgWins.Count && bars.Count == _ftgHoldBars.Count && windows.All(kv => _ftgWins.TryGetValue(kv.Key, out var cur) && cur[0] == kv.Value[0] && cur[1] == kv.Value[1]) && bars.All(kv => _ftgHoldBars.TryGetValue(kv.Key, out var c) && c == kv.Value) && (expected == null ? _ftgExpectedPathTokens == null : _ftgExpectedPathTokens != null && expected.Count == _ftgExpectedPathTokens.Count && expected.All(kv => _ftgExpectedPathTokens.TryGetValue(kv.Key, out var c) && c == kv.Value)); if (!same) { _ftgWins = windows; _ftgHoldBars = bars; _ftgExpectedPathTokens = expected; _ftgWinSeq++; } } }
 
/// <summary>
/// Status and hold bars are copied under the lock; windows and expected tokens are taken by
/// reference.
/// </summary>
private void SyncFtgWin() { int seq; Dictionary<string, double[]> wins; Dictionary<string, bool> status; Dictionary<string, string> bars, expected; lock (_srvLock){seq=_ftgWinSeq;wins=_ftgWins;expected=_ftgExpectedPathTokens;status=new Dictionary<string,bool>(_status);bars=new Dictionary<string,string>(_ftgHoldBars);}
 // winSig folds each hold-bar key together with whether that bar's status is true, so a bar
 // switching forces a resync even when the window sequence is unchanged. Its value depends on
 // dictionary enumeration order.
 int winSig = 0; foreach (var hb in bars) { status.TryGetValue(hb.Value, out bool hbr); winSig = (winSig * 31 + hb.Key.GetHashCode()) * 31 + (hbr ? 1 : 2); } if (seq == _ftgWinApplied && winSig == _ftgWinStatSig) return;
 // The applied state is recorded before the empty check, so an empty candidate set does not redo
 // this work on every call.
 _ftgWinApplied = seq; _ftgWinStatSig = winSig;
 
if (_ftgCand.Count == 0) return; var pcs = _ftgCandCs; 
// When expected tokens exist but there are no callsigns or any candidate path is stale, candidates
// without spans are not lit by default.
bool selfConsistent = expected == null || (pcs != null && pcs.Count > 0 && Enumerable.Range(0, pcs.Count).All(IsPathCurrent));

 // b and r count the lights added and removed, for the log.
 int b = 0, r = 0; 
// windCap[i] cuts path i's window at a stop bar. When the path's callsign has a hold bar whose
// status is true, the bar's non-FTG, non-THL lights are averaged. Non-glow lights are preferred,
// with glow lights as the fallback, and the centroid is projected onto the path. A value of 1e18
// means no cap.
double[] windCap = null; var paths = _ftgCandPaths; if (paths != null && paths.Count > 0 && bars.Count > 0) { windCap = new double[paths.Count]; for (int i = 0; i < paths.Count; i++) { windCap[i] = 1e18; string hb; bool hok; if (pcs != null && i < pcs.Count && bars.TryGetValue(pcs[i], out hb) && !string.IsNullOrEmpty(hb) && status.TryGetValue(hb, out hok) && hok) { double latSum = 0.0, lonSum = 0.0; int cn = 0; double bl = 0.0, bn = 0.0; int bc = 0; foreach (var k in _placements) { if (k.IsFtg || k.IsThl || k.Id != hb) continue; if (k.IsGlow) { bl += k.Lat; bn += k.Lon; bc++; } else { latSum += k.Lat; lonSum += k.Lon; cn++; } } if (cn == 0) { latSum = bl; lonSum = bn; cn = bc; } if (cn == 0) { string ck = pcs[i] + "\u001F"
 + hb;
 // A bar with no lights here is logged once per callsign and bar pair, keyed with a unit
 // separator, and leaves the window uncapped.
 if (_clampWarn.Add(ck)) LogDbg("ftg clamp: " + pcs[i] + " holds short of " + hb + " - no light of that id here, ES's window governs"); } else windCap[i] = FtgChain(paths[i], latSum / cn, lonSum / cn, out _); } } }
 
// A candidate starts lit only if it has no spans, the paths are consistent and id rendering is
// off. A current span makes it lit when its callsign has no window, or when its chainage lies
// between the window start minus 2 m and the end (plus 2 m, or exactly the cap at a held bar).
// Stale spans are ignored, and windows under 0.5 m light nothing. Example: window [100,300] capped
// at 250 lights chainage 98 but not 260. Lights are added as a facing pair only when missing and
// removed only when present.
foreach (var c in _ftgCand) { bool hard = selfConsistent && c.Spans.Count == 0 && !_ftgIdActive; foreach (var sp in c.Spans) { int pi = (int)sp[0]; if (!IsPathCurrent(pi)) continue; double[] winv = null; if (pcs != null && pi < pcs.Count && wins != null) wins.TryGetValue(pcs[pi], out winv); if (winv == null) { hard = true; break; } bool hasWC = windCap != null && pi < windCap.Length && windCap[pi] < 1e17; double hi = hasWC ? windCap[pi] : winv[1]; if (hi - winv[0] < 0.5) continue; if (sp[1] >= winv[0] - 2.0 && sp[1] <= hi + (hasWC ? 0.0 : 2.0)) { hard = true; break; } } if (hard && c.Pl == null) { c.Pl = new Placement { Id = "ftg", Link = "ftg", IsFtg = true, IsUni = true, Lat = c.Lat, Lon = c.Lon, Hdg = c.Hdg }; c.Pl2 = new Placement { Id = "ftg", Link = "ftg", IsFtg = true, IsUni = true, Lat = c.Lat, Lon = c.Lon, Hdg = (c.Hdg + 180.0) % 360.0 }; _placements.Add(c.Pl); _placements.Add(c.Pl2); b += 2; } else if (!hard && c.Pl != null) { Placement p1 = c.Pl, p2 = c.Pl2; c.Pl = null; c.Pl2 = null; QueueRemove(p1); _placements.Remove(p1); r++; if (p2 != null) { QueueRemove(p2); _placements.Remove(p2); r++; } } } if (b + r > 0) LogDbg($"ftg bubble: +{b}/-{r} lights");
 // Path i counts only when it was built from the revision token the server now expects for its
 // callsign; without expected tokens (paths embedded in the reply) every path counts.
 bool IsPathCurrent(int i) { return expected == null || (pcs != null && i < pcs.Count && _ftgCandTokens != null && i < _ftgCandTokens.Count && expected.TryGetValue(pcs[i], out var tok) && tok == _ftgCandTokens[i]); }
 }
 

/// <summary>
/// Splits segs into chains. A segment continues the current chain when its start lies within
/// Haversine distance 0.5 of the previous end; otherwise the chain so far is laid and a new one
/// begins. Returns the segment count, not the light count. The first LayChain call receives an
/// empty list and does nothing.
/// </summary>
private int LayGreensWalk(List<double[]> segs, string id, int cap, ref int lights, Func<double, double, bool> skip = null, bool bidi = false) { 
int used = 0; var run = new List<double[]>(); foreach (var s in segs) { if (run.Count == 0 || !(Haversine(run[run.Count - 1][0], run[run.Count - 1][1], s[0], s[1]) < 0.5)) { LayChain(run, id, cap, ref lights, skip, bidi); run.Clear(); run.Add(new double[] { s[0], s[1] }); } run.Add(new double[] { s[2], s[3] }); used++; } LayChain(run, id, cap, ref lights, skip, bidi); return used;
 }
 /// <summary>
 /// Places lights along one chain until lights reaches cap. Bends are located first so they can use
 /// the tighter pitch.
 /// </summary>
 private void LayChain(List<double[]> pts, string id, int cap, ref int lights, Func<double, double, bool> skip, bool bidi) { if (pts.Count < 2 || lights >= cap) return; 
var zones = new List<double[]>(); double cum = 0, prevBrg = 1e9, prevLen = 0;
 // A joint counts as a bend when its bearing change, divided by the mean length of its two legs
 // (at least 1 m), reaches 0.143 degree per metre. The stretch from 60 m before to 60 m after the
 // joint becomes a zone, merged with an overlapping previous one. Example: a 20° turn between 100
 // m legs gives 0.2 and makes a zone; between 200 m legs it gives 0.1 and does not.
 for (int i = 0; i + 1 < pts.Count; i++) { double sx = M_PER_DEG_LAT * Math.Cos(pts[i][0] * Math.PI / 180.0), dx = (pts[i + 1][1] - pts[i][1]) * sx, dy = (pts[i + 1][0] - pts[i][0]) * M_PER_DEG_LAT; double len = Math.Sqrt(dx * dx + dy * dy); if (len < 1e-6) continue; double brg = Math.Atan2(dx, dy) * 180.0 / Math.PI; if (prevBrg < 1e8) { double dl = Math.Abs(brg - prevBrg); if (dl > 180.0) dl = 360.0 - dl; if (dl / Math.Max(1.0, (len + prevLen) / 2.0) >= 0.143) { double zs = Math.Max(0.0, cum - 60.0), ze = cum + 60.0; if (zones.Count > 0 && zs <= zones[zones.Count - 1][1]) zones[zones.Count - 1][1] = Math.Max(zones[zones.Count - 1][1], ze); else zones.Add(new double[] { zs, ze }); } } prevBrg = brg; prevLen = len; cum += len; } 
Func<double, bool> inZ = a => { foreach (var z in zones) if (a >= z[0] && a <= z[1]) return true; return false; }; 
double acc = 0, seg = 0;
 // acc is the distance into the current segment of the next light. Subtracting len carries the
 // remainder into the next segment, keeping the spacing even across vertices. The step is
 // FTG_CURVE_M inside a zone and FTG_STRAIGHT_M elsewhere, and skipped points still advance it. A
 // bidirectional light is one placement, otherwise two opposite ones, but each counts as two
 // lights.
 for (int i = 0; i + 1 < pts.Count && lights < cap; i++) { double sx = M_PER_DEG_LAT * Math.Cos(pts[i][0] * Math.PI / 180.0), dx = (pts[i + 1][1] - pts[i][1]) * sx, dy = (pts[i + 1][0] - pts[i][0]) * M_PER_DEG_LAT; double len = Math.Sqrt(dx * dx + dy * dy); if (len < 1e-6) continue; double th = ((Math.Atan2(dx, dy) * 180.0 / Math.PI) + 360.0) % 360.0; while (acc <= len && lights < cap) { double f = acc / len; double llat = pts[i][0] + (pts[i + 1][0] - pts[i][0]) * f, llon = pts[i][1] + (pts[i + 1][1] - pts[i][1]) * f; if (skip == null || !skip(llat, llon)) { if (bidi) _placements.Add(new Placement { Id = id, Link = id, IsFtg = true, IsUni = true, IsBidi = true, Lat = llat, Lon = llon, Hdg = th }); else { _placements.Add(new Placement { Id = id, Link = id, IsFtg = true, IsUni = true, Lat = llat, Lon = llon, Hdg = th }); _placements.Add(new Placement { Id = id, Link = id, IsFtg = true, IsUni = true, Lat = llat, Lon = llon, Hdg = (th + 180.0) % 360.0 }); } lights += 2; } acc += inZ(seg + acc) ? FTG_CURVE_M : FTG_STRAIGHT_M; } acc -= len; seg += len; } }
 
/// <summary>
/// Re-lays the draft when its sequence changes or the aircraft has moved more than 250 (Haversine)
/// from where it was last laid. Draft data and position are read under their own locks.
/// </summary>
private void ApplyFtgDraft() { double aLat, aLon; List<double[]> dr; int seq; bool haveP; lock (_srvLock) { dr = _ftgDraftSegs; seq = _ftgDraftSeq; } lock (_posLock) { aLat = _lat; aLon = _lon; haveP = _havePos; } bool move = haveP && seq > 0 && Haversine(aLat, aLon, _ftgDraftAtLat, _ftgDraftAtLon) > 250.0; if (seq == _ftgDraftAppliedSeq && !move) return; 
_ftgDraftAppliedSeq = seq; _ftgDraftAtLat = aLat; _ftgDraftAtLon = aLon; 
// Old draft lights are always removed first; a sequence of 0 or less means the draft was cleared.
for (int i = _placements.Count - 1; i >= 0; i--) { var k = _placements[i]; if (k.Id == "ftgd") { QueueRemove(k); _placements.RemoveAt(i); } } if (seq <= 0 || dr == null || dr.Count == 0 || !haveP) { if (seq <= 0) LogDbg("ftgd: draft cleared"); return; } 
// Only edges whose midpoint lies within 1500 of the aircraft are laid, capped at 1800 lights and
// with no end-of-route skip.
var near = dr.Where(s => Haversine(aLat, aLon, (s[0] + s[2]) / 2.0, (s[1] + s[3]) / 2.0) <= 1500.0).ToList(); int lights = 0; 
int used = LayGreensWalk(near, "ftgd", 1800, ref lights);
 LogDbg(string.Format("ftgd: draft #{0} -> {1}/{2} edges near the aircraft, {3} green lights", seq, used, dr.Count, lights) + (lights >= 1800 ? " (CAPPED)" : "")); }
 

/// <summary>
/// Builds a key from B or U for bidirectional, latitude and longitude in millionths of a degree,
/// and heading rounded to whole degrees. Example: a unidirectional light at 51.4700004, -0.4543
/// with heading 89.6 gives U51470000,-454300,90.
/// </summary>
private static string PbKey(Placement pl) { return (pl.IsBidi ? "B" : "U") + ((long)Math.Round(pl.Lat * 1e6)) + "," + ((long)Math.Round(pl.Lon * 1e6)) + "," + ((int)Math.Round(pl.Hdg)); }
 /// <summary>
 /// True when any dead title starts with one of the two bidirectional prefixes, compared ordinally.
 /// </summary>
 private bool BidiDead => _deadTitles.Keys.Any(t => t.StartsWith("DalvaNo GreenB", StringComparison.Ordinal) || t.StartsWith("DalvaNo AmberB", StringComparison.Ordinal));
 } }
