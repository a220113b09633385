using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.FlightSimulator.SimConnect;
using Newtonsoft.Json.Linq;
using Xunit;

namespace DalvaNo.Tests
{
    // The client against the stand-in sim and server, as the main window
    // drives it.
    public class SimJobsTests
    {
        // EGLL: stop bars A1 (west-east, 10 m, lit) and B1 (unlit), IHP-only H1, THL, REL, and two lead-on lines:
        // L1 switched (lit, capped at 2 lights by the plan), L2 static for its first light, unlit.
        const string Near = @"{""icao"":""EGLL"",""controllers"":[""EGLL_TWR""],
 ""holds"":[{""id"":""A1"",""name"":""A1"",""face"":0,""nodes"":[{""lat"":51.47,""lon"":-0.45},{""lat"":51.47,""lon"":-0.44985}]},
            {""id"":""B1"",""name"":""B1"",""nodes"":[{""lat"":51.4705,""lon"":-0.45},{""lat"":51.4705,""lon"":-0.44985}]},
            {""id"":""H1"",""name"":""H1"",""type"":""ihp"",""nodes"":[{""lat"":51.468,""lon"":-0.46},{""lat"":51.468,""lon"":-0.44}]}],
 ""status"":{""A1"":true,""B1"":false,""THL-09L"":true,""REL-1"":true,""L1"":true,""L2"":false},
 ""ihp"":{""H1"":true},
 ""thl"":[{""id"":""THL-09L"",""thr"":{""lat"":51.4775,""lon"":-0.485},""hdg"":90}],
 ""rel"":[{""id"":""REL-1"",""rwy"":""09L"",""face"":0,""lights"":[[51.4660,-0.4600],[51.4661,-0.4600]]}],
 ""leadOn"":[{""id"":""L1"",""bar"":""A1"",""lights"":[[51.4699,-0.4500],[51.4698,-0.4500],[51.4697,-0.4500]]},
             {""id"":""L2"",""bar"":""A1"",""lights"":[[51.4699,-0.4480],[51.4698,-0.4480],[51.4697,-0.4480]]}],
 ""leadPlan"":[{""id"":""L1"",""mode"":""sw"",""maxN"":2},{""id"":""L2"",""mode"":""st"",""staticN"":1}]}";

        // Live objects in the sim whose title starts with stem, optionally near a point (30 m).
        static List<SimConnect.SimObject> Live(SimHarness h, string stem, double lat = double.NaN, double lon = double.NaN)
        {
            return h.Sim.Objects.Values.Where(o => o.Title.StartsWith("DalvaNo " + stem, StringComparison.Ordinal)
                && (double.IsNaN(lat) || Math.Abs(o.Init.Latitude - lat) < 0.0003 && Math.Abs(o.Init.Longitude - lon) < 0.0004)).ToList();
        }

        // A client on the ground at EGLL with VATSIM connected and the field laid from reply.
        static SimHarness Field(string reply)
        {
            TestEnv.Server.ClearRequests();
            SimHarness.Serve(reply);
            SimHarness h = new SimHarness();
            try
            {
                h.Vatsim();
                h.Aircraft();
                h.Until(() => Live(h, "Glow", 51.47, -0.45).Count > 0, "stop bar A1 lit");
                return h;
            }
            catch { h.Dispose(); throw; }
        }

        static string With(string reply, string key, string json)
        {
            JObject o = JObject.Parse(reply);
            o[key] = JToken.Parse(json);
            return o.ToString();
        }

