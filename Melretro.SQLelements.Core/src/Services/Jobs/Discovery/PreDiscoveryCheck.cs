namespace Melretro.SQLelements.Core.Services.Jobs.Discovery {
    using System;
    using System.IO;
    using System.Linq;
    using System.Net;
    using System.Net.Sockets;
    using System.Threading;

    using Melretro.SQLelements.Common;

    using TracerX;

    /// <summary>
    /// Checks whether a SQL Server listens on a TCP port: it connects, sends a TDS PRELOGIN
    /// ([MS-TDS] 2.2.6.5) and reads the server version from the answer. No login is attempted.
    /// Each probe runs asynchronously and ends with exactly one OnPreDiscoveryCheckComplete.
    /// </summary>
    public sealed class PreDiscoveryCheck {

        /// <summary>
        /// The time a probe may take, from connect to the end of the PRELOGIN answer.
        /// </summary>
        private const int TimeoutMilliseconds = 5000;

        /// <summary>
        /// TDS packet type of a PRELOGIN request.
        /// </summary>
        private const byte PacketPrelogin = 0x12;

        /// <summary>
        /// TDS packet type of a server answer (tabular result).
        /// </summary>
        private const byte PacketTabularResult = 0x04;

        /// <summary>
        /// Status bit of the last packet of a message.
        /// </summary>
        private const byte StatusEndOfMessage = 0x01;

        /// <summary>
        /// The size of a TDS packet header.
        /// </summary>
        private const int HeaderSize = 8;

        /// <summary>
        /// A PRELOGIN answer is a few dozen bytes; anything beyond this is not SQL Server.
        /// </summary>
        private const int MaxResponseSize = 65536;

        /// <summary>
        /// PRELOGIN option tokens.
        /// </summary>
        private const byte OptionVersion = 0x00;
        private const byte OptionEncryption = 0x01;
        private const byte OptionInstOpt = 0x02;
        private const byte OptionThreadId = 0x03;
        private const byte OptionTerminator = 0xFF;

        /// <summary>
        /// ENCRYPTION value: encryption is not supported by this client.
        /// </summary>
        private const byte EncryptNotSup = 0x02;

        /// <summary>
        /// The log x field.
        /// </summary>
        private static readonly Logger logX = Logger.GetLogger("PreDiscoveryCheck");

        private readonly string host;
        private readonly int port;
        private readonly object state;
        private readonly byte[] buffer = new byte[4096];
        private readonly MemoryStream received = new MemoryStream();
        private readonly ManualResetEventSlim returned = new ManualResetEventSlim(false);
        private Socket socket;
        private Timer timer;
        private int completed;

        private PreDiscoveryCheck(string host, int port, object state) {
            this.host = host;
            this.port = port;
            this.state = state;
        }

        /// <summary>
        /// Raised once for every probe that BeginVersionTcp started, on success and on failure,
        /// on a pool thread, and never before BeginVersionTcp has returned the probe (a refused
        /// connect may fail at once, before its caller has counted the probe). The sender is the
        /// probe.
        /// </summary>
        public static event EventHandler<PreDiscoveryCheckCompleteEventArgs> OnPreDiscoveryCheckComplete;

        /// <summary>
        /// Starts a probe of <paramref name="host"/>:<paramref name="port"/>. Returns the probe, or
        /// null when it could not be started (the host does not resolve, the port is out of range);
        /// no event is raised for a probe that did not start.
        /// </summary>
        /// <param name="host">An IP address or a host name.</param>
        /// <param name="port">The TCP port.</param>
        /// <param name="state">Passed back in the event arguments.</param>
        public static PreDiscoveryCheck BeginVersionTcp(string host, int port, object state) {
            if (string.IsNullOrEmpty(host) || port <= 0 || port > IPEndPoint.MaxPort) {
                return null;
            }

            var probe = new PreDiscoveryCheck(host, port, state);
            var started = probe.Start();
            probe.returned.Set();
            return started ? probe : null;
        }

        /// <summary>
        /// Resolves the host, arms the timeout and starts the connect.
        /// </summary>
        private bool Start() {
            try {
                IPAddress address;
                if (!IPAddress.TryParse(host, out address)) {
                    var addresses = Dns.GetHostAddresses(host);
                    address = addresses.FirstOrDefault(a => a.AddressFamily == AddressFamily.InterNetwork)
                              ?? addresses.FirstOrDefault();
                    if (address == null) {
                        return false;
                    }
                }

                socket = new Socket(address.AddressFamily, SocketType.Stream, ProtocolType.Tcp) { NoDelay = true };
                timer = new Timer(OnTimeout, null, TimeoutMilliseconds, Timeout.Infinite);
                socket.BeginConnect(new IPEndPoint(address, port), OnConnected, null);
                return true;
            }
            catch (Exception ex) {
                // If the timeout fired first, the probe has already raised its event and counts
                // as started; otherwise it is marked complete so that the timer raises nothing.
                if (Interlocked.Exchange(ref completed, 1) != 0) {
                    return true;
                }

                logX.DebugFormat("TCP probe of {0}:{1} not started: {2}", host, port, ex.Message);
                Close();
                return false;
            }
        }

        private void OnTimeout(object unused) {
            Complete(false, null, "timed out");
        }

        /// <summary>
        /// Sends the PRELOGIN once connected and starts reading the answer.
        /// </summary>
        private void OnConnected(IAsyncResult ar) {
            try {
                socket.EndConnect(ar);
                var request = BuildPrelogin();
                socket.Send(request, 0, request.Length, SocketFlags.None);
                socket.BeginReceive(buffer, 0, buffer.Length, SocketFlags.None, OnReceived, null);
            }
            catch (Exception ex) {
                Complete(false, null, ex.Message);
            }
        }

        /// <summary>
        /// Collects the answer until its last packet has arrived, then reads the version from it.
        /// </summary>
        private void OnReceived(IAsyncResult ar) {
            try {
                var count = socket.EndReceive(ar);
                if (count <= 0) {
                    Complete(false, null, "connection closed by the server");
                    return;
                }

                received.Write(buffer, 0, count);
                if (received.Length > MaxResponseSize) {
                    Complete(false, null, "answer too long");
                    return;
                }

                byte[] payload;
                string error;
                if (!TryReadMessage(received.ToArray(), out payload, out error)) {
                    if (error != null) {
                        Complete(false, null, error);
                        return;
                    }

                    // The message is not complete yet.
                    socket.BeginReceive(buffer, 0, buffer.Length, SocketFlags.None, OnReceived, null);
                    return;
                }

                var version = ReadVersion(payload);
                Complete(version != null, version, version == null ? "no valid PRELOGIN answer" : null);
            }
            catch (Exception ex) {
                Complete(false, null, ex.Message);
            }
        }

        /// <summary>
        /// Raises the event for this probe once, and closes the socket.
        /// </summary>
        private void Complete(bool isSuccess, string version, string failure) {
            if (Interlocked.Exchange(ref completed, 1) != 0) {
                return;
            }

            Close();
            if (isSuccess) {
                logX.DebugFormat("TCP probe of {0}:{1}: SQL Server {2}", host, port, version);
            }
            else {
                logX.VerboseFormat("TCP probe of {0}:{1} failed: {2}", host, port, failure);
            }

            ThreadPool.QueueUserWorkItem(unused => {
                returned.Wait();
                var handler = OnPreDiscoveryCheckComplete;
                if (handler == null) {
                    return;
                }

                try {
                    handler(this, new PreDiscoveryCheckCompleteEventArgs(state, isSuccess, version, port));
                }
                catch (Exception ex) {
                    ExceptionLogger.Log(logX, "PreDiscoveryCheck completion handler failed", ex);
                }
            });
        }

        private void Close() {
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
        }

        /// <summary>
        /// Builds the PRELOGIN message: VERSION, ENCRYPTION (not supported), INSTOPT (empty, so
        /// the server does not check an instance name), THREADID and the terminator, in one
        /// packet.
        /// </summary>
        internal static byte[] BuildPrelogin() {
            var clientVersion = typeof(PreDiscoveryCheck).Assembly.GetName().Version;
            var build = Math.Max(0, clientVersion.Build);
            var threadId = Thread.CurrentThread.ManagedThreadId;

            var options = new[] {
                new { Token = OptionVersion, Data = new byte[] { (byte)clientVersion.Major, (byte)clientVersion.Minor, (byte)(build >> 8), (byte)build, 0, 0 } },
                new { Token = OptionEncryption, Data = new[] { EncryptNotSup } },
                new { Token = OptionInstOpt, Data = new byte[] { 0 } },
                new { Token = OptionThreadId, Data = new[] { (byte)(threadId >> 24), (byte)(threadId >> 16), (byte)(threadId >> 8), (byte)threadId } }
            };

            // Each option entry is token, offset and length (both big-endian), then the terminator.
            var offset = options.Length * 5 + 1;
            var payload = new MemoryStream();
            var data = new MemoryStream();
            foreach (var option in options) {
                payload.WriteByte(option.Token);
                payload.WriteByte((byte)(offset >> 8));
                payload.WriteByte((byte)offset);
                payload.WriteByte((byte)(option.Data.Length >> 8));
                payload.WriteByte((byte)option.Data.Length);
                data.Write(option.Data, 0, option.Data.Length);
                offset += option.Data.Length;
            }

            payload.WriteByte(OptionTerminator);
            data.WriteTo(payload);

            var length = HeaderSize + (int)payload.Length;
            var packet = new byte[length];
            packet[0] = PacketPrelogin;
            packet[1] = StatusEndOfMessage;
            packet[2] = (byte)(length >> 8);
            packet[3] = (byte)length;
            // SPID (4-5) is 0, PacketID starts at 1, Window (7) is 0.
            packet[6] = 1;
            Array.Copy(payload.ToArray(), 0, packet, HeaderSize, (int)payload.Length);
            return packet;
        }

        /// <summary>
        /// Joins the packets of one server message. Returns false with a null error while the
        /// last packet has not arrived, and false with an error when the bytes are not TDS.
        /// </summary>
        internal static bool TryReadMessage(byte[] bytes, out byte[] payload, out string error) {
            payload = null;
            error = null;
            var message = new MemoryStream();
            var position = 0;
            while (position + HeaderSize <= bytes.Length) {
                var type = bytes[position];
                var status = bytes[position + 1];
                var length = (bytes[position + 2] << 8) | bytes[position + 3];
                if (type != PacketTabularResult || length < HeaderSize) {
                    error = string.Format("not a TDS answer (type 0x{0:X2}, length {1})", type, length);
                    return false;
                }

                if (position + length > bytes.Length) {
                    return false;
                }

                message.Write(bytes, position + HeaderSize, length - HeaderSize);
                position += length;
                if ((status & StatusEndOfMessage) != 0) {
                    payload = message.ToArray();
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Reads the VERSION option of a PRELOGIN answer as "major.minor.build" (e.g. "13.0.1601"):
        /// byte 0 is the major version, byte 1 the minor, bytes 2-3 the build, big-endian. Returns
        /// null when the option list is malformed, has no terminator or no VERSION.
        /// </summary>
        internal static string ReadVersion(byte[] payload) {
            string version = null;
            var position = 0;
            while (position < payload.Length) {
                var token = payload[position];
                if (token == OptionTerminator) {
                    return version;
                }

                if (position + 5 > payload.Length) {
                    return null;
                }

                var offset = (payload[position + 1] << 8) | payload[position + 2];
                var length = (payload[position + 3] << 8) | payload[position + 4];
                if (offset + length > payload.Length) {
                    return null;
                }

                if (token == OptionVersion) {
                    if (length < 4) {
                        return null;
                    }

                    var build = (payload[offset + 2] << 8) | payload[offset + 3];
                    version = string.Format("{0}.{1}.{2}", payload[offset], payload[offset + 1], build);
                }

                position += 5;
            }

            // The option list ended without a terminator.
            return null;
        }

        /// <summary>
        /// The outcome of one probe.
        /// </summary>
        public class PreDiscoveryCheckCompleteEventArgs : EventArgs {

            public PreDiscoveryCheckCompleteEventArgs(object state, bool isSuccess, string version, int port) {
                State = state;
                IsSuccess = isSuccess;
                Version = version;
                Port = port;
            }

            /// <summary>
            /// The state given to BeginVersionTcp.
            /// </summary>
            public object State { get; private set; }

            /// <summary>
            /// True when the port answered with a valid PRELOGIN.
            /// </summary>
            public bool IsSuccess { get; private set; }

            /// <summary>
            /// The server version, e.g. "13.0.1601"; null unless IsSuccess.
            /// </summary>
            public string Version { get; private set; }

            /// <summary>
            /// The port that was probed.
            /// </summary>
            public int Port { get; private set; }
        }
    }
}
