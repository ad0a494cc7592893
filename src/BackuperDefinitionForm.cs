/*
 * A modal dialog that builds or edits a backup definition: source folders, destination, schedule,
 * retention, compression and AGE encryption. The constructor lays out the controls, fills them
 * from _working, and starts a background size estimate. Schedule handlers copy control values into
 * _working as they change. Save_Click builds a fresh definition from the controls, normalizes and
 * validates it, and only then exposes it through Definition and RunNowAfterSave with
 * DialogResult.OK. Each change to the checked folders restarts the estimate, which runs off the UI
 * thread under a CancellationTokenSource that each new run, and closing the form, cancels.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Toolbox
{
    internal sealed class BackuperDefinitionForm : Form
    {
        /// <summary>
        /// Stays null unless Save_Click passes validation, so callers should read it only after an
        /// OK dialog result.
        /// </summary>
        internal BackuperDefinition Definition { get; private set; }
        internal bool RunNowAfterSave { get; private set; }
        private readonly TextBox _nameInput;
        private readonly CheckedListBox _sourceList;
        private readonly Label _estimateLabel;
        private readonly ComboBox _destinationInput;
        private readonly ComboBox _scheduleInput;
        private readonly DateTimePicker _timeInput;
        private readonly ComboBox _dayInput;
        private readonly NumericUpDown _monthDayInput;
        private readonly NumericUpDown _everyHoursInput;
        private readonly NumericUpDown _retentionInput;
        private readonly CheckBox _enabledInput;
        private readonly CheckBox _compressInput;
        private readonly CheckBox _encryptInput;
        private readonly CheckBox _runNowInput;
        private readonly Label _ageWarningLabel;
        private readonly List<BackuperDestination> _destinations;
        /// <summary>
        /// The definition being edited, taken from Clone of the passed definition or from
        /// CreateDefault. The schedule handlers write into it live, and Save_Click clones it as the
        /// base for the saved result.
        /// </summary>
        private BackuperDefinition _working;
        /// <summary>
        /// Source for the estimate currently running. BeginEstimate cancels and replaces it, and
        /// OnFormClosed cancels it.
        /// </summary>
        private CancellationTokenSource _estimateCancellation;
        /// <summary>
        /// Cached by UpdateCompressionControls from AgeService, then read by UpdateAgeWarning and
        /// GetAgeUnavailableMessage.
        /// </summary>
        private bool _ageConfigurationValid;
        private string _ageConfigurationError;

        internal BackuperDefinitionForm(BackuperDefinition definition)
        {
            Text = definition == null ? "Create Backup" : "Edit Backup";
            Icon = ToolboxIcons.CreateBackuperIcon();
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            ShowInTaskbar = false;
            ClientSize = new Size(900, 650);
            BackColor = Color.White;
            Font = new Font("Segoe UI", 9F);
            // A null definition means "create", which also picks the window title above.
            _working = definition == null ? CreateDefault() : definition.Clone();
            _destinations = BackuperService.LoadDestinations();

            Controls.Add(CreateHeader("Backup definition", "Choose folders, a schedule, retention, compression, and optional AGE encryption."));
            Controls.Add(CreateLabel("Backup name", new Point(28, 98), true));
            _nameInput = CreateTextBox(new Point(28, 122), new Size(390, 26));
            _nameInput.Text = _working.Name ?? string.Empty;
            Controls.Add(_nameInput);

            Controls.Add(CreateLabel("Folders to include", new Point(28, 172), true));
            _sourceList = new CheckedListBox { Location = new Point(28, 196), Size = new Size(390, 230), CheckOnClick = true, IntegralHeight = false, BorderStyle = BorderStyle.FixedSingle };
            _sourceList.ItemCheck += SourceList_ItemCheck;
            Controls.Add(_sourceList);
            var addSource = CreateButton("Add folder...", new Point(28, 434), new Size(112, 28));
            addSource.Click += AddSource_Click;
            var removeSource = CreateButton("Remove", new Point(146, 434), new Size(88, 28));
            removeSource.Click += RemoveSource_Click;
            Controls.Add(addSource);
            Controls.Add(removeSource);
            _estimateLabel = new Label { AutoSize = false, Location = new Point(28, 474), Size = new Size(390, 62), ForeColor = Color.FromArgb(71, 85, 105), Text = "Calculating estimated size..." };
            Controls.Add(_estimateLabel);

            Controls.Add(CreateLabel("Destination", new Point(454, 98), true));
            _destinationInput = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Location = new Point(454, 122), Size = new Size(330, 26) };
            Controls.Add(_destinationInput);
            var newDestination = CreateButton("New...", new Point(790, 122), new Size(78, 26));
            newDestination.Click += NewDestination_Click;
            Controls.Add(newDestination);

            Controls.Add(CreateLabel("Schedule", new Point(454, 172), true));
            _scheduleInput = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Location = new Point(454, 196), Size = new Size(260, 26) };
            _scheduleInput.Items.AddRange(new object[]
            {
                new ScheduleOption(BackuperScheduleKind.Manual, "Manual"),
                new ScheduleOption(BackuperScheduleKind.Hourly, "Hourly"),
                new ScheduleOption(BackuperScheduleKind.EveryNHours, "Every N hours"),
                new ScheduleOption(BackuperScheduleKind.Daily, "Daily"),
                new ScheduleOption(BackuperScheduleKind.Weekdays, "Weekdays"),
                new ScheduleOption(BackuperScheduleKind.Weekly, "Weekly"),
                new ScheduleOption(BackuperScheduleKind.Monthly, "Monthly")
            });
            _scheduleInput.SelectedIndexChanged += ScheduleInput_SelectedIndexChanged;
            Controls.Add(_scheduleInput);
            _timeInput = new DateTimePicker { Format = DateTimePickerFormat.Custom, CustomFormat = "h:mm tt", ShowUpDown = true, Location = new Point(726, 196), Size = new Size(142, 26) };
            _timeInput.ValueChanged += ScheduleInput_ValueChanged;
            Controls.Add(_timeInput);
            _dayInput = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Location = new Point(454, 232), Size = new Size(160, 26) };
            _dayInput.Items.AddRange(Enum.GetNames(typeof(DayOfWeek)));
            _dayInput.SelectedIndexChanged += ScheduleInput_ValueChanged;
            Controls.Add(_dayInput);
            _monthDayInput = new NumericUpDown { Minimum = 1, Maximum = 31, Value = 1, Location = new Point(626, 232), Size = new Size(88, 26), Visible = false };
            _monthDayInput.ValueChanged += ScheduleInput_ValueChanged;
            Controls.Add(_monthDayInput);
            _everyHoursInput = new NumericUpDown { Minimum = 1, Maximum = 168, Value = 6, Location = new Point(626, 232), Size = new Size(88, 26) };
            _everyHoursInput.ValueChanged += ScheduleInput_ValueChanged;
            Controls.Add(_everyHoursInput);
            Controls.Add(CreateLabel("Day / interval", new Point(454, 261), Color.FromArgb(100, 116, 139)));
            Controls.Add(CreateLabel("Schedule times are local computer time. Suggested: daily overnight for active folders; weekly for archives.", new Point(454, 292), Color.FromArgb(100, 116, 139)));

            Controls.Add(CreateLabel("Retention", new Point(454, 338), true));
            _retentionInput = new NumericUpDown { Minimum = 1, Maximum = 999, Value = 30, Location = new Point(454, 362), Size = new Size(100, 26) };
            Controls.Add(_retentionInput);
            Controls.Add(CreateLabel("completed versions (oldest run folders are rotated after a successful backup)", new Point(564, 367), Color.FromArgb(100, 116, 139)));
            _enabledInput = new CheckBox { AutoSize = true, Location = new Point(454, 414), Text = "Enable scheduled runs", ForeColor = Color.FromArgb(30, 41, 59) };
            Controls.Add(_enabledInput);
            _compressInput = new CheckBox { AutoSize = true, Location = new Point(454, 444), Text = "Compress Backup (one ZIP file)", ForeColor = Color.FromArgb(30, 41, 59) };
            _compressInput.CheckedChanged += CompressInput_CheckedChanged;
            Controls.Add(_compressInput);
            _encryptInput = new CheckBox { AutoSize = true, Location = new Point(474, 474), Text = "Encrypt compressed backup with AGE", ForeColor = Color.FromArgb(30, 41, 59) };
            _encryptInput.CheckedChanged += EncryptInput_CheckedChanged;
            Controls.Add(_encryptInput);
            _ageWarningLabel = new Label { AutoSize = false, Location = new Point(494, 500), Size = new Size(374, 48), ForeColor = Color.FromArgb(185, 28, 28), Text = "AGE requires a configured recipient, executable, and matching identity key. Losing the key means losing these backups." };
            Controls.Add(_ageWarningLabel);

            _runNowInput = new CheckBox { AutoSize = true, Location = new Point(28, 562), Text = "Run now after saving", ForeColor = Color.FromArgb(30, 41, 59) };
            Controls.Add(_runNowInput);

            var cancel = CreateButton("Cancel", new Point(692, 600), new Size(84, 30));
            cancel.DialogResult = DialogResult.Cancel;
            var save = CreateButton("Save backup", new Point(784, 600), new Size(84, 30));
            save.Click += Save_Click;
            Controls.Add(cancel);
            Controls.Add(save);
            AcceptButton = save;
            CancelButton = cancel;

            // Order matters: the controls must exist before they are filled, and
            // UpdateScheduleControls runs after PopulateSchedule so the enabled inputs match the
            // loaded kind even if no SelectedIndexChanged fired.
            PopulateSources();
            PopulateDestinations();
            PopulateSchedule();
            UpdateScheduleControls();
            UpdateAgeWarning();
            // The handle does not exist yet during construction, so SourceList_ItemCheck ignores
            // the checks made while populating, and a result finishing before the handle exists is
            // dropped. Re-estimating on Shown gives the label a result once the window is up.
            Shown += (_, __) => BeginEstimate();
            BeginEstimate();
        }

        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            // Stops the background estimate so it does not keep walking folders after the dialog
            // is gone.
            if (_estimateCancellation != null)
            {
                _estimateCancellation.Cancel();
                _estimateCancellation.Dispose();
                _estimateCancellation = null;
            }

            base.OnFormClosed(e);
        }

        /// <summary>
        /// Lists Desktop, Documents and Pictures under the user profile when they exist, then
        /// appends stored sources not already listed, comparing paths case-insensitively. A row is
        /// checked only when a stored source with the same path is Enabled, so the default folders
        /// start unchecked for a new definition.
        /// </summary>
        private void PopulateSources()
        {
            var paths = new List<string>();
            var profile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            foreach (var folder in new[] { "Desktop", "Documents", "Pictures" })
            {
                var candidate = Path.Combine(profile, folder);
                if (Directory.Exists(candidate)) paths.Add(candidate);
            }
            foreach (var source in _working.Sources ?? new List<BackuperSource>())
            {
                // The Any check also drops stored sources that repeat an earlier stored path, so
                // each path appears once.
                if (!string.IsNullOrWhiteSpace(source.Path) && !paths.Any(item => string.Equals(item, source.Path, StringComparison.OrdinalIgnoreCase)))
                    paths.Add(source.Path);
            }
            foreach (var path in paths)
            {
                var index = _sourceList.Items.Add(path);
                var source = (_working.Sources ?? new List<BackuperSource>()).FirstOrDefault(item => string.Equals(item.Path, path, StringComparison.OrdinalIgnoreCase));
                _sourceList.SetItemChecked(index, source != null && source.Enabled);
            }
        }

        /// <summary>
        /// Selects the destination whose Id matches the stored DestinationId. If several match, the
        /// last wins. With no match it falls back to the first entry. With an empty list nothing is
        /// selected, and Save_Click then gets a null destination.
        /// </summary>
        private void PopulateDestinations()
        {
            _destinationInput.Items.Clear();
            foreach (var destination in _destinations)
            {
                _destinationInput.Items.Add(destination);
                if (string.Equals(destination.Id, _working.DestinationId, StringComparison.OrdinalIgnoreCase)) _destinationInput.SelectedIndex = _destinationInput.Items.Count - 1;
            }
            if (_destinationInput.SelectedIndex < 0 && _destinationInput.Items.Count > 0) _destinationInput.SelectedIndex = 0;
        }

        private void PopulateSchedule()
        {
            // Each control's change handler copies every schedule control into _working, so the
            // controls are filled from a copy taken before the first of them changes.
            var stored = _working.Clone();
            for (var index = 0; index < _scheduleInput.Items.Count; index++)
            {
                if (((ScheduleOption)_scheduleInput.Items[index]).Kind == stored.ScheduleKind) { _scheduleInput.SelectedIndex = index; break; }
            }
            // Minutes past midnight are clamped to 0..1439. For example, the default 120 shows as
            // 2:00 AM.
            _timeInput.Value = DateTime.Today.AddMinutes(Math.Max(0, Math.Min(1439, stored.ScheduleTimeMinutes)));
            // ScheduleDay serves two inputs. Weekly reads it as a DayOfWeek index 0..6, and
            // Monthly as a day of month 1..31. Both inputs are clamped from it, so a stored
            // monthly 15 puts the weekday box at index 6 and the month box at 15.
            _dayInput.SelectedIndex = Math.Max(0, Math.Min(6, stored.ScheduleDay));
            _monthDayInput.Value = Math.Max(1, Math.Min(31, stored.ScheduleDay));
            _everyHoursInput.Value = Math.Max(1, Math.Min(168, stored.EveryHours));
            // Retention and the checkboxes are not part of the schedule handlers' writes, so they
            // read _working directly.
            _retentionInput.Value = Math.Max(1, Math.Min(999, _working.RetentionCount));
            _enabledInput.Checked = _working.Enabled;
            _compressInput.Checked = _working.CompressBackup;
            _encryptInput.Checked = _working.EncryptWithAge;
            // Re-evaluates AGE availability even when setting Checked did not raise
            // CheckedChanged, so the encrypt box and warning reflect the loaded values.
            UpdateCompressionControls();
            _runNowInput.Checked = false;
        }

        private void AddSource_Click(object sender, EventArgs e)
        {
            using (var dialog = new FolderBrowserDialog { Description = "Choose a folder to include in this backup." })
            {
                // If the chosen folder is already listed, it is just checked. The check raises
                // ItemCheck, which queues the re-estimate.
                if (dialog.ShowDialog(this) != DialogResult.OK) return;
                for (var index = 0; index < _sourceList.Items.Count; index++)
                {
                    if (string.Equals((string)_sourceList.Items[index], dialog.SelectedPath, StringComparison.OrdinalIgnoreCase))
                    {
                        _sourceList.SetItemChecked(index, true);
                        return;
                    }
                }
                // A new row is checked and estimated directly. Its ItemCheck also queues another
                // BeginEstimate, which cancels and replaces this run.
                var added = _sourceList.Items.Add(dialog.SelectedPath);
                _sourceList.SetItemChecked(added, true);
                BeginEstimate();
            }
        }

        private void RemoveSource_Click(object sender, EventArgs e)
        {
            // Removes the highlighted row whether or not it is checked. With nothing highlighted,
            // nothing happens.
            if (_sourceList.SelectedIndex < 0) return;
            _sourceList.Items.RemoveAt(_sourceList.SelectedIndex);
            BeginEstimate();
        }

        private void NewDestination_Click(object sender, EventArgs e)
        {
            using (var form = new BackuperDestinationForm(null))
            {
                if (form.ShowDialog(this) == DialogResult.OK)
                {
                    // The whole list is saved with the new entry before refilling the combo.
                    // Refilling reselects by the stored DestinationId, so the new entry (the last
                    // item) is then selected explicitly.
                    _destinations.Add(form.Destination);
                    BackuperService.SaveDestinations(_destinations);
                    PopulateDestinations();
                    _destinationInput.SelectedItem = _destinations.Last();
                }
            }
        }

        /// <summary>
        /// Refreshes which inputs apply before copying values, so switching kind updates both the
        /// layout and _working.
        /// </summary>
        private void ScheduleInput_SelectedIndexChanged(object sender, EventArgs e) { UpdateScheduleControls(); ScheduleInput_ValueChanged(sender, e); }
        private void ScheduleInput_ValueChanged(object sender, EventArgs e)
        {
            _working.ScheduleKind = GetScheduleKind();
            _working.ScheduleTimeMinutes = (_timeInput.Value.Hour * 60) + _timeInput.Value.Minute;
            // Monthly stores the day of month. Any other kind stores the weekday index, and an
            // unselected weekday box (-1) becomes 0.
            _working.ScheduleDay = _working.ScheduleKind == BackuperScheduleKind.Monthly ? (int)_monthDayInput.Value : Math.Max(0, _dayInput.SelectedIndex);
            _working.EveryHours = (int)_everyHoursInput.Value;
        }
        /// <summary>
        /// Time applies to Daily, Weekdays, Weekly and Monthly. Weekly shows the weekday box and
        /// Monthly the day-of-month box. The hour interval is editable only for EveryNHours. Manual
        /// and Hourly leave only the interval box visible, and it is disabled.
        /// </summary>
        private void UpdateScheduleControls()
        {
            var kind = GetScheduleKind();
            _timeInput.Enabled = kind == BackuperScheduleKind.Daily || kind == BackuperScheduleKind.Weekdays || kind == BackuperScheduleKind.Weekly || kind == BackuperScheduleKind.Monthly;
            _dayInput.Enabled = kind == BackuperScheduleKind.Weekly || kind == BackuperScheduleKind.Monthly;
            _dayInput.Visible = kind == BackuperScheduleKind.Weekly;
            _monthDayInput.Visible = kind == BackuperScheduleKind.Monthly;
            _monthDayInput.Enabled = kind == BackuperScheduleKind.Monthly;
            _everyHoursInput.Enabled = kind == BackuperScheduleKind.EveryNHours;
        }
        private void EncryptInput_CheckedChanged(object sender, EventArgs e) { UpdateAgeWarning(); }
        private void CompressInput_CheckedChanged(object sender, EventArgs e) { UpdateCompressionControls(); }
        /// <summary>
        /// Validates the AGE setup again on each compression toggle, so a fix made elsewhere shows
        /// up without reopening the dialog. Encryption can be ticked only while compression is on
        /// and AGE is valid. Turning compression off also clears the encryption tick.
        /// </summary>
        private void UpdateCompressionControls()
        {
            string error;
            _ageConfigurationValid = AgeService.TryValidateBackupConfiguration(out error);
            _ageConfigurationError = error;
            _encryptInput.Enabled = _compressInput.Checked && _ageConfigurationValid;
            if (!_compressInput.Checked) _encryptInput.Checked = false;
            UpdateAgeWarning();
        }
        private void UpdateAgeWarning()
        {
            // The red label shows the AGE problem when compression is on but AGE is not usable.
            // Otherwise it shows the key-loss reminder, and only while encryption is actually
            // ticked and enabled.
            var problem = _compressInput.Checked && !_ageConfigurationValid;
            _ageWarningLabel.Text = problem
                ? GetAgeUnavailableMessage()
                : "AGE requires a configured recipient, executable, and matching identity key. Losing the key means losing these backups.";
            _ageWarningLabel.Visible = problem || (_encryptInput.Enabled && _encryptInput.Checked);
        }

        private string GetAgeUnavailableMessage()
        {
            // Strips a leading "AGE encryption is enabled, but " from the service error so it
            // reads after the new lead-in. "AGE encryption is enabled, but X" becomes "AGE
            // encryption is unavailable. X". An empty or whitespace error gives the settings hint
            // instead.
            var error = _ageConfigurationError ?? string.Empty;
            const string prefix = "AGE encryption is enabled, but ";
            if (error.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                error = error.Substring(prefix.Length);
            return string.IsNullOrWhiteSpace(error)
                ? "AGE encryption is unavailable. Open Encrypter > Settings and configure AGE."
                : "AGE encryption is unavailable. " + error;
        }

        /// <summary>
        /// ItemCheck fires before the item's checked state changes, so CheckedItems would still
        /// hold the old set. BeginInvoke defers the estimate until after the change. Before the
        /// handle exists there is nothing to post to, so the event is ignored.
        /// </summary>
        private void SourceList_ItemCheck(object sender, ItemCheckEventArgs e)
        {
            if (!IsHandleCreated || IsDisposed || Disposing) return;
            BeginInvoke((MethodInvoker)delegate { BeginEstimate(); });
        }

        private void BeginEstimate()
        {
            // Cancelling the previous run first means only the latest set of checked folders can
            // update the label.
            if (IsDisposed || Disposing) return;
            if (_estimateCancellation != null)
            {
                _estimateCancellation.Cancel();
                _estimateCancellation.Dispose();
            }
            var cancellation = new CancellationTokenSource();
            _estimateCancellation = cancellation;
            // The checked paths are copied on the UI thread, because the worker must not touch the
            // control.
            var paths = _sourceList.CheckedItems.Cast<string>().ToList();
            _estimateLabel.Text = "Calculating estimated size...";
            // The closure captures the local cancellation rather than the field, so a newer run
            // replacing the field does not change which token this run checks.
            Task.Run(() =>
            {
                long total = 0;
                foreach (var path in paths)
                {
                    // Cancellation is checked between folders, and the token is also passed into
                    // each folder scan.
                    cancellation.Token.ThrowIfCancellationRequested();
                    total += BackuperService.EstimateFolderSize(path, cancellation.Token);
                }
                return total;
            }, cancellation.Token).ContinueWith(task =>
            {
                // This continuation runs on the thread pool. Canceled or faulted runs leave the
                // label as it is, and a closed or not-yet-shown form gets nothing.
                if (IsDisposed || Disposing || !IsHandleCreated || task.IsCanceled || task.IsFaulted) return;
                // The form can close between the checks above and BeginInvoke. The two caught
                // exceptions cover that, so a late result is simply dropped.
                try
                {
                    BeginInvoke((MethodInvoker)delegate
                    {
                        if (IsDisposed || Disposing) return;
                        var size = BackuperService.FormatBytes(task.Result);
                        // Assumes 30 MiB/s and rounds up to whole minutes, with at least 1 for any
                        // non-zero size. For example, 3 GiB (3221225472 bytes) gives 102.4
                        // seconds, 1.71 minutes, so 2. A 100 MB total still shows 1. "Under a
                        // minute" appears only for zero bytes.
                        var minutes = task.Result == 0 ? 0 : Math.Max(1, (int)Math.Ceiling(task.Result / (30.0 * 1048576) / 60));
                        _estimateLabel.Text = "Estimated space: " + size + "\r\nEstimated first run: " + (minutes == 0 ? "under a minute" : minutes + " minute(s) at ~30 MB/s") + ".";
                    });
                }
                catch (ObjectDisposedException) { }
                catch (InvalidOperationException) { }
            }, TaskScheduler.Default);
        }

        private void Save_Click(object sender, EventArgs e)
        {
            // Every checked row becomes an enabled source. Unchecked rows are not saved at all.
            var sources = _sourceList.CheckedItems.Cast<string>().Select(path => new BackuperSource { Path = path, Enabled = true }).ToList();
            var destination = _destinationInput.SelectedItem as BackuperDestination;
            var definition = _working.Clone();
            // Keeps an existing Id so an edit updates the same definition, and only an empty Id
            // gets a new GUID.
            definition.Id = string.IsNullOrWhiteSpace(definition.Id) ? Guid.NewGuid().ToString("N") : definition.Id;
            definition.Name = _nameInput.Text.Trim();
            definition.Sources = sources;
            definition.DestinationId = destination == null ? string.Empty : destination.Id;
            // The schedule is re-read from the controls rather than trusted from _working, using
            // the same rules as ScheduleInput_ValueChanged.
            definition.ScheduleKind = GetScheduleKind();
            definition.ScheduleTimeMinutes = (_timeInput.Value.Hour * 60) + _timeInput.Value.Minute;
            definition.ScheduleDay = definition.ScheduleKind == BackuperScheduleKind.Monthly ? (int)_monthDayInput.Value : Math.Max(0, _dayInput.SelectedIndex);
            definition.EveryHours = (int)_everyHoursInput.Value;
            definition.RetentionCount = (int)_retentionInput.Value;
            definition.Enabled = _enabledInput.Checked;
            definition.CompressBackup = _compressInput.Checked;
            // No compression means no encryption. When the encrypt box is disabled because AGE
            // failed validation, the stored choice is kept instead of reading the greyed box.
            definition.EncryptWithAge = _compressInput.Checked && (_encryptInput.Enabled ? _encryptInput.Checked : _working.EncryptWithAge);
            // Normalization runs before validation so the service checks the values that will
            // actually be stored.
            definition.Normalize();
            var validation = BackuperService.ValidateBackup(definition, destination);
            if (!string.IsNullOrWhiteSpace(validation))
            {
                // A non-empty validation message keeps the dialog open with nothing returned, so
                // the user can correct the input.
                MessageBox.Show(this, validation, "Create backup", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            Definition = definition;
            RunNowAfterSave = _runNowInput.Checked;
            // Setting DialogResult ends ShowDialog with OK. Close follows it explicitly.
            DialogResult = DialogResult.OK;
            Close();
        }

        /// <summary>
        /// With no selection, the kind reads as Manual.
        /// </summary>
        private BackuperScheduleKind GetScheduleKind() { return _scheduleInput.SelectedItem == null ? BackuperScheduleKind.Manual : ((ScheduleOption)_scheduleInput.SelectedItem).Kind; }
        /// <summary>
        /// A new backup defaults to daily at 2:00 AM (120 minutes), enabled, keeping 30 versions,
        /// with a 6-hour interval preset for when the kind is switched.
        /// </summary>
        private static BackuperDefinition CreateDefault() { return new BackuperDefinition { Id = Guid.NewGuid().ToString("N"), Sources = new List<BackuperSource>(), History = new List<BackuperHistoryEntry>(), ScheduleKind = BackuperScheduleKind.Daily, ScheduleTimeMinutes = 120, ScheduleDay = 0, EveryHours = 6, RetentionCount = 30, Enabled = true }; }
        private static Panel CreateHeader(string title, string subtitle) { return new Panel { Dock = DockStyle.Top, Height = 76, BackColor = Color.FromArgb(15, 76, 129), Controls = { new Label { AutoSize = true, Location = new Point(24, 12), Text = title, ForeColor = Color.White, Font = new Font("Segoe UI Semibold", 16F) }, new Label { AutoSize = true, Location = new Point(26, 44), Text = subtitle, ForeColor = Color.FromArgb(186, 230, 253) } } }; }
        private static TextBox CreateTextBox(Point location, Size size) { return new TextBox { Location = location, Size = size, BorderStyle = BorderStyle.FixedSingle }; }
        private static Button CreateButton(string text, Point location, Size size) { return new Button { Text = text, Location = location, Size = size, FlatStyle = FlatStyle.System }; }
        private static Label CreateLabel(string text, Point location, bool bold) { return new Label { AutoSize = true, Location = location, Text = text, ForeColor = Color.FromArgb(30, 41, 59), Font = bold ? new Font("Segoe UI Semibold", 9F) : new Font("Segoe UI", 9F) }; }
        private static Label CreateLabel(string text, Point location, Color color) { return new Label { AutoSize = true, Location = location, Text = text, ForeColor = color }; }
        /// <summary>
        /// Combo item pairing a schedule kind with its label. ToString supplies the displayed text,
        /// and PopulateSchedule and GetScheduleKind match on Kind.
        /// </summary>
        private sealed class ScheduleOption
        {
            internal ScheduleOption(BackuperScheduleKind kind, string text) { Kind = kind; Text = text; }
            internal BackuperScheduleKind Kind { get; private set; }
            private string Text { get; set; }
            public override string ToString() { return Text; }
        }
    }
}
