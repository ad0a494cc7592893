/*
 * Exercises the backup service end to end against real temporary folders, using the same calls the
 * Backuper window makes. Each test gets a fresh root holding two sources with three files, one
 * saved destination and one saved backup definition. Dispose wipes both the folder and the saved
 * settings. Runs always reload the destination from saved settings, so a test that changes the
 * destination must save it again first. The cases cover plain, dry, encrypted and retained runs,
 * history discovery, restore with and without overwrite, refusals of paths that escape their
 * folder, and a settings round trip.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading;
using Toolbox.Properties;
using Xunit;

namespace Toolbox.Tests
{
    /// <summary>
    /// Backuper's jobs through BackuperService, called as the Backuper window calls them, with a
    /// local-folder destination and two nested source folders.
    /// </summary>
    public class BackuperTests : IDisposable
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so each test gets its own GUID-named root and
        /// tests never share files.
        /// </summary>
        private readonly string _root = Path.Combine(Path.GetTempPath(), "backuper-test-" + Guid.NewGuid().ToString("N"));
        private readonly BackuperDestination _destination;
        private readonly BackuperDefinition _backup;

        public BackuperTests()
        {
            // Three files across two sources, nested up to two folders deep, so the runs below
            // expect a count of 3 and check that subfolders survive.
            Write("Docs/readme.txt", "hello");
            Write("Docs/notes/2024/deep.txt", "deep");
            Write("Photos/trips/info.txt", "caption");
            _destination = new BackuperDestination { Id = "d1", Name = "Disk", Kind = BackuperDestinationKind.LocalFolder, Path = Path.Combine(_root, "dest") };
            _backup = new BackuperDefinition
            {
                Id = "b1",
                Name = "Home files",
                Sources = new List<BackuperSource> { new BackuperSource { Path = Path.Combine(_root, "Docs"), Enabled = true }, new BackuperSource { Path = Path.Combine(_root, "Photos"), Enabled = true } },
                DestinationId = "d1",
                RetentionCount = 30
            };
            _backup.Normalize();
            // Settings.Default is shared by the whole process, so this flag is set before anything
            // saves or runs.
            Settings.Default.BackuperNotificationsEnabled = false;
            // Saved before any run because Run looks the destination up again through
            // LoadDestinations and DestinationId rather than using the field.
            BackuperService.SaveDestinations(new[] { _destination });
            BackuperService.SaveBackups(new[] { _backup });
        }

        public void Dispose()
        {
            // Clears the saved JSON so the next test's LoadBackups and LoadDestinations start from
            // nothing; the age settings are emptied separately in that test's finally block.
            Settings.Default.BackuperBackupsJson = Settings.Default.BackuperDestinationsJson = string.Empty;
            Directory.Delete(_root, true);
        }

        private void Write(string relative, string text)
        {
            string path = Path.Combine(_root, relative);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, text);
        }

        private BackuperRunResult Run(bool dryRun = false)
        {
            // Blocks on Result, so a fault surfaces wrapped in an AggregateException.
            return BackuperService.RunBackupAsync(_backup, BackuperService.FindDestination(BackuperService.LoadDestinations(), _backup.DestinationId), dryRun, null, CancellationToken.None).Result;
        }

        private string BackupRoot
        {
            // Runs land in a folder named after the backup, under the destination path; run
            // folders are its only subfolders, which lets tests list them with
            // Directory.GetDirectories.
            get { return Path.Combine(_root, "dest", "Home files"); }
        }

        [Fact]
        public void LocalRunWritesEachSourceAndTheManifest()
        {
            BackuperRunResult result = Run();
            Assert.True(result.Succeeded, result.Message);
            Assert.Equal(3, result.Files);
            // Exactly one subfolder exists after a single run, and Assert.Single returns it so it
            // can be compared with the RunPath the service reported.
            string run = Assert.Single(Directory.GetDirectories(BackupRoot));
            Assert.Equal(run, result.RunPath);
            Assert.StartsWith("backup-", Path.GetFileName(run));
            Assert.Equal("deep", File.ReadAllText(Path.Combine(run, "Docs", "notes", "2024", "deep.txt")));
            Assert.Equal("caption", File.ReadAllText(Path.Combine(run, "Photos", "trips", "info.txt")));
            Assert.Contains("\"BackupName\":\"Home files\"", File.ReadAllText(Path.Combine(run, "manifest.json")));
            // Reloaded from settings rather than read from _backup, so this checks that the run's
            // status and history were saved and not only set in memory.
            BackuperDefinition saved = BackuperService.LoadBackups().Single();
            Assert.Equal(BackuperRunStatus.Completed, saved.Status);
            Assert.Equal(run, saved.History.Single().RunPath);
        }

        [Fact]
        public void SourcesWithTheSameFolderNameKeepTheirOwnFolders()
        {
            Write("Work/Docs/readme.txt", "work");
            // A third source whose last folder name is also Docs; the earlier source keeps "Docs"
            // and this one is expected under "Docs (2)".
            _backup.Sources.Add(new BackuperSource { Path = Path.Combine(_root, "Work", "Docs"), Enabled = true });
            BackuperRunResult result = Run();
            Assert.True(result.Succeeded, result.Message);
            Assert.Equal("hello", File.ReadAllText(Path.Combine(result.RunPath, "Docs", "readme.txt")));
            Assert.Equal("work", File.ReadAllText(Path.Combine(result.RunPath, "Docs (2)", "readme.txt")));
        }

        [Fact]
        public void DryRunWritesNothing()
        {
            BackuperRunResult result = Run(true);
            Assert.True(result.Succeeded && result.DryRun);
            Assert.StartsWith("Dry run complete: 3 files", result.Message);
            // Not even the destination folder is created and no history entry is recorded, though
            // the message still reports the 3 files a real run would copy.
            Assert.False(Directory.Exists(Path.Combine(_root, "dest")));
            Assert.Empty(BackuperService.LoadBackups().Single().History);
        }

        [Fact]
        public void EncryptedRunVerifiesAndRestores()
        {
            // age-keygen writes the identity to key.txt and prints the public key on standard
            // error; the last space-separated word of that line is taken as the recipient.
            Process keygen = Process.Start(new ProcessStartInfo("age-keygen", "-o \"" + Path.Combine(_root, "key.txt") + "\"") { UseShellExecute = false, RedirectStandardError = true });
            string recipient = keygen.StandardError.ReadToEnd().Trim().Split(' ').Last();
            keygen.WaitForExit();
            // These three settings are global, so the finally block empties them whatever the
            // outcome.
            Settings.Default.AgeExecutablePath = "/usr/bin/age";
            Settings.Default.AgeRecipient = recipient;
            Settings.Default.AgeIdentityFilePath = Path.Combine(_root, "key.txt");
            try
            {
                _backup.CompressBackup = true;
                _backup.EncryptWithAge = true;
                BackuperRunResult result = Run();
                Assert.True(result.Succeeded, result.Message);
                // With compression and encryption both on, the run folder holds a single file, the
                // zip wrapped by age, instead of the copied tree.
                string archive = Assert.Single(Directory.GetFiles(result.RunPath));
                Assert.EndsWith(".zip.age", archive);
                // Only the first 21 characters are read, the length of the header line age writes
                // at the start of its output.
                Assert.StartsWith("age-encryption.org/v1", File.ReadAllText(archive).Substring(0, 21));

                // The definition had no history before this run, so the entry the run added is the
                // only one.
                BackuperHistoryEntry run = _backup.History[0];
                BackuperVerificationResult verified = BackuperService.VerifyBackupRunAsync(_backup, _destination, run, CancellationToken.None).Result;
                Assert.True(verified.Succeeded, verified.Message);
                Assert.Equal(3, verified.Files);

                string restore = Path.Combine(_root, "restore");
                // A changed copy of one backed-up file is placed in the restore folder first, so
                // the restore without overwrite has something to skip.
                Write("restore/Docs/readme.txt", "changed");
                BackuperRestoreResult kept = BackuperService.RestoreBackupRunAsync(_backup, _destination, run, restore, false, null, CancellationToken.None).Result;
                Assert.True(kept.Succeeded, kept.Message);
                // Without overwrite, 3 files minus the 1 already present gives 2 restored and 1
                // skipped, and the existing text stays "changed".
                Assert.Equal(2, kept.RestoredFiles);
                Assert.Equal(1, kept.SkippedFiles);
                Assert.Equal("changed", File.ReadAllText(Path.Combine(restore, "Docs", "readme.txt")));
                Assert.Equal("deep", File.ReadAllText(Path.Combine(restore, "Docs", "notes", "2024", "deep.txt")));
                // With overwrite all 3 files are written and the readme gets its backed-up text
                // back.
                BackuperRestoreResult overwritten = BackuperService.RestoreBackupRunAsync(_backup, _destination, run, restore, true, null, CancellationToken.None).Result;
                Assert.Equal(3, overwritten.RestoredFiles);
                Assert.Equal("hello", File.ReadAllText(Path.Combine(restore, "Docs", "readme.txt")));
            }
            finally
            {
                Settings.Default.AgeExecutablePath = Settings.Default.AgeRecipient = Settings.Default.AgeIdentityFilePath = string.Empty;
            }
        }

        [Fact]
        public void RetentionKeepsTheNewestRuns()
        {
            // A limit of 2 with 3 runs means only the first run's folder should be deleted.
            _backup.RetentionCount = 2;
            List<string> runs = new List<string>();
            for (int index = 0; index < 3; index++)
            {
                // Run folders are named to the second.
                Thread.Sleep(1100);
                runs.Add(Run().RunPath);
            }

            // Run folder names sort in the order the runs were made, so the sorted folders should
            // equal the recorded paths without the first.
            Assert.Equal(runs.Skip(1), Directory.GetDirectories(BackupRoot).OrderBy(path => path));
        }

        [Fact]
        public void RunsFoundInTheDestinationMergeIntoHistory()
        {
            string runPath = Run().RunPath;
            // A fresh definition with the same Id and name but no history replaces the saved one,
            // leaving the run folder on disk with nothing recorded about it.
            BackuperService.SaveBackups(new[] { new BackuperDefinition { Id = "b1", Name = "Home files", Sources = _backup.Sources, DestinationId = "d1" } });
            BackuperDefinition backup = BackuperService.LoadBackups().Single();
            Assert.Empty(backup.History);

            // The run is found from the destination folder alone, and its file count of 3 is read
            // back from what the run left there.
            List<BackuperHistoryEntry> found = BackuperService.DiscoverLocalRunsAsync(backup, _destination, CancellationToken.None).Result;
            Assert.Equal(3, Assert.Single(found).Files);
            // The first merge adds the entry and reports a change; merging the same list again
            // adds nothing and returns false, so entries are never duplicated.
            Assert.True(BackuperService.MergeDiscoveredHistory(backup, found));
            Assert.False(BackuperService.MergeDiscoveredHistory(backup, found));
            // Reloaded to show the merge was saved, with a total of 1 backup.
            BackuperDefinition saved = BackuperService.LoadBackups().Single();
            Assert.Equal(runPath, saved.History.Single().RunPath);
            Assert.Equal(1, saved.TotalBackups);
        }

        [Fact]
        public void RefusesADestinationInsideASourceAndARestoreIntoTheRun()
        {
            BackuperHistoryEntry run = new BackuperHistoryEntry { RunPath = Run().RunPath };
            // The restore target lies inside the run being restored, which is refused with the
            // exact message below.
            BackuperRestoreResult restore = BackuperService.RestoreBackupRunAsync(_backup, _destination, run, Path.Combine(run.RunPath, "Docs"), true, null, CancellationToken.None).Result;
            Assert.False(restore.Succeeded);
            Assert.Equal("Restore failed: Choose a restore folder outside the selected backup run.", restore.Message);

            // The destination is moved inside the Docs source and saved again, since Run reloads
            // it from settings.
            _destination.Path = Path.Combine(_root, "Docs", "backups");
            BackuperService.SaveDestinations(new[] { _destination });
            BackuperRunResult result = Run();
            Assert.False(result.Succeeded);
            Assert.StartsWith("The destination cannot be the same as, or inside, a source folder.", result.Message);
            // The refusal comes before the destination folder is created.
            Assert.False(Directory.Exists(_destination.Path));
        }

        [Fact]
        public void RefusesAnArchiveEntryOutsideTheRestoreFolder()
        {
            // A run folder built by hand, holding a zip named after the folder with a manifest for
            // this backup and one entry whose name climbs out of its target.
            string run = Path.Combine(BackupRoot, "backup-20240101-120000");
            Directory.CreateDirectory(run);
            using (ZipArchive zip = ZipFile.Open(Path.Combine(run, "backup-20240101-120000.zip"), ZipArchiveMode.Create))
            {
                using (StreamWriter writer = new StreamWriter(zip.CreateEntry("../evil.txt").Open())) writer.Write("evil");
                using (StreamWriter writer = new StreamWriter(zip.CreateEntry("manifest.json").Open())) writer.Write("{\"BackupName\":\"Home files\"}");
            }

            string restore = Path.Combine(_root, "restore");
            // Restoring into _root/restore, the entry ../evil.txt would resolve to _root/evil.txt,
            // which the last assert checks was never written.
            BackuperRestoreResult result = BackuperService.RestoreBackupRunAsync(_backup, _destination, new BackuperHistoryEntry { RunPath = run }, restore, true, null, CancellationToken.None).Result;
            Assert.False(result.Succeeded);
            Assert.Contains("outside the restore folder", result.Message);
            Assert.False(File.Exists(Path.Combine(_root, "evil.txt")));
        }

        [Fact]
        public void SavedDefinitionsAndDestinationsLoadBackWithEveryField()
        {
            BackuperDestination destination = new BackuperDestination { Id = "d2", Name = "Site", Kind = BackuperDestinationKind.ScpWinScp, Path = "p", Endpoint = "site", RemoteFolder = "/r", Username = "u", Port = 22, ClientPath = "/c", GoogleDriveFolderId = "g" };
            DateTime when = new DateTime(2024, 5, 6, 7, 8, 9);
            BackuperDefinition backup = new BackuperDefinition
            {
                Id = "b2", Name = "All", Sources = new List<BackuperSource> { new BackuperSource { Path = "/s", Enabled = true } }, DestinationId = "d2",
                ScheduleKind = BackuperScheduleKind.Weekly, ScheduleTimeMinutes = 90, ScheduleDay = 3, EveryHours = 5, RetentionCount = 7, Enabled = true, CompressBackup = true, EncryptWithAge = true,
                History = new List<BackuperHistoryEntry> { new BackuperHistoryEntry { StartedAt = when, CompletedAt = when, Status = BackuperRunStatus.Error, SizeBytes = 12, Files = 3, Error = "e", RunPath = "/run" } },
                LastRunAt = when, LastBackup = when, LastSizeBytes = 99, LastError = "x", TotalBackups = 4, Status = BackuperRunStatus.Completed, ProgressPercent = 100, ProgressText = "done"
            };
            BackuperService.SaveDestinations(new[] { destination });
            BackuperService.SaveBackups(new[] { backup });

            BackuperDestination loadedDestination = BackuperService.LoadDestinations().Single();
            // Compares each non-public instance property of the saved and loaded destination by
            // value.
            foreach (var property in typeof(BackuperDestination).GetProperties(System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic))
            {
                Assert.Equal(property.GetValue(destination), property.GetValue(loadedDestination));
            }

            BackuperDefinition loaded = BackuperService.LoadBackups().Single();
            // Sources and History are lists, so they are left out here and checked field by field
            // below.
            foreach (var property in typeof(BackuperDefinition).GetProperties(System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).Where(item => item.Name != "Sources" && item.Name != "History"))
            {
                Assert.Equal(property.GetValue(backup), property.GetValue(loaded));
            }

            Assert.Equal("/s", loaded.Sources.Single().Path);
            Assert.True(loaded.Sources.Single().Enabled);
            BackuperHistoryEntry history = loaded.History.Single();
            // 12L matches the long type of SizeBytes, and CompletedAt is read through Value
            // because it is nullable.
            Assert.Equal(new object[] { when, when, BackuperRunStatus.Error, 12L, 3, "e", "/run" }, new object[] { history.StartedAt, history.CompletedAt.Value, history.Status, history.SizeBytes, history.Files, history.Error, history.RunPath });
        }
    }
}
