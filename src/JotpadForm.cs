/*
 * Keeps a single note in a window that loads it from a file under the local application data
 * folder, saves it again a few seconds after typing stops, and hides rather than closes. The Load
 * event runs ApplySettings and then LoadNote. After that, each editor change marks the note dirty
 * and restarts the timer, whose tick calls SaveNote. SaveNote writes a temporary sibling file and
 * swaps it into place. The stored format setting picks both the file name and whether rich text or
 * plain text is written. Closing only hides the window until CloseForApplicationExit has set the
 * close flag.
 */
using System;
using System.Drawing;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using Toolbox.Properties;

namespace Toolbox
{
    internal sealed class JotpadForm : Form
    {
        private readonly RichTextBox _editor;
        private readonly Label _statusLabel;
        private readonly SwitchToggle _alwaysOnTopToggle;
        /// <summary>
        /// Acts as a debounce: every text change restarts it, and its single tick saves the note.
        /// The interval comes from settings and is held to 1 to 10 seconds.
        /// </summary>
        private readonly Timer _autoSaveTimer;
        private ContextMenuStrip _editorContextMenu;
        private ToolStripMenuItem _boldMenuItem;
        private ToolStripMenuItem _italicMenuItem;
        private ToolStripMenuItem _underlineMenuItem;
        private ToolStripMenuItem _bulletMenuItem;
        /// <summary>
        /// True only while LoadNote fills the editor, so the TextChanged raised by loading neither
        /// marks the note dirty nor starts an autosave.
        /// </summary>
        private bool _isLoading;
        /// <summary>
        /// Set by every user edit and cleared after a successful save or any load attempt. SaveNote
        /// skips writing when this is false and the target file already exists.
        /// </summary>
        private bool _isDirty;
        /// <summary>
        /// Set only by CloseForApplicationExit. While it is false, OnFormClosing turns a close into
        /// a save and hide.
        /// </summary>
        private bool _allowClose;
        /// <summary>
        /// Raised while ApplySettings copies the stored flag into the toggle, so the CheckedChanged
        /// handler does not write the same value back and save settings again.
        /// </summary>
        private bool _isApplyingSettings;
        private string _loadedPath;

