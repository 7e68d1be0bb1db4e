/*
 * Models an IP range for discovery, with scan options and stored credentials, on top of
 * IPAddressRange. Rows are loaded through the SqlDataReader constructor. The address constructors
 * turn on browser, TCP and WMI scans and leave registry and SCM scans off. The password is kept in
 * one stored form: Password converts with QuickEncrypt on set and QuickDecrypt on get, while
 * GetEncryptedPassword and SetEncryptedPassword move that stored form unchanged.
 */
namespace Melretro.SQLelements.Core.Services.Jobs.Discovery {

    using System;
    using System.Data.SqlClient;
    using System.Net;
    using Melretro.SQLelements.Common.Extensions;
    using Melretro.SQLelements.Common.Helpers;

    public class DiscoverIpRange : IPAddressRange {

        /// <summary>
        /// Holds the form that Password decrypts; the reader constructor and SetEncryptedPassword
        /// store values here without conversion.
        /// </summary>
        private string password;

        public DiscoverIpRange() {
        }

        public DiscoverIpRange(SqlDataReader reader) {
            var start = reader.ReadColumn<long>("iprange_start");
            // The cast and byte swap turn a value whose most significant byte is the first octet,
            // as ToLong yields, into that address; on a little-endian host 3232235521 (0xC0A80001)
            // becomes 192.168.0.1.
            start = (uint)IPAddress.HostToNetworkOrder((int)start);
            StartAddress = new IPAddress(start);

            var end = reader.ReadColumn<long>("iprange_end");
            end = (uint)IPAddress.HostToNetworkOrder((int)end);
            EndAddress = new IPAddress(end);

            Id = reader.ReadColumn<int>("iprange_id");
            Enabled = reader.ReadColumn<bool>("enabled");
            ScanBrowser = reader.ReadColumn<bool>("scan_browser");
            ScanTcp = reader.ReadColumn<bool>("scan_tcp");
            ScanRegistry = reader.ReadColumn<bool>("scan_registry");
            ScanWmi = reader.ReadColumn<bool>("scan_wmi");
            ScanScm = reader.ReadColumn<bool>("scan_scm");
            UserName = reader.ReadColumn<string>("user");
            password = reader.ReadColumn<string>("password");
            var scanned = reader.ReadColumn<DateTime>("last_scanned");
            // A default DateTime leaves LastScanned null rather than setting a placeholder date.
            if (scanned != default(DateTime)) {
                LastScanned = scanned;
            }
        }

        public DiscoverIpRange(IPAddress startAddress, IPAddress endAddress) : base(startAddress, endAddress) {
            Enabled = true;
            ScanBrowser = true;
            ScanTcp = true;
            ScanWmi = true;
        }

        public DiscoverIpRange(string startAddress, string endAddress) : base(startAddress, endAddress) {
            Enabled = true;
            ScanBrowser = true;
            ScanTcp = true;
            ScanWmi = true;
        }

        public int Id { get; set; }

        public bool Enabled { get; set; }

        public bool ScanBrowser { get; set; }

        public bool ScanTcp { get; set; }

        public bool ScanRegistry { get; set; }

        public bool ScanWmi { get; set; }

        public bool ScanScm { get; set; }

        public DateTime? LastScanned { get; set; }

        public string UserName { get; set; }

        public string Password {
            get { return EncryptionHelper.QuickDecrypt(password); }
            set { password = EncryptionHelper.QuickEncrypt(value); }
        }

        public string GetEncryptedPassword() {
            return password;
        }

        public void SetEncryptedPassword(string value) {
            password = value;
        }
    }
}
