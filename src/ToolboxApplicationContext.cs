using System;
using System.Diagnostics;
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
        private CleanerForm _cleanerForm;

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
            _menu.Items.Add("Cleaner", null, delegate { ShowCleaner(); });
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

        /// <summary>
        /// One Cleaner window at a time: the menu brings the open one forward.
        /// </summary>
        private void ShowCleaner()
        {
            if (_cleanerForm == null)
            {
                _cleanerForm = new CleanerForm();
                _cleanerForm.FormClosed += delegate { _cleanerForm = null; };
            }

            _cleanerForm.Show();
            _cleanerForm.Activate();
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
                form.ShowDialog();
            }
        }

        /// <summary>
        /// The updater waits for this process to end, runs the installer and starts Toolbox again.
        /// </summary>
        private async Task InstallUpdateAsync(UpdateInfo update, CancellationToken token)
        {
            UpdatePackage package = await UpdateService.DownloadInstallerAsync(update, token);
            UpdateService.StartUpdater(package, Process.GetCurrentProcess().Id, Application.ExecutablePath);
            Exit();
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
