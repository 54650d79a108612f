/*
 * Tracks phones reported by two ADB discover threads and one Wi-Fi discover thread in a single
 * dictionary keyed by search type plus serial or IP, and turns each add or remove into a UI event.
 * A USB search is a 25-second countdown on a DispatcherTimer that starts both ADB threads. USB
 * plug and unplug events restart the countdown. When it reaches zero with the connect dialog up
 * and the diagnostic tool closed, the device counts and the two ADB status codes decide between a
 * status line, a warning dialog and a driver-install dialog. Init wires every callback and starts
 * the first search, and Deinit unhooks them, stops the threads and releases the native library.
 */
using System.Collections;
using System.Collections.Generic;
using System.Management;
using System.Text.RegularExpressions;
using System.Windows;
using System.Net;
using System.Collections.Specialized;
using PCLinkService.USB;
using System.Windows.Threading;
using PCLinkService.Popup;
using System;
using PCLinkService.Utility;
using System.Runtime.InteropServices;



namespace PCLinkService
{
    /// <summary>
    /// Keeps one shared list of the phones found over Google ADB, BRIVERIA ADB and Wi-Fi, and runs
    /// a timed USB search. When the search ends with nothing found, it picks a warning or driver
    /// dialog. All state is static, so Init must run before any other member and Deinit ends it.
    /// </summary>
    public class SearchEngine
    {
        /// <summary>
        /// Seconds left in the current USB search. Each trigger sets it to 25, SearchTimer_Tick
        /// counts it down, and a stop sets it to 0. Every change is also sent to
        /// NotifyUIUpdateProgressBar.
        /// </summary>
        private static int m_SearchInterval = 0;
        /// <summary>
        /// Length of one search in timer ticks. With the one-second interval set in Init, that is
        /// 25 seconds.
        /// </summary>
        private const int CONST_SEARCH_INTERVAL_NORMAL_STATE = 25;

        /// <summary>
        /// Source of a device entry. Its enum name also prefixes every m_DeviceList key, because
        /// concatenating an enum with a string uses the member name, e.g. SearchType_WiFi followed
        /// by the IP text.
        /// </summary>
        public enum SearchType
        {
            SearchType_Google_Adb,
            SearchType_WiFi,
            SearchType_BRIVERIA_Adb,
        }

        /// <summary>
        /// Value stored in m_DeviceList. SNorIP holds the ADB serial for USB entries and
        /// ip.ToString() for Wi-Fi entries. UUID is set only by the three-argument
        /// onWifiDeviceFound and stays null otherwise.
        /// </summary>
        public class DeviceInfo
        {
            public SearchType Type { get; set; }
            public bool ViaUSB { get; set; }
            public string Model { get; set; }
            public string SNorIP { get; set; }
            public string UUID { get; set; }
        }

        /// <summary>
        /// progress_sec is the countdown value: 25 right after a trigger, then one less per tick,
        /// and 0 after a stop or at the end.
        /// </summary>
        public delegate void SearchEngine_UpdateProgressBar(int progress_sec);

        public static event SearchEngine_UpdateProgressBar NotifyUIUpdateProgressBar;

        public delegate void SearchEngine_UpdateStatusMessage(string msg);

        public static event SearchEngine_UpdateStatusMessage NotifyUIUpdateStatusMessage;

        /// <summary>
        /// Raised once per newly added key. uuid is null for both ADB types and for the
        /// two-argument Wi-Fi overload.
        /// </summary>
        public delegate void SearchEngine_DeviceFound(SearchType type, bool bUSB, string name, string snORip, string uuid);

        public static event SearchEngine_DeviceFound NotifyUIDeviceFound;

        /// <summary>
        /// Raised only when the removed key was actually in m_DeviceList, so a gone report for an
        /// unknown device produces no UI event.
        /// </summary>
        public delegate void SearchEngine_DeviceGone(SearchType type, bool bUSB, string name, string snORip);

        public static event SearchEngine_DeviceGone NotifyUIDeviceGone;
        /// <summary>
        /// Raised by GetCurrentList once for each entry in a snapshot of the list, with the same
        /// arguments the found event would carry.
        /// </summary>
        public delegate void SearchEngine_AllDevices(SearchType type, bool bUSB, string name, string snORip, string uuid);

        public static event SearchEngine_AllDevices NotifyUIAllDevices;


        /// <summary>
        /// Started once in Init and stopped only in Deinit, so Wi-Fi discovery keeps running
        /// between USB searches.
        /// </summary>
        private static WiFiDiscoverThread m_WiFiDiscoverThread = null;

        /// <summary>
        /// Created and given its handlers in Init, but started only by onTriggerUSBDeviceSearch and
        /// stopped again when each search ends.
        /// </summary>
        private static GoogleAdbDiscoverThread m_GoogleAdbDiscoverThread = null;       
        private static BRIVERIAAdbDiscoverThread m_BRIVERIAAdbDiscoverThread = null;

        /// <summary>
        /// At most one install dialog exists at a time. While this is non-null, showInstallDialog
        /// rewrites its text instead of opening another.
        /// </summary>
        private static InstallDriverDialog m_InstallDialog = null;

        /// <summary>
        /// Same single-instance rule for the warning dialog. closeWrongDialog and
        /// onWhatsWrongDialogClosed reset it so the next warning creates a fresh window.
        /// </summary>
        private static NotifyWhatsWrongDialog m_WhatsWrongDialog = null;

        /// <summary>
        /// Loaded from resources in Init and placed at the head of every warning message.
        /// </summary>
        private static string m_WarningMessageTitle = null;
        /// <summary>
        /// Section headers inside the warning text. Init replaces the Wi-Fi one with "[WLAN] " for
        /// the zh-CN UI culture.
        /// </summary>
        private static string m_USBTAG = "[USB] ";
        private static string m_WiFiTAG = "[Wi-Fi] ";

        /// <summary>
        /// Because keys carry the source type, a phone seen by both ADB threads appears as two
        /// entries, one per type. HasOnlyOneDevice depends on that to merge them.
        /// </summary>
        private static ListDictionary m_DeviceList;
        /// <summary>
        /// The discover threads add and remove entries while the UI reads the list, so both hold
        /// this lock. Readers take a copy, and no UI event is raised under it.
        /// </summary>
        private static readonly object m_DeviceListLock = new object();
        /// <summary>
        /// Ticks once a second while a search runs. It is created in Init, so its ticks run on the
        /// dispatcher of the thread that called Init.
        /// </summary>
        private static DispatcherTimer m_SearchTimerCounter;
        /// <summary>
        /// Owner window passed to both dialogs. This class reads it but never assigns it.
        /// </summary>
        public static Window m_wConnectDialog;

