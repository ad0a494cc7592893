using System;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Toolbox
{
    /// <summary>
    /// The tray icon and its menu, alive for the whole run. Jotpad is one window that hides
    /// between showings; the other tools open from here.
    /// </summary>
    internal sealed class ToolboxApplicationContext : ApplicationContext
    {
        private readonly NotifyIcon _notifyIcon;
        private readonly ContextMenuStrip _menu;
        private JotpadForm _jotpadForm;

        internal ToolboxApplicationContext()
        {
            _menu = new ContextMenuStrip();
            BuildMenu();
            _notifyIcon = new NotifyIcon
            {
                Icon = ToolboxIcons.CreateToolboxIcon(),
                Text = "Toolbox",
                ContextMenuStrip = _menu,
                Visible = true
            };

            BackuperService.StartScheduler();
            _notifyIcon.BalloonTipClicked += delegate { ShowAbout(); };
            if (UpdateService.IsAutomaticUpdateCheckDue(Properties.Settings.Default.LastUpdateCheckUtc))
            {
                CheckForUpdateInBackground();
            }
        }

        private void BuildMenu()
        {
            _menu.Items.Clear();
            _menu.Items.Add("Jotpad", ToolboxIcons.CreateJotpadGlyph(), delegate { ShowJotpad(); });
            _menu.Items.Add(new ToolStripSeparator());
            _menu.Items.Add("Password generator", null, delegate { new GeneratorForm(GeneratorForm.GeneratorMode.Password).Show(); });
            _menu.Items.Add("Passphrase generator", null, delegate { new GeneratorForm(GeneratorForm.GeneratorMode.Passphrase).Show(); });
            _menu.Items.Add("Username generator", null, delegate { new GeneratorForm(GeneratorForm.GeneratorMode.Username).Show(); });
            _menu.Items.Add(new ToolStripSeparator());
            ToolStripMenuItem encrypter = new ToolStripMenuItem("Encrypter");
            encrypter.DropDownItems.Add("Encrypt a file...", null, delegate { ChooseFile("Choose a file to encrypt", AgeService.EncryptFileWithPrompt); });
            encrypter.DropDownItems.Add("Decrypt a file...", null, delegate { ChooseFile("Choose a file to decrypt", AgeService.DecryptFileWithPrompt); });
            encrypter.DropDownItems.Add("Settings...", null, delegate { SettingsFormManager.ShowEncrypterSettings(null, ApplyShellIntegration); });
            _menu.Items.Add(encrypter);
            _menu.Items.Add(new ToolStripSeparator());
            _menu.Items.Add("About Toolbox...", null, delegate { ShowAbout(); });
            _menu.Items.Add("Exit", null, delegate { Exit(); });
        }

        private void ShowJotpad()
        {
            if (_jotpadForm == null)
            {
                _jotpadForm = new JotpadForm();
            }

            _jotpadForm.Show();
            _jotpadForm.Activate();
        }

        private static void ChooseFile(string title, Action<IWin32Window, string> run)
        {
            using (OpenFileDialog dialog = new OpenFileDialog { Title = title })
            {
                if (dialog.ShowDialog() == DialogResult.OK)
                {
                    run(null, dialog.FileName);
                }
            }
        }

        private static void ApplyShellIntegration()
        {
            string error;
            if (!ShellIntegration.Apply(Properties.Settings.Default.ShellIntegrationEnabled, out error))
            {
                MessageBox.Show(error, "Encrypter Settings", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        private void ShowAbout()
        {
            using (AboutForm form = new AboutForm(InstallUpdateAsync))
            {
                if (form.ShowDialog() == DialogResult.OK)
                {
                    Exit();
                }
            }
        }

        /// <summary>
        /// The weekly check only points the way: the balloon opens About, whose own check finds
        /// the update. A failed check stays silent and is not stored, so the next start retries.
        /// </summary>
        private async void CheckForUpdateInBackground()
        {
            try
            {
                UpdateInfo update = await UpdateService.CheckForUpdateAsync(CancellationToken.None);
                Properties.Settings.Default.LastUpdateCheckUtc = DateTime.UtcNow;
                Properties.Settings.Default.Save();
                if (update.IsNewer)
                {
                    _notifyIcon.ShowBalloonTip(10000, "Toolbox update", "Version " + update.LatestVersionText + " is available. Click here to open About.", ToolTipIcon.Info);
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// The updater waits for this process to end, runs the installer and starts Toolbox again.
        /// </summary>
        private async Task InstallUpdateAsync(UpdateInfo update, CancellationToken token)
        {
            UpdatePackage package = await UpdateService.DownloadInstallerAsync(update, token);
            UpdateService.StartUpdater(package, Process.GetCurrentProcess().Id, Application.ExecutablePath);
            // Under Mono, ExitThread inside About's modal loop leaves Toolbox running, so About
            // closes with OK and ShowAbout exits once its loop has ended.
            Application.OpenForms.OfType<AboutForm>().First().DialogResult = DialogResult.OK;
        }

        private void Exit()
        {
            if (_jotpadForm != null)
            {
                _jotpadForm.CloseForApplicationExit();
            }

            BackuperService.StopScheduler();
            _notifyIcon.Visible = false;
            _notifyIcon.Dispose();
            ExitThread();
        }
    }
}
