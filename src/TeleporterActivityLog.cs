/*
 * Appends tab-separated activity rows to a per-user log file under local application data, and
 * opens that file on request. Record takes a shared lock, creates the folder, writes the header
 * only for a missing or empty file, then appends one escaped row; any failure is swallowed.
 * TryOpen seeds a header-only file if none exists before passing the path to ShellLauncher, and
 * reports failure through its out string.
 */
using System;
using System.IO;
using System.Text;

namespace Toolbox
{
    internal static class TeleporterActivityLog
    {
        /// <summary>
        /// The column order here must match the order of the eleven fields Record joins, or rows
        /// will sit under the wrong headings.
        /// </summary>
        private const string Header = "Time\tLocal computer\tLocal user\tDirection\tRemote computer\tRemote address\tItem\tFile count\tBytes\tStatus\tDetails";
        /// <summary>
        /// Makes concurrent Record calls in this process run one at a time, so the new-file check,
        /// the header write and the append happen together.
        /// </summary>
        private static readonly object Sync = new object();

        internal static string FilePath
        {
            get
            {
                string root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Toolbox");
                return Path.Combine(root, "teleporter-activity.log");
            }
        }

        internal static void Record(string direction, string remoteComputer, string remoteAddress, string item, int fileCount, long bytes, string status, string details)
        {
            try
            {
                lock (Sync)
                {
                    string directory = Path.GetDirectoryName(FilePath);
                    if (!string.IsNullOrWhiteSpace(directory)) Directory.CreateDirectory(directory);
                    // A zero-length file counts as new, so a file emptied to nothing gets its
                    // header back.
                    bool newFile = !File.Exists(FilePath) || new FileInfo(FilePath).Length == 0;

                    // Opens in append mode with UTF-8 and no byte-order mark, so no marker appears
                    // before the header.
                    using (var writer = new StreamWriter(FilePath, true, new UTF8Encoding(false)))
                    {
                        if (newFile) writer.WriteLine(Header);
                        writer.WriteLine(string.Join("\t", new[]
                        {
                            DateTimeOffset.Now.ToString("yyyy-MM-dd HH:mm:ss zzz"),
                            Escape(Environment.MachineName),
                            Escape(Environment.UserName),
                            Escape(direction),
                            Escape(remoteComputer),
                            Escape(remoteAddress),
                            Escape(item),
                            fileCount.ToString(),
                            bytes.ToString(),
                            Escape(status),
                            Escape(details)
                        }));
                    }
                }
            }
            catch (Exception)
            {
                // Logging must never interrupt Teleporter itself.
            }
        }

        internal static bool TryOpen(out string error)
        {
            try
            {
                string directory = Path.GetDirectoryName(FilePath);
                if (!string.IsNullOrWhiteSpace(directory)) Directory.CreateDirectory(directory);
                if (!File.Exists(FilePath)) File.WriteAllText(FilePath, Header + Environment.NewLine, new UTF8Encoding(false));
                ShellLauncher.Open(FilePath);
                error = string.Empty;
                return true;
            }
            catch (Exception ex)
            {
                error = "The Teleporter activity log could not be opened.\r\n\r\n" + ex.Message;
                return false;
            }
        }

        private static string Escape(string value)
        {
            // Backslash is doubled first so the escapes added after it stay unambiguous: a tab
            // becomes the two characters backslash and t, while literal text backslash-t becomes
            // three characters. This keeps each row on one line with fixed columns.
            return (value ?? string.Empty)
                .Replace("\\", "\\\\")
                .Replace("\r", "\\r")
                .Replace("\n", "\\n")
                .Replace("\t", "\\t");
        }
    }
}
