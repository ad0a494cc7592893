/*
 * Finds files that can be freed, shows them in a grid grouped by category, and deletes only the
 * ticked ones. A scan runs in CleanerScanService, and its progress reports arrive on the UI thread
 * to fill _result category by category and rebuild the grid; the finished result then replaces it.
 * Each row carries its CleanerItem in Tag, so ticking a box writes IsSelected back to the item and
 * the summary is recomputed from _result. A non-null _cancellation marks a running job: SetBusy
 * creates it, SetIdle disposes and clears it, and while it exists the scan and clean buttons
 * cancel instead of starting.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;

namespace Toolbox
{
    /// <summary>
    /// The Cleaner window: scans, shows the items grouped by category, and deletes only what the
    /// user ticked. One scan or clean runs at a time; its button turns into Stop or Cancel.
    /// </summary>
    internal sealed class CleanerForm : Form
    {
        private static readonly Color HeaderColor = Color.FromArgb(15, 118, 110);
        private static readonly Color MutedColor = Color.FromArgb(100, 116, 139);

        /// <summary>
        /// Doubles as the Stop button while a scan runs; the click handler tells the two roles
        /// apart by whether _cancellation is set.
        /// </summary>
        private readonly Button _scanButton;
        private readonly Button _selectAllButton;
        /// <summary>
        /// Doubles as the Cancel button during a clean, the same way.
        /// </summary>
        private readonly Button _cleanButton;
        private readonly Button _settingsButton;
        private readonly CleanerProgressBar _progressBar;
        private readonly Label _progressLabel;
        private readonly Label _summaryLabel;
        private readonly DataGridView _grid;
        /// <summary>
        /// Filled from progress reports while a scan runs, then replaced by the finished result, so
        /// the summary's totals always match the rows on screen.
        /// </summary>
        private CleanerScanResult _result = new CleanerScanResult();
        /// <summary>
        /// Set by SetBusy and cleared by SetIdle; the click handlers, ScanProgress and
        /// OnFormClosing all test it.
        /// </summary>
        private CancellationTokenSource _cancellation;

        internal CleanerForm()
        {
            Text = "Cleaner";
            StartPosition = FormStartPosition.CenterScreen;
            ClientSize = new Size(980, 620);
            MinimumSize = new Size(760, 420);
            BackColor = Color.White;
            Font = new Font("Segoe UI", 9F);

            Panel headerPanel = new Panel();
            headerPanel.Dock = DockStyle.Top;
            headerPanel.Height = 76;
            headerPanel.BackColor = HeaderColor;
            // Added first so the docked panel has its full width before the right-anchored
            // settings button is placed in it.
            Controls.Add(headerPanel);
            headerPanel.Controls.Add(CreateLabel("Cleaner", new Point(24, 13), Color.White, new Font("Segoe UI Semibold", 16F)));
            headerPanel.Controls.Add(CreateLabel("Find temporary, duplicate, large and downloaded files, review them, then clean.", new Point(26, 44), Color.FromArgb(204, 251, 241), null));

            _settingsButton = new Button();
            _settingsButton.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            _settingsButton.Location = new Point(924, 24);
            _settingsButton.Size = new Size(32, 28);
            _settingsButton.Image = ToolboxIcons.CreateSettingsGlyph();
            _settingsButton.FlatStyle = FlatStyle.Flat;
            _settingsButton.BackColor = HeaderColor;
            _settingsButton.FlatAppearance.BorderColor = Color.FromArgb(153, 246, 228);
            _settingsButton.AccessibleName = "Open Cleaner settings";
            _settingsButton.Click += SettingsButton_Click;
            headerPanel.Controls.Add(_settingsButton);
            new ToolTip().SetToolTip(_settingsButton, "Open Cleaner settings");

            _scanButton = CreateButton("Start scan", ToolboxIcons.CreateCleanerStartGlyph(), new Point(24, 92));
            _scanButton.Click += ScanButton_Click;
            Controls.Add(_scanButton);

            _progressBar = new CleanerProgressBar();
            _progressBar.Location = new Point(144, 95);
            _progressBar.Width = 260;
            Controls.Add(_progressBar);

            _progressLabel = CreateLabel("Start a scan to see what can be removed.", new Point(414, 98), MutedColor, null);
            _progressLabel.AutoSize = false;
            _progressLabel.AutoEllipsis = true;
            _progressLabel.Size = new Size(542, 18);
            _progressLabel.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            Controls.Add(_progressLabel);

            _grid = new DataGridView();
            _grid.Location = new Point(24, 132);
            _grid.Size = new Size(932, 420);
            _grid.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            _grid.BackgroundColor = Color.White;
            _grid.BorderStyle = BorderStyle.FixedSingle;
            _grid.AllowUserToAddRows = false;
            _grid.AllowUserToDeleteRows = false;
            _grid.AllowUserToResizeRows = false;
            _grid.RowHeadersVisible = false;
            _grid.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
            // Column 0 is the check box; CreateRow, Grid_CellPainting and Grid_CellValueChanged
            // all rely on that index.
            _grid.Columns.Add(new DataGridViewCheckBoxColumn { Name = "Selected", HeaderText = string.Empty, Width = 30 });
            AddTextColumn("Name", 250, DataGridViewContentAlignment.MiddleLeft);
            AddTextColumn("Size", 80, DataGridViewContentAlignment.MiddleRight);
            AddTextColumn("Modified", 120, DataGridViewContentAlignment.MiddleLeft);
            AddTextColumn("Location", 240, DataGridViewContentAlignment.MiddleLeft);
            AddTextColumn("Details", 200, DataGridViewContentAlignment.MiddleLeft);
            // Details takes whatever width is left, so the columns fill the grid when the window
            // is resized.
            _grid.Columns["Details"].AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill;
            // A check box commits only when its cell loses focus unless the edit is committed at
            // once, and the summary should follow every tick.
            _grid.CurrentCellDirtyStateChanged += (sender, args) => _grid.CommitEdit(DataGridViewDataErrorContexts.Commit);
            _grid.CellValueChanged += Grid_CellValueChanged;
            _grid.CellPainting += Grid_CellPainting;
            Controls.Add(_grid);

            _summaryLabel = CreateLabel(string.Empty, new Point(24, 574), Color.FromArgb(30, 41, 59), null);
            _summaryLabel.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
            Controls.Add(_summaryLabel);

            _selectAllButton = CreateButton("Select all", ToolboxIcons.CreateCleanerSelectAllGlyph(), new Point(726, 566));
            _selectAllButton.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
            _selectAllButton.Click += SelectAllButton_Click;
            Controls.Add(_selectAllButton);

            _cleanButton = CreateButton("Clean", ToolboxIcons.CreateCleanerCleanGlyph(), new Point(846, 566));
            _cleanButton.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
            _cleanButton.Click += CleanButton_Click;
            Controls.Add(_cleanButton);

            // Shows zero totals from the empty result until the first scan.
            UpdateSummary();
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            // A scan or clean still running stops with the window; its task ends on its own.
            if (_cancellation != null)
            {
                _cancellation.Cancel();
            }

            base.OnFormClosing(e);
        }

        private async void ScanButton_Click(object sender, EventArgs e)
        {
            // A click while a job runs is the Stop action: it only signals cancellation, and the
            // awaiting call of the running job does the cleanup.
            if (_cancellation != null)
            {
                _cancellation.Cancel();
                return;
            }

            // The old result is dropped and the grid emptied before the scan, so progress reports
            // fill it from scratch.
            _result = new CleanerScanResult();
            RebuildGrid();
            // SetBusy must run before the token is read below, because it creates the token
            // source.
            SetBusy(_scanButton, "Stop", ToolboxIcons.CreateCleanerStopGlyph());
            // A Progress<T> created on the UI thread posts each report back to it, so ScanProgress
            // may touch controls.
            Progress<CleanerCategoryProgress> progress = new Progress<CleanerCategoryProgress>(ScanProgress);
            try
            {
                // The finished result replaces the one built from progress reports.
                _result = await CleanerScanService.AnalyzeAsync(progress, _cancellation.Token);
                _progressBar.Value = 100;
                _progressLabel.Text = "Scan complete in " + _result.Duration.TotalSeconds.ToString("0.0") + " s.";
            }
            catch (OperationCanceledException)
            {
                _progressLabel.Text = "Scan stopped.";
            }
            catch (Exception exception)
            {
                _progressLabel.Text = "The scan failed: " + exception.Message;
            }

            // Closing the window stops the scan; by the time it ends the controls are gone.
            if (IsDisposed)
            {
                return;
            }

            // Reached however the scan ended, so the button turns back into Start and the grid
            // shows the final or partial result.
            SetIdle(_scanButton, "Start scan", ToolboxIcons.CreateCleanerStartGlyph());
            RebuildGrid();
        }

        /// <summary>
        /// Progress from the thread pool arrives here on the UI thread. Total 0 means the category
        /// is still being listed, which has no measurable progress, so the bar runs as a marquee.
        /// </summary>
        private void ScanProgress(CleanerCategoryProgress report)
        {
            // Reports are posted asynchronously and can land after SetIdle or after the window
            // closes; a null token source means the scan is over, so late reports are ignored.
            if (_cancellation == null || IsDisposed)
            {
                return;
            }

            ShowProgress(report);
            if (report.Items != null)
            {
                // Each report that carries items replaces that category's whole list, so repeated
                // reports for one category never duplicate rows.
                _result.Items[report.Category] = report.Items.ToList();
                RebuildGrid();
            }
        }

        private void ShowProgress(CleanerCategoryProgress report)
        {
            if (IsDisposed)
            {
                return;
            }

            // Using a marquee when Total is 0 also keeps the division below from running with a
            // zero divisor.
            _progressBar.IsMarquee = report.Total == 0;
            // 100L makes the product a long, so large counts cannot overflow; for example, 3 of 8
            // done gives 300 / 8 = 37.
            _progressBar.Value = report.Total == 0 ? 0 : (int)(100L * report.Completed / report.Total);
            _progressLabel.Text = report.Message;
        }

        private void SelectAllButton_Click(object sender, EventArgs e)
        {
            // Items that cannot be deleted are never ticked.
            foreach (CleanerItem item in _result.Items.Values.SelectMany(items => items).Where(item => item.CanDelete))
            {
                item.IsSelected = true;
            }

            // The grid is rebuilt so every new tick shows and the summary is recomputed.
            RebuildGrid();
        }

        private async void CleanButton_Click(object sender, EventArgs e)
        {
            if (_cancellation != null)
            {
                _cancellation.Cancel();
                return;
            }

            // Takes a snapshot of the ticked deletable items; the later counts and removal use
            // this list, not the grid.
            List<CleanerItem> selected = _result.Items.Values.SelectMany(items => items).Where(item => item.CanDelete && item.IsSelected).ToList();
            if (selected.Count == 0)
            {
                _progressLabel.Text = "Tick the files to remove first.";
                return;
            }

            // The byte total comes from _result, the same figure the summary line shows.
            string question = "Delete " + selected.Count + " selected file(s), " + BackuperService.FormatBytes(_result.SelectedBytes) + "? They are deleted permanently, not moved to the Recycle Bin.";
            if (MessageBox.Show(this, question, "Cleaner", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes)
            {
                return;
            }

            SetBusy(_cleanButton, "Cancel", ToolboxIcons.CreateCleanerCancelGlyph());
            try
            {
                // Progress goes only to ShowProgress, because deletion changes the grid only after
                // it ends.
                int deleted = await CleanerScanService.DeleteSelectedAsync(selected, new Progress<CleanerCategoryProgress>(ShowProgress), _cancellation.Token);
                _progressLabel.Text = "Removed " + deleted + " of " + selected.Count + " selected file(s).";
            }
            catch (OperationCanceledException)
            {
                // After a cancel, the removed count is found by checking which selected files no
                // longer exist on disk.
                _progressLabel.Text = "Cleaning cancelled. Removed " + selected.Count(item => !File.Exists(item.FullPath)) + " file(s).";
            }
            catch (Exception exception)
            {
                _progressLabel.Text = "Cleaning failed: " + exception.Message;
            }

            if (IsDisposed)
            {
                return;
            }

            // Only files that are really gone leave the list; a file that could not be deleted
            // stays ticked so the user sees it.
            foreach (List<CleanerItem> items in _result.Items.Values)
            {
                // Checking the disk rather than trusting the returned count handles success,
                // failure and cancellation the same way.
                items.RemoveAll(item => selected.Contains(item) && !File.Exists(item.FullPath));
            }

            // The button returns to Clean, and the grid is rebuilt from the trimmed lists, which
            // also refreshes the summary.
            SetIdle(_cleanButton, "Clean", ToolboxIcons.CreateCleanerCleanGlyph());
            RebuildGrid();
        }

        private void SettingsButton_Click(object sender, EventArgs e)
        {
            using (CleanerSettingsForm form = new CleanerSettingsForm())
            {
                // Settings are saved only on OK; results already shown stay until the next scan.
                if (form.ShowDialog(this) == DialogResult.OK)
                {
                    form.SaveSettings();
                    _progressLabel.Text = "Settings saved. The next scan uses them.";
                }
            }
        }

        /// <summary>
        /// Headings and informational rows show no check box. Swapping their cell for a text cell
        /// would be the usual way, but Mono's grid loses the row's other values when a cell is
        /// replaced, so the box is simply not painted.
        /// </summary>
        private void Grid_CellPainting(object sender, DataGridViewCellPaintingEventArgs e)
        {
            // Only body cells of the check-box column are examined; header cells and other columns
            // keep their default painting.
            CleanerItem item = e.RowIndex < 0 || e.ColumnIndex != 0 ? null : _grid.Rows[e.RowIndex].Tag as CleanerItem;
            if (e.RowIndex >= 0 && e.ColumnIndex == 0 && (item == null || !item.CanDelete))
            {
                // Painting just the background leaves the cell empty, and Handled stops the grid
                // from drawing the box over it.
                e.PaintBackground(e.CellBounds, false);
                e.Handled = true;
            }
        }

        private void Grid_CellValueChanged(object sender, DataGridViewCellEventArgs e)
        {
            // Heading rows have no CleanerItem in Tag, so changes to them are ignored.
            CleanerItem item = e.RowIndex < 0 ? null : _grid.Rows[e.RowIndex].Tag as CleanerItem;
            if (item != null && e.ColumnIndex == 0)
            {
                // Convert.ToBoolean turns a null cell value into false.
                item.IsSelected = Convert.ToBoolean(_grid.Rows[e.RowIndex].Cells[0].Value);
                UpdateSummary();
            }
        }

        /// <summary>
        /// Rows are rebuilt from _result in category order. Each category gets a shaded heading
        /// row; items keep the order the service returned, so duplicate groups stay together.
        /// </summary>
        private void RebuildGrid()
        {
            List<DataGridViewRow> rows = new List<DataGridViewRow>();
            // Categories appear in the enum's declared order, not in the order the reports
            // arrived; categories not yet in _result are skipped.
            foreach (CleanerCategory category in Enum.GetValues(typeof(CleanerCategory)))
            {
                List<CleanerItem> items;
                if (!_result.Items.TryGetValue(category, out items))
                {
                    continue;
                }

                // A heading such as "Duplicate files  (3)" counts every item in its category,
                // deletable or not.
                DataGridViewRow heading = CreateRow(false, GetCategoryTitle(category) + "  (" + items.Count + ")", string.Empty, string.Empty, string.Empty, string.Empty);
                heading.DefaultCellStyle.BackColor = Color.FromArgb(240, 253, 250);
                heading.DefaultCellStyle.Font = new Font("Segoe UI Semibold", 9F);
                // The heading is read-only and has no Tag, so it can never be ticked.
                heading.ReadOnly = true;
                rows.Add(heading);
                foreach (CleanerItem item in items)
                {
                    // Files without a date (apps, feature packages) show none instead of year 1.
                    string modified = item.LastWriteTime == DateTime.MinValue ? string.Empty : item.LastWriteTime.ToString("g");
                    // With a group id, Details gets the id and a colon as a prefix, so members of
                    // one duplicate set can be matched.
                    string details = string.IsNullOrEmpty(item.GroupId) ? item.Details : item.GroupId + ": " + item.Details;
                    // A size of 0 or less shows as a blank cell.
                    DataGridViewRow row = CreateRow(item.CanDelete, item.Name, item.SizeBytes > 0 ? BackuperService.FormatBytes(item.SizeBytes) : string.Empty, modified, item.FullPath, details);
                    row.Tag = item;
                    // Only deletable rows get a check value; the rest keep none and are painted
                    // empty.
                    if (item.CanDelete)
                    {
                        row.Cells[0].Value = item.IsSelected;
                    }

                    rows.Add(row);
                }
            }

            // Rows are built first and added in a single AddRange, so the grid is replaced in one
            // step.
            _grid.Rows.Clear();
            _grid.Rows.AddRange(rows.ToArray());
            // Clearing the selection avoids a highlighted first row after each rebuild.
            _grid.ClearSelection();
            UpdateSummary();
        }

        private DataGridViewRow CreateRow(bool canDelete, params string[] texts)
        {
            DataGridViewRow row = new DataGridViewRow();
            // CreateCells makes one cell per grid column, so the texts map to columns 1 onward,
            // after the check box.
            row.CreateCells(_grid);
            // A read-only check box cannot be ticked; together with the painting, this hides the
            // box on headings and informational rows.
            row.Cells[0].ReadOnly = !canDelete;
            for (int index = 0; index < texts.Length; index++)
            {
                row.Cells[index + 1].Value = texts[index];
                row.Cells[index + 1].ReadOnly = true;
            }

            return row;
        }

        private void UpdateSummary()
        {
            // The disk part appears only when the scan reported a total disk size, so it is left
            // out before any scan.
            string disk = _result.DiskTotalBytes > 0
                ? "Disk: " + BackuperService.FormatBytes(_result.DiskUsedBytes) + " used of " + BackuperService.FormatBytes(_result.DiskTotalBytes) + ".   "
                : string.Empty;
            _summaryLabel.Text = disk + "Can be removed: " + BackuperService.FormatBytes(_result.CandidateBytes) + ".   Selected: " + _result.SelectedCount + " file(s), " + BackuperService.FormatBytes(_result.SelectedBytes) + ".";
        }

        /// <summary>
        /// While a scan or clean runs, only its own button (now Stop or Cancel) stays enabled.
        /// </summary>
        private void SetBusy(Button button, string text, Image image)
        {
            // The running job reads its token from this new source, and its presence turns the
            // scan and clean buttons into cancel actions.
            _cancellation = new CancellationTokenSource();
            foreach (Button other in new[] { _scanButton, _selectAllButton, _cleanButton, _settingsButton })
            {
                other.Enabled = other == button;
            }

            button.Text = text;
            button.Image = image;
            // Ticking is held back until the scan or clean is over.
            _grid.ReadOnly = true;
        }

        private void SetIdle(Button button, string text, Image image)
        {
            // Disposing and clearing the source lets the next click start a new job instead of
            // cancelling one.
            _cancellation.Dispose();
            _cancellation = null;
            foreach (Button other in new[] { _scanButton, _selectAllButton, _cleanButton, _settingsButton })
            {
                other.Enabled = true;
            }

            button.Text = text;
            button.Image = image;
            _grid.ReadOnly = false;
            // The marquee could still be on if the last report had no total.
            _progressBar.IsMarquee = false;
        }

        private static string GetCategoryTitle(CleanerCategory category)
        {
            // Any category not named below falls through to the installed-apps title.
            switch (category)
            {
                case CleanerCategory.TempCache:
                    return "Temporary and cache files";
                case CleanerCategory.DuplicateFiles:
                    return "Duplicate files";
                case CleanerCategory.LargeFiles:
                    return "Large files";
                case CleanerCategory.Downloads:
                    return "Downloads";
                case CleanerCategory.SystemFeaturePackages:
                    return "Windows feature packages (info)";
                default:
                    return "Installed apps (info)";
            }
        }

        private void AddTextColumn(string name, int width, DataGridViewContentAlignment alignment)
        {
            DataGridViewTextBoxColumn column = new DataGridViewTextBoxColumn { Name = name, HeaderText = name, Width = width };
            column.DefaultCellStyle.Alignment = alignment;
            _grid.Columns.Add(column);
        }

        private static Label CreateLabel(string text, Point location, Color color, Font font)
        {
            Label label = new Label();
            label.AutoSize = true;
            label.Location = location;
            label.Text = text;
            label.ForeColor = color;
            // With no font given, the label keeps the font inherited from its parent.
            if (font != null)
            {
                label.Font = font;
            }

            return label;
        }

        /// <summary>
        /// FlatStyle.System would hide the glyph, so these buttons use the standard style.
        /// </summary>
        private static Button CreateButton(string text, Image image, Point location)
        {
            Button button = new Button();
            button.Text = text;
            button.Image = image;
            // The glyph is drawn to the left of the text.
            button.TextImageRelation = TextImageRelation.ImageBeforeText;
            button.Location = location;
            button.Size = new Size(110, 28);
            button.FlatStyle = FlatStyle.Standard;
            return button;
        }
    }
}
