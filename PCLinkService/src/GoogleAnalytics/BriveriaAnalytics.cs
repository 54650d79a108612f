/*
 * Reports product usage through the GoogleAnalyticsSDK instance that Init stores, and Init also
 * reads the running assembly's file version to label install and uninstall events.
 * GAEvent_CheckCount works through install and uninstall counters that GARegistryUtil keeps in the
 * registry. For each counted install it sends a new-user or upgrade event plus a total-install
 * event, then sends one event for each stored uninstall. Each of the other GAEvent methods turns a
 * start-from enum value, a flag or a number into a fixed category, action and label, then sends
 * one event or timing. UpdateGAEventFromOther passes a type and data pair to any handler attached
 * to UpdateGAtoNotificationThread.
 */
using System;
using System.Linq;
using System.IO;
using System.Security.Cryptography;
using System.Windows.Forms;
using System.Management;
using System.Timers;
using PCLinkService.Utility;

using System.Runtime.CompilerServices;
using System.Reflection;

namespace PCLinkService.GoogleAnalytics
{
    /// <summary>
    /// Sends usage events and timings; Init must run first or every send has no SDK instance to
    /// use.
    /// </summary>
    public static class BriveriaAnalytics
    {
        // The tray opens settings while no phone is connected, and reports it as from the tray.
        public enum GAEventSettingsConnectStatus
        {
            /// <summary>
            /// Equal to SettingsStartFrom.SystemTray, which is 0, so passing it cast to int to
            /// GAEvent_Settings_Launch produces the SystemTray label.
            /// </summary>
            DISCONNECTED = (int)SettingsStartFrom.SystemTray,
        }

        /// <summary>
        /// First argument to every send; install and uninstall counts pass the "can not be delete"
        /// flag, ordinary feature events the other.
        /// </summary>
        private static bool EVENT_CAN_BE_DELETE = true;
        private static bool EVENT_CAN_NOT_BE_DELETE = false;

        /// <summary>
        /// These category, action and label strings are sent exactly as written, so renaming one
        /// changes the name its events are reported under.
        /// </summary>
        const string GA_CATEGORY_WINDOWS_VERSION = "WindowsVersion";

        const string GA_CATEGORY_NEWUSER = "NewUser";
        const string GA_ACTION_NORMAL_INSTALL = "NormalInstall";
        const string GA_ACTION_SILENT_INSTALL = "SilentInstall";

        const string GA_CATEGORY_UPGRADECOUNT = "Upgrade";

        const string GA_CATEGORY_TOTAL_INSTALL = "TotalInstall";
        const string GA_CATEGORY_TOTAL_UNINSTALL = "TotalUnInstall";

        /// <summary>
        /// Also used as the label when the bug report tool is launched from the diagnostic tool.
        /// </summary>
        const string GA_CATEGORY_DAIGNOSTIC = "DiagnosticTool";
        const string GA_ACTION_LAUNCH_FROM = "LaunchFrom";
        const string GA_ACTION_CLICK_REPORTBUG = "ClickReportBug";
        const string GA_ACTION_FINDERROR = "FindError";

        const string GA_CATEGORY_BUGREPORT = "BugReportTool";

        const string GA_CATEGORY_TROUBLESHOOTING = "TroubleShooting";
        const string GA_ACTION_LAUNCH = "Launch";

        const string GA_CATEGORY_RECORDING = "Recording";
        const string GA_ACTION_RECORDINGTIME = "RecordingTime";

        const string GA_CATEGORY_LAUNCH_MirrorWND = "LaunchMirrorWND";
        const string GA_ACTION_MIRROR_SUCCESS = "Success";
        const string GA_ACTION_MIRROR_ERROR = "Error";

        const string GA_CATEGORY_PCLinkService = "PCLinkService";
        const string GA_CATEGORY_SETTINGS = "Settings";

        const string GA_CATEGORY_DEVICE = "Device";
        const string GA_ACTION_CONNECTED = "Connected";

        const string GA_CATEGORY_FILETRANFER = "File Transfer";
        const string GA_ACTION_FILE_CONTEXT_MENU = "File Transfer from context menu";
        const string GA_ACTION_FILE_DRAG_DROP = "File Transfer from drag&drop";

        const string GA_CATEGORY_INSTALLAPK = "InstallAPK";
        const string GA_ACTION_SHOW_WINDOW = "ShowWindow";
        const string GA_ACTION_CLICK_DOWNLOAD_LINK = "ClickDownloadLink";

