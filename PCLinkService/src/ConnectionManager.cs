using System;
using System.Collections;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows;
using PCLinkService.GoogleAnalytics;
using PCLinkService.Popup;
using PCLinkService.Utility;

namespace PCLinkService
{
    /// <summary>
    /// The joint between discovery (SearchEngine), the windows that pick a phone, and the
    /// channels RecvWindowMessage runs for the picked phone. It keeps the target phone and the
    /// state of each function, and tells RecvWindowMessage through the callbacks when a phone is
    /// connecting, reachable, connected and gone.
    /// </summary>
    static class ConnectionManager
    {
        // TCP ports the phone app's notification and file-transfer services listen on. Over USB
        // both are forwarded to the same ports on 127.0.0.1.
        public const int SERVICE_NOTIFICATION_PORT = 9987;
        public const int SERVICE_FILE_TRANSFER_PORT = 9988;

        private static readonly string BRIVERIA_PCLINK_INSTALL_FOLDER = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
        private static readonly string PCLINK_ADB = BRIVERIA_PCLINK_INSTALL_FOLDER + @"\tools\adb.exe";
        private static readonly string PCLINK_MIRROR = BRIVERIA_PCLINK_INSTALL_FOLDER + @"\PCLink.exe";
        private const string PCLINK_MIRROR_PROCESS = "PCLink";

        public enum FunctionType
        {
            Fun_Mirror,
            Fun_Notification,
            Fun_FileTransfer,
        }

        public enum FunctionConnectState
        {
            INIT,
            CONNECTED,
            DISCONNECTED,
        }

        /// <summary>
        /// The phone picked last. SNorIP is the adb serial over USB and the IPv4 address over
        /// Wi-Fi; UUID is null for a phone app too old to send one.
        /// </summary>
        public class ConnectInfo
        {
            public bool Connected;
            public bool ViaUSB;
            public string Model;
            public string SNorIP;
            public string UUID;
            public SearchEngine.SearchType Type;
            public int iServiceNotification = SERVICE_NOTIFICATION_PORT;
            public int iServiceFileTransfer = SERVICE_FILE_TRANSFER_PORT;
        }

        public class FunctionState
        {
            public FunctionConnectState MirrorEnabled = FunctionConnectState.DISCONNECTED;
            public FunctionConnectState NotificationEnabled = FunctionConnectState.DISCONNECTED;
            public FunctionConnectState FileTransferEnabled = FunctionConnectState.DISCONNECTED;
        }

        public delegate void DeviceConnecttionCallBack(bool bUSB, bool bConnected);
        public delegate void DeviceConnectNotification(bool bUSB);
        public delegate void LaunchSettingsCallBack();
        public delegate void DeviceConnectingCallback(bool bUSB);

        // (bUSB, true) once per connection, (bUSB, false) when it ends.
        public static event DeviceConnecttionCallBack m_DeviceConnecttionCallBack;
        // The phone's services are reachable: start the notification channel.
        public static event DeviceConnectNotification m_DeviceConnectNotification;
        public static event LaunchSettingsCallBack m_LaunchSettingsCallBack;
        public static event DeviceConnectingCallback m_DeviceConnectingCallback;

        // Both exist from the start, so readers never see null.
        public static ConnectInfo m_ConnectInfo = new ConnectInfo();
        public static FunctionState m_FunctionState = new FunctionState();

        public static string m_PCID = "";
        // True when the phone app has no notification service and only the mirror can be used.
        public static bool mIsAndroidOldVersion = false;
        // True when the user picked the phone, false for an auto-connect.
        public static bool mIsConnectViaClick = false;
        public static bool m_hasPCLinkManager = false;
        public static string m_PCLinkManagerState = "";

        private static readonly object m_Lock = new object();
        // A phone is picked and not yet connected, or its mirror closed and is not yet back.
        private static bool m_bConnecting = false;

        /// <summary>
        /// The windows this class opened. Kept apart so the state above loads without WPF.
        /// </summary>
        private static class OpenWindows
        {
            public static ConnectionDialog m_ConnectDialog = null;
            public static SetupWizard.SetupWizardWnd m_SetupWizard = null;
        }

