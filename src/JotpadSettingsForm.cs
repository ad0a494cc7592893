/*
 * Shows the Jotpad options in a fixed dialog whose inputs the constructor fills from the stored
 * settings. Numbers are held to the inputs' ranges, and unknown choices fall back to the first
 * entry. Save and Cancel only set the dialog result. The values reach the settings store only when
 * a caller invokes SaveSettings, which writes every field and persists it. The stored format
 * string is "Markdown" or "RichText", and JotpadForm treats anything but "Markdown" as rich text.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using Toolbox.Properties;

namespace Toolbox
{
    internal sealed class JotpadSettingsForm : Form
    {
        private readonly NumericUpDown _fontSizeInput;
        private readonly ComboBox _themeInput;
        private readonly NumericUpDown _autoSaveDelayInput;
        private readonly ComboBox _formatInput;
        private readonly CheckBox _alwaysOnTopInput;

        public JotpadSettingsForm()
        {
            Text = "Jotpad Settings";
            StartPosition = FormStartPosition.CenterScreen;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            ShowInTaskbar = false;
            // TopMost keeps the dialog from being covered by a Jotpad window that has on-top
            // enabled.
            TopMost = true;
            ClientSize = new Size(500, 380);
            BackColor = Color.White;
            Font = new Font("Segoe UI", 9F);

            Panel header = new Panel { Dock = DockStyle.Top, Height = 76, BackColor = Color.FromArgb(109, 40, 217) };
            header.Controls.Add(new Label
            {
                AutoSize = true,
                Location = new Point(24, 13),
                ForeColor = Color.White,
                Font = new Font("Segoe UI Semibold", 16F),
                Text = "Jotpad settings"
            });
            header.Controls.Add(new Label
            {
                AutoSize = true,
                Location = new Point(26, 44),
                ForeColor = Color.FromArgb(237, 233, 254),
                Text = "Make your always-there note feel like yours."
            });

            Controls.Add(header);
            Controls.Add(CreateLabel("Editor font size", new Point(26, 101)));
            // The stored size is clamped before assignment because a NumericUpDown rejects a Value
            // outside Minimum and Maximum with an exception. A stored 40 is shown as 32.
            _fontSizeInput = new NumericUpDown
            {
                Location = new Point(330, 97),
                Width = 64,
                Minimum = 9,
                Maximum = 32,
                Value = Clamp(Settings.Default.JotpadFontSize, 9, 32),
                TextAlign = HorizontalAlignment.Right
            };
            Controls.Add(_fontSizeInput);
            Controls.Add(CreateLabel("pt", new Point(401, 101), Color.FromArgb(100, 116, 139)));

            Controls.Add(CreateLabel("Editor color", new Point(26, 143)));
            _themeInput = new ComboBox
            {
                Location = new Point(330, 139),
                Width = 125,
                DropDownStyle = ComboBoxStyle.DropDownList
            };
            _themeInput.Items.AddRange(new object[] { "Paper", "Midnight", "Sage", "Lavender" });
            string savedTheme = Settings.Default.JotpadTheme ?? "Paper";
            // The lookup matches the item strings exactly, so a stored value differing in case,
            // such as "midnight", selects Paper here even though JotpadForm accepts it.
            int index = _themeInput.Items.IndexOf(savedTheme);
            _themeInput.SelectedIndex = index >= 0 ? index : 0;
            Controls.Add(_themeInput);

            Controls.Add(CreateLabel("Auto-save after", new Point(26, 185)));
            _autoSaveDelayInput = new NumericUpDown
            {
                Location = new Point(330, 181),
                Width = 64,
                Minimum = 1,
                Maximum = 10,
                Value = Clamp(Settings.Default.JotpadAutoSaveDelaySeconds, 1, 10),
                TextAlign = HorizontalAlignment.Right
            };
            Controls.Add(_autoSaveDelayInput);
            Controls.Add(CreateLabel("seconds of inactivity", new Point(401, 185), Color.FromArgb(100, 116, 139)));

            Controls.Add(CreateLabel("Document format", new Point(26, 227)));
            _formatInput = new ComboBox
            {
                Location = new Point(330, 223),
                Width = 150,
                DropDownStyle = ComboBoxStyle.DropDownList
            };
            _formatInput.Items.AddRange(new object[] { "Rich text (.rtf)", "Markdown (.md)" });
            // Index 1 is chosen only for "Markdown" in any letter case. Null or anything else
            // selects rich text, matching UsesRichTextFormat.
            _formatInput.SelectedIndex = string.Equals(Settings.Default.JotpadFormat, "Markdown", StringComparison.OrdinalIgnoreCase) ? 1 : 0;
            Controls.Add(_formatInput);
            Controls.Add(CreateLabel("Rich text preserves formatting; Markdown stays portable plain text.", new Point(26, 254), Color.FromArgb(100, 116, 139)));

            _alwaysOnTopInput = new CheckBox
            {
                AutoSize = true,
                Location = new Point(26, 289),
                Text = "Keep Jotpad above other windows",
                Checked = Settings.Default.JotpadAlwaysOnTop,
                ForeColor = Color.FromArgb(30, 41, 59)
            };
            Controls.Add(_alwaysOnTopInput);

            // Giving the buttons DialogResult values closes a modally shown dialog with that
            // result. AcceptButton and CancelButton bind Enter and Escape to them.
            Button cancelButton = CreateButton("Cancel", new Point(322, 340), new Size(82, 28));
            cancelButton.DialogResult = DialogResult.Cancel;
            Button saveButton = CreateButton("Save", new Point(412, 340), new Size(82, 28));
            saveButton.DialogResult = DialogResult.OK;

            Controls.Add(cancelButton);
            Controls.Add(saveButton);
            AcceptButton = saveButton;
            CancelButton = cancelButton;
        }

        /// <summary>
        /// Reads every input back and persists it with Settings.Save. SelectedItem is not null here
        /// because the constructor always sets a theme index, and the input ranges keep the two
        /// casts within 9 to 32 and 1 to 10.
        /// </summary>
        public void SaveSettings()
        {
            Settings.Default.JotpadFontSize = (int)_fontSizeInput.Value;
            Settings.Default.JotpadTheme = _themeInput.SelectedItem.ToString();
            Settings.Default.JotpadAutoSaveDelaySeconds = (int)_autoSaveDelayInput.Value;
            Settings.Default.JotpadFormat = _formatInput.SelectedIndex == 1 ? "Markdown" : "RichText";
            Settings.Default.JotpadAlwaysOnTop = _alwaysOnTopInput.Checked;
            Settings.Default.Save();
        }

        private static Label CreateLabel(string text, Point location, Color? color = null)
        {
            return new Label
            {
                AutoSize = true,
                Location = location,
                Text = text,
                ForeColor = color ?? Color.FromArgb(30, 41, 59)
            };
        }

        private static Button CreateButton(string text, Point location, Size size)
        {
            return new Button
            {
                Text = text,
                Location = location,
                Size = size,
                FlatStyle = FlatStyle.System
            };
        }

        /// <summary>
        /// Returns decimal so the result can be assigned to NumericUpDown.Value directly. For
        /// example, 0 with a range of 1 to 10 gives 1.
        /// </summary>
        private static decimal Clamp(int value, int minimum, int maximum)
        {
            return Math.Min(maximum, Math.Max(minimum, value));
        }
    }
}
