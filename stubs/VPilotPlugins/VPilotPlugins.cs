// Stand-in for vPilot's plugin API (RossCarlson.Vatsim.Vpilot.Plugins.dll, shipped only with vPilot).
// It holds only the members the DalvaNo bridge uses, with vPilot's event shapes, so the bridge, its
// example and its tests build without vPilot installed. The host (vPilot, or the example/test) raises
// the events; nothing here acts on its own.
using System;
using RossCarlson.Vatsim.Vpilot.Plugins.Events;

namespace RossCarlson.Vatsim.Vpilot.Plugins {
    public interface IPlugin {
        string Name { get; }
        void Initialize(IBroker broker);
    }

    public interface IBroker {
        event EventHandler<NetworkConnectedEventArgs> NetworkConnected;
        event EventHandler NetworkDisconnected;
        event EventHandler SessionEnded;
    }
}

namespace RossCarlson.Vatsim.Vpilot.Plugins.Events {
    public class NetworkConnectedEventArgs : EventArgs {
        public NetworkConnectedEventArgs(string callsign) { Callsign = callsign; }
        public string Callsign { get; private set; }
    }
}
