/*
 * Edits overlay settings in a dialog owned by MainWindow. The constructor receives the current
 * colour index and opacity, and the public Setting fields must be filled before the window loads,
 * because Window_Loaded copies them into the combo boxes, check boxes and title. Once loaded,
 * colour and opacity changes are previewed live through the owner's OpaSet, and Cancel_Click
 * replays the values kept from the constructor. SaveSetting checks the hotkeys for clashes, copies
 * the controls back into the public fields, writes them into ScreenOverlay.xml next to the
 * executable and clears SettingCancel.
 */
using System;
using System.IO;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Xml;

namespace Overlay
{
    public partial class Setting : Window
    {
        /// <summary>
        /// The colour index matches comboBox1's selection, and the opacity is a whole percent taken
        /// from slider1.
        /// </summary>
        public int SettingWinColorNum;
        public int SettingWinOpacityNum;
        /// <summary>
        /// Each hotkey is a pair of combo-box indexes, one for the modifier and one for the key.
        /// SaveSetting treats two hotkeys as equal only when both indexes match.
        /// </summary>
        public int SettingPauseMod;
        public int SettingPauseKey;
        public int SettingOpaPlusMod;
        public int SettingOpaPlusKey;
        public int SettingOpaMinusMod;
        public int SettingOpaMinusKey;
        public int SettingShowSettingMod;
        public int SettingShowSettingKey;
        /// <summary>
        /// Bit mask of screen edges with one hex digit per check box: 0x1 top, 0x10 bottom, 0x100
        /// left, 0x1000 right.
        /// </summary>
        public int SettingEdgeClickFlag;
        public bool SettingMuteFlag;
        /// <summary>
        /// Set at the end of Window_Loaded. Until then the selection and slider handlers must not
        /// call the owner, because the constructor's own assignments raise those events.
        /// </summary>
        private bool WinloadedFlag;
        /// <summary>
        /// Zero-based; the title shows it plus one.
        /// </summary>
        public int SettingMonitorNum;
        /// <summary>
        /// When false, the hotkey and edge controls are disabled and SaveSetting updates the fields
        /// without writing the XML file.
        /// </summary>
        public bool SettingPrimaryMonitorFlag;
        /// <summary>
        /// Colour and opacity as they were on opening, used by Cancel_Click to undo previews.
        /// </summary>
        private int Intidx;
        private int Intopa;
        /// <summary>
        /// Selects Japanese messages; when false, Window_Loaded swaps the captions to English.
        /// </summary>
        public bool SettingIsJPN = true;
        /// <summary>
        /// Starts true and is cleared only in SaveSetting once the clash check passes, so any other
        /// way of closing counts as a cancel.
        /// </summary>
        public bool SettingCancel = true;

        /// <summary>
        /// The ref parameters are only read. Setting comboBox1 and slider1 here raises their change
        /// handlers, and WinloadedFlag keeps those from reaching the owner.
        /// </summary>
        public Setting(ref int idx, ref int opa)
        {
            InitializeComponent();
            Intidx = idx;
            Intopa = opa;
            comboBox1.SelectedIndex = idx;
            slider1.Value = opa;
            SetCombTextureColor();
        }

        /// <summary>
        /// Paints each colour label with its own colour, then gives the five texture labels a
        /// preview of the matching PNG beside the executable. The catch swallows any failure, such
        /// as an unreadable image, so labels after the failing one keep their previous background.
        /// </summary>
        private void SetCombTextureColor()
        {
            try
            {
                LabBlack.Background = new SolidColorBrush(Colors.Black);
                LabBlack.Foreground = new SolidColorBrush(Colors.White);
                LabForestGreen.Background = new SolidColorBrush(Colors.ForestGreen);
                LabOliveDrab.Background = new SolidColorBrush(Colors.OliveDrab);
                LabDodgerBlue.Background = new SolidColorBrush(Colors.DodgerBlue);
                LabCyan.Background = new SolidColorBrush(Colors.Cyan);
                LabTurquoise.Background = new SolidColorBrush(Colors.Turquoise);
                LabYellow.Background = new SolidColorBrush(Colors.Yellow);
                LabKhaki.Background = new SolidColorBrush(Colors.Khaki);
                LabDarkOrange.Background = new SolidColorBrush(Colors.DarkOrange);
                LabOrchid.Background = new SolidColorBrush(Colors.Orchid);
                LabPink.Background = new SolidColorBrush(Colors.Pink);
                LabSienna.Background = new SolidColorBrush(Colors.Sienna);
                LabPeru.Background = new SolidColorBrush(Colors.Peru);
                LabGray.Background = new SolidColorBrush(Colors.Gray);
                LabWhiteSmoke.Background = new SolidColorBrush(Colors.WhiteSmoke);

                string exeDir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
                SetTextureBackground(CombTex1, exeDir + "\\ScreenOverlay1.png");
                SetTextureBackground(CombTex2, exeDir + "\\ScreenOverlay2.png");
                SetTextureBackground(CombTex3, exeDir + "\\ScreenOverlay3.png");
                SetTextureBackground(CombTex4, exeDir + "\\ScreenOverlay4.png");
                SetTextureBackground(CombTex5, exeDir + "\\ScreenOverlay5.png");
            }
            catch
            {
            }
        }

