/*
 * Carries license and SQL Server instance data across the service boundary as data contracts,
 * built from core objects and, for instances, turned back into them. LicenseDetails is a one-way
 * copy of a LicenseSummary, while SQLInstance maps an Instance both ways through its internal
 * constructor and ToInstance. On the way out, passwords are held in a prefixed encrypted form by
 * the property setters. ToInstance decodes them with DecodePassword before building auth tokens.
 * SQLInstanceWithTags adds a Tags member to an instance and reuses the base mapping and equality.
 */
using System;
using System.Runtime.Serialization;
using Melretro.SQLelements.Common.Extensions;
using Melretro.SQLelements.Common.Helpers;
using Melretro.SQLelements.Common.Security;
using Melretro.SQLelements.Common.SqlServer;
using Melretro.SQLelements.Core;
using Melretro.SQLelements.Core.CommonLayer;
using Melretro.SQLelements.Core.Enums;
using Melretro.SQLelements.Core.Licensing;
using Melretro.SQLelements.Core.Repository.Data;

namespace Melretro.SQLelements.Service.DataContracts.v1
{
    #region License
    #region LicenseDetails
    /// <summary>
    /// Serialized view of a LicenseSummary; only members marked DataMember travel on the wire.
    /// </summary>
    [DataContract]
    public class LicenseDetails
    {
        public LicenseDetails()
        {
        }

        /// <summary>
        /// A null summary leaves every property at its default instead of throwing.
        /// </summary>
        internal LicenseDetails(LicenseSummary l)
        {
            if (l == null)
                return;
            KeyString = l.KeyString;
            Repository = l.Repository;
            Status = l.Status;
            IsTrial = l.IsTrial;
            IsPermanent = l.IsPermanent;
            Expiration = l.Expiration;
            DaysToExpire = l.DaysToExpire;
            LicensedServers = l.LicensedServers;
            MonitoredServers = l.MonitoredServers;
            LicenseAboutToExpire = l.LicenseAboutToExpire;
            Comment = l.Comment;
            IsEnterprise = l.IsEnterprise;
        }

        [DataMember]
        public string KeyString { get; set; }

        [DataMember]
        public string Repository { get; set; }

        [DataMember]
        public LicenseStatus Status { get; set; }

        [DataMember]
        public bool IsTrial { get; set; }

        [DataMember]
        public bool IsPermanent { get; set; }

        [DataMember]
        public DateTime Expiration { get; set; }

        [DataMember]
        public int DaysToExpire { get; set; }

        [DataMember]
        public int LicensedServers { get; set; }

        [DataMember]
        public int MonitoredServers { get; set; }

        [DataMember]
        public bool LicenseAboutToExpire { get; set; }

        [DataMember]
        public string Comment { get; set; }

        [DataMember]
        public bool IsEnterprise { get; set; }

        /// <summary>
        /// Any object that is not a LicenseDetails becomes null through the cast and so compares
        /// unequal.
        /// </summary>
        public override bool Equals(object obj)
        {
            return Equals(obj as LicenseDetails);
        }

        public bool Equals(LicenseDetails obj)
        {
            // With a null argument, the non-virtual base call is object reference equality against
            // null, so the result is false.
            if (obj == null)
                return base.Equals(obj);
            // Equality needs all twelve members to match, so two copies of one license taken at
            // different times differ once DaysToExpire or LicenseAboutToExpire move.
            return KeyString == obj.KeyString
                   && Repository == obj.Repository
                   && Status == obj.Status
                   && IsTrial == obj.IsTrial
                   && IsPermanent == obj.IsPermanent
                   && Expiration == obj.Expiration
                   && DaysToExpire == obj.DaysToExpire
                   && LicensedServers == obj.LicensedServers
                   && MonitoredServers == obj.MonitoredServers
                   && LicenseAboutToExpire == obj.LicenseAboutToExpire
                   && Comment == obj.Comment
                   && IsEnterprise == obj.IsEnterprise;
        }

        /// <summary>
        /// Equal objects share KeyString, so hashing on it alone agrees with Equals.
        /// </summary>
        public override int GetHashCode()
        {
            return KeyString.GetHashCode();
        }
    }

    #endregion
    #endregion
    #region SQLInstance

