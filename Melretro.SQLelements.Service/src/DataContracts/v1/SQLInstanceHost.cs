/*
 * Exposes an instance host record as a data contract, converting the internal InstanceHost to and
 * from this shape. On the way in the instance reference goes through
 * InstanceManager.GetUnifiedInstanceID, and on the way out through GetProductInstanceID. ID, Name
 * and ServerID are copied unchanged both ways.
 */
using System;
using System.Configuration.Install;
using System.Runtime.Serialization;
using Melretro.SQLelements.Common.Helpers;
using Melretro.SQLelements.Core;
using Melretro.SQLelements.Core.Repository.Data;

namespace Melretro.SQLelements.Service.DataContracts.v1
{
    [DataContract]
    public class SQLInstanceHost
    {
        public SQLInstanceHost()
        {

        }

        /// <summary>
        /// A null host gives an object with default values (ID, instance and server 0, Name null)
        /// rather than an exception.
        /// </summary>
        internal SQLInstanceHost(InstanceHost h)
        {
            if(h == null)
            {
                return;
            }

            ID = h.ID;
            Name = h.Name;
            UnifiedInstanceID = InstanceManager.GetUnifiedInstanceID(h.InstanceID);
            ServerID = h.ServerID;
        }
        
        [DataMember(Order = 1)]
        public int ID { get; set; }
        
        [DataMember(Order = 2)]
        public string Name { get; set; }

        /// <summary>
        /// Serialized data names this field InstanceID, even though the property holds the value
        /// from GetUnifiedInstanceID.
        /// </summary>
        [DataMember(Order = 3, Name="InstanceID")]
        public int UnifiedInstanceID { get; set; }

        [DataMember(Order = 4)]
        public int ServerID { get; set; }

        internal InstanceHost ToInstanceHost()
        {
            // Only InstanceID is converted back; the other three properties pass through as they
            // are.
            return new InstanceHost
                       {
                           ID = ID,
                           Name = Name,
                           InstanceID = InstanceManager.GetProductInstanceID(UnifiedInstanceID),
                           ServerID = ServerID
                       };
        }

        public override bool Equals(object obj)
        {
            return Equals(obj as SQLInstanceHost);
        }

        public bool Equals(SQLInstanceHost obj)
        {
            if (obj == null)
            {
                return base.Equals(obj);
            }

            // All four properties must match; Name uses ordinal string equality.
            return ID == obj.ID
                && UnifiedInstanceID == obj.UnifiedInstanceID
                && ServerID == obj.ServerID
                && Name == obj.Name;
        }

        public override int GetHashCode()
        {
            // Equal hosts have equal names, so a hash on Name alone agrees with Equals.
            return Name.GetHashCode();
        }
    }
}
