/*
 * Runs the service's Windows notification-area icon. Init builds a NotifyIcon with a context menu
 * whose text comes from WPF application resources, then subscribes to
 * RecvWindowMessage.SendMessageToSystemTray. State changes arriving through that event update the
 * tooltip, the balloon and which menu items are visible. Most menu clicks, and a double-click on
 * the icon, go back to the same RecvWindowMessage object, while FAQ, bug report and About open
 * windows directly. All state is static, so Init must run before any event or click, and DeInit
 * undoes the wiring and disposes the icon.
 */
using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using PCLinkService.Utility;
using PCLinkService.GoogleAnalytics;
using PCLinkService.Common;


namespace PCLinkService
{
    class SystemTray
    {
        /// <summary>
        /// These states arrive through SendMessageToSystemTray, and onPCLinkCommandReceive maps
        /// each one to a tray change. The first three carry a device name as their data.
        /// </summary>
        public enum SystemTrayState
        {
            State_DeviceDisconnected = 0,
            State_DeviceConnected,
            State_DeviceConnecting,
            State_DisplayHistroyItem,
            State_UnDisplayHistroyItem,
        }

        /// <summary>
        /// These values also serve as positions in the context menu. Disconnect and
        /// NotificationHistory are looked up by casting them to an index into MenuItems. That
        /// lookup works only because Open through History are the first five items added, in this
        /// order, before any divider.
        /// </summary>
        private enum SystemTrayMenuItem
        {
            Open = 0,
            SetupWizard,
            Disconnect,
            Settings,
            NotificationHistory,
            Diagnostic,
            FAQ,
            BugReport,
            About,
            Exit
        }

        /// <summary>
        /// This object is both the source of tray state events and the target of most menu actions.
        /// It is set in Init and cleared in DeInit, so every handler below depends on Init having
        /// run.
        /// </summary>
        static private RecvWindowMessage m_RecvWindowMessage;

        static private NotifyIcon m_NotifyIcon = null;

        /// <summary>
        /// The item fields are kept mainly so DeInit can detach their Click handlers. Visibility
        /// changes at run time go through m_NotifyIcon.ContextMenu by index instead.
        /// </summary>
        static private ContextMenu NotifyIconMenu = null;
        static private MenuItem OpenMenuItem = null;
        static private MenuItem SetupWizardMenuItem = null;
        static private MenuItem DisconnectMenuItem = null;
        static private MenuItem HistoryMenuItem = null;
        static private MenuItem SettingMenuItem = null;
        static private MenuItem DiagnosticMenuItem = null;
        static private MenuItem FAQMenuItem = null;
        static private MenuItem BugReportMenuItem = null;
        static private MenuItem AboutMenuItem = null;
        static private MenuItem ExitMenuItem = null;

