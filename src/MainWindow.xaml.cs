/*
 * Runs the main window of a sliced-picture puzzle that can also play video and music. Saved
 * options are copied into App's static fields at construction, and keys, taskbar thumb buttons,
 * drops, WM_COPYDATA messages and the file dialog all lead into OpenMedia. puzzle1's EventMedia
 * callbacks then resume, loop or stop playback. A one-second timer drives the game countdown and
 * the position bar, and isHoldUpdate keeps code-driven slider writes from reaching puzzle1. A
 * transparent background is cut from a screen capture and refreshed on resize. The first Close
 * saves state, hides the window, writes a video thumbnail and then closes again.
 */
using System.Text;
using System.IO;
using System.Windows;
using System.Windows.Media.Imaging;
using System.Windows.Media;
using System.Windows.Interop;
using System.Windows.Threading;
using Microsoft.Win32;
using System.Windows.Shell;
using ControlLibrary;
using FileThumbnail;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.ComponentModel;
using System.Windows.Controls;
using System.Diagnostics;
using System.Reflection;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using JIGPuzzles.Properties;

namespace JIGPuzzles
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// File name, under App.WorkPath, of the start image cut from the screen. FirstImage
        /// compares paths against it to tell that image apart from user media.
        /// </summary>
        private const string ImageFile = "FirstImage.png";

        /// <summary>
        /// Win32 message and parameter values. The SC_ codes are sent as WM_SYSCOMMAND by the menu
        /// handlers, and the SIZE_ codes are read from the WM_SIZE wParam in WndProc.
        /// </summary>
        private const uint WM_SYSCOMMAND = 0x0112;
        private const int SC_SIZE = 0xF000;
        private const int SC_MOVE = 0xF010;
        private const int SC_MINIMIZE = 0xF020;
        private const int WM_SIZE = 0x0005;
        private const int WM_EXITSIZEMOVE = 0x0232;
        private const int SIZE_RESTORED = 0;
        private const int SIZE_MINIMIZED = 1;
        private const int SIZE_MAXIMIZED = 2;

        /// <summary>
        /// Started in the constructor and fires every second. Each tick counts one second toward
        /// the time limit and refreshes the position bar.
        /// </summary>
        private DispatcherTimer gameTimer = new();
        /// <summary>
        /// Folder the open-file dialog starts in. It is loaded from settings and saved back to
        /// them, and it is replaced by the folder of each opened file except the start image.
        /// </summary>
        private string MediaPath = string.Empty;
        private bool isVideo;
        private bool isMusic;
        private bool isGif;
        /// <summary>
        /// Set by FirstImage as a side effect, so it reflects the last path checked.
        /// </summary>
        private bool isFirstImg = true;
        /// <summary>
        /// Starts true so that slider changes made while MainWindow_Loaded restores settings are
        /// not pushed to puzzle1. It is cleared at the end of that handler and raised again around
        /// every code-driven slider write.
        /// </summary>
        private bool isHoldUpdate = true;
        private bool isSpeedDisp = true;
        private bool isPositionDisp = true;
        /// <summary>
        /// Tracks maximized state from WM_SIZE. GetBackground uses it to cut the full screen width
        /// below the caption.
        /// </summary>
        private bool isMaximized;
        private bool isCloseOK;
        /// <summary>
        /// True only while the chosen background colour is transparent white. While it is false,
        /// WndProc skips the background refresh.
        /// </summary>
        private bool Transparency;

        /// <summary>
        /// Resume position for the next Open event. It is reset to zero before each user-chosen
        /// file so an old position is not carried over.
        /// </summary>
        private TimeSpan BeforePos = TimeSpan.Zero;
        /// <summary>
        /// Maps the speed slider to a play rate in two linear parts: slider 0 to 5 covers rates 0
        /// to 1, and each slider unit past 5 adds 1. For example, slider 2.5 reads as 0.5 and
        /// slider 7 reads as 3. The setter inverts this, so rate 0.5 writes 2.5 and rate 3 writes
        /// 7. Both sides floor at 0.1.
        /// </summary>
        private double SpeedSlider
        {
            get { double tmp = sliderSpeedRatio.Value; return tmp <= 0.1 ? 0.1 : tmp < 5 ? tmp / 5 : tmp - 5 + 1; }
            set { sliderSpeedRatio.Value = value <= 0.1 ? 0.1 : value < 1 ? value * 5 : value - 1 + 5; }
        }
        /// <summary>
        /// Slider value divided by 100, so slider 50 gives puzzle1 a volume of 0.5.
        /// </summary>
        private double VolumeSlider { get { return sliderVolume.Value / 100; } }

        private ColorTheme _Theme = new();
        private List<ColorData> vBackList = new();
        public double SystemDpi { get; private set; } = 1.0;

        /// <summary>
        /// Playback controls apply only to video or music. For images and GIFs this returns false,
        /// and most media handlers stop early.
        /// </summary>
        public bool UseControl { get { return (isVideo || isMusic); } }

        private IntPtr Handle { get { return new WindowInteropHelper(this).Handle; } }
        /// <summary>
        /// Custom system menu taken from the window resources. Index 4 and index 5 (the
        /// recent-files submenu) are addressed by position here and in ShowContextMenu, so
        /// reordering the menu affects both.
        /// </summary>
        private System.Windows.Controls.ContextMenu? SystemMenu { get { return Resources["systemMenu"] as System.Windows.Controls.ContextMenu; } }

        /// <summary>
        /// Tooltip texts for the four taskbar thumb buttons. taskToolBar_Click tells the buttons
        /// apart by comparing Description with these entries, and index i also selects the i-th
        /// 16-pixel icon from the toolbar strip.
        /// </summary>
        private readonly string[] DescripTips = { Properties.Resources.T_Ref, Properties.Resources.T_Disa, Properties.Resources.T_Hint, Properties.Resources.T_Comp };

        public MainWindow()
        {
            InitializeComponent();

            Loaded += MainWindow_Loaded;
            KeyDown += MainWindow_KeyDown;
            MouseRightButtonUp += MainWindow_MouseRightButtonUp;

            // Passes whether the window is maximized as the delay flag. Resizing a normal window
            // therefore refits the position bar at once, while a maximized window waits 200 ms.
            SizeChanged += (s, e) => { SliderSizeChange(WindowState == WindowState.Maximized); };

            // ドロップを受ける
            AllowDrop = true;
            DragOver += MainWindow_DragOver;
            Drop += MainWindow_Drop;

            Title = Properties.Resources.AppName;

            // 開始設定
            if (App.SecretMode) { Icon = new BitmapImage(new Uri(@"pack://application:,,,/Images/secret2.ico")); }
            // Primary screen scale, kept as the reference. Later DPI ratios divide the window's
            // current scale by this value, so a ratio of 1.0 means the window sits on a screen
            // with the same scale.
            SystemDpi = Libs.GetPrimaryScreenScale().DpiScaleX;

            // Game options live in App's static fields while the program runs and are written back
            // to settings in OnClosing.
            App._nTime = Settings.Default.Timelimit;
            App._nType = Settings.Default.PieceType;
            App._XSlices = Settings.Default.XSlices;
            App._YSlices = Settings.Default.YSlices;

            gameTimer.Interval = new TimeSpan(0, 0, 0, 0, 1000);
            gameTimer.Tick += gameTimer_Tick;
            gameTimer.Start();

            // Collects every public static property of Colors, each a named Color, as the
            // background colour choices, using the property name as the label.
            PropertyInfo[] properties = typeof(Colors).GetProperties();
            foreach (PropertyInfo property in properties)
            {
                object? value = property.GetValue(null);
                if (null != value) vBackList.Add(new ColorData((Color)value, property.Name));
            }

            TaskbarItemInfo = new TaskbarItemInfo();
            BitmapImage img = new BitmapImage(new Uri(@"pack://application:,,,/Images/toolbarBtn.png"));
            for (int i = 0; i < DescripTips.Length; i++)
            {
                ThumbButtonInfo taskbarButtonDesign = new ThumbButtonInfo();
                taskbarButtonDesign.Click += taskToolBar_Click;
                taskbarButtonDesign.Description = DescripTips[i];
                taskbarButtonDesign.IsEnabled = true;
                // Crops the i-th 16x16 tile from the strip; for the third button that is x 32 to
                // 48.
                taskbarButtonDesign.ImageSource = new CroppedBitmap(img, new Int32Rect(i * 16, 0, 16, 16));
                TaskbarItemInfo.ThumbButtonInfos.Add(taskbarButtonDesign);
            }

            //システムメニューに最近開いたファイルリストを登録
            System.Windows.Controls.MenuItem? menu = SystemMenu?.Items[5] as System.Windows.Controls.MenuItem;
            // Hands the recent-files submenu to the MRU manager. This is skipped when the resource
            // or item 5 is missing.
            if (null != menu) Settings.Default.MRUManage.SetMenu(menu.Items);
        }

        protected override void OnSourceInitialized(EventArgs e)
        {
            base.OnSourceInitialized(e);
            ControlLibrary.Win32API.SetWindowPosition(Settings.Default.MainWindow, this);// OnSourceInitialized で設定しないとタイトルバーが伸びる
            // Seeds isMaximized from the restored placement. WndProc keeps it current after this.
            isMaximized = WindowState == WindowState.Maximized;
        }

        /// <summary>
        /// The first call cancels the close. It stores the media position in the movie list, saves
        /// window placement and options, hides the window and queues ThumbUpdate. ThumbUpdate sets
        /// isCloseOK and calls Close again, so the second call returns at once and the window
        /// closes.
        /// </summary>
        protected override void OnClosing(CancelEventArgs e)
        {
            if (isCloseOK) return;
            puzzle1.Cancel();

            // Position is read before the window is hidden, so the thumbnail and the saved resume
            // point use the same value.
            TimeSpan pos = puzzle1.Position;
            if (isMusic) { Settings.Default.MovieList.Rep(puzzle1.Path, pos); }
            else if (isVideo) { Settings.Default.MovieList.Rep(puzzle1.Path, pos, puzzle1.isThumb ? puzzle1.vThumb1 : null); }

            Settings.Default.MainWindow = ControlLibrary.Win32API.GetWindowPosition(this);
            Settings.Default.Timelimit = App._nTime;
            Settings.Default.PieceType = App._nType;
            Settings.Default.XSlices = App._XSlices;
            Settings.Default.YSlices = App._YSlices;
            Settings.Default.VolumeMute = puzzle1.isMuted;
            Settings.Default.MediaPath = MediaPath;
            Settings.Default.Speed = isSpeedDisp;
            Settings.Default.Position = isPositionDisp;
            Settings.Default.Playrate = SpeedSlider;
            Settings.Default.SaveSetting();

            e.Cancel = true;
            Visibility = Visibility.Hidden;
            // The short delay lets this handler return and the cancel take effect before the
            // thumbnail work and the second Close run.
            Dispatcher.InvokeAsync(async () => { await Task.Delay(10); await ThumbUpdate(pos); });

            base.OnClosing(e);
        }
        /// <summary>
        /// Writes a 200-pixel scene thumbnail at the saved position when the media is an existing
        /// video file, then finishes the deferred close.
        /// </summary>
        private async Task ThumbUpdate(TimeSpan pos)
        {
            // 動画なら、サムネイルを更新
            if(File.Exists(puzzle1.Path) && isVideo) { await ThumbnailImage.SceneToFile(puzzle1.Path, App.WorkPath, pos, null, 200); }
            isCloseOK = true;
            Close();
        }
        /// <summary>
        /// Records the position of the media still loaded before OpenMedia replaces it. For video
        /// it also rewrites the scene thumbnail file and refreshes the MRU image for that path.
        /// </summary>
        private async Task UpdateScene()
        {
            // 今のデータをリストへセットしておく
            TimeSpan pos = puzzle1.Position;
            if (isMusic) { Settings.Default.MovieList.Rep(puzzle1.Path, pos); }
            else if (isVideo) 
            { 
                Settings.Default.MovieList.Rep(puzzle1.Path, pos, puzzle1.isThumb ? puzzle1.vThumb1 : null);

                // 動画なら、サムネイルを更新
                await ThumbnailImage.SceneToFile(puzzle1.Path, App.WorkPath, pos, null, 200);
                await Settings.Default.MRUManage.ImageUpdate(puzzle1.Path);
            }
        }

        /// <summary>
        /// Shared click handler of all four thumb buttons. The Description text decides the action,
        /// in the same order as the Q, B, H and C keys.
        /// </summary>
        private void taskToolBar_Click(object? sender, EventArgs e)
        {
            if (sender is not ThumbButtonInfo button) return;

            if (button.Description == DescripTips[0]) puzzle1.ToggleView();
            else if (button.Description == DescripTips[1]) puzzle1.ScramblePuzzle();
            else if (button.Description == DescripTips[2]) puzzle1.AutoSolvePiece();
            else if (button.Description == DescripTips[3]) puzzle1.AutoSolvePuzzle();
        }

        /// <summary>
        /// Runs before OnContentRendered opens any command-line file. With no command-line file, it
        /// builds and opens the start image from the screen and hides the media panel. It then
        /// wires the thumbnail handlers, media events and the scene tooltip list, and restores
        /// volume, mute, speed and slider visibility while isHoldUpdate still blocks the slider
        /// handlers.
        /// </summary>
        private async void MainWindow_Loaded(object sender, RoutedEventArgs e)
        {
            _Theme.Setup(this, false);
            // Hooks WndProc into the window's message loop, which needs the window handle that
            // exists once the window is loaded.
            System.Windows.Interop.HwndSource.FromHwnd(Handle).AddHook(WndProc);

            thumbList.Active(puzzle1.Thumb);
            // thumbList asks for the current media path on demand through this delegate.
            thumbList.GetMediaPath += () => { return puzzle1.Path; };

            if (string.IsNullOrEmpty(App.argName))
            {
                await GetFirstImage(true);
                expVideo.Visibility = Visibility.Collapsed;
            }

            // サムネイル生成DLLを有効化
            if (VideoLibrary.Thumbnail.DllPath)
            {
                // The video library's scene and thumbnail generators are registered only when
                // DllPath is true.
                ImageGenerator.SceneToImage += new ImageGenerator.SceneToImageHandler(VideoLibrary.Thumbnail.SceneToImage);
                ThumbnailImage.ToThumbnails += new ThumbnailImage.ToThumbnailsHandler(VideoLibrary.Thumbnail.ToThumbnails);
            }

            MediaPath = Settings.Default.MediaPath;
            puzzle1.EventMedia += new JIGPuzzle.EventMediaHandler(event_Media);
            floatingTip.ImageList = puzzle1.vThumb2;
            puzzle1.Volume = VolumeSlider;

            isSpeedDisp = Settings.Default.Speed;
            // Assigning the saved rate moves the slider. Because isHoldUpdate is still set, its
            // ValueChanged handler does not forward the rate to puzzle1.
            SpeedSlider = Settings.Default.Playrate;
            sliderSpeedRatio.Visibility = isSpeedDisp ? Visibility.Visible : Visibility.Collapsed;
            SpeedRateDisp();

            isPositionDisp = Settings.Default.Position;
            sliderPosition.Visibility = isPositionDisp ? Visibility.Visible : Visibility.Collapsed;

            puzzle1.isMuted = Settings.Default.VolumeMute;

            // From here on, slider changes reach puzzle1.
            isHoldUpdate = false;
        }

        /// <summary>
        /// Warns when the screen check fails, loads the MRU list, then opens the command-line file
        /// with the command-line scramble flag. OpenMedia returns at once when there is no such
        /// file, leaving the start image opened in MainWindow_Loaded.
        /// </summary>
        protected override async void OnContentRendered(EventArgs e)
        {
            base.OnContentRendered(e);

            // 解像度チェック
            if (!ControlLibrary.Libs.ExecutionCheck())
            {
                ControlLibrary.MsgBox.Show(this, ControlLibrary.Properties.Resources.W_ResEmpty, Title);
            }

            // MRUリストをメニューに反映
            Settings.Default.MRUManage.CheckMRU(this, Title);

            await OpenMedia(App.argName, App.Scramble);
            MutedStyle();
        }

        // ショートカットキー
        private void MainWindow_KeyDown(object sender, KeyEventArgs e)
        {
            // Single-key shortcuts. Keys that need playable media return early when UseControl is
            // false.
            switch (e.Key)
            {
                case Key.Escape: Close(); break;
                case Key.O: Openfile_Click(this, null); break; // 開く

                case Key.Q: puzzle1.ToggleView(); break;
                case Key.B: puzzle1.ScramblePuzzle(); break;
                case Key.H: puzzle1.AutoSolvePiece(); break;
                case Key.C: puzzle1.AutoSolvePuzzle(); break;
                case Key.PageUp: puzzle1.BackOpacity(true); break;
                case Key.PageDown: puzzle1.BackOpacity(false); break;
                case Key.Z: stop_Executed(null, null); break;
                case Key.M:
                case Key.VolumeMute: MutedChange(); break;
                case Key.VolumeUp:
                case Key.VolumeDown:
                    {
                        // Steps the saved volume by 5 and clamps it to 0–100, so 98 plus 5 gives
                        // 100 and 3 minus 5 gives 0.
                        double vol = Settings.Default.Volume + (e.Key == Key.VolumeUp ? 5 : -5);
                        Settings.Default.Volume = (100 < vol) ? 100 : (vol < 0) ? 0 : vol;
                    }
                    break;
                // Plays when stopped or paused and pauses otherwise, then syncs the play and pause
                // buttons with the paused state.
                case Key.Space: if (!UseControl) return; if (!puzzle1.isPlaying || puzzle1.isPaused) puzzle1.Play(); else puzzle1.Pause(); changePlayButton(true, puzzle1.isPaused); break;
                case Key.D:
                case Key.U:
                case Key.N: ChangeSpeed(e.Key); break;
                // Marking a favourite scene needs a video and a ready scene list.
                case Key.F: if (!isVideo) return; if (!thumbList.isReady(this)) return; puzzle1.Favorite(); break;
                case Key.G: VideoScene(); break;
                case Key.L: SendListener(Keyboard.Modifiers == ModifierKeys.Shift); break;
                case Key.P: // 関連付けアプリで開く
                    if (!File.Exists(puzzle1.Path)) return;
                    Process.Start(new ProcessStartInfo() { FileName = puzzle1.Path, UseShellExecute = true });
                    break;
                case Key.V: App.AboutDlg(Handle); break;
                // Passes an empty path instead of the generated start image.
                case Key.F2: App.MediaShortCut(FirstImage(puzzle1.Path) ? "" : puzzle1.Path, Keyboard.Modifiers == ModifierKeys.Shift); break;
                case Key.F3: App.SendToFile(this, App.SecretMode, Keyboard.Modifiers == ModifierKeys.Control); break;
                case Key.F4: // 起動モード変更
                    Settings.Default.SingleMode = !Settings.Default.SingleMode;
                    MsgBox.PopupTip(this, Settings.Default.SingleMode ? Properties.Resources.M_SetSingle : Properties.Resources.M_SetMulti);
                    break;
                default: break;
            };
        }

        // 連絡メッセージ送信
        private void SendListener(bool mruData)
        {
            // クリップボードに格納
            {
                // Builds clipboard text: a header, then one line per entry in the form
                // Image:png>File:media>Pos:time>. Each png is a copy written under App.WorkPath
                // and named after the current UTC ticks as 16 hex digits. Shift selects MRU data.
                // Otherwise, music uses its thumbnail or the built-in music icon, and video uses
                // the scenes in vThumb1. When none of these apply, only the header is copied. Any
                // exception is swallowed.
                try
                {
                    StringBuilder sb = new();
                    sb.Append(mruData ? "MRUData:" : "Favorite:");
                    if (mruData)
                    {
                        foreach (var item in Settings.Default.MovieList.PlayList)
                        {
                            string path = Path.Combine(App.WorkPath, $"{DateTime.Now.ToUniversalTime().Ticks:x16}.png");
                            string thumbFile = Path.Combine(App.WorkPath, ThumbnailImage.NameConvert(item.strPath) + ".png");
                            // Entries whose thumbnail or media file no longer exists are left out.
                            if (File.Exists(thumbFile) && File.Exists(item.strPath))
                            {
                                File.Copy(thumbFile, path, true);
                                // Position is stored in the list as ticks and printed as a
                                // TimeSpan, for example 00:01:30.
                                sb.Append($"Image:{path}>File:{item.strPath}>Pos:{new TimeSpan(item.Position)}>\n");
                            }
                        }
                    }
                    else if (isMusic) // 音楽専用
                    {
                        string path = Path.Combine(App.WorkPath, $"{DateTime.Now.ToUniversalTime().Ticks:x16}.png");
                        string thumbFile = Path.Combine(App.WorkPath, ThumbnailImage.NameConvert(puzzle1.Path) + ".png");
                        if (File.Exists(thumbFile)) File.Copy(thumbFile, path, true);
                        else
                        {
                            // With no stored thumbnail, the built-in music image is encoded as PNG
                            // to the same path.
                            BitmapImage musicImage = new BitmapImage(new Uri(@"pack://application:,,,/Images/music.png"));
                            using (FileStream fs = new FileStream(path, FileMode.Create))
                            {
                                PngBitmapEncoder encoder = new PngBitmapEncoder();
                                encoder.Frames.Add(BitmapFrame.Create(musicImage));
                                encoder.Save(fs);
                            }
                        }
                        sb.Append($"Image:{path}>File:{puzzle1.Path}>Pos:{puzzle1.Position}>\n");
                    }
                    else if (puzzle1.isThumb)
                    {
                        foreach (var item in puzzle1.vThumb1)
                        {
                            string path = Path.Combine(App.WorkPath, $"{DateTime.Now.ToUniversalTime().Ticks:x16}.png");
                            // Each scene image in vThumb1 is written to its own PNG and listed
                            // with its scene time.
                            ThumbnailImage.SceneToFile(path, item.Image);
                            sb.Append($"Image:{path}>File:{puzzle1.Path}>Pos:{item.time}>\n");
                        }
                    }
                    // The clipboard is replaced only after the whole text has been built.
                    Clipboard.Clear();
                    Clipboard.SetDataObject(sb.ToString());
                }
                catch { }
            }
        }

        /// <summary>
        /// These three send WM_SYSCOMMAND to the window itself, so Windows runs its own move, size
        /// or minimize for the custom system menu.
        /// </summary>
        private void Move_Click(object sender, RoutedEventArgs e) { Win32API.SendMessage(Handle, WM_SYSCOMMAND, new IntPtr(SC_MOVE), IntPtr.Zero); }
        private void Size_Click(object sender, RoutedEventArgs e) { Win32API.SendMessage(Handle, WM_SYSCOMMAND, new IntPtr(SC_SIZE), IntPtr.Zero); }
        private void Minimum_Click(object sender, RoutedEventArgs e) { Win32API.SendMessage(Handle, WM_SYSCOMMAND, new IntPtr(SC_MINIMIZE), IntPtr.Zero); }

        // 開く
        private void Openfile_Click(object? sender, RoutedEventArgs? e) { event_Media(puzzle1, new MediaEventArgs(MediaEventArgs.EndState.Select, "")); }

        // Aboutダイアログ開く
        private void Version_Click(object? sender, RoutedEventArgs e) { App.AboutDlg(Handle); }

        private void Close_Click(object? sender, RoutedEventArgs e) { Close(); }


        // システムコンテキストメニューを直下に表示
        public CustomPopupPlacement[] placePopup(Size popupSize, Size targetSize, Point offset)
        {
            // Places the menu's top-left at point 0,0 of the placement target, the window's
            // top-left corner, whatever the popup and target sizes.
            CustomPopupPlacement placement = new CustomPopupPlacement(new Point(0,0), PopupPrimaryAxis.Vertical);
            return new CustomPopupPlacement[] { placement };
        }
        /// <summary>
        /// Opens the custom system menu at the window corner. Item 4 is always enabled. Item 5, the
        /// recent-files submenu, is enabled only when the MRU list has entries, and its items are
        /// cleared and rebuilt before the menu opens.
        /// </summary>
        private void ShowContextMenu()
        {
            if (null == SystemMenu) return;
            SystemMenu.PlacementTarget = this;
            SystemMenu.CustomPopupPlacementCallback = placePopup;

            System.Windows.Controls.MenuItem? item = SystemMenu.Items[4] as System.Windows.Controls.MenuItem;
            if (null != item) item.IsEnabled = true;
            item = SystemMenu.Items[5] as System.Windows.Controls.MenuItem;
            if (null != item) item.IsEnabled = (0 < Settings.Default.MRUManage.Count);

            if ((null != item)) item.Items.Clear();
            Settings.Default.MRUManage.Update(item?.Items, false);

            SystemMenu.IsOpen = true;
        }
        /// <summary>
        /// Alt+Space arrives as a system key. Marking it handled here shows the custom menu and
        /// stops the key from being passed on.
        /// </summary>
        protected override void OnKeyDown(KeyEventArgs e)
        {
            if ((Keyboard.Modifiers == ModifierKeys.Alt) && (e.SystemKey == Key.Space))
            {
                ShowContextMenu();
                e.Handled = true;
                return;
            }
            base.OnKeyDown(e);
        }

        /// <summary>
        /// Handles window messages for the custom system menu, WM_COPYDATA open requests, theme and
        /// DPI changes, and the maximized flag. Everything after the Transparency check runs only
        /// while the background is transparent.
        /// </summary>
        private IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
        {
            ControlLibrary.Win32API.SystemMenu(ShowContextMenu, msg, wParam, ref handled);

            if (msg == Win32API.WM_COPYDATA)
            {
                string msgData = ControlLibrary.Win32API.ReceiveString(lParam);
                // A message of the form path>time opens path at time. For example,
                // movie.mp4>00:01:30 sets App.StartTime to 1 minute 30 seconds, which the Open
                // handler then uses. A time that does not parse becomes zero.
                int n = msgData.IndexOf('>');
                // Opening is queued on the dispatcher, so the message returns without waiting for
                // the media to load.
                Dispatcher.BeginInvoke(async () =>
                {
                    if (n < 0) await OpenMedia(msgData);
                    else
                    {
                        App.StartTime = TimeSpan.TryParse(msgData.Substring(n + 1), out TimeSpan time) ? time : TimeSpan.Zero;
                        await OpenMedia(msgData.Substring(0, n));
                    }
                });
                handled = true;
            }

            if (_Theme.CheckTheme(this, msg, lParam, false))
            {
                handled = true;
            }

            if (msg == (int)DpiHelper.DpiChanged)
            {
                SliderSizeChange();
                handled = true;
            }

            // Updated before the Transparency check, so the flag stays correct even with a solid
            // background.
            if (msg == WM_SIZE) isMaximized = wParam.ToInt32() == SIZE_MAXIMIZED;

            if (!Transparency) return IntPtr.Zero;

            // Restoring or maximizing recomputes the background cut. Minimizing schedules a new
            // screen capture 800 ms later.
            if (msg == WM_SIZE)
            {
                switch (wParam.ToInt32())
                {
                    case SIZE_RESTORED: SetTransparent(); break;
                    case SIZE_MAXIMIZED: SetTransparent(); break;
                    case SIZE_MINIMIZED: Capture(800); break;
                    default: break;
                }
            }
            // WM_EXITSIZEMOVE ends a move or resize, after which the window covers a different
            // part of the screen.
            if (msg == WM_EXITSIZEMOVE)
            {
                SetTransparent();
            }

            return IntPtr.Zero;
        }
        /// <summary>
        /// Builds a brush showing the part of the current screen capture under an area of the given
        /// size, starting at the window's client origin plus the offsets. Viewbox values are
        /// fractions of the screen. With a 1920x1080 screen, Left 100 at SystemDpi 1.25, screen
        /// origin 0, an 8-pixel border and rate 1, startX is 125 + 8 = 133, so x is about 0.069; an
        /// 800-wide area gives w of about 0.417. Returns false, with brs null, when no capture is
        /// available or anything fails.
        /// </summary>
        private bool GetBackground(out ImageBrush? brs, Size size, int offX = 0, int offY = 0)
        {
            brs = null;

            try
            {
                if (!App.GetScreen(Handle, out string strFile)) return false;
                BitmapImage imageSource = new BitmapImage();
                using (FileStream stream = File.OpenRead(strFile))
                {
                    imageSource.BeginInit();
                    // OnLoad reads the whole image during EndInit, so the file stream can close
                    // when the using block ends.
                    imageSource.CacheOption = BitmapCacheOption.OnLoad;
                    imageSource.StreamSource = stream;
                    imageSource.EndInit();
                }

                DpiScale dpi = ControlLibrary.Libs.GetDpi(Handle);
                // Ratio of this window's screen scale to the primary screen's scale, used to scale
                // the border and the offsets.
                double rate = dpi.DpiScaleX / SystemDpi;

                Rect rc = ControlLibrary.Libs.GetScreen(Handle);
                // Left and Top are device-independent units. Multiplying by SystemDpi turns them
                // into pixels, and subtracting the screen origin gives a position within that
                // screen.
                double windowX = Left * SystemDpi - rc.Left;
                double windowY = Top * SystemDpi - rc.Top;
                ControlLibrary.Libs.BorderSize(out int wx, out int wy);
                double startX = windowX + (wx + offX) * rate;
                double startY = windowY + (wy + offY) * rate;

                double x = startX / rc.Width;
                double y = startY / rc.Height;
                double w = size.Width / rc.Width;
                double h = size.Height / rc.Height;
                
                // A maximized window covers the full width, so the cut starts at the offsets plus
                // the caption height and runs to the bottom of the screen.
                if (isMaximized)
                {
                    double fw = offX;
                    double fh = ControlLibrary.Libs.CaptionHeight + offY;
                    x = fw / rc.Width;
                    y = fh / rc.Height;
                    w = 1;
                    h = (rc.Height - fh) / rc.Height;
                }
                brs = new ImageBrush(imageSource);
                brs.Viewbox = new Rect(x, y, w, h);
                brs.AlignmentX = AlignmentX.Left;
                brs.AlignmentY = AlignmentY.Top;
                // Stretch None with top-left alignment keeps the capture at its own scale instead
                // of fitting it to the element.
                brs.Stretch = Stretch.None;
            }
            catch { return false; }

            return true;
        }
        /// <summary>
        /// Fire-and-forget: waits msec milliseconds on the dispatcher, then asks App.ScreenImage to
        /// capture again if it exists.
        /// </summary>
        private void Capture(int msec = 800)
        {
            Dispatcher.InvokeAsync(async () =>
            {
                await Task.Delay(msec);
                App.ScreenImage?.CaptureAll(false);
            });
        }

        /// <summary>
        /// When no capture can be cut, falls back to a black background and clears Transparency,
        /// which also stops WndProc from retrying.
        /// </summary>
        private void SetTransparent()
        {
            if (!GetBackground(out ImageBrush? brs, new Size(Width, Height))) { myGrid.Background = Brushes.Black; Transparency = false; return; }
            myGrid.Background = brs;
        }

        /// <summary>
        /// Treats a transparent background as white for contrast checks. The reference and hint
        /// colours start as red and blue and are swapped for their inverse when too close to the
        /// background. They are then exposed on puzzle1's DataContext as Color1 and Color2.
        /// </summary>
        private void SetBackColor()
        {
            Color colGround = Transparency ? Colors.White : Settings.Default.BackColor;

            Color colorReferBtn = Colors.Red;
            if (ColorCheck.NearColor(colorReferBtn, colGround)) { colorReferBtn = ColorCheck.Inverted(colorReferBtn); }
            Color colorHintBtn = Colors.Blue;
            if (ColorCheck.NearColor(colorHintBtn, colGround)) { colorHintBtn = ColorCheck.Inverted(colorHintBtn); }
            puzzle1.DataContext = new
            {
                Color1 = new SolidColorBrush(colorReferBtn),
                Color2 = new SolidColorBrush(colorHintBtn)
            };

            // Combo boxes get the dark variant only when dark mode and transparency are both on.
            ColorTheme.ComboBoxTheme(_Theme.DarkMode && Transparency, colGround);
            if (Transparency)
            {
                SetTransparent();
            }
            else
            {
                myGrid.Background  = new SolidColorBrush(Settings.Default.BackColor);
            }
        }

        // 現在の画像がスタート画像かどうか判定
        private bool FirstImage(string name) { return (isFirstImg = System.IO.Path.Combine(App.WorkPath, ImageFile).Equals(name, StringComparison.OrdinalIgnoreCase)); }

        // スタート画像作成
        private async Task GetFirstImage(bool bOpen = false)
        {
            // Board size in pixels is piece size times slice count; 100-pixel pieces with 6
            // columns give a width of 600.
            Size size = new Size(App._PieceWidth * App._XSlices, App._PieceHeight * App._YSlices);
            // The offsets match the left column width and the board's top margin in the layout,
            // scaled to the primary screen's pixels.
            if (!GetBackground(out ImageBrush? brs, size, (int)(JIGPuzzle.COL_Offset * SystemDpi), (int)(JIGPuzzle.ROW_Offset * SystemDpi))) return;

            try
            {
                // The brush is rendered through an off-screen Canvas. Measure and Arrange give it
                // a layout so RenderTargetBitmap has something to draw.
                Canvas bitmap = new Canvas();
                bitmap.Width = size.Width; bitmap.Height = size.Height;
                bitmap.Background = brs;
                bitmap.Measure(size);
                bitmap.Arrange(new Rect(size));
                // At 96 DPI, one bitmap pixel matches one device-independent unit of the canvas.
                RenderTargetBitmap render = new RenderTargetBitmap((int)size.Width, (int)size.Height, 96, 96, PixelFormats.Pbgra32);
                render.Render(bitmap);

                // 保存
                string path = System.IO.Path.Combine(App.WorkPath, ImageFile);
                using (FileStream fs = new FileStream(path, FileMode.Create))
                {
                    PngBitmapEncoder encoder = new PngBitmapEncoder();
                    encoder.Frames.Add(BitmapFrame.Create(render));
                    encoder.Save(fs);
                }

                // The start image is opened with scrambling off.
                if (bOpen)
                {
                    await OpenMedia(path, false);
                }
            }
            catch { }
        }

        /// <summary>
        /// Counts the time limit down one second per tick. With a 3-minute limit, 60 ticks leave
        /// 120 seconds and a progress of about 0.67, shown as the normal taskbar state. Progress
        /// above 0.3 shows paused, and 0.3 or below shows error. Once the count passes 180,
        /// ScramblePuzzle is called. With no limit or no game running, progress is 0 and the time
        /// text is cleared.
        /// </summary>
        private void gameTimer_Tick(object? sender, EventArgs e)
        {
            double prog = 0;
            if ((0 != App._nTime) && (puzzle1.GameStart))
            {
                puzzle1.TimeCount++;
                int sec = App._nTime * 60 - puzzle1.TimeCount;
                if (0 < sec)
                {
                    puzzle1.GameTime = String.Format(Properties.Resources.W_Time, sec);
                    prog = sec / (double)(App._nTime * 60);
                }
                else { puzzle1.GameTime = string.Empty; }
                if (App._nTime * 60 < puzzle1.TimeCount) puzzle1.ScramblePuzzle();
            }
            else { puzzle1.GameTime = string.Empty; }

            TaskbarItemInfo.ProgressState = (0.6 < prog) ? TaskbarItemProgressState.Normal : (0.3 < prog) ? TaskbarItemProgressState.Paused : TaskbarItemProgressState.Error;
            TaskbarItemInfo.ProgressValue = prog;

            if (!UseControl) return;
            UpdateTime();
        }

        /// <summary>
        /// Moves the position bar to the playing position and rewrites the elapsed and remaining
        /// times; media shorter than one second is skipped. At 30 s of 90 s it shows 00:00:30 and
        /// 00:01:00. Under half a second it shows the word Position instead.
        /// </summary>
        private void UpdateTime()
        {
            if (isHoldUpdate) return;
            if (puzzle1.PlayTime < 1000) return;

            // バー更新
            isHoldUpdate = true;
            // With isHoldUpdate raised, this write is not turned back into a seek by
            // sliderPosition_ValueChanged.
            sliderPosition.Value = puzzle1.Position.TotalMilliseconds;
            TimeSpan current = TimeSpan.FromMilliseconds(sliderPosition.Value);
            TimeSpan remain = TimeSpan.FromMilliseconds(puzzle1.PlayTime) - current;
            PlayTime2.Text = $@"{remain:hh\:mm\:ss}";
            PlayTime1.Text = (0.5 < current.TotalSeconds) ? $@"{current:hh\:mm\:ss}" : "Position";
            isHoldUpdate = false;
        }

        // 対応拡張子を切り分け
        private void MediaType(string strName)
        {
            // Flags are set from the lowercase extension. GIF gets its own flag, which the Ended
            // handler uses to loop it.
            string ext = Path.GetExtension(strName).ToLower();

            isVideo = Array.IndexOf(MediaExtensions.Video, ext) >= 0;
            isMusic = Array.IndexOf(MediaExtensions.Music, ext) >= 0;
            isGif = ext == ".gif";
            puzzle1.ScrubbingEnabled = isVideo;
            expVideo.Visibility = UseControl ? Visibility.Visible : Visibility.Collapsed;
            SliderSizeChange();
        }

        // メディア開く
        private async Task OpenMedia(string? strName, bool bscramble = true)
        {
            // Restores a minimized window first, even when the name turns out to be empty.
            if (WindowState.Minimized == WindowState) WindowState = WindowState.Normal;

            if (string.IsNullOrEmpty(strName)) return;
            // Cancel and pause come before UpdateScene. UpdateScene reads the old media's path and
            // position, so it must run before MediaOpen replaces them.
            puzzle1.Cancel();
            if (puzzle1.isPlaying) puzzle1.Pause();

            try
            {
                await UpdateScene();
                MediaType(strName);
                puzzle1.MediaOpen(strName, bscramble);
                // Opening the start image does not change the dialog folder.
                if (!FirstImage(strName)) MediaPath = Path.GetDirectoryName(strName) ?? string.Empty;
             }
            catch (Exception)
            {
                ControlLibrary.MsgBox.Show(this, Properties.Resources.E_Load + "\n\n" + strName, Title);
            }
        }

        /// <summary>
        /// Clears the tooltip while the panel is open and refits the position bar, whose width
        /// depends on the expanded layout.
        /// </summary>
        private void expVideo_Expanded(object sender, RoutedEventArgs e)
        {
            expVideo.ToolTip = null;

            // Windowsタスクバーの範囲をチェック
            SliderSizeChange();
        }
        private void expVideo_Collapsed(object sender, RoutedEventArgs e)
        {
            expVideo.ToolTip = Properties.Resources.T_Video;
        }

        /// <summary>
        /// bPause shows the Play button; otherwise the Pause button is shown. bPlay enables Stop.
        /// Stopping passes false and true, so only Play is offered.
        /// </summary>
        private void changePlayButton(bool bPlay, bool bPause)
        {
            if (bPause) { btnPlay.Visibility = Visibility.Visible; btnPause.Visibility = Visibility.Collapsed; btnPlay.IsEnabled = true; }
            else { btnPlay.Visibility = Visibility.Collapsed; btnPause.Visibility = Visibility.Visible; btnPause.IsEnabled = true; }
            btnStop.IsEnabled = bPlay;
        }

        private void Repeat_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // Toggles the repeat box on click but leaves an indeterminate (null) state unchanged.
            chkRepeat.IsChecked = chkRepeat.IsChecked == null ? null : !chkRepeat.IsChecked;
        }

        private void textVolume_MouseDown(object? sender, MouseButtonEventArgs e)
        {
            MutedChange();
        }
        private void MutedChange()
        {
            puzzle1.isMuted = !puzzle1.isMuted;
            MutedStyle();
        }

        /// <summary>
        /// While muted, hides the volume slider and colours the icon red. The layout change can
        /// shift the position bar, hence the refit.
        /// </summary>
        private void MutedStyle()
        {
            sliderVolume.Visibility = (puzzle1.isMuted) ? Visibility.Collapsed : Visibility.Visible;
            volume.Foreground = new SolidColorBrush((puzzle1.isMuted) ? Colors.Red : Colors.White);
            volume.ToolTip = (puzzle1.isMuted) ? Properties.Resources.T_Unmute : Properties.Resources.T_Mute;

            // volumeが増えることがあるのでチェック
            SliderSizeChange();
        }

        // 音量
        private void sliderVolume_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            puzzle1.Volume = VolumeSlider;
            sliderVolume.ToolTip = sliderVolumeTip();
        }
        private string sliderVolumeTip()
        {
            // The tooltip shows the saved Volume setting, not the slider value.
            return string.Format(Properties.Resources.T_Volum, Settings.Default.Volume);
        }

        // 速度
        private void speedText_MouseDown(object? sender, MouseButtonEventArgs e)
        {
            isSpeedDisp = !isSpeedDisp;
            sliderSpeedRatio.Visibility = isSpeedDisp ? Visibility.Visible : Visibility.Collapsed;
            SpeedRateDisp();
            SliderSizeChange();
        }
        /// <summary>
        /// With the slider hidden, the label carries the rate instead, for example Speed x 1.5.
        /// </summary>
        private void SpeedRateDisp()
        {
            string strSpeed = "Speed";
            if (!isSpeedDisp) strSpeed += $" x {SpeedSlider:F1}";
            speed.Text = strSpeed;
            speed.ToolTip = sliderSpeedRatioTip();
        }
        /// <summary>
        /// D and U step by 0.1 at the slow end and by 0.5 at the fast end; any other key (N) resets
        /// the rate to 1. From 1.0, D gives 0.9 and U gives 1.5. Writing SpeedSlider moves the
        /// slider, and its ValueChanged handler forwards the rate to puzzle1.
        /// </summary>
        private void ChangeSpeed(Key key)
        {
            if (!UseControl) return;

            double spd = SpeedSlider;
            switch (key)
            {
                case Key.D: spd -= (spd <= 1) ? 0.1 : 0.5; break;
                case Key.U: spd += (spd < 1) ? 0.1 : 0.5; break;
                default: spd = 1; break;
            }
            if (SpeedSlider != spd) SpeedSlider = spd;
            SpeedRateDisp();
        }
        private void sliderSpeedRatio_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            // Ignored while a drag is in progress; DragCompleted then sends the final rate once.
            if (!UseControl || isHoldUpdate) return;
            puzzle1.SpeedRatio = SpeedSlider;
            speed.ToolTip = sliderSpeedRatioTip();
        }
        private void sliderSpeedRatio_DragStarted(object sender, DragStartedEventArgs e)
        {
            isHoldUpdate = true;
        }
        private void sliderSpeedRatio_DragCompleted(object sender, DragCompletedEventArgs e)
        {
            isHoldUpdate = false;
            puzzle1.SpeedRatio = SpeedSlider;
            speed.ToolTip = sliderSpeedRatioTip();
        }
        private string sliderSpeedRatioTip()
        {
            return string.Format(Properties.Resources.T_Speed, SpeedSlider);
        }

        // 残り時間
        private void positionText_MouseDown(object? sender, MouseButtonEventArgs e)
        {
            isPositionDisp = !isPositionDisp;
            sliderPosition.Visibility = isPositionDisp ? Visibility.Visible : Visibility.Collapsed;
            SliderSizeChange();
        }
        /// <summary>
        /// Returns unless media controls are in use, the position bar is shown and the panel is
        /// open. With delay, a one-shot 200 ms timer stops itself on its first tick and then
        /// resizes; without delay, the resize runs at once. The DPI rate is read now, before the
        /// timer fires.
        /// </summary>
        private void SliderSizeChange(bool delay = true)
        {
            if ((!UseControl) || (!isPositionDisp) || (!expVideo.IsExpanded)) return;

            DpiScale dpi= ControlLibrary.Libs.GetDpi(Handle);
            double rate = dpi.DpiScaleX / SystemDpi; // ウインドウ移動時のみ取得できるので

            if (!delay) { ChangeSliderSize(rate); return; }
            var timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(200) };// 一定時間で変更して、連続動作での再描画オーバーを防止
            timer.Start();
            timer.Tick += (s, e) => { timer.Stop(); ChangeSliderSize(rate); };
         }
        /// <summary>
        /// Leaves room for the remaining-time text plus 36 units, scaled by rate. With a 1000-wide
        /// window, the bar starting at x 300 and a 64-wide time text at rate 1, the room is 100,
        /// the border 600, and the bar becomes 600 wide. At rate 1.5 the border is 550 and the
        /// width 366.7. A border under 100 leaves the width unchanged.
        /// </summary>
        private void ChangeSliderSize(double rate)
        {
            // バーの長さを残り時間表示に合わせて変更
            double width = (PlayTime2.ActualWidth + 36) * rate;
            System.Windows.Point sliderLocation = sliderPosition.TranslatePoint(new System.Windows.Point(0, 0), this);
            double border = ActualWidth - (sliderLocation.X + width);// 情報部位置より手前
            if (border < 100) return;
            sliderPosition.Width = border / rate;
        }

        private void sliderPosition_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            // Only user moves seek, because code writes run with isHoldUpdate set.
            if (!UseControl || isHoldUpdate) return;
            puzzle1.Position = TimeSpan.FromMilliseconds(sliderPosition.Value);
        }
        /// <summary>
        /// Dragging raises isHoldUpdate, so the thumb does not seek on every step and UpdateTime
        /// does not pull it back; DragCompleted then seeks once.
        /// </summary>
        private void sliderPosition_DragStarted(object sender, DragStartedEventArgs e)
        {
            isHoldUpdate = true;
        }
        private void sliderPosition_DragCompleted(object sender, DragCompletedEventArgs e)
        {
            isHoldUpdate = false;
            puzzle1.Position = TimeSpan.FromMilliseconds(sliderPosition.Value);
        }
        /// <summary>
        /// For video, keeps the floating tip open and lets it pick the scene under the mouse from
        /// the slider width and the play length.
        /// </summary>
        private void sliderPosition_MouseMove(object sender, System.Windows.Input.MouseEventArgs e)
        {
            if(!isVideo) return;
            if(!floatingTip.IsOpen) floatingTip.IsOpen = true;
            System.Windows.Point location = e.GetPosition(sliderPosition);
            floatingTip.SetScene(location, sliderPosition.Width, puzzle1.PlayTime, SystemDpi);
        }
        private void sliderPosition_MouseLeave(object sender, System.Windows.Input.MouseEventArgs e)
        {
            floatingTip.IsOpen = false;
        }

        // 再生
        private void play_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            // Pushes the current volume and speed before playing, so puzzle1 matches the sliders.
            if (!UseControl) return;
            puzzle1.Volume = VolumeSlider;
            puzzle1.SpeedRatio = SpeedSlider;
            puzzle1.Play();
            changePlayButton(true, false);
        }

        // 一時停止
        private void pause_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            if (!UseControl) return;
            puzzle1.Pause();
            changePlayButton(true, true);
        }

        // 停止
        private void stop_Executed(object? sender, ExecutedRoutedEventArgs? e)
        {
            if (!UseControl) return;
            puzzle1.Stop();
            changePlayButton(false, true);
        }

        // メディア処理
        private async void event_Media(object sender, MediaEventArgs e)
        {
            // Media state handler raised by puzzle1 and by Openfile_Click. Select and MRUSelect
            // open a file. Open prepares playback, including the resume position and scene
            // thumbnails. Ended loops a GIF, repeats or stops. Failed reports the error and drops
            // the file from the MRU list. Exceptions are swallowed.
            if (sender is not JIGPuzzle media) return;

            try
            {
                // 選択
                if (e.State == MediaEventArgs.EndState.Select)
                {
                    // Falls back to the user's Videos folder when the saved folder no longer
                    // exists.
                    if (!Directory.Exists(MediaPath)) MediaPath = Environment.GetFolderPath(Environment.SpecialFolder.MyVideos);
                    OpenFileDialog openFileDialog = new()
                    {
                        InitialDirectory = MediaPath,
                        Filter = MediaExtensions.Filter,
                        Title = Properties.Resources.M_Media
                    };
                    // A cancelled dialog returns without touching the current media.
                    if (true != openFileDialog.ShowDialog(this)) return;
                    BeforePos = TimeSpan.Zero;
                    await OpenMedia(openFileDialog.FileName);
                }
                // メディア選択
                else if (e.State == MediaEventArgs.EndState.MRUSelect)
                {
                    BeforePos = TimeSpan.Zero;
                    await OpenMedia(e.Message);
                }
                // オープン
                else if (e.State == MediaEventArgs.EndState.Open)
                {
                    // Every opened file except the start image goes into the MRU list. Still
                    // images stop here because they have no playback.
                    if (!FirstImage(e.Message)) Settings.Default.MRUManage.Update(e.Message);
                    if (!UseControl) return;

                    // 動作一時停止
                    media.Pause();

                    // TransWindow停止して取得
                    buttonScene.IsEnabled = false;
                    // The scene button stays disabled until thumbnail generation ends. The handler
                    // sets the button from the result and removes itself, so it runs only for this
                    // opening.
                    if (isVideo)
                    {
                        FileThumbnail.ThumbnailImage.EndThumbnailHandler? handler = null;
                        handler = (s, e) =>
                        {
                            buttonScene.IsEnabled = e;
                            media.Thumb.EndThumbnail -= handler;
                        };
                        media.Thumb.EndThumbnail += handler;
                    }
                    BeforePos = TimeSpan.Zero;

                    // 前回の後半から開始
                    if (TimeSpan.Zero < App.StartTime)
                    {
                        // 長さが違うときは無視
                        if (App.StartTime.TotalMilliseconds < media.PlayTime)
                        {
                            // A requested start time is used only when it lies inside this media's
                            // length, and only then is it consumed; otherwise it stays in
                            // App.StartTime.
                            BeforePos = App.StartTime;
                            App.StartTime = TimeSpan.Zero;
                        }
                    }

                    // シーン情報取得
                    List<long> vMark = new();
                    TimeSpan before = TimeSpan.Zero;
                    // Search fills the saved position and scene marks for a known file. The saved
                    // position is used only when there is no start time and the playback style is
                    // not Auto: Always resumes, and any other style asks first. A new file is
                    // added with the current start position.
                    if (Settings.Default.MovieList.Search(e.Message, ref before, vMark)) // 記録されている
                    {
                        if ((TimeSpan.Zero == BeforePos) && (PlayStyle.Auto != App.Playback))
                            if ((PlayStyle.Always == App.Playback) ||
                                (MessageBoxResult.Yes == MsgBox.Show(this, Properties.Resources.M_Play, Title, MessageBoxButton.YesNo, MessageBoxImage.Question)))
                                    BeforePos = before;
                    }
                    else Settings.Default.MovieList.Add(e.Message, BeforePos); // 新規の場合登録

                    // サムネイル取得
                    if (isVideo)
                    {
                        // Scene thumbnails are built from the saved marks through the dispatcher.
                        await Dispatcher.BeginInvoke(async () => { await media.Thumbnail(vMark); });
                    }

                    // 再生
                    media.Position = BeforePos;
                    // Slider range and value are set under isHoldUpdate so they do not seek, and
                    // the speed is reset to 1 for each new file.
                    isHoldUpdate = true;
                    sliderPosition.Maximum = media.PlayTime;
                    sliderPosition.Value = media.Position.TotalMilliseconds;
                    SpeedSlider = 1;
                    isHoldUpdate = false;
                    media.Play();
                    // The rate is sent after Play.
                    media.SpeedRatio = SpeedSlider;
                    SpeedRateDisp();
                    changePlayButton(true, false);
                    Suppresses.Saver(true);
                }
                // 破棄
                else if (e.State == MediaEventArgs.EndState.Destroy)
                {
                }
                // 終了
                else if (e.State == MediaEventArgs.EndState.Ended)
                {
                    // GIFは数ミリ秒好きでループ回避
                    if (isGif)
                    {
                        // A GIF is restarted at 1 ms instead of stopped, which keeps it looping
                        // whatever the repeat setting.
                        media.Position = TimeSpan.FromMilliseconds(1);
                        media.Play();
                        return;
                    }

                    if (!UseControl) return;
                    media.Stop();
                    // With repeat on, playback restarts after Stop and the buttons are left as
                    // they are.
                    if (Settings.Default.Repeat)
                    {
                        media.Play();
                        return;
                    }
                    changePlayButton(false, true);
                    Suppresses.Saver(false);
                }
                else if (e.State == MediaEventArgs.EndState.Failed)
                {
                    ControlLibrary.MsgBox.Show(this, Properties.Resources.E_Play + "\n\n" + e.Message, Title);
                    // The failed path is removed from the MRU manager, and the list is then
                    // refreshed.
                    Settings.Default.MRUManage.Remove(e.Message);
                    Settings.Default.MRUManage.Update("");
                    expVideo.Visibility = Visibility.Collapsed;
                    Suppresses.Saver(false);
                }
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Only file drops are accepted; anything else shows the no-drop cursor.
        /// </summary>
        private void MainWindow_DragOver(object sender, DragEventArgs e)
        {
            // ドラッグされてきた時、マウスカーソルをドロップ可の表示にする
            if (e.Data.GetDataPresent(DataFormats.FileDrop)) e.Effects = DragDropEffects.Copy;
            else e.Effects = DragDropEffects.None;
            e.Handled = true;
        }

        /// <summary>
        /// Only the first dropped file is considered: a supported file opens scrambled, and an
        /// unsupported one is reported by name.
        /// </summary>
        private async void MainWindow_Drop(object sender, DragEventArgs e)
        {
            // ドロップされたファイル名取得
            if (e.Data.GetData(DataFormats.FileDrop) is not string[] droppedFiles) return;

            BeforePos = TimeSpan.Zero;
            string check = string.Empty;
            foreach (var file in droppedFiles)
            {
                if (MediaExtensions.isSupport(Path.GetExtension(file).ToLower()))
                {
                    await OpenMedia(file, true);
                    break;
                }
                else { check = file; break; }
            }
            if (!string.IsNullOrEmpty(check))
            {
                ControlLibrary.MsgBox.Show(this, Properties.Resources.E_Play + "\n\n" + check, Title);
            }
        }

        // スライス数変更
        private async void Button_Click(object sender, RoutedEventArgs e)
        {
            // スライス数に対応したボタン
            if (sender is not System.Windows.Controls.Button btn) return;
            // Presets are 5x3, 6x4, 9x5 and 10x6 pieces.
            if ("btn1" == btn.Name) { App._XSlices = 5; App._YSlices = 3; }
            if ("btn2" == btn.Name) { App._XSlices = 6; App._YSlices = 4; }
            if ("btn3" == btn.Name) { App._XSlices = 9; App._YSlices = 5; }
            if ("btn4" == btn.Name) { App._XSlices = 10; App._YSlices = 6; }
            SlicesButton(App._XSlices);

            // スタート画像なら作り直し
            bool bFirstImg = Keyboard.Modifiers == ModifierKeys.Control;
            // A new start image is cut when the current media is the start image or Ctrl is held.
            // Only with Ctrl is it opened here; in the other case, RemakePieces reopens the
            // current path, which is the start image.
            if (isFirstImg | bFirstImg) { await GetFirstImage(bFirstImg); }

            await RemakePieces();
        }

        private void expSize_Expanded(object sender, RoutedEventArgs e)
        {
            // Syncs the highlighted slice button and the piece-shape radio button with the current
            // values.
            SlicesButton(App._XSlices);
            if (App._nType == 0) rbtn1.IsChecked = true;
            if (1 == App._nType) rbtn2.IsChecked = true;
            if (2 == App._nType) rbtn3.IsChecked = true;
        }

        /// <summary>
        /// Highlights the button matching the column count; any count other than 5, 6 or 9
        /// highlights btn4. The other buttons get the plain colours, and all four share the same
        /// background.
        /// </summary>
        private void SlicesButton(int slices)
        {
            System.Windows.Controls.Button button = btn4;
            if (5 == slices) button = btn1;
            if (6 == slices) button = btn2;
            if (9 == slices) button = btn3;

            button.Foreground = button.BorderBrush = _Theme.DarkMode ? Brushes.LightPink : Brushes.Red;
            SolidColorBrush otherFore = _Theme.DarkMode ? Brushes.White : Brushes.Black;
            if (button != btn1) { btn1.Foreground = otherFore; btn1.BorderBrush = Brushes.LightGray; }
            if (button != btn2) { btn2.Foreground = otherFore; btn2.BorderBrush = Brushes.LightGray; }
            if (button != btn3) { btn3.Foreground = otherFore; btn3.BorderBrush = Brushes.LightGray; }
            if (button != btn4) { btn4.Foreground = otherFore; btn4.BorderBrush = Brushes.LightGray; }
            SolidColorBrush backOff = _Theme.DarkMode ? new SolidColorBrush(Color.FromRgb(46, 46, 46)) : Brushes.WhiteSmoke;
            btn1.Background = btn2.Background = btn3.Background = btn4.Background = backOff;
        }

        private async void rtype_Click(object sender, RoutedEventArgs e)
        {
            // スライス形状に対応したボタン
            if (sender is not System.Windows.Controls.RadioButton btn) return;
            // The radio label, a localized resource text, selects the piece type; a label that
            // matches none keeps the old type.
            string tag = (string)btn.Content;
            if (Properties.Resources.M_Curv == tag) { App._nType = 0; }
            if (Properties.Resources.M_Cir == tag) { App._nType = 1; }
            if (Properties.Resources.M_Line == tag) { App._nType = 2; }
            await RemakePieces();
        }

        private async Task RemakePieces()
        {
            // The media path is read before the pieces are rebuilt, so the media can be reopened
            // without scrambling. With nothing loaded, VaguelyPuzzle runs instead.
            string curMedia = puzzle1.Path;
            // Keeps the current position as the start time, which the Open handler takes up, so
            // reopening the media after rebuilding resumes at the same spot.
            if (UseControl) App.StartTime = puzzle1.Position;
            puzzle1.RemakePieces();
            expVideo.Visibility = Visibility.Collapsed;
            if (0 < curMedia.Length) await OpenMedia(curMedia, false);
            else puzzle1.VaguelyPuzzle();
        }

        // 時間制限
        private void expTime_Expanded(object sender, RoutedEventArgs e)
        {
            // Checks the radio button for the current limit in minutes; values other than 0, 1, 3,
            // 5, 10 and 15 check none.
            if (App._nTime == 0) time0.IsChecked = true;
            if (1 == App._nTime) time1.IsChecked = true;
            if (3 == App._nTime) time2.IsChecked = true;
            if (5 == App._nTime) time3.IsChecked = true;
            if (10 == App._nTime) time4.IsChecked = true;
            if (15 == App._nTime) time5.IsChecked = true;
        }
        private void rtime_Click(object sender, RoutedEventArgs e)
        {
            if (sender is not System.Windows.Controls.RadioButton btn) return;
            string tag = (string)btn.Content;
            // Starts from no limit, so a label that matches none clears the limit. The elapsed
            // count restarts for the new limit.
            App._nTime = 0;
            if (Properties.Resources.M_1min == tag) App._nTime = 1;
            if (Properties.Resources.M_3min == tag) App._nTime = 3;
            if (Properties.Resources.M_5min == tag) App._nTime = 5;
            if (Properties.Resources.M_10min == tag) App._nTime = 10;
            if (Properties.Resources.M_15min == tag) App._nTime = 15;
            puzzle1.TimeCount = 0;
        }

        /// <summary>
        /// Selects the saved background colour. When it is not one of the named colours, an unnamed
        /// entry is appended and the list is rebound, since the List sends the combo box no change
        /// notice. FindLast then picks that new entry.
        /// </summary>
        private void ColorBox_Loaded(object sender, RoutedEventArgs e)
        {
            if (sender is not ComboBox combo) return;
            combo.ItemsSource = vBackList;
            Color code = Settings.Default.BackColor;
            combo.SelectedItem = vBackList.Find(s => { return (s.Code == code); });
            if (null != combo.SelectedItem) return;
            vBackList.Add(new ColorData(code, ""));
            combo.ItemsSource = null; combo.ItemsSource = vBackList;
            combo.SelectedItem = vBackList.FindLast(s => { return (s.Code == code); });
        }

        private void ColorBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (sender is not ComboBox combo) return;
            if (combo.SelectedItem is not ColorData data) return;
            Settings.Default.BackColor = data.Code;
            // Transparent white with alpha 0, the value of Colors.Transparent, turns on the
            // screen-capture background.
            Transparency = Color.Equals(data.Code, Color.FromArgb(0, 255, 255, 255));
            SetBackColor();
        }

        private void MainWindow_MouseRightButtonUp(object sender, MouseButtonEventArgs e)
        {
            if (thumbList.IsOpen) return;
            // A right click more than 80 units from the left edge, scaled by the display ratio,
            // opens the scene list. Nothing happens while the list is already open.
            double rate = ControlLibrary.DpiHelper.GetDisplayScaleFactor(Handle) / SystemDpi;

            Point fl = e.GetPosition(this);
            if (80 * rate < fl.X) VideoScene();

        }
        private void buttonScene_Click(object sender, RoutedEventArgs e)
        {
            VideoScene();
        }

        private void VideoScene()
        {
            if (!isVideo) return;
            thumbList.PopupMenu(this);
        }
        /// <summary>
        /// Shows the chosen scene. When nothing is playing, it starts and immediately pauses the
        /// media before seeking. When playing, it pauses, seeks and resumes. Slider writes run
        /// under isHoldUpdate so they do not seek a second time.
        /// </summary>
        private void thumbList_SceneChange(object sender, TimeSpan time)
        {
            // 本画面に影響を与えず、選択部分を描画
            if (!puzzle1.isPlaying)
            {
                isHoldUpdate = true;
                puzzle1.Play();
                puzzle1.Pause();
                puzzle1.Position = time;
                sliderPosition.Value = time.TotalMilliseconds;
                isHoldUpdate = false;
                return;
            }

            bool bRestart = false;
            if (puzzle1.isPlaying && !puzzle1.isPaused) { puzzle1.Pause(); bRestart = true; }
            isHoldUpdate = true;
            puzzle1.Position = time;
            sliderPosition.Value = time.TotalMilliseconds;
            isHoldUpdate = false;

            if (bRestart) puzzle1.Play();
        }
    }
}
