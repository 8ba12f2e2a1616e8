/*
 * Shows the About dialog, whose button only closes it. After the content first renders on Windows
 * NT older than 6.2, the window loses its system menu style when the 32-bit registry view lacks
 * the .NET Framework 4 Full setup key or its Release value.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using Microsoft.Win32;

namespace Overlay
{
    public partial class About : Window
    {
        private const int GWL_STYLE = -16;
        private const int WS_SYSMENU = 0x80000;

        [DllImport("user32.dll", EntryPoint = "GetWindowLong", SetLastError = true)]
        public static extern int GetWindowLong(IntPtr hWnd, int nIndex);

        [DllImport("user32.dll", EntryPoint = "SetWindowLong")]
        public static extern int SetWindowLong(IntPtr hWnd, int nIndex, int dwNewLong);

        [DllImport("user32.dll", EntryPoint = "GetWindowLongPtr", SetLastError = true)]
        public static extern IntPtr GetWindowLongPtr(IntPtr hWnd, int nIndex);

        [DllImport("user32.dll", EntryPoint = "SetWindowLongPtr")]
        public static extern IntPtr SetWindowLongPtr(IntPtr hWnd, int nIndex, IntPtr dwNewLong);

        public About()
        {
            InitializeComponent();
        }

        private void button1_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void Window_ContentRendered(object sender, EventArgs e)
        {
            // Version 10 and up, or 6.x with minor 2 or more, counts as new enough; 6.0 and 6.1 do
            // not.
            bool isWin8OrLater = false;
            OperatingSystem os = Environment.OSVersion;
            if (os.Platform == PlatformID.Win32NT)
            {
                if (os.Version.Major >= 10)
                {
                    isWin8OrLater = true;
                }
                else if (os.Version.Major == 6 && os.Version.Minor >= 2)
                {
                    isWin8OrLater = true;
                }
            }

            if (!isWin8OrLater)
            {
                using (RegistryKey ndpKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32).OpenSubKey("SOFTWARE\\Microsoft\\NET Framework Setup\\NDP\\v4\\Full\\"))
                {
                    // A missing key or a missing Release value triggers the change; any present
                    // value, whatever its number, leaves the window alone.
                    if (ndpKey == null || ndpKey.GetValue("Release") == null)
                    {
                        IntPtr hWnd = new WindowInteropHelper(this).Handle;
                        // A 32-bit user32 does not export GetWindowLongPtr, so 32-bit processes
                        // use the plain long calls, while 64-bit ones keep the full pointer width
                        // by working in long.
                        if (IntPtr.Size == 4)
                        {
                            // Clearing WS_SYSMENU removes the title-bar icon menu and the close
                            // button.
                            SetWindowLong(hWnd, GWL_STYLE, GetWindowLong(hWnd, GWL_STYLE) & ~WS_SYSMENU);
                        }
                        else
                        {
                            SetWindowLongPtr(hWnd, GWL_STYLE, new IntPtr(GetWindowLongPtr(hWnd, GWL_STYLE).ToInt64() & ~(long)WS_SYSMENU));
                        }
                    }
                }
            }
        }
    }
}
