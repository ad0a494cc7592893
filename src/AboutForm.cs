/*
 * Shows a fixed-size about dialog with a painted banner, version text, a website link and an
 * update section whose buttons run an online check and then hand the found update to an install
 * delegate supplied by the caller. Both update handlers are async void and share
 * _updateCancellation, which points at the token source of the operation now running so that
 * closing the form can cancel it. A check must find a newer version before the download button is
 * enabled. Each handler re-checks IsDisposed and Disposing after its await, because the form may
 * have closed meanwhile.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Toolbox
{
    internal sealed class AboutForm : Form
    {
        /// <summary>
        /// Opened by the link label's click handler; the label shows the same host name as its
        /// text.
        /// </summary>
        private const string WebsiteUrl = "https://www.example-tools.example";
        private readonly Label _updateStatusLabel;
        private readonly Button _checkForUpdatesButton;
        private readonly Button _downloadUpdateButton;
        /// <summary>
        /// Receives the update kept from the last successful check and the current operation's
        /// token. It may be null, in which case a click on the download button does nothing.
        /// </summary>
        private readonly Func<UpdateInfo, CancellationToken, Task> _installUpdateAsync;
        /// <summary>
        /// Token source of the check or install now running, or null when idle. Each handler sets
        /// it before awaiting and clears it in finally only if it still holds its own source, so an
        /// earlier operation finishing never clears a later one's source.
        /// </summary>
        private CancellationTokenSource _updateCancellation;
        /// <summary>
        /// Set only by a check that found a newer version and cleared at the start of every check,
        /// so a download never uses the result of an older check.
        /// </summary>
        private UpdateInfo _availableUpdate;

        internal AboutForm(
            Func<UpdateInfo, CancellationToken, Task> installUpdateAsync)
        {
            _installUpdateAsync = installUpdateAsync;
            Text = "About Toolbox";
            StartPosition = FormStartPosition.CenterScreen;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            ShowInTaskbar = false;
            Icon = ToolboxIcons.CreateToolboxIcon();
            ClientSize = new Size(430, 320);
            BackColor = Color.White;
            // Controls that set no Font of their own inherit this one; the banner text uses fonts
            // created during painting instead.
            Font = new Font("Segoe UI", 9F);

            // The banner is docked at the top and is 112 pixels high, so the other controls are
            // placed below it, starting with the title at y = 133.
            Panel banner = new Panel
            {
                Dock = DockStyle.Top,
                Height = 112,
                BackColor = Color.FromArgb(15, 23, 42)
            };
            banner.Paint += Banner_Paint;
            Controls.Add(banner);

            Label title = new Label
            {
                AutoSize = true,
                Location = new Point(28, 133),
                Text = "Toolbox",
                Font = new Font("Segoe UI Semibold", 18F),
                ForeColor = Color.FromArgb(15, 23, 42)
            };
            Controls.Add(title);

            Label subtitle = new Label
            {
                AutoSize = true,
                Location = new Point(30, 169),
                Text = "A small collection of helpful desktop tools.",
                ForeColor = Color.FromArgb(71, 85, 105)
            };
            Controls.Add(subtitle);

            // CurrentVersion always has three components, so ToString(3) prints major.minor.build,
            // for example 2.4.1, without throwing.
            Label version = new Label
            {
                AutoSize = true,
                Location = new Point(30, 193),
                Text = "Version " + UpdateService.CurrentVersion.ToString(3),
                ForeColor = Color.FromArgb(148, 163, 184)
            };
            Controls.Add(version);

            LinkLabel websiteLink = new LinkLabel
            {
                AutoSize = true,
                Location = new Point(237, 194),
                Text = "www.example-tools.example",
                LinkColor = Color.FromArgb(2, 132, 199),
                ActiveLinkColor = Color.FromArgb(3, 105, 161),
                VisitedLinkColor = Color.FromArgb(2, 132, 199)
            };
            websiteLink.LinkClicked += WebsiteLink_LinkClicked;
            Controls.Add(websiteLink);

            Label updateHeading = new Label
            {
                AutoSize = true,
                Location = new Point(30, 224),
                Text = "Updates",
                Font = new Font("Segoe UI Semibold", 10F),
                ForeColor = Color.FromArgb(15, 23, 42)
            };
            Controls.Add(updateHeading);

            _updateStatusLabel = new Label
            {
                AutoSize = false,
                Location = new Point(30, 246),
                Size = new Size(374, 32),
                Text = "Check online for the latest Toolbox installer.",
                ForeColor = Color.FromArgb(71, 85, 105)
            };
            Controls.Add(_updateStatusLabel);

            _checkForUpdatesButton = new Button
            {
                Text = "Check for updates",
                Location = new Point(30, 281),
                Size = new Size(124, 28),
                FlatStyle = FlatStyle.System
            };
            _checkForUpdatesButton.Click += CheckForUpdatesButton_Click;
            Controls.Add(_checkForUpdatesButton);

            // A doubled ampersand shows one literal ampersand, since a single one would mark the
            // next letter as a keyboard mnemonic. The button stays disabled until a check finds a
            // newer version.
            _downloadUpdateButton = new Button
            {
                Text = "Download && Install Update",
                Location = new Point(160, 281),
                Size = new Size(145, 28),
                Enabled = false,
                FlatStyle = FlatStyle.System
            };
            _downloadUpdateButton.Click += DownloadUpdateButton_Click;
            Controls.Add(_downloadUpdateButton);

            // With DialogResult set and the button registered as CancelButton, a click or the
            // Escape key closes the form with Cancel when it is shown as a dialog.
            Button closeButton = new Button
            {
                Text = "Close",
                DialogResult = DialogResult.Cancel,
                Location = new Point(328, 281),
                Size = new Size(76, 28),
                FlatStyle = FlatStyle.System
            };
            Controls.Add(closeButton);
            CancelButton = closeButton;
        }

        /// <summary>
        /// Cancelling makes an awaited check or install throw OperationCanceledException, which the
        /// handlers catch; the handler that created the source disposes it, not this method.
        /// </summary>
        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            if (_updateCancellation != null)
            {
                _updateCancellation.Cancel();
            }

            base.OnFormClosed(e);
        }

        /// <summary>
        /// Disables both buttons and forgets any earlier result before awaiting, so a second click
        /// or a stale download cannot overlap the check. A newer version turns the label blue and
        /// enables the download button; otherwise the label turns green with the installed version.
        /// Network, HTTP and manifest errors all end in the same red message.
        /// </summary>
        private async void CheckForUpdatesButton_Click(object sender, EventArgs e)
        {
            _checkForUpdatesButton.Enabled = false;
            _downloadUpdateButton.Enabled = false;
            _availableUpdate = null;
            _updateStatusLabel.ForeColor = Color.FromArgb(71, 85, 105);
            _updateStatusLabel.Text = "Checking for updates...";

            CancellationTokenSource cancellation = new CancellationTokenSource();
            _updateCancellation = cancellation;

            try
            {
                UpdateInfo update = await UpdateService.CheckForUpdateAsync(
                    cancellation.Token
                );

                // A reply that completes before the cancellation takes effect still arrives here
                // after the form closed, so no control is touched once it is disposed.
                if (IsDisposed || Disposing)
                {
                    return;
                }

                if (update.IsNewer)
                {
                    _availableUpdate = update;
                    _downloadUpdateButton.Enabled = true;
                    _updateStatusLabel.ForeColor = Color.FromArgb(2, 132, 199);
                    _updateStatusLabel.Text = "Version "
                        + update.LatestVersionText + " is available.";
                }
                else
                {
                    _updateStatusLabel.ForeColor = Color.FromArgb(22, 101, 52);
                    _updateStatusLabel.Text = "You're up to date ("
                        + update.CurrentVersion.ToString(3) + ").";
                }
            }
            catch (OperationCanceledException)
            {
                // The form is closing.
            }
            catch (Exception)
            {
                if (!IsDisposed && !Disposing)
                {
                    _updateStatusLabel.ForeColor = Color.FromArgb(185, 28, 28);
                    _updateStatusLabel.Text =
                        "Could not check for updates. Check your connection and try again.";
                    // Lets the long message end in an ellipsis inside the fixed-size label.
                    _updateStatusLabel.AutoEllipsis = true;
                }
            }
            finally
            {
                if (!IsDisposed && !Disposing)
                {
                    // Only the check button comes back here; the download button keeps the state
                    // set above.
                    _checkForUpdatesButton.Enabled = true;
                }

                if (ReferenceEquals(_updateCancellation, cancellation))
                {
                    _updateCancellation = null;
                }

                cancellation.Dispose();
            }
        }

        /// <summary>
        /// Runs the install delegate with the update kept from the last check. Both buttons are
        /// disabled while it runs and only the check button is re-enabled afterwards, so another
        /// install needs a fresh check first. Cancellation and failure are reported in the status
        /// label; a normal return leaves the preparing message in place.
        /// </summary>
        private async void DownloadUpdateButton_Click(object sender, EventArgs e)
        {
            if (_availableUpdate == null || _installUpdateAsync == null)
            {
                return;
            }

            _checkForUpdatesButton.Enabled = false;
            _downloadUpdateButton.Enabled = false;
            _updateStatusLabel.ForeColor = Color.FromArgb(71, 85, 105);
            _updateStatusLabel.Text = "Downloading and preparing the update...";

            CancellationTokenSource cancellation = new CancellationTokenSource();
            _updateCancellation = cancellation;

            try
            {
                await _installUpdateAsync(_availableUpdate, cancellation.Token);
            }
            catch (OperationCanceledException)
            {
                if (!IsDisposed && !Disposing)
                {
                    _updateStatusLabel.Text = "The update was canceled.";
                }
            }
            catch (Exception ex)
            {
                if (!IsDisposed && !Disposing)
                {
                    _updateStatusLabel.ForeColor = Color.FromArgb(185, 28, 28);
                    _updateStatusLabel.Text =
                        "The update could not be installed. Try again.";
                    // The label shows a generic message while the exception text is kept in its
                    // Tag.
                    _updateStatusLabel.Tag = ex.Message;
                }
            }
            finally
            {
                if (!IsDisposed && !Disposing)
                {
                    _checkForUpdatesButton.Enabled = true;
                }

                if (ReferenceEquals(_updateCancellation, cancellation))
                {
                    _updateCancellation = null;
                }

                cancellation.Dispose();
            }
        }

        /// <summary>
        /// Any exception from opening the URL is shown to the user with its message instead of
        /// escaping the event handler.
        /// </summary>
        private static void WebsiteLink_LinkClicked(
            object sender,
            LinkLabelLinkClickedEventArgs e)
        {
            try
            {
                ShellLauncher.Open(WebsiteUrl);
            }
            catch (Exception ex)
            {
                MessageBox.Show(
                    "The website could not be opened.\r\n\r\n" + ex.Message,
                    "Toolbox",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Information
                );
            }
        }

        /// <summary>
        /// Runs on every Paint event; all brushes, pens and fonts are created and disposed within
        /// the call.
        /// </summary>
        private static void Banner_Paint(object sender, PaintEventArgs e)
        {
            e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;

            using (SolidBrush accentBrush = new SolidBrush(Color.FromArgb(14, 165, 233)))
            using (SolidBrush whiteBrush = new SolidBrush(Color.White))
            using (Pen handlePen = new Pen(Color.FromArgb(125, 211, 252), 3f))
            {
                // Draws a rounded 56-pixel square at (28, 28), two short lines rising 8 pixels
                // from its top edge at x = 43 and x = 69, a white band across it at y = 43 and a
                // 7-pixel square below the band.
                e.Graphics.FillRoundedRectangle(accentBrush, new RectangleF(28, 28, 56, 56), 12);
                e.Graphics.DrawLine(handlePen, 43, 28, 43, 20);
                e.Graphics.DrawLine(handlePen, 69, 28, 69, 20);
                e.Graphics.FillRectangle(whiteBrush, 28, 43, 56, 7);
                e.Graphics.FillRectangle(accentBrush, 53, 54, 7, 7);
            }

            using (Font titleFont = new Font("Segoe UI Semibold", 20f))
            using (Font subtitleFont = new Font("Segoe UI", 9f))
            using (SolidBrush textBrush = new SolidBrush(Color.White))
            using (SolidBrush subtitleBrush = new SolidBrush(Color.FromArgb(186, 230, 253)))
            {
                // The text starts at x = 108, to the right of the square, which ends at x = 84.
                e.Graphics.DrawString("Your everyday toolbox", titleFont, textBrush, 108, 34);
                e.Graphics.DrawString(
                    "Tools that stay out of your way.",
                    subtitleFont,
                    subtitleBrush,
                    110,
                    67
                );
            }
        }
    }
}
