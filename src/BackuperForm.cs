/*
 * Shows the saved backups in a list and lets the user create, edit, delete, run, dry-run, cancel
 * and inspect them. Every change is made on a fresh load from BackuperService, saved, and then
 * redrawn with Reload. Reload replaces _backups, refills the rows in the same order, and then
 * hands off to RefreshProgress. RefreshProgress overlays live run state and keeps a one-second
 * timer going while anything is running. Runs started here are tracked in _runs until their task
 * ends, which is what enables Cancel.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Threading;
using System.Windows.Forms;

namespace Toolbox
{
    /// <summary>
    /// The Backuper window: lists the saved backups and starts every job on them. The list is
    /// reloaded from storage whenever BackuperService reports a change, so runs started by the
    /// scheduler show here too.
    /// </summary>
    internal sealed class BackuperForm : Form
    {
        /// <summary>
        /// Rows are kept in the same order as _backups, so a row index is also an index into that
        /// list; SelectedBackup, Reload and RefreshProgress all rely on this.
        /// </summary>
        private readonly ListView _list;
        private readonly ProgressBar _progressBar;
        private readonly Label _statusLabel;
        private readonly Button _editButton;
        private readonly Button _deleteButton;
        private readonly Button _runButton;
        private readonly Button _dryRunButton;
        private readonly Button _cancelButton;
        private readonly Button _historyButton;
        /// <summary>
        /// Runtime progress is never saved, so no change event reports it; the timer polls it
        /// while a run is going.
        /// </summary>
        private readonly System.Windows.Forms.Timer _refreshTimer;
        /// <summary>
        /// Only runs started from this window can be cancelled here, keyed by backup Id.
        /// </summary>
        private readonly Dictionary<string, CancellationTokenSource> _runs = new Dictionary<string, CancellationTokenSource>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Replaced, not edited, by every Reload; RefreshRuntimeStates writes live status onto
        /// these same objects between reloads.
        /// </summary>
        private List<BackuperDefinition> _backups = new List<BackuperDefinition>();
        /// <summary>
        /// Used to show destination names and to pass the destination to the history dialog without
        /// loading it again.
        /// </summary>
        private List<BackuperDestination> _destinations = new List<BackuperDestination>();

        internal BackuperForm()
        {
            Text = "Backuper";
            Icon = ToolboxIcons.CreateBackuperIcon();
            StartPosition = FormStartPosition.CenterScreen;
            ClientSize = new Size(980, 520);
            MinimumSize = new Size(900, 420);
            BackColor = Color.White;
            Font = new Font("Segoe UI", 9F);

            // The header is docked at the top and is 76 pixels tall, so CreateList places the list
            // at y 96, below it.
            Controls.Add(CreateHeader("Backuper", "Back up folders to a local folder, a WinSCP site or Google Drive, by hand or on a schedule."));
            _list = CreateList(new Size(932, 320), new[] { "Name", "Schedule", "Destination", "Last backup", "Next run", "Status" }, new[] { 160, 120, 130, 135, 135, 210 });
            _list.SelectedIndexChanged += (sender, args) => UpdateButtons();
            _list.DoubleClick += (sender, args) => EditBackup(SelectedBackup);
            Controls.Add(_list);

            _progressBar = new ProgressBar { Location = new Point(24, 428), Size = new Size(220, 18), Anchor = AnchorStyles.Bottom | AnchorStyles.Left };
            _statusLabel = new Label { AutoSize = false, Location = new Point(256, 428), Size = new Size(700, 20), Anchor = AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right, ForeColor = Color.FromArgb(71, 85, 105) };
            Controls.Add(_progressBar);
            Controls.Add(_statusLabel);

            int x = 24;
            CreateButton("New...", ref x, (sender, args) => EditBackup(null));
            _editButton = CreateButton("Edit...", ref x, (sender, args) => EditBackup(SelectedBackup));
            _deleteButton = CreateButton("Delete", ref x, (sender, args) => DeleteBackup());
            _runButton = CreateButton("Run now", ref x, (sender, args) => StartRun(SelectedBackup, false));
            _dryRunButton = CreateButton("Dry run", ref x, (sender, args) => StartRun(SelectedBackup, true));
            _cancelButton = CreateButton("Cancel", ref x, (sender, args) => CancelRun());
            _historyButton = CreateButton("History...", ref x, (sender, args) => ShowHistory());
            CreateButton("Destinations...", ref x, delegate { ShowDialogAndReload(new BackuperDestinationsForm()); });
            CreateButton("Settings...", ref x, delegate { ShowDialogAndReload(new BackuperSettingsForm()); });

            _refreshTimer = new System.Windows.Forms.Timer { Interval = 1000 };
            _refreshTimer.Tick += (sender, args) => RefreshProgress();
            // The event is static, so this subscription is removed in OnFormClosed; otherwise the
            // service would keep posting reloads to a closed form.
            BackuperService.BackupsChanged += BackuperService_BackupsChanged;
            // The first load waits for Load, when the window handle exists and BeginInvoke from
            // the change event can work.
            Load += (sender, args) => Reload();
        }

        private BackuperDefinition SelectedBackup
        {
            // MultiSelect is off, so there is at most one selected index; this returns null when
            // nothing is selected.
            get { return _list.SelectedIndices.Count == 0 ? null : _backups[_list.SelectedIndices[0]]; }
        }

        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            BackuperService.BackupsChanged -= BackuperService_BackupsChanged;
            _refreshTimer.Dispose();
            base.OnFormClosed(e);
        }

        /// <summary>
        /// Raised on worker threads; the reload is posted to the UI thread.
        /// </summary>
        private void BackuperService_BackupsChanged(object sender, EventArgs e)
        {
            try
            {
                // BeginInvoke needs a live handle; the catch covers a handle that is destroyed
                // between this check and the call.
                if (IsHandleCreated && !IsDisposed)
                {
                    // Posting instead of invoking keeps the worker thread from waiting on the UI
                    // thread.
                    BeginInvoke((MethodInvoker)Reload);
                }
            }
            catch (InvalidOperationException)
            {
            }
        }

        private void Reload()
        {
            // A posted Reload can arrive after the form has closed.
            if (IsDisposed)
            {
                return;
            }

            // Read before _backups is replaced, because SelectedBackup indexes into the current
            // list and would point at the wrong entry afterwards.
            string selectedId = SelectedBackup == null ? null : SelectedBackup.Id;
            _backups = BackuperService.LoadBackups();
            _destinations = BackuperService.LoadDestinations();
            _list.BeginUpdate();
            _list.Items.Clear();
            foreach (BackuperDefinition backup in _backups)
            {
                ListViewItem item = new ListViewItem(new[] { backup.Name, string.Empty, string.Empty, string.Empty, string.Empty, string.Empty });
                _list.Items.Add(item);
                // Setting Selected raises SelectedIndexChanged and so UpdateButtons. That works
                // here because _backups is already the new list and the row was just added at the
                // matching index.
                item.Selected = string.Equals(backup.Id, selectedId, StringComparison.OrdinalIgnoreCase);
                FillRow(item, backup);
            }

            _list.EndUpdate();
            // Runtime state is not in storage, so it is overlaid now, and this also decides
            // whether the timer keeps running.
            RefreshProgress();
        }

        private void FillRow(ListViewItem item, BackuperDefinition backup)
        {
            // A destination that was deleted still leaves its Id in the backup; the row then shows
            // "(missing)".
            BackuperDestination destination = BackuperService.FindDestination(_destinations, backup.DestinationId);
            DateTime? next = BackuperService.GetNextRun(backup, DateTime.Now);
            item.SubItems[1].Text = BackuperService.GetScheduleText(backup);
            item.SubItems[2].Text = destination == null ? "(missing)" : destination.Name;
            // "g" is the current culture's short date and time; a backup with no LastBackup shows
            // "Never".
            item.SubItems[3].Text = backup.LastBackup.HasValue ? backup.LastBackup.Value.ToString("g") : "Never";
            item.SubItems[4].Text = next.HasValue ? next.Value.ToString("g") : "-";
            item.SubItems[5].Text = GetStatusText(backup);
        }

        private static string GetStatusText(BackuperDefinition backup)
        {
            switch (backup.Status)
            {
                case BackuperRunStatus.Running:
                    // For example, a running dry run at 42 percent shows "Dry run 42%: " followed
                    // by its progress text.
                    return (backup.IsDryRun ? "Dry run " : "Running ") + backup.ProgressPercent + "%: " + backup.ProgressText;
                case BackuperRunStatus.Completed:
                    return "Completed";
                case BackuperRunStatus.Error:
                    // Falls back to the progress text when no error text was recorded.
                    return string.IsNullOrWhiteSpace(backup.LastError) ? backup.ProgressText : backup.LastError;
                default:
                    return string.Empty;
            }
        }

        /// <summary>
        /// Overlays the in-memory run state on the loaded list and redraws the status column;
        /// the timer runs only while some backup is running.
        /// </summary>
        private void RefreshProgress()
        {
            BackuperService.RefreshRuntimeStates(_backups);
            bool running = false;
            // Both counts bound the loop, so a list and a row set of different lengths cannot
            // index past either one.
            for (int index = 0; index < _backups.Count && index < _list.Items.Count; index++)
            {
                FillRow(_list.Items[index], _backups[index]);
                running |= _backups[index].Status == BackuperRunStatus.Running;
            }

            // Local runs keep the timer on even before storage reports them as Running; the timer
            // stops on its own once neither condition holds.
            _refreshTimer.Enabled = running || _runs.Count > 0;
            UpdateButtons();
        }

        private void UpdateButtons()
        {
            BackuperDefinition backup = SelectedBackup;
            bool selected = backup != null;
            // A running backup can still be edited or viewed, but not deleted or started again.
            bool running = selected && backup.Status == BackuperRunStatus.Running;
            _editButton.Enabled = selected;
            _deleteButton.Enabled = selected && !running;
            _runButton.Enabled = selected && !running;
            _dryRunButton.Enabled = selected && !running;
            // Cancel is offered only for runs in _runs, because runs started by the scheduler have
            // no token here.
            _cancelButton.Enabled = selected && _runs.ContainsKey(backup.Id);
            _historyButton.Enabled = selected;
        }

        /// <summary>
        /// A null backup opens the dialog for a new definition.
        /// </summary>
        private void EditBackup(BackuperDefinition backup)
        {
            using (BackuperDefinitionForm form = new BackuperDefinitionForm(backup))
            {
                if (form.ShowDialog(this) != DialogResult.OK)
                {
                    return;
                }

                // Reloaded first, so that run results saved while the dialog was open are kept.
                List<BackuperDefinition> backups = BackuperService.LoadBackups();
                // Matched by Id without regard to case; a known Id replaces that entry, and any
                // other Id is added as a new backup.
                int index = backups.FindIndex(item => string.Equals(item.Id, form.Definition.Id, StringComparison.OrdinalIgnoreCase));
                if (index >= 0)
                {
                    backups[index] = form.Definition;
                }
                else
                {
                    backups.Add(form.Definition);
                }

                BackuperService.SaveBackups(backups);
                Reload();
                if (form.RunNowAfterSave)
                {
                    // Looked up in the freshly reloaded _backups so the run starts from the saved
                    // state; if the lookup gives null, StartRun returns at once.
                    StartRun(BackuperService.FindBackup(_backups, form.Definition.Id), false);
                }
            }
        }

        private void DeleteBackup()
        {
            BackuperDefinition backup = SelectedBackup;
            // The confirmation wording promises that only the definition goes; nothing here
            // touches written backups.
            if (backup == null || MessageBox.Show(this, "Remove backup '" + backup.Name + "'? Backups already written will not be deleted.", "Remove backup", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes)
            {
                return;
            }

            // Removal works on a fresh load, so changes saved by a run in the meantime are not
            // lost.
            List<BackuperDefinition> backups = BackuperService.LoadBackups();
            backups.RemoveAll(item => string.Equals(item.Id, backup.Id, StringComparison.OrdinalIgnoreCase));
            BackuperService.SaveBackups(backups);
            Reload();
        }

        private async void StartRun(BackuperDefinition backup, bool dryRun)
        {
            // The guard allows only one run per backup from this window, whichever button started
            // it.
            if (backup == null || _runs.ContainsKey(backup.Id))
            {
                return;
            }

            CancellationTokenSource cancellation = new CancellationTokenSource();
            _runs[backup.Id] = cancellation;
            string name = backup.Name;
            // Created on the UI thread, so Progress posts each report back to it and the controls
            // can be set directly.
            Progress<BackuperProgress> progress = new Progress<BackuperProgress>(delegate(BackuperProgress value)
            {
                if (!IsDisposed)
                {
                    // ProgressBar.Value throws outside its 0 to 100 range, so reported percents
                    // are clamped first; for example, 130 shows as 100.
                    _progressBar.Value = Math.Max(0, Math.Min(100, value.Percent));
                    _statusLabel.Text = name + ": " + value.Files + " file(s), " + BackuperService.FormatBytes(value.Bytes) + ", " + value.CurrentFile;
                }
            });
            _progressBar.Value = 0;
            _statusLabel.Text = name + ": " + (dryRun ? "dry run started..." : "backup started...");
            // Runs after the entry is added to _runs, so the timer starts and the Cancel button
            // becomes enabled.
            RefreshProgress();
            BackuperRunResult result;
            try
            {
                result = await BackuperService.RunBackupAsync(backup, BackuperService.FindDestination(BackuperService.LoadDestinations(), backup.DestinationId), dryRun, progress, cancellation.Token);
            }
            finally
            {
                // In finally, so a run that ends by throwing still frees its Id for a new run and
                // disposes its token source.
                _runs.Remove(backup.Id);
                cancellation.Dispose();
            }

            // The form may have been closed while the run was awaited; touching its controls then
            // would fail.
            if (IsDisposed)
            {
                return;
            }

            Reload();
            // A failed or cancelled run resets the bar to 0 rather than leaving a partial value.
            _progressBar.Value = result.Succeeded ? 100 : 0;
            _statusLabel.Text = name + ": " + result.Message;
            MessageBox.Show(this, result.Message, name, MessageBoxButtons.OK, result.Succeeded ? MessageBoxIcon.Information : MessageBoxIcon.Warning);
        }

        private void CancelRun()
        {
            CancellationTokenSource cancellation;
            // This only signals the token; the entry leaves _runs when the run's task ends in
            // StartRun.
            if (SelectedBackup != null && _runs.TryGetValue(SelectedBackup.Id, out cancellation))
            {
                cancellation.Cancel();
                _statusLabel.Text = SelectedBackup.Name + ": cancelling...";
            }
        }

        private void ShowHistory()
        {
            BackuperDefinition backup = SelectedBackup;
            if (backup != null)
            {
                // The destination passed may be null if it no longer exists.
                ShowDialogAndReload(new BackuperHistoryForm(backup, BackuperService.FindDestination(_destinations, backup.DestinationId)));
            }
        }

        /// <summary>
        /// Takes ownership of the dialog and disposes it. It then reloads, because destinations,
        /// settings or history may have changed while the dialog was open.
        /// </summary>
        private void ShowDialogAndReload(Form form)
        {
            using (form)
            {
                form.ShowDialog(this);
            }

            Reload();
        }

        /// <summary>
        /// Lays the buttons out left to right along the bottom; x moves past each one.
        /// </summary>
        private Button CreateButton(string text, ref int x, EventHandler click)
        {
            // Labels longer than 10 characters get the wider button; for example,
            // "Destinations..." is 104 wide and "Run now" is 82. Starting at 24, "New..." ends at
            // 106, and the next button starts at 114.
            Button button = new Button { Text = text, Location = new Point(x, 468), Size = new Size(text.Length > 10 ? 104 : 82, 28), FlatStyle = FlatStyle.System, Anchor = AnchorStyles.Bottom | AnchorStyles.Left };
            button.Click += click;
            Controls.Add(button);
            x += button.Width + 8;
            return button;
        }

        /// <summary>
        /// The details list shared with the history dialog, at the body's top-left corner.
        /// </summary>
        internal static ListView CreateList(Size size, string[] columns, int[] widths)
        {
            ListView list = new ListView
            {
                Location = new Point(24, 96),
                Size = size,
                Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right,
                View = View.Details,
                FullRowSelect = true,
                HideSelection = false,
                MultiSelect = false
            };
            // widths is read in step with columns, so it needs at least as many entries.
            for (int index = 0; index < columns.Length; index++)
            {
                list.Columns.Add(columns[index], widths[index]);
            }

            return list;
        }

        internal static Panel CreateHeader(string title, string subtitle)
        {
            // Docked at the top with a fixed height of 76, which is why both lists start at y 96.
            return new Panel { Dock = DockStyle.Top, Height = 76, BackColor = Color.FromArgb(15, 76, 129), Controls = { new Label { AutoSize = true, Location = new Point(24, 12), Text = title, ForeColor = Color.White, Font = new Font("Segoe UI Semibold", 16F) }, new Label { AutoSize = true, Location = new Point(26, 44), Text = subtitle, ForeColor = Color.FromArgb(186, 230, 253) } } };
        }
    }
}
