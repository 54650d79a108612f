/*
 * Setup wizard tab page that leaves navigation to the wizard through the callback given at
 * construction: Previous asks for the connect-method page, and Next asks for the following page
 * with -1 as the index argument.
 */
using System.Windows;
using System.Windows.Controls;
using PCLinkService.Utility;
using System.Security.Principal;

namespace PCLinkService.SetupWizard.Items
{ 
    /// <summary>
    /// Interaction logic for AddTrustList.xaml
    /// </summary>
    public partial class AddTrustList : TabItem
    {
        private UICALLBACKHandler OnUICallBack;

        public AddTrustList(UICALLBACKHandler callback)
        {
            InitializeComponent();
            OnUICallBack += callback;
        }

        protected override void OnSelected(RoutedEventArgs e)
        {
            base.OnSelected(e);           
        }

        protected override void OnUnselected(RoutedEventArgs e)
        {
            base.OnUnselected(e);
        }

        private void onPrevBTNClick(object sender, RoutedEventArgs e)
        {
            // Both button handlers check for null, so a page built with a null callback has
            // buttons that do nothing instead of throwing.
            if (OnUICallBack != null)
            {
                OnUICallBack(MESSAGE_TYPE.MSGTYPE_GOTO_SPECIFIC_PAGE, (int)WindowViewIndex.ConnectMethod);
            }
        }

        private void onNextBTNClick(object sender, RoutedEventArgs e)
        {
            if (OnUICallBack != null)
            {
                OnUICallBack(MESSAGE_TYPE.MSGTYPE_GOTO_NEXT, -1);
            }
        }
    }
}
