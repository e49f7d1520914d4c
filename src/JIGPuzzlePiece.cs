/*
 * Shows one jigsaw piece on a Canvas and lets the user move it with touch manipulation or a mouse
 * drag, snap it into place and test whether it is solved. The constructor takes the piece's grid
 * column and row and App's piece sizes, and from them works out the start position, the enlarged
 * size and the content offsets. It also builds the outline path string through
 * GetPathGeometryDataForPieceType and GetPathGeometry. OnApplyTemplate looks up the template's
 * brush and transforms, and most later methods do nothing while those are null. Input handlers
 * move, rotate and scale the piece and raise RequestedBringToFront and Dropped. _bMoved,
 * _startPosition and the rotation angle together decide IsSolved, and the snap, drop and animate
 * methods update them.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace JIGPuzzles
{
    /// <summary>
    /// The template must define both states; GoToState enters Selected when a touch manipulation
    /// starts or the left button goes down, and enters Normal when the manipulation completes or
    /// the left button is released.
    /// </summary>
    [TemplateVisualState(GroupName = GroupSelection, Name = StateNormal)]
    [TemplateVisualState(GroupName = GroupSelection, Name = StateSelected)]
    public class JIGPuzzlePiece : ContentControl
    {
        #region member

        private const string GroupSelection = "SelectionStates";
        private const string StateNormal = "Normal";
        private const string StateSelected = "Selected";

        /// <summary>
        /// Bounds for pinch scaling in piece_ManipulationDelta. A delta that would push either axis
        /// outside 1..5 is dropped as a whole, so a piece never gets smaller than its natural size.
        /// </summary>
        public const double MinimumScaleFactor = 1.0;
        public const double MaximumScaleFactor = 5.0;

        /// <summary>
        /// True only between a left press and its release; MouseMove moves the piece only while
        /// this is set.
        /// </summary>
        private bool _hasMouseCapture;
        /// <summary>
        /// Starts false, so IsSolved is true for a new piece. Drops, AnimateToPosition and
        /// off-target snaps set it; AnimateToStartPosition and an upright snap onto the start
        /// corner clear it.
        /// </summary>
        private bool _bMoved;
        /// <summary>
        /// Toggled by right click; false means the brush is dimmed to 0.1 opacity.
        /// </summary>
        private bool _bVisibility       = true;
        /// <summary>
        /// Tick count taken at TouchDown; TouchUp compares it against 500 ms to treat a short touch
        /// as a tap.
        /// </summary>
        private long _touchTime;

        /// <summary>
        /// Both transforms stay null until OnApplyTemplate finds them in the template.
        /// </summary>
        private RotateTransform _rotation;
        private ScaleTransform _scale;
        private VisualBrush _mediaBrush;
        private PuzzlePieceType _pieceType;
        /// <summary>
        /// Canvas corner the piece occupies when it is in place; it includes the nub margin, so it
        /// lies nubSize left of and above the piece body.
        /// </summary>
        private Point _startPosition;
        /// <summary>
        /// Pointer position inside the piece at the press, subtracted during the drag so the piece
        /// does not jump to put its corner under the cursor.
        /// </summary>
        private Point _dragOffset;
        /// <summary>
        /// Shared full picture, assigned as the brush's Visual once the template is applied.
        /// </summary>
        private Visual _visual;

        #endregion

        #region delegate

        public delegate void RequestedBringToFrontHandler(object sender, EventArgs e);

        public delegate void DroppedHandler(object sender, PieceDroppedEventArgs e);

        /// <summary>
        /// Raised on TouchDown and on a left mouse press.
        /// </summary>
        public event RequestedBringToFrontHandler RequestedBringToFront;

        /// <summary>
        /// Raised when a manipulation completes and when a left mouse release happens without
        /// Shift, carrying a point in the parent's coordinates.
        /// </summary>
        public event DroppedHandler Dropped;

        #endregion

        #region attribute

        /// <summary>
        /// Registered with null metadata, so each property holds its type's default (0.0 or null)
        /// until the constructor sets it.
        /// </summary>
        private static readonly DependencyProperty ContentXOffsetProperty =
            DependencyProperty.Register("ContentXOffset", typeof (double), typeof (JIGPuzzlePiece), null);

        private static readonly DependencyProperty ContentYOffsetProperty =
            DependencyProperty.Register("ContentYOffset", typeof (double), typeof (JIGPuzzlePiece), null);

        private static readonly DependencyProperty PathGeometryDataProperty =
            DependencyProperty.Register("PathGeometryData", typeof (string), typeof (JIGPuzzlePiece), null);

        private static readonly DependencyProperty NubSizeProperty =
            DependencyProperty.Register("NubSize", typeof (double), typeof (JIGPuzzlePiece), null);

        /// <summary>
        /// The constructor sets this to -x*pieceWidth, so column 2 with width 100 gives -200.
        /// </summary>
        public double ContentXOffset
        {
            get { return (double) GetValue(ContentXOffsetProperty); }
            set { SetValue(ContentXOffsetProperty, value); }
        }

        public double ContentYOffset
        {
            get { return (double) GetValue(ContentYOffsetProperty); }
            set { SetValue(ContentYOffsetProperty, value); }
        }

        /// <summary>
        /// Path markup string for the outline, produced by GetPathGeometry.
        /// </summary>
        public string PathGeometryData
        {
            get { return (string) GetValue(PathGeometryDataProperty); }
            set { SetValue(PathGeometryDataProperty, value); }
        }

        public double NubSize
        {
            get { return (double) GetValue(NubSizeProperty); }
            set { SetValue(NubSizeProperty, value); }
        }

        #endregion

        #region enum

        /// <summary>
        /// Grid position of the piece. It decides which edges are flat, and
        /// GetPathGeometryDataForPieceType maps it to edge connection values.
        /// </summary>
        public enum PuzzlePieceType
        {
            TopLeft,
            TopMiddle,
            TopRight,
            MiddleLeft,
            MiddleMiddle,
            MiddleRight,
            BottomLeft,
            BottomMiddle,
            BottomRight
        }

        #endregion

        #region function

        /// <summary>
        /// x and y are the piece's column and row. All sizes come from App, so App's piece values
        /// must be set before any piece is built.
        /// </summary>
        public JIGPuzzlePiece(Visual visual, int x, int y, PuzzlePieceType pieceType)
        {
            // Makes WPF look up the theme style keyed to this type, which provides the template
            // read in OnApplyTemplate.
            DefaultStyleKey = typeof (JIGPuzzlePiece);
            double nubSize = App._NubSize;
            double pieceWidth = App._PieceWidth;
            double pieceHeight = App._PieceHeight;

            _visual             = visual;
            _pieceType          = pieceType;
            // Example with pieceWidth 100, nubSize 20 and offsets 0: column 2 starts at 2*100-20-0
            // = 180.
            _startPosition      = new Point(x*pieceWidth - nubSize - App._PieceOffsetX, y*pieceHeight - nubSize - App._PieceOffsetY);

            // The box grows by one nub on each side so nubs are not clipped: with a body of 100
            // and a nub of 20 it is 140 wide.
            Height              = pieceHeight + 2*nubSize;
            Width               = pieceWidth + 2*nubSize;
            ContentXOffset      = -1*x*pieceWidth;
            ContentYOffset      = -1*y*pieceHeight;
            PathGeometryData    = GetPathGeometryDataForPieceType(_pieceType);
            NubSize             = nubSize;

            // A new piece is placed at its solved location; pieces are scattered later, for
            // example by RandomizePosition.
            Canvas.SetLeft(this, _startPosition.X);
            Canvas.SetTop(this, _startPosition.Y);

            ManipulationStarting                += piece_ManipulationStarting;
            ManipulationDelta                   += piece_ManipulationDelta;
            ManipulationCompleted               += piece_ManipulationCompleted;
            ManipulationInertiaStarting         += piece_ManipulationInertiaStarting;
            TouchDown                           += piece_TouchDown;
            TouchUp                             += piece_TouchUp;
            // Manipulation events fire only while this is true; mouse dragging is wired separately
            // below and works without it.
            IsManipulationEnabled               = true;

            MouseLeftButtonDown                 += PuzzlePiece_MouseLeftButtonDown;
            MouseMove                           += PuzzlePiece_MouseMove;
            MouseLeftButtonUp                   += PuzzlePiece_MouseLeftButtonUp;
            MouseRightButtonUp                  += PuzzlePiece_MouseRightButtonUp;

        }

        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();

            // If the template has no mediaBrush the method returns before the transforms are
            // looked up, so they stay null and the transform-dependent methods become no-ops.
            _mediaBrush = GetTemplateChild("mediaBrush") as VisualBrush;
            if (null == _mediaBrush)
                return;

            // Viewport spans the slice counts and Viewbox starts at the negative piece offsets;
            // what they select depends on the unit settings of the brush in the template.
            _mediaBrush.Viewport    = new Rect(0, 0, App._XSlices, App._YSlices);
            _mediaBrush.Viewbox     = new Rect(-App._PieceOffsetX, -App._PieceOffsetY, 50, 50);
            _mediaBrush.Visual      = _visual;

            _rotation               = GetTemplateChild("rotation") as RotateTransform;
            _scale                  = GetTemplateChild("scale") as ScaleTransform;

            // Run after the transforms exist and Width/Height are known, so the centres are set
            // and the piece starts upright at scale 1.
            Transform(0.0, 1.0);
        }

        /// <summary>
        /// Rotates and scales about the box centre; a 140 by 140 box turns about (70,70). Does
        /// nothing before the template is applied.
        /// </summary>
        public void Transform(double angle, double scale)
        {
            if (null == _rotation || null == _scale)
                return;

            _rotation.CenterX       = Width/2d;
            _rotation.CenterY       = Height/2d;
            _rotation.Angle         = angle;
            _scale.CenterX          = Width/2d;
            _scale.CenterY          = Height/2d;
            _scale.ScaleX           = _scale.ScaleY = scale;
        }

        #region event handler

        private void piece_ManipulationStarting(object sender, ManipulationStartingEventArgs e)
        {
            VisualStateManager.GoToState(this, StateSelected, true);

            // With the parent as container, translations and ManipulationOrigin are in canvas
            // coordinates, which is what Canvas.Left/Top and Dropped use.
            UIElement canvas = VisualParent as UIElement;
            e.ManipulationContainer = canvas;
            e.Handled = true;
        }

        private void piece_ManipulationDelta(object sender, ManipulationDeltaEventArgs e)
        {
            if (null == _rotation || null == _scale)
                return;

            // Scale deltas multiply. At 4.8 a delta of 1.1 would give 5.28 > 5, so the scale stays
            // 4.8 while rotation and translation in the same delta still apply.
            ScaleTransform st = _scale;
            double newScaleX = st.ScaleX*e.DeltaManipulation.Scale.X;
            double newScaleY = st.ScaleY*e.DeltaManipulation.Scale.Y;

            //currently this is max size:
            if (newScaleX >= MinimumScaleFactor && newScaleX <= MaximumScaleFactor
                && newScaleY >= MinimumScaleFactor && newScaleY <= MaximumScaleFactor)
            {
                st.ScaleX = newScaleX;
                st.ScaleY = newScaleY;
            }

            // The angle builds up without bound, for example 730 after two turns;
            // TrySnapToSquarePosition reduces it modulo 360.
            if (0 < Math.Abs(e.DeltaManipulation.Rotation))
                _rotation.Angle += e.DeltaManipulation.Rotation;

            if (0 < Math.Abs(e.DeltaManipulation.Translation.X))
                Canvas.SetLeft(this, Canvas.GetLeft(this) + e.DeltaManipulation.Translation.X);

            if (0 < Math.Abs(e.DeltaManipulation.Translation.Y))
                Canvas.SetTop(this, Canvas.GetTop(this) + e.DeltaManipulation.Translation.Y);

            e.Handled = true;

            // if the manipulation's inertial and the box has reached the margins of the canvas
            if (e.IsInertial)
            {
                // A Rect built from a size starts at (0,0), so this is the container's own area in
                // its own coordinates.
                Rect parentVisualBounds = new Rect(((FrameworkElement) e.ManipulationContainer).RenderSize);
                Rect frameBounds = new Rect(Canvas.GetLeft(this) + App._NubSize, Canvas.GetTop(this) + App._NubSize,
                                            App._PieceWidth, App._PieceHeight);
                if (e.IsInertial && !parentVisualBounds.Contains(frameBounds))
                {
                    e.ReportBoundaryFeedback(e.DeltaManipulation);
                    e.Complete();
                }
            } // end if (e.IsInertial)
        }

        private void piece_ManipulationCompleted(object sender, ManipulationCompletedEventArgs e)
        {
            // deselect the Box
            VisualStateManager.GoToState(this, StateNormal, true);
            // Any completed manipulation, even a pure rotation or scale, counts as a move, so
            // IsSolved then needs an exact position and a zero angle.
            _bMoved = true;
            OnPieceDropped(new PieceDroppedEventArgs(new Point(e.ManipulationOrigin.X, e.ManipulationOrigin.Y)));
        }

        /// <summary>
        /// Decelerations: translation 0.00096 pixels/ms², expansion 0.1*96/1e6 = 0.0000096 per ms²,
        /// rotation 720/1e6 = 0.00072 degrees/ms².
        /// </summary>
        private void piece_ManipulationInertiaStarting(object sender, ManipulationInertiaStartingEventArgs e)
        {
            // decrease the speed of the Translation behavior over time (pixels/millisecond^2)
            e.TranslationBehavior.DesiredDeceleration = 0.00096;

            // decrease the speed of the Expansion behavior over time
            e.ExpansionBehavior.DesiredDeceleration = 0.1 * 96 / (1000.0 * 1000.0);

            // decrease the speed of the Rotation behavior over time (degrees/millisecond^2)
            e.RotationBehavior.DesiredDeceleration = 720 / 1000000.0;

            // Marked handled so the values set here are the ones used for inertia.
            e.Handled = true;
        }

        private void piece_TouchDown(object sender, TouchEventArgs e)
        {
            // Read back in piece_TouchUp to measure how long the touch lasted.
            _touchTime = Environment.TickCount;
            // raise the event
            OnRequestBringToFront(new EventArgs());
        }

        /// <summary>
        /// With Shift held the piece animates home over 450 ms after a 50 ms delay. Otherwise a
        /// touch shorter than 500 ms resets the rotation to 0, so a tap straightens the piece.
        /// Dropped is not raised here; for touch it comes from ManipulationCompleted.
        /// </summary>
        private void piece_TouchUp(object sender, TouchEventArgs e)
        {
            if ((Keyboard.Modifiers & ModifierKeys.Shift) == ModifierKeys.Shift)
            {
                AnimateToStartPosition(450, 50);
            }
            else
            {
                if ((Environment.TickCount - _touchTime) < 500 && null != _rotation)
                    _rotation.Angle = 0;
            }
        }

        private void PuzzlePiece_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            _hasMouseCapture = true;
            _dragOffset = e.GetPosition(this);

            // With the mouse captured, move and up events keep arriving even when the cursor
            // leaves the piece.
            CaptureMouse();

            OnRequestBringToFront(new EventArgs());
            VisualStateManager.GoToState(this, StateSelected, true);
        }

        private void PuzzlePiece_MouseMove(object sender, MouseEventArgs e)
        {
            if (!_hasMouseCapture)
                return;

            // Cursor in parent coordinates minus the press offset: a cursor at (300,200) with
            // offset (30,40) puts the corner at (270,160).
            Point mousePosition = Mouse.GetPosition(VisualParent as UIElement);
            Canvas.SetLeft(this, mousePosition.X - _dragOffset.X);
            Canvas.SetTop(this, mousePosition.Y - _dragOffset.Y);
        }

        private void PuzzlePiece_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            // The state returns to Normal even when no drag was started, before the capture check.
            VisualStateManager.GoToState(this, StateNormal, true);
            if (!_hasMouseCapture)
                return;

            ReleaseMouseCapture();

            _hasMouseCapture = false;

            // Shift sends the piece home instead of dropping it, and no Dropped event is raised in
            // that case.
            if ((Keyboard.Modifiers & ModifierKeys.Shift) == ModifierKeys.Shift)
            {
                AnimateToStartPosition(450, 50);
            }
            else
            {
                // A mouse drop always clears the rotation, so mouse play only compares positions;
                // the scale is left as it is.
                _bMoved = true;
                Point mousePosition = Mouse.GetPosition(VisualParent as UIElement);
                if (null != _rotation)
                    _rotation.Angle = 0;

                OnPieceDropped(new PieceDroppedEventArgs(new Point(mousePosition.X, mousePosition.Y)));
            }
        }

        private void PuzzlePiece_MouseRightButtonUp(object sender, MouseButtonEventArgs e)
        {
            // Each right click flips between full and 0.1 brush opacity; marking it handled keeps
            // the click from going further.
            _bVisibility = !_bVisibility;
            if (null != _mediaBrush)
                _mediaBrush.Opacity = _bVisibility ? 1.0 : 0.1;
            e.Handled = true;
        }

        private void Restore()
        {
            // This undoes the dimming and resets the toggle flag, so the next right click dims
            // again.
            if (!_bVisibility && null != _mediaBrush)
            {
                _mediaBrush.Opacity = 1.0;
                _bVisibility = true;
            }
        }

        #endregion

        // check if the piece is unmoved or back at its start position without rotation
        public bool IsSolved()
        {
            // Returns false before the template is applied. Because && binds tighter than ||, an
            // unmoved piece is solved wherever it sits; otherwise both coordinates and the angle
            // must match exactly, which in practice only values written by a snap or by returning
            // home do. Scale is not checked.
            if (null == _rotation)
                return false;

            return !_bMoved || Canvas.GetLeft(this) == _startPosition.X && Canvas.GetTop(this) == _startPosition.Y
                   && 0 == _rotation.Angle;
        }

        /// <summary>
        /// Both call sites pass 450 and 50, so the motion runs from 50 ms to 500 ms after the call.
        /// The scale is reset as well as the position and angle.
        /// </summary>
        public void AnimateToStartPosition(int animationDuration, int delay)
        {
            if (null == _rotation || null == _scale)
                return;

            Storyboard animationStoryboard = new Storyboard();

            Duration duration = new Duration(TimeSpan.FromMilliseconds(animationDuration));
            TimeSpan delayTimeSpan = TimeSpan.FromMilliseconds(delay);

            // EaseIn starts slowly and speeds up towards the start position.
            CubicEase easingFunction = new CubicEase();
            easingFunction.EasingMode = EasingMode.EaseIn;

            DoubleAnimation leftAnimation = new DoubleAnimation();
            leftAnimation.From = Canvas.GetLeft(this);
            leftAnimation.To = _startPosition.X;
            leftAnimation.Duration = duration;
            leftAnimation.BeginTime = delayTimeSpan;
            leftAnimation.EasingFunction = easingFunction;
            // FillBehavior.Stop drops the animated value at the end; AnimateToStart_Completed then
            // writes the start position as local values so the piece does not jump back.
            leftAnimation.FillBehavior = FillBehavior.Stop;
            Storyboard.SetTarget(leftAnimation, this);
            Storyboard.SetTargetProperty(leftAnimation, new PropertyPath("(Canvas.Left)"));
            animationStoryboard.Children.Add(leftAnimation);

            DoubleAnimation topAnimation = new DoubleAnimation();
            topAnimation.From = Canvas.GetTop(this);
            topAnimation.To = _startPosition.Y;
            topAnimation.Duration = duration;
            topAnimation.BeginTime = delayTimeSpan;
            topAnimation.EasingFunction = easingFunction;
            topAnimation.FillBehavior = FillBehavior.Stop;
            Storyboard.SetTarget(topAnimation, this);
            Storyboard.SetTargetProperty(topAnimation, new PropertyPath("(Canvas.Top)"));
            animationStoryboard.Children.Add(topAnimation);

            DoubleAnimation angleAnimation = new DoubleAnimation();
            angleAnimation.From = _rotation.Angle;
            angleAnimation.To = 0;
            angleAnimation.Duration = duration;
            angleAnimation.BeginTime = delayTimeSpan;
            angleAnimation.EasingFunction = easingFunction;
            Storyboard.SetTarget(angleAnimation, _rotation);
            Storyboard.SetTargetProperty(angleAnimation, new PropertyPath("Angle"));
            // Rotation and scale are animated directly on the transforms through BeginAnimation,
            // so they run beside the storyboard's Left/Top timeline and hold their end values
            // until the Completed handler removes them.
            _rotation.BeginAnimation(RotateTransform.AngleProperty, angleAnimation);

            DoubleAnimation scaleXAnimation = new DoubleAnimation();
            scaleXAnimation.From = _scale.ScaleX;
            scaleXAnimation.To = 1;
            scaleXAnimation.Duration = duration;
            scaleXAnimation.BeginTime = delayTimeSpan;
            scaleXAnimation.EasingFunction = easingFunction;
            Storyboard.SetTarget(scaleXAnimation, _scale);
            Storyboard.SetTargetProperty(scaleXAnimation, new PropertyPath("ScaleX"));
            _scale.BeginAnimation(ScaleTransform.ScaleXProperty, scaleXAnimation);

            DoubleAnimation scaleYAnimation = new DoubleAnimation();
            scaleYAnimation.From = _scale.ScaleY;
            scaleYAnimation.To = 1;
            scaleYAnimation.Duration = duration;
            scaleYAnimation.BeginTime = delayTimeSpan;
            scaleYAnimation.EasingFunction = easingFunction;
            Storyboard.SetTarget(scaleYAnimation, _scale);
            Storyboard.SetTargetProperty(scaleYAnimation, new PropertyPath("ScaleY"));
            _scale.BeginAnimation(ScaleTransform.ScaleYProperty, scaleYAnimation);

            animationStoryboard.Completed += AnimateToStart_Completed;
            // The Completed handler is attached before Begin so it runs when the Left/Top timeline
            // ends.
            animationStoryboard.Begin(this);

            // Cleared at once, not at the end, so IsSolved already returns true while the piece is
            // still moving home.
            _bMoved = false;
        }

        private void AnimateToStart_Completed(object sender, EventArgs e)
        {
            if (null == _rotation || null == _scale)
                return;

            // Held animations override local values, so they are removed before the transforms are
            // reset below.
            _rotation.BeginAnimation(RotateTransform.AngleProperty, null);
            _scale.BeginAnimation(ScaleTransform.ScaleXProperty, null);
            _scale.BeginAnimation(ScaleTransform.ScaleYProperty, null);

            Canvas.SetLeft(this, _startPosition.X);
            Canvas.SetTop(this, _startPosition.Y);

            Transform(0.0, 1.0);
            // Returning home also undoes a right-click dimming.
            Restore();
        }

        /// <summary>
        /// Needs only the rotation transform, since scale is not animated. EaseOut moves quickly at
        /// first and slows on arrival.
        /// </summary>
        public void AnimateToPosition(Point position, double angle, int animationDuration, int delay)
        {
            if (null == _rotation)
                return;

            Storyboard animationStoryboard = new Storyboard();

            Duration duration = new Duration(TimeSpan.FromMilliseconds(animationDuration));
            TimeSpan delayTimeSpan = TimeSpan.FromMilliseconds(delay);

            CubicEase easingFunction = new CubicEase();
            easingFunction.EasingMode = EasingMode.EaseOut;

            DoubleAnimation leftAnimation = new DoubleAnimation();
            leftAnimation.From = Canvas.GetLeft(this);
            leftAnimation.To = position.X;
            leftAnimation.Duration = duration;
            leftAnimation.BeginTime = delayTimeSpan;
            leftAnimation.EasingFunction = easingFunction;
            // HoldEnd keeps Left/Top at the target after the timeline ends, until
            // AnimateTo_Completed swaps in local values.
            leftAnimation.FillBehavior = FillBehavior.HoldEnd;
            Storyboard.SetTarget(leftAnimation, this);
            Storyboard.SetTargetProperty(leftAnimation, new PropertyPath("(Canvas.Left)"));
            animationStoryboard.Children.Add(leftAnimation);

            DoubleAnimation topAnimation = new DoubleAnimation();
            topAnimation.From = Canvas.GetTop(this);
            topAnimation.To = position.Y;
            topAnimation.Duration = duration;
            topAnimation.BeginTime = delayTimeSpan;
            topAnimation.EasingFunction = easingFunction;
            topAnimation.FillBehavior = FillBehavior.HoldEnd;
            Storyboard.SetTarget(topAnimation, this);
            Storyboard.SetTargetProperty(topAnimation, new PropertyPath("(Canvas.Top)"));
            animationStoryboard.Children.Add(topAnimation);

            DoubleAnimation angleAnimation = new DoubleAnimation();
            angleAnimation.From = _rotation.Angle;
            angleAnimation.To = angle;
            angleAnimation.Duration = duration;
            angleAnimation.BeginTime = delayTimeSpan;
            angleAnimation.EasingFunction = easingFunction;
            Storyboard.SetTarget(angleAnimation, _rotation);
            Storyboard.SetTargetProperty(angleAnimation, new PropertyPath("Angle"));
            _rotation.BeginAnimation(RotateTransform.AngleProperty, angleAnimation);

            animationStoryboard.Completed += AnimateTo_Completed;
            animationStoryboard.Begin();

            // Set straight away, so even a target equal to the start position leaves the piece
            // unsolved until it is snapped.
            _bMoved = true;
        }

        private void AnimateTo_Completed(object sender, EventArgs e)
        {
            if (null == _rotation)
                return;

            // The current values are read before the animations are removed, then written back
            // as local values, so the piece keeps the position and angle it reached.
            double left = Canvas.GetLeft(this);
            double top = Canvas.GetTop(this);
            double rotation = _rotation.Angle;
            _rotation.BeginAnimation(RotateTransform.AngleProperty, null);
            BeginAnimation(Canvas.LeftProperty, null);
            BeginAnimation(Canvas.TopProperty, null);

            Canvas.SetLeft(this, left);
            Canvas.SetTop(this, top);

            _rotation.Angle = rotation;
        }

        /// <summary>
        /// Random.Next excludes its upper bound, so the whole box stays inside: bounds 0..800 with
        /// Width 140 give X in 0..659. Bounds are truncated to int, and Random.Next throws if the
        /// box is wider or taller than the bounds. The angle is a whole number from 0 to 359.
        /// </summary>
        public void RandomizePosition(Rect allowedBounds, Random random)
        {
            Point targetPosition = new Point();
            targetPosition.X = random.Next((int) allowedBounds.Left, (int) (allowedBounds.Right - Width));
            targetPosition.Y = random.Next((int) allowedBounds.Top, (int) (allowedBounds.Bottom - Height));

            AnimateToPosition(targetPosition, random.Next(0, 360), 600, 50);
        }

        /// <summary>
        /// Fades the whole piece from transparent to opaque with EaseIn, starting after the delay.
        /// </summary>
        public void Vaguely(int animationDuration, int delay)
        {
            Duration duration = new Duration(TimeSpan.FromMilliseconds(animationDuration));
            TimeSpan delayTimeSpan = TimeSpan.FromMilliseconds(delay);

            CubicEase easingFunction = new CubicEase();
            easingFunction.EasingMode = EasingMode.EaseIn;

            Storyboard animationStoryboard = new Storyboard();

            DoubleAnimation animation = new DoubleAnimation();
            animation.From = 0;
            animation.To = 1;
            animation.Duration = duration;
            animation.BeginTime = delayTimeSpan;
            animation.EasingFunction = easingFunction;
            Storyboard.SetTarget(animation, this);
            Storyboard.SetTargetProperty(animation, new PropertyPath("Opacity"));
            animationStoryboard.Children.Add(animation);

            animationStoryboard.Completed += VaguelyCompleted;
            animationStoryboard.Begin(this);
        }

        private void VaguelyCompleted(object sender, EventArgs e)
        {
            // The animation's end value is held, so it is removed first and Opacity is then
            // written as a local 1.0.
            BeginAnimation(OpacityProperty, null);
            Opacity = 1.0;
        }

        public void TrySnapToSquarePosition(Point position, double angleTolerance, double positionTolerance,
                                            double scaleTolerance)
        {
            if (null == _rotation || null == _scale)
                return;

            // C# % keeps the sign, so -370 % 360 = -10, which is shifted to 350. With a tolerance
            // of 15, 350 ≥ 345 snaps to 0, and 170..190 snaps to 180; anything else blocks the
            // snap.
            double angle = _rotation.Angle%360;
            if (angle < 0)
                angle += 360;
            bool isInTolerableAngle = true;
            if (angle <= angleTolerance || angle >= 360 - angleTolerance)
                angle = 0;
            else if (angle <= 180 + angleTolerance && angle >= 180 - angleTolerance)
                angle = 180;
            else
                isInTolerableAngle = false;

            int nubSize = App._NubSize;
            // Compares the body corner, not the box corner, with the target, so position is a body
            // corner like _startPosition plus nubSize.
            double left = Canvas.GetLeft(this) + nubSize;
            double top  = Canvas.GetTop(this) + nubSize;

            bool isInTolerablePosition = left >= position.X - positionTolerance &&
                                         left <= position.X + positionTolerance &&
                                         top >= position.Y - positionTolerance &&
                                         top <= position.Y + positionTolerance;
            // Scale must be within 1 ± scaleTolerance on both axes; a snap always resets it to
            // exactly 1.
            bool isInTolerableScale = _scale.ScaleX >= 1 - scaleTolerance && _scale.ScaleX <= 1 + scaleTolerance
                                      && _scale.ScaleY >= 1 - scaleTolerance && _scale.ScaleY <= 1 + scaleTolerance;

            // All three tests must pass; otherwise nothing changes, including _bMoved.
            if (isInTolerableAngle && isInTolerablePosition && isInTolerableScale)
            {
                Canvas.SetLeft(this, (position.X - nubSize));
                Canvas.SetTop(this, (position.Y - nubSize));
                // Sets the angle to 0 or 180, which also removes the extra full turns that had
                // built up.
                Transform(angle, 1.0);

                // An upright snap onto the start corner clears the moved flag, so IsSolved then
                // returns true; a piece snapped upside down stays unsolved.
                if ((position.X - nubSize) == _startPosition.X && (position.Y - nubSize) == _startPosition.Y && 0 == angle) _bMoved = false;
                else  _bMoved = true;

            }
        }

        #region event raising

        /// <summary>
        /// Handlers run synchronously on the thread that raised the input event.
        /// </summary>
        private void OnRequestBringToFront(EventArgs e)
        {
            if (RequestedBringToFront != null)
            {
                RequestedBringToFront(this, e);
            }
        }

        private void OnPieceDropped(PieceDroppedEventArgs e)
        {
            if (Dropped != null)
            {
                Dropped(this, e);
            }
        }

        #endregion

        #region function

        /// <summary>
        /// Arguments are upper, right, bottom and left. 0 gives a flat edge; right and bottom are
        /// always 0 or 1, and top and left are always 0 or -1, so each nub fits into its
        /// neighbour's socket. A value outside the enum gives an empty string.
        /// </summary>
        private static string GetPathGeometryDataForPieceType(PuzzlePieceType pieceType)
        {
            string data = string.Empty;

            switch (pieceType)
            {
                case PuzzlePieceType.TopLeft:
                    data = GetPathGeometry(0, 1, 1, 0);
                    break;
                case PuzzlePieceType.TopMiddle:
                    data = GetPathGeometry(0, 1, 1, -1);
                    break;
                case PuzzlePieceType.TopRight:
                    data = GetPathGeometry(0, 0, 1, -1);
                    break;
                case PuzzlePieceType.MiddleLeft:
                    data = GetPathGeometry(-1, 1, 1, 0);
                    break;
                case PuzzlePieceType.MiddleMiddle:
                    data = GetPathGeometry(-1, 1, 1, -1);
                    break;
                case PuzzlePieceType.MiddleRight:
                    data = GetPathGeometry(-1, 0, 1, -1);
                    break;
                case PuzzlePieceType.BottomLeft:
                    data = GetPathGeometry(-1, 1, 0, 0);
                    break;
                case PuzzlePieceType.BottomMiddle:
                    data = GetPathGeometry(-1, 1, 0, -1);
                    break;
                case PuzzlePieceType.BottomRight:
                    data = GetPathGeometry(-1, 0, 0, -1);
                    break;
            }

            return data;
        }

        /// <summary>
        /// describe the box shape
        /// </summary>
        private static String GetPathGeometry(int upperConnection, int rightConnection, int bottomConnection,
                                              int leftConnection)
        {
            // Points are built in a 100 by 100 unit square and traced clockwise: top from left to
            // right, right from top to bottom, bottom from right to left, left from bottom to top.
            List<Point> topStartPoints      = new List<Point>();
            List<Point> rightStartPoints    = new List<Point>();
            List<Point> bottomStartPoints   = new List<Point>();
            List<Point> leftStartPoints     = new List<Point>();

            double scaleX       = 1;
            double scaleY       = 1;
            // Edge signs: with the y values of these profiles that are negative, right 1 and
            // bottom 1 place points outside the square (x or y up to 120 for the first profile),
            // while top -1 and left -1 place them inside.
            double upDown       = upperConnection;
            double downUp       = bottomConnection;
            double rightLeft    = rightConnection;
            double leftRight    = leftConnection;

            // Each array is (x, y) pairs along a horizontal edge from (0,0) to (100,0), with y as
            // the offset across the edge. The first two profiles hold 18 points each, which is six
            // cubic segments; the straight one holds 3 points, which is one segment.
            double[] curvedEdge = new double[] { 
                0, 0,
                35 , 15 , 37 , 5 , 37 , 5 , 40 , 0 , 38 , -5 , 38 , -5 , 20 , -20
                , 50 , -20 , 50 , -20 , 80 , -20 , 62 , -5 , 62 , -5 , 60 , 0 , 63 , 5 , 63 , 5 , 65 , 15 , 100 , 0 } ;

            double[] roundEdge=new [] { 
                0 , 0 ,
                42.3419 , 0 , 41.7474 , -0.3418 , 37.3275 , -3.0275 , 34.375 , -7.8877 , 34.375 , -13.4375 , 34.375
                , -21.8944 , 41.2306 , -28.75 , 49.6875 , -28.75 , 58.1444 , -28.75 , 65 , -21.8944 , 65 , -13.4375 , 65
                , -7.8877 , 62.0475 , -3.0275 , 57.6276 , -0.3418 , 57.0331 , 0 , 99.375 , 0 , 100 , 0 } ;

            double[] straightEdge=new double[] { 
                0 , 0 , 50 , 0 , 100 , 0
            };
            // App._nType picks the profile: 0 the first array, 1 the second, anything else the
            // straight edge.
            double[] workBase = App._nType == 0 ? curvedEdge : App._nType == 1 ? roundEdge : straightEdge;
            int steps= workBase.Length / 2;
            for (int i = 0; i < steps; i++)
            {
                topStartPoints.Add(new Point(workBase[i*2]*scaleX, (0+workBase[i*2+1]*upDown)*scaleY));
                // Each edge reuses the same profile turned into place. For the straight profile:
                // top (0,0)(50,0)(100,0), right (100,0)(100,50)(100,100), bottom
                // (100,100)(50,100)(0,100), left (0,100)(0,50)(0,0).
                rightStartPoints.Add(new Point((100-workBase[i*2+1]*rightLeft)*scaleX, workBase[i*2]*scaleY));
                bottomStartPoints.Add(new Point((100-workBase[i*2])*scaleX, (100-workBase[i*2+1]*downUp)*scaleY));
                leftStartPoints.Add(new Point((0+workBase[i*2+1]*leftRight)*scaleX, (100-workBase[i*2])*scaleY));
            }
            // Only for type 0, all four edges of a piece with a flat left or top are moved
            // together by the piece offset, so the outline shifts as a whole.
            if(App._nType==0){
                double xOffset = App._PieceOffsetX;
                double yOffset = App._PieceOffsetY;
                if(leftConnection==0){
                    for (int i = 0; i < steps; i++){
                        topStartPoints[i]       = new Point(topStartPoints[i].X + xOffset, topStartPoints[i].Y);
                        rightStartPoints[i]     = new Point(rightStartPoints[i].X + xOffset, rightStartPoints[i].Y);
                        bottomStartPoints[i]    = new Point(bottomStartPoints[i].X + xOffset, bottomStartPoints[i].Y);
                        leftStartPoints[i]      = new Point(leftStartPoints[i].X + xOffset, leftStartPoints[i].Y);
                    }
                }
                if(upperConnection==0){
                    for (int i = 0; i < steps; i++){
                        topStartPoints[i]       = new Point(topStartPoints[i].X, topStartPoints[i].Y + yOffset);
                        rightStartPoints[i]     = new Point(rightStartPoints[i].X, rightStartPoints[i].Y + yOffset);
                        bottomStartPoints[i]    = new Point(bottomStartPoints[i].X, bottomStartPoints[i].Y + yOffset);
                        leftStartPoints[i]      = new Point(leftStartPoints[i].X, leftStartPoints[i].Y + yOffset);
                    }
                }
            }
            // The path begins at the origin; for type 0 a second move below starts it at the
            // shifted corner instead.
            string geometry = "M0,0";

            if(App._nType == 0){
                if(leftConnection==0 && upperConnection==0)geometry  += $"M{App._PieceOffsetX},{App._PieceOffsetY}";
                else if(leftConnection==0)                  geometry  += $"M{App._PieceOffsetX},0";
                else if(upperConnection==0)                 geometry  += $"M0,{App._PieceOffsetY}";
            }
            // Each C takes its edge's points as (control, control, end) triples. InvariantCulture
            // formats a point as "x,y" with a dot decimal in every locale, which keeps the markup
            // parsable.
            geometry  += "C";
                foreach (Point point in topStartPoints)     geometry  += $"{point.ToString(CultureInfo.InvariantCulture)} ";
                    geometry          += "C";
            foreach (Point point in rightStartPoints)       geometry  += $"{point.ToString(CultureInfo.InvariantCulture)} ";
                    geometry          += "C";
            foreach (Point point in bottomStartPoints)      geometry  += $"{point.ToString(CultureInfo.InvariantCulture)} ";
                    geometry          += "C";
            foreach (Point point in leftStartPoints)        geometry  += $"{point.ToString(CultureInfo.InvariantCulture)} ";

            return geometry;
        }

        #endregion

        #endregion
    }
}
