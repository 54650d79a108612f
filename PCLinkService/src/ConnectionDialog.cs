/*
 * Shows the device picker: searches report USB and Wi-Fi devices through onDeviceAdd and
 * onDeviceRemove, which marshal onto the list's dispatcher and keep one DeviceLV row per device,
 * and a click on a row hands the chosen device to the TargetDeviceInfoUpdated subscriber and
 * closes the window. Two system-wide named mutexes keep things single: one, taken in the
 * constructor and held until onWindowClosing, stops a second dialog from opening; the other, taken
 * on click, lets only one click go through. UpdateProgressBar and UpdateStatusMessage can be
 * called from any thread, because both run their work through the application dispatcher.
 */
using System;
using System.Net.NetworkInformation;
using System.Threading;
using System.Timers;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media.Effects;
using PCLinkService.Popup;
using PCLinkService.Utility;
using PCLinkService.GoogleAnalytics;
using System.ComponentModel;
using System.Resources;
using System.Net;
using System.Net.Sockets;

namespace PCLinkService
{
    public partial class ConnectionDialog : Window
    {


        /// <summary>
        /// Writes every address the local host name resolves to into the log, then writes IPv4
        /// addresses a second time with a marker, so they can be picked out of the log.
        /// </summary>
        void logIP()
        {
            System.Net.IPHostEntry host = System.Net.Dns.GetHostEntry(System.Net.Dns.GetHostName());
            foreach (System.Net.IPAddress ip in host.AddressList)
            {
                BRIVERIADebug.WriteLine(LogType.Info, "logIP(). IP: " +ip.ToString());
                if (ip.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork)
                {
                    BRIVERIADebug.WriteLine(LogType.Info, "logIP(). IP: "+ip.ToString()+"  << [AddressFamily.InterNetwork] ");
                }
            }
        }

        /// <summary>
        /// Held while onDeviceAdd checks for a duplicate and adds a row, so the check and the add
        /// happen together.
        /// </summary>
        private readonly object syncLock = new object();
        /// <summary>
        /// Pack URIs for the row icon; onDeviceAdd stores one of them in DeviceInfo.TYPEICON
        /// according to the bUSB flag.
        /// </summary>
        private string USB_ICON = "pack://application:,,,/Resources/type_usb_icon.png";
        private string WIFI_ICON = "pack://application:,,,/Resources/type_wifi_icon.png";
        /// <summary>
        /// Raised once per accepted click; the key argument carries the row's Key, which the
        /// delegate calls snOrip.
        /// </summary>
        public delegate void UpdateTargetDeviceInfo(SearchEngine.SearchType type, bool bUSB, string model, string snOrip, string uuid);
        public event UpdateTargetDeviceInfo TargetDeviceInfoUpdated;
        public delegate void LaunchSetttings();
        public event LaunchSetttings onLaunchSetttings;

        /// <summary>
        /// One row of DeviceLV. A USB row stays listed while at least one of GoogleAdb and
        /// BRIVERIAAdb is true; Wi-Fi rows keep both false.
        /// </summary>
        public class DeviceInfo
        {
            /// <summary>
            /// Set while a Google adb search reports this USB device.
            /// </summary>
            public bool GoogleAdb { get; set; }
            /// <summary>
            /// Set while a BRIVERIA adb search reports this USB device; a click prefers this route
            /// when both flags are set.
            /// </summary>
            public bool BRIVERIAAdb { get; set; }

            public string TYPEICON { get; set; }
            public bool USB { get; set; }
            /// <summary>
            /// Together with USB and NAME, identifies the row when adds and removes are matched;
            /// UUID is not compared.
            /// </summary>
            public string Key { get; set; }
            public string NAME { get; set; }

            public string UUID { get; set; }
        }