        /// <summary>
        /// Called at the start of Init.
        /// </summary>
        [DllImport("BRIVERIAUtility.dll")]
        private static extern void AU_Log_Enable();
        /// <summary>
        /// Called as the very last step of Deinit, after the native instance is released.
        /// </summary>
        [DllImport("BRIVERIAUtility.dll")]
        private static extern void AU_Log_Disable();

        /// <summary>
        /// Called once in Deinit, after the discover threads are disposed and GC.Collect has run.
        /// </summary>
        [DllImport("BRIVERIAUtility.dll")]
        private static extern void AU_DLL_DisposeInstance();

        /// <summary>
        /// Requires Application.Current with its resources, since the title lookup comes first.
        /// Order matters: m_DeviceList exists before any thread can call back, and the timer exists
        /// before onTriggerUSBDeviceSearch tries to start it.
        /// </summary>
        public static void Init()
        {
            m_WarningMessageTitle = Application.Current.FindResource("IDS_NO_DEVICE_FOUND_TITLE") as string;

            //for showing warning message only
            string sysLocalLang = System.Globalization.CultureInfo.CurrentUICulture.Name;
            // Only the exact culture name zh-CN switches the tag. Other Chinese cultures keep
            // "[Wi-Fi] ".
            if (sysLocalLang.CompareTo("zh-CN") == 0)
            {
                m_WiFiTAG = "[WLAN] ";
            }
            

            //enable dll log
            AU_Log_Enable();           

            // Created before any discover thread is started, so the first found callback already
            // has a list to add to.
            m_DeviceList = new ListDictionary();




            //init Google Adb
            m_GoogleAdbDiscoverThread = new GoogleAdbDiscoverThread();
            // Handlers are attached before the thread's Init, and the thread is not started until
            // onTriggerUSBDeviceSearch at the end of this method.
            m_GoogleAdbDiscoverThread.NotifyDeviceFound += new GoogleAdbDiscoverThread.DeviceFound(onGoogleAdbDeviceFound);
            m_GoogleAdbDiscoverThread.NotifyDeviceGone += new GoogleAdbDiscoverThread.DeviceGone(onGoogleAdbDeviceGone);
            m_GoogleAdbDiscoverThread.Init();



            //init BRIVERIA Adb
            m_BRIVERIAAdbDiscoverThread = new BRIVERIAAdbDiscoverThread();
            // Same wiring as the other ADB thread. Its entries get the SearchType_BRIVERIA_Adb key
            // prefix.
            m_BRIVERIAAdbDiscoverThread.NotifyDeviceFound += new BRIVERIAAdbDiscoverThread.DeviceFound(onBRIVERIAAdbDeviceFound);
            m_BRIVERIAAdbDiscoverThread.NotifyDeviceGone += new BRIVERIAAdbDiscoverThread.DeviceGone(onBRIVERIAAdbDeviceGone);
            m_BRIVERIAAdbDiscoverThread.Init();


            //register Wifi callback
            m_WiFiDiscoverThread = new WiFiDiscoverThread();
            // The Wi-Fi thread has two found events, and both go to overloads of onWifiDeviceFound
            // that build the same key. A phone reported through both is therefore added only once.
            m_WiFiDiscoverThread.NotifyDeviceFound += new WiFiDiscoverThread.DeviceFound(onWifiDeviceFound);
            m_WiFiDiscoverThread.NotifyDeviceGone += new WiFiDiscoverThread.DeviceGone(onWifiDeviceGone);
            m_WiFiDiscoverThread.NotifyDeviceFoundWithUUID += new WiFiDiscoverThread.DeviceFoundWithUUID(onWifiDeviceFound);
            // Unlike the ADB threads, this one is started here directly and is never stopped by
            // the search countdown.
            m_WiFiDiscoverThread.Start();   



            //init  USB_plug CallBach
            USBDeviceMonitor.Init(USBDevicePlugInEventHandler, USBDevicUnePlugEventHandler);    


            // Created stopped; onTriggerUSBDeviceSearch starts it. Each tick lowers
            // m_SearchInterval by one.
            m_SearchTimerCounter = new DispatcherTimer();
            m_SearchTimerCounter.Interval = TimeSpan.FromSeconds(1);
            m_SearchTimerCounter.Tick += SearchTimer_Tick;


            // Starts the first 25-second USB search right away.
            onTriggerUSBDeviceSearch();

        }

        /// <summary>
        /// Resets the countdown to 25, reports it, and starts both ADB threads and the timer. USB
        /// plug and unplug events also come here through onTriggerReScanDeviceNoew, so each one
        /// gives a full 25 seconds again. Every step is null-guarded, so a call after Deinit does
        /// nothing.
        /// </summary>
        public static void onTriggerUSBDeviceSearch()
        {
            m_SearchInterval = CONST_SEARCH_INTERVAL_NORMAL_STATE;

            // The UI may not have subscribed yet, so the event is raised only when it has
            // handlers.
            if (NotifyUIUpdateProgressBar != null)
                NotifyUIUpdateProgressBar(m_SearchInterval);

            if (m_GoogleAdbDiscoverThread != null)
                m_GoogleAdbDiscoverThread.Start();

            if (m_BRIVERIAAdbDiscoverThread != null)
                m_BRIVERIAAdbDiscoverThread.Start();

            if (m_SearchTimerCounter != null)
                m_SearchTimerCounter.Start();
        }

        /// <summary>
        /// Manual stop: it reports 0 and stops both ADB threads and the timer. Unlike the countdown
        /// ending in SearchTimer_Tick, it never runs the warning check, and the Wi-Fi thread keeps
        /// running.
        /// </summary>
        public static void onStopUSBDeviceSearch()
        {
            m_SearchInterval = 0;

            if (NotifyUIUpdateProgressBar != null)
                NotifyUIUpdateProgressBar(m_SearchInterval);


            if (m_GoogleAdbDiscoverThread != null)
                m_GoogleAdbDiscoverThread.Stop();

            if (m_BRIVERIAAdbDiscoverThread != null)
                m_BRIVERIAAdbDiscoverThread.Stop();

            if (m_SearchTimerCounter != null)
                m_SearchTimerCounter.Stop();
        }

