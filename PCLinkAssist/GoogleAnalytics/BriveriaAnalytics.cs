/*
 * Sends usage analytics events through a shared GoogleAnalyticsSDK instance, with one static
 * method per tracked action. Init must run first: it captures the running assembly's file version
 * and gets the SDK instance, and every event method reads both static fields. GAEvent_CheckCount
 * turns the install and uninstall tallies kept by GARegistryUtil into events and writes the
 * reduced counts back. The first argument of each send marks whether an event may be deleted:
 * install and uninstall events pass false, and the rest pass true. A thread-safe static event lets
 * other code relay (type, data) pairs to subscribers through UpdateGAEventFromOther.
 */
using System;
using System.Reflection;
using System.Diagnostics;

namespace PCLinkService.GoogleAnalytics
{
    public static class BriveriaAnalytics
    {
        private static bool EVENT_CAN_BE_DELETE = true; //this event can be deleted
        private static bool EVENT_CAN_NOT_BE_DELETE = false;    // this event can't be deleted

        // Category
        private const string GA_CATEGORY_WINDOWS_VERSION = "WindowsVersion";
        private const string GA_CATEGORY_NEWUSER = "NewUser";
        private const string GA_ACTION_NORMAL_INSTALL = "NormalInstall";
        private const string GA_ACTION_SILENT_INSTALL = "SilentInstall";
        private const string GA_CATEGORY_UPGRADECOUNT = "Upgrade";
        private const string GA_CATEGORY_TOTAL_INSTALL = "TotalInstall";
        private const string GA_CATEGORY_TOTAL_UNINSTALL = "TotalUnInstall";
        private const string GA_CATEGORY_DAIGNOSTIC = "DiagnosticTool";
        // Action
        private const string GA_ACTION_LAUNCH_FROM = "LaunchFrom";
        private const string GA_ACTION_CLICK_REPORTBUG = "ClickReportBug";
        private const string GA_ACTION_FINDERROR = "FindError";
        // Category
        private const string GA_CATEGORY_TROUBLESHOOTING = "TroubleShooting";
        // Action
        private const string GA_ACTION_LAUNCH = "Launch";
        // Category
        private const string GA_CATEGORY_RECORDING = "Recording";
        // Action
        private const string GA_ACTION_RECORDINGTIME = "RecordingTime";

		// Action
		private const string GA_ACTION_LAUNCH_MirrorWND = "LaunchMirrorWND";
		// Label
		private const string GA_LABEL_MIRROR_SUCCESS = "Success";
		// Label
		private const string GA_LABEL_MIRROR_ERROR = "Error";

        /// <summary>
        /// Null until Init runs; every GAEvent method dereferences it, so calling one earlier
        /// throws NullReferenceException.
        /// </summary>
        private static GoogleAnalyticsSDK m_GoogleAnalyticsSDK = null;
        /// <summary>
        /// File version of the executing assembly, set by Init and sent with TotalInstall and
        /// TotalUnInstall events.
        /// </summary>
        private static string m_CurrentVersion = "";

        public static void Init()
        {
            Assembly executingAssembly = Assembly.GetExecutingAssembly();
            // FileVersionInfo reads the version resource of the assembly file on disk, not the
            // assembly's own version attribute.
            FileVersionInfo assemblyVersion = FileVersionInfo.GetVersionInfo(executingAssembly.Location);
            m_CurrentVersion = assemblyVersion.FileVersion;

            m_GoogleAnalyticsSDK = GoogleAnalyticsSDK.getInstance();
        }

        public static void DeInit()
        {


        }

        public static void TriggerGoogleAnalyticsSDK()
        {


        }

