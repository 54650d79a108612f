/*
 * Takes a destination path as its first argument, force-ends every running adb.exe, then copies
 * the adb.exe from the tools folder beside this executable over that path. Failures during the
 * copy are only traced, so the program exits normally either way.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Diagnostics;

namespace FixConflict
{
    class Program
    {
        private static string BRIVERIA_PCLINK_INSTALL_FOLDER = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
        private static string m_strPCLinkAdb = BRIVERIA_PCLINK_INSTALL_FOLDER + @"\tools\adb.exe";
        private static string m_strNeedTobeOverwriteAdb = "";

        static void Main(string[] args)
        {
            // With no argument there is no destination, so nothing is killed or copied.
            if (args.Length == 0)
            {
                return;
            }

            Trace.WriteLine("[Trace] args[0]: " + args[0]);
            m_strNeedTobeOverwriteAdb = args[0];

            killOSAdbProcess();
            ReplaceTargetAdbWithPCLinkAdb();
        }

        private static void killOSAdbProcess()
        {
            Process process = new Process();

            process.StartInfo.FileName = "taskkill";
            // /f forces termination, /t also ends child processes, and /im matches processes by
            // image name.
            process.StartInfo.Arguments = " /f /t /im  adb.exe";
            process.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
            process.Start();

            process.WaitForExit();
        }

        private  static void ReplaceTargetAdbWithPCLinkAdb()
        {
            try
            {
                FileInfo file = new FileInfo(m_strPCLinkAdb);
                // A missing source file skips the copy without any trace output.
                if (file.Exists)
                {
                    file.CopyTo(m_strNeedTobeOverwriteAdb, true);
                }
            }
            catch (Exception e1)
            {
                Trace.WriteLine("ReplaceTargetAdbWithPCLinkAdb(). Exception: " + e1.ToString());
            }
        }

    }
}
