using System;
using System.Threading;
using System.Windows;

namespace PCLinkService.Popup
{
    /// <summary>
    /// Shown when a Wi-Fi phone is picked: the phone must allow the connection before it goes on,
    /// and the prompt appears there, not here.
    /// </summary>
    public partial class WiFiHintDialog : Window
    {
        private Mutex m_Mutex = null;

        /// <summary>
        /// Only one can be open; callers show it only when IsInitialized says it is the one.
        /// </summary>
        public WiFiHintDialog()
        {
            m_Mutex = PopupMutex.Take(ConstData.POPUP_WND_WIFI_CONFIRM_HINT_MUTEX);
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
