using System.Windows;

namespace PCLinkService
{
    /// <summary>
    /// Answers to common connection problems, opened from the tray and from the diagnostic tool.
    /// </summary>
    public partial class FAQ : Window
    {
        public FAQ()
        {
            InitializeComponent();
        }

        private void onCloseButtonClick(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
