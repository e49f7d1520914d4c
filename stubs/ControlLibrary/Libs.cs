// Replacement for the maker's ControlLibrary (not the original library): setting-text parsing, media URIs, and screen / DPI / frame measurements.
using System.Globalization;
using System.Windows;
using System.Windows.Media;

namespace ControlLibrary
{
    public static class Libs
    {
        #region Settings

        // Reads the text as T (Version, string, int, double, bool or Color); the fallback when it can't.
        public static T CheckValue<T>(this string text, T fallback)
        {
            object? value = null;
            if (typeof(T) == typeof(string))
            {
                value = text;
            }
            else if (typeof(T) == typeof(Version))
            {
                if (Version.TryParse(text, out Version? v)) value = v;
            }
            else if (typeof(T) == typeof(int))
            {
                if (int.TryParse(text, NumberStyles.Integer, CultureInfo.CurrentCulture, out int i)) value = i;
            }
            else if (typeof(T) == typeof(double))
            {
                if (double.TryParse(text, NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.CurrentCulture, out double d)) value = d;
            }
            else if (typeof(T) == typeof(bool))
            {
                if (bool.TryParse(text, out bool b)) value = b;
            }
            else if (typeof(T) == typeof(Color))
            {
                try
                {
                    value = ColorConverter.ConvertFromString(text);
                }
                catch
                {
                    // Not a colour: the fallback is used.
                }
            }
            return value is T result ? result : fallback;
        }

        #endregion

        #region Media

        public static Uri MediaUri(string file)
        {
            return new Uri(System.IO.Path.GetFullPath(file), UriKind.Absolute);
        }

        #endregion

        #region Screen and DPI

        // The system DPI as a scale (1.5 at 144 dpi).
        public static DpiScale GetPrimaryScreenScale()
        {
            double scale = NativeMethods.GetDpiForSystem() / 96.0;
            return new DpiScale(scale, scale);
        }

        // The DPI of the window's monitor as a scale.
        public static DpiScale GetDpi(IntPtr hwnd)
        {
            double scale = DpiHelper.GetDisplayScaleFactor(hwnd);
            return new DpiScale(scale, scale);
        }

        // The rectangle of the window's monitor, in pixels.
        public static Rect GetScreen(IntPtr hwnd)
        {
            NativeMethods.RECT r = NativeMethods.MonitorOf(hwnd).rcMonitor;
            return new Rect(r.Left, r.Top, r.Right - r.Left, r.Bottom - r.Top);
        }

        // Pixels from the window's outer top-left corner to its client area: the sizing frame
        // across, and the frame plus the caption down (the padded border has one metric for both).
        public static void BorderSize(out int x, out int y)
        {
            x = NativeMethods.GetSystemMetrics(NativeMethods.SM_CXSIZEFRAME) + NativeMethods.GetSystemMetrics(NativeMethods.SM_CXPADDEDBORDER);
            y = NativeMethods.GetSystemMetrics(NativeMethods.SM_CYSIZEFRAME) + NativeMethods.GetSystemMetrics(NativeMethods.SM_CXPADDEDBORDER) + CaptionHeight;
        }

        // The caption bar's height in pixels; a maximized window's client area starts this far
        // below the top of the screen (its frame lies outside the screen).
        public static int CaptionHeight
        {
            get { return NativeMethods.GetSystemMetrics(NativeMethods.SM_CYCAPTION); }
        }

        // False when the primary screen's work area can't hold the 900 x 640 main window.
        public static bool ExecutionCheck()
        {
            Rect area = SystemParameters.WorkArea;
            return area.Width >= 900 && area.Height >= 640;
        }

        #endregion
    }
}
