/*
 * Writes timestamped log lines to Trace, and also to a per-session UTF-8 file while debugging mode
 * is on and a file is open. Init first decides whether to purge old logs, then creates the log
 * folder if needed and opens a file named after the start time. DeInit closes that file and turns
 * off file output, so later lines go to Trace only. The purge relies on a registry flag that any
 * day except the 1st or 15th sets and a purge on those days clears.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Linq;
using System.Windows;
using PCLinkService.Common;

namespace PCLinkService.Utility
{
    class BRIVERIADebug
    {
        /// <summary>
        /// This flag gates file output. It starts true, and DeInit turns it off for the rest of the
        /// process.
        /// </summary>
        private static bool m_DebuggindMode = true;

        private static string BRIVERIA_PCLINK_LOG_FOLDER = Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData) + @"\PC Link\log";    
        /// <summary>
        /// The writer is null until Init opens a file, so any line written before then reaches
        /// Trace only.
        /// </summary>
        private static StreamWriter m_LogFile;

        /// <summary>
        /// A missing log folder is logged, not thrown, since Init creates it only afterwards.
        /// Deletion stops at the first file that fails and leaves the rest.
        /// </summary>
        static private void CleanLogsNow()
        {
            WriteLine(LogType.Info, "CleanLogsNow().");
            
            DirectoryInfo logDir = new DirectoryInfo(Constant.BRIVERIA_PCLINK_LOG_FOLDER);
            FileInfo[] logFiles = null;
            try
            {
                logFiles = logDir.GetFiles().OrderBy(p => p.LastWriteTime).ToArray();
                foreach (FileInfo log in logFiles)
                {
                    File.Delete(log.FullName);
                }
            }
            catch (Exception ex)
            {
                BRIVERIADebug.WriteLine(LogType.Error, "CleanLogsNow() err:" + ex.Message);
            }
            
            logFiles = null;
            logDir = null;
        }

        /// <summary>
        /// Example: an Init on the 14th sets the flag. The first Init on the 15th purges the logs
        /// and clears the flag, so later Inits that day skip the purge. An Init on the 16th sets
        /// the flag again.
        /// </summary>
        static private void CheckIFNeedToCleanLogs()
        {
            WriteLine(LogType.Info, "CleanLogs() DateTime.Now.Day: " + DateTime.Now.Day);
            if (1 == DateTime.Now.Day  || 15 == DateTime.Now.Day)
            {
                if (RegistryUtil.ShouldCleanLogs() == true)
                {
                    BRIVERIADebug.CleanLogsNow();
                    RegistryUtil.NeedToCleanLogs(false);
                }             
            }
            else
            {
                RegistryUtil.NeedToCleanLogs(true);
            }
        }

        public static void Init()
        {
            // The cleanup check runs before the file is opened, so its own log lines reach Trace
            // only.
            CheckIFNeedToCleanLogs();

            if (!Directory.Exists(BRIVERIA_PCLINK_LOG_FOLDER))
            {
                Directory.CreateDirectory(BRIVERIA_PCLINK_LOG_FOLDER);
                BRIVERIADebug.WriteLine(LogType.Info, "log folder: " + BRIVERIA_PCLINK_LOG_FOLDER);
            }

            // Checking m_LogFile for null keeps a repeated Init from opening a second file.
            if (m_DebuggindMode && m_LogFile == null)
            {
                // The file name is the start time in MMdd_HHmm_ss form plus a fixed suffix.
                // Because the file opens in append mode, two starts within the same second share
                // one file.
                String logFileName = string.Format("{0:MMdd_HHmm_ss}", DateTime.Now) + "_PCLinkServiceLog.txt";
                String logFilePath = System.IO.Path.Combine(Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData) + @"\PC Link\log\", logFileName);
                m_LogFile = new StreamWriter(logFilePath, true, Encoding.UTF8);
            }
        }

        /// <summary>
        /// Because the flag stays false afterwards, a later Init will not open a new file.
        /// </summary>
        public static void DeInit()
        {
            if (m_LogFile != null)
            {
                m_LogFile.Close();
                m_LogFile = null;
            }
            m_DebuggindMode = false;
        }

        /// <summary>
        /// The level labels are padded to the same width so columns line up. Error and Warning use
        /// fixed text, while other levels are left-aligned to 9 characters; for example, "[Info]"
        /// (6 characters) gets three trailing spaces.
        /// </summary>
        public static void WriteLine(LogType lt, string tag, string info)
        {
            string line = "";
            if (LogType.Error == lt)
            {
                line = string.Format("[{0:MM-dd HH:mm:ss,fff}] {1}\t\t[Error]   {2}", DateTime.Now, tag, info);
            }
            else if (LogType.Warning == lt)
            {
                line = string.Format("[{0:MM-dd HH:mm:ss,fff}] {1}\t\t[Warning] {2}", DateTime.Now, tag, info);
            }
            else
            {
                line = string.Format("[{0:MM-dd HH:mm:ss,fff}] {1}\t\t{2,-9} {3}", DateTime.Now, tag, "[" + lt + "]", info);
            }

            Trace.WriteLine(line);

            if (m_DebuggindMode)
                WriteFile(lt, line);
        }

        public static void WriteLine(LogType lt, string info)
        {
            // This short form stamps the full date including the year and has no tag or level
            // text. lt is passed on to WriteFile, which does not use it.
            string line = string.Format("[{0:yyyy-MM-dd HH:mm:ss,fff}]\t{1}", DateTime.Now, info);

            Trace.WriteLine(line);

            if (m_DebuggindMode)
                WriteFile(lt, line);
        }

        /// <summary>
        /// The text is written exactly as given, with no timestamp.
        /// </summary>
        public static void Write(LogType lt, string info)
        {
            Trace.WriteLine(info);

            if (m_DebuggindMode)
                WriteFile(lt, info);
        }

        private static void WriteFile(LogType lt, string content)
        {
            if (m_LogFile != null)
            {
                m_LogFile.WriteLine(content);
                // Each line is flushed at once, so the file stays current even if the process ends
                // without DeInit.
                m_LogFile.Flush();
            }
        }

        /// <summary>
        /// This shows a modal WPF message box, which blocks the calling thread until it is
        /// dismissed.
        /// </summary>
        private static void ShowToast(string info)
        {
            MessageBox.Show(info);
        }
    }
}