        // The client opens the sim by itself, follows the user aircraft, drops the link
        // when the sim quits, opens nothing while the sim process is gone, and reconnects once it
        // is back.
        [Fact]
        public void ConnectsFollowsAircraftAndReconnectsAfterQuit()
        {
            using (SimHarness h = new SimHarness())
            {
                Assert.True(h.Client.IsMsfs2024);
                h.Aircraft(51.4712, -0.4601);
                Assert.True(h.Client.AircraftPos(out double lat, out double lon));
                Assert.Equal(51.4712, lat, 6);
                Assert.Equal(-0.4601, lon, 6);

                bool simUp = false;
                SimHarness.SetField(h.Client, "_simProcHook", (Func<bool>)(() => simUp));
                h.Sim.QueueQuit();
                h.Until(() => !h.Client.Connected, "quit -> disconnected");
                Assert.True(h.Client.MsfsQuit);
                Assert.True(h.Sim.Disposed);
                Assert.False(h.Client.AircraftPos(out _, out _));
                SimConnect gone = h.Sim;
                h.Until(() => SimHarness.GetField<int>(h.Client, "_simProcSaid") == 0, "client sees the sim process gone");
                h.PumpUntil(() => false, 2200);   // an open would follow within the next retry gap
                Assert.Same(gone, SimConnect.Last);

                simUp = true;
                h.Connect();
                Assert.False(h.Client.MsfsQuit);
                h.Aircraft(51.48, -0.44);
                Assert.True(h.Client.AircraftPos(out lat, out _));
                Assert.Equal(51.48, lat, 6);
            }
        }

        // The sim's facility records for the airport the server names become the taxi-network
        // snapshot; a new airport starts from empty lists.
        [Fact]
        public void FacilityRecordsBecomeTaxiNetSnapshot()
        {
            SimHarness.Serve(@"{""icao"":""EGLL""}");
            using (SimHarness h = new SimHarness())
            {
                h.Aircraft();
                h.Until(() => h.Sim.FacilityRequests.Any(r => r.Icao == "EGLL"), "facility request for EGLL");
                Assert.Contains("OPEN TAXI_PATH", h.Sim.FacilityDefinition);
                SimConnect sim = h.Sim;
                sim.QueueFacility(SIMCONNECT_FACILITY_DATA_TYPE.AIRPORT, new FacAirport { icao = "EGLL", region = "EG", lat = 51.47, lon = -0.45, alt = 25, name = "Heathrow" });
                uint rwy = sim.QueueFacility(SIMCONNECT_FACILITY_DATA_TYPE.RUNWAY, new FacRunway24
                {
                    Common = new FacRunway { lat = 51.4775, lon = -0.4614, heading = 90, length = 3900, width = 50, primaryNumber = 9, primaryDesignator = 1, secondaryNumber = 27, secondaryDesignator = 2 },
                    edgeLights = 1, secondaryClosed = 1
                });
                sim.QueueFacility(SIMCONNECT_FACILITY_DATA_TYPE.PAVEMENT, new FacPavement { length = 60, width = 50, enable = 1 }, rwy);
                sim.QueueFacility(SIMCONNECT_FACILITY_DATA_TYPE.TAXI_POINT, new FacTaxiPoint { biasX = 0, biasZ = 0 });
                sim.QueueFacility(SIMCONNECT_FACILITY_DATA_TYPE.TAXI_POINT, new FacTaxiPoint { biasX = 100, biasZ = 0 });
                sim.QueueFacility(SIMCONNECT_FACILITY_DATA_TYPE.TAXI_PATH, new FacTaxiPath { type = 1, start = 0, end = 1, width = 23, nameIndex = 0 });
                sim.QueueFacility(SIMCONNECT_FACILITY_DATA_TYPE.TAXI_NAME, new FacTaxiName { name = "A " });
                uint park = sim.QueueFacility(SIMCONNECT_FACILITY_DATA_TYPE.TAXI_PARKING, new FacTaxiParking { number = 5, biasX = 0, biasZ = 50 });
                sim.QueueFacility(SIMCONNECT_FACILITY_DATA_TYPE.TAXI_PARKING_AIRLINE, new FacAirline { name = "BAW " }, park);
                sim.QueueFacilityEnd();
                h.Until(() => Snap(h) != null, "taxi-network snapshot");

                JObject j = JObject.Parse(Snap(h).Json);
                Assert.Equal("EGLL", (string)j["icao"]);
                Assert.Equal(2024, (int)j["sim"]);
                Assert.Equal("Heathrow", (string)j["airport"]["name"]);
                JToken rw = Assert.Single(j["runways"]);
                Assert.Equal("09L/27R", (string)rw["name"]);
                Assert.Equal(new[] { 0, 1 }, rw["closed"].Select(x => (int)x));
                Assert.Equal(60, (double)rw["ends"][0]["threshold"]["length"]);
                JToken path = Assert.Single(j["paths"]);
                Assert.Equal("A", (string)path["name"]);
                Assert.Equal(1, (int)path["end"]);
                // Point positions are the biases from the airport reference: 100 m east.
                Assert.Equal(-0.45, (double)j["points"][0]["pos"][1], 6);
                Assert.InRange((double)j["points"][1]["pos"][1] + 0.45, 0.00143, 0.00146);
                JToken pk = Assert.Single(j["parkings"]);
                Assert.Equal(new[] { "BAW" }, pk["airlines"].Select(x => (string)x));

                // Another airport 30 km away: a fresh request, and only its own records.
                TestEnv.Server.Set("GET", "/api/nearest", @"{""icao"":""EGKK""}");
                h.Aircraft(51.15, -0.19);
                h.Until(() => sim.FacilityRequests.Any(r => r.Icao == "EGKK"), "facility request for EGKK");
                Assert.Null(Snap(h));
                sim.QueueFacility(SIMCONNECT_FACILITY_DATA_TYPE.AIRPORT, new FacAirport { icao = "EGKK", lat = 51.15, lon = -0.19 });
                sim.QueueFacility(SIMCONNECT_FACILITY_DATA_TYPE.TAXI_PATH, new FacTaxiPath { start = 0, end = 0, nameIndex = -1 });
                sim.QueueFacilityEnd();
                h.Until(() => Snap(h) != null, "EGKK snapshot");
                j = JObject.Parse(Snap(h).Json);
                Assert.Equal("EGKK", (string)j["icao"]);
                Assert.Empty(j["runways"]);
                Assert.Empty(j["parkings"]);
                Assert.Single(j["paths"]);
            }
        }

