using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using DalvaNo.Stubs;
using Microsoft.FlightSimulator.SimConnect;
using Newtonsoft.Json.Linq;
using Xunit;

namespace DalvaNo.Tests
{
    // Follow-the-greens, contribution mode, taxi-network mapping and
    // brightness, each driven through SimClient with the stand-in sim and server.
    public class FtgEditorTests : IDisposable
    {
        static StubServer Srv { get { return TestEnv.Server; } }
        const double MLAT = 111320.0;
        static readonly double MLON = MLAT * Math.Cos(SimHarness.LAT * Math.PI / 180.0);

        public FtgEditorTests() { Srv.ClearRequests(); }

        // Routes these tests set that could disturb another test's client.
        public void Dispose()
        {
            foreach (string p in new[] { "/api/ftg/EGLL", "/api/ftg/EGLL/net", "/api/msfs/autocal" }) Srv.Remove("GET", p);
            Srv.Remove("POST", "/api/ftg/EGLL/respond");
        }

        // A point east/north of the harness position, in metres.
        static double[] P(double eastM, double northM)
        {
            return new[] { SimHarness.LAT + northM / MLAT, SimHarness.LON + eastM / MLON };
        }
        static double East(SimConnect.SimObject o) { return (o.Init.Longitude - SimHarness.LON) * MLON; }
        static double North(SimConnect.SimObject o) { return (o.Init.Latitude - SimHarness.LAT) * MLAT; }
        static string J(double[] p) { return string.Format(CultureInfo.InvariantCulture, "[{0:F7},{1:F7}]", p[0], p[1]); }
        static string Path(params double[][] pts) { return "[" + string.Join(",", pts.Select(J)) + "]"; }

        static List<SimConnect.SimObject> Live(SimHarness h, string titlePrefix)
        {
            return h.Sim.Objects.Values.Where(o => o.Title.StartsWith(titlePrefix, StringComparison.Ordinal)).ToList();
        }

        // Connected, on the ground at EGLL as BAW1, the server naming EGLL: Pump has taken the airport.
        static SimHarness Start(string nearest = "{\"icao\":\"EGLL\"}")
        {
            SimHarness.Serve(nearest);
            SimHarness h = new SimHarness();
            h.Client.HideOthersFtg = true; h.Client.FtgAutoAccept = false;
            h.Vatsim("BAW1");
            h.Aircraft();
            h.Until(() => h.Client.Airport == "EGLL", "airport from the server");
            return h;
        }

        // Published network for the route 0 -> 130 m east: four segments on the line, a 60 m
        // crossing spur north at 50 m and a far segment 300-400 m; none of the last two may light.
        static readonly string NET = "{\"source\":\"publisher\",\"graph\":{\"nodes\":{"
            + "\"1\":" + J(P(0, 0)) + ",\"2\":" + J(P(50, 0)) + ",\"3\":" + J(P(100, 0)) + ",\"4\":" + J(P(150, 0)) + ",\"5\":" + J(P(200, 0))
            + ",\"S\":" + J(P(50, 60)) + ",\"F1\":" + J(P(300, 0)) + ",\"F2\":" + J(P(400, 0)) + "},\"edges\":["
            + "{\"n1\":\"1\",\"n2\":\"2\"},{\"n1\":\"2\",\"n2\":\"3\"},{\"n1\":\"3\",\"n2\":\"4\"},{\"n1\":\"4\",\"n2\":\"5\"},"
            + "{\"n1\":\"2\",\"n2\":\"S\"},{\"n1\":\"F1\",\"n2\":\"F2\"}]}}";
        static readonly string ROUTES = "{\"BAW1\":" + Path(P(0, 0), P(130, 0)) + ",\"DLH2\":" + Path(P(0, -40), P(130, -40)) + "}";

