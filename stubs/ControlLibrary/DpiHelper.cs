// Replacement for the maker's ControlLibrary (not the original library): the DPI-change message and a monitor's scale factor.
namespace ControlLibrary
{
    public static class DpiHelper
    {
        public const uint DpiChanged = 0x02E0;

        // The scale of the window's monitor, 1.0 = 96 dpi.
        public static double GetDisplayScaleFactor(IntPtr hwnd)
        {
            return NativeMethods.GetDpiForWindow(hwnd) / 96.0;
        }
    }
}
