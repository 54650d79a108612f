using System;
using System.Threading;
using System.Windows;
using PCLinkService.GoogleAnalytics;

namespace PCLinkService.Popup
{
    /// <summary>
    /// The connection dialog's "Download App": connecting needs the PC Link app on the phone, so
    /// this tells the user how to get it.
    /// </summary>
    public partial class InstallAndroidAPK : Window
    {
        private Mutex m_Mutex = null;

        /// <summary>
        /// Only one can be open; callers show it only when IsInitialized says it is the one.
        /// </summary>
        public InstallAndroidAPK()
        {
            m_Mutex = PopupMutex.Take(ConstData.POPUP_WND_INSTALL_ANDROID_APK_MUTEX);
            if (null == m_Mutex)
            {
                Close();
                return;
            }

            InitializeComponent();
        }

        private void onWindowLoaded(object sender, RoutedEventArgs e)
        {
            BriveriaAnalytics.GAEvent_INSTALLAPK_ShowDialog();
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
