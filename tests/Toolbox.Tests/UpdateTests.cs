/*
 * Tests UpdateService against small local HTTP servers from Serve. CheckAsync points the
 * UpdateManifestUrl setting at a server returning a given manifest, then restores it.
 * DownloadAsync builds an UpdateInfo by hand to fetch a fixed installer body. The updater test
 * uses shell scripts and a short-lived sleep process to observe the order of steps, and the last
 * test switches TZ to a zone west of UTC around a settings round trip. These tests need sleep,
 * chmod, /bin/sh and /proc.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Toolbox.Properties;
using Xunit;

namespace Toolbox.Tests
{
    /// <summary>
    /// The manifest is served over plain HTTP on 127.0.0.1: UpdateService requires HTTPS only of
    /// the download link it finds in the manifest, not of UpdateManifestUrl.
    /// </summary>
    public class UpdateTests
    {
        /// <summary>
        /// Fifteen ASCII bytes, served and hashed by every download test.
        /// </summary>
        private static readonly byte[] Installer = Encoding.ASCII.GetBytes("installer bytes");

        [Fact]
        public async Task CheckForUpdate_ReadsManifestAtUpdateManifestUrl()
        {
            // 1.0.1 counts as newer, while 1.0.0 in the next call does not. The size and sha256
            // fields are copied into ExpectedSize and ExpectedSha256 as given, so "ab" is accepted
            // at this stage.
            UpdateInfo newer = await CheckAsync("{\"latestVersion\":\"1.0.1\",\"downloadUrl\":\"https://127.0.0.1/s.exe\",\"size\":15,\"sha256\":\"ab\"}");
            Assert.True(newer.IsNewer);
            Assert.Equal("1.0.1", newer.LatestVersionText);
            Assert.Equal(15, newer.ExpectedSize);
            Assert.Equal("ab", newer.ExpectedSha256);

            // Size and sha256 may be left out of the manifest; the check still succeeds with only
            // a version and a link.
            UpdateInfo same = await CheckAsync("{\"latestVersion\":\"1.0.0\",\"downloadUrl\":\"https://127.0.0.1/s.exe\"}");
            Assert.False(same.IsNewer);
        }

        [Fact]
        public async Task CheckForUpdate_RejectsInvalidVersionAndNonHttpsLink()
        {
            // A version that does not parse, and a download link over plain HTTP, each make the
            // check throw with its own message.
            Exception version = await Record.ExceptionAsync(() => CheckAsync("{\"latestVersion\":\"1.x\",\"downloadUrl\":\"https://127.0.0.1/s.exe\"}"));
            Assert.Equal("The update server returned an invalid version.", version.Message);

            Exception link = await Record.ExceptionAsync(() => CheckAsync("{\"latestVersion\":\"1.0.1\",\"downloadUrl\":\"http://127.0.0.1/s.exe\"}"));
            Assert.Equal("The update server returned an invalid download link.", link.Message);
        }

        [Fact]
        public async Task DownloadInstaller_ChecksSizeAndHashAndRemovesFolderOnMismatch()
        {
            using (HttpListener server = Serve(Installer, out string url))
            {
                // Snapshot of the ToolboxUpdate-* temp folders taken before any download.
                // Comparing it at the end shows that failed downloads leave no folder behind and
                // that the successful one was removed here.
                string[] before = UpdateFolders();
                UpdatePackage package = await DownloadAsync(url, Installer.Length, Sha256(Installer));
                Assert.Equal(Installer, File.ReadAllBytes(package.InstallerPath));
                Directory.Delete(package.DirectoryPath, true);

                // First the expected size is one byte larger than the body; then the size is right
                // but the hash is that of a single zero byte. Each must fail with its own message.
                Exception size = await Record.ExceptionAsync(() => DownloadAsync(url, Installer.Length + 1, Sha256(Installer)));
                Assert.Contains("size did not match", size.Message);
                Exception hash = await Record.ExceptionAsync(() => DownloadAsync(url, Installer.Length, Sha256(new byte[1])));
                Assert.Contains("SHA-256", hash.Message);
                Assert.Equal(before, UpdateFolders());
            }
        }

        [Fact]
        public void StartUpdater_RunsInstallerAfterParentEndedThenStartsTarget()
        {
            string folder = Path.Combine(Path.GetTempPath(), "ToolboxUpdate-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            try
            {
                string record = Path.Combine(folder, "record.txt");
                // A one-second sleep process's id is passed as the parent. The installer script
                // writes parent-running if /proc still has that id when it runs, and installer-ran
                // otherwise.
                using (Process parent = Process.Start("sleep", "1"))
                {
                    string installer = Script(folder, "installer.sh", "test -d /proc/" + parent.Id + " && echo parent-running >> '" + record + "' || echo installer-ran >> '" + record + "'");
                    string target = Script(folder, "target.sh", "echo target-started >> '" + record + "'");

                    // The loop polls up to 100 times at 100 ms, about 10 seconds, until the target
                    // script has written its line.
                    UpdateService.StartUpdater(new UpdatePackage(folder, installer), parent.Id, target);

                    for (int i = 0; i < 100 && !(File.Exists(record) && File.ReadAllText(record).Contains("target")); i++)
                    {
                        Thread.Sleep(100);
                    }
                    // By the time the target has run, the parent must already be gone.
                    Assert.True(parent.HasExited);
                }

                // installer-ran proves the installer waited for the parent to end, and
                // target-started must come after it.
                Assert.Equal(new[] { "installer-ran", "target-started" }, File.ReadAllLines(record));
            }
            finally
            {
                Directory.Delete(folder, true);
            }
        }

        [Fact]
        public void AutomaticCheck_IsNotDueAfterACheckSavedAndReloadedWestOfUtc()
        {
            string zone = Environment.GetEnvironmentVariable("TZ");
            // ClearCachedData drops the cached local zone so the new TZ value takes effect. The
            // assertion below guarantees a negative base offset.
            Environment.SetEnvironmentVariable("TZ", "America/New_York");
            TimeZoneInfo.ClearCachedData();
            try
            {
                Assert.True(TimeZoneInfo.Local.BaseUtcOffset < TimeSpan.Zero, "the test must run west of UTC");
                // Saving and reloading passes the value through the settings store. A check made
                // just now must not count as due once it is read back.
                Settings.Default.LastUpdateCheckUtc = DateTime.UtcNow;
                Settings.Default.Save();
                Settings.Default.Reload();

                Assert.False(UpdateService.IsAutomaticUpdateCheckDue(Settings.Default.LastUpdateCheckUtc));
            }
            finally
            {
                // Restores the previous TZ, or removes it if it was null, and clears the cache
                // again so later tests see the original zone.
                Environment.SetEnvironmentVariable("TZ", zone);
                TimeZoneInfo.ClearCachedData();
            }
        }

        /// <summary>
        /// Serves the manifest on a fresh port and swaps UpdateManifestUrl through the settings
        /// indexer for one check. The finally block puts the old URL back even when the check
        /// throws.
        /// </summary>
        private static async Task<UpdateInfo> CheckAsync(string manifest)
        {
            using (HttpListener server = Serve(Encoding.UTF8.GetBytes(manifest), out string url))
            {
                string saved = Settings.Default.UpdateManifestUrl;
                Settings.Default["UpdateManifestUrl"] = url;
                try
                {
                    return await UpdateService.CheckForUpdateAsync(CancellationToken.None);
                }
                finally
                {
                    Settings.Default["UpdateManifestUrl"] = saved;
                }
            }
        }

        private static Task<UpdatePackage> DownloadAsync(string url, long size, string sha256)
        {
            // Builds the UpdateInfo by hand, without a manifest, so the size and hash can be set
            // to wrong values on purpose.
            UpdateInfo update = new UpdateInfo(new Version(1, 0, 0), new Version(1, 0, 1), "1.0.1", new Uri(url), size, sha256);
            return UpdateService.DownloadInstallerAsync(update, CancellationToken.None);
        }

        /// <summary>
        /// Answers every request with the same body until disposed.
        /// </summary>
        private static HttpListener Serve(byte[] body, out string url)
        {
            // Same free-port probe as elsewhere: bind port 0, read the chosen port, release it for
            // HttpListener.
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            url = "http://127.0.0.1:" + ((IPEndPoint)probe.LocalEndpoint).Port + "/";
            probe.Stop();
            HttpListener server = new HttpListener();
            server.Prefixes.Add(url);
            server.Start();
            Task.Run(async () =>
            {
                while (server.IsListening)
                {
                    HttpListenerContext context = await server.GetContextAsync();
                    // Setting the length before writing sends the body with an exact
                    // Content-Length instead of chunked encoding.
                    context.Response.ContentLength64 = body.Length;
                    context.Response.OutputStream.Write(body, 0, body.Length);
                    context.Response.Close();
                }
            });
            return server;
        }

        private static string[] UpdateFolders()
        {
            // Sorted so two snapshots compare equal whatever order the directories are listed in.
            return Directory.GetDirectories(Path.GetTempPath(), "ToolboxUpdate-*").OrderBy(d => d).ToArray();
        }

        private static string Sha256(byte[] data)
        {
            using (SHA256 sha = SHA256.Create())
            {
                // Lower-case hex, two digits per byte, the form passed as the expected hash.
                return string.Concat(sha.ComputeHash(data).Select(b => b.ToString("x2")));
            }
        }

        private static string Script(string folder, string name, string line)
        {
            string path = Path.Combine(folder, name);
            // Writes a one-line /bin/sh script and marks it executable so it can be started
            // directly by its path.
            File.WriteAllText(path, "#!/bin/sh\n" + line + "\n");
            Process.Start("chmod", "+x '" + path + "'").WaitForExit();
            return path;
        }
    }
}
