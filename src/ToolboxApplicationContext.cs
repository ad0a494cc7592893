using System;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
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
        private BackuperForm _backuperForm;
        private CleanerForm _cleanerForm;
        private TeleporterService _teleporter;
        private TeleporterForm _teleporterForm;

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
            _notifyIcon.MouseClick += NotifyIcon_MouseClick;

            BackuperService.StartScheduler();
            _notifyIcon.BalloonTipClicked += delegate { ShowAbout(); };
            if (UpdateService.IsAutomaticUpdateCheckDue(Properties.Settings.Default.LastUpdateCheckUtc))
            {
                CheckForUpdateInBackground();
            }

            // Created here, on the UI thread, so its events arrive on it; offers are answered
            // whether or not the window is open.
            _teleporter = new TeleporterService();
            _teleporter.IncomingTransferRequested += TeleporterForm.AskToReceive;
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
            _menu.Items.Add("Backuper", ToolboxIcons.CreateBackuperGlyph(), delegate { ShowBackuper(); });
            _menu.Items.Add("Cleaner", null, delegate { ShowCleaner(); });
            _menu.Items.Add("Teleporter", ToolboxIcons.CreateTeleporterGlyph(), delegate { ShowTeleporter(); });
            AddTrayLinkItems();
            _menu.Items.Add(new ToolStripSeparator());
            _menu.Items.Add("About Toolbox...", null, delegate { ShowAbout(); });
            _menu.Items.Add("Exit", null, delegate { Exit(); });
        }

        /// <summary>
        /// Website icons not cached yet are fetched in the background; each item takes its icon
        /// when it arrives, and the cache means the next rebuild needs no request.
        /// </summary>
        private void AddTrayLinkItems()
        {
            _menu.Items.Add(new ToolStripSeparator());
            foreach (TrayLink link in TrayLinkService.LoadLinks().Where(item => item.IsVisible))
            {
                ToolStripMenuItem item = new ToolStripMenuItem(link.Name, TrayLinkService.LoadIcon(link), delegate { LaunchTrayLink(link); });
                _menu.Items.Add(item);
                if (link.Kind == TrayLinkKind.Website && !TrayLinkService.HasCachedWebsiteIcon(link))
                {
                    FetchTrayLinkIconAsync(item, link);
                }
            }

            _menu.Items.Add("Tray links...", null, delegate { ShowTrayLinks(); });
        }

        private static async void FetchTrayLinkIconAsync(ToolStripMenuItem item, TrayLink link)
        {
            // The await resumes on the UI thread, where the item may be changed.
            item.Image = await TrayLinkService.LoadWebsiteIconAsync(link);
        }

        private static void LaunchTrayLink(TrayLink link)
        {
            string error;
            if (!TrayLinkService.TryLaunch(link, out error))
            {
                MessageBox.Show(error, "Tray link", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        private void ShowTrayLinks()
        {
            using (TrayLinksForm form = new TrayLinksForm(BuildMenu))
            {
                form.ShowDialog();
            }
        }

        /// <summary>
        /// With no left-click link, or one since deleted, a left click opens the menu as a right
        /// click does. Windows' NotifyIcon has a private ShowContextMenu that places the menu and
        /// lets it close on an outside click; Mono has none, so the menu is shown at the pointer.
        /// </summary>
        private void NotifyIcon_MouseClick(object sender, MouseEventArgs e)
        {
            if (e.Button != MouseButtons.Left)
            {
                return;
            }

            TrayLink link = TrayLinkService.FindLeftClickLink(Properties.Settings.Default.TrayLeftClickAction);
            if (link != null)
            {
                LaunchTrayLink(link);
                return;
            }

            MethodInfo showContextMenu = typeof(NotifyIcon).GetMethod("ShowContextMenu", BindingFlags.Instance | BindingFlags.NonPublic);
            if (showContextMenu != null)
            {
                showContextMenu.Invoke(_notifyIcon, null);
            }
            else
            {
                _menu.Show(Control.MousePosition);
            }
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
        /// One Backuper window: a second click brings the open one forward.
        /// </summary>
        private void ShowBackuper()
        {
            if (_backuperForm == null || _backuperForm.IsDisposed)
            {
                _backuperForm = new BackuperForm();
            }

            _backuperForm.Show();
            _backuperForm.Activate();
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

        private void ShowTeleporter()
        {
            if (_teleporterForm == null)
            {
                _teleporterForm = new TeleporterForm(_teleporter, null);
                _teleporterForm.FormClosed += delegate { _teleporterForm = null; };
                _teleporterForm.Show();
            }

            _teleporterForm.Activate();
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
            if (_teleporterForm != null)
            {
                _teleporterForm.Close();
            }

            _teleporter.Stop();
            _teleporter.Dispose();
            _notifyIcon.Visible = false;
            _notifyIcon.Dispose();
            ExitThread();
        }
    }
}
