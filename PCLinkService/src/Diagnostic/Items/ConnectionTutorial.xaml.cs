/*
 * Shows a tab page with numbered connection setup steps for the chosen connection type and passes
 * the Prev and Next button clicks to the owner. The step lines are looked up once from application
 * resources. UpdateUIContent picks a step list by connection type and writes it into the content
 * text box. Button clicks reach the owner only through the callback given to the constructor.
 */
using PCLinkService.Common;
using System.Windows;
using System.Windows.Controls;

namespace PCLinkService.Diagnostic.Items
{
    /// <summary>
    /// ConnectionTutorial.xaml에 대한 상호 작용 논리
    /// </summary>
    public partial class ConnectionTutorial : TabItem
    {
        /// <summary>
        /// If the constructor got a null callback, this stays null and both button handlers do
        /// nothing.
        /// </summary>
        private UICALLBACKHandler OnUICallBack;
        private CONNECTION_TYPE m_ConnectionType;
        /// <summary>
        /// These are static, so they are looked up once, when the class is first used, and need
        /// Application.Current to hold the resources. Each gets a trailing newline so the joined
        /// steps fall on separate lines.
        /// </summary>
        private static string STR_CONNECTION_USB = (Application.Current.FindResource("IDS_DIAGNOSTIC_ENV_SETUP_CONNECT_USB") as string) + "\n";
        private static string STR_LAUNCH_PCLINK = (Application.Current.FindResource("IDS_DIAGNOSTIC_ENV_SETUP_LAUNCH_PCLINK") as string) + "\n";
        private static string STR_ALLOW_USBDEBUGGING = (Application.Current.FindResource("IDS_DIAGNOSTIC_ENV_SETUP_ALLOW_USB_DEBUGGING") as string) + "\n";
        private static string STR_CONNECTION_WIFI = (Application.Current.FindResource("IDS_DIAGNOSTIC_ENV_SETUP_CONNECT_WIFI") as string) + "\n";
        public ConnectionTutorial(UICALLBACKHandler callback,
            CONNECTION_TYPE connectType)
        {
            InitializeComponent();
            OnUICallBack += callback;

            UpdateUIContent(connectType);
        }

        /// <summary>
        /// This can be called again to change the steps. A type with no case below sets the text
        /// box to an empty string.
        /// </summary>
        public void UpdateUIContent(CONNECTION_TYPE connectType)
        {
            m_ConnectionType = connectType;

            string szContent = "";
            switch (m_ConnectionType)
            {
                case CONNECTION_TYPE.CONNECTION_TYPE_ANDROID_5_USB:
                    szContent = GetAndroid5USBSteps();
                    break;
                case CONNECTION_TYPE.CONNECTION_TYPE_ANDROID_4_USB:
                    szContent = GetAndroid4USBSteps();
                    break;
                case CONNECTION_TYPE.CONNECTION_TYPE_ANDROID_5_WIFI:
                    szContent = GetAndroidWiFiSteps();
                    break;
            }
            ID_Content.Text = szContent;
        }

        private string GetAndroid5USBSteps()
        {
            return "1. " + STR_CONNECTION_USB +
                "2. " + STR_LAUNCH_PCLINK;
        }

        private string GetAndroid4USBSteps()
        {
            // The Android 4 list is the only one with a third step.
            return "1. " + STR_CONNECTION_USB +
                "2. " + STR_LAUNCH_PCLINK +
                "3. " + STR_ALLOW_USBDEBUGGING;
        }

        private string GetAndroidWiFiSteps()
        {
            return "1. " + STR_CONNECTION_WIFI +
                "2. " + STR_LAUNCH_PCLINK;
        }

        /// <summary>
        /// These overrides only call the base class.
        /// </summary>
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
            if (OnUICallBack != null)
            {
                // Both buttons send -1 as the second argument.
                OnUICallBack(MESSAGE_TYPE.MSGTYPE_GOTO_PREV, -1);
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
