// Replacement for the maker's ControlLibrary (not the original library): a Slider whose tool tip
// shows the text of its TipValue handler while it is hovered or its thumb dragged.
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;

namespace ControlLibrary
{
    public class UserSlider : Slider
    {
        public delegate string TipValueHandler();

        /// <summary>Gives the tool tip text; with no handler there is no tool tip.</summary>
        public event TipValueHandler? TipValue;

        private readonly ToolTip tip;
        private bool dragging;

        public UserSlider()
        {
            tip = new ToolTip { PlacementTarget = this, Placement = PlacementMode.Top };
            // The tip is opened here by hand, so the ordinary ToolTip property (which MainWindow
            // also writes for the volume) is not shown as well.
            ToolTipService.SetIsEnabled(this, false);
        }

        // Sets the tip's text from TipValue and opens or closes it.
        private void ShowTip(bool open)
        {
            if (TipValue == null) return;
            tip.Content = TipValue();
            tip.IsOpen = open;
        }

        #region Hover
        protected override void OnMouseEnter(MouseEventArgs e)
        {
            base.OnMouseEnter(e);
            ShowTip(true);
        }

        protected override void OnMouseLeave(MouseEventArgs e)
        {
            base.OnMouseLeave(e);
            ShowTip(dragging);
        }
        #endregion

        #region Value and thumb drag (the events still reach their handlers)
        protected override void OnValueChanged(double oldValue, double newValue)
        {
            base.OnValueChanged(oldValue, newValue);
            // Kept current while shown (hovered or dragged).
            if (tip.IsOpen) ShowTip(true);
        }

        protected override void OnThumbDragStarted(DragStartedEventArgs e)
        {
            base.OnThumbDragStarted(e);
            dragging = true;
            ShowTip(true);
        }

        protected override void OnThumbDragCompleted(DragCompletedEventArgs e)
        {
            base.OnThumbDragCompleted(e);
            dragging = false;
            ShowTip(IsMouseOver);
        }
        #endregion
    }
}
