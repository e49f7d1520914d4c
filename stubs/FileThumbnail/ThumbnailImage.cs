// Replacement for the maker's FileThumbnail (not the original library): favourite and scene pictures of a video, and scene pictures saved as PNG.
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Windows.Media.Imaging;

namespace FileThumbnail
{
    public class ThumbnailImage
    {
        #region Events
        public delegate void EndThumbnailHandler(object sender, bool success);

        /// <summary>Raised when a Thumbnail run ends: true when both lists are filled.</summary>
        public event EndThumbnailHandler? EndThumbnail;

        public delegate Task<List<THUMB>> ToThumbnailsHandler(string path, int count, int width, CancellationToken token);

        /// <summary>The program hooks its scene grabber here.</summary>
        public static event ToThumbnailsHandler? ToThumbnails;
        #endregion

        #region Fields and properties
        readonly int _maxFavourites;
        // Favourites in the order they were added, so the oldest can be dropped.
        readonly List<THUMB> _added = new List<THUMB>();
        CancellationTokenSource? _cts;
        string _path = string.Empty;
        int _width = 200;

        public ThumbnailImage(int maxFavourites)
        {
            _maxFavourites = maxFavourites;
        }

        public bool isThumb { get; private set; }

        /// <summary>Favourites, in time order. The same list for the object's whole life.</summary>
        public List<THUMB> vThumb1 { get; } = new List<THUMB>();

        /// <summary>Evenly spaced scenes. The same list for the object's whole life.</summary>
        public List<THUMB> vThumb2 { get; } = new List<THUMB>();
        #endregion

        #region Thumbnails of a video
        /// <summary>
        /// Refills vThumb1 with the favourites at marks (TimeSpan ticks) and vThumb2 with count
        /// scenes, width pixels wide, then raises EndThumbnail.
        /// </summary>
        public async Task Thumbnail(string path, List<long> marks, int width, int count)
        {
            // An earlier run is cancelled and forgotten: it no longer touches the lists or reports.
            _cts?.Cancel();
            CancellationTokenSource cts = new CancellationTokenSource();
            _cts = cts;
            CancellationToken token = cts.Token;

            _path = path;
            _width = width;
            vThumb1.Clear();
            vThumb2.Clear();
            _added.Clear();
            isThumb = false;

            bool success = false;
            try
            {
                ToThumbnailsHandler? toThumbnails = ToThumbnails;
                if (toThumbnails != null)
                {
                    // WaitAsync gives up at once on cancel, so a cancelled run reports before the
                    // next video's EndThumbnail handler is hooked; the checks after each await
                    // keep a cancelled run from touching the lists.
                    foreach (long mark in marks.Take(_maxFavourites))
                    {
                        BitmapSource? image = await ImageGenerator.GetScene(path, new TimeSpan(mark), width).WaitAsync(token);
                        token.ThrowIfCancellationRequested();
                        if (image != null) AddFavourite(new THUMB(image, new TimeSpan(mark)));
                    }

                    List<THUMB> scenes = await toThumbnails(path, count, width, token).WaitAsync(token);
                    token.ThrowIfCancellationRequested();
                    vThumb2.AddRange(scenes);
                    // No scenes means the video could not be read.
                    isThumb = success = 0 < scenes.Count;
                }
            }
            catch (Exception)
            {
                // Cancelled or failed: reported as false below.
            }

            if (_cts != cts) return;
            _cts = null;
            cts.Dispose();
            EndThumbnail?.Invoke(this, success);
        }

        /// <summary>Cancels a running Thumbnail.</summary>
        public void Cancel()
        {
            _cts?.Cancel();
        }

        /// <summary>Adds the scene at pos to the favourites.</summary>
        public async void Favorite(string path, TimeSpan pos)
        {
            try
            {
                BitmapSource? image = await ImageGenerator.GetScene(path, pos, _width);
                // Left out when there's no picture or another video was opened meanwhile.
                if (image == null || path != _path) return;
                AddFavourite(new THUMB(image, pos));
            }
            catch (Exception)
            {
                // An exception escaping an async void method would end the program.
            }
        }

        // Inserts in time order, dropping the oldest when there are more than _maxFavourites.
        void AddFavourite(THUMB thumb)
        {
            int index = vThumb1.FindIndex(t => thumb.time < t.time);
            vThumb1.Insert(index < 0 ? vThumb1.Count : index, thumb);
            _added.Add(thumb);
            if (_maxFavourites < _added.Count)
            {
                vThumb1.Remove(_added[0]);
                _added.RemoveAt(0);
            }
        }
        #endregion

        #region Scene files
        /// <summary>
        /// Saves the scene picture of media (image, else the frame at pos) as
        /// folder\NameConvert(media).png; nothing is written when there's no picture.
        /// </summary>
        public static async Task SceneToFile(string media, string folder, TimeSpan pos, BitmapSource? image, int width)
        {
            try
            {
                image ??= await ImageGenerator.GetScene(media, pos, width);
                if (image == null) return;
                SceneToFile(Path.Combine(folder, NameConvert(media) + ".png"), image);
            }
            catch (Exception)
            {
                // The caller goes on (e.g. closing the window) whether or not it was saved.
            }
        }

        /// <summary>Saves image as a PNG file.</summary>
        public static void SceneToFile(string file, BitmapSource image)
        {
            PngBitmapEncoder encoder = new PngBitmapEncoder();
            encoder.Frames.Add(BitmapFrame.Create(image));
            using FileStream stream = new FileStream(file, FileMode.Create);
            encoder.Save(stream);
        }

        /// <summary>A file name standing for path and no other: hex SHA-256 of the lower-cased path.</summary>
        public static string NameConvert(string path)
        {
            return Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(path.ToLowerInvariant())));
        }
        #endregion
    }
}
