using System;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Security.Principal;

namespace SC.Common
{
    /// <summary>
    /// Runs the code in its using block as the user logged on at the console (Windows terminal
    /// services). Throws when there is no such user or the platform has none; callers then go on
    /// as the service's own user.
    /// </summary>
    public sealed class LogonIdentityScope : IDisposable
    {
        [DllImport("kernel32.dll")]
        private static extern uint WTSGetActiveConsoleSessionId();

        [DllImport("wtsapi32.dll", SetLastError = true)]
        private static extern bool WTSQueryUserToken(uint sessionId, out IntPtr token);

        [DllImport("kernel32.dll")]
        private static extern bool CloseHandle(IntPtr handle);

        private readonly IntPtr _token;
        private readonly WindowsImpersonationContext _context;

        public LogonIdentityScope()
        {
            if (!WTSQueryUserToken(WTSGetActiveConsoleSessionId(), out _token))
            {
                throw new Win32Exception(Marshal.GetLastWin32Error());
            }
            try
            {
                _context = WindowsIdentity.Impersonate(_token);
            }
            catch
            {
                CloseHandle(_token);
                throw;
            }
        }

        public void Dispose()
        {
            _context.Undo();
            CloseHandle(_token);
        }
    }
}