        /// <summary>
        /// Reports pending installs one at a time, silent ones first, then reports uninstalls.
        /// Example with SilentInstall=2, NormalInstall=1 and NewUser unset: pass 1 is silent and
        /// new, so it sends NewUser, WindowsVersion and TotalInstall, clears NewUser and stores
        /// SilentInstall=1; pass 2 sends Upgrade and TotalInstall and stores SilentInstall=0; pass
        /// 3 finds only the normal install, sends Upgrade/NormalInstall and TotalInstall, stores 0,
        /// and the loop ends.
        /// </summary>
        public static void GAEvent_CheckCount()
        {
			int silentInstallCount = 0;
			int normalInstallCount = 0;

			bool isNewUser = false;
			bool isSlient = false;
			do
			{
                // Counts are read again from the registry on each pass, so the value the previous
                // pass wrote decides what comes next.
                silentInstallCount = GARegistryUtil.GetSilentInstallCount();
				normalInstallCount = GARegistryUtil.GetNormalInstallCount();
				if (silentInstallCount + normalInstallCount > 0)
				{
					// Any silent install left is used up before the normal ones, because isSlient
					// picks which counter is decremented below.
					if (silentInstallCount > 0)
					{
						isSlient = true;
					}
					else
					{
						isSlient = false;
					}

					if (GARegistryUtil.IsNewUser())
					{
						isNewUser = true;
						m_GoogleAnalyticsSDK.sendEvent(EVENT_CAN_NOT_BE_DELETE, 
                                                       GA_CATEGORY_NEWUSER, 
                                                       (isSlient ? GA_ACTION_SILENT_INSTALL : GA_ACTION_NORMAL_INSTALL), 
                                                       null);
						// Only major.minor is sent, for example 10.0; build and revision are
						// dropped.
						string versionTemp = Environment.OSVersion.Version.Major + "." + Environment.OSVersion.Version.Minor;
						m_GoogleAnalyticsSDK.sendEvent(EVENT_CAN_NOT_BE_DELETE, GA_CATEGORY_WINDOWS_VERSION, versionTemp, null);
						// Clearing the flag sends later passes, and later calls, down the Upgrade
						// branch.
						GARegistryUtil.SentOldUser();
					}
					else
					{
						isNewUser = false;
					}
					if (!isNewUser)
					{
						m_GoogleAnalyticsSDK.sendEvent(EVENT_CAN_NOT_BE_DELETE, 
                                                       GA_CATEGORY_UPGRADECOUNT, 
                                                       (isSlient ? GA_ACTION_SILENT_INSTALL : GA_ACTION_NORMAL_INSTALL), 
                                                       null);
					}
					m_GoogleAnalyticsSDK.sendEvent(EVENT_CAN_NOT_BE_DELETE, 
                                                   GA_CATEGORY_TOTAL_INSTALL, 
                                                   m_CurrentVersion, 
                                                   (isSlient ? GA_ACTION_SILENT_INSTALL : GA_ACTION_NORMAL_INSTALL));
					if (isSlient)
					{
						silentInstallCount--;
						GARegistryUtil.SetSilentInstallCount(silentInstallCount);
					}
					else
					{
						normalInstallCount--;
						GARegistryUtil.SetNormalInstallCount(normalInstallCount);
					}
				}
			} while (silentInstallCount + normalInstallCount > 0);
			// Writes NeedCheck=0, the value ShouldCheckCount reads.
			GARegistryUtil.SentCheckDone();

            int unInstallCount = GARegistryUtil.GetUnInstallCount();
			if (unInstallCount > 0)
			{
				// Sends one TotalUnInstall event per recorded uninstall, each tagged with the
				// version now running; a single write then resets the count to 0.
				for (int i = 0; i < unInstallCount; i++)
				{
					m_GoogleAnalyticsSDK.sendEvent(EVENT_CAN_NOT_BE_DELETE, 
											       GA_CATEGORY_TOTAL_UNINSTALL, 
											       m_CurrentVersion, 
											       null);
				}
				GARegistryUtil.SetUnInstallCount(0);
			}
        }

        public static void GAEvent_DiagnosticTool_Launch(int iFrom)
        {
			string strFromWhere = "";
			// Any value other than 0, 1 or 2 leaves the label as an empty string rather than null.
			switch (iFrom)
			{
				case 0:
					strFromWhere = "SystemTray";
					break;
				case 1:
					strFromWhere = "ConnectionDialog";
					break;
				case 2:
					strFromWhere = "WhatsWrong";
					break;
				default:
					break;
			}

            m_GoogleAnalyticsSDK.sendEvent(EVENT_CAN_BE_DELETE, 
                                           GA_CATEGORY_DAIGNOSTIC, 
                                           GA_ACTION_LAUNCH_FROM, 
                                           strFromWhere); //EVENT_CAN_BE_DELETE
        }

		public static void GAEvent_DiagnosticTool_ReportBug()
		{
			m_GoogleAnalyticsSDK.sendEvent(EVENT_CAN_BE_DELETE, 
                                           GA_CATEGORY_DAIGNOSTIC, 
                                           GA_ACTION_CLICK_REPORTBUG, 
                                           null);
		}

