// Replacement for the maker's ControlLibrary (not the original library): window placement, the custom system menu hook, WM_COPYDATA text, and the native declarations shared by this library.
using System.Globalization;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;

namespace ControlLibrary
{
    public static class Win32API
    {
        #region Constants

        public const int WM_COPYDATA = 0x004A;

        private const int WM_SYSCOMMAND = 0x0112;
        private const int WM_NCRBUTTONUP = 0x00A5;
        private const int SC_MOUSEMENU = 0xF090;
        private const int SC_KEYMENU = 0xF100;
        private const int HTCAPTION = 2;
        private const int HTSYSMENU = 3;
        private const int SW_SHOWNORMAL = 1;
        private const int SW_SHOWMAXIMIZED = 3;

        #endregion

        #region Messages

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        public static extern IntPtr SendMessage(IntPtr hWnd, uint msg, IntPtr wParam, IntPtr lParam);

        // Where Windows would open its own system menu, the program's menu is shown instead:
        // a click on the window icon (SC_MOUSEMENU) and a right-click on the caption or icon.
        // SC_KEYMENU (Alt+Space, and also a lone Alt or F10) is only swallowed: the window's
        // OnKeyDown already opens the menu for Alt+Space, and without lParam the keys can't be
        // told apart here.
        public static void SystemMenu(Action show, int msg, IntPtr wParam, ref bool handled)
        {
            long w = wParam.ToInt64();
            if (msg == WM_SYSCOMMAND)
            {
                long cmd = w & 0xFFF0;
                if (cmd == SC_MOUSEMENU)
                {
                    show();
                    handled = true;
                }
                else if (cmd == SC_KEYMENU)
                {
                    handled = true;
                }
            }
            else if (msg == WM_NCRBUTTONUP && (w == HTCAPTION || w == HTSYSMENU))
            {
                show();
                handled = true;
            }
        }

        // The text sent with WM_COPYDATA (UTF-16).
        public static string ReceiveString(IntPtr lParam)
        {
            var data = Marshal.PtrToStructure<NativeMethods.COPYDATASTRUCT>(lParam);
            if (data.lpData == IntPtr.Zero || data.cbData <= 0) return string.Empty;
            return Marshal.PtrToStringUni(data.lpData, data.cbData / 2).TrimEnd('\0');
        }

        public static void SendString(IntPtr hwnd, string text)
        {
            IntPtr str = Marshal.StringToHGlobalUni(text);
            IntPtr ptr = Marshal.AllocHGlobal(Marshal.SizeOf<NativeMethods.COPYDATASTRUCT>());
            try
            {
                var data = new NativeMethods.COPYDATASTRUCT { dwData = IntPtr.Zero, cbData = (text.Length + 1) * 2, lpData = str };
                Marshal.StructureToPtr(data, ptr, false);
                SendMessage(hwnd, WM_COPYDATA, IntPtr.Zero, ptr);
            }
            finally
            {
                Marshal.FreeHGlobal(ptr);
                Marshal.FreeHGlobal(str);
            }
        }

        #endregion

        #region Window placement

        // "left,top,right,bottom,maximized" of the normal (restored) rectangle, in pixels.
        public static string GetWindowPosition(Window w)
        {
            var wp = new NativeMethods.WINDOWPLACEMENT { length = Marshal.SizeOf<NativeMethods.WINDOWPLACEMENT>() };
            if (!NativeMethods.GetWindowPlacement(new WindowInteropHelper(w).Handle, ref wp)) return string.Empty;
            NativeMethods.RECT r = wp.rcNormalPosition;
            int max = wp.showCmd == SW_SHOWMAXIMIZED ? 1 : 0;
            return string.Join(",", new[] { r.Left, r.Top, r.Right, r.Bottom, max }.Select(n => n.ToString(CultureInfo.InvariantCulture)));
        }

        // Call from OnSourceInitialized; a minimized window comes back as normal.
        public static void SetWindowPosition(string text, Window w)
        {
            if (!Parse(text, out int[] v)) return;
            var wp = new NativeMethods.WINDOWPLACEMENT
            {
                length = Marshal.SizeOf<NativeMethods.WINDOWPLACEMENT>(),
                showCmd = v[4] != 0 ? SW_SHOWMAXIMIZED : SW_SHOWNORMAL,
                rcNormalPosition = new NativeMethods.RECT { Left = v[0], Top = v[1], Right = v[2], Bottom = v[3] },
            };
            NativeMethods.SetWindowPlacement(new WindowInteropHelper(w).Handle, ref wp);
        }

        public static bool GetWindowSize(string text, out int w, out int h)
        {
            w = h = 0;
            if (!Parse(text, out int[] v)) return false;
            w = v[2] - v[0];
            h = v[3] - v[1];
            return true;
        }

