/*
 * Holds one notification entry for display, using WPF types (BitmapImage, Visibility,
 * TextWrapping, GridLength) so a view can bind to its properties directly. It has slots for up to
 * three actions, each with an icon, a title and an icon visibility, and actions 1 and 2 also carry
 * a column width. All members are plain fields or auto-properties with no logic.
 */
using System.Windows;
using System.Windows.Media.Imaging;

namespace PCLinkService
{
    public class NotificationHistoryInfo
    {
        public string AppName;
        public string PackageName;
        public int Id;
        /// <summary>
        /// HasAppName is the only member given a default here; every other value keeps its type's
        /// default until a caller sets it.
        /// </summary>
        public bool HasAppName = false;
        public BitmapImage NotifyIcon {
            get;
            set;
        }
        public string NotifyTitle
        {
            get;
            set;
        }
        public string NotifyText
        {
            get;
            set;
        }
        public TextWrapping ShouldWrap
        {
            get;
            set;
        }
        public string NotifyTime
        {
            get;
            set;
        }
        public Visibility IsActionViewShow
        {
            get;
            set;
        }
        public BitmapImage Action0Icon
        {
            get;
            set;
        }
        public string Action0Title
        {
            get;
            set;
        }
        public Visibility IsAction0IconShow
        {
            get;
            set;
        }
        public GridLength Action1ViewWidth
        {
            get;
            set;
        }
        public BitmapImage Action1Icon
        {
            get;
            set;
        }
        public string Action1Title
        {
            get;
            set;
        }
        public Visibility IsAction1IconShow
        {
            get;
            set;
        }
        public GridLength Action2ViewWidth
        {
            get;
            set;
        }
        public BitmapImage Action2Icon
        {
            get;
            set;
        }
        public string Action2Title
        {
            get;
            set;
        }
        public Visibility IsAction2IconShow
        {
            get;
            set;
        }
        public Visibility IsDisableViewShow
        {
            get;
            set;
        }
        public string DisableAppNotifyText
        {
            get;
            set;
        }
    }
}
