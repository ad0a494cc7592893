/*
 * Exercises the jobs started from the tray menu by calling them directly. Jotpad forms are shown,
 * edited through the RichTextBox that FindEditor locates, and closed with CloseForApplicationExit.
 * The password generator and AgeService are called with fixed arguments and settings, and
 * ShellIntegration is applied and then undone against the current user's registry. The tests share
 * state through Settings.Default and the Jotpad file under LocalApplicationData, so each test sets
 * the values it relies on before acting. The age test also clears its recipient and identity
 * settings again at the end.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Microsoft.Win32;
using Toolbox.Properties;
using Xunit;

namespace Toolbox.Tests
{
    /// <summary>
    /// The jobs the tray menu starts: Jotpad, the generators, Encrypter and its Explorer entries.
    /// </summary>
    public class StartTests
    {
        /// <summary>
        /// Depth-first search of the control tree that returns the first RichTextBox found, or null
        /// when there is none. A child that is itself a RichTextBox is returned before any of its
        /// own children are searched.
        /// </summary>
        private static RichTextBox FindEditor(Control parent)
        {
            foreach (Control child in parent.Controls)
            {
                RichTextBox editor = child as RichTextBox ?? FindEditor(child);
                if (editor != null) return editor;
            }

            return null;
        }

        [Fact]
        public void JotpadSavesTypedTextAndLoadsItBack()
        {
            // Pins the save format so the file checked below is the .rtf one. Deleting it first
            // means the File.Exists assertion proves that closing this form wrote it.
            Settings.Default.JotpadFormat = "RichText";
            string path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Toolbox", "Jotpad", "Jotpad.rtf");
            File.Delete(path);

            JotpadForm form = new JotpadForm();
            form.Show();
            FindEditor(form).Text = "shopping: milk, bread";
            // Closing through CloseForApplicationExit is the step that saves. The second form must
            // then read the text back from disk, not from the first instance.
            form.CloseForApplicationExit();
            Assert.True(File.Exists(path));

            JotpadForm again = new JotpadForm();
            again.Show();
            // Mono's RichTextBox reads the closing paragraph mark back as a line break.
            Assert.Equal("shopping: milk, bread", FindEditor(again).Text.TrimEnd('\n'));
            again.CloseForApplicationExit();
        }

        [Fact]
        public void NumberedListAtCaretZeroWithEmptyFirstLine()
        {
            JotpadForm form = new JotpadForm();
            form.Show();
            RichTextBox editor = FindEditor(form);
            // The text starts with an empty line and the caret sits at offset 0, so the current
            // line has no characters. The numbered-list prefix must still land on that empty line,
            // in front of the line break.
            editor.Text = "\nsecond";
            editor.Select(0, 0);
            // ApplyNumberedList is a private instance method with no parameters, so it is reached
            // by reflection on the form.
            typeof(JotpadForm).GetMethod("ApplyNumberedList", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(form, null);
            Assert.Equal("1. \nsecond", editor.Text);
            form.CloseForApplicationExit();
        }

        [Fact]
        public void GeneratorHonoursItsRulesAndRefusesImpossibleSets()
        {
            // Asks for 12 characters with at least 4 digits and at least 3 non-alphanumeric
            // characters. The assertions check the length, both minimums, and that no character
            // from the quoted set appears.
            string password = GeneratorService.GeneratePassword(12, true, true, true, true, 4, 3, true);
            Assert.Equal(12, password.Length);
            Assert.True(password.Count(char.IsDigit) >= 4);
            Assert.True(password.Count(c => !char.IsLetterOrDigit(c)) >= 3);
            Assert.DoesNotContain(password, c => "O0o1lI|".IndexOf(c) >= 0);

            // A minimum of 5 plus a minimum of 4 cannot fit in 8 characters, so an
            // ArgumentException with this exact text is expected. The next call requires 2 numbers
            // with numbers not enabled.
            Assert.Equal("The minimum character counts exceed the password length.",
                Assert.Throws<ArgumentException>(() => GeneratorService.GeneratePassword(8, true, true, true, true, 5, 4, false)).Message);
            Assert.Equal("Enable numbers before requiring minimum numbers.",
                Assert.Throws<ArgumentException>(() => GeneratorService.GeneratePassword(8, true, true, false, false, 2, 0, false)).Message);
            // A length of 4 is rejected as out of range, with ArgumentOutOfRangeException rather
            // than the message-bearing ArgumentException.
            Assert.Throws<ArgumentOutOfRangeException>(() => GeneratorService.GeneratePassword(4, true, true, true, true, 0, 0, false));
        }

        [Fact]
        public void EncrypterRoundTripsWithAgeAndNamesWhatIsMissing()
        {
            string folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            string identity = Path.Combine(folder, "key.txt");
            // age-keygen writes a fresh identity file; the test needs it on the path and age at
            // /usr/bin/age. The public key is taken from the file's comment line, after its
            // 14-character prefix.
            Process.Start(new ProcessStartInfo("age-keygen", "-o \"" + identity + "\"") { UseShellExecute = false, RedirectStandardError = true }).WaitForExit();
            string recipient = File.ReadAllLines(identity).First(line => line.StartsWith("# public key: ")).Substring(14);
            string input = Path.Combine(folder, "notes.txt");
            File.WriteAllText(input, "secret plans");
            Settings.Default.AgeExecutablePath = "/usr/bin/age";
            // Recipient and identity start empty, so the first encrypt and decrypt attempts fail
            // with the missing-configuration messages. Each setting is then filled in before the
            // matching retry.
            Settings.Default.AgeRecipient = "";
            Settings.Default.AgeIdentityFilePath = "";
            string error;

            Assert.False(AgeService.TryEncryptFile(input, input + ".age", out error));
            Assert.Equal("AGE executable or recipient configuration is missing.", error);
            Settings.Default.AgeRecipient = recipient;
            Assert.True(AgeService.TryEncryptFile(input, input + ".age", out error), error);
            // The ciphertext only has to differ from the plain text. The decrypt round trip below
            // is what proves it is readable with the key.
            Assert.NotEqual("secret plans", File.ReadAllText(input + ".age"));

            Assert.False(AgeService.TryDecryptFile(input + ".age", Path.Combine(folder, "back.txt"), out error));
            Assert.Equal("AGE executable or identity configuration is missing.", error);
            Settings.Default.AgeIdentityFilePath = identity;
            Assert.True(AgeService.TryDecryptFile(input + ".age", Path.Combine(folder, "back.txt"), out error), error);
            Assert.Equal("secret plans", File.ReadAllText(Path.Combine(folder, "back.txt")));

            // Clears the shared settings so later tests do not inherit a key file that is deleted
            // with the folder.
            Settings.Default.AgeRecipient = "";
            Settings.Default.AgeIdentityFilePath = "";
            Directory.Delete(folder, true);
        }

        [Fact]
        public void ShellIntegrationWritesAndRemovesTheExplorerEntries()
        {
            // One command key each: encrypt on every file, decrypt on .age files, and teleport on
            // files and folders, all under the current user's classes.
            string[] keys =
            {
                @"Software\Classes\*\shell\Toolbox.EncryptWithAge\command",
                @"Software\Classes\SystemFileAssociations\.age\shell\Toolbox.DecryptWithAge\command",
                @"Software\Classes\AllFilesystemObjects\shell\Toolbox.Teleport\command"
            };
            string error;

            // Both flags true writes all three entries. Each default value must be the quoted
            // executable path, the switch matching that key's position, and a quoted %L.
            Assert.True(ShellIntegration.Apply(true, true, out error), error);
            string[] switches = { "--encrypt", "--decrypt", "--teleport" };
            for (int index = 0; index < keys.Length; index++)
            {
                using (RegistryKey key = Registry.CurrentUser.OpenSubKey(keys[index]))
                {
                    Assert.Equal("\"" + Application.ExecutablePath + "\" " + switches[index] + " \"%L\"", (string)key.GetValue(string.Empty));
                }
            }

            // Applying with both flags false removes the entries, so every command key must fail
            // to open afterwards.
            Assert.True(ShellIntegration.Apply(false, false, out error), error);
            Assert.All(keys, path => Assert.Null(Registry.CurrentUser.OpenSubKey(path)));
        }
    }
}
