/*
 * Runs backups against a WinSCP.com stub that treats a temporary folder as the server. The tests
 * check that remote runs match local ones, that retention deletes remote runs, that failures end
 * as errors, and that the destination form saves only after a passing connection test. The
 * constructor builds the server and source folders, finds the stub by walking up from the test
 * binaries, and copies it beside a WinSCP.ini naming the site. The form test installs a queued
 * SynchronizationContext so the test decides when the asynchronous connection test's continuation
 * runs.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace Toolbox.Tests
{
    /// <summary>
    /// Backups to a WinSCP saved site through BackuperService, as the Backuper window runs them,
    /// with a copy of stubs/winscp/WinSCP.com whose WinSCP.ini maps the site "test site" to a
    /// temporary folder that plays the server.
    /// </summary>
    public class BackuperWinScpTests : IDisposable
    {
        private readonly string _root = Path.Combine(Path.GetTempPath(), "winscp-tests-" + Guid.NewGuid().ToString("N"));
        private readonly string _server;
        private readonly string _source;
        private readonly string _client;

        public BackuperWinScpTests()
        {
            Properties.Settings.Default.BackuperNotificationsEnabled = false;
            // CreateDirectory returns the inner backups folder and Parent gives the server folder,
            // so the remote folder /backups already exists on the fake server.
            _server = Directory.CreateDirectory(Path.Combine(_root, "server", "backups")).Parent.FullName;
            // Same pattern: _source is Docs, holding a.txt and sub/b.txt, two files at two depths.
            _source = Directory.CreateDirectory(Path.Combine(_root, "Docs", "sub")).Parent.FullName;
            File.WriteAllText(Path.Combine(_source, "a.txt"), "alpha");
            File.WriteAllText(Path.Combine(_source, "sub", "b.txt"), "beta");

            string stub = AppDomain.CurrentDomain.BaseDirectory;
            // Climbs one folder at a time from the test binaries until the stub is found.
            while (!File.Exists(Path.Combine(stub, "stubs", "winscp", "WinSCP.com")))
            {
                // BaseDirectory ends with a separator; without the trim, GetDirectoryName would
                // return the same folder and the loop would never climb.
                stub = Path.GetDirectoryName(stub.TrimEnd('/'));
            }

            Directory.CreateDirectory(Path.Combine(_root, "client"));
            _client = Path.Combine(_root, "client", "WinSCP.com");
            File.Copy(Path.Combine(stub, "stubs", "winscp", "WinSCP.com"), _client);
            // The space in the site name is written as %20 in the section header, and ServerFolder
            // points the site at the fake server folder.
            File.WriteAllText(Path.Combine(_root, "client", "WinSCP.ini"), "[Sessions\\test%20site]\nServerFolder=" + _server + "\n");
        }

        public void Dispose()
        {
            Directory.Delete(_root, true);
        }

        [Fact]
        public void DestinationFormSavesOnlyValuesThatPassedTheirTest()
        {
            SynchronizationContext previous = SynchronizationContext.Current;
            using (BackuperDestinationForm form = new BackuperDestinationForm(null))
            {
                // Reads a private control field of the form by its name.
                Func<string, Control> control = name => (Control)typeof(BackuperDestinationForm).GetField(name, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(form);
                // Calls a private click handler by name, as the button would, with a null sender.
                Action<string> click = name => typeof(BackuperDestinationForm).GetMethod(name, BindingFlags.Instance | BindingFlags.NonPublic).Invoke(form, new object[] { null, EventArgs.Empty });
                // The test's result comes back through this context, as through the window's
                // message loop, so it is applied only when the test runs the queued continuation.
                QueuedContext context = new QueuedContext();
                SynchronizationContext.SetSynchronizationContext(context);
                try
                {
                    ((ComboBox)control("_kindInput")).SelectedIndex = 2;
                    control("_nameInput").Text = "Site";
                    control("_endpointInput").Text = "test site";
                    control("_remoteFolderInput").Text = "/backups";
                    control("_clientPathInput").Text = _client;

                    // The name is edited while WinSCP.com still runs the test: its late pass must
                    // not enable Save.
                    click("TestButton_Click");
                    control("_nameInput").Text = "Site 2";
                    // Runs the continuation of the first test, which finished after the name
                    // changed, so Save must stay disabled.
                    context.RunNext();
                    Assert.False(control("_saveButton").Enabled);

                    // A second test with no edit in between; once its result is applied Save is
                    // enabled, and the label text explains a failure if not.
                    click("TestButton_Click");
                    context.RunNext();
                    Assert.True(control("_saveButton").Enabled, control("_testLabel").Text);
                    click("SaveButton_Click");
                    Assert.Equal(DialogResult.OK, form.DialogResult);
                    // The saved destination holds the values present at the passing test, the
                    // edited name included.
                    Assert.Equal(new[] { "Site 2", "test site", "/backups", _client }, new[] { form.Destination.Name, form.Destination.Endpoint, form.Destination.RemoteFolder, form.Destination.ClientPath });
                }
                finally
                {
                    // Puts back the previous context even when an assert fails, so this queue does
                    // not outlive the test.
                    SynchronizationContext.SetSynchronizationContext(previous);
                }
            }
        }

        /// <summary>
        /// Queues every Post instead of running it, so posted continuations run only when RunNext
        /// is called, on the test thread.
        /// </summary>
        private sealed class QueuedContext : SynchronizationContext
        {
            private readonly BlockingCollection<Action> _posted = new BlockingCollection<Action>();

            public override void Post(SendOrPostCallback callback, object state)
            {
                _posted.Add(() => callback(state));
            }

            internal void RunNext()
            {
                Action next;
                // Waits up to 30 seconds for the next queued callback and fails the test if none
                // arrives, then runs it inline.
                Assert.True(_posted.TryTake(out next, TimeSpan.FromSeconds(30)));
                next();
            }
        }

        [Fact]
        public void RemoteRunUploadsWhatALocalRunWrites()
        {
            BackuperDefinition backup = NewBackup(false, 5);
            // The same backup is first run to a local folder, which gives the tree the remote run
            // is compared with.
            BackuperRunResult local = Run(backup, new BackuperDestination { Id = "l", Name = "Local", Kind = BackuperDestinationKind.LocalFolder, Path = Path.Combine(_root, "local") });
            BackuperRunResult remote = Run(backup, Remote("test site"));

            Assert.True(remote.Succeeded, remote.Message);
            Assert.Equal(BackuperRunStatus.Completed, backup.Status);
            // The reported run path is the remote one: the remote folder, the backup's name, then
            // the run folder name.
            Assert.Equal("/backups/Docs backup/" + Path.GetFileName(remote.RunPath), remote.RunPath);
            string remoteRun = Path.Combine(_server, "backups", "Docs backup", Path.GetFileName(remote.RunPath));
            // Relative paths and contents must match exactly, the manifest aside.
            Assert.Equal(Tree(local.RunPath), Tree(remoteRun));
            Assert.Equal("beta", File.ReadAllText(Path.Combine(remoteRun, "Docs", "sub", "b.txt")));
        }

        [Fact]
        public void RetentionRemovesTheOldestRemoteRun()
        {
            // Compressed with a limit of 2, so after three runs only the second and third should
            // remain on the server.
            BackuperDefinition backup = NewBackup(true, 2);
            string[] runs = new string[3];
            for (int i = 0; i < runs.Length; i++)
            {
                // Run folders are named to the second.
                Thread.Sleep(i == 0 ? 0 : 1100);
                BackuperRunResult result = Run(backup, Remote("test site"));
                Assert.True(result.Succeeded, result.Message);
                runs[i] = Path.GetFileName(result.RunPath);
            }

            string[] left = Directory.GetDirectories(Path.Combine(_server, "backups", "Docs backup")).Select(Path.GetFileName).OrderBy(name => name).ToArray();
            Assert.Equal(new[] { runs[1], runs[2] }, left);
            // With compression on, the newest run folder holds a zip named after the folder.
            Assert.True(File.Exists(Path.Combine(_server, "backups", "Docs backup", runs[2], runs[2] + ".zip")));
        }

        [Fact]
        public void FailedUploadAndMissingClientEndWithError()
        {
            BackuperDefinition backup = NewBackup(false, 5);
            // A site missing from WinSCP.ini makes the stub fail; its error text ends up in the
            // result message and in LastError, and the status becomes Error.
            BackuperRunResult result = Run(backup, Remote("no such site"));
            Assert.False(result.Succeeded);
            Assert.Equal(BackuperRunStatus.Error, backup.Status);
            Assert.Contains("Host \"no such site\" does not exist.", result.Message);
            Assert.Equal(result.Message, backup.LastError);

            BackuperDestination missing = Remote("test site");
            // A client path to a missing file gives a fixed message.
            missing.ClientPath = Path.Combine(_root, "nowhere", "WinSCP.com");
            result = Run(backup, missing);
            Assert.Equal("WinSCP.com was not found. Install WinSCP or select WinSCP.com.", result.Message);
            // Neither failed run left anything in the server's backups folder.
            Assert.Empty(Directory.GetFileSystemEntries(Path.Combine(_server, "backups")));
        }

        private BackuperDefinition NewBackup(bool compress, int retention)
        {
            BackuperDefinition backup = new BackuperDefinition
            {
                Id = Guid.NewGuid().ToString("N"),
                Name = "Docs backup",
                RetentionCount = retention,
                CompressBackup = compress
            };
            backup.Normalize();
            backup.Sources.Add(new BackuperSource { Path = _source, Enabled = true });
            return backup;
        }

        private BackuperDestination Remote(string site)
        {
            return new BackuperDestination { Id = "r", Name = "Remote", Kind = BackuperDestinationKind.ScpWinScp, Endpoint = site, RemoteFolder = "/backups", ClientPath = _client };
        }

        private static BackuperRunResult Run(BackuperDefinition backup, BackuperDestination destination)
        {
            // GetAwaiter().GetResult() rethrows a fault as its own exception rather than wrapped
            // in an AggregateException.
            return BackuperService.RunBackupAsync(backup, destination, false, null, CancellationToken.None).GetAwaiter().GetResult();
        }

        /// <summary>
        /// Relative paths and contents of every file of a run, the manifest left out because it
        /// names the destination.
        /// </summary>
        private static string[] Tree(string run)
        {
            // Paths are cut after the run folder prefix so trees under different roots compare,
            // and ordinal sorting gives both sides the same order.
            return Directory.GetFiles(run, "*", SearchOption.AllDirectories)
                .Where(path => Path.GetFileName(path) != "manifest.json")
                .Select(path => path.Substring(run.Length) + "=" + File.ReadAllText(path))
                .OrderBy(item => item, StringComparer.Ordinal).ToArray();
        }
    }
}
