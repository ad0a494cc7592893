/*
 * Shows a fixed-size dialog for creating or editing one backup destination, and enables Save only
 * after a test of the current field values passes. The constructor places every control at fixed
 * pixel positions, Populate fills them from a clone of the given destination or from a new one,
 * and only then are the text-change handlers attached. Choosing a provider shows, hides and
 * relabels one shared set of rows, so the endpoint, remote folder and client path boxes mean
 * different things for WinSCP and for Google Drive. Test and Connect pass the values from
 * ReadDestination to service calls, and Save stores those values in Destination and closes with
 * OK.
 */
using System;
using System.Drawing;
using System.Threading;
using System.Windows.Forms;

namespace Toolbox
{
    internal sealed class BackuperDestinationForm : Form
    {
        private readonly TextBox _nameInput;
        private readonly ComboBox _kindInput;
        private readonly Label _pathLabel;
        private readonly TextBox _pathInput;
        /// <summary>
        /// Holds the WinSCP saved site name, or the Drive folder name for Google Drive, which
        /// Connect fills in and which is read-only in simple mode.
        /// </summary>
        private readonly Label _endpointLabel;
        private readonly TextBox _endpointInput;
        /// <summary>
        /// Holds the existing remote folder for WinSCP, or the Drive folder ID for Google Drive;
        /// ReadDestination copies it into both RemoteFolder and GoogleDriveFolderId for Google.
        /// </summary>
        private readonly Label _remoteFolderLabel;
        private readonly TextBox _remoteFolderInput;
        /// <summary>
        /// Holds the WinSCP.com path, or the OAuth credentials JSON path in advanced Google mode.
        /// </summary>
        private readonly Label _clientPathLabel;
        private readonly TextBox _clientPathInput;
        private readonly Label _providerHelpLabel;
        private readonly Button _browseButton;
        private readonly Button _clientBrowseButton;
        private readonly Button _connectButton;
        private readonly LinkLabel _advancedLink;
        private readonly Button _testButton;
        private readonly Button _saveButton;
        private readonly Label _testLabel;
        /// <summary>
        /// Set only from a test result whose edit count still matched, and cleared by every edit;
        /// SaveButton_Click refuses to save while it is false.
        /// </summary>
        private bool _testPassed;
        /// <summary>
        /// Counts field edits, provider changes and mode toggles, so a test that was still running
        /// when one of them came cannot pass the changed values.
        /// </summary>
        private int _editCount;
        /// <summary>
        /// Chooses between the simple and advanced Google Drive connection flows, and decides
        /// whether ReadDestination keeps ClientPath for Google.
        /// </summary>
        private bool _advancedGoogleMode;

