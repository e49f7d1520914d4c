// Replacement for the maker's ControlLibrary (not the original library): the library's message text.
namespace ControlLibrary.Properties
{
    public static class Resources
    {
        // Shown when the screen's work area is smaller than the main window.
        public static string W_ResEmpty => "The screen is too small for this program's window (900 x 640 needed). Parts of the window may be out of sight.";
    }
}