        /// <summary>
        /// Init needs a current WPF Application, because every item's text is fetched with
        /// FindResource. A resource that exists but is not a string leaves that item's text null
        /// through the as cast.
        /// </summary>
        public static void Init(RecvWindowMessage receivemsg)
        {
            m_RecvWindowMessage = receivemsg;
            m_RecvWindowMessage.SendMessageToSystemTray += onPCLinkCommandReceive;

            m_NotifyIcon = new NotifyIcon();
            m_NotifyIcon.Text = "BRIVERIA PC Link is running";
            m_NotifyIcon.BalloonTipText = "BRIVERIA PC Link is running";
            // The icon is read from the application's own WPF resources through a pack URI.
            var resourceStream = System.Windows.Application.GetResourceStream(new Uri("pack://application:,,,/PCLink.ico"));
            m_NotifyIcon.Icon = new Icon(resourceStream.Stream);
            // The icon holds its own copy of the data, so the stream can go.
            resourceStream.Stream.Dispose();
            
            NotifyIconMenu = new ContextMenu();

            // the "Open" item
            OpenMenuItem = new MenuItem();
            OpenMenuItem.Index = (int)SystemTrayMenuItem.Open;
            OpenMenuItem.Text = System.Windows.Application.Current.FindResource("IDS_OPEN_OPTION") as string; 
            OpenMenuItem.Click += onOpenItemClick;
            NotifyIconMenu.MenuItems.Add(OpenMenuItem);

            // the "Setup Wizard" item.
            SetupWizardMenuItem = new MenuItem();
            SetupWizardMenuItem.Index = (int)SystemTrayMenuItem.SetupWizard;
            SetupWizardMenuItem.Text = System.Windows.Application.Current.FindResource("IDS_SETUPWIZARD_SYSTEM_TRAY") as string;
            SetupWizardMenuItem.Click += onSetupWizardItemClick;
            NotifyIconMenu.MenuItems.Add(SetupWizardMenuItem);
            // This item starts hidden, and onPCLinkCommandReceive never changes its visibility.
            SetupWizardMenuItem.Visible = false;

            // the "Disconnect" item
            DisconnectMenuItem = new MenuItem();
            DisconnectMenuItem.Index = (int)SystemTrayMenuItem.Disconnect;
            DisconnectMenuItem.Text = System.Windows.Application.Current.FindResource("IDS_DISCONNECT_OPTION") as string; 
            DisconnectMenuItem.Click += onDisconnectItemClick;
            DisconnectMenuItem.Enabled = true;
            // The item stays hidden until a connecting or connected state arrives.
            DisconnectMenuItem.Visible = false;
            NotifyIconMenu.MenuItems.Add(DisconnectMenuItem);

            // the "Settings" item
            SettingMenuItem = new MenuItem();
            SettingMenuItem.Index = (int)SystemTrayMenuItem.Settings;
            SettingMenuItem.Text = System.Windows.Application.Current.FindResource("IDS_SETTING_OPTION") as string; 
            SettingMenuItem.Click += onSettingItemClick;
            NotifyIconMenu.MenuItems.Add(SettingMenuItem);

            //the "History" item
            HistoryMenuItem = new MenuItem();
            HistoryMenuItem.Index = (int)SystemTrayMenuItem.NotificationHistory;
            HistoryMenuItem.Text = System.Windows.Application.Current.FindResource("IDS_HISTORY_OPTION") as string;
            HistoryMenuItem.Click += onHistoryMenuItemClick;
            HistoryMenuItem.Enabled = true;
            // The item stays hidden until State_DisplayHistroyItem arrives, and a disconnect hides
            // it again.
            HistoryMenuItem.Visible = false;
            NotifyIconMenu.MenuItems.Add(HistoryMenuItem);
            
            // create a divider line
            NotifyIconMenu.MenuItems.Add("-");

            //the "Diagnostic" item
            DiagnosticMenuItem = new MenuItem();
            DiagnosticMenuItem.Index = (int)SystemTrayMenuItem.Diagnostic;
            DiagnosticMenuItem.Text = System.Windows.Application.Current.FindResource("IDS_DIAGNOSTIC_TOOL") as string;
            DiagnosticMenuItem.Click += onDiagnosticItemClick;
            NotifyIconMenu.MenuItems.Add(DiagnosticMenuItem);
            
            //the "FAQ" item
            FAQMenuItem = new MenuItem();
            FAQMenuItem.Index = (int)SystemTrayMenuItem.FAQ;
            FAQMenuItem.Text = System.Windows.Application.Current.FindResource("IDS_FAQ_TITLE") as string;
            FAQMenuItem.Click += onFAQItemClick;
            NotifyIconMenu.MenuItems.Add(FAQMenuItem);

            //the "BugReport" item
            BugReportMenuItem = new MenuItem();
            BugReportMenuItem.Index = (int)SystemTrayMenuItem.BugReport;
            BugReportMenuItem.Text = System.Windows.Application.Current.FindResource("IDS_BUG_REPORT_BUTTON") as string;
            BugReportMenuItem.Click += onBugReportItemClick;
            NotifyIconMenu.MenuItems.Add(BugReportMenuItem);

            // create a divider line
            NotifyIconMenu.MenuItems.Add("-");

            //the "About" item
            AboutMenuItem = new MenuItem();
            AboutMenuItem.Index = (int)SystemTrayMenuItem.About;
            AboutMenuItem.Text = System.Windows.Application.Current.FindResource("IDS_ABOUT_OPTION") as string;
            AboutMenuItem.Click += onAboutItemClick;
            NotifyIconMenu.MenuItems.Add(AboutMenuItem);

            // the "Exit" item
            ExitMenuItem = new MenuItem();
            ExitMenuItem.Index = (int)SystemTrayMenuItem.Exit;
            ExitMenuItem.Text = System.Windows.Application.Current.FindResource("IDS_EXIT_OPTION") as string;            
            ExitMenuItem.Click += onExitItemClick;
            NotifyIconMenu.MenuItems.Add(ExitMenuItem);

            m_NotifyIcon.ContextMenu = NotifyIconMenu;
            m_NotifyIcon.Click += onSystemTrayIconClick;
            // A double-click behaves like the Open item, while a single click only logs.
            m_NotifyIcon.DoubleClick += onSystemTrayIconDoubleClick;
            // Every pointer move over the icon calls ping on m_RecvWindowMessage.
            m_NotifyIcon.MouseMove +=onSystemTrayMouseMove;
            m_NotifyIcon.Visible = true;
            // The timeout is given in milliseconds; the startup balloon uses 3000 and state
            // changes use 1500.
            m_NotifyIcon.ShowBalloonTip(3000);
        }

