// Replacement for the maker's FileThumbnail (not the original library): the file extensions the program opens.
namespace FileThumbnail
{
    public static class MediaExtensions
    {
        // Formats Windows Media Player / WPF MediaElement plays (lower case, with the dot).
        public static readonly string[] Video = { ".mp4", ".m4v", ".mov", ".wmv", ".avi", ".mpg", ".mpeg", ".mkv", ".ts", ".m2ts", ".3gp" };

        public static readonly string[] Music = { ".mp3", ".m4a", ".wma", ".wav", ".aac", ".flac" };

        // Pictures WPF decodes (declared before Filter, which is built from it).
        static readonly string[] Picture = { ".bmp", ".jpg", ".jpeg", ".png", ".gif", ".tif", ".tiff", ".ico", ".wdp", ".jxr" };

        /// <summary>The open dialog's filter.</summary>
        public static readonly string Filter =
            "Media and pictures|" + string.Join(";", Video.Concat(Music).Concat(Picture).Select(e => "*" + e)) + "|All files|*.*";

        /// <summary>True for a video, music or picture extension (lower case, with the dot).</summary>
        public static bool isSupport(string ext)
        {
            return Video.Contains(ext) || Music.Contains(ext) || Picture.Contains(ext);
        }
    }
}
