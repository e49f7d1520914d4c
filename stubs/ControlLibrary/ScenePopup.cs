// Replacement for the maker's ControlLibrary (not the original library): a popup over the position
// slider that shows the video scene nearest the time under the mouse.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Media;
using FileThumbnail;

namespace ControlLibrary
{
    public class ScenePopup : Popup
    {
        private const double Pad = 3;
        private THUMB? shown;

        /// <summary>The evenly spaced scenes of the open video (refilled per video).</summary>
        public List<THUMB> ImageList { get; set; } = new List<THUMB>();

        public ScenePopup()
        {
            AllowsTransparency = true;
            Placement = PlacementMode.Top;
        }

        #region Scene under the mouse
        /// <summary>
        /// Shows the scene nearest location.X / sliderWidth * playTime (ms), centred above the
        /// mouse; dpi (the primary scale) sizes the picture to its own pixels.
        /// </summary>
        public void SetScene(Point location, double sliderWidth, double playTime, double dpi)
        {
            if (ImageList.Count == 0)
            {
                Child = null;
                shown = null;
                return;
            }

            double ms = location.X / sliderWidth * playTime;
            THUMB near = ImageList.MinBy(t => Math.Abs(t.time.TotalMilliseconds - ms))!;
            double width = near.Image.PixelWidth / dpi;
            if (near != shown)
            {
                shown = near;
                var frame = new Border
                {
                    Background = new SolidColorBrush(Color.FromArgb(0xE0, 0x20, 0x20, 0x20)),
                    Padding = new Thickness(Pad),
                    IsHitTestVisible = false,
                    Child = Scene(near, width),
                };
                TextElement.SetForeground(frame, Brushes.White);
                Child = frame;
            }
            HorizontalOffset = location.X - (width / 2 + Pad);
            VerticalOffset = -2;
        }
        #endregion

        #region Picture and time (shared with ThumbList)
        /// <summary>The scene's picture, width units wide, over its time as hh:mm:ss.</summary>
        internal static StackPanel Scene(THUMB thumb, double width)
        {
            var panel = new StackPanel();
            panel.Children.Add(new Image { Source = thumb.Image, Width = width });
            panel.Children.Add(new TextBlock
            {
                Text = thumb.time.ToString(@"hh\:mm\:ss"),
                HorizontalAlignment = HorizontalAlignment.Center,
            });
            return panel;
        }
        #endregion
    }
}
