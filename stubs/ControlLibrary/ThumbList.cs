// Replacement for the maker's ControlLibrary (not the original library): the scene list of the open
// video (favourites and evenly spaced scenes) as a popup over the window; choosing one reports its time.
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using FileThumbnail;

namespace ControlLibrary
{
    public class ThumbList : Popup
    {
        #region Events
        public delegate string GetMediaPathHandler();

        /// <summary>Gives the open file, whose name is the list's title.</summary>
        public event GetMediaPathHandler? GetMediaPath;

        public delegate void SceneSelectedHandler(object sender, TimeSpan time);

        /// <summary>Raised with the time of the chosen scene.</summary>
        public event SceneSelectedHandler? SceneSelected;
        #endregion

        private ThumbnailImage? thumb;
        private Window? owner;

        public ThumbList()
        {
            Placement = PlacementMode.Center;
            StaysOpen = false;
        }

        #region Public methods
        /// <summary>Takes the thumbnails of the open video.</summary>
        public void Active(ThumbnailImage thumb)
        {
            this.thumb = thumb;
        }

        /// <summary>True when the thumbnails are made; otherwise tells the user so.</summary>
        public bool isReady(Window owner)
        {
            if (thumb != null && thumb.isThumb) return true;
            MsgBox.PopupTip(owner, "The scene list is not ready yet.");
            return false;
        }

        /// <summary>Opens the list over the window.</summary>
        public void PopupMenu(Window owner)
        {
            if (!isReady(owner)) return;

            var panel = new StackPanel();
            panel.Children.Add(new TextBlock
            {
                Text = Path.GetFileName(GetMediaPath?.Invoke() ?? ""),
                FontWeight = FontWeights.Bold,
                Margin = new Thickness(2, 0, 2, 4),
            });
            AddGroup(panel, "Favorites", thumb!.vThumb1);
            AddGroup(panel, "Scenes", thumb.vThumb2);

            var frame = new Border
            {
                Background = new SolidColorBrush(Color.FromArgb(0xF0, 0x20, 0x20, 0x20)),
                Padding = new Thickness(6),
                Width = owner.ActualWidth * 0.9,
                MaxHeight = owner.ActualHeight * 0.9,
                Child = new ScrollViewer
                {
                    VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                    HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
                    Content = panel,
                },
            };
            TextElement.SetForeground(frame, Brushes.White);
            Child = frame;

            // Escape would close the main window: while the list is open it closes the list.
            this.owner = owner;
            owner.PreviewKeyDown -= Owner_PreviewKeyDown;
            owner.PreviewKeyDown += Owner_PreviewKeyDown;

            PlacementTarget = owner;
            IsOpen = true;
        }
        #endregion

        #region Building and closing
        // A heading and a wrapped row of scene buttons.
        private void AddGroup(StackPanel panel, string title, List<THUMB> list)
        {
            panel.Children.Add(new TextBlock { Text = title, Margin = new Thickness(2, 4, 2, 2) });
            var wrap = new WrapPanel();
            foreach (THUMB item in list)
            {
                // Not focusable, so keyboard focus stays with the window.
                var button = new Button { Content = ScenePopup.Scene(item, 120), Margin = new Thickness(2), Focusable = false };
                button.Click += (s, e) =>
                {
                    IsOpen = false;
                    SceneSelected?.Invoke(this, item.time);
                };
                wrap.Children.Add(button);
            }
            panel.Children.Add(wrap);
        }

        private void Owner_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key != Key.Escape) return;
            IsOpen = false;
            e.Handled = true;
        }

        protected override void OnClosed(EventArgs e)
        {
            base.OnClosed(e);
            if (owner != null) owner.PreviewKeyDown -= Owner_PreviewKeyDown;
            owner = null;
        }
        #endregion
    }
}