        /// <summary>
        /// Runs on the dispatcher thread once a second. Example: right after a trigger the value is
        /// 25, and the 25th tick brings it to 0. That tick still reports 0 to the progress bar,
        /// then ends the search and may show a warning.
        /// </summary>
        private static void SearchTimer_Tick(object sender, EventArgs e)
        {
            // Guarded so the value never goes below 0 if a tick arrives when it is already 0.
            if (m_SearchInterval > 0)
                m_SearchInterval--;

            if (NotifyUIUpdateProgressBar != null)
                NotifyUIUpdateProgressBar(m_SearchInterval);


            if (m_SearchInterval == 0)
            {
                // Stops the timer and both ADB threads. The Wi-Fi thread keeps running, so Wi-Fi
                // phones can still appear after the search ends.
                onUnTriggerUSBDeviceSearch();

                // The warning check runs only while the connect dialog is showing and the
                // diagnostic tool is not. Otherwise the search ends without any message.
                if (ConnectionManager.IsDiagnosticToolShowing() != true  &&  ConnectionManager.IsConnectdialogShowing() == true)
                {
                    BRIVERIADebug.WriteLine(LogType.Info, "SearchTimer_Tick().  connect dialog is showing... still need to search again!! ");
                    onCheckWarningMessage();
                }
            }
        }

        /// <summary>
        /// Returns a copy of the list, so callers can enumerate it while devices come and go.
        /// </summary>
        public static ListDictionary GetDeviceList()
        {
            // Only the dictionary is copied. The DeviceInfo values are the same instances held in
            // m_DeviceList.
            ListDictionary list = new ListDictionary();
            lock (m_DeviceListLock)
            {
                // Enumerating under the lock matters because an Add or Remove from a discover
                // thread during the loop would make the ListDictionary enumerator throw.
                foreach (DictionaryEntry child in m_DeviceList)
                    list.Add(child.Key, child.Value);
            }
            return list;
        }


        /// <summary>
        /// Raw status code of the BRIVERIA ADB thread. onCheckWarningMessage gives codes 9 and
        /// above their own message.
        /// </summary>
        public static int GetBRIVERIAAdbStatus()
        {
            // No null guard, so this must only be called between Init and Deinit.
            return m_BRIVERIAAdbDiscoverThread.m_Notify_User_WarningMessage;
        }

        public static int GetGoogleAdbStatus()
        {
            // Same Init-to-Deinit precondition as GetBRIVERIAAdbStatus.
            return m_GoogleAdbDiscoverThread.m_Notify_User_WarningMessage;
        }

        public static int GetBRIVERIADeviceCount()
        {
            // Counts the thread's own m_AdbDeviceList, not the entries of that type in
            // m_DeviceList.
            return m_BRIVERIAAdbDiscoverThread.m_AdbDeviceList.Count;
        }
        public static int GetGoogleDeviceCount()
        {
            // Also read from the thread's own list, and throws if called outside the
            // Init-to-Deinit window.
            return m_GoogleAdbDiscoverThread.m_AdbDeviceList.Count;
        }
        public static int GetWifiDeviceCount()
        {
            // Delegates to the Wi-Fi thread's own count.
            return m_WiFiDiscoverThread.getCount();
        }

        /// <summary>
        /// Decides what the user sees when a search ends. The total adds up each thread's own count
        /// rather than m_DeviceList.Count. If any device exists, only the status line changes. If
        /// none do, the two ADB codes choose the dialog, and the BRIVERIA code is checked before
        /// the Google one when both qualify.
        /// </summary>
        private static void onCheckWarningMessage()
        {
            // Example: two phones on the Google thread, none on the BRIVERIA thread and one on
            // Wi-Fi give a total of 3, so the user is asked to pick a target and no dialog opens.
            int total_count = m_GoogleAdbDiscoverThread.m_AdbDeviceList.Count + m_BRIVERIAAdbDiscoverThread.m_AdbDeviceList.Count + m_WiFiDiscoverThread.getCount();

            if (total_count > 0)
            {
                // Asks the user to choose from the listed devices.
                NotifyUIUpdateStatusMessage(Application.Current.FindResource("IDS_SELECT_TARGET_DEVICE") as string);                
            }
            else
            {
                // Status line for the empty case. A dialog is then picked from the ADB status
                // codes below.
                NotifyUIUpdateStatusMessage(Application.Current.FindResource("IDS_NO_DEVICE_FOUND") as string);  



                // When neither code is above Warning_No_Adb_Interface, the combined USB-and-Wi-Fi
                // guide is shown.
                if (m_BRIVERIAAdbDiscoverThread.m_Notify_User_WarningMessage <= (int)ADB_ScanState.Warning_No_Adb_Interface  &&
                        m_GoogleAdbDiscoverThread.m_Notify_User_WarningMessage <= (int)ADB_ScanState.Warning_No_Adb_Interface)
                {
                    showWarnningMessage_WiFi();
                }
                else if (m_BRIVERIAAdbDiscoverThread.m_Notify_User_WarningMessage >= (int)ADB_ScanState.Warning_Has_Adb_Interface)
                {
                    showWarnningMessage_BRIVERIA_Adb();
                }
                else if (m_GoogleAdbDiscoverThread.m_Notify_User_WarningMessage >= (int)ADB_ScanState.Warning_Has_Adb_Interface)
                {
                    showWarnningMessage_Google_Adb();
                }
                else
                {
                    // Reached when at least one code is above Warning_No_Adb_Interface but neither
                    // is at or above Warning_Has_Adb_Interface. The raw values are logged and
                    // shown.
                    BRIVERIADebug.WriteLine(LogType.Error, "onCheckWarningMessage(). !!!!!  This use case should be took into consideration  !!!!! ");

                    BRIVERIADebug.WriteLine(LogType.Error, "onCheckWarningMessage(). m_WiFiDiscoverThread.getCount(): " + m_WiFiDiscoverThread.getCount() );
                    BRIVERIADebug.WriteLine(LogType.Error, "onCheckWarningMessage(). m_BRIVERIAAdbDiscoverThread.m_Notify_User_WarningMessage: " + m_BRIVERIAAdbDiscoverThread.m_Notify_User_WarningMessage);
                    BRIVERIADebug.WriteLine(LogType.Error, "onCheckWarningMessage(). m_GoogleAdbDiscoverThread.m_Notify_User_WarningMessage: " + m_GoogleAdbDiscoverThread.m_Notify_User_WarningMessage);


                    // Builds a plain-text report of the Wi-Fi count and both raw codes, one per
                    // line.
                    string msg = "Unkwown: " + "\n" +
                                             "WiFi count: " + m_WiFiDiscoverThread.getCount() +"\n" +
                                             "BRIVERIA interface (code: " + m_BRIVERIAAdbDiscoverThread.m_Notify_User_WarningMessage + ")" + "\n" +
                                             "Google interface (code: " + m_GoogleAdbDiscoverThread.m_Notify_User_WarningMessage +")";

                    // false selects the small dialog layout, as for the single-hint ADB warnings.
                    showWrongDialog(msg, false);
                }
            }
        }

