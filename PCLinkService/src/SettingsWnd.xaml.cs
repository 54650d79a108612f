using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Threading;
using System.Windows;
using System.Windows.Media.Imaging;
using PCLinkService.Popup;
using PCLinkService.Utility;

namespace PCLinkService
{
    /// <summary>
    /// The settings nothing else lets the user change: which phone notifications are shown, the
    /// block list, the save folder, keeping notifications after the mirror closes, and automatic
    /// connection. Each change is saved at once.
    /// </summary>
    public partial class SettingsWnd : Window
    {
        public delegate void UpdateAutoConnection(bool bAuto);
        public delegate void ClosedEvent();

        /// <summary>
        /// Raised after an auto-connect box changes; true while USB or Wi-Fi auto-connect is on.
        /// </summary>
        public event UpdateAutoConnection m_UpdateAutoConnection = delegate { };

        /// <summary>
        /// The owner keeps one window until this is raised, so every close must raise it.
        /// </summary>
        public event ClosedEvent m_ClosedEvent = delegate { };

        private Mutex m_Mutex = null;

        private class BlockedApp
        {
            public string AppName { get; set; }
            public BitmapImage Icon { get; set; }
        }

        /// <summary>
        /// The named lock is taken before InitializeComponent, as the connection dialog does. If
        /// another settings window holds it, this one closes without its controls.
        /// </summary>
        public SettingsWnd()
        {
            m_Mutex = PopupMutex.Take(ConstData.SETTING_DIALOG_MUTEX);
            if (null == m_Mutex)
            {
                Close();
                // The owner subscribes after this constructor returns, so it hears of the close
                // later and drops this window.
                Dispatcher.BeginInvoke(new Action(() => m_ClosedEvent()));
                return;
            }

            InitializeComponent();
            BlockList.BlockListChanged += ShowBlockList;
            UpdateContent();
        }

        /// <summary>
        /// Reads every shown value again; the mirror program asks for this after it changes them.
        /// </summary>
        public void UpdateContent()
        {
            int setting = RegistryUtil.GetAndroidNotificationSettings();
            ID_RECEIVE_ALL.IsChecked = (setting == (int)NotificationSetting.RECEIVE_ALL);
            ID_BLOCK_ALL.IsChecked = (setting == (int)NotificationSetting.BLOCK_ALL);
            ID_CUSTOMIZED.IsChecked = (setting == (int)NotificationSetting.CUSTOMIZED);
            ShowBlockList();

            ID_SAVE_PATH.Text = RegistryUtil.GetSaveFilePath();
            ID_KEEP_RECEIVING.IsChecked = (RegistryUtil.IsKeepReceivingNotification() != 0);

            ID_AUTO_CONNECT_USB.IsChecked = RegistryUtil.IsAutoConnectionUsb();
            ID_AUTO_CONNECT_WIFI.IsChecked = RegistryUtil.IsAutoConnectionWifi();
            ID_AUTO_CONNECT_USB_MIRROR.IsChecked = RegistryUtil.IsLaunchMirrorFirstUsb();
            ID_AUTO_CONNECT_WIFI_MIRROR.IsChecked = RegistryUtil.IsLaunchMirrorFirstWifi();
            ID_AUTO_CONNECT_USB_MIRROR.IsEnabled = ID_AUTO_CONNECT_USB.IsChecked.Value;
            ID_AUTO_CONNECT_WIFI_MIRROR.IsEnabled = ID_AUTO_CONNECT_WIFI.IsChecked.Value;
        }

        /// <summary>
        /// Shows a copy, since GetAppList hands out the live list. An app's icon is the file the
        /// notification thread saved under its package name, or the default image.
        /// </summary>
        private void ShowBlockList()
        {
            List<BlockedApp> rows = new List<BlockedApp>();
            foreach (BlockList.BlockAppInfo app in BlockList.GetAppList())
            {
                string iconPath = BlockList.GetIconPath() + app.PackageName;
                rows.Add(new BlockedApp
                {
                    AppName = app.AppName,
                    Icon = NotificationWindow.LoadImage(File.Exists(iconPath) ? iconPath : NotificationWindow.DEFAULT_IMAGE_PATH)
                });
            }
            ID_BLOCK_LIST.ItemsSource = rows;
        }

