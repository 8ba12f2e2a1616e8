using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Xml;
using Screen = System.Windows.Forms.Screen;

namespace Overlay
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Window message sent for a registered hotkey, and the modifier flags of RegisterHotKey.
        /// </summary>
        private const int WM_HOTKEY = 0x0312;
        private const int MOD_ALT = 0x1;
        private const int MOD_CONTROL = 0x2;
        private const int MOD_SHIFT = 0x4;

        /// <summary>
        /// Hotkey ids given to RegisterHotKey on the primary overlay.
        /// </summary>
        private const int HOTKEY_PAUSE = 1;
        private const int HOTKEY_OPAPLUS = 2;
        private const int HOTKEY_OPAMINUS = 3;
        private const int HOTKEY_SHOWSETTING = 4;

        [DllImport("user32.dll", EntryPoint = "RegisterHotKey", SetLastError = true)]
        public static extern bool RegisterHotKey(IntPtr hWnd, int id, int fsModifiers, int vk);

        [DllImport("user32.dll", EntryPoint = "UnregisterHotKey", SetLastError = true)]
        public static extern bool UnregisterHotKey(IntPtr hWnd, int id);

        /// <summary>
        /// Modifier flags and keys in the order of the items of Setting's modifier and key lists.
        /// </summary>
        private static readonly int[] HotKeyModifiers = { 0, MOD_ALT, MOD_CONTROL, MOD_SHIFT };
        private static readonly Key[] HotKeyKeys =
        {
            Key.None, Key.Pause, Key.Insert, Key.Delete, Key.Home, Key.End, Key.PageUp, Key.PageDown,
            Key.Up, Key.Down, Key.Left, Key.Right,
            Key.NumPad0, Key.NumPad1, Key.NumPad2, Key.NumPad3, Key.NumPad4,
            Key.NumPad5, Key.NumPad6, Key.NumPad7, Key.NumPad8, Key.NumPad9,
            Key.Multiply, Key.Add, Key.Subtract, Key.Decimal, Key.Divide,
            Key.F1, Key.F2, Key.F3, Key.F4, Key.F5, Key.F6, Key.F7, Key.F8, Key.F9, Key.F10, Key.F11, Key.F12
        };

        /// <summary>
        /// Fill colours for colour indices 0 to 14, in the order of Setting's colour list.
        /// </summary>
        private static readonly Color[] OverlayColors =
        {
            Colors.Black, Colors.ForestGreen, Colors.OliveDrab, Colors.DodgerBlue, Colors.Cyan,
            Colors.Turquoise, Colors.Yellow, Colors.Khaki, Colors.DarkOrange, Colors.Orchid,
            Colors.Pink, Colors.Sienna, Colors.Peru, Colors.Gray, Colors.WhiteSmoke
        };

        /// <summary>
        /// Settings read from ScreenOverlay.xml at start and shared by every overlay. The primary
        /// overlay takes the hotkey indices and EdgeClickFlag back from a saved Setting window.
        /// </summary>
        private static int PauseMod;
        private static int PauseKey;
        private static int OpaPlusMod;
        private static int OpaPlusKey;
        private static int OpaMinusMod;
        private static int OpaMinusKey;
        private static int ShowSettingMod;
        private static int ShowSettingKey;
        private static int EdgeClickFlag;
        private static bool MuteFlag;
        private static bool IsJPN = CultureInfo.CurrentUICulture.TwoLetterISOLanguageName == "ja";

        /// <summary>
        /// This overlay's current colour index and opacity, kept by OpaSet.
        /// </summary>
        private int WinColorNum;
        private int WinOpacityNum = 50;
        private int MonitorNum;
        private bool PrimaryMonitorFlag;
        private readonly List<int> RegisteredHotKeyIds = new List<int>();

        /// <summary>
        /// Created by App.xaml's StartupUri: the overlay of the primary monitor. It reads the
        /// settings and creates one more overlay for each other monitor.
        /// </summary>
        public MainWindow() : this(0)
        {
            PrimaryMonitorFlag = true;
            LoadSetting();
            Screen[] screens = Screen.AllScreens;
            for (int i = 0; i < screens.Length; i++)
            {
                if (screens[i].Primary)
                {
                    MonitorNum = i;
                }
                else
                {
                    MainWindow overlay = new MainWindow(i);
                    overlay.OpaSet(WinColorNum, WinOpacityNum);
                    overlay.Show();
                }
            }
            OpaSet(WinColorNum, WinOpacityNum);
        }

        /// <summary>
        /// The overlay of the monitor at monitorNum in Screen.AllScreens.
        /// </summary>
        private MainWindow(int monitorNum)
        {
            InitializeComponent();
            MonitorNum = monitorNum;
        }

        /// <summary>
        /// Reads ScreenOverlay.xml beside the executable. A missing or broken file is reported
        /// as SaveSetting reports it, and the overlays start with colour 0 at opacity 50.
        /// </summary>
        private void LoadSetting()
        {
            string xmlPath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + "\\ScreenOverlay.xml";
            try
            {
                if (File.Exists(xmlPath))
                {
                    XmlDocument doc = new XmlDocument();
                    doc.XmlResolver = null;
                    doc.Load(xmlPath);
                    XmlNode root = doc.DocumentElement;
                    WinColorNum = int.Parse(root.SelectSingleNode("//Setting/WinColorNum").InnerText);
                    WinOpacityNum = int.Parse(root.SelectSingleNode("//Setting/WinOpacityNum").InnerText);
                    PauseMod = int.Parse(root.SelectSingleNode("//Setting/PauseMod").InnerText);
                    PauseKey = int.Parse(root.SelectSingleNode("//Setting/PauseKey").InnerText);
                    OpaPlusMod = int.Parse(root.SelectSingleNode("//Setting/OpaPlusMod").InnerText);
                    OpaPlusKey = int.Parse(root.SelectSingleNode("//Setting/OpaPlusKey").InnerText);
                    OpaMinusMod = int.Parse(root.SelectSingleNode("//Setting/OpaMinusMod").InnerText);
                    OpaMinusKey = int.Parse(root.SelectSingleNode("//Setting/OpaMinusKey").InnerText);
                    ShowSettingMod = int.Parse(root.SelectSingleNode("//Setting/ShowSettingMod").InnerText);
                    ShowSettingKey = int.Parse(root.SelectSingleNode("//Setting/ShowSettingKey").InnerText);
                    EdgeClickFlag = int.Parse(root.SelectSingleNode("//Setting/EdgeClickFlag").InnerText);
                    MuteFlag = bool.Parse(root.SelectSingleNode("//Setting/MuteFlag").InnerText);
                }
                else if (IsJPN)
                {
                    MessageBox.Show("ScreenOverlay.xml が見つかりません", "エラー", MessageBoxButton.OK, MessageBoxImage.Error);
                }
                else
                {
                    MessageBox.Show("ScreenOverlay.xml NotFound.", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
            catch
            {
                WinColorNum = 0;
                WinOpacityNum = 50;
                if (IsJPN)
                {
                    MessageBox.Show("ScreenOverlay.xml が壊れています", "エラー", MessageBoxButton.OK, MessageBoxImage.Error);
                }
                else
                {
                    MessageBox.Show("ScreenOverlay.xml is broken.", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
        }

        /// <summary>
        /// Shows colour index idx at opa percent and keeps both as this overlay's values. 0 to 14
        /// fill with a colour, 15 to 19 show ScreenOverlay1.png to ScreenOverlay5.png and 20 to 24
        /// loop Movie1.mp4 to Movie5.mp4, all from beside the executable.
        /// </summary>
        public void OpaSet(int idx, int opa)
        {
            WinColorNum = idx;
            WinOpacityNum = opa;
            Opacity = opa / 100.0;
            string exeDir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            RectMain.Visibility = idx < 15 ? Visibility.Visible : Visibility.Collapsed;
            ImageMain.Visibility = idx >= 15 && idx < 20 ? Visibility.Visible : Visibility.Collapsed;
            MovieMain.Visibility = idx >= 20 ? Visibility.Visible : Visibility.Collapsed;
            if (idx < 15)
            {
                RectMain.Fill = new SolidColorBrush(OverlayColors[idx]);
            }
            else if (idx < 20)
            {
                // A missing file shows no picture, as in Setting's texture list.
                string imagePath = exeDir + "\\ScreenOverlay" + (idx - 14).ToString() + ".png";
                ImageMain.Source = null;
                if (File.Exists(imagePath))
                {
                    ImageMain.Source = new BitmapImage(new Uri(imagePath, UriKind.Absolute));
                }
            }
            if (idx < 20)
            {
                MovieMain.Close();
                MovieMain.Source = null;
            }
            else
            {
                // The movie restarts only when another one is chosen, not on an opacity change.
                Uri movieUri = new Uri(exeDir + "\\Movie" + (idx - 19).ToString() + ".mp4", UriKind.Absolute);
                MovieMain.IsMuted = MuteFlag;
                if (!movieUri.Equals(MovieMain.Source))
                {
                    MovieMain.Source = movieUri;
                    MovieMain.Play();
                }
            }
        }

        /// <summary>
        /// Plays the movie again from its start, so that it loops.
        /// </summary>
        private void MovieMain_MediaEnded(object sender, RoutedEventArgs e)
        {
            MovieMain.Position = TimeSpan.Zero;
            MovieMain.Play();
        }

        /// <summary>
        /// Hides a shown overlay, so the monitor under it can be used, and shows a hidden one. Its
        /// movie pauses while it is hidden.
        /// </summary>
        private void ToggleShow()
        {
            if (IsVisible)
            {
                Hide();
                if (MovieMain.Source != null)
                {
                    MovieMain.Pause();
                }
            }
            else
            {
                Show();
                if (MovieMain.Source != null)
                {
                    MovieMain.Play();
                }
            }
        }

        /// <summary>
        /// Opens the Setting window for this overlay. A saved choice is applied; otherwise the
        /// colour and opacity from before the dialog are put back, undoing the preview.
        /// </summary>
        private void ShowSetting()
        {
            int colour = WinColorNum;
            int opacity = WinOpacityNum;
            Setting setting = new Setting(ref colour, ref opacity);
            setting.Owner = this;
            setting.SettingWinColorNum = colour;
            setting.SettingWinOpacityNum = opacity;
            setting.SettingPauseMod = PauseMod;
            setting.SettingPauseKey = PauseKey;
            setting.SettingOpaPlusMod = OpaPlusMod;
            setting.SettingOpaPlusKey = OpaPlusKey;
            setting.SettingOpaMinusMod = OpaMinusMod;
            setting.SettingOpaMinusKey = OpaMinusKey;
            setting.SettingShowSettingMod = ShowSettingMod;
            setting.SettingShowSettingKey = ShowSettingKey;
            setting.SettingEdgeClickFlag = EdgeClickFlag;
            setting.SettingMuteFlag = MuteFlag;
            setting.SettingMonitorNum = MonitorNum;
            setting.SettingPrimaryMonitorFlag = PrimaryMonitorFlag;
            setting.SettingIsJPN = IsJPN;
            setting.ShowDialog();

            if (setting.SettingCancel)
            {
                OpaSet(colour, opacity);
                return;
            }
            // Changed hotkeys are registered at the next start, as label11 tells the user.
            if (PrimaryMonitorFlag)
            {
                PauseMod = setting.SettingPauseMod;
                PauseKey = setting.SettingPauseKey;
                OpaPlusMod = setting.SettingOpaPlusMod;
                OpaPlusKey = setting.SettingOpaPlusKey;
                OpaMinusMod = setting.SettingOpaMinusMod;
                OpaMinusKey = setting.SettingOpaMinusKey;
                ShowSettingMod = setting.SettingShowSettingMod;
                ShowSettingKey = setting.SettingShowSettingKey;
                EdgeClickFlag = setting.SettingEdgeClickFlag;
            }
            OpaSet(setting.SettingWinColorNum, setting.SettingWinOpacityNum);
        }

        /// <summary>
        /// Once the window has its handle: covers this overlay's monitor and, on the primary
        /// overlay, registers the hotkeys.
        /// </summary>
        private void Window_SourceInitialized(object sender, EventArgs e)
        {
            IntPtr hWnd = new WindowInteropHelper(this).Handle;
            HwndSource source = HwndSource.FromHwnd(hWnd);
            // Screen bounds are pixels; WPF places windows in device-independent units.
            System.Drawing.Rectangle bounds = Screen.AllScreens[MonitorNum].Bounds;
            Matrix fromDevice = source.CompositionTarget.TransformFromDevice;
            Point topLeft = fromDevice.Transform(new Point(bounds.Left, bounds.Top));
            Point bottomRight = fromDevice.Transform(new Point(bounds.Right, bounds.Bottom));
            Left = topLeft.X;
            Top = topLeft.Y;
            Width = bottomRight.X - topLeft.X;
            Height = bottomRight.Y - topLeft.Y;

            if (PrimaryMonitorFlag)
            {
                source.AddHook(WndProc);
                RegisterHotKeyIndex(hWnd, HOTKEY_PAUSE, PauseMod, PauseKey);
                RegisterHotKeyIndex(hWnd, HOTKEY_OPAPLUS, OpaPlusMod, OpaPlusKey);
                RegisterHotKeyIndex(hWnd, HOTKEY_OPAMINUS, OpaMinusMod, OpaMinusKey);
                RegisterHotKeyIndex(hWnd, HOTKEY_SHOWSETTING, ShowSettingMod, ShowSettingKey);
            }
        }

        /// <summary>
        /// Registers the modifier and key of Setting's list indices under id. A key of None is
        /// not registered.
        /// </summary>
        private void RegisterHotKeyIndex(IntPtr hWnd, int id, int mod, int key)
        {
            if (key != 0 && RegisterHotKey(hWnd, id, HotKeyModifiers[mod], KeyInterop.VirtualKeyFromKey(HotKeyKeys[key])))
            {
                RegisteredHotKeyIds.Add(id);
            }
        }

        /// <summary>
        /// Handles the hotkeys: the toggle and opacity keys act on every overlay, the Setting key
        /// opens the Setting window of the primary overlay.
        /// </summary>
        private IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
        {
            if (msg == WM_HOTKEY)
            {
                int id = wParam.ToInt32();
                if (id == HOTKEY_SHOWSETTING)
                {
                    ShowSetting();
                }
                else
                {
                    foreach (Window window in Application.Current.Windows)
                    {
                        MainWindow overlay = window as MainWindow;
                        if (overlay == null)
                        {
                            continue;
                        }
                        if (id == HOTKEY_PAUSE)
                        {
                            overlay.ToggleShow();
                        }
                        else if (id == HOTKEY_OPAPLUS)
                        {
                            overlay.OpaSet(overlay.WinColorNum, Math.Min(overlay.WinOpacityNum + 5, 100));
                        }
                        else if (id == HOTKEY_OPAMINUS)
                        {
                            overlay.OpaSet(overlay.WinColorNum, Math.Max(overlay.WinOpacityNum - 5, 0));
                        }
                    }
                }
                handled = true;
            }
            return IntPtr.Zero;
        }

        /// <summary>
        /// Right-click opens the Setting window for this overlay instead of a context menu.
        /// </summary>
        private void Window_ContextMenuOpening(object sender, ContextMenuEventArgs e)
        {
            e.Handled = true;
            ShowSetting();
        }

        /// <summary>
        /// Unregisters the hotkeys and stops a movie. Closing the primary overlay ends the
        /// program, through App.xaml's ShutdownMode.
        /// </summary>
        private void Window_Closing(object sender, CancelEventArgs e)
        {
            IntPtr hWnd = new WindowInteropHelper(this).Handle;
            foreach (int id in RegisteredHotKeyIds)
            {
                UnregisterHotKey(hWnd, id);
            }
            MovieMain.Close();
        }

        /// <summary>
        /// F1 opens the About window above this overlay.
        /// </summary>
        private void Window_KeyUp(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.F1)
            {
                About about = new About();
                about.Owner = this;
                about.ShowDialog();
            }
        }

        /// <summary>
        /// A left click within 10 device-independent pixels of an edge chosen in EdgeClickFlag
        /// (Top 0x1, Bottom 0x10, Left 0x100, Right 0x1000) toggles this overlay, as the toggle
        /// hotkey does.
        /// </summary>
        private void Window_MouseDown(object sender, MouseButtonEventArgs e)
        {
            if (e.ChangedButton != MouseButton.Left)
            {
                return;
            }
            Point point = e.GetPosition(this);
            if (((EdgeClickFlag & 0x1) == 0x1 && point.Y < 10)
                || ((EdgeClickFlag & 0x10) == 0x10 && point.Y > ActualHeight - 10)
                || ((EdgeClickFlag & 0x100) == 0x100 && point.X < 10)
                || ((EdgeClickFlag & 0x1000) == 0x1000 && point.X > ActualWidth - 10))
            {
                ToggleShow();
            }
        }
    }
}
