/*
 * Checks an update server for a newer build of this application and, if the user agrees,
 * downloads, unpacks and launches its installer. CheckforUpgrade reads the local file version,
 * then starts a BackgroundWorker. The worker refreshes the local video-config file and parses the
 * official XML, plus alpha and beta stage XMLs when the registry enables them. The completion
 * handler shows a verify dialog; accepting it starts the zip download, whose callback expands the
 * zip and hands the exe to a native installer before shutting the app down. All state is static,
 * guarded by one busy flag.
 */
using PCLinkService.Utility;
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows;
using PCLinkService.Common;
using System.Windows.Threading;
using System.Windows.Controls;

namespace PCLinkService
{
	class Upgrade
	{

        // XML Define  
        const string BRIVERIA_LINKRIM_XML_URL = @"/pub/BRIVERIA/LiveUpdate/Release/ZenFone/APP/LinkRim/PCLink.xml";
        /// <summary>
        /// Server-relative paths are appended to BRIVERIA_UPDATE_SERVER. The installer folder also
        /// holds the zip named by zip-path and the android config file, and each stage has the same
        /// layout in its own subfolder.
        /// </summary>
        const string BRIVERIA_LINKRIM_INSTALLER_URL = @"/pub/BRIVERIA/LiveUpdate/Release/ZenFone/APP/LinkRim/";

        #region -- Stage
        // ---------   Alpha stage  -----------
        const string BRIVERIA_LINKRIM_XML_ALPHA_STAGE_URL = @"/pub/BRIVERIA/LiveUpdate/Release/ZenFone/APP/LinkRim/Alpha_PCLink/PCLink.xml";
        const string BRIVERIA_LINKRIM_INSTALLER_ALPHA_STAGE_URL = @"/pub/BRIVERIA/LiveUpdate/Release/ZenFone/APP/LinkRim/Alpha_PCLink/";

        // ---------   Beta stage  -----------
        const string BRIVERIA_LINKRIM_XML_BETA_STAGE_URL = @"/pub/BRIVERIA/LiveUpdate/Release/ZenFone/APP/LinkRim/Beta_PCLink/PCLink.xml";
        const string BRIVERIA_LINKRIM_INSTALLER_BETA_STAGE_URL = @"/pub/BRIVERIA/LiveUpdate/Release/ZenFone/APP/LinkRim/Beta_PCLink/";

        #endregion 


        /// <summary>
        /// Tag names are found by GetValueByKey as plain text, not by an XML parser.
        /// </summary>
        const string XML_TAG_VER_MAJOR = @"version-major";
		const string XML_TAG_VER_MINOR = @"version-minor";
		const string XML_TAG_VER_REV = @"version-revision";
		const string XML_TAG_VER_DATE = @"version-date";
		const string XML_TAG_ZIP_MD5 = @"zip-md5";
		const string XML_TAG_ZIP_SIZE = @"zip-size";
		const string XML_TAG_ZIP_PATH = @"zip-path";

		#region -- androidconfig.txt version number --
		const string XML_TAG_ANDROID_CONFIG_VERSION = @"androidconfig-version";
		#endregion

		
		#region -- Store input para.
		/// <summary>
		/// Raw text of the official XML. CheckAndroidConfiguration compares strings by content
		/// against this and the two stage strings to pick a download folder.
		/// </summary>
		static string g_szXML = null;
		static string g_szVerMajor = null;
		static string g_szVerMinor = null;
		static string g_szVerRev = null;
		/// <summary>
		/// ParseXML overwrites these on each non-empty call. Stages are parsed only while no
		/// earlier one reported a new version, so whenever a new-version flag is set these hold
		/// that stage's values, which DownloadZipFileThread then uses.
		/// </summary>
		static string g_szUpdateZIPFile = null;
		static string g_szLocalZIPFile = null;
		static string g_szLocalEXEFile = null;
		static string g_szZipMD5 = null;
		static string g_szAndroidConfigVersion = null;

		// ---------   Alpha stage  -----------
		static string g_szAlphaStageXML = null;

