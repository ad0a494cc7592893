/*
 * Checks a JSON manifest for a newer release, downloads and verifies its installer, and starts a
 * separate updater process to apply it. CheckForUpdateAsync turns the manifest into an UpdateInfo
 * compared against this assembly's version. DownloadInstallerAsync takes that result, saves the
 * installer in a fresh temporary folder and checks its size and SHA-256 before returning an
 * UpdatePackage. StartUpdater then copies the bundled updater into that folder and launches it
 * with the package paths. All requests share one static HttpClient with a 30-second timeout, and
 * the manifest address is read from settings on every check.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Toolbox
{
    /// <summary>
    /// Immutable result of one check; CurrentVersion is the running version read when the result
    /// was built.
    /// </summary>
    internal sealed class UpdateInfo
    {
        internal UpdateInfo(
            Version currentVersion,
            Version latestVersion,
            string latestVersionText,
            Uri downloadUri,
            long expectedSize,
            string expectedSha256)
        {
            CurrentVersion = currentVersion;
            LatestVersion = latestVersion;
            LatestVersionText = latestVersionText;
            DownloadUri = downloadUri;
            ExpectedSize = expectedSize;
            ExpectedSha256 = expectedSha256;
        }

        internal Version CurrentVersion { get; }
        internal Version LatestVersion { get; }
        /// <summary>
        /// The version string exactly as the manifest sent it, kept for display next to the parsed
        /// LatestVersion.
        /// </summary>
        internal string LatestVersionText { get; }
        internal Uri DownloadUri { get; }
        /// <summary>
        /// May be 0, and ExpectedSha256 null, when the manifest omits them; only
        /// DownloadInstallerAsync rejects such values.
        /// </summary>
        internal long ExpectedSize { get; }
        internal string ExpectedSha256 { get; }
        internal bool IsNewer => LatestVersion > CurrentVersion;
    }

    /// <summary>
    /// Location of a verified installer; DirectoryPath is the unique temporary folder that
    /// StartUpdater also copies the updater into.
    /// </summary>
    internal sealed class UpdatePackage
    {
        internal UpdatePackage(string directoryPath, string installerPath)
        {
            DirectoryPath = directoryPath;
            InstallerPath = installerPath;
        }

        internal string DirectoryPath { get; }
        internal string InstallerPath { get; }
    }

    internal static class UpdateService
    {
        /// <summary>
        /// Read on each access, so a changed setting applies to the next check.
        /// </summary>
        private static string UpdateManifestUrl =>
            Properties.Settings.Default.UpdateManifestUrl;

        private static readonly HttpClient HttpClient = CreateHttpClient();

        /// <summary>
        /// The minimum gap IsAutomaticUpdateCheckDue waits between automatic checks.
        /// </summary>
        internal static readonly TimeSpan AutomaticUpdateCheckInterval = TimeSpan.FromDays(7);

        internal static Version CurrentVersion
        {
            get
            {
                Version version = typeof(UpdateService).Assembly.GetName().Version;
                return version == null
                    ? new Version(0, 0, 0)
                    : new Version(
                        version.Major,
                        version.Minor,
                        version.Build < 0 ? 0 : version.Build
                    );
            }
        }

        /// <summary>
        /// Throws InvalidOperationException for a non-success status, a missing or blank
        /// latestVersion, an unparsable version, or a download link that is not an absolute https
        /// URL; cancellation surfaces as OperationCanceledException. Size and hash pass through
        /// unchecked. ConfigureAwait(false) lets continuations run on any thread, so a caller that
        /// needs the UI thread must get back there through its own await.
        /// </summary>
        internal static async Task<UpdateInfo> CheckForUpdateAsync(
            CancellationToken cancellationToken)
        {
            using (
                HttpResponseMessage response = await HttpClient.GetAsync(
                    UpdateManifestUrl,
                    HttpCompletionOption.ResponseHeadersRead,
                    cancellationToken
                ).ConfigureAwait(false)
            )
            {
                if (!response.IsSuccessStatusCode)
                {
                    throw new InvalidOperationException(
                        "The update server returned HTTP "
                        + ((int)response.StatusCode).ToString() + "."
                    );
                }

                UpdateManifest manifest;
                using (
                    Stream stream = await response.Content
                        .ReadAsStreamAsync()
                        .ConfigureAwait(false)
                )
                {
                    var serializer = new DataContractJsonSerializer(
                        typeof(UpdateManifest)
                    );
                    // Keys missing from the JSON leave their properties at default values, so an
                    // omitted size reads as 0.
                    manifest = serializer.ReadObject(stream) as UpdateManifest;
                }

                if (manifest == null
                    || string.IsNullOrWhiteSpace(manifest.LatestVersion))
                {
                    throw new InvalidOperationException(
                        "The update server returned an invalid response."
                    );
                }

                Version latestVersion;
                if (!Version.TryParse(manifest.LatestVersion, out latestVersion))
                {
                    throw new InvalidOperationException(
                        "The update server returned an invalid version."
                    );
                }

                Uri downloadUri;
                // A relative path or an http link ends the check with an error.
                if (!Uri.TryCreate(
                        manifest.DownloadUrl,
                        UriKind.Absolute,
                        out downloadUri)
                    || downloadUri.Scheme != Uri.UriSchemeHttps)
                {
                    throw new InvalidOperationException(
                        "The update server returned an invalid download link."
                    );
                }

                return new UpdateInfo(
                    CurrentVersion,
                    latestVersion,
                    manifest.LatestVersion,
                    downloadUri,
                    manifest.Size,
                    manifest.Sha256
                );
            }
        }

        /// <summary>
        /// DateTime.MinValue marks a check that never happened. Local and unspecified times are
        /// converted to UTC first, an unspecified kind being read as local. A last check later than
        /// now, as after the clock is set back, also counts as due, so such a timestamp cannot
        /// postpone checks. Otherwise a check is due after seven days: one made eight days ago is
        /// due, one made three days ago is not.
        /// </summary>
        internal static bool IsAutomaticUpdateCheckDue(DateTime lastCheckUtc)
        {
            if (lastCheckUtc == DateTime.MinValue)
            {
                return true;
            }

            DateTime now = DateTime.UtcNow;
            DateTime normalizedLastCheck = lastCheckUtc.Kind == DateTimeKind.Utc
                ? lastCheckUtc
                : lastCheckUtc.ToUniversalTime();

            return normalizedLastCheck > now
                || now - normalizedLastCheck >= AutomaticUpdateCheckInterval;
        }

        /// <summary>
        /// Requires a newer update whose manifest gave a positive size and a hash. On any failure,
        /// cancellation and mismatches included, the temporary folder is deleted and the exception
        /// rethrown; on success the caller receives the folder holding the verified installer.
        /// </summary>
        internal static async Task<UpdatePackage> DownloadInstallerAsync(
            UpdateInfo update,
            CancellationToken cancellationToken)
        {
            if (update == null || !update.IsNewer)
            {
                throw new InvalidOperationException(
                    "There is no newer Toolbox update to install."
                );
            }

            if (update.ExpectedSize <= 0 || string.IsNullOrWhiteSpace(update.ExpectedSha256))
            {
                throw new InvalidOperationException(
                    "The update server is not ready for automatic installation. "
                    + "Upload the refreshed latest.php and clear its cache."
                );
            }

            // A new GUID per call gives each download its own folder under the temp path, so files
            // from a previous attempt are never reused.
            string updateDirectory = Path.Combine(
                Path.GetTempPath(),
                "ToolboxUpdate-" + Guid.NewGuid().ToString("N")
            );
            string installerPath = Path.Combine(updateDirectory, "ToolboxUpdate.exe");

            try
            {
                Directory.CreateDirectory(updateDirectory);

                using (
                    HttpResponseMessage response = await HttpClient.GetAsync(
                        update.DownloadUri,
                        HttpCompletionOption.ResponseHeadersRead,
                        cancellationToken
                    ).ConfigureAwait(false)
                )
                {
                    if (!response.IsSuccessStatusCode)
                    {
                        throw new InvalidOperationException(
                            "The installer download returned HTTP "
                            + ((int)response.StatusCode).ToString() + "."
                        );
                    }

                    // An early check that runs only when the server sends Content-Length; without
                    // that header the length check after writing catches a mismatch.
                    if (response.Content.Headers.ContentLength.HasValue
                        && response.Content.Headers.ContentLength.Value
                            != update.ExpectedSize)
                    {
                        throw new InvalidOperationException(
                            "The downloaded installer size did not match the manifest."
                        );
                    }

                    // CreateNew fails if the file already exists, and FileShare.None keeps other
                    // processes from opening it while it is written.
                    using (
                        Stream input = await response.Content
                            .ReadAsStreamAsync()
                            .ConfigureAwait(false)
                    )
                    using (
                        FileStream output = new FileStream(
                            installerPath,
                            FileMode.CreateNew,
                            FileAccess.Write,
                            FileShare.None,
                            81920,
                            useAsync: true
                        )
                    )
                    {
                        await input.CopyToAsync(output, 81920, cancellationToken)
                            .ConfigureAwait(false);
                        await output.FlushAsync(cancellationToken).ConfigureAwait(false);
                    }
                }

                // Measured after the streams are closed and flushed, so the length covers every
                // byte written.
                var downloadedInstaller = new FileInfo(installerPath);
                if (downloadedInstaller.Length != update.ExpectedSize)
                {
                    throw new InvalidOperationException(
                        "The downloaded installer size did not match the manifest."
                    );
                }

                // ComputeSha256 yields lowercase hex while the manifest hash may use either case,
                // hence the case-insensitive comparison.
                string actualHash = ComputeSha256(installerPath);
                if (!string.Equals(
                        actualHash,
                        update.ExpectedSha256,
                        StringComparison.OrdinalIgnoreCase))
                {
                    throw new InvalidOperationException(
                        "The downloaded installer failed its SHA-256 integrity check."
                    );
                }

                return new UpdatePackage(updateDirectory, installerPath);
            }
            catch
            {
                TryDeleteDirectory(updateDirectory);
                throw;
            }
        }

        /// <summary>
        /// Checks that the package, the updater in the application folder and the target executable
        /// all exist, then copies the updater into the package folder and starts it there without a
        /// window. The updater is only launched, not awaited; disposing the Process object releases
        /// its handle without ending the process.
        /// </summary>
        internal static void StartUpdater(
            UpdatePackage package,
            int parentProcessId,
            string targetExecutablePath)
        {
            if (package == null || string.IsNullOrWhiteSpace(package.InstallerPath))
            {
                throw new ArgumentNullException(nameof(package));
            }

            string bundledUpdater = Path.Combine(
                AppDomain.CurrentDomain.BaseDirectory,
                "ToolboxUpdater.exe"
            );
            if (!File.Exists(bundledUpdater))
            {
                throw new FileNotFoundException(
                    "The Toolbox updater is not installed.",
                    bundledUpdater
                );
            }

            if (!File.Exists(targetExecutablePath))
            {
                throw new FileNotFoundException(
                    "The Toolbox executable could not be found.",
                    targetExecutablePath
                );
            }

            // Run from the downloaded update folder so replacing files in the
            // install folder cannot interfere with the updater executable.
            string updaterPath = Path.Combine(
                package.DirectoryPath,
                "ToolboxUpdater.exe"
            );
            File.Copy(bundledUpdater, updaterPath, overwrite: true);

            // Produces, for example, --parent-pid 4120 --installer "<installer path>" --target
            // "<target path>", with both paths quoted so spaces stay inside one argument.
            string arguments =
                "--parent-pid " + parentProcessId.ToString() + " "
                + "--installer " + QuoteArgument(package.InstallerPath) + " "
                + "--target " + QuoteArgument(targetExecutablePath);

            using (
                Process process = Process.Start(new ProcessStartInfo
                {
                    FileName = updaterPath,
                    Arguments = arguments,
                    WorkingDirectory = package.DirectoryPath,
                    UseShellExecute = false,
                    CreateNoWindow = true
                })
            )
            {
                // Process.Start can return null when no new process was started, which is reported
                // as a failure.
                if (process == null)
                {
                    throw new InvalidOperationException(
                        "The Toolbox updater could not be started."
                    );
                }
            }
        }

        /// <summary>
        /// Hashes the whole file and returns 64 lowercase hex characters, two per hash byte.
        /// </summary>
        private static string ComputeSha256(string filePath)
        {
            using (SHA256 sha256 = SHA256.Create())
            using (FileStream input = File.OpenRead(filePath))
            {
                byte[] hash = sha256.ComputeHash(input);
                StringBuilder result = new StringBuilder(hash.Length * 2);
                foreach (byte value in hash)
                {
                    result.Append(value.ToString("x2"));
                }
                return result.ToString();
            }
        }

        /// <summary>
        /// Wraps the value in double quotes and escapes inner quotes with a backslash, so a"b
        /// becomes "a\"b".
        /// </summary>
        private static string QuoteArgument(string value)
        {
            return "\"" + value.Replace("\"", "\\\"") + "\"";
        }

        private static HttpClient CreateHttpClient()
        {
            // Reuse one client so update checks, manifest requests, and installer
            // downloads share the same configured sockets.
            return new HttpClient
            {
                Timeout = TimeSpan.FromSeconds(30)
            };
        }

        /// <summary>
        /// Deletes the folder and all its contents if it exists; IO and permission errors are
        /// ignored so that the exception that triggered the cleanup is the one rethrown.
        /// </summary>
        private static void TryDeleteDirectory(string directoryPath)
        {
            try
            {
                if (Directory.Exists(directoryPath))
                {
                    Directory.Delete(directoryPath, recursive: true);
                }
            }
            catch (IOException)
            {
                // The operating system can clean this temporary directory later.
            }
            catch (UnauthorizedAccessException)
            {
                // The operating system can clean this temporary directory later.
            }
        }

        /// <summary>
        /// The DataMember names are the JSON keys, so a manifest looks like {"latestVersion":
        /// "1.3.0", "downloadUrl": an https address, "size": the installer's byte count, "sha256":
        /// its hex hash}.
        /// </summary>
        [DataContract]
        private sealed class UpdateManifest
        {
            [DataMember(Name = "latestVersion")]
            public string LatestVersion { get; set; }

            [DataMember(Name = "downloadUrl")]
            public string DownloadUrl { get; set; }

            [DataMember(Name = "size")]
            public long Size { get; set; }

            [DataMember(Name = "sha256")]
            public string Sha256 { get; set; }
        }
    }
}
