/*
 * A wizard page for choosing between USB and Wi-Fi. The constructor pre-selects the radio button
 * that matches the given connection type. Each radio change is reported to the host as
 * MSGTYPE_CONNECT_TYPE with index 0 for USB or 1 for Wi-Fi. Prev and Next only forward navigation
 * messages and keep no other state.
 */
using System.Windows;
using System.Windows.Controls;
using PCLinkService.Utility;

namespace PCLinkService.SetupWizard.Items
{
    /// <summary>
    /// Interaction logic for ConnectMethod.xaml
    /// </summary>
    public partial class ConnectMethod : TabItem
    {
        private UICALLBACKHandler OnUICallBack;

        //TypeSelect/OSSelect
        private int m_SelectedIndex;

        //TypeSelect
        private int m_Connection;

        //OSSelect
        private int m_AndroidOS = 2;

        /// <summary>
        /// Only the two Android types are handled. Any other value leaves both radios unchecked and
        /// m_Connection at 0.
        /// </summary>
        public ConnectMethod(UICALLBACKHandler callback, CONNECTION_TYPE connectionType)
        {
            InitializeComponent();
            OnUICallBack += callback;

            switch (connectionType)
            {
                case CONNECTION_TYPE.CONNECTION_TYPE_ANDROID_USB:
                    m_Connection = 0;
                    m_AndroidOS = 2;
                    ID_Radio_USB.IsChecked = true;
                    break;
                case CONNECTION_TYPE.CONNECTION_TYPE_ANDROID_WIFI:
                    m_Connection = 1;
                    m_AndroidOS = 2;
                    ID_Radio_WiFi.IsChecked = true;
                    break;
            }
        }

        #region event function
        protected override void OnSelected(RoutedEventArgs e)
        {   
            base.OnSelected(e);
        }

        protected override void OnUnselected(RoutedEventArgs e)
        {
            base.OnUnselected(e);
        }

        private void onRadioButtonChanged(object sender, RoutedEventArgs e)
        {
            RadioButton rbtn = sender as RadioButton;
            // TabIndex doubles as the choice value: indexes 0 and 1 select the connection and
            // anything higher is stored as the OS choice. For example, TabIndex 3 sets m_AndroidOS
            // to 3 and leaves m_Connection, and so the reported index, unchanged.
            if(rbtn.TabIndex<=1)
                m_Connection = rbtn.TabIndex;
            else
                m_AndroidOS = rbtn.TabIndex;

            // m_SelectedIndex follows m_Connection only for 0 and 1. For any other value it keeps
            // its previous value, which starts at 0.
            switch (m_Connection)
            {
                case 0:
                    m_SelectedIndex = 0;
                    break;
                case 1:
                    m_SelectedIndex = 1;
                    break;
            }

            BRIVERIADebug.WriteLine(LogType.Info,  "onRadioButtonChanged : [ " + m_SelectedIndex + " ] is selected" );
            // The host receives the selection on every change, including a change of an OS radio,
            // which resends the current connection index.
            if (OnUICallBack != null)
                OnUICallBack(MESSAGE_TYPE.MSGTYPE_CONNECT_TYPE, m_SelectedIndex);
        }

        private void onPrevBTNClick(object sender, RoutedEventArgs e)
        {
            if(OnUICallBack != null)
                OnUICallBack(MESSAGE_TYPE.MSGTYPE_GOTO_PREV, -1);
        }

        private void onNextBTNClick(object sender, RoutedEventArgs e)
        {
            if (OnUICallBack != null)
                OnUICallBack(MESSAGE_TYPE.MSGTYPE_GOTO_NEXT, -1);
        }

        /// <summary>
        /// Handles a mouse press by checking the USB radio directly, the same as clicking the radio
        /// itself.
        /// </summary>
        private void onMouseDown_Radio_USB(object sender, RoutedEventArgs e)
        {
            ID_Radio_USB.IsChecked = true;
        }

        private void onMouseDown_Radio_WiFi(object sender, RoutedEventArgs e)
        {
            ID_Radio_WiFi.IsChecked = true;
        }
        #endregion
    }
}
