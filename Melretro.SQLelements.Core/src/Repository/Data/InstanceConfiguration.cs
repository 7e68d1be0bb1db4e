/*
 * Maps rows of instance configuration settings, each with its configured value, range, value in
 * use and description, onto InstanceConfiguration objects and collects a reader's rows into an
 * InstanceConfigurationCollection. Identity is the instance and configuration pair plus the
 * configured value.
 */
using System;
using System.Data.SqlClient;
using System.Collections.Generic;

using Melretro.SQLelements.Common.Extensions;

namespace Melretro.SQLelements.Core.Repository.Data
{
    [Serializable]
    internal class InstanceConfiguration : ICloneable
    {
        #region Properties

        public int InstanceId { get; set; }

        public int ConfigurationId { get; set; }

        public string Name { get; set; }

        public int Value { get; set; }

        public int Minimum { get; set; }

        public int Maximum { get; set; }

        public int ValueInUse { get; set; }

        public string Description { get; set; }

        #endregion

        #region Constructor

        public InstanceConfiguration()
        {
        }

        public InstanceConfiguration(SqlDataReader r)
        {
            this.InstanceId = r.ReadColumn<int>("instance_id");
            this.ConfigurationId = r.ReadColumn<int>("configuration_id");
            this.Name = r.ReadColumn<string>("name");
            this.Value = r.ReadColumn<int>("value");
            this.Minimum = r.ReadColumn<int>("minimum");
            this.Maximum = r.ReadColumn<int>("maximum");
            this.ValueInUse = r.ReadColumn<int>("value_in_use");
            this.Description = r.ReadColumn<string>("description");
        }
        #endregion

        #region ICloneable 

        public object Clone()
        {
            InstanceConfiguration config = this.MemberwiseClone() as InstanceConfiguration;

            return config;
        }
        #endregion

        public override int GetHashCode()
        {
            // XOR of the two IDs, e.g. InstanceId 3 and ConfigurationId 5 give 6, as do 5 and 3;
            // Equals then tells such pairs apart, and leaving Value out of the hash keeps it
            // consistent because equal objects already share both IDs.
            return this.InstanceId ^ this.ConfigurationId;
        }

        public override bool Equals(Object obj)
        {
            InstanceConfiguration config = obj as InstanceConfiguration;

            if (config == null)
                return base.Equals(obj);

            // Value is part of equality, so the same setting on the same instance compares unequal
            // once its configured value differs; ValueInUse is not compared.
            return InstanceId == config.InstanceId && ConfigurationId == config.ConfigurationId && Value == config.Value;
        }
    }

    internal class InstanceConfigurationCollection : List<InstanceConfiguration>
    {
        #region Constructor

        public InstanceConfigurationCollection()
        {
        }

        /// <summary>
        /// One entry per row until Read returns false.
        /// </summary>
        public InstanceConfigurationCollection(SqlDataReader r): this()
        {
            while (r.Read())
            {
                this.Add(new InstanceConfiguration(r));
            }
        }
        #endregion
    }
}
