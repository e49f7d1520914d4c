// Replacement for the maker's ControlLibrary (not the original library): message boxes owned by a window, and a short self-closing note.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Threading;

namespace ControlLibrary
{
    public static class MsgBox
    {
        #region Message boxes

        public static void Show(Window owner, string text, string caption)
        {
            MessageBox.Show(owner, text, caption);
        }

        public static MessageBoxResult Show(Window owner, string text, string caption, MessageBoxButton button, MessageBoxImage icon)
        {
            return MessageBox.Show(owner, text, caption, button, icon);
        }

        #endregion

        #region Popup note

        // Shows the text centred over the window and closes it after about two seconds.
        public static void PopupTip(Window owner, string text)
        {
            var popup = new Popup
            {
                PlacementTarget = owner,
                Placement = PlacementMode.Center,
                AllowsTransparency = true,
                Child = new Border
                {
                    Background = SystemColors.InfoBrush,
                    BorderBrush = SystemColors.ActiveBorderBrush,
                    BorderThickness = new Thickness(1),
                    Padding = new Thickness(12, 6, 12, 6),
                    Child = new TextBlock { Text = text, Foreground = SystemColors.InfoTextBrush, FontSize = 14 },
                },
            };
            var timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(2) };
            timer.Tick += (s, e) =>
            {
                timer.Stop();
                popup.IsOpen = false;
            };
            popup.IsOpen = true;
            timer.Start();
        }

        #endregion
    }
}