        /// <summary>
        /// Builds a fixed guide with no input from the threads: a USB section with two steps for
        /// Android 4.x and one for 5.x, then a Wi-Fi section with three hints. The
        /// foreground-activity resource is used three times.
        /// </summary>
        private static void showWarnningMessage_WiFi()
        {
            BRIVERIADebug.WriteLine(LogType.Info, "showWarnningMessage_WiFi().");

            string kitkatStr = " - Android 4.x" ;
            string kitkatStep1Str = "   1. " + Application.Current.FindResource("IDS_KK_USB_NO_ADB_INTERFACE");
            string kitkatStep2Str = "   2. " + Application.Current.FindResource("IDS_L_WIFI_KEEP_ACTIVITY_IN_FOREGROUND");

            string lollipopStr = " - Android 5.x";
            string lollipopStep1Str = "   1. " + Application.Current.FindResource("IDS_L_WIFI_KEEP_ACTIVITY_IN_FOREGROUND");

            
            string wifiSameNetworkStr=   " - "+ Application.Current.FindResource("IDS_L_WIFI_UNDER_SAME_NETWORK");
            string wifiForegroundStr=   " - "+ Application.Current.FindResource("IDS_L_WIFI_KEEP_ACTIVITY_IN_FOREGROUND");

           
            string wifiGuideHintStr =  " - " + Application.Current.FindResource("IDS_GUIDE_WIFI_HINT");

            // Layout: title, blank line, USB tag, the 4.x and 5.x steps, two blank lines, the
            // Wi-Fi tag, then the three Wi-Fi hints.
            string msg = m_WarningMessageTitle
                                + "\n\n" + m_USBTAG
                                + "\n" + kitkatStr
                                + "\n" + kitkatStep1Str
                                + "\n" + kitkatStep2Str
                                + "\n" + lollipopStr
                                + "\n" + lollipopStep1Str
                                + "\n\n\n" + m_WiFiTAG
                                + "\n" + wifiSameNetworkStr
                                + "\n" + wifiForegroundStr
                                + "\n" + wifiGuideHintStr;

            // true selects the large dialog, since this message is much longer than the ADB hints.
            showWrongDialog(msg, true);
        }

        /// <summary>
        /// Maps a BRIVERIA ADB status code to a message. Codes 13 to 15 drive the driver-install
        /// dialog instead and return without showing the warning dialog.
        /// </summary>
        private static void showWarnningMessage_BRIVERIA_Adb()
        {
            // Read once, so the log line, the fallback hint and the switch all use the same value
            // even if the thread changes the field meanwhile.
            int warningCode = m_BRIVERIAAdbDiscoverThread.m_Notify_User_WarningMessage;

            BRIVERIADebug.WriteLine(LogType.Info, "showWarnningMessage_BRIVERIA_Adb(). m_Notify_User_WarningMessage: " + warningCode);

            // Kept as the hint when no case below matches, so the user sees the raw code.
            string hintStr = "Unkwown: " + " BRIVERIA interface (code: " + warningCode + ")";

            switch (warningCode)
            {               
                // Opens or updates the install dialog and returns, so no warning dialog appears
                // for this code.
                case (int)ADB_ScanState.Warning_Installing_Driver:
                    {                        
                        string deviceManagerName = Application.Current.FindResource("IDS_DEVICE_MANAGER") as string;
                        // Fills the localized status template with the localized Device Manager
                        // name.
                        string status = String.Format(Application.Current.FindResource("IDS_DEVICE_MANAGER_INSTALL_STATUS") as string, deviceManagerName);
                        showInstallDialog( Application.Current.FindResource("IDS_INSTALL_DRIVER") as string + "\n" + status);                     
                    }
                    return;

                case (int)ADB_ScanState.Warning_Failed_To_Installing_Driver:
                    // A literal English text, not a resource, so it is not localized.
                    showInstallDialog("There is no driver to install. Please contact with the manufacturer.");                   
                    return;

                // Closes an open install dialog but does not clear m_InstallDialog. Only
                // onInstallDialogClosed resets it.
                case (int)ADB_ScanState.Warning_Success_To_Installing_Driver:
                    if (m_InstallDialog != null)
                        m_InstallDialog.Close();
                    return;

                // This code and the three reboot-type codes below share the reboot hint, except
                // the unauthorized code, which has its own text.
                case (int)ADB_ScanState.Warning_Has_Adb_Interface:
                    hintStr = " - " + Application.Current.FindResource("IDS_REBOOT_ANDROID_DEVICE");
                    break;

                case (int)ADB_ScanState.Warning_USB_UNAUTHORIZED:
                    hintStr = " - " + Application.Current.FindResource("IDS_ANDROID_DEVICE_UNAUTHORIZED");
                    break;

                case (int)ADB_ScanState.Warning_USB_REBOOTANDROID:
                    hintStr = " - " + Application.Current.FindResource("IDS_REBOOT_ANDROID_DEVICE");
                    break;

                case (int)ADB_ScanState.Warning_USB_NO_SUPPORTED_DEVICE:
                    hintStr = " - " + Application.Current.FindResource("IDS_REBOOT_ANDROID_DEVICE");
                    break;
            }

            

            // Short layout: title, blank line, USB tag, then the single hint line.
            string msg = m_WarningMessageTitle
                                + "\n\n" + m_USBTAG
                                + "\n" + hintStr;
            
            showWrongDialog(msg, false);

        }

