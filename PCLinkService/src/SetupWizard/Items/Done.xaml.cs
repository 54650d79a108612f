/*
 * The wizard's final page. Being selected records, through RegistryUtil.SetSetupWizard(false),
 * that setup is complete, and the Done button asks the host to close the dialog.
 */
using PCLinkService.Utility;
using System.Windows;
using System.Windows.Controls;

namespace PCLinkService.SetupWizard.Items
{
    /// <summary>
    /// Interaction logic for Done.xaml
    /// </summary>
    public partial class Done : TabItem
    {
        private UICALLBACKHandler OnUICallBack;
        
        public Done(UICALLBACKHandler callback)
        {
            InitializeComponent();
            OnUICallBack += callback;
        }

        protected override void OnSelected(RoutedEventArgs e)
        {
            BRIVERIADebug.WriteLine(LogType.Info, "Done. User complete the setup wizard tutorial !!");
            // Completion is stored as soon as this page is shown, not when Done is pressed.
            // Closing the window here still counts as finishing.
            RegistryUtil.SetSetupWizard(false);
            base.OnSelected(e);
        }

        protected override void OnUnselected(RoutedEventArgs e)
        {
            base.OnUnselected(e);
        }

        #region event function
        private void onDoneBTNClick(object sender, RoutedEventArgs e)
        {
            if (OnUICallBack != null)
                OnUICallBack(MESSAGE_TYPE.MSGTYPE_CLOSE_DIALOG, -1);
        }
        #endregion
    }
}
