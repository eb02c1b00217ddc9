/*
 * A WPF window that, once loaded, clears the system-menu bit from its native window style, which
 * hides the title-bar close button and system menu.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;

namespace PhotoLib
{
    public class WindowNoClose : Window
    {
        private const int GWL_STYLE = -16;
        private const int WS_SYSMENU = 0x80000;
        [DllImport("user32.dll", SetLastError = true)]
        private static extern int GetWindowLong(IntPtr hWnd, int nIndex);
        [DllImport("user32.dll")]
        private static extern int SetWindowLong(IntPtr hWnd, int nIndex, int dwNewLong);

        public WindowNoClose()
            : base()
        {
            // The style change waits for Loaded because the native handle exists only after the
            // window is created.
            Loaded += new RoutedEventHandler(WindowNoClose_Loaded);
        }

        void WindowNoClose_Loaded(object sender, RoutedEventArgs e)
        {
            var hwnd = new WindowInteropHelper(this).Handle;
            // Reads the current style and clears only WS_SYSMENU, keeping every other bit.
            SetWindowLong(hwnd, GWL_STYLE, GetWindowLong(hwnd, GWL_STYLE) & ~WS_SYSMENU);
        }
    }
}