        // The snapshot the upload sends (no public path reads it outside an editor session).
        static FacSnap Snap(SimHarness h) { return SimHarness.GetField<FacSnap>(h.Client, "_facSnap"); }

        // The server's live state becomes objects in the sim with the right titles and
        // places; lead lights follow the lead plan; a bar switched off loses its glow.
        [Fact]
        public void ServerStateBecomesSimObjects()
        {
            using (SimHarness h = Field(Near))
            {
                h.Until(() => Live(h, "Green").Count == 3 && Live(h, "RelGlow").Count > 0 && Live(h, "Ihp").Count > 0
                    && Live(h, "THL").Count > 0, "THL, REL, IHP and lead lights");

                // A1: one body and one glow per light along its line, facing face + 180.
                List<SimConnect.SimObject> a1 = Live(h, "StopBar", 51.47, -0.449925), a1g = Live(h, "Glow", 51.47, -0.449925);
                Assert.True(a1.Count >= 2);
                Assert.Equal(a1.Count, a1g.Count);
                Assert.All(a1.Concat(a1g), o =>
                {
                    Assert.Equal(51.47, o.Init.Latitude, 6);
                    Assert.InRange(o.Init.Longitude, -0.45000001, -0.44984999);
                    Assert.Equal(180, o.Init.Heading, 3);
                });
                // B1 is unlit: body only.
                Assert.NotEmpty(Live(h, "StopBar", 51.4705, -0.449925));
                Assert.Empty(Live(h, "Glow", 51.4705, -0.449925));
                // IHP-only H1 lit amber by the server's ihp state.
                Assert.NotEmpty(Live(h, "Ihp", 51.468, -0.45));
                // Lead plan: L1 capped at its first two lights, L2 static for its first light.
                Assert.Equal(new[] { 51.4698, 51.4699 }, Live(h, "Green", 51.4698, -0.45).Select(o => Math.Round(o.Init.Latitude, 4)).OrderBy(x => x));
                // Lead lights face their line's face (0 here).
                Assert.All(Live(h, "Green"), o => Assert.Equal(0, o.Init.Heading, 3));
                Assert.Equal(51.4699, Assert.Single(Live(h, "Green", 51.4698, -0.448)).Init.Latitude, 6);

                // A THL heading sent as null is taken as 0 and does not stop the rest of the update.
                TestEnv.Server.Set("GET", "/api/nearest", With(With(Near, "status", @"{""A1"":false,""THL-09L"":true,""REL-1"":true,""L1"":true}"),
                    "thl", @"[{""id"":""THL-09L"",""thr"":{""lat"":51.4775,""lon"":-0.485},""hdg"":null}]"));
                h.Until(() => Live(h, "Glow", 51.47, -0.449925).Count == 0, "A1 glow removed");
                Assert.Equal(a1.Count, Live(h, "StopBar", 51.47, -0.449925).Count);
                Assert.NotEmpty(Live(h, "RelGlow"));
            }
        }

