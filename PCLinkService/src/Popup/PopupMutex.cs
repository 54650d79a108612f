using System.Threading;
using PCLinkService.Utility;

namespace PCLinkService.Popup
{
    /// <summary>
    /// The single-instance lock of the popups, the settings window, the setup wizard and the
    /// diagnostic tool, taken the way ConnectionDialog takes its own: a named mutex created with
    /// initial ownership before InitializeComponent. A window that does not get it closes at once;
    /// the owner releases it when it closes, on the thread that took it.
    /// </summary>
    static class PopupMutex
    {
        /// <summary>
        /// The owned lock, or null when another window holds it. A handle that does not own the
        /// lock is closed here, so it does not outlive the window that gave up.
        /// </summary>
        public static Mutex Take(string name)
        {
            bool createdNew;
            Mutex mutex = new Mutex(true, name, out createdNew);
            if (createdNew)
                return mutex;

            BRIVERIADebug.WriteLine(LogType.Warning, "PopupMutex.Take(). !!!!!!!!!!  already existing: " + name + "  !!!!!!!!!!");
            mutex.Close();
            return null;
        }

        public static void Release(Mutex mutex)
        {
            if (null != mutex)
            {
                mutex.ReleaseMutex();
                mutex.Close();
            }
        }
    }
}