        private void onNotificationSettingClick(object sender, RoutedEventArgs e)
        {
            NotificationSetting setting = NotificationSetting.RECEIVE_ALL;
            if (sender == ID_BLOCK_ALL)
                setting = NotificationSetting.BLOCK_ALL;
            else if (sender == ID_CUSTOMIZED)
                setting = NotificationSetting.CUSTOMIZED;
            RegistryUtil.SetAndroidNotificationSettings((int)setting);
        }

        /// <summary>
        /// The rows are in block list order. RemoveFromBlockList removes one index at a time, so
        /// the indices go highest first; it raises no BlockListChanged, so the list is shown again
        /// here.
        /// </summary>
        private void onRemoveBTNClick(object sender, RoutedEventArgs e)
        {
            List<int> indices = new List<int>();
            foreach (object row in ID_BLOCK_LIST.SelectedItems)
            {
                indices.Add(ID_BLOCK_LIST.Items.IndexOf(row));
            }
            indices.Sort();
            indices.Reverse();
            BlockList.RemoveFromBlockList(indices);
            ShowBlockList();
        }

        private void onClearBTNClick(object sender, RoutedEventArgs e)
        {
            BlockList.ClearBlockList();
            ShowBlockList();
        }

        private void onKeepReceivingClick(object sender, RoutedEventArgs e)
        {
            RegistryUtil.SetKeepReceivingNotification(ID_KEEP_RECEIVING.IsChecked.Value ? 1 : 0);
        }

        private void onChangeFolderBTNClick(object sender, RoutedEventArgs e)
        {
            using (System.Windows.Forms.FolderBrowserDialog dialog = new System.Windows.Forms.FolderBrowserDialog())
            {
                dialog.SelectedPath = RegistryUtil.GetSaveFilePath();
                if (dialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                {
                    RegistryUtil.SetSaveFilePath(dialog.SelectedPath);
                    ID_SAVE_PATH.Text = dialog.SelectedPath;
                }
            }
        }

        /// <summary>
        /// A mirror-first box can be changed only while its auto-connect box is checked; its value
        /// is kept either way, as in the setup wizard.
        /// </summary>
        private void onAutoConnectClick(object sender, RoutedEventArgs e)
        {
            ID_AUTO_CONNECT_USB_MIRROR.IsEnabled = ID_AUTO_CONNECT_USB.IsChecked.Value;
            ID_AUTO_CONNECT_WIFI_MIRROR.IsEnabled = ID_AUTO_CONNECT_WIFI.IsChecked.Value;
            SaveAutoConnection();
            m_UpdateAutoConnection(ID_AUTO_CONNECT_USB.IsChecked.Value || ID_AUTO_CONNECT_WIFI.IsChecked.Value);
        }

        private void onMirrorFirstClick(object sender, RoutedEventArgs e)
        {
            SaveAutoConnection();
        }

        private void SaveAutoConnection()
        {
            RegistryUtil.EnableAutoConnectionUsb(ID_AUTO_CONNECT_USB.IsChecked.Value);
            RegistryUtil.EnableAutoConnectionWifi(ID_AUTO_CONNECT_WIFI.IsChecked.Value);
            RegistryUtil.EnableLaunchMirrorFirstUsb(ID_AUTO_CONNECT_USB_MIRROR.IsChecked.Value);
            RegistryUtil.EnableLaunchMirrorFirstWifi(ID_AUTO_CONNECT_WIFI_MIRROR.IsChecked.Value);
        }

        /// <summary>
        /// The lock was taken with initial ownership, so it is released on the thread that took it.
        /// </summary>
        private void onWindowClosing(object sender, CancelEventArgs e)
        {
            PopupMutex.Release(m_Mutex);
            m_Mutex = null;
        }

        private void onWindowClosed(object sender, EventArgs e)
        {
            BlockList.BlockListChanged -= ShowBlockList;
            m_ClosedEvent();
        }
    }
}
