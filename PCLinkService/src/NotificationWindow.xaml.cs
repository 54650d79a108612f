/*
 * Shows phone notifications one at a time as a non-activating toast anchored to the bottom-right
 * of the work area, and queues later ones in NotificationList. AddNotification either starts the
 * fade-in at once or queues the item, replacing a queued entry with the same PackageName and Id.
 * After the fade-in, a one-shot 1000 ms timer leads to the fade-out; unless others are waiting, a
 * further 2000 ms timer runs first. Hovering holds the toast open. Clicks report the chosen action
 * through NotificationClick and hide the toast; once it turns Hidden, OnVisibleChanged may raise
 * ShowReminderWindowEvent, resets the state and dequeues the next notification.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Threading;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.Runtime.CompilerServices;
using System.Timers;
using System.Reflection;
using System.Diagnostics.Contracts;
using System.IO;
using PCLinkService;
using PCLinkService.Utility;
using PCLinkService.Common;


namespace PCLinkService
{
    /// <summary>
    /// Interaction logic for NotificationWindow.xaml
    /// </summary>
    
    public partial class NotificationWindow : Window
    {
        /// <summary>
        /// Reports a user action on a toast: index is 0 to 2 for the action buttons, 3 for a click
        /// on the body, and 0 for close or stop.
        /// </summary>
        public delegate void NotifyNotificationClick(string name, int id, NotificationMessage action, int index);
        /// <summary>
        /// Receives the package, the id and text built as an optional "AppName - ", then the title,
        /// a newline and the body text.
        /// </summary>
        public delegate void ShowReminderWindow(string packageName, int id, string title);

        /// <summary>
        /// Milliseconds, as System.Timers.Timer expects; in fast mode this is the whole hold time
        /// after the fade-in.
        /// </summary>
        private const double STAY_TIMEOUT = 1000d;

        /// <summary>
        /// Second hold phase, used only outside fast mode, so a lone toast stays 1000 + 2000 = 3000
        /// ms after the fade-in.
        /// </summary>
        private const double STAY_EX_TIMEOUT = 2000d;

        /// <summary>
        /// The single live one-shot timer; it is replaced or set to null at each phase change, and
        /// ticks from any other timer are ignored.
        /// </summary>
        private Timer mTimer;

        /// <summary>
        /// True while other notifications are waiting; it selects the fast storyboards and skips
        /// the STAY_EX phase.
        /// </summary>
        private bool IsFastMode = false;

        private State NotificationState = State.NONE;

        private Storyboard FadeInStoryBoard;

        private Storyboard FadeOutStoryBoard;

        /// <summary>
        /// Resolved once from the executing assembly's folder; LoadImage reads this file whenever a
        /// notification arrives without an icon.
        /// </summary>
        internal static string DEFAULT_IMAGE_PATH = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) +
@"\images\briveria_link_icon_default_notification.png";

        /// <summary>
        /// Starting with an empty delegate lets the events be raised with no subscriber and no null
        /// check.
        /// </summary>
        public event NotifyNotificationClick NotificationClick = delegate { };
        public event ShowReminderWindow ShowReminderWindowEvent = delegate { };

        /// <summary>
        /// Waiting notifications in arrival order; the one on screen is not in this list. Access
        /// goes through a lock on the list itself.
        /// </summary>
        public List<NotificationInfo> NotificationList = new List<NotificationInfo>();

        /// <summary>
        /// Gaps, in device-independent units, between the toast and the right and bottom edges of
        /// the work area; the constructor may shrink them.
        /// </summary>
        private double RightBorder = 40d;
        private double BottomBorder = 40d;

        public NotificationWindow()
        {
            InitializeComponent();

            Rect workingArea = SystemParameters.WorkArea;
            // A work area narrower than 1440 units shrinks the toast and its margins, with a floor
            // of 0.8. A right edge of 1280 gives a scale of 0.889 and margins of about 35.6; 1000
            // gives 0.694, which is raised to 0.8, and margins of 32. At 1440 or more, nothing
            // changes.
            double scale = workingArea.Right / 1440d;
            if (scale >= 1)
                return;
            scale = (scale < 0.8) ? 0.8 : scale;
            RightBorder *= scale;
            BottomBorder *= scale;
            LayoutTransform = new ScaleTransform(scale, scale);
        }

        /// <summary>
        /// Clears only the queue; a toast already on screen carries on through its hold and fade.
        /// </summary>
        public void Reset()
        {
            lock (NotificationList)
                NotificationList.Clear();
        }

        /// <summary>
        /// OnLoad reads the bytes at once, so the file is not held open, and Freeze lets the bitmap
        /// be used from any thread.
        /// </summary>
        internal static BitmapImage LoadImage(string path)
        {
            BitmapImage image = new BitmapImage();
            image.BeginInit();
            image.CacheOption = BitmapCacheOption.OnLoad;
            // ReadAllBytes throws if the file is absent, so a missing default image surfaces as an
            // exception from AddNotification.
            image.StreamSource = new MemoryStream(File.ReadAllBytes(path));
            image.EndInit();
            image.Freeze();
            return image;
        }

        /// <summary>
        /// Fills the icon and action fields on notiInfo before it is shown or queued, so a queued
        /// item is ready to bind as it is.
        /// </summary>
        public void AddNotification(NotificationInfo notiInfo, BitmapImage icon, NotificationAction[] actions)
        {
            BRIVERIADebug.WriteLine(LogType.Info, "Add notification, state: " + NotificationState);

            // A missing icon falls back to a file in the images folder beside the assembly.
            if (icon == null)
            {
                icon = LoadImage(DEFAULT_IMAGE_PATH);
            }

            notiInfo.NotifyIcon = icon;

            UpdateActions (notiInfo, actions);

            // Nothing is on screen, so the toast is shown at once and the queue is not touched.
            if (NotificationState == State.NONE)
            {
                StartShowingNotification(notiInfo);
            }
            else
            {
                // if the same notification (packageName + noti_id) is about to be added, remove the old notification
                lock (NotificationList)
                {
                    // Setting fast mode here shortens the toast already showing: its next STAY
                    // tick fades it out instead of moving on to STAY_EX, and the fast fade-out is
                    // used.
                    IsFastMode = true;
                    int index = NotificationList.FindIndex(
                        delegate(NotificationInfo notify)
                        {
                            return notify.PackageName == notiInfo.PackageName && notify.Id == notiInfo.Id;
                        }
                    );
                    // A duplicate is removed and the new copy appended, so the item moves to the
                    // back: with [A#1, B#2] queued, a new A#1 gives [B#2, A#1].
                    if (index != -1)
                        NotificationList.RemoveAt(index);
                    NotificationList.Add(notiInfo);
                }
            }
        }

        /// <summary>
        /// Cancels any reminder for the pair and drops a queued copy; a toast already on screen is
        /// not in the list, so it stays.
        /// </summary>
        public void RemoveNotification(string packageName, int id)
        {
            // Cancel reminder if its notification has been removed
            NotificationReminder.Cancel(packageName, id);
            lock (NotificationList)
            {
                int index = NotificationList.FindIndex(
                    delegate (NotificationInfo notify)
                    {
                        return notify.PackageName == packageName && notify.Id == id;
                    }
                );
                if (index != -1) {
                    NotificationList.RemoveAt(index);
                }
            }
        }

        /// <summary>
        /// When actions is not null it must have at least three elements, because slots 0, 1 and 2
        /// are all read. A null array or an empty slot 0 hides the whole action row, whatever slots
        /// 1 and 2 hold. An empty later slot gets a 1-pixel column, and its title and icon are left
        /// untouched; with two actions the columns are 1*, 1* and 1 px.
        /// </summary>
        private void UpdateActions (NotificationInfo notiInfo, NotificationAction[] actions)
        {
            if (actions == null)
            {
                notiInfo.IsActionViewShow = System.Windows.Visibility.Collapsed;
                return;
            }

            if (actions[0] == null)
            {
                notiInfo.IsActionViewShow = System.Windows.Visibility.Collapsed;
                return;
            }

            notiInfo.IsActionViewShow = System.Windows.Visibility.Visible;

            notiInfo.Action0Title = actions[0].title;
            if (actions[0].icon == null)
            {
                notiInfo.IsAction0IconShow = System.Windows.Visibility.Collapsed;
            }
            else
            {
                notiInfo.IsAction0IconShow = System.Windows.Visibility.Visible;
            }
            notiInfo.Action0Icon = actions[0].icon;

            if (actions[1] == null)
            {
                notiInfo.Action1ViewWidth = new GridLength(1, GridUnitType.Pixel);
            }
            else
            {
                notiInfo.Action1ViewWidth = new GridLength(1, GridUnitType.Star);

                notiInfo.Action1Title = actions[1].title;
                BRIVERIADebug.WriteLine(LogType.Info, "NotificationWindows:action1.icon == null? " + (actions[1].icon == null));
                if (actions[1].icon == null)
                {
                    notiInfo.IsAction1IconShow = System.Windows.Visibility.Collapsed;
                }
                else
                {
                    notiInfo.IsAction1IconShow = System.Windows.Visibility.Visible;
                }

                notiInfo.Action1Icon = actions[1].icon;
            }

            if (actions[2] == null)
            {
                notiInfo.Action2ViewWidth = new GridLength(1, GridUnitType.Pixel);
                return;
            }

            notiInfo.Action2ViewWidth = new GridLength(1, GridUnitType.Star);

            notiInfo.Action2Title = actions[2].title;
            if (actions[2].icon == null)
            {
                notiInfo.IsAction2IconShow = System.Windows.Visibility.Collapsed;
            }
            else
            {
                notiInfo.IsAction2IconShow = System.Windows.Visibility.Visible;
            }

            notiInfo.Action2Icon = actions[2].icon;
        }

        /// <summary>
        /// Raised by System.Timers.Timer on a thread-pool thread, not on the UI thread, so the tick
        /// is handed to the UI thread, where the timer field and the window are changed. A tick
        /// from a timer that is no longer the current one is ignored.
        /// </summary>
        private void TimerElapsed(object sender, ElapsedEventArgs e)
        {
            if (!Dispatcher.CheckAccess())
            {
                // Invoke blocks the pool thread until the UI thread has run this call again, and
                // there CheckAccess passes.
                Dispatcher.Invoke(new Action(() => TimerElapsed(sender, e)));
                return;
            }

            if (mTimer == null || sender != mTimer)
                return;

            lock (mTimer)
            {
                // The fired timer is detached and dropped before any new one is made, so a late
                // tick sees null or another timer above and does nothing.
                mTimer.Elapsed -= TimerElapsed;
                mTimer = null;

                // A tick in FADE_IN, FADE_OUT, CLICKED or NONE only drops the timer.
                switch (NotificationState)
                {
                    case State.STAY:

                        // Others are waiting, so the toast leaves after the first hold instead of
                        // starting the 2000 ms phase.
                        if (IsFastMode)
                        {
                            StopShowingNotification();
                        }
                        else
                        {
                            mTimer = new Timer(STAY_EX_TIMEOUT);
                            mTimer.Elapsed += new ElapsedEventHandler(TimerElapsed);
                            mTimer.AutoReset = false;
                            mTimer.Start();

                            NotificationState = State.STAY_EX;
                        }
                        break;

                    case State.STAY_EX:
                        StopShowingNotification();                        
                        break;
                }
            }
        }

        private void onCloseButtonClick(object sender, RoutedEventArgs e)
        {
            // Close reports NOTI_REMOVED with index 0. The toast hides as clicked even when
            // PackageName is null, so no reminder follows.
            Button btn = sender as Button;
            NotificationInfo notiInfo = btn.DataContext as NotificationInfo;
            if (notiInfo.PackageName != null)
            {
                NotificationClick(notiInfo.PackageName, notiInfo.Id, NotificationMessage.NOTI_REMOVED, 0);
            }

            OnNotificationClicked();
        }

        private void onNotiWindowLoaded(object sender, EventArgs e)
        {
            // The extended style gains WS_EX_NOACTIVATE, so showing or clicking the toast does not
            // take focus from the active window, and WS_EX_TOOLWINDOW, which keeps it off the
            // taskbar. OR-ing the flags keeps the existing style bits.
            const int GWL_EXSTYLE = -20;
            const int WS_EX_NOACTIVATE = 0x08000000;
            const int WS_EX_TOOLWINDOW = 0x00000080;

            WindowInteropHelper helper = new WindowInteropHelper(this);
            Int32 wl = Win32.GetWindowLong(helper.Handle, GWL_EXSTYLE);
            wl |= WS_EX_NOACTIVATE | WS_EX_TOOLWINDOW;
            Win32.SetWindowLong(helper.Handle, GWL_EXSTYLE, wl);
            UpdateWindowPosition();
        }

        private void onSizeChanged(object sender, EventArgs e)
        {
            // Recomputes the position so the toast's bottom-right corner keeps the same gap when
            // its content changes size.
            UpdateWindowPosition();
        }

        private void onNotificationClick(object sender, RoutedEventArgs e)
        {
            DockPanel dock = sender as DockPanel;
            NotificationInfo notiInfo = dock.DataContext as NotificationInfo;
            if (notiInfo.PackageName != null)
            {
                // A click on the body is reported as index 3, after the three action slots.
                NotificationClick(notiInfo.PackageName, notiInfo.Id, NotificationMessage.NOTI_APP_FEEDBACK, 3);
            }

            OnNotificationClicked();
        }

        private void onStopNotificationClick(object sender, RoutedEventArgs e)
        {
            BRIVERIADebug.WriteLine(LogType.Info, "onStopNotificationClick");
            StackPanel stopNotiView = sender as StackPanel;
            NotificationInfo notiInfo = stopNotiView.DataContext as NotificationInfo;

            // Unlike the other handlers, a null PackageName leaves the toast on screen. Otherwise
            // the app is reported, added to the block list by package and app name, and the toast
            // hides.
            if (notiInfo.PackageName != null)
            {
                BRIVERIADebug.WriteLine(LogType.Info, "NotificationWindows: names: " + notiInfo.PackageName + "  " + notiInfo.AppName);
                NotificationClick(notiInfo.PackageName, notiInfo.Id, NotificationMessage.NOTI_STOP_APP_NOTI, 0);

                BlockList.AddBlockApp(notiInfo.PackageName, notiInfo.AppName);
                OnNotificationClicked();
            }
        }

        private void onAction0Click(object sender, RoutedEventArgs e)
        {
            DockPanel dock = sender as DockPanel;
            NotificationInfo notiInfo = dock.DataContext as NotificationInfo;
            if (notiInfo.PackageName != null)
            {
                NotificationClick(notiInfo.PackageName, notiInfo.Id, NotificationMessage.NOTI_APP_FEEDBACK, 0);
            }

            OnNotificationClicked();
        }

        private void onAction1Click(object sender, RoutedEventArgs e)
        {
            DockPanel dock = sender as DockPanel;
            NotificationInfo notiInfo = dock.DataContext as NotificationInfo;
            if (notiInfo.PackageName != null)
            {
                NotificationClick(notiInfo.PackageName, notiInfo.Id, NotificationMessage.NOTI_APP_FEEDBACK, 1);
            }

            OnNotificationClicked();
        }

        private void onAction2Click(object sender, RoutedEventArgs e)
        {
            DockPanel dock = sender as DockPanel;
            NotificationInfo notiInfo = dock.DataContext as NotificationInfo;
            if (notiInfo.PackageName != null)
            {
                NotificationClick(notiInfo.PackageName, notiInfo.Id, NotificationMessage.NOTI_APP_FEEDBACK, 2);
            }

            OnNotificationClicked();
        }

        /// <summary>
        /// CLICKED tells OnVisibleChanged to skip the reminder; Hide sets Visibility to Hidden,
        /// which is the case that handler acts on.
        /// </summary>
        private void OnNotificationClicked()
        {
            BRIVERIADebug.WriteLine(LogType.Info, "OnNotificationClicked");
            NotificationState = State.CLICKED;
            Hide();
        }

        /// <summary>
        /// Called from a timer tick or from a mouse leave. FADE_OUT is set even while the pointer
        /// is over the toast; the fade then waits, and OnMouseLeave, seeing a state other than STAY
        /// or STAY_EX, calls back here to start it.
        /// </summary>
        private void StopShowingNotification()
        {
            if (NotificationState == State.NONE)
                return;

            NotificationState = State.FADE_OUT;

            if (this.IsMouseOver)
            {
                return;
            }

            // The timer tick and the mouse handlers both call this on the UI thread, so Invoke runs
            // the fade at once.
            this.Dispatcher.Invoke(   
            new Action(()=>{
             
                // The fast storyboard is chosen when others are queued, so the queue drains
                // sooner.
                FadeOutStoryBoard = FindResource(IsFastMode ? "FastFadeOut" : "FadeOut") as Storyboard;
                Storyboard.SetTarget(FadeOutStoryBoard, this);
                FadeOutStoryBoard.Begin();
                }
            )
            );
        }

        private void OnFadeInCompleted(object sender, System.EventArgs e)
        {
            // Unhooking and dropping the finished storyboard keeps it from firing again for a
            // later toast, and keeps OnMouseEnter from stopping it.
            FadeInStoryBoard.Completed -= OnFadeInCompleted;
            FadeInStoryBoard = null;

            // Any leftover timer is detached before OnNotificationStay starts a fresh one, so only
            // the new timer's tick counts.
            if (mTimer != null)
            {
                mTimer.Elapsed -= TimerElapsed;
                mTimer = null;
            }

            OnNotificationStay();
        }

        private void StartShowingNotification(NotificationInfo notiInfo)
        {
            // This runs after the dequeue, so Count is how many still wait: with three queued, the
            // first one shown sees 2 and uses fast mode.
            IsFastMode = NotificationList.Count > 0;

            DataContext = notiInfo;

            FadeInStoryBoard = FindResource(IsFastMode ? "FastFadeIn" : "FadeIn") as Storyboard;
            FadeInStoryBoard.Completed += OnFadeInCompleted;
            Storyboard.SetTarget(FadeInStoryBoard, this);
            FadeInStoryBoard.Begin();

            NotificationState = State.FADE_IN;
        }

        /// <summary>
        /// Takes the head of the queue under the lock and shows it outside the lock; an empty queue
        /// leaves the toast collapsed and the state NONE.
        /// </summary>
        private void StartShowingNotification()
        {
            NotificationInfo notiInfo = null;
            lock (NotificationList)
            {
                if (NotificationList.Count > 0)
                {
                    notiInfo = NotificationList[0];
                    NotificationList.RemoveAt(0);
                }
            }
            if (notiInfo != null)
            {
                StartShowingNotification(notiInfo);
            }
        }

        public void OnVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if (Visibility == Visibility.Hidden)
            {
                // A toast that timed out instead of being clicked may raise a reminder, unless the
                // foreground process is named PCLink. With HasAppName true, AppName "Mail", title
                // "Hi" and text "See you", the text is "Mail - Hi" with "See you" on the next
                // line.
                if (NotificationState != State.CLICKED)
                {
                    NotificationInfo info = (NotificationInfo)DataContext;
                    string text = info.HasAppName ? info.AppName + " - " : "";
                    text = text + info.NotifyTitle + Environment.NewLine + info.NotifyText;

                    BRIVERIADebug.WriteLine(LogType.Info, "Foreground process:" + Win32API.GetForegroundProcessName());
                    if ((Win32API.GetForegroundProcessName().CompareTo("PCLink") == 0))
                    {
                        BRIVERIADebug.WriteLine(LogType.Info, "PC Link is in foreground");
                    }
                    else
                    {
                        BRIVERIADebug.WriteLine(LogType.Info, "NotificationWindow: visible changed, not clicked, start to show reminder or not.");
                        ShowReminderWindowEvent(info.PackageName, info.Id, text);
                    }
                }

                // The state goes to NONE before the dequeue, so with an empty queue the window is
                // idle and the next AddNotification shows at once.
                NotificationState = State.NONE;
                FadeOutStoryBoard = null;

                Visibility = System.Windows.Visibility.Collapsed;
                // Clearing DataContext unbinds the old item before the next one, if any, is bound.
                DataContext = null;
                StartShowingNotification();
            } 
            else if (Visibility == System.Windows.Visibility.Visible)
            {
                // Once the window is visible its actual size is known, so the position is set
                // again.
                UpdateWindowPosition();
            }
        }

        private void UpdateWindowPosition()
        {
            // Places the window's bottom-right corner one margin in from the work area's corner: a
            // 1920 by 1040 work area, a 360 by 120 window and margins of 40 give Left 1520 and Top
            // 880.
            Rect workingArea = System.Windows.SystemParameters.WorkArea;
            WindowStartupLocation = WindowStartupLocation.Manual;
            Left = workingArea.Right - ActualWidth - RightBorder;
            Top = workingArea.Bottom - ActualHeight - BottomBorder;
        }

        /// <summary>
        /// Shows the toast at full opacity, which also covers a fade-in cut short by the pointer,
        /// and starts the 1000 ms hold. A timer that this replaces is not detached here, but its
        /// tick no longer matches mTimer, so it is ignored.
        /// </summary>
        private void OnNotificationStay()
        {
            Show();
            Opacity = 1d;
            mTimer = new Timer(STAY_TIMEOUT);
            mTimer.Elapsed += new ElapsedEventHandler(TimerElapsed);
            mTimer.AutoReset = false;
            mTimer.Start();
            NotificationState = State.STAY;
        }

        /// <summary>
        /// Hovering cancels any fade and restarts the hold from STAY. While the pointer stays,
        /// later ticks reach StopShowingNotification, which sets FADE_OUT and then waits, so the
        /// toast remains until the pointer leaves.
        /// </summary>
        private void OnMouseEnter(object sender, MouseEventArgs args)
        {
            if (FadeOutStoryBoard != null)
            {
                FadeOutStoryBoard.Stop();
                FadeOutStoryBoard = null;
            }
            if (FadeInStoryBoard != null)
            {
                FadeInStoryBoard.Stop();
                FadeInStoryBoard.Completed -= OnFadeInCompleted;
                FadeInStoryBoard = null;
            }

            OnNotificationStay();
        }

        private void OnMouseLeave(object sender, MouseEventArgs args)
        {
            // In STAY or STAY_EX the running timer still ends the toast. In other states the fade
            // starts now, for example when the hold ran out while the pointer was over the toast.
            if (NotificationState != State.STAY && NotificationState != State.STAY_EX)
            {
                StopShowingNotification();
            }
        }

        /// <summary>
        /// NONE means no toast is on screen; CLICKED marks a toast hidden by the user, which
        /// suppresses the reminder.
        /// </summary>
        private enum State
        {
            NONE,
            FADE_IN,
            STAY,
            STAY_EX,
            FADE_OUT,
            CLICKED,
        };
    }
}
