using System;
using System.Threading;
using System.Windows;

namespace PCLinkService.Popup
{
    /// <summary>
    /// Shown instead of the mirror window when the phone is connected over Wi-Fi and its app cannot
    /// mirror that way (an Android 4 phone); ConnectionManager.showCannotConnectMirrorDialog opens it.
    /// </summary>
    public partial class CannotConnectMirrorDialog : Window
    {
        private Mutex m_Mutex = null;

        /// <summary>
        /// Only one can be open; callers show it only when IsInitialized says it is the one.
        /// </summary>
        public CannotConnectMirrorDialog()
        {
            m_Mutex = PopupMutex.Take(ConstData.POPUP_CONNOT_CONNECT_MIRROR_DIALOG_MUTEX);
            if (null == m_Mutex)
            {
                Close();
                return;
            }

            InitializeComponent();
        }

        private void onOKBTNClick(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void onWindowClosed(object sender, EventArgs e)
        {
            PopupMutex.Release(m_Mutex);
            m_Mutex = null;
        }
    }
}
