using System;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using PCLinkService.Popup;
using PCLinkService.SetupWizard.Items;
using PCLinkService.Utility;

namespace PCLinkService.SetupWizard
{
    /// <summary>
    /// Hosts the wizard pages and moves between them on their callbacks. While open it feeds
    /// SearchingDevice and DeviceFound from SearchEngine.
    /// </summary>
    public partial class SetupWizardWnd : Window
    {
        private Mutex m_Mutex = null;
        private CONNECTION_TYPE m_ConnectionType;
        private SearchingDevice m_SearchingDevice;
        private DeviceFound m_DeviceFound;

        /// <summary>
        /// The named lock is taken before InitializeComponent, as ConnectionDialog does. If another
        /// wizard holds it, this one closes at once with IsInitialized false, so the caller must
        /// not Show it. connectionCallback gets the phone picked on DeviceFound.
        /// </summary>
        public SetupWizardWnd(ConnectionCALLBACK connectionCallback)
        {
            m_Mutex = PopupMutex.Take(ConstData.POPUP_WND_SETUP_WIZARD_MUTEX);
            if (null == m_Mutex)
            {
                Close();
                return;
            }

            InitializeComponent();

            // Built before ConnectMethod, whose constructor already reports the preselected type.
            m_SearchingDevice = new SearchingDevice(onUICallBack);
            m_DeviceFound = new DeviceFound(onUICallBack, connectionCallback);
            TabItem[] pages = { new Welcome(onUICallBack), new LaunchPCLink(onUICallBack), new TurnOnNotification(onUICallBack),
                new ConnectMethod(onUICallBack, CONNECTION_TYPE.CONNECTION_TYPE_ANDROID_USB), m_SearchingDevice, new NoDeviceFound(onUICallBack),
                m_DeviceFound, new AddTrustList(onUICallBack), new AutoConnectSetting(onUICallBack), new Done(onUICallBack) };
            foreach (TabItem page in pages)
                ID_TabControl.Items.Add(page);
            ID_TabControl.SelectedIndex = (int)WindowViewIndex.Welcome;

            SearchEngine.NotifyUIUpdateProgressBar += m_SearchingDevice.UpdateProgressBar;
            SearchEngine.NotifyUIDeviceFound += onDeviceFound;
            SearchEngine.NotifyUIDeviceGone += m_DeviceFound.onDeviceRemove;
        }

        /// <summary>
        /// GOTO_PREV and GOTO_NEXT move one page and stop at the Begin and End sentinels.
        /// </summary>
        private void onUICallBack(MESSAGE_TYPE msg, int data)
        {
            BRIVERIADebug.WriteLine(LogType.Info, "SetupWizardWnd.onUICallBack(). " + msg + " (" + data + ")");
            switch (msg)
            {
                case MESSAGE_TYPE.MSGTYPE_CONNECT_TYPE:
                    // ConnectMethod sends 0 for USB and 1 for Wi-Fi, the CONNECTION_TYPE values.
                    m_ConnectionType = (CONNECTION_TYPE)data;
                    m_SearchingDevice.UpdateConnectionType(m_ConnectionType);
                    m_DeviceFound.UpdateConnectionType(m_ConnectionType);
                    break;
                case MESSAGE_TYPE.MSGTYPE_GOTO_PREV:
                    GotoPage(ID_TabControl.SelectedIndex - 1);
                    break;
                case MESSAGE_TYPE.MSGTYPE_GOTO_NEXT:
                    GotoPage(ID_TabControl.SelectedIndex + 1);
                    break;
                case MESSAGE_TYPE.MSGTYPE_GOTO_SPECIFIC_PAGE:
                    GotoPage(data);
                    break;
                case MESSAGE_TYPE.MSGTYPE_CLOSE_DIALOG:
                    Close();
                    break;
            }
        }

        private void GotoPage(int index)
        {
            if (index > (int)WindowViewIndex.WindowViewIndex_Begin && index < (int)WindowViewIndex.WindowViewIndex_End)
                ID_TabControl.SelectedIndex = index;
        }

        /// <summary>
        /// DeviceFound rebuilds its list on every visit, so only the shown page takes a new phone,
        /// and only one of the chosen transport, as FillDeviceItem does.
        /// </summary>
        private void onDeviceFound(SearchEngine.SearchType type, bool bUSB, string name, string snORip, string uuid)
        {
            Dispatcher.Invoke((Action)(() =>
            {
                if (m_DeviceFound.IsSelected && bUSB == (m_ConnectionType == CONNECTION_TYPE.CONNECTION_TYPE_ANDROID_USB))
                    m_DeviceFound.onDeviceAdd(type, bUSB, name, snORip, uuid);
            }));
        }

        /// <summary>
        /// Runs on the UI thread that created the lock, so it can be released here.
        /// </summary>
        private void onWindowClosed(object sender, EventArgs e)
        {
            SearchEngine.NotifyUIUpdateProgressBar -= m_SearchingDevice.UpdateProgressBar;
            SearchEngine.NotifyUIDeviceFound -= onDeviceFound;
            SearchEngine.NotifyUIDeviceGone -= m_DeviceFound.onDeviceRemove;
            PopupMutex.Release(m_Mutex);
            m_Mutex = null;
            BRIVERIADebug.WriteLine(LogType.Info, "SetupWizardWnd: WindowClosed");
        }
    }
}