		// ---------   Beta stage  -----------
		static string g_szBetaStageXML = null;



		#endregion


		#region -- Download progress  -----------------
		static DownloadProgressBar mProgressBar = null;
		#endregion 
		/// <summary>
		/// Busy flag. While set, CheckforUpgrade returns at once; ReleaseLock clears it at
		/// whichever step ends the run.
		/// </summary>
		static bool m_Running_Semaphore = false;			// semaphore 
		
		static bool g_bRunInBackground = true;

		static BackgroundWorker m_bgwWorker = null;

        #region -- Upgrade sizes --
        static int g_dwZipFileSize = 0;
        #endregion

        #region -- Decide to show or not show upgrade GUI --
        static bool g_bHasNewVersion = false;
        #endregion

        #region -- Get local PCLink Service version --
        static int[] g_ArrayVersionCode = new int[4];
        #endregion

		#region -- Alpha stage --
        static bool g_AlphaStage = false;
        static bool g_bHasNewAlphaStageVersion = false;
		#endregion

		#region -- Beta stage --
		static bool g_BetaStage = false;
		static bool g_bHasNewBetaStageVersion = false;
		#endregion






		#region -- local file path define

		static string BRIVERIA_LOCAL_ANDROID_CONFIG_FILENAME = @"androidconfig.txt";

		static string BRIVERIA_LOCAL_ANDROID_CONFIG_PATH = Constant.BRIVERIA_ANDROID_VIDEO_CONFIG_FOLDER + @"\" + BRIVERIA_LOCAL_ANDROID_CONFIG_FILENAME;

		/// <summary>
		/// Version from the first line of the local config file; "0" when the file or tag is
		/// missing, so any server version above 0 triggers a download.
		/// </summary>
		static string g_local_android_config_version = "0";

		static string BRIVERIA_LOCAL_NEW_ANDROID_CONFIG_FILENAME = @"androidconfig.txt.new";

		static string BRIVERIA_LOCAL_NEW_ANDROID_CONFIG_PATH = Constant.BRIVERIA_ANDROID_VIDEO_CONFIG_FOLDER + @"\" + BRIVERIA_LOCAL_NEW_ANDROID_CONFIG_FILENAME;

		#endregion

		#region  -- BRIVERIA Upgrade dialog --
		static PCLinkService.Popup.UpgradeVerifyDialog m_UpgradeVerifyDialog = null;
		#endregion

		#region -- DLL import
		[DllImport("BRIVERIAUtility.dll", CallingConvention = CallingConvention.Cdecl)]
		private static extern void AU_Install_PCLinkSetup(string installPath);
		#endregion
		/// <summary>
		/// Base address of the update server, read from the UpgradeServerUrl app setting with a
		/// built-in fallback.
		/// </summary>
		static string BRIVERIA_UPDATE_SERVER = System.Configuration.ConfigurationManager.AppSettings["UpgradeServerUrl"] ?? @"http://liveupdate01.example";
		#region interface