        public JotpadForm()
        {
            Text = "Jotpad - Toolbox";
            Icon = ToolboxIcons.CreateJotpadIcon();
            StartPosition = FormStartPosition.CenterScreen;
            FormBorderStyle = FormBorderStyle.Sizable;
            MinimizeBox = true;
            MaximizeBox = true;
            ShowInTaskbar = true;
            ClientSize = new Size(860, 620);
            MinimumSize = new Size(560, 380);
            Font = new Font("Segoe UI", 9F);
            // Lets the form's KeyDown handler see shortcuts before the focused editor does, which
            // is what allows it to suppress them there.
            KeyPreview = true;

            Panel header = new Panel
            {
                Dock = DockStyle.Top,
                Height = 58,
                Width = ClientSize.Width,
                BackColor = Color.FromArgb(109, 40, 217)
            };

            Label title = new Label
            {
                AutoSize = true,
                Location = new Point(20, 9),
                ForeColor = Color.White,
                Font = new Font("Segoe UI Semibold", 16F),
                Text = "Jotpad"
            };
            header.Controls.Add(title);

            Label subtitle = new Label
            {
                AutoSize = true,
                Location = new Point(22, 34),
                ForeColor = Color.FromArgb(237, 233, 254),
                Text = "Your thoughts, saved automatically"
            };
            header.Controls.Add(subtitle);

            // Anchored right like the other header controls, so they all keep their distance from
            // the right edge when the window is resized.
            _statusLabel = new Label
            {
                AutoSize = true,
                Anchor = AnchorStyles.Top | AnchorStyles.Right,
                Location = new Point(440, 22),
                ForeColor = Color.FromArgb(237, 233, 254),
                Text = "Loading..."
            };
            header.Controls.Add(_statusLabel);

            _alwaysOnTopToggle = new SwitchToggle
            {
                Anchor = AnchorStyles.Top | AnchorStyles.Right,
                Checked = Settings.Default.JotpadAlwaysOnTop,
                Location = new Point(702, 15),
                Size = new Size(96, 28),
                Text = "On top",
                BackColor = Color.FromArgb(124, 58, 237),
                ForeColor = Color.White,
                AccessibleName = "Keep Jotpad on top"
            };
            // Subscribed after the initializer has set Checked, so the initial value from settings
            // does not run the handler.
            _alwaysOnTopToggle.CheckedChanged += AlwaysOnTopToggle_CheckedChanged;
            header.Controls.Add(_alwaysOnTopToggle);

            Button saveButton = new Button
            {
                Anchor = AnchorStyles.Top | AnchorStyles.Right,
                Location = new Point(624, 15),
                Size = new Size(70, 28),
                Text = "Save",
                FlatStyle = FlatStyle.Flat,
                BackColor = Color.FromArgb(124, 58, 237),
                ForeColor = Color.White
            };
            saveButton.FlatAppearance.BorderColor = Color.FromArgb(196, 181, 253);
            saveButton.Click += SaveButton_Click;
            header.Controls.Add(saveButton);

            Button settingsButton = new Button
            {
                Anchor = AnchorStyles.Top | AnchorStyles.Right,
                Location = new Point(808, 15),
                Size = new Size(32, 28),
                Image = ToolboxIcons.CreateSettingsGlyph(),
                ImageAlign = ContentAlignment.MiddleCenter,
                FlatStyle = FlatStyle.Flat,
                BackColor = Color.FromArgb(124, 58, 237),
                ForeColor = Color.White,
                Padding = new Padding(0),
                AccessibleName = "Open Jotpad settings"
            };
            settingsButton.FlatAppearance.BorderColor = Color.FromArgb(196, 181, 253);
            settingsButton.Click += SettingsButton_Click;
            header.Controls.Add(settingsButton);

            ToolTip toolTip = new ToolTip();
            toolTip.SetToolTip(_alwaysOnTopToggle, "Keep Jotpad above other windows");
            toolTip.SetToolTip(settingsButton, "Open Jotpad settings");

            // AcceptsTab keeps Tab as a character in the text instead of moving focus. DetectUrls
            // is what makes LinkClicked fire for URL text.
            _editor = new RichTextBox
            {
                Dock = DockStyle.Fill,
                BorderStyle = BorderStyle.None,
                DetectUrls = true,
                AcceptsTab = true,
                WordWrap = true,
                ScrollBars = RichTextBoxScrollBars.Vertical,
                Padding = new Padding(22, 18, 22, 18)
            };
            _editor.TextChanged += Editor_TextChanged;
            _editor.SelectionChanged += Editor_SelectionChanged;
            _editor.LinkClicked += Editor_LinkClicked;
            // CreateEditorContextMenu already stores the menu in this field and fills the format
            // item fields, so this assignment only repeats that.
            _editorContextMenu = CreateEditorContextMenu();
            _editor.ContextMenuStrip = _editorContextMenu;
            KeyDown += JotpadForm_KeyDown;

            // Docking is laid out from the last added control back, so adding the fill editor
            // before the top header lets the header claim its strip first. The editor then fills
            // only what remains.
            Controls.Add(_editor);
            Controls.Add(header);

            // The interval is read here and again in ApplySettings. The timer is not started until
            // the first edit.
            _autoSaveTimer = new Timer { Interval = GetAutoSaveInterval() };
            _autoSaveTimer.Tick += AutoSaveTimer_Tick;
            Load += JotpadForm_Load;
        }

