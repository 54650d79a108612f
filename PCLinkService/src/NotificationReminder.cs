using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using PCLinkService.Utility;

namespace PCLinkService
{
    /// <summary>
    /// Keeps the notifications whose pop-up faded out unclicked and shows them in one small window
    /// at the bottom-right corner, until the user clicks it or the notifications go away. All calls
    /// come on the UI thread.
    /// </summary>
    static class NotificationReminder
    {
        public delegate void ReminderActivated(string packageName, int id);
        public static event ReminderActivated ReminderWindowActivated = delegate { };

        private class Reminder
        {
            public string PackageName;
            public int Id;
            public string Title;
        }

        private static List<Reminder> ReminderList = new List<Reminder>();

        /// <summary>
        /// Built on first use and only hidden afterwards, since a closed window cannot be shown
        /// again.
        /// </summary>
        private static Window mReminderWindow;
        private static TextBlock mCountText;
        private static TextBlock mTitleText;

        /// <summary>
        /// Several notification threads can report the same pop-up, so a key already listed is
        /// replaced rather than added twice.
        /// </summary>
        public static void Notify(string packageName, int id, string title)
        {
            BRIVERIADebug.WriteLine(LogType.Info, "NotificationReminder: notify " + packageName + ", " + id);
            ReminderList.RemoveAll(r => r.PackageName == packageName && r.Id == id);
            ReminderList.Add(new Reminder { PackageName = packageName, Id = id, Title = title });
            UpdateReminderWindow();
        }

        public static void Cancel(string packageName, int id)
        {
            if (ReminderList.RemoveAll(r => r.PackageName == packageName && r.Id == id) > 0)
                UpdateReminderWindow();
        }

        public static void CancelAll()
        {
            ReminderList.Clear();
            UpdateReminderWindow();
        }

        /// <summary>
        /// Shows the count and the latest title, or hides the window when nothing is left.
        /// </summary>
        private static void UpdateReminderWindow()
        {
            if (ReminderList.Count == 0)
            {
                if (mReminderWindow != null)
                    mReminderWindow.Hide();
                return;
            }

            if (mReminderWindow == null)
                CreateReminderWindow();

            mCountText.Text = string.Format(Application.Current.FindResource("IDS_MISSED_NOTIFICATIONS") as string, ReminderList.Count);
            mTitleText.Text = ReminderList[ReminderList.Count - 1].Title;
            mReminderWindow.Show();
        }

        private static void CreateReminderWindow()
        {
            mCountText = new TextBlock { FontWeight = FontWeights.Bold, Foreground = Brushes.White };
            mTitleText = new TextBlock { Foreground = new SolidColorBrush(Color.FromRgb(0xD0, 0xD0, 0xD0)), TextWrapping = TextWrapping.Wrap, MaxHeight = 80, Margin = new Thickness(0, 6, 0, 0) };
            StackPanel panel = new StackPanel { Margin = new Thickness(12) };
            panel.Children.Add(mCountText);
            panel.Children.Add(mTitleText);

            mReminderWindow = new Window
            {
                Width = 300,
                SizeToContent = SizeToContent.Height,
                WindowStyle = WindowStyle.None,
                ResizeMode = ResizeMode.NoResize,
                ShowInTaskbar = false,
                ShowActivated = false,
                Topmost = true,
                Background = new SolidColorBrush(Color.FromRgb(0x30, 0x30, 0x30)),
                Cursor = Cursors.Hand,
                Content = panel
            };
            mReminderWindow.MouseLeftButtonUp += onReminderWindowClick;
            // The height follows the text, so the window is moved back to the corner on each size.
            mReminderWindow.SizeChanged += (sender, e) =>
            {
                Rect workingArea = SystemParameters.WorkArea;
                mReminderWindow.Left = workingArea.Right - mReminderWindow.ActualWidth - 40d;
                mReminderWindow.Top = workingArea.Bottom - mReminderWindow.ActualHeight - 40d;
            };
        }

        /// <summary>
        /// Reports the latest reminder; the handler cancels them all and opens the history.
        /// </summary>
        private static void onReminderWindowClick(object sender, MouseButtonEventArgs e)
        {
            Reminder latest = ReminderList[ReminderList.Count - 1];
            ReminderWindowActivated(latest.PackageName, latest.Id);
        }
    }
}
