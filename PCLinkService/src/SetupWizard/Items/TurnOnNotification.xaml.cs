/*
 * Wizard page with only Back and Next. Each button raises the wizard callback with -1 as data,
 * which the host ignores for one-page moves.
 */
using System.Windows;
using System.Windows.Controls;

namespace PCLinkService.SetupWizard.Items
{
    /// <summary>
    /// Interaction logic for TurnOnNotification.xaml
    /// </summary>
    public partial class TurnOnNotification : TabItem
    {
        /// <summary>
        /// Null when no callback was given; both handlers check it before raising it.
        /// </summary>
        private UICALLBACKHandler OnUICallBack;

        public TurnOnNotification(UICALLBACKHandler callback)
        {
            InitializeComponent();
            OnUICallBack += callback;
        }

        #region event function
        private void onPrevBTNClick(object sender, RoutedEventArgs e)
        {
            if (OnUICallBack != null)
                OnUICallBack(MESSAGE_TYPE.MSGTYPE_GOTO_PREV, -1);
        }

        /// <summary>
        /// The host moves to the next tab index, and only if that index is still before the End
        /// sentinel.
        /// </summary>
        private void onNextBTNClick(object sender, RoutedEventArgs e)
        {
            if (OnUICallBack != null)
                OnUICallBack(MESSAGE_TYPE.MSGTYPE_GOTO_NEXT, -1);
        }
        #endregion
    }
}
