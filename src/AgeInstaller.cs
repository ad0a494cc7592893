/*
 * Finds the winget executable and uses it to install age, telling the user the outcome in a
 * message box. IsWingetAvailable and InstallWithWinget both depend on FindWingetExecutable. That
 * method checks two fixed install locations first, then scans PATH, and returns an empty string
 * when it finds nothing. InstallWithWinget blocks the calling thread until winget exits and
 * returns true only when the exit code is zero.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Windows.Forms;

namespace Toolbox
{
    internal static class AgeInstaller
    {
        public static bool IsWingetAvailable()
        {
            return !string.IsNullOrWhiteSpace(FindWingetExecutable());
        }

        public static bool InstallWithWinget(IWin32Window owner)
        {
            string wingetPath = FindWingetExecutable();
            // The method does its own lookup and returns false after telling the user, so callers
            // need not call IsWingetAvailable first.
            if (string.IsNullOrWhiteSpace(wingetPath))
            {
                MessageBox.Show(owner, "Windows Package Manager (winget) was not found. Use the official AGE releases link instead.", "AGE Setup", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return false;
            }
            try
            {
                // UseShellExecute opens winget in its own visible window. The id with --exact and
                // --source winget limits the match to that one package, and the two accept flags
                // suppress winget's agreement prompts.
                ProcessStartInfo startInfo = new ProcessStartInfo
                {
                    FileName = wingetPath,
                    Arguments = "install --id FiloSottile.age --exact --source winget --accept-source-agreements --accept-package-agreements",
                    UseShellExecute = true,
                    WorkingDirectory = AppDomain.CurrentDomain.BaseDirectory,
                    WindowStyle = ProcessWindowStyle.Normal
                };
                using (Process process = new Process { StartInfo = startInfo })
                {
                    process.Start();
                    // WaitForExit blocks the caller, normally the UI thread, so the owner window
                    // does not respond until winget finishes.
                    process.WaitForExit();
                    // Any nonzero exit code counts as failure and falls through to the warning
                    // below.
                    if (process.ExitCode == 0)
                    {
                        MessageBox.Show(owner, "AGE was installed. If Toolbox does not detect it immediately, open Encrypter Settings and select age.exe.", "AGE Setup", MessageBoxButtons.OK, MessageBoxIcon.Information);
                        return true;
                    }
                    MessageBox.Show(owner, "WinGet did not complete the AGE installation. You can use the official releases link instead.", "AGE Setup", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return false;
                }
            }
            catch (Exception ex)
            {
                // Exceptions from starting or waiting on the process end up here and are shown
                // with their message instead of being rethrown.
                MessageBox.Show(owner, "AGE could not be installed with WinGet.\r\n\r\n" + ex.Message, "AGE Setup", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return false;
            }
        }

        private static string FindWingetExecutable()
        {
            // The System32 location is checked before the per-user WindowsApps folder, so it wins
            // when both exist.
            string[] candidates =
            {
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "System32", "winget.exe"),
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Microsoft", "WindowsApps", "winget.exe")
            };
            foreach (string candidate in candidates)
            {
                if (File.Exists(candidate)) return candidate;
            }
            string path = Environment.GetEnvironmentVariable("PATH") ?? string.Empty;
            // RemoveEmptyEntries drops empty segments, such as the one between two adjacent
            // separators.
            string[] directories = path.Split(new[] { Path.PathSeparator }, StringSplitOptions.RemoveEmptyEntries);
            foreach (string directory in directories)
            {
                // Segments made only of whitespace survive the split, so they are skipped here.
                if (string.IsNullOrWhiteSpace(directory)) continue;
                // Path.Combine can throw ArgumentException for a directory with invalid path
                // characters. Such an entry is ignored so that one malformed PATH entry does not
                // end the search.
                try
                {
                    string candidate = Path.Combine(directory.Trim(), "winget.exe");
                    if (File.Exists(candidate)) return candidate;
                }
                catch (ArgumentException)
                {
                }
            }
            // An empty string, not null, means not found, which is why callers test with
            // IsNullOrWhiteSpace.
            return string.Empty;
        }
    }
}
