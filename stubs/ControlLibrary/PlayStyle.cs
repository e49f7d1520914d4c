// Replacement for the maker's ControlLibrary (not the original library): how playback resumes at a stored position.
namespace ControlLibrary
{
    public enum PlayStyle
    {
        Ask,    // ask whether to resume at the stored position
        Auto,   // never resume; start from the beginning
        Always, // resume without asking
    }
}