        /// <summary>
        /// Same mapping as the BRIVERIA version for the Google ADB status code, plus its own code 8
        /// text.
        /// </summary>
        private static void showWarnningMessage_Google_Adb()
        {
            // Same single read as the BRIVERIA version, for the same reason.
            int warningCode = m_GoogleAdbDiscoverThread.m_Notify_User_WarningMessage;

            BRIVERIADebug.WriteLine(LogType.Info, "showWarnningMessage_Google_Adb(). m_Notify_User_WarningMessage: " + warningCode);

            // Kept as the hint when no case matches.
            string hintStr = "Unkwown: " + " Google interface (code: " + warningCode + ")";

            switch (warningCode)
            {
                // Same install-dialog handling as the BRIVERIA version, and likewise returns
                // before any warning dialog.
                case (int)ADB_ScanState.Warning_Installing_Driver:
                    {
                        string deviceManagerName = Application.Current.FindResource("IDS_DEVICE_MANAGER") as string;
                        string status = String.Format(Application.Current.FindResource("IDS_DEVICE_MANAGER_INSTALL_STATUS") as string, deviceManagerName);
                        showInstallDialog(Application.Current.FindResource("IDS_INSTALL_DRIVER") as string + "\n" + status);   
                    }
                    return;               

                case (int)ADB_ScanState.Warning_Failed_To_Installing_Driver:
                    showInstallDialog("There is no driver to install. Please contact with the manufacturer.");    
                    return;

                // Closes the install dialog without clearing the field, as in the BRIVERIA
                // version.
                case (int)ADB_ScanState.Warning_Success_To_Installing_Driver:
                    if (m_InstallDialog != null)
                        m_InstallDialog.Close();
                    return;


                // The one case the BRIVERIA mapping lacks: a no-interface hint.
                case (int)ADB_ScanState.Warning_No_Adb_Interface:
                    hintStr = " - " + Application.Current.FindResource("IDS_NO_ADB_INTERFACE");
                    break;

                case (int)ADB_ScanState.Warning_Has_Adb_Interface:
                    hintStr = " - " + Application.Current.FindResource("IDS_REBOOT_ANDROID_DEVICE");
                    break;

                case (int)ADB_ScanState.Warning_USB_UNAUTHORIZED:
                    hintStr = " - " + Application.Current.FindResource("IDS_ANDROID_DEVICE_UNAUTHORIZED");
                    break;

                case (int)ADB_ScanState.Warning_USB_REBOOTANDROID:
                    hintStr = " - " + Application.Current.FindResource("IDS_REBOOT_ANDROID_DEVICE");
                    break;

                case (int)ADB_ScanState.Warning_USB_NO_SUPPORTED_DEVICE:
                    hintStr = " - " + Application.Current.FindResource("IDS_REBOOT_ANDROID_DEVICE");
                    break;
            }



            // Same short layout as the BRIVERIA warning.
            string msg = m_WarningMessageTitle
                                + "\n\n" + m_USBTAG
                                + "\n" + hintStr;

            showWrongDialog(msg, false);

        }

        /// <summary>
        /// Creates the dialog on first use and rewrites its text afterwards. Show is called only
        /// when the window reports IsInitialized, but the instance is kept either way, so later
        /// calls only update it.
        /// </summary>
        private static void showInstallDialog(string msg)
        {
            if (m_InstallDialog == null)
            {              
                m_InstallDialog = new InstallDriverDialog(m_wConnectDialog, msg);
                // The closed handler clears the field, so after the user closes the dialog the
                // next call builds a new one.
                m_InstallDialog.m_ClosedEvent += onInstallDialogClosed;
                if (m_InstallDialog.IsInitialized)
                    m_InstallDialog.Show();
            }
            else
            {
                m_InstallDialog.updateWarningMessage(msg);
            }
        }

        /// <summary>
        /// Runs as the dialog's closed handler and from Deinit. It unhooks the handler so the
        /// static event target no longer points at a closed window. From Deinit it only drops the
        /// reference and does not close an open window.
        /// </summary>
        private static void onInstallDialogClosed()
        {
            if (m_InstallDialog != null)
            {
                m_InstallDialog.m_ClosedEvent -= onInstallDialogClosed;
                m_InstallDialog = null;
            }            
        }
        
        
        /// <summary>
        /// Same single-instance pattern as showInstallDialog. bBigScreen only matters when a new
        /// dialog is created; an update keeps the existing size.
        /// </summary>
        private static void showWrongDialog(string msg, bool bBigScreen)
        {            
            if (m_WhatsWrongDialog == null)
            {                
                m_WhatsWrongDialog = new NotifyWhatsWrongDialog(m_wConnectDialog, msg, bBigScreen);
                m_WhatsWrongDialog.m_ClosedEvent += onWhatsWrongDialogClosed;
                if (m_WhatsWrongDialog.IsInitialized)
                    m_WhatsWrongDialog.Show();
            }
            else
            {
                m_WhatsWrongDialog.updateWarningMessage(msg);
            }
        }

        /// <summary>
        /// Runs from the ADB found callbacks, so it may run off the UI thread.
        /// </summary>
        private static void closeWrongDialog()
        {
            if (m_WhatsWrongDialog != null)
            {
                BRIVERIADebug.WriteLine(LogType.Info, "try to close wrong dialog ~");
                

                // Unhooked first, so the Close below does not re-enter onWhatsWrongDialogClosed.
                m_WhatsWrongDialog.m_ClosedEvent -= onWhatsWrongDialogClosed;
                // The local copy lets the field be cleared immediately, so a warning shown right
                // after creates a new dialog instead of updating the closing one.
                NotifyWhatsWrongDialog tempDialog = m_WhatsWrongDialog;
                m_WhatsWrongDialog = null;

                // Dispatcher.Invoke runs Close on the UI thread and waits for it to finish before
                // returning.
                System.Windows.Application.Current.Dispatcher.Invoke((Action)(() =>
                {
                    tempDialog.Close();
                    tempDialog = null;
                }));
            }
        }

        /// <summary>
        /// Closed handler for the warning dialog, also called from Deinit. It clears the reference
        /// without closing anything.
        /// </summary>
        private static void onWhatsWrongDialogClosed()
        {
            if (m_WhatsWrongDialog != null)
            {
                m_WhatsWrongDialog.m_ClosedEvent -= onWhatsWrongDialogClosed;
                m_WhatsWrongDialog = null;
            }
        }