        private static bool Parse(string text, out int[] values)
        {
            values = new int[5];
            string[] parts = text.Split(',');
            if (parts.Length != 5) return false;
            for (int i = 0; i < 5; i++)
            {
                if (!int.TryParse(parts[i], NumberStyles.Integer, CultureInfo.InvariantCulture, out values[i])) return false;
            }
            return values[2] > values[0] && values[3] > values[1];
        }

        #endregion

        #region Screen

        // The primary monitor's rectangle in pixels.
        public static Rect GetPrimaryScreen()
        {
            return new Rect(0, 0, NativeMethods.GetSystemMetrics(NativeMethods.SM_CXSCREEN), NativeMethods.GetSystemMetrics(NativeMethods.SM_CYSCREEN));
        }

        #endregion
    }

    // Native declarations used across this library.
    internal static class NativeMethods
    {
        #region Constants

        public const int SM_CXSCREEN = 0;
        public const int SM_CYSCREEN = 1;
        public const int SM_CYCAPTION = 4;
        public const int SM_CXSIZEFRAME = 32;
        public const int SM_CYSIZEFRAME = 33;
        public const int SM_CXPADDEDBORDER = 92;
        public const uint MONITOR_DEFAULTTONEAREST = 2;

        #endregion

        #region Structures

        [StructLayout(LayoutKind.Sequential)]
        public struct RECT
        {
            public int Left;
            public int Top;
            public int Right;
            public int Bottom;
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct POINT
        {
            public int X;
            public int Y;
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct WINDOWPLACEMENT
        {
            public int length;
            public int flags;
            public int showCmd;
            public POINT ptMinPosition;
            public POINT ptMaxPosition;
            public RECT rcNormalPosition;
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct MONITORINFO
        {
            public int cbSize;
            public RECT rcMonitor;
            public RECT rcWork;
            public uint dwFlags;
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct COPYDATASTRUCT
        {
            public IntPtr dwData;
            public int cbData;
            public IntPtr lpData;
        }

        public delegate bool MonitorEnumProc(IntPtr hMonitor, IntPtr hdcMonitor, ref RECT lprcMonitor, IntPtr dwData);

        #endregion

        #region user32

        [DllImport("user32.dll")]
        public static extern bool GetWindowPlacement(IntPtr hWnd, ref WINDOWPLACEMENT lpwndpl);

        [DllImport("user32.dll")]
        public static extern bool SetWindowPlacement(IntPtr hWnd, ref WINDOWPLACEMENT lpwndpl);

        [DllImport("user32.dll")]
        public static extern int GetSystemMetrics(int nIndex);

        [DllImport("user32.dll")]
        public static extern uint GetDpiForSystem();

        [DllImport("user32.dll")]
        public static extern uint GetDpiForWindow(IntPtr hwnd);

        [DllImport("user32.dll")]
        public static extern IntPtr MonitorFromWindow(IntPtr hwnd, uint dwFlags);

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        public static extern bool GetMonitorInfo(IntPtr hMonitor, ref MONITORINFO lpmi);

        [DllImport("user32.dll")]
        public static extern bool EnumDisplayMonitors(IntPtr hdc, IntPtr lprcClip, MonitorEnumProc lpfnEnum, IntPtr dwData);

        [DllImport("user32.dll")]
        public static extern IntPtr GetDC(IntPtr hWnd);

        [DllImport("user32.dll")]
        public static extern int ReleaseDC(IntPtr hWnd, IntPtr hDC);

        #endregion

        #region gdi32

        public const uint SRCCOPY = 0x00CC0020;
        public const uint CAPTUREBLT = 0x40000000;

        [DllImport("gdi32.dll")]
        public static extern IntPtr CreateCompatibleDC(IntPtr hdc);

        [DllImport("gdi32.dll")]
        public static extern IntPtr CreateCompatibleBitmap(IntPtr hdc, int cx, int cy);

        [DllImport("gdi32.dll")]
        public static extern IntPtr SelectObject(IntPtr hdc, IntPtr h);

        [DllImport("gdi32.dll")]
        public static extern bool BitBlt(IntPtr hdc, int x, int y, int cx, int cy, IntPtr hdcSrc, int x1, int y1, uint rop);

        [DllImport("gdi32.dll")]
        public static extern bool DeleteDC(IntPtr hdc);

        [DllImport("gdi32.dll")]
        public static extern bool DeleteObject(IntPtr ho);

        #endregion

        #region Others

        [DllImport("dwmapi.dll")]
        public static extern int DwmSetWindowAttribute(IntPtr hwnd, int dwAttribute, ref int pvAttribute, int cbAttribute);

        [DllImport("kernel32.dll")]
        public static extern uint SetThreadExecutionState(uint esFlags);

        #endregion

        // The monitor that holds most of the window, as its rectangle and flags.
        public static MONITORINFO MonitorOf(IntPtr hwnd)
        {
            var mi = new MONITORINFO { cbSize = Marshal.SizeOf<MONITORINFO>() };
            GetMonitorInfo(MonitorFromWindow(hwnd, MONITOR_DEFAULTTONEAREST), ref mi);
            return mi;
        }
    }
}
