using System.Windows;
using System.Windows.Controls;

namespace PCLinkService.Diagnostic.Dialog
{
    /// <summary>
    /// Covers the diagnostic page while its phone search runs. EnvChecker adds it as the last child
    /// of its root grid, so it draws over the page; it stays hidden until Show.
    /// </summary>
    public partial class CheckingProgressBarDialog : UserControl
    {
        public CheckingProgressBarDialog()
        {
            InitializeComponent();
        }

        public void Show()
        {
            Visibility = Visibility.Visible;
        }

        public void Hide()
        {
            Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// Takes the seconds left in the search, as SearchEngine counts them down.
        /// </summary>
        public void UpdateProgress(int secondsLeft)
        {
            ID_Status.Text = string.Format(Application.Current.FindResource("IDS_SCAN_DEVICE_NOW") as string, secondsLeft);
        }
    }
}