		/// <summary>
		/// Entry point for automatic checks (bRunInBackground true) and user-requested ones. Stage
		/// switches and the local version are read here on the calling thread, before the worker
		/// starts, so DoCheckforUpgradeThread finds them already set.
		/// </summary>
		public static void CheckforUpgrade(bool bRunInBackground)
		{

			if (m_Running_Semaphore)
			{
				BRIVERIADebug.WriteLine(LogType.Warning, "DoCheckforUpgradeThread(). Already running ----> check for update ");
				return;
			}

			m_Running_Semaphore = true;
			
			g_AlphaStage = RegistryUtil.HasAlphaStage();
			g_BetaStage = RegistryUtil.HasBetaStage();
			g_bRunInBackground = bRunInBackground;


			#region -- 1. Get local PCLink's executable's version
			Assembly assembly = Assembly.GetExecutingAssembly();
			FileVersionInfo fileVersionInfo = FileVersionInfo.GetVersionInfo(assembly.Location);
			string version = fileVersionInfo.FileVersion;

			string[] versionParts = version.Split('.');

			g_ArrayVersionCode = versionParts.Select(
				part =>
				{
					return Parse(part);
				})
				.ToArray();

            BRIVERIADebug.WriteLine(LogType.Error, "Upgrade CheckforUpgrade() version: " + version);
			#endregion

			m_bgwWorker = new BackgroundWorker();
			m_bgwWorker.DoWork += DoCheckforUpgradeThread;
			m_bgwWorker.RunWorkerCompleted += DoCheckforUpgradeThread_RunWorkerCompleted;

			m_bgwWorker.RunWorkerAsync();
		}

		
		/// <summary>
		/// Reads only the first line of the local config and takes the text between its version
		/// tags. An empty file makes ReadLine return null and IndexOf throw. That lands in the
		/// catch just as a missing file does, giving "0".
		/// </summary>
		static void GetLocalAndroidConfigurationVersion()
		{
            StreamReader androidColorConfigurationFile = null;
            try
            {
                androidColorConfigurationFile = new StreamReader(BRIVERIA_LOCAL_ANDROID_CONFIG_PATH);
                String strLine = androidColorConfigurationFile.ReadLine();

                g_local_android_config_version = GetValueByKey(strLine, "version");

                if (g_local_android_config_version.Length == 0)
                {
                    g_local_android_config_version = "0";
                }

                BRIVERIADebug.WriteLine(LogType.Info, "local android config version : " + g_local_android_config_version);

                androidColorConfigurationFile.Close();
                androidColorConfigurationFile = null;
            }
            catch (Exception e)
            {
                if (androidColorConfigurationFile != null)
                    androidColorConfigurationFile.Close();
                BRIVERIADebug.WriteLine(LogType.Warning, "Error! failed to get local android video config: " + BRIVERIA_LOCAL_ANDROID_CONFIG_PATH);
                BRIVERIADebug.WriteLine(LogType.Warning, e.ToString());
                g_local_android_config_version = "0";
            }
		}



		/// <summary>
		/// Runs on the worker thread. e.Result is false only when the official XML cannot be
		/// downloaded; stage download failures still give true. Stages are tried in the order
		/// official, alpha, beta, each only while no earlier one has reported a new version.
		/// </summary>
		static void DoCheckforUpgradeThread(object sender, DoWorkEventArgs e)
		{

            #region -- 2. Get local android config`s version
			GetLocalAndroidConfigurationVersion();

			#endregion

			// Reset on every run so flags from an earlier check cannot raise a dialog.
			g_bHasNewVersion = false;
            g_bHasNewAlphaStageVersion = false;
            g_bHasNewBetaStageVersion = false;

			if (!DownLoadXML())
			{
				e.Result = false;
                return;
			}

			ParseXML(g_szXML, out g_bHasNewVersion);

            #region -- Stage XML
            // now, check quick Alpha XML if we don't have new version...
            if (g_AlphaStage && !g_bHasNewVersion)
            {
                BRIVERIADebug.WriteLine(LogType.Info, "DoCheckforUpgradeThread(). check alpha xml");
                ParseXML(g_szAlphaStageXML, out g_bHasNewAlphaStageVersion);
            }

			if (g_BetaStage && !g_bHasNewAlphaStageVersion && !g_bHasNewVersion)
			{
				BRIVERIADebug.WriteLine(LogType.Info, "DoCheckforUpgradeThread(). check beta xml");
				ParseXML(g_szBetaStageXML, out g_bHasNewBetaStageVersion);
			}
            #endregion 

			e.Result = true;
		}