        /// <summary>
        /// Set once by Init from GoogleAnalyticsSDK.getInstance and null before that; every send
        /// method calls through it.
        /// </summary>
        private static GoogleAnalyticsSDK m_GoogleAnalyticsSDK;
        /// <summary>
        /// Filled by Init and sent as the action of every total-install and total-uninstall event,
        /// so those counts can be split by version.
        /// </summary>
        private static string m_CurrentVersion = "";

        public static void Init()
        {
            System.Reflection.Assembly assembly = System.Reflection.Assembly.GetExecutingAssembly();
            // Takes the file version resource of the assembly's file on disk, which can differ
            // from the assembly version.
            System.Diagnostics.FileVersionInfo myFileVersionInfo = System.Diagnostics.FileVersionInfo.GetVersionInfo(assembly.Location);
            m_CurrentVersion = myFileVersionInfo.FileVersion;
            BRIVERIADebug.WriteLine(LogType.Error, "Current version: " + m_CurrentVersion);
            m_GoogleAnalyticsSDK = GoogleAnalyticsSDK.getInstance();
        }

        public static void DeInit()
        {
        }

        public static void TriggerGoogleAnalyticsSDK()
        {
        }

        /// <summary>
        /// Sends one install event per stored install count, draining the silent count before the
        /// normal one, then sends one uninstall event per stored uninstall count.
        /// </summary>
        public static void GAEvent_CheckCount()
        {
            int iSilentInstallCount = 0;
            int iNormalInstallCount = 0;
            bool bNewUser = false;
            bool isSilent = false;

            // Install counts are examined only while the NeedCheck value is 1 or missing.
            if (GARegistryUtil.ShouldCheckCount())
            {
                // The counts are read again from the registry at the top of each round. Example:
                // silent 2 and normal 1 gives three rounds, two sent as silent installs (silent 2
                // to 1 to 0) and then one as a normal install (normal 1 to 0).
                do
                {
                    iSilentInstallCount = GARegistryUtil.GetSilentInstallCount();
                    iNormalInstallCount = GARegistryUtil.GetNormalInstallCount();

                    // A zero total skips the body, so the loop runs once and exits.
                    if (iSilentInstallCount + iNormalInstallCount > 0)
                    {
                        if (iSilentInstallCount > 0)
                        {
                            isSilent = true;
                        }
                        else
                        {
                            isSilent = false;
                        }
                        //GA:new user
                        if (GARegistryUtil.IsNewUser())
                        {
                            bNewUser = true;

                            // The new-user event takes its action from the install being drained
                            // in this round, so a first install that was silent is reported as
                            // SilentInstall.
                            m_GoogleAnalyticsSDK.sendEvent(EVENT_CAN_NOT_BE_DELETE, GA_CATEGORY_NEWUSER, isSilent ? GA_ACTION_SILENT_INSTALL : GA_ACTION_NORMAL_INSTALL);

                            // Major and minor only, for example "6.1" when Major is 6 and Minor is
                            // 1; build and revision are dropped.
                            string strOSVersion = Environment.OSVersion.Version.Major + "." + Environment.OSVersion.Version.Minor;
                            m_GoogleAnalyticsSDK.sendEvent(EVENT_CAN_NOT_BE_DELETE, GA_CATEGORY_WINDOWS_VERSION, strOSVersion);
                            // Writing the old-user flag here means later rounds of the same loop
                            // take the upgrade branch. With silent 1 and normal 1 on a first run,
                            // the silent round is reported as a new user and the normal round as
                            // an upgrade.
                            GARegistryUtil.SentOldUser();
                        }
                        else
                        {
                            bNewUser = false;
                        }

                        //GA:upgrade count
                        if (!bNewUser)
                        {
                            // Any install that is not the first is counted as an upgrade and
                            // carries the same silent or normal action.
                            m_GoogleAnalyticsSDK.sendEvent(EVENT_CAN_NOT_BE_DELETE, GA_CATEGORY_UPGRADECOUNT, isSilent ? GA_ACTION_SILENT_INSTALL : GA_ACTION_NORMAL_INSTALL);
                        }

                        //GA:totalInstall 
                        m_GoogleAnalyticsSDK.sendEvent(EVENT_CAN_NOT_BE_DELETE, GA_CATEGORY_TOTAL_INSTALL, m_CurrentVersion, isSilent ? GA_ACTION_SILENT_INSTALL : GA_ACTION_NORMAL_INSTALL);

                        // Each counter is written back after every event, so a crash mid-loop does
                        // not resend events already counted down.
                        if (isSilent)
                        {
                            iSilentInstallCount--;
                            GARegistryUtil.SetSilentInstallCount(iSilentInstallCount);
                        }
                        else
                        {
                            iNormalInstallCount--;
                            GARegistryUtil.SetNormalInstallCount(iNormalInstallCount);
                        }
                    }
                } while (iSilentInstallCount + iNormalInstallCount > 0);

                // Cleared even when the counts were already zero, so this check runs only once
                // until NeedCheck is set to 1 again.
                GARegistryUtil.SentCheckDone();
            }


            // Uninstall counts are read on every call, whatever the NeedCheck flag says.
            int iUnInstallCount = GARegistryUtil.GetUnInstallCount();
            //GA:totalUnInstall 
            if (iUnInstallCount > 0)
            {
                // Example: a stored count of 3 sends three identical events carrying the current
                // version, and only then is the count written back as zero.
                for (int i = 0; i < iUnInstallCount; i++)
                {
                    m_GoogleAnalyticsSDK.sendEvent(EVENT_CAN_NOT_BE_DELETE, GA_CATEGORY_TOTAL_UNINSTALL, m_CurrentVersion);
                }
                // Reset after sending, so each uninstall is reported once.
                GARegistryUtil.SetUnInstallCount(0);
            }
        }

