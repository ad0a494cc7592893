/*
 * Defines two Cleaner UI pieces: a custom-drawn progress bar and a modal settings dialog. The bar
 * is either determinate, filling to Value percent, or marquee, where a WinForms timer slides a
 * fixed-width band across the track and repaints on every tick. The dialog loads the large-file
 * threshold and the initial cache-selection flag from application settings into its inputs. It
 * writes them back only when its owner calls SaveSettings, typically after ShowDialog returns OK.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace Toolbox
{
    /// <summary>
    /// Progress bar painted entirely in OnPaint. It has two modes that share one rounded track, and
    /// the fill geometry depends on the current Width and Height.
    /// </summary>
    internal sealed class CleanerProgressBar : Control
    {
        /// <summary>
        /// Runs only while IsMarquee is true and drives the band's movement.
        /// </summary>
        private readonly Timer _marqueeTimer;
        private int _value;
        private bool _isMarquee;
        /// <summary>
        /// Right edge of the marquee band in pixels; the band spans from this minus its width up to
        /// this value.
        /// </summary>
        private int _marqueeOffset;

        internal CleanerProgressBar()
        {
            // The bar repaints every 35 ms in marquee mode, so double buffering with all painting
            // done in WM_PAINT avoids flicker. ResizeRedraw is needed because the fill is computed
            // from the control's size.
            SetStyle(
                ControlStyles.UserPaint |
                ControlStyles.ResizeRedraw |
                ControlStyles.AllPaintingInWmPaint |
                ControlStyles.OptimizedDoubleBuffer,
                true);

            Height = 22;
            BackColor = Color.FromArgb(15, 76, 129);

            _marqueeTimer = new Timer();
            _marqueeTimer.Interval = 35;
            _marqueeTimer.Tick += MarqueeTimer_Tick;
        }

        internal int Value
        {
            get { return _value; }
            set
            {
                // Out-of-range input is clamped rather than rejected, so 150 becomes 100 and -5
                // becomes 0. An unchanged value skips the repaint.
                int normalizedValue = Math.Max(0, Math.Min(100, value));
                if (_value == normalizedValue)
                {
                    return;
                }

                _value = normalizedValue;
                Invalidate();
            }
        }

        internal bool IsMarquee
        {
            get { return _isMarquee; }
            set
            {
                if (_isMarquee == value)
                {
                    return;
                }

                _isMarquee = value;
                // Resetting the offset makes the band restart from the left edge each time marquee
                // mode is switched on.
                _marqueeOffset = 0;
                if (_isMarquee)
                {
                    _marqueeTimer.Start();
                }
                else
                {
                    _marqueeTimer.Stop();
                }

                Invalidate();
            }
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;

            // The half-pixel offsets put the one-pixel antialiased outline on pixel centres. The
            // minimums keep the track at least 1 wide and 4 tall on tiny controls.
            RectangleF outline = new RectangleF(0.5F, 1.5F, Math.Max(1, Width - 1), Math.Max(4, Height - 3));
            using (SolidBrush trackBrush = new SolidBrush(Color.FromArgb(10, 54, 94)))
            using (Pen outlinePen = new Pen(Color.FromArgb(125, 211, 252)))
            {
                e.Graphics.FillRoundedRectangle(trackBrush, outline, outline.Height / 2);
                e.Graphics.DrawRoundedRectangle(outlinePen, outline, outline.Height / 2);
            }

            // The marquee band is at least 70 px and otherwise a quarter of the width, so Width
            // 400 gives 100. The determinate fill truncates track width times percent: Width 201
            // gives a track of 200, and Value 50 gives 100.
            int fillWidth = _isMarquee ? Math.Max(70, Width / 4) : (int)(outline.Width * _value / 100);
            // At Value 0, or when a small percent of a narrow track truncates to 0, only the empty
            // track is drawn.
            if (fillWidth <= 0)
            {
                return;
            }

            // The marquee band can start left of the control and extend past its right edge. The
            // clip below hides those parts so the band appears to slide in and out of the track.
            RectangleF fill = _isMarquee
                ? new RectangleF(_marqueeOffset - fillWidth, outline.Top + 1, fillWidth, outline.Height - 2)
                : new RectangleF(outline.Left + 1, outline.Top + 1, Math.Max(1, fillWidth - 1), outline.Height - 2);

            using (SolidBrush fillBrush = new SolidBrush(Color.FromArgb(56, 189, 248)))
            {
                // The graphics state is saved and restored so the clip does not leak into any
                // later drawing on this Graphics.
                GraphicsState state = e.Graphics.Save();
                e.Graphics.SetClip(outline);
                e.Graphics.FillRoundedRectangle(fillBrush, fill, Math.Max(2, fill.Height / 2));
                e.Graphics.Restore(state);
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                // The timer is not placed in a component container, so the control must dispose it
                // itself.
                _marqueeTimer.Dispose();
            }

            base.Dispose(disposing);
        }

        /// <summary>
        /// The band advances 8 px per tick. It wraps once the band has fully left the right side:
        /// with Width 400 the band is 100 wide and the offset resets after passing 500.
        /// </summary>
        private void MarqueeTimer_Tick(object sender, EventArgs e)
        {
            _marqueeOffset += 8;
            if (_marqueeOffset > Width + Math.Max(70, Width / 4))
            {
                _marqueeOffset = 0;
            }

            Invalidate();
        }
    }

    /// <summary>
    /// Modal dialog returning OK from Save and Cancel from Cancel or Escape. The buttons only set
    /// DialogResult; persisting values is left to SaveSettings.
    /// </summary>
    internal sealed class CleanerSettingsForm : Form
    {
        private readonly NumericUpDown _largeFileThresholdInput;
        private readonly CheckBox _selectCacheInput;

        internal CleanerSettingsForm()
        {
            Text = "Cleaner Settings";
            StartPosition = FormStartPosition.CenterScreen;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            ShowInTaskbar = false;
            TopMost = true;
            ClientSize = new Size(520, 270);
            BackColor = Color.White;
            Font = new Font("Segoe UI", 9F);

            Panel headerPanel = new Panel();
            headerPanel.Dock = DockStyle.Top;
            headerPanel.Height = 76;
            headerPanel.BackColor = Color.FromArgb(15, 118, 110);

            Label titleLabel = new Label();
            titleLabel.AutoSize = true;
            titleLabel.Location = new Point(24, 13);
            titleLabel.ForeColor = Color.White;
            titleLabel.Font = new Font("Segoe UI Semibold", 16F);
            titleLabel.Text = "Cleaner settings";
            headerPanel.Controls.Add(titleLabel);

            Label descriptionLabel = new Label();
            descriptionLabel.AutoSize = true;
            descriptionLabel.Location = new Point(26, 44);
            descriptionLabel.ForeColor = Color.FromArgb(204, 251, 241);
            descriptionLabel.Text = "Choose how Cleaner prepares its review list.";
            headerPanel.Controls.Add(descriptionLabel);

            Controls.Add(headerPanel);

            Controls.Add(CreateLabel("Large file threshold", new Point(26, 104)));
            _largeFileThresholdInput = new NumericUpDown();
            _largeFileThresholdInput.Location = new Point(330, 100);
            _largeFileThresholdInput.Width = 70;
            _largeFileThresholdInput.Minimum = 10;
            _largeFileThresholdInput.Maximum = 4096;
            // NumericUpDown throws if Value is assigned outside Minimum to Maximum, so a stored
            // threshold outside 10 to 4096 is clamped first.
            _largeFileThresholdInput.Value = Clamp(Properties.Settings.Default.CleanerLargeFileThresholdMB, 10, 4096);
            _largeFileThresholdInput.TextAlign = HorizontalAlignment.Right;
            Controls.Add(_largeFileThresholdInput);
            Controls.Add(CreateLabel("MB and larger", new Point(407, 104), Color.FromArgb(100, 116, 139)));

            _selectCacheInput = new CheckBox();
            _selectCacheInput.AutoSize = true;
            _selectCacheInput.Location = new Point(26, 147);
            _selectCacheInput.Text = "Select temporary and cache files initially";
            _selectCacheInput.Checked = Properties.Settings.Default.CleanerSelectCacheByDefault;
            _selectCacheInput.ForeColor = Color.FromArgb(30, 41, 59);
            Controls.Add(_selectCacheInput);

            Controls.Add(CreateLabel("Downloads, duplicates, and large files are never selected automatically.", new Point(26, 177), Color.FromArgb(100, 116, 139)));
            Controls.Add(CreateLabel("System feature packages and installed apps are informational only.", new Point(26, 198), Color.FromArgb(100, 116, 139)));

            Button cancelButton = CreateButton("Cancel", new Point(328, 228), new Size(82, 28));
            cancelButton.DialogResult = DialogResult.Cancel;
            Button saveButton = CreateButton("Save", new Point(420, 228), new Size(74, 28));
            saveButton.DialogResult = DialogResult.OK;
            Controls.Add(cancelButton);
            Controls.Add(saveButton);
            AcceptButton = saveButton;
            CancelButton = cancelButton;
        }

        /// <summary>
        /// Copies both inputs into the settings object and persists it. The int cast cannot
        /// overflow because the input is limited to 10 to 4096.
        /// </summary>
        internal void SaveSettings()
        {
            Properties.Settings.Default.CleanerLargeFileThresholdMB = (int)_largeFileThresholdInput.Value;
            Properties.Settings.Default.CleanerSelectCacheByDefault = _selectCacheInput.Checked;
            Properties.Settings.Default.Save();
        }

        private static Label CreateLabel(string text, Point location, Color? color = null)
        {
            Label label = new Label();
            label.AutoSize = true;
            label.Location = location;
            label.Text = text;
            // Falls back to the dark text colour when no colour is passed.
            label.ForeColor = color ?? Color.FromArgb(30, 41, 59);
            return label;
        }

        private static Button CreateButton(string text, Point location, Size size)
        {
            Button button = new Button();
            button.Text = text;
            button.Location = location;
            button.Size = size;
            button.FlatStyle = FlatStyle.System;
            return button;
        }

        /// <summary>
        /// Returns decimal so the result can be assigned directly to NumericUpDown.Value.
        /// </summary>
        private static decimal Clamp(int value, int minimum, int maximum)
        {
            return Math.Min(maximum, Math.Max(minimum, value));
        }
    }
}
