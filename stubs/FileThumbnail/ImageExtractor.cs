// Replacement for the maker's FileThumbnail (not the original library): the cover picture embedded in a music file.
using System.IO;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace FileThumbnail
{
    public enum ThumbnailType
    {
        Artwork
    }

    public static class ImageExtractor
    {
        /// <summary>
        /// The first picture in the file's tags, decoded width pixels wide and frozen;
        /// null when the file has none or can't be read.
        /// </summary>
        public static Task<ImageSource?> GetThumbnailAsync(string file, int width, int height, ThumbnailType type)
        {
            return Task.Run<ImageSource?>(() =>
            {
                try
                {
                    using TagLib.File tags = TagLib.File.Create(file);
                    TagLib.IPicture[] pictures = tags.Tag.Pictures;
                    if (pictures.Length == 0) return null;

                    BitmapImage bitmap = new BitmapImage();
                    bitmap.BeginInit();
                    bitmap.CacheOption = BitmapCacheOption.OnLoad;
                    bitmap.StreamSource = new MemoryStream(pictures[0].Data.Data);
                    if (0 < width) bitmap.DecodePixelWidth = width;
                    bitmap.EndInit();
                    // Frozen so it can be handed from this worker thread to the UI thread.
                    bitmap.Freeze();
                    return bitmap;
                }
                catch (Exception)
                {
                    return null;
                }
            });
        }
    }
}