        /// <summary>
        /// Ends a search that reached zero. It leaves m_SearchInterval and the progress bar alone,
        /// because the tick already reported 0, and it leaves the Wi-Fi thread running.
        /// </summary>
        private static void onUnTriggerUSBDeviceSearch()
        {
            BRIVERIADebug.WriteLine(LogType.Info, "TriggerUSBDeviceSearch().  (STOP Device Now)  <------------------------");

            // Not null-guarded like the thread calls, because it is called only from the timer's
            // own tick.
            m_SearchTimerCounter.Stop();

            if (m_GoogleAdbDiscoverThread != null)
                m_GoogleAdbDiscoverThread.Stop();

            if (m_BRIVERIAAdbDiscoverThread != null)
                m_BRIVERIAAdbDiscoverThread.Stop();
        }



        /// <summary>
        /// Assigning null from inside the declaring class removes every subscriber of these three
        /// events at once.
        /// </summary>
        public static void Deinit()
        {
            NotifyUIDeviceFound = null;
            NotifyUIDeviceGone = null;
            NotifyUIAllDevices = null;            


            //deinit USB callback
            USBDeviceMonitor.DeInit();


            // Not null-guarded, so Deinit must follow Init and must not run twice.
            m_SearchTimerCounter.Stop();            
            m_SearchTimerCounter.Tick -= SearchTimer_Tick;
            m_SearchTimerCounter = null;


            //remove Google Adb 
            if (m_GoogleAdbDiscoverThread != null)
            {
                // Each ADB thread is stopped, then unhooked, then given DeInit and Dispose, in
                // that order.
                m_GoogleAdbDiscoverThread.Stop();
                m_GoogleAdbDiscoverThread.NotifyDeviceFound -= onGoogleAdbDeviceFound;
                m_GoogleAdbDiscoverThread.NotifyDeviceGone -= onGoogleAdbDeviceGone;
                m_GoogleAdbDiscoverThread.DeInit();
                m_GoogleAdbDiscoverThread.Dispose();
                m_GoogleAdbDiscoverThread = null;
            }

            //remove BRIVERIA Adb
            if (m_BRIVERIAAdbDiscoverThread != null)
            {
                m_BRIVERIAAdbDiscoverThread.Stop();
                m_BRIVERIAAdbDiscoverThread.NotifyDeviceFound -= onBRIVERIAAdbDeviceFound;
                m_BRIVERIAAdbDiscoverThread.NotifyDeviceGone -= onBRIVERIAAdbDeviceGone;
                m_BRIVERIAAdbDiscoverThread.DeInit();
                m_BRIVERIAAdbDiscoverThread.Dispose();
                m_BRIVERIAAdbDiscoverThread = null;
            }


            //deinit Wifi callback
            if (m_WiFiDiscoverThread != null)
            {
                // The Wi-Fi thread is stopped and all three of its events are unhooked before
                // Dispose.
                m_WiFiDiscoverThread.Stop();
                m_WiFiDiscoverThread.NotifyDeviceFound -= onWifiDeviceFound;
                m_WiFiDiscoverThread.NotifyDeviceGone -= onWifiDeviceGone;
                m_WiFiDiscoverThread.NotifyDeviceFoundWithUUID -= onWifiDeviceFound;
                m_WiFiDiscoverThread.Dispose();
                m_WiFiDiscoverThread = null;
            }

            // Emptied only after every discover thread is stopped and unhooked.
            if (m_DeviceList != null)
            {
                m_DeviceList.Clear();
                m_DeviceList = null;
            }


            // These calls drop the dialog references and unhook their handlers but do not close
            // any window that is still open.
            onInstallDialogClosed();
            onWhatsWrongDialogClosed();

            // A forced collection runs before the native instance is released.
            GC.Collect();
            AU_DLL_DisposeInstance();

            //disable dll log
            AU_Log_Disable();
        }


        /// <summary>
        /// Reports whether exactly one phone can be picked automatically. Two entries count as one
        /// phone when both are USB ADB entries with the same model, e.g. one Google and one
        /// BRIVERIA entry for the same phone. In that case the type reported is BRIVERIA ADB and
        /// the serial is from the first entry.
        /// </summary>
        public static bool HasOnlyOneDevice(out SearchType autoDevice_Type, out bool autoDevice_bUSB, out string autoDevice_Name, out string autoDevice_SN)
        {
            // When the list holds neither one nor two entries, including zero, the method returns
            // false with the defaults below.
            bool bHasSingleDevice = false;

            // Defaults: BRIVERIA type, USB, and null name and serial.
            autoDevice_Type = SearchType.SearchType_BRIVERIA_Adb; 
            autoDevice_bUSB = true; 
            autoDevice_Name = null; 
            autoDevice_SN = null;

            // Works on a snapshot, so the count check and the loop see the same entries.
            ListDictionary deviceList = GetDeviceList();
            if (1 == deviceList.Count)
            {
                 bHasSingleDevice = true;
                // The loop exists only to read the single entry.
                foreach (DictionaryEntry child in deviceList)
                {
                    autoDevice_Type = (child.Value as DeviceInfo).Type;
                    autoDevice_bUSB = (child.Value as DeviceInfo).ViaUSB;
                    autoDevice_Name = (child.Value as DeviceInfo).Model;
                    autoDevice_SN = (child.Value as DeviceInfo).SNorIP;
                    break;
                }

            }
            else if (2 == deviceList.Count)
            {
                // Stays false unless the second entry matches the first as described above.
                bHasSingleDevice = false;

                int iCount = 0;                
                foreach (DictionaryEntry child in deviceList)
                {
                    iCount++;
                    if (1 == iCount)
                    {
                        autoDevice_Type = (child.Value as DeviceInfo).Type;
                        autoDevice_bUSB = (child.Value as DeviceInfo).ViaUSB;
                        autoDevice_Name = (child.Value as DeviceInfo).Model;
                        autoDevice_SN = (child.Value as DeviceInfo).SNorIP;
                    }
                    else if (2 == iCount)
                    {
                        // Only the types and the models are checked; serials are not compared.
                        // Example: a Google entry and a BRIVERIA entry both with model X1 pass,
                        // while any Wi-Fi entry fails.
                        if (autoDevice_Type != SearchType.SearchType_WiFi
                            && (child.Value as DeviceInfo).Type != SearchType.SearchType_WiFi
                            && autoDevice_Name.CompareTo((child.Value as DeviceInfo).Model) == 0)
                        {
                            bHasSingleDevice = true;
                            // Only the type is overwritten. bUSB, name and serial keep the first
                            // entry's values, even if both entries were Google entries.
                            autoDevice_Type = SearchType.SearchType_BRIVERIA_Adb;
                            break;
                        }
                    }
                }
            }

            return bHasSingleDevice;
        }