        /// <summary>
        /// Starts discovery. Raises no callback: RecvWindowMessage's tray subscriber is attached
        /// only after this and the first DoShowConnectDialogOrMirroring.
        /// </summary>
        public static void Init()
        {
            m_PCID = GoogleAnalyticsSDK.getUniqueIDForCurrentPC();

            SearchEngine.Init();
            SearchEngine.NotifyUIDeviceFound += onSearchDeviceFound;
            SearchEngine.NotifyUIUpdateProgressBar += onSearchProgress;
        }

        public static void Deinit()
        {
            SearchEngine.NotifyUIDeviceFound -= onSearchDeviceFound;
            SearchEngine.NotifyUIUpdateProgressBar -= onSearchProgress;
            if (OpenWindows.m_ConnectDialog != null)
            {
                OpenWindows.m_ConnectDialog.Close();
            }
            foreach (Window wnd in Application.Current.Windows.OfType<DiagnosticTool>().ToList())
            {
                wnd.Close();
            }
            if (OpenWindows.m_SetupWizard != null)
            {
                OpenWindows.m_SetupWizard.Close();
            }

            SearchEngine.Deinit();
        }

        public static bool IsConnected()
        {
            return m_ConnectInfo.Connected;
        }

        public static bool IsConnectdialogShowing()
        {
            return OpenWindows.m_ConnectDialog != null;
        }

        public static bool IsDiagnosticToolShowing()
        {
            return DiagnosticTool.IsShowing;
        }

        /// <summary>
        /// Reached from the mirror's connect command and from the notification handshake, often
        /// both for one phone; the connected callback is raised only on the first, and again when
        /// the mirror comes back after onDeviceConnectingStatusChange.
        /// </summary>
        public static void onDeviceConnected()
        {
            bool bRaise;
            lock (m_Lock)
            {
                bRaise = !m_ConnectInfo.Connected || m_bConnecting;
                m_ConnectInfo.Connected = true;
                m_bConnecting = false;
            }
            BRIVERIADebug.WriteLine(LogType.Info, "ConnectionManager.onDeviceConnected(). first: " + bRaise);
            if (bRaise && m_DeviceConnecttionCallBack != null)
            {
                m_DeviceConnecttionCallBack(m_ConnectInfo.ViaUSB, true);
            }
        }

        /// <summary>
        /// The phone counts as gone once neither the mirror nor the notification channel is
        /// connected or starting; that also ends an attempt that never connected.
        /// </summary>
        public static void UpdateFunctionState(FunctionType function, FunctionConnectState state)
        {
            bool bEnded;
            lock (m_Lock)
            {
                switch (function)
                {
                    case FunctionType.Fun_Mirror: m_FunctionState.MirrorEnabled = state; break;
                    case FunctionType.Fun_Notification: m_FunctionState.NotificationEnabled = state; break;
                    case FunctionType.Fun_FileTransfer: m_FunctionState.FileTransferEnabled = state; break;
                }
                bEnded = (m_ConnectInfo.Connected || m_bConnecting)
                         && m_FunctionState.MirrorEnabled == FunctionConnectState.DISCONNECTED
                         && m_FunctionState.NotificationEnabled == FunctionConnectState.DISCONNECTED;
                if (bEnded)
                {
                    m_ConnectInfo.Connected = false;
                    m_bConnecting = false;
                }
            }
            BRIVERIADebug.WriteLine(LogType.Info, "ConnectionManager.UpdateFunctionState(). " + function + ": " + state + (bEnded ? ", device gone" : ""));
            if (bEnded && m_DeviceConnecttionCallBack != null)
            {
                m_DeviceConnecttionCallBack(m_ConnectInfo.ViaUSB, false);
            }
        }

