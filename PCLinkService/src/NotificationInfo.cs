/*
 * Carries one notification's identity and its ready-to-bind display values; NotificationWindow
 * sets it as DataContext, matches entries by PackageName plus Id, and fills the icon and action
 * fields.
 */
using System.Windows;
using System.Windows.Media.Imaging;

namespace PCLinkService
{
    public class NotificationInfo
    {
        public string AppName;
        public string PackageName;
        public int Id;

        /// <summary>
        /// When true, reminder text starts with AppName and a dash; otherwise only the title and
        /// text are used.
        /// </summary>
        public bool HasAppName;

        public BitmapImage NotifyIcon { get; set; }

        public string NotifyTitle { get; set; }
        public string NotifyText { get; set; }

        public TextWrapping ShouldWrap { get; set; }
        public string NotifiyTime { get; set; }

        public Visibility IsActionViewShow { get; set; }

        public BitmapImage Action0Icon { get; set; }
        public string Action0Title { get; set; }
        public Visibility IsAction0IconShow { get; set; }

        /// <summary>
        /// Set to one pixel when the slot is empty and one star when it is filled, so filled action
        /// columns share the width equally.
        /// </summary>
        public GridLength Action1ViewWidth { get; set; }
        public BitmapImage Action1Icon { get; set; }
        public string Action1Title { get; set; }
        public Visibility IsAction1IconShow { get; set; }

        public GridLength Action2ViewWidth { get; set; }
        public BitmapImage Action2Icon { get; set; }
        public string Action2Title { get; set; }
        public Visibility IsAction2IconShow { get; set; }

        public Visibility IsDisableViewShow { get; set; }
        public string DisableAppNotifyText { get; set; }
    }
}