        /// <summary>
        /// A null destination means a new one. Populate works on destination.Clone() rather than on
        /// the passed instance, and Destination is replaced only on Save.
        /// </summary>
        internal BackuperDestinationForm(BackuperDestination destination)
        {
            Text = destination == null ? "New Backuper Destination" : "Edit Backuper Destination";
            Icon = ToolboxIcons.CreateBackuperIcon();
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            ShowInTaskbar = false;
            ClientSize = new Size(680, 520);
            BackColor = Color.White;
            Font = new Font("Segoe UI", 9F);

            Controls.Add(CreateHeader("Destination", "Test the connection before saving it."));

            Controls.Add(CreateLabel("Destination name", new Point(28, 98), true));
            _nameInput = CreateTextBox(new Point(28, 122), new Size(300, 26));
            Controls.Add(_nameInput);

            Controls.Add(CreateLabel("Provider", new Point(352, 98), true));
            _kindInput = new ComboBox
            {
                DropDownStyle = ComboBoxStyle.DropDownList,
                Location = new Point(352, 122),
                Size = new Size(300, 26)
            };
            _kindInput.Items.AddRange(new object[]
            {
                new DestinationOption(BackuperDestinationKind.LocalFolder, "Local folder"),
                new DestinationOption(BackuperDestinationKind.GoogleDrive, "Google Drive"),
                new DestinationOption(BackuperDestinationKind.ScpWinScp, "FTP / FTPS / SFTP (WinSCP)")
            });
            _kindInput.SelectedIndexChanged += KindInput_SelectedIndexChanged;
            Controls.Add(_kindInput);

            // The local folder row shares its position with the WinSCP and Drive endpoint row at
            // (28,172). KindInput_SelectedIndexChanged keeps only one of the two visible.
            _pathLabel = CreateLabel("Local folder", new Point(28, 172), true);
            Controls.Add(_pathLabel);
            _pathInput = CreateTextBox(new Point(28, 196), new Size(558, 26));
            _browseButton = new Button
            {
                Text = "Browse...",
                Location = new Point(592, 196),
                Size = new Size(60, 26),
                FlatStyle = FlatStyle.System
            };
            _browseButton.Click += BrowseButton_Click;
            Controls.Add(_pathInput);
            Controls.Add(_browseButton);

            _endpointLabel = CreateLabel("WinSCP saved site", new Point(28, 172), true);
            Controls.Add(_endpointLabel);
            _endpointInput = CreateTextBox(new Point(28, 196), new Size(300, 26));
            Controls.Add(_endpointInput);
            _remoteFolderLabel = CreateLabel("Existing remote folder", new Point(352, 172), true);
            Controls.Add(_remoteFolderLabel);
            _remoteFolderInput = CreateTextBox(new Point(352, 196), new Size(300, 26));
            Controls.Add(_remoteFolderInput);
            _clientPathLabel = CreateLabel("WinSCP.com path", new Point(28, 246), true);
            Controls.Add(_clientPathLabel);
            _clientPathInput = CreateTextBox(new Point(28, 270), new Size(558, 26));
            Controls.Add(_clientPathInput);
            _clientBrowseButton = new Button
            {
                Text = "Browse...",
                Location = new Point(592, 270),
                Size = new Size(60, 26),
                FlatStyle = FlatStyle.System
            };
            _clientBrowseButton.Click += ClientBrowseButton_Click;
            Controls.Add(_clientBrowseButton);

            _providerHelpLabel = new Label
            {
                AutoSize = false,
                Location = new Point(28, 320),
                Size = new Size(624, 70),
                ForeColor = Color.FromArgb(71, 85, 105)
            };
            Controls.Add(_providerHelpLabel);

            _advancedLink = new LinkLabel
            {
                AutoSize = true,
                Location = new Point(28, 300),
                LinkColor = Color.FromArgb(15, 76, 129),
                Text = "Advanced connection setup...",
                Visible = false
            };
            _advancedLink.LinkClicked += AdvancedLink_LinkClicked;
            Controls.Add(_advancedLink);

            // Hidden until Google Drive is selected; it runs the browser sign-in and folder choice
            // that fill the Drive folder boxes.
            _connectButton = new Button
            {
                Text = "Connect",
                Location = new Point(28, 398),
                Size = new Size(150, 30),
                FlatStyle = FlatStyle.System,
                Visible = false
            };
            _connectButton.Click += ConnectButton_Click;
            Controls.Add(_connectButton);

            _testLabel = new Label
            {
                AutoSize = false,
                Location = new Point(28, 458),
                Size = new Size(430, 28),
                ForeColor = Color.FromArgb(100, 116, 139),
                Text = "Run a destination test before saving."
            };
            Controls.Add(_testLabel);

            _testButton = new Button
            {
                Text = "Test",
                Location = new Point(468, 456),
                Size = new Size(84, 30),
                FlatStyle = FlatStyle.System
            };
            _testButton.Click += TestButton_Click;
            Controls.Add(_testButton);

            // Starts disabled. Only a passing test whose edit count still matches enables it.
            _saveButton = new Button
            {
                Text = "Save",
                Location = new Point(560, 456),
                Size = new Size(92, 30),
                FlatStyle = FlatStyle.System,
                Enabled = false
            };
            _saveButton.Click += SaveButton_Click;
            Controls.Add(_saveButton);

            // Cancel closes through DialogResult without reading the fields, and the calling list
            // uses Destination only on OK.
            Button cancelButton = new Button
            {
                Text = "Cancel",
                DialogResult = DialogResult.Cancel,
                Location = new Point(560, 490),
                Size = new Size(92, 24),
                FlatStyle = FlatStyle.System
            };
            Controls.Add(cancelButton);
            CancelButton = cancelButton;

            // Populate runs before AttachDirtyHandlers, so filling the text boxes does not count
            // as an edit. Its provider selection still runs KindInput_SelectedIndexChanged, which
            // lays out the rows and shows the "Changes made" message.
            Populate(destination);
            AttachDirtyHandlers();
        }

