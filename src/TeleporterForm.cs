/*
 * Window for sending files and folders to other computers found by a TeleporterService, and for
 * watching transfers. The constructor builds a fixed layout, subscribes to the service's peer and
 * progress events, and starts a timer that refreshes the peer list. A chosen selection first goes
 * through GetSummaryAsync; only a successful summary sets the ready paths that Send uses. Each
 * send gets a fresh Id that keys both its cancellation source and its row in the transfer list.
 * AskToReceive and RunForPaths are static, so incoming offers and the separate Explorer process
 * can use the same prompts without this window being open.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Toolbox
{
    /// <summary>
    /// Teleporter's window. The service belongs to the caller (the tray for the whole run, or the
    /// --teleport process), so closing the window leaves it running and sends already started
    /// carry on.
    /// </summary>
    internal sealed class TeleporterForm : Form
    {
        /// <summary>
        /// Header colour, defined once because the header panel is the only place it is applied.
        /// </summary>
        private static readonly Color TeleporterColor = Color.FromArgb(30, 64, 175);

        private readonly TeleporterService _service;
        /// <summary>
        /// Maps the transfer Id created in SendReadyItems to that send's token source. Only sends
        /// started by this window appear here, and only while SendAsync is still being awaited;
        /// CancelSelectedSend relies on that.
        /// </summary>
        private readonly Dictionary<string, CancellationTokenSource> _sends = new Dictionary<string, CancellationTokenSource>();
        private readonly Label _stateLabel;
        private readonly Button _startButton;
        private readonly Button _stopButton;
        private readonly ListBox _peerList;
        private readonly Button _sendButton;
        private readonly Label _readyLabel;
        private readonly ListView _transferList;
        private readonly System.Windows.Forms.Timer _refreshTimer;
        /// <summary>
        /// Paths from the last successful summary. It is null while a summary is being read or
        /// after one fails, and SendReadyItems refuses to send while it is null.
        /// </summary>
        private IList<string> _readyPaths;

        /// <summary>
        /// paths, when given (Explorer's Teleport entry), are summarized and ready to send once
        /// the window shows, and the service is started then.
        /// </summary>
        internal TeleporterForm(TeleporterService service, IList<string> paths)
        {
            _service = service;
            Text = "Teleporter";
            Icon = ToolboxIcons.CreateTeleporterIcon();
            StartPosition = FormStartPosition.CenterScreen;
            FormBorderStyle = FormBorderStyle.FixedSingle;
            MaximizeBox = false;
            ClientSize = new Size(760, 610);
            BackColor = Color.White;
            Font = new Font("Segoe UI", 9F);

            Panel headerPanel = new Panel { Dock = DockStyle.Top, Height = 76, BackColor = TeleporterColor };
            headerPanel.Controls.Add(new Label { AutoSize = true, Location = new Point(24, 12), ForeColor = Color.White, Font = new Font("Segoe UI Semibold", 16F), Text = "Teleporter" });
            headerPanel.Controls.Add(new Label { AutoSize = true, Location = new Point(26, 44), ForeColor = Color.FromArgb(191, 219, 254), Text = "Send files and folders to another computer on this network. Nothing is received without your consent." });
            Controls.Add(headerPanel);

            Controls.Add(new PictureBox { Image = ToolboxIcons.CreateThisPcGlyph(), Location = new Point(26, 99), Size = new Size(16, 16), SizeMode = PictureBoxSizeMode.Zoom });
            Controls.Add(CreateLabel("This computer: " + _service.ComputerName, new Point(48, 99)));
            _stateLabel = CreateLabel(string.Empty, new Point(330, 99));
            Controls.Add(_stateLabel);
            _startButton = CreateButton("Start", ToolboxIcons.CreateTeleporterStartGlyph(), new Point(552, 92), 90);
            // The label and buttons are not driven by service events, so every start or stop path
            // ends in UpdateState.
            _startButton.Click += delegate { StartService(); };
            _stopButton = CreateButton("Stop", ToolboxIcons.CreateTeleporterStopGlyph(), new Point(648, 92), 86);
            _stopButton.Click += delegate { _service.Stop(); UpdateState(); };

            Controls.Add(CreateLabel("Computers found", new Point(26, 136)));
            _peerList = new ListBox { Location = new Point(26, 156), Size = new Size(340, 150), IntegralHeight = false };
            Controls.Add(_peerList);

            Controls.Add(CreateLabel("Send to the selected computer", new Point(390, 136)));
            // CreateButton already adds the button to the window, so the returned button is used
            // here only to attach its Click handler.
            CreateButton("Send files...", ToolboxIcons.CreateTeleporterSendGlyph(), new Point(390, 156), 112).Click += delegate { ChooseAndSend(false); };
            CreateButton("Send folder...", ToolboxIcons.CreateTeleporterSendGlyph(), new Point(508, 156), 120).Click += delegate { ChooseAndSend(true); };
            _sendButton = CreateButton("Send", ToolboxIcons.CreateTeleporterSendGlyph(), new Point(634, 156), 100);
            _sendButton.Enabled = false;
            _sendButton.Click += delegate { SendReadyItems(); };
            // CreateLabel does not add to Controls, so this label is added explicitly after it is
            // resized.
            _readyLabel = CreateLabel("Choose files or a folder to send.", new Point(390, 196), Color.FromArgb(100, 116, 139));
            _readyLabel.AutoSize = false;
            _readyLabel.Size = new Size(344, 110);
            Controls.Add(_readyLabel);

            Controls.Add(CreateLabel("Transfers", new Point(26, 322)));
            // MultiSelect is off, so in CancelSelectedSend SelectedItems[0] is the only selected
            // row.
            _transferList = new ListView { Location = new Point(26, 342), Size = new Size(708, 170), View = View.Details, FullRowSelect = true, MultiSelect = false, HideSelection = false };
            _transferList.Columns.Add("Direction", 80);
            _transferList.Columns.Add("Item", 150);
            _transferList.Columns.Add("Computer", 120);
            _transferList.Columns.Add("Progress", 70);
            _transferList.Columns.Add("Message", 280);
            Controls.Add(_transferList);

            CreateButton("Cancel", ToolboxIcons.CreateTeleporterCancelGlyph(), new Point(26, 520), 90).Click += delegate { CancelSelectedSend(); };
            CreateButton("Open activity log", null, new Point(122, 520), 130).Click += delegate { OpenActivityLog(); };

            CheckBox shellInput = new CheckBox { AutoSize = true, Location = new Point(26, 570), Text = "Add Teleport to Explorer's right-click menu", ForeColor = Color.FromArgb(30, 41, 59) };
            // Checked is set before CheckedChanged is attached, so loading the saved value does
            // not call ApplyShellIntegration.
            shellInput.Checked = Properties.Settings.Default.TeleporterShellIntegrationEnabled;
            shellInput.CheckedChanged += delegate { ApplyShellIntegration(shellInput.Checked); };
            Controls.Add(shellInput);
            Button closeButton = CreateButton("Close", null, new Point(652, 566), 82);
            closeButton.Click += delegate { Close(); };
            // Makes Esc close the window, like the Close button.
            CancelButton = closeButton;

            // The handlers change controls directly without Invoke, so they depend on the service
            // raising these events on the UI thread.
            _service.PeerListChanged += OnPeerListChanged;
            _service.ProgressChanged += OnProgressChanged;
            // Stale peers are dropped only when GetPeers runs, so the list is also refreshed on a
            // timer.
            _refreshTimer = new System.Windows.Forms.Timer { Interval = 3000 };
            _refreshTimer.Tick += delegate { RefreshPeers(); };
            _refreshTimer.Start();
            // The async handler awaits the summary, so reading a large selection does not block
            // the message loop. Without paths, the service is not started automatically.
            Shown += async delegate
            {
                if (paths != null && paths.Count > 0)
                {
                    StartService();
                    await ShowReadyAsync(paths);
                }
            };
            // The service outlives the window, so the handlers are removed here. Otherwise it
            // would keep calling into a closed form and keep it reachable.
            FormClosed += delegate
            {
                _refreshTimer.Dispose();
                _service.PeerListChanged -= OnPeerListChanged;
                _service.ProgressChanged -= OnProgressChanged;
            };

            // Sets the initial label and button state before the window is first shown.
            UpdateState();
            RefreshPeers();
        }

        /// <summary>
        /// Answers an incoming offer for the tray (whether or not the window is open) and for the
        /// --teleport process: Yes and a folder accept it there; No or no folder rejects it.
        /// </summary>
        internal static void AskToReceive(TeleporterIncomingRequest request)
        {
            TeleporterIncomingOffer offer = request.Offer;
            // For a directory offer with FileCount 3, the text reads as the sender name, "wants to
            // send you the folder", the quoted name, and "(3 files, " followed by the formatted
            // size. With FileCount 1 it reads "1 file, ".
            string question = offer.SenderComputerName + " wants to send you " + (offer.IsDirectory ? "the folder" : "the file") + " \"" + offer.Name + "\" ("
                + offer.FileCount + (offer.FileCount == 1 ? " file, " : " files, ") + BackuperService.FormatBytes(offer.TotalBytes) + ").\r\n\r\nDo you want to receive it?";
            // Any answer other than Yes rejects the offer at once, and no folder is asked for.
            if (MessageBox.Show(question, "Teleporter", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
            {
                request.Reject();
                return;
            }

            // No owner window is passed, because this can run when no Teleporter window exists.
            using (FolderBrowserDialog dialog = new FolderBrowserDialog { Description = "Choose where to save \"" + offer.Name + "\"." })
            {
                // A cancelled dialog, or a path that is empty or only whitespace, rejects the
                // offer; Accept is only ever given a non-blank folder.
                if (dialog.ShowDialog() == DialogResult.OK && !string.IsNullOrWhiteSpace(dialog.SelectedPath))
                {
                    request.Accept(dialog.SelectedPath);
                }
                else
                {
                    request.Reject();
                }
            }
        }

        /// <summary>
        /// Explorer's Teleport entry: the window in a process of its own, which ends when the
        /// window closes. The service is created on this UI thread so its events arrive here.
        /// </summary>
        internal static int RunForPaths(IList<string> paths)
        {
            // No control exists yet on this thread to install a UI synchronization context, so one
            // is set before the service is constructed.
            SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
            // The using block disposes the service once Application.Run returns, which happens
            // when the window closes.
            using (TeleporterService service = new TeleporterService())
            {
                service.IncomingTransferRequested += AskToReceive;
                Application.Run(new TeleporterForm(service, paths));
            }

            // Always returns 0, whatever happened in the window.
            return 0;
        }

        private void StartService()
        {
            // Access is only checked when the service is not already running. If EnsureAccess
            // returns false, Start is skipped and the service stays stopped.
            if (!_service.IsRunning && TeleporterFirewallService.EnsureAccess(this))
            {
                try
                {
                    _service.Start();
                }
                catch (Exception ex)
                {
                    // A failed start is only reported to the user; UpdateState below then shows
                    // whatever IsRunning reports.
                    MessageBox.Show(this, "Teleporter could not start.\r\n\r\n" + ex.Message, "Teleporter", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }
            }

            UpdateState();
        }

        private void UpdateState()
        {
            bool running = _service.IsRunning;
            _stateLabel.Text = running ? "Running: visible to other computers" : "Stopped";
            _stateLabel.ForeColor = running ? Color.FromArgb(21, 128, 61) : Color.FromArgb(100, 116, 139);
            _startButton.Enabled = !running;
            _stopButton.Enabled = running;
        }

        private void OnPeerListChanged(object sender, EventArgs e)
        {
            RefreshPeers();
        }

        /// <summary>
        /// Keeps the selected computer selected across refreshes (peers are fresh copies each
        /// time, so they are matched by Id).
        /// </summary>
        private void RefreshPeers()
        {
            // The selection must be read before Items.Clear removes it.
            TeleporterPeer selected = _peerList.SelectedItem as TeleporterPeer;
            IList<TeleporterPeer> peers = _service.GetPeers();
            // BeginUpdate/EndUpdate suppress a repaint for each item added while the list is
            // rebuilt.
            _peerList.BeginUpdate();
            _peerList.Items.Clear();
            foreach (TeleporterPeer peer in peers)
            {
                _peerList.Items.Add(peer);
                // If the previously selected computer is no longer returned, nothing is selected
                // after the refresh.
                if (selected != null && peer.Id == selected.Id)
                {
                    _peerList.SelectedItem = peer;
                }
            }

            _peerList.EndUpdate();
        }

        private async void ChooseAndSend(bool folder)
        {
            // Stays null when either dialog is cancelled, and then nothing below runs.
            IList<string> paths = null;
            if (folder)
            {
                using (FolderBrowserDialog dialog = new FolderBrowserDialog { Description = "Choose a folder to send." })
                {
                    if (dialog.ShowDialog(this) == DialogResult.OK)
                    {
                        paths = new[] { dialog.SelectedPath };
                    }
                }
            }
            else
            {
                using (OpenFileDialog dialog = new OpenFileDialog { Title = "Choose files to send", Multiselect = true })
                {
                    if (dialog.ShowDialog(this) == DialogResult.OK)
                    {
                        paths = dialog.FileNames;
                    }
                }
            }

            // The send starts at once only if the summary succeeded and a computer is already
            // selected. Otherwise the ready text tells the user to pick one and click Send.
            if (paths != null && await ShowReadyAsync(paths) && _peerList.SelectedItem != null)
            {
                SendReadyItems();
            }
        }

        private async Task<bool> ShowReadyAsync(IList<string> paths)
        {
            // Cleared and disabled before the await, so a Send click during the summary cannot use
            // the previous selection.
            _readyPaths = null;
            _sendButton.Enabled = false;
            _readyLabel.Text = "Reading the selection...";
            try
            {
                // CancellationToken.None means the summary cannot be cancelled from this window. A
                // failure goes to the catch below and leaves Send disabled.
                TeleporterTransferSummary summary = await _service.GetSummaryAsync(paths, CancellationToken.None);
                _readyPaths = paths;
                _sendButton.Enabled = true;
                _readyLabel.Text = "Ready to send: " + summary.Name + "\r\n" + summary.FileCount + (summary.FileCount == 1 ? " file, " : " files, ")
                    + BackuperService.FormatBytes(summary.TotalBytes) + "\r\n\r\n" + (_peerList.SelectedItem == null ? "Select a computer, then click Send." : string.Empty);
                return true;
            }
            catch (Exception ex)
            {
                _readyLabel.Text = "The selection cannot be sent: " + ex.Message;
                return false;
            }
        }

        private async void SendReadyItems()
        {
            // The peer and paths are read at click time, and each click starts a separate send
            // with its own Id. The same ready selection can therefore be sent more than once.
            TeleporterPeer peer = _peerList.SelectedItem as TeleporterPeer;
            if (peer == null || _readyPaths == null)
            {
                MessageBox.Show(this, "Select the computer to send to.", "Teleporter", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            // Format "N" gives 32 hex digits without hyphens. The same Id goes to SendAsync, so
            // progress reports can be matched to their row and to _sends.
            string transferId = Guid.NewGuid().ToString("N");
            CancellationTokenSource cancellation = new CancellationTokenSource();
            _sends[transferId] = cancellation;
            try
            {
                await _service.SendAsync(_readyPaths, peer, cancellation.Token, transferId);
            }
            catch (Exception)
            {
                // The failure or cancellation has already arrived as progress and shows in the
                // transfer list.
            }
            finally
            {
                // Removing the entry in finally means a send that has ended, whether it succeeded,
                // failed or was cancelled, can no longer be cancelled. The source is disposed only
                // after that.
                _sends.Remove(transferId);
                cancellation.Dispose();
            }
        }

        private void OnProgressChanged(TeleporterTransferProgress progress)
        {
            // Items[key] finds an item by its Name and returns null when there is none, which is
            // how a new transfer is detected.
            ListViewItem item = _transferList.Items[progress.TransferId];
            if (item == null)
            {
                item = new ListViewItem(new[] { string.Empty, string.Empty, string.Empty, string.Empty, string.Empty }) { Name = progress.TransferId };
                // New transfers go in at index 0, so the newest is listed first.
                _transferList.Items.Insert(0, item);
            }

            // Tag always holds the latest report, and CancelSelectedSend reads its IsSending and
            // TransferId from there.
            item.Tag = progress;
            item.SubItems[0].Text = progress.IsSending ? "Send" : "Receive";
            item.SubItems[1].Text = progress.ItemName;
            item.SubItems[2].Text = progress.ComputerName;
            // A failed or canceled send reports its total as done, so no percent is shown for it.
            item.SubItems[3].Text = progress.IsCompleted && !progress.Succeeded ? "-" : progress.Percent + "%";
            item.SubItems[4].Text = progress.Message;
        }

        private void CancelSelectedSend()
        {
            // Receives report IsSending false and never appear in _sends, so only a send started
            // by this window and still awaited can be cancelled.
            TeleporterTransferProgress progress = _transferList.SelectedItems.Count == 0 ? null : _transferList.SelectedItems[0].Tag as TeleporterTransferProgress;
            CancellationTokenSource cancellation;
            if (progress == null || !progress.IsSending || !_sends.TryGetValue(progress.TransferId, out cancellation))
            {
                MessageBox.Show(this, "Select a send that is still running.", "Teleporter", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            // Cancel only signals the token; the row changes when the service reports the
            // cancellation as progress.
            cancellation.Cancel();
        }

        private void OpenActivityLog()
        {
            string error;
            // On failure TryOpen supplies the message text, which is shown as it is.
            if (!TeleporterActivityLog.TryOpen(out error))
            {
                MessageBox.Show(this, error, "Teleporter", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        private void ApplyShellIntegration(bool enabled)
        {
            // Saved before the menu is applied, so the setting keeps the new choice even if Apply
            // fails, and the checkbox is not reset.
            Properties.Settings.Default.TeleporterShellIntegrationEnabled = enabled;
            Properties.Settings.Default.Save();
            string error;
            // Apply always receives both flags: the general ShellIntegrationEnabled value together
            // with the new Teleporter one.
            if (!ShellIntegration.Apply(Properties.Settings.Default.ShellIntegrationEnabled, enabled, out error))
            {
                MessageBox.Show(this, error, "Teleporter", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        private static Label CreateLabel(string text, Point location, Color? color = null)
        {
            // Falls back to the same dark text colour used elsewhere when no colour is given;
            // unlike CreateButton, it does not add the label to the window.
            return new Label { AutoSize = true, Location = location, Text = text, ForeColor = color ?? Color.FromArgb(30, 41, 59) };
        }

        /// <summary>
        /// Adds the button to the window as well, since every button here is placed directly on it.
        /// </summary>
        private Button CreateButton(string text, Image glyph, Point location, int width)
        {
            // FlatStyle.System does not draw a button's Image, so Standard is used whenever there
            // is a glyph.
            Button button = new Button { Text = text, Image = glyph, Location = location, Size = new Size(width, 28), FlatStyle = glyph == null ? FlatStyle.System : FlatStyle.Standard };
            if (glyph != null)
            {
                button.ImageAlign = ContentAlignment.MiddleLeft;
                button.TextImageRelation = TextImageRelation.ImageBeforeText;
            }

            Controls.Add(button);
            return button;
        }
    }
}
