/*
 * Downloads a file from a URL to a local path with WebClient while the window shows bytes received
 * against an expected size. Loading the window starts the async download, progress events update
 * the bar and text, and a start failure or the completion event leads to Finish. Finish unhooks
 * the handlers, closes the window if it is still visible and reports the outcome. Closing the
 * window first cancels the WebClient, and its completion event then arrives as cancelled.
 */
using PCLinkService.Utility;
using System;
using System.ComponentModel;
using System.Net;
using System.Windows;

namespace PCLinkService
{
    /// <summary>
    /// Downloads the upgrade archive while showing its progress against the size PCLink.xml gives.
    /// m_DownloadCallBack is raised exactly once, on the UI thread, when the download ends, however
    /// it ends; Upgrade releases its lock there.
    /// </summary>
    public partial class DownloadProgressBar : Window
    {
        public enum EventType
        {
            EventType_Complete,
            EventType_Cancel,
            EventType_Error,
        }

        public delegate void DownloadCallBack(EventType et);
        public event DownloadCallBack m_DownloadCallBack;

        private string m_Url;
        private string m_LocalZipPath;
        private WebClient m_WebClient = new WebClient();
        private bool m_Finished = false;

        public DownloadProgressBar(string url, string localZipPath, int expectedSize)
        {
            InitializeComponent();
            m_Url = url;
            m_LocalZipPath = localZipPath;
            // The bar's range is the expected byte count, not the real file size.
            progress.Maximum = expectedSize;
        }

        /// <summary>
        /// Starts only once the window is shown, so Upgrade has attached its handler by then.
        /// </summary>
        private void onWindowLoaded(object sender, RoutedEventArgs e)
        {
            BRIVERIADebug.WriteLine(LogType.Info, "DownloadProgressBar: " + m_Url + " -> " + m_LocalZipPath);
            m_WebClient.DownloadProgressChanged += onDownloadProgressChanged;
            m_WebClient.DownloadFileCompleted += onDownloadFileCompleted;
            try
            {
                // A malformed URL makes the Uri constructor throw, which ends here as
                // EventType_Error.
                m_WebClient.DownloadFileAsync(new Uri(m_Url), m_LocalZipPath);
            }
            catch (Exception ex)
            {
                BRIVERIADebug.WriteLine(LogType.Error, "DownloadProgressBar: cannot start the download: " + ex.Message);
                Finish(EventType.EventType_Error);
            }
        }

        private void onDownloadProgressChanged(object sender, DownloadProgressChangedEventArgs e)
        {
            // Clamped so a file larger than expected fills the bar without passing Maximum: with
            // 1000 expected and 1500 received, Value is 1000.
            progress.Value = Math.Min(e.BytesReceived, progress.Maximum);
            // Integer division shows whole KB, so 1536 bytes of 2048 reads "1 KB of 2 KB".
            description.Text = string.Format("Downloading the new version of PC Link... {0} KB of {1} KB", e.BytesReceived / 1024, (long)progress.Maximum / 1024);
        }

        private void onDownloadFileCompleted(object sender, AsyncCompletedEventArgs e)
        {
            if (e.Cancelled)
            {
                Finish(EventType.EventType_Cancel);
            }
            else if (e.Error != null)
            {
                BRIVERIADebug.WriteLine(LogType.Error, "DownloadProgressBar: download failed: " + e.Error.Message);
                Finish(EventType.EventType_Error);
            }
            else
            {
                Finish(EventType.EventType_Complete);
            }
        }

        private void onCancelButtonClick(object sender, RoutedEventArgs e)
        {
            Close();
        }

        /// <summary>
        /// Closing the window while the download runs cancels it; the cancelled download then
        /// reports EventType_Cancel.
        /// </summary>
        private void onWindowClosing(object sender, CancelEventArgs e)
        {
            // Once Finish has run, m_Finished is true, so the Close inside Finish does not cancel
            // a download that has already ended.
            if (!m_Finished)
            {
                m_WebClient.CancelAsync();
            }
        }

        private void Finish(EventType et)
        {
            // Any later call returns here, so the handlers are removed and the callback raised
            // only once.
            if (m_Finished)
            {
                return;
            }
            m_Finished = true;
            m_WebClient.DownloadProgressChanged -= onDownloadProgressChanged;
            m_WebClient.DownloadFileCompleted -= onDownloadFileCompleted;
            // When the user closed the window, it is no longer visible by the time the cancelled
            // completion arrives, so Close is skipped.
            if (IsVisible)
            {
                Close();
            }
            if (m_DownloadCallBack != null)
            {
                m_DownloadCallBack(et);
            }
        }
    }
}
