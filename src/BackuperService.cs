/*
 * Keeps backup definitions and destinations as JSON in application settings, runs backups, and
 * records each outcome back into those settings. A run validates the backup, lists the source
 * files, then either copies them or zips them (optionally encrypting the zip through AgeService)
 * and writes a manifest. Local runs are written straight into the destination folder; remote runs
 * are staged in a temp folder, handed to the provider service, and the staging folder is then
 * deleted. Live status is kept in an in-memory map keyed by backup id and guarded by SyncRoot, and
 * LoadBackups reapplies it to every freshly loaded definition. A one-minute timer or a direct call
 * starts due backups, with a named semaphore letting one pass through at a time. Local runs can
 * also be discovered, verified and restored by reading their manifest and their files or archive.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using ZipArchive = System.IO.Compression.ZipArchive;
using ZipArchiveEntry = System.IO.Compression.ZipArchiveEntry;
using ZipArchiveMode = System.IO.Compression.ZipArchiveMode;
using ZipFile = System.IO.Compression.ZipFile;
using CompressionLevel = System.IO.Compression.CompressionLevel;


namespace Toolbox
{
    internal static class BackuperService
    {
        /// <summary>
        /// Non-null only between StartScheduler and StopScheduler; StartScheduler checks it under
        /// SyncRoot to ignore a second start.
        /// </summary>
        private static Timer _scheduler;
        /// <summary>
        /// Set by StopScheduler before the timer is disposed, so that a tick already dispatched to
        /// the thread pool returns in SchedulerTick instead of starting a pass.
        /// </summary>
        private static bool _schedulerStopping;
        /// <summary>
        /// Time of the previous RunDueBackupsOnceAsync pass in this process, written while that
        /// pass holds SchedulerRunGate. It stays null until the first pass, which then looks back
        /// one minute.
        /// </summary>
        private static DateTime? _lastSchedulerPass;

        /// <summary>
        /// Raised with a null sender and EventArgs.Empty after each settings write made by this
        /// class. Handlers run on the thread that did the write, which during a backup is a
        /// thread-pool thread rather than a UI thread.
        /// </summary>
        internal static event EventHandler BackupsChanged;

        /// <summary>
        /// Reads and deserializes the setting on each call, so each call returns new objects.
        /// Changes to them reach storage only through SaveBackups, PersistRuntimeState or
        /// MergeDiscoveredHistory.
        /// </summary>
        internal static List<BackuperDefinition> LoadBackups()
        {
            // Deserialize returns null both for an empty setting and for JSON it cannot parse, so
            // either case loads as an empty list rather than throwing here.
            List<BackuperDefinition> backups = Deserialize<List<BackuperDefinition>>(Properties.Settings.Default.BackuperBackupsJson);
            if (backups == null)
            {
                backups = new List<BackuperDefinition>();
            }

            // Drops null entries, such as those from a stored array that contains null, so the
            // loop below and every caller can dereference each item.
            backups = backups.Where(delegate(BackuperDefinition backup)
            {
                return backup != null;
            }).ToList();

            foreach (BackuperDefinition backup in backups)
            {
                // Normalize runs first; ApplyRuntimeState then overlays Status, ProgressPercent,
                // ProgressText and IsDryRun from memory. A list loaded while a run is active
                // therefore shows live progress instead of the last saved values.
                backup.Normalize();
                ApplyRuntimeState(backup);
            }

            return backups;
        }

        /// <summary>
        /// Reapplies the in-memory run status to definitions that are already loaded, without
        /// reading the settings again. A null list does nothing.
        /// </summary>
        internal static void RefreshRuntimeStates(IList<BackuperDefinition> backups)
        {
            if (backups == null)
            {
                return;
            }

            foreach (BackuperDefinition backup in backups)
            {
                ApplyRuntimeState(backup);
            }
        }

        internal static List<BackuperDestination> LoadDestinations()
        {
            // An empty or unparsable setting yields an empty list. Unlike LoadBackups, this
            // neither removes null entries nor normalizes them.
            return Deserialize<List<BackuperDestination>>(Properties.Settings.Default.BackuperDestinationsJson) ?? new List<BackuperDestination>();
        }

        internal static void SaveBackups(IList<BackuperDefinition> backups)
        {
            // The lock orders this write against PersistRuntimeState and MergeDiscoveredHistory,
            // which load, change and save the same setting. BackupsChanged is raised after the
            // lock is released, so handlers run without SyncRoot held.
            lock (SyncRoot)
            {
                // A null list is stored as an empty JSON array, so the next LoadBackups returns an
                // empty list.
                Properties.Settings.Default.BackuperBackupsJson = Serialize(backups == null ? new List<BackuperDefinition>() : backups.ToList());
                Properties.Settings.Default.Save();
            }

            RaiseBackupsChanged();
        }

        internal static void SaveDestinations(IList<BackuperDestination> destinations)
        {
            lock (SyncRoot)
            {
                Properties.Settings.Default.BackuperDestinationsJson = Serialize(destinations == null ? new List<BackuperDestination>() : destinations.ToList());
                Properties.Settings.Default.Save();
            }

            // Destination edits raise the same BackupsChanged event as backup edits, because views
            // of the backups show the destinations they point to.
            RaiseBackupsChanged();
        }

        internal static void StartScheduler()
        {
            // The lock makes the null check and the timer creation one step, so two concurrent
            // calls cannot create two timers.
            lock (SyncRoot)
            {
                if (_scheduler != null)
                {
                    return;
                }

                // Cleared again so that a restart after StopScheduler lets ticks through.
                _schedulerStopping = false;
                // The first tick comes 15 seconds after start, and later ticks come every minute
                // on thread-pool threads.
                _scheduler = new Timer(SchedulerTick, null, TimeSpan.FromSeconds(15), TimeSpan.FromMinutes(1));
            }
        }

        internal static void StopScheduler()
        {
            lock (SyncRoot)
            {
                // The flag is set before Dispose because a callback the timer has already
                // dispatched can still run after Dispose returns; SchedulerTick checks the flag
                // and returns.
                _schedulerStopping = true;
                if (_scheduler != null)
                {
                    _scheduler.Dispose();
                    _scheduler = null;
                }
            }
        }

        /// <summary>
        /// Matches ids case-insensitively and returns the first match, or null when nothing matches
        /// or the list is null. A null id matches the first item whose Id is also null.
        /// </summary>
        internal static BackuperDefinition FindBackup(IList<BackuperDefinition> backups, string id)
        {
            return (backups ?? new List<BackuperDefinition>()).FirstOrDefault(delegate(BackuperDefinition item)
            {
                return string.Equals(item.Id, id, StringComparison.OrdinalIgnoreCase);
            });
        }

        /// <summary>
        /// Uses the same case-insensitive first-match rule as FindBackup. RunDueBackupsOnceAsync
        /// relies on it to turn a backup's DestinationId into the destination object.
        /// </summary>
        internal static BackuperDestination FindDestination(IList<BackuperDestination> destinations, string id)
        {
            return (destinations ?? new List<BackuperDestination>()).FirstOrDefault(delegate(BackuperDestination item)
            {
                return string.Equals(item.Id, id, StringComparison.OrdinalIgnoreCase);
            });
        }

        /// <summary>
        /// Returns a user-facing message for the first problem found, or string.Empty when the
        /// backup can run. The checks go in a fixed order: name, sources, destination, provider
        /// rules, then encryption. Callers test the result with IsNullOrWhiteSpace.
        /// </summary>
        internal static string ValidateBackup(BackuperDefinition backup, BackuperDestination destination)
        {
            if (backup == null || string.IsNullOrWhiteSpace(backup.Name))
            {
                return "Enter a name for the backup.";
            }

            List<string> sourcePaths = new List<string>();
            foreach (BackuperSource source in backup.Sources ?? new List<BackuperSource>())
            {
                // Disabled or blank sources are skipped rather than rejected. When every source is
                // skipped, the check for an empty list below reports it.
                if (source == null || !source.Enabled || string.IsNullOrWhiteSpace(source.Path))
                {
                    continue;
                }

                try
                {
                    // Each path is trimmed and made absolute. Only an ArgumentException becomes a
                    // message; any other exception from GetFullPath reaches the caller.
                    sourcePaths.Add(Path.GetFullPath(source.Path.Trim()));
                }
                catch (ArgumentException)
                {
                    return "Source folder path is not valid:\r\n" + source.Path;
                }
            }

            if (sourcePaths.Count == 0)
            {
                return "Select at least one source folder.";
            }

            // Existence is checked only after every path has parsed, so a malformed path is
            // reported before a missing folder.
            foreach (string sourcePath in sourcePaths)
            {
                if (!Directory.Exists(sourcePath))
                {
                    return "Source folder was not found:\r\n" + sourcePath;
                }
            }

            if (destination == null)
            {
                return "Select a destination.";
            }

            // Only local folders get the overlap check below. The other kinds hand their checks to
            // their own services, and an unknown kind is rejected.
            if (destination.Kind == BackuperDestinationKind.LocalFolder)
            {
                if (string.IsNullOrWhiteSpace(destination.Path))
                {
                    return "Select a destination folder.";
                }

                string destinationPath;
                try
                {
                    destinationPath = Path.GetFullPath(destination.Path.Trim());
                }
                catch (ArgumentException)
                {
                    return "Destination folder path is not valid:\r\n" + destination.Path;
                }

                foreach (string sourcePath in sourcePaths)
                {
                    // Both directions are rejected. For example, source C:\Data with destination
                    // C:\Data\Backups puts the destination inside the source, so every later run
                    // would copy earlier runs. Destination C:\ with source C:\Data puts the source
                    // inside the destination.
                    if (IsSameOrChildPath(destinationPath, sourcePath) || IsSameOrChildPath(sourcePath, destinationPath))
                    {
                        return "The destination cannot be the same as, or inside, a source folder. Choose a separate drive or folder.";
                    }
                }
            }
            else if (destination.Kind == BackuperDestinationKind.ScpWinScp)
            {
                string remoteError = BackuperWinScpService.ValidateDestination(destination);
                if (!string.IsNullOrWhiteSpace(remoteError))
                {
                    return remoteError;
                }
            }
            else if (destination.Kind == BackuperDestinationKind.GoogleDrive)
            {
                string googleError = BackuperGoogleDriveService.ValidateConfiguration(destination, true);
                if (!string.IsNullOrWhiteSpace(googleError))
                {
                    return googleError;
                }
            }
            else
            {
                return "This destination provider is not currently available.";
            }

            // AGE encryption works on the finished ZIP (see WriteCompressedBackup), so encryption
            // without compression is refused here rather than failing partway through a run.
            if (backup.EncryptWithAge && !backup.CompressBackup)
            {
                return "Enable Compress Backup before enabling AGE encryption.";
            }

            string ageError;
            // ageError is read only when TryValidateBackupConfiguration returns false.
            if (backup.EncryptWithAge && !AgeService.TryValidateBackupConfiguration(out ageError))
            {
                return ageError;
            }

            return string.Empty;
        }

        /// <summary>
        /// Adds up file sizes under path, recursing into subfolders. A file whose size cannot be
        /// read is skipped. An IO or access error from the enumeration itself stops the walk and
        /// returns the bytes counted so far; a missing folder therefore gives 0. Cancellation is
        /// not caught and leaves as OperationCanceledException.
        /// </summary>
        internal static long EstimateFolderSize(string path, CancellationToken token)
        {
            long total = 0;
            try
            {
                foreach (string file in Directory.EnumerateFiles(path, "*", SearchOption.AllDirectories))
                {
                    token.ThrowIfCancellationRequested();
                    try
                    {
                        total += new FileInfo(file).Length;
                    }
                    catch (IOException)
                    {
                    }
                    catch (UnauthorizedAccessException)
                    {
                    }
                }
            }
            catch (IOException)
            {
                return total;
            }
            catch (UnauthorizedAccessException)
            {
                return total;
            }

            return total;
        }

        /// <summary>
        /// Produces about three significant digits in the largest unit that keeps the value below
        /// 1024. For example, 1023 gives "1023 B", 1536 gives "1.50 KB", 153600 gives "150 KB", and
        /// 15,000,000 gives "14.3 MB" (15,000,000 / 1024 / 1024 ≈ 14.31).
        /// </summary>
        internal static string FormatBytes(long bytes)
        {
            if (bytes < 1024)
            {
                return bytes.ToString() + " B";
            }

            double value = bytes;
            string[] suffixes = new string[] { "KB", "MB", "GB", "TB" };
            int suffix = -1;
            // The loop divides at least once because smaller values have already returned. It
            // stops at TB, so larger sizes stay in TB with more digits.
            do
            {
                value = value / 1024;
                suffix++;
            }
            while (value >= 1024 && suffix < suffixes.Length - 1);

            // The number of decimals shrinks as the value grows: two below 10, one below 100, none
            // from 100 up. The output uses the current culture's decimal separator.
            return value.ToString(value >= 100 ? "0" : value >= 10 ? "0.0" : "0.00") + " " + suffixes[suffix];
        }

        /// <summary>
        /// Builds the short schedule label shown for a backup. Null and Manual backups both read
        /// "Manual".
        /// </summary>
        internal static string GetScheduleText(BackuperDefinition backup)
        {
            if (backup == null || backup.ScheduleKind == BackuperScheduleKind.Manual)
            {
                return "Manual";
            }

            // The time of day is clamped to minutes 0 through 1439. For example, 870 becomes
            // 14:30, which the "h:mm tt" format shows as "2:30 PM" using the current culture's
            // AM/PM designators.
            TimeSpan time = TimeSpan.FromMinutes(Math.Max(0, Math.Min(1439, backup.ScheduleTimeMinutes)));
            string clock = DateTime.Today.Add(time).ToString("h:mm tt");
            switch (backup.ScheduleKind)
            {
                case BackuperScheduleKind.Hourly:
                    return "Hourly";
                case BackuperScheduleKind.EveryNHours:
                    // Hourly and every-N-hours labels ignore the time of day. EveryHours is
                    // floored at 1, so a stored 0 is shown as "Every 1 hours".
                    return "Every " + Math.Max(1, backup.EveryHours).ToString() + " hours";
                case BackuperScheduleKind.Daily:
                    return "Daily " + clock;
                case BackuperScheduleKind.Weekdays:
                    return "Weekdays " + clock;
                case BackuperScheduleKind.Weekly:
                    // ScheduleDay is clamped to 0 through 6 and cast to DayOfWeek, so 0 is Sunday.
                    // For Monthly the same field means the day of the month, clamped to 1 through
                    // 31.
                    return ((DayOfWeek)Math.Max(0, Math.Min(6, backup.ScheduleDay))).ToString() + " " + clock;
                case BackuperScheduleKind.Monthly:
                    return "Monthly day " + Math.Max(1, Math.Min(31, backup.ScheduleDay)).ToString() + " " + clock;
                default:
                    return "Manual";
            }
        }

        /// <summary>
        /// Returns null for null, disabled or manual backups. A backup that has run is scheduled
        /// from its LastRunAt; one that has never run is scheduled from now. RunDueBackupsOnceAsync
        /// passes a moment in the past as now for never-run backups, so a first slot that fell
        /// between passes still counts as due.
        /// </summary>
        internal static DateTime? GetNextRun(BackuperDefinition backup, DateTime now)
        {
            if (backup == null || !backup.Enabled || backup.ScheduleKind == BackuperScheduleKind.Manual)
            {
                return null;
            }

            TimeSpan time = TimeSpan.FromMinutes(Math.Max(0, Math.Min(1439, backup.ScheduleTimeMinutes)));
            DateTime? last = backup.LastRunAt;
            if (!last.HasValue)
            {
                if (backup.ScheduleKind == BackuperScheduleKind.Hourly || backup.ScheduleKind == BackuperScheduleKind.EveryNHours)
                {
                    // A never-run hourly schedule is due one minute after now. The scheduler
                    // passes since, which is at most one minute before the current time, so this
                    // result is at or before the current time and the backup starts on that pass.
                    return now.AddMinutes(1);
                }

                if (backup.ScheduleKind == BackuperScheduleKind.Weekly)
                {
                    // Finds the first matching weekday on or after today at the set time. If that
                    // is today and the time has passed, the search restarts from tomorrow. For
                    // example, a Wednesday 09:00 schedule checked on Wednesday at 10:00 lands on
                    // the following Wednesday at 09:00.
                    DateTime candidate = GetNextWeeklyFromDate(now.Date, (DayOfWeek)Math.Max(0, Math.Min(6, backup.ScheduleDay)), time);
                    return candidate <= now ? GetNextWeeklyFromDate(candidate.Date.AddDays(1), (DayOfWeek)Math.Max(0, Math.Min(6, backup.ScheduleDay)), time) : candidate;
                }

                if (backup.ScheduleKind == BackuperScheduleKind.Monthly)
                {
                    // Takes the configured day in now's month, clamped to that month's length, so
                    // day 31 in a 30-day month becomes the 30th. If that moment is not after now,
                    // the same day in the following month is used.
                    DateTime candidate = GetNextMonthlyFromDate(now, Math.Max(1, Math.Min(31, backup.ScheduleDay)), time);
                    return candidate > now ? candidate : GetNextMonthlyFromDate(now.AddMonths(1), Math.Max(1, Math.Min(31, backup.ScheduleDay)), time);
                }

                // Daily with no previous run goes to today at the scheduled time if it has not
                // passed, otherwise to the next day at that time; Weekdays then skips a weekend.
                DateTime firstRun = now.Date.Add(time);
                firstRun = firstRun >= now ? firstRun : GetNextRunFromDate(backup, firstRun.AddDays(1));
                return backup.ScheduleKind == BackuperScheduleKind.Weekdays ? GetNextWeekday(firstRun, time) : firstRun;
            }

            // With a previous run, the hourly kinds count from the exact moment of the last run.
            // The day-based kinds start searching the day after the last run's date, so they fire
            // at most once per calendar day. For example, a daily 02:00 schedule whose last run
            // was a manual one at 23:00 is next due at 02:00 the following day.
            switch (backup.ScheduleKind)
            {
                case BackuperScheduleKind.Hourly:
                    return last.Value.AddHours(1);
                case BackuperScheduleKind.EveryNHours:
                    // EveryHours is floored at 1. With EveryHours = 6 and a last run at 08:15, the
                    // next run is 14:15.
                    return last.Value.AddHours(Math.Max(1, backup.EveryHours));
                case BackuperScheduleKind.Daily:
                    return GetNextRunFromDate(backup, last.Value.Date.AddDays(1));
                case BackuperScheduleKind.Weekdays:
                    return GetNextWeekday(last.Value.Date.AddDays(1), time);
                case BackuperScheduleKind.Weekly:
                    return GetNextWeekly(last.Value, (DayOfWeek)Math.Max(0, Math.Min(6, backup.ScheduleDay)), time);
                case BackuperScheduleKind.Monthly:
                    // The search starts in the month after the last run, whatever its day. A run
                    // on the 20th with ScheduleDay 15 is therefore next due on the 15th of the
                    // following month.
                    return GetNextMonthly(last.Value, Math.Max(1, Math.Min(31, backup.ScheduleDay)), time);
                default:
                    return null;
            }
        }

        /// <summary>
        /// Runs the blocking destination test on the thread pool. A token that is already cancelled
        /// stops the task before it starts.
        /// </summary>
        internal static async Task<BackuperDestinationTestResult> TestDestinationAsync(BackuperDestination destination, CancellationToken token)
        {
            return await Task.Run(delegate
            {
                return TestDestination(destination, token);
            }, token).ConfigureAwait(false);
        }

        /// <summary>
        /// Not awaited, so any exception from DiscoverLocalRuns reaches the caller through the
        /// returned task. Cancellation raised inside with this token ends the task as cancelled.
        /// </summary>
        internal static Task<List<BackuperHistoryEntry>> DiscoverLocalRunsAsync(BackuperDefinition backup, BackuperDestination destination, CancellationToken token)
        {
            return Task.Run(delegate
            {
                return DiscoverLocalRuns(backup, destination, token);
            }, token);
        }

        /// <summary>
        /// VerifyBackupRun turns most failures into a result object. It rethrows only
        /// OperationCanceledException, which ends this task as cancelled.
        /// </summary>
        internal static Task<BackuperVerificationResult> VerifyBackupRunAsync(BackuperDefinition backup, BackuperDestination destination, BackuperHistoryEntry history, CancellationToken token)
        {
            return Task.Run(delegate
            {
                return VerifyBackupRun(backup, destination, history, token);
            }, token);
        }

        /// <summary>
        /// RestoreBackupRun catches failures the same way as verification: a failure becomes an
        /// unsuccessful BackuperRestoreResult, and only cancellation ends the task as cancelled.
        /// </summary>
        internal static Task<BackuperRestoreResult> RestoreBackupRunAsync(BackuperDefinition backup, BackuperDestination destination, BackuperHistoryEntry history, string restoreFolder, bool overwriteExisting, IProgress<BackuperRestoreProgress> progress, CancellationToken token)
        {
            return Task.Run(delegate
            {
                return RestoreBackupRun(backup, destination, history, restoreFolder, overwriteExisting, progress, token);
            }, token);
        }

        /// <summary>
        /// Runs one backup and always returns a result object. Validation errors, cancellation and
        /// exceptions become a result with Succeeded false and a message. Every outcome after the
        /// duplicate check goes to BackuperNotificationService.NotifyAsync, whose task is not
        /// awaited.
        /// </summary>
        internal static async Task<BackuperRunResult> RunBackupAsync(BackuperDefinition backup, BackuperDestination destination, bool dryRun, IProgress<BackuperProgress> progress, CancellationToken token)
        {
            // A null backup returns here before any state is set or any notification is sent.
            if (backup == null)
            {
                return new BackuperRunResult { Message = "The backup no longer exists." };
            }

            lock (SyncRoot)
            {
                // RunningIds allows one run per backup id in this process. A second call returns
                // at once and leaves the first run's status untouched.
                if (RunningIds.Contains(backup.Id))
                {
                    return new BackuperRunResult { Message = "This backup is already running." };
                }

                RunningIds.Add(backup.Id);
            }

            // Set before the first SetRuntimeState so that the remembered runtime state carries
            // the dry-run flag to copies loaded while the run is active.
            backup.IsDryRun = dryRun;
            // Running states are kept only in memory; SetRuntimeState does not write them to
            // settings.
            SetRuntimeState(backup, BackuperRunStatus.Running, 0, "Preparing backup...");

            try
            {
                string validation = ValidateBackup(backup, destination);
                if (!string.IsNullOrWhiteSpace(validation))
                {
                    // An Error state sets LastError and LastRunAt, adds a history entry and
                    // persists, so a rejected run is recorded like a failed one.
                    SetRuntimeState(backup, BackuperRunStatus.Error, 0, validation);
                    BackuperRunResult validationResult = new BackuperRunResult { Message = validation };
                    BackuperNotificationService.NotifyAsync(backup, validationResult);
                    return validationResult;
                }

                // Dry runs take the local path whatever the destination kind, because
                // ExecuteLocalBackup writes nothing when dryRun is true. The provider checks in
                // ValidateBackup have still run at this point.
                if (dryRun || destination.Kind == BackuperDestinationKind.LocalFolder)
                {
                    // File copying and compression block, so they run on the thread pool. The
                    // token is also passed to Task.Run, so a cancellation before the work starts
                    // lands in the catch below.
                    BackuperRunResult localResult = await Task.Run(delegate
                    {
                        return ExecuteLocalBackup(backup, destination, dryRun, progress, token);
                    }, token).ConfigureAwait(false);
                    BackuperNotificationService.NotifyAsync(backup, localResult);
                    return localResult;
                }
                else if (destination.Kind == BackuperDestinationKind.ScpWinScp)
                {
                    BackuperRunResult remoteResult = await Task.Run(delegate
                    {
                        return ExecuteWinScpBackup(backup, destination, progress, token);
                    }, token).ConfigureAwait(false);
                    BackuperNotificationService.NotifyAsync(backup, remoteResult);
                    return remoteResult;
                }
                else if (destination.Kind == BackuperDestinationKind.GoogleDrive)
                {
                    BackuperRunResult googleResult = await Task.Run(delegate
                    {
                        return ExecuteGoogleDriveBackup(backup, destination, progress, token);
                    }, token).ConfigureAwait(false);
                    BackuperNotificationService.NotifyAsync(backup, googleResult);
                    return googleResult;
                }
                else
                {
                    string providerError = "This destination provider is not currently available.";
                    SetRuntimeState(backup, BackuperRunStatus.Error, 0, providerError);
                    BackuperRunResult providerResult = new BackuperRunResult { Message = providerError };
                    BackuperNotificationService.NotifyAsync(backup, providerResult);
                    return providerResult;
                }
            }
            catch (OperationCanceledException)
            {
                // Cancellation is recorded as an Error with the text "Backup cancelled." and a
                // history entry. Partial staging folders were already removed by the finally
                // blocks in the execute methods.
                SetRuntimeState(backup, BackuperRunStatus.Error, 0, "Backup cancelled.");
                BackuperRunResult cancelledResult = new BackuperRunResult { Message = "Backup cancelled." };
                BackuperNotificationService.NotifyAsync(backup, cancelledResult);
                return cancelledResult;
            }
            catch (Exception exception)
            {
                // Any other failure, such as an IO error, an upload failure or an AGE error,
                // becomes an Error state using the exception's message.
                SetRuntimeState(backup, BackuperRunStatus.Error, 0, exception.Message);
                BackuperRunResult errorResult = new BackuperRunResult { Message = exception.Message };
                BackuperNotificationService.NotifyAsync(backup, errorResult);
                return errorResult;
            }
            finally
            {
                // Runs on every path after the id was added, including the early validation
                // return. Clearing the in-memory overlay means later loads show the last persisted
                // Completed or Error status.
                backup.IsDryRun = false;
                ClearRuntimeState(backup);
                lock (SyncRoot)
                {
                    // The id is freed last, so a new run of the same backup cannot start while
                    // this one is still clearing its state.
                    RunningIds.Remove(backup.Id);
                }
            }
        }

        /// <summary>
        /// Writes the run to destination\&lt;name&gt;\backup-yyyyMMdd-HHmmss, where the name comes
        /// from MakeSafeName. A dry run walks the same file list for progress and writes nothing.
        /// </summary>
        private static BackuperRunResult ExecuteLocalBackup(BackuperDefinition backup, BackuperDestination destination, bool dryRun, IProgress<BackuperProgress> progress, CancellationToken token)
        {
            DateTime startedAt = DateTime.Now;
            // The file list and sizes are taken once, up front. Progress, the manifest and the
            // result all use these enumeration-time sizes.
            List<BackupFile> files = EnumerateFiles(backup, token);
            long size = files.Sum(delegate(BackupFile item) { return item.Length; });
            BackuperRunResult result = new BackuperRunResult { DryRun = dryRun, SizeBytes = size, Files = files.Count };
            string runPath = string.Empty;
            // Built from the local start time to the second. ParseLocalRunDate reads this pattern
            // back when runs are discovered later.
            string runName = "backup-" + startedAt.ToString("yyyyMMdd-HHmmss");

            if (!dryRun)
            {
                runPath = Path.Combine(Path.Combine(destination.Path, MakeSafeName(backup.Name)), runName);
                Directory.CreateDirectory(runPath);
            }

            if (dryRun)
            {
                long processedDryRunBytes = 0;
                // The dry-run loop reads no file contents. It only adds up the listed sizes and
                // reports progress up to 100.
                for (int i = 0; i < files.Count; i++)
                {
                    token.ThrowIfCancellationRequested();
                    processedDryRunBytes += files[i].Length;
                    ReportFileProgress(backup, files[i], i, files.Count, processedDryRunBytes, 100, "Tested ", progress);
                }
            }
            else
            {
                // CompletedAt is set here only as a placeholder. WriteBackupContents overwrites it
                // once the files are written, just before the manifest is saved.
                BackuperManifest manifest = new BackuperManifest
                {
                    BackupName = backup.Name,
                    StartedAt = startedAt,
                    CompletedAt = DateTime.Now,
                    SourceFolders = backup.Sources.Where(delegate(BackuperSource item) { return item.Enabled; }).Select(delegate(BackuperSource item) { return item.Path; }).ToList(),
                    Destination = destination.Path,
                    Files = files.Count,
                    SizeBytes = size,
                    Compressed = backup.CompressBackup,
                    Encrypted = backup.EncryptWithAge,
                    RelativePaths = files.Select(delegate(BackupFile item) { return GetBackupRelativePath(item.SourceRoot, item.Path); }).ToList()
                };
                // Copy progress reaches at most 95. The next line moves the run to 100 before
                // retention runs.
                WriteBackupContents(backup, files, runPath, runName, manifest, 95, string.Empty, progress, token);

                SetRuntimeState(backup, BackuperRunStatus.Running, 100, "Backup complete.");
                // Retention runs only after a successful write, and it counts the new run among
                // the ones kept.
                RotateOldRuns(destination.Path, backup.Name, backup.RetentionCount);
            }

            result.Succeeded = true;
            result.RunPath = runPath;
            result.Message = dryRun ? "Dry run complete: " + files.Count.ToString() + " files, " + FormatBytes(size) + "." : "Backup complete: " + files.Count.ToString() + " files, " + FormatBytes(size) + ".";
            // CompleteRun records and persists the result. For dry runs it still updates
            // LastRunAt, which moves the next scheduled time, but it leaves LastBackup and the
            // history alone.
            CompleteRun(backup, startedAt, result, dryRun);
            return result;
        }

        /// <summary>
        /// Stages the run under a fresh folder in the temp directory, with the same
        /// &lt;name&gt;\backup-... layout as a local run, then uploads it. The finally block
        /// deletes the whole staging folder whether the upload succeeds or fails. Progress goes up
        /// to 70 for staging, 75 for the upload, 95 for retention, and 100 in CompleteRun.
        /// </summary>
        private static BackuperRunResult ExecuteWinScpBackup(BackuperDefinition backup, BackuperDestination destination, IProgress<BackuperProgress> progress, CancellationToken token)
        {
            DateTime startedAt = DateTime.Now;
            List<BackupFile> files = EnumerateFiles(backup, token);
            long size = files.Sum(delegate(BackupFile item) { return item.Length; });
            BackuperRunResult result = new BackuperRunResult { SizeBytes = size, Files = files.Count };
            // A new GUID folder per run keeps concurrent runs of different backups from sharing
            // staging space. DeleteStagingRoot only deletes under the parent Toolbox\Backuper
            // folder.
            string workRoot = Path.Combine(Path.GetTempPath(), "Toolbox", "Backuper", Guid.NewGuid().ToString("N"));
            string safeName = MakeSafeName(backup.Name);
            string runName = "backup-" + startedAt.ToString("yyyyMMdd-HHmmss");
            string backupRoot = Path.Combine(workRoot, safeName);
            string runPath = Path.Combine(backupRoot, runName);

            try
            {
                Directory.CreateDirectory(runPath);

                BackuperManifest manifest = new BackuperManifest
                {
                    BackupName = backup.Name,
                    StartedAt = startedAt,
                    CompletedAt = DateTime.Now,
                    SourceFolders = backup.Sources.Where(delegate(BackuperSource item) { return item.Enabled; }).Select(delegate(BackuperSource item) { return item.Path; }).ToList(),
                    Destination = destination.Endpoint + ":" + destination.RemoteFolder,
                    Files = files.Count,
                    SizeBytes = size,
                    Compressed = backup.CompressBackup,
                    Encrypted = backup.EncryptWithAge,
                    RelativePaths = files.Select(delegate(BackupFile item) { return GetBackupRelativePath(item.SourceRoot, item.Path); }).ToList()
                };
                // contentEntry is the file name of the main content: the .zip or .zip.age archive,
                // or "manifest.json" for an uncompressed run. UploadRun receives it along with the
                // <name> folder that holds the run.
                string contentEntry = WriteBackupContents(backup, files, runPath, runName, manifest, 70, "Staging: ", progress, token);
                SetRuntimeState(backup, BackuperRunStatus.Running, 75, "Uploading through WinSCP...");
                // The returned remote path is stored as the run's RunPath in the result and the
                // history. Such entries do not sit under a local root, so ValidateLocalRunPath
                // rejects them for verification or restore.
                string remoteRunPath = BackuperWinScpService.UploadRun(destination, backupRoot, safeName, runName, contentEntry, token);
                SetRuntimeState(backup, BackuperRunStatus.Running, 95, "Applying remote retention...");
                // Remote retention runs only after the upload has returned without throwing.
                BackuperWinScpService.RotateOldRuns(destination, safeName, backup.RetentionCount, token);

                result.Succeeded = true;
                result.RunPath = remoteRunPath;
                result.Message = "Remote backup complete: " + files.Count.ToString() + " files, " + FormatBytes(size) + ".";
                CompleteRun(backup, startedAt, result, false);
                return result;
            }
            finally
            {
                DeleteStagingRoot(workRoot);
            }
        }

        /// <summary>
        /// Follows the same staging, upload, retention and cleanup order as the WinSCP path. Here
        /// UploadRun receives the run folder itself and no content entry name.
        /// </summary>
        private static BackuperRunResult ExecuteGoogleDriveBackup(BackuperDefinition backup, BackuperDestination destination, IProgress<BackuperProgress> progress, CancellationToken token)
        {
            DateTime startedAt = DateTime.Now;
            List<BackupFile> files = EnumerateFiles(backup, token);
            long size = files.Sum(delegate(BackupFile item) { return item.Length; });
            BackuperRunResult result = new BackuperRunResult { SizeBytes = size, Files = files.Count };
            string workRoot = Path.Combine(Path.GetTempPath(), "Toolbox", "Backuper", Guid.NewGuid().ToString("N"));
            string safeName = MakeSafeName(backup.Name);
            string runName = "backup-" + startedAt.ToString("yyyyMMdd-HHmmss");
            string runPath = Path.Combine(Path.Combine(workRoot, safeName), runName);

            try
            {
                Directory.CreateDirectory(runPath);
                BackuperManifest manifest = new BackuperManifest
                {
                    BackupName = backup.Name,
                    StartedAt = startedAt,
                    CompletedAt = DateTime.Now,
                    SourceFolders = backup.Sources.Where(delegate(BackuperSource item) { return item.Enabled; }).Select(delegate(BackuperSource item) { return item.Path; }).ToList(),
                    Destination = "Google Drive/" + destination.Endpoint,
                    Files = files.Count,
                    SizeBytes = size,
                    Compressed = backup.CompressBackup,
                    Encrypted = backup.EncryptWithAge,
                    RelativePaths = files.Select(delegate(BackupFile item) { return GetBackupRelativePath(item.SourceRoot, item.Path); }).ToList()
                };
                // The returned entry name is not needed here, because UploadRun takes the whole
                // run folder.
                WriteBackupContents(backup, files, runPath, runName, manifest, 70, "Staging: ", progress, token);
                SetRuntimeState(backup, BackuperRunStatus.Running, 75, "Uploading to Google Drive...");
                string googleRunPath = BackuperGoogleDriveService.UploadRun(destination, runPath, safeName, runName, token);
                SetRuntimeState(backup, BackuperRunStatus.Running, 95, "Applying Google Drive retention...");
                BackuperGoogleDriveService.RotateOldRuns(destination, safeName, backup.RetentionCount, token);

                result.Succeeded = true;
                result.RunPath = googleRunPath;
                result.Message = "Google Drive backup complete: " + files.Count.ToString() + " files, " + FormatBytes(size) + ".";
                CompleteRun(backup, startedAt, result, false);
                return result;
            }
            finally
            {
                DeleteStagingRoot(workRoot);
            }
        }

        /// <summary>
        /// Returns the file name of the run's main content. The compressed path returns the archive
        /// name. The uncompressed path copies each file to runPath\&lt;source
        /// folder&gt;\&lt;relative path&gt; and writes manifest.json last, so an uncompressed run
        /// folder without a manifest did not finish copying.
        /// </summary>
        private static string WriteBackupContents(BackuperDefinition backup, IList<BackupFile> files, string runPath, string runName, BackuperManifest manifest, int maximumProgress, string statusPrefix, IProgress<BackuperProgress> progress, CancellationToken token)
        {
            if (backup.CompressBackup)
            {
                return WriteCompressedBackup(backup, files, runPath, runName, manifest, maximumProgress, statusPrefix, progress, token);
            }

            long processedBytes = 0;
            for (int i = 0; i < files.Count; i++)
            {
                token.ThrowIfCancellationRequested();
                BackupFile item = files[i];
                string relativePath = GetBackupRelativePath(item.SourceRoot, item.Path);
                // For example, source root C:\Data\Docs (folder name "Docs") and file
                // C:\Data\Docs\a\b.txt give the relative path a\b.txt and the target
                // runPath\Docs\a\b.txt.
                string destinationFile = Path.Combine(runPath, item.SourceFolderName, relativePath);
                Directory.CreateDirectory(Path.GetDirectoryName(destinationFile));
                // Overwrite is allowed because two sources can map to the same target file when
                // their folder names collide; EnumerateFiles numbers those folders so they stay
                // apart.
                File.Copy(item.Path, destinationFile, true);
                processedBytes += item.Length;
                ReportFileProgress(backup, item, i, files.Count, processedBytes, maximumProgress, statusPrefix, progress);
            }

            manifest.CompletedAt = DateTime.Now;
            // The run folder's root holds only this manifest, because the copied files all sit
            // under source-folder subfolders. Verification and restore rely on that by skipping
            // just this one root-level path.
            File.WriteAllText(Path.Combine(runPath, "manifest.json"), Serialize(manifest), Encoding.UTF8);
            return "manifest.json";
        }

        /// <summary>
        /// Writes one runName.zip whose entries are "&lt;source folder&gt;/&lt;relative path&gt;",
        /// followed by a manifest.json entry. Without encryption, a plain manifest.json is also
        /// written next to the zip and the zip name is returned. With encryption the zip is
        /// encrypted to .zip.age, the plaintext zip is removed, and the .age name is returned,
        /// leaving no plain manifest in the run.
        /// </summary>
        private static string WriteCompressedBackup(BackuperDefinition backup, IList<BackupFile> files, string runPath,
            string runName, BackuperManifest manifest, int maximumProgress, string statusPrefix,
            IProgress<BackuperProgress> progress, CancellationToken token)
        {
            string zipName = runName + ".zip";
            string zipPath = Path.Combine(runPath, zipName);
            // Keeps the last 5 progress points for encryption. For example, a maximum of 70 lets
            // compression reach 65, and the encryption step then reports 70. Math.Max keeps the
            // limit at least 1 for small maxima.
            int zipProgressMaximum = backup.EncryptWithAge ? Math.Max(1, maximumProgress - 5) : maximumProgress;
            try
            {
                using (FileStream zipFile = new FileStream(zipPath, FileMode.Create, FileAccess.ReadWrite, FileShare.None))
                using (ZipArchive archive = new ZipArchive(zipFile, ZipArchiveMode.Create))
                {
                    long processedBytes = 0;
                    for (int index = 0; index < files.Count; index++)
                    {
                        token.ThrowIfCancellationRequested();
                        BackupFile file = files[index];
                        string relativePath = GetBackupRelativePath(file.SourceRoot, file.Path);
                        string entryName = file.SourceFolderName + "/" + relativePath;
                        // Windows separators are turned into '/' so entry names use ZIP-style
                        // separators. Restore later combines these names with Path.Combine, which
                        // accepts '/'.
                        entryName = entryName.Replace('\\', '/');
                        ZipArchiveEntry entry = archive.CreateEntry(entryName, CompressionLevel.Optimal);
                        using (FileStream input = new FileStream(file.Path, FileMode.Open, FileAccess.Read, FileShare.Read))
                        using (Stream output = entry.Open())
                        {
                            // CopyStream checks the token after each buffer, so even a single
                            // large file can be interrupted partway through.
                            CopyStream(input, output, token);
                        }

                        processedBytes += file.Length;
                        ReportFileProgress(backup, file, index, files.Count, processedBytes, zipProgressMaximum,
                            statusPrefix + "Compressing ", progress);
                    }

                    // The manifest entry is added after every file, so its CompletedAt covers the
                    // compression time. IsManifestEntry only recognises this root-level name,
                    // which source files never get because their entries carry a folder prefix.
                    manifest.CompletedAt = DateTime.Now;
                    ZipArchiveEntry manifestEntry = archive.CreateEntry("manifest.json", CompressionLevel.Optimal);
                    using (StreamWriter writer = new StreamWriter(manifestEntry.Open(), Encoding.UTF8))
                    {
                        writer.Write(Serialize(manifest));
                    }
                }
            }
            catch
            {
                // On any failure, including cancellation, the partial zip is removed before the
                // exception is rethrown, so no truncated archive is left in the run folder. The
                // run folder itself stays.
                TryDeleteFile(zipPath);
                throw;
            }

            if (!backup.EncryptWithAge)
            {
                // This plain copy lets TryReadRunManifest read the run without opening the
                // archive.
                File.WriteAllText(Path.Combine(runPath, "manifest.json"), Serialize(manifest), Encoding.UTF8);
                return zipName;
            }

            // Cancellation is checked once more between compression and encryption. A finished but
            // unencrypted zip is removed before the exception is thrown.
            if (token.IsCancellationRequested)
            {
                TryDeleteFile(zipPath);
                token.ThrowIfCancellationRequested();
            }

            SetRuntimeState(backup, BackuperRunStatus.Running, maximumProgress,
                statusPrefix + "Encrypting compressed backup...");
            string encryptedName = zipName + ".age";
            string encryptedPath = Path.Combine(runPath, encryptedName);
            string ageError;
            // On failure both the possibly partial encrypted file and the plaintext zip are
            // removed before throwing, so the run folder ends with no archive.
            if (!AgeService.TryEncryptFile(zipPath, encryptedPath, out ageError))
            {
                TryDeleteFile(encryptedPath);
                TryDeleteFile(zipPath);
                throw new InvalidOperationException("AGE could not encrypt the compressed backup: " + ageError);
            }

            try
            {
                // The plaintext zip is removed once encryption succeeds. If that removal fails,
                // the encrypted copy is deleted instead and the run fails with a message
                // explaining why.
                File.Delete(zipPath);
            }
            catch (Exception exception)
            {
                TryDeleteFile(encryptedPath);
                throw new InvalidOperationException("The compressed backup was encrypted, but its plaintext ZIP could not be removed: " + exception.Message, exception);
            }

            return encryptedName;
        }

        /// <summary>
        /// Copies in 81920-byte blocks and checks the token after each read, before writing that
        /// block.
        /// </summary>
        private static void CopyStream(Stream input, Stream output, CancellationToken token)
        {
            byte[] buffer = new byte[81920];
            int bytesRead;
            while ((bytesRead = input.Read(buffer, 0, buffer.Length)) > 0)
            {
                token.ThrowIfCancellationRequested();
                output.Write(buffer, 0, bytesRead);
            }
        }

        /// <summary>
        /// Sets the in-memory running state and reports to the optional IProgress. The status text
        /// shows the path relative to the source, while CurrentFile holds the full path.
        /// </summary>
        private static void ReportFileProgress(BackuperDefinition backup, BackupFile file, int index, int fileCount,
            long processedBytes, int maximumProgress, string statusPrefix, IProgress<BackuperProgress> progress)
        {
            string relativePath = GetBackupRelativePath(file.SourceRoot, file.Path);
            // Scales the file position to maximumProgress. For example, the 3rd of 8 files with a
            // maximum of 96 gives round(3 × 96 / 8) = 36.
            int progressPercent = fileCount == 0 ? maximumProgress : (int)Math.Round(((index + 1) * (double)maximumProgress) / fileCount);
            SetRuntimeState(backup, BackuperRunStatus.Running, progressPercent,
                statusPrefix + relativePath);
            if (progress != null)
            {
                progress.Report(new BackuperProgress
                {
                    Percent = progressPercent,
                    CurrentFile = file.Path,
                    Bytes = processedBytes,
                    Files = index + 1
                });
            }
        }

        /// <summary>
        /// Used on cleanup paths whose callers then throw their own error, so IO and access errors
        /// from the delete are ignored.
        /// </summary>
        private static void TryDeleteFile(string path)
        {
            try
            {
                if (File.Exists(path))
                {
                    File.Delete(path);
                }
            }
            catch (IOException)
            {
            }
            catch (UnauthorizedAccessException)
            {
            }
        }

        /// <summary>
        /// Lists files recursively for each enabled source with a non-blank path. A file whose
        /// length cannot be read is skipped. Errors from Directory.EnumerateFiles itself, such as a
        /// missing source or an unreadable subfolder, are not caught and fail the run.
        /// </summary>
        private static List<BackupFile> EnumerateFiles(BackuperDefinition backup, CancellationToken token)
        {
            List<BackupFile> files = new List<BackupFile>();
            HashSet<string> sourceFolderNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (BackuperSource source in backup.Sources.Where(delegate(BackuperSource item) { return item.Enabled && !string.IsNullOrWhiteSpace(item.Path); }))
            {
                string sourceRoot = Path.GetFullPath(source.Path);
                // Sources with the same folder name, such as C:\A\Docs and D:\Docs, get "Docs" and
                // "Docs (2)" in the run, so neither overwrites the other's files.
                string sourceFolderName = MakeSafeName(Path.GetFileName(sourceRoot));
                // Add returns false for a name already used (compared case-insensitively), so the
                // loop tries "Name (2)", "Name (3)" and so on. A root such as C:\ has an empty
                // folder name and gets "Backup" from MakeSafeName.
                for (int number = 2; !sourceFolderNames.Add(sourceFolderName); number++)
                {
                    sourceFolderName = MakeSafeName(Path.GetFileName(sourceRoot)) + " (" + number + ")";
                }

                foreach (string file in Directory.EnumerateFiles(sourceRoot, "*", SearchOption.AllDirectories))
                {
                    token.ThrowIfCancellationRequested();
                    try
                    {
                        // The length read here becomes the size used for progress, the manifest
                        // and the run result.
                        files.Add(new BackupFile { Path = file, SourceRoot = sourceRoot, SourceFolderName = sourceFolderName, Length = new FileInfo(file).Length });
                    }
                    catch (IOException)
                    {
                    }
                    catch (UnauthorizedAccessException)
                    {
                    }
                }
            }

            return files;
        }

        /// <summary>
        /// Local folders are tested by creating the folder if it is missing, then writing and
        /// deleting a file with a GUID name. Any exception in these steps is turned into a failed
        /// result.
        /// </summary>
        private static BackuperDestinationTestResult TestDestination(BackuperDestination destination, CancellationToken token)
        {
            if (destination == null || string.IsNullOrWhiteSpace(destination.Name))
            {
                return new BackuperDestinationTestResult { Message = "Enter a destination name." };
            }

            // Non-local kinds are passed to their own services; an unknown kind gets a fixed
            // message.
            if (destination.Kind != BackuperDestinationKind.LocalFolder)
            {
                if (destination.Kind == BackuperDestinationKind.ScpWinScp)
                {
                    return BackuperWinScpService.TestDestination(destination, token);
                }

                if (destination.Kind == BackuperDestinationKind.GoogleDrive)
                {
                    return BackuperGoogleDriveService.TestDestination(destination, token);
                }

                return new BackuperDestinationTestResult { Message = "This destination provider is not currently available." };
            }

            if (string.IsNullOrWhiteSpace(destination.Path))
            {
                return new BackuperDestinationTestResult { Message = "Select a local destination folder." };
            }

            try
            {
                string fullPath = Path.GetFullPath(destination.Path.Trim());
                Directory.CreateDirectory(fullPath);
                string tempPath = Path.Combine(fullPath, ".toolbox-backuper-test-" + Guid.NewGuid().ToString("N"));
                File.WriteAllText(tempPath, "Toolbox Backuper test");
                token.ThrowIfCancellationRequested();
                File.Delete(tempPath);
                return new BackuperDestinationTestResult { Succeeded = true, Message = "Folder is writable." };
            }
            catch (Exception exception)
            {
                return new BackuperDestinationTestResult { Message = "The folder could not be written: " + exception.Message };
            }
        }

        /// <summary>
        /// Marks a run finished and persists it. LastRunAt is updated for dry runs too, and
        /// GetNextRun counts from it, so a dry run also pushes back the next scheduled run.
        /// </summary>
        private static void CompleteRun(BackuperDefinition backup, DateTime startedAt, BackuperRunResult result, bool dryRun)
        {
            backup.LastRunAt = DateTime.Now;
            backup.LastError = string.Empty;
            if (!dryRun)
            {
                backup.LastBackup = DateTime.Now;
                backup.LastSizeBytes = result.SizeBytes;
                backup.TotalBackups++;
            }

            backup.Status = BackuperRunStatus.Completed;
            backup.ProgressPercent = 100;
            backup.ProgressText = result.Message;
            if (!dryRun)
            {
                // The newest run goes first; CompletedAt is taken after the work and retention are
                // done.
                backup.History.Insert(0, new BackuperHistoryEntry { StartedAt = startedAt, CompletedAt = DateTime.Now, Status = BackuperRunStatus.Completed, SizeBytes = result.SizeBytes, Files = result.Files, RunPath = result.RunPath });
                // Keeps at most the 25 newest history entries.
                if (backup.History.Count > 25)
                {
                    backup.History.RemoveRange(25, backup.History.Count - 25);
                }
            }

            // Persisting writes the Completed status. The finally block in RunBackupAsync clears
            // the in-memory overlay afterwards.
            PersistRuntimeState(backup);
        }

        /// <summary>
        /// Clamps progress to 0 through 100 and remembers the state in memory. Running states go no
        /// further, so the frequent per-file updates never touch settings. Error and Completed
        /// states also persist, and Error additionally records LastError, LastRunAt and a history
        /// entry.
        /// </summary>
        private static void SetRuntimeState(BackuperDefinition backup, BackuperRunStatus status, int progress, string text)
        {
            backup.Status = status;
            backup.ProgressPercent = Math.Max(0, Math.Min(100, progress));
            backup.ProgressText = text;
            // Remembered before any persist, so the LoadBackups call inside PersistRuntimeState
            // already carries the new overlay.
            RememberRuntimeState(backup);
            if (status == BackuperRunStatus.Error)
            {
                backup.LastError = text;
                backup.LastRunAt = DateTime.Now;
                backup.History.Insert(0, new BackuperHistoryEntry { StartedAt = DateTime.Now, CompletedAt = DateTime.Now, Status = BackuperRunStatus.Error, Error = text });
            }

            if (status == BackuperRunStatus.Running)
            {
                return;
            }

            PersistRuntimeState(backup);
        }

        /// <summary>
        /// Loads the stored list again, copies only the status, result and history fields onto the
        /// matching entry, and saves the whole list. Definition fields are not copied, so edits
        /// such as a rename saved through SaveBackups during a run are kept. If the backup was
        /// deleted meanwhile, the reloaded list is saved as it is.
        /// </summary>
        private static void PersistRuntimeState(BackuperDefinition changedBackup)
        {
            RememberRuntimeState(changedBackup);
            lock (SyncRoot)
            {
                List<BackuperDefinition> backups = LoadBackups();
                BackuperDefinition savedBackup = FindBackup(backups, changedBackup.Id);
                if (savedBackup != null && !ReferenceEquals(savedBackup, changedBackup))
                {
                    savedBackup.Status = changedBackup.Status;
                    savedBackup.ProgressPercent = changedBackup.ProgressPercent;
                    savedBackup.ProgressText = changedBackup.ProgressText;
                    savedBackup.LastBackup = changedBackup.LastBackup;
                    savedBackup.LastRunAt = changedBackup.LastRunAt;
                    savedBackup.LastSizeBytes = changedBackup.LastSizeBytes;
                    savedBackup.LastError = changedBackup.LastError;
                    savedBackup.TotalBackups = changedBackup.TotalBackups;
                    // The history list object is shared, not copied, so the serialized entry
                    // contains the running definition's history exactly as it stands at this
                    // point.
                    savedBackup.History = changedBackup.History;
                }

                Properties.Settings.Default.BackuperBackupsJson = Serialize(backups);
                Properties.Settings.Default.Save();
            }

            RaiseBackupsChanged();
        }

        /// <summary>
        /// Does nothing for a blank id or an id with no remembered state, leaving the values loaded
        /// from settings in place.
        /// </summary>
        private static void ApplyRuntimeState(BackuperDefinition backup)
        {
            if (backup == null || string.IsNullOrWhiteSpace(backup.Id))
            {
                return;
            }

            lock (SyncRoot)
            {
                BackuperRuntimeState state;
                if (!RuntimeStates.TryGetValue(backup.Id, out state))
                {
                    return;
                }

                backup.Status = state.Status;
                backup.ProgressPercent = state.ProgressPercent;
                backup.ProgressText = state.ProgressText;
                backup.IsDryRun = state.IsDryRun;
            }
        }

        /// <summary>
        /// Replaces the whole snapshot each time rather than updating fields, so a reader in
        /// ApplyRuntimeState sees one consistent set.
        /// </summary>
        private static void RememberRuntimeState(BackuperDefinition backup)
        {
            if (backup == null || string.IsNullOrWhiteSpace(backup.Id))
            {
                return;
            }

            lock (SyncRoot)
            {
                RuntimeStates[backup.Id] = new BackuperRuntimeState
                {
                    Status = backup.Status,
                    ProgressPercent = backup.ProgressPercent,
                    ProgressText = backup.ProgressText,
                    IsDryRun = backup.IsDryRun
                };
            }
        }

        /// <summary>
        /// Removing the entry lets later loads fall back to the persisted values. It is called from
        /// the finally block in RunBackupAsync.
        /// </summary>
        private static void ClearRuntimeState(BackuperDefinition backup)
        {
            if (backup == null || string.IsNullOrWhiteSpace(backup.Id))
            {
                return;
            }

            lock (SyncRoot)
            {
                RuntimeStates.Remove(backup.Id);
            }
        }

        /// <summary>
        /// Timer callback on a thread-pool thread. It checks the stop flag under the lock, then
        /// starts a pass without awaiting it, and the pass's result is not used. Overlapping ticks
        /// are turned away by SchedulerRunGate inside the pass.
        /// </summary>
        private static void SchedulerTick(object state)
        {
            lock (SyncRoot)
            {
                if (_schedulerStopping)
                {
                    return;
                }
            }

            RunDueBackupsOnceAsync();
        }

        /// <summary>
        /// Returns true when the pass is skipped because another pass holds the gate, and true when
        /// nothing was due. It returns false when loading backups throws or when any started run
        /// does not succeed. A pass waits for all of its runs before releasing the gate, so a long
        /// backup holds off later passes.
        /// </summary>
        internal static async Task<bool> RunDueBackupsOnceAsync()
        {
            // WaitOne(0) tries without waiting. A Semaphore, unlike a Mutex, has no owning thread,
            // so releasing it in the finally after an await on another thread is allowed.
            if (!SchedulerRunGate.WaitOne(0))
            {
                return true;
            }

            try
            {
                List<BackuperDefinition> backups;
                // Loaded outside the try below, since LoadDestinations does not throw for bad
                // JSON; Deserialize returns default instead.
                List<BackuperDestination> destinations = LoadDestinations();
                try
                {
                    backups = LoadBackups();
                }
                catch
                {
                    return false;
                }

                DateTime now = DateTime.Now;
                // A backup that never ran is due once its first slot has come since the previous
                // pass, looking back at least one minute: --run-due-backups is a fresh process
                // each minute, and a pass turned away by the gate does not move this on.
                DateTime since = _lastSchedulerPass < now.AddMinutes(-1) ? _lastSchedulerPass.Value : now.AddMinutes(-1);
                _lastSchedulerPass = now;
                List<Task<BackuperRunResult>> runningBackups = new List<Task<BackuperRunResult>>();
                foreach (BackuperDefinition backup in backups)
                {
                    // Status here includes the in-memory overlay from LoadBackups, so backups
                    // running in this process are skipped. RunningIds would reject them anyway.
                    if (!backup.Enabled || backup.Status == BackuperRunStatus.Running)
                    {
                        continue;
                    }

                    // For example, a never-run daily 02:00 backup on a pass at 02:00:40 with since
                    // 01:59:40 gets today at 02:00, which is on or before now, so it runs. The run
                    // sets LastRunAt, so later passes measure from it.
                    DateTime? nextRun = GetNextRun(backup, backup.LastRunAt.HasValue ? now : since);
                    if (nextRun.HasValue && nextRun.Value <= now)
                    {
                        BackuperDestination destination = FindDestination(destinations, backup.DestinationId);
                        // Due backups start concurrently. A missing destination is passed as null,
                        // and ValidateBackup then records "Select a destination." as an Error.
                        runningBackups.Add(RunScheduledBackupAsync(backup, destination));
                    }
                }

                // All started runs finish before the gate is released; with no runs, All over the
                // empty results gives true.
                BackuperRunResult[] results = await Task.WhenAll(runningBackups).ConfigureAwait(false);
                return results.All(delegate (BackuperRunResult result) { return result != null && result.Succeeded; });
            }
            finally
            {
                SchedulerRunGate.Release();
            }
        }

        /// <summary>
        /// Scheduled runs have no progress reporter and cannot be cancelled. Any exception is
        /// turned into a failed result, so Task.WhenAll in the caller never faults.
        /// </summary>
        private static async Task<BackuperRunResult> RunScheduledBackupAsync(BackuperDefinition backup, BackuperDestination destination)
        {
            try
            {
                return await RunBackupAsync(backup, destination, false, null, CancellationToken.None).ConfigureAwait(false);
            }
            catch (Exception exception)
            {
                return new BackuperRunResult { Message = exception.Message };
            }
        }

        /// <summary>
        /// Scans destination\&lt;name&gt; for top-level backup-* folders and builds a history entry
        /// for each from its manifest. It returns an empty list for non-local destinations, missing
        /// folders and IO or access errors. The result is ordered newest first by completion time,
        /// falling back to start time.
        /// </summary>
        private static List<BackuperHistoryEntry> DiscoverLocalRuns(BackuperDefinition backup, BackuperDestination destination, CancellationToken token)
        {
            List<BackuperHistoryEntry> discovered = new List<BackuperHistoryEntry>();
            if (backup == null || destination == null || destination.Kind != BackuperDestinationKind.LocalFolder || string.IsNullOrWhiteSpace(destination.Path))
            {
                return discovered;
            }

            string root;
            try
            {
                root = GetLocalBackupRoot(backup, destination);
            }
            catch (Exception)
            {
                return discovered;
            }

            if (!Directory.Exists(root))
            {
                return discovered;
            }

            DirectoryInfo[] folders;
            try
            {
                folders = new DirectoryInfo(root).GetDirectories("backup-*", SearchOption.TopDirectoryOnly)
                    .Where(delegate(DirectoryInfo item) { return item.Name.StartsWith("backup-", StringComparison.OrdinalIgnoreCase); })
                    .OrderByDescending(delegate(DirectoryInfo item) { return item.CreationTimeUtc; })
                    .ToArray();
            }
            catch (IOException)
            {
                return discovered;
            }
            catch (UnauthorizedAccessException)
            {
                return discovered;
            }

            foreach (DirectoryInfo folder in folders)
            {
                token.ThrowIfCancellationRequested();
                // The folder name is parsed as local time. Names that do not match the exact
                // pattern use the folder's creation time instead.
                DateTime startedAt = ParseLocalRunDate(folder.Name) ?? folder.CreationTime;
                BackuperHistoryEntry entry = new BackuperHistoryEntry
                {
                    StartedAt = startedAt,
                    CompletedAt = startedAt,
                    Status = BackuperRunStatus.Completed,
                    RunPath = folder.FullName
                };

                BackuperManifest manifest;
                string error;
                if (TryReadRunManifest(folder.FullName, out manifest, out error))
                {
                    // The file count comes from the manifest's RelativePaths count, not from its
                    // Files field. This is the same count that verification checks against.
                    entry.Files = manifest.RelativePaths == null ? 0 : manifest.RelativePaths.Count;
                    entry.SizeBytes = manifest.SizeBytes;
                    // A manifest whose CompletedAt is missing deserializes to default(DateTime),
                    // so the start time is used instead.
                    entry.CompletedAt = manifest.CompletedAt == default(DateTime) ? startedAt : manifest.CompletedAt;
                }
                else
                {
                    // An unreadable manifest still produces a Completed entry, with its error text
                    // attached and its size summed from the files on disk.
                    entry.SizeBytes = GetStoredRunSize(folder.FullName);
                    entry.Error = error;
                }

                discovered.Add(entry);
            }

            return discovered.OrderByDescending(delegate(BackuperHistoryEntry item) { return item.CompletedAt ?? item.StartedAt; }).ToList();
        }

        /// <summary>
        /// Matches discovered entries to history by RunPath (case-insensitive), adding new ones and
        /// updating changed ones. Existing entries without a RunPath, such as error entries, never
        /// match. It returns true only when something changed, and then reorders, trims and saves.
        /// </summary>
        internal static bool MergeDiscoveredHistory(BackuperDefinition backup, IList<BackuperHistoryEntry> discovered)
        {
            if (backup == null || discovered == null || discovered.Count == 0)
            {
                return false;
            }

            if (backup.History == null)
            {
                backup.History = new List<BackuperHistoryEntry>();
            }

            bool changed = false;
            foreach (BackuperHistoryEntry item in discovered)
            {
                if (item == null || string.IsNullOrWhiteSpace(item.RunPath))
                {
                    continue;
                }

                BackuperHistoryEntry existing = backup.History.FirstOrDefault(delegate(BackuperHistoryEntry history)
                {
                    return history != null && !string.IsNullOrWhiteSpace(history.RunPath) && string.Equals(history.RunPath, item.RunPath, StringComparison.OrdinalIgnoreCase);
                });
                if (existing == null)
                {
                    backup.History.Add(item);
                    changed = true;
                    continue;
                }

                // Comparing every field keeps a rescan that finds nothing new from saving settings
                // and raising BackupsChanged.
                if (existing.StartedAt == item.StartedAt &&
                    existing.CompletedAt == item.CompletedAt &&
                    existing.Status == item.Status &&
                    existing.SizeBytes == item.SizeBytes &&
                    existing.Files == item.Files &&
                    string.Equals(existing.Error, item.Error, StringComparison.Ordinal) &&
                    string.Equals(existing.RunPath, item.RunPath, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                existing.StartedAt = item.StartedAt;
                existing.CompletedAt = item.CompletedAt;
                existing.Status = item.Status;
                existing.SizeBytes = item.SizeBytes;
                existing.Files = item.Files;
                existing.Error = item.Error;
                existing.RunPath = item.RunPath;
                changed = true;
            }

            if (!changed)
            {
                return false;
            }

            // After sorting, only the 25 newest entries are kept. Many discovered runs can
            // therefore push older entries, including Error entries, out of the history.
            backup.History = backup.History
                .OrderByDescending(delegate(BackuperHistoryEntry item) { return item.CompletedAt ?? item.StartedAt; })
                .Take(25)
                .ToList();

            BackuperHistoryEntry newestCompleted = backup.History.FirstOrDefault(delegate(BackuperHistoryEntry item)
            {
                return item != null && item.Status == BackuperRunStatus.Completed;
            });
            if (newestCompleted != null)
            {
                // LastBackup only moves forward; an older discovered run never replaces a newer
                // recorded one.
                if (!backup.LastBackup.HasValue || (newestCompleted.CompletedAt ?? newestCompleted.StartedAt) > backup.LastBackup.Value)
                {
                    backup.LastBackup = newestCompleted.CompletedAt ?? newestCompleted.StartedAt;
                    backup.LastSizeBytes = newestCompleted.SizeBytes;
                }

                // TotalBackups never decreases. It is raised to the number of Completed entries
                // left in the trimmed history when that number is higher.
                backup.TotalBackups = Math.Max(backup.TotalBackups, backup.History.Count(delegate(BackuperHistoryEntry item)
                {
                    return item != null && item.Status == BackuperRunStatus.Completed;
                }));
            }

            // Only history and summary fields are copied onto a freshly loaded copy. If the backup
            // is no longer saved, the method returns true without saving or raising the event.
            lock (SyncRoot)
            {
                List<BackuperDefinition> backups = LoadBackups();
                BackuperDefinition savedBackup = FindBackup(backups, backup.Id);
                if (savedBackup == null)
                {
                    return true;
                }

                savedBackup.History = backup.History;
                savedBackup.LastBackup = backup.LastBackup;
                savedBackup.LastSizeBytes = backup.LastSizeBytes;
                savedBackup.TotalBackups = backup.TotalBackups;
                Properties.Settings.Default.BackuperBackupsJson = Serialize(backups);
                Properties.Settings.Default.Save();
            }

            RaiseBackupsChanged();
            return true;
        }

        /// <summary>
        /// Confirms the run lies under this backup's local root, reads its manifest, then counts
        /// files either on disk or in the archive. Archive entries are read through to the end, so
        /// each one is fully decompressed. The count must match the manifest's RelativePaths count
        /// when that count is above zero.
        /// </summary>
        private static BackuperVerificationResult VerifyBackupRun(BackuperDefinition backup, BackuperDestination destination, BackuperHistoryEntry history, CancellationToken token)
        {
            try
            {
                string runPath = ValidateLocalRunPath(backup, destination, history);
                BackuperManifest manifest;
                string error;
                if (!TryReadRunManifest(runPath, out manifest, out error))
                {
                    return new BackuperVerificationResult { Message = error };
                }

                // Throws when the run folder holds more than one archive; the catch below turns
                // that into a failed result.
                string archivePath = FindArchivePath(runPath);
                int expected = manifest.RelativePaths == null ? 0 : manifest.RelativePaths.Count;
                int actual = 0;
                long size = 0;

                if (string.IsNullOrWhiteSpace(archivePath))
                {
                    foreach (string file in Directory.EnumerateFiles(runPath, "*", SearchOption.AllDirectories))
                    {
                        token.ThrowIfCancellationRequested();
                        // Only the root-level manifest is excluded; a source file named
                        // manifest.json sits under a source-folder subfolder and is counted.
                        if (string.Equals(file, Path.Combine(runPath, "manifest.json"), StringComparison.OrdinalIgnoreCase))
                        {
                            continue;
                        }

                        actual++;
                        size += new FileInfo(file).Length;
                    }
                }
                else
                {
                    bool delete;
                    // An encrypted archive is decrypted to a temporary zip, which the finally
                    // block removes.
                    string readablePath = PrepareArchiveForRead(archivePath, out delete);
                    try
                    {
                        using (ZipArchive archive = ZipFile.OpenRead(readablePath))
                        {
                            foreach (ZipArchiveEntry entry in archive.Entries)
                            {
                                token.ThrowIfCancellationRequested();
                                if (IsManifestEntry(entry) || IsDirectoryEntry(entry))
                                {
                                    continue;
                                }

                                // Throws for an entry whose name would resolve outside a folder,
                                // which fails the whole verification.
                                ValidateArchiveEntryPath(entry.FullName);
                                actual++;
                                // The size reported is the uncompressed byte count read from the
                                // archive.
                                size += ReadArchiveEntry(entry, token);
                            }
                        }
                    }
                    finally
                    {
                        if (delete)
                        {
                            TryDeleteFile(readablePath);
                        }
                    }
                }

                // For example, a manifest listing 120 paths with 119 files found gives "Backup
                // verification found 119 file(s); the manifest expects 120." A manifest with no
                // paths accepts any count.
                if (expected > 0 && actual != expected)
                {
                    return new BackuperVerificationResult
                    {
                        Message = "Backup verification found " + actual.ToString() + " file(s); the manifest expects " + expected.ToString() + ".",
                        Files = actual,
                        SizeBytes = size
                    };
                }

                return new BackuperVerificationResult
                {
                    Succeeded = true,
                    Message = "Backup verified: " + actual.ToString() + " file(s), " + FormatBytes(size) + ".",
                    Files = actual,
                    SizeBytes = size
                };
            }
            catch (OperationCanceledException)
            {
                // Cancellation is rethrown so the wrapping task ends as cancelled. Every other
                // exception becomes a failed result.
                throw;
            }
            catch (Exception exception)
            {
                return new BackuperVerificationResult { Message = "Backup verification failed: " + exception.Message };
            }
        }

        /// <summary>
        /// Restores into restoreFolder with the run's layout, placing each file at &lt;restore
        /// folder&gt;\&lt;source folder&gt;\&lt;relative path&gt; whether it came from folders or
        /// an archive. Existing files are skipped unless overwriteExisting is set. Errors on single
        /// files are counted, keeping up to three messages. Succeeded is true only when no file
        /// failed.
        /// </summary>
        private static BackuperRestoreResult RestoreBackupRun(BackuperDefinition backup, BackuperDestination destination, BackuperHistoryEntry history, string restoreFolder, bool overwriteExisting, IProgress<BackuperRestoreProgress> progress, CancellationToken token)
        {
            try
            {
                string runPath = ValidateLocalRunPath(backup, destination, history);
                string fullRestorePath = Path.GetFullPath(restoreFolder ?? string.Empty);
                if (string.IsNullOrWhiteSpace(fullRestorePath))
                {
                    throw new InvalidOperationException("Choose a restore folder.");
                }

                // A restore folder inside the run folder would write into the run being read, so
                // it is refused.
                if (IsSameOrChildPath(fullRestorePath, runPath))
                {
                    throw new InvalidOperationException("Choose a restore folder outside the selected backup run.");
                }

                Directory.CreateDirectory(fullRestorePath);

                BackuperManifest manifest;
                string manifestError;
                if (!TryReadRunManifest(runPath, out manifest, out manifestError))
                {
                    throw new InvalidOperationException(manifestError);
                }

                string archivePath = FindArchivePath(runPath);
                int restored = 0;
                int skipped = 0;
                int errors = 0;
                long bytes = 0;
                List<string> errorMessages = new List<string>();

                if (string.IsNullOrWhiteSpace(archivePath))
                {
                    // The list is built before copying starts, so files written during the restore
                    // are never picked up.
                    List<string> files = Directory.EnumerateFiles(runPath, "*", SearchOption.AllDirectories).Where(delegate(string path)
                    {
                        return !string.Equals(path, Path.Combine(runPath, "manifest.json"), StringComparison.OrdinalIgnoreCase);
                    }).ToList();

                    for (int index = 0; index < files.Count; index++)
                    {
                        token.ThrowIfCancellationRequested();
                        string source = files[index];
                        // For example, runPath\Docs\a\b.txt gives Docs\a\b.txt, which is then
                        // placed under the restore folder.
                        string relativePath = source.Substring(runPath.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar).Length).TrimStart(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
                        // SafeCombine throws when the path resolves outside the restore folder.
                        // That exception is not caught per file, so it ends the whole restore as
                        // "Restore failed".
                        string target = SafeCombine(fullRestorePath, relativePath, fullRestorePath);
                        bool wasSkipped;
                        long copiedBytes;
                        string fileError;
                        if (TryRestoreFile(source, target, overwriteExisting, out wasSkipped, out copiedBytes, out fileError))
                        {
                            if (wasSkipped)
                            {
                                skipped++;
                            }
                            else
                            {
                                restored++;
                                bytes += copiedBytes;
                            }
                        }
                        else
                        {
                            errors++;
                            AddRestoreError(errorMessages, fileError);
                        }

                        ReportRestoreProgress(progress, index + 1, files.Count, "Restoring " + Path.GetFileName(source), restored + skipped);
                    }
                }
                else
                {
                    bool deleteArchive;
                    string readablePath = PrepareArchiveForRead(archivePath, out deleteArchive);
                    try
                    {
                        using (ZipArchive zip = ZipFile.OpenRead(readablePath))
                        {
                            List<ZipArchiveEntry> entries = zip.Entries.Where(delegate(ZipArchiveEntry entry)
                            {
                                return !IsManifestEntry(entry) && !IsDirectoryEntry(entry);
                            }).ToList();
                            for (int index = 0; index < entries.Count; index++)
                            {
                                token.ThrowIfCancellationRequested();
                                ZipArchiveEntry entry = entries[index];
                                // A name that resolves outside the restore folder throws here and
                                // ends the whole restore, not just this file.
                                ValidateArchiveEntryPath(entry.FullName);
                                string target = SafeCombine(fullRestorePath, entry.FullName, fullRestorePath);
                                Directory.CreateDirectory(Path.GetDirectoryName(target));

                                // Existing files are counted as skipped when overwriting is off;
                                // the entry is not opened.
                                if (File.Exists(target) && !overwriteExisting)
                                {
                                    skipped++;
                                }
                                else
                                {
                                    try
                                    {
                                        using (Stream input = entry.Open())
                                        using (FileStream output = new FileStream(target, FileMode.Create, FileAccess.Write, FileShare.None))
                                        {
                                            input.CopyTo(output);
                                        }

                                        restored++;
                                        // entry.Length is the uncompressed size, matching the
                                        // bytes written.
                                        bytes += entry.Length;
                                    }
                                    catch (Exception exception)
                                    {
                                        errors++;
                                        AddRestoreError(errorMessages, entry.FullName + ": " + exception.Message);
                                    }
                                }

                                // Progress counts every processed entry, including failures. Files
                                // reports only restored plus skipped entries.
                                ReportRestoreProgress(progress, index + 1, entries.Count, "Restoring " + entry.FullName, restored + skipped);
                            }
                        }
                    }
                    finally
                    {
                        if (deleteArchive)
                        {
                            TryDeleteFile(readablePath);
                        }
                    }
                }

                // For example: "Restored 10 file(s) to D:\Restore. Skipped 2 existing file(s).
                // Failed 1 file(s)." followed by up to three error messages joined with " | ".
                string message = "Restored " + restored.ToString() + " file(s) to " + fullRestorePath + ".";
                if (skipped > 0)
                {
                    message += " Skipped " + skipped.ToString() + " existing file(s).";
                }

                if (errors > 0)
                {
                    message += " Failed " + errors.ToString() + " file(s).";
                    if (errorMessages.Count > 0)
                    {
                        message += " " + string.Join(" | ", errorMessages);
                    }
                }

                return new BackuperRestoreResult
                {
                    Succeeded = errors == 0,
                    Message = message,
                    RestoredFiles = restored,
                    SkippedFiles = skipped,
                    SizeBytes = bytes
                };
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception exception)
            {
                return new BackuperRestoreResult { Message = "Restore failed: " + exception.Message };
            }
        }

        /// <summary>
        /// Resolves to the same &lt;destination&gt;\&lt;name&gt; folder that ExecuteLocalBackup
        /// writes to, using the trimmed full path. It throws for any destination that is not a
        /// local folder.
        /// </summary>
        private static string GetLocalBackupRoot(BackuperDefinition backup, BackuperDestination destination)
        {
            if (backup == null || destination == null || destination.Kind != BackuperDestinationKind.LocalFolder || string.IsNullOrWhiteSpace(destination.Path))
            {
                throw new InvalidOperationException("This backup does not use a local-folder destination.");
            }

            return Path.Combine(Path.GetFullPath(destination.Path.Trim()), MakeSafeName(backup.Name));
        }

        /// <summary>
        /// Accepts only an existing folder below the local root whose own name starts with
        /// "backup-". With root D:\Backups\Docs, D:\Backups\Docs\backup-x is accepted, while the
        /// root itself or D:\Other\backup-x is rejected. Deeper folders under the root also pass if
        /// their name starts with "backup-".
        /// </summary>
        private static string ValidateLocalRunPath(BackuperDefinition backup, BackuperDestination destination, BackuperHistoryEntry history)
        {
            if (history == null || string.IsNullOrWhiteSpace(history.RunPath))
            {
                throw new InvalidOperationException("This backup run does not have a readable local path.");
            }

            string runPath = Path.GetFullPath(history.RunPath);
            string root = GetLocalBackupRoot(backup, destination);
            if (!Directory.Exists(runPath) ||
                string.Equals(runPath, root, StringComparison.OrdinalIgnoreCase) ||
                !IsSameOrChildPath(runPath, root) ||
                !Path.GetFileName(runPath).StartsWith("backup-", StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidOperationException("The selected backup run could not be found under its configured destination.");
            }

            return runPath;
        }

        /// <summary>
        /// The quoted 'backup-' prefix is matched literally. Any other suffix, such as a folder
        /// renamed with extra text, returns null, and the caller then uses the folder's creation
        /// time.
        /// </summary>
        private static DateTime? ParseLocalRunDate(string name)
        {
            DateTime parsed;
            if (!DateTime.TryParseExact(name, "'backup-'yyyyMMdd-HHmmss", CultureInfo.InvariantCulture, DateTimeStyles.None, out parsed))
            {
                return null;
            }

            return parsed;
        }

        /// <summary>
        /// Prefers the plain manifest.json in the run folder, which uncompressed runs and
        /// unencrypted zip runs have. Otherwise it reads the manifest entry inside the archive,
        /// decrypting it first if needed. Failures come back as a message, and any temporary
        /// decrypted archive is deleted in the finally block.
        /// </summary>
        private static bool TryReadRunManifest(string runPath, out BackuperManifest manifest, out string error)
        {
            manifest = null;
            error = string.Empty;
            string plainManifest = Path.Combine(runPath, "manifest.json");
            string readablePath = string.Empty;
            bool deleteTemporaryArchive = false;

            try
            {
                if (File.Exists(plainManifest))
                {
                    // When a plain manifest exists but does not parse, the archive copy is not
                    // tried.
                    manifest = Deserialize<BackuperManifest>(File.ReadAllText(plainManifest, Encoding.UTF8));
                    if (manifest != null)
                    {
                        return true;
                    }

                    error = "The backup manifest is not valid JSON.";
                    return false;
                }

                string archivePath = FindArchivePath(runPath);
                if (string.IsNullOrWhiteSpace(archivePath))
                {
                    error = "The backup run does not contain a manifest or archive.";
                    return false;
                }

                readablePath = PrepareArchiveForRead(archivePath, out deleteTemporaryArchive);
                using (ZipArchive archive = ZipFile.OpenRead(readablePath))
                {
                    ZipArchiveEntry entry = archive.Entries.FirstOrDefault(delegate(ZipArchiveEntry item)
                    {
                        return string.Equals(item.FullName.TrimEnd('/'), "manifest.json", StringComparison.OrdinalIgnoreCase);
                    });
                    if (entry == null)
                    {
                        error = "The backup archive does not contain a manifest.";
                        return false;
                    }

                    using (Stream input = entry.Open())
                    using (StreamReader reader = new StreamReader(input, Encoding.UTF8, true))
                    {
                        manifest = Deserialize<BackuperManifest>(reader.ReadToEnd());
                    }
                }

                if (manifest == null)
                {
                    error = "The backup archive manifest is not valid JSON.";
                    return false;
                }

                return true;
            }
            catch (Exception exception)
            {
                error = "The backup metadata could not be read: " + exception.Message;
                return false;
            }
            finally
            {
                if (deleteTemporaryArchive && !string.IsNullOrWhiteSpace(readablePath))
                {
                    TryDeleteFile(readablePath);
                }
            }
        }

        /// <summary>
        /// Looks only at the top level of the run folder, where uncompressed runs hold just
        /// manifest.json, so zip files copied from sources are never mistaken for the run's
        /// archive. It returns an empty string when there is no archive and throws when there is
        /// more than one.
        /// </summary>
        private static string FindArchivePath(string runPath)
        {
            List<string> archives = Directory.GetFiles(runPath, "*.zip", SearchOption.TopDirectoryOnly)
                .Concat(Directory.GetFiles(runPath, "*.zip.age", SearchOption.TopDirectoryOnly))
                .ToList();
            if (archives.Count > 1)
            {
                throw new InvalidOperationException("The backup run contains more than one archive.");
            }

            return archives.Count == 0 ? string.Empty : archives[0];
        }

        /// <summary>
        /// Non-.age paths are returned as they are. An .age archive is decrypted to a new
        /// restore-&lt;guid&gt;.zip in the temp folder, and the flag tells the caller to delete
        /// that file when done.
        /// </summary>
        private static string PrepareArchiveForRead(string archivePath, out bool deleteTemporaryArchive)
        {
            deleteTemporaryArchive = false;
            if (!archivePath.EndsWith(".age", StringComparison.OrdinalIgnoreCase))
            {
                return archivePath;
            }

            string temporaryFolder = Path.Combine(Path.GetTempPath(), "Toolbox", "Backuper");
            Directory.CreateDirectory(temporaryFolder);
            string temporaryArchive = Path.Combine(temporaryFolder, "restore-" + Guid.NewGuid().ToString("N") + ".zip");
            string ageError;
            if (!AgeService.TryDecryptFile(archivePath, temporaryArchive, out ageError))
            {
                TryDeleteFile(temporaryArchive);
                throw new InvalidOperationException("The encrypted backup could not be opened: " + ageError);
            }

            deleteTemporaryArchive = true;
            return temporaryArchive;
        }

        /// <summary>
        /// Sums the sizes of the files in the run, excluding the root manifest. On an IO or access
        /// error it returns the partial sum.
        /// </summary>
        private static long GetStoredRunSize(string runPath)
        {
            long size = 0;
            try
            {
                foreach (string file in Directory.EnumerateFiles(runPath, "*", SearchOption.AllDirectories))
                {
                    if (!string.Equals(file, Path.Combine(runPath, "manifest.json"), StringComparison.OrdinalIgnoreCase))
                    {
                        size += new FileInfo(file).Length;
                    }
                }
            }
            catch (IOException)
            {
            }
            catch (UnauthorizedAccessException)
            {
            }

            return size;
        }

        /// <summary>
        /// Matches only the root-level manifest.json; source entries carry a folder prefix such as
        /// "Docs/manifest.json" and are not matched.
        /// </summary>
        private static bool IsManifestEntry(ZipArchiveEntry entry)
        {
            return entry != null && string.Equals(entry.FullName.TrimEnd('/'), "manifest.json", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// An entry whose Name is empty or whose FullName ends in '/' is a folder entry, and null
        /// is treated the same way so that callers skip it.
        /// </summary>
        private static bool IsDirectoryEntry(ZipArchiveEntry entry)
        {
            return entry == null || string.IsNullOrWhiteSpace(entry.Name) || entry.FullName.EndsWith("/", StringComparison.Ordinal);
        }

        /// <summary>
        /// Checks a name against a throwaway root under the temp folder only to make SafeCombine
        /// throw. Names such as "../x.txt" or a rooted path resolve outside the root and raise
        /// InvalidDataException; no file or folder is created.
        /// </summary>
        private static void ValidateArchiveEntryPath(string entryName)
        {
            if (string.IsNullOrWhiteSpace(entryName))
            {
                throw new InvalidDataException("The backup archive contains an empty path.");
            }

            string validationRoot = Path.Combine(Path.GetTempPath(), "Toolbox", "Backuper", "ArchiveValidation");
            SafeCombine(validationRoot, entryName, validationRoot);
        }

        /// <summary>
        /// Reads the entry to the end, counting decompressed bytes and checking the token after
        /// each block.
        /// </summary>
        private static long ReadArchiveEntry(ZipArchiveEntry entry, CancellationToken token)
        {
            long bytes = 0;
            byte[] buffer = new byte[81920];
            using (Stream input = entry.Open())
            {
                int read;
                while ((read = input.Read(buffer, 0, buffer.Length)) > 0)
                {
                    token.ThrowIfCancellationRequested();
                    bytes += read;
                }
            }

            return bytes;
        }

        /// <summary>
        /// Returns true both for a copied file and for a skipped existing file, with skipped
        /// telling them apart. It returns false with the exception message for any failure. The
        /// byte count is the source file's length.
        /// </summary>
        private static bool TryRestoreFile(string source, string target, bool overwriteExisting, out bool skipped, out long bytes, out string error)
        {
            skipped = false;
            bytes = 0;
            error = string.Empty;
            try
            {
                if (!File.Exists(source))
                {
                    error = "Source file is missing: " + source;
                    return false;
                }

                if (File.Exists(target) && !overwriteExisting)
                {
                    skipped = true;
                    return true;
                }

                string targetFolder = Path.GetDirectoryName(target);
                if (!string.IsNullOrWhiteSpace(targetFolder))
                {
                    Directory.CreateDirectory(targetFolder);
                }

                FileInfo info = new FileInfo(source);
                File.Copy(source, target, true);
                bytes = info.Length;
                return true;
            }
            catch (Exception exception)
            {
                error = exception.Message;
                return false;
            }
        }

        /// <summary>
        /// For example, 1 of 3 gives round(100 / 3) = 33. A total of zero or less reports 100.
        /// </summary>
        private static void ReportRestoreProgress(IProgress<BackuperRestoreProgress> progress, int completed, int total, string message, int restoredFiles)
        {
            if (progress == null)
            {
                return;
            }

            progress.Report(new BackuperRestoreProgress
            {
                Percent = total <= 0 ? 100 : Math.Min(100, Math.Max(0, (int)Math.Round((completed * 100.0) / total))),
                Message = message,
                Files = restoredFiles,
                TotalFiles = total
            });
        }

        /// <summary>
        /// Keeps the first three non-blank messages so the restore summary stays short; later
        /// failures are still counted in the caller.
        /// </summary>
        private static void AddRestoreError(List<string> errors, string error)
        {
            if (errors.Count < 3 && !string.IsNullOrWhiteSpace(error))
            {
                errors.Add(error);
            }
        }

        /// <summary>
        /// Midnight of the given date plus ScheduleTimeMinutes; 90 gives 01:30.
        /// </summary>
        private static DateTime GetNextRunFromDate(BackuperDefinition backup, DateTime date)
        {
            return date.Date.AddMinutes(backup.ScheduleTimeMinutes);
        }

        /// <summary>
        /// Moves Saturday or Sunday forward to Monday, stepping at most two days, and keeps the
        /// given time of day.
        /// </summary>
        private static DateTime GetNextWeekday(DateTime date, TimeSpan time)
        {
            DateTime next = date.Date.Add(time);
            while (next.DayOfWeek == DayOfWeek.Saturday || next.DayOfWeek == DayOfWeek.Sunday)
            {
                next = next.AddDays(1);
            }

            return next;
        }

        /// <summary>
        /// Starts from the day after the last run, so a second run on the same day as the last one
        /// is never scheduled.
        /// </summary>
        private static DateTime GetNextWeekly(DateTime last, DayOfWeek day, TimeSpan time)
        {
            return GetNextWeeklyFromDate(last.Date.AddDays(1), day, time);
        }

        /// <summary>
        /// Includes the given date itself and steps forward at most six days to the requested
        /// weekday.
        /// </summary>
        private static DateTime GetNextWeeklyFromDate(DateTime date, DayOfWeek day, TimeSpan time)
        {
            DateTime cursor = date.Date;
            while (cursor.DayOfWeek != day)
            {
                cursor = cursor.AddDays(1);
            }

            return cursor.Add(time);
        }

        private static DateTime GetNextMonthly(DateTime last, int day, TimeSpan time)
        {
            return GetNextMonthlyFromDate(last.Date.AddMonths(1), day, time);
        }

        /// <summary>
        /// Uses only the year and month of date. The day is clamped to that month's length, so day
        /// 31 in a 30-day month becomes the 30th.
        /// </summary>
        private static DateTime GetNextMonthlyFromDate(DateTime date, int day, TimeSpan time)
        {
            DateTime cursor = date.Date;
            int actualDay = Math.Min(day, DateTime.DaysInMonth(cursor.Year, cursor.Month));
            return new DateTime(cursor.Year, cursor.Month, actualDay).Add(time);
        }

        /// <summary>
        /// Strips the root prefix by length; root C:\Data\Docs and file C:\Data\Docs\a\b.txt give
        /// "a\b.txt". A root such as C:\ trims to "C:", so the leading separator is removed
        /// afterwards. Callers pass files that were enumerated under this root.
        /// </summary>
        private static string GetBackupRelativePath(string sourceRoot, string filePath)
        {
            return filePath.Substring(sourceRoot.TrimEnd(Path.DirectorySeparatorChar).Length).TrimStart(Path.DirectorySeparatorChar);
        }

        /// <summary>
        /// Keeps the newest runs by folder creation time, with the count clamped to 1 through 999,
        /// and deletes the rest while ignoring IO and access errors. For example, retention 5 with
        /// 7 runs deletes the 2 oldest.
        /// </summary>
        private static void RotateOldRuns(string destinationPath, string backupName, int retentionCount)
        {
            string backupRoot = Path.Combine(destinationPath, MakeSafeName(backupName));
            if (!Directory.Exists(backupRoot))
            {
                return;
            }

            List<DirectoryInfo> runs = new DirectoryInfo(backupRoot).GetDirectories("backup-*", SearchOption.TopDirectoryOnly)
                .Where(delegate(DirectoryInfo item) { return item.Name.StartsWith("backup-", StringComparison.OrdinalIgnoreCase); })
                .OrderByDescending(delegate(DirectoryInfo item) { return item.CreationTimeUtc; })
                .ToList();

            int retain = Math.Max(1, Math.Min(999, retentionCount));
            foreach (DirectoryInfo oldRun in runs.Skip(retain))
            {
                try
                {
                    oldRun.Delete(true);
                }
                catch (IOException)
                {
                }
                catch (UnauthorizedAccessException)
                {
                }
            }
        }

        /// <summary>
        /// Deletes the given folder only when it lies under the temp Toolbox\Backuper folder. The
        /// separator appended to both sides keeps a sibling folder such as "BackuperOld" from
        /// matching. Errors are ignored.
        /// </summary>
        private static void DeleteStagingRoot(string stagingRoot)
        {
            try
            {
                string toolboxRoot = Path.GetFullPath(Path.Combine(Path.GetTempPath(), "Toolbox", "Backuper")).TrimEnd(Path.DirectorySeparatorChar);
                string toolboxRootWithSeparator = toolboxRoot + Path.DirectorySeparatorChar;
                string fullStagingRoot = Path.GetFullPath(stagingRoot).TrimEnd(Path.DirectorySeparatorChar);
                if ((fullStagingRoot + Path.DirectorySeparatorChar).StartsWith(toolboxRootWithSeparator, StringComparison.OrdinalIgnoreCase) && Directory.Exists(stagingRoot))
                {
                    Directory.Delete(stagingRoot, true);
                }
            }
            catch (IOException)
            {
            }
            catch (UnauthorizedAccessException)
            {
            }
        }

        /// <summary>
        /// A blank name becomes "Backup", and each character not allowed in file names becomes '_';
        /// for example, "Docs: Work" becomes "Docs_ Work".
        /// </summary>
        private static string MakeSafeName(string value)
        {
            string safe = string.IsNullOrWhiteSpace(value) ? "Backup" : value.Trim();
            foreach (char character in Path.GetInvalidFileNameChars())
            {
                safe = safe.Replace(character, '_');
            }

            return safe;
        }

        /// <summary>
        /// Appending a separator to both paths keeps C:\Data2 from counting as a child of C:\Data.
        /// The comparison ignores case, and a path equal to the parent counts as a child.
        /// </summary>
        private static bool IsSameOrChildPath(string possibleChild, string possibleParent)
        {
            string child = Path.GetFullPath(possibleChild).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            string parent = Path.GetFullPath(possibleParent).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            return child.StartsWith(parent, StringComparison.OrdinalIgnoreCase) || string.Equals(child, parent, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Resolves root plus relativePath and throws unless the result is allowedRoot or lies
        /// under it. For example, root D:\Restore with "..\x" resolves to D:\x and throws; a rooted
        /// relativePath replaces the root in Path.Combine and also throws. Blank arguments throw
        /// before any resolving.
        /// </summary>
        private static string SafeCombine(string root, string relativePath, string allowedRoot)
        {
            if (string.IsNullOrWhiteSpace(root) || string.IsNullOrWhiteSpace(relativePath) || string.IsNullOrWhiteSpace(allowedRoot))
            {
                throw new InvalidDataException("The backup contains an invalid file path.");
            }

            string fullPath = Path.GetFullPath(Path.Combine(root, relativePath));
            string fullAllowedPath = Path.GetFullPath(allowedRoot).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            if (!(fullPath.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar).StartsWith(fullAllowedPath, StringComparison.OrdinalIgnoreCase) &&
                !string.Equals(fullPath.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar), fullAllowedPath.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar), StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidDataException("The backup contains a file path outside the restore folder.");
            }

            return fullPath;
        }

        /// <summary>
        /// A blank string or JSON that fails to parse returns default(T), which is null for the
        /// list and manifest types used here. Callers treat null as empty or invalid.
        /// </summary>
        internal static T Deserialize<T>(string json)
        {
            if (string.IsNullOrWhiteSpace(json))
            {
                return default(T);
            }

            try
            {
                DataContractJsonSerializer serializer = new DataContractJsonSerializer(typeof(T));
                using (MemoryStream stream = new MemoryStream(Encoding.UTF8.GetBytes(json)))
                {
                    return (T)serializer.ReadObject(stream);
                }
            }
            catch
            {
                return default(T);
            }
        }

        /// <summary>
        /// Unlike Deserialize, this lets serializer exceptions reach the caller, so a settings save
        /// or manifest write fails instead of storing a partial value.
        /// </summary>
        internal static string Serialize<T>(T value)
        {
            DataContractJsonSerializer serializer = new DataContractJsonSerializer(typeof(T));
            using (MemoryStream stream = new MemoryStream())
            {
                serializer.WriteObject(stream, value);
                return Encoding.UTF8.GetString(stream.ToArray());
            }
        }

        private static void RaiseBackupsChanged()
        {
            // Copying the delegate to a local means a handler removed on another thread between
            // the null check and the call cannot cause a null call.
            EventHandler handler = BackupsChanged;
            if (handler != null)
            {
                handler(null, EventArgs.Empty);
            }
        }

        /// <summary>
        /// One file picked for a run, with its source root, that source's folder in the run and its
        /// size at enumeration time.
        /// </summary>
        private sealed class BackupFile
        {
            internal string Path { get; set; }
            internal string SourceRoot { get; set; }
            internal string SourceFolderName { get; set; }
            internal long Length { get; set; }
        }

        /// <summary>
        /// Written into every run as manifest.json. RelativePaths (stored as "DirectoryInfo") holds
        /// each file's path relative to its source root; verification and discovery count its
        /// entries.
        /// </summary>
        [DataContract]
        private sealed class BackuperManifest
        {
            [DataMember]
            internal string BackupName { get; set; }
            [DataMember]
            internal DateTime StartedAt { get; set; }
            [DataMember]
            internal DateTime CompletedAt { get; set; }
            [DataMember]
            internal List<string> SourceFolders { get; set; }
            [DataMember]
            internal string Destination { get; set; }
            [DataMember]
            internal int Files { get; set; }
            [DataMember]
            internal long SizeBytes { get; set; }
            [DataMember]
            internal bool Compressed { get; set; }
            [DataMember]
            internal bool Encrypted { get; set; }
            [DataMember(Name = "DirectoryInfo")]
            internal List<string> RelativePaths { get; set; }
        }

        /// <summary>
        /// Snapshot of the live fields of a running backup, stored in RuntimeStates and copied onto
        /// definitions by ApplyRuntimeState.
        /// </summary>
        private sealed class BackuperRuntimeState
        {
            internal BackuperRunStatus Status { get; set; }
            internal int ProgressPercent { get; set; }
            internal string ProgressText { get; set; }
            internal bool IsDryRun { get; set; }
        }

        /// <summary>
        /// Guards RunningIds, RuntimeStates, the scheduler fields, and each load-modify-save of the
        /// backups setting.
        /// </summary>
        private static readonly object SyncRoot = new object();
        /// <summary>
        /// Ids of backups running in this process, compared case-insensitively like FindBackup.
        /// </summary>
        private static readonly HashSet<string> RunningIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// The in-memory status overlay per backup id. Entries are added while a run is active and
        /// removed when it ends.
        /// </summary>
        private static readonly Dictionary<string, BackuperRuntimeState> RuntimeStates = new Dictionary<string, BackuperRuntimeState>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// A named semaphore with a count of 1. The "Local\" prefix makes it shared with other
        /// processes in the same session, so scheduler passes from several processes do not
        /// overlap.
        /// </summary>
        private static readonly Semaphore SchedulerRunGate = new Semaphore(1, 1, "Local\\Toolbox.BackuperScheduler");
    }
}
