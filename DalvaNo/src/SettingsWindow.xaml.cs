/*
 * Shows a settings window with three category panels, only one of which is visible at a time while
 * its tab button is highlighted. Closing only hides the window unless the application is exiting,
 * so the same instance is reused. Open copies the main window's Topmost setting, places the window
 * beside the main window inside the work area, then shows and activates it.
 */
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;

namespace DalvaNo
{
    public partial class SettingsWindow : Window
    {
        /// <summary>
        /// Frozen brushes cannot be changed, so they can be shared safely as static fields.
        /// </summary>
        private static Brush FrozenBrush(byte r, byte g, byte b)
        {
            SolidColorBrush brush = new SolidColorBrush(Color.FromRgb(r, g, b));
            brush.Freeze();
            return brush;
        }

        private static readonly Brush White = FrozenBrush(230, 235, 242);
        private static readonly Brush Grey = FrozenBrush(122, 134, 153);
        private static readonly Brush TabOn = FrozenBrush(41, 53, 75);
        private static readonly Brush TabOff = FrozenBrush(20, 26, 38);

        public SettingsWindow()
        {
            InitializeComponent();
            // A low-resolution display (e.g. 1024x768) cannot host the full Settings
            // surface. The default 560 px height / 420 px minimum exceeds the work
            // area, so the window extends below the visible region and its lower
            // rows become unreachable.
            // Both the initial size and the floor are clamped to the work area; layout
            // is otherwise unchanged on normal displays.
            MinHeight = System.Math.Min(MinHeight, SystemParameters.WorkArea.Height);
            Height = System.Math.Min(Height, SystemParameters.WorkArea.Height);
            SetCat(0);
            Closing += delegate(object s, System.ComponentModel.CancelEventArgs e)
            {
                // The close is cancelled and the window hidden, so Open can show this instance
                // again.
                if (!MainWindow.AppExiting) { e.Cancel = true; Hide(); }
            };
        }

        public void Open(MainWindow main)
        {
            Topmost = main.Topmost;
            if (main.IsVisible)
            {
                Rect wa = SystemParameters.WorkArea;
                // The window goes 8 px to the right of the main window. If it would cross the work
                // area's right edge, it goes 8 px to the left of the main window instead, never
                // left of the work area. Example: Right 1024, main Left 500, width 300, Width 420
                // gives 808, which is too far, so 500 − 420 − 8 = 72.
                double left = main.Left + main.ActualWidth + 8;
                if (left + Width > wa.Right) left = System.Math.Max(wa.Left, main.Left - Width - 8);
                Left = left;
                // Top follows the main window but stays between wa.Top and wa.Bottom − Height. The
                // outer Max pins it to wa.Top when the window is taller than the work area.
                Top = System.Math.Min(System.Math.Max(main.Top, wa.Top), System.Math.Max(wa.Top, wa.Bottom - Height));
            }
            // Setting Normal restores a minimized window before Activate brings it forward.
            Show(); WindowState = WindowState.Normal; Activate();
        }

        /// <summary>
        /// Only 0, 1 and 2 select a panel. Any other value collapses all three panels and dims
        /// every tab.
        /// </summary>
        private void SetCat(int cat)
        {
            GeneralPanel.Visibility = cat == 0 ? Visibility.Visible : Visibility.Collapsed;
            FtgPanel.Visibility = cat == 1 ? Visibility.Visible : Visibility.Collapsed;
            AlignPanel.Visibility = cat == 2 ? Visibility.Visible : Visibility.Collapsed;
            CatGeneralBtn.Background = cat == 0 ? TabOn : TabOff;
            CatGeneralBtn.Foreground = cat == 0 ? White : Grey;
            CatFtgBtn.Background = cat == 1 ? TabOn : TabOff;
            CatFtgBtn.Foreground = cat == 1 ? White : Grey;
            CatAlignBtn.Background = cat == 2 ? TabOn : TabOff;
            CatAlignBtn.Foreground = cat == 2 ? White : Grey;
        }

        private void CatGeneral_Click(object s, RoutedEventArgs e) { SetCat(0); }
        private void CatFtg_Click(object s, RoutedEventArgs e) { SetCat(1); }
        private void CatAlign_Click(object s, RoutedEventArgs e) { SetCat(2); }
        private void TitleBar_Drag(object s, MouseButtonEventArgs e) { if (e.ChangedButton == MouseButton.Left) DragMove(); }
        private void Close_Click(object s, RoutedEventArgs e) { Hide(); }
    }
}
