/*
 * Modal dialog that collects a tray link's name, kind and target, shows a live 16-pixel icon
 * preview, and validates the result through TrayLinkService before accepting it. The caller passes
 * an existing link to edit or null to add one. Only after Save validates does the form set Link
 * and close with DialogResult.OK. Changing the kind or the target refreshes the preview, and the
 * kind also decides whether Browse is enabled.
 */
using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

namespace Toolbox
{
    internal sealed class TrayLinkEditForm : Form
    {
        private readonly TrayLink _originalLink;
        private readonly TextBox _nameInput;
        private readonly ComboBox _kindInput;
        private readonly TextBox _targetInput;
        private readonly Button _browseButton;
        private readonly PictureBox _iconPreview;

        internal TrayLink Link { get; private set; }

        internal TrayLinkEditForm(TrayLink link)
        {
            // A copy of the incoming link, read on save only for its Id and IsVisible. The form
            // never writes to the object the caller passed.
            _originalLink = link == null ? null : link.Clone();
            Text = link == null ? "Add tray link" : "Edit tray link";
            Icon = ToolboxIcons.CreateToolboxIcon();
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            ShowInTaskbar = false;
            ClientSize = new Size(540, 280);
            BackColor = Color.White;
            Font = new Font("Segoe UI", 9F);

            Controls.Add(CreateLabel("Menu name", new Point(22, 24), true));
            _nameInput = new TextBox { Location = new Point(22, 48), Size = new Size(420, 24), Text = link == null ? string.Empty : link.Name, MaxLength = 80 };
            Controls.Add(_nameInput);

            Controls.Add(CreateLabel("Link type", new Point(22, 84), true));
            _kindInput = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Location = new Point(22, 108), Size = new Size(190, 24) };
            _kindInput.Items.AddRange(new object[] { "Website / URL", "Application" });
            // The combo index and TrayLinkKind are cast to each other here and in the save and
            // preview code. The item order above must therefore follow the enum's numeric values.
            _kindInput.SelectedIndex = (int)(link == null ? TrayLinkKind.Website : link.Kind);
            _kindInput.SelectedIndexChanged += KindInput_SelectedIndexChanged;
            Controls.Add(_kindInput);

            Controls.Add(CreateLabel("Website URL or application", new Point(22, 144), true));
            _targetInput = new TextBox { Location = new Point(22, 168), Size = new Size(420, 24), Text = link == null ? string.Empty : link.Target };
            _targetInput.TextChanged += delegate { UpdateIconPreview(); };
            Controls.Add(_targetInput);

            _browseButton = new Button { Text = "Browse...", Location = new Point(448, 166), Size = new Size(76, 28), FlatStyle = FlatStyle.System };
            _browseButton.Click += BrowseButton_Click;
            Controls.Add(_browseButton);

            _iconPreview = new PictureBox { Location = new Point(230, 103), Size = new Size(32, 32), SizeMode = PictureBoxSizeMode.CenterImage, BackColor = Color.FromArgb(248, 250, 252) };
            Controls.Add(_iconPreview);
            // The handlers were attached after the initial kind and target were set, so
            // construction did not trigger them. These two calls bring Browse and the preview in
            // line with the starting values.
            UpdateBrowseState();
            UpdateIconPreview();

            // Cancel closes the dialog through its own DialogResult. Save has none and closes only
            // from its handler, which lets a failed validation keep the dialog open.
            var cancelButton = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel, Location = new Point(350, 230), Size = new Size(82, 28), FlatStyle = FlatStyle.System };
            var saveButton = new Button { Text = "Save", Location = new Point(442, 230), Size = new Size(82, 28), FlatStyle = FlatStyle.System };
            saveButton.Click += SaveButton_Click;
            Controls.Add(cancelButton);
            Controls.Add(saveButton);
            AcceptButton = saveButton;
            CancelButton = cancelButton;
        }

        private void KindInput_SelectedIndexChanged(object sender, EventArgs e)
        {
            UpdateBrowseState();
            UpdateIconPreview();
        }

        private void BrowseButton_Click(object sender, EventArgs e)
        {
            using (var dialog = new OpenFileDialog
            {
                Title = "Choose an application",
                Filter = "Applications (*.exe;*.lnk)|*.exe;*.lnk|All files (*.*)|*.*",
                FileName = _targetInput.Text
            })
            {
                // The current target seeds the dialog's file name. A cancelled dialog leaves the
                // target unchanged.
                if (dialog.ShowDialog(this) == DialogResult.OK)
                {
                    _targetInput.Text = dialog.FileName;
                }
            }
        }

        private void SaveButton_Click(object sender, EventArgs e)
        {
            // An existing Id is reused, and a missing or blank one is replaced by a new GUID
            // written as 32 hex digits without hyphens. New links start visible, and edited ones
            // keep their visibility.
            var link = new TrayLink
            {
                Id = _originalLink == null || string.IsNullOrWhiteSpace(_originalLink.Id) ? Guid.NewGuid().ToString("N") : _originalLink.Id,
                Name = _nameInput.Text.Trim(),
                Kind = (TrayLinkKind)_kindInput.SelectedIndex,
                Target = _targetInput.Text.Trim(),
                IsVisible = _originalLink == null || _originalLink.IsVisible
            };
            string error;
            if (!TrayLinkService.TryValidate(link, out error))
            {
                MessageBox.Show(this, error, "Tray link", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            // Application paths are stored as absolute paths after validation, so a relative entry
            // resolves against the current directory at the moment of saving.
            if (link.Kind == TrayLinkKind.Application) link.Target = Path.GetFullPath(link.Target);
            Link = link;
            DialogResult = DialogResult.OK;
            Close();
        }

        private void UpdateBrowseState()
        {
            // Browse applies only to the Application kind.
            _browseButton.Enabled = _kindInput.SelectedIndex == (int)TrayLinkKind.Application;
        }

        private void UpdateIconPreview()
        {
            if (_iconPreview == null) return;
            // SelectedIndex is clamped so that a missing selection (-1) previews as kind 0. The
            // null checks let the method return or fall back if it runs before those controls are
            // assigned.
            var previewLink = new TrayLink { Kind = (TrayLinkKind)Math.Max(0, _kindInput.SelectedIndex), Target = _targetInput == null ? string.Empty : _targetInput.Text };
            var previousImage = _iconPreview.Image;
            _iconPreview.Image = TrayLinkService.LoadIcon(previewLink);
            // LoadIcon builds a new bitmap on every call, so the image being replaced is disposed
            // only after the new one is in place.
            if (previousImage != null) previousImage.Dispose();
        }

        /// <summary>
        /// Every caller passes bold as true, so all labels use the semibold face.
        /// </summary>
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
    }
}