        // The status list rows and their lit state; a manual toggle, test all and all off
        // drive the glows; an IHP bar is never toggled by hand.
        [Fact]
        public void BarListToggleTestAllAllOff()
        {
            using (SimHarness h = Field(Near))
            {
                Dictionary<string, BarState> rows = h.Client.SnapshotBars().ToDictionary(r => r.Id);
                Assert.True(rows["A1"].ServerLit);
                Assert.False(rows["B1"].ServerLit);
                Assert.Equal("STOP", rows["A1"].Kind);
                Assert.Equal("IHP", rows["H1"].Kind);
                Assert.True(rows["H1"].AmberLit);
                Assert.True(rows["THL 09L"].IsThl && rows["THL 09L"].ServerLit);
                Assert.True(rows["REL-1"].IsRel);

                h.Client.ToggleBar("B1");
                Assert.True(h.Client.SnapshotBars().Single(r => r.Id == "B1").ManualOn);
                h.Until(() => Live(h, "Glow", 51.4705, -0.449925).Count > 0, "B1 lit by hand");
                h.Client.ToggleBar("B1");
                h.Until(() => Live(h, "Glow", 51.4705, -0.449925).Count == 0, "B1 off by hand");

                h.Client.ToggleBar("H1");
                Assert.False(h.Client.SnapshotBars().Single(r => r.Id == "H1").ManualOn);

                h.Client.ToggleBar("B1");
                h.Client.SetTestAll(true);
                h.Until(() => Live(h, "Glow", 51.4705, -0.449925).Count > 0 && Live(h, "Green", 51.4698, -0.448).Count == 3,
                    "test all lights B1 and every lead light the plan allows");
                h.Client.AllOff();
                Assert.False(h.Client.TestAll);
                Assert.DoesNotContain(h.Client.SnapshotBars(), r => r.ManualOn);
                h.Until(() => Live(h, "Glow", 51.4705, -0.449925).Count == 0, "all off: B1 dark");
                Assert.NotEmpty(Live(h, "Glow", 51.47, -0.449925));
            }
        }

        // Climbing above 1000 ft AGL takes the server-switched lights out (bar, THL, REL
        // and IHP glows, switched lead lights).
        [Fact]
        public void LightsOutWhenAirborne()
        {
            using (SimHarness h = Field(Near))
            {
                h.Until(() => Live(h, "Green", 51.4698, -0.45).Count == 2 && Live(h, "RelGlow").Count > 0, "lead and REL lit");
                h.Aircraft(aglFt: 1100, gs: 80, onGround: false);
                h.Until(() => Live(h, "Glow").Count == 0 && Live(h, "RelGlow").Count == 0 && Live(h, "Ihp").Count == 0
                    && Live(h, "Green", 51.4698, -0.45).Count == 0, "lights out aloft");
                Assert.True(h.Client.Airborne);
            }
        }

        // A server that stops answering takes the lights out after the loss time; its
        // first answer after that brings them back.
        [Fact]
        public void LightsOutWhenServerLostAndBackWhenItAnswers()
        {
            using (SimHarness h = Field(Near))
            {
                TestEnv.Server.Set("GET", "/api/nearest", "", status: 503);
                TestEnv.Server.Set("GET", "/api/ping", "", status: 503);
                // The last answer is made 17 s old instead of waiting out the 16 s loss time.
                h.PumpUntil(() => false, 200);
                SimHarness.SetField(h.Client, "_lastOkMs", Environment.TickCount - 17000);
                h.Until(() => Live(h, "Glow").Count == 0 && Live(h, "StopBar").Count == 0, "lights out, server lost");
                Assert.False(h.Client.ServerLive);

                SimHarness.Serve(Near);
                h.Until(() => Live(h, "Glow", 51.47, -0.449925).Count > 0, "lights back with the server");
            }
        }
    }
}
