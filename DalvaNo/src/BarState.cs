namespace DalvaNo
{
    /// <summary>
    /// One row of the bar status list as SnapshotBars returns it; MainWindow copies it into a
    /// BarVM.
    /// </summary>
    public sealed class BarState
    {
        public string Id { get; set; }
        public string Disp { get; set; }
        public string Link { get; set; }
        public string Rwy { get; set; }
        public string FocusId { get; set; }
        public string Kind { get; set; }
        public bool IsThl { get; set; }
        public bool IsRel { get; set; }
        public bool IsLead { get; set; }
        public bool ServerLit { get; set; }
        public bool ManualOn { get; set; }
        public bool AmberLit { get; set; }
        public bool Inop { get; set; }
        public bool Placed { get; set; }
    }
}
