/*
 * Carries one stored license key row, filled by column name from the current row of a
 * SqlDataReader. Clone makes a shallow copy.
 */
using System;
using System.Data.SqlClient;
using Melretro.SQLelements.Common.Extensions;

namespace Melretro.SQLelements.Core.Repository.Data
{
    [Serializable]
    class LicenseKey : ICloneable
    {
        public int ID { get; set; }
        public string Key { get; set; }
        public DateTime DateAddedUtc { get; set; }


        public LicenseKey()
        {

        }

        /// <summary>
        /// Reads only the current row, so the caller must have called Read first.
        /// </summary>
        public LicenseKey(SqlDataReader r)
        {
            ID = r.ReadColumn<int>("license_id");
            Key = r.ReadColumn<string>("license_key");
            DateAddedUtc = r.ReadColumn<DateTime>("date_added_utc");
        }

        #region ICloneable Members
        public object Clone()
        {
            LicenseKey pk = this.MemberwiseClone() as LicenseKey;
            return pk;
        }
        #endregion 

        public override int GetHashCode()
        {
            return this.ID.GetHashCode();
        }
        /// <summary>
        /// Compares the Key text, so two rows with the same key string but different IDs are equal.
        /// A non-LicenseKey argument falls back to reference equality.
        /// </summary>
        public override bool Equals(object obj)
        {
            LicenseKey objecToCompare = obj as LicenseKey;
            if (objecToCompare == null)
                return base.Equals(obj);

            return this.Key == objecToCompare.Key;
        }
    }
}
