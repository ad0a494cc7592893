/*
 * Edits the age executable path, the recipient public keys, the identity file path and the
 * Explorer menu option, and stores them in the application settings. The constructor fills each
 * control from saved settings. If the saved age path is blank or points to a missing file, it
 * falls back to an automatic search. Save and Cancel close the dialog only through their
 * DialogResult. Nothing is written until SaveSettings is called. The form only records the
 * checkbox as a setting and makes no registry changes itself.
 */
using System.Drawing;
using System.IO;
using System.Windows.Forms;

namespace Toolbox
{
    internal sealed class EncrypterSettingsForm : Form
    {
        private readonly TextBox _agePathInput;
        private readonly TextBox _recipientInput;
        private readonly TextBox _identityInput;
        private readonly CheckBox _shellIntegrationInput;
        public EncrypterSettingsForm()
        {
            Text = "Encrypter Settings";
            StartPosition = FormStartPosition.CenterScreen;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            ShowInTaskbar = false;
            TopMost = true;
            ClientSize = new Size(640, 455);
            BackColor = Color.White;
            Font = new Font("Segoe UI", 9F);

            Panel hero = new Panel { Dock = DockStyle.Top, Height = 76, BackColor = Color.FromArgb(245, 158, 11) };
            hero.Controls.Add(new Label { AutoSize = true, Location = new Point(24, 13), ForeColor = Color.White, Font = new Font("Segoe UI Semibold", 16F), Text = "Encrypter settings" });
            hero.Controls.Add(new Label { AutoSize = true, Location = new Point(26, 44), ForeColor = Color.FromArgb(255, 251, 235), Text = "AGE keeps encryption simple, modern, and key-based." });
            Controls.Add(hero);

            Controls.Add(CreateLabel("AGE executable", new Point(26, 99)));
            // Null settings are treated as empty so the File.Exists check below receives a string.
            string configuredAgePath = Properties.Settings.Default.AgeExecutablePath ?? string.Empty;
            // A saved path whose file no longer exists is replaced by FindAgeExecutable's result,
            // which may be empty. If the user then saves, that value overwrites the old setting.
            _agePathInput = new TextBox { Location = new Point(26, 120), Width = 490, Text = !string.IsNullOrWhiteSpace(configuredAgePath) && File.Exists(configuredAgePath) ? configuredAgePath : AgeService.FindAgeExecutable() };
            Controls.Add(_agePathInput);
            Button browseAge = CreateButton("Browse...", new Point(526, 119), new Size(88, 26));
            browseAge.Click += BrowseAgeButton_Click;
            Controls.Add(browseAge);
            LinkLabel ageDownloadLink = new LinkLabel
            {
                AutoSize = true,
                Location = new Point(26, 148),
                Text = "Download AGE from official releases",
                LinkColor = Color.FromArgb(2, 132, 199),
                ActiveLinkColor = Color.FromArgb(3, 105, 161),
                VisitedLinkColor = Color.FromArgb(2, 132, 199)
            };
            ageDownloadLink.LinkClicked += AgeDownloadLink_LinkClicked;
            Controls.Add(ageDownloadLink);
            // Placed at the same vertical position as the download link so it reads as a
            // continuation of that line.
            Controls.Add(CreateLabel("or leave blank to search beside Toolbox and on PATH.", new Point(224, 148), Color.FromArgb(100, 116, 139)));

            Controls.Add(CreateLabel("AGE recipient public key(s)", new Point(26, 179)));
            // AcceptsReturn makes Enter insert a new line here instead of pressing the Save button
            // set as AcceptButton. Each line holds one recipient.
            _recipientInput = new TextBox
            {
                Location = new Point(26, 200),
                Size = new Size(588, 64),
                Multiline = true,
                AcceptsReturn = true,
                ScrollBars = ScrollBars.Vertical,
                Text = Properties.Settings.Default.AgeRecipient ?? string.Empty
            };
            Controls.Add(_recipientInput);
            Controls.Add(CreateLabel("One recipient per line. Public keys usually start with age1...; SSH public keys are also supported.", new Point(26, 270), Color.FromArgb(100, 116, 139)));

            Controls.Add(CreateLabel("AGE identity file for decryption", new Point(26, 301)));
            _identityInput = new TextBox { Location = new Point(26, 322), Width = 490, Text = Properties.Settings.Default.AgeIdentityFilePath ?? string.Empty };
            Controls.Add(_identityInput);
            Button browseIdentity = CreateButton("Browse...", new Point(526, 321), new Size(88, 26));
            browseIdentity.Click += BrowseIdentityButton_Click;
            Controls.Add(browseIdentity);
            Controls.Add(CreateLabel("The identity file contains the private key and should be kept secure.", new Point(26, 349), Color.FromArgb(100, 116, 139)));

            // The checkbox starts from the saved ShellIntegrationEnabled value and only changes
            // that setting when SaveSettings runs.
            _shellIntegrationInput = new CheckBox
            {
                AutoSize = true,
                Location = new Point(26, 380),
                Text = "Add Encrypt / Decrypt to Windows Explorer's right-click menu",
                Checked = Properties.Settings.Default.ShellIntegrationEnabled,
                ForeColor = Color.FromArgb(30, 41, 59)
            };
            Controls.Add(_shellIntegrationInput);

            Button cancel = CreateButton("Cancel", new Point(436, 417), new Size(82, 28));
            cancel.DialogResult = DialogResult.Cancel;
            Button save = CreateButton("Save", new Point(526, 417), new Size(88, 28));
            // Clicking Save only closes the dialog with OK. The values are persisted only when the
            // caller then invokes SaveSettings.
            save.DialogResult = DialogResult.OK;
            Controls.Add(cancel);
            Controls.Add(save);
            // Enter presses Save (except inside the recipient box) and Escape presses Cancel.
            AcceptButton = save;
            CancelButton = cancel;
        }

