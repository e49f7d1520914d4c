/*
 * Saves and loads the application's user settings as an XML file in App.WorkPath, using a separate
 * file name when App.SecretMode is on. One shared instance, reached through Default, holds the
 * values. SaveSetting writes each property as a child of a Settings root element, then passes the
 * writer to MovieList.Save for the play list and MRU entries. LoadSetting sets up MRUManage, reads
 * the file through GetSettings, rebuilds the MRU list from MovieList.MRUList, and then applies
 * fixes keyed on the stored Version. Volume is held as 0 to 100 in memory but stored as a
 * fraction.
 */
using System.IO;
using System.Runtime.CompilerServices;
using System.Windows.Media;
using System.Xml;
using ControlLibrary;
using static ControlLibrary.Libs;

namespace JIGPuzzles.Properties {
    internal sealed class Settings : ViewModelBase{
        #region Constructors

        public Settings() {
        }
        #endregion

        #region Fields and Properties

        /// <summary>
        /// Passed to both MRUManage.Initialize and MovieList.Save, so loading and saving use the
        /// same MRU count.
        /// </summary>
        private const int MRUCount = 20;

        private bool _repeat;
        private double _volume = 50d;

        /// <summary>
        /// Created when the type is initialized and shared by every caller of Default.
        /// </summary>
        private static Settings defaultInstance = new Settings();

        public static Settings Default => defaultInstance;
        private bool _expVideo = true;
        /// <summary>
        /// For example, with SecretMode on the path becomes WorkPath combined with Secret.xml.
        /// </summary>
        private string FileName => App.SecretMode ? "Secret.xml" : "Setting.xml";
        /// <summary>
        /// A new Version is 0.0, so a file with no Version element makes both version checks in
        /// LoadSetting true.
        /// </summary>
        private System.Version Version = new System.Version();
        
        #endregion

        public int PieceType { get; set; }

        public int Timelimit { get; set; }

        /// <summary>
        /// Volume, Repeat and ExpVideo raise change notifications through SetProperty; the
        /// auto-properties do not.
        /// </summary>
        public double Volume {
            get => _volume;
            set => SetProperty(ref _volume, value);
        }

        public bool VolumeMute { get; set; }

        public bool Repeat {
            get => _repeat;
            set => SetProperty(ref _repeat, value);
        }

        public bool ExpVideo {
            get => _expVideo;
            set => SetProperty(ref _expVideo, value);
        }

        public string MainWindow {
            get;
            set;
        } = string.Empty;

        public string MediaPath {
            get;
            set;
        } = string.Empty;

        public System.Windows.Media.Color BackColor {
            get;
            set;
        } = System.Windows.Media.Colors.Transparent;

        public int XSlices {
            get;
            set;
        } = 6;

        public int YSlices {
            get;
            set;
        } = 4;

        public double Playrate {
            get;
            set;
        } = 1.0d;

        public bool Speed {
            get;
            set;
        } = true;

        public bool Position {
            get;
            set;
        } = true;

        public bool SingleMode {
            get;
            set;
        } = true;

        public MovieList MovieList {
            get; private set;
        } = new MovieList();

        public MruManage MRUManage {
            get; private set;
        } = new MruManage(true);

        public void SaveSetting() {
            var xmlWriterSettings = new XmlWriterSettings {
                Indent = true,
                IndentChars = "    "
            };

            var fileName = Path.Combine(App.WorkPath, FileName);

            try {
                // The using declaration disposes the writer when the try block ends, which closes
                // the file; any exception is swallowed, so a failed save leaves no trace.
                using var w = XmlWriter.Create(fileName, xmlWriterSettings);

                w.WriteStartElement("Settings");

                w.WriteElementString("Version", $"{App.VerInfo.Version}");
                w.WriteElementString("MainWindow", MainWindow);
                w.WriteElementString("MediaPath", MediaPath);
                w.WriteElementString("XSlices", $"{XSlices}");
                w.WriteElementString("YSlices", $"{YSlices}");
                w.WriteElementString("Playrate", $"{Playrate:F2}");
                // Stored as a fraction, so a volume of 50 is written as 0.50.
                w.WriteElementString("Volume", $"{Volume / 100:F2}");
                w.WriteElementString("VolumeMute", $"{VolumeMute}");
                w.WriteElementString("PieceType", $"{PieceType}");
                w.WriteElementString("Timelimit", $"{Timelimit}");
                // Color.ToString writes #AARRGGBB, for example Transparent becomes #00FFFFFF.
                w.WriteElementString("BackColor", $"{BackColor}");
                w.WriteElementString("Repeat", $"{Repeat}");
                w.WriteElementString("Speed", $"{Speed}");
                w.WriteElementString("Position", $"{Position}");
                w.WriteElementString("ExpVideo", $"{ExpVideo}");
                w.WriteElementString("SingleMode", $"{SingleMode}");

                // Runs before WriteEndElement, so the list data lands inside the Settings element.
                MovieList.Save(w, MRUManage.MRUList, MRUCount);

                w.WriteEndElement();
            }catch { }
        }