		/// <summary>
		/// BackgroundWorker raises this on the thread that called RunWorkerAsync, so the dialog and
		/// message boxes are shown from that thread.
		/// </summary>
		static void DoCheckforUpgradeThread_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
		{
			bool bDownloadXML = (bool)e.Result;
			if (bDownloadXML)
			{
				if (g_bHasNewVersion || g_bHasNewAlphaStageVersion || g_bHasNewBetaStageVersion)
				{
					string szToday = string.Format("{0:yyyyMMdd}", DateTime.Now);
					// The registry holds the day a dialog was declined, as yyyyMMdd. A background
					// check on that day stays silent, while a manual check always shows the
					// dialog. Accepting stores "0", which never equals a date.
					if (g_bRunInBackground && szToday.CompareTo(RegistryUtil.GetShowUpgradeTime()) == 0)
					{
						BRIVERIADebug.WriteLine(LogType.Info, "Do not show upgrade dialog today.. we show it already ~");
					}
					else
					{
						UpgradeNow();
					}
				}
				else if (!g_bRunInBackground)
				{
					string szTitle = Application.Current.FindResource("IDS_CHECK_FOR_UPDATE") as string;
					string szMsg = Application.Current.FindResource("IDS_UPGRADE_NO_NEW_VERSION") as string;
					MessageBox.Show(szMsg, szTitle, MessageBoxButton.OK, MessageBoxImage.Asterisk);
				}
			}
			else if (!g_bRunInBackground)
			{
				string szTitle = Application.Current.FindResource("IDS_CHECK_FOR_UPDATE") as string;
				string szMsg = Application.Current.FindResource("IDS_UPGRADE_TRY_AGAIN") as string;
				MessageBox.Show(szMsg, szTitle, MessageBoxButton.OK, MessageBoxImage.Exclamation);
			}

			// While the upgrade dialog is open, its callback or the download's releases the lock.
			if (m_UpgradeVerifyDialog == null)
				ReleaseLock();

			// Detaches both handlers and drops the worker, so the next check builds a fresh one.
			m_bgwWorker.DoWork -= DoCheckforUpgradeThread;
			m_bgwWorker.RunWorkerCompleted -= DoCheckforUpgradeThread_RunWorkerCompleted;
			m_bgwWorker = null;
		}

		/// <summary>
		/// Only a failure of the official XML returns false. A failed alpha or beta download is
		/// logged and leaves that stage's string at its previous value (null on the first run),
		/// which ParseXML skips when null or empty.
		/// </summary>
		static bool DownLoadXML()
		{ 
			// download XML file
			string szURL = BRIVERIA_UPDATE_SERVER + BRIVERIA_LINKRIM_XML_URL;

			try
			{
				// download data
				WebClient wClient = new WebClient();
				byte[] data = wClient.DownloadData(szURL);

				g_szXML = Encoding.Default.GetString(data);
			}
			catch (WebException we)
			{
				BRIVERIADebug.Write(LogType.Error, "LoadXML() Error! failed to load XML: " + szURL);
				BRIVERIADebug.Write(LogType.Error, "WebException: \n" + we.ToString());

				return false;
			}


            #region -- Alpha or Beta stage XML
			// == This XML is for Alpha stage
			if (g_AlphaStage)
			{
				string strAlphaStageUrl = BRIVERIA_UPDATE_SERVER + BRIVERIA_LINKRIM_XML_ALPHA_STAGE_URL;

				try
				{
					// download data
					WebClient wClient = new WebClient();
					byte[] data = wClient.DownloadData(strAlphaStageUrl);

					g_szAlphaStageXML = Encoding.Default.GetString(data);
				}
				catch (WebException we)
				{
					BRIVERIADebug.Write(LogType.Error, "LoadXML() Error! failed to load Alpha XML: " + strAlphaStageUrl);
					BRIVERIADebug.Write(LogType.Error, "WebException: \n" + we.ToString());
				}
			}


			if (g_BetaStage)
			{
				string strBetaStageUrl = BRIVERIA_UPDATE_SERVER + BRIVERIA_LINKRIM_XML_BETA_STAGE_URL;

				try
				{
					// download data
					WebClient wClient = new WebClient();
					byte[] data = wClient.DownloadData(strBetaStageUrl);

					g_szBetaStageXML = Encoding.Default.GetString(data);
				}
				catch (WebException we)
				{
					BRIVERIADebug.Write(LogType.Error, "LoadXML() Error! failed to load Beta XML: " + strBetaStageUrl);
					BRIVERIADebug.Write(LogType.Error, "WebException: \n" + we.ToString());
				}
			}
            #endregion


			return true;
		}

