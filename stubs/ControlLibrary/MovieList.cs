// Replacement for the maker's ControlLibrary (not the original library): the play list (positions and marks per file) kept in the settings file.
using System.Xml;
using FileThumbnail;

namespace ControlLibrary
{
    /// <summary>One played file: its last position and its marked scenes (ticks).</summary>
    public class PlayItem
    {
        public PlayItem(string path)
        {
            strPath = path;
        }

        public string strPath { get; set; }

        public long Position { get; set; }

        public List<long> Marks { get; set; } = new();
    }

    public class MovieList
    {
        #region Properties

        /// <summary>The play entries, newest first.</summary>
        public List<PlayItem> PlayList { get; } = new();

        /// <summary>The recent-files list read back from the settings file.</summary>
        public List<string> MRUList { get; } = new();

        #endregion

        #region Entries

        /// <summary>Adds a new entry at the front.</summary>
        public void Add(string path, TimeSpan pos)
        {
            PlayList.RemoveAll(p => IsPath(p, path));
            PlayList.Insert(0, new PlayItem(path) { Position = pos.Ticks });
        }

        /// <summary>Stores the position (and, with favourites, their times as marks) and moves the entry to the front.</summary>
        public void Rep(string path, TimeSpan pos, List<THUMB>? favourites = null)
        {
            var item = Find(path) ?? new PlayItem(path);
            item.Position = pos.Ticks;
            if (favourites != null) item.Marks = favourites.Select(t => t.time.Ticks).ToList();

            PlayList.Remove(item);
            PlayList.Insert(0, item);
        }

        /// <summary>False when the file has no entry; else its position and marks.</summary>
        public bool Search(string path, ref TimeSpan pos, List<long> marks)
        {
            var item = Find(path);
            if (item == null) return false;

            pos = new TimeSpan(item.Position);
            marks.AddRange(item.Marks);
            return true;
        }

        private PlayItem? Find(string path) => PlayList.Find(p => IsPath(p, path));

        private static bool IsPath(PlayItem item, string path) => string.Equals(item.strPath, path, StringComparison.OrdinalIgnoreCase);

        #endregion

        #region Settings file

        /// <summary>
        /// Writes one PlayList element: the play entries of files in the recent list first, then the
        /// others (at most max), and the recent list in order (at most max).
        /// </summary>
        public void Save(XmlWriter w, List<string> mru, int max)
        {
            w.WriteStartElement("PlayList");

            // OrderBy is stable, so each group keeps its newest-first order.
            var items = PlayList.OrderBy(p => !mru.Contains(p.strPath, StringComparer.OrdinalIgnoreCase)).Take(max);
            foreach (var item in items)
            {
                w.WriteStartElement("Item");
                w.WriteAttributeString("Path", item.strPath);
                w.WriteAttributeString("Position", $"{item.Position}");
                w.WriteAttributeString("Marks", string.Join(",", item.Marks));
                w.WriteEndElement();
            }

            foreach (string path in mru.Take(max)) w.WriteElementString("MRU", path);

            w.WriteEndElement();
        }

        /// <summary>
        /// Reads the PlayList element the reader is on, leaving the reader on its end element
        /// (or on the element itself when it is empty).
        /// </summary>
        public void PlayData(XmlReader reader)
        {
            PlayList.Clear();
            MRUList.Clear();
            if (reader.IsEmptyElement) return;

            while (reader.Read())
            {
                if (reader.NodeType == XmlNodeType.EndElement && reader.Name == "PlayList") break;
                if (reader.NodeType != XmlNodeType.Element) continue;

                if (reader.Name == "Item")
                {
                    string? path = reader.GetAttribute("Path");
                    if (string.IsNullOrEmpty(path)) continue;

                    var item = new PlayItem(path);
                    if (long.TryParse(reader.GetAttribute("Position"), out long pos)) item.Position = pos;
                    foreach (string mark in (reader.GetAttribute("Marks") ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries))
                    {
                        if (long.TryParse(mark, out long tick)) item.Marks.Add(tick);
                    }
                    PlayList.Add(item);
                }
                else if (reader.Name == "MRU")
                {
                    // ReadString stops on the MRU end element, so the next Read sees the next sibling.
                    string path = reader.ReadString();
                    if (!string.IsNullOrEmpty(path)) MRUList.Add(path);
                }
            }
        }

        #endregion
    }
}
