/*
 * Runs a LAN file transfer service: one loop broadcasts this instance's presence over UDP every
 * two seconds, another records other instances' broadcasts as peers, and a TCP listener accepts
 * TLS connections that carry incoming transfers. Start creates a self-signed certificate, binds
 * both sockets and launches the accept, discovery-receive and announce loops, which share one
 * cancellation token that Stop cancels. A sender builds a manifest of files, connects to the port
 * a peer advertised, and checks the server certificate against the fingerprint in that peer's
 * broadcast. It then sends an offer, waits for acceptance, and streams a manifest header plus each
 * file's bytes. The receiver asks the application through an event, writes the files under the
 * chosen folder and deletes them again if anything fails, while all events are posted to the
 * SynchronizationContext captured at construction.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Toolbox
{
    /// <summary>
    /// Start and Stop set and clear the sockets, certificate, port and token together under _sync.
    /// Dispose only calls Stop, so every field is reset and a later Start builds everything afresh.
    /// </summary>
    internal sealed class TeleporterService : IDisposable
    {
        /// <summary>
        /// First field of every announcement. ProcessAnnouncement drops any datagram whose first
        /// field differs, so instances using another marker never see each other.
        /// </summary>
        private const string DiscoveryPrefix = "TOOLBOX_TELEPORTER_2";
        /// <summary>
        /// The same fixed UDP port is used to bind the discovery socket and as the destination of
        /// every broadcast. The TCP transfer port is chosen by the OS and carried inside the
        /// announcement instead.
        /// </summary>
        private const int DiscoveryPort = 42852;
        /// <summary>
        /// Single-byte tags on the TLS stream. Offer opens a connection, and Accepted is the
        /// receiver's reply both to the offer and to the final Complete. A receiver that declines
        /// writes 0, which the sender treats like any other non-Accepted byte.
        /// </summary>
        private const byte OfferMessage = 1;
        private const byte AcceptedMessage = 2;
        /// <summary>
        /// Opens the header that repeats the offer's fields after acceptance.
        /// </summary>
        private const byte ManifestMessage = 3;
        /// <summary>
        /// Sent by the sender after the last file's bytes to mark that no further file entries
        /// follow.
        /// </summary>
        private const byte CompleteMessage = 4;
        /// <summary>
        /// Chunk size for streaming file data and for the FileStream buffers. One array of this
        /// size is allocated for each send and for each received payload.
        /// </summary>
        private const int BufferSize = 1024 * 1024;

        /// <summary>
        /// Captured on the constructing thread. When it is null, Post runs event handlers inline on
        /// whichever background thread raised them.
        /// </summary>
        private readonly SynchronizationContext _context;
        private readonly object _sync = new object();
        /// <summary>
        /// Keyed by the announcing instance's id, not by computer name, so each instance that
        /// broadcasts gets its own entry.
        /// </summary>
        private readonly Dictionary<string, TeleporterPeer> _peers = new Dictionary<string, TeleporterPeer>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Random id for this process, sent in every announcement. ProcessAnnouncement compares it
        /// so this instance ignores its own broadcasts when they come back to it.
        /// </summary>
        private readonly string _instanceId = Guid.NewGuid().ToString("N");
        private readonly string _computerName = Environment.MachineName;

        private CancellationTokenSource _lifetimeCancellation;
        private TcpListener _listener;
        private UdpClient _discoveryClient;
        private X509Certificate2 _certificate;
        /// <summary>
        /// Port the OS assigned to _listener. Start fills it in, Stop resets it to 0, and
        /// announcements advertise it.
        /// </summary>
        private int _transferPort;
        private bool _isRunning;

        /// <summary>
        /// Raised through Post whenever the peer table may have changed, including on every
        /// accepted announcement.
        /// </summary>
        internal event EventHandler PeerListChanged;
        /// <summary>
        /// Each handler receives a request that must be settled. With no handler attached the
        /// request is rejected at once, and a request still unsettled after five minutes is
        /// rejected.
        /// </summary>
        internal event Action<TeleporterIncomingRequest> IncomingTransferRequested;
        /// <summary>
        /// Receives both throttled in-flight reports and the single final report for each send or
        /// receive, told apart by TransferId.
        /// </summary>
        internal event Action<TeleporterTransferProgress> ProgressChanged;

        internal TeleporterService()
        {
            _context = SynchronizationContext.Current;
        }

        internal bool IsRunning
        {
            get
            {
                lock (_sync)
                {
                    return _isRunning;
                }
            }
        }

        internal string ComputerName
        {
            get { return _computerName; }
        }

        /// <summary>
        /// Does nothing if the service is already running. Everything up to launching the loops
        /// happens under _sync, so a concurrent Stop sees either nothing started or a full set of
        /// resources.
        /// </summary>
        internal void Start()
        {
            lock (_sync)
            {
                if (_isRunning)
                {
                    return;
                }

                try
                {
                    _certificate = CreateServerCertificate();
                }
                catch (Exception exception) when (exception is PlatformNotSupportedException || exception is TypeLoadException)
                {
                    // Mono 6.8 has no CertificateRequest (its type fails to load as
                    // CreateServerCertificate is compiled), so the same certificate is built with
                    // BouncyCastle instead.
                    _certificate = TeleporterCertificateBuilder.CreateSelfSigned(DateTime.UtcNow.AddMinutes(-5), DateTime.UtcNow.AddDays(2));
                }

                // Port 0 lets the OS pick a free TCP port. The next lines read it back so
                // announcements can advertise it.
                _listener = new TcpListener(IPAddress.Any, 0);
                _listener.Start();
                _transferPort = ((IPEndPoint)_listener.LocalEndpoint).Port;
                _discoveryClient = new UdpClient(AddressFamily.InterNetwork);
                // Address reuse is enabled before Bind so the fixed discovery port can be shared
                // with other sockets bound to it, such as another instance on the same machine.
                _discoveryClient.Client.ExclusiveAddressUse = false;
                _discoveryClient.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
                _discoveryClient.Client.Bind(new IPEndPoint(IPAddress.Any, DiscoveryPort));
                // Required for SendAnnouncementAsync to send to broadcast addresses.
                _discoveryClient.EnableBroadcast = true;
                _lifetimeCancellation = new CancellationTokenSource();
                _isRunning = true;

                var cancellationToken = _lifetimeCancellation.Token;
                // The three loops start without being awaited. Each one ends when the token is
                // canceled or when Stop closes the socket it waits on.
                AcceptLoopAsync(cancellationToken);
                DiscoveryReceiveLoopAsync(cancellationToken);
                DiscoveryAnnounceLoopAsync(cancellationToken);
            }

            // Raised after the lock is released, so handlers do not run while _sync is held.
            RaisePeerListChanged();
        }

        /// <summary>
        /// Fields are detached under the lock and released afterwards, so cancellation and socket
        /// shutdown happen without holding _sync. Calling Stop when the service is not running does
        /// nothing.
        /// </summary>
        internal void Stop()
        {
            CancellationTokenSource cancellation;
            TcpListener listener;
            UdpClient discoveryClient;
            X509Certificate2 certificate;

            lock (_sync)
            {
                if (!_isRunning)
                {
                    return;
                }

                _isRunning = false;
                cancellation = _lifetimeCancellation;
                listener = _listener;
                discoveryClient = _discoveryClient;
                certificate = _certificate;

                _lifetimeCancellation = null;
                _listener = null;
                _discoveryClient = null;
                _certificate = null;
                _transferPort = 0;
                _peers.Clear();
            }

            if (cancellation != null)
            {
                // Canceling first lets the loops see the token. Closing the listener and the UDP
                // client afterwards breaks their pending accept and receive calls so the loops can
                // exit.
                cancellation.Cancel();
                cancellation.Dispose();
            }

            if (listener != null)
            {
                listener.Stop();
            }

            if (discoveryClient != null)
            {
                discoveryClient.Close();
            }

            if (certificate != null)
            {
                // New incoming handshakes read a null _certificate from here on, and
                // HandleIncomingClientAsync drops them before authenticating.
                certificate.Dispose();
            }

            RaisePeerListChanged();
        }

        /// <summary>
        /// Stale entries are pruned first, then copies are returned, so callers can keep or change
        /// the list without touching the shared table. Entries carrying this machine's name are
        /// filtered out, sorted by computer name ignoring case.
        /// </summary>
        internal IList<TeleporterPeer> GetPeers()
        {
            lock (_sync)
            {
                RemoveStalePeersLocked();

                return _peers.Values
                    .Where(peer => !string.Equals(peer.ComputerName, _computerName, StringComparison.OrdinalIgnoreCase))
                    .OrderBy(peer => peer.ComputerName, StringComparer.OrdinalIgnoreCase)
                    .Select(ClonePeer)
                    .ToList();
            }
        }

        internal Task<TeleporterTransferSummary> GetSummaryAsync(string path, CancellationToken cancellationToken)
        {
            return GetSummaryAsync(new[] { path }, cancellationToken);
        }

        /// <summary>
        /// Builds the same manifest that SendAsync would, on a thread-pool thread, so counts and
        /// sizes can be shown before sending. Nothing goes over the network.
        /// </summary>
        internal Task<TeleporterTransferSummary> GetSummaryAsync(IList<string> paths, CancellationToken cancellationToken)
        {
            return Task.Run(() => BuildManifest(paths, cancellationToken), cancellationToken);
        }

        internal Task SendAsync(string path, TeleporterPeer peer, CancellationToken cancellationToken)
        {
            return SendAsync(new[] { path }, peer, cancellationToken);
        }

        /// <summary>
        /// Each send gets a fresh transfer id, which ties its progress reports together.
        /// </summary>
        internal Task SendAsync(IList<string> paths, TeleporterPeer peer, CancellationToken cancellationToken)
        {
            return SendAsync(paths, peer, cancellationToken, Guid.NewGuid().ToString("N"));
        }

        /// <summary>
        /// Sender side of the protocol. The write order below must match HandleIncomingClientAsync
        /// and ReceivePayloadAsync field for field. Failures inside the try are reported once as a
        /// completed progress record and logged, then rethrown to the caller.
        /// </summary>
        internal async Task SendAsync(IList<string> paths, TeleporterPeer peer, CancellationToken cancellationToken, string transferId)
        {
            if (peer == null)
            {
                throw new InvalidOperationException("No Teleporter destination was selected.");
            }

            // Compared by computer name, so another instance on this same machine is refused as
            // well.
            if (string.Equals(peer.ComputerName, _computerName, StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidOperationException("You cannot teleport a file to this computer. Select another computer.");
            }

            var completed = false;
            // Clock shared by the start, end and failure reports. All of them are forced, so it
            // never throttles anything here and only satisfies the ref parameter.
            var sendProgressClock = DateTime.MinValue;
            TeleporterTransferSummary summary = null;
            try
            {
                // Building the manifest walks the file system, so it runs on the thread pool. Each
                // file's length is captured now and later fixes exactly how many bytes are sent
                // for it.
                summary = await Task.Run(() => BuildManifest(paths, cancellationToken), cancellationToken);
                TeleporterActivityLog.Record("Send", peer.ComputerName, peer.Address == null ? string.Empty : peer.Address.ToString(), summary.Name, summary.FileCount, summary.TotalBytes, "Started", "Transfer offer prepared.");
                ReportProgress(new TeleporterTransferProgress
                {
                    TransferId = transferId,
                    IsSending = true,
                    ComputerName = peer.ComputerName,
                    ItemName = summary.Name,
                    Message = "Preparing " + summary.Name + "..."
                }, true, ref sendProgressClock);

                using (var client = new TcpClient())
                {
                    // Fails with TimeoutException after ten seconds, or with
                    // OperationCanceledException if the token fired first.
                    await ConnectWithTimeoutAsync(client, peer.Address, peer.Port, cancellationToken);

                    // The validation callback ignores the chain and policy errors. It accepts only
                    // a certificate whose SHA-256 fingerprint equals the one this peer broadcast,
                    // which pins the peer's self-signed certificate.
                    using (var networkStream = client.GetStream())
                    using (var ssl = new SslStream(networkStream, false, (sender, certificate, chain, errors) => ValidatePeerCertificate(peer, certificate)))
                    {
                        // SslProtocols.None lets the operating system choose the TLS version.
                        // Revocation checking is off, which matters little because the callback
                        // decides acceptance by fingerprint alone.
                        await ssl.AuthenticateAsClientAsync("Toolbox Teleporter", null, SslProtocols.None, false);
                        // Stops before any data is written if the negotiated session lacks either
                        // encryption or integrity.
                        if (!ssl.IsEncrypted || !ssl.IsSigned)
                        {
                            throw new InvalidOperationException("The Teleporter connection was not encrypted.");
                        }

                        // Offer layout: tag, sender name, item name, directory flag byte, total
                        // bytes (Int64), file count (Int32). Strings are an Int32 UTF-8 byte count
                        // followed by the bytes, and integers use BitConverter's byte order on
                        // both ends.
                        await WriteByteAsync(ssl, OfferMessage, cancellationToken);
                        await WriteStringAsync(ssl, _computerName, cancellationToken);
                        await WriteStringAsync(ssl, summary.Name, cancellationToken);
                        await WriteByteAsync(ssl, summary.IsDirectory ? (byte)1 : (byte)0, cancellationToken);
                        await WriteInt64Async(ssl, summary.TotalBytes, cancellationToken);
                        await WriteInt32Async(ssl, summary.Files.Count, cancellationToken);
                        // Flushed so the offer reaches the receiver before this side blocks for a
                        // decision that can take up to five minutes.
                        await ssl.FlushAsync(cancellationToken);

                        // Any byte other than Accepted counts as a rejection. A connection closed
                        // by the other side surfaces from ReadExactAsync as EndOfStreamException
                        // instead.
                        var response = await ReadByteAsync(ssl, cancellationToken);
                        if (response != AcceptedMessage)
                        {
                            throw new InvalidOperationException("The recipient rejected this teleport.");
                        }

                        // The manifest header repeats the offer but puts file count before total
                        // bytes. The receiver compares every field with the offer and aborts on
                        // any mismatch.
                        await WriteByteAsync(ssl, ManifestMessage, cancellationToken);
                        await WriteStringAsync(ssl, summary.Name, cancellationToken);
                        await WriteByteAsync(ssl, summary.IsDirectory ? (byte)1 : (byte)0, cancellationToken);
                        await WriteInt32Async(ssl, summary.Files.Count, cancellationToken);
                        await WriteInt64Async(ssl, summary.TotalBytes, cancellationToken);

                        long sentBytes = 0;
                        var lastProgress = DateTime.MinValue;
                        ReportProgress(new TeleporterTransferProgress
                        {
                            TransferId = transferId,
                            IsSending = true,
                            ComputerName = peer.ComputerName,
                            ItemName = summary.Name,
                            Message = "Sending " + summary.Name,
                            BytesCompleted = 0,
                            TotalBytes = summary.TotalBytes
                        }, true, ref lastProgress);

                        var buffer = new byte[BufferSize];
                        // Each file entry is its relative path, declared length, last-write ticks
                        // in UTC, then exactly that many raw bytes with no terminator. The
                        // receiver relies on the length to find where the next entry begins.
                        foreach (var file in summary.Files)
                        {
                            cancellationToken.ThrowIfCancellationRequested();

                            await WriteStringAsync(ssl, file.RelativePath, cancellationToken);
                            await WriteInt64Async(ssl, file.Length, cancellationToken);
                            await WriteInt64Async(ssl, file.LastWriteTimeUtc.Ticks, cancellationToken);

                            using (var input = new FileStream(file.FullPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete, BufferSize, true))
                            {
                                // A file that grew since the manifest was built (a log still being
                                // written) is sent up to its declared length; one that shrank
                                // fails the transfer, as the receiver waits for the missing bytes.
                                var remaining = file.Length;
                                int read;
                                // Each read is capped at the bytes still owed: a file of 2.5 MiB
                                // goes out as 1 MiB, 1 MiB and 0.5 MiB. A read that returns 0 ends
                                // the loop early.
                                while (remaining > 0 && (read = await input.ReadAsync(buffer, 0, (int)Math.Min(buffer.Length, remaining), cancellationToken)) > 0)
                                {
                                    await ssl.WriteAsync(buffer, 0, read, cancellationToken);
                                    remaining -= read;
                                    sentBytes += read;
                                    // Not forced, so lastProgress throttles these reports to at
                                    // most one per 250 ms.
                                    ReportProgress(new TeleporterTransferProgress
                                    {
                                        TransferId = transferId,
                                        IsSending = true,
                                        ComputerName = peer.ComputerName,
                                        ItemName = summary.Name,
                                        Message = "Sending " + summary.Name,
                                        BytesCompleted = sentBytes,
                                        TotalBytes = summary.TotalBytes
                                    }, false, ref lastProgress);
                                }

                                if (remaining > 0)
                                {
                                    throw new IOException(file.RelativePath + " became shorter while it was being sent.");
                                }
                            }
                        }

                        // Complete tells the receiver that no more entries follow. Its Accepted
                        // reply means the receiver wrote every file, so success is reported only
                        // once that reply arrives.
                        await WriteByteAsync(ssl, CompleteMessage, cancellationToken);
                        await ssl.FlushAsync(cancellationToken);
                        var completion = await ReadByteAsync(ssl, cancellationToken);
                        if (completion != AcceptedMessage)
                        {
                            throw new InvalidOperationException("The recipient did not complete the teleport.");
                        }
                    }
                }

                // Set before the success report and log, so an exception thrown by them does not
                // also post a failure record for a transfer that finished.
                completed = true;
                ReportProgress(new TeleporterTransferProgress
                {
                    TransferId = transferId,
                    IsSending = true,
                    IsCompleted = true,
                    Succeeded = true,
                    ComputerName = peer.ComputerName,
                    ItemName = summary.Name,
                    Message = "Sent " + summary.Name + " to " + peer.ComputerName + ".",
                    BytesCompleted = summary.TotalBytes,
                    TotalBytes = summary.TotalBytes
                }, true, ref sendProgressClock);
                TeleporterActivityLog.Record("Send", peer.ComputerName, peer.Address == null ? string.Empty : peer.Address.ToString(), summary.Name, summary.FileCount, summary.TotalBytes, "Completed", "Transfer completed successfully.");
            }
            catch (OperationCanceledException)
            {
                // Reached for token cancellation at any stage, including during the manifest build
                // or the connect, when summary may still be null. The exception is rethrown after
                // reporting.
                ReportProgress(new TeleporterTransferProgress
                {
                    TransferId = transferId,
                    IsSending = true,
                    IsCompleted = true,
                    Succeeded = false,
                    ComputerName = peer == null ? string.Empty : peer.ComputerName,
                    ItemName = summary == null ? "Selected items" : summary.Name,
                    Message = "Teleport canceled.",
                    BytesCompleted = summary == null ? 0 : summary.TotalBytes,
                    TotalBytes = summary == null ? 0 : summary.TotalBytes
                }, true, ref sendProgressClock);
                TeleporterActivityLog.Record("Send", peer.ComputerName, peer.Address == null ? string.Empty : peer.Address.ToString(), summary == null ? "Selected items" : summary.Name, summary == null ? 0 : summary.FileCount, summary == null ? 0 : summary.TotalBytes, "Canceled", "Transfer was canceled.");
                throw;
            }
            catch (Exception ex)
            {
                // Skipped once the transfer has completed, so only the log records an error raised
                // after success was reported.
                if (!completed)
                {
                    ReportProgress(new TeleporterTransferProgress
                    {
                        TransferId = transferId,
                        IsSending = true,
                        IsCompleted = true,
                        Succeeded = false,
                        ComputerName = peer == null ? string.Empty : peer.ComputerName,
                        ItemName = summary == null ? "Selected items" : summary.Name,
                        Message = "Teleport failed: " + ex.Message
                    }, true, ref sendProgressClock);
                }
                TeleporterActivityLog.Record("Send", peer.ComputerName, peer.Address == null ? string.Empty : peer.Address.ToString(), summary == null ? "Selected items" : summary.Name, summary == null ? 0 : summary.FileCount, summary == null ? 0 : summary.TotalBytes, "Failed", ex.Message);
                throw;
            }
        }

        /// <summary>
        /// Any failure to accept ends the loop, and Stop closing the listener is how that normally
        /// happens. Each client is handled without being awaited, so several incoming transfers can
        /// run at once.
        /// </summary>
        private async Task AcceptLoopAsync(CancellationToken cancellationToken)
        {
            while (!cancellationToken.IsCancellationRequested)
            {
                TcpClient client;
                try
                {
                    client = await _listener.AcceptTcpClientAsync();
                }
                catch (Exception)
                {
                    break;
                }

                HandleIncomingClientAsync(client, cancellationToken);
            }
        }

        /// <summary>
        /// Receiver side of one connection: TLS handshake as server, read and check the offer, ask
        /// the application, reply, then hand the stream to ReceivePayloadAsync. Connections that
        /// fail the checks before the offer is parsed are closed without logging or progress.
        /// </summary>
        private async Task HandleIncomingClientAsync(TcpClient client, CancellationToken cancellationToken)
        {
            TeleporterIncomingOffer offer = null;
            var transferId = Guid.NewGuid().ToString("N");
            // Read before the stream is used, while the socket is still connected.
            var remoteAddress = GetRemoteAddress(client);
            using (client)
            using (var networkStream = client.GetStream())
            using (var ssl = new SslStream(networkStream, false))
            {
                try
                {
                    // Copied once, so a concurrent Stop that nulls the field cannot change it
                    // between the null check and the handshake.
                    var localCertificate = _certificate;
                    if (localCertificate == null)
                    {
                        return;
                    }

                    // The second argument false means no client certificate is requested. Only the
                    // sender checks the other end, using the server certificate's fingerprint.
                    await ssl.AuthenticateAsServerAsync(localCertificate, false, SslProtocols.None, false);
                    if (!ssl.IsEncrypted || !ssl.IsSigned || await ReadByteAsync(ssl, cancellationToken) != OfferMessage)
                    {
                        return;
                    }

                    offer = new TeleporterIncomingOffer
                    {
                        SenderComputerName = await ReadStringAsync(ssl, cancellationToken),
                        Name = await ReadStringAsync(ssl, cancellationToken),
                        IsDirectory = await ReadByteAsync(ssl, cancellationToken) == 1,
                        TotalBytes = await ReadInt64Async(ssl, cancellationToken),
                        FileCount = await ReadInt32Async(ssl, cancellationToken)
                    };

                    // Checks the offer before it is shown: no more than one million files and a
                    // non-negative total. ReceivePayloadAsync enforces the same values again
                    // through the manifest comparison and per-file length checks.
                    if (offer.FileCount < 0 || offer.FileCount > 1000000 || offer.TotalBytes < 0)
                    {
                        return;
                    }

                    TeleporterActivityLog.Record("Receive", offer.SenderComputerName, remoteAddress, offer.Name, offer.FileCount, offer.TotalBytes, "Offered", "Waiting for recipient decision.");

                    // Reject is called here when nobody is listening, and again below when the
                    // decision window runs out. The awaited Decision task carries the outcome.
                    var request = new TeleporterIncomingRequest(offer);
                    // Posted to the captured context so the handler can show a prompt there.
                    Post(() =>
                    {
                        var handler = IncomingTransferRequested;
                        if (handler == null)
                        {
                            request.Reject();
                        }
                        else
                        {
                            handler(request);
                        }
                    });

                    var decisionTask = request.Decision;
                    // Five-minute decision window. If the token is canceled, this delay finishes
                    // first and is handled exactly like a timeout.
                    var timeoutTask = Task.Delay(TimeSpan.FromMinutes(5), cancellationToken);
                    var completed = await Task.WhenAny(decisionTask, timeoutTask);
                    var timedOut = completed != decisionTask;
                    if (timedOut)
                    {
                        request.Reject();
                    }

                    // Read from the request task whether or not the timeout fired, so the result
                    // is whatever actually settled the request: the handler or the Reject above.
                    var decision = await decisionTask;
                    if (!decision.Accepted)
                    {
                        TeleporterActivityLog.Record("Receive", offer.SenderComputerName, remoteAddress, offer.Name, offer.FileCount, offer.TotalBytes, timedOut ? "Timed out" : "Rejected", timedOut ? "The recipient decision window expired." : "The recipient rejected the transfer.");
                        // A 0 byte tells the sender that the offer was declined.
                        await WriteByteAsync(ssl, 0, cancellationToken);
                        return;
                    }

                    await WriteByteAsync(ssl, AcceptedMessage, cancellationToken);
                    // Accepted is written before ReceivePayloadAsync starts reading, because the
                    // sender waits for it before sending the manifest header.
                    await ReceivePayloadAsync(ssl, offer, decision.DestinationFolder, transferId, cancellationToken);
                    TeleporterActivityLog.Record("Receive", offer.SenderComputerName, remoteAddress, offer.Name, offer.FileCount, offer.TotalBytes, "Completed", "Transfer received successfully.");
                }
                catch (OperationCanceledException)
                {
                    TeleporterActivityLog.Record("Receive", offer == null ? string.Empty : offer.SenderComputerName, remoteAddress, offer == null ? "Unknown item" : offer.Name, offer == null ? 0 : offer.FileCount, offer == null ? 0 : offer.TotalBytes, "Canceled", "Receive was canceled.");
                    // PostProgress is called directly because a one-off final report needs no
                    // throttle clock.
                    PostProgress(new TeleporterTransferProgress
                    {
                        TransferId = transferId,
                        IsSending = false,
                        IsCompleted = true,
                        Succeeded = false,
                        ComputerName = offer == null ? remoteAddress : offer.SenderComputerName,
                        ItemName = offer == null ? "Unknown item" : offer.Name,
                        Message = "Receive canceled."
                    });
                }
                catch (Exception ex)
                {
                    TeleporterActivityLog.Record("Receive", offer == null ? string.Empty : offer.SenderComputerName, remoteAddress, offer == null ? "Unknown item" : offer.Name, offer == null ? 0 : offer.FileCount, offer == null ? 0 : offer.TotalBytes, "Failed", ex.Message);
                    PostProgress(new TeleporterTransferProgress
                    {
                        TransferId = transferId,
                        IsSending = false,
                        IsCompleted = true,
                        Succeeded = false,
                        ComputerName = offer == null ? remoteAddress : offer.SenderComputerName,
                        ItemName = offer == null ? "Unknown item" : offer.Name,
                        TotalBytes = offer == null ? 0 : offer.TotalBytes,
                        Message = "Receive failed: " + ex.Message
                    });
                }
            }
        }

        /// <summary>
        /// Returns an empty string when the client, socket or endpoint is missing or the socket is
        /// already disposed, so logging still has a value.
        /// </summary>
        private static string GetRemoteAddress(TcpClient client)
        {
            try
            {
                var endpoint = client == null || client.Client == null ? null : client.Client.RemoteEndPoint as IPEndPoint;
                return endpoint == null || endpoint.Address == null ? string.Empty : endpoint.Address.ToString();
            }
            catch (ObjectDisposedException)
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Reads the manifest and files written by SendAsync and stores them under
        /// destinationFolder. Files are opened with CreateNew so nothing existing is overwritten.
        /// Any failure deletes every file this call created, including a partly written one, but
        /// leaves created directories in place.
        /// </summary>
        private async Task ReceivePayloadAsync(SslStream ssl, TeleporterIncomingOffer offer, string destinationFolder, string transferId, CancellationToken cancellationToken)
        {
            var createdFiles = new List<string>();
            string currentFile = null;
            try
            {
                if (string.IsNullOrWhiteSpace(destinationFolder))
                {
                    throw new InvalidOperationException("No destination folder was selected.");
                }

                // Created up front so a missing destination folder does not make the first file
                // fail.
                Directory.CreateDirectory(destinationFolder);

                var manifestType = await ReadByteAsync(ssl, cancellationToken);
                if (manifestType != ManifestMessage)
                {
                    throw new InvalidDataException("The incoming teleport manifest was invalid.");
                }

                var name = await ReadStringAsync(ssl, cancellationToken);
                var isDirectory = await ReadByteAsync(ssl, cancellationToken) == 1;
                var fileCount = await ReadInt32Async(ssl, cancellationToken);
                var totalBytes = await ReadInt64Async(ssl, cancellationToken);
                // The header must match the accepted offer exactly, so a sender cannot change the
                // size, count or name after the user agreed to them.
                if (!string.Equals(name, offer.Name, StringComparison.Ordinal) || isDirectory != offer.IsDirectory || fileCount != offer.FileCount || totalBytes != offer.TotalBytes)
                {
                    throw new InvalidDataException("The incoming teleport manifest did not match the offer.");
                }

                // A directory transfer gets its own folder named after the item, with a suffix if
                // that name is taken: Photos, then Photos (1). A single file goes straight into
                // the destination folder.
                var root = isDirectory
                    ? GetUniqueDirectory(Path.Combine(destinationFolder, SafeFileName(name, "Teleported Folder")))
                    : Path.GetFullPath(destinationFolder);
                if (isDirectory)
                {
                    Directory.CreateDirectory(root);
                }

                long receivedBytes = 0;
                var lastProgress = DateTime.MinValue;
                ReportProgress(new TeleporterTransferProgress
                {
                    TransferId = transferId,
                    IsSending = false,
                    ComputerName = offer.SenderComputerName,
                    ItemName = name,
                    Message = "Receiving " + name,
                    BytesCompleted = 0,
                    TotalBytes = totalBytes
                }, true, ref lastProgress);

                var buffer = new byte[BufferSize];
                // Reads exactly fileCount entries. A sender that stops early leaves this loop
                // waiting until the connection closes, which raises EndOfStreamException.
                for (var index = 0; index < fileCount; index++)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    var relativePath = await ReadStringAsync(ssl, cancellationToken);
                    var length = await ReadInt64Async(ssl, cancellationToken);
                    // The check below works like this: with 100 bytes accepted and 60 already
                    // received, a next file declaring 50 exceeds the remaining 40 and is rejected.
                    var lastWriteTicks = await ReadInt64Async(ssl, cancellationToken);
                    // The declared lengths may add up to no more than the total the user accepted.
                    if (length < 0 || length > totalBytes - receivedBytes)
                    {
                        throw new InvalidDataException("The incoming file length was invalid.");
                    }

                    // SafeCombine rejects rooted paths and any path that resolves outside the
                    // allowed root, such as one that climbs out with '..' segments. For a single
                    // file the allowed root is the destination folder itself.
                    var target = SafeCombine(root, relativePath, isDirectory ? root : destinationFolder);
                    var parent = Path.GetDirectoryName(target);
                    if (!string.IsNullOrWhiteSpace(parent))
                    {
                        Directory.CreateDirectory(parent);
                    }

                    // CreateNew throws if the target exists. Because currentFile is set only after
                    // the stream opens, cleanup then leaves that existing file alone and removes
                    // only this transfer's files.
                    using (var output = new FileStream(target, FileMode.CreateNew, FileAccess.Write, FileShare.None, BufferSize, true))
                    {
                        currentFile = target;
                        var remaining = length;
                        while (remaining > 0)
                        {
                            var requested = (int)Math.Min(buffer.Length, remaining);
                            // Capped at the remaining length so bytes of the next entry's header
                            // are not written into this file.
                            var read = await ssl.ReadAsync(buffer, 0, requested, cancellationToken);
                            if (read <= 0)
                            {
                                throw new EndOfStreamException("The sender disconnected before the file was complete.");
                            }

                            await output.WriteAsync(buffer, 0, read, cancellationToken);
                            remaining -= read;
                            receivedBytes += read;
                            ReportProgress(new TeleporterTransferProgress
                            {
                                TransferId = transferId,
                                IsSending = false,
                                ComputerName = offer.SenderComputerName,
                                ItemName = name,
                                Message = "Receiving " + name,
                                BytesCompleted = receivedBytes,
                                TotalBytes = totalBytes
                            }, false, ref lastProgress);
                        }
                    }

                    // Recorded after the stream is closed. A failure from here on deletes the file
                    // through createdFiles instead of currentFile.
                    createdFiles.Add(currentFile);
                    currentFile = null;

                    try
                    {
                        // Restoring the timestamp is best effort. Ticks out of range or a file
                        // that cannot be updated simply keep the time of writing.
                        File.SetLastWriteTimeUtc(target, new DateTime(lastWriteTicks, DateTimeKind.Utc));
                    }
                    catch (Exception)
                    {
                    }
                }

                // After the last file the sender must send Complete. Only then is Accepted
                // returned, which is the reply the sender waits for before reporting success.
                var completion = await ReadByteAsync(ssl, cancellationToken);
                if (completion != CompleteMessage)
                {
                    throw new InvalidDataException("The incoming teleport did not finish correctly.");
                }

                await WriteByteAsync(ssl, AcceptedMessage, cancellationToken);
                await ssl.FlushAsync(cancellationToken);
                ReportProgress(new TeleporterTransferProgress
                {
                    TransferId = transferId,
                    IsSending = false,
                    IsCompleted = true,
                    Succeeded = true,
                    ComputerName = offer.SenderComputerName,
                    ItemName = name,
                    Message = "Received " + name + " from " + offer.SenderComputerName + ".",
                    BytesCompleted = totalBytes,
                    TotalBytes = totalBytes
                }, true, ref lastProgress);
            }
            catch
            {
                // Covers the file that was open when the failure happened, since it is not yet in
                // createdFiles.
                if (!string.IsNullOrWhiteSpace(currentFile))
                {
                    TryDeleteFile(currentFile);
                }

                foreach (var createdFile in createdFiles)
                {
                    TryDeleteFile(createdFile);
                }

                throw;
            }
        }

        /// <summary>
        /// Every two seconds this loop prunes stale peers and broadcasts one announcement. Any
        /// other failure waits the same two seconds and tries again, so only cancellation ends the
        /// loop.
        /// </summary>
        private async Task DiscoveryAnnounceLoopAsync(CancellationToken cancellationToken)
        {
            while (!cancellationToken.IsCancellationRequested)
            {
                try
                {
                    RemoveStalePeers();
                    await SendAnnouncementAsync(cancellationToken);
                    await Task.Delay(TimeSpan.FromSeconds(2), cancellationToken);
                }
                catch (OperationCanceledException)
                {
                    break;
                }
                catch (Exception)
                {
                    try
                    {
                        await Task.Delay(TimeSpan.FromSeconds(2), cancellationToken);
                    }
                    catch (OperationCanceledException)
                    {
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// Waits on the shared discovery socket. Stop closing it makes ReceiveAsync throw
        /// ObjectDisposedException or SocketException, which end the loop once the token is
        /// canceled. Other errors are skipped and receiving continues.
        /// </summary>
        private async Task DiscoveryReceiveLoopAsync(CancellationToken cancellationToken)
        {
            while (!cancellationToken.IsCancellationRequested)
            {
                try
                {
                    var result = await _discoveryClient.ReceiveAsync();
                    ProcessAnnouncement(result.Buffer, result.RemoteEndPoint.Address);
                }
                catch (ObjectDisposedException)
                {
                    break;
                }
                catch (SocketException)
                {
                    if (cancellationToken.IsCancellationRequested)
                    {
                        break;
                    }
                }
                catch (Exception)
                {
                    if (cancellationToken.IsCancellationRequested)
                    {
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// Announcements are five '|'-separated fields: marker, instance id, TCP port, Base64 UTF-8
        /// computer name, certificate fingerprint. Base64 keeps a '|' inside a computer name from
        /// breaking the split. Any parse error is swallowed, so a malformed datagram is ignored.
        /// </summary>
        private void ProcessAnnouncement(byte[] data, IPAddress address)
        {
            try
            {
                var parts = Encoding.UTF8.GetString(data).Split('|');
                if (parts.Length != 5 ||
                    !string.Equals(parts[0], DiscoveryPrefix, StringComparison.Ordinal) ||
                    string.Equals(parts[1], _instanceId, StringComparison.OrdinalIgnoreCase))
                {
                    return;
                }

                var port = int.Parse(parts[2]);
                var computerName = Encoding.UTF8.GetString(Convert.FromBase64String(parts[3]));
                var fingerprint = parts[4];
                if (port < 1 || port > 65535 ||
                    string.IsNullOrWhiteSpace(computerName) ||
                    string.Equals(computerName, _computerName, StringComparison.OrdinalIgnoreCase) ||
                    fingerprint.Length == 0 ||
                    !IsOnUsableLocalNetwork(address))
                {
                    return;
                }

                lock (_sync)
                {
                    if (!_isRunning)
                    {
                        return;
                    }

                    // Each announcement replaces that instance's entry. This refreshes LastSeenUtc
                    // and picks up a new port or certificate fingerprint after the peer restarts.
                    _peers[parts[1]] = new TeleporterPeer
                    {
                        Id = parts[1],
                        ComputerName = computerName,
                        Address = address,
                        Port = port,
                        CertificateFingerprint = fingerprint,
                        LastSeenUtc = DateTime.UtcNow
                    };
                    RemoveStalePeersLocked();
                }

                // Raised for every accepted announcement, not only when something changed, so
                // handlers run about once per peer every two seconds.
                RaisePeerListChanged();
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Uses the fields without taking the lock. After Stop the client is null and nothing is
        /// sent.
        /// </summary>
        private async Task SendAnnouncementAsync(CancellationToken cancellationToken)
        {
            var client = _discoveryClient;
            if (client == null)
            {
                return;
            }

            var encodedName = Convert.ToBase64String(Encoding.UTF8.GetBytes(_computerName));
            var text = string.Join("|", new[]
            {
                DiscoveryPrefix,
                _instanceId,
                _transferPort.ToString(),
                encodedName,
                GetCertificateFingerprint(_certificate)
            });
            var data = Encoding.UTF8.GetBytes(text);
            // One datagram per broadcast address, so every usable attached subnet receives it.
            foreach (var broadcastAddress in GetDiscoveryBroadcastAddresses())
            {
                await client.SendAsync(data, data.Length, new IPEndPoint(broadcastAddress, DiscoveryPort));
            }
        }

        private static IList<IPAddress> GetDiscoveryBroadcastAddresses()
        {
            var addresses = new List<IPAddress>();
            try
            {
                foreach (var networkInterface in NetworkInterface.GetAllNetworkInterfaces())
                {
                    if (!IsUsableLanInterface(networkInterface))
                    {
                        continue;
                    }

                    foreach (var address in networkInterface.GetIPProperties().UnicastAddresses)
                    {
                        if (address.Address.AddressFamily != AddressFamily.InterNetwork || address.IPv4Mask == null)
                        {
                            continue;
                        }

                        var addressBytes = address.Address.GetAddressBytes();
                        var maskBytes = address.IPv4Mask.GetAddressBytes();
                        var broadcastBytes = new byte[addressBytes.Length];
                        for (var index = 0; index < broadcastBytes.Length; index++)
                        {
                            broadcastBytes[index] = (byte)(addressBytes[index] | (byte)~maskBytes[index]);
                        }

                        var broadcastAddress = new IPAddress(broadcastBytes);
                        if (!addresses.Any(existing => existing.Equals(broadcastAddress)))
                        {
                            addresses.Add(broadcastAddress);
                        }
                    }
                }
            }
            catch (NetworkInformationException)
            {
            }

            if (addresses.Count == 0)
            {
                addresses.Add(IPAddress.Broadcast);
            }

            return addresses;
        }

        /// <summary>
        /// An interface qualifies only when it is up, is of Ethernet or Wi-Fi type, and its
        /// description contains neither of the two words checked at the end. Loopback, tunnel and
        /// PPP types are excluded.
        /// </summary>
        private static bool IsUsableLanInterface(NetworkInterface networkInterface)
        {
            if (networkInterface.OperationalStatus != OperationalStatus.Up)
            {
                return false;
            }

            if (networkInterface.NetworkInterfaceType == NetworkInterfaceType.Loopback ||
                networkInterface.NetworkInterfaceType == NetworkInterfaceType.Tunnel ||
                networkInterface.NetworkInterfaceType == NetworkInterfaceType.Ppp)
            {
                return false;
            }

            if (networkInterface.NetworkInterfaceType != NetworkInterfaceType.Wireless80211 &&
                networkInterface.NetworkInterfaceType != NetworkInterfaceType.Ethernet)
            {
                return false;
            }

            var description = networkInterface.Description ?? string.Empty;
            return description.IndexOf("virtual", StringComparison.OrdinalIgnoreCase) < 0 &&
                   description.IndexOf("hyper-v", StringComparison.OrdinalIgnoreCase) < 0;
        }

        /// <summary>
        /// Compares the peer with each local IPv4 address under that address's mask: mask bytes
        /// 255,255,255,0 require the first three bytes to match. If interface information cannot be
        /// read, every sender is accepted.
        /// </summary>
        private static bool IsOnUsableLocalNetwork(IPAddress address)
        {
            try
            {
                foreach (var networkInterface in NetworkInterface.GetAllNetworkInterfaces())
                {
                    if (!IsUsableLanInterface(networkInterface))
                    {
                        continue;
                    }

                    foreach (var localAddress in networkInterface.GetIPProperties().UnicastAddresses)
                    {
                        if (localAddress.Address.AddressFamily != AddressFamily.InterNetwork || localAddress.IPv4Mask == null)
                        {
                            continue;
                        }

                        var peerBytes = address.GetAddressBytes();
                        var localBytes = localAddress.Address.GetAddressBytes();
                        var maskBytes = localAddress.IPv4Mask.GetAddressBytes();
                        var sameNetwork = true;
                        for (var index = 0; index < peerBytes.Length; index++)
                        {
                            if ((peerBytes[index] & maskBytes[index]) != (localBytes[index] & maskBytes[index]))
                            {
                                sameNetwork = false;
                                break;
                            }
                        }

                        if (sameNetwork)
                        {
                            return true;
                        }
                    }
                }

                return false;
            }
            catch (NetworkInformationException)
            {
                return true;
            }
        }

        /// <summary>
        /// Lock-taking wrapper used by the announce loop. It raises the change event outside the
        /// lock, and only when something was removed.
        /// </summary>
        private void RemoveStalePeers()
        {
            var changed = false;
            lock (_sync)
            {
                changed = RemoveStalePeersLocked();
            }

            if (changed)
            {
                RaisePeerListChanged();
            }
        }

        /// <summary>
        /// The caller must hold _sync. Ids are collected first because removing entries while
        /// enumerating the dictionary would throw.
        /// </summary>
        private bool RemoveStalePeersLocked()
        {
            // Seven seconds is a little over three missed two-second announcements before a peer
            // disappears.
            var cutoff = DateTime.UtcNow.AddSeconds(-7);
            var staleIds = _peers.Values.Where(peer => peer.LastSeenUtc < cutoff).Select(peer => peer.Id).ToList();
            foreach (var staleId in staleIds)
            {
                _peers.Remove(staleId);
            }

            return staleIds.Count > 0;
        }

        private void RaisePeerListChanged()
        {
            Post(() =>
            {
                var handler = PeerListChanged;
                if (handler != null)
                {
                    handler(this, EventArgs.Empty);
                }
            });
        }

        private void PostProgress(TeleporterTransferProgress progress)
        {
            Post(() =>
            {
                var handler = ProgressChanged;
                if (handler != null)
                {
                    handler(progress);
                }
            });
        }

        /// <summary>
        /// Drops reports that are not forced and come less than 250 ms after the last posted one.
        /// With lastProgress at 0 ms, a report at 100 ms is skipped, while one at 300 ms is posted
        /// and moves the clock to 300 ms. Forced reports always post.
        /// </summary>
        private void ReportProgress(TeleporterTransferProgress progress, bool force, ref DateTime lastProgress)
        {
            var now = DateTime.UtcNow;
            if (!force && now - lastProgress < TimeSpan.FromMilliseconds(250))
            {
                return;
            }

            lastProgress = now;
            PostProgress(progress);
        }

        /// <summary>
        /// Without a captured context the action runs synchronously on the calling thread and its
        /// exceptions reach the caller. With a context, the action is queued and any exception it
        /// throws is discarded.
        /// </summary>
        private void Post(Action action)
        {
            if (_context == null)
            {
                action();
                return;
            }

            _context.Post(state =>
            {
                try
                {
                    action();
                }
                catch (Exception)
                {
                }
            }, null);
        }

        /// <summary>
        /// Produces a separate TeleporterPeer so callers cannot alter the shared table. The
        /// IPAddress reference itself is shared with the original.
        /// </summary>
        private static TeleporterPeer ClonePeer(TeleporterPeer peer)
        {
            return new TeleporterPeer
            {
                Id = peer.Id,
                ComputerName = peer.ComputerName,
                Address = peer.Address,
                Port = peer.Port,
                CertificateFingerprint = peer.CertificateFingerprint,
                LastSeenUtc = peer.LastSeenUtc
            };
        }

        /// <summary>
        /// Races the connect against a ten-second delay. If the delay wins because the token was
        /// canceled, OperationCanceledException is thrown rather than TimeoutException. The connect
        /// itself is left pending, and the caller's using block disposes the client.
        /// </summary>
        private static async Task ConnectWithTimeoutAsync(TcpClient client, IPAddress address, int port, CancellationToken cancellationToken)
        {
            var connectTask = client.ConnectAsync(address, port);
            var timeoutTask = Task.Delay(TimeSpan.FromSeconds(10), cancellationToken);
            if (await Task.WhenAny(connectTask, timeoutTask) != connectTask)
            {
                cancellationToken.ThrowIfCancellationRequested();
                throw new TimeoutException("The selected computer did not accept the connection.");
            }

            // Awaited again so the connect's own exception, such as a refused connection, reaches
            // the caller.
            await connectTask;
        }

        /// <summary>
        /// The comparison ignores case because both sides are hexadecimal text.
        /// </summary>
        private static bool ValidatePeerCertificate(TeleporterPeer peer, X509Certificate certificate)
        {
            return peer != null &&
                   certificate != null &&
                   string.Equals(GetCertificateFingerprint(certificate), peer.CertificateFingerprint, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Creates a 2048-bit RSA self-signed certificate valid from five minutes ago for two days,
        /// so a small clock difference between machines does not make it not yet valid. The PFX
        /// export and reimport produce an X509Certificate2 that carries its private key after the
        /// using blocks dispose the originals.
        /// </summary>
        private static X509Certificate2 CreateServerCertificate()
        {
            using (var rsa = RSA.Create(2048))
            {
                var request = new CertificateRequest(
                    "CN=Toolbox Teleporter",
                    rsa,
                    HashAlgorithmName.SHA256,
                    RSASignaturePadding.Pkcs1)
                {
                    CertificateExtensions =
                    {
                        new X509BasicConstraintsExtension(false, false, 0, false),
                        new X509KeyUsageExtension(X509KeyUsageFlags.DigitalSignature | X509KeyUsageFlags.KeyEncipherment, false),
                        new X509EnhancedKeyUsageExtension(new OidCollection { new Oid("1.3.6.1.5.5.7.3.1") }, false)
                    }
                };

                using (var certificate = request.CreateSelfSigned(
                    DateTimeOffset.UtcNow.AddMinutes(-5),
                    DateTimeOffset.UtcNow.AddDays(2)))
                {
                    return new X509Certificate2(
                        certificate.Export(X509ContentType.Pfx),
                        string.Empty,
                        X509KeyStorageFlags.UserKeySet | X509KeyStorageFlags.Exportable);
                }
            }
        }

        /// <summary>
        /// SHA-256 of the DER certificate bytes as 64 uppercase hex characters with no separators.
        /// Announcements and the check during the TLS handshake both use this format.
        /// </summary>
        private static string GetCertificateFingerprint(X509Certificate certificate)
        {
            using (var sha = SHA256.Create())
            {
                return BitConverter.ToString(sha.ComputeHash(certificate.GetRawCertData())).Replace("-", string.Empty);
            }
        }

        /// <summary>
        /// With one selection, the item's own name is used and a folder's files sit directly at
        /// their relative paths. With several, the item is named Selected items, sent as a
        /// directory, and each folder's files are prefixed with the folder's name: selecting folder
        /// A holding x.txt plus file b.txt yields A/x.txt and b.txt.
        /// </summary>
        private static TeleporterTransferSummary BuildManifest(IList<string> paths, CancellationToken cancellationToken)
        {
            var normalizedPaths = NormalizeTransferPaths(paths, cancellationToken);
            var singleSelection = normalizedPaths.Count == 1;
            var firstPath = normalizedPaths[0];
            // Only the first path decides the item's name and directory flag. Later paths affect
            // only the file list.
            var firstIsDirectory = Directory.Exists(firstPath);
            var firstName = firstIsDirectory ? new DirectoryInfo(firstPath).Name : Path.GetFileName(firstPath);
            var files = new List<TeleporterFileEntry>();
            var usedRelativePaths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            foreach (var path in normalizedPaths)
            {
                cancellationToken.ThrowIfCancellationRequested();
                if (File.Exists(path))
                {
                    AddManifestFile(files, usedRelativePaths, new FileInfo(path), Path.GetFileName(path));
                    continue;
                }

                var directory = new DirectoryInfo(path);
                var relativePrefix = singleSelection ? string.Empty : SafeFileName(directory.Name, "Teleported Folder");
                AddDirectoryFiles(directory.FullName, relativePrefix, files, usedRelativePaths, cancellationToken);
            }

            long totalBytes = 0;
            foreach (var file in files)
            {
                // Saturates rather than overflows: once the sum would pass long.MaxValue, it stays
                // at long.MaxValue.
                totalBytes = totalBytes > long.MaxValue - file.Length ? long.MaxValue : totalBytes + file.Length;
            }

            return new TeleporterTransferSummary
            {
                FullPath = firstPath,
                Name = singleSelection ? SafeFileName(firstName, "Teleported Item") : "Selected items",
                IsDirectory = firstIsDirectory || !singleSelection,
                FileCount = files.Count,
                TotalBytes = totalBytes,
                Files = files
            };
        }

        /// <summary>
        /// Turns the input into distinct full paths. Blank entries are skipped, duplicates are
        /// dropped ignoring case, a missing path throws FileNotFoundException, and an empty result,
        /// including a null list, throws InvalidOperationException.
        /// </summary>
        private static IList<string> NormalizeTransferPaths(IList<string> paths, CancellationToken cancellationToken)
        {
            var normalized = new List<string>();
            foreach (var path in paths ?? new List<string>())
            {
                cancellationToken.ThrowIfCancellationRequested();
                if (string.IsNullOrWhiteSpace(path))
                {
                    continue;
                }

                var fullPath = Path.GetFullPath(path);
                if (!File.Exists(fullPath) && !Directory.Exists(fullPath))
                {
                    throw new FileNotFoundException("The selected file or folder could not be found.", fullPath);
                }

                if (!normalized.Any(existing => string.Equals(existing, fullPath, StringComparison.OrdinalIgnoreCase)))
                {
                    normalized.Add(fullPath);
                }
            }

            if (normalized.Count == 0)
            {
                throw new InvalidOperationException("No files or folders were selected.");
            }

            return normalized;
        }

        /// <summary>
        /// Depth-first walk using an explicit stack. Files and directories that are reparse points,
        /// such as links, are skipped and not followed. Files or directories that cannot be read
        /// are left out silently, and empty directories produce no entries, so the receiver does
        /// not recreate them.
        /// </summary>
        private static void AddDirectoryFiles(string rootPath, string relativePrefix, List<TeleporterFileEntry> files, HashSet<string> usedRelativePaths, CancellationToken cancellationToken)
        {
            var pending = new Stack<string>();
            pending.Push(rootPath);
            while (pending.Count > 0)
            {
                cancellationToken.ThrowIfCancellationRequested();
                var directory = pending.Pop();

                try
                {
                    foreach (var file in Directory.GetFiles(directory))
                    {
                        cancellationToken.ThrowIfCancellationRequested();
                        try
                        {
                            var info = new FileInfo(file);
                            if (!info.Exists || (info.Attributes & FileAttributes.ReparsePoint) != 0)
                            {
                                continue;
                            }

                            // Relative path is the part after rootPath with separators turned into
                            // '/': root /data and file /data/a/b.txt give a/b.txt.
                            var relativePath = info.FullName.Substring(rootPath.Length)
                                .TrimStart(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)
                                .Replace(Path.DirectorySeparatorChar, '/');
                            if (!string.IsNullOrWhiteSpace(relativePrefix))
                            {
                                relativePath = relativePrefix + "/" + relativePath;
                            }

                            AddManifestFile(files, usedRelativePaths, info, relativePath);
                        }
                        catch (IOException)
                        {
                        }
                        catch (UnauthorizedAccessException)
                        {
                        }
                    }

                    foreach (var child in Directory.GetDirectories(directory))
                    {
                        try
                        {
                            if ((File.GetAttributes(child) & FileAttributes.ReparsePoint) == 0)
                            {
                                pending.Push(child);
                            }
                        }
                        catch (IOException)
                        {
                        }
                        catch (UnauthorizedAccessException)
                        {
                        }
                    }
                }
                catch (IOException)
                {
                }
                catch (UnauthorizedAccessException)
                {
                }
            }
        }

        private static void AddManifestFile(List<TeleporterFileEntry> files, HashSet<string> usedRelativePaths, FileInfo info, string relativePath)
        {
            var uniqueRelativePath = GetUniqueRelativePath(relativePath, usedRelativePaths);
            files.Add(new TeleporterFileEntry
            {
                FullPath = info.FullName,
                RelativePath = uniqueRelativePath,
                Length = info.Length,
                LastWriteTimeUtc = info.LastWriteTimeUtc
            });
        }

        /// <summary>
        /// Returns the path unchanged if it is unused. Otherwise ' (n)' is inserted before the
        /// extension: a second docs/a.txt becomes docs/a (1).txt, and a third becomes docs/a
        /// (2).txt. Matching ignores case through the set's comparer.
        /// </summary>
        private static string GetUniqueRelativePath(string relativePath, HashSet<string> usedRelativePaths)
        {
            var normalized = relativePath.Replace(Path.DirectorySeparatorChar, '/').Replace(Path.AltDirectorySeparatorChar, '/');
            if (usedRelativePaths.Add(normalized))
            {
                return normalized;
            }

            var directory = Path.GetDirectoryName(normalized);
            var fileName = Path.GetFileNameWithoutExtension(normalized);
            var extension = Path.GetExtension(normalized);
            var suffix = 1;
            while (true)
            {
                var candidateName = fileName + " (" + suffix + ")" + extension;
                var candidate = string.IsNullOrWhiteSpace(directory)
                    ? candidateName
                    : directory.Replace(Path.DirectorySeparatorChar, '/').Replace(Path.AltDirectorySeparatorChar, '/') + "/" + candidateName;
                if (usedRelativePaths.Add(candidate))
                {
                    return candidate;
                }

                suffix++;
            }
        }

        /// <summary>
        /// Keeps only the last path segment, so a name containing separators cannot add
        /// directories. An empty or blank result uses the fallback.
        /// </summary>
        private static string SafeFileName(string name, string fallback)
        {
            var safe = Path.GetFileName(name ?? string.Empty);
            return string.IsNullOrWhiteSpace(safe) ? fallback : safe;
        }

        /// <summary>
        /// Resolves root plus relativePath to a full path and requires it to start with
        /// rootForValidation plus a trailing separator. The separator stops a sibling such as
        /// Photos2 from passing as inside Photos. Rooted or blank paths are rejected before
        /// anything is resolved.
        /// </summary>
        private static string SafeCombine(string root, string relativePath, string rootForValidation)
        {
            if (string.IsNullOrWhiteSpace(relativePath) || Path.IsPathRooted(relativePath))
            {
                throw new InvalidDataException("The incoming relative path was invalid.");
            }

            var normalizedRelative = relativePath
                .Replace('/', Path.DirectorySeparatorChar)
                .Replace(Path.AltDirectorySeparatorChar, Path.DirectorySeparatorChar);
            var fullRoot = Path.GetFullPath(rootForValidation);
            if (!fullRoot.EndsWith(Path.DirectorySeparatorChar.ToString(), StringComparison.Ordinal))
            {
                fullRoot += Path.DirectorySeparatorChar;
            }

            var combined = Path.GetFullPath(Path.Combine(root, normalizedRelative));
            if (!combined.StartsWith(fullRoot, StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidDataException("The incoming path was outside the selected destination.");
            }

            return combined;
        }

        /// <summary>
        /// Tries path, then path (1), path (2) and so on, until neither a file nor a directory has
        /// that name.
        /// </summary>
        private static string GetUniqueDirectory(string path)
        {
            var candidate = path;
            var suffix = 1;
            while (Directory.Exists(candidate) || File.Exists(candidate))
            {
                candidate = path + " (" + suffix++ + ")";
            }

            return candidate;
        }

        /// <summary>
        /// Used only during cleanup, where an error must not hide the original exception, so every
        /// error is swallowed.
        /// </summary>
        private static void TryDeleteFile(string path)
        {
            try
            {
                if (File.Exists(path))
                {
                    File.Delete(path);
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// The read and write helpers below define the wire encoding, so both ends of the stream
        /// must use the same ones.
        /// </summary>
        private static async Task WriteByteAsync(Stream stream, byte value, CancellationToken cancellationToken)
        {
            var data = new[] { value };
            await stream.WriteAsync(data, 0, data.Length, cancellationToken);
        }

        private static async Task<byte> ReadByteAsync(Stream stream, CancellationToken cancellationToken)
        {
            var buffer = new byte[1];
            await ReadExactAsync(stream, buffer, 0, 1, cancellationToken);
            return buffer[0];
        }

        /// <summary>
        /// BitConverter uses the machine's native byte order, and the matching read helper decodes
        /// with the same order.
        /// </summary>
        private static async Task WriteInt32Async(Stream stream, int value, CancellationToken cancellationToken)
        {
            await WriteBytesAsync(stream, BitConverter.GetBytes(value), cancellationToken);
        }

        private static async Task<int> ReadInt32Async(Stream stream, CancellationToken cancellationToken)
        {
            return BitConverter.ToInt32(await ReadBytesAsync(stream, 4, cancellationToken), 0);
        }

        private static async Task WriteInt64Async(Stream stream, long value, CancellationToken cancellationToken)
        {
            await WriteBytesAsync(stream, BitConverter.GetBytes(value), cancellationToken);
        }

        private static async Task<long> ReadInt64Async(Stream stream, CancellationToken cancellationToken)
        {
            return BitConverter.ToInt64(await ReadBytesAsync(stream, 8, cancellationToken), 0);
        }

        /// <summary>
        /// A null string is sent as empty: a zero length with no bytes after it.
        /// </summary>
        private static async Task WriteStringAsync(Stream stream, string value, CancellationToken cancellationToken)
        {
            var data = Encoding.UTF8.GetBytes(value ?? string.Empty);
            await WriteInt32Async(stream, data.Length, cancellationToken);
            await WriteBytesAsync(stream, data, cancellationToken);
        }

        /// <summary>
        /// The length is checked before allocating, so a bad prefix cannot request a negative array
        /// or more than 16 MiB.
        /// </summary>
        private static async Task<string> ReadStringAsync(Stream stream, CancellationToken cancellationToken)
        {
            var length = await ReadInt32Async(stream, cancellationToken);
            if (length < 0 || length > 16 * 1024 * 1024)
            {
                throw new InvalidDataException("The incoming text field was invalid.");
            }

            var data = await ReadBytesAsync(stream, length, cancellationToken);
            return Encoding.UTF8.GetString(data);
        }

        private static async Task WriteBytesAsync(Stream stream, byte[] data, CancellationToken cancellationToken)
        {
            await stream.WriteAsync(data, 0, data.Length, cancellationToken);
        }

        private static async Task<byte[]> ReadBytesAsync(Stream stream, int count, CancellationToken cancellationToken)
        {
            var data = new byte[count];
            await ReadExactAsync(stream, data, 0, count, cancellationToken);
            return data;
        }

        /// <summary>
        /// Loops because one ReadAsync may return fewer bytes than requested. A 0-byte read means
        /// the other side closed the stream and becomes EndOfStreamException.
        /// </summary>
        private static async Task ReadExactAsync(Stream stream, byte[] buffer, int offset, int count, CancellationToken cancellationToken)
        {
            var read = 0;
            while (read < count)
            {
                var chunk = await stream.ReadAsync(buffer, offset + read, count - read, cancellationToken);
                if (chunk <= 0)
                {
                    throw new EndOfStreamException("The other computer closed the Teleporter connection.");
                }

                read += chunk;
            }
        }

        public void Dispose()
        {
            Stop();
        }
    }
}