		/// <summary>
		/// Downloads the config only when the server's androidconfig-version is numerically larger
		/// than the local one, for example server "3" against local "2.5". The folder is chosen by
		/// testing strXML's text against the official, alpha and beta strings in that order, so the
		/// first equal one wins. The download runs synchronously on the calling thread.
		/// </summary>
		static void CheckAndroidConfiguration(string strXML)
		{
			if (Convert.ToDouble(g_szAndroidConfigVersion) > Convert.ToDouble(g_local_android_config_version))
			{
				string szAndroidConfigURL = "";

				if (strXML.Equals(g_szXML))
				{
					BRIVERIADebug.Write(LogType.Info, "Update android video config from official website");

					szAndroidConfigURL = BRIVERIA_UPDATE_SERVER + BRIVERIA_LINKRIM_INSTALLER_URL + BRIVERIA_LOCAL_ANDROID_CONFIG_FILENAME;

				}
				else if (strXML.Equals(g_szAlphaStageXML))
				{
					BRIVERIADebug.Write(LogType.Info, "Update android video config from alpha website");

					szAndroidConfigURL = BRIVERIA_UPDATE_SERVER + BRIVERIA_LINKRIM_INSTALLER_ALPHA_STAGE_URL + BRIVERIA_LOCAL_ANDROID_CONFIG_FILENAME;
				}
				else if (strXML.Equals(g_szBetaStageXML))
				{
					BRIVERIADebug.Write(LogType.Info, "Update android video config from beta website");

					szAndroidConfigURL = BRIVERIA_UPDATE_SERVER + BRIVERIA_LINKRIM_INSTALLER_BETA_STAGE_URL + BRIVERIA_LOCAL_ANDROID_CONFIG_FILENAME;
				}

				UpdateAndroidConfig.UpdateAndroidConfiguration(
					BRIVERIA_LOCAL_ANDROID_CONFIG_PATH,
					BRIVERIA_LOCAL_NEW_ANDROID_CONFIG_PATH,
					szAndroidConfigURL
					);
			}
		}

		/// <summary>
		/// Sets bNewVersion by comparing major, then minor, then revision with local parts 0 to 2;
		/// the fourth local part is not compared. For local 1.2.3.x, server 1.3.0 is newer at
		/// minor, while server 1.2.3 is not. A null or empty XML, or an empty zip-size, leaves
		/// bNewVersion false. The config check runs before the zip-size test, so it happens either
		/// way.
		/// </summary>
		static void ParseXML(string strXML, out bool bNewVersion )
		{
			bNewVersion = false;

			if (strXML == null || strXML.Length == 0)
			{
				return;
			}

			// == clean
			g_szVerMajor = null;
			g_szVerMinor = null;
			g_szVerRev = null;
			g_szZipMD5 = null;

			string szZipSize = null;
			g_szUpdateZIPFile = null;

			g_szVerMajor = GetValueByKey(strXML, XML_TAG_VER_MAJOR);
			g_szVerMinor = GetValueByKey(strXML, XML_TAG_VER_MINOR);
			g_szVerRev = GetValueByKey(strXML, XML_TAG_VER_REV);
			g_szZipMD5 = GetValueByKey(strXML, XML_TAG_ZIP_MD5);
			szZipSize = GetValueByKey(strXML, XML_TAG_ZIP_SIZE);
			g_szUpdateZIPFile = GetValueByKey(strXML, XML_TAG_ZIP_PATH);


			// check for android config update
			g_szAndroidConfigVersion = GetValueByKey(strXML, XML_TAG_ANDROID_CONFIG_VERSION);
			// A missing tag becomes "0", which cannot exceed a local version of 0 or more.
			if (g_szAndroidConfigVersion.Length == 0)
			{
				g_szAndroidConfigVersion = "0";
			}

			CheckAndroidConfiguration(strXML);


			// ^^ Do they exist?
			if (szZipSize.Length > 0)
			{
				g_dwZipFileSize = Convert.ToInt32(szZipSize);
			}
			else
			{
				return;
			}

			BRIVERIADebug.Write(LogType.Info, "PCLink current version: " +
				g_ArrayVersionCode[0] + "." +
				g_ArrayVersionCode[1] + "." +
				g_ArrayVersionCode[2] + "." +
				g_ArrayVersionCode[3]);

			// compare version
			double dServerVersionPart = Convert.ToDouble(g_szVerMajor);
			if (dServerVersionPart > g_ArrayVersionCode[0])
			{
				bNewVersion = true;
				BRIVERIADebug.Write(LogType.Info, "VERSION_MAJOR: has new version !");
				return;
			}
			else if (dServerVersionPart == g_ArrayVersionCode[0])
			{
				dServerVersionPart = Convert.ToDouble(g_szVerMinor);
				if (dServerVersionPart > g_ArrayVersionCode[1])
				{
					bNewVersion = true;
					BRIVERIADebug.Write(LogType.Info, "VERSION_MINOR: has new version !");
					return;
				}
				else if (dServerVersionPart == g_ArrayVersionCode[1])
				{
					dServerVersionPart = Convert.ToDouble(g_szVerRev);
					if (dServerVersionPart > g_ArrayVersionCode[2])
					{
						bNewVersion = true;
						BRIVERIADebug.Write(LogType.Info, "VERSION_REVISION: has new version !");
						return;
					}
				}
			}

			bNewVersion = false;
			BRIVERIADebug.Write(LogType.Info, "No new version now !");
		}

