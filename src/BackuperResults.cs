/*
 * Plain data carriers returned or reported by the backup service: a run's outcome and progress, a
 * restore's progress and outcome, a verification outcome and a destination test. They hold no
 * logic. Consumers such as the history form read Succeeded and Message, and clamp Percent
 * themselves before showing it.
 */
namespace Toolbox
{
    internal sealed class BackuperRunResult
    {
        internal bool Succeeded { get; set; }
        internal bool DryRun { get; set; }
        internal string Message { get; set; }
        internal long SizeBytes { get; set; }
        internal int Files { get; set; }
        internal string RunPath { get; set; }
    }

    internal sealed class BackuperProgress
    {
        internal int Percent { get; set; }
        internal string CurrentFile { get; set; }
        internal long Bytes { get; set; }
        internal int Files { get; set; }
    }

    internal sealed class BackuperRestoreProgress
    {
        /// <summary>
        /// The history form clamps this to 0 through 100 before showing it, so out-of-range values
        /// do not break the bar.
        /// </summary>
        internal int Percent { get; set; }
        internal string Message { get; set; }
        internal int Files { get; set; }
        internal int TotalFiles { get; set; }
    }

    internal sealed class BackuperRestoreResult
    {
        internal bool Succeeded { get; set; }
        internal string Message { get; set; }
        internal int RestoredFiles { get; set; }
        internal int SkippedFiles { get; set; }
        internal long SizeBytes { get; set; }
    }

    internal sealed class BackuperVerificationResult
    {
        internal bool Succeeded { get; set; }
        internal string Message { get; set; }
        internal int Files { get; set; }
        internal long SizeBytes { get; set; }
    }

    internal sealed class BackuperDestinationTestResult
    {
        internal bool Succeeded { get; set; }
        internal string Message { get; set; }
    }
}