        /// <summary>
        /// After construction this holds the populated copy, whose Id ReadDestination reuses. Save
        /// replaces it with the values read from the fields.
        /// </summary>
        internal BackuperDestination Destination { get; private set; }

        private void Populate(BackuperDestination destination)
        {
            // A new destination gets a fresh Id in "N" format, 32 hex digits with no dashes.
            // ReadDestination later reads back only Id from Destination.
            BackuperDestination source = destination == null
                ? new BackuperDestination
                {
                    Id = Guid.NewGuid().ToString("N"),
                    Kind = BackuperDestinationKind.LocalFolder,
                    Port = 0
                }
                : destination.Clone();

            Destination = source;
            // Advanced mode is inferred from a stored ClientPath, because ReadDestination keeps
            // ClientPath for Google only in advanced mode.
            _advancedGoogleMode = source.Kind == BackuperDestinationKind.GoogleDrive && !string.IsNullOrWhiteSpace(source.ClientPath);
            _nameInput.Text = source.Name ?? string.Empty;
            _pathInput.Text = source.Path ?? string.Empty;
            _endpointInput.Text = source.Endpoint ?? string.Empty;
            // For Google Drive the box shows GoogleDriveFolderId and falls back to RemoteFolder
            // when the ID is blank. For example, an ID of "abc" with RemoteFolder "Backups" shows
            // "abc", and an empty ID shows "Backups".
            _remoteFolderInput.Text = source.Kind == BackuperDestinationKind.GoogleDrive
                ? string.IsNullOrWhiteSpace(source.GoogleDriveFolderId) ? source.RemoteFolder ?? string.Empty : source.GoogleDriveFolderId
                : source.RemoteFolder ?? string.Empty;
            _clientPathInput.Text = source.ClientPath ?? string.Empty;

            // Setting SelectedIndex fires KindInput_SelectedIndexChanged, which lays out the rows
            // for the stored kind.
            bool selected = false;
            for (int index = 0; index < _kindInput.Items.Count; index++)
            {
                DestinationOption option = (DestinationOption)_kindInput.Items[index];
                if (option.Kind == source.Kind)
                {
                    _kindInput.SelectedIndex = index;
                    selected = true;
                    break;
                }
            }

            // A kind with no built-in option, such as AmazonS3, gets an extra option marked
            // unsupported. The saved kind is shown, but Test stays disabled, so Save can never be
            // enabled.
            if (!selected)
            {
                _kindInput.Items.Add(new DestinationOption(source.Kind, GetUnavailableKindText(source.Kind), false));
                _kindInput.SelectedIndex = _kindInput.Items.Count - 1;
            }
        }

