/*
 * Sends a short notice about a finished backup run over up to three channels: SMTP e-mail, a Slack
 * incoming webhook and a generic JSON webhook. Each channel is tried only when its setting is
 * filled in. NotifyAsync snapshots the run into a payload, starts SendAllAsync and records the
 * task in a shared list, so WaitForPendingSends can block until every send ends. The channels go
 * one after another, and each is wrapped so that a failure is swallowed and the next channel still
 * runs. This keeps the returned task from ever faulting.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Mail;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Text;
using System.Threading.Tasks;

namespace Toolbox
{
    /// <summary>
    /// Tells the user how a run ended, by e-mail, Slack and a generic webhook, each when it is set
    /// in Backuper Settings. RunBackupAsync does not wait for it, so it must never throw.
    /// </summary>
    internal static class BackuperNotificationService
    {
        /// <summary>
        /// Guarded by locking the list itself; completed tasks are pruned on every new
        /// notification, so the list holds only sends that may still be running.
        /// </summary>
        private static readonly List<Task> PendingSends = new List<Task>();
        /// <summary>
        /// One shared client serves both webhook kinds; the 30-second timeout bounds how long a
        /// slow endpoint can hold WaitForPendingSends.
        /// </summary>
        private static readonly HttpClient HttpClient = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };

        internal static Task NotifyAsync(BackuperDefinition backup, BackuperRunResult result)
        {
            try
            {
                if (backup == null || result == null || !Properties.Settings.Default.BackuperNotificationsEnabled)
                {
                    // An already completed task is returned, so callers may await the result
                    // whether or not anything is sent.
                    return Task.FromResult(0);
                }

                // Copied now: the caller changes the backup as soon as this returns.
                BackuperNotificationPayload payload = new BackuperNotificationPayload
                {
                    BackupName = backup.Name ?? string.Empty,
                    Status = result.Succeeded ? "Completed" : "Error",
                    Files = result.Files,
                    SizeBytes = result.SizeBytes,
                    Message = result.Message ?? string.Empty
                };
                Task sending = SendAllAsync(payload);
                lock (PendingSends)
                {
                    // Pruning here keeps the list from growing across many runs in a long-lived
                    // process.
                    PendingSends.RemoveAll(delegate(Task send) { return send.IsCompleted; });
                    PendingSends.Add(sending);
                }

                return sending;
            }
            catch (Exception)
            {
                // Any failure while building or starting the send is swallowed, keeping the rule
                // that callers who do not wait never see an exception.
                return Task.FromResult(0);
            }
        }

        /// <summary>
        /// --run-due-backups exits as soon as its runs end, which would cut off the sends that
        /// RunBackupAsync does not wait for. Sends never fault, and each channel times out.
        /// </summary>
        internal static void WaitForPendingSends()
        {
            Task[] pending;
            lock (PendingSends)
            {
                // The snapshot is taken under the lock and waited on outside it, so a notification
                // started in the meantime can still register without blocking.
                pending = PendingSends.ToArray();
            }

            // WaitAll on an empty array returns at once.
            Task.WaitAll(pending);
        }

        private static async Task SendAllAsync(BackuperNotificationPayload payload)
        {
            Properties.Settings settings = Properties.Settings.Default;
            // For example, a backup named Docs that succeeded with the message "12 files." gives:
            // Backup "Docs": Completed. 12 files.
            string text = "Backup \"" + payload.BackupName + "\": " + payload.Status + ". " + payload.Message;

            if (!string.IsNullOrWhiteSpace(settings.BackuperSmtpServer))
            {
                await SendSafelyAsync(delegate { return SendMailAsync(settings, "Toolbox Backuper: " + payload.BackupName + " " + payload.Status, text); }).ConfigureAwait(false);
            }

            // The webhook addresses are stored protected and are unprotected only for sending; a
            // blank result skips that channel.
            string slackWebhook = BackuperSecretStore.Unprotect(settings.BackuperSlackWebhook);
            if (!string.IsNullOrWhiteSpace(slackWebhook))
            {
                await SendSafelyAsync(delegate { return PostJsonAsync(slackWebhook, new BackuperSlackMessage { Text = text }); }).ConfigureAwait(false);
            }

            string webhook = BackuperSecretStore.Unprotect(settings.BackuperWebhookUrl);
            if (!string.IsNullOrWhiteSpace(webhook))
            {
                await SendSafelyAsync(delegate { return PostJsonAsync(webhook, payload); }).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// One channel failing does not keep the others from being tried.
        /// </summary>
        private static async Task SendSafelyAsync(Func<Task> send)
        {
            try
            {
                await send().ConfigureAwait(false);
            }
            catch (Exception)
            {
            }
        }

        private static async Task SendMailAsync(Properties.Settings settings, string subject, string body)
        {
            // The port is clamped into the valid TCP range, so 0 becomes 1 and 70000 becomes
            // 65535.
            using (SmtpClient client = new SmtpClient(settings.BackuperSmtpServer.Trim(), Math.Max(1, Math.Min(65535, settings.BackuperSmtpPort))))
            using (MailMessage message = new MailMessage(settings.BackuperSmtpFrom, settings.BackuperSmtpTo, subject, body))
            {
                if (!string.IsNullOrWhiteSpace(settings.BackuperSmtpUser))
                {
                    // Credentials are set only when a user name is configured; otherwise the
                    // client sends without them.
                    client.Credentials = new NetworkCredential(settings.BackuperSmtpUser, BackuperSecretStore.Unprotect(settings.BackuperSmtpPassword));
                }

                await client.SendMailAsync(message).ConfigureAwait(false);
            }
        }

        private static async Task PostJsonAsync<T>(string url, T body)
        {
            // Serializes whichever payload type is passed in, using its DataMember names as the
            // JSON keys.
            DataContractJsonSerializer serializer = new DataContractJsonSerializer(typeof(T));
            using (MemoryStream stream = new MemoryStream())
            {
                serializer.WriteObject(stream, body);
                using (StringContent content = new StringContent(Encoding.UTF8.GetString(stream.ToArray()), Encoding.UTF8, "application/json"))
                using (HttpResponseMessage response = await HttpClient.PostAsync(url, content).ConfigureAwait(false))
                {
                    // A non-success HTTP status throws here, and SendSafelyAsync then swallows it.
                    response.EnsureSuccessStatusCode();
                }
            }
        }

        [DataContract]
        private sealed class BackuperNotificationPayload
        {
            /// <summary>
            /// Order fixes the JSON field order as backupName, status, files, sizeBytes, message.
            /// </summary>
            [DataMember(Name = "backupName", Order = 0)]
            internal string BackupName { get; set; }
            [DataMember(Name = "status", Order = 1)]
            internal string Status { get; set; }
            [DataMember(Name = "files", Order = 2)]
            internal int Files { get; set; }
            [DataMember(Name = "sizeBytes", Order = 3)]
            internal long SizeBytes { get; set; }
            [DataMember(Name = "message", Order = 4)]
            internal string Message { get; set; }
        }

        [DataContract]
        private sealed class BackuperSlackMessage
        {
            /// <summary>
            /// Slack's incoming webhooks read the message from a "text" field.
            /// </summary>
            [DataMember(Name = "text")]
            internal string Text { get; set; }
        }
    }
}
