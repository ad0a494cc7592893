/*
 * Tests the backup scheduler and the features that hang off it. These are the due-backup pass, the
 * next-run calculation for weekday schedules, the definition form keeping an untouched schedule,
 * the --run-due-backups command line, task registration through a schtasks stub, and webhook
 * notifications. The tests share Settings.Default and the stored backup and destination lists.
 * Each test builds what it needs with Backup and SaveBackups and calls SaveBackups with no backups
 * when done, leaving an empty list. Every Backup points at the single schedule-tests destination
 * that SaveBackups saves, and Listen makes a loopback HttpListener the only notification channel.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading.Tasks;
using Toolbox;
using Toolbox.Properties;
using Xunit;

namespace Toolbox.Tests
{
    public class BackuperScheduleTests
    {
        [Fact]
        public async Task SchedulerPassRunsANeverRunBackupOnceItsSlotHasCome()
        {
            // Done before reading the time, so the slot minutes below and the scheduler pass fall
            // in the same minute.
            WaitOutMinuteEnd();
            DateTime now = DateTime.Now;
            // Due and Hourly have their slot in the current minute and Ahead two minutes later;
            // none of the three has run yet.
            SaveBackups(Backup("Due", BackuperScheduleKind.Daily, now), Backup("Ahead", BackuperScheduleKind.Daily, now.AddMinutes(2)), Backup("Hourly", BackuperScheduleKind.Hourly, now));

            Assert.True(await BackuperService.RunDueBackupsOnceAsync());

            // The assertions rely on LoadBackups keeping the saved order, so indexes 0, 1 and 2
            // are Due, Ahead and Hourly.
            List<BackuperDefinition> backups = BackuperService.LoadBackups();
            Assert.Equal(BackuperRunStatus.Completed, backups[0].History.Single().Status);
            // Ahead is untouched: it has no history entry and no LastRunAt.
            Assert.Empty(backups[1].History);
            Assert.Null(backups[1].LastRunAt);
            Assert.Equal(BackuperRunStatus.Completed, backups[2].History.Single().Status);
            // Leaves an empty backup list for later tests.
            SaveBackups();
        }

        [Fact]
        public void WeekdaysFirstRunNeverFallsOnAWeekend()
        {
            BackuperDefinition backup = Backup("Weekdays", BackuperScheduleKind.Weekdays, new DateTime(2026, 1, 1, 10, 0, 0));
            // Steps six hours at a time across about one week, so the current time falls at
            // different hours of every weekday and of both weekend days.
            for (DateTime now = new DateTime(2026, 1, 2, 9, 0, 0); now < new DateTime(2026, 1, 9); now = now.AddHours(6))
            {
                DateTime next = BackuperService.GetNextRun(backup, now).Value;
                Assert.True(next >= now && next.DayOfWeek != DayOfWeek.Saturday && next.DayOfWeek != DayOfWeek.Sunday, now + " gave " + next);
                // 3.1 days covers the longest gap. With a 10:00 slot and Friday 15:00 as the
                // current time, the next run is Monday 10:00, 2 days 19 hours later.
                Assert.True(next - now < TimeSpan.FromDays(3.1), now + " gave " + next);
            }
        }

        [Fact]
        public void DefinitionFormSavedUnchangedKeepsTheStoredSchedule()
        {
            // Starts from an empty backup list with the schedule-tests destination saved.
            SaveBackups();
            BackuperDefinition weekly = Backup("Weekly", BackuperScheduleKind.Weekly, new DateTime(2026, 1, 7, 15, 18, 0));
            // ScheduleDay is set only on the weekly backup. EveryHours = 12 is set on both kinds,
            // so values a kind does not use must also come back unchanged.
            weekly.ScheduleDay = 3;
            BackuperDefinition everyHours = Backup("Every", BackuperScheduleKind.EveryNHours, new DateTime(2026, 1, 7, 1, 1, 0));
            foreach (BackuperDefinition stored in new[] { weekly, everyHours })
            {
                stored.EveryHours = 12;
                using (BackuperDefinitionForm form = new BackuperDefinitionForm(stored))
                {
                    // Calls the private Save_Click handler by name through reflection, as if Save
                    // were pressed with nothing edited. If the handler is renamed, GetMethod
                    // returns null and the test throws.
                    typeof(BackuperDefinitionForm).GetMethod("Save_Click", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(form, new object[] { null, EventArgs.Empty });

                    Assert.Equal(stored.ScheduleKind, form.Definition.ScheduleKind);
                    Assert.Equal(stored.ScheduleDay, form.Definition.ScheduleDay);
                    Assert.Equal(stored.ScheduleTimeMinutes, form.Definition.ScheduleTimeMinutes);
                    Assert.Equal(stored.EveryHours, form.Definition.EveryHours);
                }
            }
        }

        [Fact]
        public void RunDueBackupsSwitchExitsZeroAfterRunningADueBackupAndItsNotification()
        {
            string url;
            HttpListener listener = Listen(out url);
            // Hourly with its slot in the current minute, so the command-line run finds it due.
            SaveBackups(Backup("Hourly", BackuperScheduleKind.Hourly, DateTime.Now));
            // Set after SaveBackups, because SaveBackups turns notifications off.
            Settings.Default.BackuperNotificationsEnabled = true;
            bool answered = false;
            // The handler waits half a second before answering. answered is therefore true when
            // Main returns only if the run waited for the webhook to finish.
            listener.GetContextAsync().ContinueWith(delegate(Task<HttpListenerContext> request)
            {
                System.Threading.Thread.Sleep(500);
                answered = true;
                request.Result.Response.Close();
            });
            try
            {
                // Main runs in-process with the switch and must return exit code 0.
                Assert.Equal(0, Program.Main(new[] { "--run-due-backups" }));

                Assert.True(answered, "the process would exit before the webhook was sent");
                Assert.Equal(BackuperRunStatus.Completed, BackuperService.LoadBackups()[0].History.Single().Status);
            }
            finally
            {
                // The listener is closed and the backup list emptied even when an assertion fails.
                listener.Close();
                SaveBackups();
            }
        }

        [Fact]
        public void TaskSchedulerApplyRegistersAndRemovesTheTaskAndReportsAFailure()
        {
            string path = Environment.GetEnvironmentVariable("PATH");
            // The schtasks stub records its tasks in the file named by SCHTASKS_FILE.
            string store = Path.Combine(NewFolder(), "tasks.json");
            Environment.SetEnvironmentVariable("SCHTASKS_FILE", store);
            // The stub folder goes first on PATH, so its schtasks is what the service starts.
            Environment.SetEnvironmentVariable("PATH", FindStubs("schtasks") + ":" + path);
            try
            {
                string error;
                Assert.True(BackuperTaskSchedulerService.Apply(true, out error), error);
                // The file holds a backslash-escaped quote after Toolbox.exe, so the stored
                // command quotes the executable path before the switch.
                Assert.Contains("Toolbox.exe\\\" --run-due-backups", File.ReadAllText(store));
                Assert.Contains("Toolbox Backuper", File.ReadAllText(store));

                Assert.True(BackuperTaskSchedulerService.Apply(false, out error), error);
                Assert.DoesNotContain("Toolbox Backuper", File.ReadAllText(store));
                // Removing a task that is no longer registered still succeeds.
                Assert.True(BackuperTaskSchedulerService.Apply(false, out error), error);

                // Without the stub folder on PATH, schtasks cannot be found, and Apply reports
                // that through error instead of throwing.
                Environment.SetEnvironmentVariable("PATH", path);
                Assert.False(BackuperTaskSchedulerService.Apply(true, out error));
                Assert.Contains("schtasks.exe could not be started", error);
            }
            finally
            {
                // Both variables are restored even on failure, so later tests do not run with the
                // stub on PATH.
                Environment.SetEnvironmentVariable("PATH", path);
                Environment.SetEnvironmentVariable("SCHTASKS_FILE", null);
            }
        }

        [Fact]
        public async Task NotifyAsyncPostsTheWebhookPayloadOnlyWhenNotificationsAreOn()
        {
            string url;
            HttpListener listener = Listen(out url);
            BackuperDefinition backup = new BackuperDefinition { Name = "Docs" };
            BackuperRunResult result = new BackuperRunResult { Succeeded = true, Files = 3, SizeBytes = 1234, Message = "Backup completed." };
            try
            {
                // The receive is started before any notification is sent, so one pending request
                // serves both halves of the test.
                Task<HttpListenerContext> request = listener.GetContextAsync();
                Settings.Default.BackuperNotificationsEnabled = false;
                await BackuperNotificationService.NotifyAsync(backup, result);
                // With notifications off, NotifyAsync finishes without posting; WhenAny returning
                // the one-second delay shows no request arrived.
                Assert.NotSame(request, await Task.WhenAny(request, Task.Delay(1000)));

                Settings.Default.BackuperNotificationsEnabled = true;
                // Not awaited yet: the post cannot complete until the listener below reads it and
                // closes the response.
                Task sent = BackuperNotificationService.NotifyAsync(backup, result);
                HttpListenerContext context = await request;
                string body = new StreamReader(context.Request.InputStream).ReadToEnd();
                context.Response.Close();
                await sent;
                Assert.Equal("POST", context.Request.HttpMethod);
                // The body is compared as exact text, so key order and spacing matter; status is
                // Completed for Succeeded = true.
                Assert.Equal("{\"backupName\":\"Docs\",\"status\":\"Completed\",\"files\":3,\"sizeBytes\":1234,\"message\":\"Backup completed.\"}", body);
            }
            finally
            {
                listener.Close();
                Settings.Default.BackuperNotificationsEnabled = false;
            }
        }

        /// <summary>
        /// A webhook receiver on a free port of 127.0.0.1, set as the only notification channel.
        /// </summary>
        private static HttpListener Listen(out string url)
        {
            // Port 0 makes the system pick a free loopback port; the probe is then stopped so
            // HttpListener can bind that port.
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            // The prefix ends with a slash, which HttpListener requires.
            url = "http://127.0.0.1:" + ((IPEndPoint)probe.LocalEndpoint).Port + "/hook/";
            probe.Stop();
            HttpListener listener = new HttpListener();
            listener.Prefixes.Add(url);
            listener.Start();
            // SMTP and Slack are emptied so the webhook is the only channel used.
            Settings.Default.BackuperSmtpServer = string.Empty;
            Settings.Default.BackuperSlackWebhook = string.Empty;
            // The webhook URL is stored in protected form through BackuperSecretStore.
            Settings.Default.BackuperWebhookUrl = BackuperSecretStore.Protect(url);
            return listener;
        }

        /// <summary>
        /// A slot is a whole minute, so a pass that starts in the next minute than its backup was
        /// set up in could see another slot; waiting out the last seconds keeps both in one.
        /// </summary>
        private static void WaitOutMinuteEnd()
        {
            // For example, at 58.2 seconds it sleeps in half-second steps until the clock is into
            // the next minute, leaving almost a full minute before the next change.
            while (DateTime.Now.Second >= 57)
            {
                System.Threading.Thread.Sleep(500);
            }
        }

        private static BackuperDefinition Backup(string name, BackuperScheduleKind kind, DateTime slot)
        {
            // Each backup gets its own temp source holding note.txt with its name, so every run
            // has a file to copy.
            string source = NewFolder();
            File.WriteAllText(Path.Combine(source, "note.txt"), name);
            // ScheduleTimeMinutes counts minutes after midnight, so a 14:30 slot gives 14 * 60 +
            // 30 = 870.
            return new BackuperDefinition
            {
                Id = Guid.NewGuid().ToString("N"),
                Name = name,
                Sources = new List<BackuperSource> { new BackuperSource { Path = source, Enabled = true } },
                DestinationId = "schedule-tests",
                ScheduleKind = kind,
                ScheduleTimeMinutes = slot.Hour * 60 + slot.Minute,
                RetentionCount = 5,
                Enabled = true
            };
        }

        private static void SaveBackups(params BackuperDefinition[] backups)
        {
            // Turning notifications off here means callers that want them must enable them after
            // this call.
            Settings.Default.BackuperNotificationsEnabled = false;
            // A fresh temp folder on each call; its Id is the DestinationId every Backup uses.
            BackuperService.SaveDestinations(new List<BackuperDestination> { new BackuperDestination { Id = "schedule-tests", Name = "Local", Kind = BackuperDestinationKind.LocalFolder, Path = NewFolder() } });
            // With no arguments this saves an empty list, which is how the tests clean up.
            BackuperService.SaveBackups(backups);
        }

        private static string NewFolder()
        {
            // A GUID-named folder under the temp path; its full path is returned.
            return Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "schedule-tests-" + Guid.NewGuid().ToString("N"))).FullName;
        }

        private static string FindStubs(string name)
        {
            DirectoryInfo folder = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
            // Walks up from the test output folder until stubs/<name> exists, and returns that
            // folder for use on PATH.
            while (!Directory.Exists(Path.Combine(folder.FullName, "stubs", name)))
            {
                folder = folder.Parent;
            }

            return Path.Combine(folder.FullName, "stubs", name);
        }
    }
}