    /// <summary>
    /// Wire form of a monitored SQL Server instance, with its credentials, discovery dates and
    /// availability.
    /// </summary>
    [DataContract]
    public class SQLInstance
    {
        /// <summary>
        /// Holds the password as given when it already starts with "enc:", otherwise as "enc:" plus
        /// the encrypted text; null when no password is set.
        /// </summary>
        private string _sqlPasswordEncrypted;
        private string _wmiPasswordEncrypted;

        public SQLInstance()
        {
        }

        internal SQLInstance(Instance i)
        {
            if (i == null)
                return;

            // Core IDs are turned into the unified ID exposed to clients; ToInstance reverses this
            // with GetProductInstanceID.
            UnifiedInstanceID = InstanceManager.GetUnifiedInstanceID(i.ID);
            SQLServerName = i.Name;

            // IntegratedSecurity is true for every model except SQLServer, so WindowsImpersonation
            // sets both flags true.
            IntegratedSecurity = !(i.SqlAuthToken.SecurityModel == SqlServerSecurityModel.SQLServer);
            IntegratedWindowsImpersonation = (i.SqlAuthToken.SecurityModel == SqlServerSecurityModel.WindowsImpersonation);
            SQLUsername = i.SqlAuthToken.Username;
            // Assigning through the setters stores the token passwords in their "enc:" form.
            SQLPassword = i.SqlAuthToken.Password;
            WMIUsername = i.WmiAuthToken.Username;
            WMIPassword = i.WmiAuthToken.Password;
            RegisteredDate = i.RegisteredDate;
            LastUpdate = i.LastUpdate;
            FirstDiscovered = i.FirstDiscovered;
            LastDiscovered = i.LastDiscovered;
            SqlVersion = i.SqlVersion;
            SqlEdition = i.SqlEdition;
            Port = i.Port;
            ActiveHostID = i.ActiveHostID;
            UseOleForWmi = i.UseOleForWmi;
            Enabled = i.Enabled;
            Owner = i.Owner;
            Location = i.Location;
            Comments = i.Comments;
            CaseSensitive = i.CaseSensitive;
            IsIntegratedSecurityOnly = i.IsIntegratedSecurityOnly;
            ResponseTime = i.ResponseTime;
            Availability = i.Availability;
            AvailabilityCode = i.AvailabilityCode;
            AvailabilityDate = i.AvailabilityDate;
            // Runs after SqlVersion is assigned above, because the display string is derived from
            // that property.
            DisplaySqlVersion = SqlServerVersion.ToDisplayVersion(SqlVersion);
            // The state is computed from Availability and ResponseTime and exposed as its integer
            // value.
            InstanceState = (int)InstanceStateConverter.ToInstanceState(i.Availability, i.ResponseTime);
        }

        /// <summary>
        /// Order fixes member order in the serialized form, and Name makes this member appear as
        /// "ID" on the wire.
        /// </summary>
        [DataMember(Order = 1, Name = "ID")]
        public int UnifiedInstanceID { get; set; }

        [DataMember(Order = 2)]
        public string SQLServerName { get; set; }

        [DataMember(Order = 3)]
        public bool? IntegratedSecurity { get; set; }

        [DataMember(Order = 4)]
        public bool? IntegratedWindowsImpersonation { get; set; }

        [DataMember(Order = 5)]
        public string SQLUsername { get; set; }

        [DataMember(Order = 6)]
        public string SQLPassword
        {
            // The getter is internal, so callers outside the assembly can set the password but not
            // read it back.
            internal get { return _sqlPasswordEncrypted; }
            set
            {
                // Null and empty both clear the password, so ToInstance later treats it as absent.
                if (String.IsNullOrEmpty(value))
                {
                    _sqlPasswordEncrypted = null;
                    return;
                }

                // The prefix check stops double encryption. For example, "secret" becomes "enc:"
                // plus QuickEncrypt("secret"), while a value already beginning "enc:" is kept
                // unchanged.
                _sqlPasswordEncrypted = value.StartsWith("enc:") ? value : "enc:" + EncryptionHelper.QuickEncrypt(value);
            }
        }

        [DataMember(Order = 7)]
        public string WMIUsername { get; set; }

