using System;
using System.Windows;
using System.Windows.Controls;
using PCLinkService.Utility;

namespace PCLinkService.SetupWizard.Items
{
    /// <summary>
    /// Interaction logic for SearchingDevice.xaml
    /// </summary>
    public partial class SearchingDevice : TabItem
    {
        private CONNECTION_TYPE m_ConnectionType;
        private UICALLBACKHandler OnUICallBack;

        /// <summary>
        /// There is no Next: the page moves on by itself when the search ends.
        /// </summary>
        public SearchingDevice(UICALLBACKHandler callback)
        {
            InitializeComponent();
            OnUICallBack += callback;
        }

        public void UpdateConnectionType(CONNECTION_TYPE type)
        {
            m_ConnectionType = type;
        }

        /// <summary>
        /// Every visit starts a fresh search, whose countdown comes back through UpdateProgressBar.
        /// </summary>
        protected override void OnSelected(RoutedEventArgs e)
        {
            base.OnSelected(e);
            SearchEngine.onTriggerUSBDeviceSearch();
        }

        #region event function
        private void onPrevBTNClick(object sender, RoutedEventArgs e)
        {
            if (OnUICallBack != null)
                OnUICallBack(MESSAGE_TYPE.MSGTYPE_GOTO_PREV, -1);
        }
        #endregion

        /// <summary>
        /// Gets the seconds left of SearchEngine's search, also from plug-event threads. Only the
        /// shown page acts on it. At 0 the search is over: the wizard goes to DeviceFound when a
        /// phone of the chosen transport was found, otherwise to NoDeviceFound.
        /// </summary>
        public void UpdateProgressBar(int progress_sec)
        {
            Dispatcher.Invoke((Action)(() =>
            {
                if (!IsSelected)
                    return;

                ID_StatusInfo.Text = string.Format(Application.Current.FindResource("IDS_SCAN_DEVICE_NOW") as string, progress_sec.ToString());
                if (progress_sec != 0)
                    return;

                int count;
                if (m_ConnectionType == CONNECTION_TYPE.CONNECTION_TYPE_ANDROID_USB)
                    count = SearchEngine.GetGoogleDeviceCount() + SearchEngine.GetBRIVERIADeviceCount();
                else
                    count = SearchEngine.GetWifiDeviceCount();

                BRIVERIADebug.WriteLine(LogType.Info, "SearchingDevice. search ended with " + count + " device(s), " + m_ConnectionType);
                if (OnUICallBack != null)
                    OnUICallBack(MESSAGE_TYPE.MSGTYPE_GOTO_SPECIFIC_PAGE, (int)(count > 0 ? WindowViewIndex.DeviceFound : WindowViewIndex.NoDeviceFound));
            }));
        }
    }
}
