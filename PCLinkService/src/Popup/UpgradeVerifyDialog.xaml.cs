using System;
using System.Windows;

namespace PCLinkService.Popup
{
    /// <summary>
    /// Asks whether to upgrade now. m_UpgradeCallback is raised once, when the window closes: true
    /// after "Upgrade", false after "Later" or any other close, so Upgrade always hears back.
    /// </summary>
    public partial class UpgradeVerifyDialog : Window
    {
        public delegate void UpgradeCallback(bool bDoUpgrade);
        public event UpgradeCallback m_UpgradeCallback;

        private bool m_DoUpgrade = false;

        public UpgradeVerifyDialog(string message, string installerFolderUrl)
        {
            InitializeComponent();
            this.message.Text = message;
            source.Text = "From: " + installerFolderUrl;
        }

        private void onUpgradeButtonClick(object sender, RoutedEventArgs e)
        {
            m_DoUpgrade = true;
            Close();
        }

        private void onLaterButtonClick(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void onWindowClosed(object sender, EventArgs e)
        {
            if (m_UpgradeCallback != null)
            {
                m_UpgradeCallback(m_DoUpgrade);
            }
        }
    }
}
