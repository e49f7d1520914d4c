// Replacement for the maker's ControlLibrary (not the original library): keeps the screen saver and sleep away while media plays.
namespace ControlLibrary
{
    public static class Suppresses
    {
        private const uint ES_SYSTEM_REQUIRED = 0x00000001;
        private const uint ES_DISPLAY_REQUIRED = 0x00000002;
        private const uint ES_CONTINUOUS = 0x80000000;

        // True while playing keeps the display and system awake; false lets them idle again.
        public static void Saver(bool on)
        {
            NativeMethods.SetThreadExecutionState(on ? ES_CONTINUOUS | ES_DISPLAY_REQUIRED | ES_SYSTEM_REQUIRED : ES_CONTINUOUS);
        }
    }
}
