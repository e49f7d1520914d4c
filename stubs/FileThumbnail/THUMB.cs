// Replacement for the maker's FileThumbnail (not the original library): a scene picture and its time in the video.
using System.Windows.Media.Imaging;

namespace FileThumbnail
{
    public class THUMB
    {
        public THUMB(BitmapSource image, TimeSpan time)
        {
            Image = image;
            this.time = time;
        }

        public BitmapSource Image { get; set; }

        public TimeSpan time { get; set; }
    }
}