        /// <summary>
        /// Called when the mirror closes and notifications are not kept: the tray goes back to
        /// "connecting" while the phone stays the target, so Open brings the mirror back and the
        /// mirror's next connect raises connected again.
        /// </summary>
        public static void onDeviceConnectingStatusChange(bool bConnecting)
        {
            lock (m_Lock)
            {
                if (bConnecting && m_ConnectInfo.Connected)
                {
                    m_bConnecting = true;
                }
            }
            if (bConnecting && m_DeviceConnectingCallback != null)
            {
                m_DeviceConnectingCallback(m_ConnectInfo.ViaUSB);
            }
        }

        /// <summary>
        /// Ends the current connection or attempt; does nothing when idle.
        /// </summary>
        public static void DisconnectDevice()
        {
            bool bRaise;
            lock (m_Lock)
            {
                bRaise = m_ConnectInfo.Connected || m_bConnecting;
                m_ConnectInfo.Connected = false;
                m_bConnecting = false;
                m_FunctionState = new FunctionState();
            }
            BRIVERIADebug.WriteLine(LogType.Info, "ConnectionManager.DisconnectDevice(). was active: " + bRaise);
            if (bRaise && m_DeviceConnecttionCallBack != null)
            {
                m_DeviceConnecttionCallBack(m_ConnectInfo.ViaUSB, false);
            }
        }

        /// <summary>
        /// Not connected: the setup wizard until it has been completed once, then the connection
        /// dialog. Connected: the mirror, where the phone can be mirrored from here.
        /// </summary>
        public static void DoShowConnectDialogOrMirroring()
        {
            if (!IsConnected())
            {
                if (RegistryUtil.GetSetupWizard())
                {
                    DoShowSetupWizard();
                }
                else
                {
                    RunOnUIThread(ShowConnectionDialog);
                }
            }
            else if (m_hasPCLinkManager && (m_ConnectInfo.ViaUSB || m_PCLinkManagerState.Equals("LOLLIPOP")))
            {
                LaunchMirrorWnd(false);
            }
            else
            {
                showCannotConnectMirrorDialog();
            }
        }

        private static void ShowConnectionDialog()
        {
            if (OpenWindows.m_ConnectDialog != null)
            {
                OpenWindows.m_ConnectDialog.Activate();
                return;
            }

            ConnectionDialog dlg = new ConnectionDialog();
            // A dialog that lost the single-instance check has closed itself already.
            if (!dlg.IsInitialized)
            {
                return;
            }
            OpenWindows.m_ConnectDialog = dlg;
            dlg.TargetDeviceInfoUpdated += onTargetDeviceSelected;
            dlg.onLaunchSetttings += onLaunchSettings;
            SearchEngine.NotifyUIDeviceFound += dlg.onDeviceAdd;
            SearchEngine.NotifyUIAllDevices += dlg.onDeviceAdd;
            SearchEngine.NotifyUIDeviceGone += dlg.onDeviceRemove;
            SearchEngine.NotifyUIUpdateProgressBar += dlg.UpdateProgressBar;
            SearchEngine.NotifyUIUpdateStatusMessage += dlg.UpdateStatusMessage;
            SearchEngine.m_wConnectDialog = dlg;
            dlg.Closed += (sender, e) =>
            {
                SearchEngine.NotifyUIDeviceFound -= dlg.onDeviceAdd;
                SearchEngine.NotifyUIAllDevices -= dlg.onDeviceAdd;
                SearchEngine.NotifyUIDeviceGone -= dlg.onDeviceRemove;
                SearchEngine.NotifyUIUpdateProgressBar -= dlg.UpdateProgressBar;
                SearchEngine.NotifyUIUpdateStatusMessage -= dlg.UpdateStatusMessage;
                SearchEngine.m_wConnectDialog = null;
                OpenWindows.m_ConnectDialog = null;
            };
            dlg.Show();

            SearchEngine.GetCurrentList();
            SearchEngine.onTriggerUSBDeviceSearch();
        }

        private static void onLaunchSettings()
        {
            if (m_LaunchSettingsCallBack != null)
            {
                m_LaunchSettingsCallBack();
            }
        }

