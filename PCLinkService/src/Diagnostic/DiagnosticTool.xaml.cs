using PCLinkService.Diagnostic;
using PCLinkService.Diagnostic.Items;
using PCLinkService.Popup;
using PCLinkService.Utility;
using System;
using System.ComponentModel;
using System.Threading;
using System.Windows;

namespace PCLinkService
{
    /// <summary>
    /// Hosts the diagnostic pages in WindowViewIndex order. One window at a time, held by
    /// POPUP_WND_DIAGNOSTIC_MUTEX.
    /// </summary>
    public partial class DiagnosticTool : Window
    {
        /// <summary>
        /// Ints rather than an enum, so DoShowDiagnosticTool(int) takes these as well as the
        /// DiagnosticToolStartFrom numbers callers pass as literals.
        /// </summary>
        public static class DiagnoticFunctionCouldDo
        {
            public const int NO_PARAMETER_IN_ARGUMENTS = 0;
        }

        private static DiagnosticTool m_Instance = null;

        private Mutex m_Mutex = null;
        private ChooseConnectMethod m_ChooseConnectMethod;
        private ConnectionTutorial m_ConnectionTutorial;
        private EnvChecker m_EnvChecker;

        /// <summary>
        /// True from ShowTool until the window closes. SearchEngine keeps its own "no device"
        /// warnings away meanwhile, because the checker runs its own search.
        /// </summary>
        public static bool IsShowing
        {
            get { return m_Instance != null; }
        }

        /// <summary>
        /// Opens the tool, or brings the open one forward. Runs on the UI thread.
        /// </summary>
        public static void ShowTool()
        {
            if (m_Instance != null)
            {
                m_Instance.Activate();
                return;
            }

            DiagnosticTool tool = new DiagnosticTool();
            // Not initialized: another session holds the lock and this window already closed.
            if (!tool.IsInitialized)
                return;

            m_Instance = tool;
            tool.Show();
        }

        /// <summary>
        /// The lock is taken before InitializeComponent. Without it the window closes unbuilt, and
        /// the Closing handler, wired by InitializeComponent, does not run.
        /// </summary>
        public DiagnosticTool()
        {
            m_Mutex = PopupMutex.Take(ConstData.POPUP_WND_DIAGNOSTIC_MUTEX);
            if (null == m_Mutex)
            {
                Close();
                return;
            }

            InitializeComponent();

            // No type is chosen yet; the first page reports one before the others are shown.
            m_ChooseConnectMethod = new ChooseConnectMethod(onUICallBack);
            m_ConnectionTutorial = new ConnectionTutorial(onUICallBack, CONNECTION_TYPE.CONNECTION_TYPE_UNKNOWN);
            m_EnvChecker = new EnvChecker(onUICallBack, CONNECTION_TYPE.CONNECTION_TYPE_UNKNOWN);

            // Added in WindowViewIndex order, so a tab's index is its WindowViewIndex value.
            ID_TabControl.Items.Add(m_ChooseConnectMethod);
            ID_TabControl.Items.Add(m_ConnectionTutorial);
            ID_TabControl.Items.Add(m_EnvChecker);
            ID_TabControl.SelectedIndex = (int)WindowViewIndex.ChooseConnectMethod;

            SearchEngine.NotifyUIUpdateProgressBar += onUpdateProgressBar;
        }

        private void onUICallBack(MESSAGE_TYPE msg, int data)
        {
            switch (msg)
            {
                case MESSAGE_TYPE.MSGTYPE_CONNECT_TYPE:
                    m_ConnectionTutorial.UpdateUIContent((CONNECTION_TYPE)data);
                    m_EnvChecker.UpdateUIContent((CONNECTION_TYPE)data, false);
                    break;
                case MESSAGE_TYPE.MSGTYPE_GOTO_PREV:
                    GotoPage(ID_TabControl.SelectedIndex - 1);
                    break;
                case MESSAGE_TYPE.MSGTYPE_GOTO_NEXT:
                    GotoPage(ID_TabControl.SelectedIndex + 1);
                    break;
            }
        }

        /// <summary>
        /// The sentinels are not pages, so a step onto one leaves the current page shown.
        /// </summary>
        private void GotoPage(int index)
        {
            if (index <= (int)WindowViewIndex.WindowViewIndex_Begin || index >= (int)WindowViewIndex.WindowViewIndex_End)
                return;

            ID_TabControl.SelectedIndex = index;
        }

        /// <summary>
        /// SearchEngine raises this on timer, ADB and WMI threads, and the checker touches its
        /// controls directly, so the call is moved to this window's thread.
        /// </summary>
        private void onUpdateProgressBar(int progress_sec)
        {
            Dispatcher.Invoke((Action)(() => m_EnvChecker.UpdateProgressBar(progress_sec)));
        }

        private void onWindowClosing(object sender, CancelEventArgs e)
        {
            SearchEngine.NotifyUIUpdateProgressBar -= onUpdateProgressBar;
            m_EnvChecker.onClosing();
            m_Instance = null;

            // Taken with initial ownership in the constructor, so it is released on this thread.
            PopupMutex.Release(m_Mutex);
            m_Mutex = null;
            BRIVERIADebug.WriteLine(LogType.Info, "DiagnosticTool: WindowClosing");
        }
    }
}
