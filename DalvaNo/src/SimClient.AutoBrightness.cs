using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;

namespace DalvaNo
{
    public partial class SimClient
    {
        // Auto-brightness calibration from the server: {gcab, f} points sorted by gcab, where f
        // (0..1) places the level inside the user's range, 0 = MinBright and 1 = MaxBright (FTG:
        // FtgMinBright..FtgMaxBright). Null until the first good reply; replaced, never mutated.
        volatile double[][] _autoCal;

        /// <summary>Fetches the auto-brightness calibration, GET /api/msfs/autocal:
        /// {"curve":[[gcab,f],...],"pbDark":gcab}. Never throws, because PollLoop awaits it outside
        /// its try; a failed fetch keeps the last good calibration.</summary>
        private async Task FetchAutoCal()
        {
            try
            {
                var j = JObject.Parse(await Http.GetStringAsync(HOST + "/api/msfs/autocal"));
                var pts = new List<double[]>();
                if (j["curve"] is JArray ca)
                    foreach (var p in ca)
                        if (p is JArray pa && pa.Count >= 2)
                            pts.Add(new[] { (double)pa[0], Math.Max(0.0, Math.Min(1.0, (double)pa[1])) });
                if (pts.Count == 0) return;
                pts.Sort((a, b) => a[0].CompareTo(b[0]));
                // The put-back dark threshold comes as a gcab value and is kept in hundredths.
                if (j["pbDark"] != null && j["pbDark"].Type != JTokenType.Null) _pbDarkCenti = (int)Math.Round((double)j["pbDark"] * 100);
                _autoCal = pts.ToArray();
                if (!_autoCalOk) Log("auto brightness: calibration in (" + pts.Count + " points)");
                _autoCalOk = true;
            }
            catch (Exception e) { LogDbg("auto brightness: calibration fetch failed: " + e.Message); }
        }

        /// <summary>Maps the sim's light sample (gcab) through the calibration to the bar and FTG levels. A level
        /// changes at most once per GCAB_SETTLE_MS (the put-back's settle time), since every change renames and
        /// re-creates every glow; the first level is taken at once.</summary>
        void ComputeAutoLevel()
        {
            double[][] cal = _autoCal;
            double g = _autoBright;
            if (cal == null || double.IsNaN(g)) return;
            // Linear between the points, flat beyond the first and the last.
            double f = g <= cal[0][0] ? cal[0][1] : cal[cal.Length - 1][1];
            for (int i = 1; i < cal.Length; i++)
                if (g >= cal[i - 1][0] && g <= cal[i][0])
                {
                    double span = cal[i][0] - cal[i - 1][0];
                    f = span > 0 ? cal[i - 1][1] + (cal[i][1] - cal[i - 1][1]) * (g - cal[i - 1][0]) / span : cal[i][1];
                    break;
                }
            int now = Environment.TickCount;
            int cur = Snap(Clamp(MinBright + (int)Math.Round(f * (MaxBright - MinBright))));
            int ftg = Snap(Clamp(FtgMinBright + (int)Math.Round(f * (FtgMaxBright - FtgMinBright))));
            bool moved = false;
            if (cur != _autoLevelCur && (_autoLevelCur == 0 || unchecked((uint)(now - _autoLastChangeMs)) >= GCAB_SETTLE_MS))
            { _autoLevelCur = cur; _autoLastChangeMs = now; moved = true; }
            if (ftg != _autoLevelFtg && (_autoLevelFtg == 0 || unchecked((uint)(now - _autoLastChangeFtgMs)) >= GCAB_SETTLE_MS))
            { _autoLevelFtg = ftg; _autoLastChangeFtgMs = now; moved = true; }
            if (moved) LogDbg("auto brightness: light " + g.ToString("F2") + " -> " + _autoLevelCur + "% / FTG " + _autoLevelFtg + "%");
        }
    }
}
