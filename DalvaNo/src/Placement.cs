namespace DalvaNo
{
    /// <summary>
    /// One sim object the client keeps: a fixture, glow, node, green or marker. ObjId 0 means no
    /// live object; for lead lights Rwy holds the owning bar id.
    /// </summary>
    internal sealed class Placement
    {
        public string Id;
        public string Rwy;
        public string Link;
        public double Lat, Lon, Hdg;
        public bool IsNode, IsGlow, IsThl, IsRel, IsLead, IsLeadOut;
        public bool IsUni, IsBidi, IsAmber, IsFtg, IsIhp, IhpOnly;
        public int NodeIdx;
        public int AlongFt;
        public int Corner = -1;
        public Placement Twin;
        public bool Carrier;
        public uint ObjId;
        public bool Pending;
        public int PendingSince;
        public uint LastRid;
        public string Ttl;
        public double PlOffY;
        public int ProbeMiss;
        public int Settled;
        public int RemovedAtMs;
        public int RemovedN;
        public ulong SweepKey;
    }
}