        /// <summary>
        /// Owned by this window from the constructor until onWindowClosing; it stays null when
        /// another dialog already holds the name.
        /// </summary>
        private Mutex m_Mutex = null;
        private Mutex m_ClickMutex = null;
        public ConnectionDialog()
        {
            // If another dialog already holds the name, the window closes before
            // InitializeComponent, so no controls are created or wired.
            if (!makeSureSingleInstance(ConstData.CONNECTION_DIALOG_MUTEX))
            {
                Close();
                return;
            }

            InitializeComponent();

            // The scan button stays disabled until UpdateProgressBar reports zero seconds.
            ID_ScanBTN.IsEnabled = false;
            ID_StatusInfo.Text = "";

            logIP();
        }

        private void onWindowLoaded(object sender, EventArgs e)
        {
            Title = Application.Current.FindResource("AppTitle") as string
                    + " " + Application.Current.FindResource("IDS_CONNECTION_TITLE") as string;
            
            this.WindowState = WindowState.Normal;
            this.Activate();
        }

        private void onWindowActivated(object sender, EventArgs e)
        {
           
        }

        private void onWindowDeactivated(object sender, EventArgs e)
        {
          
        }

        /// <summary>
        /// Runs on every close after InitializeComponent has wired it; the early Close from the
        /// constructor does not reach it. The lock was taken with initial ownership, so it is
        /// released here on the thread that created it before the handle is closed.
        /// </summary>
        private void onWindowClosing(object sender, CancelEventArgs e)
        {
            if (null != m_Mutex)
            {
                m_Mutex.ReleaseMutex();
                m_Mutex.Close();
                m_Mutex = null;
            }
            System.GC.Collect();
            BRIVERIADebug.WriteLine(LogType.Info, "ConnectionDialog: WindowClosing");
        }

        /// <summary>
        /// A value of 0 enables the scan button, and any other value disables it; for example, 5
        /// disables it and puts the IDS_SCAN_DEVICE_NOW text formatted with "5" into the status
        /// line.
        /// </summary>
        public void UpdateProgressBar(int progress_sec)
        {
            // Invoke blocks the caller until the UI thread has run the update, so the controls are
            // only touched on their own thread.
            Application.Current.Dispatcher.Invoke((Action)(() =>
            {
                if(progress_sec == 0)
                {
                    ID_ScanBTN.IsEnabled = true;
                }
                else
                {
                    ID_ScanBTN.IsEnabled = false;
                }
                ID_StatusInfo.Text = string.Format(Application.Current.FindResource("IDS_SCAN_DEVICE_NOW") as string, progress_sec.ToString());
            }));
        }


        public void UpdateStatusMessage(string msg)
        {
            Application.Current.Dispatcher.Invoke((Action)(() =>
            {
                ID_StatusInfo.Text = msg;
            }));
        }


        private void onLVItemClick(object sender, RoutedEventArgs e)
        {
            ListView LVDevice = sender as ListView;

            int idx = LVDevice.SelectedIndex;
            if (idx < 0)
            {
                return;
            }

            // Only the first click that gets the named one-click lock goes on; a click made while
            // it is held returns with nothing done.
            if (!makeSureOneClickOnly(ConstData.CONNECTION_DIALOG_ONECLICK_MUTEX))
            {
                return;
            }

            DeviceInfo device = DeviceLV.Items[idx] as DeviceInfo;
            string key = device.Key;
            string name = device.NAME;
            bool usb = device.USB;
            string uuid = device.UUID;

            // USB rows are sent by the adb route they were found on, and BRIVERIA adb wins when
            // both flags are set; all other rows go as Wi-Fi.
            if (usb == true)
            {
                if (device.BRIVERIAAdb)
                {
                    BRIVERIADebug.WriteLine(LogType.Info, "click on model: " + name + "(" + key + ") via [BRIVERIA adb]");
                    TargetDeviceInfoUpdated((SearchEngine.SearchType.SearchType_BRIVERIA_Adb), usb, name, key, uuid);

                }
                else
                {
                    BRIVERIADebug.WriteLine(LogType.Info, "click on model: " + name + "(" + key + ") via [Google adb]");
                    TargetDeviceInfoUpdated((SearchEngine.SearchType.SearchType_Google_Adb), usb, name, key, uuid);
                }
            }
            else
            {
                // -----------------------------------------------------------------
                if (RegistryUtil.ShowWiFiConfirmHint() == true)
                {
                    WiFiHintDialog dlg = new WiFiHintDialog();
                    if (dlg.IsInitialized)
                    {
                        dlg.Show();
                    }
                }
                // -----------------------------------------------------------------

                BRIVERIADebug.WriteLine(LogType.Info, "click on model: " + name + "(" + key + ") via [Wi-Fi]");
                TargetDeviceInfoUpdated((SearchEngine.SearchType.SearchType_WiFi), usb, name, key, uuid);


            }

            // Mutex ownership belongs to a thread, so the release happens here on the UI thread
            // that took the lock in makeSureOneClickOnly, before the window closes.
            if (null != m_ClickMutex)
            {
                m_ClickMutex.ReleaseMutex();
                m_ClickMutex.Close();
                m_ClickMutex = null;
            }
            Close();
        }

