/*
 * Declares P/Invoke entry points for creating, duplicating and closing Windows access tokens, with
 * the logon-type, provider and impersonation-level constants those calls take.
 */
using System;
using System.Security.Principal;
using System.Runtime.InteropServices;

namespace LorreTro.Migration.HyperV
{
    internal static class NativeMethods
    {
        public const int LOGON32_PROVIDER_DEFAULT = 0;
        public const int LOGON32_LOGON_INTERACTIVE = 2;
        public const int LOGON32_LOGON_NETWORK = 3;
        public const int LOGON32_LOGON_BATCH = 4;
        public const int LOGON32_LOGON_SERVICE = 5;
        public const int LOGON32_LOGON_UNLOCK = 7;
        public const int LOGON32_LOGON_NETWORK_CLEARTEXT = 8;
        public const int LOGON32_LOGON_NEW_CREDENTIALS = 9;
        public const int SecurityImpersonation = 2;
        public const int SecurityDelegation = 3;

        /// <summary>
        /// Returns nonzero on success and writes the new token handle into phToken; that handle is
        /// released with CloseHandle.
        /// </summary>
        [DllImport("advapi32.dll")]
        public static extern int LogonUser(string lpszUserName,
			string lpszDomain,
			string lpszPassword, 
			int dwLogonType,
			int dwLogonProvider,
			ref IntPtr phToken);

        /// <summary>
        /// SetLastError is set, so after a zero return Marshal.GetLastWin32Error gives the cause;
        /// the duplicate is a separate handle that also needs CloseHandle.
        /// </summary>
        [DllImport("advapi32.dll", EntryPoint = "DuplicateToken", CharSet = CharSet.Auto, SetLastError = true)]
		public static extern int DuplicateToken(IntPtr hToken,
			int impersonationLevel,
			ref IntPtr hNewToken);

        [DllImport("kernel32.dll", CharSet = CharSet.Auto)]
        public static extern bool CloseHandle(IntPtr handle);
    }
}
