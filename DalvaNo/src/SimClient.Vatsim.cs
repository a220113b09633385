using System.IO;
using Newtonsoft.Json.Linq;

namespace DalvaNo
{
    public partial class SimClient
    {
        // The vPilot bridge rewrites its file every 15 s. A killed or crashed vPilot never writes
        // "connected":false, so only the heartbeat tells; 45 s = three beats lets one or two late or
        // failed writes (the bridge swallows them and retries at the next beat) pass without dropping
        // the light gate, and still closes it within a minute of vPilot going away.
        const long VPILOT_STALE_MS = 45000;

        /// <summary>
        /// Reads the vPilot bridge's %AppData%\DalvaNo\vpilot.json
        /// ({"connected":bool,"callsign":"..","ts":unix-ms}). True with the callsign when it says
        /// connected and its heartbeat is fresh; false when the file is missing, says disconnected
        /// or is stale; null when it cannot be read right now (the bridge's write is not atomic, so
        /// a read can meet an empty or locked file): the caller keeps the last state.
        /// </summary>
        internal static bool? ReadVatsimStatus(string path, long nowMs, out string callsign)
        {
            callsign = "";
            if (!File.Exists(path)) return false;
            JObject o;
            try { o = JObject.Parse(File.ReadAllText(path)); }
            catch { return null; }
            if (!(bool)o["connected"] || nowMs - (long)o["ts"] > VPILOT_STALE_MS) return false;
            callsign = (string)o["callsign"] ?? "";
            return true;
        }
    }
}
