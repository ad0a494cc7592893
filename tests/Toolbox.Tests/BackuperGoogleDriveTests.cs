/*
 * Runs the Google Drive backup path end to end against the google.py stub server, a fresh one per
 * test with its data under a unique temp folder. The constructor waits for the server's first
 * output line to learn its address. It then points the three Google URL settings at that address,
 * clears stored tokens and puts a script named xdg-open first on PATH. ConnectAsync signs in and
 * picks a folder through that script, CreateBackup builds a small source tree, and each test runs
 * BackuperService.RunBackupAsync and checks the server's files.json through ReadDrive. The setup
 * relies on python3, chmod and a colon-separated PATH.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Threading;
using System.Threading.Tasks;
using Toolbox.Properties;
using Xunit;

namespace Toolbox.Tests
{
    /// <summary>
    /// Backuper to Google Drive against stubs/google, started per test on a free loopback port.
    /// The sign-in runs for real: a stand-in xdg-open follows the sign-in page as a browser would.
    /// </summary>
    public class BackuperGoogleDriveTests : IDisposable
    {
        /// <summary>
        /// A python3 script that fetches the URL given as its first argument and takes the first
        /// form's action and every hidden field, HTML-unescaped. It adds new_folder=Backups and
        /// requests the action, resolved against the page URL, with those fields as a query string.
        /// That folder name is why every run path starts with Google Drive/Backups/.
        /// </summary>
        private const string Browser = "#!/usr/bin/env python3\n"
            + "import html, re, sys, urllib.parse, urllib.request\n"
            + "page = urllib.request.urlopen(sys.argv[1]).read().decode()\n"
            + "form = re.search(r'<form action=\"([^\"]*)\"', page).group(1)\n"
            + "fields = {html.unescape(n): html.unescape(v) for n, v in re.findall(r'type=\"hidden\" name=\"([^\"]*)\" value=\"([^\"]*)\"', page)}\n"
            + "fields['new_folder'] = 'Backups'\n"
            + "urllib.request.urlopen(urllib.parse.urljoin(sys.argv[1], form) + '?' + urllib.parse.urlencode(fields)).read()\n";
        /// <summary>
        /// The settings the constructor redirects; Dispose sets each back to the default declared
        /// for it in the settings definition.
        /// </summary>
        private static readonly string[] Addresses = { "GoogleAuthorizationUrl", "GoogleTokenUrl", "GoogleDriveApiUrl" };
        /// <summary>
        /// xUnit builds a new instance per test, so each test gets its own root holding the
        /// server's drive data and the bin folder.
        /// </summary>
        private readonly string _root = Path.Combine(Path.GetTempPath(), "toolbox-google-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// Read before the constructor prepends bin, so Dispose can restore the original search
        /// path.
        /// </summary>
        private readonly string _path = Environment.GetEnvironmentVariable("PATH");
        private readonly Process _standIn;

        public BackuperGoogleDriveTests()
        {
            string repo = AppDomain.CurrentDomain.BaseDirectory;
            // Walks up from the test output folder until the folder containing
            // stubs/google/google.py is reached. TrimEnd('/') makes GetDirectoryName drop a whole
            // level instead of only a trailing slash.
            while (!File.Exists(Path.Combine(repo, "stubs", "google", "google.py")))
            {
                repo = Path.GetDirectoryName(repo.TrimEnd('/'));
            }

            // --port 0 lets the system choose a free port. --data keeps files.json, tokens.json
            // and stored content under _root/drive, where ReadDrive and the revoked-token test
            // reach them.
            _standIn = Process.Start(new ProcessStartInfo("python3", "\"" + Path.Combine(repo, "stubs", "google", "google.py") + "\" --port 0 --data \"" + Path.Combine(_root, "drive") + "\"")
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            });
            // Its request log is read and dropped, so it neither fills the test output nor blocks.
            _standIn.ErrorDataReceived += delegate { };
            _standIn.BeginErrorReadLine();
            // "Google stand-in on http://127.0.0.1:<port> (data in ...)"
            string address = _standIn.StandardOutput.ReadLine().Split(' ')[3];
            Settings.Default["GoogleAuthorizationUrl"] = address + "/o/oauth2/v2/auth";
            Settings.Default["GoogleTokenUrl"] = address + "/token";
            // The Drive API setting is the bare address, while the sign-in and token settings
            // carry their paths.
            Settings.Default["GoogleDriveApiUrl"] = address;
            // Empty tokens force ConnectAsync through a full sign-in against this server instead
            // of reusing a saved one.
            Settings.Default.BackuperGoogleDriveTokens = string.Empty;
            // Keeps the backup runs from sending notifications.
            Settings.Default.BackuperNotificationsEnabled = false;

            string bin = Path.Combine(_root, "bin");
            Directory.CreateDirectory(bin);
            File.WriteAllText(Path.Combine(bin, "xdg-open"), Browser);
            // WaitForExit makes sure the script is executable before any test can launch it.
            Process.Start("chmod", "+x \"" + Path.Combine(bin, "xdg-open") + "\"").WaitForExit();
            // bin goes first, so this xdg-open is found before any other on the path.
            Environment.SetEnvironmentVariable("PATH", bin + ":" + _path);
        }

        public void Dispose()
        {
            // The server is stopped before its data folder is deleted below.
            _standIn.Kill();
            _standIn.WaitForExit();
            _standIn.Dispose();
            Environment.SetEnvironmentVariable("PATH", _path);
            foreach (string name in Addresses)
            {
                // Restores the declared defaults, so later code no longer points at this test's
                // port.
                Settings.Default[name] = Settings.Default.Properties[name].DefaultValue;
            }

            Settings.Default.BackuperGoogleDriveTokens = string.Empty;
            Directory.Delete(_root, true);
        }

        [Fact]
        public async Task RunUploadsEveryFileOfTheRunFolderUnderTheRightFolders()
        {
            BackuperDestination destination = await ConnectAsync();
            BackuperDefinition backup = CreateBackup(destination, 5);

            BackuperRunResult result = await BackuperService.RunBackupAsync(backup, destination, false, null, CancellationToken.None);

            Assert.True(result.Succeeded, result.Message);
            // Backups comes from the folder the script creates at sign-in and Docs from the
            // backup's Name; what follows is the run folder.
            Assert.StartsWith("Google Drive/Backups/Docs/backup-", result.RunPath);
            // Drops the "Google Drive/" prefix so the run path matches ReadDrive's keys.
            string run = result.RunPath.Substring("Google Drive/".Length);
            Dictionary<string, StoredFile> drive = ReadDrive();
            // Only non-folder items are compared, sorted ordinally to match the expected order.
            // They are the manifest and the two source files, with the sub folder kept under src/.
            Assert.Equal(new[] { run + "/manifest.json", run + "/src/a.txt", run + "/src/sub/b.txt" },
                drive.Where(delegate(KeyValuePair<string, StoredFile> item) { return item.Value.MimeType != "application/vnd.google-apps.folder"; })
                    .Select(delegate(KeyValuePair<string, StoredFile> item) { return item.Key; }).OrderBy(delegate(string item) { return item; }, StringComparer.Ordinal));
            Assert.Equal("beta", File.ReadAllText(Path.Combine(_root, "drive", "content", drive[run + "/src/sub/b.txt"].Id)));
        }

        [Fact]
        public async Task RetentionDeletesTheOldestRun()
        {
            BackuperDestination destination = await ConnectAsync();
            // Retention 2 with three runs should keep the last two runs and remove the first.
            BackuperDefinition backup = CreateBackup(destination, 2);
            List<string> runs = new List<string>();
            for (int i = 0; i < 3; i++)
            {
                // Run names are stamped to the second.
                Thread.Sleep(i == 0 ? 0 : 1100);
                BackuperRunResult result = await BackuperService.RunBackupAsync(backup, destination, false, null, CancellationToken.None);
                Assert.True(result.Succeeded, result.Message);
                runs.Add(result.RunPath.Substring("Google Drive/".Length));
            }

            Dictionary<string, StoredFile> drive = ReadDrive();
            // The first run's folder is gone as well as its files.
            Assert.False(drive.ContainsKey(runs[0]));
            Assert.False(drive.ContainsKey(runs[0] + "/src/a.txt"));
            Assert.True(drive.ContainsKey(runs[1] + "/src/a.txt"));
            Assert.True(drive.ContainsKey(runs[2] + "/src/a.txt"));
        }

        [Fact]
        public async Task RevokedSignInFailsTheRunWithAMessage()
        {
            BackuperDestination destination = await ConnectAsync();
            BackuperDefinition backup = CreateBackup(destination, 5);
            // The stand-in forgets every token it issued, as Google does for a revoked sign-in.
            File.WriteAllText(Path.Combine(_root, "drive", "tokens.json"), "{\"refresh\": {}, \"access\": {}}");

            BackuperRunResult result = await BackuperService.RunBackupAsync(backup, destination, false, null, CancellationToken.None);

            // The failure is reported both in the result and as Error on the definition's Status.
            Assert.False(result.Succeeded);
            Assert.Equal(BackuperRunStatus.Error, backup.Status);
            Assert.Contains("expired or was revoked", result.Message);
        }

        private static async Task<BackuperDestination> ConnectAsync()
        {
            BackuperDestination destination = new BackuperDestination { Id = Guid.NewGuid().ToString("N"), Name = "Drive", Kind = BackuperDestinationKind.GoogleDrive };
            // Runs the full sign-in. The browser step is taken by the xdg-open script, which
            // creates and picks the Backups folder.
            BackuperGoogleDriveService.GoogleDriveFolderSelection folder = await BackuperGoogleDriveService.ConnectAndChooseFolderAsync(destination, CancellationToken.None);
            // The folder's name is kept as Endpoint, and its id as both RemoteFolder and
            // GoogleDriveFolderId.
            destination.Endpoint = folder.Name;
            destination.RemoteFolder = folder.Id;
            destination.GoogleDriveFolderId = folder.Id;
            return destination;
        }

        private BackuperDefinition CreateBackup(BackuperDestination destination, int retention)
        {
            string source = Path.Combine(_root, "src");
            // Creates src and src/sub in one call. The two files written below are the only
            // sources the tests expect to see uploaded.
            Directory.CreateDirectory(Path.Combine(source, "sub"));
            File.WriteAllText(Path.Combine(source, "a.txt"), "alpha");
            File.WriteAllText(Path.Combine(source, "sub", "b.txt"), "beta");
            return new BackuperDefinition
            {
                Id = Guid.NewGuid().ToString("N"),
                Name = "Docs",
                Sources = new List<BackuperSource> { new BackuperSource { Path = source, Enabled = true } },
                DestinationId = destination.Id,
                RetentionCount = retention,
                History = new List<BackuperHistoryEntry>()
            };
        }

        /// <summary>
        /// The stand-in's Drive as "folder/.../name" paths, from its files.json.
        /// </summary>
        private Dictionary<string, StoredFile> ReadDrive()
        {
            List<StoredFile> files;
            using (FileStream stream = File.OpenRead(Path.Combine(_root, "drive", "files.json")))
            {
                files = (List<StoredFile>)new DataContractJsonSerializer(typeof(List<StoredFile>)).ReadObject(stream);
            }

            // Indexed by id so each item's parent can be looked up.
            Dictionary<string, StoredFile> byId = files.ToDictionary(delegate(StoredFile item) { return item.Id; });
            Func<StoredFile, string> pathOf = null;
            pathOf = delegate(StoredFile item)
            {
                StoredFile parent;
                // Only the first parent is followed, and an item whose parent is not in files.json
                // starts the path. For example, a.txt in src, in the run folder, in Docs, in a
                // Backups folder with an absent parent becomes Backups/Docs/<run>/src/a.txt.
                return byId.TryGetValue(item.Parents[0], out parent) ? pathOf(parent) + "/" + item.Name : item.Name;
            };
            // If two items have the same path, ToDictionary throws and the test fails.
            return files.ToDictionary(pathOf);
        }

        /// <summary>
        /// Only the id, name, mimeType and parents keys of each files.json entry are read.
        /// </summary>
        [DataContract]
        public sealed class StoredFile
        {
            [DataMember(Name = "id")]
            public string Id { get; set; }

            [DataMember(Name = "name")]
            public string Name { get; set; }

            [DataMember(Name = "mimeType")]
            public string MimeType { get; set; }

            [DataMember(Name = "parents")]
            public List<string> Parents { get; set; }
        }
    }
}
