/*
 * Carries SMTP mail settings across the service boundary as a data contract and converts them to
 * and from the internal EmailSettings type. The internal constructor copies each of the ten
 * settings from an EmailSettings into the contract, and ToEmailSettings copies the same ten back.
 * A round trip therefore keeps every value as it was, including the password, which stays in its
 * encrypted string form throughout. Equality compares all ten values, while the hash uses only
 * SmtpServerName.
 */
using System;
using System.Configuration.Install;
using System.ServiceModel;
using System.Runtime.Serialization;
using Melretro.SQLelements.Common.Helpers;

using TracerX;

namespace Melretro.SQLelements.Service.DataContracts.v1
{
    /// <summary>
    /// Configurations of email sending.
    /// </summary>
    [DataContract]
    public class EmailConfiguration
    {
        /// <summary>
        /// Lets callers create an empty contract and fill it through the setters; until then the
        /// strings are null, the port is 0 and UseSSL is false.
        /// </summary>
        public EmailConfiguration()
        {
            
        }

        /// <summary>
        /// Copies the ten settings one to one from e, which must not be null because its members
        /// are read without a check. EncryptedPassword is copied as stored, so no decryption
        /// happens here.
        /// </summary>
        internal EmailConfiguration(EmailSettings e)
        {
            SmtpServerName = e.SmtpServerName;
            SmtpServerPort = e.SmtpServerPort;
            UseSSL = e.UseSSL;
            UserName = e.UserName;
            EncryptedPassword = e.EncryptedPassword;
            FromAddr = e.FromAddr;
            ReplyToAddr = e.ReplyToAddr;
            ToList = e.ToList;
            CCList = e.CCList;
            Footer = e.Footer;
        }
        
        /// <summary>
        /// Smtp server name.
        /// </summary>
        [DataMember(Order = 1)]
        public string SmtpServerName { get; set; }

        /// <summary>
        /// Smtp server port.
        /// </summary>
        [DataMember(Order = 2)]
        public int SmtpServerPort { get; set; }

        /// <summary>
        /// Whether the SMTP must use SSL
        /// </summary>
        [DataMember(Order = 3)]
        public bool UseSSL { get; set; }

        /// <summary>
        /// Email account name, '[domain\]username'.
        /// </summary>
        [DataMember(Order = 4)]
        public string UserName { get; set; }

        /// <summary>
        /// Encrypted email user's password.
        /// </summary>
        [DataMember(Order = 5)]
        public string EncryptedPassword { get; set; }

        /// <summary>
        /// Email sender.
        /// </summary>
        [DataMember(Order = 6)]
        public string FromAddr { get; set; }

        /// <summary>
        /// Email sender's email to respond.
        /// </summary>
        [DataMember(Order = 7)]
        public string ReplyToAddr { get; set; }

        /// <summary>
        /// Email recipients.
        /// </summary>
        [DataMember(Order = 8)]
        public string ToList { get; set; }

        /// <summary>
        /// Email CC.
        /// </summary>
        [DataMember(Order = 9)]
        public string CCList { get; set; }

        /// <summary>
        /// Email text footer.
        /// </summary>
        [DataMember(Order = 10)]
        public string Footer { get; set; }

        /// <summary>
        /// Builds a new EmailSettings from the current values, the reverse of the internal
        /// constructor. Both must list the same fields, or a setting added to only one side is lost
        /// in a round trip.
        /// </summary>
        internal EmailSettings ToEmailSettings()
        {
            return new EmailSettings
            {
                SmtpServerName = SmtpServerName,
                SmtpServerPort = SmtpServerPort,
                UseSSL = UseSSL,
                UserName = UserName,
                EncryptedPassword = EncryptedPassword,
                FromAddr = FromAddr,
                ReplyToAddr = ReplyToAddr,
                ToList = ToList,
                CCList = CCList,
                Footer = Footer
            };
        }

        public override bool Equals(object obj)
        {
            // The as-cast turns any object that is not an EmailConfiguration into null, which the
            // typed overload then reports as unequal.
            return Equals(obj as EmailConfiguration);
        }

        public bool Equals(EmailConfiguration obj)
        {
            // For a null argument this falls back to object.Equals, which returns false for a live
            // instance.
            if (obj == null)
            {
                return base.Equals(obj);
            }

            // Strings are compared with ==, an ordinal, case-sensitive comparison, so addresses
            // that differ only in letter case count as different.
            return obj.SmtpServerName == SmtpServerName && 
                   obj.SmtpServerPort == SmtpServerPort &&
                   obj.UseSSL == UseSSL &&
                   obj.UserName == UserName &&
                   obj.EncryptedPassword == EncryptedPassword &&
                   obj.FromAddr == FromAddr &&
                   obj.ReplyToAddr == ReplyToAddr &&
                   obj.ToList == ToList &&
                   obj.CCList == CCList &&
                   obj.Footer == Footer;
        }

        public override int GetHashCode()
        {
            // Equal instances always share SmtpServerName, so hashing on it alone keeps the hash
            // consistent with Equals. Configurations that differ only in other fields share one
            // hash.
            return SmtpServerName.GetHashCode();
        }
    }
}
