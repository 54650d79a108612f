/*
 * Declares the user32 imports and constants the service uses to find a window by class or title,
 * read or change its extended style, post it a message, and restore and raise it.
 */
using System;
using System.Runtime.InteropServices;

namespace PCLinkService.Common
{
    /// <summary>
    /// The user32 calls the service makes on its own and the mirror program's windows.
    /// </summary>
    static class Win32
    {
        /// <summary>
        /// Sequential layout keeps the fields in declared order, matching the native COPYDATASTRUCT
        /// that WM_COPYDATA carries.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct COPYDATASTRUCT
        {
            public IntPtr dwData;
            public int cbData;
            public string lpData;
        }

        public enum GetWindowLongFields
        {
            GWL_EXSTYLE = -20,
        }

        public enum WindowStylesEx
        {
            /// <summary>
            /// A window with this extended style stays off the taskbar and the Alt+Tab list.
            /// </summary>
            WS_EX_TOOLWINDOW = 0x00000080,
        }

        public enum ShowWindowCommands
        {
            /// <summary>
            /// Restores a minimized window to its earlier size and position.
            /// </summary>
            Restore = 9,
        }

        [DllImport("user32.dll", SetLastError = true)]
        public static extern int GetWindowLong(IntPtr hWnd, int nIndex);

        [DllImport("user32.dll", SetLastError = true)]
        public static extern int SetWindowLong(IntPtr hWnd, int nIndex, int dwNewLong);

        /// <summary>
        /// Returns IntPtr.Zero when no window matches; a null argument matches any value.
        /// </summary>
        [DllImport("user32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern IntPtr FindWindow(string lpClassName, string lpWindowName);

        /// <summary>
        /// Queues the message and returns without waiting for the window to handle it.
        /// </summary>
        [DllImport("user32.dll", SetLastError = true)]
        public static extern bool PostMessage(IntPtr hWnd, int msg, int wParam, int lParam);

        [DllImport("user32.dll")]
        public static extern bool ShowWindow(IntPtr hWnd, ShowWindowCommands nCmdShow);

        [DllImport("user32.dll")]
        public static extern bool SetForegroundWindow(IntPtr hWnd);
    }
}
