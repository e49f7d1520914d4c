// Replacement for the maker's ControlLibrary (not the original library): follows the system's light/dark app theme for the window caption and the colour drop-down.
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using Microsoft.Win32;

namespace ControlLibrary
{
    public class ColorTheme
    {
        private const int WM_SETTINGCHANGE = 0x001A;
        private const int DWMWA_USE_IMMERSIVE_DARK_MODE = 20;
        private const string PersonalizeKey = @"Software\Microsoft\Windows\CurrentVersion\Themes\Personalize";

        public ColorTheme()
        {
        }

        #region Window theme

        public bool DarkMode { get; private set; }

        // Gives the window's caption the system's app theme; forceLight keeps it light whatever
        // the system says.
        public void Setup(Window window, bool forceLight)
        {
            DarkMode = !forceLight && !AppsUseLightTheme();
            int value = DarkMode ? 1 : 0;
            NativeMethods.DwmSetWindowAttribute(new WindowInteropHelper(window).Handle, DWMWA_USE_IMMERSIVE_DARK_MODE, ref value, sizeof(int));
        }

        // Applies the theme again when the system's colour setting changes; true when it did.
        public bool CheckTheme(Window window, int msg, IntPtr lParam, bool forceLight)
        {
            if (msg != WM_SETTINGCHANGE || lParam == IntPtr.Zero) return false;
            if (Marshal.PtrToStringUni(lParam) != "ImmersiveColorSet") return false;
            Setup(window, forceLight);
            return true;
        }

        private static bool AppsUseLightTheme()
        {
            using RegistryKey? key = Registry.CurrentUser.OpenSubKey(PersonalizeKey);
            return key?.GetValue("AppsUseLightTheme") is not int light || light != 0;
        }

        #endregion

        #region Drop-down colours

        // The colour combo box's drop-down takes the board's colour (dark grey in dark
        // see-through mode), so each swatch is seen against the background it would be
        // compared with; the highlighted row takes the inverted colour.
        public static void ComboBoxTheme(bool dark, Color background)
        {
            Color back = dark ? Color.FromRgb(0x20, 0x20, 0x20) : Color.FromRgb(background.R, background.G, background.B);
            ResourceDictionary res = Application.Current.Resources;
            res[SystemColors.WindowBrushKey] = new SolidColorBrush(back);
            res[SystemColors.HighlightBrushKey] = new SolidColorBrush(ColorCheck.Inverted(back));
        }

        #endregion
    }
}