        /// <summary>
        /// A phone picked in the connection dialog or the setup wizard. Runs inside the list click,
        /// so the slow part goes to a worker thread.
        /// </summary>
        public static void onTargetDeviceSelected(SearchEngine.SearchType type, bool bUSB, string model, string snOrip, string uuid)
        {
            ConnectTo(type, bUSB, model, snOrip, uuid, true);
        }

        private static void ConnectTo(SearchEngine.SearchType type, bool bUSB, string model, string snOrip, string uuid, bool bViaClick)
        {
            BRIVERIADebug.WriteLine(LogType.Info, "ConnectionManager.ConnectTo(). " + model + "(" + snOrip + ") usb: " + bUSB + ", click: " + bViaClick);
            lock (m_Lock)
            {
                m_ConnectInfo = new ConnectInfo { ViaUSB = bUSB, Model = model, SNorIP = snOrip, UUID = uuid, Type = type };
                // The notification channel is the first function started for a new phone.
                m_FunctionState = new FunctionState { NotificationEnabled = FunctionConnectState.INIT };
                mIsAndroidOldVersion = false;
                m_hasPCLinkManager = false;
                m_PCLinkManagerState = "";
                mIsConnectViaClick = bViaClick;
                m_bConnecting = true;
            }
            SearchEngine.onStopUSBDeviceSearch();
            if (m_DeviceConnectingCallback != null)
            {
                m_DeviceConnectingCallback(bUSB);
            }

            ThreadPool.QueueUserWorkItem((state) =>
            {
                if (bUSB)
                {
                    ForwardPort(snOrip, SERVICE_NOTIFICATION_PORT);
                    ForwardPort(snOrip, SERVICE_FILE_TRANSFER_PORT);
                }
                if (m_DeviceConnectNotification != null)
                {
                    m_DeviceConnectNotification(bUSB);
                }
            });
        }

        /// <summary>
        /// Makes a port of the phone on USB reachable on the same port of 127.0.0.1.
        /// </summary>
        private static void ForwardPort(string serial, int port)
        {
            try
            {
                Process adb = new Process();
                adb.StartInfo.FileName = PCLINK_ADB;
                adb.StartInfo.Arguments = string.Format("-s {0} forward tcp:{1} tcp:{1}", serial, port);
                adb.StartInfo.UseShellExecute = false;
                adb.StartInfo.CreateNoWindow = true;
                adb.Start();
                adb.WaitForExit(10000);
            }
            catch (Exception ex)
            {
                BRIVERIADebug.WriteLine(LogType.Error, "ConnectionManager.ForwardPort(). " + port + ": " + ex.Message);
            }
        }

        public static void LaunchMirrorWnd(bool killPrev, NotificationThread.FromWhere from = 0)
        {
            BRIVERIADebug.WriteLine(LogType.Info, "ConnectionManager.LaunchMirrorWnd(). killPrev: " + killPrev + ", from: " + from);
            bool bSuccess = true;
            try
            {
                Process[] mirrors = Process.GetProcessesByName(PCLINK_MIRROR_PROCESS);
                if (killPrev)
                {
                    foreach (Process p in mirrors)
                    {
                        p.Kill();
                    }
                }
                else if (mirrors.Length > 0)
                {
                    NotifyMirrorWnd.BringMirrorWindowToForeground();
                    return;
                }

                UpdateFunctionState(FunctionType.Fun_Mirror, FunctionConnectState.INIT);
                Process.Start(PCLINK_MIRROR, (m_ConnectInfo.ViaUSB ? "USB " : "WIFI ") + m_ConnectInfo.SNorIP);
            }
            catch (Exception ex)
            {
                bSuccess = false;
                BRIVERIADebug.WriteLine(LogType.Error, "ConnectionManager.LaunchMirrorWnd(). " + ex.Message);
            }
            // FromWhere and MirrorWindowStartFrom share their values.
            BriveriaAnalytics.GAEvent_Launch_MirrorWindow((int)from);
            if (!bSuccess)
            {
                UpdateFunctionState(FunctionType.Fun_Mirror, FunctionConnectState.DISCONNECTED);
            }
        }

