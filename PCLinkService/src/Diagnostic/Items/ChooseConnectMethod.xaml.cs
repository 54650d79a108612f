using PCLinkService.Utility;
using System.Windows;
using System.Windows.Controls;

namespace PCLinkService.Diagnostic.Items
{
    /// <summary>
    /// First page of the diagnostic tool. The connection type picked here decides what the
    /// tutorial explains and what the checker tests.
    /// </summary>
    public partial class ChooseConnectMethod : TabItem
    {
        private UICALLBACKHandler OnUICallBack;

        public ChooseConnectMethod(UICALLBACKHandler callback)
        {
            InitializeComponent();
            OnUICallBack += callback;
        }

        private void onAndroid5USBBTNClick(object sender, RoutedEventArgs e)
        {
            ChooseConnectionType(CONNECTION_TYPE.CONNECTION_TYPE_ANDROID_5_USB);
        }

        private void onAndroid4USBBTNClick(object sender, RoutedEventArgs e)
        {
            ChooseConnectionType(CONNECTION_TYPE.CONNECTION_TYPE_ANDROID_4_USB);
        }

        private void onAndroid5WiFiBTNClick(object sender, RoutedEventArgs e)
        {
            ChooseConnectionType(CONNECTION_TYPE.CONNECTION_TYPE_ANDROID_5_WIFI);
        }

        /// <summary>
        /// The type is reported before moving on, so the next page already shows it.
        /// </summary>
        private void ChooseConnectionType(CONNECTION_TYPE connectType)
        {
            BRIVERIADebug.WriteLine(LogType.Info, "ChooseConnectionType : [ " + connectType + " ] is selected");
            if (OnUICallBack != null)
            {
                OnUICallBack(MESSAGE_TYPE.MSGTYPE_CONNECT_TYPE, (int)connectType);
                OnUICallBack(MESSAGE_TYPE.MSGTYPE_GOTO_NEXT, -1);
            }
        }
    }
}