        /// <summary>
        /// Returns nothing and reports only through NotifyUIAllDevices, one call per entry of a
        /// snapshot. The events therefore run outside the lock.
        /// </summary>
        public static void GetCurrentList()
        {
            foreach (DictionaryEntry child in GetDeviceList())
            {
                bool bUSB = (child.Value as DeviceInfo).ViaUSB;
                string name = (child.Value as DeviceInfo).Model;
                string sn = (child.Value as DeviceInfo).SNorIP;
                SearchType type = (child.Value as DeviceInfo).Type;
                string uuid = (child.Value as DeviceInfo).UUID;

                BRIVERIADebug.WriteLine(LogType.Info, "GetCurrentList(). adb device: " + name + "(" + sn + ")"); 
                if (NotifyUIAllDevices != null)
                    NotifyUIAllDevices(type, bUSB, name, sn, uuid);
            }   
        }

        /// <summary>
        /// Handles the plug-in event. It acts only when the event class name matches the plug-in
        /// class, ignoring case. It restarts the search, then parses VID and PID for each device
        /// the event reports.
        /// </summary>
        private static void USBDevicePlugInEventHandler(object sender, EventArrivedEventArgs e)
        {
            // Match the event class with the plug-in event class
            if (USBDeviceMonitor.USB_PLUGIN_EVENTCLASS.Equals(e.NewEvent.ClassPath.ClassName, StringComparison.OrdinalIgnoreCase))
            {
                BRIVERIADebug.WriteLine(LogType.Info, "[USB is plugining] ");


                // Restarts the 25-second search before any parsing.
                onTriggerReScanDeviceNoew();

                // Devices reported by this event, each with a Dependent string to match.
                USBControllerDevice[] devices = USBDeviceMonitor.CurrentUSBDeviceInfo(e);

                foreach (var device in devices)
                {
                    Match mhid = Regex.Match(device.Dependent, USBDeviceMonitor.VID_PID_MATCH_REGEXP);
                    if (mhid.Success)
                    {
                        HIDD_VIDPID vidPid;
                        // Reads four hex digits at fixed offsets of the match. E.g. a match shaped
                        // "VID_1234&PID_ABCD" gives VendorID 0x1234 and ProductID 0xABCD. Non-hex
                        // text at those offsets makes Convert.ToUInt16 throw FormatException.
                        vidPid.VendorID = Convert.ToUInt16(mhid.Value.Substring(4, 4), 16);
                        vidPid.ProductID = Convert.ToUInt16(mhid.Value.Substring(13, 4), 16);

                        USBDeviceMonitor.IsBRIVERIADevice(vidPid.VendorID, vidPid.ProductID);
                    }
                }
            }

           
        }

        /// <summary>
        /// Mirrors the plug-in handler for the unplug event class. Removing a phone also restarts
        /// the search, so the list refills over a fresh 25 seconds.
        /// </summary>
        private static void USBDevicUnePlugEventHandler(object sender, EventArrivedEventArgs e)
        {
            // Match the event class with the unplug event class
            if (USBDeviceMonitor.USB_UNPLUG_EVENTCLASS.Equals(e.NewEvent.ClassPath.ClassName, StringComparison.OrdinalIgnoreCase))
            {
                BRIVERIADebug.WriteLine(LogType.Info, "[USB is unpluging] ");                

                onTriggerReScanDeviceNoew();


                USBControllerDevice[] devices = USBDeviceMonitor.CurrentUSBDeviceInfo(e);

                foreach (var device in devices)
                {
                    Match mhid = Regex.Match(device.Dependent, USBDeviceMonitor.VID_PID_MATCH_REGEXP);
                    if (mhid.Success)
                    {
                        HIDD_VIDPID vidPid;
                        vidPid.VendorID = Convert.ToUInt16(mhid.Value.Substring(4, 4), 16);
                        vidPid.ProductID = Convert.ToUInt16(mhid.Value.Substring(13, 4), 16);

                        USBDeviceMonitor.IsBRIVERIADevice(vidPid.VendorID, vidPid.ProductID);
                    }
                }
            }

            
        }

        /// <summary>
        /// Only forwards to onTriggerUSBDeviceSearch, which resets the countdown and restarts both
        /// ADB threads.
        /// </summary>
        private static void onTriggerReScanDeviceNoew()
        {
            // immediately reset to initial state and rescan device list.

            onTriggerUSBDeviceSearch();
        }

        /// <summary>
        /// Closes any warning dialog first, even for a duplicate report. It then adds an entry
        /// keyed like "SearchType_Google_Adb" plus the serial and raises NotifyUIDeviceFound after
        /// the lock is released.
        /// </summary>
        public static void onGoogleAdbDeviceFound(string name, string sn)
        {
            closeWrongDialog();

            // E.g. serial ABC123 gives key SearchType_Google_AdbABC123, so the same serial from
            // the BRIVERIA thread gets a different key.
            string key = SearchType.SearchType_Google_Adb + sn;
            if (m_DeviceList.Contains(key) == false)
            {
                
                BRIVERIADebug.WriteLine(LogType.Info, "onGoogleAdbDeviceFound(). add new device: " + name + "(" + sn + ")");

                SearchEngine.DeviceInfo info = new SearchEngine.DeviceInfo();
                info.Type = SearchType.SearchType_Google_Adb;
                info.ViaUSB = true;
                info.Model = name;
                info.SNorIP = sn;
                lock (m_DeviceListLock)
                    m_DeviceList.Add(key, info);

                if (NotifyUIDeviceFound != null)
                    NotifyUIDeviceFound(SearchType.SearchType_Google_Adb, true, name, sn, null);
            }
            else
            {
                BRIVERIADebug.WriteLine(LogType.Error, "onGoogleAdbDeviceFound(). No need!!! to add existing device: " + name + "(" + sn + ")");
            }
        }

