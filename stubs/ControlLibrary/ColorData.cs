// Replacement for the maker's ControlLibrary (not the original library): one entry of the background-colour list.
using System.Windows.Media;

namespace ControlLibrary
{
    public class ColorData
    {
        public ColorData(Color code, string name)
        {
            Code = code;
            Name = name;
        }

        public Color Code { get; }

        public string Name { get; }
    }
}
