/*
 * Runs the cleaner's scan and delete against files written under a throwaway HOME, checking
 * categories, totals, default selection and delete counts. Each test first calls RunInOwnHome. In
 * the outer process that call launches the same test in a child mono process whose HOME and TMPDIR
 * point at a fresh folder, then returns true so the outer test stops. Inside the child it returns
 * false and the body runs. Write's seed sets each file's bytes, so equal seed and size make
 * duplicates.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using Microsoft.Win32;
using Toolbox.Properties;
using Xunit;

namespace Toolbox.Tests
{
    public class CleanerTests
    {
        /// <summary>
        /// Read once per process, so in the child it is the fresh home that RunInOwnHome set.
        /// </summary>
        private static readonly string Home = Environment.GetEnvironmentVariable("HOME");

        [Fact]
        public void ScanListsEachPreparedFileOnceInItsCategory()
        {
            if (RunInOwnHome())
            {
                return;
            }

            // Settings.Default is global, so each test sets the values its checks rely on.
            Settings.Default.CleanerLargeFileThresholdMB = 10;
            Settings.Default.CleanerSelectCacheByDefault = true;
            // TMPDIR names this folder with a trailing separator; LocalAppData\Temp names it without.
            string temp = Write(".local/share/Temp/build.tmp", 3000, 1);
            // Same size and seed as the next file, so the two have identical bytes and form one
            // duplicate group.
            string keep = Write("Documents/report.pdf", 6000, 2);
            string copy = Write("Pictures/report-copy.pdf", 6000, 2);
            // An older write time makes this the oldest copy, which is expected first in its
            // group.
            File.SetLastWriteTime(keep, new DateTime(2024, 1, 2));
            string download = Write("Downloads/setup.exe", 4000, 3);
            // The EstimatedSize of 2048 is expected back as 2048 * 1024 bytes, so it is read as
            // kilobytes.
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey("Software\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\DemoApp"))
            {
                key.SetValue("DisplayName", "Demo App");
                key.SetValue("EstimatedSize", 2048, RegistryValueKind.DWord);
            }

            Reports reports = new Reports();
            CleanerScanResult result = CleanerScanService.AnalyzeAsync(reports, CancellationToken.None).Result;

            Assert.Equal(new[] { temp }, Paths(result, CleanerCategory.TempCache));
            Assert.True(result.Items[CleanerCategory.TempCache][0].IsSelected);
            // Pictures lies inside Personal (HOME under Mono), and is still walked only once.
            Assert.Equal(new[] { keep, copy }, Paths(result, CleanerCategory.DuplicateFiles));
            Assert.All(result.Items[CleanerCategory.DuplicateFiles], item => Assert.Equal("D1", item.GroupId));
            Assert.StartsWith("Oldest copy", result.Items[CleanerCategory.DuplicateFiles][0].Details);
            Assert.Equal(new[] { download }, Paths(result, CleanerCategory.Downloads));
            Assert.False(result.Items[CleanerCategory.SystemFeaturePackages].Single().CanDelete);
            CleanerItem app = result.Items[CleanerCategory.TopApps].Single();
            Assert.Equal(new object[] { "Demo App", 2048L * 1024, false }, new object[] { app.Name, app.SizeBytes, app.CanDelete });
            // 3000 + 6000 + 6000 + 4000 gives 19000 candidate bytes, while only the temp file is
            // selected by default, giving 3000.
            Assert.Equal(3000 + 6000 + 6000 + 4000, result.CandidateBytes);
            Assert.Equal(3000, result.SelectedBytes);
            // Environment.SystemDirectory is empty under Mono: the temp path's drive gives the totals.
            Assert.True(result.DiskTotalBytes > 0 && result.DiskUsedBytes > 0);
            // Every category, in enum order, must send at least one completed progress report.
            Assert.Equal(Enum.GetNames(typeof(CleanerCategory)), reports.Where(report => report.IsComplete).Select(report => report.Category.ToString()).Distinct().ToArray());
        }

        [Fact]
        public void LargeFilesStartAtTheThreshold()
        {
            if (RunInOwnHome())
            {
                return;
            }

            Settings.Default.CleanerLargeFileThresholdMB = 10;
            // 10 MB is 10485760 bytes; the file of exactly that size is listed and the one a byte
            // smaller is not.
            string atThreshold = Write("Videos/at.mkv", 10 * 1024 * 1024, 0);
            Write("Videos/under.mkv", 10 * 1024 * 1024 - 1, 0);

            CleanerScanResult result = CleanerScanService.AnalyzeAsync(null, CancellationToken.None).Result;

            Assert.Equal(new[] { atThreshold }, Paths(result, CleanerCategory.LargeFiles));
        }

        [Fact]
        public void DeleteRemovesOnlyTheSelectedFilesAndCountsThem()
        {
            if (RunInOwnHome())
            {
                return;
            }

            Settings.Default.CleanerSelectCacheByDefault = false;
            string tickedTemp = Write(".local/share/Temp/a.tmp", 100, 1);
            string keptTemp = Write(".local/share/Temp/b.tmp", 200, 2);
            string gone = Write(".local/share/Temp/c.tmp", 300, 3);
            string tickedDownload = Write("Downloads/old.zip", 400, 4);
            CleanerScanResult result = CleanerScanService.AnalyzeAsync(null, CancellationToken.None).Result;
            foreach (CleanerItem item in result.Items.Values.SelectMany(items => items))
            {
                // Selects two files plus c.tmp, which is deleted from disk before the clean runs.
                item.IsSelected = item.FullPath == tickedTemp || item.FullPath == tickedDownload || item.FullPath == gone;
            }

            List<CleanerItem> selected = result.Items.Values.SelectMany(items => items).Where(item => item.CanDelete && item.IsSelected).ToList();
            File.Delete(gone);
            Reports reports = new Reports();
            int deleted = CleanerScanService.DeleteSelectedAsync(selected, reports, CancellationToken.None).Result;

            // The file that vanished before the clean is not counted.
            Assert.Equal(2, deleted);
            // Three selected items give three reports, the vanished one included.
            Assert.Equal(3, reports.Count);
            Assert.False(File.Exists(tickedTemp) || File.Exists(tickedDownload));
            Assert.True(File.Exists(keptTemp));
        }

        private static string[] Paths(CleanerScanResult result, CleanerCategory category)
        {
            return result.Items[category].Select(item => item.FullPath).ToArray();
        }

        private static string Write(string relativePath, int size, byte seed)
        {
            string path = Path.Combine(Home, relativePath);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            // Byte i is i * seed truncated to a byte, so seed 3 writes 0, 3, 6 and on; different
            // seeds give different contents at the same size.
            File.WriteAllBytes(path, Enumerable.Range(0, size).Select(index => (byte)(index * seed)).ToArray());
            return path;
        }

        /// <summary>
        /// Mono reads HOME and TMPDIR once per process, so each case runs again in a test process
        /// of its own: a fresh HOME, whose .local/share/Temp is also TMPDIR, as on Windows where
        /// %TEMP% is LocalAppData\Temp. Returns true in the outer process once the inner one passed.
        /// </summary>
        private static bool RunInOwnHome([CallerMemberName] string test = null)
        {
            // Set only in the child, so there the test body runs.
            if (Environment.GetEnvironmentVariable("TOOLBOX_CLEANER_HOME") != null)
            {
                return false;
            }

            // The folder is named after the calling test, so each test gets its own home.
            string home = Path.Combine(Home, "cleaner-" + test);
            string temp = Path.Combine(home, ".local", "share", "Temp");
            Directory.CreateDirectory(temp);
            // Reruns the same xUnit console runner on this assembly with only the one method
            // selected.
            string arguments = "\"" + Environment.GetCommandLineArgs()[0] + "\" \"" + typeof(CleanerTests).Assembly.Location + "\" -noshadow -method Toolbox.Tests.CleanerTests." + test;
            ProcessStartInfo start = new ProcessStartInfo("mono", arguments) { UseShellExecute = false, RedirectStandardOutput = true };
            start.EnvironmentVariables["TOOLBOX_CLEANER_HOME"] = home;
            start.EnvironmentVariables["HOME"] = home;
            start.EnvironmentVariables["XDG_CONFIG_HOME"] = Path.Combine(home, ".config");
            start.EnvironmentVariables["TMPDIR"] = temp + "/";
            // With XDG_DATA_HOME removed, local application data falls back to .local/share under
            // the new HOME, which holds the Temp folder that TMPDIR also names.
            start.EnvironmentVariables.Remove("XDG_DATA_HOME");
            using (Process child = Process.Start(start))
            {
                string output = child.StandardOutput.ReadToEnd();
                child.WaitForExit();
                // A failing child fails the outer test, with the child's output as the message.
                Assert.True(child.ExitCode == 0, output);
            }

            return true;
        }

        /// <summary>
        /// Collects every progress report; Report takes a lock because reports may arrive from
        /// several threads at once.
        /// </summary>
        private sealed class Reports : List<CleanerCategoryProgress>, IProgress<CleanerCategoryProgress>
        {
            public void Report(CleanerCategoryProgress value)
            {
                lock (this)
                {
                    Add(value);
                }
            }
        }
    }
}
