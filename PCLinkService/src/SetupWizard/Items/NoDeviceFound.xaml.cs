/*
 * Wizard page shown when a search ends with no phone. Its buttons send the wizard back to the
 * connection method, start a new search, or open the diagnostic tool.
 */
using System.Windows;
using System.Windows.Controls;
using PCLinkService.GoogleAnalytics;

namespace PCLinkService.SetupWizard.Items
{
    /// <summary>
    /// Interaction logic for NoDeviceFound.xaml
    /// </summary>
    public partial class NoDeviceFound : TabItem
    {
        /// <summary>
        /// Stays null if the constructor got a null callback, which is why each click checks it
        /// before raising it.
        /// </summary>
        private UICALLBACKHandler OnUICallBack;

        public NoDeviceFound(UICALLBACKHandler callback)
        {
            InitializeComponent();
            OnUICallBack += callback;
        }

        #region event function
        /// <summary>
        /// Back returns to the connection method, as DeviceFound's does, instead of into another
        /// search.
        /// </summary>
        private void onPrevBTNClick(object sender, RoutedEventArgs e)
        {
            if (OnUICallBack != null)
                OnUICallBack(MESSAGE_TYPE.MSGTYPE_GOTO_SPECIFIC_PAGE, (int)WindowViewIndex.ConnectMethod);
        }

        /// <summary>
        /// Selecting SearchingDevice starts a fresh search, because that page triggers one every
        /// time it is shown.
        /// </summary>
        private void onSearchAgainBTNClick(object sender, RoutedEventArgs e)
        {
            if (OnUICallBack != null)
                OnUICallBack(MESSAGE_TYPE.MSGTYPE_GOTO_SPECIFIC_PAGE, (int)WindowViewIndex.SearchingDevice);
        }

        /// <summary>
        /// Opens the tool directly, not through the wizard callback, and tells it the wizard
        /// started it.
        /// </summary>
        private void onDiagnosticBTNClick(object sender, RoutedEventArgs e)
        {
            ConnectionManager.DoShowDiagnosticTool((int)DiagnosticToolStartFrom.WizardView);
        }
        #endregion
    }
}
