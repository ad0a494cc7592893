/*
 * Lists saved backup destinations and lets the user add, edit or remove them, saving the whole
 * list through BackuperService after each change. Rows are built in the same order as
 * _destinations, so a list box index is used directly as an index into it. Reload runs on Load and
 * after every save, reading both the list and the rows again from storage. New and Edit open
 * BackuperDestinationForm and use its Destination only when it returns OK.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace Toolbox
{
    internal sealed class BackuperDestinationsForm : Form
    {
        private readonly ListBox _list;
        /// <summary>
        /// Null until Load runs Reload. Row i of _list always describes _destinations[i].
        /// </summary>
        private List<BackuperDestination> _destinations;

        internal BackuperDestinationsForm()
        {
            Text = "Backuper Destinations";
            Icon = ToolboxIcons.CreateBackuperIcon();
            StartPosition = FormStartPosition.CenterParent;
            ClientSize = new Size(720, 430);
            MinimumSize = new Size(620, 360);
            BackColor = Color.FromArgb(248, 250, 252);
            Font = new Font("Segoe UI", 9F);

            Panel header = new Panel
            {
                Dock = DockStyle.Top,
                Height = 76,
                BackColor = Color.FromArgb(15, 76, 129)
            };
            header.Controls.Add(new Label
            {
                AutoSize = true,
                Location = new Point(24, 12),
                Text = "Manage destinations",
                ForeColor = Color.White,
                Font = new Font("Segoe UI Semibold", 16F)
            });
            header.Controls.Add(new Label
            {
                AutoSize = true,
                Location = new Point(26, 44),
                Text = "Add a destination once, then reuse it in any backup.",
                ForeColor = Color.FromArgb(186, 230, 253)
            });
            Controls.Add(header);

            _list = new ListBox
            {
                Location = new Point(24, 96),
                Size = new Size(672, 260),
                Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right,
                IntegralHeight = false
            };
            // A double click opens the editor the same way Edit does, and does nothing when no row
            // is selected.
            _list.DoubleClick += EditButton_Click;
            Controls.Add(_list);

            Button newButton = CreateButton("New", new Point(24, 372), new Size(92, 30));
            newButton.Click += NewButton_Click;
            Button editButton = CreateButton("Edit", new Point(122, 372), new Size(92, 30));
            editButton.Click += EditButton_Click;
            Button deleteButton = CreateButton("Delete", new Point(220, 372), new Size(92, 30));
            deleteButton.Click += DeleteButton_Click;
            Button closeButton = CreateButton("Close", new Point(604, 372), new Size(92, 30));
            closeButton.Click += (sender, args) => Close();
            Controls.Add(newButton);
            Controls.Add(editButton);
            Controls.Add(deleteButton);
            Controls.Add(closeButton);

            // Loading on Load rather than in the constructor means the list is read when the
            // window is shown.
            Load += (sender, args) => Reload();
        }

        private void Reload()
        {
            _destinations = BackuperService.LoadDestinations();
            _list.Items.Clear();
            foreach (BackuperDestination destination in _destinations)
            {
                // A row reads like "Offsite  ·  Google Drive  ·  Backups". When Path is blank, the
                // Endpoint is shown instead, which is the WinSCP site or the Drive folder name.
                _list.Items.Add(destination.Name + "  ·  " + GetKindText(destination.Kind) + "  ·  " + (string.IsNullOrWhiteSpace(destination.Path) ? destination.Endpoint : destination.Path));
            }
        }

        private void NewButton_Click(object sender, EventArgs e)
        {
            using (BackuperDestinationForm form = new BackuperDestinationForm(null))
            {
                if (form.ShowDialog(this) == DialogResult.OK)
                {
                    // The new destination is appended, the full list is saved, and Reload then
                    // reads it back from storage.
                    _destinations.Add(form.Destination);
                    BackuperService.SaveDestinations(_destinations);
                    Reload();
                }
            }
        }

        private void EditButton_Click(object sender, EventArgs e)
        {
            if (_list.SelectedIndex < 0)
            {
                return;
            }

            // The editor works on a clone of this entry, so the stored object is unchanged if the
            // dialog is cancelled.
            using (BackuperDestinationForm form = new BackuperDestinationForm(_destinations[_list.SelectedIndex]))
            {
                if (form.ShowDialog(this) == DialogResult.OK)
                {
                    // Replaces the entry at the selected index with the edited copy, which keeps
                    // the same Id.
                    _destinations[_list.SelectedIndex] = form.Destination;
                    BackuperService.SaveDestinations(_destinations);
                    Reload();
                }
            }
        }

        private void DeleteButton_Click(object sender, EventArgs e)
        {
            if (_list.SelectedIndex < 0)
            {
                return;
            }

            BackuperDestination destination = _destinations[_list.SelectedIndex];
            List<BackuperDefinition> backups = BackuperService.LoadBackups();
            // Ids are compared ignoring case. Any backup that refers to this destination blocks
            // its removal.
            if (backups.Any(item => string.Equals(item.DestinationId, destination.Id, StringComparison.OrdinalIgnoreCase)))
            {
                MessageBox.Show(this, "This destination is used by a backup. Edit or remove that backup first.", "Destination in use", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            DialogResult result = MessageBox.Show(this, "Remove destination '" + destination.Name + "'? Existing backup folders will not be deleted.", "Remove destination", MessageBoxButtons.YesNo, MessageBoxIcon.Warning);
            if (result == DialogResult.Yes)
            {
                // Removes only the destination entry; the confirmation text tells the user that
                // existing backup folders are not deleted.
                _destinations.RemoveAt(_list.SelectedIndex);
                BackuperService.SaveDestinations(_destinations);
                Reload();
            }
        }

        private static Button CreateButton(string text, Point location, Size size)
        {
            return new Button { Text = text, Location = location, Size = size, FlatStyle = FlatStyle.System };
        }

        /// <summary>
        /// Returns the display text for each kind. LocalFolder and any value not listed fall
        /// through to "Local folder".
        /// </summary>
        private static string GetKindText(BackuperDestinationKind kind)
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
                case BackuperDestinationKind.ScpWinScp:
                    return "FTP / FTPS / SFTP (WinSCP)";
                default:
                    return "Local folder";
            }
        }
    }
}