        /// <summary>
        /// Pulls the stored settings into the open window. It runs on Load before the note is read,
        /// and is also handed to the settings window as a callback.
        /// </summary>
        internal void ApplySettings()
        {
            Font previousFont = _editor.Font;
            // Out-of-range stored sizes are pulled into 9 to 32 pt, and the font being replaced is
            // disposed only after the new one is in place. On the first call the editor still
            // inherits the form's font, which the other labels use, so that one is kept.
            _editor.Font = new Font("Segoe UI", Clamp(Settings.Default.JotpadFontSize, 9, 32));
            if (previousFont != null && previousFont != Font)
            {
                previousFont.Dispose();
            }
            _autoSaveTimer.Interval = GetAutoSaveInterval();

            _isApplyingSettings = true;
            _alwaysOnTopToggle.Checked = Settings.Default.JotpadAlwaysOnTop;
            _isApplyingSettings = false;
            // TopMost follows the toggle here because the handler returned early under the guard
            // and did not set it.
            TopMost = _alwaysOnTopToggle.Checked;
            UpdateAlwaysOnTopAppearance();

            // The stored name is trimmed and lowercased, so " Sage " selects the sage colors. Null
            // or any unrecognized name falls through to the paper colors.
            string theme = (Settings.Default.JotpadTheme ?? "Paper").Trim().ToLowerInvariant();
            if (theme == "midnight")
            {
                _editor.BackColor = Color.FromArgb(15, 23, 42);
                _editor.ForeColor = Color.FromArgb(226, 232, 240);
            }
            else if (theme == "sage")
            {
                _editor.BackColor = Color.FromArgb(240, 253, 244);
                _editor.ForeColor = Color.FromArgb(20, 83, 45);
            }
            else if (theme == "lavender")
            {
                _editor.BackColor = Color.FromArgb(250, 245, 255);
                _editor.ForeColor = Color.FromArgb(88, 28, 135);
            }
            else
            {
                _editor.BackColor = Color.White;
                _editor.ForeColor = Color.FromArgb(30, 41, 59);
            }
        }

        /// <summary>
        /// Used for a real exit: with the flag set, Close runs the final path of OnFormClosing,
        /// which saves and then stops and disposes the timer.
        /// </summary>
        internal void CloseForApplicationExit()
        {
            _allowClose = true;
            Close();
        }

        /// <summary>
        /// Saves before hiding so the note on disk is current while the window is out of sight.
        /// Escape comes through here too.
        /// </summary>
        internal void HideForShortcut()
        {
            SaveNote();
            Hide();
        }