        /// <summary>
        /// Picks the message and installer folder with the same priority as DownloadZipFileThread:
        /// official, then alpha, then beta. A new verify dialog is built only when none is open,
        /// and its answer arrives through onUpgradeCallbackChange.
        /// </summary>
        static void UpgradeNow()
        {
			Application.Current.FindResource("AppTitle");
            string szURL_installFile = "";
            string szWarningMsg = "";

            if (g_bHasNewVersion)
            {
                szWarningMsg = Application.Current.FindResource("IDS_UPGRADE_HAS_NEW_VERSION") as string;

                szURL_installFile = BRIVERIA_UPDATE_SERVER + BRIVERIA_LINKRIM_INSTALLER_URL;
            }
            else if (g_bHasNewAlphaStageVersion)
            {
                szWarningMsg = "[Alpha Stage]  " + Application.Current.FindResource("IDS_UPGRADE_HAS_NEW_VERSION");

                szURL_installFile = BRIVERIA_UPDATE_SERVER + BRIVERIA_LINKRIM_INSTALLER_ALPHA_STAGE_URL;
            }
            else if (g_bHasNewBetaStageVersion)
            {
                szWarningMsg = "[Beta Stage]  " + Application.Current.FindResource("IDS_UPGRADE_HAS_NEW_VERSION");

                szURL_installFile = BRIVERIA_UPDATE_SERVER + BRIVERIA_LINKRIM_INSTALLER_BETA_STAGE_URL;
            }


			if (m_UpgradeVerifyDialog == null)
				{
					m_UpgradeVerifyDialog = new PCLinkService.Popup.UpgradeVerifyDialog(szWarningMsg, szURL_installFile);
					m_UpgradeVerifyDialog.m_UpgradeCallback += new PCLinkService.Popup.UpgradeVerifyDialog.UpgradeCallback(onUpgradeCallbackChange);

					if (m_UpgradeVerifyDialog.IsInitialized)
					{
						m_UpgradeVerifyDialog.Show();
					}
				}
			}

		/// <summary>
		/// Accepting clears the stored decline day and starts the download, keeping the busy flag
		/// until onDownloadCallBack. Declining stores today's date and releases the flag.
		/// </summary>
		static void onUpgradeCallbackChange(bool bDoUpgrade)
		{
			if (bDoUpgrade)
			{
				RegistryUtil.setShowUpgradeTime("0");
				DoUpgradeNow();
			}
			else
			{
				string szToday = string.Format("{0:yyyyMMdd}", DateTime.Now);
				RegistryUtil.setShowUpgradeTime(szToday);
				ReleaseLock();
			}

			// Removing a newly built delegate works because delegates for the same static method
			// compare equal.
			m_UpgradeVerifyDialog.m_UpgradeCallback -= new PCLinkService.Popup.UpgradeVerifyDialog.UpgradeCallback(onUpgradeCallbackChange);
			m_UpgradeVerifyDialog = null;
		}

