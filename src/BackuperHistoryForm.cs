/*
 * Shows one backup's run history in a dialog and lets the user verify a run or restore it into a
 * chosen folder. On load it asks BackuperService to discover runs in the destination and merges
 * them into the backup's history. Only after that does it fill the list. Verify and restore run on
 * the service with the form's single cancellation token, and a busy flag keeps both action buttons
 * disabled while any job runs. Closing the window cancels that token, and every handler then
 * returns quietly without touching the controls.
 */
using System;
using System.Drawing;
using System.Threading;
using System.Windows.Forms;

namespace Toolbox
{
    /// <summary>
    /// The runs of one backup. Runs already in a local destination are discovered and merged
    /// first, so runs written before the history was saved (or by another copy) can be verified
    /// and restored too.
    /// </summary>
    internal sealed class BackuperHistoryForm : Form
    {
        /// <summary>
        /// The list is filled from this backup's History after the discovered runs have been merged
        /// into it.
        /// </summary>
        private readonly BackuperDefinition _backup;
        private readonly BackuperDestination _destination;
        private readonly ListView _list;
        private readonly ProgressBar _progressBar;
        private readonly Label _statusLabel;
        private readonly Button _verifyButton;
        private readonly Button _restoreButton;
        /// <summary>
        /// One token serves discovery, verification and restore alike, so a single Cancel on close
        /// stops whichever of them is running.
        /// </summary>
        private readonly CancellationTokenSource _cancellation = new CancellationTokenSource();
        /// <summary>
        /// True while discovery, verification or restore runs; UpdateButtons keeps Verify and
        /// Restore disabled while it is set.
        /// </summary>
        private bool _busy;

        internal BackuperHistoryForm(BackuperDefinition backup, BackuperDestination destination)
        {
            _backup = backup;
            _destination = destination;
            Text = "Backup History";
            Icon = ToolboxIcons.CreateBackuperIcon();
            StartPosition = FormStartPosition.CenterParent;
            ShowInTaskbar = false;
            ClientSize = new Size(960, 460);
            MinimumSize = new Size(720, 360);
            BackColor = Color.White;
            Font = new Font("Segoe UI", 9F);

            Controls.Add(BackuperForm.CreateHeader("History: " + backup.Name, "Verify a run or restore its files into a folder of your choice."));
            _list = BackuperForm.CreateList(new Size(912, 264), new[] { "Started", "Completed", "Status", "Files", "Size", "Error", "Run path" }, new[] { 140, 140, 75, 50, 70, 150, 260 });
            // Each change of selection re-checks whether the chosen run can be verified or
            // restored.
            _list.SelectedIndexChanged += (sender, args) => UpdateButtons();
            Controls.Add(_list);

            _progressBar = new ProgressBar { Location = new Point(24, 372), Size = new Size(220, 18), Anchor = AnchorStyles.Bottom | AnchorStyles.Left };
            _statusLabel = new Label { AutoSize = false, Location = new Point(256, 372), Size = new Size(680, 20), Anchor = AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right, ForeColor = Color.FromArgb(71, 85, 105), Text = "Looking for runs in the destination..." };
            Controls.Add(_progressBar);
            Controls.Add(_statusLabel);

            _verifyButton = CreateButton("Verify", new Point(24, 410));
            _verifyButton.Click += VerifyButton_Click;
            _restoreButton = CreateButton("Restore...", new Point(114, 410));
            _restoreButton.Click += RestoreButton_Click;
            Button close = CreateButton("Close", new Point(854, 410));
            close.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
            close.DialogResult = DialogResult.Cancel;
            CancelButton = close;
            // Nothing is selected yet, so both action buttons start disabled.
            UpdateButtons();
            // The await inside resumes on the UI thread's context, so the merge, the label update
            // and FillList all run on the UI thread.
            Load += async delegate
            {
                _busy = true;
                try
                {
                    BackuperService.MergeDiscoveredHistory(_backup, await BackuperService.DiscoverLocalRunsAsync(_backup, _destination, _cancellation.Token));
                    _statusLabel.Text = _backup.History.Count + " run(s).";
                }
                catch (OperationCanceledException)
                {
                    // Cancellation only comes from closing the form, so the controls are left
                    // alone and _busy stays set.
                    return;
                }

                // _busy must drop before FillList, because its UpdateButtons call would otherwise
                // leave the buttons disabled.
                _busy = false;
                FillList();
            };
        }

        private BackuperHistoryEntry SelectedEntry
        {
            // Only the first selected row counts; its Tag holds the history entry that FillList
            // attached to it.
            get { return _list.SelectedItems.Count == 0 ? null : (BackuperHistoryEntry)_list.SelectedItems[0].Tag; }
        }

        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            // Stops a discovery, verification or restore still going; their results are dropped.
            _cancellation.Cancel();
            base.OnFormClosed(e);
        }

