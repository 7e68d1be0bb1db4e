/*
 * Represents a server row read from a SqlDataReader and builds the stored-procedure parameters
 * that send its name, DNS host name and domain. Hashing uses ID only, while Equals also compares
 * the three strings, so equal servers always share a hash code, but servers with the same ID and
 * different names are unequal.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using Melretro.SQLelements.Common.Extensions;
using Melretro.SQLelements.Common.Helpers;

namespace Melretro.SQLelements.Core.Repository.Data
{
	[Serializable]
	internal class Server : ICloneable
	{
		public int ID { get; set; }
		public string Name { get; set; }
		public string DnsHostName { get; set; }
		public string Domain { get; set; }

		public Server()
			: base() { }

		// this constructor is used to populate the collection returned by Select procedures
		public Server(SqlDataReader r)
		{
			ID = r.ReadColumn<int>("server_id");
			Name = r.ReadColumn<string>("name");
			DnsHostName = r.ReadColumn<string>("dns_host_name");
			Domain = r.ReadColumn<string>("domain");
		}

		public object Clone()
		{
			var s = MemberwiseClone() as Server;
			return s;
		}

		public override int GetHashCode()
		{
			return ID.GetHashCode();
		}

		public override bool Equals(object obj)
		{
			var s = obj as Server;
			if (null == s) return base.Equals(obj);
			return Name == s.Name && DnsHostName == s.DnsHostName && Domain == s.Domain && ID == s.ID;
		}

		#region stored proc helpers
		/// <summary>
		/// Builds the three standard parameters, then appends p only when it is not null, giving a
		/// fresh list on each call.
		/// </summary>
		public List<SqlParameter> GetSqlParameters(SqlParameter p)
		{
			var parameters = GetSqlParameters();

			if (null != p)
				parameters.Add(p);

			return parameters;
		}

		/// <summary>
		/// Each value is trimmed and null or empty becomes an empty string, so " web01 " is sent as
		/// "web01"; all three are NVarChar of size 256, and ID is not among them.
		/// </summary>
		public List<SqlParameter> GetSqlParameters()
		{
			return new List<SqlParameter>
			       	{
			       		SqlServerHelper.NewParameter("@name", System.Data.SqlDbType.NVarChar, 256, string.IsNullOrEmpty(Name) ? "" : Name.Trim()),
			       		SqlServerHelper.NewParameter("@dns_host_name", System.Data.SqlDbType.NVarChar, 256, string.IsNullOrEmpty(DnsHostName) ? "" : DnsHostName.Trim()),
			       		SqlServerHelper.NewParameter("@domain", System.Data.SqlDbType.NVarChar, 256, string.IsNullOrEmpty(Domain) ? "" : Domain.Trim())
			       	};
		}
		#endregion
	}
}
