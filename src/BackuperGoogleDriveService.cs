using System;
using System.Threading;
using System.Threading.Tasks;

namespace Toolbox
{
    // SKELETON: filled in by the Google Drive work.
    internal static class BackuperGoogleDriveService
    {
        internal sealed class GoogleDriveFolderSelection
        {
            internal string Id { get; set; }
            internal string Name { get; set; }
        }

        internal static string ValidateConfiguration(BackuperDestination destination, bool requireToken) { throw new NotImplementedException(); }
        internal static BackuperDestinationTestResult TestDestination(BackuperDestination destination, CancellationToken token) { throw new NotImplementedException(); }
        internal static string UploadRun(BackuperDestination destination, string localRunPath, string safeName, string runName, CancellationToken token) { throw new NotImplementedException(); }
        internal static void RotateOldRuns(BackuperDestination destination, string safeName, int retentionCount, CancellationToken token) { throw new NotImplementedException(); }
        internal static Task<GoogleDriveFolderSelection> ConnectAndChooseFolderAsync(BackuperDestination destination, CancellationToken token) { throw new NotImplementedException(); }
        internal static Task<GoogleDriveFolderSelection> ConnectAdvancedAsync(BackuperDestination destination, CancellationToken token) { throw new NotImplementedException(); }
    }
}
