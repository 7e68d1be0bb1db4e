/*
 * Builds in-memory records from SqlDataReader result sets. Each collection constructor calls
 * Read() until it returns false and passes every row to the item constructor, which reads its
 * fields from the reader's current row by column name. InstanceHost links an instance to a server
 * and compares by all four of its fields. The Instance and JobSchedule collections use the same
 * read loop.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using Melretro.SQLelements.Common.Helpers;
using Melretro.SQLelements.Common.Extensions;

namespace Melretro.SQLelements.Core.Repository.Data {
    [Serializable]
    internal class InstanceHost : ICloneable {
        public string Name { get; set; }
        public int ID { get; set; }
        public int InstanceID { get; set; }
        public int ServerID { get; set; }

        public InstanceHost() {
        }

        /// <summary>
        /// Reads only the row the reader already sits on, so Read() must have been called first, as
        /// the collection constructors do.
        /// </summary>
        public InstanceHost(SqlDataReader r) {
            Name = r.ReadColumn<string>("name");
            ID = r.ReadColumn<int>("instance_host_id");
            InstanceID = r.ReadColumn<int>("instance_id");
            ServerID = r.ReadColumn<int>("server_id");
        }

        #region ICloneable Members
        /// <summary>
        /// MemberwiseClone makes a shallow copy, and every field here is a string or an int, so the
        /// copy shares nothing mutable.
        /// </summary>
        public object Clone() {
            InstanceHost sc = (InstanceHost)this.MemberwiseClone();
            return sc;
        }
        #endregion

        public override int GetHashCode() {
            return ID.GetHashCode();
        }

        /// <summary>
        /// Anything that is not an InstanceHost, null included, falls back to Object.Equals, which
        /// is reference equality and so gives false. Equal objects share an ID, which keeps the
        /// ID-only hash code consistent.
        /// </summary>
        public override bool Equals(object obj) {
            InstanceHost temp = obj as InstanceHost;
            if (temp == null) {
                return base.Equals(obj);
            } else {
                return this.ID == temp.ID && this.Name == temp.Name && this.ServerID == temp.ServerID && this.InstanceID == temp.InstanceID;
            }
        }
    }

    internal class InstanceHostCollection : List<InstanceHost> {
        public InstanceHostCollection() {
        }

        /// <summary>
        /// Consumes the whole reader: afterwards it sits past the last row, and an empty result set
        /// gives an empty list.
        /// </summary>
        public InstanceHostCollection(SqlDataReader r) : this() {
            while (r.Read()) {
                this.Add(new InstanceHost(r));
            }
        }
    }

    internal class InstanceCollection : List<Instance> {
        public InstanceCollection() {
        }

        public InstanceCollection(SqlDataReader r) : this() {
            while (r.Read()) {
                this.Add(new Instance(r));
            }
        }
    }

    internal class JobScheduleCollection : List<JobSchedule> {
        public JobScheduleCollection() {
        }

        public JobScheduleCollection(SqlDataReader r) : this() {
            while (r.Read()) {
                this.Add(new JobSchedule(r));
            }
        }
    }
}