        /// <summary>
        /// A missing file leaves the label unchanged. UniformToFill covers the whole label and
        /// crops the image's overflow while keeping its aspect ratio.
        /// </summary>
        private static void SetTextureBackground(Label label, string imagePath)
        {
            if (File.Exists(imagePath))
            {
                ImageBrush brush = new ImageBrush();
                brush.ImageSource = new BitmapImage(new Uri(imagePath, UriKind.Absolute));
                brush.Stretch = Stretch.UniformToFill;
                label.Background = brush;
            }
        }

        /// <summary>
        /// Handles the save button. The window closes after a save, a missing-file message or any
        /// error; only a hotkey clash returns early and leaves it open for correction.
        /// </summary>
        private void SaveSetting(object sender, RoutedEventArgs e)
        {
            string xmlPath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + "\\ScreenOverlay.xml";
            try
            {
                if (File.Exists(xmlPath))
                {
                    SettingWinColorNum = comboBox1.SelectedIndex;
                    // Math.Round rounds halves to even, so 50.5 is stored as 50 and 51.5 as 52.
                    SettingWinOpacityNum = (int)Math.Round(slider1.Value);
                    SettingPauseMod = comboBox2.SelectedIndex;
                    SettingPauseKey = comboBox3.SelectedIndex;
                    SettingOpaPlusMod = comboBox4.SelectedIndex;
                    SettingOpaPlusKey = comboBox5.SelectedIndex;
                    SettingOpaMinusMod = comboBox6.SelectedIndex;
                    SettingOpaMinusKey = comboBox7.SelectedIndex;
                    SettingShowSettingMod = comboBox8.SelectedIndex;
                    SettingShowSettingKey = comboBox9.SelectedIndex;

                    // Example: with Top and Right checked, 0x1 | 0x1000 gives 0x1001, which is
                    // written to the XML as 4097.
                    int edgeFlag = 0;
                    if (checkBox1.IsChecked == true)
                    {
                        edgeFlag |= 0x1;
                    }
                    if (checkBox2.IsChecked == true)
                    {
                        edgeFlag |= 0x10;
                    }
                    if (checkBox3.IsChecked == true)
                    {
                        edgeFlag |= 0x100;
                    }
                    if (checkBox4.IsChecked == true)
                    {
                        edgeFlag |= 0x1000;
                    }
                    SettingEdgeClickFlag = edgeFlag;

                    // Together the three blocks compare every pair of the four hotkeys, six pairs
                    // in all. An else-if only skips a pair once a clash has already been found, so
                    // the outcome is the same.
                    bool duplicate = false;
                    if (SettingPauseMod == SettingOpaPlusMod && SettingPauseKey == SettingOpaPlusKey)
                    {
                        duplicate = true;
                    }
                    else if (SettingPauseMod == SettingOpaMinusMod && SettingPauseKey == SettingOpaMinusKey)
                    {
                        duplicate = true;
                    }
                    else if (SettingPauseMod == SettingShowSettingMod && SettingPauseKey == SettingShowSettingKey)
                    {
                        duplicate = true;
                    }
                    if (SettingOpaPlusMod == SettingOpaMinusMod && SettingOpaPlusKey == SettingOpaMinusKey)
                    {
                        duplicate = true;
                    }
                    else if (SettingOpaPlusMod == SettingShowSettingMod && SettingOpaPlusKey == SettingShowSettingKey)
                    {
                        duplicate = true;
                    }
                    if (SettingOpaMinusMod == SettingShowSettingMod && SettingOpaMinusKey == SettingShowSettingKey)
                    {
                        duplicate = true;
                    }

                    // Returning here skips Close and leaves SettingCancel true, while the fields
                    // above already hold the rejected values.
                    if (duplicate)
                    {
                        if (SettingIsJPN)
                        {
                            MessageBox.Show("ホットキー設定に重複があります\n\n別のキーを指定してください", "エラー", MessageBoxButton.OK, MessageBoxImage.Error);
                        }
                        else
                        {
                            MessageBox.Show("HotKey duplicate.\n\nPlease select another key.", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                        }
                        return;
                    }

                    // SettingCancel is cleared before the file is read, so it stays false even
                    // when loading or writing then fails and the catch runs.
                    SettingCancel = false;
                    XmlDocument doc = new XmlDocument();
                    // A null resolver stops Load from fetching external DTDs or entities.
                    doc.XmlResolver = null;
                    doc.Load(xmlPath);
                    XmlNode root = doc.DocumentElement;
                    // SelectSingleNode returns null for an absent element. The resulting exception
                    // lands in the catch, which reports the file as broken.
                    root.SelectSingleNode("//Setting/WinColorNum").InnerText = comboBox1.SelectedIndex.ToString();
                    root.SelectSingleNode("//Setting/WinOpacityNum").InnerText = ((int)Math.Round(slider1.Value)).ToString();
                    root.SelectSingleNode("//Setting/PauseMod").InnerText = comboBox2.SelectedIndex.ToString();
                    root.SelectSingleNode("//Setting/PauseKey").InnerText = comboBox3.SelectedIndex.ToString();
                    root.SelectSingleNode("//Setting/OpaPlusMod").InnerText = comboBox4.SelectedIndex.ToString();
                    root.SelectSingleNode("//Setting/OpaPlusKey").InnerText = comboBox5.SelectedIndex.ToString();
                    root.SelectSingleNode("//Setting/OpaMinusMod").InnerText = comboBox6.SelectedIndex.ToString();
                    root.SelectSingleNode("//Setting/OpaMinusKey").InnerText = comboBox7.SelectedIndex.ToString();
                    root.SelectSingleNode("//Setting/ShowSettingMod").InnerText = comboBox8.SelectedIndex.ToString();
                    root.SelectSingleNode("//Setting/ShowSettingKey").InnerText = comboBox9.SelectedIndex.ToString();
                    root.SelectSingleNode("//Setting/EdgeClickFlag").InnerText = SettingEdgeClickFlag.ToString();
                    // Only the primary-monitor dialog writes the file; for other monitors the
                    // edits stay in the public fields.
                    if (SettingPrimaryMonitorFlag)
                    {
                        doc.Save(xmlPath);
                    }
                }
                else if (SettingIsJPN)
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
                if (SettingIsJPN)
                {
                    MessageBox.Show("ScreenOverlay.xml が壊れています", "エラー", MessageBoxButton.OK, MessageBoxImage.Error);
                }
                else
                {
                    MessageBox.Show("ScreenOverlay.xml is broken.", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
            Close();
        }

        /// <summary>
        /// Pushes the public fields into the controls once, so values assigned after Loaded do not
        /// show.
        /// </summary>
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            if (!SettingIsJPN)
            {
                label1.Content = "Color:";
                label2.Content = "Opacity:";
                label12.Content = "Toggle Color show/hide with Screen edge Left-click:";
                checkBox1.Content = "Top";
                checkBox2.Content = "Bottom";
                checkBox3.Content = "Left";
                checkBox4.Content = "Right";
                label3.Content = "Toggle Color show/hide HotKey:";
                label4.Content = "Opacity+ HotKey:";
                label5.Content = "Opacity- HotKey:";
                label10.Content = "Setting Window HotKey:";
                button3.Content = "Change/Save and Close";
                button2.Content = "Cancel";
                button1.Content = "Exit";
            }

            comboBox2.SelectedIndex = SettingPauseMod;
            comboBox3.SelectedIndex = SettingPauseKey;
            comboBox4.SelectedIndex = SettingOpaPlusMod;
            comboBox5.SelectedIndex = SettingOpaPlusKey;
            comboBox6.SelectedIndex = SettingOpaMinusMod;
            comboBox7.SelectedIndex = SettingOpaMinusKey;
            comboBox8.SelectedIndex = SettingShowSettingMod;
            comboBox9.SelectedIndex = SettingShowSettingKey;

            // Each check box reads its own bit. For example, 0x1001 ticks Top and Right and leaves
            // Bottom and Left untouched.
            if ((SettingEdgeClickFlag & 0x1) == 0x1)
            {
                checkBox1.IsChecked = true;
            }
            if ((SettingEdgeClickFlag & 0x10) == 0x10)
            {
                checkBox2.IsChecked = true;
            }
            if ((SettingEdgeClickFlag & 0x100) == 0x100)
            {
                checkBox3.IsChecked = true;
            }
            if ((SettingEdgeClickFlag & 0x1000) == 0x1000)
            {
                checkBox4.IsChecked = true;
            }

            label6.Content = SettingWinOpacityNum.ToString() + " %";

            // Secondary-monitor dialogs cannot change hotkeys or edge clicks, and button3 gets a
            // caption without saving, matching SaveSetting skipping the file write.
            if (!SettingPrimaryMonitorFlag)
            {
                checkBox1.IsEnabled = false;
                checkBox2.IsEnabled = false;
                checkBox3.IsEnabled = false;
                checkBox4.IsEnabled = false;
                comboBox2.IsEnabled = false;
                comboBox3.IsEnabled = false;
                comboBox4.IsEnabled = false;
                comboBox5.IsEnabled = false;
                comboBox6.IsEnabled = false;
                comboBox7.IsEnabled = false;
                comboBox8.IsEnabled = false;
                comboBox9.IsEnabled = false;
                if (SettingIsJPN)
                {
                    button3.Content = "設定を変更して閉じる";
                }
                else
                {
                    button3.Content = "Change and Close";
                }
            }

            // Only the captions change; the mute flag is not read anywhere else in this class.
            if (SettingMuteFlag)
            {
                CombMov1.Content = "Movie1.mp4 [Mute]";
                CombMov2.Content = "Movie2.mp4 [Mute]";
                CombMov3.Content = "Movie3.mp4 [Mute]";
                CombMov4.Content = "Movie4.mp4 [Mute]";
                CombMov5.Content = "Movie5.mp4 [Mute]";
            }

            string monitorKind = " (Main)";
            if (!SettingPrimaryMonitorFlag)
            {
                monitorKind = " (Sub)";
            }
            // Example: SettingMonitorNum 1 on a secondary monitor gives "Screen Overlay Setting
            // [Monitor: 2 (Sub)]".
            Title = "Screen Overlay Setting [Monitor: " + (SettingMonitorNum + 1).ToString() + monitorKind + "]";
            // Set last, so live previews start only once the dialog is fully populated.
            WinloadedFlag = true;
        }

        /// <summary>
        /// Previews the selected colour at the current opacity. The owner is cast to MainWindow, so
        /// the dialog must be owned by one.
        /// </summary>
        private void comboBox1_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (WinloadedFlag)
            {
                ((MainWindow)Owner).OpaSet(comboBox1.SelectedIndex, (int)Math.Round(slider1.Value));
            }
        }

        /// <summary>
        /// Updates the caption on every move, even during construction, then previews the new
        /// opacity. SetCombTextureColor rebuilds every label brush and reloads the PNGs each time.
        /// </summary>
        private void slider1_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            label6.Content = Math.Round(e.NewValue).ToString() + " %";
            SetCombTextureColor();
            if (WinloadedFlag)
            {
                ((MainWindow)Owner).OpaSet(comboBox1.SelectedIndex, (int)Math.Round(e.NewValue));
            }
        }

        /// <summary>
        /// Restores the owner's original colour and opacity, then closes the window.
        /// </summary>
        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            // Before Loaded no preview can have reached the owner, so there is nothing to restore.
            if (WinloadedFlag)
            {
                ((MainWindow)Owner).OpaSet(Intidx, Intopa);
            }
            Close();
        }

        /// <summary>
        /// Ends the whole application at once, without saving or restoring previewed values.
        /// </summary>
        private void Exit_Click(object sender, RoutedEventArgs e)
        {
            Application.Current.Shutdown();
        }
    }
}
