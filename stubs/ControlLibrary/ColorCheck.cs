// Replacement for the maker's ControlLibrary (not the original library): colour closeness and inversion, for keeping buttons visible on the background.
using System.Windows.Media;

namespace ControlLibrary
{
    public static class ColorCheck
    {
        // Colours closer than this in RGB space count as near.
        private const int Distance = 100;

        // True when the RGB parts of the two colours are close (alpha is ignored).
        public static bool NearColor(Color a, Color b)
        {
            int r = a.R - b.R;
            int g = a.G - b.G;
            int bl = a.B - b.B;
            return r * r + g * g + bl * bl < Distance * Distance;
        }

        // RGB inverted, alpha kept.
        public static Color Inverted(Color c)
        {
            return Color.FromArgb(c.A, (byte)(255 - c.R), (byte)(255 - c.G), (byte)(255 - c.B));
        }
    }
}
