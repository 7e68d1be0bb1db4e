using System;
using System.Net;
using System.Net.Mail;
using Melretro.SQLelements.Common.Extensions;

namespace Melretro.SQLelements.Common.Helpers
{
    /// <summary>
    /// Sends a plain text mail as the e-mail settings say.
    /// </summary>
    public class EMailHelper
    {
        private static readonly char[] AddressSeparators = { ';', ',' };
        private readonly EmailSettings settings;

        public EMailHelper(EmailSettings settings)
        {
            ArgumentHelper.AssertNotNull(settings, "settings");
            this.settings = settings;
            ToList = settings.ToList;
        }

        /// <summary>The recipients, separated by ';' or ','; the settings' list unless set.</summary>
        public string ToList { get; set; }

        /// <summary>
        /// True when a server (other than the default "none") and a sender are set.
        /// </summary>
        public static bool IsEMailConfigured(EmailSettings settings)
        {
            return settings != null && !settings.SmtpServerName.IsBlank() &&
                !settings.SmtpServerName.Trim().Equals("none", StringComparison.OrdinalIgnoreCase) &&
                !settings.FromAddr.IsBlank();
        }

        /// <summary>
        /// Sends the mail to ToList, copied to the settings' CC list, with the footer after the body.
        /// </summary>
        public void SendEMail(string subject, string body)
        {
            using (var message = new MailMessage { From = new MailAddress(settings.FromAddr.Trim()), Subject = subject })
            using (var client = new SmtpClient(settings.SmtpServerName.Trim(), settings.SmtpServerPort) { EnableSsl = settings.UseSSL })
            {
                AddAddresses(message.To, ToList);
                AddAddresses(message.CC, settings.CCList);
                AddAddresses(message.ReplyToList, settings.ReplyToAddr);
                message.Body = settings.Footer.IsBlank() ? body : body + Environment.NewLine + Environment.NewLine + settings.Footer;
                if (!settings.UserName.IsBlank())
                {
                    client.Credentials = new NetworkCredential(settings.UserName, settings.EncryptedPassword.IsBlank() ? String.Empty : EncryptionHelper.QuickDecrypt(settings.EncryptedPassword));
                }
                client.Send(message);
            }
        }

        private static void AddAddresses(MailAddressCollection addresses, string list)
        {
            if (list.IsBlank())
            {
                return;
            }

            foreach (string address in list.Split(AddressSeparators, StringSplitOptions.RemoveEmptyEntries))
            {
                if (!address.IsBlank())
                {
                    addresses.Add(address.Trim());
                }
            }
        }
    }
}
