/*
 * Runs as a hidden window that gives the service a Win32 message handle, lets only one instance
 * run by way of a named mutex, and passes every window message on to a RecvWindowMessage. The
 * constructor claims the mutex and lets copy-data messages through the message filter. It then
 * starts logging, creates the receiver, acts on a /desktop argument, sets up the tray and launches
 * the filter install scripts. Once the window is loaded, it hides itself from the taskbar, checks
 * for an upgrade and starts an hourly timer for later checks. Closing stops the timer and releases
 * the receiver, tray, log and mutex that the constructor set up.
 */
using PCLinkService.Utility;
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Shapes;
using System.Windows.Threading;
using PCLinkService.Common;
using System.Windows.Interop;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Threading;


namespace PCLinkService
{
    /// <summary>
    /// Interaction logic for MessageOnlyWindow.xaml
    /// </summary>
    public partial class MessageOnlyWindow : Window
    {
        /// <summary>
        /// Held for the whole life of the process; this instance owns it only when it created it,
        /// so releasing it on close succeeds only in that case.
        /// </summary>
        private Mutex m_Mutex = null;
        private RecvWindowMessage m_RecvWindowMessage = null;
        private IntPtr m_hWnd = IntPtr.Zero;
        private const int CONST_CHECK_FOR_UPGRADE_HOUR = 1;
        /// <summary>
        /// False until the first timer tick, which checks for an upgrade unconditionally; later
        /// ticks check only at 1pm.
        /// </summary>
        private bool m_FirstHourCheckForUpgrade = false;
        private DispatcherTimer m_CheckForNextUpgrade = null;

        [DllImport("user32.dll", SetLastError = true)]
        static extern IntPtr ChangeWindowMessageFilter(uint message, uint dwFlag);
        private uint WM_COPYDATA = 0x4A;
        private uint MSGFLT_ADD = 1;

        public MessageOnlyWindow()
        {

            // A second start quits here, before InitializeComponent, so none of the setup below
            // runs for it; the return is needed because Shutdown does not end the constructor.
            if (makeSureSingleInstance(ConstData.PCLINK_SERVICE_MUTEX) == false)
            {
                Application.Current.Shutdown();
                return;
            }

            InitializeComponent();

            // Lets WM_COPYDATA and WM_COPYGLOBALDATA through from lower-integrity processes, so
            // other programs can send data to this window.
            ChangeWindowMessageFilter(WM_COPYDATA, MSGFLT_ADD);
            int WM_COPYGLOBALDATA = 0x49;
            ChangeWindowMessageFilter((uint)WM_COPYGLOBALDATA, MSGFLT_ADD);

            
            // check for upgrade service
            m_CheckForNextUpgrade = new DispatcherTimer() { Interval = TimeSpan.FromHours(CONST_CHECK_FOR_UPGRADE_HOUR) };
            m_CheckForNextUpgrade.Tick += new EventHandler(CheckForNextUpgrade_Tick);

            //Init Debug
            BRIVERIADebug.Init();
            BRIVERIADebug.WriteLine(LogType.Info, "CultureInfo.CurrentUICulture.Name: " + System.Globalization.CultureInfo.CurrentUICulture.Name);
            BRIVERIADebug.WriteLine(LogType.Info, "Thread.CurrentThread.CurrentCulture.Name: " + System.Threading.Thread.CurrentThread.CurrentCulture.Name);

            //receive the window message from other AP
            m_RecvWindowMessage = new RecvWindowMessage(this);

            //get the command line
            var cmdlines = Environment.GetCommandLineArgs();
            BRIVERIADebug.WriteLine(LogType.Info, "Command Line(). args size: " + cmdlines.Length);
            // args[0] is the program path, so a flag can only appear from args[1] on; CompareTo
            // returns 0 on an exact match.
            BRIVERIADebug.WriteLine(LogType.Info, "Command Line(). args[0]: " + cmdlines[0]);
            if (2 <= cmdlines.Length)
            {
                BRIVERIADebug.WriteLine(LogType.Info, "Command Line(). args[1]: " + cmdlines[1]);
                if (0 == cmdlines[1].CompareTo("/desktop"))
                {
                    m_RecvWindowMessage.DoShowConnectDialogOrMirroring();
                }
            }

            // The tray is given the same receiver, so tray actions and incoming messages share one
            // handler.
            SystemTray.Init(m_RecvWindowMessage);

            registerFilters();
        }

        private void onWindowLoaded(object sender, EventArgs e)
        {

            WindowInteropHelper wndInterHelper = new WindowInteropHelper(this);
            // Adding WS_EX_TOOLWINDOW keeps the window off the taskbar and out of Alt+Tab; this
            // needs the window handle, which exists by the time the window has loaded.
            int exStyle = Win32.GetWindowLong(wndInterHelper.Handle, (int)Win32.GetWindowLongFields.GWL_EXSTYLE);
            exStyle |= (int)Win32.WindowStylesEx.WS_EX_TOOLWINDOW;
            Win32.SetWindowLong(wndInterHelper.Handle, (int)Win32.GetWindowLongFields.GWL_EXSTYLE, exStyle);                        

            // One check runs right away, and the hourly timer counts from here.
            Upgrade.CheckforUpgrade(true);
            m_CheckForNextUpgrade.Start();
            
        }