        // ATC's request -> prompt -> accept posted; then the cleared route -> greens on it only.
        [Fact]
        public void FollowTheGreens_RequestAcceptedThenGreensAlongOwnRoute()
        {
            Srv.Set("GET", "/api/ftg/EGLL/net", NET);
            Srv.Set("GET", "/api/ftg/EGLL", "{\"requests\":[\"BAW1\"],\"reqBy\":{\"BAW1\":\"EGLL_GND\"}}");
            Srv.Set("POST", "/api/ftg/EGLL/respond", "{}");
            using (SimHarness h = Start())
            {
                string prompt = null;
                h.Client.FtgPrompt += (icao, by) => prompt = icao + "/" + by;
                h.Until(() => prompt != null, "FTG prompt");
                Assert.Equal("EGLL/EGLL_GND", prompt);

                h.Client.FtgRespond("EGLL", true);
                Assert.True(Srv.WaitFor(r => r.Method == "POST" && r.Path == "/api/ftg/EGLL/respond"));
                JObject ans = JObject.Parse(Srv.Requests.First(r => r.Path == "/api/ftg/EGLL/respond").Body);
                Assert.Equal("BAW1", (string)ans["callsign"]);
                Assert.True((bool)ans["accept"]);

                bool? session = null;
                h.Client.FtgSession += (icao, on) => session = on;
                Srv.Set("GET", "/api/ftg/EGLL", "{\"active\":[\"BAW1\"],\"paths\":" + ROUTES + "}");
                h.Until(() => Live(h, "DalvaNo Green").Count >= 30, "greens along the route");
                h.PumpUntil(() => false, 600);
                Assert.True(session);
                List<SimConnect.SimObject> g = Live(h, "DalvaNo Green");
                // On BAW1's line from its start to its end: not on the spur, past the end or on DLH2's route.
                Assert.All(g, o => Assert.InRange(North(o), -1.0, 1.0));
                Assert.All(g, o => Assert.InRange(East(o), -1.0, 131.0));
                Assert.True(g.Min(East) < 5 && g.Max(East) > 115, "greens cover the route");
            }
        }

        // Others' routes are shown when HideOthersFtg is off, hidden again by the server's
        // own-route rule (ownOnly) during an active session.
        [Fact]
        public void FollowTheGreens_OthersRoutesFollowToggleAndOwnOnlyRule()
        {
            Srv.Set("GET", "/api/ftg/EGLL", "{\"active\":[\"BAW1\"],\"paths\":" + ROUTES + "}");
            using (SimHarness h = Start())
            {
                h.Client.HideOthersFtg = false;
                h.Until(() => Live(h, "DalvaNo Green").Any(o => North(o) < -35), "DLH2's greens with others shown");
                Assert.Contains(Live(h, "DalvaNo Green"), o => Math.Abs(North(o)) < 1);

                Srv.Set("GET", "/api/ftg/EGLL", "{\"active\":[\"BAW1\"],\"ownOnly\":true,\"paths\":" + ROUTES + "}");
                h.Until(() => !Live(h, "DalvaNo Green").Any(o => North(o) < -35), "ownOnly hides DLH2's greens");
                Assert.Contains(Live(h, "DalvaNo Green"), o => Math.Abs(North(o)) < 1);
            }
        }

        // Hold bars: a route ends at its hold bar while that bar is lit; when one route's bar
        // goes dark as another route's bar lights, the greens run on past the dark bar.
        [Fact]
        public void FollowTheGreens_RouteEndsAtItsLitHoldBar()
        {
            // A1 crosses BAW1's route 60 m east, B1 DLH2's route 90 m east; A1 lit or B1 lit.
            JObject Node(double east, double north) { double[] p = P(east, north); return new JObject { ["lat"] = p[0], ["lon"] = p[1] }; }
            JObject Bar(string id, double east, double north) { return new JObject { ["id"] = id, ["nodes"] = new JArray(Node(east, north - 10), Node(east, north + 10)) }; }
            string Near(bool a1) { return new JObject { ["icao"] = "EGLL", ["holds"] = new JArray(Bar("A1", 60, 0), Bar("B1", 90, -40)), ["status"] = new JObject { ["A1"] = a1, ["B1"] = !a1 } }.ToString(); }
            Srv.Set("GET", "/api/ftg/EGLL", "{\"active\":[\"BAW1\"],\"paths\":" + ROUTES
                + ",\"windows\":{\"BAW1\":[0,200],\"DLH2\":[0,200]},\"holdBars\":{\"BAW1\":\"A1\",\"DLH2\":\"B1\"}}");
            using (SimHarness h = Start(Near(true)))
            {
                h.Until(() => Live(h, "DalvaNo Green").Count > 0, "greens up to A1");
                h.PumpUntil(() => false, 600);
                Assert.InRange(Live(h, "DalvaNo Green").Max(East), 50.0, 62.0);

                Srv.Set("GET", "/api/nearest", Near(false));
                h.Until(() => Live(h, "DalvaNo Green").Max(East) > 115, "greens past the dark A1");
            }
        }