        /// <summary>
        /// Only the five text boxes are wired here. Provider changes and mode toggles reach
        /// DirtyControl_Changed through KindInput_SelectedIndexChanged.
        /// </summary>
        private void AttachDirtyHandlers()
        {
            _nameInput.TextChanged += DirtyControl_Changed;
            _pathInput.TextChanged += DirtyControl_Changed;
            _endpointInput.TextChanged += DirtyControl_Changed;
            _remoteFolderInput.TextChanged += DirtyControl_Changed;
            _clientPathInput.TextChanged += DirtyControl_Changed;
        }

        /// <summary>
        /// Also fires on text set in code, such as the folder ID and name written by Connect, a
        /// browsed path, or the WinSCP.com path found automatically, so each of these also requires
        /// a new test.
        /// </summary>
        private void DirtyControl_Changed(object sender, EventArgs e)
        {
            // Any edit invalidates the earlier test, and one still running. Without this, Save would
            // store values that were never tested.
            _editCount++;
            _testPassed = false;
            _saveButton.Enabled = false;
            // Resets the colour to neutral grey from the green or red that a test result left.
            _testLabel.ForeColor = Color.FromArgb(100, 116, 139);
            _testLabel.Text = "Changes made. Run the destination test again before saving.";
        }

        /// <summary>
        /// Lays out the form for the selected option. Local shows the path row only. WinSCP shows
        /// the site, remote folder and WinSCP.com rows. Simple Google shows a read-only folder
        /// name, Connect and the Advanced link. Advanced Google adds the folder ID and OAuth JSON
        /// rows.
        /// </summary>
        private void KindInput_SelectedIndexChanged(object sender, EventArgs e)
        {
            DestinationOption option = _kindInput.SelectedItem as DestinationOption;
            // Every provider flag requires supported, so an unsupported option shows none of the
            // provider rows, only the compatibility help text.
            bool supported = option != null && option.Supported;
            bool local = supported && option.Kind == BackuperDestinationKind.LocalFolder;
            bool winScp = supported && option.Kind == BackuperDestinationKind.ScpWinScp;
            bool google = supported && option.Kind == BackuperDestinationKind.GoogleDrive;
            bool googleAdvanced = google && _advancedGoogleMode;

            _pathLabel.Visible = local;
            _pathInput.Visible = local;
            _browseButton.Visible = local;
            _endpointLabel.Visible = winScp || google;
            _endpointInput.Visible = winScp || google;
            _remoteFolderLabel.Visible = winScp || googleAdvanced;
            _remoteFolderInput.Visible = winScp || googleAdvanced;
            _clientPathLabel.Visible = winScp || googleAdvanced;
            _clientPathInput.Visible = winScp || googleAdvanced;
            _clientBrowseButton.Visible = winScp || googleAdvanced;
            _providerHelpLabel.Visible = !local;
            _connectButton.Visible = google;
            _connectButton.Text = google ? "Click here to Connect" : "Connect";
            _advancedLink.Visible = google;
            _advancedLink.Text = googleAdvanced ? "Use simple connection" : "Advanced connection setup...";
            _providerHelpLabel.Text = winScp
                ? "Create and verify the connection in WinSCP first, then save it as a site. Toolbox uses that site for credentials, keys, host fingerprints, and protocol settings. Prefer FTPS or SFTP; plain FTP is unencrypted."
                : google
                    ? googleAdvanced
                        ? "Advanced setup: enable Drive API and Picker API, configure OAuth consent, create a Desktop app OAuth client, and download its JSON. Select that JSON here, enter a folder name or ID, then click Connect."
                        : "Click Connect. Google opens its secure sign-in and Drive folder picker in your browser. Toolbox stores the refresh token encrypted for this Windows user."
                    : "This provider is retained only for compatibility with saved settings and cannot currently be used.";
            _endpointLabel.Text = googleAdvanced
                ? "Drive folder name"
                : google ? "Selected Drive folder" : "WinSCP saved site";
            // In simple mode the folder name can come only from Connect, not from typing.
            _endpointInput.ReadOnly = google && !googleAdvanced;
            _remoteFolderLabel.Text = googleAdvanced ? "Drive folder ID (optional)" : "Existing remote folder";
            _clientPathLabel.Text = googleAdvanced ? "OAuth credentials JSON" : "WinSCP.com path";
            // Fills only an empty WinSCP.com path, so a path that is already stored or typed is
            // kept.
            if (winScp && string.IsNullOrWhiteSpace(_clientPathInput.Text))
            {
                _clientPathInput.Text = BackuperWinScpService.FindClientPath();
            }
            // Must run after the layout and before the unsupported branch, so that the red
            // unsupported message overwrites the "Changes made" text rather than the other way
            // round.
            DirtyControl_Changed(sender, e);
            // Save stays disabled here, because DirtyControl_Changed has just turned it off.
            _testButton.Enabled = supported;
            _connectButton.Enabled = google;
            if (!supported)
            {
                _testLabel.ForeColor = Color.FromArgb(185, 28, 28);
                _testLabel.Text = "This saved destination uses a provider that is not currently available.";
            }
        }

