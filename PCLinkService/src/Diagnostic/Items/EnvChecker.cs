/*
 * Builds a WPF tab that checks whether this PC is ready for a phone connection over USB or Wi-Fi,
 * and shows the results in two grids: PC information and a numbered check report. The constructor
 * and UpdateUIContent first fill the report with placeholder rows for the current connection type.
 * Selecting the tab or pressing Check Again re-reads the PC information, shows a progress dialog
 * and triggers a USB device search. The final report is built only when UpdateProgressBar receives
 * 0. Its checks run in sequence, and each check runs only if the one before it passed, so a
 * failure marks all later rows unknown. The code of the failing row is kept in m_ErrorCode and
 * sent as an analytics event by onClosing.
 */
using Microsoft.Win32;
using PCLinkService.BugReport;
using PCLinkService.Diagnostic.Dialog;
using PCLinkService.GoogleAnalytics;
using PCLinkService.USB;
using PCLinkService.Utility;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;

namespace PCLinkService.Diagnostic.Items
{
    /// <summary>
    /// EnvChecker.xaml 的互動邏輯
    /// </summary>
    public partial class EnvChecker : TabItem
    {
        /// <summary>
        /// A bool return from these native calls is marshaled as a 4-byte Win32 BOOL by default,
        /// and the string argument is marshaled as ANSI by default; the code treats true as a
        /// passed check.
        /// </summary>
        [DllImport("BRIVERIAUtility.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern bool AU_WINDOWS_FIREWALL_RULE_CHECK(string strServicePath);
        /// <summary>
        /// Used only by GenerateReport_ANDROID_5_USB, and only after the driver and interface rows
        /// have passed; false yields error 0x131 with STR_ERROR_7.
        /// </summary>
        [DllImport("BRIVERIAUtility.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern bool AU_BRIVERIAAdbDevice_TestPortForwardRange();
        /// <summary>
        /// Used only by GenerateReport_ANDROID_4_USB under the same condition; false yields error
        /// 0x231 with STR_ERROR_7.
        /// </summary>
        [DllImport("BRIVERIAUtility.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern bool AU_GoogleAdbDevice_TestPortForwardRange();

        //Icon
        static string IMAGE_FAIL_ICON = ("../../Resources/report_fail_icon.png");
        /// <summary>
        /// These icon paths are both the shown result and the state that chains the checks: each
        /// generator compares the previous row's image to IMAGE_PASS_ICON with string equality to
        /// decide whether to run the next check. The three values must therefore stay distinct.
        /// </summary>
        static string IMAGE_PASS_ICON = ("../../Resources/report_pass_icon.png");
        static string IMAGE_UNKNOWN_ICON = ("../../Resources/report_unknown_icon.png");

        //Check Items
        static string STR_CHECKITEM_BRIVERIA_DRIVER = ("BRIVERIA PC Link Driver");
        /// <summary>
        /// The same label constants are used for placeholder rows and generated rows, so a changed
        /// label appears in both.
        /// </summary>
        static string STR_CHECKITEM_ADB_DRIVER = ("Adb Interface Driver");
        static string STR_CHECKITEM_BRIVERIA_INTERFACE = ("BRIVERIA PC Link interface");
        static string STR_CHECKITEM_ADB_INTERFACE = ("Adb Interface");
        static string STR_CHECKITEM_LAV_FILTER = ("BRIVERIA PC Link Performance Booster");
        static string STR_CHECKITEM_PORT_RANGE = ("Port Range");
        static string STR_CHECKITEM_WIFI_NETOWRK = ("Wi-Fi Network");
        static string STR_CHECKITEM_FIREWALL_RULE = ("Firewall Rule");
        //Suggestion
        static string STR_ERROR_0 = (Application.Current.FindResource("IDS_DIAGNOSTIC_ERROR0") as string);
        /// <summary>
        /// These strings are looked up in the application resources once, when the type is first
        /// initialized, so Application.Current must exist and hold these keys before the first
        /// EnvChecker is created. A resource that is not a string gives null through "as", and a
        /// null concatenates as empty text in a suggestion.
        /// </summary>
        static string STR_ERROR_1 = (Application.Current.FindResource("IDS_DIAGNOSTIC_ERROR1") as string);
        static string STR_ERROR_2 = (Application.Current.FindResource("IDS_DIAGNOSTIC_ERROR2") as string);
        static string STR_ERROR_3 = (Application.Current.FindResource("IDS_DIAGNOSTIC_ERROR3") as string);
        static string STR_ERROR_4 = (Application.Current.FindResource("IDS_DIAGNOSTIC_ERROR4") as string);
        static string STR_ERROR_6 = (Application.Current.FindResource("IDS_DIAGNOSTIC_ERROR6") as string);
        static string STR_ERROR_7 = (Application.Current.FindResource("IDS_DIAGNOSTIC_ERROR7") as string);
        static string STR_ERROR_8 = (Application.Current.FindResource("IDS_DIAGNOSTIC_ERROR8") as string);

        /// <summary>
        /// These three are static, so all instances share the most recent PC information;
        /// InitPCInformation overwrites them on every call.
        /// </summary>
        static string m_WindowOS = "";
        static string m_LocalNetwork = "";
        static string m_WirelessNetwork = "";

        /// <summary>
        /// Stays null if the constructor receives a null callback, and the Prev button then does
        /// nothing.
        /// </summary>
        private UICALLBACKHandler OnUICallBack = null;
        /// <summary>
        /// Starts as unknown; while it is unknown, every switch on it matches no case, so no rows
        /// are built and no check or report runs.
        /// </summary>
        private CONNECTION_TYPE m_ConnectionType = CONNECTION_TYPE.CONNECTION_TYPE_UNKNOWN;
        /// <summary>
        /// A single dialog per tab, shown at the start of each check cycle and hidden once the
        /// report is generated.
        /// </summary>
        private CheckingProgressBarDialog m_CheckingProgressBar;
        /// <summary>
        /// Bound as the grid's ItemsSource. A plain List&lt;T&gt; raises no change notifications,
        /// so every change is followed by Items.Refresh.
        /// </summary>
        private List<PCINFO_OBJECT> m_PCInfos;
        /// <summary>
        /// Holds either the placeholder rows or the generated rows, because both paths clear and
        /// refill the same list.
        /// </summary>
        private List<REPORT_OBJECT> m_Report;
        /// <summary>
        /// Reset to empty at the start of every report generation and set to the code of a failing
        /// row. Because a failure turns all later rows unknown, at most one row per report fails,
        /// so this holds that row's code.
        /// </summary>
        private string m_ErrorCode = "";

        /// <summary>
        /// One row of the PC information grid: a fixed label and the text gathered for it.
        /// </summary>
        class PCINFO_OBJECT
        {
            public string PCInfo_Item { get; set; }
            public string PCInfo_Value { get; set; }
        }

        /// <summary>
        /// One report row: the index text ("01" to "04"), the check label, one of the three icon
        /// paths as the result, and the error-code line followed by the suggestion text.
        /// </summary>
        class REPORT_OBJECT
        {
            public string Report_ItemIndex { get; set; }
            public string Report_CheckItem { get; set; }
            public string Report_CheckResult { get; set; }
            public string Report_Suggestion { get; set; }
        }

        /// <summary>
        /// InitializeComponent must run first because UIRoot and both grids come from the markup.
        /// The lists are created before InitPCInformation and UpdateUIContent use them. bFirstInit
        /// is true so that placeholders are built even when connectType equals the initial unknown
        /// value, which would otherwise return early.
        /// </summary>
        public EnvChecker(UICALLBACKHandler callback, CONNECTION_TYPE connectType)
        {
            InitializeComponent();

            if (m_PCInfos == null)
                m_PCInfos = new List<PCINFO_OBJECT>();
            if (m_Report == null)
                m_Report = new List<REPORT_OBJECT>();

            OnUICallBack += callback;

            m_CheckingProgressBar = new CheckingProgressBarDialog();
            // Adding the dialog as a child of UIRoot places it inside the tab's own layout;
            // DoShowCheckingProgressBar only toggles it.
            UIRoot.Children.Add(m_CheckingProgressBar);

            InitPCInformation();
            UpdateUIContent(connectType, true);
        }

        /// <summary>
        /// Sends an event only when the last generated report had a failing row; an empty code
        /// means no failure or no report yet.
        /// </summary>
        public void onClosing()
        {            
            if (m_ErrorCode.Length > 0)
            {
                BriveriaAnalytics.GAEvent_DiagnosticTool_FindError(m_ErrorCode);
            }
        }

        /// <summary>
        /// Called at construction, on every tab selection and on every recheck. Clearing first
        /// keeps exactly three rows: Windows version, local network and Wi-Fi network.
        /// </summary>
        private void InitPCInformation()
        {
            m_PCInfos.Clear();

            m_WindowOS = GetOSInfo();
            getNetworkInfo (out m_LocalNetwork, out m_WirelessNetwork);

            m_PCInfos.Add(new PCINFO_OBJECT() { PCInfo_Item = ("Windows Version"), PCInfo_Value = m_WindowOS});
            m_PCInfos.Add(new PCINFO_OBJECT() { PCInfo_Item = ("Local Network"), PCInfo_Value = m_LocalNetwork });
            m_PCInfos.Add(new PCINFO_OBJECT() { PCInfo_Item = ("Wi-Fi Network"), PCInfo_Value = m_WirelessNetwork });

            // Re-assigning the same list does not refresh the grid by itself, so
            // RefreshPCInfoDGContentNow follows.
            PCInformationDG.ItemsSource = m_PCInfos;

            RefreshPCInfoDGContentNow();
        }

        private void RefreshPCInfoDGContentNow()
        {
            PCInformationDG.Items.Refresh();
        }

        /// <summary>
        /// Placeholder rows with the unknown icon and no suggestion. Their order and indexes match
        /// GenerateReport_ANDROID_5_USB, so rows keep their positions when real results replace
        /// them.
        /// </summary>
        private void InitReport_ANDROID_5_USB()
        {
            if (m_Report == null)
                return;
            m_Report.Add(new REPORT_OBJECT() { Report_ItemIndex = ("01"), Report_CheckItem = STR_CHECKITEM_BRIVERIA_DRIVER, Report_CheckResult = IMAGE_UNKNOWN_ICON, Report_Suggestion = ("") });
            m_Report.Add(new REPORT_OBJECT() { Report_ItemIndex = ("02"), Report_CheckItem = STR_CHECKITEM_BRIVERIA_INTERFACE, Report_CheckResult = IMAGE_UNKNOWN_ICON, Report_Suggestion = ("") });
            m_Report.Add(new REPORT_OBJECT() { Report_ItemIndex = ("03"), Report_CheckItem = STR_CHECKITEM_PORT_RANGE, Report_CheckResult = IMAGE_UNKNOWN_ICON, Report_Suggestion = ("") });
            m_Report.Add(new REPORT_OBJECT() { Report_ItemIndex = ("04"), Report_CheckItem = STR_CHECKITEM_LAV_FILTER, Report_CheckResult = IMAGE_UNKNOWN_ICON, Report_Suggestion = ("") });
        }

        /// <summary>
        /// Same layout as the Android 5 USB placeholders, except that rows 01 and 02 use the adb
        /// driver and adb interface labels, matching GenerateReport_ANDROID_4_USB.
        /// </summary>
        private void InitReport_ANDROID_4_USB()
        {
            if (m_Report == null)
                return;
            m_Report.Add(new REPORT_OBJECT() { Report_ItemIndex = ("01"), Report_CheckItem = STR_CHECKITEM_ADB_DRIVER, Report_CheckResult = IMAGE_UNKNOWN_ICON, Report_Suggestion = ("") });
            m_Report.Add(new REPORT_OBJECT() { Report_ItemIndex = ("02"), Report_CheckItem = STR_CHECKITEM_ADB_INTERFACE, Report_CheckResult = IMAGE_UNKNOWN_ICON, Report_Suggestion = ("") });
            m_Report.Add(new REPORT_OBJECT() { Report_ItemIndex = ("03"), Report_CheckItem = STR_CHECKITEM_PORT_RANGE, Report_CheckResult = IMAGE_UNKNOWN_ICON, Report_Suggestion = ("") });
            m_Report.Add(new REPORT_OBJECT() { Report_ItemIndex = ("04"), Report_CheckItem = STR_CHECKITEM_LAV_FILTER, Report_CheckResult = IMAGE_UNKNOWN_ICON, Report_Suggestion = ("") });
        }

        /// <summary>
        /// Three placeholder rows, in the same order as GenerateReport_ANDROID_5_WIFI: firewall,
        /// Wi-Fi network and filter files.
        /// </summary>
        private void InitReport_ANDROID_5_WIFI()
        {
            if (m_Report == null)
                return;
            m_Report.Add(new REPORT_OBJECT() { Report_ItemIndex = ("01"), Report_CheckItem = STR_CHECKITEM_FIREWALL_RULE, Report_CheckResult = IMAGE_UNKNOWN_ICON, Report_Suggestion = ("") });
            m_Report.Add(new REPORT_OBJECT() { Report_ItemIndex = ("02"), Report_CheckItem = STR_CHECKITEM_WIFI_NETOWRK, Report_CheckResult = IMAGE_UNKNOWN_ICON, Report_Suggestion = ("") });
            m_Report.Add(new REPORT_OBJECT() { Report_ItemIndex = ("03"), Report_CheckItem = STR_CHECKITEM_LAV_FILTER, Report_CheckResult = IMAGE_UNKNOWN_ICON, Report_Suggestion = ("") });
        }

        /// <summary>
        /// Returns early when this is not a first init and the type is unchanged, so a generated
        /// report stays on screen. Otherwise the report is reset to placeholders. For example,
        /// switching from ANDROID_5_USB to ANDROID_5_WIFI replaces four rows with three, and an
        /// unrecognized type leaves the grid empty.
        /// </summary>
        public void UpdateUIContent(CONNECTION_TYPE connectType, bool bFirstInit)
        {
            if ((bFirstInit == false) && (m_ConnectionType == connectType))
                return;

            m_Report.Clear();

            m_ConnectionType = connectType;
            switch (m_ConnectionType)
            {
                case CONNECTION_TYPE.CONNECTION_TYPE_ANDROID_5_USB:
                    InitReport_ANDROID_5_USB();
                    break;
                case CONNECTION_TYPE.CONNECTION_TYPE_ANDROID_4_USB:
                    InitReport_ANDROID_4_USB();
                    break;
                case CONNECTION_TYPE.CONNECTION_TYPE_ANDROID_5_WIFI:
                    InitReport_ANDROID_5_WIFI();
                    break;
            }

            // Required after Clear and re-adding, because the List gives the grid no change
            // notification; the refresh redraws the new rows.
            ConnectionReportDG.ItemsSource = m_Report;

            RefreshReportDGContentNow();
        }

        private void RefreshReportDGContentNow()
        {
            ConnectionReportDG.Items.Refresh();
        }

        /// <summary>
        /// Each selection re-reads the OS and network data and starts a fresh check cycle before
        /// the base handler runs.
        /// </summary>
        protected override void OnSelected(RoutedEventArgs e)
        {
            InitPCInformation();
            InitCheckingTool();
            base.OnSelected(e);
        }

        /// <summary>
        /// Runs the tab's teardown before passing the event to the base class.
        /// </summary>
        protected override void OnUnselected(RoutedEventArgs e)
        {
            UnInitCheckingTool();
            base.OnUnselected(e);
        }

        /// <summary>
        /// Asks the owner to move back, passing -1 as the second argument of MSGTYPE_GOTO_PREV.
        /// </summary>
        private void onPrevBTNClick(object sender, RoutedEventArgs e)
        {
            if (OnUICallBack != null)
                OnUICallBack(MESSAGE_TYPE.MSGTYPE_GOTO_PREV, -1);
        }

        private void onCheckAgainBTNClick(object sender, RoutedEventArgs e)
        {
            DoReCheckAgain();
        }

        /// <summary>
        /// Passing true forces the reset to placeholders even though the connection type is
        /// unchanged. The new results appear only when UpdateProgressBar later receives 0.
        /// </summary>
        private void DoReCheckAgain()
        {
            UpdateUIContent(m_ConnectionType, true);

            InitPCInformation();
            InitCheckingTool();
        }

        /// <summary>
        /// Any failing check shows this panel; InitCheckingTool hides it at the start of every
        /// cycle.
        /// </summary>
        private void ShowErrorHandlePanel(bool bShow)
        {
            if (bShow == true)
            {
                ID_ErrorHandle_Panel.Visibility = Visibility.Visible;
            }
            else
            {
                ID_ErrorHandle_Panel.Visibility = Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Only a failed firewall check in the Wi-Fi report shows this button.
        /// </summary>
        private void ShowFixButton(bool bShow)
        {
            if (bShow == true)
            {
                ID_FixIt.Visibility = Visibility.Visible;
            }
            else
            {
                ID_FixIt.Visibility = Visibility.Collapsed;
            }
        }
        /// <summary>
        /// FixFirewallRule starts the helper program and returns without waiting for it to finish.
        /// The recheck then restarts the cycle, and its firewall result comes from the report
        /// generated when the progress reaches zero.
        /// </summary>
        private void onFixFirewallBTNClick(object sender, RoutedEventArgs e)
        {
            FixFirewallRule();
            ShowFixButton(false);

            // refresh result
            DoReCheckAgain();
        }

        /// <summary>
        /// Opens a bug report window marked as started from the diagnostic tool, with an empty
        /// second argument.
        /// </summary>
        private void onBugReportBTNClick(object sender, RoutedEventArgs e)
        {
            BugReport.BugReport reportWindow = new BugReport.BugReport((int)BugReportToolStartFrom.DiagnosticTool, "");
            reportWindow.Show();
        }
        private void onClick_TroubleShooting(object sender, RoutedEventArgs e)
        {
            //open faq dialog
            FAQ faq = new FAQ();
            // The FAQ window is shown only if it reports itself initialized after construction.
            if (faq.IsInitialized) faq.Show();
        }

        private void DoShowCheckingProgressBar(bool bShow)
        {
            if (bShow == true)
                m_CheckingProgressBar.Show();
            else
                m_CheckingProgressBar.Hide();
        }

        /// <summary>
        /// Resets the error panel and fix button, shows the progress dialog and triggers a USB
        /// device search. No report is built here; that waits for UpdateProgressBar(0).
        /// </summary>
        private void InitCheckingTool()
        {
            ShowErrorHandlePanel(false);
            ShowFixButton(false);
            DoShowCheckingProgressBar(true);
            SearchEngine.onTriggerUSBDeviceSearch();
            switch(m_ConnectionType)
            {
                case CONNECTION_TYPE.CONNECTION_TYPE_ANDROID_5_USB:
                case CONNECTION_TYPE.CONNECTION_TYPE_ANDROID_4_USB:
                    Analyze_USB();
                    break;
                case CONNECTION_TYPE.CONNECTION_TYPE_ANDROID_5_WIFI:
                    Analyze_WIFI();
                    break;
            }
        }

        private void UnInitCheckingTool()
        {

        }

        private void Analyze_USB()
        {
        }

        private void Analyze_WIFI()
        {
        }

        /// <summary>
        /// Public entry for progress updates; every call is forwarded to the dialog. Only a value
        /// of 0 builds the report and hides the dialog. For example, calls with 3, 2, 1 and 0
        /// update the dialog four times and generate one report.
        /// </summary>
        public void UpdateProgressBar(int progress_sec)
        {
            BRIVERIADebug.WriteLine(LogType.Info, ("UpdateProgressBar. sec: " + progress_sec));

            m_CheckingProgressBar.UpdateProgress(progress_sec);
            if (progress_sec == 0)
            {
                BRIVERIADebug.WriteLine(LogType.Info, ("Start to analyze adb/wifi result and generate the diagnostic tool report now ~ "));

                switch (m_ConnectionType)
                {
                    case CONNECTION_TYPE.CONNECTION_TYPE_ANDROID_5_USB:
                    case CONNECTION_TYPE.CONNECTION_TYPE_ANDROID_4_USB:
                        GenerateReport_USB();
                        break;
                    case CONNECTION_TYPE.CONNECTION_TYPE_ANDROID_5_WIFI:
                        GenerateReport_ANDROID_5_WIFI();
                        break;
                }
                DoShowCheckingProgressBar(false);
            }
        }

        /// <summary>
        /// Clears the placeholder rows before the Android 5 or Android 4 generator appends its own,
        /// so the rows are not duplicated.
        /// </summary>
        private void GenerateReport_USB()
        {
            m_Report.Clear();
            switch (m_ConnectionType)
            {
                case CONNECTION_TYPE.CONNECTION_TYPE_ANDROID_5_USB:
                    GenerateReport_ANDROID_5_USB();
                    break;
                case CONNECTION_TYPE.CONNECTION_TYPE_ANDROID_4_USB:
                    GenerateReport_ANDROID_4_USB();
                    break;
            }

            ConnectionReportDG.ItemsSource = m_Report;
            RefreshReportDGContentNow();
        }

        private void CheckBothBRIVERIAAndGoogleAdb()
        {

        }
        /// <summary>
        /// Builds the four rows in order. A pass keeps image as IMAGE_PASS_ICON and lets the next
        /// check run. A failure sets IMAGE_FAIL_ICON, so every later row gets IMAGE_UNKNOWN_ICON
        /// and an empty suggestion.
        /// </summary>
        private void GenerateReport_ANDROID_5_USB() // 4 Items: BRIVERIA PC Link Driver.BRIVERIA PC Link interface.Port Range.BRIVERIA PC Link Performance Booster 
        {
            string errorCode = "";
            m_ErrorCode = "";

            string image = IMAGE_PASS_ICON;
            string suggestion = ("");

            // Devices of either kind count. Any counted device passes rows 01 and 02 without
            // reading the adb status.
            if (SearchEngine.GetBRIVERIADeviceCount() + SearchEngine.GetGoogleDeviceCount() > 0)
            {
                m_Report.Add(new REPORT_OBJECT() { Report_ItemIndex = ("01"), Report_CheckItem = STR_CHECKITEM_BRIVERIA_DRIVER, Report_CheckResult = IMAGE_PASS_ICON, Report_Suggestion = ("") });
                m_Report.Add(new REPORT_OBJECT() { Report_ItemIndex = ("02"), Report_CheckItem = STR_CHECKITEM_BRIVERIA_INTERFACE, Report_CheckResult = IMAGE_PASS_ICON, Report_Suggestion = ("") });
            }
            else
            {
                // Shown unconditionally because row 02 cannot pass on this branch.
                ShowErrorHandlePanel(true);
                // A status outside these three cases leaves image at pass, so row 01 passes with
                // an empty suggestion and row 02 below then fails.
                switch (SearchEngine.GetBRIVERIAAdbStatus())
                {
                    case (int)ADB_ScanState.Warning_No_Adb_Interface:
                        errorCode = ("Error Code: 0x111\n");
                        image = IMAGE_FAIL_ICON;
                        suggestion = STR_ERROR_1;
                        break;
                    case (int)ADB_ScanState.Warning_Installing_Driver:
                        errorCode = ("Error Code: 0x112\n");
                        image = IMAGE_FAIL_ICON;
                        suggestion = STR_ERROR_2;
                        break;
                    case (int)ADB_ScanState.Warning_Failed_To_Installing_Driver:
                        errorCode = ("Error Code: 0x113\n");
                        image = IMAGE_FAIL_ICON;
                        suggestion = STR_ERROR_0;
                        break;
                }
                m_Report.Add(new REPORT_OBJECT() { Report_ItemIndex = ("01"), Report_CheckItem = STR_CHECKITEM_BRIVERIA_DRIVER, Report_CheckResult = image, Report_Suggestion = (errorCode + suggestion) });

                // Logs both adb statuses alongside the code, so the log shows the state that
                // produced it.
                if (image == IMAGE_FAIL_ICON)
                {
                    BRIVERIADebug.WriteLine(LogType.Warning, "Diagnostic Tool. SearchEngine.GetBRIVERIAAdbStatus().ErrorCode : " + SearchEngine.GetBRIVERIAAdbStatus());
                    BRIVERIADebug.WriteLine(LogType.Warning, "Diagnostic Tool. SearchEngine.GetGoogleAdbStatus().ErrorCode : " + SearchEngine.GetGoogleAdbStatus());
                    BRIVERIADebug.WriteLine(LogType.Warning, "Diagnostic Tool. ANDROID_5_USB.ErrorCode : " + errorCode);
                    m_ErrorCode = errorCode;
                }

                errorCode = ("");
                suggestion = ("");

                // Reaching here with a pass means the driver looked fine but no device was
                // counted, so row 02 always fails and the status only picks the code. Unmatched
                // statuses give 0x125. If row 01 failed, row 02 is unknown instead.
                if (image == IMAGE_PASS_ICON)
                {
                    image = IMAGE_FAIL_ICON;
                    switch (SearchEngine.GetBRIVERIAAdbStatus())
                    {
                        //Handling
                        case (int)ADB_ScanState.Warning_Has_Adb_Interface:
                            errorCode = ("Error Code: 0x121\n");
                            suggestion = STR_ERROR_4;
                            break;
                        case (int)ADB_ScanState.Warning_USB_UNAUTHORIZED:
                            errorCode = ("Error Code: 0x122\n");
                            suggestion = STR_ERROR_3;
                            break;
                        case (int)ADB_ScanState.Warning_USB_REBOOTANDROID:
                            errorCode = ("Error Code: 0x123\n");
                            suggestion = STR_ERROR_4;
                            break;
                        case (int)ADB_ScanState.Warning_USB_NO_SUPPORTED_DEVICE:
                            errorCode = ("Error Code: 0x124\n");
                            suggestion = STR_ERROR_4;
                            break;
                        default:
                            errorCode = ("Error Code: 0x125\n");
                            suggestion = STR_ERROR_4;
                            break;

                    }
                }
                else
                {
                    image = IMAGE_UNKNOWN_ICON;
                }
                m_Report.Add(new REPORT_OBJECT() { Report_ItemIndex = ("02"), Report_CheckItem = STR_CHECKITEM_BRIVERIA_INTERFACE, Report_CheckResult = image, Report_Suggestion = (errorCode + suggestion) });

                if (image == IMAGE_FAIL_ICON)
                {
                    BRIVERIADebug.WriteLine(LogType.Warning, "Diagnostic Tool. SearchEngine.GetBRIVERIAAdbStatus().ErrorCode : " + SearchEngine.GetBRIVERIAAdbStatus());
                    BRIVERIADebug.WriteLine(LogType.Warning, "Diagnostic Tool. SearchEngine.GetGoogleAdbStatus().ErrorCode : " + SearchEngine.GetGoogleAdbStatus());
                    BRIVERIADebug.WriteLine(LogType.Warning, "Diagnostic Tool. ANDROID_5_USB.ErrorCode : " + errorCode);
                    m_ErrorCode = errorCode;
                }
            }

            errorCode = ("");
            suggestion = ("");                    
            // On the no-device branch, image always ends as fail or unknown. So the port-range and
            // filter checks run only after at least one device was counted.
            if (image == IMAGE_PASS_ICON)
            {
                bool bPortRangeOK = AU_BRIVERIAAdbDevice_TestPortForwardRange();
                if (bPortRangeOK == true)
                {
                    image = IMAGE_PASS_ICON;
                }
                else
                {
                    ShowErrorHandlePanel(true);
                    errorCode = ("Error Code: 0x131\n");
                    image = IMAGE_FAIL_ICON;
                    suggestion = STR_ERROR_7;
                }
            }               
            else
            {
                image = IMAGE_UNKNOWN_ICON;
            }

            m_Report.Add(new REPORT_OBJECT() { Report_ItemIndex = ("03"), Report_CheckItem = STR_CHECKITEM_PORT_RANGE, Report_CheckResult = image, Report_Suggestion = (errorCode + suggestion) });

            if (image == IMAGE_FAIL_ICON)
            {
                BRIVERIADebug.WriteLine(LogType.Warning, "Diagnostic Tool. ANDROID_5_USB.ErrorCode : " + errorCode);
                m_ErrorCode = errorCode;
            }

            errorCode = ("");
            // The filter check reads whether three files exist beside the executing assembly. It
            // runs only when the port range passed.
            bool bSourec = (false), bVideo = (false), bAudio = (false);
            suggestion = ("");
            if (image == IMAGE_PASS_ICON)
            {
                CheckFilterResults(out bSourec, out bVideo, out bAudio);

                BRIVERIADebug.WriteLine(LogType.Info, "LAV status : " + bSourec + "/" + bVideo + "/" + bAudio);
                if ((bSourec == true) && (bVideo == true) && (bAudio == true))
                {
                    image = IMAGE_PASS_ICON;
                }
                else
                {
                    ShowErrorHandlePanel(true);
                    // Each missing file adds its code, with commas between codes. For example, a
                    // missing source file and audio file give "Error Code: 0x141,0x143". The
                    // CompareTo test detects that nothing has been added yet.
                    errorCode = ("Error Code: ");
                    image = IMAGE_FAIL_ICON;
                    if (bSourec == false)
                        errorCode += ("0x141");
                    if (bVideo == false)
                    {
                        if (errorCode.CompareTo("Error Code: ") == 0)
                            errorCode += ("0x142");
                        else
                            errorCode += (",0x142");
                    }
                    if (bAudio == false)
                    {
                        if (errorCode.CompareTo("Error Code: ") == 0)
                            errorCode += ("0x143");
                        else
                            errorCode += (",0x143");
                    }
                    // The newline ends the code line, so the suggestion text starts on its own
                    // line in the row.
                    errorCode += ("\n");
                    suggestion += (STR_ERROR_6);
                }
            }
            else
            {
                image = IMAGE_UNKNOWN_ICON;
            }

            m_Report.Add(new REPORT_OBJECT() { Report_ItemIndex = ("04"), Report_CheckItem = STR_CHECKITEM_LAV_FILTER, Report_CheckResult = image, Report_Suggestion = (errorCode + suggestion) });

            if (image == IMAGE_FAIL_ICON)
            {
                BRIVERIADebug.WriteLine(LogType.Warning, "Diagnostic Tool. ANDROID_5_USB.ErrorCode : " + errorCode);
                m_ErrorCode = errorCode;
            }
        }

        /// <summary>
        /// Mirrors the Android 5 USB cascade with its own error codes and the adb labels for rows
        /// 01 and 02.
        /// </summary>
        private void GenerateReport_ANDROID_4_USB() // 4 Items: Adb Interface Driver.Adb Interface.Port Range.BRIVERIA PC Link Performance Booster
        {
            string errorCode = "";
            m_ErrorCode = "";
            string image = IMAGE_PASS_ICON;
            string suggestion = "";

            // Unlike the Android 5 report, only the device count from GetGoogleDeviceCount decides
            // whether rows 01 and 02 pass.
            if (SearchEngine.GetGoogleDeviceCount() > 0)
            {
                m_Report.Add(new REPORT_OBJECT() { Report_ItemIndex = ("01"), Report_CheckItem = STR_CHECKITEM_ADB_DRIVER, Report_CheckResult = IMAGE_PASS_ICON, Report_Suggestion = ("") });
                m_Report.Add(new REPORT_OBJECT() { Report_ItemIndex = ("02"), Report_CheckItem = STR_CHECKITEM_ADB_INTERFACE, Report_CheckResult = IMAGE_PASS_ICON, Report_Suggestion = ("") });
            }
            else
            {
                // Shown unconditionally here because row 02 cannot pass on this branch.
                ShowErrorHandlePanel(true);
                switch (SearchEngine.GetGoogleAdbStatus())
                {
                    case (int)ADB_ScanState.Warning_No_Adb_Interface:
                        errorCode = ("Error Code: 0x211\n");
                        image = IMAGE_FAIL_ICON;
                        suggestion = STR_ERROR_1;
                        break;
                    case (int)ADB_ScanState.Warning_Installing_Driver:
                        errorCode = ("Error Code: 0x212\n");
                        image = IMAGE_FAIL_ICON;
                        suggestion = STR_ERROR_2;
                        break;
                    case (int)ADB_ScanState.Warning_Failed_To_Installing_Driver:
                        errorCode = ("Error Code: 0x213\n");
                        image = IMAGE_FAIL_ICON;
                        suggestion = STR_ERROR_0;
                        break;
                }
                m_Report.Add(new REPORT_OBJECT() { Report_ItemIndex = ("01"), Report_CheckItem = STR_CHECKITEM_ADB_DRIVER, Report_CheckResult = image, Report_Suggestion = (errorCode + suggestion) });

                if (image == IMAGE_FAIL_ICON)
                {
                    BRIVERIADebug.WriteLine(LogType.Warning, "Diagnostic Tool. SearchEngine.GetBRIVERIAAdbStatus().ErrorCode : " + SearchEngine.GetBRIVERIAAdbStatus());
                    BRIVERIADebug.WriteLine(LogType.Warning, "Diagnostic Tool. SearchEngine.GetGoogleAdbStatus().ErrorCode : " + SearchEngine.GetGoogleAdbStatus());
                    BRIVERIADebug.WriteLine(LogType.Warning, "Diagnostic Tool. ANDROID_4_USB.ErrorCode : " + errorCode);
                    m_ErrorCode = errorCode;
                }

                errorCode = ("");
                suggestion = ("");

                // A pass at this point means no device was counted while the driver status matched
                // none of the three failure cases. Row 02 therefore always fails, and unmatched
                // statuses give 0x225.
                if (image == IMAGE_PASS_ICON)
                {
                    image = IMAGE_FAIL_ICON;
                    switch (SearchEngine.GetGoogleAdbStatus())
                    {

                        //Handling
                        case (int)ADB_ScanState.Warning_Has_Adb_Interface:
                            errorCode = ("Error Code: 0x221\n");
                            suggestion = STR_ERROR_4;
                            break;
                        case (int)ADB_ScanState.Warning_USB_UNAUTHORIZED:
                            errorCode = ("Error Code: 0x222\n");
                            suggestion = STR_ERROR_3;
                            break;
                        case (int)ADB_ScanState.Warning_USB_REBOOTANDROID:
                            errorCode = ("Error Code: 0x223\n");
                            suggestion = STR_ERROR_4;
                            break;
                        case (int)ADB_ScanState.Warning_USB_NO_SUPPORTED_DEVICE:
                            errorCode = ("Error Code: 0x224\n");
                            suggestion = STR_ERROR_4;
                            break;
                        default:
                            errorCode = ("Error Code: 0x225\n");
                            suggestion = STR_ERROR_4;
                            break;

                    }
                }
                else
                {
                    image = IMAGE_UNKNOWN_ICON;
                }
                m_Report.Add(new REPORT_OBJECT() { Report_ItemIndex = ("02"), Report_CheckItem = STR_CHECKITEM_ADB_INTERFACE, Report_CheckResult = image, Report_Suggestion = (errorCode + suggestion) });

                if (image == IMAGE_FAIL_ICON)
                {
                    BRIVERIADebug.WriteLine(LogType.Warning, "Diagnostic Tool. SearchEngine.GetBRIVERIAAdbStatus().ErrorCode : " + SearchEngine.GetBRIVERIAAdbStatus());
                    BRIVERIADebug.WriteLine(LogType.Warning, "Diagnostic Tool. SearchEngine.GetGoogleAdbStatus().ErrorCode : " + SearchEngine.GetGoogleAdbStatus());
                    BRIVERIADebug.WriteLine(LogType.Warning, "Diagnostic Tool. ANDROID_4_USB.ErrorCode : " + errorCode);
                    m_ErrorCode = errorCode;
                }
            }

            errorCode = ("");
            suggestion = ("");
            // Runs only after a counted device, as on the Android 5 path, and uses the adb
            // device's port-range probe.
            if(image == IMAGE_PASS_ICON)
            {           
                bool bPortRangeOK = AU_GoogleAdbDevice_TestPortForwardRange();
                if (bPortRangeOK == true)
                {
                    image = IMAGE_PASS_ICON;
                }
                else
                {
                    ShowErrorHandlePanel(true);
                    image = IMAGE_FAIL_ICON;
                    errorCode = ("Error Code: 0x231\n");
                    suggestion = STR_ERROR_7;
                }
            }
            else
            {
                image = IMAGE_UNKNOWN_ICON;
            }

            m_Report.Add(new REPORT_OBJECT() { Report_ItemIndex = ("03"), Report_CheckItem = STR_CHECKITEM_PORT_RANGE, Report_CheckResult = image, Report_Suggestion = (errorCode + suggestion) });

            if (image == IMAGE_FAIL_ICON)
            {
                BRIVERIADebug.WriteLine(LogType.Warning, "Diagnostic Tool. ANDROID_4_USB.ErrorCode : " + errorCode);
                m_ErrorCode = errorCode;
            }

            errorCode = ("");
            bool bSourec = (false), bVideo = (false), bAudio = (false);
            suggestion = ("");
            if(image == IMAGE_PASS_ICON)
            {
                CheckFilterResults(out bSourec, out bVideo, out bAudio);

                BRIVERIADebug.WriteLine(LogType.Info, "LAV status : " + bSourec + "/" + bVideo + "/" + bAudio);
                if((bSourec == true) &&( bVideo == true ) && (bAudio == true))
                {
                    image = IMAGE_PASS_ICON;
                }
                else
                {
                    ShowErrorHandlePanel(true);
                    // Builds the codes the same way as the Android 5 path: missing source and
                    // video files, for example, give "Error Code: 0x241,0x242".
                    errorCode = ("Error Code: ");
                    image = IMAGE_FAIL_ICON;
                    if (bSourec == false)
                        errorCode += ("0x241");
                    if (bVideo == false)
                    {
                        if (errorCode.CompareTo("Error Code: ") == 0)
                            errorCode += ("0x242");
                        else
                            errorCode += (",0x242");
                    }
                    if (bAudio == false)
                    {
                        if (errorCode.CompareTo("Error Code: ") == 0)
                            errorCode += ("0x243");
                        else
                            errorCode += (",0x243");
                    }
                    errorCode += ("\n");
                    suggestion += (STR_ERROR_6);
                }
            }
            else
            {
                image = IMAGE_UNKNOWN_ICON;
            }

            m_Report.Add(new REPORT_OBJECT() { Report_ItemIndex = ("04"), Report_CheckItem = STR_CHECKITEM_LAV_FILTER, Report_CheckResult = image, Report_Suggestion = (errorCode + suggestion) });
            if (image == IMAGE_FAIL_ICON)
            {
                BRIVERIADebug.WriteLine(LogType.Warning, "Diagnostic Tool. ANDROID_4_USB.ErrorCode : " + errorCode);
                m_ErrorCode = errorCode;
            }
        }

        /// <summary>
        /// Runs ipconfig with no arguments and writes its whole output to the log, so the network
        /// state is recorded next to the Wi-Fi report.
        /// </summary>
        private static void logNetwork()
        {
            string strResult = "";
            try
            {
                Process pProcess = new Process();
                pProcess.StartInfo.FileName = "ipconfig.exe";
                pProcess.StartInfo.Arguments = "";
                pProcess.StartInfo.UseShellExecute = false;
                pProcess.StartInfo.CreateNoWindow = true;
                pProcess.StartInfo.RedirectStandardOutput = true;
                pProcess.Start();

                System.IO.StreamReader srOutput = pProcess.StandardOutput;

                // Standard output is read to the end before WaitForExit, so a full output pipe
                // cannot block the child while this thread waits.
                strResult = srOutput.ReadToEnd();
                pProcess.WaitForExit();
                pProcess.Close();
            }
            catch (Exception ex)
            {
                BRIVERIADebug.WriteLine(LogType.Error, "logNetwork(). Exception:" + ex.Message);
            }
            // Both lines are logged at Error level even on success. If the process could not
            // start, the second line is empty.
            BRIVERIADebug.WriteLine(LogType.Error, "logNetwork()");
            BRIVERIADebug.WriteLine(LogType.Error, strResult);
        }

        /// <summary>
        /// Builds three chained rows: firewall rule, Wi-Fi device presence and filter files. It
        /// clears the list itself because UpdateProgressBar calls it directly.
        /// </summary>
        private void GenerateReport_ANDROID_5_WIFI()
        {
            m_Report.Clear();

            logNetwork();
            string errorCode = ("");
            m_ErrorCode = "";
            string image = IMAGE_UNKNOWN_ICON;
            string suggestion = ("");

            //Firewall Check
            string CURRENT_PATH = Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location); // ex> root\\bin
            BRIVERIADebug.WriteLine(LogType.Info, ("CURRENT_PATH: " + CURRENT_PATH));
            // The native check receives the full path of PCLinkService.exe in the executing
            // assembly's folder.
            string strServicePath = (CURRENT_PATH + "\\PCLinkService.exe");
            bool isFirewallWell = AU_WINDOWS_FIREWALL_RULE_CHECK(strServicePath);
            if (isFirewallWell == false)
            {
                BRIVERIADebug.WriteLine(LogType.Warning, ("Firewall has something wrong!! block, disable, etc..."));

                ShowErrorHandlePanel(true);
                image = IMAGE_FAIL_ICON;
                errorCode = ("Error Code: 0x311");
                suggestion = ("");

                // Only this failure offers the fix button, which runs FixFirewallRule and then
                // rechecks.
                ShowFixButton(true);
            }
            else
            {
                image = IMAGE_PASS_ICON;
                suggestion = ("");
            }

            m_Report.Add(new REPORT_OBJECT() { Report_ItemIndex = ("01"), Report_CheckItem = STR_CHECKITEM_FIREWALL_RULE, Report_CheckResult = image, Report_Suggestion = (errorCode + suggestion) });

            if (image == IMAGE_FAIL_ICON)
            {
                BRIVERIADebug.WriteLine(LogType.Warning, "Diagnostic Tool. ANDROID_5_WIFI.ErrorCode : " + errorCode);
                m_ErrorCode = errorCode;
            }

            //WiFi network check
            errorCode = ("");
            suggestion = ("");
            // Runs only if the firewall row passed. A Wi-Fi device count of zero is the failure
            // case, with code 0x312 and STR_ERROR_1.
            if (image == IMAGE_PASS_ICON)
            {
                if( SearchEngine.GetWifiDeviceCount() == 0 )
                {
                    ShowErrorHandlePanel(true);
                    errorCode = ("Error Code: 0x312\n");
                    image = IMAGE_FAIL_ICON;
                    suggestion = STR_ERROR_1;
                }
                else
                {
                    image = IMAGE_PASS_ICON;
                    suggestion = ("");
                }
            }
            else
            {
                image = IMAGE_UNKNOWN_ICON;
            }

            m_Report.Add(new REPORT_OBJECT() { Report_ItemIndex = ("02"), Report_CheckItem = STR_CHECKITEM_WIFI_NETOWRK, Report_CheckResult = image, Report_Suggestion = (errorCode + suggestion) });

            if (image == IMAGE_FAIL_ICON)
            {
                BRIVERIADebug.WriteLine(LogType.Warning, "Diagnostic Tool. ANDROID_5_WIFI.ErrorCode : " + errorCode);
                m_ErrorCode = errorCode;
            }

            //LAV Filter
            bool bSourec = (false), bVideo = (false), bAudio = (false);
            errorCode = ("");
            suggestion = ("");
            // Same three-file check as the USB reports, with the Wi-Fi report's own codes. It runs
            // only when a Wi-Fi device was counted.
            if (image == IMAGE_PASS_ICON)
            {
                CheckFilterResults(out bSourec, out bVideo, out bAudio);

                BRIVERIADebug.WriteLine(LogType.Info, "LAV status : " + bSourec + "/" + bVideo + "/" + bAudio);
                if ((bSourec == true) && (bVideo == true) && (bAudio == true))
                {
                    image = IMAGE_PASS_ICON;
                }
                else
                {
                    ShowErrorHandlePanel(true);
                    errorCode = ("Error Code: ");
                    image = IMAGE_FAIL_ICON;
                    if (bSourec == false)
                        errorCode += ("0x331");
                    if (bVideo == false)
                    {
                        if (errorCode.CompareTo("Error Code: ") == 0)
                            errorCode += ("0x332");
                        else
                            errorCode += (",0x332");
                    }
                    if (bAudio == false)
                    {
                        if (errorCode.CompareTo("Error Code: ") == 0)
                            errorCode += ("0x333");
                        else
                            errorCode += (",0x333");
                    }
                    errorCode += ("\n");
                    suggestion += (STR_ERROR_6);
                }
            }
            else
            {
                image = IMAGE_UNKNOWN_ICON;
            }

            m_Report.Add(new REPORT_OBJECT() { Report_ItemIndex = ("03"), Report_CheckItem = STR_CHECKITEM_LAV_FILTER, Report_CheckResult = image, Report_Suggestion = (errorCode + suggestion) });

            if (image == IMAGE_FAIL_ICON)
            {
                BRIVERIADebug.WriteLine(LogType.Warning, "Diagnostic Tool. ANDROID_5_WIFI.ErrorCode : " + errorCode);
                m_ErrorCode = errorCode;
            }

            // Re-assigned and refreshed here because this generator is not wrapped by
            // GenerateReport_USB.
            ConnectionReportDG.ItemsSource = m_Report;
            RefreshReportDGContentNow();
        }

        /// <summary>
        /// Returns the product name followed by the OS and processor bitness, for example
        /// "&lt;ProductName&gt;, 64-bit OS, x64-based processor". If one of the caught exceptions
        /// is thrown, the text built so far is returned, which may be empty.
        /// </summary>
        private string GetOSInfo()
        {
            string strResult = "";

            try
            {
                // This reads the product name from the 32-bit registry view, or from the plain key
                // on a 32-bit Windows, which has no Wow6432Node. A missing key or value yields
                // "unknown", while the bitness suffixes are still appended.
                RegistryKey key = Registry.LocalMachine.OpenSubKey(("SOFTWARE\\Wow6432Node\\Microsoft\\Windows NT\\CurrentVersion"), false);
                if (key == null)
                    key = Registry.LocalMachine.OpenSubKey(("SOFTWARE\\Microsoft\\Windows NT\\CurrentVersion"), false);
                if (key == null)
                {
                    strResult += ("unknown");
                }
                else
                {
                    string productName = key.GetValue(("ProductName"), ("unknown")).ToString();
                    strResult += productName;
                    key.Close();
                }

                // The bitness parts come from RegistryUtil and are independent of which registry
                // key supplied the product name.
                if (RegistryUtil.Is64BitOS())
                    strResult += (", 64-bit OS");
                else
                    strResult += (", 32-bit OS");

                if (RegistryUtil.Is64BitProcessor())
                    strResult += (", x64-based processor");
                else
                    strResult += (", x86-based processor");
            }
            catch (ArgumentException)
            {

            }
            catch (UnauthorizedAccessException)
            {

            }
            catch (System.Security.SecurityException)
            {

            }

            return strResult;
        }
        /// <summary>
        /// Both outputs start empty, so a PC with no adapters, or with no IPv4 addresses on
        /// Ethernet or Wi-Fi adapters, shows empty values in the grid.
        /// </summary>
        private void getNetworkInfo(out string strLocalNetowrk, out string strWirelessNetowrk)
        {
            IPGlobalProperties IPG = IPGlobalProperties.GetIPGlobalProperties();
            NetworkInterface[] adapters = NetworkInterface.GetAllNetworkInterfaces();
            strLocalNetowrk = ("");
            strWirelessNetowrk = ("");

            if (adapters == null || adapters.Length < 1)
            {
                BRIVERIADebug.WriteLine(LogType.Info, ("No network interfaces found."));
                return;
            }

            foreach (NetworkInterface adapter in adapters)
            {
                IPInterfaceProperties ipProperties = adapter.GetIPProperties();
                // Each IPv4 address of an Ethernet adapter adds one line of the form "Name
                // DnsSuffix(ip)". Lines after the first are separated by "\n", and IPv6 addresses
                // are skipped.
                if (NetworkInterfaceType.Ethernet == adapter.NetworkInterfaceType)
                {
                    string ip = ("");
                    foreach (UnicastIPAddressInformation ai in adapter.GetIPProperties().UnicastAddresses)
                    {
                        if (ai.Address.AddressFamily == AddressFamily.InterNetwork)
                        {
                            ip = ai.Address.ToString();

                            if (strLocalNetowrk.Length != 0)
                                strLocalNetowrk = strLocalNetowrk + ("\n");

                            strLocalNetowrk = strLocalNetowrk + adapter.Name + " " + ipProperties.DnsSuffix + "(" + ip + ")";
                        }
                    }
                }

                // Each IPv4 address of a Wi-Fi adapter adds one line of the form "Name SSID
                // [DnsSuffix] (ip)".
                if (NetworkInterfaceType.Wireless80211 == adapter.NetworkInterfaceType)
                {
                    string SSID = ("");
                    string ip = ("");
                    foreach (UnicastIPAddressInformation ai in adapter.GetIPProperties().UnicastAddresses)
                    {
                        if (ai.Address.AddressFamily == AddressFamily.InterNetwork)
                        {
                            ip = ai.Address.ToString();

                            // Starts a netsh process for every IPv4 address found on a Wi-Fi
                            // adapter.
                            SSID = getWiFiSSID(ip);

                            if (strWirelessNetowrk.Length != 0)
                                strWirelessNetowrk = strWirelessNetowrk + "\n";

                            strWirelessNetowrk = strWirelessNetowrk + adapter.Name + " " + SSID + " [" + ipProperties.DnsSuffix + "] (" + ip + ")";
                        }
                    }
                }
            }
            BRIVERIADebug.WriteLine(LogType.Info, ("Local Network Info: " + strLocalNetowrk));
            BRIVERIADebug.WriteLine(LogType.Info, ("Wireless Network Info: " + strWirelessNetowrk));
        }

        /// <summary>
        /// Runs "netsh wlan show interfaces" and returns the text after the colon on the first line
        /// that mentions SSID. It returns an empty string when no such line exists.
        /// </summary>
        private string getWiFiSSID(string wirelessIP)
        {
            string ssid = "";
            Process p = new Process();
            p.StartInfo.FileName = "netsh.exe";
            p.StartInfo.Arguments = "wlan show interfaces";
            p.StartInfo.UseShellExecute = false;
            p.StartInfo.RedirectStandardOutput = true;
            p.StartInfo.CreateNoWindow = true;
            p.Start();

            // The output is read to the end before the process is closed, so the full text is
            // available for parsing.
            string strOutput = p.StandardOutput.ReadToEnd();
            p.Close();
            string[] strLines = strOutput.Split(new string[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries);

            // BSSID lines are excluded because they also contain the substring SSID and would
            // otherwise match first.
            var line = strLines.FirstOrDefault(l => l.Contains("SSID") && !l.Contains("BSSID"));
            if(line == null)
                return string.Empty;

            // If the line has no colon, IndexOf returns -1, so Substring(0) keeps the whole line.
            // Only leading whitespace is trimmed.
            ssid = line.Substring(line.IndexOf(':') + 1).TrimStart();
            BRIVERIADebug.WriteLine(LogType.Info, ("Wireless SSID: " + ssid));

            return ssid;
        }

        /// <summary>
        /// Writes a readable summary of every network adapter to the console rather than to the
        /// diagnostic log.
        /// </summary>
        public static void ShowNetworkInterfaces()
        {
            IPGlobalProperties computerProperties = IPGlobalProperties.GetIPGlobalProperties();
            NetworkInterface[] nics = NetworkInterface.GetAllNetworkInterfaces();
            Console.WriteLine("Interface information for {0}.{1}     ", computerProperties.HostName, computerProperties.DomainName);
            if (nics == null || nics.Length < 1)
            {
                Console.WriteLine("  No network interfaces found.");
                return;
            }

            Console.WriteLine("  Number of interfaces .................... : {0}", nics.Length);
            foreach (NetworkInterface adapter in nics)
            {
                IPInterfaceProperties properties = adapter.GetIPProperties();
                Console.WriteLine();
                Console.WriteLine(adapter.Description);
                Console.WriteLine(String.Empty.PadLeft(adapter.Description.Length, '='));
                Console.WriteLine("  Interface type .......................... : {0}", adapter.NetworkInterfaceType);
                Console.WriteLine("  Physical Address ........................ : {0}",
                           adapter.GetPhysicalAddress().ToString());
                Console.WriteLine("  Operational status ...................... : {0}",
                    adapter.OperationalStatus);
                // Becomes "IPv4", "IPv6", "IPv4 IPv6" or empty, depending on which protocols the
                // adapter supports.
                string versions = "";
                // Create a display string for the supported IP versions.
                if (adapter.Supports(NetworkInterfaceComponent.IPv4))
                {
                    versions = "IPv4";
                }
                if (adapter.Supports(NetworkInterfaceComponent.IPv6))
                {
                    if (versions.Length > 0)
                    {
                        versions += " ";
                    }
                    versions += "IPv6";
                }
                Console.WriteLine("  IP version .............................. : {0}", versions);
                // The following information is not useful for loopback adapters.
                if (adapter.NetworkInterfaceType == NetworkInterfaceType.Loopback)
                {
                    // Loopback adapters stop after the IP version line; the DNS, MTU and flag
                    // lines are printed only for the others.
                    continue;
                }
                Console.WriteLine("  DNS suffix .............................. : {0}", properties.DnsSuffix);

                if (adapter.Supports(NetworkInterfaceComponent.IPv4))
                {
                    IPv4InterfaceProperties ipv4 = properties.GetIPv4Properties();
                    Console.WriteLine("  MTU...................................... : {0}", ipv4.Mtu);
                    if (ipv4.UsesWins)
                    {

                        IPAddressCollection winsServers = properties.WinsServersAddresses;
                        if (winsServers.Count > 0)
                        {
                        }
                    }
                }
                Console.WriteLine("  DNS enabled ............................. : {0}",
                    properties.IsDnsEnabled);
                Console.WriteLine("  Dynamically configured DNS .............. : {0}",
                    properties.IsDynamicDnsEnabled);
                Console.WriteLine("  Receive Only ............................ : {0}",
                   adapter.IsReceiveOnly);
                Console.WriteLine("  Multicast ............................... : {0}",
                    adapter.SupportsMulticast);
                Console.WriteLine();
            }

        }

        /// <summary>
        /// Returns, and logs, the output of netsh's listing for the firewall rule named
        /// pclinkservice.
        /// </summary>
        private string GetPCLinkServiceFirewallrule()
        {
            string strResult = "";

            Process p = new Process();
            p.StartInfo.FileName = "netsh.exe";
            p.StartInfo.Arguments = " advfirewall firewall show rule name=pclinkservice";
            p.StartInfo.UseShellExecute = false;
            p.StartInfo.RedirectStandardOutput = true;
            p.StartInfo.CreateNoWindow = true;
            p.Start();

            string strOutput = p.StandardOutput.ReadToEnd();

            // Replaces the long dashed separator line in the netsh output with a shorter one
            // before the text is logged and returned.
            strResult = strOutput.Replace("----------------------------------------------------------------------", "--------------------------------------------");

            BRIVERIADebug.WriteLine(LogType.Info, ("Firewall Rule: " + strResult));

            return strResult;
        }

        /// <summary>
        /// Reports separately whether PCLinkFS.ax, LAVVideo.ax and LAVAudio.ax exist in the
        /// executing assembly's folder. The three report generators pass only when all three are
        /// true.
        /// </summary>
        private static void CheckFilterResults(out bool bSourec, out bool bVideo, out bool bAudio)
        {
            // Set first so that all three outputs are assigned and read as missing even if
            // building a path throws.
            bSourec = (false);
            bVideo = (false);
            bAudio = (false);
            try
            {
                string CURRENT_PATH = Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location) + ("\\");
                string filter_source = (CURRENT_PATH + "PCLinkFS.ax");
                string video_decoder = (CURRENT_PATH + "LAVVideo.ax");
                string audio_decoder = (CURRENT_PATH + "LAVAudio.ax");

                bSourec = File.Exists(filter_source);
                bVideo = File.Exists(video_decoder);
                bAudio = File.Exists(audio_decoder);
            }
            catch (Exception ex)
            {
                BRIVERIADebug.WriteLine(LogType.Error, "CheckFilterResults(). Exception:" + ex.Message);
            }
        }

        /// <summary>
        /// Starts FixFirewallRule.exe from the assembly's folder without waiting for it to finish;
        /// a failure to start is only logged.
        /// </summary>
        private static void FixFirewallRule()
        {
            try
            {
                Process p = new Process();
                p.StartInfo.FileName = (Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location) + "\\FixFirewallRule.exe");
                p.Start();
            }
            catch (Exception ex)
            {
                BRIVERIADebug.WriteLine(LogType.Error, "FixFirewallRule(). Exception:" + ex.Message);
            }
        }
    }
}
