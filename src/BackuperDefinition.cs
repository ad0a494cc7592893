using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;

namespace Toolbox
{
    /// <summary>
    /// Stored as numbers in BackuperBackupsJson, so the values must not change.
    /// </summary>
    internal enum BackuperScheduleKind
    {
        Manual = 0,
        Hourly = 1,
        EveryNHours = 2,
        Daily = 3,
        Weekdays = 4,
        Weekly = 5,
        Monthly = 6
    }

    /// <summary>
    /// Stored as numbers in the definitions and their history. Idle is the state of a backup
    /// with no run going and no finished run to report.
    /// </summary>
    internal enum BackuperRunStatus
    {
        Idle = 0,
        Running = 1,
        Completed = 2,
        Error = 3
    }

    [DataContract]
    internal sealed class BackuperSource
    {
        [DataMember]
        internal string Path { get; set; }
        [DataMember]
        internal bool Enabled { get; set; }
    }

    /// <summary>
    /// One run of a backup. RunPath is the run folder or archive at the destination; the times are
    /// local.
    /// </summary>
    [DataContract]
    internal sealed class BackuperHistoryEntry
    {
        [DataMember]
        internal DateTime StartedAt { get; set; }
        [DataMember]
        internal DateTime? CompletedAt { get; set; }
        [DataMember]
        internal BackuperRunStatus Status { get; set; }
        [DataMember]
        internal long SizeBytes { get; set; }
        [DataMember]
        internal int Files { get; set; }
        [DataMember]
        internal string Error { get; set; }
        [DataMember]
        internal string RunPath { get; set; }
    }

    /// <summary>
    /// A backup as the user defined it, with the state of its last run. Stored as JSON in
    /// BackuperBackupsJson; IsDryRun is only the in-memory state of a run in progress.
    /// </summary>
    [DataContract]
    internal sealed class BackuperDefinition
    {
        [DataMember]
        internal string Id { get; set; }
        [DataMember]
        internal string Name { get; set; }
        [DataMember]
        internal List<BackuperSource> Sources { get; set; }
        [DataMember]
        internal string DestinationId { get; set; }
        [DataMember]
        internal BackuperScheduleKind ScheduleKind { get; set; }
        [DataMember]
        internal int ScheduleTimeMinutes { get; set; }
        [DataMember]
        internal int ScheduleDay { get; set; }
        [DataMember]
        internal int EveryHours { get; set; }
        [DataMember]
        internal int RetentionCount { get; set; }
        [DataMember]
        internal bool Enabled { get; set; }
        [DataMember]
        internal bool CompressBackup { get; set; }
        [DataMember]
        internal bool EncryptWithAge { get; set; }
        [DataMember]
        internal List<BackuperHistoryEntry> History { get; set; }
        [DataMember]
        internal DateTime? LastRunAt { get; set; }
        [DataMember]
        internal DateTime? LastBackup { get; set; }
        [DataMember]
        internal long LastSizeBytes { get; set; }
        [DataMember]
        internal string LastError { get; set; }
        [DataMember]
        internal int TotalBackups { get; set; }
        [DataMember]
        internal BackuperRunStatus Status { get; set; }
        [DataMember]
        internal int ProgressPercent { get; set; }
        [DataMember]
        internal string ProgressText { get; set; }

        internal bool IsDryRun { get; set; }

        /// <summary>
        /// A deep copy, so that a dialog can edit it and Cancel leaves the original unchanged.
        /// </summary>
        internal BackuperDefinition Clone()
        {
            BackuperDefinition copy = (BackuperDefinition)MemberwiseClone();
            copy.Sources = Sources == null ? null : Sources.Select(delegate(BackuperSource source)
            {
                return source == null ? null : new BackuperSource { Path = source.Path, Enabled = source.Enabled };
            }).ToList();
            copy.History = History == null ? null : History.Select(delegate(BackuperHistoryEntry entry)
            {
                return entry == null ? null : new BackuperHistoryEntry
                {
                    StartedAt = entry.StartedAt,
                    CompletedAt = entry.CompletedAt,
                    Status = entry.Status,
                    SizeBytes = entry.SizeBytes,
                    Files = entry.Files,
                    Error = entry.Error,
                    RunPath = entry.RunPath
                };
            }).ToList();
            return copy;
        }

        /// <summary>
        /// Brings stored or edited values into range. The Id is kept as it is, because backups are
        /// found by Id. A Running status that was saved can only be left from a run that an exit
        /// interrupted; it goes back to Idle, or the scheduler would skip this backup for ever.
        /// </summary>
        internal void Normalize()
        {
            Name = (Name ?? string.Empty).Trim();
            Sources = (Sources ?? new List<BackuperSource>()).Where(delegate(BackuperSource source) { return source != null; }).ToList();
            History = (History ?? new List<BackuperHistoryEntry>()).Where(delegate(BackuperHistoryEntry entry) { return entry != null; }).ToList();
            DestinationId = DestinationId ?? string.Empty;
            ScheduleTimeMinutes = Math.Max(0, Math.Min(1439, ScheduleTimeMinutes));
            ScheduleDay = ScheduleKind == BackuperScheduleKind.Monthly ? Math.Max(1, Math.Min(31, ScheduleDay)) : Math.Max(0, Math.Min(6, ScheduleDay));
            EveryHours = Math.Max(1, Math.Min(168, EveryHours));
            RetentionCount = Math.Max(1, Math.Min(999, RetentionCount));
            if (Status == BackuperRunStatus.Running)
            {
                Status = BackuperRunStatus.Idle;
                ProgressPercent = 0;
                ProgressText = string.Empty;
            }
        }
    }
}
