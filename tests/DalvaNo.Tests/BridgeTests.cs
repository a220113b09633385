/*
 * Checks that the vPilot bridge writes a JSON status file under the test app-data folder on
 * connect and disconnect. A stub broker stands in for vPilot, the bridge subscribes to its events
 * in Initialize, and the test raises them and reads the file after each.
 */
using System;
using System.IO;
using DalvaNo.VPilotBridge;
using RossCarlson.Vatsim.Vpilot.Plugins;
using RossCarlson.Vatsim.Vpilot.Plugins.Events;
using Xunit;

namespace DalvaNo.Tests
{
    public class BridgeTests
    {
        // Plays vPilot: the plugin subscribes here and the test raises the events.
        class Broker : IBroker
        {
            public event EventHandler<NetworkConnectedEventArgs> NetworkConnected;
            public event EventHandler NetworkDisconnected;
#pragma warning disable CS0067 // never raised here
            public event EventHandler SessionEnded;
#pragma warning restore CS0067
            /// <summary>
            /// Raises the event with no null check, so Initialize must subscribe first or this
            /// throws.
            /// </summary>
            public void Connect(string callsign) { NetworkConnected(this, new NetworkConnectedEventArgs(callsign)); }
            public void Disconnect() { NetworkDisconnected(this, EventArgs.Empty); }
        }

        [Fact]
        public void ConnectAndDisconnectWriteTheStatusFile()
        {
            string path = Path.Combine(TestEnv.AppData, "DalvaNo", "vpilot.json");
            Broker broker = new Broker();
            new Bridge().Initialize(broker);

            broker.Connect("DLH123");
            // The read follows at once, so the file must be written before Connect returns.
            string connected = File.ReadAllText(path);
            // Only the prefix is compared because the ts value changes from run to run.
            Assert.StartsWith("{\"connected\":true,\"callsign\":\"DLH123\",\"ts\":", connected);

            broker.Disconnect();
            string disconnected = File.ReadAllText(path);
            // On disconnect the callsign is written as an empty string, not dropped.
            Assert.StartsWith("{\"connected\":false,\"callsign\":\"\",\"ts\":", disconnected);
        }
    }
}