        /// <summary>
        /// An async void event handler. Test and Save stay disabled while the call runs, and errors
        /// are caught and shown in the label instead of escaping the handler.
        /// </summary>
        private async void TestButton_Click(object sender, EventArgs e)
        {
            _testButton.Enabled = false;
            _saveButton.Enabled = false;
            _testLabel.ForeColor = Color.FromArgb(100, 116, 139);
            _testLabel.Text = "Testing destination...";

            try
            {
                // This tests a snapshot of the fields taken at click time. A result that arrives
                // after an edit is dropped, and the edit's message stays.
                int editCount = _editCount;
                // The test cannot be cancelled from this form. The await resumes on the UI thread,
                // so the lines after it can update controls.
                BackuperDestinationTestResult result = await BackuperService.TestDestinationAsync(ReadDestination(), CancellationToken.None);
                // For example, clicking Test when _editCount is 4 and then typing during the test
                // raises it to 5, so the result is dropped.
                if (editCount != _editCount)
                {
                    return;
                }

                // Save is enabled exactly when the test succeeded; a failed result leaves it
                // disabled with the message in red.
                _testPassed = result.Succeeded;
                _testLabel.ForeColor = result.Succeeded ? Color.FromArgb(22, 101, 52) : Color.FromArgb(185, 28, 28);
                _testLabel.Text = result.Message;
                _saveButton.Enabled = result.Succeeded;
            }
            catch (Exception exception)
            {
                _testLabel.ForeColor = Color.FromArgb(185, 28, 28);
                _testLabel.Text = exception.Message;
            }
            finally
            {
                // Checks the current selection again, because the provider may have changed during
                // the await.
                _testButton.Enabled = IsSelectedProviderSupported();
            }
        }

        /// <summary>
        /// Uses the advanced flow with the OAuth JSON when advanced mode is on, and the simple
        /// browser flow otherwise. Both receive the current field values.
        /// </summary>
        private async void ConnectButton_Click(object sender, EventArgs e)
        {
            _connectButton.Enabled = false;
            _testButton.Enabled = false;
            _saveButton.Enabled = false;
            _testLabel.ForeColor = Color.FromArgb(100, 116, 139);
            _testLabel.Text = "Connecting to Google Drive...";
            try
            {
                BackuperGoogleDriveService.GoogleDriveFolderSelection selection = _advancedGoogleMode
                    ? await BackuperGoogleDriveService.ConnectAdvancedAsync(ReadDestination(), CancellationToken.None)
                    : await BackuperGoogleDriveService.ConnectAndChooseFolderAsync(ReadDestination(), CancellationToken.None);
                // A missing result or a blank folder ID is turned into an exception, so it is
                // shown through the same catch as other failures.
                if (selection == null || string.IsNullOrWhiteSpace(selection.Id))
                {
                    throw new InvalidOperationException("Google Drive returned an invalid folder result.");
                }
                // These writes fire DirtyControl_Changed, which clears any earlier pass. The
                // success message is set afterwards so that it replaces the "Changes made" text.
                _remoteFolderInput.Text = selection.Id;
                _endpointInput.Text = selection.Name;
                _testLabel.ForeColor = Color.FromArgb(22, 101, 52);
                _testLabel.Text = "Drive folder connected. Run Test to verify write/delete access.";
            }
            catch (Exception exception)
            {
                _testLabel.ForeColor = Color.FromArgb(185, 28, 28);
                _testLabel.Text = exception.Message;
            }
            finally
            {
                // Connect is re-enabled only if Google Drive is still selected after the await.
                _connectButton.Enabled = GetSelectedKind() == BackuperDestinationKind.GoogleDrive;
                _testButton.Enabled = IsSelectedProviderSupported();
            }
        }

