namespace Melretro.SQLelements.Core.Services.Jobs.Discovery {
    using System;
    using System.Net;
    using System.Net.Sockets;
    using System.Text;

    using Melretro.SQLelements.Common;

    using TracerX;

    /// <summary>
    /// Asks SQL Server Browser services for their instances over SSRP ([MC-SQLR]). One UDP socket
    /// sends every query and receives every answer, so answers from many hosts arrive through
    /// OnInstanceDiscovered while queries are still being sent.
    /// </summary>
    public class SsrpClient : IDisposable {

        /// <summary>
        /// CLNT_UCAST_EX: asks one host for all of its instances.
        /// </summary>
        private const byte ClntUcastEx = 0x03;

        /// <summary>
        /// SVR_RESP: the first byte of every browser answer.
        /// </summary>
        private const byte SvrResp = 0x05;

        /// <summary>
        /// The largest UDP datagram, so no answer is cut short.
        /// </summary>
        private const int BufferSize = 65535;

        /// <summary>
        /// The log x field.
        /// </summary>
        private static readonly Logger logX = Logger.GetLogger("SsrpClient");

        /// <summary>
        /// The address family of the socket; queries go only to addresses of this family.
        /// </summary>
        private readonly AddressFamily addressFamily;

        /// <summary>
        /// The receive buffer; only one receive is pending at a time.
        /// </summary>
        private readonly byte[] buffer = new byte[BufferSize];

        /// <summary>
        /// The socket, null until Start.
        /// </summary>
        private Socket socket;

        /// <summary>
        /// To detect redundant calls
        /// </summary>
        private volatile bool disposed;

        /// <summary>
        /// Initializes a new instance of the <see cref="SsrpClient"/> class.
        /// </summary>
        /// <param name="addressFamily">InterNetwork or InterNetworkV6.</param>
        public SsrpClient(AddressFamily addressFamily) {
            this.addressFamily = addressFamily;
        }

        /// <summary>
        /// Raised on a pool thread once for each instance in each answer.
        /// </summary>
        public event Action<SsrpDiscoveredInstance> OnInstanceDiscovered;

        /// <summary>
        /// Binds the socket to an ephemeral port and starts receiving answers.
        /// </summary>
        public void Start() {
            if (disposed) {
                throw new ObjectDisposedException("SsrpClient");
            }

            if (socket != null) {
                return;
            }

            socket = new Socket(addressFamily, SocketType.Dgram, ProtocolType.Udp);
            socket.Bind(new IPEndPoint(addressFamily == AddressFamily.InterNetworkV6 ? IPAddress.IPv6Any : IPAddress.Any, 0));
            BeginReceive();
        }

        /// <summary>
        /// Sends CLNT_UCAST_EX to the browser port (CoreSettings.SsrpPort) of <paramref name="address"/>. The answers, if
        /// any, arrive later through OnInstanceDiscovered.
        /// </summary>
        /// <exception cref="InvalidOperationException">Start was not called.</exception>
        /// <exception cref="SocketException">The query could not be sent.</exception>
        public void SendDiscover(IPAddress address) {
            if (address == null) {
                throw new ArgumentNullException("address");
            }

            if (disposed) {
                throw new ObjectDisposedException("SsrpClient");
            }

            if (socket == null) {
                throw new InvalidOperationException("SsrpClient.Start must be called before SendDiscover.");
            }

            socket.SendTo(new[] { ClntUcastEx }, new IPEndPoint(address, CoreSettings.SsrpPort));
        }

        /// <summary>
        /// Starts one asynchronous receive, unless the client is disposed.
        /// </summary>
        private void BeginReceive() {
            if (disposed) {
                return;
            }

            try {
                EndPoint remote = new IPEndPoint(addressFamily == AddressFamily.InterNetworkV6 ? IPAddress.IPv6Any : IPAddress.Any, 0);
                socket.BeginReceiveFrom(buffer, 0, buffer.Length, SocketFlags.None, ref remote, OnReceive, null);
            }
            catch (ObjectDisposedException) {
            }
            catch (Exception ex) {
                if (!disposed) {
                    ExceptionLogger.Log(logX, "SSRP receive could not be started", ex);
                }
            }
        }

        /// <summary>
        /// Handles one datagram, then waits for the next.
        /// </summary>
        private void OnReceive(IAsyncResult ar) {
            int count;
            EndPoint remote = new IPEndPoint(addressFamily == AddressFamily.InterNetworkV6 ? IPAddress.IPv6Any : IPAddress.Any, 0);
            try {
                count = socket.EndReceiveFrom(ar, ref remote);
            }
            catch (ObjectDisposedException) {
                return;
            }
            catch (SocketException ex) {
                if (disposed) {
                    return;
                }

                // Windows reports an ICMP port-unreachable for an earlier query as a reset on
                // the next receive; the socket is still usable.
                if (ex.SocketErrorCode == SocketError.ConnectionReset) {
                    BeginReceive();
                    return;
                }

                ExceptionLogger.Log(logX, "SSRP receive failed", ex);
                return;
            }

            try {
                HandleDatagram(count, remote as IPEndPoint);
            }
            catch (Exception ex) {
                ExceptionLogger.Log(logX, "SSRP answer could not be handled", ex);
            }
            finally {
                BeginReceive();
            }
        }

        /// <summary>
        /// Checks the SVR_RESP header (0x05, then the data size as a little-endian ushort),
        /// parses the data and raises OnInstanceDiscovered once per instance.
        /// </summary>
        private void HandleDatagram(int count, IPEndPoint remote) {
            if (count < 3 || buffer[0] != SvrResp) {
                logX.DebugFormat("SSRP: ignored a datagram of {0} bytes from {1}", count, remote);
                return;
            }

            var size = buffer[1] | (buffer[2] << 8);
            if (size > count - 3) {
                logX.DebugFormat("SSRP: answer from {0} announces {1} bytes but carries {2}", remote, size, count - 3);
                size = count - 3;
            }

            var text = Encoding.Default.GetString(buffer, 3, size);
            logX.VerboseFormat("SSRP: answer from {0}: {1}", remote, text);

            foreach (var instance in SsrpDiscoveredInstance.Parse(text, remote)) {
                var handler = OnInstanceDiscovered;
                if (handler == null) {
                    continue;
                }

                try {
                    handler(instance);
                }
                catch (Exception ex) {
                    ExceptionLogger.Log(logX, "SSRP instance handler failed", ex);
                }
            }
        }

        #region IDisposable Support

        /// <summary>
        /// Closes the socket; a pending receive ends without raising events.
        /// </summary>
        public void Dispose() {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Releases unmanaged and - optionally - managed resources.
        /// </summary>
        /// <param name="disposing">
        /// <c>true</c> to release both managed and unmanaged resources; <c>false</c> to release only unmanaged resources.
        /// </param>
        private void Dispose(bool disposing) {
            if (disposed) {
                return;
            }

            disposed = true;
            if (disposing && socket != null) {
                try {
                    socket.Close();
                }
                catch {
                }
            }
        }

        #endregion IDisposable Support
    }
}
