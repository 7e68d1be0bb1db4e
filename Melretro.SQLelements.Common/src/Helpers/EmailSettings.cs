namespace Melretro.SQLelements.Common.Helpers
{
    /// <summary>
    /// How alert mail is sent: the SMTP server, its account (the password kept encrypted with
    /// EncryptionHelper) and the addresses; ToList and CCList hold addresses separated by ';' or ','.
    /// </summary>
    public class EmailSettings
    {
        public string SmtpServerName { get; set; }
        public int SmtpServerPort { get; set; }
        public bool UseSSL { get; set; }
        public string UserName { get; set; }
        public string EncryptedPassword { get; set; }
        public string FromAddr { get; set; }
        public string ReplyToAddr { get; set; }
        public string ToList { get; set; }
        public string CCList { get; set; }
        public string Footer { get; set; }
    }
}
