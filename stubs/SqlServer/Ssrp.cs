// Part of a stand-in for SQL Server, used because no SQL Server can run on this machine.
// Stands in for the SQL Server Browser: answers SQL Server Resolution Protocol ([MC-SQLR]) requests for this server's
// one instance (the default instance, MSSQLSERVER) on a UDP port of 127.0.0.1 (1434, the browser's port, unless the
// command line names another). CLNT_BCAST_EX and CLNT_UCAST_EX are answered with the instance; CLNT_UCAST_INST only
// when it names the instance; each answer is an SVR_RESP.
using System;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace SqlServerStandIn
{
    sealed class SsrpResponder
    {
        const byte ClntBcastEx = 0x02, ClntUcastEx = 0x03, ClntUcastInst = 0x04, SvrResp = 0x05;
        const string InstanceName = "MSSQLSERVER";
        readonly Server server;
        readonly UdpClient udp;

        /// <summary>Binds the UDP port; throws a SocketException when another program holds it.</summary>
        public SsrpResponder(Server server, int port)
        {
            this.server = server;
            udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, port));
            new Thread(Serve) { IsBackground = true }.Start();
        }

        void Serve()
        {
            while (true)
            {
                var remote = new IPEndPoint(IPAddress.Any, 0);
                byte[] request;
                try { request = udp.Receive(ref remote); }
                catch (SocketException) { continue; }
                if (request.Length == 0) continue;
                bool answer = request[0] == ClntBcastEx || request[0] == ClntUcastEx
                    || (request[0] == ClntUcastInst && Encoding.Default.GetString(request, 1, request.Length - 1).TrimEnd('\0').Equals(InstanceName, StringComparison.OrdinalIgnoreCase));
                if (!answer) continue;
                var data = Encoding.Default.GetBytes($"ServerName;{server.ServerName};InstanceName;{InstanceName};IsClustered;No;Version;{Server.ProductVersion};tcp;{server.Port};;");
                var reply = new byte[3 + data.Length];
                reply[0] = SvrResp;
                reply[1] = (byte)data.Length;
                reply[2] = (byte)(data.Length >> 8);
                Array.Copy(data, 0, reply, 3, data.Length);
                try { udp.Send(reply, reply.Length, remote); }
                catch (SocketException) { }
            }
        }
    }
}
