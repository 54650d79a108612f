/*
 * Sends custom window messages and focus requests to another top-level window located by the name
 * "PC Link". Each notifier turns its argument into a wParam for PostMessageToMirrorWnd, which
 * finds the window afresh on every call, so no handle is cached.
 */
using PCLinkService.Common;
using PCLinkService.Utility;

namespace PCLinkService
{
    public static class NotifyMirrorWnd
    {
        static string MIRROR_WINDOW_NAME = "PC Link";

        const int WM_CUST_NOTIFY_TOPMOST_CHANGE = 32821;

        const int WM_CUST_BROADCAST_UPDATE_REGISTRY_ANDROIDSCREENOFF = 32830;
        const int WM_CUST_BROADCAST_NOTIFICATION_POSTED = 32831;

        public static void NotifyMirrorWnd_ScreenOff(bool bScreenOff)
        {
            // True becomes wParam 1, false becomes 0.
            int wParam = bScreenOff ? 1 : 0;

            PostMessageToMirrorWnd(WM_CUST_BROADCAST_UPDATE_REGISTRY_ANDROIDSCREENOFF, wParam);
        }
        public static void NotifyMirrorWnd_NotificationPosted()
        {
            int wParam = 0;

            PostMessageToMirrorWnd(WM_CUST_BROADCAST_NOTIFICATION_POSTED, wParam);
        }

        public static void SetMirrorWndAsTopMost(bool bTopMost)
        {
            int wParam = bTopMost ? 1 : 0;

            PostMessageToMirrorWnd(WM_CUST_NOTIFY_TOPMOST_CHANGE, wParam);
        }
        public static void PostMessageToMirrorWnd(int msg, int wParam)
        {
            var hwnd = Win32.FindWindow(MIRROR_WINDOW_NAME, MIRROR_WINDOW_NAME);
            // A handle that casts to a positive int counts as found; otherwise the message is
            // dropped and only a log line is written.
            if ((int)hwnd > 0)
            {
                // PostMessage queues the message and returns at once; its result is not checked.
                Win32.PostMessage(hwnd, msg, wParam, 0);

                BRIVERIADebug.WriteLine(LogType.Info, "NotifyMirrorWnd MSG: " + msg + ", wParam: " + wParam);
            }
            else
            {
                BRIVERIADebug.WriteLine(LogType.Info, "NotifyMirrorWnd. NOT found Mirror window!!!!");
            }
        }

        public static void BringMirrorWindowToForeground()
        {
            BRIVERIADebug.WriteLine(LogType.Info, "BringMirrorWindowToForeground().");
            var hwnd = Win32.FindWindow(MIRROR_WINDOW_NAME, MIRROR_WINDOW_NAME);
            if ((int)hwnd > 0)
            {
                // Restoring first brings a minimized window back before it is made the foreground
                // window.
                Win32.ShowWindow(hwnd, Win32.ShowWindowCommands.Restore);
                Win32.SetForegroundWindow(hwnd);
            }
            else
            {
                BRIVERIADebug.WriteLine(LogType.Info, "BringMirrorWindowToForeground(). Error!! Mirror window is NOT found!!!!");
            }
        }
    }
}
