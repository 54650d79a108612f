/*
 * Dialog window that the user can drag by holding the left mouse button and dismiss through a
 * close-button handler.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace PCLinkService {
    /// <summary>
    /// ConnectionCloseDialog.xaml에 대한 상호 작용 논리
    /// </summary>
    public partial class ConnectionCloseDialog : Window {

        public ConnectionCloseDialog() {
            InitializeComponent();
        }
        private void onMouseMoveWindow(object sender, MouseEventArgs e) {
            if (e.LeftButton == MouseButtonState.Pressed) {
                // DragMove throws unless the left button is down, so the check above keeps
                // ordinary mouse moves harmless.
                DragMove();
            }
        }

        private void onCloseButtonClick(object sender, RoutedEventArgs e) {
            base.Close();
        }
    }
}
