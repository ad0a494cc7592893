/*
 * Shows a modal dialog that loads the Backuper settings into input controls and writes them back
 * when Save is clicked. The constructor reads each setting once. It clamps stored numbers into the
 * range of their controls and decodes stored secrets through BackuperSecretStore.Unprotect for
 * editing. Save_Click checks the notification channels, copies every field back, encodes secrets
 * with Protect, and saves. Only then does it apply the scheduler choice through
 * BackuperTaskSchedulerService; if that fails, it restores only the scheduler flag. The static
 * helpers give the header, text boxes and labels a shared look.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace Toolbox
{
    internal sealed class BackuperSettingsForm : Form
    {
        /// <summary>
        /// Each input is built once in the constructor from the current settings and read back only
        /// in Save_Click.
        /// </summary>
        private readonly NumericUpDown _priorityInput;
        private readonly CheckBox _taskSchedulerInput;
        private readonly CheckBox _notificationsInput;
        private readonly TextBox _smtpServerInput;
        private readonly NumericUpDown _smtpPortInput;
        private readonly TextBox _smtpFromInput;
        private readonly TextBox _smtpToInput;
        private readonly TextBox _smtpUserInput;
        private readonly TextBox _smtpPasswordInput;
        private readonly TextBox _slackInput;
        private readonly TextBox _webhookInput;

        internal BackuperSettingsForm()
        {
            Text = "Backuper Settings";
            Icon = ToolboxIcons.CreateBackuperIcon();
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            ShowInTaskbar = false;
            ClientSize = new Size(720, 610);
            BackColor = Color.White;
            Font = new Font("Segoe UI", 9F);

            Controls.Add(CreateHeader("Backuper settings", "These notification settings are shared with future Toolbox tools."));
            Controls.Add(CreateLabel("Backup processing priority", new Point(28, 98), true));
            // Minimum and Maximum are set before Value because object initializers assign in
            // order. The clamp keeps NumericUpDown from throwing on a stored value out of range;
            // for example, a stored 0 shows as 1 and 250 shows as 100.
            _priorityInput = new NumericUpDown
            {
                Location = new Point(28, 122),
                Size = new Size(100, 26),
                Minimum = 1,
                Maximum = 100,
                Value = Math.Max(1, Math.Min(100, Properties.Settings.Default.BackuperUserPriority))
            };
            Controls.Add(_priorityInput);
            // Wrapped before the scheduler box at x=410, which one long line would cover.
            Label priorityHint = CreateLabel("Higher values favor backups; lower values yield more often to user activity.", new Point(142, 120), Color.FromArgb(100, 116, 139));
            // With AutoSize off, the fixed 262-pixel width makes the text wrap. The label ends at
            // x=142+262=404, just left of the scheduler box.
            priorityHint.AutoSize = false;
            priorityHint.Size = new Size(262, 40);
            Controls.Add(priorityHint);
            _taskSchedulerInput = new CheckBox
            {
                AutoSize = true,
                Location = new Point(410, 122),
                Text = "Run scheduled backups when Toolbox is closed",
                Checked = Properties.Settings.Default.BackuperTaskSchedulerEnabled,
                ForeColor = Color.FromArgb(30, 41, 59)
            };
            Controls.Add(_taskSchedulerInput);
            Controls.Add(CreateLabel("Windows checks for due backups every minute.", new Point(410, 147), Color.FromArgb(100, 116, 139)));

            _notificationsInput = new CheckBox
            {
                AutoSize = true,
                Location = new Point(28, 170),
                Text = "Enable backup notifications",
                Checked = Properties.Settings.Default.BackuperNotificationsEnabled,
                ForeColor = Color.FromArgb(30, 41, 59)
            };
            Controls.Add(_notificationsInput);
            Controls.Add(CreateLabel("A notification is sent after a backup completes or fails. Configure one or more channels below.", new Point(28, 198), Color.FromArgb(100, 116, 139)));

            Controls.Add(CreateLabel("SMTP", new Point(28, 236), true));
            _smtpServerInput = CreateTextBox(Properties.Settings.Default.BackuperSmtpServer, new Point(28, 260), new Size(270, 26));
            // Same clamping as the priority box: a stored port of 0 shows as 1, and anything above
            // 65535 shows as 65535.
            _smtpPortInput = new NumericUpDown
            {
                Location = new Point(310, 260),
                Size = new Size(80, 26),
                Minimum = 1,
                Maximum = 65535,
                Value = Math.Max(1, Math.Min(65535, Properties.Settings.Default.BackuperSmtpPort))
            };
            _smtpFromInput = CreateTextBox(Properties.Settings.Default.BackuperSmtpFrom, new Point(402, 260), new Size(136, 26));
            _smtpToInput = CreateTextBox(Properties.Settings.Default.BackuperSmtpTo, new Point(550, 260), new Size(142, 26));
            Controls.Add(_smtpServerInput); Controls.Add(_smtpPortInput); Controls.Add(_smtpFromInput); Controls.Add(_smtpToInput);
            Controls.Add(CreateLabel("Server", new Point(28, 289), Color.FromArgb(100, 116, 139)));
            Controls.Add(CreateLabel("Port", new Point(310, 289), Color.FromArgb(100, 116, 139)));
            Controls.Add(CreateLabel("From", new Point(402, 289), Color.FromArgb(100, 116, 139)));
            Controls.Add(CreateLabel("To", new Point(550, 289), Color.FromArgb(100, 116, 139)));

            _smtpUserInput = CreateTextBox(Properties.Settings.Default.BackuperSmtpUser, new Point(28, 326), new Size(270, 26));
            // The password, Slack URL and webhook URL are stored encoded and decoded here for
            // editing. Only the password box masks its text.
            _smtpPasswordInput = CreateTextBox(BackuperSecretStore.Unprotect(Properties.Settings.Default.BackuperSmtpPassword), new Point(310, 326), new Size(270, 26));
            _smtpPasswordInput.UseSystemPasswordChar = true;
            Controls.Add(_smtpUserInput); Controls.Add(_smtpPasswordInput);
            Controls.Add(CreateLabel("Username (optional)", new Point(28, 355), Color.FromArgb(100, 116, 139)));
            Controls.Add(CreateLabel("Password (optional)", new Point(310, 355), Color.FromArgb(100, 116, 139)));

            Controls.Add(CreateLabel("Slack incoming webhook", new Point(28, 392), true));
            _slackInput = CreateTextBox(BackuperSecretStore.Unprotect(Properties.Settings.Default.BackuperSlackWebhook), new Point(28, 416), new Size(664, 26));
            Controls.Add(_slackInput);

            Controls.Add(CreateLabel("Generic webhook (POST JSON)", new Point(28, 456), true));
            _webhookInput = CreateTextBox(BackuperSecretStore.Unprotect(Properties.Settings.Default.BackuperWebhookUrl), new Point(28, 480), new Size(664, 26));
            Controls.Add(_webhookInput);
            Controls.Add(CreateLabel("Webhook payload: { backupName, status, files, sizeBytes, message }.", new Point(28, 509), Color.FromArgb(100, 116, 139)));

            // Cancel closes the dialog through its DialogResult alone. Save has no DialogResult,
            // so the dialog closes only when Save_Click succeeds and sets one.
            Button cancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel, Location = new Point(508, 560), Size = new Size(84, 30), FlatStyle = FlatStyle.System };
            Button save = new Button { Text = "Save", Location = new Point(600, 560), Size = new Size(92, 30), FlatStyle = FlatStyle.System };
            save.Click += Save_Click;
            Controls.Add(cancel);
            Controls.Add(save);
            // Enter runs Save_Click and Escape triggers Cancel.
            AcceptButton = save;
            CancelButton = cancel;
        }

        /// <summary>
        /// Validates, copies every control into the settings, saves, then applies the scheduler
        /// state. The dialog stays open on any failure so the user can correct it.
        /// </summary>
        private void Save_Click(object sender, EventArgs e)
        {
            // A channel counts as set when its text is not whitespace; for SMTP only the server
            // box is tested. With notifications off, all channels may be empty. The check runs
            // before any setting is changed.
            if (_notificationsInput.Checked && string.IsNullOrWhiteSpace(_smtpServerInput.Text) &&
                string.IsNullOrWhiteSpace(_slackInput.Text) && string.IsNullOrWhiteSpace(_webhookInput.Text))
            {
                MessageBox.Show(this, "Enable at least one notification channel, or turn notifications off.", "Backuper Settings", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            Properties.Settings.Default.BackuperUserPriority = (int)_priorityInput.Value;
            // Captured before it is overwritten so that a failed Apply can put it back.
            bool previousTaskScheduler = Properties.Settings.Default.BackuperTaskSchedulerEnabled;
            Properties.Settings.Default.BackuperTaskSchedulerEnabled = _taskSchedulerInput.Checked;
            Properties.Settings.Default.BackuperNotificationsEnabled = _notificationsInput.Checked;
            // Text fields are trimmed, but the password is not, so spaces at its ends are kept.
            Properties.Settings.Default.BackuperSmtpServer = _smtpServerInput.Text.Trim();
            Properties.Settings.Default.BackuperSmtpPort = (int)_smtpPortInput.Value;
            Properties.Settings.Default.BackuperSmtpFrom = _smtpFromInput.Text.Trim();
            Properties.Settings.Default.BackuperSmtpTo = _smtpToInput.Text.Trim();
            Properties.Settings.Default.BackuperSmtpUser = _smtpUserInput.Text.Trim();
            Properties.Settings.Default.BackuperSmtpPassword = BackuperSecretStore.Protect(_smtpPasswordInput.Text);
            // Secrets are trimmed first and then encoded with Protect, the inverse of the
            // Unprotect used when loading.
            Properties.Settings.Default.BackuperSlackWebhook = BackuperSecretStore.Protect(_slackInput.Text.Trim());
            Properties.Settings.Default.BackuperWebhookUrl = BackuperSecretStore.Protect(_webhookInput.Text.Trim());
            try
            {
                // Settings are saved before the scheduler is applied. If Apply fails, only the
                // scheduler flag and its box are rolled back and saved again. The other changes
                // stay saved and the dialog stays open.
                Properties.Settings.Default.Save();
                string error;
                // Apply receives the new checkbox state; the settings already hold it and are
                // saved at this point.
                if (!BackuperTaskSchedulerService.Apply(_taskSchedulerInput.Checked, out error))
                {
                    // Both the setting and the checkbox go back to the old value so the form
                    // matches what is saved again below.
                    Properties.Settings.Default.BackuperTaskSchedulerEnabled = previousTaskScheduler;
                    _taskSchedulerInput.Checked = previousTaskScheduler;
                    Properties.Settings.Default.Save();
                    MessageBox.Show(this, error, "Backuper Settings", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }
                // Setting DialogResult tells the caller the save succeeded; the explicit Close
                // then ends the dialog.
                DialogResult = DialogResult.OK;
                Close();
            }
            catch (Exception ex)
            {
                // Reached if Save or Apply throws. The properties assigned above keep their new
                // values in memory, and the dialog stays open.
                MessageBox.Show(this, "Backuper settings could not be saved.\r\n\r\n" + ex.Message, "Backuper Settings", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        /// <summary>
        /// The header docks to the top at 76 pixels high; the first form label at y=98 sits just
        /// below it.
        /// </summary>
        private static Panel CreateHeader(string title, string subtitle)
        {
            return new Panel
            {
                Dock = DockStyle.Top,
                Height = 76,
                BackColor = Color.FromArgb(15, 76, 129),
                Controls =
                {
                    new Label { AutoSize = true, Location = new Point(24, 12), Text = title, ForeColor = Color.White, Font = new Font("Segoe UI Semibold", 16F) },
                    new Label { AutoSize = true, Location = new Point(26, 44), Text = subtitle, ForeColor = Color.FromArgb(186, 230, 253) }
                }
            };
        }

        private static TextBox CreateTextBox(string text, Point location, Size size)
        {
            // A null setting becomes an empty box rather than a null Text.
            return new TextBox { Text = text ?? string.Empty, Location = location, Size = size, BorderStyle = BorderStyle.FixedSingle };
        }

        /// <summary>
        /// Section and field labels: semibold when bold is true, otherwise regular, both in the
        /// dark slate color.
        /// </summary>
        private static Label CreateLabel(string text, Point location, bool bold)
        {
            return new Label
            {
                AutoSize = true,
                Location = location,
                Text = text,
                ForeColor = Color.FromArgb(30, 41, 59),
                Font = bold ? new Font("Segoe UI Semibold", 9F) : new Font("Segoe UI", 9F)
            };
        }

        /// <summary>
        /// Hint labels: the caller chooses the color, and the font comes from the form.
        /// </summary>
        private static Label CreateLabel(string text, Point location, Color color)
        {
            return new Label { AutoSize = true, Location = location, Text = text, ForeColor = color };
        }
    }

}
