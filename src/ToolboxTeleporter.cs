/*
 * Defines the data types for Teleporter transfers: discovered peers, progress reports, incoming
 * offers, the receiver's answer, and summaries and manifests of the files sent. Most are plain
 * property bags. Two types carry logic: TeleporterTransferProgress derives a clamped percentage,
 * and TeleporterIncomingRequest turns an offer into a task that completes when the receiver
 * accepts or rejects it.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Threading.Tasks;

namespace Toolbox
{
    internal sealed class TeleporterPeer
    {
        public string Id { get; set; }
        public string ComputerName { get; set; }
        public IPAddress Address { get; set; }
        public int Port { get; set; }
        public string CertificateFingerprint { get; set; }
        public DateTime LastSeenUtc { get; set; }

        public override string ToString()
        {
            // A null Address concatenates as empty, giving for example "PC01 ()".
            return ComputerName + " (" + (Address == null ? null : Address.ToString()) + ")";
        }
    }

    internal sealed class TeleporterTransferProgress
    {
        public string TransferId { get; set; }
        public bool IsSending { get; set; }
        public bool IsCompleted { get; set; }
        public bool Succeeded { get; set; }
        public string ComputerName { get; set; }
        public string ItemName { get; set; }
        public string Message { get; set; }
        public long BytesCompleted { get; set; }
        public long TotalBytes { get; set; }
        public int Percent
        {
            get
            {
                // A zero or negative total would divide by zero, so the state decides instead: 100
                // once completed, otherwise 0.
                if (TotalBytes <= 0)
                {
                    return IsCompleted ? 100 : 0;
                }
                // Multiplying as long before dividing keeps precision: 512 of 2048 bytes gives
                // 51200/2048 = 25. The clamp holds results between 0 and 100 even if
                // BytesCompleted overshoots.
                return Math.Min(100, Math.Max(0, (int)((BytesCompleted * 100L) / TotalBytes)));
            }
        }
    }

    internal sealed class TeleporterIncomingOffer
    {
        public string SenderComputerName { get; set; }
        public string Name { get; set; }
        public bool IsDirectory { get; set; }
        public long TotalBytes { get; set; }
        public int FileCount { get; set; }
    }

    internal sealed class TeleporterIncomingDecision
    {
        public bool Accepted { get; set; }
        public string DestinationFolder { get; set; }
    }

    internal sealed class TeleporterIncomingRequest
    {
        private readonly TaskCompletionSource<TeleporterIncomingDecision> _completion;

        internal TeleporterIncomingRequest(TeleporterIncomingOffer offer)
        {
            Offer = offer;
            // Code awaiting Decision resumes asynchronously instead of running inline inside
            // Accept or Reject on the caller's thread.
            _completion = new TaskCompletionSource<TeleporterIncomingDecision>(TaskCreationOptions.RunContinuationsAsynchronously);
        }

        public TeleporterIncomingOffer Offer { get; private set; }
        internal Task<TeleporterIncomingDecision> Decision { get { return _completion.Task; } }

        internal void Accept(string destinationFolder)
        {
            // TrySetResult lets only the first of Accept or Reject decide; later calls are ignored
            // without throwing.
            _completion.TrySetResult(new TeleporterIncomingDecision { Accepted = true, DestinationFolder = destinationFolder });
        }

        internal void Reject()
        {
            _completion.TrySetResult(new TeleporterIncomingDecision { Accepted = false });
        }
    }

    internal sealed class TeleporterTransferSummary
    {
        public string FullPath { get; set; }
        public string Name { get; set; }
        public bool IsDirectory { get; set; }
        public int FileCount { get; set; }
        public long TotalBytes { get; set; }
        public List<TeleporterFileEntry> Files { get; set; }
    }

    internal sealed class TeleporterFileEntry
    {
        public string FullPath { get; set; }
        public string RelativePath { get; set; }
        public long Length { get; set; }
        public DateTime LastWriteTimeUtc { get; set; }
    }

    internal sealed class TeleporterManifest
    {
        public string Name { get; set; }
        public bool IsDirectory { get; set; }
        public List<TeleporterFileEntry> Files { get; set; }
        public long TotalBytes { get; set; }
    }
}
