/*
 * WCF data contracts that carry discovery settings (domains, IP ranges and ports) by wrapping the
 * core discovery objects. Each data member forwards its get and set straight to the wrapped
 * object, so serializing reads the core object and deserializing writes into it.
 * DataContractSerializer does not run constructors, so each class creates its wrapped object in an
 * OnDeserializing callback before any member is assigned. Passwords cross the wire through
 * EncryptedPassword with an "enc:" prefix, and GetWrappedObject hands the filled core object back
 * to service code.
 */
using System;
using System.Runtime.Serialization;
using Melretro.SQLelements.Core.Services.Jobs.Discovery;
using Melretro.SQLelements.Service.Common;
using System.Net;
using Melretro.SQLelements.Service.DataContracts.v1;

namespace Melretro.SQLelements.Service.DataContracts.v1
{
    [DataContract]
    public class DiscoveryDomain : IExtensibleDataObject
    {
        /// <summary>
        /// Every property dereferences this field, so it must be set, by the constructor or the
        /// deserializing callback, before any member is touched.
        /// </summary>
        private DiscoverDomain item;

        public DiscoveryDomain(DiscoverDomain item)
        {
            this.item = item;
        }

        [DataMember]
        public int Id { get { return item.Id; } set { item.Id = value; } }
        [DataMember]
        public string Name { get { return item.Name; } set { item.Name = value; } }
        [DataMember]
        public string DnsName { get { return item.DnsName; } set { item.DnsName = value; } }
        [DataMember]
        public bool Enabled { get { return item.Enabled; } set { item.Enabled = value; } }
        [DataMember]
        public string Forest { get { return item.Forest; } set { item.Forest = value; } }
        [DataMember]
        public string Parent { get { return item.Parent; } set { item.Parent = value; } }
        /// <summary>
        /// This has no DataMember and no setter, so it is never serialized and clients cannot set
        /// it.
        /// </summary>
        public string LastErrorMessage { get { return item.LastErrorMessage; } }
        [DataMember]
        public string UserName { get { return item.UserName; } set { item.UserName = value; } }
        /// <summary>
        /// This is not a DataMember, so plain text only comes in through the EncryptedPassword
        /// setter and is never sent out.
        /// </summary>
        public string Password { get { return item.Password; } set { item.Password = value; } }

        [DataMember]
        public string EncryptedPassword
        {
            // The prefix marks the outgoing value as already encrypted, so a client that sends it
            // back unchanged goes through the SetEncryptedPassword branch instead of being stored
            // as a plain password.
            get { return "enc:" + item.GetEncryptedPassword(); }
            set
            {
                if (!String.IsNullOrEmpty(value))
                {
                    // For example, "enc:abc" stores "abc" through SetEncryptedPassword, "abc" is
                    // stored as a plain password, and null or "" clears the password.
                    if (value.StartsWith("enc:"))
                        item.SetEncryptedPassword(value.Substring(4));
                    else
                        Password = value;
                }
                else Password = null;
            }
        }

        public DiscoverDomain GetWrappedObject()
        {
            return item;
        }

        /// <summary>
        /// This runs before any DataMember setter, so the setters below find an object to write
        /// into.
        /// </summary>
        [OnDeserializing]
        private void deserialization_initwrapper(StreamingContext c)
        {
            // The domain is built with an empty string, and the deserialized members then
            // overwrite its fields.
            this.item = new DiscoverDomain(String.Empty);
        }

        /// <summary>
        /// This keeps members the contract does not know, so they survive a round trip.
        /// </summary>
        public ExtensionDataObject ExtensionData { get; set; }
    }

    [DataContract]
    public class DiscoveryIpRange : IExtensibleDataObject
    {
        private DiscoverIpRange item;

        public DiscoveryIpRange(DiscoverIpRange item)
        {
            this.item = item;
        }

        [DataMember]
        public int Id { get { return item.Id; } set { item.Id = value; } }
        [DataMember]
        public string StartAddress { get { return item.StartAddress.ToString(); } set { item.StartAddress = IPAddress.Parse(value); } }
        [DataMember]
        public string EndAddress { get { return item.EndAddress.ToString(); } set { item.EndAddress = IPAddress.Parse(value); } }
        [DataMember]
        public bool Enabled { get { return item.Enabled; } set { item.Enabled = value; } }

        [DataMember]
        public bool ScanBrowser { get { return item.ScanBrowser; } set { item.ScanBrowser = value; } }
        [DataMember]
        public bool ScanTcp { get { return item.ScanTcp; } set { item.ScanTcp = value; } }
        [DataMember]
        public bool ScanRegistry { get { return item.ScanRegistry; } set { item.ScanRegistry = value; } }
        [DataMember]
        public bool ScanWmi { get { return item.ScanWmi; } set { item.ScanWmi = value; } }
        [DataMember]
        public bool ScanScm { get { return item.ScanScm; } set { item.ScanScm = value; } }

        [DataMember]
        public string UserName { get { return item.UserName; } set { item.UserName = value; } }
        [DataMember]
        public string EncryptedPassword
        {
            // This uses the same prefix rule as the domain contract, but it writes item.Password
            // directly.
            get { return "enc:" + item.GetEncryptedPassword(); }
            set
            {
                if (!String.IsNullOrEmpty(value))
                {
                    if (value.StartsWith("enc:"))
                        item.SetEncryptedPassword(value.Substring(4));
                    else
                        item.Password = value;
                }
                else item.Password = null;
            }
        }

        [DataMember]
        public DateTime? LastScanned { get { return item.LastScanned; } set { item.LastScanned = value; } }

        public DiscoverIpRange GetWrappedObject()
        {
            return item;
        }

        [OnDeserializing]
        private void deserialization_initwrapper(StreamingContext c)
        {
            this.item = new DiscoverIpRange();
        }

        public ExtensionDataObject ExtensionData { get; set; }
    }

    [DataContract]
    public class DiscoveryPort : IExtensibleDataObject
    {
        private DiscoverPort item;

        public DiscoveryPort(DiscoverPort item)
        {
            this.item = item;
        }

        [DataMember]
        public int Port { get { return item.Port; } set { item.Port = value; } }

        [OnDeserializing]
        private void deserialization_initwrapper(StreamingContext c)
        {
            // The port starts at 0 and takes the deserialized value when the Port member is set.
            this.item = new DiscoverPort(0);
        }

        public ExtensionDataObject ExtensionData { get; set; }
    }
}
