/*
 * Keeps the PC side of a TCP link to an Android peer that sends notification, icon, screenshot and
 * status frames, and shows the results in two shared WPF windows. Start launches
 * ReceiveThreadProc, which connects with retries and runs the SendPCNameToEnableConnect handshake
 * unless the peer is marked old. It then reads frames made of a type byte, a 4-byte length and a
 * payload. Fields of one notification build up in locals across frames until NOTI_END posts or
 * removes it on the dispatcher. The receive thread, the keep-alive timer, window click handlers
 * and the analytics callback all write to the shared ns and lock on it, while Stop clears the flag
 * that ends the receive loop.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using PCLinkService.Common;
using PCLinkService.Popup;
using PCLinkService.Utility;
using System.Windows;
using System.Windows.Media.Imaging;
using System.Text;
using System.Threading;
using System.Timers;
using PCLinkService.GoogleAnalytics;

namespace PCLinkService
{
	/// <summary>
	/// The two windows are static, so a new instance resets the existing ones instead of building
	/// new ones, and all instances share them.
	/// </summary>
	class NotificationThread
	{
		/// <summary>
		/// Type bytes of the framed protocol, used for frames read in ReceiveThreadProc and for
		/// frames written back. Most frames carry a 4-byte length and a payload. KEEP_ALIVE is
		/// written as a lone byte, and STOP_THREAD is acted on in the receive loop before any
		/// length is read.
		/// </summary>
		private class NotificationType
		{
            public const byte NOTI_POSTED = 0;
            public const byte NOTI_END = 1;
            public const byte NOTI_APP_INFO = 2;
            public const byte NOTI_APP_ICON = 3;
			public const byte NOTI_TITLE = 4;
			public const byte NOTI_TEXT = 5;
			public const byte NOTI_APP_NAME = 6;
			public const byte NOTI_FEEDBACK = 7;
			public const byte NOTI_ACTION_TITLE = 8;
			public const byte NOTI_ACTION_ICON = 9;
			public const byte NOTI_REMOVED = 10;
			public const byte NOTI_EXPAND = 11;
			public const byte SYNC_START = 16;
			public const byte SYNC_END = 17;
			public const byte SYNC_APP_INFO = 18;
			public const byte SYNC_APP_ICON = 19;
			public const byte SYNC_DISABLE_APP_INFO = 20;
			public const byte SYNC_APP_NAME = 21;
			public const byte SYNC_ALL_FIN = 22;
            public const byte ENABLE_APP_NOTI = 32;
            public const byte DISABLE_APP_NOTI = 33;       
			public const byte SCREENSHOT_NAME = 48;
			public const byte SCREENSHOT_DATA = 49;	
			public const byte SCREENSHOT_END = 50;
			public const byte ICON_REQUEST = 64;
			public const byte ICON_REPLY = 65;
            public const byte PC_NAME = 80;
			public const byte PC_ID = 81;
			public const byte ALLOW_CONNECT = 82;
            public const byte NOT_ALLOW_CONNECT = 83;		
			public const byte MANUFACTURER = 84;		
			/// <summary>
			/// Only read during the handshake in SendPCNameToEnableConnect, where its payload sets
			/// the PCLinkManager state string.
			/// </summary>
			public const byte NOTI_FIRST_VER = 85;
			public const byte FEATURE_SET = 86;
			public const byte UUID_USB = 87;
			/// <summary>
			/// Each request is answered with its matching reply type, a length of 4 and an int
			/// payload of 0.
			/// </summary>
			public const byte SUSPEND_START_REQUEST = 240;
			public const byte SUSPEND_START_REPLY = 241;
			public const byte SUSPEND_STOP_REQUEST = 242;
			public const byte SUSPEND_STOP_REPLY = 243;
			public const byte KEEP_ALIVE = 254;
			public const byte STOP_THREAD = 255;		
		}

		/// <summary>
		/// Analytics event types. Their values 66 to 73 fall in a gap of NotificationType, so
		/// GA_PC_SUPPORT can share the receive switch, and sendGAEvent can write any of them as a
		/// frame type.
		/// </summary>
		public class GAType 
		{
			public const byte GA_PC_SUPPORT = 66;
			public const byte GA_FILETRANSFER = 67;
			public const byte GA_SWITCH_DISPLAY = 68;
			public const byte GA_LAUNCH_NOTIFICATION = 69;
			public const byte GA_BLOCK_NOTIFICATION = 70;
		    public const byte GA_OS_VERSION = 71;
			public const byte GA_START_RECORDING = 72;
			public const byte GA_STOP_RECORDING = 73;
		}

		/// <summary>
		/// Where a mirror launch comes from; same values as MirrorWindowStartFrom. The normal start
		/// is 0, which callers pass as a literal.
		/// </summary>
		public enum FromWhere
		{
			FROM_NOTIFICATION_WINDOW = 1,
		}

        /// <summary>
        /// Static so every instance reuses one notification window and one history window; they are
        /// created on the UI thread in the constructor.
        /// </summary>
        private static NotificationWindow mNotificationWindow;
		private static NotificationHistoryWindow mNotificationHistoryWindow;
		private Thread mReceiveThread;
		private IPAddress mRemoteIp;
		private int mRemotePort;
		/// <summary>
		/// Keep-alive timer: every 1000 ms normally, 30 minutes while the peer has requested
		/// suspend.
		/// </summary>
		private System.Timers.Timer mTimer = new System.Timers.Timer();
		/// <summary>
		/// One-shot 10 s timer that checks, after the link drops, whether the mirror state must
		/// also be marked disconnected.
		/// </summary>
		private System.Timers.Timer mDisconnectMirrorTimer = new System.Timers.Timer(10000);
		/// <summary>
		/// Set by Start and cleared by Stop; the receive and handshake loops test it between reads.
		/// </summary>
		private bool mIsReveiveThreadStart;
		private string mPCID;
		private const long kPingMinIntervalMs = 5000L;
        /// <summary>
        /// -1 means no ping has been sent yet, so the first ping() call always writes.
        /// </summary>
        private long mPingTimestampMs = -1L;
        /// <summary>
        /// Shared stream written from several threads. Writers copy it to a local before the null
        /// check, because the receive thread sets it to null when it shuts down.
        /// </summary>
        NetworkStream ns;
        public delegate void SendMessage(NotificationMessage msg);
        /// <summary>
        /// Starting the events with an empty handler means they can be raised with no subscribers
        /// without a NullReferenceException.
        /// </summary>
        public event SendMessage SendMessageToMainWindow = (_) => {};
		public delegate void LaunchMirror(
			bool killPrev);
		public event LaunchMirror SendLaunchMirror = (_) => {};
		public NotificationThread(string ip, int port)
		{
			mPingTimestampMs = -1;
			mTimer.Elapsed += new ElapsedEventHandler(TimerElapsed);
			mTimer.Interval = 1000;
			// The keep-alive timer runs from construction, but TimerElapsed returns at once while
			// ns is still null.
			mTimer.Enabled = true;
			mDisconnectMirrorTimer.Elapsed += new ElapsedEventHandler(UpdateMirrorToDisconnect);
			// Enabling starts the countdown now, so UpdateMirrorToDisconnect also runs once 10 s
			// after construction; AutoReset false makes each later Start fire only once.
			mDisconnectMirrorTimer.Enabled = true;
			mDisconnectMirrorTimer.AutoReset = false;
			mRemotePort = port;
			// IPAddress.Parse throws FormatException on a malformed address, before either window
			// is set up.
			mRemoteIp = IPAddress.Parse(ip);
			mRemotePort = port;
			if (null != mNotificationWindow)
			{
				mNotificationWindow.Reset();
			}
			else
			{			
				// WPF windows must be created on the UI thread. Invoke blocks until the window
				// exists, so the static field is set before Start subscribes to its events.
				Application.Current.Dispatcher.Invoke(() =>
				{
				       mNotificationWindow = new NotificationWindow();
			    });
			}

			if (null != mNotificationHistoryWindow)
			{
				mNotificationHistoryWindow.Reset();
			}
			else
			{
				Application.Current.Dispatcher.Invoke(() =>
				{
				       mNotificationHistoryWindow = new NotificationHistoryWindow();
			    });
			}

		}
		public void Start()
		{
                // The PC ID is captured here because the handshake sends it as the PC_ID frame.
                mPCID = ConnectionManager.m_PCID;
			mIsReveiveThreadStart = true;
			// Thread creation and every event subscription happen together. Stop removes the
			// subscriptions and nulls mReceiveThread, so each Start after a Stop subscribes
			// exactly once again.
			if (null == mReceiveThread)
			{
                    BRIVERIADebug.WriteLine(LogType.Info, "NotificationThread: Start(), mReceiveThread == null, new mReceive Thread");
				mReceiveThread = new Thread(this.ReceiveThreadProc);
				mReceiveThread.Start();
				NotificationReminder.ReminderWindowActivated += OnReminderWindowActivated;
				mNotificationWindow.ShowReminderWindowEvent += OnShouldShowReminderWindow;
				mNotificationWindow.NotificationClick += onNotificationClick;
			    mNotificationHistoryWindow.NotificationHistoryClick += onNotificationClick;
				mNotificationHistoryWindow.onNotificationHistoryEmpty += onNotificationHistoryEmpty;
				BriveriaAnalytics.UpdateGAtoNotificationThread += new BriveriaAnalytics.UpdateGAEvent(sendGAEvent);
			}
			else
			{
                BRIVERIADebug.WriteLine(LogType.Info,"mReceiveThread != null ,Notification thread: already connected");
			}
		}

		/// <summary>
		/// Unsubscribes handlers, tells the peer to stop and clears the run flag. It does not wait
		/// for the receive thread, which exits on its own once its blocked read returns.
		/// </summary>
		public void Stop()
		{
			mNotificationWindow.NotificationClick -= onNotificationClick;
			mNotificationWindow.ShowReminderWindowEvent -= OnShouldShowReminderWindow;
			mNotificationHistoryWindow.NotificationHistoryClick -= onNotificationClick;
			mNotificationHistoryWindow.onNotificationHistoryEmpty -= onNotificationHistoryEmpty;
			// The history window belongs to the UI thread, so Hide must run through the
			// dispatcher.
			Application.Current.Dispatcher.Invoke(() =>
			{
				mNotificationHistoryWindow.Hide();
			});
			NotificationReminder.ReminderWindowActivated -= OnReminderWindowActivated;
			BriveriaAnalytics.UpdateGAtoNotificationThread -= new BriveriaAnalytics.UpdateGAEvent(sendGAEvent);
			// Once this handler is detached, the 10 s restart at the end of ReceiveThreadProc
			// fires with nothing attached, so the mirror state check is left out for a session
			// ended through Stop.
			mDisconnectMirrorTimer.Elapsed -= new ElapsedEventHandler(UpdateMirrorToDisconnect);
            try
            {
                // STOP_THREAD goes out as a type byte with a zero length. A write error is logged
                // and shutdown continues.
                if (null != ns)
                {
                    BRIVERIADebug.WriteLine(LogType.Info, "Notification thread:if (null != ns), send stop thread to android");
                    WriteStringToNetStream( NotificationType.STOP_THREAD,null);
                }
            }catch (Exception e)
            {
                BRIVERIADebug.WriteLine(LogType.Error, "Notification thread: send stop thread failed" + e.ToString());
            }
			// The receive loop is usually blocked in ReadByte, so it sees this only after the next
			// byte arrives or the stream ends.
			mIsReveiveThreadStart = false;
			if (null != mReceiveThread)
			{
				// Only the reference is dropped; the thread keeps running until its loop exits.
				mReceiveThread = null;
                BRIVERIADebug.WriteLine(LogType.Info,"Notification thread: Set  mReceiveThread = null");
			}
		}

		/// <summary>
		/// Runs on its own thread for one connection: connect, handshake, frame loop, then cleanup
		/// that reports NOTI_THREAD_STOP to the main window. Any exception in the handshake or loop
		/// is logged and leads to the same cleanup.
		/// </summary>
		private void ReceiveThreadProc()
		{
			// Locals that collect one notification across frames. After NOTI_END, actions is set
			// to null and rebuilt by the next NOTI_ACTION_TITLE, so an array handed to the windows
			// is never refilled.
			NotificationAction[] actions = new NotificationAction[3];
			int actionsCount = 0;
			string title = null;
			string text = null;
			int textCount = 0;
			string packageName = null;
			string appName = null;
			int id = 0;
			int type;
			byte[] data;
			int size;
			int read;
			// Kept across frames; NOTI_POSTED or NOTI_REMOVED sets it, and NOTI_END reads it.
			NotificationMessage notiType = NotificationMessage.NOTI_POSTED;
			MemoryStream icon = null;
			actionsCount = 0;
			var remoteEndPoint = new IPEndPoint(mRemoteIp, mRemotePort);
			TcpClient tcpClient = new TcpClient();
				if (tcpClient.Connected)
				{
                BRIVERIADebug.WriteLine(LogType.Info, "Notification thread: already connected");
                    tcpClient.Client.Disconnect(true);                 
				}
			// Up to 10 attempts with a 1 s sleep after each failure, so roughly 10 seconds before
			// giving up.
			int retryCount = 0;
			do
			{
				try
				{
                    BRIVERIADebug.WriteLine(LogType.Info, "Notification thread: connect to " + mRemoteIp + ":" + mRemotePort);
					tcpClient.Connect(remoteEndPoint);
				}
				catch (Exception e)
				{
					BRIVERIADebug.WriteLine(LogType.Error,"Notification thread: connect failed"+e.ToString());
					if (ConnectionManager.m_ConnectInfo != null)
					{
						BRIVERIADebug.WriteLine(LogType.Error, "check uuid is "+ConnectionManager.m_ConnectInfo.UUID);
					}
					// A mirror launch is requested only when ConnectionManager reports no
					// connection and the link is via USB or has no UUID.
					if(!ConnectionManager.IsConnected())
					{
					
						if (ConnectionManager.m_ConnectInfo != null)
						{
		
							 if(ConnectionManager.m_ConnectInfo.ViaUSB)
								SendLaunchMirror(true);
							 else if (ConnectionManager.m_ConnectInfo.UUID == null)
							    SendLaunchMirror(true);
							
						}
					}
					Thread.Sleep(1000);
				}
				// Counts every attempt, successful or not; the loop ends on connect or after the
				// tenth try.
				retryCount++;
			} while(!tcpClient.Connected && retryCount < 10);

			if (tcpClient.Connected)
			{
                BRIVERIADebug.WriteLine(LogType.Info, "Notification thread: " + mRemoteIp + ":" + mRemotePort + " connected");
			}
			else
			{
                BRIVERIADebug.WriteLine(LogType.Info, "Notification thread: connect failed");
				ConnectionManager.UpdateFunctionState(ConnectionManager.FunctionType.Fun_Notification, ConnectionManager.FunctionConnectState.DISCONNECTED);
				SendMessageToMainWindow(NotificationMessage.NOTI_THREAD_STOP);
				tcpClient.Close();
				mTimer.Stop();
				return;
			}
			// Cleared first so writers on other threads see null until the real stream exists.
			ns = null;
            try
            {
                ns = tcpClient.GetStream();
                BRIVERIADebug.WriteLine(LogType.Info, "NotificationThread: mIsAndroidOldVersion:" + ConnectionManager.mIsAndroidOldVersion);
                // The handshake runs only for peers not marked old. Its reads are bounded by a
                // 2000 ms receive timeout, and the timeout is then set to 0, meaning reads block
                // with no limit.
                if (!ConnectionManager.mIsAndroidOldVersion)
                {
                    tcpClient.ReceiveTimeout = 2000;
                    SendPCNameToEnableConnect(tcpClient);
                    tcpClient.ReceiveTimeout = 0;
                }

                // Keep-alives start only after a successful handshake.
                if (mIsReveiveThreadStart && tcpClient.Connected)
                {
                    mTimer.Start();
                }
				while (mIsReveiveThreadStart && tcpClient.Connected)
				{
                    // ReadByte returns -1 at end of stream, which ends the loop normally.
                    type = ns.ReadByte();
                    data =new byte[4];

                        
                        if (-1 == type)
					    {
						    BRIVERIADebug.WriteLine(LogType.Info, "NotificationThread: receive:" + type);
						    break;
					    }
				        else if (NotificationType.STOP_THREAD == type)
                        {
                            BRIVERIADebug.WriteLine(LogType.Info, "receive stop message");
                            break;
                        }
                        // The 4-byte length is decoded by TransferUtils.byteArrayToInt.
                        ns.Read(data, 0, 4);
					    size = TransferUtils.byteArrayToInt(data);
					    // Read may return fewer bytes than asked, so the payload is read in a
					    // loop. For size 10, a first read of 6 leaves read at 4, and the second
					    // read fills offset 6. A read of 0 throws EndOfStreamException.
					    var headbuf = new byte[size];
					   read=size;
					    while(read>0)
					    {
					       int readedPer = ns.Read(headbuf, size-read,read);
					       if (readedPer <= 0)
					           throw new EndOfStreamException();
					       read-=readedPer;
					    }
				    BRIVERIADebug.WriteLine(LogType.Info, "notification type: " + type);
                    switch (type)
						{
                        // POSTED and REMOVED only set notiType; the work happens at NOTI_END.
                        case NotificationType.NOTI_POSTED:
								notiType = NotificationMessage.NOTI_POSTED;
								break;
                          case NotificationType.NOTI_REMOVED:
                                            notiType = NotificationMessage.NOTI_REMOVED;
								break;
                        // The payload is the package name. Two 4-byte values follow outside the
                        // length: the first is read and dropped, the second becomes the
                        // notification id.
                        case NotificationType.NOTI_APP_INFO:
							 packageName = Encoding.UTF8.GetString(headbuf, 0, size);
							 ns.Read(data, 0, 4);
							ns.Read(data, 0, 4);
							id = TransferUtils.byteArrayToInt(data);
							break;
					    case NotificationType.NOTI_TITLE:
							 title = Encoding.UTF8.GetString(headbuf, 0, size);
							    title = title.Trim();
							break;
					    // Each text frame is prepended. For frames "a" then "b", text becomes
					    // "b\na", and textCount of 2 selects NoWrap at NOTI_END.
					    case NotificationType.NOTI_TEXT:
							 string s = Encoding.UTF8.GetString(headbuf, 0, size);
							s = s.Trim();
							 text = (text == null) ? s : (s + "\n" + text);						
							 textCount++;
							break;
					    case NotificationType.NOTI_APP_NAME:
							appName =  Encoding.UTF8.GetString(headbuf, 0, size);
							 appName = appName.Trim();
							break;
					// Raw icon bytes are kept in a stream and decoded only at NOTI_END.
					case NotificationType.NOTI_APP_ICON:
									icon = new MemoryStream();
									icon.Write(headbuf, 0, size);
									break;
					    // Slots fill in arrival order into a three-entry array; the count resets
					    // only at NOTI_END.
					    case NotificationType.NOTI_ACTION_TITLE:
									if (null == actions)
									{
										actions = new NotificationAction[3];
										actionsCount = 0;
									}
									actions[actionsCount] = new NotificationAction(Encoding.UTF8.GetString(headbuf, 0, size));
									actionsCount++;
								break;
					    // An action icon applies to the most recent action title. Freezing lets
					    // the image be used on the UI thread even though it was built on this one.
					    case NotificationType.NOTI_ACTION_ICON:
									BRIVERIADebug.WriteLine(LogType.Info, "action" + (actionsCount - 1) + " data.size = " + headbuf.Length);
									actions[actionsCount - 1].icon = ConvertByteArratToBitmapImage(headbuf);
									actions[actionsCount - 1].icon.Freeze();
								break;
			            // Ends a notification. A post is shown only if BlockList does not block
			            // the package; a removal is applied to both windows. Every collected field
			            // is then reset for the next notification.
			            case NotificationType.NOTI_END:
								if ((notiType == NotificationMessage.NOTI_POSTED) && (!BlockList.IsAppBlock(packageName)))
								{
									BitmapImage icon_img = null;
									// The image is built from the collected bytes and frozen so
									// the dispatcher thread can use it.
									if (null != icon)
									{
										icon.Position = 0;
                                        BRIVERIADebug.WriteLine(LogType.Info, "ms.Length = " + icon.Length);
										icon_img = new BitmapImage();
										icon_img.BeginInit();
										icon_img.StreamSource = icon;
										icon_img.EndInit();
										icon_img.Freeze();
									}
									// Invoke blocks this thread until both windows are updated, so
									// the locals are not reset while the UI still reads them.
									Application.Current.Dispatcher.Invoke(() =>
									{
										// Missing fields fall back: app name and title to the
										// package name, text to the IDS_DEFAULT_NOTIFICATION_TEXT
										// resource. The block-app text appears only when an app
										// name is known.
										mNotificationWindow.AddNotification(new NotificationInfo()
										{
											PackageName = packageName,
											Id = id,
											AppName = appName == null ? packageName : appName,
											HasAppName = (appName == null) ? false : true,
											NotifyTitle = (title == null) ? packageName : title,
											NotifyText = (text == null) ? (Application.Current.FindResource("IDS_DEFAULT_NOTIFICATION_TEXT") as string) : text,
											ShouldWrap = (textCount > 1) ? TextWrapping.NoWrap : TextWrapping.Wrap,
											IsDisableViewShow = (appName == null) ? Visibility.Collapsed : Visibility.Visible,
											DisableAppNotifyText = (appName == null) ? null : string.Format(Application.Current.FindResource("IDS_STOP_SHOWING_NOTIFICATION") as string, appName)
										}, icon_img, actions);
										// The history entry matches the popup and adds the local
										// time when it was received.
										mNotificationHistoryWindow.UpdateNotificationHistory(new NotificationHistoryInfo()
										{
											PackageName = packageName,
											Id = id,
											AppName = appName == null ? packageName : appName,
											HasAppName = (appName == null) ? false : true,
											NotifyTitle = (title == null) ? packageName : title,
											NotifyText = (text == null) ? (Application.Current.FindResource("IDS_DEFAULT_NOTIFICATION_TEXT") as string) : text,
											ShouldWrap = (textCount > 1) ? TextWrapping.NoWrap : TextWrapping.Wrap,
											NotifyTime = DateTime.Now.ToString("yyyy/MM/dd HH:mm"),
											IsDisableViewShow = (appName == null) ? Visibility.Collapsed : Visibility.Visible,
											DisableAppNotifyText = (appName == null) ? null : string.Format(Application.Current.FindResource("IDS_STOP_SHOWING_NOTIFICATION") as string, appName)
										}, icon_img, actions);
										SendMessageToMainWindow(NotificationMessage.NOTI_SHOW_HISTORY_ITEM);
									});
                                    
                                    BRIVERIADebug.WriteLine(LogType.Info, "notification posted: " + packageName + ", " + id);
								}
								else if (notiType == NotificationMessage.NOTI_REMOVED)
								{
									Application.Current.Dispatcher.Invoke(() =>
									{
										mNotificationWindow.RemoveNotification(packageName, id);
										mNotificationHistoryWindow.RemoveNotification(packageName, id);
									});
                                    BRIVERIADebug.WriteLine(LogType.Info,"notification removed: " + packageName + ", " + id);
								}
								title = null;
								text = null;
								textCount = 0;
								packageName = null;
								appName = null;
								id = 0;
								icon = null;
								actions = null;
								actionsCount = 0;
								break;
					    // Sync frames reuse the same locals; SYNC_END logs the app and clears the
					    // name fields.
					    case NotificationType.SYNC_APP_INFO:
									packageName = Encoding.UTF8.GetString(headbuf, 0, size);
								break;
				     	case NotificationType.SYNC_APP_NAME:
									appName = Encoding.UTF8.GetString(headbuf, 0, size);
									appName = appName.Trim();
								break;
					      // The icon payload is followed by a second length-prefixed block holding
					      // the package name. That name becomes the file name under
					      // BlockList.GetIconPath(), and it is written only when IsPlainFileName
					      // accepts it.
					      case NotificationType.ICON_REPLY:
					      case NotificationType.SYNC_APP_ICON:
									icon = new MemoryStream();
									icon.Write(headbuf, 0, size);
								 data = new byte[4];
								ns.Read(data, 0, 4);
								size = TransferUtils.byteArrayToInt(data);
								 headbuf = new byte[size];
							   read=size;
							    while(read>0)
							    {
							       int readedPer = ns.Read(headbuf, size-read,read);
							       if (readedPer <= 0)
							           throw new EndOfStreamException();
							       read-=readedPer;
							    }
								 packageName = Encoding.UTF8.GetString(headbuf, 0, size);
								if (IsPlainFileName(packageName))
								{
									using (var iconStream = new FileStream(BlockList.GetIconPath() + packageName, FileMode.Create, FileAccess.Write))
									{
										icon.WriteTo(iconStream);
									}
								}
								else
								{
									BRIVERIADebug.WriteLine(LogType.Error, "NotificationThread: invalid icon name: " + packageName);
								}
								icon.Close();
								break;
			            case NotificationType.SYNC_DISABLE_APP_INFO:
								packageName = Encoding.UTF8.GetString(headbuf, 0, size);
								break;
			            case NotificationType.SYNC_END:
                                    BRIVERIADebug.WriteLine(LogType.Info, appName == null ? packageName : appName);				
								packageName = null;
								appName = null;
								break;
					    // Saves a screenshot streamed as SCREENSHOT_DATA frames into the folder
					    // from RegistryUtil.GetSaveFilePath(), creating the folder if needed, then
					    // shows it in a dialog.
					    case NotificationType.SCREENSHOT_NAME:
								    string screenshotfile = Encoding.UTF8.GetString(headbuf, 0, size);
								    string screenshotpath = RegistryUtil.GetSaveFilePath();
								    screenshotfile = screenshotfile.Trim();
								    // A trailing backslash is added so the folder and file name
								    // can be joined by concatenation.
								    if (screenshotpath[screenshotpath.Length-1] != '\\')
					                	screenshotpath = screenshotpath+'\\';
								    BRIVERIADebug.WriteLine(LogType.Info, "save screenshot path:" + screenshotpath);
								    if (!System.IO.Directory.Exists(screenshotpath))
					                 {
					                    BRIVERIADebug.WriteLine(LogType.Info, "directory not exist, create data directory");
					                    System.IO.Directory.CreateDirectory(screenshotpath);
					                 }
								    // For a valid name, a free file name is found by numbering. If
								    // "shot.png" and "shot(1).png" exist, the loop yields
								    // "shot(2).png"; the base and extension always come from the
								    // received name.
								    bool validScreenshotName = IsPlainFileName(screenshotfile);
								    if (validScreenshotName)
								    {
								        int fileNum = 1;
								        int dotPos = screenshotfile.LastIndexOf(".");
								        string extension = (dotPos == -1) ? "" : screenshotfile.Substring(dotPos);
								        string filename = screenshotfile.Substring(0, (dotPos == -1) ? screenshotfile.Length : dotPos);
								        while ((new FileInfo(screenshotpath + screenshotfile)).Exists)
				                         {
				                             screenshotfile = filename + "(" + fileNum + ")" + extension;
					                        fileNum++;
				                         }
								    }
								    else
								    {
								        BRIVERIADebug.WriteLine(LogType.Error, "NotificationThread: invalid screenshot name: " + screenshotfile);
								    }
								    // With an invalid name, fs is null, but the data frames are
								    // still read and discarded so the stream stays aligned on
								    // frame boundaries.
								    FileStream fs = validScreenshotName ? new FileStream(screenshotpath + screenshotfile, FileMode.Create) : null;
					                    data = new byte[4];
								    try
								    {
								    // The loop ends at the first type byte other than
								    // SCREENSHOT_DATA, and that byte has already been consumed.
								    while (ns.ReadByte() == NotificationType.SCREENSHOT_DATA)
					                    {
				                           ns.Read(data, 0, 4);
				                           size = TransferUtils.byteArrayToInt(data);
				                            headbuf = new byte[size];
												   read=size;
												    while(read>0)
												    {
												       int readedPer = ns.Read(headbuf, size-read,read);
												       if (readedPer <= 0)
												           throw new EndOfStreamException();
												       read-=readedPer;
												    }
											if (fs != null)
												fs.Write(headbuf, 0, size);
				                       }
								    }
								    finally
								    {
								        if (fs != null)
								            fs.Close();
								    }
								    // The dialog is opened from a new thread, so this Invoke does
								    // not block the receive loop.
								    if (fs != null)
								    {
								        new Thread(()=>
								        {
									        Application.Current.Dispatcher.Invoke(()=>
									        {
										        ScreenShotDialog screenShotDialog = new ScreenShotDialog(screenshotpath + screenshotfile);	
								                 if (screenShotDialog.IsInitialized)
								                 {
								                    screenShotDialog.Show();
								                 }
									        });
								        }).Start();
								    }
								    fs = null;
					                // Reads the 4-byte length of the frame whose type byte ended
					                // the data loop.
					                ns.Read(data, 0, 4);
					            break;
				    	// During suspend, keep-alives slow to every 30 minutes. The reply is
				    	// written under the stream lock so it cannot interleave with a keep-alive
				    	// from the timer thread.
				    	case NotificationType.SUSPEND_START_REQUEST:                      
									BRIVERIADebug.WriteLine(LogType.Info, "receive command: suspend_start");
                                    mTimer.Stop();
                                    mTimer.Interval = 1800000; // 30 min
                                    mTimer.Start();
                                    lock (ns)
									{
					                   	ns.WriteByte(NotificationType.SUSPEND_START_REPLY);
					                   	ns.Write(TransferUtils.intToByteArray(4), 0, 4);
					                   	ns.Write(TransferUtils.intToByteArray(0), 0, 4);
                                    }
                                    break;
						// Restores the 1000 ms keep-alive interval and acknowledges.
						case NotificationType.SUSPEND_STOP_REQUEST:
									BRIVERIADebug.WriteLine(LogType.Info, "receive command: suspend_stop");
                                    mTimer.Stop();
                                    mTimer.Interval = 1000;
                                    mTimer.Start();
                                    lock (ns)
									{
					                   	ns.WriteByte(NotificationType.SUSPEND_STOP_REPLY);
					                   	ns.Write(TransferUtils.intToByteArray(4), 0, 4);
					                   	ns.Write(TransferUtils.intToByteArray(0), 0, 4);
                                    }
								break;
						// Ignored types still had their payload read above, so skipping them keeps
						// the stream aligned.
						case NotificationType.ENABLE_APP_NOTI:
								break;
                                        case NotificationType.DISABLE_APP_NOTI:
                                break;
				        case NotificationType.MANUFACTURER:
			                break;
					   // The payload is an int feature set stored in the registry. The
					   // notification function is marked CONNECTED here, on this frame, not when
					   // the socket connects.
					   case GAType.GA_PC_SUPPORT:
								int andfeature = TransferUtils.byteArrayToInt(headbuf);
								RegistryUtil.SetGAFeatureSet(andfeature);
								BriveriaAnalytics.UpdateGAEventFromOther(GAType.GA_PC_SUPPORT, "");
                                ConnectionManager.UpdateFunctionState(ConnectionManager.FunctionType.Fun_Notification, ConnectionManager.FunctionConnectState.CONNECTED);
							break;
					   case NotificationType.FEATURE_SET:
								int androidFeature = TransferUtils.byteArrayToInt(headbuf);
								BRIVERIADebug.WriteLine(LogType.Info, "Receive android features: " + androidFeature);
								RegistryUtil.SetAndroidFeatureSet(androidFeature);
							break;
                        // A UUID from the peer is stored as trusted and copied into the connect
                        // info only when the link is via USB.
                        case NotificationType.UUID_USB:
                            {
                                String uuidUSB = Encoding.UTF8.GetString(headbuf, 0, size);
                                uuidUSB = uuidUSB.Trim();
                                if (ConnectionManager.m_ConnectInfo.ViaUSB)
                                {
                                    BRIVERIADebug.WriteLine(LogType.Info, "NotificationThread: NotificationType.UUID_USB:" + uuidUSB);
                                    RegistryUtil.setTrustedWiFiUUID(uuidUSB);
                                    ConnectionManager.m_ConnectInfo.UUID = uuidUSB;
                                }
                            }
                            break;
					default:
							break;
					}	
				}
               // Peers marked old are sent STOP_THREAD when the loop ends.
               if (ConnectionManager.mIsAndroidOldVersion)
                {
                    BRIVERIADebug.WriteLine(LogType.Info, "NotificationThread: send stop message");
                    WriteStringToNetStream(NotificationType.STOP_THREAD, null);
                }
			}
			catch (Exception e)
			{
				BRIVERIADebug.WriteLine(LogType.Info, "NotificationThread: ReceiveThreadProc ex:"+e.ToString());
			}
			// Cleanup always runs: close the stream, mark notification disconnected, restart the
			// 10 s mirror check, report NOTI_THREAD_STOP, stop keep-alives, then abort this
			// thread.
			Thread.Sleep(1000);
			if (ns != null)
			{
                BRIVERIADebug.WriteLine(LogType.Info, "NotificationThread: ns.Close.");
				ns.Close();
				ns = null;
			}
                BRIVERIADebug.WriteLine(LogType.Info, "NotificationThread: close tcp client");
            tcpClient.Client.Close();
			// Marking disconnected before restarting the timer means UpdateMirrorToDisconnect sees
			// the DISCONNECTED state when it fires 10 s later.
			ConnectionManager.UpdateFunctionState(ConnectionManager.FunctionType.Fun_Notification, ConnectionManager.FunctionConnectState.DISCONNECTED);
			mDisconnectMirrorTimer.Stop();
			mDisconnectMirrorTimer.Start();
			SendMessageToMainWindow(NotificationMessage.NOTI_THREAD_STOP);
			mTimer.Stop();
            Thread.CurrentThread.Abort();
            BRIVERIADebug.WriteLine(LogType.Info, "NotificationThread: stop thread");
            
		}

		/// <summary>
		/// Handshake before the frame loop. It sends PC_NAME and PC_ID, then reads replies until
		/// ALLOW_CONNECT, NOT_ALLOW_CONNECT or two failed rounds. Only ALLOW_CONNECT leaves the
		/// socket open. An exception is logged, may request a mirror launch, and calls Stop.
		/// </summary>
		public void SendPCNameToEnableConnect(TcpClient tcpClient)
		{
			BRIVERIADebug.WriteLine(LogType.Debug, "Notification Thread: PC name is " + Environment.MachineName);
			try
			{
				int count = 0;
				bool connected = false;
				// Rounds ending in end of stream or an unknown type add to count, so at most two
				// such failures are allowed; NOTI_FIRST_VER does not count.
				while (mIsReveiveThreadStart && tcpClient.Connected && count < 2)
				{
				BRIVERIADebug.WriteLine(LogType.Info," Retry count:" + count);
				if ( null == ns)
				{
					BRIVERIADebug.WriteLine(LogType.Info, " SendPCNameToEnableConnect, ns == null");
					continue;
				}	
						BRIVERIADebug.WriteLine(LogType.Info, "Check if has pclink manager" + ConnectionManager.m_hasPCLinkManager);
					// Name and ID are sent only while no PCLinkManager is known. After
					// NOTI_FIRST_VER sets one, later rounds just read the next reply.
					if (!ConnectionManager.m_hasPCLinkManager)
					{
					    WriteStringToNetStream( NotificationType.PC_NAME, Environment.MachineName);
						WriteStringToNetStream( NotificationType.PC_ID, mPCID);
						BRIVERIADebug.WriteLine(LogType.Info, "After Send PC Name & PC_ID, ns.ReadByte()");
					}
					// Under the 2000 ms timeout set by the caller, a silent peer makes this read
					// throw, which goes to the catch below.
					int type= ns.ReadByte();
					BRIVERIADebug.WriteLine(LogType.Info, "After ns.ReadByte()");
					// Once the first byte has arrived, the timeout is removed, so this payload and
					// later rounds block with no limit.
					tcpClient.ReceiveTimeout = 0;
					byte[] data =new byte[4];
                    if (-1 == type)
                    {
                        BRIVERIADebug.WriteLine(LogType.Info, "After Send PC Name, NotificationThread: receive:" + type);
                        count = count + 1;
                        Thread.Sleep(1000);
                        continue;
                     }

					ns.Read(data, 0, 4);
					int size = TransferUtils.byteArrayToInt(data);
					byte[] headbuf = new byte[size];
					int read=size;
					while(read>0)
					{
					int readedPer = ns.Read(headbuf, size-read,read);
					if (readedPer <= 0)
					    throw new EndOfStreamException();
					   read-=readedPer;
					}
					if (NotificationType.NOTI_FIRST_VER == type)
					{
                        BRIVERIADebug.WriteLine(LogType.Info, "Notification thread: After Send PC Name, receive NOTIFICATION FIRST VER");
						ConnectionManager.m_PCLinkManagerState = Encoding.UTF8.GetString(headbuf, 0, size);
						BRIVERIADebug.WriteLine(LogType.Info, "Android send PCLinkManagerState = " + ConnectionManager.m_PCLinkManagerState);
						// Only the exact strings "LOLLIPOP" or "KITKAT" set m_hasPCLinkManager;
						// any other state clears it.
						if (ConnectionManager.m_PCLinkManagerState.Equals("LOLLIPOP") || ConnectionManager.m_PCLinkManagerState.Equals("KITKAT"))
						{
							ConnectionManager.m_hasPCLinkManager = true;
							BRIVERIADebug.WriteLine(LogType.Info, "Is Briveria Device, m_isBriveria = true;");
						}
						else
						{
							ConnectionManager.m_hasPCLinkManager = false;
							BRIVERIADebug.WriteLine(LogType.Info, "Is Briveria Device, m_isBriveria = false;");
						}
							tcpClient.ReceiveTimeout = 0;
					}
					else if (NotificationType.NOT_ALLOW_CONNECT == type)
					{
                        BRIVERIADebug.WriteLine(LogType.Info, "Notification thread: After Send PC Name, receiveNotAllow_Connect");
						String isRemberChoose = Encoding.UTF8.GetString(headbuf, 0, size);
						String uuid = "";
						if (ConnectionManager.m_ConnectInfo.UUID != null)
						{
							uuid = ConnectionManager.m_ConnectInfo.UUID;
						}
                        BRIVERIADebug.WriteLine(LogType.Info, "NotificationThread: UUID saved now is :[" + RegistryUtil.GetTrustedWiFiUUID() + "].");
                        BRIVERIADebug.WriteLine(LogType.Info, "NotificationThread: try to saved UUID :[" + uuid + "].");
						if (isRemberChoose.Equals("true"))
						{
							RegistryUtil.setTrustedWiFiModel(ConnectionManager.m_ConnectInfo.Model);
                            RegistryUtil.setTrustedWiFiUUID(uuid);
                            BRIVERIADebug.WriteLine(LogType.Info, "NotificationThread: Set trust wifi model: " + ConnectionManager.m_ConnectInfo.Model);
						}
						else if (isRemberChoose.Equals("false"))
						{
                            BRIVERIADebug.WriteLine(LogType.Info, "NotificationThread: Remove!! Trusted WiFi Model:" + ConnectionManager.m_ConnectInfo.Model);
							if(RegistryUtil.removeTrustedWiFiUUID(uuid))
							{
							    BRIVERIADebug.WriteLine(LogType.Info, "UUID Remove success or no saved UUID, now try remove trusted WiFi Model:");
							    RegistryUtil.removeTrustedWiFiModel(ConnectionManager.m_ConnectInfo.Model);
							}
						}							
						break;
					}
					else
					{
                        BRIVERIADebug.WriteLine(LogType.Info, "notification type: " + type);
						// Applies the same trust handling as a refusal, then reports
						// NOTI_CONNECTED and decides whether to open the mirror.
						if (NotificationType.ALLOW_CONNECT == type)
						{
                            BRIVERIADebug.WriteLine(LogType.Info, "NotificationThread: Allow Connected");
							String isRemberChoose = Encoding.UTF8.GetString(headbuf, 0, size);
							String uuid = "";
							if (ConnectionManager.m_ConnectInfo.UUID != null)
							{
								uuid = ConnectionManager.m_ConnectInfo.UUID;
							}
                            BRIVERIADebug.WriteLine(LogType.Info, "NotificationThread: UUID saved now is :[" + RegistryUtil.GetTrustedWiFiUUID() + "].");		
							BRIVERIADebug.WriteLine(LogType.Info, "NotificationThread: try to saved UUID :[" + uuid + "].");							
							if (isRemberChoose.Equals("true"))
							{
								RegistryUtil.setTrustedWiFiModel(ConnectionManager.m_ConnectInfo.Model);
                                RegistryUtil.setTrustedWiFiUUID(uuid);
                                BRIVERIADebug.WriteLine(LogType.Info, "NotificationThread: Set trust wifi model: " + ConnectionManager.m_ConnectInfo.Model);
							}
							else if (isRemberChoose.Equals("false"))
							{
                                BRIVERIADebug.WriteLine(LogType.Info, "NotificationThread: Remove!! Trusted WiFi Model:" + ConnectionManager.m_ConnectInfo.Model);
								if(RegistryUtil.removeTrustedWiFiUUID(uuid))
								{
							        BRIVERIADebug.WriteLine(LogType.Info, "UUID Remove success or no saved UUID, now try remove trusted WiFi Model:");
							        RegistryUtil.removeTrustedWiFiModel(ConnectionManager.m_ConnectInfo.Model);
								}
							}							
							SendMessageToMainWindow(NotificationMessage.NOTI_CONNECTED);
							
							// For both USB and Wi-Fi, auto connection off means launch. Auto
							// connection on means launch only if the launch-mirror-first setting
							// is set. A connection started by a click always launches.
							bool autoLaunch = false;
							if (ConnectionManager.m_ConnectInfo.ViaUSB)
							{
								if(RegistryUtil.IsAutoConnectionUsb())
								{
									if(RegistryUtil.IsLaunchMirrorFirstUsb())
									autoLaunch = true;
								}else autoLaunch = true;

							}
							else
							{
								if(RegistryUtil.IsAutoConnectionWifi())
								{
									if(RegistryUtil.IsLaunchMirrorFirstWifi())
									autoLaunch = true;
								}else autoLaunch = true;
							}
							if(ConnectionManager.mIsConnectViaClick)
							    autoLaunch = true;
                            BRIVERIADebug.WriteLine(LogType.Info,"onUpdateTargetDeviceInfo: mIsConnectViaClick ="+ConnectionManager.mIsConnectViaClick);
							if (autoLaunch)
							{
								// The mirror opens only with a PCLinkManager, and only via USB or
								// in "LOLLIPOP" state; otherwise a cannot-connect dialog is shown.
								if (ConnectionManager.m_hasPCLinkManager)
								{
									if (ConnectionManager.m_ConnectInfo.ViaUSB || ConnectionManager.m_PCLinkManagerState.Equals("LOLLIPOP"))
									{
										BRIVERIADebug.WriteLine(LogType.Info, "NotificationThread: Launch mirror first");
										ConnectionManager.LaunchMirrorWnd(true, 0);
									}
									else
									{
										BRIVERIADebug.WriteLine(LogType.Info, "Connect via Wi-Fi by kitkat, stop launch mirror");
										ConnectionManager.showCannotConnectMirrorDialog();
									}
								}
								else
								{
									BRIVERIADebug.WriteLine(LogType.Info, "Not briveria device, do not launch mirror");
								}
							}
							connected = true;
							break;
						}
						else
						{
							// Any other reply type counts as a failed round and waits 1 s.
							count = count + 1;
							Thread.Sleep(1000);
						}
					}
				}
				// Refused or failed: the socket is closed and NOTI_THREAD_STOP reported, then
				// control returns to ReceiveThreadProc.
				if (!connected)
				{
					tcpClient.Client.Close();
					SendMessageToMainWindow(NotificationMessage.NOTI_THREAD_STOP);
                    BRIVERIADebug.WriteLine(LogType.Info, "NotificationThread: ReceiveThreadProc SendPCNameToEnableConnect stop thread");
				    return;

                }
			}
			catch (Exception e)
			{
				BRIVERIADebug.WriteLine(LogType.Info, "NotificationThread: ReceiveThreadProc SendPCNameToEnableConnect ex:" + e.ToString());
				BRIVERIADebug.WriteLine(LogType.Error, "check uuid is "+ConnectionManager.m_ConnectInfo.UUID);
				if (!ConnectionManager.IsConnected())
				{
										
					// Same rule as a failed connect: launch the mirror only when not connected and
					// the link is via USB or has no UUID.
					if (ConnectionManager.m_ConnectInfo.ViaUSB)
					    SendLaunchMirror(true);
					else
					{
						if (ConnectionManager.m_ConnectInfo.UUID == null)
					    SendLaunchMirror(true);
					}
						
				}
				Stop();
			}
		}

		/// <summary>
		/// Rejects null, empty, "." and "..", and any character from Path.GetInvalidFileNameChars,
		/// which on Windows includes both path separators, so an accepted name has no directory
		/// part.
		/// </summary>
		private static bool IsPlainFileName(string name)
		{
			return !string.IsNullOrEmpty(name) && name != "." && name != ".."
				&& name.IndexOfAny(Path.GetInvalidFileNameChars()) < 0;
		}

		/// <summary>
		/// The memory stream stays the image source. Callers freeze the result before it reaches
		/// the UI thread.
		/// </summary>
		public BitmapImage ConvertByteArratToBitmapImage(byte[] image)
		{
			var bitmapImage = new BitmapImage();
			var mstream = new MemoryStream(image);
			bitmapImage.BeginInit();
			bitmapImage.StreamSource = mstream;
			bitmapImage.EndInit();
			return bitmapImage;
		}

		 /// <summary>
		 /// Writes one frame: type byte, 4-byte length and UTF-8 bytes, or a zero length for null.
		 /// The lock keeps frames from different threads from interleaving; a null stream means the
		 /// link is not up, and the call does nothing.
		 /// </summary>
		 private void WriteStringToNetStream(byte type ,String s)
		{
		    NetworkStream ns = this.ns;
		    if (ns == null)
				return;
		    lock (ns)
			{
				ns.WriteByte(type);
				if (s == null)
				{
					ns.Write(TransferUtils.intToByteArray(0), 0,4);
					return;
				}
				byte[] data = Encoding.UTF8.GetBytes(s);
				ns.Write(TransferUtils.intToByteArray(data.Length), 0,4);
				ns.Write(data, 0,data.Length);
			}

		}
		 
		  /// <summary>
		  /// Writes a string frame followed by an int outside its length, as NOTI_FEEDBACK needs.
		  /// Nothing is written when the string is null.
		  /// </summary>
		  private void WriteStringAndIntToNetStream(byte type ,String s, int i)
		{
		    NetworkStream ns = this.ns;
		    if (ns == null || s == null)
				return;
		    WriteStringToNetStream(type,s);
			lock (ns)
			{
				ns.Write(TransferUtils.intToByteArray(i), 0,4);
			}

		}
		  
		 /// <summary>
		 /// Writes a bare 4-byte int with no type byte, used to append the action index after a
		 /// feedback frame.
		 /// </summary>
		 private void WriteIntToNetStream(int i)
		{
		    NetworkStream ns = this.ns;
		    if (ns == null)
				return;
		    lock (ns)
			{
				ns.Write(TransferUtils.intToByteArray(i), 0,4);
			}

		}

		 /// <summary>
		 /// Handles clicks from both windows. Feedback sends NOTI_FEEDBACK with package name, id
		 /// and action index, and only when a mirror can be launched. Blocking an app sends
		 /// ICON_REQUEST. Any other message removes the entry from history.
		 /// </summary>
		 private void onNotificationClick(string packageName, int id, NotificationMessage msg, int index)
		{	
		 if (packageName == null || ns == null)
				return;
		    switch(msg)
		    {
		        case (NotificationMessage.NOTI_APP_FEEDBACK) :
					BRIVERIADebug.WriteLine(LogType.Info, "onNotificationClick, NOTI_APP_FEEDBACK:"+ packageName);
					if (ConnectionManager.m_hasPCLinkManager)
					{
						if (ConnectionManager.m_ConnectInfo.ViaUSB || ConnectionManager.m_PCLinkManagerState.Equals("LOLLIPOP"))
						{
							BRIVERIADebug.WriteLine(LogType.Info,"DoShowConnectDialogOrMirroring(). it's under connecting now and launch Mirror again...");
							BriveriaAnalytics.UpdateGAEventFromOther(GAType.GA_LAUNCH_NOTIFICATION, packageName);
				            WriteStringAndIntToNetStream(NotificationType.NOTI_FEEDBACK,packageName,id);
				            WriteIntToNetStream(index);
							SendMessageToMainWindow(NotificationMessage.NOTI_APP_FEEDBACK);
						}
						else
						{
							BRIVERIADebug.WriteLine(LogType.Info, "Connect via Wi-Fi by kitkat, stop launch mirror");
							ConnectionManager.showCannotConnectMirrorDialog();
						}

					}
					else
					{
						BRIVERIADebug.WriteLine(LogType.Info, "Not briveria device, do not launch mirror");
					}
			        break;	
		        // ICON_REPLY frames, handled in ReceiveThreadProc, save an icon file under
		        // BlockList.GetIconPath() named by package.
		        case(NotificationMessage.NOTI_STOP_APP_NOTI) :
					BriveriaAnalytics.UpdateGAEventFromOther(GAType.GA_BLOCK_NOTIFICATION, packageName);
					BRIVERIADebug.WriteLine(LogType.Info, "NOTI_STOP_APP_NOTI");
				    WriteStringToNetStream(NotificationType.ICON_REQUEST,packageName);
			        break;
		        default:
					mNotificationHistoryWindow.RemoveNotification(packageName, id);
			        break;
		    }
		}
		/// <summary>
		/// Forwards an analytics event as a frame whose type is the event byte; write errors are
		/// logged and swallowed so the caller is not affected.
		/// </summary>
		private void sendGAEvent(byte type, string data)
		{
			try{
				WriteStringToNetStream(type,data);
			}catch (Exception e)
			{
				BRIVERIADebug.WriteLine(LogType.Error, "sendGAEvent ex:"+e.ToString());
			}
		}

		 /// <summary>
		 /// Opening the reminder clears all reminders and shows the history window in their place.
		 /// </summary>
		 public void OnReminderWindowActivated(string packageName, int id)
		 {
		       BRIVERIADebug.WriteLine(LogType.Info,"OnReminderWindowActivated");
			BRIVERIADebug.WriteLine(LogType.Info, "Launch Notification History");
			NotificationReminder.CancelAll();
			mNotificationHistoryWindow.ShowHistory();
		 }
		/// <summary>
		/// A reminder is raised only when the history window is not both loaded and visible, so
		/// items already on screen are not shown twice.
		/// </summary>
		public void OnShouldShowReminderWindow(string packageName, int id, string title)
		{
			if (!(mNotificationHistoryWindow.IsLoaded && mNotificationHistoryWindow.IsVisible))
			{
				BRIVERIADebug.WriteLine(LogType.Info, "Notification History window is not showing, show reminder window");
				NotificationReminder.Notify(packageName, id, title);
			}
		}

		/// <summary>
		/// Tells the main window to hide its history item once the history has no entries.
		/// </summary>
		public void onNotificationHistoryEmpty()
		{
			SendMessageToMainWindow(NotificationMessage.NOTI_HIDE_HISTORY_ITEM);
		}

		/// <summary>
		/// Runs on a timer thread. It writes a single KEEP_ALIVE byte with no length under the
		/// stream lock. On a write error it closes the stream and stops the timer.
		/// </summary>
		private void TimerElapsed(object sender, ElapsedEventArgs e)
		{
		    NetworkStream ns = this.ns;
		    if (ns == null)
				return;
		    lock (ns)
			{
			try{
			    ns.WriteByte(NotificationType.KEEP_ALIVE);
			}catch (Exception e1)
			{
		        BRIVERIADebug.WriteLine(LogType.Info, "NotificationThread: ReceiveThreadProc ex:"+e1.ToString());
		        if (ns != null)
		        {
		            ns.Close();
			    }
				mTimer.Stop();
			}
			
		}
		}

		/// <summary>
		/// One-shot check 10 s after the notification link drops. If notification is still
		/// DISCONNECTED and mirror is CONNECTED, mirror is marked DISCONNECTED; a missing state
		/// object or a reconnected notification function leaves it unchanged.
		/// </summary>
		private void UpdateMirrorToDisconnect(object sender, ElapsedEventArgs e)
		{
			BRIVERIADebug.WriteLine(LogType.Info, "UpdateMirrorToDisconnect: Timer elapsed after notification disconnect 10 sec");
			if (ConnectionManager.m_FunctionState == null)
				return;
			if (ConnectionManager.m_FunctionState.NotificationEnabled != ConnectionManager.FunctionConnectState.DISCONNECTED)
				return;
			if (ConnectionManager.m_FunctionState.MirrorEnabled == ConnectionManager.FunctionConnectState.CONNECTED)
			{
				BRIVERIADebug.WriteLine(LogType.Info,"UpdateMirrorToDisconnect: Set Fun_Mirror to Disconnected.");
                ConnectionManager.UpdateFunctionState(ConnectionManager.FunctionType.Fun_Mirror, ConnectionManager.FunctionConnectState.DISCONNECTED);
			}
		}

		/// <summary>
		/// Sends a keep-alive at most once per 5000 ms. With the last ping at 10000 ms, a call at
		/// 14000 ms is skipped (difference 4000) and one at 15001 ms writes. The timestamp updates
		/// only after a successful write.
		/// </summary>
		public void ping()
		{
			long currentTimestampMs = DateTime.Now.Ticks / TimeSpan.TicksPerMillisecond;
			if (mPingTimestampMs == -1L || (currentTimestampMs - mPingTimestampMs) > kPingMinIntervalMs)
			{
				NetworkStream ns = this.ns;
				if (ns == null)
					return;
				lock (ns)
				{
					try
					{
						ns.WriteByte(NotificationType.KEEP_ALIVE);
						BRIVERIADebug.WriteLine(LogType.Info, "ping now!");
						mPingTimestampMs = currentTimestampMs;
					}
					catch (Exception e)
					{
						BRIVERIADebug.WriteLine(LogType.Info, "NotificationThread: ReceiveThreadProc ex:"+e.ToString());
						if (ns != null)
						{
							ns.Close();
						}
					}

				}
			}
		}

			
	}
}
