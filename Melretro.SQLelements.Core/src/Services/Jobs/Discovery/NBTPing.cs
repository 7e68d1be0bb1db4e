namespace Melretro.SQLelements.Core.Services.Jobs.Discovery {
    using System;
    using System.Net;
    using System.Net.Sockets;
    using System.Text;
    using System.Threading;

    using TracerX;

    /// <summary>
    /// Checks whether a host answers NetBIOS: it sends a node status request (NBSTAT for the name
    /// "*", RFC 1002 4.2.17) to UDP port 137. An answer sets the status to Pinged and, when the
    /// status has no computer name yet, gives it the host's NetBIOS computer name. No answer
    /// within the timeout leaves the status untouched.
    /// </summary>
    internal static class NBTPing {

        /// <summary>
        /// The NetBIOS name service port.
        /// </summary>
        private const int NameServicePort = 137;

        /// <summary>
        /// How long to wait for the answer.
        /// </summary>
        private const int TimeoutMilliseconds = 3000;

        /// <summary>
        /// RR type NBSTAT.
        /// </summary>
        private const int TypeNbstat = 0x0021;

        /// <summary>
        /// RR class IN.
        /// </summary>
        private const int ClassInternet = 0x0001;

        /// <summary>
        /// The log x field.
        /// </summary>
        private static readonly Logger logX = Logger.GetLogger("NBTPing");

        /// <summary>
        /// The last transaction id used; each request gets the next one.
        /// </summary>
        private static int lastTransactionId = new Random().Next(0xFFFF);

        /// <summary>
        /// Sends the node status request and returns at once. Never throws; NetBIOS has no IPv6
        /// transport, so an IPv6 address is not pinged.
        /// </summary>
        /// <param name="address">The host to ask.</param>
        /// <param name="status">Receives the outcome when an answer arrives.</param>
        public static void BeginPing(IPAddress address, DiscoverInstancesNetworkScanJob.WorkItemStatus status) {
            if (address == null || status == null || address.AddressFamily != AddressFamily.InterNetwork) {
                return;
            }

            try {
                new Request(address, status).Start();
            }
            catch (Exception ex) {
                logX.DebugFormat("NBT ping of {0} not sent: {1}", address, ex.Message);
            }
        }

        /// <summary>
        /// Builds the node status request: a 12-byte header (one question, no flags), the
        /// encoded name "*" padded with NULs, type NBSTAT and class IN.
        /// </summary>
        internal static byte[] BuildRequest(int transactionId) {
            var packet = new byte[12 + 34 + 4];
            packet[0] = (byte)(transactionId >> 8);
            packet[1] = (byte)transactionId;
            // QDCOUNT = 1
            packet[5] = 1;

            // First-level encoding (RFC 1001 14.1): each nibble of the 16-byte name becomes
            // 'A' + nibble, giving "CKAAAA...".
            var name = new byte[16];
            name[0] = (byte)'*';
            var position = 12;
            packet[position++] = 32;
            foreach (var b in name) {
                packet[position++] = (byte)('A' + (b >> 4));
                packet[position++] = (byte)('A' + (b & 0x0F));
            }

            packet[position++] = 0;
            packet[position++] = TypeNbstat >> 8;
            packet[position++] = TypeNbstat & 0xFF;
            packet[position++] = ClassInternet >> 8;
            packet[position] = ClassInternet & 0xFF;
            return packet;
        }

        /// <summary>
        /// Reads a node status answer (RFC 1002 4.2.18). Returns false when the datagram is not a
        /// positive answer to <paramref name="transactionId"/>; otherwise returns true with the
        /// first unique name of suffix 0x00 (the workstation name), or null if there is none.
        /// </summary>
        internal static bool TryParseResponse(byte[] data, int count, int transactionId, out string computerName) {
            computerName = null;
            if (count < 12) {
                return false;
            }

            // Same transaction, a response (R bit), RCODE 0, at least one answer.
            if (((data[0] << 8) | data[1]) != (transactionId & 0xFFFF)
                || (data[2] & 0x80) == 0
                || (data[3] & 0x0F) != 0
                || ((data[6] << 8) | data[7]) == 0) {
                return false;
            }

            var position = 12;
            var questions = (data[4] << 8) | data[5];
            for (var i = 0; i < questions; i++) {
                if (!SkipName(data, count, ref position)) {
                    return false;
                }

                position += 4;
            }

            if (!SkipName(data, count, ref position) || position + 10 > count) {
                return false;
            }

            var type = (data[position] << 8) | data[position + 1];
            if (type != TypeNbstat) {
                return false;
            }

            // Type, class, TTL and RDLENGTH.
            position += 10;
            if (position >= count) {
                return false;
            }

            var names = data[position++];
            for (var i = 0; i < names && position + 18 <= count; i++, position += 18) {
                var suffix = data[position + 15];
                var isGroup = (data[position + 16] & 0x80) != 0;
                if (computerName == null && suffix == 0x00 && !isGroup) {
                    var name = Encoding.ASCII.GetString(data, position, 15).TrimEnd(' ', '\0');
                    if (name.Length > 0) {
                        computerName = name;
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// Moves past a domain-style name: labels up to a zero length, or a compression pointer.
        /// </summary>
        private static bool SkipName(byte[] data, int count, ref int position) {
            while (position < count) {
                var length = data[position];
                if ((length & 0xC0) == 0xC0) {
                    position += 2;
                    return position <= count;
                }

                position++;
                if (length == 0) {
                    return true;
                }

                position += length;
            }

            return false;
        }

        /// <summary>
        /// One request: its own socket, closed on the answer or on the timeout.
        /// </summary>
        private sealed class Request {
            private readonly IPAddress address;
            private readonly DiscoverInstancesNetworkScanJob.WorkItemStatus status;
            private readonly int transactionId;
            private readonly byte[] buffer = new byte[1024];
            private Socket socket;
            private Timer timer;
            private int finished;

            public Request(IPAddress address, DiscoverInstancesNetworkScanJob.WorkItemStatus status) {
                this.address = address;
                this.status = status;
                transactionId = Interlocked.Increment(ref lastTransactionId) & 0xFFFF;
            }

            public void Start() {
                try {
                    socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
                    socket.Bind(new IPEndPoint(IPAddress.Any, 0));
                    socket.SendTo(BuildRequest(transactionId), new IPEndPoint(address, NameServicePort));
                    timer = new Timer(OnTimeout, null, TimeoutMilliseconds, Timeout.Infinite);
                    Receive();
                }
                catch {
                    Finish();
                    throw;
                }
            }

            private void Receive() {
                EndPoint remote = new IPEndPoint(IPAddress.Any, 0);
                socket.BeginReceiveFrom(buffer, 0, buffer.Length, SocketFlags.None, ref remote, OnReceived, null);
            }

            private void OnTimeout(object unused) {
                if (Finish()) {
                    logX.VerboseFormat("NBT ping of {0}: no answer", address);
                }
            }

            private void OnReceived(IAsyncResult ar) {
                try {
                    EndPoint remote = new IPEndPoint(IPAddress.Any, 0);
                    var count = socket.EndReceiveFrom(ar, ref remote);
                    var from = remote as IPEndPoint;
                    string computerName;
                    if (from == null || !from.Address.Equals(address)
                        || !TryParseResponse(buffer, count, transactionId, out computerName)) {
                        // Not the answer: keep waiting until the timeout.
                        Receive();
                        return;
                    }

                    if (!Finish()) {
                        return;
                    }

                    if (!string.IsNullOrEmpty(computerName) && string.IsNullOrEmpty(status.computerName)) {
                        status.computerName = computerName;
                    }

                    status.Pinged = true;
                    logX.VerboseFormat("NBT ping of {0}: answered as {1}", address, computerName);
                }
                catch (ObjectDisposedException) {
                    // Closed by the timeout.
                }
                catch (Exception ex) {
                    // E.g. an ICMP port-unreachable reported as a reset: no NetBIOS answer.
                    if (Finish()) {
                        logX.VerboseFormat("NBT ping of {0}: {1}", address, ex.Message);
                    }
                }
            }

            /// <summary>
            /// Closes the socket and the timer; returns true only for the first call.
            /// </summary>
            private bool Finish() {
                if (Interlocked.Exchange(ref finished, 1) != 0) {
                    return false;
                }

                try {
                    if (timer != null) {
                        timer.Dispose();
                    }
                }
                catch {
                }

                try {
                    if (socket != null) {
                        socket.Close();
                    }
                }
                catch {
                }

                return true;
            }
        }
    }
}
