/*
 * Holds a user's ID and email address, read from a SqlDataReader or made by explicit casts from
 * CoreUserSettings and User. Equals compares both fields while GetHashCode uses UserId alone, so
 * equal objects always share a hash code. Clone returns a shallow copy typed as object.
 */
using System;
using System.Data.SqlClient;
using Melretro.SQLelements.Common.Extensions;

namespace Melretro.SQLelements.Core.Repository.Data
{
    [Serializable]
    internal class UserSettings : ICloneable
    {
        public int UserId { get; set; }

        public string EmailAddress { get; set; }

        public UserSettings() { }

        public UserSettings(SqlDataReader r)
        : base()
        {
            UserId = (r.ReadColumn<int>("user_id"));
            EmailAddress = r.ReadColumn<string>("email_address");
        }

        #region ICloneable
        public object Clone()
        {
            return MemberwiseClone();
        }
        #endregion

        #region methods
        public override int GetHashCode()
        {
            return UserId.GetHashCode();
        }

        public override bool Equals(object obj)
        {
            var us = obj as UserSettings;
            if (null == us) return base.Equals(obj);
            return UserId == us.UserId && EmailAddress == us.EmailAddress;
        }
        #endregion

        #region conversion methods
        /// <summary>
        /// Copies UserId and EmailAddress into a new instance; the conversion has to be written as
        /// a cast, (UserSettings)settings.
        /// </summary>
        public static explicit operator UserSettings(Melretro.SQLelements.Core.CommonLayer.CoreUserSettings settings)
        {
            return new UserSettings()
            {
                UserId = settings.UserId,
                EmailAddress = settings.EmailAddress
            };
        }

        /// <summary>
        /// Maps user.Id to UserId and copies the email address; a null user throws
        /// NullReferenceException at the first member access.
        /// </summary>
        public static explicit operator UserSettings(Melretro.SQLelements.Core.CommonLayer.User user)
        {
            return new UserSettings()
            {
                UserId = user.Id,
                EmailAddress = user.EmailAddress
            };
        }
        #endregion
    }
}
