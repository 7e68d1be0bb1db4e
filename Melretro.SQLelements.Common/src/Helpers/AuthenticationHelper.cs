using System;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Security.Principal;

namespace Melretro.SQLelements.Common.Helpers
{
    /// <summary>
    /// Logs on a Windows account and impersonates it on the calling thread.
    /// </summary>
    public static class AuthenticationHelper
    {
        private const int LOGON32_LOGON_INTERACTIVE = 2;
        private const int LOGON32_LOGON_NEW_CREDENTIALS = 9;
        private const int LOGON32_PROVIDER_DEFAULT = 0;
        private const int LOGON32_PROVIDER_WINNT50 = 3;

        [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern bool LogonUser(string username, string domain, string password, int logonType, int logonProvider, out IntPtr token);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool CloseHandle(IntPtr handle);

        /// <summary>
        /// Impersonates the account for connections to other hosts.
        /// </summary>
        public static WindowsImpersonationContext ImpersonateRemoteUser(string username, string password)
        {
            return ImpersonateRemoteUser(username, password, true);
        }

        /// <summary>
        /// Logs on username ("DOMAIN\user" or "user@domain") and impersonates it. A remote logon
        /// keeps this process's identity locally and presents the credentials only to other hosts.
        /// </summary>
        public static WindowsImpersonationContext ImpersonateRemoteUser(string username, string password, bool remote)
        {
            ArgumentHelper.AssertNotNullOrEmpty(username, "username");

            string domain = null;
            int slash = username.IndexOf('\\');
            if (slash >= 0)
            {
                domain = username.Substring(0, slash);
                username = username.Substring(slash + 1);
            }

            IntPtr token;
            if (!LogonUser(username, domain, password,
                remote ? LOGON32_LOGON_NEW_CREDENTIALS : LOGON32_LOGON_INTERACTIVE,
                remote ? LOGON32_PROVIDER_WINNT50 : LOGON32_PROVIDER_DEFAULT, out token))
            {
                throw new Win32Exception(Marshal.GetLastWin32Error());
            }

            try
            {
                return WindowsIdentity.Impersonate(token);
            }
            finally
            {
                CloseHandle(token);
            }
        }

        /// <summary>
        /// Ends the impersonation and clears the context.
        /// </summary>
        public static void UndoImpersonation(ref WindowsImpersonationContext context)
        {
            if (context != null)
            {
                context.Undo();
                context.Dispose();
                context = null;
            }
        }
    }
}
