/*
 * Runs the FixConflict executable under Mono the way the installer does, and checks what it does
 * to a running adb.exe and to a target file. Each test instance gets a fresh temp folder holding a
 * copy of the executable, a tools/adb.exe text file for it to copy, and a running process named
 * adb.exe made from /bin/sleep. RunFixConflict starts the executable with the repository's stubs
 * folder ahead of PATH, so its taskkill call resolves there, and waits up to 30 s. Dispose kills
 * the sleeping process if it is still alive and deletes the whole folder.
 */
using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace PCLinkAssist.Tests
{
    /// <summary>Runs FixConflict.exe as the installer does, with the taskkill stand-in on PATH.</summary>
    public class FixConflictTests : IDisposable
    {
        /// <summary>
        /// The Guid in "N" format (32 hex digits, no dashes) keeps each test instance's folder
        /// apart from other instances and from leftovers of earlier runs.
        /// </summary>
        private readonly string m_Dir = Path.Combine(Path.GetTempPath(), "fixconflict-" + Guid.NewGuid().ToString("N"));
        private readonly Process m_RunningAdb;

        public FixConflictTests()
        {
            Directory.CreateDirectory(Path.Combine(m_Dir, "tools"));
            File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "FixConflict.exe"), Path.Combine(m_Dir, "FixConflict.exe"));
            File.WriteAllText(Path.Combine(m_Dir, "tools", "adb.exe"), "pclink adb");
            // A process named adb.exe stands for a bridge another program left running.
            File.Copy("/bin/sleep", Path.Combine(m_Dir, "adb.exe"));
            // chmod +x is waited on before the start below, so the copied file can be executed
            // when Process.Start runs it.
            Process.Start("chmod", "+x \"" + Path.Combine(m_Dir, "adb.exe") + "\"").WaitForExit();
            // The argument of 60 s keeps this process alive well past the 30 s that RunFixConflict
            // waits, so only FixConflict can end it within a test.
            m_RunningAdb = Process.Start(Path.Combine(m_Dir, "adb.exe"), "60");
        }

        public void Dispose()
        {
            if (!m_RunningAdb.HasExited)
            {
                m_RunningAdb.Kill();
            }
            // The recursive delete also removes the tools folder and any target folder a test
            // created under m_Dir.
            Directory.Delete(m_Dir, true);
        }

        private void RunFixConflict(string args)
        {
            var info = new ProcessStartInfo("mono", "\"" + Path.Combine(m_Dir, "FixConflict.exe") + "\" " + args) { UseShellExecute = false };
            // MONO_IOMAP=all makes Mono's path lookups case-insensitive and accept backslashes, so
            // Windows-style paths inside the executable resolve on this file system.
            info.EnvironmentVariables["MONO_IOMAP"] = "all";
            info.EnvironmentVariables["PATH"] = Path.GetFullPath(Path.Combine(Repo.Root, "stubs")) + ":" + Environment.GetEnvironmentVariable("PATH");
            Process process = Process.Start(info);
            // The test fails if the process is still running after 30 s; its exit code is not
            // checked.
            Assert.True(process.WaitForExit(30000));
        }

        [Fact]
        public void TargetIsReplacedByTheInstalledAdbAfterRunningAdbIsStopped()
        {
            string target = Path.Combine(m_Dir, "other", "adb.exe");
            Directory.CreateDirectory(Path.GetDirectoryName(target));
            File.WriteAllText(target, "old adb");

            RunFixConflict("\"" + target + "\"");

            Assert.Equal("pclink adb", File.ReadAllText(target));
            // The sleeper would run for 60 s on its own, so ending within 5 s shows it was stopped
            // before the copy.
            Assert.True(m_RunningAdb.WaitForExit(5000));
        }

        [Fact]
        public void WithoutTargetNothingIsStoppedOrCopied()
        {
            RunFixConflict("");

            Assert.False(m_RunningAdb.HasExited);
            // Only the file written by the constructor remains in tools, so the empty-argument run
            // left that folder untouched.
            Assert.Equal(new[] { "adb.exe" }, Array.ConvertAll(Directory.GetFiles(Path.Combine(m_Dir, "tools")), Path.GetFileName));
        }
    }

    internal static class Repo
    {
        /// <summary>The repository root, found upwards from the test assembly.</summary>
        public static string Root
        {
            get
            {
                string dir = AppDomain.CurrentDomain.BaseDirectory;
                // Climbs one directory at a time until PCLink.sln appears; if none is found,
                // GetDirectoryName returns null at the root and Path.Combine then throws
                // ArgumentNullException.
                while (!File.Exists(Path.Combine(dir, "PCLink.sln")))
                {
                    dir = Path.GetDirectoryName(dir);
                }
                return dir;
            }
        }
    }
}
