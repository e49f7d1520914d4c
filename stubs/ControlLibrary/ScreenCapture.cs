// Replacement for the maker's ControlLibrary (not the original library): captures each monitor to a PNG file, the see-through background.
using System.IO;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media.Imaging;
using FileThumbnail;

namespace ControlLibrary
{
    public class ScreenCapture
    {
        private readonly string folder;

        // The monitors of the last capture (in pixels) and their files.
        private readonly List<(Rect Screen, string File)> captured = new();

        public ScreenCapture(string folder)
        {
            this.folder = folder;
        }

        // Saves each monitor as "Screen{index}.png" in the folder; clearOld (at start-up) also
        // deletes the files left by an earlier run that had more monitors.
        public void CaptureAll(bool clearOld)
        {
            captured.Clear();
            var monitors = new List<NativeMethods.RECT>();
            NativeMethods.EnumDisplayMonitors(IntPtr.Zero, IntPtr.Zero, (IntPtr hMonitor, IntPtr hdc, ref NativeMethods.RECT rc, IntPtr data) =>
            {
                var mi = new NativeMethods.MONITORINFO { cbSize = System.Runtime.InteropServices.Marshal.SizeOf<NativeMethods.MONITORINFO>() };
                if (NativeMethods.GetMonitorInfo(hMonitor, ref mi)) monitors.Add(mi.rcMonitor);
                return true;
            }, IntPtr.Zero);

            for (int i = 0; i < monitors.Count; i++)
            {
                NativeMethods.RECT r = monitors[i];
                ThumbnailImage.SceneToFile(FileName(i), Capture(r));
                captured.Add((new Rect(r.Left, r.Top, r.Right - r.Left, r.Bottom - r.Top), FileName(i)));
            }

            if (!clearOld) return;
            for (int i = monitors.Count; File.Exists(FileName(i)); i++)
            {
                File.Delete(FileName(i));
            }
        }

        // The capture of the monitor that holds the window; false when there is none.
        public bool GetFile(IntPtr hwnd, out string file)
        {
            Rect screen = Libs.GetScreen(hwnd);
            file = captured.Find(c => c.Screen == screen).File ?? string.Empty;
            return File.Exists(file);
        }

        private string FileName(int index)
        {
            return Path.Combine(folder, $"Screen{index}.png");
        }

        // Copies the screen area into a bitmap with GDI.
        private static BitmapSource Capture(NativeMethods.RECT r)
        {
            int w = r.Right - r.Left;
            int h = r.Bottom - r.Top;
            IntPtr screenDC = NativeMethods.GetDC(IntPtr.Zero);
            IntPtr memDC = NativeMethods.CreateCompatibleDC(screenDC);
            IntPtr bitmap = NativeMethods.CreateCompatibleBitmap(screenDC, w, h);
            IntPtr old = NativeMethods.SelectObject(memDC, bitmap);
            try
            {
                NativeMethods.BitBlt(memDC, 0, 0, w, h, screenDC, r.Left, r.Top, NativeMethods.SRCCOPY | NativeMethods.CAPTUREBLT);
                NativeMethods.SelectObject(memDC, old);
                BitmapSource source = Imaging.CreateBitmapSourceFromHBitmap(bitmap, IntPtr.Zero, Int32Rect.Empty, BitmapSizeOptions.FromEmptyOptions());

                // Stamped with the system DPI so that, loaded back, the image is as large in
                // device-independent units as the screen it shows.
                double dpi = NativeMethods.GetDpiForSystem();
                int stride = (w * source.Format.BitsPerPixel + 7) / 8;
                byte[] pixels = new byte[stride * h];
                source.CopyPixels(pixels, stride, 0);
                return BitmapSource.Create(w, h, dpi, dpi, source.Format, null, pixels, stride);
            }
            finally
            {
                NativeMethods.DeleteObject(bitmap);
                NativeMethods.DeleteDC(memDC);
                NativeMethods.ReleaseDC(IntPtr.Zero, screenDC);
            }
        }
    }
}