        private void onWindowActivated(object sender, EventArgs e)
        {
            // Hides the window each time it is activated, so it stays invisible.
            this.Visibility = Visibility.Hidden;
        }

        private void onWindowDeactivated(object sender, EventArgs e)
        {

        }

        private void onWindowClosing(object sender, global::System.ComponentModel.CancelEventArgs e)
        {

            // The timer is stopped first so that no tick can start an upgrade check while the rest
            // is being torn down.
            if (m_CheckForNextUpgrade != null)
            {
                m_CheckForNextUpgrade.Stop();
                m_CheckForNextUpgrade.Tick -= CheckForNextUpgrade_Tick;
                m_CheckForNextUpgrade = null;
            }
        
            BRIVERIADebug.DeInit();
            SystemTray.DeInit();

            if (m_RecvWindowMessage != null)
            {
                m_RecvWindowMessage.Destroy();
                m_RecvWindowMessage = null;
            }


            if (m_Mutex != null)
            {
                try
                {
                    // ReleaseMutex throws ApplicationException when this thread does not own the
                    // mutex, as happens for an instance that found it already taken; the catch
                    // lets closing go on, though Close and the reset are then skipped.
                    m_Mutex.ReleaseMutex();
                    m_Mutex.Close();
                    m_Mutex = null;
                }
                catch(ApplicationException)
                {
                }

            }

            GC.Collect();

        }

        protected override void OnSourceInitialized(EventArgs e)
        {
            base.OnSourceInitialized(e);

            HwndSource hwndSource = PresentationSource.FromVisual(this) as HwndSource;
            if (hwndSource != null)
            {
                m_hWnd = hwndSource.Handle;
                // Hooked here because the HwndSource exists only after source initialization; the
                // hook routes every message to WndProc.
                hwndSource.AddHook(WndProc);
            }

        }

        private IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
        {
            if (m_RecvWindowMessage != null)
            {
                m_RecvWindowMessage.WndProc(hwnd, msg, wParam, lParam, ref handled);
            }
            // Returns zero for every message; whether WPF goes on processing a message depends on
            // the handled flag the receiver may set.
            return IntPtr.Zero;

        }

        private void CheckForNextUpgrade_Tick(object sender, EventArgs e)
        {
            if (m_FirstHourCheckForUpgrade == false)
            {
                Upgrade.CheckforUpgrade(true);
                m_FirstHourCheckForUpgrade = true;
                return;
            }


            // Example: loaded at 10:20, the timer ticks at 11:20 (the first-hour check), 12:20
            // (skipped) and 13:20 (checked); with hourly ticks, hour 13 matches about once a day.
            if (13 == DateTime.Now.Hour) // check at 1pm
            {
                Upgrade.CheckforUpgrade(true);
            }
        }

        private bool makeSureSingleInstance(string pclinkservice_mutex)
        {

            bool createdNew = true;
            // Asks for initial ownership; createdNew is false when another process already made
            // the named mutex, and ownership is then not granted.
            m_Mutex = new Mutex(true, pclinkservice_mutex, out createdNew);
            if (false == createdNew)
            {
                BRIVERIADebug.WriteLine(LogType.Warning, "makeSureSingleInstance(). !!!!!!!!!!  message-only window is already existing....  !!!!!!!!!!");
            }

            return createdNew;

        }

        private void registerFilters()
        {
            String CURRENT_PATH = System.IO.Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location);
            BRIVERIADebug.WriteLine(LogType.Info, "CURRENT_PATH: " + CURRENT_PATH);

            // The scripts are looked for in the folder of the running assembly.
            String install_source = CURRENT_PATH + "\\install_source.bat";
            String install_audio = CURRENT_PATH + "\\install_audio.bat";
            String install_video = CURRENT_PATH +"\\install_video.bat";

            try
            {
                Process installSource = new Process();
                installSource.StartInfo.FileName = install_source;
                installSource.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
                // Each script starts hidden, and Close drops the handle without waiting, so the
                // three scripts run at the same time; an exception from one skips the ones after
                // it.
                installSource.Start();
                installSource.Close();

                Process installAudio = new Process();
                installAudio.StartInfo.FileName = install_audio;
                installAudio.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
                installAudio.Start();
                installAudio.Close();

                Process installVideo = new Process();
                installVideo.StartInfo.FileName = install_video;
                installVideo.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
                installVideo.Start();
                installVideo.Close();
            }
            catch(Exception e)
            {
                BRIVERIADebug.Write(LogType.Error, "Exception: \n" + e.ToString());
            }




        }
    } 
}
