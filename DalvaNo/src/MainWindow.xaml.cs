using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Threading;
using Microsoft.Win32;

namespace DalvaNo
{
    public partial class MainWindow : Window
    {
        // Read by SettingsWindow: once set, closing it really closes it.
        public static bool AppExiting;

        private const int WM_HOTKEY = 0x0312;
        private const uint MOD_ALT = 1, MOD_CONTROL = 2, MOD_SHIFT = 4, VK_LEFT = 0x25;
        private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
        private const string RunName = "DalvaNo MSFS";
        private const string BaseMap = "Base map";
        private static readonly string VPilotPath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "DalvaNo", "vpilot.json");

        [DllImport("user32.dll")] private static extern bool RegisterHotKey(IntPtr hWnd, int id, uint mods, uint vk);
        [DllImport("user32.dll")] private static extern bool UnregisterHotKey(IntPtr hWnd, int id);

        private readonly IntPtr _hwnd;
        private readonly SimClient _client;
        private readonly SettingsWindow _settings;
        private readonly DispatcherTimer _timer;
        private readonly ObservableCollection<BarVM> _bars = new ObservableCollection<BarVM>();
        private int _tick, _logVer = -1;
        private bool _keysOn;
        private string _promptIcao, _ftgIcao;
        private List<string> _pubs;

