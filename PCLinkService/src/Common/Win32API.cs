using System;
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace PCLinkService.Common
{
    static class Win32API
    {
        [DllImport("user32.dll")]
        private static extern IntPtr GetForegroundWindow();

        [DllImport("user32.dll")]
        private static extern uint GetWindowThreadProcessId(IntPtr hWnd, out uint lpdwProcessId);

        /// <summary>
        /// Name of the process that owns the foreground window, without ".exe" (as
        /// Process.GetProcessesByName takes it), or "" when it cannot be found.
        /// </summary>
        public static string GetForegroundProcessName()
        {
            try
            {
                uint processId;
                GetWindowThreadProcessId(GetForegroundWindow(), out processId);
                return Process.GetProcessById((int)processId).ProcessName;
            }
            catch (Exception)
            {
                return "";
            }
        }
    }
}
