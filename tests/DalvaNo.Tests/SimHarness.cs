using System;
using System.Diagnostics;
using System.Reflection;
using System.Threading;
using Microsoft.FlightSimulator.SimConnect;

namespace DalvaNo.Tests
{
    // One SimClient driven the way the main window drives it (Pump on a timer, ReceiveMessage on
    // WM_SIMCONNECT), with the simulator played by the SimConnect stand-in and the server by
    // TestEnv.Server. Dispose stops the client so its PollLoop leaves the shared server alone.
    sealed class SimHarness : IDisposable
    {
        public const double LAT = 51.47, LON = -0.45;   // EGLL, where the default replies sit

        public readonly SimClient Client;
        // The stand-in connection the client opened last (see Connect).
        public SimConnect Sim { get; private set; }

        // connect: wait for the client to open the stand-in sim and answer its open as MSFS 2024.
        public SimHarness(bool connect = true)
        {
            Client = new SimClient(IntPtr.Zero);
            // The process probe says the sim runs; the client opens the stand-in by itself.
            SetField(Client, "_simProcHook", (Func<bool>)(() => true));
            if (!connect) return;
            try { Connect(); }
            catch { Client.Stop(); throw; }
        }

        // Pumps until the client has opened a NEW stand-in connection, then sends the sim's open.
        public void Connect(uint major = 12)
        {
            SimConnect before = SimConnect.Last;
            Until(() => Client.Connected && SimConnect.Last != before && !SimConnect.Last.Disposed, "client connects");
            Sim = SimConnect.Last;
            Sim.QueueOpen(major);
            Until(() => Client.IsMsfs2024 != null, "sim open delivered");
        }

        // One user-aircraft reply (REQ.Ac). Defaults: parked at EGLL in a running flight
        // (camera 2), daylight, on the ground at 0 kt, so the ground latch opens.
        public void Aircraft(double lat = LAT, double lon = LON, double aglFt = 0, double gs = 0,
            bool onGround = true, double hdg = 90, double tod = 1, double camState = 2, double mslFt = 80)
        {
            AcData d = new AcData
            {
                lat = lat, lon = lon, aglFt = aglFt, mslFt = mslFt, hdg = hdg, tod = tod,
                camState = camState, gs = gs, onGround = onGround ? 1 : 0
            };
            Sim.QueueSimObjectData((uint)REQ.Ac, d);
            Step();
        }

        public void Vatsim(string callsign = "BAW1") { Client.SetVatsim(true, callsign); }

        // One timer tick: Pump, then deliver what the sim has queued.
        public void Step()
        {
            Client.Pump();
            Client.ReceiveMessage();
        }

        // Steps every 20 ms until cond holds; false after timeoutMs.
        public bool PumpUntil(Func<bool> cond, int timeoutMs = 10000)
        {
            Stopwatch sw = Stopwatch.StartNew();
            while (true)
            {
                Step();
                if (cond()) return true;
                if (sw.ElapsedMilliseconds > timeoutMs) return false;
                Thread.Sleep(20);
            }
        }

        // PumpUntil that fails the test with what it waited for (and the client's recent log).
        public void Until(Func<bool> cond, string what, int timeoutMs = 10000)
        {
            if (!PumpUntil(cond, timeoutMs))
                throw new Xunit.Sdk.XunitException("timed out waiting for: " + what + "\n" + LogTail());
        }

        // The client's last log lines, for failure messages.
        public string LogTail(int lines = 40)
        {
            int ver = -1;
            string all = Client.GetLogSince(ref ver, out bool whole, out int n);
            string[] l = all.Split('\n');
            return string.Join("\n", l, Math.Max(0, l.Length - lines), Math.Min(lines, l.Length));
        }

        // Typical server: ping ok, no published scenery match, no publishers, and this /api/nearest body.
        public static void Serve(string nearestJson)
        {
            TestEnv.Server.Set("GET", "/api/ping", "{}");
            TestEnv.Server.Set("GET", "/api/msfs/published", "{\"matched\":false}");
            TestEnv.Server.Set("GET", "/api/scenery/publishers", "{\"publishers\":[]}");
            TestEnv.Server.Set("GET", "/api/nearest", nearestJson);
        }

        // Private state the program keeps no public path to.
        public static T GetField<T>(object o, string name)
        {
            return (T)Find(o.GetType(), name).GetValue(o);
        }

        public static void SetField(object o, string name, object value)
        {
            Find(o.GetType(), name).SetValue(o, value);
        }

        static FieldInfo Find(Type t, string name)
        {
            return t.GetField(name, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public)
                ?? throw new MissingFieldException(t.Name, name);
        }

        public void Dispose() { Client.Stop(); }
    }
}
