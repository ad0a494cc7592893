/*
 * Scans the current user's disk for cleanup candidates in six categories and deletes the files a
 * caller picks. AnalyzeAsync runs Analyze on a worker thread, and Analyze calls each category
 * scanner in a fixed order. The file scanners share CollectFiles to walk folder trees and
 * TryCreateFileItem to turn paths into CleanerItem rows, while the app inventory reads the
 * registry uninstall keys. Progress reports go out through SetProgress, and the finished lists are
 * stored per category in a CleanerScanResult along with the system drive's sizes.
 * DeleteSelectedAsync is a separate pass that removes whatever items it is handed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Win32;
using Toolbox.Properties;

namespace Toolbox
{
    /// <summary>
    /// One result row, either a file or an installed app. CanDelete decides whether the row counts
    /// toward the deletable totals, and GroupId is set only by the duplicate scan, where rows that
    /// share it have identical contents.
    /// </summary>
    internal sealed class CleanerItem
    {
        public string Name { get; set; }
        public string FullPath { get; set; }
        public long SizeBytes { get; set; }
        public DateTime LastWriteTime { get; set; }
        public bool IsSelected { get; set; }
        public bool CanDelete { get; set; }
        public string Details { get; set; }
        public string GroupId { get; set; }
    }

    /// <summary>
    /// One progress report. Completed and Total count work within the current category,
    /// CategoryIndex is that category's 0-based position out of CategoryCount, and IsComplete is
    /// true only on a category's final report.
    /// </summary>
    internal sealed class CleanerCategoryProgress
    {
        public CleanerCategory Category { get; set; }
        public string Message { get; set; }
        public int Completed { get; set; }
        public int Total { get; set; }
        public int CategoryIndex { get; set; }
        public int CategoryCount { get; set; }
        /// <summary>
        /// Null when the report carries no list.
        /// </summary>
        public IList<CleanerItem> Items { get; set; }
        public bool IsComplete { get; set; }
    }

    /// <summary>
    /// Holds one list per category plus drive figures. The byte and count totals are recomputed by
    /// walking every list on each read, so they reflect IsSelected changes made after the scan.
    /// </summary>
    internal sealed class CleanerScanResult
    {
        public CleanerScanResult()
        {
            Items = new Dictionary<CleanerCategory, List<CleanerItem>>();
            DiskTotalBytes = 0;
            DiskFreeBytes = 0;
        }

        public Dictionary<CleanerCategory, List<CleanerItem>> Items { get; private set; }
        public long DiskTotalBytes { get; set; }
        public long DiskFreeBytes { get; set; }
        public DateTime CompletedAt { get; set; }
        public TimeSpan Duration { get; set; }
        /// <summary>
        /// Clamped at zero. Both inputs stay 0 when the system drive can't be read, which gives a
        /// used size of 0.
        /// </summary>
        public long DiskUsedBytes { get { return Math.Max(0, DiskTotalBytes - DiskFreeBytes); } }

        /// <summary>
        /// Sums only items with CanDelete set, so the feature-package row and installed apps, which
        /// are created with CanDelete false, never count. Example: a 5 MB cache file and a 40 MB
        /// app give 5 MB.
        /// </summary>
        public long CandidateBytes
        {
            get
            {
                var total = 0L;
                foreach (var category in Items.Values)
                    foreach (var item in category)
                        if (item.CanDelete) total += item.SizeBytes;
                return total;
            }
        }

        /// <summary>
        /// Unlike CandidateBytes this also requires IsSelected, and a selected item whose CanDelete
        /// is false is still left out.
        /// </summary>
        public long SelectedBytes
        {
            get
            {
                var total = 0L;
                foreach (var category in Items.Values)
                    foreach (var item in category)
                        if (item.CanDelete && item.IsSelected) total += item.SizeBytes;
                return total;
            }
        }

        /// <summary>
        /// Counts the same items that SelectedBytes sums.
        /// </summary>
        public int SelectedCount
        {
            get
            {
                var count = 0;
                foreach (var category in Items.Values)
                    foreach (var item in category)
                        if (item.CanDelete && item.IsSelected) count++;
                return count;
            }
        }
    }

    internal static class CleanerScanService
    {
        /// <summary>
        /// Caps the temp/cache, Downloads and large-file lists and the app inventory. The file
        /// scans stop walking once their list reaches this size.
        /// </summary>
        private const int MaximumResultsPerCategory = 2500;
        /// <summary>
        /// A progress report goes out every this many processed files, plus one on the last file.
        /// </summary>
        private const int FileProgressBatchSize = 100;
        private const int LargeFileProgressBatchSize = 200;
        private const int DuplicateProgressBatchSize = 100;
        /// <summary>
        /// In the hashing phase, every tenth confirmed group also sends a copy of the result list,
        /// and other groups send a report without items.
        /// </summary>
        private const int DuplicateGroupProgressBatchSize = 10;

        /// <summary>
        /// Cancelling the token ends the scan with an OperationCanceledException, so the task ends
        /// canceled and no partial result is returned.
        /// </summary>
        internal static Task<CleanerScanResult> AnalyzeAsync(IProgress<CleanerCategoryProgress> progress, CancellationToken cancellationToken)
        {
            return Task.Run(() => Analyze(progress, cancellationToken), cancellationToken);
        }

        /// <summary>
        /// Yields the number of files actually removed.
        /// </summary>
        internal static Task<int> DeleteSelectedAsync(IList<CleanerItem> selectedItems, IProgress<CleanerCategoryProgress> progress, CancellationToken cancellationToken)
        {
            return Task.Run(() => DeleteSelected(selectedItems, progress, cancellationToken), cancellationToken);
        }

        /// <summary>
        /// Runs the categories strictly one after another. index is passed to SetProgress before it
        /// is incremented and then read back as index - 1, so the opening report and the scanner
        /// use the same position: TempCache 0, DuplicateFiles 1, and so on up to TopApps 5.
        /// </summary>
        private static CleanerScanResult Analyze(IProgress<CleanerCategoryProgress> progress, CancellationToken cancellationToken)
        {
            var started = DateTime.Now;
            var result = new CleanerScanResult();
            // Must match the number of categories scanned below, since it is sent as CategoryCount
            // with every report.
            var categoryCount = 6;
            var index = 0;

            SetProgress(progress, CleanerCategory.TempCache, "Finding temporary files and application caches...", 0, 0, index++, categoryCount);
            result.Items[CleanerCategory.TempCache] = ScanTempAndCache(progress, cancellationToken, index - 1, categoryCount);

            SetProgress(progress, CleanerCategory.DuplicateFiles, "Comparing file contents to find duplicates...", 0, 0, index++, categoryCount);
            result.Items[CleanerCategory.DuplicateFiles] = ScanDuplicates(progress, cancellationToken, index - 1, categoryCount);

            SetProgress(progress, CleanerCategory.LargeFiles, "Finding large files in your user folders...", 0, 0, index++, categoryCount);
            result.Items[CleanerCategory.LargeFiles] = ScanLargeFiles(progress, cancellationToken, index - 1, categoryCount);

            SetProgress(progress, CleanerCategory.Downloads, "Reviewing your Downloads folder...", 0, 0, index++, categoryCount);
            result.Items[CleanerCategory.Downloads] = ScanDownloads(progress, cancellationToken, index - 1, categoryCount);

            // The feature-package and app categories report no per-item progress, so Analyze sends
            // their start and finish reports itself.
            SetProgress(progress, CleanerCategory.SystemFeaturePackages, "Checking Windows-managed feature packages...", 1, 1, index++, categoryCount);
            result.Items[CleanerCategory.SystemFeaturePackages] = ScanSystemFeaturePackages();
            SetProgress(progress, CleanerCategory.SystemFeaturePackages, "Windows feature packages are informational only.", 1, 1, index - 1, categoryCount, result.Items[CleanerCategory.SystemFeaturePackages], true);

            SetProgress(progress, CleanerCategory.TopApps, "Reading installed applications and their estimated sizes...", 0, 0, index++, categoryCount);
            result.Items[CleanerCategory.TopApps] = ScanTopApps(cancellationToken);
            // categoryCount - 1 equals index - 1 here because TopApps is the last category.
            SetProgress(progress, CleanerCategory.TopApps, "Installed-app inventory complete.", 1, 1, categoryCount - 1, categoryCount, result.Items[CleanerCategory.TopApps], true);

            // If the system drive can't be read, DiskTotalBytes and DiskFreeBytes keep the 0 set
            // in the constructor.
            var drive = GetSystemDrive();
            if (drive != null)
            {
                result.DiskTotalBytes = drive.TotalSize;
                // AvailableFreeSpace is the space free to the current user, which can be less than
                // the drive's total free space.
                result.DiskFreeBytes = drive.AvailableFreeSpace;
            }
            result.CompletedAt = DateTime.Now;
            result.Duration = result.CompletedAt - started;
            return result;
        }

        /// <summary>
        /// Walks every existing cache root and turns each file into a deletable item, preselected
        /// according to the CleanerSelectCacheByDefault setting. Files that vanish or can't be read
        /// between listing and checking are skipped but still counted as scanned.
        /// </summary>
        private static List<CleanerItem> ScanTempAndCache(IProgress<CleanerCategoryProgress> progress, CancellationToken token, int categoryIndex, int categoryCount)
        {
            var roots = GetCacheRoots();
            var files = CollectFiles(roots, token);
            var items = new List<CleanerItem>();
            var scanned = 0;
            foreach (var file in files)
            {
                token.ThrowIfCancellationRequested();
                CleanerItem item;
                if (TryCreateFileItem(file, true, "Temporary or cache file", out item))
                {
                    item.IsSelected = Settings.Default.CleanerSelectCacheByDefault;
                    items.Add(item);
                }
                scanned++;
                // Example with 250 files: reports go out at 100, 200 and 250.
                if (scanned % FileProgressBatchSize == 0 || scanned == files.Count)
                    SetProgress(progress, CleanerCategory.TempCache, "Checking " + Path.GetFileName(file), scanned, files.Count, categoryIndex, categoryCount, items.ToList());
                // Stopping here leaves scanned below files.Count, so the final report can show
                // fewer files checked than were listed.
                if (items.Count >= MaximumResultsPerCategory) break;
            }
            SetProgress(progress, CleanerCategory.TempCache, "Temporary and cache scan complete.", scanned, files.Count, categoryIndex, categoryCount, items.ToList(), true);
            return items;
        }

        /// <summary>
        /// Uses the same walk as the cache scan, over UserProfile\Downloads only, and never
        /// preselects its items.
        /// </summary>
        private static List<CleanerItem> ScanDownloads(IProgress<CleanerCategoryProgress> progress, CancellationToken token, int categoryIndex, int categoryCount)
        {
            var root = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            root = Path.Combine(root, "Downloads");
            var files = CollectFiles(new[] { root }, token);
            var items = new List<CleanerItem>();
            var scanned = 0;
            foreach (var file in files)
            {
                token.ThrowIfCancellationRequested();
                CleanerItem item;
                if (TryCreateFileItem(file, true, "Download - review before removing", out item))
                {
                    item.IsSelected = false;
                    items.Add(item);
                }
                scanned++;
                if (scanned % FileProgressBatchSize == 0 || scanned == files.Count)
                    SetProgress(progress, CleanerCategory.Downloads, "Reviewing " + Path.GetFileName(file), scanned, files.Count, categoryIndex, categoryCount, items.ToList());
                if (items.Count >= MaximumResultsPerCategory) break;
            }
            SetProgress(progress, CleanerCategory.Downloads, "Downloads scan complete.", scanned, files.Count, categoryIndex, categoryCount, items.ToList(), true);
            return items;
        }

        /// <summary>
        /// Keeps only files from the user folders that are at or above the configured threshold.
        /// The cap counts kept files, so every folder is walked unless 2500 large files turn up.
        /// The returned list is sorted largest first, while the progress copies are in walk order.
        /// </summary>
        private static List<CleanerItem> ScanLargeFiles(IProgress<CleanerCategoryProgress> progress, CancellationToken token, int categoryIndex, int categoryCount)
        {
            var roots = GetUserFileRoots();
            var files = CollectFiles(roots, token);
            var threshold = GetLargeFileThresholdBytes();
            var items = new List<CleanerItem>();
            var scanned = 0;
            foreach (var file in files)
            {
                token.ThrowIfCancellationRequested();
                CleanerItem item;
                // The size test runs only when an item was created, so item is never null there.
                if (TryCreateFileItem(file, true, "Large file - review before removing", out item) && item.SizeBytes >= threshold)
                {
                    item.IsSelected = false;
                    items.Add(item);
                }
                scanned++;
                if (scanned % LargeFileProgressBatchSize == 0 || scanned == files.Count)
                    SetProgress(progress, CleanerCategory.LargeFiles, "Scanning " + Path.GetFileName(file), scanned, files.Count, categoryIndex, categoryCount, items.ToList());
                if (items.Count >= MaximumResultsPerCategory) break;
            }
            SetProgress(progress, CleanerCategory.LargeFiles, "Large-file scan complete.", scanned, files.Count, categoryIndex, categoryCount, items.ToList(), true);
            return items.OrderByDescending(item => item.SizeBytes).ToList();
        }

        /// <summary>
        /// Works in two phases. Every file in the user folders is grouped by length, then only
        /// files whose length is shared with at least one other file are hashed with SHA-256, and
        /// files with equal hashes form a duplicate group. Progress runs on one scale across both
        /// phases: the first phase covers files.Count steps and the hashing covers the rest.
        /// </summary>
        private static List<CleanerItem> ScanDuplicates(IProgress<CleanerCategoryProgress> progress, CancellationToken token, int categoryIndex, int categoryCount)
        {
            var roots = GetUserFileRoots();
            var files = CollectFiles(roots, token);
            var bySize = new Dictionary<long, List<string>>();
            var scanned = 0;
            foreach (var path in files)
            {
                token.ThrowIfCancellationRequested();
                CleanerItem item;
                // Empty files are left out, so zero-length files are never reported as duplicates
                // of each other.
                if (TryCreateFileItem(path, true, string.Empty, out item) && item.SizeBytes > 0)
                {
                    List<string> group;
                    if (!bySize.TryGetValue(item.SizeBytes, out group))
                    {
                        group = new List<string>();
                        bySize[item.SizeBytes] = group;
                    }
                    group.Add(path);
                }
                scanned++;
                if (scanned % FileProgressBatchSize == 0 || scanned == files.Count)
                    SetProgress(progress, CleanerCategory.DuplicateFiles, "Comparing " + Path.GetFileName(path), scanned, files.Count, categoryIndex, categoryCount);
            }

            var result = new List<CleanerItem>();
            // Every path in a size group of two or more. Only its count is used, as the length of
            // the hashing phase.
            var candidates = bySize.Values.Where(group => group.Count > 1).SelectMany(group => group).ToList();
            var hashed = 0;
            // Example: 1000 files with 30 candidates give a total of 1030, and after 10 hashes the
            // report reads 1010 of 1030.
            var hashTotal = files.Count + candidates.Count;
            var groupNumber = 0;
            foreach (var group in bySize.Values.Where(group => group.Count > 1))
            {
                token.ThrowIfCancellationRequested();
                // Hex digests from TryHashFile are compared ignoring case.
                var byHash = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
                foreach (var path in group)
                {
                    var hash = TryHashFile(path, token);
                    hashed++;
                    // hashed counts across all groups, so this reports every 100th hash and the
                    // very last one.
                    if (hashed % DuplicateProgressBatchSize == 0 || hashed == candidates.Count)
                        SetProgress(progress, CleanerCategory.DuplicateFiles, "Verifying " + Path.GetFileName(path), files.Count + hashed, hashTotal, categoryIndex, categoryCount);
                    // An unreadable file gives an empty hash and drops out of the comparison, but
                    // it is still counted in hashed.
                    if (string.IsNullOrWhiteSpace(hash)) continue;
                    List<string> paths;
                    if (!byHash.TryGetValue(hash, out paths))
                    {
                        paths = new List<string>();
                        byHash[hash] = paths;
                    }
                    paths.Add(path);
                }

                foreach (var duplicateGroup in byHash.Values.Where(paths => paths.Count > 1))
                {
                    // Items are rebuilt from the paths here, so a file deleted since the size pass
                    // drops out, and the group is dropped if fewer than two copies remain. Copies
                    // are ordered oldest first, with the path as tie-breaker.
                    var groupItems = duplicateGroup.Select(CreateExistingFileItem)
                        .Where(item => item != null)
                        .OrderBy(item => item.LastWriteTime)
                        .ThenBy(item => item.FullPath, StringComparer.OrdinalIgnoreCase)
                        .ToList();
                    if (groupItems.Count < 2) continue;
                    // Ids run D1, D2 and so on, in the order groups are confirmed across all size
                    // groups.
                    var groupId = "D" + (++groupNumber);
                    for (var index = 0; index < groupItems.Count; index++)
                    {
                        var item = groupItems[index];
                        item.GroupId = groupId;
                        item.CanDelete = true;
                        item.IsSelected = false;
                        // Every copy, including the oldest, is deletable but none is preselected.
                        // Only the Details text marks the first as the one to keep.
                        item.Details = index == 0 ? "Oldest copy - suggested keep" : "Duplicate copy - review before removing";
                        result.Add(item);
                    }
                    if (groupNumber % DuplicateGroupProgressBatchSize == 0)
                        SetProgress(progress, CleanerCategory.DuplicateFiles, "Found duplicate group " + groupId + ".", files.Count + hashed, hashTotal, categoryIndex, categoryCount, result.ToList());
                    else
                        SetProgress(progress, CleanerCategory.DuplicateFiles, "Found duplicate group " + groupId + ".", files.Count + hashed, hashTotal, categoryIndex, categoryCount);
                }
            }
            SetProgress(progress, CleanerCategory.DuplicateFiles, "Duplicate scan complete.", hashTotal, hashTotal, categoryIndex, categoryCount, result.ToList(), true);
            // Ids compare as strings, so D10 sorts between D1 and D2. Within a group the oldest
            // copy still comes first.
            return result.OrderBy(item => item.GroupId).ThenBy(item => item.LastWriteTime).ToList();
        }

        /// <summary>
        /// Returns one fixed informational row with CanDelete false, so it appears in the list but
        /// never in the byte totals.
        /// </summary>
        private static List<CleanerItem> ScanSystemFeaturePackages()
        {
            return new List<CleanerItem>
            {
                new CleanerItem
                {
                    Name = "Windows feature packages",
                    FullPath = string.Empty,
                    SizeBytes = 0,
                    LastWriteTime = DateTime.MinValue,
                    CanDelete = false,
                    IsSelected = false,
                    Details = "Windows manages these components. No automatic deletion is offered."
                }
            };
        }

        /// <summary>
        /// Reads the per-user uninstall list, then the 64-bit and 32-bit machine lists, merging
        /// them into one map. Entries are keyed by display name plus publisher and the first one
        /// read wins, so a per-user entry hides a machine entry with the same key. The result is
        /// sorted largest first, then by name, and capped at 2500.
        /// </summary>
        private static List<CleanerItem> ScanTopApps(CancellationToken token)
        {
            var apps = new Dictionary<string, CleanerItem>(StringComparer.OrdinalIgnoreCase);
            ReadUninstallRoot(apps, RegistryHive.CurrentUser, RegistryView.Default, "Software\\Microsoft\\Windows\\CurrentVersion\\Uninstall", token);
            ReadUninstallRoot(apps, RegistryHive.LocalMachine, RegistryView.Registry64, "Software\\Microsoft\\Windows\\CurrentVersion\\Uninstall", token);
            ReadUninstallRoot(apps, RegistryHive.LocalMachine, RegistryView.Registry32, "Software\\Microsoft\\Windows\\CurrentVersion\\Uninstall", token);
            return apps.Values.OrderByDescending(item => item.SizeBytes).ThenBy(item => item.Name, StringComparer.OrdinalIgnoreCase).Take(MaximumResultsPerCategory).ToList();
        }

        /// <summary>
        /// A missing root adds nothing. Any other error stops reading this root and keeps the
        /// entries already added, while cancellation is rethrown.
        /// </summary>
        private static void ReadUninstallRoot(Dictionary<string, CleanerItem> apps, RegistryHive hive, RegistryView view, string path, CancellationToken token)
        {
            try
            {
                using (var baseKey = RegistryKey.OpenBaseKey(hive, view))
                using (var root = baseKey.OpenSubKey(path))
                {
                    if (root == null) return;
                    foreach (var subKeyName in root.GetSubKeyNames())
                    {
                        // Cancellation is checked outside the inner try, so the per-entry catch
                        // can't swallow it.
                        token.ThrowIfCancellationRequested();
                        // An entry that cannot be opened or whose size is not a number is passed over;
                        // the other apps under this root are still listed.
                        try
                        {
                            using (var key = root.OpenSubKey(subKeyName))
                            {
                                var name = Convert.ToString(key == null ? null : key.GetValue("DisplayName"));
                                if (string.IsNullOrWhiteSpace(name)) continue;
                                // EstimatedSize is in kilobytes and defaults to 0 when absent, and
                                // a negative value becomes 0. Example: 2048 becomes 2048 × 1024 =
                                // 2,097,152 bytes.
                                var size = Convert.ToInt64(key.GetValue("EstimatedSize", 0));
                                // A missing Publisher converts to an empty string, giving a key of
                                // the form "Name|".
                                var id = name + "|" + Convert.ToString(key.GetValue("Publisher"));
                                if (!apps.ContainsKey(id))
                                {
                                    apps[id] = new CleanerItem
                                    {
                                        Name = name,
                                        FullPath = Convert.ToString(key.GetValue("InstallLocation")),
                                        SizeBytes = Math.Max(0, size) * 1024,
                                        LastWriteTime = DateTime.MinValue,
                                        CanDelete = false,
                                        IsSelected = false,
                                        Details = "Review in Windows Apps & features to uninstall safely."
                                    };
                                }
                            }
                        }
                        catch (Exception) { }
                    }
                }
            }
            catch (OperationCanceledException) { throw; }
            catch (Exception) { }
        }

        /// <summary>
        /// Lists the folders whose files count as temporary or cache data: the temp folders, the
        /// Internet and Office caches, and the cache folders of each Chrome, Edge and Firefox
        /// profile. A folder need not exist, because CollectFiles skips missing ones.
        /// </summary>
        private static List<string> GetCacheRoots()
        {
            var localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            var roots = new List<string>();
            roots.Add(Path.GetTempPath());
            roots.Add(Path.Combine(localAppData, "Temp"));
            roots.Add(Path.Combine(localAppData, "Microsoft", "Windows", "INetCache"));
            roots.Add(Path.Combine(localAppData, "Microsoft", "Office", "16.0", "OfficeFileCache"));
            // Only the named cache subfolders of each profile become roots, so the rest of the
            // profile data is not walked.
            AddProfileCacheRoots(roots, Path.Combine(localAppData, "Google", "Chrome", "User Data"));
            AddProfileCacheRoots(roots, Path.Combine(localAppData, "Microsoft", "Edge", "User Data"));
            AddProfileCacheRoots(roots, Path.Combine(localAppData, "Mozilla", "Firefox", "Profiles"));
            // The temp path and LocalAppData\Temp can resolve to the same folder, the first with a
            // trailing separator and the second without, so roots are compared without it.
            return roots.Select(root => root.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        }

        /// <summary>
        /// Treats every subfolder of profileRoot as a profile and adds all four cache names to
        /// each, whatever the browser; names that don't exist are dropped later. If listing fails
        /// partway, the roots added so far stay.
        /// </summary>
        private static void AddProfileCacheRoots(List<string> roots, string profileRoot)
        {
            try
            {
                if (!Directory.Exists(profileRoot)) return;
                foreach (var profile in Directory.GetDirectories(profileRoot))
                {
                    roots.Add(Path.Combine(profile, "Cache"));
                    roots.Add(Path.Combine(profile, "Code Cache"));
                    roots.Add(Path.Combine(profile, "GPUCache"));
                    roots.Add(Path.Combine(profile, "cache2"));
                }
            }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }

        /// <summary>
        /// Lists the user's own document folders for the large-file and duplicate scans, dropping
        /// blanks, repeats and any folder nested inside another listed one.
        /// </summary>
        private static string[] GetUserFileRoots()
        {
            var userProfile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            var roots = new[]
            {
                Environment.GetFolderPath(Environment.SpecialFolder.Desktop),
                Environment.GetFolderPath(Environment.SpecialFolder.Personal),
                Path.Combine(userProfile, "Downloads"),
                Environment.GetFolderPath(Environment.SpecialFolder.MyPictures),
                Environment.GetFolderPath(Environment.SpecialFolder.MyVideos),
                Environment.GetFolderPath(Environment.SpecialFolder.MyMusic)
            }.Where(path => !string.IsNullOrWhiteSpace(path)).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
            // Under Mono Personal is the home folder itself, which holds the others: a root inside another is walked with it, not twice.
            return roots.Where(root => !roots.Any(other => root.StartsWith(other.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))).ToArray();
        }

        /// <summary>
        /// Walks each existing root depth-first with an explicit stack and gathers every file path,
        /// checking for cancellation once per folder. Subfolders that are reparse points, such as
        /// junctions and symbolic links, are not entered, which keeps a link from looping back or
        /// leading out of the tree.
        /// </summary>
        private static List<string> CollectFiles(IEnumerable<string> roots, CancellationToken token)
        {
            var results = new List<string>();
            // Roots are deduplicated ignoring case. A root that is itself a reparse point is still
            // walked, because only subfolders are checked.
            var folders = new Stack<string>(roots.Where(Directory.Exists).Distinct(StringComparer.OrdinalIgnoreCase));
            while (folders.Count > 0)
            {
                token.ThrowIfCancellationRequested();
                var folder = folders.Pop();
                IEnumerable<string> subfolders;
                try
                {
                    // Files are added before subfolders are listed. If GetFiles fails, the folder
                    // and everything below it are skipped; if only GetDirectories fails, the
                    // folder's files are kept but nothing below it is walked.
                    foreach (var file in Directory.GetFiles(folder)) results.Add(file);
                    subfolders = Directory.GetDirectories(folder);
                }
                catch (IOException) { continue; }
                catch (UnauthorizedAccessException) { continue; }

                foreach (var subfolder in subfolders)
                {
                    try
                    {
                        var attributes = File.GetAttributes(subfolder);
                        if ((attributes & FileAttributes.ReparsePoint) == 0) folders.Push(subfolder);
                    }
                    catch (IOException) { }
                    catch (UnauthorizedAccessException) { }
                }
            }
            return results;
        }

        /// <summary>
        /// Returns null for a missing or unreadable file, so it can feed a LINQ Select whose nulls
        /// are filtered afterwards.
        /// </summary>
        private static CleanerItem CreateExistingFileItem(string path)
        {
            CleanerItem item;
            return TryCreateFileItem(path, true, string.Empty, out item) ? item : null;
        }

        /// <summary>
        /// Reads name, full path, length and last write time from the file system, and returns
        /// false for a missing file or an IO or access error. IsSelected is left false for the
        /// caller to set.
        /// </summary>
        private static bool TryCreateFileItem(string path, bool canDelete, string details, out CleanerItem item)
        {
            item = null;
            try
            {
                var info = new FileInfo(path);
                if (!info.Exists) return false;
                item = new CleanerItem
                {
                    Name = info.Name,
                    FullPath = info.FullName,
                    SizeBytes = info.Length,
                    LastWriteTime = info.LastWriteTime,
                    CanDelete = canDelete,
                    Details = details ?? string.Empty
                };
                return true;
            }
            catch (IOException) { return false; }
            catch (UnauthorizedAccessException) { return false; }
        }

        /// <summary>
        /// Streams the file through SHA-256 in 1 MiB blocks and returns the digest as 64 uppercase
        /// hex characters. Sharing ReadWrite and Delete lets it read files that other programs hold
        /// open. Any failure gives an empty string, which the caller skips, while cancellation,
        /// checked after each block, is rethrown.
        /// </summary>
        private static string TryHashFile(string path, CancellationToken token)
        {
            try
            {
                using (var sha = SHA256.Create())
                using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
                {
                    var buffer = new byte[1024 * 1024];
                    int read;
                    while ((read = stream.Read(buffer, 0, buffer.Length)) > 0)
                    {
                        token.ThrowIfCancellationRequested();
                        sha.TransformBlock(buffer, 0, read, null, 0);
                    }
                    sha.TransformFinalBlock(new byte[0], 0, 0);
                    return BitConverter.ToString(sha.Hash).Replace("-", string.Empty);
                }
            }
            catch (OperationCanceledException) { throw; }
            catch (Exception) { return string.Empty; }
        }

        /// <summary>
        /// Returns the drive holding the system folder only if it is ready, and null otherwise,
        /// including on IO and access errors.
        /// </summary>
        private static DriveInfo GetSystemDrive()
        {
            try
            {
                // Mono leaves SystemDirectory empty (GetPathRoot throws on ""): the temp path's drive stands in.
                var root = Path.GetPathRoot(string.IsNullOrEmpty(Environment.SystemDirectory) ? Path.GetTempPath() : Environment.SystemDirectory);
                if (!string.IsNullOrWhiteSpace(root))
                {
                    var drive = new DriveInfo(root);
                    if (drive.IsReady) return drive;
                }
            }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
            return null;
        }

        /// <summary>
        /// Clamps the setting to 10–4096 MB. Example: 0 gives 10 MB = 10,485,760 bytes, and 5000
        /// gives 4096 MB = 4,294,967,296 bytes; the L suffixes keep that product from overflowing
        /// int.
        /// </summary>
        private static long GetLargeFileThresholdBytes()
        {
            var megabytes = Math.Max(10, Math.Min(4096, Settings.Default.CleanerLargeFileThresholdMB));
            return megabytes * 1024L * 1024L;
        }

        /// <summary>
        /// Does nothing when no progress sink is given, so every scanner can call it
        /// unconditionally. items defaults to null, meaning the report carries no list.
        /// </summary>
        private static void SetProgress(IProgress<CleanerCategoryProgress> progress, CleanerCategory category, string message, int completed, int total, int categoryIndex, int categoryCount, IList<CleanerItem> items = null, bool isComplete = false)
        {
            if (progress == null) return;
            progress.Report(new CleanerCategoryProgress
            {
                Category = category,
                Message = message,
                Completed = completed,
                Total = total,
                CategoryIndex = categoryIndex,
                CategoryCount = categoryCount,
                Items = items,
                IsComplete = isComplete
            });
        }

        /// <summary>
        /// Deletes every item passed, in order, without checking CanDelete or IsSelected, so the
        /// caller must pass only the items meant for removal. The count includes only files that
        /// existed and were deleted, and a failed delete is passed over silently. Cancelling stops
        /// before the next file, and files already removed stay removed.
        /// </summary>
        private static int DeleteSelected(IList<CleanerItem> selectedItems, IProgress<CleanerCategoryProgress> progress, CancellationToken cancellationToken)
        {
            var deleted = 0;
            for (var index = 0; index < selectedItems.Count; index++)
            {
                cancellationToken.ThrowIfCancellationRequested();
                var item = selectedItems[index];
                try
                {
                    if (File.Exists(item.FullPath))
                    {
                        File.Delete(item.FullPath);
                        deleted++;
                    }
                }
                catch (Exception) { }
                if (progress != null)
                    progress.Report(new CleanerCategoryProgress { Category = CleanerCategory.TempCache, Message = "Cleaning " + item.Name, Completed = index + 1, Total = selectedItems.Count, CategoryIndex = index + 1, CategoryCount = selectedItems.Count });
            }
            return deleted;
        }
    }
}