        /// <summary>
        /// Rows match when USB, NAME and Key are equal. A match only sets the adb flag for the
        /// reporting search; for example, a phone found by Google adb and then by BRIVERIA adb ends
        /// up as one row with both flags true. With no match, a USB report adds a row only for the
        /// two adb search types, and a Wi-Fi report always adds one.
        /// </summary>
        public void onDeviceAdd(SearchEngine.SearchType type, bool bUSB, string name, string key, string uuid)
        {
            BRIVERIADebug.WriteLine(LogType.Info, "Usb Device found:" + name);

            // Invoke runs synchronously on the list's dispatcher thread, and the searches can call
            // in from other threads.
            DeviceLV.Dispatcher.Invoke(() =>
            {
                lock (syncLock)
                {                
                    // ---   check if have exist the same device in the list ------------
                    bool same = false;
                    for (int i = 0; i < DeviceLV.Items.Count; i++) 
                    {
                        DeviceInfo device = DeviceLV.Items[i] as DeviceInfo;
                        if (bUSB == device.USB)
                        {
                            if (name == device.NAME)
                            {
                                if (key == device.Key)
                                {
                                    // ---    the same device ! ---------------
                                    same = true;
                                    if (SearchEngine.SearchType.SearchType_Google_Adb == type)
                                    {
                                        device.GoogleAdb = true;
                                    }
                                    else if (SearchEngine.SearchType.SearchType_BRIVERIA_Adb == type)
                                    {
                                        device.BRIVERIAAdb = true;
                                    }
                                    // The search stops at the first match, so a device already
                                    // listed never gets a second row.
                                    break;
                                }
                            }
                        }
                    }
                    // ---    there is no the same device in the list, so it is added. ---------------
                    if (!same)
                    {
                        if (bUSB)
                        {

                            if (SearchEngine.SearchType.SearchType_Google_Adb == type)
                            {
                                DeviceLV.Items.Add(new DeviceInfo { GoogleAdb = true, BRIVERIAAdb = false, TYPEICON = USB_ICON, USB = bUSB, NAME = name, Key = key, UUID = uuid });
                            }
                            else if (SearchEngine.SearchType.SearchType_BRIVERIA_Adb == type)
                            {
                                DeviceLV.Items.Add(new DeviceInfo { GoogleAdb = false, BRIVERIAAdb = true, TYPEICON = USB_ICON, USB = bUSB, NAME = name, Key = key, UUID = uuid });
                            }

                        }
                        else
                        {
                            DeviceLV.Items.Add(new DeviceInfo { GoogleAdb = false, BRIVERIAAdb = false, TYPEICON = WIFI_ICON, USB = bUSB, NAME = name, Key = key, UUID = uuid });
                        }
                    }                   
                    
                    BRIVERIADebug.WriteLine(LogType.Info, "ConnectDioalog. [Add] (SearchType: " + type + ", bUSB:" + bUSB + "/" + name + "/" + key + "/" + uuid + ")" );
                }


            });
        }