        /// <summary>
        /// The handler dispatches on state, casting data to string for the three device states, so
        /// those events must carry the device name. The two history states ignore both data and
        /// bUSB. Any other value falls through every branch and changes nothing.
        /// </summary>
        public static void onPCLinkCommandReceive(SystemTrayState state, object data, bool bUSB)
        {
            BRIVERIADebug.WriteLine(LogType.Info, "onPCLinkCommandReceive: " + state);

            if (state == SystemTrayState.State_DeviceConnected)
            {
                // The analytics event is recorded before the tray text and menu change.
                BriveriaAnalytics.GAEvent_Device_Connected();
                onDeviceConnected((string)data, bUSB);
            }
            else if (state == SystemTrayState.State_DeviceDisconnected)
            {
                onDeviceDisConnected((string)data, bUSB);
            }
            else if (state == SystemTrayState.State_DeviceConnecting)
            {
                onDeviceConnecting((string)data, bUSB);
            }
            else if (state == SystemTrayState.State_DisplayHistroyItem)
            {
                // Index 4 is HistoryMenuItem, because it was the fifth item added in Init.
                m_NotifyIcon.ContextMenu.MenuItems[(int)SystemTrayMenuItem.NotificationHistory].Visible = true;
            }
            else if (state == SystemTrayState.State_UnDisplayHistroyItem)
            {
                m_NotifyIcon.ContextMenu.MenuItems[(int)SystemTrayMenuItem.NotificationHistory].Visible = false;
            }
        }

        /// <summary>
        /// NotifyIcon.Text throws ArgumentException above 63 characters on .NET Framework 4.5, so
        /// the tooltip gets the first 63 characters; the balloon shows the whole text.
        /// </summary>
        private static string TooltipText(string strText)
        {
            // Example: a 45-character device name plus " is connected via Wi-Fi." (24 characters)
            // gives 69 characters. The tooltip keeps the first 63, which drops the final "Wi-Fi.".
            return strText.Length > 63 ? strText.Substring(0, 63) : strText;
        }

