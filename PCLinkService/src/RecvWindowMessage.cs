/*
 * Receives WM_COPYDATA commands through WndProc and turns them into connection, mirroring,
 * settings, trusted-device and file-transfer actions. It also reacts to ConnectionManager
 * callbacks: on connect it starts a notification channel thread and a file-transfer thread to the
 * phone, and on disconnect it kills mirror processes and stops both threads. Connect, connecting
 * and disconnect states go to the system tray through the SendMessageToSystemTray event, which
 * must have a subscriber before any callback fires. Files arrive one per message and are gathered
 * in two ways. Plain transfer messages fill a fixed-size array tied to a unique key, and
 * context-menu messages collect in a locked list that a 100 ms one-shot timer flushes after the
 * last message. When a worker thread reports that it stopped, its handler tears the thread down
 * and may start a fresh one, depending on the stored feature set and the state of the other
 * channel.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Windows;
using PCLinkService.Common;
using PCLinkService.Common.Contracts;
using PCLinkService.Popup;
using PCLinkService.Utility;
using Timer = System.Timers.Timer;

namespace PCLinkService
{
    public delegate void SetLanguageDictionary();
    class RecvWindowMessage
    {
        /// <summary>
        /// Command codes carried in COPYDATASTRUCT.dwData. WndProc compares dwData against these
        /// numbers, so a sender must use the same values. Codes 1, 3, 8 and 11 are accepted but do
        /// nothing beyond logging.
        /// </summary>
        public enum PCLinkCommandType
        {
            Command_ShowConnectionDialog = 0,
            Command_PhoneBook_AutoConnect = 1,
            Command_TransferData = 2,
            Command_CaptureScreen = 3,
            Command_Device_Connected = 4,
            Command_Device_DisConnected = 5,
            Command_ShowSettingWnd = 6,
            Command_UpdateTrustDevice = 7,
            Command_PCLinkGetFocus = 8,
            Command_UpdateSettingsContent = 9,
            Command_SavedRecordingVideo = 10,
            Command_BeginRecordingVideo = 11,
            Command_EndRecordingVideo = 12,
            Command_MirrorConnectionFailed = 13,
            Command_TransferData_Context_Menu = 14

        };

        /// <summary>
        /// Tray notification signature: the state to show, a payload that in this class is either
        /// the connected model name or null, and the USB flag.
        /// </summary>
        public delegate void SendMessage(SystemTray.SystemTrayState state, Object data, bool bUSB);
        /// <summary>
        /// Subscribers are stored in the private delegate mSendMessageToSystemTray, which this
        /// class invokes directly.
        /// </summary>
        public event SendMessage SendMessageToSystemTray
        {
            add { mSendMessageToSystemTray += value; }
            remove { mSendMessageToSystemTray -= value; }
        }

        private SendMessage mSendMessageToSystemTray;
        private Window m_wMainWnd;
        private SettingsWnd m_SettingsWnd;
        /// <summary>
        /// Context-menu files gathered between timer flushes. The list itself is the lock object
        /// shared by WndProc and the timer callback AddFileToThread.
        /// </summary>
        private List<string> tempFileList_contextmenu = new List<string>();
        /// <summary>
        /// Key of the batch currently filling tempFileList. It is reset to 0 after a batch
        /// completes.
        /// </summary>
        private int tempUniqueKey;
        /// <summary>
        /// Key of the first file in the current context-menu list. Files with other keys are not
        /// added until AddFileToThread flushes the list and resets this to 0.
        /// </summary>
        private int tempUniqueKey_contextmenu;
        /// <summary>
        /// Next slot to fill in tempFileList. The batch is complete when this equals
        /// tempFileList.Length.
        /// </summary>
        private int tempIndex;
        private string[] tempFileList;
        /// <summary>
        /// Both worker thread fields are set to null whenever their thread is stopped, so the null
        /// checks elsewhere decide whether a new thread may be created.
        /// </summary>
        private NotificationThread mNotificationThread;
        private FileTransferThread mFileTransferThread;
        private bool m_USB = true;
        private DateTime fileTransferTimeStamp = DateTime.Now;
        /// <summary>
        /// Debounce for context-menu transfers: each message restarts the 100 ms countdown, and
        /// AddFileToThread flushes the list once the countdown runs out with no newer message.
        /// </summary>
        private Timer mfileTransferTimer = new Timer(100);

        /// <summary>
        /// Analytics, feedback and ConnectionManager are initialised before the four callbacks are
        /// subscribed. Those events are static members of ConnectionManager and hold delegates to
        /// this instance, so Destroy is needed to remove them.
        /// </summary>
        public RecvWindowMessage(Window wnd)
        {
            m_wMainWnd = wnd;

            PCLinkService.GoogleAnalytics.BriveriaAnalytics.Init();
            UserVoice.Init();

            ConnectionManager.Init();

            ConnectionManager.m_DeviceConnecttionCallBack += onDeviceConnecttionCallBack;
            ConnectionManager.m_DeviceConnectNotification += onDeviceConnectNotification;
            ConnectionManager.m_LaunchSettingsCallBack += onLaunchSettingsCallBack;
            ConnectionManager.m_DeviceConnectingCallback += onDeviceConnectingCallBack;

            PCLinkService.GoogleAnalytics.BriveriaAnalytics.GAEvent_CheckCount();

            // Enabled is set before AutoReset, so one countdown starts at construction. Once
            // AutoReset is false, each Start yields a single Elapsed 100 ms later. This first one
            // runs AddFileToThread on an empty list.
            mfileTransferTimer.Elapsed += AddFileToThread;
            mfileTransferTimer.Enabled = true;
            mfileTransferTimer.AutoReset = false;
        }

        /// <summary>
        /// Undoes the constructor's subscriptions and shuts ConnectionManager down. After the
        /// Elapsed handler is removed, a pending countdown no longer reaches AddFileToThread.
        /// </summary>
        public void Destroy()
        {
            ConnectionManager.m_DeviceConnecttionCallBack -= onDeviceConnecttionCallBack;
            ConnectionManager.m_DeviceConnectNotification -= onDeviceConnectNotification;
            ConnectionManager.m_LaunchSettingsCallBack -= onLaunchSettingsCallBack;
            ConnectionManager.m_DeviceConnectingCallback -= onDeviceConnectingCallBack;

            ConnectionManager.Deinit();

            mfileTransferTimer.Elapsed -= AddFileToThread;
        }

        /// <summary>
        /// Only WM_COPYDATA is handled. The command is in dwData and any text payload is lpData,
        /// which is used as a string here. Every branch runs inside one try, so an exception from
        /// any command is logged and does not leave this method.
        /// </summary>
        public void WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
        {
            const int WM_COPYDATA = 0x004A;
            if (WM_COPYDATA != msg)
            {
                return;
            }

            // lParam points at the sender's COPYDATASTRUCT. By Win32 rules its data is valid only
            // while the message is being processed, so everything needed is read during this call.
            Win32.COPYDATASTRUCT cds = (Win32.COPYDATASTRUCT)Marshal.PtrToStructure(lParam, typeof(Win32.COPYDATASTRUCT));

            try
            {
                // dwData is pointer-sized, so each command code is cast to IntPtr for the
                // comparison.
                if (cds.dwData == (IntPtr)PCLinkCommandType.Command_ShowConnectionDialog)
                {
                    BRIVERIADebug.WriteLine(LogType.Normal, "cmd: Command_ShowConnectionDialog");
                    DoShowConnectDialogOrMirroring();
                }
                else if (cds.dwData == (IntPtr)PCLinkCommandType.Command_PhoneBook_AutoConnect)
                {
                }
                else if (cds.dwData == (IntPtr)PCLinkCommandType.Command_TransferData)
                {
                    PCLinkService.GoogleAnalytics.BriveriaAnalytics.UpdateGAEventFromOther(NotificationThread.GAType.GA_FILETRANSFER, "");
                    // The true argument marks this path; the context-menu path reports the same
                    // event with false.
                    PCLinkService.GoogleAnalytics.BriveriaAnalytics.GAEvent_File_Transfer(true);
                    BRIVERIADebug.WriteLine(LogType.Normal, "cmd: Command_TransferData");
                    BRIVERIADebug.WriteLine(LogType.Normal, "TransferData = " + cds.lpData);
                    // Doubling backslashes turns raw Windows paths into valid JSON escapes. For
                    // example, C:\a\b.txt becomes C:\\a\\b.txt, which parses back to C:\a\b.txt.
                    cds.lpData = cds.lpData.Replace("\\", "\\\\");   // for IIS8 serializing
                    SendToAndroidDeviceFileList jsonFileList = JsonUtils.ParseFromJson<SendToAndroidDeviceFileList>(cds.lpData);

                    // A missing or empty file list ends handling here. Any batch already in
                    // progress is left untouched, so its remaining messages can still complete it.
                    if (jsonFileList == null || jsonFileList.files == null || jsonFileList.files.Count == 0)
                    {
                        BRIVERIADebug.WriteLine(LogType.Warning, "TransferData has no file entry");
                        return;
                    }

                    // Each message carries one file. The first message of a batch sets the array
                    // size from fileNumbers and fixes the batch key; a message with another key
                    // starts a new batch and drops an unfinished one. A count of zero or less is
                    // dropped so that no empty array is created. For example, fileNumbers = 3
                    // means three messages fill slots 0, 1 and 2.
                    if (tempFileList == null || tempUniqueKey != jsonFileList.files[0].uniqueKey)
                    {
                        if (jsonFileList.files[0].fileNumbers <= 0)
                        {
                            BRIVERIADebug.WriteLine(LogType.Warning, "TransferData has invalid fileNumbers = " + jsonFileList.files[0].fileNumbers);
                            return;
                        }
                        tempIndex = 0;
                        tempFileList = new string[jsonFileList.files[0].fileNumbers];
                        tempUniqueKey = jsonFileList.files[0].uniqueKey;
                    }
                    // Extra messages past the array size are ignored and do not advance the batch.
                    if (tempUniqueKey == jsonFileList.files[0].uniqueKey && tempIndex >= 0 && tempIndex < tempFileList.Length)
                    {
                        tempFileList[tempIndex] = jsonFileList.files[0].filePath;
                        tempIndex++;
                    }

                    // With fileNumbers = 3, the third message makes tempIndex 3 and the full array
                    // is queued. If no file-transfer thread exists, the batch is discarded. Either
                    // way the state is reset below.
                    if (tempIndex == tempFileList.Length)
                    {
                        if (mFileTransferThread != null)
                        {
                            mFileTransferThread.addTransferFileToQueue(tempFileList);
                        }
                        // Setting the array to null, rather than only resetting the index, makes
                        // the first test above start a new batch even when the next message reuses
                        // the old key.
                        tempFileList = null;
                        tempIndex = 0;
                        tempUniqueKey = 0;
                    }
                }
                else if (cds.dwData == (IntPtr)PCLinkCommandType.Command_TransferData_Context_Menu)
                {
                    BRIVERIADebug.WriteLine(LogType.Normal, "cmd: Command_TransferData");
                    BRIVERIADebug.WriteLine(LogType.Normal, "TransferData = " + cds.lpData);
                    // Stopping the countdown here and starting it again below, after the file is
                    // added, means a flush cannot run while messages are still arriving.
                    mfileTransferTimer.Stop();
                    // When not connected, the connect dialog or mirror is shown and this message's
                    // file is not kept. The timer stays stopped, so files already in the list are
                    // flushed only after a later connected message restarts it.
                    if (!ConnectionManager.m_ConnectInfo.Connected)
                    {
                        BRIVERIADebug.WriteLine(LogType.Normal, "Not connected, DoShowConnectDialogOrMirroring();");
                        DoShowConnectDialogOrMirroring();
                        return;
                    }
                    else
                    {
                        cds.lpData = cds.lpData.Replace("\\", "\\\\");   // for IIS8 serializing
                        SendToAndroidDeviceFileList jsonFileList = JsonUtils.ParseFromJson<SendToAndroidDeviceFileList>(cds.lpData);

                        // The key is taken only from the first file after a flush. The list is
                        // locked because the timer flushes it on a thread-pool thread.
                        lock (tempFileList_contextmenu)
                        {
                            if (tempFileList_contextmenu.Count == 0)
                                if (0 != jsonFileList.files.Count)
                                {
                                    BRIVERIADebug.WriteLine(LogType.Normal, "(tempFileList_contextmenu.Count == 0) && (0 != jsonFileList.files.Count)");
                                    tempUniqueKey_contextmenu = jsonFileList.files[0].uniqueKey;
                                }
                            // A file whose key differs from the current one is dropped, not held
                            // for a later batch. For example, keys 5, 5, 7 arriving within one
                            // countdown give a list of two files.
                            if (tempUniqueKey_contextmenu == jsonFileList.files[0].uniqueKey)
                            {
                                BRIVERIADebug.WriteLine(LogType.Normal, "tempUniqueKey_contextmenu == jsonFileList.files[0].uniqueKey");
                                tempFileList_contextmenu.Add(jsonFileList.files[0].filePath);
                            }
                        }
                        // Restarted after the lock is released. Every message pushes the flush 100
                        // ms further, so three messages sent 30 ms apart are flushed together
                        // about 100 ms after the third.
                        mfileTransferTimer.Start();
                        PCLinkService.GoogleAnalytics.BriveriaAnalytics.UpdateGAEventFromOther(NotificationThread.GAType.GA_FILETRANSFER, "");
                        PCLinkService.GoogleAnalytics.BriveriaAnalytics.GAEvent_File_Transfer(false);

                    }
                }
                else if (cds.dwData == (IntPtr)PCLinkCommandType.Command_CaptureScreen)
                {
                    BRIVERIADebug.WriteLine(LogType.Info, "cmd: Command_CaptureScreen");
                }
                else if (cds.dwData == (IntPtr)PCLinkCommandType.Command_Device_Connected)
                {
                    BRIVERIADebug.WriteLine(LogType.Info, "cmd: Command_Device_Connected");
                    // onDeviceConnected raises connected only when the phone was not connected or
                    // was back to connecting. The mirror state and the other channels are updated every time.
                    ConnectionManager.onDeviceConnected();
                    // Mirror is marked CONNECTED every time this command arrives, before the
                    // worker threads are started.
                    ConnectionManager.UpdateFunctionState(ConnectionManager.FunctionType.Fun_Mirror, ConnectionManager.FunctionConnectState.CONNECTED);

                    ConnectionManager.m_hasPCLinkManager = true;
                    PCLinkService.GoogleAnalytics.BriveriaAnalytics.GAEvent_Launch_MirrorWindow(true);

                    // LaunchOtherFunctions creates only the threads that are missing, so a
                    // repeated connected command does not start duplicates.
                    LaunchOtherFunctions();

                }
                else if (cds.dwData == (IntPtr)PCLinkCommandType.Command_MirrorConnectionFailed)
                {
                    PCLinkService.GoogleAnalytics.BriveriaAnalytics.GAEvent_Launch_MirrorWindow(false);
                }
                else if (cds.dwData == (IntPtr)PCLinkCommandType.Command_Device_DisConnected)
                {
                    BRIVERIADebug.WriteLine(LogType.Info, "cmd: Command_Device_DisConnected");
                    // Only the mirror state changes here; the notification and file-transfer
                    // threads keep running.
                    ConnectionManager.UpdateFunctionState(ConnectionManager.FunctionType.Fun_Mirror, ConnectionManager.FunctionConnectState.DISCONNECTED);
                    BRIVERIADebug.WriteLine(LogType.Info, "IsKeepReceivingNotification = " + RegistryUtil.IsKeepReceivingNotification());
                    // onDeviceConnectingStatusChange(true) is called only when
                    // IsKeepReceivingNotification returns 0; any other value skips it.
                    if (RegistryUtil.IsKeepReceivingNotification() == 0)
                    {
                        BRIVERIADebug.WriteLine(LogType.Info, "IsKeepReceivingNotification = " + RegistryUtil.IsKeepReceivingNotification());
                        ConnectionManager.onDeviceConnectingStatusChange(true);
                    }
                }
                else if (cds.dwData == (IntPtr)PCLinkCommandType.Command_ShowSettingWnd)
                {
                    BRIVERIADebug.WriteLine(LogType.Info, "cmd: Command_ShowSettingWnd");
                    PCLinkService.GoogleAnalytics.BriveriaAnalytics.GAEvent_Settings_Launch((int)PCLinkService.GoogleAnalytics.SettingsStartFrom.MirrorWindow);
                    showSettingWnd();
                }
                else if (cds.dwData == (IntPtr)PCLinkCommandType.Command_UpdateTrustDevice)
                {
                    // Trusted-device data comes from the current connection, not from the message.
                    // A null UUID is stored or removed as an empty string.
                    string model = ConnectionManager.m_ConnectInfo.Model;
                    string uuid = "";
                    if (ConnectionManager.m_ConnectInfo.UUID != null)
                    {
                        uuid = ConnectionManager.m_ConnectInfo.UUID;
                    }

                    // wParam 1 saves the model and UUID; any other value removes them.
                    if (wParam.ToInt32() == 1)
                    {
                        BRIVERIADebug.WriteLine(LogType.Info, "cmd: Command_UpdateTrustDevice. Update Trusted WiFi Model: " + model);
                        RegistryUtil.setTrustedWiFiModel(model);
                        RegistryUtil.setTrustedWiFiUUID(uuid);

                    }
                    else
                    {
                        BRIVERIADebug.WriteLine(LogType.Info, "cmd: Command_UpdateTrustDevice. Remove!! Trusted WiFi Model:" + model);
                        // The model is removed only when removeTrustedWiFiUUID returns true; on
                        // false the stored model stays.
                        if (RegistryUtil.removeTrustedWiFiUUID(uuid))
                        {
                            BRIVERIADebug.WriteLine(LogType.Info, "UUID Remove success or no saved UUID, now try remove trusted WiFi Model:");
                            RegistryUtil.removeTrustedWiFiModel(ConnectionManager.m_ConnectInfo.Model);
                        }
                     
        
                    }

                }

                else if (cds.dwData == (IntPtr)PCLinkCommandType.Command_PCLinkGetFocus)
                {
                    BRIVERIADebug.WriteLine(LogType.Info, "cmd: Command_PCLinkGetFocus");
                }
                else if (cds.dwData == (IntPtr)PCLinkCommandType.Command_UpdateSettingsContent)
                {
                    BRIVERIADebug.WriteLine(LogType.Info, "cmd: Command_UpdateSettingsContent");
                    // Content is refreshed only while the settings window is open; otherwise the
                    // command has no effect.
                    if (null != m_SettingsWnd)
                    {
                        m_SettingsWnd.UpdateContent();
                    }
                }
                else if (cds.dwData == (IntPtr)PCLinkCommandType.Command_SavedRecordingVideo)
                {

                    PCLinkService.Utility.BRIVERIADebug.WriteLine(LogType.Normal, "recording video  = " + cds.lpData);
                    // string.Copy gives the dialog its own string instance.
                    string videoName = string.Copy(cds.lpData);
                    VideoRecordingDialog popup = new VideoRecordingDialog(videoName);
                    // The dialog is shown only if its initialization finished; otherwise it is
                    // never displayed.
                    if (popup.IsInitialized)
                    {
                        popup.Show();
                    }

                }
                else if (cds.dwData == (IntPtr)PCLinkCommandType.Command_BeginRecordingVideo)
                {

                }
                else if (cds.dwData == (IntPtr)PCLinkCommandType.Command_EndRecordingVideo)
                {
                    // wParam carries the recording time as a number and is narrowed to int before
                    // it is reported.
                    PCLinkService.GoogleAnalytics.BriveriaAnalytics.GAEvent_RecordingTime((int)wParam);
                }
            }
            catch (Exception exp)
            {
                BRIVERIADebug.WriteLine(LogType.Error, exp.ToString());
            }
        }

        /// <summary>
        /// Public entry point, also called by WndProc; the decision between dialog and mirror is
        /// made entirely by ConnectionManager.
        /// </summary>
        public void DoShowConnectDialogOrMirroring()
        {
            ConnectionManager.DoShowConnectDialogOrMirroring();
        }

        /// <summary>
        /// Subscribed to NotificationThread.SendLaunchMirror. Setting mIsAndroidOldVersion makes
        /// onDeviceConnectNotification skip starting a notification channel from then on, and
        /// nothing in this class sets it back. The caller is blocked for 500 ms. The thread's
        /// handlers are then removed and the field cleared without calling Stop, and the mirror
        /// window is launched with killPrev passed through.
        /// </summary>
        private void LaunchMirror(bool killPrev)
        {
            ConnectionManager.mIsAndroidOldVersion = true;
            BRIVERIADebug.WriteLine(LogType.Info, "Notitficiaon Connection Fail, Launch mirror instead.");
            System.Threading.Thread.Sleep(500);
            if (mNotificationThread != null)
            {
                mNotificationThread.SendMessageToMainWindow -= onReceviceNotificationMessage;
                mNotificationThread.SendLaunchMirror -= LaunchMirror;
                mNotificationThread = null;
            }
            ConnectionManager.LaunchMirrorWnd(killPrev);
        }

        /// <summary>
        /// Starts a notification channel unless notification is already CONNECTED. Any existing
        /// thread is detached and stopped before the new one starts.
        /// </summary>
        private void LaunchNotificationFunction()
        {
            // Over USB the phone's services are reached on the loopback address; otherwise they
            // are reached at SNorIP from the connection info. Every thread start in this class
            // uses the same rule.
            string strIPAddress = (ConnectionManager.m_ConnectInfo.ViaUSB == true) ? "127.0.0.1" : ConnectionManager.m_ConnectInfo.SNorIP;
            int port_noti = ConnectionManager.m_ConnectInfo.iServiceNotification;
            bool isSuccess = true;

            if (mNotificationThread != null)
            {
                BRIVERIADebug.WriteLine(LogType.Info, "LaunchNotificationFunction(): mNotification thread is not null");
                BRIVERIADebug.WriteLine(LogType.Info, "LaunchNotificationFunction(): Funtion State of Notification is " + ConnectionManager.m_FunctionState.NotificationEnabled);
            }
            if (isSuccess)
            {
                // Any state other than CONNECTED, including INIT, replaces the thread. So a call
                // while an earlier thread is still starting stops it and starts another. Unlike
                // LaunchOtherFunctions, this path does not set the function state to INIT.
                if (ConnectionManager.m_FunctionState.NotificationEnabled != ConnectionManager.FunctionConnectState.CONNECTED)
                {
                    if (mNotificationThread != null)
                    {
                        // Handlers are removed before Stop, so events raised while the old thread
                        // shuts down do not reach this class.
                        mNotificationThread.SendMessageToMainWindow -= onReceviceNotificationMessage;
                        mNotificationThread.SendLaunchMirror -= LaunchMirror;
                        mNotificationThread.Stop();
                    }
                    BRIVERIADebug.WriteLine(LogType.Info, "new notification thread 1");
                    mNotificationThread = new NotificationThread(strIPAddress, port_noti);
                    mNotificationThread.SendMessageToMainWindow += onReceviceNotificationMessage;
                    mNotificationThread.SendLaunchMirror += LaunchMirror;
                    mNotificationThread.Start();
                }
            }
        }

        /// <summary>
        /// The stored feature set decides which channels start. Each thread is created only when
        /// its field is null, and its function state is set to INIT after Start. For example, a
        /// feature set holding only SUPPORT_FILETRANSFER starts just the file-transfer thread.
        /// </summary>
        private void LaunchOtherFunctions()
        {
            BRIVERIADebug.WriteLine(LogType.Info, "Launch other functions");
            string strIPAddress = (ConnectionManager.m_ConnectInfo.ViaUSB == true) ? "127.0.0.1" : ConnectionManager.m_ConnectInfo.SNorIP;
            int port_noti = ConnectionManager.m_ConnectInfo.iServiceNotification;
            int port_filetrans = ConnectionManager.m_ConnectInfo.iServiceFileTransfer;
            int featureSet = RegistryUtil.GetAndroidFeatureSet();
            // True only when every bit of SUPPORT_NOTIFICATION is set in featureSet; the
            // file-transfer test below works the same way.
            bool blNotification = ((featureSet & Features.SUPPORT_NOTIFICATION) == Features.SUPPORT_NOTIFICATION);
            bool blFileTransfer = ((featureSet & Features.SUPPORT_FILETRANSFER) == Features.SUPPORT_FILETRANSFER);

            if (blNotification && mNotificationThread == null)
            {
                BRIVERIADebug.WriteLine(LogType.Info, "new notification thread 2");
                mNotificationThread = new NotificationThread(strIPAddress, port_noti);
                mNotificationThread.SendMessageToMainWindow += onReceviceNotificationMessage;
                mNotificationThread.SendLaunchMirror += LaunchMirror;
                mNotificationThread.Start();

                ConnectionManager.UpdateFunctionState(ConnectionManager.FunctionType.Fun_Notification, ConnectionManager.FunctionConnectState.INIT);
            }

            if (blFileTransfer && mFileTransferThread == null)
            {
                mFileTransferThread = new FileTransferThread(strIPAddress, port_filetrans);
                mFileTransferThread.SendMessageToMainWindow += onReceviceFileTransferMessage;
                mFileTransferThread.Start();

                ConnectionManager.UpdateFunctionState(ConnectionManager.FunctionType.Fun_FileTransfer, ConnectionManager.FunctionConnectState.INIT);
            }
        }

        /// <summary>
        /// Records the transport, then starts the notification channel only while
        /// mIsAndroidOldVersion is false. LaunchMirror sets that flag to true.
        /// </summary>
        private void onDeviceConnectNotification(bool bUSB)
        {
            m_USB = bUSB;
            if (!ConnectionManager.mIsAndroidOldVersion)
            {
                LaunchNotificationFunction();
            }
        }

        /// <summary>
        /// mSendMessageToSystemTray is invoked with no null check, so a SendMessageToSystemTray
        /// subscriber must be attached before any connection callback fires.
        /// </summary>
        private void onDeviceConnecttionCallBack(bool bUSB, bool bConnected)
        {
            m_USB = bUSB;
            if (bConnected)
            {
                mSendMessageToSystemTray(SystemTray.SystemTrayState.State_DeviceConnected, ConnectionManager.m_ConnectInfo.Model, bUSB);
            }
            else
            {
                //for mirror
                Process[] MirrorProcess;
                try
                {
                    // Every process named PCLink is killed. The inner try lets the loop go on when
                    // one Kill fails, and the outer try covers the process lookup.
                    MirrorProcess = Process.GetProcessesByName("PCLink");
                    if (MirrorProcess != null)
                    {
                        foreach (Process p in MirrorProcess)
                        {
                            try
                            {
                                p.Kill();
                                BRIVERIADebug.WriteLine(LogType.Info, " > KILL!! < one Mirror Window ");
                            }
                            catch (Exception exp)
                            {
                                BRIVERIADebug.WriteLine(LogType.Error, "onDeviceConnecttionCallBack(). failed to kill mirror window. " + exp.Message);
                            }
                        }
                    }
                }
                catch (Exception exp)
                {
                    BRIVERIADebug.WriteLine(LogType.Error, "onDeviceConnecttionCallBack(). failed to kill mirror window. " + exp.Message);
                }

                //for notification
                if (mNotificationThread != null)
                {
                    mNotificationThread.SendMessageToMainWindow -= onReceviceNotificationMessage;
                    mNotificationThread.SendLaunchMirror -= LaunchMirror;
                    mNotificationThread.Stop();
                    mNotificationThread = null;
                }

                // for fileTransfer
                if (mFileTransferThread != null)
                {
                    mFileTransferThread.SendMessageToMainWindow -= onReceviceFileTransferMessage;
                    mFileTransferThread.Stop();
                    mFileTransferThread = null;
                }

                // Zero has neither the SUPPORT_NOTIFICATION nor the SUPPORT_FILETRANSFER bit. So
                // if GetAndroidFeatureSet returns this stored value, the bit tests in
                // LaunchOtherFunctions and in the STOP handlers come out false.
                RegistryUtil.SetAndroidFeatureSet(0);
                // The tray is told of the disconnect last, after both threads are down. The
                // payload is still the model from the connection info.
                mSendMessageToSystemTray(SystemTray.SystemTrayState.State_DeviceDisconnected, ConnectionManager.m_ConnectInfo.Model, bUSB);
            }
        }

        /// <summary>
        /// Forwards the connecting state to the tray; like the other tray calls, the delegate is
        /// invoked without a null check.
        /// </summary>
        private void onDeviceConnectingCallBack(bool bUSB)
        {
            mSendMessageToSystemTray(SystemTray.SystemTrayState.State_DeviceConnecting, ConnectionManager.m_ConnectInfo.Model, bUSB);
        }

        private void onLaunchSettingsCallBack()
        {
            showSettingWnd();
        }

        /// <summary>
        /// Only one settings window exists at a time. The first call creates it, subscribes to it
        /// and shows it; later calls while it exists only activate and focus it. onSettingWndClosed
        /// clears the field, so the next call builds a new window.
        /// </summary>
        public void showSettingWnd()
        {
            if (null == m_SettingsWnd)
            {
                m_SettingsWnd = new SettingsWnd();
                m_SettingsWnd.m_UpdateAutoConnection += onAutoConnectionChange;
                m_SettingsWnd.m_ClosedEvent += onSettingWndClosed;
                if (m_SettingsWnd.IsInitialized)
                {
                    m_SettingsWnd.Show();
                }
            }
            else
            {
                m_SettingsWnd.Activate();
                m_SettingsWnd.Focus();
            }
        }

        /// <summary>
        /// Has an effect only while a notification thread exists; the empty string and 0 are passed
        /// as the reminder arguments.
        /// </summary>
        public void showHistoryWnd()
        {
            if (mNotificationThread != null)
            {
                mNotificationThread.OnReminderWindowActivated("", 0);
            }
        }

        /// <summary>
        /// Removing the handlers before dropping the reference leaves the closed window with no
        /// delegates pointing at this class.
        /// </summary>
        private void onSettingWndClosed()
        {
            if (null != m_SettingsWnd)
            {
                m_SettingsWnd.m_UpdateAutoConnection -= onAutoConnectionChange;
                m_SettingsWnd.m_ClosedEvent -= onSettingWndClosed;
                m_SettingsWnd = null;
            }
        }
        private void onAutoConnectionChange(bool bAuto)
        {
            ConnectionManager.onAutoConnectionChange(bAuto);
        }

        /// <summary>
        /// The device is disconnected before Shutdown, while the application is still running.
        /// </summary>
        public void onExitItemClick()
        {
            ConnectionManager.DisconnectDevice();
            Application.Current.Shutdown();
        }

        public void onDisconnectItemClick()
        {
            ConnectionManager.DisconnectDevice();
        }

        public void onSetupWizardItemClick()
        {
            ConnectionManager.DoShowSetupWizard();
        }

        public void onOpenItemClick()
        {
            ConnectionManager.DoShowConnectDialogOrMirroring();
        }

        public void onDiagnosticToolClick()
        {
            ConnectionManager.DoShowDiagnosticTool(DiagnosticTool.DiagnoticFunctionCouldDo.NO_PARAMETER_IN_ARGUMENTS);
        }


        public void onNotifyIconClick(object sender, EventArgs e)
        {
        }

        /// <summary>
        /// Handles status events raised by the notification thread. THREAD_STOP tears the thread
        /// down and may start a new one after a wait, and CONNECTED brings up file transfer. The
        /// history messages toggle the tray item, and the remaining messages need no action here.
        /// </summary>
        private void onReceviceNotificationMessage(NotificationMessage message)
        {
            BRIVERIADebug.WriteLine(LogType.Info, "onReceviceNotificationMessage: " + message);
            switch (message)
            {
                case NotificationMessage.NOTI_APP_FEEDBACK:
                    BRIVERIADebug.WriteLine(LogType.Info, "onReceviceNotificationMessage(). click notification window and open mirror window now, DoShowConnectDialogOrMirroring().");
                    // Opening the mirror from the notification window happens only while
                    // connected; otherwise the message is ignored.
                    if (ConnectionManager.IsConnected())
                    {
                        ConnectionManager.LaunchMirrorWnd(true, NotificationThread.FromWhere.FROM_NOTIFICATION_WINDOW);
                    }
                    break;

                case NotificationMessage.NOTI_THREAD_STOP:
                    if (mNotificationThread != null)
                    {
                        mNotificationThread.SendMessageToMainWindow -= onReceviceNotificationMessage;
                        mNotificationThread.SendLaunchMirror -= LaunchMirror;
                        mNotificationThread.Stop();
                        mNotificationThread = null;
                    }

                    ConnectionManager.UpdateFunctionState(ConnectionManager.FunctionType.Fun_Notification, ConnectionManager.FunctionConnectState.DISCONNECTED);
                    BRIVERIADebug.WriteLine(LogType.Info, " NotificationMessage.NOTI_THREAD_STOP :  mNotificationThread = null;");

                    // The feature set is read before the 5-second wait, so a change during the
                    // wait is not seen by the restart test below.
                    int featureSet = RegistryUtil.GetAndroidFeatureSet();
                    bool blNotification = ((featureSet & Features.SUPPORT_NOTIFICATION) == Features.SUPPORT_NOTIFICATION);

                    //wait 5 second to see mirror function recovery itself
                    System.Threading.Thread.Sleep(5000);

                    if (blNotification)
                    {
                        // The restart needs both the notification feature bit and a mirror that is
                        // CONNECTED after the wait. For example, with SUPPORT_NOTIFICATION set and
                        // the mirror CONNECTED, a new thread starts and notification becomes INIT.
                        if (ConnectionManager.m_FunctionState.MirrorEnabled == ConnectionManager.FunctionConnectState.CONNECTED)
                        {
                            try
                            {
                                string strIPAddress = (ConnectionManager.m_ConnectInfo.ViaUSB == true) ? "127.0.0.1" : ConnectionManager.m_ConnectInfo.SNorIP;
                                int port_noti = ConnectionManager.m_ConnectInfo.iServiceNotification;

                                BRIVERIADebug.WriteLine(LogType.Info, "new notification thread 3");
                                mNotificationThread = new NotificationThread(strIPAddress, port_noti);
                                mNotificationThread.SendMessageToMainWindow += onReceviceNotificationMessage;
                                mNotificationThread.SendLaunchMirror += LaunchMirror;
                                mNotificationThread.Start();

                                ConnectionManager.UpdateFunctionState(ConnectionManager.FunctionType.Fun_Notification, ConnectionManager.FunctionConnectState.INIT);
                            }
                            catch (Exception exp)
                            {
                                // If starting fails, the partly built thread is stopped and
                                // cleared, notification is marked DISCONNECTED, and a mirror still
                                // in INIT is also set DISCONNECTED.
                                if (mNotificationThread != null)
                                {
                                    mNotificationThread.SendMessageToMainWindow -= onReceviceNotificationMessage;
                                    mNotificationThread.Stop();
                                    mNotificationThread = null;
                                }

                                ConnectionManager.UpdateFunctionState(ConnectionManager.FunctionType.Fun_Notification, ConnectionManager.FunctionConnectState.DISCONNECTED);
                                if (null != ConnectionManager.m_FunctionState)
                                {
                                    if (ConnectionManager.FunctionConnectState.INIT == ConnectionManager.m_FunctionState.MirrorEnabled)
                                    {
                                        BRIVERIADebug.WriteLine(LogType.Info, "Mirror Initing, disconnect device");
                                        ConnectionManager.UpdateFunctionState(ConnectionManager.FunctionType.Fun_Mirror, ConnectionManager.FunctionConnectState.DISCONNECTED);
                                    }
                                }
                                BRIVERIADebug.WriteLine(LogType.Error, "NotificationMessage.NOTI_THREAD_STOP. exception: " + exp.ToString());
                            }
                        }
                    }

                    // This check runs whether or not a restart was tried: a mirror still in INIT
                    // after the wait is set DISCONNECTED.
                    if (null != ConnectionManager.m_FunctionState)
                    {
                        if (ConnectionManager.FunctionConnectState.INIT == ConnectionManager.m_FunctionState.MirrorEnabled)
                        {
                            BRIVERIADebug.WriteLine(LogType.Info, "Mirror Initing, disconnect device");
                            ConnectionManager.UpdateFunctionState(ConnectionManager.FunctionType.Fun_Mirror, ConnectionManager.FunctionConnectState.DISCONNECTED);
                        }
                    }
                    break;

                case NotificationMessage.NOTI_CONNECTED:
                    {
                        // A connected notification channel also counts as device connected,
                        // through the same ConnectionManager.onDeviceConnected call used by
                        // Command_Device_Connected.
                        ConnectionManager.UpdateFunctionState(ConnectionManager.FunctionType.Fun_Notification, ConnectionManager.FunctionConnectState.CONNECTED);
                        ConnectionManager.onDeviceConnected();

                        string strIPAddress = (ConnectionManager.m_ConnectInfo.ViaUSB == true) ? "127.0.0.1" : ConnectionManager.m_ConnectInfo.SNorIP;
                        int port_file = ConnectionManager.m_ConnectInfo.iServiceFileTransfer;

                        // Unlike LaunchOtherFunctions, no SUPPORT_FILETRANSFER test is made here;
                        // the thread starts whenever none exists.
                        if (mFileTransferThread == null)
                        {
                            mFileTransferThread = new FileTransferThread(strIPAddress, port_file);
                            mFileTransferThread.SendMessageToMainWindow += onReceviceFileTransferMessage;
                            mFileTransferThread.Start();

                            ConnectionManager.UpdateFunctionState(ConnectionManager.FunctionType.Fun_FileTransfer, ConnectionManager.FunctionConnectState.INIT);
                        }
                    }
                    break;

                case NotificationMessage.NOTI_HIDE_HISTORY_ITEM:
                    // History item messages send a null payload with the USB flag fixed to true.
                    mSendMessageToSystemTray(SystemTray.SystemTrayState.State_UnDisplayHistroyItem, null, true);
                    break;

                case NotificationMessage.NOTI_SHOW_HISTORY_ITEM:
                    mSendMessageToSystemTray(SystemTray.SystemTrayState.State_DisplayHistroyItem, null, true);
                    break;
            case NotificationMessage.NOTI_STOP_APP_NOTI:
                break;

            case NotificationMessage.NOTI_POSTED:
                    {

                    }
                    break;
            case NotificationMessage.NOTI_REMOVED:
                    {
                    }
                    break;

            }
        }

        /// <summary>
        /// Only STOP is acted on. The thread is torn down and marked DISCONNECTED, then restarted
        /// at once, with no wait unlike the notification path, if the feature set has
        /// SUPPORT_FILETRANSFER and notification is CONNECTED. A failed restart leaves it stopped
        /// and DISCONNECTED.
        /// </summary>
        private void onReceviceFileTransferMessage(FileTransferThread.FileTransferMessage message)
        {
            BRIVERIADebug.WriteLine(LogType.Info, "onReceviceFileTransferMessage: " + message);
            switch (message)
            {
                case FileTransferThread.FileTransferMessage.STOP:
                    if (mFileTransferThread != null)
                    {
                        mFileTransferThread.SendMessageToMainWindow -= onReceviceFileTransferMessage;
                        mFileTransferThread.Stop();
                        mFileTransferThread = null;
                    }
                    ConnectionManager.UpdateFunctionState(ConnectionManager.FunctionType.Fun_FileTransfer, ConnectionManager.FunctionConnectState.DISCONNECTED);

                    int featureSet = RegistryUtil.GetAndroidFeatureSet();
                    bool blFileTrasnfer = ((featureSet & Features.SUPPORT_FILETRANSFER) == Features.SUPPORT_FILETRANSFER);

                    if (blFileTrasnfer)
                    {
                        if (ConnectionManager.m_FunctionState.NotificationEnabled == ConnectionManager.FunctionConnectState.CONNECTED)
                        {
                            string strIPAddress = (ConnectionManager.m_ConnectInfo.ViaUSB == true) ? "127.0.0.1" : ConnectionManager.m_ConnectInfo.SNorIP;
                            int port_file = ConnectionManager.m_ConnectInfo.iServiceFileTransfer;

                            try
                            {
                                mFileTransferThread = new FileTransferThread(strIPAddress, port_file);
                                mFileTransferThread.SendMessageToMainWindow += onReceviceFileTransferMessage;
                                mFileTransferThread.Start();

                                ConnectionManager.UpdateFunctionState(ConnectionManager.FunctionType.Fun_FileTransfer, ConnectionManager.FunctionConnectState.INIT);
                            }
                            catch (Exception exp)
                            {
                                if (mFileTransferThread != null)
                                {
                                    mFileTransferThread.SendMessageToMainWindow -= onReceviceFileTransferMessage;
                                    mFileTransferThread.Stop();
                                    mFileTransferThread = null;
                                }

                                ConnectionManager.UpdateFunctionState(ConnectionManager.FunctionType.Fun_FileTransfer, ConnectionManager.FunctionConnectState.DISCONNECTED);
                                BRIVERIADebug.WriteLine(LogType.Error, "FileTransferThread.FileTransferMessage.STOP. exception: " + exp.ToString());

                            }
                        }
                    }
                    break;
            }
        }

        /// <summary>
        /// Forwards to the notification thread and does nothing when there is none.
        /// </summary>
        public void ping()
        {
            if (mNotificationThread != null)
            {
                mNotificationThread.ping();
            }
        }
        /// <summary>
        /// System.Timers.Timer with no SynchronizingObject raises Elapsed on a thread-pool thread,
        /// hence the lock shared with WndProc. The list is copied to an array before Clear, so the
        /// queued array is not affected by later messages. Without a file-transfer thread the files
        /// are logged and dropped. The local tempFileList hides the field of the same name.
        /// </summary>
        void AddFileToThread(object sender, System.Timers.ElapsedEventArgs e)
        {
            BRIVERIADebug.WriteLine(LogType.Info, "RecvWindowMessage: AddFileToThread");
            lock (tempFileList_contextmenu)
            {
                BRIVERIADebug.WriteLine(LogType.Info, "tempFileList_contextmenu.Count = " + tempFileList_contextmenu.Count);
                string[] tempFileList = tempFileList_contextmenu.ToArray();
                if (mFileTransferThread != null)
                {
                    mFileTransferThread.addTransferFileToQueue(tempFileList);
                }
                else
                {
                    BRIVERIADebug.WriteLine(LogType.Warning, "RecvWindowMessage:AddFileToThread--mFileTransferThread is null");
                }

                // Resetting the key lets the next context-menu message, arriving on an empty list,
                // set a new key.
                tempUniqueKey_contextmenu = 0;
                tempFileList_contextmenu.Clear();
            }
        }
    }
}
