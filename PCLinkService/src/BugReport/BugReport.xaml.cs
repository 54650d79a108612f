using PCLinkService.Common;
using PCLinkService.GoogleAnalytics;
using PCLinkService.Utility;
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;

namespace PCLinkService.BugReport
{
    /// <summary>
    /// The bug report form. It posts a ticket through UserVoice, off the UI thread, and tells the
    /// user whether it went. from is a BugReportToolStartFrom value; text fills the message box.
    /// </summary>
    public partial class BugReport : Window
    {
        public BugReport(int from, string text)
        {
            InitializeComponent();
            message.Text = text;
            BriveriaAnalytics.GAEvent_BugReportTool_Launch(from);
        }

        private void onSendButtonClick(object sender, RoutedEventArgs e)
        {
            string strEmail = email.Text;
            string strSubject = subject.Text;
            string strMessage = message.Text;
            bool bAttachLog = attachLog.IsChecked == true;
            sendButton.IsEnabled = false;

            Task.Run(() => UserVoice.PostTicket(strEmail, strSubject, strMessage, bAttachLog ? CopyCurrentLog() : ""))
                .ContinueWith(t =>
                {
                    if (t.IsFaulted)
                    {
                        BRIVERIADebug.WriteLine(LogType.Error, "BugReport: " + t.Exception.InnerException.Message);
                    }
                    if (!t.IsFaulted && t.Result)
                    {
                        MessageBox.Show(this, "Your report was sent. Thank you.", Title, MessageBoxButton.OK, MessageBoxImage.Information);
                        Close();
                    }
                    else
                    {
                        MessageBox.Show(this, "Your report could not be sent. Please try again later.", Title, MessageBoxButton.OK, MessageBoxImage.Exclamation);
                        sendButton.IsEnabled = true;
                    }
                }, TaskScheduler.FromCurrentSynchronizationContext());
        }

        /// <summary>
        /// BRIVERIADebug keeps the newest log open for writing, so it is copied with shared access
        /// before UserVoice reads it. Empty when there is no log.
        /// </summary>
        private static string CopyCurrentLog()
        {
            FileInfo log = new DirectoryInfo(Constant.BRIVERIA_PCLINK_LOG_FOLDER).GetFiles().OrderBy(p => p.LastWriteTime).LastOrDefault();
            if (log == null)
            {
                return "";
            }
            string strCopy = Path.Combine(Path.GetTempPath(), "pclink_log.txt");
            using (FileStream source = new FileStream(log.FullName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            using (FileStream copy = File.Create(strCopy))
            {
                source.CopyTo(copy);
            }
            return strCopy;
        }

        private void onCancelButtonClick(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
