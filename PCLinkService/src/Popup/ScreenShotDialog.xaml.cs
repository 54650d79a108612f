using System;
using System.Diagnostics;
using System.Threading;
using System.Windows;
using PCLinkService.Utility;

namespace PCLinkService.Popup
{
    /// <summary>
    /// Tells the user where a file from the phone was saved and opens it on request. The
    /// notification thread shows one for each screenshot.
    /// </summary>
    public partial class ScreenShotDialog : Window
    {
        private string mFilePath;

        public ScreenShotDialog(string fullPath) : this(fullPath, "IDS_SCREENSHOT_SAVED")
        {
        }

        /// <summary>
        /// descriptionKey names a string resource whose {0} is the saved file's path.
        /// </summary>
        protected ScreenShotDialog(string filePath, string descriptionKey)
        {
            InitializeComponent();
            mFilePath = filePath;
            description.Text = string.Format(Application.Current.FindResource(descriptionKey) as string, filePath);
        }

        /// <summary>
        /// Opens the file the way the file-receive Browse does, off the UI thread. The file is
        /// opened only on this click, not when the dialog is created, because the notification
        /// thread may still be writing it then.
        /// </summary>
        private void onOpenBtnClick(object sender, RoutedEventArgs e)
        {
            string file = mFilePath;
            new Thread(delegate()
            {
                try
                {
                    Process.Start(file);
                }
                catch (Exception ex)
                {
                    BRIVERIADebug.WriteLine(LogType.Info, "ScreenShotDialog, onOpenBtnClick exception: " + ex.ToString());
                }
            }).Start();
            Close();
        }

        private void onOKBtnClick(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
