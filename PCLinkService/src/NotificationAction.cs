/*
 * Holds the title and optional icon for one notification action; the constructor sets only the
 * title.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using System.Windows.Forms;

namespace PCLinkService
{
    public class NotificationAction
    {
        public string title { get; set; }
        public BitmapImage icon { get; set; }

        public NotificationAction(string actionTitle)
        {
            title = actionTitle;
        }
    }
}
