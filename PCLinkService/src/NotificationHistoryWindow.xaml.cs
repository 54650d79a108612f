using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Windows;
using System.Windows.Media.Imaging;
using PCLinkService.Utility;

namespace PCLinkService
{
    /// <summary>
    /// Lists the notifications of the connection, newest first, with the pop-up's row layout and
    /// click codes. One window serves every notification thread, so closing it only hides it.
    /// </summary>
    public partial class NotificationHistoryWindow : Window
    {
        public delegate void NotificationHistoryEmpty();

        public event NotificationWindow.NotifyNotificationClick NotificationHistoryClick = delegate { };

        /// <summary>
        /// Raised on the UI thread when the last row goes, so the tray can hide its History item.
        /// </summary>
        public event NotificationHistoryEmpty onNotificationHistoryEmpty = delegate { };

        private ObservableCollection<NotificationHistoryInfo> HistoryList = new ObservableCollection<NotificationHistoryInfo>();

        public NotificationHistoryWindow()
        {
            InitializeComponent();
            HistoryView.ItemsSource = HistoryList;
        }

        /// <summary>
        /// A new notification thread calls this from whichever thread builds it, so the rows are
        /// dropped on the window's own thread.
        /// </summary>
        public void Reset()
        {
            Dispatcher.Invoke(new Action(() => HistoryList.Clear()));
        }

        /// <summary>
        /// Puts the row on top. The row data raises no change notifications, so a row with the
        /// same package and id is replaced, never edited.
        /// </summary>
        public void UpdateNotificationHistory(NotificationHistoryInfo info, BitmapImage icon, NotificationAction[] actions)
        {
            info.NotifyIcon = (icon != null) ? icon : NotificationWindow.LoadImage(NotificationWindow.DEFAULT_IMAGE_PATH);
            UpdateActions(info, actions);

            int index = FindRow(info.PackageName, info.Id);
            if (index != -1)
                HistoryList.RemoveAt(index);
            HistoryList.Insert(0, info);
        }

        public void RemoveNotification(string packageName, int id)
        {
            int index = FindRow(packageName, id);
            if (index == -1)
                return;

            HistoryList.RemoveAt(index);
            if (HistoryList.Count == 0)
                onNotificationHistoryEmpty();
        }

        public void ShowHistory()
        {
            Show();
            WindowState = WindowState.Normal;
            Activate();
        }

        private int FindRow(string packageName, int id)
        {
            for (int i = 0; i < HistoryList.Count; i++)
            {
                if (HistoryList[i].PackageName == packageName && HistoryList[i].Id == id)
                    return i;
            }
            return -1;
        }

        /// <summary>
        /// The pop-up's rules: without a first action the strip is hidden, and a missing second or
        /// third action shrinks its column to one pixel.
        /// </summary>
        private static void UpdateActions(NotificationHistoryInfo info, NotificationAction[] actions)
        {
            if (actions == null || actions[0] == null)
            {
                info.IsActionViewShow = Visibility.Collapsed;
                return;
            }

            info.IsActionViewShow = Visibility.Visible;
            info.Action0Title = actions[0].title;
            info.Action0Icon = actions[0].icon;
            info.IsAction0IconShow = (actions[0].icon == null) ? Visibility.Collapsed : Visibility.Visible;

            info.Action1ViewWidth = new GridLength(1, (actions[1] == null) ? GridUnitType.Pixel : GridUnitType.Star);
            if (actions[1] != null)
            {
                info.Action1Title = actions[1].title;
                info.Action1Icon = actions[1].icon;
                info.IsAction1IconShow = (actions[1].icon == null) ? Visibility.Collapsed : Visibility.Visible;
            }

            info.Action2ViewWidth = new GridLength(1, (actions[2] == null) ? GridUnitType.Pixel : GridUnitType.Star);
            if (actions[2] != null)
            {
                info.Action2Title = actions[2].title;
                info.Action2Icon = actions[2].icon;
                info.IsAction2IconShow = (actions[2].icon == null) ? Visibility.Collapsed : Visibility.Visible;
            }
        }

        /// <summary>
        /// Raises the click for the row the sender belongs to; a row without a package is ignored,
        /// as in the pop-up.
        /// </summary>
        private NotificationHistoryInfo RaiseRowClick(object sender, NotificationMessage action, int index)
        {
            NotificationHistoryInfo info = (sender as FrameworkElement).DataContext as NotificationHistoryInfo;
            if (info.PackageName != null)
            {
                NotificationHistoryClick(info.PackageName, info.Id, action, index);
            }
            return info;
        }

        private void onNotificationClick(object sender, RoutedEventArgs e)
        {
            // Index 3 marks a click on the body, distinct from action indexes 0 to 2.
            RaiseRowClick(sender, NotificationMessage.NOTI_APP_FEEDBACK, 3);
        }

        private void onAction0Click(object sender, RoutedEventArgs e)
        {
            RaiseRowClick(sender, NotificationMessage.NOTI_APP_FEEDBACK, 0);
        }

        private void onAction1Click(object sender, RoutedEventArgs e)
        {
            RaiseRowClick(sender, NotificationMessage.NOTI_APP_FEEDBACK, 1);
        }

        private void onAction2Click(object sender, RoutedEventArgs e)
        {
            RaiseRowClick(sender, NotificationMessage.NOTI_APP_FEEDBACK, 2);
        }

        /// <summary>
        /// The notification thread removes the row when it handles this click.
        /// </summary>
        private void onCloseButtonClick(object sender, RoutedEventArgs e)
        {
            RaiseRowClick(sender, NotificationMessage.NOTI_REMOVED, 0);
        }

        /// <summary>
        /// The notification thread only tells the phone, so the block is recorded here, as the
        /// pop-up does.
        /// </summary>
        private void onStopNotificationClick(object sender, RoutedEventArgs e)
        {
            BRIVERIADebug.WriteLine(LogType.Info, "NotificationHistoryWindow: onStopNotificationClick");
            NotificationHistoryInfo info = RaiseRowClick(sender, NotificationMessage.NOTI_STOP_APP_NOTI, 0);
            if (info.PackageName != null)
            {
                BlockList.AddBlockApp(info.PackageName, info.AppName);
            }
        }

        /// <summary>
        /// A closed window cannot be shown again, and the notification threads keep this one.
        /// </summary>
        private void onWindowClosing(object sender, CancelEventArgs e)
        {
            e.Cancel = true;
            Hide();
        }
    }
}