        public MainWindow()
        {
            InitializeComponent();
            // SimConnect posts WM_SIMCONNECT to a window handle, so the handle is created (without
            // showing the window) before the client that opens SimConnect with it.
            _hwnd = new WindowInteropHelper(this).EnsureHandle();
            _client = new SimClient(_hwnd);
            HwndSource.FromHwnd(_hwnd).AddHook(WndProc);
            // The FTG events are raised on the poll loop's thread.
            _client.FtgPrompt += (icao, from) => Dispatcher.BeginInvoke(new Action(() => ShowPrompt(icao, from)));
            _client.FtgPromptGone += icao => Dispatcher.BeginInvoke(new Action(() => { if (icao == _promptIcao) PromptCard.Visibility = Visibility.Collapsed; }));
            _client.FtgSession += (icao, on) => Dispatcher.BeginInvoke(new Action(() => { _ftgIcao = on ? icao : null; ShowRoute(); }));
            BarList.ItemsSource = _bars;
            _settings = new SettingsWindow();
            WireSettings(_settings);
            // Pump shares the placements with the SimConnect callbacks, so it runs on this thread,
            // and well inside its 250 ms offset hold and 400 ms nudge debounce.
            _timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(100) };
            _timer.Tick += Tick;
            _timer.Start();
            // App never shows the window; it shows itself.
            if (_client.StartMinimized) WindowState = WindowState.Minimized;
            Show();
        }

        private IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
        {
            if (msg == SimClient.WM_SIMCONNECT) { _client.ReceiveMessage(); handled = true; }
            else if (msg == WM_HOTKEY) { OnHotkey(wParam.ToInt32()); handled = true; }
            return IntPtr.Zero;
        }

        private void Tick(object s, EventArgs e)
        {
            _client.Pump();
            // The view follows twice a second; the vPilot file every 2 s (it beats every 15 s).
            if (++_tick % 5 != 0) return;
            StatusText.Text = (_client.Connected ? "Connected to MSFS" : _client.SimProcessState == 0 ? "MSFS is not running" : "Connecting to MSFS...")
                + (_client.Airport.Length > 0 ? " · " + _client.Airport : "") + " · " + _client.BarsLit + "/" + _client.BarCount + " bars lit"
                + (_client.PackageDead ? "\nThe stop-bar package isn't loaded in this sim: restart MSFS after installing" : "");
            SyncBars();
            SyncLog();
            SyncPublishers();
            TestAllToggle.IsChecked = _client.TestAll;
            ContribToggle.IsChecked = _client.ContribMode;
            // The contribution controls act only in contribution mode; the editor can switch REL authoring too.
            NextNodeBtn.IsEnabled = RelAuthorToggle.IsEnabled = RailsToggle.IsEnabled = _client.ContribMode;
            RelAuthorToggle.IsChecked = _client.RelAuthoring;
            RailsToggle.IsChecked = _client.ShowExclusionRails;
            EndTaxiBtn.IsEnabled = _client.TaxiSession;
            SetKeys(_client.ContribMode || _client.TaxiSession);
            _settings.HideOthersFtgSub.Text = _client.FtgOwnOnlyAt.Length > 0 ? "Own route only at " + _client.FtgOwnOnlyAt + " (vACC rule)" : "";
            if (_tick % 20 == 0)
            {
                string cs;
                bool? on = SimClient.ReadVatsimStatus(VPilotPath, DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(), out cs);
                if (on != null) _client.SetVatsim(on.Value, cs);
            }
        }

        private void SyncBars()
        {
            List<BarState> snap = _client.SnapshotBars();
            // Rows are updated in place while the ids stay the same; otherwise the list is rebuilt.
            bool same = snap.Count == _bars.Count;
            for (int i = 0; same && i < snap.Count; i++) same = snap[i].Id == _bars[i].Id;
            if (!same)
            {
                _bars.Clear();
                foreach (BarState b in snap) _bars.Add(new BarVM { Id = b.Id });
            }
            for (int i = 0; i < snap.Count; i++)
            {
                BarState b = snap[i];
                BarVM v = _bars[i];
                v.FocusId = b.FocusId; v.IsThl = b.IsThl; v.Link = b.Link; v.Placed = b.Placed;
                v.Disp = b.Disp; v.Rwy = b.Rwy; v.Kind = b.Kind; v.Inop = b.Inop;
                v.ServerLit = b.ServerLit; v.ManualOn = b.ManualOn; v.AmberLit = b.AmberLit;
            }
        }

        private void SyncLog()
        {
            bool whole;
            int n;
            string text = _client.GetLogSince(ref _logVer, out whole, out n);
            if (whole) LogBox.Text = text;
            else if (n > 0) LogBox.AppendText("\n" + text);
            if (n > 0) LogBox.ScrollToEnd();
            // Reloading the 600-line ring keeps a long session's log from growing without end.
            if (LogBox.Text.Length > 200000) _logVer = -1;
        }

        private void SyncPublishers()
        {
            if (PublisherCombo.IsDropDownOpen) return;
            string cur = string.IsNullOrEmpty(_client.SceneryCreator) ? BaseMap : _client.SceneryCreator;
            if (_client.KnownPublishers != _pubs || !PublisherCombo.Items.Contains(cur))
            {
                _pubs = _client.KnownPublishers;
                List<string> items = new List<string> { BaseMap };
                items.AddRange(_pubs);
                if (!items.Contains(cur)) items.Add(cur);
                PublisherCombo.ItemsSource = items;
            }
            PublisherCombo.SelectedItem = cur;
        }

        private void Publisher_Closed(object s, EventArgs e)
        {
            // SetPublisher stores "Base map" as no publisher and relinks, so only a change is passed.
            string p = PublisherCombo.SelectedItem as string;
            if (p != null && p != (string.IsNullOrEmpty(_client.SceneryCreator) ? BaseMap : _client.SceneryCreator)) _client.SetPublisher(p);
        }

        private void Bar_Click(object s, MouseButtonEventArgs e)
        {
            BarVM b = (BarVM)((FrameworkElement)s).DataContext;
            // In contribution mode a click selects the bar for editing; otherwise it switches the bar
            // by hand (THL rows have no manual switch).
            if (_client.ContribMode) { if (b.FocusId != null) _client.SelectBarFromGui(b.FocusId); }
            else if (!b.IsThl) _client.ToggleBar(b.Id);
        }

        private void ShowPrompt(string icao, string from)
        {
            _promptIcao = icao;
            PromptText.Text = (from.Length > 0 ? from : "ATC") + " requests control of your taxi at " + icao + " (follow-the-greens)";
            PromptCard.Visibility = Visibility.Visible;
        }

        private void Answer(bool accept)
        {
            PromptCard.Visibility = Visibility.Collapsed;
            _client.FtgRespond(_promptIcao, accept);
        }

        private void ShowRoute()
        {
            RouteText.Text = "Follow-the-greens active at " + _ftgIcao;
            RouteCard.Visibility = _ftgIcao != null && !_client.HideFtgCard ? Visibility.Visible : Visibility.Collapsed;
        }

        private void Accept_Click(object s, RoutedEventArgs e) { Answer(true); }
        private void Decline_Click(object s, RoutedEventArgs e) { Answer(false); }
        private void TestAll_Click(object s, RoutedEventArgs e) { _client.SetTestAll(TestAllToggle.IsChecked == true); }
        private void AllOff_Click(object s, RoutedEventArgs e) { _client.AllOff(); TestAllToggle.IsChecked = false; }
        private void Settings_Click(object s, RoutedEventArgs e) { _settings.Open(this); }
        private void TaxiMap_Click(object s, RoutedEventArgs e) { Browse(_client.TaxiEditorUrl(null)); }
        private void EndTaxi_Click(object s, RoutedEventArgs e) { _client.EndTaxiSession(); EndTaxiBtn.IsEnabled = false; }
        private void NextNode_Click(object s, RoutedEventArgs e) { _client.CycleSelNode(); }
        private void RelAuthor_Click(object s, RoutedEventArgs e) { _client.SetAuthorMode(RelAuthorToggle.IsChecked == true); }
        private void Rails_Click(object s, RoutedEventArgs e) { _client.SetExclusionRails(RailsToggle.IsChecked == true); }

        private void Contrib_Click(object s, RoutedEventArgs e)
        {
            // The detected publisher's map when there is one, else the simulator's own (stock) map.
            if (ContribToggle.IsChecked == true) Browse(_client.EnterContribMode() ?? _client.EnterStockContribMode());
            else _client.ExitContribMode();
            ContribToggle.IsChecked = _client.ContribMode;
        }

        /// <summary>
        /// The editor URLs are null when there is nothing to open (no airport yet).
        /// </summary>
        private static void Browse(string url)
        {
            if (url != null) Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
        }

        // ---- hotkeys ----
        // Every target acts only in contribution mode or a taxi session, so the keys are taken
        // from the rest of the system only while one of them is on.
        private void SetKeys(bool on)
        {
            if (on == _keysOn) return;
            _keysOn = on;
            if (!on) { for (int id = 1; id < 24; id++) UnregisterHotKey(_hwnd, id); return; }
            if (!RegisterHotKey(_hwnd, 1, MOD_CONTROL | MOD_SHIFT, 'T')) _client.TraceKeyUnavailable();
            // A single | so both arrows are tried.
            if (!RegisterHotKey(_hwnd, 2, MOD_CONTROL | MOD_ALT, VK_LEFT) | !RegisterHotKey(_hwnd, 3, MOD_CONTROL | MOD_ALT, VK_LEFT + 2)) _client.CentreKeysUnavailable();
            RegisterHotKey(_hwnd, 4, MOD_CONTROL | MOD_SHIFT, 'E');
            // 10-13 and 20-23 (+Alt) = Left, Up, Right, Down.
            for (uint i = 0; i < 4; i++)
            {
                RegisterHotKey(_hwnd, 10 + (int)i, MOD_CONTROL | MOD_SHIFT, VK_LEFT + i);
                RegisterHotKey(_hwnd, 20 + (int)i, MOD_CONTROL | MOD_SHIFT | MOD_ALT, VK_LEFT + i);
            }
        }

        private void OnHotkey(int id)
        {
            if (id == 1) { _client.ToggleTrace(); return; }
            if (id == 2 || id == 3) { _client.NudgeCentre(id == 2 ? -1 : 1); return; }
            if (id == 4) { _client.ToggleExclEdit(); return; }
            // Up/Down move along the bar's face, Right/Left across it; +Alt shrinks an exclusion edge.
            int k = id % 10;
            double along = (k == 1 ? 1 : k == 3 ? -1 : 0) * SimClient.NUDGE_STEP_M;
            double across = (k == 2 ? 1 : k == 0 ? -1 : 0) * SimClient.NUDGE_STEP_M;
            if (_client.ExclEditMode) _client.NudgeExclEdge(along, across, id < 20);
            else if (id < 20) _client.NudgeSel(along, across);
        }

        /// <summary>
        /// The centre nudge from the keyboard with this window focused, for when another app holds
        /// Ctrl+Alt+arrows. Alt turns the key into a system key.
        /// </summary>
        private void Window_PreviewKeyDown(object s, KeyEventArgs e)
        {
            Key k = e.Key == Key.System ? e.SystemKey : e.Key;
            if (Keyboard.Modifiers != (ModifierKeys.Control | ModifierKeys.Alt) || (k != Key.Left && k != Key.Right)) return;
            _client.NudgeCentre(k == Key.Left ? -1 : 1);
            e.Handled = true;
        }

        // ---- settings ----
        private void WireSettings(SettingsWindow s)
        {
            s.VerText.Text = "v" + SimClient.APP_VERSION;
            // Start with Windows and start with the simulator are read back from where they live.
            s.StartupToggle.IsChecked = StartWithWindows();
            s.StartupToggle.Click += (o, e) => s.StartupToggle.IsChecked = StartWithWindows(s.StartupToggle.IsChecked == true);
            s.ExeXmlToggle.IsChecked = ExeXml.Enabled();
            if (ExeXml.DetectedCount() == 0) { s.ExeXmlToggle.IsEnabled = false; s.ExeXmlHint.Text = "No MSFS config folder found"; }
            s.ExeXmlToggle.Click += (o, e) => { ExeXml.Set(s.ExeXmlToggle.IsChecked == true); s.ExeXmlToggle.IsChecked = ExeXml.Enabled(); };
            Flag(s.StartMinToggle, _client.StartMinimized, _client.SetStartMinimized);
            Flag(s.SuppressSceneryToggle, _client.SuppressScenery, _client.SetSuppressScenery);
            Flag(s.DetailedLogToggle, _client.LogLevelSetting == 0, b => _client.SetLogLevel(b ? 0 : 1));
            Bits(s.LightSpillToggle, s.LightSpillPopup, SimClient.SPILL_DEFAULT, () => _client.LightSpillMask, _client.SetLightSpillMask,
                new[] { s.SpillBarChk, s.SpillThlChk, s.SpillRelChk, s.SpillLeadChk, s.SpillFtgChk },
                new[] { SimClient.SPILL_BAR, SimClient.SPILL_THL, SimClient.SPILL_REL, SimClient.SPILL_LEAD, SimClient.SPILL_FTG });
            Bits(s.HideFixturesToggle, s.HideFixturesPopup, SimClient.HIDE_ALL, () => _client.HideFixtures, _client.SetHideFixtures,
                new[] { s.HideBarChk, s.HideThlChk, s.HideRelChk },
                new[] { SimClient.HIDE_BAR, SimClient.HIDE_THL, SimClient.HIDE_REL });
            s.SpawnRateCombo.ItemsSource = new[] { "normal", "fast", "smooth" };
            s.SpawnRateCombo.SelectedItem = _client.SpawnRate;
            s.SpawnRateCombo.SelectionChanged += (o, e) => _client.SetSpawnRate((string)s.SpawnRateCombo.SelectedItem);
            // The slider runs 20-200 and the radius 150-3000 m with 3000 = unlimited at the slider's
            // end, so one slider step is 15 m.
            Action pbTxt = () => s.PbRadTxt.Text = s.PbRadSlider.Value >= 200 ? "unlimited" : (int)s.PbRadSlider.Value * 15 + " m";
            s.PbRadSlider.Value = _client.PutbackRadiusM / 15.0;
            pbTxt();
            s.PbRadSlider.ValueChanged += (o, e) => { _client.SetPutbackRadius((int)s.PbRadSlider.Value * 15); pbTxt(); };
            Flag(s.FtgAutoAcceptToggle, _client.FtgAutoAccept, _client.SetFtgAutoAccept);
            Flag(s.HideFtgCardToggle, _client.HideFtgCard, b => { _client.SetHideFtgCard(b); ShowRoute(); });
            Flag(s.HideOthersFtgToggle, _client.HideOthersFtg, _client.SetHideOthersFtg);
            Action offTxt = () => s.OffYTxt.Text = s.OffYSlider.Value.ToString("+0.00;-0.00;0.00") + " m";
            s.OffYSlider.Value = _client.OffY;
            offTxt();
            s.OffYSlider.ValueChanged += (o, e) => { _client.SetOffY(s.OffYSlider.Value); offTxt(); };
            s.OffYResetBtn.Click += (o, e) => s.OffYSlider.Value = 0;
            // No updater code exists, so UpdateCard stays collapsed.
        }

        private static void Flag(ToggleButton sw, bool on, Action<bool> set)
        {
            sw.IsChecked = on;
            sw.Click += (o, e) => set(sw.IsChecked == true);
        }

        /// <summary>
        /// A switch over a bit mask: on sets the default bits and opens the popup of boxes, off
        /// clears them; each box sets or clears its own bit.
        /// </summary>
        private static void Bits(ToggleButton sw, Popup pop, int def, Func<int> get, Action<int> set, CheckBox[] boxes, int[] bits)
        {
            Action show = () =>
            {
                sw.IsChecked = get() != 0;
                for (int i = 0; i < boxes.Length; i++) boxes[i].IsChecked = (get() & bits[i]) != 0;
            };
            show();
            sw.Click += (o, e) => { set(sw.IsChecked == true ? def : 0); show(); pop.IsOpen = sw.IsChecked == true; };
            for (int i = 0; i < boxes.Length; i++)
            {
                CheckBox box = boxes[i];
                int bit = bits[i];
                box.Click += (o, e) => { set(box.IsChecked == true ? get() | bit : get() & ~bit); show(); };
            }
        }

        /// <summary>
        /// Start with Windows: the HKCU Run value holds the quoted exe path. With no argument it
        /// only reads; returns whether the value exists.
        /// </summary>
        private static bool StartWithWindows(bool? on = null)
        {
            using (RegistryKey k = Registry.CurrentUser.CreateSubKey(RunKey))
            {
                if (on == true) k.SetValue(RunName, "\"" + Environment.ProcessPath + "\"");
                else if (on == false) k.DeleteValue(RunName, false);
                return k.GetValue(RunName) != null;
            }
        }

        private void Window_Closing(object s, CancelEventArgs e)
        {
            AppExiting = true;
            _timer.Stop();
            _client.Stop();
        }

        // The hidden SettingsWindow still counts as an open window, so the app is shut down here.
        private void Window_Closed(object s, EventArgs e) { Application.Current.Shutdown(); }
    }
}