		static void DoUpgradeNow()
		{
			// prepare local download file paths
			CreateLocalFilePath();

			// download zip file
			// UnZIP and Install now
			DownloadZipFileThread();
		}
		
		/// <summary>
		/// Fixed names in the user temp folder. Old copies are deleted first, so UnZipFile's
		/// File.Exists check can only see an exe produced by this run.
		/// </summary>
		static void CreateLocalFilePath()
        {
            string szLocalPath = System.IO.Path.GetTempPath();

            g_szLocalZIPFile = szLocalPath + @"PCLinkSetup.zip";
			FileInfo fileZip = new FileInfo(g_szLocalZIPFile);
			if (fileZip.Exists)
			{
				fileZip.Delete();
			}

            g_szLocalEXEFile = szLocalPath + @"PCLinkSetup.exe";
			FileInfo fileExe = new FileInfo(g_szLocalEXEFile);
			if (fileExe.Exists)
			{
				fileExe.Delete();
			}
        }

		/// <summary>
		/// Builds the zip URL from the chosen stage folder plus the zip-path value and opens a
		/// progress window with the expected size from zip-size. The window reports its outcome
		/// through onDownloadCallBack. Nothing happens while a progress window is already open.
		/// </summary>
		static void DownloadZipFileThread()
		{
			BRIVERIADebug.WriteLine(LogType.Info, "DownloadZipFileThread().");

            string szurl = "";
            if (g_bHasNewVersion)
            {
                szurl = BRIVERIA_UPDATE_SERVER + BRIVERIA_LINKRIM_INSTALLER_URL + g_szUpdateZIPFile;
            }
            else if (g_bHasNewAlphaStageVersion)
            {
                szurl = BRIVERIA_UPDATE_SERVER + BRIVERIA_LINKRIM_INSTALLER_ALPHA_STAGE_URL + g_szUpdateZIPFile;
            }
            else if (g_bHasNewBetaStageVersion)
            {
                szurl = BRIVERIA_UPDATE_SERVER + BRIVERIA_LINKRIM_INSTALLER_BETA_STAGE_URL + g_szUpdateZIPFile;
            }

			if (mProgressBar == null)
			{
				mProgressBar = new DownloadProgressBar(szurl, g_szLocalZIPFile, g_dwZipFileSize);
				mProgressBar.m_DownloadCallBack += new DownloadProgressBar.DownloadCallBack(onDownloadCallBack);

				if (mProgressBar.IsInitialized)
				{
					mProgressBar.Show();
				}
			}
		}

		#endregion

		// ================ call back
		public static void onDownloadCallBack(DownloadProgressBar.EventType et)
		{
			// The progress window is detached and cleared first, whatever the event, so a later
			// download can open a new one. Only a completed download is unpacked and installed;
			// cancel and error are just logged. The busy flag is released at the end in every
			// case.
			BRIVERIADebug.WriteLine(LogType.Info, "onDownloadCallBack(). ");
			if (mProgressBar != null)
			{
				mProgressBar.m_DownloadCallBack -= new DownloadProgressBar.DownloadCallBack(onDownloadCallBack);
				mProgressBar = null;
			}

			if (et == DownloadProgressBar.EventType.EventType_Complete)
			{
				BRIVERIADebug.WriteLine(LogType.Info, "onDownloadCallBack().  EventType_Complete ");


				if (UnZipFile())
					InstallNow();
			}
			else if (DownloadProgressBar.EventType.EventType_Cancel == et)
			{
				BRIVERIADebug.WriteLine(LogType.Info, "onDownloadCallBack().  EventType_Cancel ");
			}
			else if (DownloadProgressBar.EventType.EventType_Error == et)
			{
				BRIVERIADebug.WriteLine(LogType.Error, "onDownloadCallBack().  EventType_Error ");
			}
			ReleaseLock();
		}
 
