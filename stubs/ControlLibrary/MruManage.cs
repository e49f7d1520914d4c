// Replacement for the maker's ControlLibrary (not the original library): the recent-files list and the menus that show it.
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using FileThumbnail;

namespace ControlLibrary
{
    public class MruManage
    {
        #region Fields

        private const int IconWidth = 48;

        private readonly bool isImage;
        private readonly List<string> list = new();
        private readonly List<ItemCollection> menus = new();
        private string workPath = string.Empty;
        private int max = 20;
        private bool check;
        private string[] exts = [];

        #endregion

        #region Constructors and properties

        /// <param name="image">Menu items show the file's stored scene picture.</param>
        public MruManage(bool image)
        {
            isImage = image;
        }

        /// <summary>The recent files, newest first.</summary>
        public List<string> MRUList => list;

        public int Count => list.Count;

        /// <summary>Raised when an entry is chosen; sender is the file's path.</summary>
        public event RoutedEventHandler? ClickEvent;

        /// <summary>Raised by the "Open..." item; sender is this manager.</summary>
        public event RoutedEventHandler? OpenFileEvent;

        #endregion

        #region List

        public void Initialize(string workPath, int max, bool check, string[] exts)
        {
            this.workPath = workPath;
            this.max = max;
            this.check = check;
            this.exts = exts.Select(e => e.ToLower()).ToArray();
        }

        /// <summary>Replaces the list with the one read back from the settings file.</summary>
        public void Create(List<string> list)
        {
            this.list.Clear();
            this.list.AddRange(list.Take(max));
            Refresh();
        }

        /// <summary>Puts the path first; an empty path only refreshes the menus.</summary>
        public void Update(string path)
        {
            if (!string.IsNullOrEmpty(path))
            {
                list.RemoveAll(p => string.Equals(p, path, StringComparison.OrdinalIgnoreCase));
                list.Insert(0, path);
                if (list.Count > max) list.RemoveRange(max, list.Count - max);
            }
            Refresh();
        }

        public void Remove(string path)
        {
            list.RemoveAll(p => string.Equals(p, path, StringComparison.OrdinalIgnoreCase));
            Refresh();
        }

        /// <summary>At start: drops the entries whose file is gone (when check is on).</summary>
        public void CheckMRU(Window owner, string title)
        {
            if (check) list.RemoveAll(p => !File.Exists(p));
            Refresh();
        }

        /// <summary>The file's scene picture was rewritten; pictures are read fresh, so rebuilding the menus is enough.</summary>
        public Task ImageUpdate(string path)
        {
            Refresh();
            return Task.CompletedTask;
        }

        #endregion

        #region Menus

        /// <summary>Registers a menu that is refilled whenever the list changes.</summary>
        public void SetMenu(ItemCollection items)
        {
            menus.Add(items);
            Refresh();
        }

        /// <summary>Fills the (already cleared) items with the list, plus "Open..." with withOpen.</summary>
        public void Update(ItemCollection? items, bool withOpen)
        {
            if (items == null) return;

            foreach (string path in list) items.Add(CreateItem(path));

            if (withOpen)
            {
                items.Add(new Separator());
                var open = new MenuItem { Header = "Open..." };
                open.Click += (s, e) => OpenFileEvent?.Invoke(this, e);
                items.Add(open);
            }
        }

        private void Refresh()
        {
            foreach (var items in menus)
            {
                items.Clear();
                Update(items, false);
            }
        }

        private MenuItem CreateItem(string path)
        {
            var item = new MenuItem
            {
                // Doubled underscores so they show instead of becoming access keys.
                Header = Path.GetFileName(path).Replace("_", "__"),
                ToolTip = path,
                Icon = LoadIcon(path)
            };
            item.Click += (s, e) => ClickEvent?.Invoke(path, e);
            return item;
        }

        /// <summary>The file's stored scene picture, read without keeping the file open.</summary>
        private Image? LoadIcon(string path)
        {
            if (!isImage || exts.Contains(Path.GetExtension(path).ToLower())) return null;

            string file = Path.Combine(workPath, ThumbnailImage.NameConvert(path) + ".png");
            if (!File.Exists(file)) return null;

            try
            {
                var bmp = new BitmapImage();
                using (var fs = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
                {
                    bmp.BeginInit();
                    bmp.CacheOption = BitmapCacheOption.OnLoad;
                    bmp.DecodePixelWidth = IconWidth;
                    bmp.StreamSource = fs;
                    bmp.EndInit();
                }
                bmp.Freeze();
                return new Image { Source = bmp, Width = IconWidth };
            }
            catch
            {
                // A picture being rewritten or damaged just leaves the item without one.
                return null;
            }
        }

        #endregion
    }
}
