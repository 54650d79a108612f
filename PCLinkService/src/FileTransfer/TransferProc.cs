using PCLinkService.Common;
using System;
using System.Net.Sockets;
using System.Text;
using System.Windows;

namespace PCLinkService.FileTransfer
{
    /// <summary>
    /// Raised with the finished or stopped transfer, so its owner drops it from its list.
    /// </summary>
    public delegate void OnTransferStop(object proc);

    /// <summary>
    /// Base of SendFileProc and ReceiveFileProc: the file channel and device they share, the framed
    /// writes to the phone, and the progress window of one transfer.
    /// </summary>
    internal class TransferProc
    {
        /// <summary>
        /// Size of the RAW_DATA chunks sent, and of the buffer received chunks are read into, so it
        /// must hold the phone's largest chunk.
        /// </summary>
        public const int TRANSFER_SIZE = 16384;

        /// <summary>
        /// Shared by the sender and the receivers of one session: the first user sets each one, and
        /// resetTransferProc clears them before the next session.
        /// </summary>
        internal static NetworkStream mNetworkStream;
        internal static PortableDevice MTPDevice;

        /// <summary>
        /// The output, receive and UI threads all write to the one stream, so each frame is written
        /// whole under this lock.
        /// </summary>
        private static readonly object mWriteLock = new object();

        internal TransferType mTransferType;
        protected volatile bool isTransfering;
        protected string FirstFileName;

        public event OnTransferStop TransferStop = delegate { };

        // The window is touched on the UI thread only. It is held as object because a field typed
        // with a WPF class stops this class from loading under Mono, where its writes are tested.
        private object mProgressWindow;
        private ProgressWindow mWindow
        {
            get { return (ProgressWindow)mProgressWindow; }
            set { mProgressWindow = value; }
        }
        private string mMessage;
        private long mTotalSize;
        private long mDoneSize;

        internal static void resetTransferProc()
        {
            mNetworkStream = null;
            MTPDevice = null;
        }

        #region Progress window

        /// <summary>
        /// Also called from the constructors, before the window exists, so the text is kept and
        /// shown when it opens.
        /// </summary>
        protected void UpdateWindowMessage(string text)
        {
            mMessage = text;
            RefreshWindow();
        }

        protected void UpdateTotalSize(long bytes)
        {
            mTotalSize += bytes;
        }

        protected void UpdateWindowProgress(long deltaBytes)
        {
            mDoneSize += deltaBytes;
            RefreshWindow();
        }

        /// <summary>
        /// Matches PortableDevice.SendMessage: each call is one chunk's byte count.
        /// </summary>
        protected void onProgressUpdate(int transferedbytes)
        {
            UpdateWindowProgress(transferedbytes);
        }

        /// <summary>
        /// The TCP resend after a failed MTP send adds the sizes again.
        /// </summary>
        protected void ResetProgress()
        {
            mTotalSize = 0;
            mDoneSize = 0;
            RefreshWindow();
        }

        /// <summary>
        /// Opens the window, or keeps the one still open when a failed MTP attempt is retried over
        /// TCP. Browse waits for the end of the transfer.
        /// </summary>
        protected void StartProgress()
        {
            isTransfering = true;
            RunOnUI(() =>
            {
                if (mWindow == null)
                {
                    mWindow = new ProgressWindow();
                    mWindow.BrowseButtonClink += onBrowseBtnClick;
                    mWindow.Closed += onWindowClosed;
                    mWindow.Show();
                }
                mWindow.BrowseButton.IsEnabled = false;
                ShowState();
            });
        }

        /// <summary>
        /// TransferStop is raised before the transfer call returns, so the owner drops this entry
        /// instead of driving it again. The user may have closed the window already.
        /// </summary>
        protected void StopProgress(bool enableBrowse, string message)
        {
            isTransfering = false;
            mMessage = message;
            RunOnUI(() =>
            {
                if (mWindow != null)
                {
                    mWindow.BrowseButton.IsEnabled = enableBrowse;
                    ShowState();
                }
            });
            TransferStop(this);
        }

        /// <summary>
        /// The list could not be read, so nothing was sent; StartProgress may not have run.
        /// </summary>
        internal void UnsupportFile()
        {
            EndWithMessage("IDS_FILE_UNSUPPORTED");
        }

        internal void TransferFailed()
        {
            EndWithMessage("IDS_FILE_TRANSFER_FAILED");
        }

        protected void ShowMessageBox(string message)
        {
            RunOnUI(() =>
            {
                ConnectionCloseDialog dialog = new ConnectionCloseDialog();
                dialog.description.Text = message;
                dialog.Show();
            });
        }

        /// <summary>
        /// Called when the user cancels by closing the window, while isTransfering is still true.
        /// </summary>
        protected virtual void StopTransfer()
        {
        }

        /// <summary>
        /// Browse is enabled only once the transfer has ended, so the window closes after it.
        /// </summary>
        public virtual void onBrowseBtnClick()
        {
            if (mWindow != null)
            {
                mWindow.Close();
            }
        }

        private void EndWithMessage(string key)
        {
            isTransfering = false;
            RunOnUI(() =>
            {
                if (mWindow != null)
                {
                    mWindow.Close();
                }
            });
            ShowMessageBox(Application.Current.FindResource(key) as string);
        }

        /// <summary>
        /// Cancel and X only close the window; closing it during a transfer cancels the transfer.
        /// </summary>
        private void onWindowClosed(object sender, EventArgs e)
        {
            mWindow = null;
            if (isTransfering)
            {
                StopTransfer();
                isTransfering = false;
            }
        }

        private void RefreshWindow()
        {
            RunOnUI(() =>
            {
                if (mWindow != null)
                {
                    ShowState();
                }
            });
        }

        /// <summary>
        /// A send made only of folders and empty files has a total of 0.
        /// </summary>
        private void ShowState()
        {
            mWindow.description.Text = mMessage;
            mWindow.progress.Value = mTotalSize == 0 ? 0 : mDoneSize * 100.0 / mTotalSize;
        }

        /// <summary>
        /// The callers are worker threads; BeginInvoke does not wait, as one caller holds a list lock.
        /// </summary>
        private static void RunOnUI(Action action)
        {
            Application.Current.Dispatcher.BeginInvoke(action);
        }

        #endregion

        #region Writes to the phone

        /// <summary>
        /// Throws when the stream is null or closed; SendFileProc.onBrowseBtnClick relies on it.
        /// </summary>
        internal static void WriteMessageToNetworkStream(byte type)
        {
            Write(new byte[] { type });
        }

        internal static void WriteStringToNetworkStream(byte type, string s)
        {
            byte[] data = Encoding.UTF8.GetBytes(s);
            WriteByteArrayToNetworkStream(type, data.Length, data);
        }

        internal static void WriteLongToNetworkStream(byte type, long v)
        {
            WriteByteArrayToNetworkStream(type, 8, TransferUtils.longToByteArray(v));
        }

        /// <summary>
        /// type byte, 4-byte count, then the first count bytes of data.
        /// </summary>
        internal static void WriteByteArrayToNetworkStream(byte type, int count, byte[] data)
        {
            byte[] frame = new byte[5 + count];
            frame[0] = type;
            TransferUtils.intToByteArray(count).CopyTo(frame, 1);
            Array.Copy(data, 0, frame, 5, count);
            Write(frame);
        }

        private static void Write(byte[] frame)
        {
            lock (mWriteLock)
            {
                mNetworkStream.Write(frame, 0, frame.Length);
            }
        }

        #endregion
    }
}
