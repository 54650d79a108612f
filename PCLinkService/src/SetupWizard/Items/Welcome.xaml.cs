using System.Windows;
using System.Windows.Controls;

namespace PCLinkService.SetupWizard.Items
{
    /// <summary>
    /// Interaction logic for Welcome.xaml
    /// </summary>
    public partial class Welcome : TabItem
    {
        private UICALLBACKHandler OnUICallBack;

        /// <summary>
        /// First page, so it has Next only.
        /// </summary>
        public Welcome(UICALLBACKHandler callback)
        {
            InitializeComponent();
            OnUICallBack += callback;
        }

        #region event function
        private void onNextBTNClick(object sender, RoutedEventArgs e)
        {
            if (OnUICallBack != null)
                OnUICallBack(MESSAGE_TYPE.MSGTYPE_GOTO_NEXT, -1);
        }
        #endregion
    }
}