        public void LoadSetting() {
            
            // Runs before the file is opened, so MRUManage is initialized even when the file is
            // missing; in that case the catch returns early and skips Create and the version
            // fixes.
            MRUManage.Initialize(App.WorkPath, MRUCount, true, [".wma", ".wav"]);

            var fileName = Path.Combine(App.WorkPath, FileName);

            try {
                using var r = XmlReader.Create(fileName);

                while (r.Read()) {
                    // The first element found is the Settings root; GetSettings then reads through
                    // its closing tag, so this loop normally calls it once.
                    if(r.NodeType == XmlNodeType.Element) GetSettings(r);
                }
            } catch {
                return;
            }

            MRUManage.Create(MovieList.MRUList);

            // The loaded value, already multiplied by 100 in GetSettings, is divided by 1000 again
            // for files written before version 3.1.
            if (Version < new System.Version(3, 1)) Volume /= 1000;

            if (Version < new System.Version(3, 6)) {
                App.SendToFile(null, false, false);     // 送るときのメニューを設定
                App.SendToFile(null, true , false);     // 削除するときのメニューを設定
            }
        }

        /// <summary>
        /// Reads forward until the closing Settings tag. Each known element's text goes to
        /// CheckValue with the current property value (for Volume, the constant 0.5), and that
        /// argument selects the type to parse into. Unknown element names are skipped.
        /// </summary>
        private void GetSettings(XmlReader reader) {

            while(reader.Read()) {
                if (reader.NodeType == XmlNodeType.EndElement && reader.Name == "Settings") break;

                if(reader.NodeType == XmlNodeType.Element) {
                    switch(reader.Name) {
                        case "Version"        : Version         = reader.ReadString().CheckValue(Version     ); break;
                        // The older WindowPlacement name and MainWindow both fill the same
                        // property, so either form of the file loads.
                        case "WindowPlacement": MainWindow      = reader.ReadString().CheckValue(MainWindow  ); break;
                        case "MainWindow"     : MainWindow      = reader.ReadString().CheckValue(MainWindow  ); break;
                        case "MediaPath"      : MediaPath       = reader.ReadString().CheckValue(MediaPath   ); break;
                        case "XSlices"        : XSlices         = reader.ReadString().CheckValue(XSlices     ); break;
                        case "YSlices"        : YSlices         = reader.ReadString().CheckValue(YSlices     ); break;
                        case "Playrate"       : Playrate        = reader.ReadString().CheckValue(Playrate    ); break;
                        // Reverses the save scaling, so 0.50 in the file becomes 50.
                        case "Volume"         : Volume          = reader.ReadString().CheckValue(0.5) * 100d; break;
                        case "VolumeMute"     : VolumeMute      = reader.ReadString().CheckValue(VolumeMute  ); break;
                        case "PieceType"      : PieceType       = reader.ReadString().CheckValue(PieceType   ); break;
                        case "Timelimit"      : Timelimit       = reader.ReadString().CheckValue(Timelimit   ); break;
                        case "BackColor"      : BackColor       = reader.ReadString().CheckValue(BackColor   ); break;
                        case "Repeat"         : Repeat          = reader.ReadString().CheckValue(Repeat      ); break;
                        case "Speed"          : Speed           = reader.ReadString().CheckValue(Speed       ); break;
                        case "Position"       : Position        = reader.ReadString().CheckValue(Position    ); break;
                        case "ExpVideo"       : ExpVideo        = reader.ReadString().CheckValue(ExpVideo    ); break;
                        case "SingleMode"     : SingleMode      = reader.ReadString().CheckValue(SingleMode  ); break;
                        // MovieList.PlayData reads the play list subtree from the same reader
                        // before this loop continues.
                        case "PlayList"       : MovieList.PlayData(reader);                                    break;
                    }
                }
            }
        }
    }
}
