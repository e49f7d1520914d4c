// Replacement for the maker's FileThumbnail (not the original library): the hook through which a frame of a video is taken.
using System.Windows.Media.Imaging;

namespace FileThumbnail
{
    public static class ImageGenerator
    {
        public delegate Task<BitmapSource?> SceneToImageHandler(string path, TimeSpan position, int width);

        /// <summary>The one way to a frame of a video; the program hooks its frame grabber here.</summary>
        public static event SceneToImageHandler? SceneToImage;

        /// <summary>The frame at position, width pixels wide; null when nothing is hooked.</summary>
        internal static Task<BitmapSource?> GetScene(string path, TimeSpan position, int width)
        {
            return SceneToImage?.Invoke(path, position, width) ?? Task.FromResult<BitmapSource?>(null);
        }
    }
}
