/*
 * A wizard page with no state of its own. Its Prev and Next buttons only forward GOTO_PREV or
 * GOTO_NEXT to the host through the callback passed in at construction.
 */
using System.Windows;
using System.Windows.Controls;

namespace PCLinkService.SetupWizard.Items
{
    /// <summary>
    /// Interaction logic for LaunchPCLink.xaml
    /// </summary>
    public partial class LaunchPCLink : TabItem
    {
        /// <summary>
        /// Holds the combined callback; if the callback passed in is null, this stays null and both
        /// button handlers send nothing.
        /// </summary>
        UICALLBACKHandler OnUICallBack;

        public LaunchPCLink(UICALLBACKHandler callback)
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

        #region event function
        private void onPrevBTNClick(object sender, RoutedEventArgs e)
        {
            if (OnUICallBack != null)
                OnUICallBack(MESSAGE_TYPE.MSGTYPE_GOTO_PREV, -1);
        }

        private void onNextBTNClick(object sender, RoutedEventArgs e)
        {
            if (OnUICallBack != null)
                OnUICallBack(MESSAGE_TYPE.MSGTYPE_GOTO_NEXT, -1);
        }
        #endregion Event Function
    }
}