        private void FillList()
        {
            // Rebuilds every row from the history in its stored order; the selection is lost, so
            // UpdateButtons then disables the buttons.
            _list.Items.Clear();
            foreach (BackuperHistoryEntry entry in _backup.History)
            {
                _list.Items.Add(new ListViewItem(new[]
                {
                    entry.StartedAt.ToString("G"),
                    entry.CompletedAt.HasValue ? entry.CompletedAt.Value.ToString("G") : string.Empty,
                    entry.Status.ToString(),
                    entry.Files.ToString(),
                    BackuperService.FormatBytes(entry.SizeBytes),
                    entry.Error ?? string.Empty,
                    entry.RunPath ?? string.Empty
                }) { Tag = entry });
            }

            UpdateButtons();
        }

        private void UpdateButtons()
        {
            // An entry without a run path has nowhere to verify or restore from, so it is treated
            // like no selection.
            bool usable = !_busy && SelectedEntry != null && !string.IsNullOrWhiteSpace(SelectedEntry.RunPath);
            _verifyButton.Enabled = usable;
            _restoreButton.Enabled = usable;
        }

        private async void VerifyButton_Click(object sender, EventArgs e)
        {
            BackuperHistoryEntry entry = SelectedEntry;
            // Busy is set before the await, so both buttons are disabled and a second job cannot
            // start on the same token.
            SetBusy(true, "Verifying " + entry.RunPath + "...");
            BackuperVerificationResult result;
            try
            {
                result = await BackuperService.VerifyBackupRunAsync(_backup, _destination, entry, _cancellation.Token);
            }
            catch (OperationCanceledException)
            {
                return;
            }

            // Clearing busy re-enables the buttons for the still-selected row and leaves the
            // service's message in the status line.
            SetBusy(false, result.Message);
            MessageBox.Show(this, result.Message, "Verify backup", MessageBoxButtons.OK, result.Succeeded ? MessageBoxIcon.Information : MessageBoxIcon.Warning);
        }

        private async void RestoreButton_Click(object sender, EventArgs e)
        {
            BackuperHistoryEntry entry = SelectedEntry;
            string folder;
            using (FolderBrowserDialog dialog = new FolderBrowserDialog { Description = "Choose the folder to restore the files into." })
            {
                // Cancelling the folder picker ends the restore before anything has started.
                if (dialog.ShowDialog(this) != DialogResult.OK)
                {
                    return;
                }

                folder = dialog.SelectedPath;
            }

            // Cancel aborts here; of Yes and No, only Yes becomes a true overwrite flag in the
            // service call below.
            DialogResult answer = MessageBox.Show(this, "Overwrite files that already exist in " + folder + "?\r\n\r\nYes overwrites them, No keeps them and skips those files.", "Restore backup", MessageBoxButtons.YesNoCancel, MessageBoxIcon.Question);
            if (answer == DialogResult.Cancel)
            {
                return;
            }

            // A Progress<T> created here posts each report to the UI thread, and a report can
            // still arrive after the window has closed, hence the IsDisposed check.
            Progress<BackuperRestoreProgress> progress = new Progress<BackuperRestoreProgress>(delegate(BackuperRestoreProgress value)
            {
                if (!IsDisposed)
                {
                    // Percent is clamped into the bar's range, so 130 shows as 100 and -5 shows as
                    // 0.
                    _progressBar.Value = Math.Max(0, Math.Min(100, value.Percent));
                    _statusLabel.Text = value.Message;
                }
            });
            SetBusy(true, "Restoring to " + folder + "...");
            BackuperRestoreResult result;
            try
            {
                result = await BackuperService.RestoreBackupRunAsync(_backup, _destination, entry, folder, answer == DialogResult.Yes, progress, _cancellation.Token);
            }
            catch (OperationCanceledException)
            {
                return;
            }

            SetBusy(false, result.Message);
            MessageBox.Show(this, result.Message, "Restore backup", MessageBoxButtons.OK, result.Succeeded ? MessageBoxIcon.Information : MessageBoxIcon.Warning);
        }

        private void SetBusy(bool busy, string status)
        {
            _busy = busy;
            _statusLabel.Text = status;
            if (busy)
            {
                // A new job always starts from an empty bar; finishing leaves the bar where the
                // last report put it.
                _progressBar.Value = 0;
            }

            UpdateButtons();
        }

        private Button CreateButton(string text, Point location)
        {
            // Buttons are anchored bottom-left by default; Close overrides this so it stays at the
            // right edge.
            Button button = new Button { Text = text, Location = location, Size = new Size(82, 28), FlatStyle = FlatStyle.System, Anchor = AnchorStyles.Bottom | AnchorStyles.Left };
            Controls.Add(button);
            return button;
        }
    }
}
