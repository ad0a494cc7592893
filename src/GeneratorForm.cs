/*
 * A fixed-size dialog that generates a password, passphrase or username for the mode chosen at
 * construction and shows it in a read-only box. The constructor lays out a header, an output panel
 * with Regenerate and Copy buttons, a status line and an options card built for that mode. Every
 * change to an option control regenerates the value through GeneratorService, and the
 * _buildingOptions flag suppresses that while controls are being created. Generation errors are
 * shown in the status line instead of being thrown, and Copy puts the current value on the
 * clipboard.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace Toolbox
{
    internal sealed class GeneratorForm : Form
    {
        /// <summary>
        /// The mode decides the title, description, option controls, layout height and which
        /// GeneratorService method is called; any value other than Password or Passphrase is
        /// handled as Username.
        /// </summary>
        internal enum GeneratorMode
        {
            Password,
            Passphrase,
            Username
        }

        private readonly TextBox _outputBox;
        private readonly Label _statusLabel;
        private readonly Panel _optionsPanel;
        private readonly GeneratorMode _mode;
        private NumericUpDown _passwordLengthInput;
        private CheckBox _passwordUppercaseInput;
        private CheckBox _passwordLowercaseInput;
        private CheckBox _passwordNumbersInput;
        private CheckBox _passwordSpecialsInput;
        private NumericUpDown _passwordMinimumNumbersInput;
        private NumericUpDown _passwordMinimumSpecialsInput;
        private CheckBox _passwordAvoidAmbiguousInput;
        private NumericUpDown _passphraseWordsInput;
        private TextBox _passphraseSeparatorInput;
        private CheckBox _passphraseCapitalizeInput;
        private CheckBox _passphraseNumberInput;
        private CheckBox _usernameCapitalizeInput;
        private CheckBox _usernameNumberInput;
        /// <summary>
        /// True only while BuildOptions runs, so events raised during construction cannot trigger
        /// generation against half-built controls.
        /// </summary>
        private bool _buildingOptions;

        /// <summary>
        /// The mode is fixed for the form's lifetime; to switch modes a new form has to be created.
        /// </summary>
        internal GeneratorForm(GeneratorMode mode)
        {
            _mode = mode;
            var title = GetModeTitle(mode);
            Text = title + " - Toolbox";
            Icon = ToolboxIcons.CreateToolboxIcon();
            StartPosition = FormStartPosition.CenterScreen;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MinimizeBox = false;
            MaximizeBox = false;
            ShowInTaskbar = true;
            // The height is derived from the mode so the options card fits exactly; see
            // GetFormHeight.
            ClientSize = new Size(560, GetFormHeight(mode));
            BackColor = Color.FromArgb(246, 248, 250);
            Font = new Font("Segoe UI", 9F);

            var header = new Panel
            {
                Dock = DockStyle.Top,
                Height = 78,
                BackColor = Color.White
            };
            header.Controls.Add(new Label
            {
                AutoSize = true,
                Location = new Point(22, 14),
                Text = title,
                Font = new Font("Segoe UI Semibold", 18F),
                ForeColor = Color.FromArgb(15, 23, 42)
            });
            header.Controls.Add(new Label
            {
                AutoSize = true,
                Location = new Point(24, 47),
                Text = GetModeDescription(mode),
                ForeColor = Color.FromArgb(71, 85, 105)
            });
            Controls.Add(header);

            var outputPanel = new Panel
            {
                Location = new Point(18, 96),
                Size = new Size(524, 108),
                BackColor = Color.White,
                BorderStyle = BorderStyle.FixedSingle
            };

            // Read-only and outside the tab order; the only ways to change its text are generation
            // and the failure path that clears it.
            _outputBox = new TextBox
            {
                Location = new Point(16, 15),
                Size = new Size(348, 76),
                Multiline = true,
                ReadOnly = true,
                BorderStyle = BorderStyle.None,
                BackColor = Color.White,
                ForeColor = Color.FromArgb(15, 23, 42),
                Font = new Font("Consolas", 11F),
                WordWrap = true,
                TabStop = false
            };
            outputPanel.Controls.Add(_outputBox);

            var regenerate = CreateActionButton("Regenerate", new Point(382, 18), primary: true);
            regenerate.Click += RegenerateButton_Click;
            outputPanel.Controls.Add(regenerate);

            var copy = CreateActionButton("Copy", new Point(382, 57), primary: false);
            copy.Click += CopyButton_Click;
            outputPanel.Controls.Add(copy);

            Controls.Add(outputPanel);

            _statusLabel = new Label
            {
                AutoSize = false,
                Location = new Point(24, 215),
                Size = new Size(512, 22),
                ForeColor = Color.FromArgb(71, 85, 105)
            };
            Controls.Add(_statusLabel);

            _optionsPanel = new Panel
            {
                Location = new Point(18, 250),
                Size = new Size(524, GetOptionHeight(mode)),
                BackColor = Color.Transparent
            };
            Controls.Add(_optionsPanel);
            // Options must exist before the first generation, because GenerateCurrent reads their
            // values directly.
            BuildOptions();
            GenerateCurrent();
        }

        /// <summary>
        /// Every option field is reset to null first, so only the controls of the current mode are
        /// non-null afterwards. GenerateCurrent depends on this pairing: each mode branch reads
        /// only the fields its own builder set.
        /// </summary>
        private void BuildOptions()
        {
            _buildingOptions = true;
            _optionsPanel.Controls.Clear();
            _passwordLengthInput = null;
            _passwordUppercaseInput = null;
            _passwordLowercaseInput = null;
            _passwordNumbersInput = null;
            _passwordSpecialsInput = null;
            _passwordMinimumNumbersInput = null;
            _passwordMinimumSpecialsInput = null;
            _passwordAvoidAmbiguousInput = null;
            _passphraseWordsInput = null;
            _passphraseSeparatorInput = null;
            _passphraseCapitalizeInput = null;
            _passphraseNumberInput = null;
            _usernameCapitalizeInput = null;
            _usernameNumberInput = null;

            switch (_mode)
            {
                case GeneratorMode.Password:
                    BuildPasswordOptions();
                    break;
                case GeneratorMode.Passphrase:
                    BuildPassphraseOptions();
                    break;
                default:
                    BuildUsernameOptions();
                    break;
            }
            _buildingOptions = false;
        }

        /// <summary>
        /// The card height of 306 has to match GetOptionHeight for Password, or the card is clipped
        /// or the form gets extra space.
        /// </summary>
        private void BuildPasswordOptions()
        {
            var card = CreateCard(0, 0, 524, 306);
            card.Controls.Add(CreateSectionLabel("Password options", new Point(18, 15)));
            card.Controls.Add(CreateLabel("Length", new Point(18, 52)));
            // Length runs from 5 to 128 with a default of 25. Handlers are attached after
            // creation, so the initial value raises no event.
            _passwordLengthInput = CreateNumberInput(18, 74, 486, 5, 128, 25);
            _passwordLengthInput.ValueChanged += OptionsChanged;
            card.Controls.Add(_passwordLengthInput);

            card.Controls.Add(CreateSectionLabel("Include", new Point(18, 121)));
            _passwordUppercaseInput = CreateCheckBox("A-Z", new Point(18, 153), true);
            _passwordLowercaseInput = CreateCheckBox("a-z", new Point(134, 153), true);
            _passwordNumbersInput = CreateCheckBox("0-9", new Point(250, 153), true);
            // A single ampersand in a WinForms label marks a mnemonic, so the doubled one shows as
            // one literal & in the caption.
            _passwordSpecialsInput = CreateCheckBox("!@#$%^&&*", new Point(366, 153), true);
            card.Controls.Add(_passwordUppercaseInput);
            card.Controls.Add(_passwordLowercaseInput);
            card.Controls.Add(_passwordNumbersInput);
            card.Controls.Add(_passwordSpecialsInput);

            card.Controls.Add(CreateLabel("Minimum numbers", new Point(18, 193)));
            // Both minimums allow 0 to 128 independently of the length setting; how a minimum
            // larger than the length is handled is left to GeneratorService, and any exception it
            // throws ends up in the status line.
            _passwordMinimumNumbersInput = CreateNumberInput(18, 215, 228, 0, 128, 1);
            _passwordMinimumNumbersInput.ValueChanged += OptionsChanged;
            card.Controls.Add(_passwordMinimumNumbersInput);

            card.Controls.Add(CreateLabel("Minimum special", new Point(270, 193)));
            _passwordMinimumSpecialsInput = CreateNumberInput(270, 215, 234, 0, 128, 0);
            _passwordMinimumSpecialsInput.ValueChanged += OptionsChanged;
            card.Controls.Add(_passwordMinimumSpecialsInput);

            _passwordAvoidAmbiguousInput = CreateCheckBox("Avoid ambiguous characters", new Point(18, 267), false);
            card.Controls.Add(_passwordAvoidAmbiguousInput);
            _optionsPanel.Controls.Add(card);

            // Check boxes are wired only after their initial Checked values are set, so those
            // assignments trigger no regeneration.
            WireCheckBox(_passwordUppercaseInput);
            WireCheckBox(_passwordLowercaseInput);
            WireCheckBox(_passwordNumbersInput);
            WireCheckBox(_passwordSpecialsInput);
            WireCheckBox(_passwordAvoidAmbiguousInput);
        }

        /// <summary>
        /// The card height of 270 has to match GetOptionHeight for Passphrase.
        /// </summary>
        private void BuildPassphraseOptions()
        {
            var card = CreateCard(0, 0, 524, 270);
            card.Controls.Add(CreateSectionLabel("Passphrase options", new Point(18, 15)));
            card.Controls.Add(CreateLabel("Number of words", new Point(18, 52)));
            _passphraseWordsInput = CreateNumberInput(18, 74, 486, 3, 20, 6);
            _passphraseWordsInput.ValueChanged += OptionsChanged;
            card.Controls.Add(_passphraseWordsInput);
            card.Controls.Add(CreateLabel("Use 3 to 20 words for a strong passphrase.", new Point(18, 115), color: Color.FromArgb(100, 116, 139)));

            card.Controls.Add(CreateLabel("Word separator", new Point(18, 151)));
            _passphraseSeparatorInput = new TextBox
            {
                Location = new Point(18, 173),
                Size = new Size(486, 28),
                Font = new Font("Segoe UI", 10F),
                Text = "-"
            };
            // TextChanged fires on every keystroke, so the passphrase is regenerated as each
            // separator character is typed or deleted.
            _passphraseSeparatorInput.TextChanged += OptionsChanged;
            card.Controls.Add(_passphraseSeparatorInput);

            _passphraseCapitalizeInput = CreateCheckBox("Capitalize", new Point(18, 220), false);
            _passphraseNumberInput = CreateCheckBox("Include number", new Point(164, 220), false);
            card.Controls.Add(_passphraseCapitalizeInput);
            card.Controls.Add(_passphraseNumberInput);
            _optionsPanel.Controls.Add(card);

            WireCheckBox(_passphraseCapitalizeInput);
            WireCheckBox(_passphraseNumberInput);
        }

        /// <summary>
        /// The card height of 222 has to match GetOptionHeight for the Username default branch.
        /// </summary>
        private void BuildUsernameOptions()
        {
            var card = CreateCard(0, 0, 524, 222);
            card.Controls.Add(CreateSectionLabel("Username options", new Point(18, 15)));
            card.Controls.Add(CreateLabel("Type", new Point(18, 52)));
            // The type list holds a single entry and is kept in a local variable only;
            // GenerateCurrent does not read it.
            var type = new ComboBox
            {
                Location = new Point(18, 74),
                Size = new Size(486, 28),
                DropDownStyle = ComboBoxStyle.DropDownList,
                Font = new Font("Segoe UI", 10F)
            };
            type.Items.Add("Random word");
            type.SelectedIndex = 0;
            card.Controls.Add(type);

            _usernameCapitalizeInput = CreateCheckBox("Capitalize", new Point(18, 124), false);
            _usernameNumberInput = CreateCheckBox("Include number", new Point(164, 124), false);
            card.Controls.Add(_usernameCapitalizeInput);
            card.Controls.Add(_usernameNumberInput);
            _optionsPanel.Controls.Add(card);

            WireCheckBox(_usernameCapitalizeInput);
            WireCheckBox(_usernameNumberInput);
        }

        /// <summary>
        /// Reads the current mode's option controls, asks GeneratorService for a new value and
        /// writes it to the output box, resetting the status line to grey.
        /// </summary>
        private void GenerateCurrent()
        {
            // Skipped while options are being built so no call sees unset controls.
            if (_outputBox == null || _buildingOptions) return;
            try
            {
                switch (_mode)
                {
                    case GeneratorMode.Password:
                        _outputBox.Text = GeneratorService.GeneratePassword(
                            (int)_passwordLengthInput.Value,
                            _passwordUppercaseInput.Checked,
                            _passwordLowercaseInput.Checked,
                            _passwordNumbersInput.Checked,
                            _passwordSpecialsInput.Checked,
                            (int)_passwordMinimumNumbersInput.Value,
                            (int)_passwordMinimumSpecialsInput.Value,
                            _passwordAvoidAmbiguousInput.Checked);
                        break;
                    case GeneratorMode.Passphrase:
                        _outputBox.Text = GeneratorService.GeneratePassphrase(
                            (int)_passphraseWordsInput.Value,
                            _passphraseSeparatorInput.Text,
                            _passphraseCapitalizeInput.Checked,
                            _passphraseNumberInput.Checked);
                        break;
                    default:
                        _outputBox.Text = GeneratorService.GenerateUsername(
                            _usernameCapitalizeInput.Checked,
                            _usernameNumberInput.Checked);
                        break;
                }
                _statusLabel.ForeColor = Color.FromArgb(71, 85, 105);
                _statusLabel.Text = "Generated locally with a cryptographically secure random source.";
            }
            catch (Exception ex)
            {
                // On failure the old value is cleared so Copy cannot place a stale result on the
                // clipboard, and the exception message appears in red.
                _outputBox.Clear();
                _statusLabel.ForeColor = Color.FromArgb(185, 28, 28);
                _statusLabel.Text = ex.Message;
            }
        }

        private void RegenerateButton_Click(object sender, EventArgs e)
        {
            GenerateCurrent();
        }

        private void CopyButton_Click(object sender, EventArgs e)
        {
            // Nothing is copied when the box is empty, for example after a failed generation;
            // Clipboard.SetText rejects an empty string.
            if (string.IsNullOrEmpty(_outputBox.Text)) return;
            try
            {
                Clipboard.SetText(_outputBox.Text);
                _statusLabel.ForeColor = Color.FromArgb(22, 101, 52);
                _statusLabel.Text = "Copied to clipboard.";
            }
            catch (System.Runtime.InteropServices.ExternalException ex)
            {
                _statusLabel.ForeColor = Color.FromArgb(185, 28, 28);
                _statusLabel.Text = "Could not copy the generated value: " + ex.Message;
            }
        }

        /// <summary>
        /// Shared handler for every option control: numeric changes, check boxes and the separator
        /// text.
        /// </summary>
        private void OptionsChanged(object sender, EventArgs e)
        {
            if (!_buildingOptions) GenerateCurrent();
        }

        private void WireCheckBox(CheckBox checkBox)
        {
            checkBox.CheckedChanged += OptionsChanged;
        }

        private static string GetModeTitle(GeneratorMode mode)
        {
            switch (mode)
            {
                case GeneratorMode.Password:
                    return "Password Generator";
                case GeneratorMode.Passphrase:
                    return "Passphrase Generator";
                default:
                    return "Username Generator";
            }
        }

        private static string GetModeDescription(GeneratorMode mode)
        {
            switch (mode)
            {
                case GeneratorMode.Password:
                    return "Create a strong random password for your next account.";
                case GeneratorMode.Passphrase:
                    return "Create a memorable phrase with multiple random words.";
                default:
                    return "Create a simple username from a random word.";
            }
        }

        /// <summary>
        /// These heights must equal the card heights passed to CreateCard in the matching Build
        /// method.
        /// </summary>
        private static int GetOptionHeight(GeneratorMode mode)
        {
            switch (mode)
            {
                case GeneratorMode.Password:
                    return 306;
                case GeneratorMode.Passphrase:
                    return 270;
                default:
                    return 222;
            }
        }

        private static int GetFormHeight(GeneratorMode mode)
        {
            // The options panel starts at y = 250 and 20 pixels of margin follow it, so Password
            // gets 250 + 306 + 20 = 576.
            return 250 + GetOptionHeight(mode) + 20;
        }

        /// <summary>
        /// Primary buttons are filled blue with white text; secondary buttons are white with a
        /// light grey border.
        /// </summary>
        private static Button CreateActionButton(string text, Point location, bool primary)
        {
            return new Button
            {
                Text = text,
                Location = location,
                Size = new Size(124, 32),
                FlatStyle = FlatStyle.Flat,
                FlatAppearance =
                {
                    BorderSize = 1,
                    BorderColor = primary ? Color.FromArgb(30, 64, 175) : Color.FromArgb(203, 213, 225)
                },
                BackColor = primary ? Color.FromArgb(30, 64, 175) : Color.White,
                ForeColor = primary ? Color.White : Color.FromArgb(15, 23, 42),
                Font = new Font("Segoe UI Semibold", 9F),
                UseVisualStyleBackColor = false
            };
        }

        private static Panel CreateCard(int x, int y, int width, int height)
        {
            return new Panel
            {
                Location = new Point(x, y),
                Size = new Size(width, height),
                BackColor = Color.White,
                BorderStyle = BorderStyle.FixedSingle
            };
        }

        private static Label CreateSectionLabel(string text, Point location)
        {
            return CreateLabel(text, location, bold: true);
        }

        /// <summary>
        /// Bold labels use Segoe UI Semibold at 10 points, others regular Segoe UI at 9; the color
        /// defaults to dark slate.
        /// </summary>
        private static Label CreateLabel(string text, Point location, bool bold = false, Color? color = null)
        {
            return new Label
            {
                AutoSize = true,
                Location = location,
                Text = text,
                Font = bold ? new Font("Segoe UI Semibold", 10F) : new Font("Segoe UI", 9F),
                ForeColor = color ?? Color.FromArgb(15, 23, 42)
            };
        }

        /// <summary>
        /// Object initializers assign in written order, so Minimum and Maximum are set before
        /// Value; setting Value first would throw for a default such as 25 if it lay outside the
        /// control's initial 0 to 100 range, and any value above 100 would fail.
        /// </summary>
        private static NumericUpDown CreateNumberInput(int x, int y, int width, int minimum, int maximum, int value)
        {
            return new NumericUpDown
            {
                Location = new Point(x, y),
                Size = new Size(width, 30),
                Minimum = minimum,
                Maximum = maximum,
                Value = value,
                Font = new Font("Segoe UI", 10F)
            };
        }

        /// <summary>
        /// The initial Checked value is set here, before any handler is attached by WireCheckBox.
        /// </summary>
        private static CheckBox CreateCheckBox(string text, Point location, bool checkedValue)
        {
            return new CheckBox
            {
                AutoSize = true,
                Location = location,
                Text = text,
                Checked = checkedValue,
                ForeColor = Color.FromArgb(30, 41, 59),
                Font = new Font("Segoe UI", 9.5F)
            };
        }
    }
}