        /// <summary>
        /// Builds text such as "Phone is connected via USB.".
        /// </summary>
        private static void onDeviceConnected(string devicename, bool bUSB)
        {
            string strText = devicename + " is connected";
            if (bUSB)
            {
                strText = strText + " via USB.";
            }
            else
            {
                strText = strText + " via Wi-Fi.";
            }
            m_NotifyIcon.Text = TooltipText(strText);
            m_NotifyIcon.BalloonTipText = strText;
            m_NotifyIcon.ShowBalloonTip(1500);
            // Disconnect becomes available once a device is connected.
            m_NotifyIcon.ContextMenu.MenuItems[(int)SystemTrayMenuItem.Disconnect].Visible = true;
        }

        /// <summary>
        /// bUSB does not affect the wording here. Both Disconnect and History are hidden, so after
        /// the next connection History reappears only when State_DisplayHistroyItem is sent again.
        /// </summary>
        private static void onDeviceDisConnected(string devicename, bool bUSB)
        {
            string strText = devicename + " is disconnected.";
            m_NotifyIcon.Text = TooltipText(strText);
            m_NotifyIcon.BalloonTipText = strText;
            m_NotifyIcon.ShowBalloonTip(1500);
            m_NotifyIcon.ContextMenu.MenuItems[(int)SystemTrayMenuItem.Disconnect].Visible = false;
            m_NotifyIcon.ContextMenu.MenuItems[(int)SystemTrayMenuItem.NotificationHistory].Visible = false;
        }

        private static void onDeviceConnecting(string devicename, bool bUSB)
        {
            string strText = devicename + " is connecting";
            if (bUSB)
            {
                strText = strText + " via USB...";
            }
            else
            {
                strText = strText + " via Wi-Fi...";
            }
            m_NotifyIcon.Text = TooltipText(strText);
            m_NotifyIcon.BalloonTipText = strText;
            m_NotifyIcon.ShowBalloonTip(1500);
            // Disconnect is offered while the connection is still being made, not only after it
            // completes.
            m_NotifyIcon.ContextMenu.MenuItems[(int)SystemTrayMenuItem.Disconnect].Visible = true;
        }

        /// <summary>
        /// DeInit reverses Init: it detaches the state event and the Click handlers, drops the menu
        /// references, and then releases the icon. A call made before Init, or after an earlier
        /// DeInit, reaches a null field and throws NullReferenceException. That exception is
        /// caught, so the remaining steps are skipped without any report.
        /// </summary>
        public static void DeInit()
        {
            try
            {
                m_RecvWindowMessage.SendMessageToSystemTray -= onPCLinkCommandReceive;

                OpenMenuItem.Click -= onOpenItemClick;
                SetupWizardMenuItem.Click -= onSetupWizardItemClick;
                DisconnectMenuItem.Click -= onDisconnectItemClick;
                SettingMenuItem.Click -= onSettingItemClick;
                HistoryMenuItem.Click -= onHistoryMenuItemClick;
                DiagnosticMenuItem.Click -= onDiagnosticItemClick;
                FAQMenuItem.Click -= onFAQItemClick;
                BugReportMenuItem.Click -= onBugReportItemClick;
                ExitMenuItem.Click -= onExitItemClick;
                m_NotifyIcon.Click -= onSystemTrayIconClick;
                m_NotifyIcon.DoubleClick -= onSystemTrayIconDoubleClick;
                m_RecvWindowMessage = null;
                ExitMenuItem = null;
                FAQMenuItem = null;
                BugReportMenuItem = null;
                SettingMenuItem = null;
                DisconnectMenuItem = null;
                HistoryMenuItem = null;
                OpenMenuItem = null;
                SetupWizardMenuItem = null;
                NotifyIconMenu = null;
                // The Icon is detached before it is disposed, so the NotifyIcon never holds a
                // disposed Icon; the NotifyIcon itself is disposed last.
                Icon icon = m_NotifyIcon.Icon;
                m_NotifyIcon.Icon = null;
                icon.Dispose();
                m_NotifyIcon.Dispose();
                m_NotifyIcon = null;
            }
            catch (NullReferenceException)
            {
            }
        }