        /// <summary>
        /// Expands the zip with the Windows expand tool through a hidden cmd.exe and waits for it
        /// to exit. Success is judged only by whether the exe now exists. A failed start is logged,
        /// and then the same check decides.
        /// </summary>
        static bool UnZipFile()
        {
			DateTime nBeforDT = System.DateTime.Now;

			// tool for UnZip
			// cmd.exe /C expand  "<zip file>"  "<exe file>" 
			string szPara = string.Format(@"/C expand  ""{0}""  ""{1}"" ", g_szLocalZIPFile, g_szLocalEXEFile);

			BRIVERIADebug.Write(LogType.Info, "UnZipFile() szPara: " + szPara);

			try
			{
				Process proc = new Process();
				proc.StartInfo.FileName = "cmd.exe";
				proc.StartInfo.Arguments = szPara;
				proc.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;

				proc.Start();
				proc.WaitForExit();
			}
			catch (Exception e)
			{
				BRIVERIADebug.WriteLine(LogType.Error, "UnZipFile(). Exception:" + e.Message);
			}

			DateTime nAfterDT = System.DateTime.Now;
			TimeSpan ts = nAfterDT.Subtract(nBeforDT);

			BRIVERIADebug.Write(LogType.Info, "UnZipFile() Cost Time: " + ts.ToString(@"hh\:mm\:ss"));
			return File.Exists(g_szLocalEXEFile);
        }
 
        /// <summary>
        /// Hands the unpacked exe to the native installer, then shuts the application down through
        /// its dispatcher. Dispatcher.Invoke returns only after the shutdown call has run, and the
        /// elapsed time is logged after that.
        /// </summary>
        static void InstallNow()
        {
			DateTime nBeforDT = System.DateTime.Now;
			BRIVERIADebug.Write(LogType.Info, "InstallNow() g_szLocalEXEFile: " + g_szLocalEXEFile);

			AU_Install_PCLinkSetup(g_szLocalEXEFile);

			// to stop me 
			App.Current.Dispatcher.Invoke((Action)(() =>
			{
				Application.Current.Shutdown();
			}));

			DateTime nAfterDT = System.DateTime.Now;
			TimeSpan ts = nAfterDT.Subtract(nBeforDT);

			BRIVERIADebug.Write(LogType.Info, "InstallNow() Cost Time: " + ts.ToString(@"hh\:mm\:ss"));
        }

		/// <summary>
		/// After the first occurrence of the key, skips the key plus one character for "&gt;",
		/// finds the next occurrence and steps back two for "&lt;/". For
		/// "&lt;version-major&gt;3&lt;/version-major&gt;" the key is at 1, so nBegin = 1+13+1 = 15.
		/// The second match is at 18, so nEnd = 16 and the result is "3". A key found fewer than
		/// twice returns "" and logs an error.
		/// </summary>
		static string GetValueByKey(string strXML, string szKey)
		{

			// find first szKey
			int nBegin = strXML.IndexOf(szKey);
			if (-1 == nBegin)
			{
				BRIVERIADebug.Write(LogType.Error, "GetValueByKey(). Error! can't find first pattern : " + szKey);
				return "";
			}
			nBegin = nBegin + szKey.Length + ">".Length;


			// find second szKey
			int nEnd = strXML.IndexOf(szKey, nBegin);
			if (-1 == nEnd)
			{
				BRIVERIADebug.Write(LogType.Error, "GetValueByKey(). Error! can't find second pattern : " + szKey);
				return "";
			}
			nEnd = nEnd - "</".Length;
			// get string
			int nCount = nEnd - nBegin;

			return strXML.Substring(nBegin, nCount);
		}

		/// <summary>
		/// TryParse leaves 0 when a part is not a number, so "1.2.x" gives {1,2,0}.
		/// </summary>
		static int Parse(string version)
		{
			int result;
			Int32.TryParse(version, out result);
			
			return result;
		}

		/// <summary>
		/// Called when a check ends without a dialog, when the dialog is declined, and after any
		/// download outcome.
		/// </summary>
		static void ReleaseLock()
        {
            m_Running_Semaphore = false;
        }


	}
}
