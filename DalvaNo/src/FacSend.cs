using System;

namespace DalvaNo
{
    /// <summary>
    /// One upload of the facility snapshot to the editor under a pairing code. The first send is
    /// due at once.
    /// </summary>
    internal sealed class FacSend
    {
        public readonly string Code;
        public readonly string Icao;
        public volatile bool Busy;
        public bool Sent;
        public bool GaveUp;
        public int Tries;
        public int NextAt;
        public int ProbeAt;

        public FacSend(string code, string icao)
        {
            Code = code ?? "";
            Icao = icao ?? "";
            NextAt = Environment.TickCount;
        }
    }

    /// <summary>
    /// The taxi-network snapshot of one airport as compact JSON; swapped whole, never changed.
    /// </summary>
    internal sealed class FacSnap
    {
        public string Icao;
        public string Json;
    }
}