        /// <summary>
        /// Only the Control flag is tested, so Ctrl+Shift+B still toggles bold, and Escape hides
        /// the window whatever modifiers are held. SuppressKeyPress keeps each handled key from
        /// also reaching the editor's own handling.
        /// </summary>
        private void JotpadForm_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Control && e.KeyCode == Keys.B)
            {
                ToggleFontStyle(FontStyle.Bold);
                e.Handled = true;
                e.SuppressKeyPress = true;
            }
            else if (e.Control && e.KeyCode == Keys.I)
            {
                ToggleFontStyle(FontStyle.Italic);
                e.Handled = true;
                e.SuppressKeyPress = true;
            }
            else if (e.Control && e.KeyCode == Keys.U)
            {
                ToggleFontStyle(FontStyle.Underline);
                e.Handled = true;
                e.SuppressKeyPress = true;
            }
            else if (e.Control && e.KeyCode == Keys.K)
            {
                InsertHyperlink();
                e.Handled = true;
                e.SuppressKeyPress = true;
            }
            else if (e.KeyCode == Keys.Escape)
            {
                HideForShortcut();
                e.Handled = true;
                e.SuppressKeyPress = true;
            }
        }

        /// <summary>
        /// Builds the editor's right-click menu and stores the bold, italic, underline and bullet
        /// items in fields so UpdateFormatMenuState can tick them.
        /// </summary>
        private ContextMenuStrip CreateEditorContextMenu()
        {
            _editorContextMenu = new ContextMenuStrip
            {
                ShowImageMargin = false,
                Renderer = new ToolStripProfessionalRenderer()
            };

            ToolStripMenuItem undoMenuItem = new ToolStripMenuItem("Undo");
            undoMenuItem.Click += delegate { _editor.Undo(); };
            ToolStripMenuItem cutMenuItem = new ToolStripMenuItem("Cut");
            cutMenuItem.Click += delegate { _editor.Cut(); };
            ToolStripMenuItem copyMenuItem = new ToolStripMenuItem("Copy");
            copyMenuItem.Click += delegate { _editor.Copy(); };
            ToolStripMenuItem pasteMenuItem = new ToolStripMenuItem("Paste");
            pasteMenuItem.Click += delegate { _editor.Paste(); };
            ToolStripMenuItem selectAllMenuItem = new ToolStripMenuItem("Select All");
            selectAllMenuItem.Click += delegate { _editor.SelectAll(); };

            ToolStripMenuItem formatMenuItem = new ToolStripMenuItem("Format");
            _boldMenuItem = new ToolStripMenuItem("Bold") { ShortcutKeyDisplayString = "Ctrl+B" };
            _italicMenuItem = new ToolStripMenuItem("Italic") { ShortcutKeyDisplayString = "Ctrl+I" };
            _underlineMenuItem = new ToolStripMenuItem("Underline") { ShortcutKeyDisplayString = "Ctrl+U" };
            _bulletMenuItem = new ToolStripMenuItem("Bulleted list");
            ToolStripMenuItem numberedMenuItem = new ToolStripMenuItem("Numbered list");
            ToolStripMenuItem hyperlinkMenuItem = new ToolStripMenuItem("Insert hyperlink") { ShortcutKeyDisplayString = "Ctrl+K" };
            _boldMenuItem.Click += delegate { ToggleFontStyle(FontStyle.Bold); };
            _italicMenuItem.Click += delegate { ToggleFontStyle(FontStyle.Italic); };
            _underlineMenuItem.Click += delegate { ToggleFontStyle(FontStyle.Underline); };
            _bulletMenuItem.Click += delegate { ToggleBullets(); };
            numberedMenuItem.Click += delegate { ApplyNumberedList(); };
            hyperlinkMenuItem.Click += delegate { InsertHyperlink(); };
            formatMenuItem.DropDownItems.AddRange(new ToolStripItem[]
            {
                _boldMenuItem,
                _italicMenuItem,
                _underlineMenuItem,
                new ToolStripSeparator(),
                _bulletMenuItem,
                numberedMenuItem,
                new ToolStripSeparator(),
                hyperlinkMenuItem
            });

            _editorContextMenu.Items.AddRange(new ToolStripItem[]
            {
                undoMenuItem,
                new ToolStripSeparator(),
                cutMenuItem,
                copyMenuItem,
                pasteMenuItem,
                new ToolStripSeparator(),
                selectAllMenuItem,
                new ToolStripSeparator(),
                formatMenuItem
            });

            // Enabled states are recomputed every time the menu opens, so Undo, Cut, Copy and
            // Paste reflect the current undo history, selection and clipboard.
            _editorContextMenu.Opening += delegate
            {
                undoMenuItem.Enabled = _editor.CanUndo;
                cutMenuItem.Enabled = _editor.SelectionLength > 0;
                copyMenuItem.Enabled = _editor.SelectionLength > 0;
                pasteMenuItem.Enabled = Clipboard.ContainsText();
                UpdateFormatMenuState();
            };

            return _editorContextMenu;
        }

        private void Editor_SelectionChanged(object sender, EventArgs e)
        {
            UpdateFormatMenuState();
        }

        /// <summary>
        /// A link that fails to open is reported in a message box instead of the exception escaping
        /// the event.
        /// </summary>
        private void Editor_LinkClicked(object sender, LinkClickedEventArgs e)
        {
            try
            {
                ShellLauncher.Open(e.LinkText);
            }
            catch (Exception error)
            {
                MessageBox.Show(this, "The link could not be opened.\r\n\r\n" + error.Message, "Jotpad", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
        }

        /// <summary>
        /// SelectionFont is null when the selection mixes fonts, so the editor font becomes the
        /// base and the whole selection gets that font with the style flipped. XOR toggles one flag
        /// only: toggling Bold on Bold|Italic gives Italic.
        /// </summary>
        private void ToggleFontStyle(FontStyle style)
        {
            Font current = _editor.SelectionFont ?? _editor.Font;
            _editor.SelectionFont = new Font(current, current.Style ^ style);
            UpdateFormatMenuState();
        }

        /// <summary>
        /// Indents are set only when bullets are switched on. Switching them off leaves the
        /// selection's indents as they were.
        /// </summary>
        private void ToggleBullets()
        {
            _editor.SelectionBullet = !_editor.SelectionBullet;
            if (_editor.SelectionBullet)
            {
                _editor.SelectionIndent = 20;
                _editor.SelectionHangingIndent = 5;
            }
            UpdateFormatMenuState();
        }

        /// <summary>
        /// Widens the selection to whole lines, strips any leading "-", "*", "+", "1." or "1)"
        /// marker with its whitespace, and numbers the lines from 1. For the lines "- milk" and "3)
        /// eggs" the result is "1. milk" and "2. eggs". An empty line still becomes a numbered
        /// line, and numbering always restarts at 1 whatever precedes the selection.
        /// </summary>
        private void ApplyNumberedList()
        {
            string text = _editor.Text;
            int selectionStart = _editor.SelectionStart;
            int selectionEnd = selectionStart + _editor.SelectionLength;
            // With the caret at the very start, the line starts there: searching back from 0 would
            // find a newline at 0 and put the start after the end of an empty first line.
            int lineStart = selectionStart == 0 ? 0 : text.LastIndexOf('\n', selectionStart - 1) + 1;
            // The line end is searched from the selection end, so a newline at that point stays
            // outside the replaced range. If no newline follows, the range runs to the end of the
            // text.
            int lineEnd = text.IndexOf('\n', selectionEnd);
            if (lineEnd < 0)
            {
                lineEnd = text.Length;
            }

            // The split accepts both CRLF and LF, and the lines are rejoined with
            // Environment.NewLine.
            string[] lines = Regex.Split(text.Substring(lineStart, lineEnd - lineStart), "\\r\\n|\\n");
            for (int i = 0; i < lines.Length; i++)
            {
                lines[i] = Regex.Replace(lines[i], "^\\s*(?:[-*+]\\s+|\\d+[.)]\\s+)", string.Empty);
                lines[i] = (i + 1) + ". " + lines[i];
            }

            _editor.Select(lineStart, lineEnd - lineStart);
            _editor.SelectedText = string.Join(Environment.NewLine, lines);
            // Clears bullets so the new numbers are not shown with bullet glyphs as well.
            _editor.SelectionBullet = false;
        }

        /// <summary>
        /// Opens HyperlinkForm with the current selection and, on OK, replaces the selection.
        /// Nothing changes if the dialog is cancelled.
        /// </summary>
        private void InsertHyperlink()
        {
            using (HyperlinkForm form = new HyperlinkForm(_editor.SelectedText))
            {
                if (form.ShowDialog(this) != DialogResult.OK)
                {
                    return;
                }

                string text = form.LinkText;
                string url = form.Url;
                // Markdown format writes "[text](url)". Rich text writes "text (url)" when
                // something was selected, and only the URL when nothing was, so in that case the
                // dialog's text is not used.
                if (string.Equals(Settings.Default.JotpadFormat, "Markdown", StringComparison.OrdinalIgnoreCase))
                {
                    _editor.SelectedText = "[" + text + "](" + url + ")";
                }
                else if (_editor.SelectedText.Length > 0)
                {
                    _editor.SelectedText = text + " (" + url + ")";
                }
                else
                {
                    _editor.SelectedText = url;
                }
            }
        }

        private void UpdateFormatMenuState()
        {
            // The format items are created inside CreateEditorContextMenu, so this returns early
            // until they exist.
            if (_boldMenuItem == null)
            {
                return;
            }

            // A null SelectionFont, which means mixed formatting, leaves all three style items
            // unticked.
            Font font = _editor.SelectionFont;
            _boldMenuItem.Checked = font != null && font.Bold;
            _italicMenuItem.Checked = font != null && font.Italic;
            _underlineMenuItem.Checked = font != null && font.Underline;
            _bulletMenuItem.Checked = _editor.SelectionBullet;
        }

        /// <summary>
        /// Settings come first because LoadNote picks its file path from the stored format.
        /// </summary>
        private void JotpadForm_Load(object sender, EventArgs e)
        {
            ApplySettings();
            LoadNote();
        }

        /// <summary>
        /// Reads the file for the current format, or the other format's file when only that one
        /// exists, then picks the reader by extension. A ".rtf" file loads as rich text, anything
        /// else as plain text, and no file gives an empty editor. With Markdown selected, no
        /// Jotpad.md and an existing Jotpad.rtf, the rich text file is loaded and the next save
        /// writes Jotpad.md as plain text.
        /// </summary>
        private void LoadNote()
        {
            _loadedPath = GetJotpadPath();
            string candidatePath = _loadedPath;
            if (!File.Exists(candidatePath))
            {
                string alternatePath = GetAlternateJotpadPath();
                if (File.Exists(alternatePath))
                {
                    candidatePath = alternatePath;
                }
            }

            try
            {
                _isLoading = true;
                if (File.Exists(candidatePath) && candidatePath.EndsWith(".rtf", StringComparison.OrdinalIgnoreCase))
                {
                    _editor.LoadFile(candidatePath, RichTextBoxStreamType.RichText);
                }
                else
                {
                    _editor.Text = File.Exists(candidatePath) ? File.ReadAllText(candidatePath) : string.Empty;
                }
                _isDirty = false;
                UpdateStatus("All changes saved");
            }
            catch (Exception error)
            {
                // Clearing the flag on failure means SaveNote will not overwrite an existing note
                // file until the user actually edits.
                _isDirty = false;
                UpdateStatus("Could not load note");
                MessageBox.Show(this, "Jotpad could not load its note.\r\n\r\n" + error.Message, "Jotpad", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
            finally
            {
                // Cleared in finally so a failed load does not leave later edits ignored.
                _isLoading = false;
            }
        }

        private void Editor_TextChanged(object sender, EventArgs e)
        {
            if (_isLoading)
            {
                return;
            }

            _isDirty = true;
            UpdateStatus("Saving...");
            // Stop followed by Start restarts the countdown. With a 3 second delay, the save
            // happens 3 seconds after the last change, not after the first.
            _autoSaveTimer.Stop();
            _autoSaveTimer.Start();
        }

        private void AutoSaveTimer_Tick(object sender, EventArgs e)
        {
            // Stopped before saving so one pause in typing produces one save. The next edit starts
            // it again.
            _autoSaveTimer.Stop();
            SaveNote();
        }

        private void SaveButton_Click(object sender, EventArgs e)
        {
            SaveNote();
        }

        private void SettingsButton_Click(object sender, EventArgs e)
        {
            // The settings window is opened with ApplySettings handed over as a callback for
            // re-reading the stored values.
            SettingsFormManager.ShowJotpadSettings(this, delegate { ApplySettings(); });
        }

        private void AlwaysOnTopToggle_CheckedChanged(object sender, EventArgs e)
        {
            if (_isApplyingSettings)
            {
                return;
            }

            // A change made with the toggle takes effect at once and is persisted immediately,
            // apart from the settings dialog.
            TopMost = _alwaysOnTopToggle.Checked;
            Settings.Default.JotpadAlwaysOnTop = _alwaysOnTopToggle.Checked;
            Settings.Default.Save();
            UpdateAlwaysOnTopAppearance();
        }

        private void UpdateAlwaysOnTopAppearance()
        {
            // The same fixed color is applied in both states, and Invalidate makes the toggle
            // repaint.
            _alwaysOnTopToggle.BackColor = Color.FromArgb(109, 40, 217);
            _alwaysOnTopToggle.Invalidate();
        }

        /// <summary>
        /// Writes only when the note is dirty or its target file is missing, so a clean note with
        /// no file on disk is still written, even when empty. The target comes from the current
        /// format, so after a format change the next save creates the other file.
        /// </summary>
        private void SaveNote()
        {
            if (!_isDirty && File.Exists(GetJotpadPath()))
            {
                UpdateStatus("All changes saved");
                return;
            }

            string path = GetJotpadPath();
            string directory = Path.GetDirectoryName(path);
            // Writing to a sibling ".tmp" first means the existing note is swapped out only after
            // the new content has been written completely.
            string tempPath = path + ".tmp";

            try
            {
                Directory.CreateDirectory(directory);
                if (UsesRichTextFormat())
                {
                    _editor.SaveFile(tempPath, RichTextBoxStreamType.RichText);
                }
                else
                {
                    // UTF8Encoding(false) writes UTF-8 without a byte order mark.
                    File.WriteAllText(tempPath, _editor.Text, new UTF8Encoding(false));
                }
                if (File.Exists(path))
                {
                    try
                    {
                        // File.Replace swaps the temp file over the existing note in one call.
                        // Where that is not supported, the old file is deleted and the temp file
                        // moved into its place.
                        File.Replace(tempPath, path, null);
                    }
                    catch (PlatformNotSupportedException)
                    {
                        File.Delete(path);
                        File.Move(tempPath, path);
                    }
                }
                else
                {
                    File.Move(tempPath, path);
                }

                _loadedPath = path;
                _isDirty = false;
                // Success leaves the note clean and shows the local short time of the save.
                UpdateStatus("Saved " + DateTime.Now.ToShortTimeString());
            }
            catch (Exception error)
            {
                UpdateStatus("Save failed");
                MessageBox.Show(this, "Jotpad could not save your note.\r\n\r\n" + error.Message, "Jotpad", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
            finally
            {
                // Any temp file left by a failed write is removed, and an IOException while
                // deleting it is swallowed.
                if (File.Exists(tempPath))
                {
                    try { File.Delete(tempPath); } catch (IOException) { }
                }
            }
        }

        private void UpdateStatus(string text)
        {
            _statusLabel.Text = text;
        }

        /// <summary>
        /// Both paths share one folder. The current format picks the extension: "Jotpad.rtf" for
        /// rich text and "Jotpad.md" for Markdown.
        /// </summary>
        private static string GetJotpadPath()
        {
            string directory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Toolbox", "Jotpad");
            string filename = UsesRichTextFormat() ? "Jotpad.rtf" : "Jotpad.md";
            return Path.Combine(directory, filename);
        }

        /// <summary>
        /// Returns the file name of the format not in use, which LoadNote falls back to.
        /// </summary>
        private static string GetAlternateJotpadPath()
        {
            string directory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Toolbox", "Jotpad");
            string filename = UsesRichTextFormat() ? "Jotpad.md" : "Jotpad.rtf";
            return Path.Combine(directory, filename);
        }

        /// <summary>
        /// Any stored value other than "Markdown", in any letter case and including null or empty,
        /// counts as rich text.
        /// </summary>
        private static bool UsesRichTextFormat()
        {
            return !string.Equals(Settings.Default.JotpadFormat, "Markdown", StringComparison.OrdinalIgnoreCase);
        }

        private static int GetAutoSaveInterval()
        {
            // Stored seconds are held to 1 to 10 and converted to milliseconds, so 0 gives 1000
            // and 25 gives 10000.
            return Clamp(Settings.Default.JotpadAutoSaveDelaySeconds, 1, 10) * 1000;
        }

        private static int Clamp(int value, int minimum, int maximum)
        {
            // For example, Clamp(40, 9, 32) returns 32 and Clamp(5, 9, 32) returns 9.
            return Math.Min(maximum, Math.Max(minimum, value));
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            // An ordinary close saves, cancels and hides the form, so the same instance and its
            // editor content stay available to be shown again.
            if (!_allowClose)
            {
                SaveNote();
                e.Cancel = true;
                Hide();
                return;
            }

            // The exit path saves one last time before the timer is stopped and disposed, so no
            // pending tick can run afterwards.
            SaveNote();

            _autoSaveTimer.Stop();
            _autoSaveTimer.Dispose();
            base.OnFormClosing(e);
        }
    }
}
