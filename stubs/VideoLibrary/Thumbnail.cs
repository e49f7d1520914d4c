// Stand-in for the maker's native frame grabber VideoLibrary (not the original library): takes frames of a video
// with WPF's MediaPlayer on the calling (UI) thread.
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using FileThumbnail;

namespace VideoLibrary
{
    public static class Thumbnail
    {
        #region Settings
        // How long to wait for the video to open.
        const int OpenTimeoutMs = 5000;

        // There's no event for a seek completing, so the frame is given this long to arrive.
        const int SeekWaitMs = 300;

        /// <summary>The stand-in is always present.</summary>
        public static bool DllPath => true;
        #endregion

        #region Public
        /// <summary>The frame at position, width pixels wide; null when the video can't be opened.</summary>
        public static async Task<BitmapSource?> SceneToImage(string path, TimeSpan position, int width)
        {
            MediaPlayer? player = await OpenAsync(path, CancellationToken.None);
            if (player == null) return null;
            try
            {
                return await TakeFrame(player, position, width, CancellationToken.None);
            }
            finally
            {
                player.Close();
            }
        }

        /// <summary>
        /// count frames evenly spread over the video, width pixels wide; empty when the video
        /// can't be opened. Throws OperationCanceledException when token is cancelled.
        /// </summary>
        public static async Task<List<THUMB>> ToThumbnails(string path, int count, int width, CancellationToken token)
        {
            List<THUMB> list = new List<THUMB>();
            MediaPlayer? player = await OpenAsync(path, token);
            if (player == null) return list;
            try
            {
                if (!player.NaturalDuration.HasTimeSpan) return list;
                TimeSpan duration = player.NaturalDuration.TimeSpan;
                for (int i = 0; i < count; i++)
                {
                    token.ThrowIfCancellationRequested();
                    TimeSpan position = duration * ((i + 0.5) / count);
                    list.Add(new THUMB(await TakeFrame(player, position, width, token), position));
                }
                return list;
            }
            finally
            {
                player.Close();
            }
        }
        #endregion

        #region Frame taking
        // Opens path muted and paused; null when it fails, times out or has no picture.
        static async Task<MediaPlayer?> OpenAsync(string path, CancellationToken token)
        {
            MediaPlayer player = new MediaPlayer { IsMuted = true, ScrubbingEnabled = true };
            TaskCompletionSource<bool> opened = new TaskCompletionSource<bool>();
            player.MediaOpened += (s, e) => opened.TrySetResult(true);
            player.MediaFailed += (s, e) => opened.TrySetResult(false);
            player.Open(new Uri(path));

            Task done = await Task.WhenAny(opened.Task, Task.Delay(OpenTimeoutMs, token));
            if (done != opened.Task || !opened.Task.Result || player.NaturalVideoWidth == 0 || player.NaturalVideoHeight == 0)
            {
                player.Close();
                token.ThrowIfCancellationRequested();
                return null;
            }
            player.Pause();
            return player;
        }

        // Seeks to position and draws the frame into a frozen bitmap width pixels wide.
        static async Task<BitmapSource> TakeFrame(MediaPlayer player, TimeSpan position, int width, CancellationToken token)
        {
            player.Position = position;
            await Task.Delay(SeekWaitMs, token);

            int height = Math.Max(1, width * player.NaturalVideoHeight / player.NaturalVideoWidth);
            DrawingVisual visual = new DrawingVisual();
            using (DrawingContext dc = visual.RenderOpen())
            {
                dc.DrawVideo(player, new Rect(0, 0, width, height));
            }
            RenderTargetBitmap bitmap = new RenderTargetBitmap(width, height, 96, 96, PixelFormats.Pbgra32);
            bitmap.Render(visual);
            bitmap.Freeze();
            return bitmap;
        }
        #endregion
    }
}
