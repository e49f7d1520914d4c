/*
 * A WPF control that plays a media file through a MediaElement, or shows cover artwork for music
 * files, and cuts that visual into a grid of jigsaw pieces placed on a template canvas.
 * OnApplyTemplate reads the grid and piece sizes from App, finds the template parts, wires the
 * buttons and the MRU menu, and hooks the media events that are passed on to the host through
 * EventMedia. MediaOpen sets the source, rebuilds the pieces through CreatePieces when the file
 * changes, and then scrambles the pieces or fades them in. Dropped pieces snap to the grid square
 * under the drop point, and CheckComplete updates the remaining-piece message and GameStart. Until
 * the template is applied, _board, _textMsg and the brushes are null, so most methods return
 * without doing anything.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using JIGPuzzles.Properties;
using FileThumbnail;
using ControlLibrary;

namespace JIGPuzzles
{
    /// <summary>
    /// Carries a state and an optional message for EventMedia; in this file the message holds the
    /// file path for Open and Failed, and the chosen file for MRUSelect.
    /// </summary>
    public class MediaEventArgs
    {
        #region 列挙型
        /// <summary>
        /// 状態列挙
        /// </summary>
        public enum EndState { Active, Select, MRUSelect, Open, Destroy, Ended, Failed, }
        #endregion

        public EndState State { get; private set; }
        public string Message { get; private set; }

        public MediaEventArgs(EndState state, string msg = "")
        {
            this.State = state;
            this.Message = msg;
        }
    }

    /// <summary>
    /// ToggleView moves the control between these two states of the ActiveViewStates group.
    /// </summary>
    [TemplateVisualState(Name = StateReferenceActive, GroupName = GroupView)]
    [TemplateVisualState(Name = StatePuzzleActive, GroupName = GroupView)]
    public class JIGPuzzle : Control
    {
        #region イベント
        public delegate void EventMediaHandler(object sender, MediaEventArgs e);
        /// <summary>
        /// Raised for Select (open button or the MRU open event), MRUSelect, Open, Ended and
        /// Failed.
        /// </summary>
        public event EventMediaHandler? EventMedia = null;
        #endregion

        #region 定数
        private const string GroupView = "ActiveViewStates";
        private const string StateReferenceActive = "ReferenceActive";
        private const string StatePuzzleActive = "PuzzleActive";

        /// <summary>
        /// COL_Offset widens the control beyond the grid, ROW_Height fixes its height, and
        /// LEFT_Width is taken off the parent's width when scrambling.
        /// </summary>
        public const int COL_Offset = 110;
        public const int ROW_Offset = 32;
        public const int ROW_Height = 400;
        public const int LEFT_Width = 100;
        #endregion

        #region パブリックプロパティ
        /// <summary>
        /// AutoSolvePuzzle delays piece i by i times the increment, so with 15 pieces the last one
        /// starts 14 * 50 = 700 after the first.
        /// </summary>
        public int AutoSolveAnimationDuration { get; private set; } = 450;
        public int AutoSolveAnimationDelayIncrement { get; private set; } = 50;
        public double NubSize { get; set; }
        public double PieceHeight { get; set; }
        public double PieceWidth { get; set; }
        /// <summary>
        /// Writes straight into the gameTime text block and does nothing before the template
        /// supplies it.
        /// </summary>
        public string GameTime { set { if (_gameTime != null) _gameTime.Text = value; } }
        public int XSlices { get; set; }
        public int YSlices { get; set; }
        public int TimeCount { get; set; }
        public bool GameStart { get; set; }
        public int AngleSnapTolerance { get; private set; }
        public double ScaleSnapTolerance { get; private set; }
        /// <summary>
        /// Set in the constructor to 15 * (1 + 0.3) = 19.5.
        /// </summary>
        public double PositionSnapTolerance { get; private set; }
        /// <summary>
        /// Both flags are kept by this class and not read back from the MediaElement; Play, Stop,
        /// Pause, MediaOpen and the failure handler update them.
        /// </summary>
        public bool isPlaying { get; private set; }
        public bool isPaused { get; private set; }
        public bool isMuted
        {
            get => _media.IsMuted;
            set => _media.IsMuted = value;
        }
        public double Volume
        {
            get => _media.Volume;
            set => _media.Volume = value;
        }
        public double SpeedRatio
        {
            get => _media.SpeedRatio;
            // SpeedSet is async void, so the setter returns before the new ratio takes effect.
            set => SpeedSet(value);
        }
        async void SpeedSet(double value)
        {
            // The ratio is reset to 1.0 and the player paused for 100 milliseconds before the new
            // ratio is applied.
            _media.SpeedRatio = 1.0;

            // Only a player that is playing and not paused is paused and then resumed; otherwise
            // its state is left as it was.
            bool play = isPlaying && !isPaused;
            if (play) _media.Pause();

            await Task.Delay(100);

            _media.SpeedRatio = value;

            if (play) _media.Play();
        }
        public ThumbnailImage Thumb => _thumb;
        #endregion

        #region パブリック フィールド
        public TimeSpan Position
        {
            get => _media.Position;
            set
            {
                // While playing, the seek is made between a pause and a play call; otherwise the
                // position is simply set.
                if (isPlaying && !isPaused)
                {
                    _media.Pause();
                    _media.Position = value;
                    _media.Play();
                }
                else
                {
                    _media.Position = value;
                }
            }
        }
        /// <summary>
        /// Milliseconds of the natural duration, or 0 while no duration is known, for example
        /// before the media opens.
        /// </summary>
        public double PlayTime => _media.NaturalDuration.HasTimeSpan ? _media.NaturalDuration.TimeSpan.TotalMilliseconds : 0d;
        /// <summary>
        /// Empty whenever Source is null; the failure handler clears Source, so Path becomes empty
        /// while _fileName keeps the name.
        /// </summary>
        public string Path => _media.Source == null ? string.Empty : _fileName;
        #endregion

        #region サムネイル関連プロパティ
        public bool isThumb => _thumb.isThumb;
        public List<THUMB> vThumb1 => _thumb.vThumb1;
        public List<THUMB> vThumb2 => _thumb.vThumb2;
        #endregion

        ThumbnailImage _thumb;

        #region プライベートフィールド
        Image _image = new Image();
        MediaElement _media = new MediaElement();
        TextBlock? _gameTime = null;
        TextBlock? _textMsg = null;
        Canvas? _board = null;
        List<JIGPuzzlePiece>? _pieces = null;
        JIGPuzzlePiece? _last = null;
        Rect[,]? _squares = null;
        /// <summary>
        /// Starts false; the ToggleView call in OnApplyTemplate turns it true, so the control opens
        /// in puzzle view.
        /// </summary>
        bool _isPuzzleActive;
        /// <summary>
        /// Set from the file extension in MediaOpen; it decides whether the pieces show _image or
        /// _media.
        /// </summary>
        bool _isMusic;
        string _fileName = string.Empty;
        /// <summary>
        /// Next z-index for a piece brought to the front; scramble and auto-solve put every piece
        /// at 1 and reset this to 2, so the next raised piece ends up above them.
        /// </summary>
        int _zIndexCounter = 1;
        #endregion

        #region 再生制御
        public void Play()
        {
            _media.Play();
            isPlaying = true;
            isPaused = false;
        }
        public void Stop()
        {
            _media.Stop();
            isPlaying = false;
            isPaused = false;
        }
        public void Pause()
        {
            // A second Pause call does not call MediaElement.Pause again; isPlaying is left
            // unchanged.
            if (!isPaused) _media.Pause();
            isPaused = true;
        }
        public void Cancel()
        {
            _thumb.Cancel();
        }
        #endregion

        #region 公開メソッド
        public bool ScrubbingEnabled
        {
            set { _media.ScrubbingEnabled = value; }
        }
        public async Task Thumbnail(List<long> vMark)
        {
            // Uses Path, so an empty string is passed when no source is set.
            await _thumb.Thumbnail(this.Path, vMark, 200, 26);
        }
        public void Favorite()
        {
            _thumb.Favorite(this.Path, this.Position);
        }
        #endregion

        #region コンストラクタ
        public JIGPuzzle()
        {
            // Makes the template lookup use this type's style.
            DefaultStyleKey = typeof(JIGPuzzle);
            this.AngleSnapTolerance = 15;
            this.ScaleSnapTolerance = 0.3;
            this.PositionSnapTolerance = 15 * (1 + this.ScaleSnapTolerance);
            _thumb = new ThumbnailImage(10);
        }
        #endregion

        #region オーバーライド
        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();
            int w, h;
            // If the saved main window size cannot be read, the primary screen size is used for
            // the narrow-window check below.
            if (!ControlLibrary.Win32API.GetWindowSize(Settings.Default.MainWindow, out w, out h))
            {
                Rect rct = ControlLibrary.Win32API.GetPrimaryScreen();
                w = (int)rct.Width;
                h = (int)rct.Height;
            }

            XSlices = App._XSlices;
            YSlices = App._YSlices;
            // A narrow window or a stored grid below 2x2 falls back to 5 columns and 3 rows, and
            // the fallback is written back to App.
            if (w < 600 || App._XSlices < 2 || App._YSlices < 2)
            {
                XSlices = App._XSlices = 5;
                YSlices = App._YSlices = 3;
            }
            NubSize = App._NubSize;
            PieceWidth = App._PieceWidth;
            PieceHeight = App._PieceHeight;
            // With PieceWidth 100 and 5 columns the control is 500 + 110 = 610 wide.
            this.Width = this.PieceWidth * XSlices + COL_Offset;
            this.Height = ROW_Height;

            _board = GetTemplateChild("Board") as Canvas;

            _gameTime = GetTemplateChild("gameTime") as TextBlock;
            _textMsg = GetTemplateChild("textMsg") as TextBlock;
            // The message sits 4 below the grid; with PieceHeight 80 and 3 rows its top is at 244.
            Canvas.SetTop(_textMsg, (PieceHeight * YSlices) + 4);

            _media.MediaOpened += new RoutedEventHandler(media_MediaOpened);
            _media.MediaEnded += new RoutedEventHandler(media_MediaEnded);
            _media.MediaFailed += new EventHandler<ExceptionRoutedEventArgs>(media_MediaFailed);
            // Manual behavior means playback moves only through the Play, Pause and Stop calls
            // made here.
            _media.LoadedBehavior = MediaState.Manual;

            // Both the video and the artwork image cover the whole grid area.
            _media.Width = _image.Width = PieceWidth * XSlices;
            _media.Height = _image.Height = PieceHeight * YSlices;

            var sbtn = GetTemplateChild("ScButton") as Button;
            // A template that lacks a button leaves that action unwired.
            if (sbtn != null) sbtn.Click += (o, e) => ScramblePuzzle();

            var abtn = GetTemplateChild("A2Button") as Button;
            if (abtn != null) abtn.Click += (o, e) => AutoSolvePuzzle();

            var pbtn = GetTemplateChild("A1Button") as Button;
            if (pbtn != null) pbtn.Click += (o, e) => AutoSolvePiece();

            var cbtn = GetTemplateChild("BrButton") as Button;
            if (cbtn != null) cbtn.Click += (o, e) => ToggleView();

            var dbtn = GetTemplateChild("PzButton") as Button;
            if (dbtn != null) dbtn.Click += (o, e) => ToggleView();

            var fbtn = GetTemplateChild("OpenButton") as Button;
            if (fbtn != null) fbtn.Click += delegate { EventMedia?.Invoke(this, new MediaEventArgs(MediaEventArgs.EndState.Select)); };

            var mru = GetTemplateChild("mruPopup") as ContextMenu;
            // The MRU menu is rebuilt from settings every time it loads.
            if (mru != null) mru.Loaded += delegate
            {
                mru.Items.Clear();
                Settings.Default.MRUManage.Update(mru.Items, true);
            };

            // Flips _isPuzzleActive from false to true, entering puzzle view.
            ToggleView();

            Settings.Default.MRUManage.ClickEvent += delegate (object s, RoutedEventArgs e)
            {
                // The MRU click passes the file name as the sender; any other sender gives an
                // empty message.
                string? file = s as string;
                EventMedia?.Invoke(this, new MediaEventArgs(MediaEventArgs.EndState.MRUSelect, file ?? string.Empty));
            };

            Settings.Default.MRUManage.OpenFileEvent += delegate
            {
                EventMedia?.Invoke(this, new MediaEventArgs(MediaEventArgs.EndState.Select));
            };
        }
        #endregion

        /// <summary>
        /// Returns if the template is not applied yet; otherwise it re-reads the grid size from App
        /// without the 2x2 fallback, resizes, rebuilds the pieces fully transparent and clears
        /// GameStart.
        /// </summary>
        public void RemakePieces()
        {
            if (_textMsg == null) return;

            XSlices = App._XSlices;
            YSlices = App._YSlices;
            this.Width = this.PieceWidth * XSlices + COL_Offset;
            this.Height = ROW_Height;
            Canvas.SetTop(_textMsg, (PieceHeight * YSlices) + 4);
            _textMsg.Visibility = Visibility.Hidden;

            _media.Width = _image.Width = PieceWidth * XSlices;
            _media.Height = _image.Height = PieceHeight * YSlices;

            CreatePieces(0.0);
            GameStart = false;
        }

        #region プライベートメソッド
        /// <summary>
        /// Clears the board, borders included, then adds one grid rectangle, one bordered cell and
        /// one piece per cell, in column-major order, so the piece list index is i * YSlices + j;
        /// in a 5x3 grid, cell (2,1) is index 7.
        /// </summary>
        private void CreatePieces(double opacity = 1.0)
        {
            if (_board == null) return;

            _squares = null;
            _pieces = null;
            _squares = new Rect[XSlices, YSlices];
            _pieces = new List<JIGPuzzlePiece>(XSlices * YSlices);

            _board.Children.Clear();

            _last = null;
            _zIndexCounter = 1;

            // The offset is 9 when App._nType is 0 and 0 otherwise, and it is written to App
            // before any piece is built.
            int sz = App._nType == 0 ? 9 : 0;
            App._PieceOffsetY = sz;
            App._PieceOffsetX = sz;

            var style = FindResource("GridRectangleStyle") as Style;

            for (int i = 0; i < this.XSlices; i++)
            {
                for (int j = 0; j < this.YSlices; j++)
                {
                    // Snap squares are shifted by the offset; with width 100 and offset 9, cell
                    // (1,0) starts at x = 91.
                    _squares[i, j] = new Rect(i * this.PieceWidth - App._PieceOffsetX, j * this.PieceHeight - App._PieceOffsetY, this.PieceWidth, this.PieceHeight);

                    Border border = new Border();
                    Canvas.SetLeft(border, i * this.PieceWidth);
                    Canvas.SetTop(border, j * this.PieceHeight);
                    // Z-index -1 keeps the cell borders under the pieces.
                    Panel.SetZIndex(border, -1);
                    border.Style = style;
                    // Only the first column keeps a left edge and only the first row a top edge,
                    // so lines shared by neighbouring cells are drawn once.
                    Thickness th = new Thickness(1, 1, 1, 1);
                    if (0 < i) th.Left = 0d;
                    if (0 < j) th.Top = 0d;
                    border.BorderThickness = th;
                    _board.Children.Add(border);

                    // Every piece receives the same visual.
                    Visual visual = _isMusic ? _image : _media;
                    JIGPuzzlePiece piece = new JIGPuzzlePiece(visual, i, j, this.GetPieceTypeForPosition(i, j));

                    piece.RequestedBringToFront += new JIGPuzzlePiece.RequestedBringToFrontHandler(this.PuzzlePiece_RequestedBringToFront);
                    piece.Dropped += new JIGPuzzlePiece.DroppedHandler(this.PuzzlePiece_Dropped);
                    piece.Opacity = opacity;

                    _pieces.Add(piece);
                    _board.Children.Add(piece);
                }
            }

            var rect = GetTemplateChild("MediaContent") as Rectangle;
            if (rect != null)
            {
                rect.Width = PieceWidth * XSlices;
                rect.Height = PieceHeight * YSlices;
            }
        }

        /// <summary>
        /// Animates the last touched piece if it is unsolved; otherwise it animates the first
        /// unsolved piece in list order. It then recounts the pieces.
        /// </summary>
        public void AutoSolvePiece()
        {
            if (_pieces == null) return;

            if (_last != null && !_last.IsSolved())
            {
                _last.AnimateToStartPosition(this.AutoSolveAnimationDuration, this.AutoSolveAnimationDelayIncrement);
            }
            else
            {
                for (int i = 0; i < _pieces.Count; i++)
                {
                    if (!_pieces[i].IsSolved())
                    {
                        // A single piece moves after one delay step, wherever it is in the list.
                        _pieces[i].AnimateToStartPosition(this.AutoSolveAnimationDuration, this.AutoSolveAnimationDelayIncrement);
                        break;
                    }
                }
            }
            CheckComplete();
        }

        /// <summary>
        /// Counts unsolved pieces, shows the count in the message or hides the message at zero, and
        /// sets GameStart while any remain; nothing changes without the message block.
        /// </summary>
        private void CheckComplete()
        {
            if (_pieces == null) return;

            int count = 0;
            foreach (var piece in _pieces) if (!piece.IsSolved()) count++;

            if (_textMsg != null)
            {
                if (0 < count) _textMsg.Text = string.Format(Properties.Resources.M_Piec, count);
                _textMsg.Visibility = count == 0 ? Visibility.Hidden : Visibility.Visible;
                GameStart = 0 < count;
            }
        }

        /// <summary>
        /// Every unsolved piece is sent back with a delay based on its list index, so solved pieces
        /// still take a slot; index 4 starts after 4 * 50 = 200. The message is hidden and
        /// GameStart cleared without a recount.
        /// </summary>
        public void AutoSolvePuzzle()
        {
            if (_pieces == null) return;

            for (int i = 0; i < _pieces.Count; i++)
            {
                if (!_pieces[i].IsSolved())
                {
                    _pieces[i].AnimateToStartPosition(AutoSolveAnimationDuration, i * AutoSolveAnimationDelayIncrement);
                }
                _pieces[i].SetValue(Panel.ZIndexProperty, 1);
            }
            _zIndexCounter = 2;

            if (_textMsg != null) _textMsg.Visibility = Visibility.Hidden;
            GameStart = false;
        }

        public void ScramblePuzzle()
        {
            if (_pieces == null) return;

            // Expects Parent to be a Grid; the cast gives this control's offset within it.
            MatrixTransform? mtx = this.TransformToVisual((Grid)this.Parent) as MatrixTransform;
            if (mtx == null) return;

            // The area begins at the parent's top-left in this control's coordinates; if the
            // control sits at (100,50), it starts at (-100,-50). Its width is the parent's width
            // minus LEFT_Width.
            Rect rect = new Rect(-mtx.Matrix.OffsetX, -mtx.Matrix.OffsetY,
                (double)this.Parent.GetValue(ActualWidthProperty) - LEFT_Width, (double)this.Parent.GetValue(ActualHeightProperty));
            Random rand = new Random();

            _last = null;
            foreach (var piece in _pieces)
            {
                piece.RandomizePosition(rect, rand);
                piece.SetValue(Panel.ZIndexProperty, 1);
                // After the loop, _last is the first piece in the list.
                if (_last == null) _last = piece;
            }
            _zIndexCounter = 2;

            if (_textMsg != null)
            {
                _textMsg.Text = Properties.Resources.M_Start;
                _textMsg.Visibility = Visibility.Visible;
            }
            // A scramble starts a game and resets the time count.
            GameStart = true;
            TimeCount = 0;
        }

        /// <summary>
        /// Copies the pieces, reorders them by swapping a random index with index 0 once per piece,
        /// then calls Vaguely with delays that rise by list position; 15 pieces get delays from 0
        /// to 700.
        /// </summary>
        public void VaguelyPuzzle()
        {
            if (_pieces == null) return;
            ArrayList list = new ArrayList();
            foreach (var piece in _pieces) list.Add(piece);
            Random rand = new Random();

            for (int i = 0; i < list.Count; i++)
            {
                int n = rand.Next(list.Count);
                object? obj = list[n];
                list[n] = list[0];
                list[0] = obj;
            }

            for (int i = 0; i < list.Count; i++)
            {
                JIGPuzzlePiece? item = list[i] as JIGPuzzlePiece;
                if (item != null) item.Vaguely(AutoSolveAnimationDuration, i * AutoSolveAnimationDelayIncrement);
            }
        }

        /// <summary>
        /// Flips the view and shows or collapses every board child before the brushes are looked
        /// up, so a template without the brushes still changes the flag and the board.
        /// </summary>
        public void ToggleView()
        {
            _isPuzzleActive = !_isPuzzleActive;

            FrameDraw(_isPuzzleActive);
            var mediaBrush = GetTemplateChild("mediaBrush") as VisualBrush;
            var imageBrush = GetTemplateChild("imageBrush") as VisualBrush;
            if (mediaBrush == null || imageBrush == null) return;

            if (_isPuzzleActive)
            {
                VisualStateManager.GoToState(this, StatePuzzleActive, true);
                // In puzzle view the full media is hidden behind the pieces; reference view shows
                // it at full opacity.
                mediaBrush.Opacity = 0;
                this.CheckComplete();
            }
            else
            {
                VisualStateManager.GoToState(this, StateReferenceActive, true);
                if (_textMsg != null) _textMsg.Visibility = Visibility.Hidden;
                mediaBrush.Opacity = 1.0;
            }

            imageBrush.Opacity = mediaBrush.Opacity;
        }

        /// <summary>
        /// Moves the background opacity up or down by 0.1 and clamps it to 0 to 1; from 0.95 a step
        /// up gives 1.05, stored as 1.0. The image brush follows the media brush.
        /// </summary>
        public void BackOpacity(bool b)
        {
            var mediaBrush = GetTemplateChild("mediaBrush") as VisualBrush;
            var imageBrush = GetTemplateChild("imageBrush") as VisualBrush;
            if (mediaBrush == null || imageBrush == null) return;

            double op = mediaBrush.Opacity;

            if (b)
            {
                if (op < 1.0) op += 0.1;
            }
            else
            {
                if (0.0 < op) op -= 0.1;
            }
            imageBrush.Opacity = mediaBrush.Opacity = 1.0 < op ? 1.0 : op < 0.0 ? 0.0 : op;
        }

        /// <summary>
        /// Affects both cell borders and pieces, since it walks every child of the board.
        /// </summary>
        void FrameDraw(bool disp)
        {
            if (_board == null) return;

            var e = _board.Children.GetEnumerator();
            while (e.MoveNext())
            {
                UIElement? item = e.Current as UIElement;
                if (item != null) item.Visibility = disp ? Visibility.Visible : Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Sets the background of every Border child of the board.
        /// </summary>
        public void SetBackColor(Brush brs)
        {
            if (_board == null) return;

            var e = _board.Children.GetEnumerator();
            while (e.MoveNext())
            {
                Border? item = e.Current as Border;
                if (item != null) item.Background = brs;
            }
        }

        void media_MediaOpened(object sender, RoutedEventArgs e)
        {
            EventMedia?.Invoke(this, new MediaEventArgs(MediaEventArgs.EndState.Open, this.Path));
        }

        void media_MediaEnded(object sender, RoutedEventArgs e)
        {
            EventMedia?.Invoke(this, new MediaEventArgs(MediaEventArgs.EndState.Ended));
        }

        /// <summary>
        /// Clears the play flags and the source, which empties Path, and reports the name kept in
        /// _fileName.
        /// </summary>
        void media_MediaFailed(object sender, RoutedEventArgs e)
        {
            isPlaying = false;
            isPaused = false;
            _media.ToolTip = string.Empty;
            _media.Source = null;

            EventMedia?.Invoke(this, new MediaEventArgs(MediaEventArgs.EndState.Failed, _fileName));
        }

        public async void MediaOpen(string file, bool bscramble)
        {
            // A lower-cased extension listed in MediaExtensions.Music marks the file as music.
            _isMusic = 0 <= Array.IndexOf(MediaExtensions.Music, System.IO.Path.GetExtension(file).ToLower());

            // Setting Source to null first makes reopening the same file load it again.
            _media.Source = null;
            _media.Source = ControlLibrary.Libs.MediaUri(file);
            isPlaying = true;
            isPaused = false;
            _media.Play();

            var mediaBrush = GetTemplateChild("mediaBrush") as VisualBrush;
            var imageBrush = GetTemplateChild("imageBrush") as VisualBrush;
            // Playback has already started by this point, even if the brushes are missing.
            if (mediaBrush == null || imageBrush == null) return;

            // Pieces are rebuilt only when a different file is opened; reopening the same file
            // keeps the current layout.
            if (_fileName != file)
            {
                _fileName = file;

                Rectangle? rect1 = GetTemplateChild("MediaContent") as Rectangle;
                Rectangle? rect2 = GetTemplateChild("ImageContent") as Rectangle;
                if (rect1 == null || rect2 == null) return;

                mediaBrush.Visual = _media;
                if (_isMusic)
                {
                    // Music uses artwork scaled to ROW_Height on both sides, falling back to a
                    // packaged image when none is found.
                    _image.Source = await ImageExtractor.GetThumbnailAsync(file, ROW_Height, ROW_Height, ThumbnailType.Artwork);
                    if (_image.Source == null)
                        _image.Source = new BitmapImage(new Uri("pack://application:,,,/images/music.png"));

                    imageBrush.Visual = _image;

                    rect1.Visibility = Visibility.Hidden;
                    rect2.Visibility = Visibility.Visible;
                }
                else
                {
                    rect1.Visibility = Visibility.Visible;
                    rect2.Visibility = Visibility.Hidden;
                }

                this.CreatePieces();
            }

            // Opening a file always leaves the control in puzzle view.
            if (!_isPuzzleActive)
            {
                ToggleView();
            }

            // The pieces are scrambled or faded in after a 100 ms delay on the dispatcher.
            await Application.Current.Dispatcher.InvokeAsync(async () =>
            {
                await Task.Delay(100);

                if (bscramble)
                    ScramblePuzzle();
                else
                    VaguelyPuzzle();
            });
        }

        /// <summary>
        /// Checks column by column for the first grid square containing the drop point and asks the
        /// piece to snap to that square's top-left corner. Rect.Contains includes edges, so a point
        /// on a shared edge goes to the lower column or row. A drop outside every square only
        /// triggers the recount.
        /// </summary>
        void PuzzlePiece_Dropped(object? sender, PieceDroppedEventArgs e)
        {
            JIGPuzzlePiece? piece = sender as JIGPuzzlePiece;

            if (piece == null) return;
            if (_squares == null) return;

            Rect[,] arySq = _squares;
            int maxSqX = arySq.GetUpperBound(0);
            int maxSqY = arySq.GetUpperBound(1);

            bool snapped = false;
            for (int i = arySq.GetLowerBound(0); i <= maxSqX && !snapped; i++)
            {
                for (int j = arySq.GetLowerBound(1); j <= maxSqY; j++)
                {
                    Rect square = arySq[i, j];
                    if (square.Contains(e.Position))
                    {
                        piece.TrySnapToSquarePosition(new Point(square.Left, square.Top), this.AngleSnapTolerance, this.PositionSnapTolerance, this.ScaleSnapTolerance);
                        snapped = true;
                        break;
                    }
                }
            }

            bool gameStart = GameStart;
            CheckComplete();
            // If this drop turned GameStart from false to true, the time count starts again from
            // zero.
            if (!gameStart && GameStart) TimeCount = 0;
        }

        void PuzzlePiece_RequestedBringToFront(object? sender, EventArgs e)
        {
            JIGPuzzlePiece? piece = sender as JIGPuzzlePiece;
            if (piece == null) return;

            // The piece raised last is the one AutoSolvePiece tries first.
            _last = piece;
            piece.SetValue(Panel.ZIndexProperty, _zIndexCounter++);
        }

        /// <summary>
        /// Picks the piece shape from the cell's edges; in a 5x3 grid (0,0) is TopLeft, (4,1)
        /// MiddleRight and (2,2) BottomMiddle. Left and top are checked first, so with a single
        /// column every piece gets a left type.
        /// </summary>
        JIGPuzzlePiece.PuzzlePieceType GetPieceTypeForPosition(int x, int y)
        {
            bool isTop = false;
            bool isBottom = false;
            bool isLeft = false;
            bool isRight = false;

            if (x == 0) isLeft = true;
            else if (x == (this.XSlices - 1)) isRight = true;

            if (y == 0) isTop = true;
            else if (y == (this.YSlices - 1)) isBottom = true;

            if (isLeft && isTop) return JIGPuzzlePiece.PuzzlePieceType.TopLeft;
            if (isLeft && isBottom) return JIGPuzzlePiece.PuzzlePieceType.BottomLeft;
            if (isLeft) return JIGPuzzlePiece.PuzzlePieceType.MiddleLeft;

            if (isRight && isTop) return JIGPuzzlePiece.PuzzlePieceType.TopRight;
            if (isRight && isBottom) return JIGPuzzlePiece.PuzzlePieceType.BottomRight;
            if (isRight) return JIGPuzzlePiece.PuzzlePieceType.MiddleRight;

            if (isTop) return JIGPuzzlePiece.PuzzlePieceType.TopMiddle;
            if (isBottom) return JIGPuzzlePiece.PuzzlePieceType.BottomMiddle;

            return JIGPuzzlePiece.PuzzlePieceType.MiddleMiddle;
        }
        #endregion
    }

}
