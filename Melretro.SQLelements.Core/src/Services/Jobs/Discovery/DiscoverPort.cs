/*
 * Holds a port number and its enabled flag, read from a database row or built from a number, in
 * which case it starts enabled.
 */
namespace Melretro.SQLelements.Core.Services.Jobs.Discovery {

    using System.Data.SqlClient;
    using Melretro.SQLelements.Common.Extensions;

    public class DiscoverPort {

        public DiscoverPort(SqlDataReader reader) {
            Enabled = reader.ReadColumn<bool>("enabled");
            Port = reader.ReadColumn<int>("port");
        }

        public DiscoverPort(int port) {
            Port = port;
            Enabled = true;
        }

        public bool Enabled { get; set; }

        public int Port { get; set; }
    }
}