        // Respond errors: a 4xx verdict is final (one POST); a 5xx is sent again.
        [Fact]
        public void FtgRespond_VerdictFinal_ServerErrorRetried()
        {
            using (SimHarness h = new SimHarness(connect: false))
            {
                Func<int> posts = () => Srv.Requests.Count(r => r.Method == "POST" && r.Path == "/api/ftg/EGLL/respond");
                h.Vatsim("baw1 ");
                Srv.Set("POST", "/api/ftg/EGLL/respond", "{}", status: 409);
                h.Client.FtgRespond("EGLL", true);
                Assert.True(Srv.WaitFor(r => r.Path == "/api/ftg/EGLL/respond"));
                Thread.Sleep(2600);
                Assert.Equal(1, posts());
                Assert.Equal("BAW1", (string)JObject.Parse(Srv.Requests.Last(r => r.Path == "/api/ftg/EGLL/respond").Body)["callsign"]);

                Srv.ClearRequests();
                Srv.Set("POST", "/api/ftg/EGLL/respond", "{}", status: 503);
                h.Client.FtgRespond("EGLL", false);
                Assert.True(Srv.WaitFor(r => r.Path == "/api/ftg/EGLL/respond"));
                Srv.Set("POST", "/api/ftg/EGLL/respond", "{}");
                Assert.True(Srv.WaitFor(r => r.Path == "/api/ftg/EGLL/respond" && r.Status == 200, 6000), "retried after 5xx");
                Assert.False((bool)JObject.Parse(Srv.Requests.Last(r => r.Path == "/api/ftg/EGLL/respond").Body)["accept"]);
            }
        }

        // Editor URL with a pair code; the draft -> node markers; a nudge -> plugin-holds POST.
        [Fact]
        public void Contribution_DraftBecomesMarkers_NudgePushesMovedNode()
        {
            using (SimHarness h = Start())
            {
                string url = h.Client.EnterContribMode(null, "TestPub");
                Assert.NotNull(url);
                string code = System.Text.RegularExpressions.Regex.Match(url, "[?&]pair=([0-9a-f]{32})").Groups[1].Value;
                Assert.NotEqual("", code);
                Assert.Contains("creator=TestPub", url);
                double[] n0 = P(0, 0), n1 = P(15, 0);
                Srv.Set("GET", "/api/plugin/draft/" + code, "{\"paired\":true,\"icao\":\"EGLL\",\"holds\":[{\"id\":\"A1\",\"face\":0,\"nodes\":["
                    + string.Format(CultureInfo.InvariantCulture, "{{\"lat\":{0:F7},\"lon\":{1:F7}}},{{\"lat\":{2:F7},\"lon\":{3:F7}}}", n0[0], n0[1], n1[0], n1[1])
                    + "]}],\"status\":{\"A1\":true}}");
                Srv.SetPrefix("POST", "/api/plugin/draft/", "{}");
                try
                {
                    h.Until(() => Live(h, "DalvaNo Node").Count >= 2, "node markers from the draft");
                    List<SimConnect.SimObject> nodes = Live(h, "DalvaNo Node");
                    Assert.Contains(nodes, o => Math.Abs(East(o)) < 0.5 && Math.Abs(North(o)) < 0.5);
                    Assert.Contains(nodes, o => Math.Abs(East(o) - 15) < 0.5 && Math.Abs(North(o)) < 0.5);

                    h.Client.SelectBarForEdit("A1");
                    h.Client.NudgeSel(3, 0);   // 3 m along a face of 0 = east
                    h.Until(() => Srv.Requests.Any(r => r.Method == "POST" && r.Path == "/api/plugin/draft/" + code + "/plugin-holds"), "nudge pushed");
                    JObject body = JObject.Parse(Srv.Requests.Last(r => r.Path.EndsWith("/plugin-holds")).Body);
                    JToken moved = body["holds"][0]["nodes"][0];
                    Assert.Equal(3.0, ((double)moved["lon"] - SimHarness.LON) * MLON, 1);
                    Assert.Equal(SimHarness.LAT, (double)moved["lat"], 6);
                }
                finally { Srv.Remove("GET", "/api/plugin/draft/" + code); Srv.Remove("POST", "/api/plugin/draft/", true); }
            }
        }

