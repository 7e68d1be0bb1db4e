using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace Melretro.Tests.Infrastructure
{
    /// <summary>
    /// Runs the SQL Server stand-in (stubs/SqlServer) on a free loopback port with an empty data folder.
    /// </summary>
    public sealed class StandInSqlServer : IDisposable
    {
        private readonly Process process;

        public StandInSqlServer() : this(null)
        {
        }

        /// <summary>
        /// A stand-in that reports the given product version (major.minor.build.revision), and
        /// answers SSRP (the SQL Server Browser's protocol) on the UDP port (0: on 1434, when it is
        /// free).
        /// </summary>
        internal StandInSqlServer(string productVersion, int ssrpPort = 0)
        {
            Port = FreePort();
            DataFolder = Path.Combine(Path.GetTempPath(), "melretro-sql-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(DataFolder);
            SaPassword = "Sa-" + Guid.NewGuid().ToString("N");
            process = Start("mono", string.Format("\"{0}\" {1} \"{2}\" {3}", RepoPath("stubs/SqlServer/bin/Debug/net48/SqlServer.exe"), Port, DataFolder, ssrpPort == 0 ? "" : ssrpPort.ToString()),
                info =>
                {
                    info.EnvironmentVariables["MSSQL_SA_PASSWORD"] = SaPassword;
                    if (productVersion != null) info.EnvironmentVariables["MSSQL_PRODUCT_VERSION"] = productVersion;
                });
            WaitFor(TimeSpan.FromSeconds(30), () =>
            {
                using (var client = new TcpClient())
                {
                    client.Connect(IPAddress.Loopback, Port);
                    return true;
                }
            });
        }

        public int Port { get; private set; }

        public string DataFolder { get; private set; }

        /// <summary>The password of the sa login, which the stand-in takes from MSSQL_SA_PASSWORD at its first start.</summary>
        public string SaPassword { get; private set; }

        /// <summary>The instance name the product's connection infos take.</summary>
        public string InstanceName
        {
            get { return "127.0.0.1," + Port; }
        }

        /// <summary>Stops the server, keeping its data folder.</summary>
        public void Stop()
        {
            Stop(process);
        }

        public void Dispose()
        {
            Stop(process);
            Directory.Delete(DataFolder, true);
        }

        internal static string RepoPath(string relative)
        {
            string dir = AppDomain.CurrentDomain.BaseDirectory;
            while (!File.Exists(Path.Combine(dir, "Melretro.slnx")))
            {
                dir = Path.GetDirectoryName(dir.TrimEnd(Path.DirectorySeparatorChar));
            }
            return Path.Combine(dir, relative);
        }

        internal static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        internal static Process Start(string file, string arguments, Action<ProcessStartInfo> configure)
        {
            var info = new ProcessStartInfo(file, arguments)
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };
            if (configure != null) configure(info);
            var started = Process.Start(info);
            started.OutputDataReceived += (s, e) => { };
            started.ErrorDataReceived += (s, e) => { };
            started.BeginOutputReadLine();
            started.BeginErrorReadLine();
            return started;
        }

        internal static void Stop(Process running)
        {
            if (!running.HasExited)
            {
                running.Kill();
                running.WaitForExit(10000);
            }
        }

        /// <summary>Retries the check until it returns true, or throws its last error when time runs out.</summary>
        internal static void WaitFor(TimeSpan timeout, Func<bool> check)
        {
            DateTime end = DateTime.UtcNow + timeout;
            while (true)
            {
                try
                {
                    if (check()) return;
                    if (DateTime.UtcNow > end) throw new TimeoutException("The server did not become ready in time.");
                }
                catch (Exception) when (DateTime.UtcNow <= end)
                {
                }
                Thread.Sleep(250);
            }
        }
    }
}