        [DataMember(Order = 8)]
        public string WMIPassword
        {
            get { return _wmiPasswordEncrypted; }
            set
            {
                if (String.IsNullOrEmpty(value))
                {
                    _wmiPasswordEncrypted = null;
                    return;
                }

                // Same rule as SQLPassword, but this getter is public and returns the prefixed
                // form.
                _wmiPasswordEncrypted = value.StartsWith("enc:") ? value : "enc:" + EncryptionHelper.QuickEncrypt(value);
            }
        }

        [DataMember(Order = 9)]
        public DateTime RegisteredDate { get; set; }

        [DataMember(Order = 10)]
        public DateTime LastUpdate { get; set; }

        [DataMember(Order = 11)]
        public DateTime FirstDiscovered { get; set; }

        [DataMember(Order = 12)]
        public DateTime LastDiscovered { get; set; }

        [DataMember(Order = 13)]
        public bool? UseOleForWmi { get; set; }

        [DataMember(Order = 14)]
        public string SqlVersion { get; set; }

        [DataMember(Order = 15)]
        public string SqlEdition { get; set; }

        [DataMember(Order = 16)]
        public int ActiveHostID { get; set; }

        [DataMember(Order = 17)]
        public bool Enabled { get; set; }

        [DataMember(Order = 18)]
        public string Owner { get; set; }

        [DataMember(Order = 19)]
        public string Location { get; set; }

        [DataMember(Order = 20)]
        public string Comments { get; set; }

        [DataMember(Order = 21)]
        public int Availability { get; set; }

        [DataMember(Order = 22)]
        public int AvailabilityCode { get; set; }

        [DataMember(Order = 23)]
        public DateTime AvailabilityDate { get; set; }

        [DataMember(Order = 24)]
        public long ResponseTime { get; set; }

        [DataMember(Order = 25)]
        public bool CaseSensitive { get; set; }

        [DataMember(Order = 26)]
        public bool IsIntegratedSecurityOnly { get; set; }

        [DataMember(Order = 27)]
        public string DisplaySqlVersion { get; set; }

        [DataMember(Order = 28)]
        public int InstanceState { get; set; }

        [DataMember(Order = 29)]
        public int Port { get; set; }

        /// <summary>
        /// Builds a core Instance from this contract and decodes both stored passwords back to
        /// plain text for the auth tokens.
        /// </summary>
        internal Instance ToInstance()
        {
            // These defaults stay in place unless both a username and a password are present.
            SqlServerAuthToken sqlAuthToken = SqlServerAuthToken.DefaultIntegrated;
            AuthToken wmiAuthToken = AuthToken.Empty;

            // A username with an empty password keeps DefaultIntegrated, whatever the
            // IntegratedSecurity flag says.
            if (!String.IsNullOrEmpty(SQLUsername) && !String.IsNullOrEmpty(SQLPassword))
            {
                string decodedSqlPassword = DecodePassword(SQLPassword);
                // The impersonation flag takes precedence. Otherwise IntegratedSecurity chooses
                // between Integrated and SQLServer.
                if (IntegratedWindowsImpersonation.IsTrue())
                    sqlAuthToken = new SqlServerAuthToken(SQLUsername, decodedSqlPassword, SqlServerSecurityModel.WindowsImpersonation);
                else
                    sqlAuthToken = new SqlServerAuthToken(SQLUsername, decodedSqlPassword,
                                                          IntegratedSecurity.IsTrue() ? SqlServerSecurityModel.Integrated : SqlServerSecurityModel.SQLServer);
            }

            // The WMI token is built only when both parts are present, otherwise it remains
            // AuthToken.Empty.
            if (!String.IsNullOrEmpty(WMIUsername) && !String.IsNullOrEmpty(WMIPassword))
                wmiAuthToken = new AuthToken(WMIUsername, DecodePassword(WMIPassword));

            // DisplaySqlVersion and InstanceState are not copied back, since the constructor
            // derives them from other fields.
            return new Instance
            {
                ID = InstanceManager.GetProductInstanceID(UnifiedInstanceID),
                Name = SQLServerName.IsNull() ? String.Empty : SQLServerName.Trim(),
                SqlAuthToken = sqlAuthToken,
                WmiAuthToken = wmiAuthToken,
                SqlVersion = SqlVersion,
                SqlEdition = SqlEdition,
                Port = Port,
                RegisteredDate = RegisteredDate,
                LastUpdate = LastUpdate,
                FirstDiscovered = FirstDiscovered,
                LastDiscovered = LastDiscovered,
                UseOleForWmi = UseOleForWmi.IsTrue(),
                ActiveHostID = ActiveHostID,
                Enabled = Enabled,
                IsIntegratedSecurityOnly = IsIntegratedSecurityOnly,
                CaseSensitive = CaseSensitive,
                Owner = Owner,
                Location = Location,
                Comments = Comments,
                ResponseTime = ResponseTime,
                Availability = Availability,
                AvailabilityCode = AvailabilityCode,
                AvailabilityDate = AvailabilityDate
            };
        }