		public static void GAEvent_DiagnosticTool_Android5USB_Result(string errorCode)
		{
            m_GoogleAnalyticsSDK.sendEvent(EVENT_CAN_BE_DELETE,
                                           GA_CATEGORY_DAIGNOSTIC,
                                           GA_ACTION_FINDERROR,
                                           errorCode); //EVENT_CAN_BE_DELETE
		}

		public static void GAEvent_DiagnosticTool_Android4USB_Result(string errorCode)
		{
            m_GoogleAnalyticsSDK.sendEvent(EVENT_CAN_BE_DELETE,
                                           GA_CATEGORY_DAIGNOSTIC,
                                           GA_ACTION_FINDERROR,
                                           errorCode); //EVENT_CAN_BE_DELETE
		}


		public static void GAEvent_DiagnosticTool_WiFi_Result(string errorCode)
		{
            m_GoogleAnalyticsSDK.sendEvent(EVENT_CAN_BE_DELETE,
                                           GA_CATEGORY_DAIGNOSTIC,
                                           GA_ACTION_FINDERROR,
                                           errorCode); //EVENT_CAN_BE_DELETE
		}

		//Launch MirrorWindow after capturing phone
		public static void GAEvent_Launch_MirrorWindow(bool bSuccess)
		{
            // Sends LaunchMirrorWND with Success or Error depending on bSuccess, and null in the
            // last slot.
            m_GoogleAnalyticsSDK.sendEvent(EVENT_CAN_BE_DELETE,
                                           GA_ACTION_LAUNCH_MirrorWND,
                                           (bSuccess ? GA_LABEL_MIRROR_SUCCESS : GA_LABEL_MIRROR_ERROR),
                                           null);
		}

        public static void GAEvent_RecordingTime(int sec)
        {
            // sendTiming gets milliseconds, so 90 seconds become 90000. In C#'s default unchecked
            // context, a sec above 2147483 overflows int and wraps around.
            m_GoogleAnalyticsSDK.sendTiming(EVENT_CAN_BE_DELETE,
                                           GA_CATEGORY_RECORDING,
                                           GA_ACTION_RECORDINGTIME,
                                           sec * 1000,
                                           null);
        }

        public static void GAEvent_Launch_TroubleShooting()
        {
            m_GoogleAnalyticsSDK.sendEvent(EVENT_CAN_BE_DELETE,
                                           GA_CATEGORY_TROUBLESHOOTING,
                                           GA_ACTION_LAUNCH,
                                           null);
        }

		/// <summary>
		/// Delegate type carried by UpdateGAtoNotificationThread; the meaning of type and data is
		/// left to publishers and subscribers.
		/// </summary>
		public delegate void UpdateGAEvent(byte type, string data);
		private static UpdateGAEvent m_UpdateGAEventHandlers;
		public static event UpdateGAEvent UpdateGAtoNotificationThread
		{
			// Lock-free add: Delegate.Combine builds a new invocation list, and CompareExchange
			// installs it only if the field still holds the list read before. If another thread
			// changed it in between, the returned value differs from before and the loop retries
			// with it, so no concurrent subscription is lost.
			add
			{
				UpdateGAEvent current = m_UpdateGAEventHandlers;
				UpdateGAEvent before;
				do
				{
					before = current;
					UpdateGAEvent updated = (UpdateGAEvent)Delegate.Combine(before, value);
					current = System.Threading.Interlocked.CompareExchange(ref m_UpdateGAEventHandlers, updated, before);
				} while (current != before);
			}
			// Uses the same retry loop with Delegate.Remove; removing a handler that is not
			// subscribed leaves the list unchanged.
			remove
			{
				UpdateGAEvent current = m_UpdateGAEventHandlers;
				UpdateGAEvent before;
				do
				{
					before = current;
					UpdateGAEvent updated = (UpdateGAEvent)Delegate.Remove(before, value);
					current = System.Threading.Interlocked.CompareExchange(ref m_UpdateGAEventHandlers, updated, before);
				} while (current != before);
			}
		}
		/// <summary>
		/// Invokes every subscribed handler synchronously on the caller's thread, and does nothing
		/// when there are no subscribers. An exception from one handler reaches the caller and
		/// skips the handlers after it.
		/// </summary>
		public static void UpdateGAEventFromOther(byte type, string data)
		{
			if (m_UpdateGAEventHandlers != null)
			{
				m_UpdateGAEventHandlers(type, data);
			}
		}

    }
}