        /// <summary>
        /// Removes the entry and raises NotifyUIDeviceGone. It neither restarts the search nor
        /// shows any warning.
        /// </summary>
        public static void onGoogleAdbDeviceGone(string name, string sn)
        {
            string key = SearchType.SearchType_Google_Adb + sn;

            if (m_DeviceList.Contains(key))
            {
                BRIVERIADebug.WriteLine(LogType.Info, "onGoogleAdbDeviceGone(). remove existing device: " + name + "(" + sn + ")");

                lock (m_DeviceListLock)
                    m_DeviceList.Remove(key);
                if (NotifyUIDeviceGone != null)
                    NotifyUIDeviceGone(SearchType.SearchType_Google_Adb, true, name, sn);
            }
            else
            {
                BRIVERIADebug.WriteLine(LogType.Error, "onGoogleAdbDeviceGone(). No need!!! to remove non-existing device: " + name + "(" + sn + ")");
            }
        }

        /// <summary>
        /// Same as onGoogleAdbDeviceFound, but keyed and reported under the BRIVERIA ADB type.
        /// </summary>
        public static void onBRIVERIAAdbDeviceFound(string name, string sn)
        {
            // Closes the warning dialog as in the Google handler.
            closeWrongDialog();

            string key = SearchType.SearchType_BRIVERIA_Adb + sn;
            if (m_DeviceList.Contains(key) == false)
            {
                
                BRIVERIADebug.WriteLine(LogType.Info, "onBRIVERIAAdbDeviceFound(). add new device: " + name + "(" + sn + ")");                

                SearchEngine.DeviceInfo info = new SearchEngine.DeviceInfo();
                info.Type = SearchType.SearchType_BRIVERIA_Adb;
                info.ViaUSB = true;
                info.Model = name;
                info.SNorIP = sn;
                lock (m_DeviceListLock)
                    m_DeviceList.Add(key, info);
                if (NotifyUIDeviceFound != null)
                    NotifyUIDeviceFound(SearchType.SearchType_BRIVERIA_Adb, true, name, sn, null);
            }
            else
            {
                BRIVERIADebug.WriteLine(LogType.Error, "onBRIVERIAAdbDeviceFound(). No need!!! to add existing device: " + name + "(" + sn + ")");
            }
        }

        public static void onBRIVERIAAdbDeviceGone(string name, string sn)
        {
            // Same key form as onBRIVERIAAdbDeviceFound, so only entries that handler added are
            // removed here.
            string key = SearchType.SearchType_BRIVERIA_Adb + sn;
            if (m_DeviceList.Contains(key))
            {
                BRIVERIADebug.WriteLine(LogType.Info, "onBRIVERIAAdbDeviceGone(). remove existing device: " + name + "(" + sn + ")");

                lock (m_DeviceListLock)
                    m_DeviceList.Remove(key);
                if (NotifyUIDeviceGone != null)
                    NotifyUIDeviceGone(SearchType.SearchType_BRIVERIA_Adb, true, name, sn);
            }
            else
            {
                BRIVERIADebug.WriteLine(LogType.Error, "onBRIVERIAAdbDeviceGone(). No need!!! to remove non-existing device: " + name + "(" + sn + ")");
            }
        }

        /// <summary>
        /// Unlike the ADB handlers, it leaves any open warning dialog alone. The key is
        /// SearchType_WiFi followed by ip.ToString().
        /// </summary>
        public static void onWifiDeviceFound(string name, IPAddress ip)
        {
            string key = SearchType.SearchType_WiFi + ip.ToString();           
            if (m_DeviceList.Contains(key) == false)
            {
                BRIVERIADebug.WriteLine(LogType.Info, "onWifiDeviceFound(), m_DeviceList do not contains " + key);
                SearchEngine.DeviceInfo info = new SearchEngine.DeviceInfo();
                info.Type = SearchType.SearchType_WiFi;
                info.ViaUSB = false;
                info.Model = name;
                info.SNorIP = ip.ToString();
                lock (m_DeviceListLock)
                    m_DeviceList.Add(key, info);

                if (NotifyUIDeviceFound != null)
                    NotifyUIDeviceFound(SearchType.SearchType_WiFi, false, name, ip.ToString(), null);
            }
            else
            {
                BRIVERIADebug.WriteLine(LogType.Error, "onWifiDeviceFound(). try to add existing device: " + name + "(" + ip.ToString() + ")");
            }
        }


        /// <summary>
        /// Uses the same key as the two-argument overload. If that overload added this IP first,
        /// this call only logs and the UUID is not stored.
        /// </summary>
        public static void onWifiDeviceFound(string name, IPAddress ip, string uuid)
        {
            string key = SearchType.SearchType_WiFi + ip.ToString();
            if (m_DeviceList.Contains(key) == false)
            {
                BRIVERIADebug.WriteLine(LogType.Info, "onWifiDeviceFound(), m_DeviceList do not contains " + key);
                SearchEngine.DeviceInfo info = new SearchEngine.DeviceInfo();
                info.Type = SearchType.SearchType_WiFi;
                info.ViaUSB = false;
                info.Model = name;
                info.SNorIP = ip.ToString();
                info.UUID = uuid;
                lock (m_DeviceListLock)
                    m_DeviceList.Add(key, info);

                if (NotifyUIDeviceFound != null)
                    NotifyUIDeviceFound(SearchType.SearchType_WiFi, false, name, ip.ToString(), uuid);
            }
            else
            {
                BRIVERIADebug.WriteLine(LogType.Error, "onWifiDeviceFound(). try to add existing device: " + name + "(" + ip.ToString() + ")");
            }
        }

        /// <summary>
        /// Raises NotifyUIDeviceGone with bUSB false only when the key exists.
        /// </summary>
        public static void onWifiDeviceGone(string name, IPAddress ip)
        {
            string key = SearchType.SearchType_WiFi + ip.ToString();
            if (m_DeviceList.Contains(key))
            {
                lock (m_DeviceListLock)
                    m_DeviceList.Remove(key);
                if (NotifyUIDeviceGone != null)
                    NotifyUIDeviceGone(SearchType.SearchType_WiFi, false, name, ip.ToString());
            }
            else
            {
                BRIVERIADebug.WriteLine(LogType.Error, "onWifiDeviceGone(). try to remove non-existing device: " + name + "(" + ip.ToString() + ")");
            }
        }
    }
}
