/*
 * Backs one bar row for WPF binding: setters raise PropertyChanged for the computed properties
 * LitBrush, InopVis and KindVis that bindings read, so the row's colour and badges follow its
 * flags.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Media;

namespace DalvaNo {
    // View model for one bar row: its lit, inop and kind state.
    public class BarVM : INotifyPropertyChanged {
        /// <summary>
        /// Frozen brushes are immutable, so every row can share them and they can be used off the
        /// UI thread.
        /// </summary>
        static Brush FrozenBrush(byte r, byte g, byte b) { var s = new SolidColorBrush(Color.FromRgb(r, g, b)); s.Freeze(); return s; }
        static readonly Brush Stop = FrozenBrush(0xE8, 0x46, 0x3F), Ihp = FrozenBrush(0xEC, 0xA6, 0x3C);

        public string Id { get; set; }
        public string FocusId { get; set; }
        public bool IsThl { get; set; }
        string _disp, _rwy;
        public string Disp { get { return _disp; } set { if (_disp != value) { _disp = value; OnPropertyChanged("Disp"); } } }
        public string Rwy { get { return _rwy; } set { if (_rwy != value) { _rwy = value; OnPropertyChanged("Rwy"); } } }
        public string Link { get; set; }
        bool _srv, _man, _amb;
        /// <summary>
        /// The three lit flags notify on every set, even an unchanged one, and announce only
        /// LitBrush, because bindings read that rather than the flags.
        /// </summary>
        public bool ServerLit { get { return _srv; } set { _srv = value; OnPropertyChanged("LitBrush"); } }
        public bool ManualOn { get { return _man; } set { _man = value; OnPropertyChanged("LitBrush"); } }
        public bool AmberLit { get { return _amb; } set { _amb = value; OnPropertyChanged("LitBrush"); } }
        /// <summary>
        /// Red wins over amber: ServerLit false, ManualOn true and AmberLit true gives Stop, amber
        /// alone gives Ihp, and none gives transparent.
        /// </summary>
        public Brush LitBrush { get { return (_srv || _man) ? Stop : (_amb ? Ihp : Brushes.Transparent); } }
        bool _inop;
        public bool Inop { get { return _inop; } set { if (_inop != value) { _inop = value; OnPropertyChanged("InopVis"); } } }
        public Visibility InopVis { get { return _inop ? Visibility.Visible : Visibility.Collapsed; } }
        string _kind;
        public string Kind { get { return _kind; } set { if (_kind != value) { _kind = value; OnPropertyChanged("Kind"); OnPropertyChanged("KindVis"); } } }
        /// <summary>
        /// Hidden when Kind is null, empty or STOP, so only other kinds show their label.
        /// </summary>
        public Visibility KindVis { get { return (string.IsNullOrEmpty(_kind) || _kind == "STOP") ? Visibility.Collapsed : Visibility.Visible; } }
        public event PropertyChangedEventHandler PropertyChanged;
        void OnPropertyChanged(string n) { var p = PropertyChanged; if (p != null) p(this, new PropertyChangedEventArgs(n)); }
        public bool Placed { get; set; }
    }
}
