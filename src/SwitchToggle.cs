/*
 * Draws an on/off switch as a custom control, with the Text label painted in a fixed 47-pixel
 * strip on the left and a rounded track with a round knob on the right. A click or the Space key
 * flips Checked, and its setter repaints the control and raises CheckedChanged only when the value
 * actually changes.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace Toolbox
{
    internal sealed class SwitchToggle : Control
    {
        private bool _checked;

        public SwitchToggle()
        {
            // The control paints itself with double buffering, and it repaints fully on resize
            // because the track position depends on Width.
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            Cursor = Cursors.Hand;
            TabStop = true;
            Font = new Font("Segoe UI", 9F);
            ForeColor = Color.White;
            BackColor = Color.FromArgb(109, 40, 217);
        }

        public bool Checked
        {
            get { return _checked; }
            set
            {
                // Assigning the current value does nothing, so CheckedChanged never fires without
                // a real change.
                if (_checked == value) return;
                _checked = value;
                Invalidate();
                if (CheckedChanged != null) CheckedChanged(this, EventArgs.Empty);
            }
        }

        public event EventHandler CheckedChanged;

        protected override void OnClick(EventArgs e)
        {
            Checked = !Checked;
            base.OnClick(e);
        }

        protected override void OnKeyDown(KeyEventArgs e)
        {
            if (e.KeyCode == Keys.Space)
            {
                Checked = !Checked;
                e.Handled = true;
                // Suppressing the key press keeps the Space character from reaching the control's
                // key-press handling after it has toggled the switch.
                e.SuppressKeyPress = true;
            }
            base.OnKeyDown(e);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
            var labelRect = new Rectangle(0, 0, 47, Height);
            TextRenderer.DrawText(e.Graphics, Text, Font, labelRect, ForeColor, TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
            // The track sits 42 pixels in from the right edge but never left of x 48, so it cannot
            // overlap the label strip. At Width 100 it spans x 58 to 96.
            var trackRect = new RectangleF(Math.Max(48, Width - 42), 5, 38, 18);
            using (var track = new SolidBrush(Checked ? Color.FromArgb(34, 197, 94) : Color.FromArgb(71, 85, 105)))
            using (var outline = new Pen(Color.FromArgb(226, 232, 240), 1))
            using (var knob = new SolidBrush(Color.White))
            using (var knobOutline = new Pen(Color.FromArgb(203, 213, 225), 1))
            {
                e.Graphics.FillRoundedRectangle(track, trackRect, 9);
                e.Graphics.DrawRoundedRectangle(outline, trackRect, 9);
                // The 12-pixel knob moves to the right end when checked and the left end
                // otherwise. For a track from 58 to 96, its x is 79 when checked and 61 when not.
                float knobX = Checked ? trackRect.Right - 17 : trackRect.Left + 3;
                var knobRect = new RectangleF(knobX, trackRect.Top + 3, 12, 12);
                e.Graphics.FillEllipse(knob, knobRect);
                e.Graphics.DrawEllipse(knobOutline, knobRect);
            }
        }
    }
}
