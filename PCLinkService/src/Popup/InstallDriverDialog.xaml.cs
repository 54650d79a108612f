using System;
using System.Threading;
using System.Windows;

namespace PCLinkService.Popup
{
    /// <summary>
    /// Asks for the phone's USB driver (warning codes 13 and 14). SearchEngine keeps one, changes
    /// its text with updateWarningMessage and closes it on code 15; m_ClosedEvent tells it the
    /// window is gone, whoever closed it, so the next warning opens a new one.
    /// </summary>
    public partial class InstallDriverDialog : Window
    {
        public event Action m_ClosedEvent;

        private Mutex m_Mutex = null;

        /// <summary>
        /// owner may be null; the dialog then stands on its own.
        /// </summary>
        public InstallDriverDialog(Window owner, string msg)
        {
            m_Mutex = PopupMutex.Take(ConstData.POPUP_WND_INSTALL_DRIVER_MUTEX);
            if (null == m_Mutex)
            {
                Close();
                return;
            }

            InitializeComponent();

            Owner = owner;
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
