using System;

namespace Melretro.SQLelements.Common.Security
{
    /// <summary>
    /// A Windows user name and password, such as the account WMI queries of an instance's host
    /// run as; the empty token means the account the service runs under.
    /// </summary>
    [Serializable]
    public sealed class AuthToken
    {
        public static readonly AuthToken Empty = new AuthToken(String.Empty, String.Empty);

        public AuthToken(string username, string password)
        {
            Username = username ?? String.Empty;
            Password = password ?? String.Empty;
        }

        public string Username { get; private set; }

        public string Password { get; private set; }
    }
}