        // A taxi-map session pairs its cursor, the recorded trace reaches /api/ftg/trace and
        // the sim's facility layout reaches /api/msfs/facility.
        [Fact]
        public void TaxiMapping_TraceAndFacilityReachServer()
        {
            Srv.Set("GET", "/api/ftg/EGLL", "{}");
            Srv.Set("POST", "/api/ftg/trace", "{}");
            Srv.Set("POST", "/api/ftg/cursor", "{}");
            Srv.Set("POST", "/api/msfs/facility", "{}");
            using (SimHarness h = Start())
            {
                try
                {
                    string url = h.Client.TaxiEditorUrl(null);
                    string code = System.Text.RegularExpressions.Regex.Match(url, "[?&]cursor=([A-Z0-9]{6})").Groups[1].Value;
                    Assert.NotEqual("", code);
                    Srv.Set("GET", "/api/ftg/EGLL", "{\"cursorWanted\":[\"" + code.ToLowerInvariant() + "\"]}");
                    h.Until(() => h.Client.CursorPaired, "cursor paired");

                    // The sim delivers the airport and one taxi path: the layout is uploaded under the cursor code.
                    h.Sim.QueueFacility(SIMCONNECT_FACILITY_DATA_TYPE.AIRPORT, new FacAirport { icao = "EGLL", lat = SimHarness.LAT, lon = SimHarness.LON });
                    h.Sim.QueueFacility(SIMCONNECT_FACILITY_DATA_TYPE.TAXI_POINT, new FacTaxiPoint());
                    h.Sim.QueueFacility(SIMCONNECT_FACILITY_DATA_TYPE.TAXI_POINT, new FacTaxiPoint { biasX = 30 });
                    h.Sim.QueueFacility(SIMCONNECT_FACILITY_DATA_TYPE.TAXI_PATH, new FacTaxiPath { type = 1, start = 0, end = 1 });
                    h.Sim.QueueFacilityEnd();
                    h.Until(() => Srv.Requests.Any(r => r.Method == "POST" && r.Path == "/api/msfs/facility"), "facility upload");
                    StubRequest fac = Srv.Requests.First(r => r.Path == "/api/msfs/facility");
                    Assert.Equal(code, fac.QueryParam("code"));
                    Assert.Equal("EGLL", fac.QueryParam("icao"));
                    Assert.Equal("EGLL", (string)JObject.Parse(fac.Body)["icao"]);

                    h.Client.ToggleTrace();
                    h.Step();   // Pump subscribes the trace data
                    for (int i = 0; i <= 6; i++)
                    {
                        double[] p = P(i * 5, 0);
                        h.Sim.QueueSimObjectData((uint)REQ.Trace, new AcData { lat = p[0], lon = p[1], hdg = 90, gs = 5, onGround = 1, camState = 2 });
                    }
                    h.Step();
                    h.Client.ToggleTrace();   // cut: the 30 m segment is queued for upload
                    h.Until(() => Srv.Requests.Any(r => r.Method == "POST" && r.Path == "/api/ftg/trace"), "trace upload");
                    JObject tr = JObject.Parse(Srv.Requests.First(r => r.Path == "/api/ftg/trace").Body);
                    Assert.Equal(code, (string)tr["code"]);
                    Assert.Equal("BAW1", (string)tr["callsign"]);
                    Assert.Equal(7, ((JArray)tr["pts"]).Count);
                    Assert.Equal(30.0, ((double)tr["pts"][6][1] - SimHarness.LON) * MLON, 1);
                }
                finally
                {
                    foreach (string p in new[] { "/api/ftg/trace", "/api/ftg/cursor", "/api/msfs/facility" }) Srv.Remove("POST", p);
                }
            }
        }

        // Glow titles by time of day without auto, then by the sim's light sensor through
        // the server's calibration.
        [Fact]
        public void Brightness_TimeOfDayThenLightSensor()
        {
            Srv.Set("GET", "/api/msfs/autocal", "{\"curve\":[[0.10,0.0],[0.50,0.5],[0.90,1.0]],\"pbDark\":0.30}");
            string bar = "{\"icao\":\"EGLL\",\"holds\":[{\"id\":\"A1\",\"nodes\":[{\"lat\":51.47,\"lon\":-0.45},{\"lat\":51.47,\"lon\":-0.44985}]}],"
                + "\"status\":{\"A1\":true},\"controllers\":[\"EGLL_TWR\"]}";
            using (SimHarness h = Start(bar))
            {
                SimClient c = h.Client;
                c.AutoBrightOn = false; c.DayBright = 100; c.NightBright = 30; c.MinBright = 10; c.MaxBright = 100;
                c.LightSpillMask = SimClient.SPILL_DEFAULT;
                Func<string, bool> onlyGlow = t => Live(h, "DalvaNo Glow").Count > 0 && Live(h, "DalvaNo Glow").All(o => o.Title == t);
                h.Until(() => onlyGlow("DalvaNo Glow"), "day glow at 100");
                h.Aircraft(tod: 3);
                h.Until(() => onlyGlow("DalvaNo Glow 30"), "night glow at 30");

                c.AutoBrightOn = true;
                h.Until(() => c.AutoAvailable, "calibration fetched");
                Assert.Equal(30, c.EffBright);   // no light sample yet: time of day still decides
                h.Sim.QueueSimObjectData((uint)REQ.LightTest, new LightData { autoBright = 0.5, ambient = 0.5 });
                h.Until(() => onlyGlow("DalvaNo Glow 50"), "glow at the sensor's 50");
                // A change inside the settle time is held, then taken by a later Pump with no new sample.
                h.Sim.QueueSimObjectData((uint)REQ.LightTest, new LightData { autoBright = 0.9, ambient = 0.9 });
                h.Until(() => c.AutoBright == 0.9, "second sample in");
                Assert.Equal(50, c.EffBright);
                SimHarness.SetField(c, "_autoLastChangeMs", Environment.TickCount - 11000);
                h.Until(() => onlyGlow("DalvaNo Glow"), "held level taken once settled");
            }
        }
    }
}
