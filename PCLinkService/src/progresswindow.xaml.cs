/*
 * Shows a progress window whose Topmost flag is read from the registry once per construction. The
 * window is moved by dragging with the left button and is minimized or closed from its own
 * buttons. Its browse button click is passed on to BrowseButtonClink subscribers.
 */
using PCLinkService.Utility;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace PCLinkService
{
    public partial class ProgressWindow : Window
    {
        public ProgressWindow()
        {
            InitializeComponent();
            Topmost = RegistryUtil.IsTopMost();
        }

        /// <summary>
        /// Opens with desc as the description.
        /// </summary>
        public ProgressWindow(string desc)
        {
            this.InitializeComponent();
            Topmost = RegistryUtil.IsTopMost();
            // The description element exists only after InitializeComponent runs, so this
            // assignment must follow that call.
            description.Text = desc;
        }

        private void progress_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
        }

        private void onBrowseBtnClick(object sender, RoutedEventArgs e)
        {
            // Subscribe before the button can be clicked, because raising the event with no
            // subscriber throws NullReferenceException.
            this.BrowseButtonClink();
        }

        public event OnButtonClick BrowseButtonClink;
        public delegate void OnButtonClick();


        private void onCloseButtonClick(object sender, RoutedEventArgs e)
        {
            base.Close();
        }

        private void onMouseMoveWindow(object sender, MouseEventArgs e)
        {
            if (e.LeftButton == MouseButtonState.Pressed)
                DragMove();
        }

        private void onMinusBTNClick(object sender, RoutedEventArgs e)
        {
            this.WindowState = WindowState.Minimized;

        }
    }
}