        /// <summary>
        /// Each text value is trimmed before it is stored, so an age path of only whitespace is
        /// saved as empty. Trimming the recipient text removes only leading and trailing whitespace
        /// and keeps the line breaks between keys. Save() then writes all four values to the
        /// settings store at once.
        /// </summary>
        public void SaveSettings()
        {
            Properties.Settings.Default.AgeExecutablePath = _agePathInput.Text.Trim();
            Properties.Settings.Default.AgeRecipient = _recipientInput.Text.Trim();
            Properties.Settings.Default.AgeIdentityFilePath = _identityInput.Text.Trim();
            Properties.Settings.Default.ShellIntegrationEnabled = _shellIntegrationInput.Checked;
            Properties.Settings.Default.Save();
        }

        private void BrowseAgeButton_Click(object sender, System.EventArgs e)
        {
            using (OpenFileDialog dialog = new OpenFileDialog())
            {
                dialog.Title = "Select age.exe";
                // The first filter entry shows only files named exactly age.exe. The later entries
                // widen the view to any executable or any file.
                dialog.Filter = "age.exe|age.exe|Executable files (*.exe)|*.exe|All files (*.*)|*.*";
                dialog.CheckFileExists = true;
                if (dialog.ShowDialog(this) == DialogResult.OK)
                {
                    _agePathInput.Text = dialog.FileName;
                }
            }
        }

        private void BrowseIdentityButton_Click(object sender, System.EventArgs e)
        {
            using (OpenFileDialog dialog = new OpenFileDialog())
            {
                dialog.Title = "Select AGE identity file";
                dialog.Filter = "Identity files (*.*)|*.*";
                // CheckFileExists only covers files picked in the dialog. Text typed straight into
                // the box is not checked.
                dialog.CheckFileExists = true;
                if (dialog.ShowDialog(this) == DialogResult.OK)
                {
                    _identityInput.Text = dialog.FileName;
                }
            }
        }

        private void AgeDownloadLink_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
        {
            // Uses the same launch and error handling as the setup dialog.
            AgeSetupForm.OpenDownloadPage();
        }

        /// <summary>
        /// Color is a struct and cannot be a compile-time default, so a nullable parameter stands
        /// in, and null selects the dark default text color.
        /// </summary>
        private static Label CreateLabel(string text, Point location, Color? color = null)
        {
            return new Label { AutoSize = true, Location = location, Text = text, ForeColor = color ?? Color.FromArgb(30, 41, 59) };
        }

        /// <summary>
        /// Every button on this form gets the system flat style. Callers attach click handlers and
        /// set DialogResult afterwards.
        /// </summary>
        private static Button CreateButton(string text, Point location, Size size)
        {
            return new Button { Text = text, Location = location, Size = size, FlatStyle = FlatStyle.System };
        }

    }
}
