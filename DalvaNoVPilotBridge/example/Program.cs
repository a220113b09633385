// Plays vPilot's part for the bridge: loads the plugin, hands it a broker, raises connect and disconnect,
// and prints vpilot.json after each.
using System;
using System.IO;
using DalvaNo.VPilotBridge;
using RossCarlson.Vatsim.Vpilot.Plugins;
using RossCarlson.Vatsim.Vpilot.Plugins.Events;

/// <summary>
/// Implements IBroker with public Connect and Disconnect methods that raise its events directly, so
/// the handlers run on the caller's thread before the call returns.
/// </summary>
class Broker : IBroker {
    public event EventHandler<NetworkConnectedEventArgs> NetworkConnected;
    public event EventHandler NetworkDisconnected;
    public event EventHandler SessionEnded;
    public void Connect(string callsign) { NetworkConnected(this, new NetworkConnectedEventArgs(callsign)); }
    public void Disconnect() { NetworkDisconnected(this, EventArgs.Empty); }
}

static class Program {
    static void Main(string[] args) {
        string path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                                   "DalvaNo", "vpilot.json");
        Console.WriteLine("Status file: " + path);
        Broker broker = new Broker();
        IPlugin plugin = new Bridge();
        // The plugin gets the broker before any event is raised, so it can attach its handlers
        // before Connect.
        plugin.Initialize(broker);
        Console.WriteLine("Loaded " + plugin.Name + ": " + File.ReadAllText(path));
        // Uses the first command-line argument as the callsign, or DLH123 when none is given.
        broker.Connect(args.Length > 0 ? args[0] : "DLH123");
        Console.WriteLine("Connected:    " + File.ReadAllText(path));
        broker.Disconnect();
        Console.WriteLine("Disconnected: " + File.ReadAllText(path));
    }
}
