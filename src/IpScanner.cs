/*
 * Plain data types for IP range scanning: a start and end range, a history entry recording a past
 * scan of a range, a per-host result, and a progress report that can carry one host result. Clone
 * on the range and on the host result yields a separate object. A host result copy also gets its
 * own port list, so changing one does not affect the other.
 */
using System;
using System.Collections.Generic;

namespace Toolbox
{
    internal sealed class IpScannerRange
    {
        public string StartAddress { get; set; }
        public string EndAddress { get; set; }

        internal IpScannerRange Clone()
        {
            return new IpScannerRange
            {
                StartAddress = StartAddress,
                EndAddress = EndAddress
            };
        }
    }

    /// <summary>
    /// ToRange rebuilds just the address pair and drops the timestamp and counts.
    /// </summary>
    internal sealed class IpScannerHistoryItem
    {
        public string StartAddress { get; set; }
        public string EndAddress { get; set; }
        public DateTime LastScannedUtc { get; set; }
        public int AddressCount { get; set; }
        public int AliveCount { get; set; }

        internal IpScannerRange ToRange()
        {
            return new IpScannerRange
            {
                StartAddress = StartAddress,
                EndAddress = EndAddress
            };
        }
    }

    internal sealed class IpScanHostResult
    {
        internal IpScanHostResult()
        {
            // OpenPorts is created only here and has a private setter, so it is never null on an
            // instance.
            OpenPorts = new List<int>();
        }

        public string Address { get; set; }
        public bool IsPending { get; set; }
        public int ProgressPercent { get; set; }
        public bool IsAlive { get; set; }
        public bool IsSkipped { get; set; }
        public long PingMilliseconds { get; set; }
        public string Hostname { get; set; }
        public List<int> OpenPorts { get; private set; }
        public string Error { get; set; }

        internal IpScanHostResult Clone()
        {
            IpScanHostResult clone = new IpScanHostResult
            {
                Address = Address,
                IsPending = IsPending,
                ProgressPercent = ProgressPercent,
                IsAlive = IsAlive,
                IsSkipped = IsSkipped,
                PingMilliseconds = PingMilliseconds,
                Hostname = Hostname,
                Error = Error
            };

            // Ports are added to the clone's own new list rather than sharing the original list.
            clone.OpenPorts.AddRange(OpenPorts);
            return clone;
        }
    }

    internal sealed class IpScanProgress
    {
        public int Completed { get; set; }
        public int Total { get; set; }
        public string CurrentAddress { get; set; }
        public string CurrentStatus { get; set; }
        public IpScanHostResult Result { get; set; }
    }
}
