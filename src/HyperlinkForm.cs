using System;
using System.Drawing;
using System.Windows.Forms;

namespace Toolbox {
    internal sealed class HyperlinkForm : Form
    {
        private readonly TextBox _textInput;
        private readonly TextBox _urlInput;

        /// <summary>
        /// Trimmed on every read, so leading and trailing spaces are never returned and the
        /// validation sees the same value the caller gets.
        /// </summary>
        public string LinkText
        {
            get { return _textInput.Text.Trim(); }
        }

        public string Url
        {
            get { return _urlInput.Text.Trim(); }
        }

        public HyperlinkForm(string selectedText)
        {
            this.Text = "Insert Hyperlink";
            StartPosition = FormStartPosition.CenterScreen;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            ShowInTaskbar = false;
            ClientSize = new Size(480, 190);
            this.BackColor = Color.White;
            this.Font = new Font("Segoe UI", 9F);

            this.Controls.Add(CreateLabel("Link text", new Point(24, 24)));
            _textInput = new TextBox
            {
                Location = new Point(24, 46),
                Width = 432,
                Text = selectedText
            };
            this.Controls.Add(_textInput);

            this.Controls.Add(CreateLabel("URL", new Point(24, 82)));
            _urlInput = new TextBox
            {
                Location = new Point(24, 104),
                Width = 432,
                Text = "https://"
            };
            this.Controls.Add(_urlInput);

            Button cancelButton = new Button
            {
                Text = "Cancel",
                DialogResult = DialogResult.Cancel,
                Location = new Point(286, 148),
                Size = new Size(82, 28),
                FlatStyle = FlatStyle.System
            };
            // Unlike Cancel, this button has no DialogResult, so a click leaves the form open
            // until the handler decides to set OK.
            Button insertButton = new Button
            {
                Text = "Insert",
                Location = new Point(374, 148),
                Size = new Size(82, 28),
                FlatStyle = FlatStyle.System
            };
            insertButton.Click += InsertButton_Click;
            this.Controls.Add(cancelButton);
            this.Controls.Add(insertButton);
            // Pressing Enter goes through InsertButton_Click and its validation, while Escape maps
            // to the Cancel result.
            AcceptButton = insertButton;
            CancelButton = cancelButton;
        }

        private void InsertButton_Click(object sender, EventArgs e)
        {
            if (string.IsNullOrWhiteSpace(LinkText))
            {
                MessageBox.Show(this, "Enter text for the link.", "Insert Hyperlink", MessageBoxButtons.OK, MessageBoxIcon.Information);
                _textInput.Focus();
                return;
            }

            Uri linkUri;
            if (!Uri.TryCreate(Url, UriKind.Absolute, out linkUri) ||
                (linkUri.Scheme != Uri.UriSchemeHttp && linkUri.Scheme != Uri.UriSchemeHttps && linkUri.Scheme != Uri.UriSchemeMailto))
            {
                MessageBox.Show(this, "Enter a valid http, https, or mailto URL.", "Insert Hyperlink", MessageBoxButtons.OK, MessageBoxIcon.Information);
                _urlInput.Focus();
                return;
            }

            // On a modal form, setting DialogResult closes it, and this line is reached only after
            // both checks pass.
            DialogResult = DialogResult.OK;
        }

        /// <summary>
        /// AutoSize sizes each label to its text, so only the location is passed in.
        /// </summary>
        private static Label CreateLabel(string text, Point location)
        {
            return new Label
            {
                AutoSize = true,
                Location = location,
                Text = text,
                ForeColor = Color.FromArgb(30, 41, 59)
            };
        }
    }
}
