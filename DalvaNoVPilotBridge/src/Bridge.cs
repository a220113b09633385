using System;
using System.IO;
using System.Timers;
using RossCarlson.Vatsim.Vpilot.Plugins;
using RossCarlson.Vatsim.Vpilot.Plugins.Events;

namespace DalvaNo.VPilotBridge {
    public class Bridge : IPlugin {
        /// <summary>
        /// Set by the event handlers and read by Write under the lock, so each write reflects both
        /// values as they are at that moment.
        /// </summary>
        bool _connected;
        string _callsign = "";
        Timer _beat;
        readonly object _writeLock = new object();
        public string Name { get { return "DalvaNo Bridge"; } }
        static string StatusPath {
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                                      "DalvaNo", "vpilot.json"); }
        }
        public void Initialize(IBroker broker) {
            broker.NetworkConnected    += OnConnected;
            broker.NetworkDisconnected += OnDisconnected;
            // Ending a session is handled the same as a network disconnect: the callsign is
            // cleared and connected is written as false.
            broker.SessionEnded        += OnDisconnected;
            // Every 15 seconds the file is rewritten with a fresh ts even when nothing changed, so
            // ts keeps advancing while the plugin runs.
            _beat = new Timer(15000) { AutoReset = true };
            _beat.Elapsed += delegate { Write(); };
            _beat.Start();
            // Writing once at start creates the file with connected false before any network event
            // arrives.
            Write();
        }
        void OnConnected(object sender, NetworkConnectedEventArgs e) {
            _connected = true; _callsign = e.Callsign ?? ""; Write();
        }
        void OnDisconnected(object sender, EventArgs e) {
            _connected = false; _callsign = ""; Write();
        }
        void Write() {
            // One write at a time, each reading the state as it is then, so a heartbeat on the
            // timer's thread cannot land a stale state after a disconnect. Any write failure is
            // swallowed; the next heartbeat retries.
            lock (_writeLock) try {
                Directory.CreateDirectory(Path.GetDirectoryName(StatusPath));
                // Milliseconds since the Unix epoch, in UTC.
                long ts = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
                // Backslashes and double quotes are removed so the callsign cannot end the JSON
                // string early; for example AB"1 is written as AB1.
                string cs = (_callsign ?? "").Replace("\\", "").Replace("\"", "");
                File.WriteAllText(StatusPath,
                    "{\"connected\":" + (_connected ? "true" : "false") +
                    ",\"callsign\":\"" + cs + "\",\"ts\":" + ts + "}");
            } catch {}
        }
    }
}