        /// <summary>
        /// Each menu handler logs its name and then forwards the request to m_RecvWindowMessage.
        /// </summary>
        static void onOpenItemClick(object sender, EventArgs e)
        {
            BRIVERIADebug.WriteLine(LogType.Info, "onOpenItemClick");
            m_RecvWindowMessage.onOpenItemClick();
        }

        static void onSetupWizardItemClick(object sender, EventArgs e)
        {
            BRIVERIADebug.WriteLine(LogType.Info, "onSetupWizardItemClick");
            m_RecvWindowMessage.onSetupWizardItemClick();
        }

        static void onDisconnectItemClick(object sender, EventArgs e)
        {
            BRIVERIADebug.WriteLine(LogType.Info, "onDisconnectItemClick");
            m_RecvWindowMessage.onDisconnectItemClick();
        }

        static void onSettingItemClick(object sender, EventArgs e)
        {
            BRIVERIADebug.WriteLine(LogType.Info, "onSettingItemClick");
            // The settings launch is reported with the DISCONNECTED status value before the
            // settings window opens.
            BriveriaAnalytics.GAEvent_Settings_Launch((int)BriveriaAnalytics.GAEventSettingsConnectStatus.DISCONNECTED);
            m_RecvWindowMessage.showSettingWnd();
        }

        static void onHistoryMenuItemClick(object sender, EventArgs e)
        {
            BRIVERIADebug.WriteLine(LogType.Info, "onHistoryItemClick");
            m_RecvWindowMessage.showHistoryWnd();
        }

        static void onDiagnosticItemClick(object sender, EventArgs e)
        {
            BRIVERIADebug.WriteLine(LogType.Info, "onDiagnosticItemClick");
            m_RecvWindowMessage.onDiagnosticToolClick();
        }

        /// <summary>
        /// A new FAQ window is created on every click and shown only when IsInitialized is true.
        /// </summary>
        static void onFAQItemClick(object sender, EventArgs e)
        {
            FAQ faqWindow = new FAQ();

            if (faqWindow.IsInitialized)
                faqWindow.Show();
        }

        static void onBugReportItemClick(object sender, EventArgs e)
        {
            // The bug report window is opened with the system-tray start origin and an empty
            // second argument.
            BugReport.BugReport reportWindow = new BugReport.BugReport((int)BugReportToolStartFrom.SystemTray, "");
            reportWindow.Show();
        }

        /// <summary>
        /// The About item opens a ReleaseNote window, created anew on each click and shown only
        /// when IsInitialized is true.
        /// </summary>
        static void onAboutItemClick(object sender, EventArgs e)
        {
            
            ReleaseNote releaseNoteWindow = new ReleaseNote();

            if (releaseNoteWindow.IsInitialized)
                releaseNoteWindow.Show();
            
        }

        static void onExitItemClick(object sender, EventArgs e)
        {
            BRIVERIADebug.WriteLine(LogType.Info, "onExitItemClick");
            m_RecvWindowMessage.onExitItemClick();
        }

        /// <summary>
        /// A single click does nothing beyond logging; opening is left to the double-click.
        /// </summary>
        static void onSystemTrayIconClick(object sender, EventArgs e)
        {
            BRIVERIADebug.WriteLine(LogType.Info, "onSystemTrayIconClick");
        }

        static void onSystemTrayIconDoubleClick(object sender, EventArgs e)
        {
            BRIVERIADebug.WriteLine(LogType.Info, "onSystemTrayIconDoubleClick");
            m_RecvWindowMessage.onOpenItemClick();
        }

        private static void onSystemTrayMouseMove(object sender, System.Windows.Forms.MouseEventArgs e)
        {
            m_RecvWindowMessage.ping();
        }
    }
}
