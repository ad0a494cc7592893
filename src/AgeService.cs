/*
 * Encrypts and decrypts files by running the external age.exe command-line tool, configured from
 * the application settings for the executable path, recipient keys and identity file. The
 * prompting entry points follow one pipeline: normalize the path, check that the input exists,
 * locate age.exe, gather recipients or the identity, confirm any overwrite, then hand a built
 * command line to RunAgeProcess. The Try methods run the same pipeline without dialogs and return
 * an error string instead. RunAgeProcess writes age's output to a temporary file beside the target
 * and only moves it into place once age exits with code zero.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Windows.Forms;

namespace Toolbox
{
    internal static class AgeService
    {
        /// <summary>
        /// Shell entry points pass a null owner, so every message box they raise is shown without a
        /// parent window.
        /// </summary>
        public static void EncryptFromShell(string inputPath)
        {
            EncryptFileWithPrompt(null, inputPath);
        }

        public static void DecryptFromShell(string inputPath)
        {
            DecryptFileWithPrompt(null, inputPath);
        }

        /// <summary>
        /// Every failure ends in a message box and a plain return; nothing is thrown to the caller.
        /// </summary>
        public static void EncryptFileWithPrompt(IWin32Window owner, string inputPath)
        {
            inputPath = NormalizeInputPath(inputPath);
            if (!File.Exists(inputPath))
            {
                ShowError(owner, "The selected file could not be found:\r\n\r\n" + inputPath);
                return;
            }

            var executable = FindAgeExecutable();
            if (string.IsNullOrWhiteSpace(executable))
            {
                // The setup help can lead the user into the settings form, so the search runs
                // again afterwards; a path configured there is picked up without restarting the
                // command.
                ShowAgeMissingHelp(owner);
                executable = FindAgeExecutable();
                if (string.IsNullOrWhiteSpace(executable)) return;
            }

            var recipients = GetRecipients();
            if (recipients.Count == 0)
            {
                ShowError(owner, "No AGE recipient is configured. Open Encrypter > Settings and add an AGE public recipient key.");
                return;
            }

            // For example, C:\docs\report.pdf becomes C:\docs\report.pdf.age.
            var outputPath = inputPath + ".age";
            // Declining to overwrite an existing output file quietly cancels the whole operation.
            if (!ConfirmOutput(owner, outputPath)) return;

            string error;
            if (RunAgeEncrypt(executable, inputPath, outputPath, recipients, out error))
            {
                ShowSuccess(owner, "Encrypted file created:\r\n" + outputPath);
                return;
            }

            ShowError(owner, "AGE could not encrypt the file.\r\n\r\n" + error);
        }

        public static void DecryptFileWithPrompt(IWin32Window owner, string inputPath)
        {
            inputPath = NormalizeInputPath(inputPath);
            if (!File.Exists(inputPath))
            {
                ShowError(owner, "The selected file could not be found:\r\n\r\n" + inputPath);
                return;
            }

            var executable = FindAgeExecutable();
            if (string.IsNullOrWhiteSpace(executable))
            {
                ShowAgeMissingHelp(owner);
                executable = FindAgeExecutable();
                if (string.IsNullOrWhiteSpace(executable)) return;
            }

            // Decryption needs only the identity file; recipient keys play no part here.
            var identityPath = Properties.Settings.Default.AgeIdentityFilePath;
            if (string.IsNullOrWhiteSpace(identityPath) || !File.Exists(identityPath))
            {
                ShowError(owner, "No AGE identity file is configured. Open Encrypter > Settings and select your identity file.");
                return;
            }

            var outputPath = GetDecryptedPath(inputPath);
            if (!ConfirmOutput(owner, outputPath)) return;

            string error;
            if (RunAgeDecrypt(executable, inputPath, outputPath, identityPath, out error))
            {
                ShowSuccess(owner, "Decrypted file created:\r\n" + outputPath);
                return;
            }

            ShowError(owner, "AGE could not decrypt the file.\r\n\r\n" + error);
        }

        /// <summary>
        /// Search order is the configured setting, the application folder, its Tools and Tools\age
        /// subfolders, the per-user WinGet links folder, Program Files\age, then each PATH entry in
        /// turn. The first existing file wins, and an empty string means nothing was found.
        /// </summary>
        public static string FindAgeExecutable()
        {
            var configured = Properties.Settings.Default.AgeExecutablePath;
            if (!string.IsNullOrWhiteSpace(configured) && File.Exists(configured))
            {
                return Path.GetFullPath(configured);
            }

            var appFolderExecutable = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "age.exe");
            if (File.Exists(appFolderExecutable)) return appFolderExecutable;

            var nestedExecutable = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Tools", "age.exe");
            if (File.Exists(nestedExecutable)) return nestedExecutable;

            var nestedShippedExecutable = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Tools", "age", "age.exe");
            if (File.Exists(nestedShippedExecutable)) return nestedShippedExecutable;

            var userExecutable = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Microsoft", "WinGet", "Links", "age.exe");
            if (File.Exists(userExecutable)) return userExecutable;

            var programFilesExecutable = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "age", "age.exe");
            if (File.Exists(programFilesExecutable)) return programFilesExecutable;

            // A missing PATH variable becomes an empty string, so the loop simply finds nothing.
            foreach (var directory in (Environment.GetEnvironmentVariable("PATH") ?? string.Empty).Split(Path.PathSeparator))
            {
                if (string.IsNullOrWhiteSpace(directory)) continue;
                try
                {
                    var candidate = Path.Combine(directory.Trim(), "age.exe");
                    if (File.Exists(candidate)) return candidate;
                }
                catch (ArgumentException)
                {
                    // Ignore malformed PATH entries.
                }
            }

            return string.Empty;
        }

        /// <summary>
        /// Checks run in order (executable, recipients, identity) and only the first failure is
        /// reported. The identity file is required even though encryption needs only recipients, so
        /// that backups produced with this configuration can be decrypted later.
        /// </summary>
        internal static bool TryValidateBackupConfiguration(out string error)
        {
            if (string.IsNullOrWhiteSpace(FindAgeExecutable()))
            {
                error = "AGE encryption is enabled, but age.exe is not configured or could not be found. Open Encrypter > Settings first.";
                return false;
            }

            if (GetRecipients().Count == 0)
            {
                error = "AGE encryption is enabled, but no recipient key is configured. Open Encrypter > Settings and add a public recipient key.";
                return false;
            }

            var identityPath = Properties.Settings.Default.AgeIdentityFilePath;
            if (string.IsNullOrWhiteSpace(identityPath) || !File.Exists(identityPath))
            {
                error = "AGE encryption is enabled, but the identity file is missing. Configure the matching identity in Encrypter > Settings so these backups can be restored. If you lose this key, you will lose access to the encrypted backups.";
                return false;
            }

            error = string.Empty;
            return true;
        }

        /// <summary>
        /// Unlike EncryptFileWithPrompt, this never asks before overwriting: RunAgeProcess replaces
        /// an existing output file.
        /// </summary>
        internal static bool TryEncryptFile(string inputPath, string outputPath, out string error)
        {
            var executable = FindAgeExecutable();
            var recipients = GetRecipients();
            if (string.IsNullOrWhiteSpace(executable) || recipients.Count == 0)
            {
                error = "AGE executable or recipient configuration is missing.";
                return false;
            }

            return RunAgeEncrypt(executable, inputPath, outputPath, recipients, out error);
        }

        internal static bool TryDecryptFile(string inputPath, string outputPath, out string error)
        {
            var executable = FindAgeExecutable();
            var identityPath = Properties.Settings.Default.AgeIdentityFilePath;
            if (string.IsNullOrWhiteSpace(executable) || string.IsNullOrWhiteSpace(identityPath) || !File.Exists(identityPath))
            {
                error = "AGE executable or identity configuration is missing.";
                return false;
            }

            return RunAgeDecrypt(executable, inputPath, outputPath, identityPath, out error);
        }

        /// <summary>
        /// The recipient setting holds one key per line; blank lines and lines starting with # are
        /// skipped after trimming. For example, "key-one\r\n# old key\r\n  key-two " yields
        /// ["key-one", "key-two"].
        /// </summary>
        private static System.Collections.Generic.List<string> GetRecipients()
        {
            var recipients = new System.Collections.Generic.List<string>();
            var recipientText = Properties.Settings.Default.AgeRecipient ?? string.Empty;
            foreach (var line in recipientText.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries))
            {
                var value = line.Trim();
                if (value.Length > 0 && !value.StartsWith("#", StringComparison.Ordinal))
                {
                    recipients.Add(value);
                }
            }
            return recipients;
        }

        /// <summary>
        /// With two recipients this builds: --encrypt --recipient "key-one" --recipient "key-two"
        /// --output "out.age" "in.txt".
        /// </summary>
        private static bool RunAgeEncrypt(string executable, string inputPath, string outputPath, System.Collections.Generic.List<string> recipients, out string error)
        {
            var arguments = new StringBuilder("--encrypt");
            foreach (var recipient in recipients)
            {
                arguments.Append(" --recipient ").Append(QuoteArgument(recipient));
            }
            arguments.Append(" --output ").Append(QuoteArgument(outputPath));
            arguments.Append(' ').Append(QuoteArgument(inputPath));

            return RunAgeProcess(executable, arguments.ToString(), outputPath, out error);
        }

        private static bool RunAgeDecrypt(string executable, string inputPath, string outputPath, string identityPath, out string error)
        {
            var arguments = new StringBuilder("--decrypt");
            arguments.Append(" --identity ").Append(QuoteArgument(identityPath));
            arguments.Append(" --output ").Append(QuoteArgument(outputPath));
            arguments.Append(' ').Append(QuoteArgument(inputPath));

            return RunAgeProcess(executable, arguments.ToString(), outputPath, out error);
        }

        /// <summary>
        /// The caller's argument string names outputPath, but age is actually pointed at a uniquely
        /// named .tmp file in the same folder. Only after a zero exit code and a file that really
        /// exists is that temp file moved over the real output, so an existing output is untouched
        /// when age fails.
        /// </summary>
        private static bool RunAgeProcess(string executable, string arguments, string outputPath, out string error)
        {
            var outputDirectory = Path.GetDirectoryName(outputPath);
            // Keeping the temp file in the output folder keeps it on the same volume, which
            // File.Replace requires.
            var tempOutputPath = Path.Combine(outputDirectory, ".toolbox-age-" + Guid.NewGuid().ToString("N") + ".tmp");
            try
            {
                var startInfo = new ProcessStartInfo
                {
                    FileName = executable,
                    Arguments = arguments.Replace(QuoteArgument(outputPath), QuoteArgument(tempOutputPath)),
                    WorkingDirectory = outputDirectory,
                    UseShellExecute = false,
                    CreateNoWindow = true,
                    RedirectStandardError = true
                };

                using (var process = new Process { StartInfo = startInfo })
                {
                    process.Start();
                    // Standard error is read to the end before waiting, so a child that fills the
                    // stderr pipe cannot block while this process waits for it to exit.
                    var processError = process.StandardError.ReadToEnd();
                    process.WaitForExit();
                    if (process.ExitCode != 0)
                    {
                        error = processError.Trim();
                        return false;
                    }
                }

                if (!File.Exists(tempOutputPath))
                {
                    error = "AGE completed without creating an output file.";
                    return false;
                }

                // File.Replace is used when the target exists and File.Move when it does not; the
                // null argument means no backup copy is kept.
                if (File.Exists(outputPath))
                {
                    File.Replace(tempOutputPath, outputPath, null);
                }
                else
                {
                    File.Move(tempOutputPath, outputPath);
                }

                error = string.Empty;
                return true;
            }
            catch (Exception ex)
            {
                // Any exception, from starting the process through the final move, becomes a false
                // result with its message as the error text.
                error = ex.Message;
                return false;
            }
            finally
            {
                // After a successful move the temp file is already gone; after any failure this
                // removes the leftover, and a locked file is silently left behind.
                if (File.Exists(tempOutputPath))
                {
                    try { File.Delete(tempOutputPath); }
                    catch (IOException) { }
                }
            }
        }

        /// <summary>
        /// Returns true at once when nothing would be overwritten; otherwise only an explicit Yes
        /// allows it.
        /// </summary>
        private static bool ConfirmOutput(IWin32Window owner, string outputPath)
        {
            if (!File.Exists(outputPath)) return true;
            return MessageBox.Show(
                owner,
                "The output file already exists. Replace it?\r\n\r\n" + outputPath,
                "AGE file already exists",
                MessageBoxButtons.YesNo,
                MessageBoxIcon.Warning) == DialogResult.Yes;
        }

        /// <summary>
        /// A trailing ".age" in any letter case is stripped by dropping the last four characters,
        /// as in "report.pdf.age" to "report.pdf"; any other name gains ".decrypted", as in
        /// "data.bin" to "data.bin.decrypted".
        /// </summary>
        private static string GetDecryptedPath(string inputPath)
        {
            if (inputPath.EndsWith(".age", StringComparison.OrdinalIgnoreCase))
            {
                return inputPath.Substring(0, inputPath.Length - 4);
            }

            return inputPath + ".decrypted";
        }

        /// <summary>
        /// Shell verbs can pass a path wrapped in quotes; one surrounding pair is removed, then a
        /// relative path is resolved against the current directory. For example, "\"C:\\a b.txt\""
        /// becomes C:\a b.txt.
        /// </summary>
        private static string NormalizeInputPath(string inputPath)
        {
            var normalized = (inputPath ?? string.Empty).Trim();
            if (normalized.Length >= 2 && normalized[0] == '"' && normalized[normalized.Length - 1] == '"')
            {
                normalized = normalized.Substring(1, normalized.Length - 2);
            }

            if (!Path.IsPathRooted(normalized))
            {
                try
                {
                    normalized = Path.GetFullPath(normalized);
                }
                catch (ArgumentException)
                {
                    // Keep original value; File.Exists will report a friendly error.
                }
            }

            return normalized;
        }

        /// <summary>
        /// Settings are opened only when the user confirmed the setup dialog and asked for them;
        /// the callback reapplies shell integration afterwards and ignores its error text.
        /// </summary>
        private static void ShowAgeMissingHelp(IWin32Window owner)
        {
            using (var form = new AgeSetupForm())
            {
                if (form.ShowDialog(owner) == DialogResult.OK &&
                    form.OpenSettingsRequested)
                {
                    SettingsFormManager.ShowEncrypterSettings(owner, () =>
                    {
                        string shellError;
                        ShellIntegration.Apply(Properties.Settings.Default.ShellIntegrationEnabled, out shellError);
                    });
                }
            }
        }

        /// <summary>
        /// Wraps the value in double quotes and escapes embedded quotes with a backslash, so a"b
        /// becomes "a\"b".
        /// </summary>
        private static string QuoteArgument(string value)
        {
            return "\"" + value.Replace("\"", "\\\"") + "\"";
        }

        private static void ShowSuccess(IWin32Window owner, string message)
        {
            MessageBox.Show(owner, message, "Encrypter", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        private static void ShowError(IWin32Window owner, string message)
        {
            // Errors use the warning icon, not the error icon, under the same "Encrypter" caption
            // as success messages.
            MessageBox.Show(owner, message, "Encrypter", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
    }
}