        /// <summary>
        /// Removal matches on the same three fields as onDeviceAdd. A USB row is only removed when
        /// its last adb flag is cleared: a row with both flags loses only GoogleAdb on a Google adb
        /// removal and stays listed, then goes when the BRIVERIA adb removal clears the other flag.
        /// </summary>
        public void onDeviceRemove(SearchEngine.SearchType type, bool bUSB, string name, string key)
        {
            BRIVERIADebug.WriteLine(LogType.Info, "Usb Device Lost:" + name);

            DeviceLV.Dispatcher.Invoke(() =>
            {
                for (int i = 0; i < DeviceLV.Items.Count; i++)
                {
                    DeviceInfo device = DeviceLV.Items[i] as DeviceInfo;
                    // if same type(USB/wifi) , same name, same model(key)
                    if (bUSB == device.USB)
                    {
                        if (name == device.NAME)
                        {
                            if (key == device.Key)
                            {             
                                if (bUSB)
                                {
                                    //--------------------------------------------------
                                    if (SearchEngine.SearchType.SearchType_Google_Adb == type)
                                    {
                                        device.GoogleAdb = false;
                                    }
                                    else if (SearchEngine.SearchType.SearchType_BRIVERIA_Adb == type)
                                    {
                                        device.BRIVERIAAdb = false;
                                    }
                                    if ((device.GoogleAdb == true) || (device.BRIVERIAAdb == true))
                                    {
                                        // do nothing
                                    }
                                    else
                                    {
                                        // Removing the row at index i is safe because the loop
                                        // breaks straight after, so the indexes that shifted are
                                        // never read.
                                        DeviceLV.Items.RemoveAt(i);
                                    }
                                }
                                else
                                {
                                    // Wi-Fi rows carry no adb flags, so a matching removal drops
                                    // them at once.
                                    DeviceLV.Items.RemoveAt(i);
                                }

                                break;
                            }
                        }
                    }
                }
            });
        }

        private void onDownloadAPKBTNClick(object sender, RoutedEventArgs e)
        {
            InstallAndroidAPK dlg = new InstallAndroidAPK();
            if (dlg.IsInitialized)
            {
                dlg.Show();
            }
        }

        private void onRefreshBTNClick(object sender, RoutedEventArgs e)
        {
            // Disabled until the next UpdateProgressBar(0) turns it back on.
            ID_ScanBTN.IsEnabled = false;
            SearchEngine.onTriggerUSBDeviceSearch();
        }

        private void onDiagnosticBTNClick(object sender, RoutedEventArgs e)
        {
            ConnectionManager.DoShowDiagnosticTool((int)DiagnosticToolStartFrom.ConnectionDialog);
        }

        private void onSettingsBTNClick(object sender, RoutedEventArgs e)
        {
            onLaunchSetttings();            
        }
        /// <summary>
        /// Both helpers create the named lock with initial ownership. When it already exists, the
        /// new handle does not own the lock and is closed at once, so only the window that created
        /// it keeps a handle in the field and releases it.
        /// </summary>
        private bool makeSureOneClickOnly(string oneclick_mutex)
        {
            bool createdNew;

            // Passing true takes ownership at once when the name is new; createdNew reports
            // whether this call made the object.
            Mutex clickMutex = new Mutex(true, oneclick_mutex, out createdNew);

            if (!createdNew)
            {
                BRIVERIADebug.WriteLine(LogType.Warning, "makeSureOneClickOnly(). !!!!!!!!!!  Error! more than one click....  !!!!!!!!!!");
                clickMutex.Close();
            }
            else
            {
                m_ClickMutex = clickMutex;
            }

            return createdNew;
        }


        private bool makeSureSingleInstance(string connectdialog_mutex)
        {
            bool createdNew;

            // The handle is kept in the field only when it is new, so onWindowClosing can release
            // it; a handle to a lock held elsewhere is closed and cleared right away.
            m_Mutex = new Mutex(true, connectdialog_mutex, out createdNew);

            if (!createdNew)
            {
                BRIVERIADebug.WriteLine(LogType.Warning, "makeSureSingleInstance(). !!!!!!!!!!  Connect Dialog is already existing....  !!!!!!!!!!");
                m_Mutex.Close();
                m_Mutex = null;
            }

            return createdNew;
        }
    }
}