        /// <summary>
        /// iFrom is a DiagnosticToolStartFrom value cast to int. Some labels differ from the enum
        /// names: WhatIsWrong is sent as "WhatsWrong" and WizardView as "SetupWizard".
        /// </summary>
        public static void GAEvent_DiagnosticTool_Launch(int iFrom)
        {
            String strFrom = "";

            // An unknown source value is sent as an empty label.
            switch (iFrom)
            {
                case (int)DiagnosticToolStartFrom.SystemTray: strFrom = "SystemTray"; break;
                case (int)DiagnosticToolStartFrom.ConnectionDialog: strFrom = "ConnectionDialog"; break;
                case (int)DiagnosticToolStartFrom.WhatIsWrong: strFrom = "WhatsWrong"; break;
                case (int)DiagnosticToolStartFrom.WizardView: strFrom = "SetupWizard"; break;
            }
            m_GoogleAnalyticsSDK.sendEvent(EVENT_CAN_BE_DELETE, GA_CATEGORY_DAIGNOSTIC, GA_ACTION_LAUNCH_FROM, strFrom);
        }
        public static void GAEvent_DiagnosticTool_FindError(string errorCode)
        {
            m_GoogleAnalyticsSDK.sendEvent(EVENT_CAN_BE_DELETE, GA_CATEGORY_DAIGNOSTIC, GA_ACTION_FINDERROR, errorCode);
        }
        public static void GAEvent_BugReportTool_Launch(int iFrom)
        {
            String strFrom = "";

            // A value outside BugReportToolStartFrom is sent with an empty label, as in the
            // diagnostic launch.
            switch (iFrom)
            {
                case (int)BugReportToolStartFrom.SystemTray: strFrom = "SystemTray"; break;
                case (int)BugReportToolStartFrom.DiagnosticTool: strFrom = GA_CATEGORY_DAIGNOSTIC; break;
            }
            m_GoogleAnalyticsSDK.sendEvent(EVENT_CAN_BE_DELETE, GA_CATEGORY_BUGREPORT, GA_ACTION_LAUNCH_FROM, strFrom);
        }