        /// <summary>
        /// Mirroring is not possible with this phone over Wi-Fi (a KitKat phone app).
        /// </summary>
        public static void showCannotConnectMirrorDialog()
        {
            RunOnUIThread(() =>
            {
                CannotConnectMirrorDialog dlg = new CannotConnectMirrorDialog();
                if (dlg.IsInitialized)
                {
                    dlg.Show();
                }
            });
        }

        public static void onAutoConnectionChange(bool bAuto)
        {
            if (bAuto)
            {
                QueueAutoConnectCheck();
            }
        }

        public static void DoShowSetupWizard()
        {
            RunOnUIThread(() =>
            {
                if (OpenWindows.m_SetupWizard != null)
                {
                    OpenWindows.m_SetupWizard.Activate();
                    return;
                }
                SetupWizard.SetupWizardWnd wnd = new SetupWizard.SetupWizardWnd(onTargetDeviceSelected);
                // Not initialized: another wizard holds the single-instance lock and this one has
                // closed itself.
                if (wnd.IsInitialized)
                {
                    OpenWindows.m_SetupWizard = wnd;
                    wnd.Closed += (sender, e) => OpenWindows.m_SetupWizard = null;
                    wnd.Show();
                }
            });
        }

        public static void DoShowDiagnosticTool(int from)
        {
            BriveriaAnalytics.GAEvent_DiagnosticTool_Launch(from);
            RunOnUIThread(DiagnosticTool.ShowTool);
        }

        private static void onSearchDeviceFound(SearchEngine.SearchType type, bool bUSB, string name, string snORip, string uuid)
        {
            QueueAutoConnectCheck();
        }

        // The end of a USB search (0 seconds left) is a second chance to auto-connect.
        private static void onSearchProgress(int progress)
        {
            if (progress == 0)
            {
                QueueAutoConnectCheck();
            }
        }

        /// <summary>
        /// Always queued, never run inline, so no callback fires inside Init or a caller's handler.
        /// </summary>
        private static void QueueAutoConnectCheck()
        {
            Application.Current.Dispatcher.BeginInvoke(new Action(CheckAutoConnect));
        }

        /// <summary>
        /// While idle: connects by itself to the only phone on USB when USB auto-connect is on,
        /// and to the trusted phone on Wi-Fi when Wi-Fi auto-connect is on.
        /// </summary>
        private static void CheckAutoConnect()
        {
            using (Mutex guard = new Mutex(false, ConstData.AUTO_CONNECT_AVOID_DUPLICATE_MUTEX))
            {
                if (!guard.WaitOne(0))
                {
                    return;
                }
                try
                {
                    if (IsConnected() || m_bConnecting)
                    {
                        return;
                    }

                    SearchEngine.SearchType type;
                    bool bUSB;
                    string name, sn;
                    if (RegistryUtil.IsAutoConnectionUsb() && SearchEngine.HasOnlyOneDevice(out type, out bUSB, out name, out sn) && bUSB)
                    {
                        ConnectTo(type, true, name, sn, null, false);
                        return;
                    }

                    string trustedUUID = RegistryUtil.GetTrustedWiFiUUID();
                    if (RegistryUtil.IsAutoConnectionWifi() && trustedUUID.Length != 0)
                    {
                        foreach (DictionaryEntry entry in SearchEngine.GetDeviceList())
                        {
                            SearchEngine.DeviceInfo device = entry.Value as SearchEngine.DeviceInfo;
                            if (!device.ViaUSB && trustedUUID.Equals(device.UUID))
                            {
                                ConnectTo(device.Type, false, device.Model, device.SNorIP, device.UUID, false);
                                return;
                            }
                        }
                    }
                }
                finally
                {
                    guard.ReleaseMutex();
                }
            }
        }

        /// <summary>
        /// Windows are made on the UI thread; callers on other threads queue the work there.
        /// </summary>
        private static void RunOnUIThread(Action action)
        {
            if (Application.Current.Dispatcher.CheckAccess())
            {
                action();
            }
            else
            {
                Application.Current.Dispatcher.BeginInvoke(action);
            }
        }
    }
}
