/*
 * Runs Teleporter transfers end to end between a receiver service and a sender service in one
 * process, and builds one multi-item summary without any transfer. Each transfer test subscribes
 * to IncomingTransferRequested before Start, so the receiver's decision is in place when the
 * sender's offer arrives. PeerOf reads the receiver's private certificate and port by reflection
 * to address it. Every test works in its own temporary folder from NewFolder.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace Toolbox.Tests
{
    /// <summary>
    /// Two TeleporterService instances in this process, inside the test run's own network
    /// namespace. Discovery skips loopback, so the sender's peer is built here from the
    /// receiver's port and certificate fingerprint, as its announcement would carry them.
    /// </summary>
    public class TeleporterTests
    {
        [Fact]
        public void AcceptedSendWritesFileIntoChosenFolder()
        {
            string root = NewFolder();
            string source = Path.Combine(root, "report.bin");
            // 300000 random bytes from a fixed seed give a non-trivial size with repeatable
            // content, so the byte-for-byte comparison is deterministic.
            byte[] content = new byte[300000];
            new Random(9).NextBytes(content);
            File.WriteAllBytes(source, content);
            string destination = Path.Combine(root, "inbox");
            string log = Path.Combine(root, "app.log");
            File.WriteAllText(log, "first line\n");

            using (TeleporterService receiver = new TeleporterService())
            using (TeleporterService sender = new TeleporterService())
            {
                TeleporterIncomingOffer offer = null;
                // The handler records the offer and accepts into inbox, a folder the test never
                // creates. For the log it first appends a line, after the offer was made and
                // before accepting.
                receiver.IncomingTransferRequested += request =>
                {
                    offer = request.Offer;
                    if (offer.Name == "app.log")
                    {
                        File.AppendAllText(log, "written later\n");
                    }

                    request.Accept(destination);
                };
                receiver.Start();
                sender.Start();

                // Wait returns false on timeout, so a hung transfer fails this assertion after 30
                // seconds instead of blocking the run.
                Assert.True(sender.SendAsync(source, PeerOf(receiver), CancellationToken.None).Wait(TimeSpan.FromSeconds(30)));
                Assert.Equal("report.bin", offer.Name);
                Assert.Equal(1, offer.FileCount);
                Assert.Equal(content, File.ReadAllBytes(Path.Combine(destination, "report.bin")));

                // A log still being written grows while the receiver decides: it arrives as offered.
                Assert.True(sender.SendAsync(log, PeerOf(receiver), CancellationToken.None).Wait(TimeSpan.FromSeconds(30)));
                // Only the original line arrives; the text appended inside the handler is not part
                // of what was sent.
                Assert.Equal("first line\n", File.ReadAllText(Path.Combine(destination, "app.log")));
            }
        }

        [Fact]
        public void RejectedOfferWritesNothingAndSenderHearsRefusal()
        {
            string root = NewFolder();
            string source = Path.Combine(root, "Photos");
            Directory.CreateDirectory(source);
            File.WriteAllText(Path.Combine(source, "a.txt"), "a");
            string destination = Path.Combine(root, "inbox");
            Directory.CreateDirectory(destination);

            using (TeleporterService receiver = new TeleporterService())
            using (TeleporterService sender = new TeleporterService())
            {
                // Every offer is refused, so SendAsync must fault. Wait wraps the failure in an
                // AggregateException whose inner message is the refusal text, and the pre-created
                // inbox must stay empty.
                receiver.IncomingTransferRequested += request => request.Reject();
                receiver.Start();
                sender.Start();

                Task send = sender.SendAsync(source, PeerOf(receiver), CancellationToken.None);
                AggregateException error = Assert.Throws<AggregateException>(() => send.Wait(TimeSpan.FromSeconds(30)));
                Assert.Equal("The recipient rejected this teleport.", error.InnerException.Message);
                Assert.Empty(Directory.GetFileSystemEntries(destination));
            }
        }

        [Fact]
        public void ManifestOfSeveralItemsPrefixesFoldersAndRenamesClashes()
        {
            string root = NewFolder();
            string photos = Path.Combine(root, "A", "Photos");
            Directory.CreateDirectory(Path.Combine(photos, "2020"));
            File.WriteAllText(Path.Combine(photos, "2020", "x.jpg"), "xx");
            Directory.CreateDirectory(Path.Combine(root, "B"));
            Directory.CreateDirectory(Path.Combine(root, "C"));
            File.WriteAllText(Path.Combine(root, "B", "notes.txt"), "one");
            File.WriteAllText(Path.Combine(root, "C", "notes.txt"), "four");

            using (TeleporterService service = new TeleporterService())
            {
                // The fourth path names the same Photos folder through a dot segment, yet Photos
                // is listed once, so both count as one item. The two notes.txt files clash at the
                // root, and the second becomes notes (1).txt. Folder contents keep the folder name
                // as a prefix, joined with forward slashes.
                TeleporterTransferSummary summary = service.GetSummaryAsync(
                    new[] { photos, Path.Combine(root, "B", "notes.txt"), Path.Combine(root, "C", "notes.txt"), Path.Combine(root, "A", ".", "Photos") },
                    CancellationToken.None).Result;

                Assert.Equal("Selected items", summary.Name);
                Assert.True(summary.IsDirectory);
                Assert.Equal(new[] { "Photos/2020/x.jpg", "notes.txt", "notes (1).txt" }, summary.Files.Select(file => file.RelativePath).ToArray());
                Assert.Equal(3, summary.FileCount);
                // 9 bytes: 2 from x.jpg, 3 from "one" and 4 from "four".
                Assert.Equal(9, summary.TotalBytes);
            }
        }

        /// <summary>
        /// Builds the peer that a discovery announcement would describe. It uses the loopback
        /// address, the receiver's private _transferPort, and the uppercase hex SHA-256 of its
        /// certificate's raw data with hyphens removed.
        /// </summary>
        private static TeleporterPeer PeerOf(TeleporterService receiver)
        {
            X509Certificate2 certificate = (X509Certificate2)Field(receiver, "_certificate");
            string fingerprint;
            using (SHA256 sha = SHA256.Create())
            {
                fingerprint = BitConverter.ToString(sha.ComputeHash(certificate.GetRawCertData())).Replace("-", string.Empty);
            }

            return new TeleporterPeer
            {
                Id = "receiver",
                ComputerName = "receiver-pc",
                Address = System.Net.IPAddress.Loopback,
                Port = (int)Field(receiver, "_transferPort"),
                CertificateFingerprint = fingerprint,
                LastSeenUtc = DateTime.UtcNow
            };
        }

        /// <summary>
        /// Reads a private instance field of TeleporterService by name. A misspelt name makes
        /// GetField return null, and the GetValue call then throws.
        /// </summary>
        private static object Field(TeleporterService service, string name)
        {
            return typeof(TeleporterService).GetField(name, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(service);
        }

        private static string NewFolder()
        {
            // A new GUID per call keeps each test's files apart from every other run.
            string path = Path.Combine(Path.GetTempPath(), "teleporter-test-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(path);
            return path;
        }
    }
}
