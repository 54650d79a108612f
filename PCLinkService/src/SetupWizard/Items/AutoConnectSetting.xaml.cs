/*
 * A setup wizard page that shows and saves four auto-connect options, for Wi-Fi and USB. Each
 * option is a pair: an auto-connect box and a launch-mirror-first box. Each time the tab is
 * selected, the four checkboxes are reloaded from RegistryUtil. Next writes them back before
 * asking the host to advance, while Prev leaves without saving. Checking or unchecking an
 * auto-connect box enables or disables its mirror box.
 */
using PCLinkService.Utility;
using System.Windows;
using System.Windows.Controls;

namespace PCLinkService.SetupWizard.Items
{
    /// <summary>
    /// Interaction logic for AutoConnectSetting.xaml
    /// </summary>
    public partial class AutoConnectSetting : TabItem
    {
        /// <summary>
        /// The constructor combines the given callback into this field, so a null callback leaves
        /// it null and the button handlers then send nothing.
        /// </summary>
        private UICALLBACKHandler OnUICallBack;

        public AutoConnectSetting(UICALLBACKHandler callback)
        {
            InitializeComponent();
            OnUICallBack += callback;
        }

        protected override void OnSelected(RoutedEventArgs e)
        {
            // Reloading on every selection shows the stored values rather than edits left unsaved
            // after an earlier Prev.
            InitSettings();
            base.OnSelected(e);
        }

        protected override void OnUnselected(RoutedEventArgs e)
        {
            base.OnUnselected(e);
        }

        private void onPrevBTNClick(object sender, RoutedEventArgs e)
        {
            // Prev does not call SaveSettings, so changes made on this page are discarded when
            // going back.
            if (OnUICallBack != null)
                OnUICallBack(MESSAGE_TYPE.MSGTYPE_GOTO_PREV, -1);
        }

        private void onNextBTNClick(object sender, RoutedEventArgs e)
        {
            // Saving happens before GOTO_NEXT is sent, so the stored values are current by the
            // time the next page is shown.
            SaveSettings();
            if (OnUICallBack != null)
                OnUICallBack(MESSAGE_TYPE.MSGTYPE_GOTO_NEXT, -1);
        }

        private void InitSettings()
        {
            ID_AUTO_CONNECT_WIFI.IsChecked = RegistryUtil.IsAutoConnectionWifi();
            ID_AUTO_CONNECT_USB.IsChecked = RegistryUtil.IsAutoConnectionUsb();
            ID_AUTO_CONNECT_WIFI_MIRROR.IsChecked = RegistryUtil.IsLaunchMirrorFirstWifi();
            ID_AUTO_CONNECT_USB_MIRROR.IsChecked = RegistryUtil.IsLaunchMirrorFirstUsb();
        }

        private void SaveSettings()
        {
            // IsChecked.Value requires each checkbox to hold true or false; an indeterminate
            // (null) state would throw before anything after it is written.
            RegistryUtil.EnableAutoConnectionWifi(ID_AUTO_CONNECT_WIFI.IsChecked.Value);
            RegistryUtil.EnableAutoConnectionUsb(ID_AUTO_CONNECT_USB.IsChecked.Value);
            RegistryUtil.EnableLaunchMirrorFirstWifi(ID_AUTO_CONNECT_WIFI_MIRROR.IsChecked.Value);
            RegistryUtil.EnableLaunchMirrorFirstUsb(ID_AUTO_CONNECT_USB_MIRROR.IsChecked.Value);
        }

        private void onAutoUsbCheckBoxChecked(object sender, RoutedEventArgs e)
        {
            USBHandle(sender as CheckBox);
        }
        private void onAutoUsbCheckBoxUnChecked(object sender, RoutedEventArgs e)
        {
            USBHandle(sender as CheckBox);
        }

        private void onAutoWifiCheckBoxChecked(object sender, RoutedEventArgs e)
        {
            WIFIHandle(sender as CheckBox);
        }
        private void onAutoWifiCheckBoxUnChecked(object sender, RoutedEventArgs e)
        {
            WIFIHandle(sender as CheckBox);
        }

        /// <summary>
        /// The mirror box is usable only while its auto-connect box is checked, e.g. unchecking
        /// Wi-Fi auto-connect greys out the Wi-Fi mirror option but keeps its checked value, which
        /// SaveSettings still stores.
        /// </summary>
        private void WIFIHandle(CheckBox checkBox)
        {
            bool bChecked = checkBox.IsChecked.Value;
            ID_AUTO_CONNECT_WIFI_MIRROR.IsEnabled = (bChecked == true) ? true : false;
        }

        private void USBHandle(CheckBox checkBox)
        {
            bool bChecked = checkBox.IsChecked.Value;
            ID_AUTO_CONNECT_USB_MIRROR.IsEnabled = (bChecked == true) ? true : false;
        }
    }
}