        /// <summary>
        /// Undoes the setter encoding: null or empty gives null, text without the prefix is
        /// returned as is, and "enc:abc" gives QuickDecrypt("abc") once Substring(4) removes the
        /// four-character prefix.
        /// </summary>
        internal static string DecodePassword(string encodedPassword)
        {
            if (string.IsNullOrEmpty(encodedPassword))
                return null;

            if (!encodedPassword.StartsWith("enc:"))
                return encodedPassword;

            return EncryptionHelper.QuickDecrypt(encodedPassword.Substring(4));
        }

        public override bool Equals(object obj)
        {
            return Equals(obj as SQLInstance);
        }

        /// <summary>
        /// A null argument, including a failed cast in Equals(object), yields false.
        /// </summary>
        public bool Equals(SQLInstance obj)
        {
            if (obj == null)
                return base.Equals(obj);

            // Only identity, credentials, connection flags, name and the owner, location and
            // comments text take part. Dates, versions and availability are ignored, and passwords
            // are compared in their stored "enc:" form.
            if (UnifiedInstanceID == obj.UnifiedInstanceID
                && IntegratedWindowsImpersonation == obj.IntegratedWindowsImpersonation
                && IntegratedSecurity == obj.IntegratedSecurity
                && SQLPassword == obj.SQLPassword
                && SQLUsername == obj.SQLUsername
                && WMIPassword == obj.WMIPassword
                && WMIUsername == obj.WMIUsername
                && UseOleForWmi == obj.UseOleForWmi
                && SQLServerName == obj.SQLServerName
                && Enabled == obj.Enabled
                && Owner == obj.Owner
                && Location == obj.Location
                && Comments == obj.Comments)
                return true;

            return false;
        }

        /// <summary>
        /// SQLServerName is one of the compared members, so equal instances hash alike.
        /// </summary>
        public override int GetHashCode()
        {
            return SQLServerName.GetHashCode();
        }

        /// <summary>
        /// Not a DataMember, so it is computed on each read and never serialized. Its result
        /// depends on the IsValid check of RegisteredDate.
        /// </summary>
        public bool IsRegistered
        {
            get { return RegisteredDate.IsValid(); }
        }
    }

    /// <summary>
    /// An instance contract that also carries its Tags.
    /// </summary>
    [DataContract]
    public class SQLInstanceWithTags : SQLInstance
    {
        [DataMember]
        public Tags Tags { get; set; }

        public SQLInstanceWithTags()
        {
        }

        /// <summary>
        /// Tags are not filled from the Instance here and stay null until set.
        /// </summary>
        internal SQLInstanceWithTags(Instance i)
            : base(i)
        {
        }

        public override bool Equals(object obj)
        {
            return Equals(obj as SQLInstanceWithTags);
        }

        /// <summary>
        /// A plain SQLInstance argument casts to null in Equals(object) and so compares unequal to
        /// this type.
        /// </summary>
        public bool Equals(SQLInstanceWithTags obj)
        {
            if (obj == null)
                return base.Equals(obj);

            // The decision rests entirely on the base comparison of instance members.
            if (!base.Equals(obj))
                return false;

            return true;
        }

        /// <summary>
        /// Reuses the name-based hash so it stays consistent with the base-driven Equals.
        /// </summary>
        public override int GetHashCode()
        {
            return base.GetHashCode();
        }
    }

    #endregion
}
