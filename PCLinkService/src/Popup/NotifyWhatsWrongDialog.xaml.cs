using System;
using System.Threading;
using System.Windows;

namespace PCLinkService.Popup
{
    /// <summary>
    /// Tells the user why no phone was found when a search ends empty. SearchEngine keeps one,
    /// changes its text with updateWarningMessage and closes it through the dispatcher once a phone
    /// turns up; m_ClosedEvent tells it the window is gone, whoever closed it.
    /// </summary>
    public partial class NotifyWhatsWrongDialog : Window
    {
        public event Action m_ClosedEvent;

        private Mutex m_Mutex = null;

        /// <summary>
        /// owner may be null. bBigScreen widens the window for the long USB and Wi-Fi hint text.
        /// </summary>
        public NotifyWhatsWrongDialog(Window owner, string msg, bool bBigScreen)
        {
            m_Mutex = PopupMutex.Take(ConstData.POPUP_WND_WHATS_WRONG_MUTEX);
            if (null == m_Mutex)
            {
                Close();
                return;
            }

            InitializeComponent();

            Owner = owner;
            if (bBigScreen)
                Width = 640;
            ID_Message.Text = msg;
        }

        public void updateWarningMessage(string msg)
        {
            ID_Message.Text = msg;
        }

        private void onOKBTNClick(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void onWindowClosed(object sender, EventArgs e)
        {
            PopupMutex.Release(m_Mutex);
            m_Mutex = null;
            if (m_ClosedEvent != null)
                m_ClosedEvent();
        }
    }
}