        private void AdvancedLink_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
        {
            _advancedGoogleMode = !_advancedGoogleMode;
            // Running the layout again relabels and shows the Google rows for the new mode. It
            // also counts as an edit, so any earlier test must be repeated.
            KindInput_SelectedIndexChanged(sender, EventArgs.Empty);
        }
        private void SaveButton_Click(object sender, EventArgs e)
        {
            // Save is normally disabled unless a test passed; this check guards against a click
            // arriving anyway.
            if (!_testPassed)
            {
                return;
            }

            // The fields are read again at click time, and any edit since the passing test would
            // have cleared _testPassed, so these are the tested values.
            Destination = ReadDestination();
            DialogResult = DialogResult.OK;
            Close();
        }

        private void BrowseButton_Click(object sender, EventArgs e)
        {
            using (FolderBrowserDialog dialog = new FolderBrowserDialog())
            {
                dialog.Description = "Choose the folder where this destination stores backups.";
                // Choosing a folder sets _pathInput.Text, which counts as an edit and requires a
                // new test.
                if (dialog.ShowDialog(this) == DialogResult.OK)
                {
                    _pathInput.Text = dialog.SelectedPath;
                }
            }
        }

        private void ClientBrowseButton_Click(object sender, EventArgs e)
        {
            using (OpenFileDialog dialog = new OpenFileDialog())
            {
                // One box serves both providers, so the title and filter follow the selected kind.
                // Each filter entry is a "description|pattern" pair, and CheckFileExists rejects
                // names that do not exist.
                dialog.Title = GetSelectedKind() == BackuperDestinationKind.GoogleDrive
                    ? "Select Google OAuth credentials JSON"
                    : "Select WinSCP.com";
                dialog.Filter = GetSelectedKind() == BackuperDestinationKind.GoogleDrive
                    ? "JSON files (*.json)|*.json|All files (*.*)|*.*"
                    : "WinSCP console client (WinSCP.com)|WinSCP.com|All files (*.*)|*.*";
                dialog.CheckFileExists = true;
                if (dialog.ShowDialog(this) == DialogResult.OK)
                {
                    _clientPathInput.Text = dialog.FileName;
                }
            }
        }

        /// <summary>
        /// Builds a new destination from the controls for the selected kind and clears fields that
        /// kind does not use. Only Id is carried over from Destination. For example, simple Google
        /// gives an empty Path, the folder name as Endpoint, and the folder ID as both RemoteFolder
        /// and GoogleDriveFolderId.
        /// </summary>
        private BackuperDestination ReadDestination()
        {
            BackuperDestinationKind kind = GetSelectedKind();
            bool isLocal = kind == BackuperDestinationKind.LocalFolder;
            bool isGoogle = kind == BackuperDestinationKind.GoogleDrive;

            return new BackuperDestination
            {
                Id = Destination.Id,
                Name = _nameInput.Text.Trim(),
                Kind = kind,
                Path = isLocal ? _pathInput.Text.Trim() : string.Empty,
                Endpoint = isLocal ? string.Empty : _endpointInput.Text.Trim(),
                RemoteFolder = isLocal ? string.Empty : _remoteFolderInput.Text.Trim(),
                Username = string.Empty,
                Port = 0,
                ClientPath = isLocal || isGoogle && !_advancedGoogleMode
                    ? string.Empty
                    : _clientPathInput.Text.Trim(),
                GoogleDriveFolderId = isGoogle ? _remoteFolderInput.Text.Trim() : string.Empty
            };
        }

