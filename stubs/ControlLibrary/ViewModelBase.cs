// Replacement for the maker's ControlLibrary (not the original library): a base class that raises PropertyChanged for bound settings.
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace ControlLibrary
{
    public class ViewModelBase : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler? PropertyChanged;

        // Stores the value and raises PropertyChanged; false (and no event) when it is unchanged.
        protected bool SetProperty<T>(ref T field, T value, [CallerMemberName] string? name = null)
        {
            if (EqualityComparer<T>.Default.Equals(field, value)) return false;
            field = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
            return true;
        }
    }
}
