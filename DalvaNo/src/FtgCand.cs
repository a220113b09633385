using System.Collections.Generic;

namespace DalvaNo
{
    /// <summary>
    /// One candidate follow-the-greens light. Spans holds { path index, chainage m } per route it
    /// lies on; Pl and Pl2 are the two opposite-facing lights placed for it, or null.
    /// </summary>
    internal sealed class FtgCand
    {
        public double Lat, Lon, Hdg;
        public List<double[]> Spans;
        public Placement Pl, Pl2;
    }
}
