/*
 * Wraps repository instance configuration settings as serializable data contracts.
 * SQLInstanceConfiguration copies the name, description, configured value and value in use from
 * one InstanceConfiguration. SQLInstanceConfigurationCollection builds a list of these by
 * converting each element of an InstanceConfigurationCollection, keeping the source's enumeration
 * order.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;
using Melretro.SQLelements.Core.Repository.Data;

namespace Melretro.SQLelements.Service.DataContracts.v1
{
    [DataContract]
    public class SQLInstanceConfiguration
    {
        /// <summary>
        /// The Order values fix the sequence of members when serialized: Name, Description, Value,
        /// then ValueInUse.
        /// </summary>
        [DataMember(Order = 1)]
        public string Name { get; set; }

        [DataMember(Order = 2)]
        public string Description { get; set; }

        [DataMember(Order = 3)]
        public int Value { get; set; }

        [DataMember(Order = 4)]
        public int ValueInUse { get; set; }

        public SQLInstanceConfiguration()
        {
        }

        internal SQLInstanceConfiguration(InstanceConfiguration instanceConfiguration)
        {
            // A null source leaves every property at its default, meaning null strings and zero
            // integers.
            if (instanceConfiguration != null)
            {
                Name = instanceConfiguration.Name;
                Description = instanceConfiguration.Description;
                Value = instanceConfiguration.Value;
                ValueInUse = instanceConfiguration.ValueInUse;
            }
        }
    }

    [CollectionDataContract]
    public class SQLInstanceConfigurationCollection : List<SQLInstanceConfiguration>
    {
        public SQLInstanceConfigurationCollection() { }

        internal SQLInstanceConfigurationCollection(InstanceConfigurationCollection icc)
        {
            foreach (InstanceConfiguration i in icc)
            {
                // Each source element adds exactly one entry; a null element becomes an
                // all-default item.
                Add(new SQLInstanceConfiguration(i));
            }
        }
    }
}