        public static void GAEvent_Launch_PCLinkService(int iFrom)
        {
            String strFrom = "";

            // Boot and Desktop are the only sources mapped; any other value is sent with an empty
            // label.
            switch (iFrom)
            {
                case (int)PCLinkServiceStartFrom.Boot: strFrom = "Boot"; break;
                case (int)PCLinkServiceStartFrom.Desktop: strFrom = "Desktop"; break;
            }
            m_GoogleAnalyticsSDK.sendEvent(EVENT_CAN_BE_DELETE, GA_CATEGORY_PCLinkService, GA_ACTION_LAUNCH_FROM, strFrom);
        }
        public static void GAEvent_Launch_MirrorWindow(int iFrom)
        {
            String strFrom = "";

            switch (iFrom)
            {
                case (int)MirrorWindowStartFrom.Normal: strFrom = "Normal"; break;
                case (int)MirrorWindowStartFrom.Notification: strFrom = "Notification"; break;
            }
            m_GoogleAnalyticsSDK.sendEvent(EVENT_CAN_BE_DELETE, GA_CATEGORY_LAUNCH_MirrorWND, GA_ACTION_LAUNCH_FROM, strFrom);
        }
        /// <summary>
        /// The overload is chosen by argument type: an int reports where the mirror window was
        /// launched from, and a bool reports the launch result as a Success or Error action with no
        /// label.
        /// </summary>
        public static void GAEvent_Launch_MirrorWindow(Boolean bSuccess)
        {
            m_GoogleAnalyticsSDK.sendEvent(EVENT_CAN_BE_DELETE, GA_CATEGORY_LAUNCH_MirrorWND, bSuccess == true ? GA_ACTION_MIRROR_SUCCESS : GA_ACTION_MIRROR_ERROR);
        }
        public static void GAEvent_Device_Connected()
        {
            m_GoogleAnalyticsSDK.sendEvent(EVENT_CAN_BE_DELETE, GA_CATEGORY_DEVICE, GA_ACTION_CONNECTED);
        }
        /// <summary>
        /// The argument is in seconds; in the default unchecked context, a value above 2,147,483
        /// overflows int when multiplied.
        /// </summary>
        public static void GAEvent_RecordingTime(int sec)
        {
            // Timing is sent in milliseconds: 3 seconds becomes 3000.
            m_GoogleAnalyticsSDK.sendTiming(EVENT_CAN_BE_DELETE, GA_CATEGORY_RECORDING, GA_ACTION_RECORDINGTIME, sec * 1000);
        }


        public static void GAEvent_Launch_TroubleShooting()
        {
            m_GoogleAnalyticsSDK.sendEvent(EVENT_CAN_BE_DELETE, GA_CATEGORY_TROUBLESHOOTING, GA_ACTION_LAUNCH);
        }

        public static void GAEvent_File_Transfer(Boolean isDrag)
        {
            // A drag is reported with its own action and anything else as the context menu, both
            // under the same category, so the two entry points can be compared.
            if(isDrag == true)
            {
                m_GoogleAnalyticsSDK.sendEvent(EVENT_CAN_BE_DELETE, GA_CATEGORY_FILETRANFER, GA_ACTION_FILE_DRAG_DROP);
            }
            else
            {
                m_GoogleAnalyticsSDK.sendEvent(EVENT_CAN_BE_DELETE, GA_CATEGORY_FILETRANFER, GA_ACTION_FILE_CONTEXT_MENU);
            }
        }

        public static void GAEvent_Settings_Launch(int iFrom)
        {
            String strFrom = "";

            // MirrorWindow is sent as "MirrorWnd". A value from
            // GAEventSettingsConnectStatus.DISCONNECTED lands on the SystemTray case.
            switch (iFrom)
            {
                case (int)SettingsStartFrom.SystemTray: strFrom = "SystemTray"; break;
                case (int)SettingsStartFrom.ConnectionDialog: strFrom = "ConnectionDialog"; break;
                case (int)SettingsStartFrom.MirrorWindow: strFrom = "MirrorWnd"; break;
            }
            m_GoogleAnalyticsSDK.sendEvent(EVENT_CAN_BE_DELETE, GA_CATEGORY_SETTINGS, GA_ACTION_LAUNCH_FROM, strFrom);
        }

        /// <summary>
        /// Counts each time the install window is shown; the download-link event below is counted
        /// separately under the same category.
        /// </summary>
        public static void GAEvent_INSTALLAPK_ShowDialog()
        {
            m_GoogleAnalyticsSDK.sendEvent(EVENT_CAN_BE_DELETE, GA_CATEGORY_INSTALLAPK, GA_ACTION_SHOW_WINDOW);
        }

        public static void GAEvent_INSTALLAPK_ClickDownloadLink()
        {
            m_GoogleAnalyticsSDK.sendEvent(EVENT_CAN_BE_DELETE, GA_CATEGORY_INSTALLAPK, GA_ACTION_CLICK_DOWNLOAD_LINK);
        }

        /// <summary>
        /// The type byte and data string are passed through unchanged; this class gives neither of
        /// them a meaning.
        /// </summary>
        public delegate void UpdateGAEvent(byte type, string data);
        /// <summary>
        /// The event is static, so a handler attached to it stays referenced until it is removed.
        /// </summary>
        public static event UpdateGAEvent UpdateGAtoNotificationThread;

        /// <summary>
        /// Forwards an event from another thread to any handler; nothing happens when none is
        /// attached.
        /// </summary>
        public static void UpdateGAEventFromOther(byte type, string data)
        {
            BRIVERIADebug.WriteLine(LogType.Normal, "GA: type");

            if (UpdateGAtoNotificationThread != null)
            {
                UpdateGAtoNotificationThread(type, data);
            }
        }
    }
}
