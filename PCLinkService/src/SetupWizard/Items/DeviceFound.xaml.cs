/*
 * A wizard page that lists the devices found for the chosen transport and reports the one the user
 * picks. Each time it is selected, rows are built from SearchEngine.GetDeviceList(), keeping
 * devices whose USB flag matches m_ConnectionType. Leaving the tab clears the rows. onDeviceAdd
 * and onDeviceRemove can also update the list live. They run their work synchronously on
 * DeviceLV's dispatcher, so they can be called from other threads. On Next, the selected row goes
 * to the connection callback, and then the host is asked to jump to the AddTrustList page.
 */
using PCLinkService.Utility;
using System;
using System.Collections;
using System.Collections.Specialized;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace PCLinkService.SetupWizard.Items
{
    /// <summary>
    /// Interaction logic for DeviceFound.xaml
    /// </summary>
    public partial class DeviceFound : TabItem
    {
        /// <summary>
        /// Holds the enum's default until UpdateConnectionType is called. FillDeviceItem treats
        /// every value other than CONNECTION_TYPE_ANDROID_USB as Wi-Fi.
        /// </summary>
        private CONNECTION_TYPE m_ConnectionType;
        private UICALLBACKHandler OnUICallBack;
        /// <summary>
        /// onLVItemSelected calls this without a null check, so a non-null callback must be given
        /// whenever Next can be pressed with rows present.
        /// </summary>
        private ConnectionCALLBACK OnConnectionCallBack;

        /// <summary>
        /// Pack URIs for the row icons: USB rows get USB_ICON and Wi-Fi rows get WIFI_ICON.
        /// </summary>
        private string USB_ICON = "pack://application:,,,/Resources/type_usb_icon.png";
        private string WIFI_ICON = "pack://application:,,,/Resources/type_wifi_icon.png";

        public DeviceFound(UICALLBACKHandler uicallback, ConnectionCALLBACK connectioncallback)
        {
            InitializeComponent();
            OnUICallBack += uicallback;
            OnConnectionCallBack += connectioncallback;
        }

        /// <summary>
        /// Call this before the tab is selected, because the filter is applied only when
        /// FillDeviceItem runs in OnSelected.
        /// </summary>
        public void UpdateConnectionType(CONNECTION_TYPE type)
        {
            m_ConnectionType = type;
        }

        protected override void OnSelected(RoutedEventArgs e)
        {
            FillDeviceItem();
            base.OnSelected(e);
        }

        protected override void OnUnselected(RoutedEventArgs e)
        {
            // Clearing here means each visit rebuilds the list from a fresh SearchEngine snapshot
            // instead of keeping stale rows.
            RemoveAllDeviceItem();
            base.OnUnselected(e);
        }

        #region event function
        private void onPrevBTNClick(object sender, RoutedEventArgs e)
        {
            // Prev jumps straight to the ConnectMethod page rather than sending GOTO_PREV.
            if (OnUICallBack != null)
                OnUICallBack(MESSAGE_TYPE.MSGTYPE_GOTO_SPECIFIC_PAGE, (int)WindowViewIndex.ConnectMethod);
        }

        private void onNextBTNClick(object sender, RoutedEventArgs e)
        {
            // With no rows, Next does nothing: no device is reported and the page does not change.
            if(DeviceLV.Items.Count == 0)
            {
                return;
            }

            // The chosen device is reported through the connection callback before the navigation
            // message is sent.
            onLVItemSelected();

            if (OnUICallBack != null)
                OnUICallBack(MESSAGE_TYPE.MSGTYPE_GOTO_SPECIFIC_PAGE, (int)WindowViewIndex.AddTrustList);
        }
        #endregion

        #region private API
        private void FillDeviceItem()
        {
            // For example, CONNECTION_TYPE_ANDROID_WIFI sets bUSB to false, so only entries with
            // ViaUSB false are listed.
            bool bUSB = true;
            switch (m_ConnectionType)
            {
                case CONNECTION_TYPE.CONNECTION_TYPE_ANDROID_USB:
                    bUSB = true;
                    break;
                default:
                    bUSB = false;
                    break;
            }

            ListDictionary dict_list = SearchEngine.GetDeviceList();
            foreach (DictionaryEntry DE in dict_list)
            {

                bool ViaUSB = ((SearchEngine.DeviceInfo)DE.Value).ViaUSB;
                string model = ((SearchEngine.DeviceInfo)DE.Value).Model;
                string key = ((SearchEngine.DeviceInfo)DE.Value).SNorIP;
                string uuid = ((SearchEngine.DeviceInfo)DE.Value).UUID;
                SearchEngine.SearchType type = ((SearchEngine.DeviceInfo)DE.Value).Type;

                // Matching entries go through onDeviceAdd, so repeated sightings of one device
                // merge into a single row. onDeviceAdd itself applies no transport filter; live
                // additions arrive unfiltered.
                if (bUSB == ViaUSB)
                {
                    BRIVERIADebug.WriteLine(LogType.Info, "FillDeviceItem(). adb device: " + model + "(" + key + ")");
                    onDeviceAdd(type, ViaUSB, model, key, uuid);
                }
            }
        }

        private void RemoveAllDeviceItem()
        {
            DeviceLV.Items.Clear();
        }

        private void onLVItemSelected()
        {
            // With nothing selected, the first row is used. onNextBTNClick has already ensured
            // that at least one row exists.
            int selectedIdx = DeviceLV.SelectedIndex;
            if (selectedIdx < 0)
                selectedIdx = 0;
            // Rows are ConnectionDialog.DeviceInfo objects, not the SearchEngine.DeviceInfo
            // entries read in FillDeviceItem.
            var item = (ConnectionDialog.DeviceInfo)(DeviceLV.Items[selectedIdx]);
            string key = item.Key;
            string model = item.NAME;
            bool bUSB = item.USB;
            string UUID = item.UUID;

            // Non-USB rows are always reported as SearchType_WiFi. A USB row with only GoogleAdb
            // set is reported as Google adb.
            if (bUSB)
            {
                // When both adb flags are set, the BRIVERIA adb path is preferred over Google adb.
                if(item.BRIVERIAAdb == true)
                {
                    BRIVERIADebug.WriteLine(LogType.Info, "[SetupWizard] select on model: " + model + "(" + key + ") via [BRIVERIA adb]");
                    OnConnectionCallBack(SearchEngine.SearchType.SearchType_BRIVERIA_Adb, bUSB, model, key, UUID);
                }
                else
                {
                    BRIVERIADebug.WriteLine(LogType.Info, "[SetupWizard] select on model: " + model + "(" + key + ") via [Google adb]");
                    OnConnectionCallBack(SearchEngine.SearchType.SearchType_Google_Adb, bUSB, model, key, UUID);
                }
            }
            else
            {
                BRIVERIADebug.WriteLine(LogType.Info, "[SetupWizard] select on model: " + model + "(" + key + ") via [Wi-Fi]"
                );
                OnConnectionCallBack(SearchEngine.SearchType.SearchType_WiFi, bUSB, model, key, UUID);
            }
        }
        #endregion
        /// <summary>
        /// Rows are matched on USB flag, name and key; type and uuid are not part of the match. A
        /// match only sets the adb flag for the given type. For example, a Google adb sighting
        /// followed by a BRIVERIA adb sighting of (USB, "X", "S1") gives one row with both flags
        /// set, while a repeated Wi-Fi sighting changes nothing.
        /// </summary>
        public void onDeviceAdd(SearchEngine.SearchType type, bool bUSB, string name, string key, string uuid)
        {
            DeviceLV.Dispatcher.Invoke(() =>
            {
                bool bFound = false;
                for (int i = 0; i < DeviceLV.Items.Count; i++)
                {
                    var item = (ConnectionDialog.DeviceInfo)(this.DeviceLV.Items[i]);
                    if ((bUSB == item.USB)&&(name == item.NAME)&&(key == item.Key))
                    {
                        bFound = true;
                        if (type == SearchEngine.SearchType.SearchType_Google_Adb)
                            item.GoogleAdb = true;
                        else if (type == SearchEngine.SearchType.SearchType_BRIVERIA_Adb)
                            item.BRIVERIAAdb = true;
                        break;
                    }
                }

                if (!bFound)
                {
                    // A new USB sighting whose type is neither adb search type adds no row.
                    if (bUSB)
                    {
                        if (type == SearchEngine.SearchType.SearchType_Google_Adb)
                        {
                            this.DeviceLV.Items.Add(
                               new ConnectionDialog.DeviceInfo()
                               {
                                   GoogleAdb = true,
                                   BRIVERIAAdb = false,
                                   TYPEICON = USB_ICON,
                                   USB = bUSB,
                                   NAME = name,
                                   Key = key,
                                   UUID = uuid
                               }
                            );
                        }
                        else if (type == SearchEngine.SearchType.SearchType_BRIVERIA_Adb)
                        {
                            this.DeviceLV.Items.Add(
                               new ConnectionDialog.DeviceInfo()
                               {
                                   GoogleAdb = false,
                                   BRIVERIAAdb = true,
                                   TYPEICON = USB_ICON,
                                   USB = bUSB,
                                   NAME = name,
                                   Key = key,
                                   UUID = uuid
                               }
                            );
                        }
                    } else
                    {
                        this.DeviceLV.Items.Add(
                           new ConnectionDialog.DeviceInfo()
                           {
                               GoogleAdb = false,
                               BRIVERIAAdb = false,
                               TYPEICON = WIFI_ICON,
                               USB = bUSB,
                               NAME = name,
                               Key = key,
                               UUID = uuid
                           }
                        );
                    }
                }

                // This is logged on every call, whether the row was added, merged or ignored.
                BRIVERIADebug.WriteLine(LogType.Info, "DeviceFound. [Add] (SearchType: " + type + ", bUSB:" + bUSB + "/" + name + "/" + key + "/" + uuid + ")");

            });
        }

        /// <summary>
        /// Uses the same match as onDeviceAdd. If no row matches, nothing changes.
        /// </summary>
        public void onDeviceRemove(SearchEngine.SearchType type, bool bUSB, string name, string key)
        {
            DeviceLV.Dispatcher.Invoke(() => {
                for (int i = 0; i < DeviceLV.Items.Count; i++)
                {
                    var item = (ConnectionDialog.DeviceInfo)(this.DeviceLV.Items[i]);
                    if ((bUSB == item.USB) && (name == item.NAME) && (key == item.Key))
                    {
                        // A USB row stays until both adb flags are cleared, e.g. losing Google adb
                        // while BRIVERIA adb is still set keeps the row; a Wi-Fi row is removed at
                        // once.
                        if (bUSB)
                        {
                            if (type == SearchEngine.SearchType.SearchType_Google_Adb)
                                item.GoogleAdb = false;
                            else if (type == SearchEngine.SearchType.SearchType_BRIVERIA_Adb)
                                item.BRIVERIAAdb = false;

                            if ((!item.GoogleAdb) && (!item.BRIVERIAAdb))
                                DeviceLV.Items.RemoveAt(i);
                        }
                        else
                            DeviceLV.Items.RemoveAt(i);
                        // The loop stops at the first match, so RemoveAt never shifts rows that
                        // are still waiting to be checked.
                        break;
                    }
                }
            });
        }
    }
}
