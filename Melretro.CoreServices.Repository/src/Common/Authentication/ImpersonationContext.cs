/*
 * Logs a Windows account on through advapi32 LogonUser and runs delegates under the resulting
 * token. The constructor only stores the domain, name and password. LogonUser() exchanges them for
 * a token and keeps it. RunAs runs an action impersonating that token and can be called
 * repeatedly. Dispose releases the token, after which RunAs throws until LogonUser succeeds again.
 */
using System;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Security.Principal;
using Microsoft.Win32.SafeHandles;

namespace Melretro.CoreServices.Common.Authentication
{
    /// <summary>
    /// Logs a Windows account on with its password and runs code as that account (advapi32).
    /// </summary>
    public sealed class ImpersonationContext : IDisposable
    {
        /// <summary>
        /// A network logon that keeps the credentials, so code run under the token can present them
        /// to further network resources.
        /// </summary>
        private const int LOGON32_LOGON_NETWORK_CLEARTEXT = 8;
        private const int LOGON32_PROVIDER_DEFAULT = 0;

        private readonly string _domain;
        private readonly string _userName;
        private readonly string _password;
        /// <summary>
        /// Null until LogonUser succeeds and again after Dispose; RunAs relies on this to detect a
        /// missing logon.
        /// </summary>
        private SafeAccessTokenHandle _token;

        /// <summary>
        /// SetLastError is what lets Marshal.GetLastWin32Error below report this call's failure.
        /// </summary>
        [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern bool LogonUser(string userName, string domain, string password, int logonType, int logonProvider, out SafeAccessTokenHandle token);

        public ImpersonationContext(string domain, string userName, string password)
        {
            _domain = domain;
            _userName = userName;
            _password = password;
        }

        /// <summary>
        /// Logs the account on. Wrong credentials throw Win32Exception.
        /// </summary>
        public void LogonUser()
        {
            SafeAccessTokenHandle token;
            if (!LogonUser(_userName, _domain, _password, LOGON32_LOGON_NETWORK_CLEARTEXT, LOGON32_PROVIDER_DEFAULT, out token))
            {
                // For example, a wrong password surfaces as a Win32Exception carrying the system's
                // error code and message.
                throw new Win32Exception(Marshal.GetLastWin32Error());
            }
            _token = token;
        }

        /// <summary>
        /// Runs action as the logged-on account.
        /// </summary>
        public void RunAs(Action action)
        {
            if (_token == null)
            {
                throw new InvalidOperationException("LogonUser must succeed before RunAs.");
            }
            // RunImpersonated returns to the caller's own identity when the action returns or
            // throws.
            WindowsIdentity.RunImpersonated(_token, action);
        }

        public void Dispose()
        {
            if (_token != null)
            {
                _token.Dispose();
                // Clearing the field makes repeated Dispose calls harmless and makes a later RunAs
                // throw instead of using a released handle.
                _token = null;
            }
        }
    }
}
