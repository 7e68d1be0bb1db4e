/*
 * Represents an inclusive range of IPv4 addresses and answers membership, overlap and containment
 * queries by turning addresses into longs with ToLong. ToLong puts the first octet in the most
 * significant byte, so numeric order matches address order. GetAddresses enumerates the range
 * lazily. Ranges are equal when both endpoints match, and they sort by start, then end.
 */
namespace Melretro.SQLelements.Core.Services.Jobs.Discovery {
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.Net;

    using TracerX;

    public class IPAddressRange : IComparable<IPAddressRange> {

        /// <summary>
        /// Shared logger for the conversion errors that GetAddresses reports.
        /// </summary>
        static private Logger logX = Logger.GetLogger("IPAddressRange");

        public IPAddressRange() {
        }

        public IPAddressRange(long startAddress, long endAddress) {
            StartAddress = new IPAddress(startAddress);
            EndAddress = new IPAddress(endAddress);
        }

        public IPAddressRange(IPAddress startAddress, IPAddress endAddress) {
            StartAddress = startAddress;
            EndAddress = endAddress;
        }

        public IPAddressRange(string startAddress) : this(startAddress, startAddress) {
        }

        public IPAddressRange(string startAddress, string endAddress) {
            StartAddress = IPAddress.Parse(startAddress);
            EndAddress = IPAddress.Parse(endAddress);
        }

        public IPAddress StartAddress { get; set; }

        public IPAddress EndAddress { get; set; }

        public IEnumerable<IPAddress> GetAddresses() {
            var start = ToLong(StartAddress);
            var end = ToLong(EndAddress);

            IPAddress next = null;
            while (start <= end) {
                long hton = 0;
                try {
                    hton = (uint)IPAddress.HostToNetworkOrder((int)start);
                    next = new IPAddress(hton);
                } catch (Exception) {
                    // A failed conversion is logged with the current value and the last address
                    // built, and the loop continues.
                    logX.Error("IPAddressRange iterator upchucking for {0} last address was {1}", start, (object)next ?? "<null>");
                }

                yield return next;

                start++;
            }
        }

        /// <summary>
        /// The other range's two end points are tested against this range, and this range's start
        /// against the other range. A null range gives false.
        /// </summary>
        public bool Overlaps(IPAddressRange range) {
            if (range == null) {
                return false;
            }

            // The third test catches a range that encloses this one, since then neither of its
            // ends falls inside this range.
            return GetContains(range.StartAddress) || GetContains(range.EndAddress) || range.GetContains(StartAddress);
        }

        public bool Contains(IPAddressRange range) {
            return GetContains(range.StartAddress) &&
                   GetContains(range.EndAddress);
        }

        public bool GetContains(IPAddress address) {
            var a = ToLong(address);

            var s = ToLong(StartAddress);
            if (a < s) {
                return false;
            }

            var e = ToLong(EndAddress);
            if (a > e) {
                return false;
            }

            return true;
        }

        public long ToLong(IPAddress address) {
            var bytes = address.GetAddressBytes();
            return ((long)bytes[0] << 24) |
                   ((long)bytes[1] << 16) |
                   ((long)bytes[2] << 8) |
                   bytes[3];
        }

        public override bool Equals(object obj) {
            var range = obj as IPAddressRange;
            return range != null &&
                   StartAddress.Equals(range.StartAddress) &&
                   EndAddress.Equals(range.EndAddress);
        }

        /// <summary>
        /// Hashes the start:end text, so ranges that are equal under Equals get the same hash.
        /// </summary>
        public override int GetHashCode() {
            var text = StartAddress.ToString() + ":" + EndAddress.ToString();
            return text.GetHashCode();
        }

        #region IComparable<IPAddressRange>

        /// <summary>
        /// Orders by start address, then by end address when the starts match; a null other throws.
        /// </summary>
        public int CompareTo(IPAddressRange other) {
            int compare;

            var start = ToLong(StartAddress);
            compare = start.CompareTo(ToLong(other.StartAddress));

            if (compare == 0) {
                compare = ToLong(EndAddress).CompareTo(ToLong(other.EndAddress));
            }

            return compare;
        }

        #endregion // IComparable<IPAddressRange>
    }
}
