/*
 * Shows the saved tray links in a list, with buttons to add, edit, delete, hide or show a link,
 * and to make one the tray's left-click action. The form keeps _links as a working copy of what
 * TrayLinkService.LoadLinks returns. Every button changes that copy or the left-click setting.
 * SaveAndReload then writes the copy to Settings.Default.TrayLinksJson, saves, refills the list
 * and calls the owner's callback last. The list rows and _links are rebuilt in the same order, so
 * the list's SelectedIndex is used directly as an index into _links throughout.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Toolbox.Properties;

namespace Toolbox
{
    /// <summary>
    /// Lists the user's tray links. Each change is saved at once and the tray menu is rebuilt
    /// through the callback, so the menu never shows links the settings do not hold.
    /// </summary>
    internal sealed class TrayLinksForm : Form
    {
        /// <summary>
        /// Supplied by the owner and called after every save, once the list has been refilled.
        /// </summary>
        private readonly Action _onChanged;
        private readonly ListBox _list;
        private readonly Button _visibleButton;
        private readonly Button _leftClickButton;
        /// <summary>
        /// Index-aligned with _list items; both are rebuilt together in Reload.
        /// </summary>
        private List<TrayLink> _links;

        internal TrayLinksForm(Action onChanged)
        {
            _onChanged = onChanged;
            Text = "Tray Links";
            Icon = ToolboxIcons.CreateToolboxIcon();
            StartPosition = FormStartPosition.CenterScreen;
            ClientSize = new Size(720, 430);
            MinimumSize = new Size(620, 360);
            BackColor = Color.FromArgb(248, 250, 252);
            Font = new Font("Segoe UI", 9F);

            Panel header = new Panel { Dock = DockStyle.Top, Height = 76, BackColor = Color.FromArgb(30, 64, 175) };
            header.Controls.Add(new Label { AutoSize = true, Location = new Point(24, 12), Text = "Tray links", ForeColor = Color.White, Font = new Font("Segoe UI Semibold", 16F) });
            header.Controls.Add(new Label { AutoSize = true, Location = new Point(26, 44), Text = "Websites and applications one click away in the tray menu.", ForeColor = Color.FromArgb(191, 219, 254) });
            Controls.Add(header);

            // Anchored on all sides so it grows with the window; IntegralHeight off keeps the set
            // height instead of snapping it to whole rows.
            _list = new ListBox { Location = new Point(24, 96), Size = new Size(672, 260), Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right, IntegralHeight = false };
            // Double-clicking opens the same editor as Edit...; with nothing selected it does
            // nothing.
            _list.DoubleClick += EditButton_Click;
            // Keeps the Hide/Show and left-click captions in step with the selected link.
            _list.SelectedIndexChanged += delegate { UpdateButtons(); };
            Controls.Add(_list);

            Button newButton = CreateButton("New...", new Point(24, 372), 92);
            newButton.Click += NewButton_Click;
            Button editButton = CreateButton("Edit...", new Point(122, 372), 92);
            editButton.Click += EditButton_Click;
            Button deleteButton = CreateButton("Delete", new Point(220, 372), 92);
            deleteButton.Click += DeleteButton_Click;
            _visibleButton = CreateButton("Hide", new Point(318, 372), 92);
            _visibleButton.Click += VisibleButton_Click;
            _leftClickButton = CreateButton("Use on left click", new Point(416, 372), 130);
            _leftClickButton.Click += LeftClickButton_Click;
            Button closeButton = CreateButton("Close", new Point(604, 372), 92);
            // The other buttons are anchored bottom-left by CreateButton, but Close follows the
            // right edge when the window is widened.
            closeButton.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
            closeButton.Click += (sender, args) => Close();
            Controls.AddRange(new Control[] { newButton, editButton, deleteButton, _visibleButton, _leftClickButton, closeButton });

            // The list is first filled on Load, so each opening reads the current settings.
            Load += (sender, args) => Reload();
        }

        private void Reload()
        {
            // The selection is remembered before the rows are cleared, so the same position can be
            // selected again.
            int selected = _list.SelectedIndex;
            _links = TrayLinkService.LoadLinks().ToList();
            _list.Items.Clear();
            foreach (TrayLink link in _links)
            {
                // Suffixes come in a fixed order, hidden then left click. A hidden link that is
                // also the left-click action ends in "  ·  hidden  ·  left click", while a visible
                // ordinary link gets none.
                string marks = (link.IsVisible ? string.Empty : "  ·  hidden") + (IsLeftClickLink(link) ? "  ·  left click" : string.Empty);
                // Any kind other than Application is shown as Website.
                _list.Items.Add(link.Name + "  ·  " + (link.Kind == TrayLinkKind.Application ? "Application" : "Website") + "  ·  " + link.Target + marks);
            }
            // The selection is clamped to the new last row. If row 3 was selected and a delete
            // leaves three rows, Math.Min(3, 2) selects row 2. With no rows or no earlier
            // selection it stays -1.
            _list.SelectedIndex = Math.Min(selected, _list.Items.Count - 1);
            // Called directly as well, so the captions are refreshed even when the index
            // assignment raises no change event.
            UpdateButtons();
        }

        /// <summary>
        /// Writes the whole list back, reloads it (LoadLinks may repair ids) and rebuilds the menu.
        /// </summary>
        private void SaveAndReload()
        {
            // Reload replaces _links with a fresh LoadLinks result, so every change has to be
            // written and saved here first.
            Settings.Default.TrayLinksJson = TrayLinkService.SerializeLinks(_links);
            // This Save also persists a TrayLeftClickAction set just before by
            // LeftClickButton_Click.
            Settings.Default.Save();
            Reload();
            // The callback runs only after the settings hold the change and the list shows it.
            _onChanged();
        }

        private void NewButton_Click(object sender, EventArgs e)
        {
            // A null link makes the editor start a new entry; EditLink adds it when its Id matches
            // no stored link.
            EditLink(null);
        }

        private void EditButton_Click(object sender, EventArgs e)
        {
            if (_list.SelectedIndex >= 0)
            {
                // The row index maps straight into _links because both are built in one pass in
                // Reload.
                EditLink(_links[_list.SelectedIndex]);
            }
        }

        /// <summary>
        /// The edited link keeps its Id, so it replaces the entry with that Id; a new one is added.
        /// </summary>
        private void EditLink(TrayLink link)
        {
            using (TrayLinkEditForm form = new TrayLinkEditForm(link))
            {
                // Cancelling leaves _links and the settings untouched.
                if (form.ShowDialog(this) != DialogResult.OK)
                {
                    return;
                }

                // Ids are compared ignoring case. The first match is replaced in place, so an
                // edited link keeps its position in the list.
                int index = _links.FindIndex(item => string.Equals(item.Id, form.Link.Id, StringComparison.OrdinalIgnoreCase));
                if (index >= 0)
                {
                    _links[index] = form.Link;
                }
                else
                {
                    _links.Add(form.Link);
                }

                // Runs inside the using block, after form.Link has already been put into _links.
                SaveAndReload();
            }
        }

        private void DeleteButton_Click(object sender, EventArgs e)
        {
            if (_list.SelectedIndex < 0)
            {
                return;
            }

            TrayLink link = _links[_list.SelectedIndex];
            // Nothing changes unless the user answers Yes.
            if (MessageBox.Show(this, "Remove tray link '" + link.Name + "'?", "Remove tray link", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) == DialogResult.Yes)
            {
                _links.RemoveAt(_list.SelectedIndex);
                SaveAndReload();
            }
        }

        private void VisibleButton_Click(object sender, EventArgs e)
        {
            if (_list.SelectedIndex >= 0)
            {
                // Toggles the flag on the object held in _links, so the JSON written next carries
                // the new value.
                _links[_list.SelectedIndex].IsVisible = !_links[_list.SelectedIndex].IsVisible;
                SaveAndReload();
            }
        }

        /// <summary>
        /// Sets the selected link as the left-click action, or clears it when it already is.
        /// </summary>
        private void LeftClickButton_Click(object sender, EventArgs e)
        {
            if (_list.SelectedIndex < 0)
            {
                return;
            }

            TrayLink link = _links[_list.SelectedIndex];
            // Clicking on the current left-click link stores an empty string, which clears it. On
            // any other link, that link's action value replaces the previous setting.
            Settings.Default.TrayLeftClickAction = IsLeftClickLink(link) ? string.Empty : TrayLinkService.GetLeftClickActionValue(link);
            SaveAndReload();
        }

        private void UpdateButtons()
        {
            // With no selection, the captions fall back to Hide and Use on left click.
            TrayLink link = _list.SelectedIndex < 0 ? null : _links[_list.SelectedIndex];
            _visibleButton.Text = link != null && !link.IsVisible ? "Show" : "Hide";
            _leftClickButton.Text = link != null && IsLeftClickLink(link) ? "Clear left click" : "Use on left click";
        }

        private static bool IsLeftClickLink(TrayLink link)
        {
            // A link counts as the left-click link when its action value equals the stored
            // setting, ignoring case.
            return string.Equals(Settings.Default.TrayLeftClickAction, TrayLinkService.GetLeftClickActionValue(link), StringComparison.OrdinalIgnoreCase);
        }

        private static Button CreateButton(string text, Point location, int width)
        {
            // Every button is 30 pixels high, uses the system flat style, and is anchored
            // bottom-left so it stays under the list when the window is resized.
            return new Button { Text = text, Location = location, Size = new Size(width, 30), FlatStyle = FlatStyle.System, Anchor = AnchorStyles.Bottom | AnchorStyles.Left };
        }
    }
}
