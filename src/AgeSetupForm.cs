/*
 * Shows a fixed-size dialog that offers three ways to get a usable age executable: install it with
 * winget, open the release page in a browser, or pick the file in settings. The constructor checks
 * once whether winget is available and uses that to word the instructions and the main button. The
 * install button checks again before it acts. The dialog closes with OK only after a successful
 * install or a request for settings. OpenSettingsRequested then tells the caller whether to show
 * the settings form next. OpenDownloadPage is static and is also used by the settings form.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace Toolbox
{
    internal sealed class AgeSetupForm : Form
    {
        /// <summary>
        /// Opened by OpenDownloadPage through ShellLauncher.
        /// </summary>
        private const string AgeReleasesUrl = "https://github.com/FiloSottile/age/releases/latest";

        /// <summary>
        /// True after OK when the caller should go on to Encrypter Settings. It stays false on
        /// cancel, and also after an install when an age executable is already found.
        /// </summary>
        internal bool OpenSettingsRequested { get; private set; }

        public AgeSetupForm()
        {
            Text = "AGE Setup";
            StartPosition = FormStartPosition.CenterScreen;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            ShowInTaskbar = false;
            ClientSize = new Size(640, 340);
            BackColor = Color.White;
            Font = new Font("Segoe UI", 9F);

            Panel hero = new Panel { Dock = DockStyle.Top, Height = 76, BackColor = Color.FromArgb(245, 158, 11) };
            hero.Controls.Add(new Label
            {
                AutoSize = true,
                Location = new Point(24, 13),
                ForeColor = Color.White,
                Font = new Font("Segoe UI Semibold", 16F),
                Text = "One quick setup for Encrypter"
            });
            hero.Controls.Add(new Label
            {
                AutoSize = true,
                Location = new Point(26, 44),
                ForeColor = Color.FromArgb(255, 251, 235),
                Text = "Toolbox needs AGE once to encrypt and decrypt your files."
            });
            Controls.Add(hero);

            // Evaluated only once. The instruction text and button caption are not refreshed if
            // winget's presence changes while the dialog is open.
            bool wingetAvailable = AgeInstaller.IsWingetAvailable();
            Controls.Add(new Label
            {
                AutoSize = false,
                Location = new Point(26, 96),
                Size = new Size(588, 44),
                Text = wingetAvailable
                    ? "Click Install AGE and Toolbox will use Windows Package Manager to install the official AGE application. Toolbox will then detect it automatically."
                    : "Click Download AGE to open the official download page, then choose age.exe in the next step.",
                ForeColor = Color.FromArgb(30, 41, 59)
            });

            Controls.Add(new Label
            {
                AutoSize = false,
                Location = new Point(26, 151),
                Size = new Size(588, 34),
                Text = "Already have AGE? Choose age.exe below and Toolbox will remember it.",
                ForeColor = Color.FromArgb(71, 85, 105)
            });

            LinkLabel releaseLink = new LinkLabel
            {
                AutoSize = true,
                Location = new Point(26, 194),
                Text = "Need to download it manually? Open official AGE releases",
                LinkColor = Color.FromArgb(2, 132, 199),
                ActiveLinkColor = Color.FromArgb(3, 105, 161),
                VisitedLinkColor = Color.FromArgb(2, 132, 199)
            };
            releaseLink.LinkClicked += ReleaseLink_LinkClicked;
            Controls.Add(releaseLink);

            // Only this button carries a fixed DialogResult. The other two buttons set
            // DialogResult in their handlers, and only on the paths that should close the dialog.
            Button cancelButton = new Button
            {
                Text = "Cancel",
                DialogResult = DialogResult.Cancel,
                Location = new Point(332, 285),
                Size = new Size(82, 28),
                FlatStyle = FlatStyle.System
            };
            Button settingsButton = new Button
            {
                Text = "Choose age.exe",
                Location = new Point(424, 285),
                Size = new Size(102, 28),
                FlatStyle = FlatStyle.System
            };
            settingsButton.Click += SettingsButton_Click;
            Button installButton = new Button
            {
                Text = wingetAvailable ? "Install AGE" : "Download AGE",
                Location = new Point(536, 285),
                Size = new Size(94, 28),
                FlatStyle = FlatStyle.System
            };
            installButton.Click += InstallButton_Click;
            Controls.Add(cancelButton);
            Controls.Add(settingsButton);
            Controls.Add(installButton);
            // Escape maps to Cancel. No AcceptButton is set, so pressing Enter does not start an
            // install.
            CancelButton = cancelButton;
        }

        /// <summary>
        /// Errors from launching the page are shown in a message box with no owner window instead
        /// of being thrown. This lets any form call the method without an instance.
        /// </summary>
        internal static void OpenDownloadPage()
        {
            try
            {
                ShellLauncher.Open(AgeReleasesUrl);
            }
            catch (Exception ex)
            {
                MessageBox.Show("The AGE release page could not be opened.\r\n\r\n" + ex.Message, "AGE Setup", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
        }

        private void ReleaseLink_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
        {
            OpenDownloadPage();
        }

        private void InstallButton_Click(object sender, EventArgs e)
        {
            // Checked again at click time. When winget is absent, this button opens the browser
            // and leaves the dialog open.
            if (!AgeInstaller.IsWingetAvailable())
            {
                OpenDownloadPage();
                return;
            }

            // When the install fails, InstallWithWinget has already shown a message. DialogResult
            // stays unset, so the user can try another route.
            if (AgeInstaller.InstallWithWinget(this))
            {
                // After a successful install, settings are requested only if FindAgeExecutable
                // still cannot locate age.
                OpenSettingsRequested = string.IsNullOrWhiteSpace(AgeService.FindAgeExecutable());
                DialogResult = DialogResult.OK;
            }
        }

        private void SettingsButton_Click(object sender, EventArgs e)
        {
            // This route always asks for settings, whether or not age can already be found.
            OpenSettingsRequested = true;
            DialogResult = DialogResult.OK;
        }
    }
}