        /// <summary>
        /// Used by the finally blocks, so Test is never re-enabled for an unsupported option.
        /// </summary>
        private bool IsSelectedProviderSupported()
        {
            DestinationOption option = _kindInput.SelectedItem as DestinationOption;
            return option != null && option.Supported;
        }

        /// <summary>
        /// Falls back to LocalFolder when nothing is selected. An unsupported option still returns
        /// its stored kind.
        /// </summary>
        private BackuperDestinationKind GetSelectedKind()
        {
            return _kindInput.SelectedItem == null
                ? BackuperDestinationKind.LocalFolder
                : ((DestinationOption)_kindInput.SelectedItem).Kind;
        }

        /// <summary>
        /// Builds the top band, a 76-pixel panel docked to the top with a title label and a lighter
        /// subtitle below it.
        /// </summary>
        private static Panel CreateHeader(string title, string subtitle)
        {
            return new Panel
            {
                Dock = DockStyle.Top,
                Height = 76,
                BackColor = Color.FromArgb(15, 76, 129),
                Controls =
                {
                    new Label
                    {
                        AutoSize = true,
                        Location = new Point(24, 12),
                        Text = title,
                        ForeColor = Color.White,
                        Font = new Font("Segoe UI Semibold", 16F)
                    },
                    new Label
                    {
                        AutoSize = true,
                        Location = new Point(26, 44),
                        Text = subtitle,
                        ForeColor = Color.FromArgb(186, 230, 253)
                    }
                }
            };
        }

        private static Label CreateLabel(string text, Point location, bool bold)
        {
            return new Label
            {
                AutoSize = true,
                Location = location,
                Text = text,
                ForeColor = Color.FromArgb(30, 41, 59),
                Font = bold ? new Font("Segoe UI Semibold", 9F) : new Font("Segoe UI", 9F)
            };
        }

        private static TextBox CreateTextBox(Point location, Size size)
        {
            return new TextBox
            {
                Location = location,
                Size = size,
                BorderStyle = BorderStyle.FixedSingle
            };
        }

        /// <summary>
        /// Gives the display text for a stored kind that has no built-in option; any value not
        /// listed gets "Unavailable provider".
        /// </summary>
        private static string GetUnavailableKindText(BackuperDestinationKind kind)
        {
            switch (kind)
            {
                case BackuperDestinationKind.AmazonS3:
                    return "AWS S3 (unavailable)";
                case BackuperDestinationKind.GoogleDrive:
                    return "Google Drive";
                case BackuperDestinationKind.Dropbox:
                    return "Dropbox (unavailable)";
                case BackuperDestinationKind.BackblazeB2:
                    return "Backblaze B2 (unavailable)";
                case BackuperDestinationKind.Sftp:
                    return "Legacy SFTP (unavailable)";
                default:
                    return "Unavailable provider";
            }
        }

        /// <summary>
        /// A combo box item. The combo box shows ToString, so Text is the visible name, and
        /// Supported is false only for items that Populate adds for kinds with no built-in option.
        /// </summary>
        private sealed class DestinationOption
        {
            internal DestinationOption(BackuperDestinationKind kind, string text, bool supported = true)
            {
                Kind = kind;
                Text = text;
                Supported = supported;
            }

            internal BackuperDestinationKind Kind { get; private set; }
            internal bool Supported { get; private set; }
            private string Text { get; set; }
            public override string ToString() { return Text; }
        }

    }
}
