/*
 * Sends feedback tickets, with an optional log file attached, to a feedback service through a
 * Client built from the configured URL and fixed key settings. Init creates that client and a
 * CustomFields record holding the running assembly's file version and a string of culture and OS
 * details. PostTicket calls Init lazily when no client exists yet, then base64-encodes the
 * attachment file. It posts the ticket to /api/v1/tickets.json and reports success only when the
 * response contains a "ticket" member. GetOSInfo builds the OS part of the details from the
 * registry.
 */
using System;
using System.IO;
using System.Reflection;
using System.Diagnostics;
using PCLink_UI;
using Newtonsoft.Json;
using System.Windows;
using PCLinkService.Utility;
using RestSharp;
using Microsoft.Win32;
using Newtonsoft.Json.Linq;

namespace PCLinkService
{
    class UserVoice
    {
        /// <summary>
        /// The URL comes from the FeedbackUrl app setting, and the literal after ?? is used only
        /// when that key is absent.
        /// </summary>
        private static string URL             = System.Configuration.ConfigurationManager.AppSettings["FeedbackUrl"] ?? "http://feedback.example";
        private static string API_KEY         = "YOUR_API_KEY";
        private static string API_SECRET      = "YOUR_API_SECRET";
        private static string CALLBACK        = "http://localhost:4567/";
        private static string BUILD_NUMBER_KEY = "Build number";

        private static string APP_LABEL = "PC Link for Windows";
        private static string ATTACHMENT_NAME = "pclink_log";

        /// <summary>
        /// These values are sent as custom field values on every ticket and are filled once by
        /// Init.
        /// </summary>
        public class CustomFields
        {
            public string appVersion { get; set; }
            public string modelName { get; set; }
        }

        private static Client m_Client = null;
        private static CustomFields m_Fields = null;
        private static string m_AttachmentPath = null;
        /// <summary>
        /// Init fills this with four semicolon-separated parts: the three culture names, each
        /// lowercased (for example "en-us"), and then the OS text. Example: "CurrentUICulture:
        /// en-us;InstalledUICulture: en-us;CurrentCulture: en-us;OS: &lt;os info&gt;."
        /// </summary>
        private static string m_ExtraInfo = null;

        /// <summary>
        /// Each call rebuilds the client and fields from scratch, but PostTicket calls Init only
        /// when m_Client is still null.
        /// </summary>
        public static void Init()
        {
            BRIVERIADebug.WriteLine(LogType.Info, "Initialize UserVoice");

            m_Client = new Client(URL, API_KEY, API_SECRET, CALLBACK);
            m_Fields = new CustomFields();
            m_ExtraInfo = "CurrentUICulture: " + System.Globalization.CultureInfo.CurrentUICulture.Name.ToLower() + ";" +
            "InstalledUICulture: " + System.Globalization.CultureInfo.InstalledUICulture.Name.ToLower() + ";" +
            "CurrentCulture: " + System.Globalization.CultureInfo.CurrentCulture.Name.ToLower() + ";" +
            "OS: " + GetOSInfo() + ".";

            Assembly curAssembly = Assembly.GetExecutingAssembly();
            // The version is read from the file version resource of the assembly file on disk.
            FileVersionInfo fileVersion = FileVersionInfo.GetVersionInfo(curAssembly.Location);
            m_Fields.appVersion = fileVersion.FileVersion;
            // modelName carries the m_ExtraInfo text.
            m_Fields.modelName = m_ExtraInfo;

            BRIVERIADebug.WriteLine(LogType.Info, m_ExtraInfo);
        }

        /// <summary>
        /// PostTicket returns true only when the post completes and the response holds a ticket
        /// member. An empty attachmentPath leaves the attachment content null.
        /// </summary>
        public static bool PostTicket(string email, string subject, string message = "", string attachmentPath = "")
        {
            m_AttachmentPath = attachmentPath;
            if (m_Client == null)
            {
                Init();
            }
            BRIVERIADebug.WriteLine(LogType.Info, "PostTicket");

            string attachmentConvertString = null;            

            if (!string.IsNullOrEmpty(m_AttachmentPath))
            {
                attachmentConvertString = ConvertFileToBase64(m_AttachmentPath);
            }

            try
            {
                // The anonymous custom_field_values object takes its member names from the
                // expressions, so its keys are APP_LABEL, appVersion and modelName. One attachment
                // entry is always sent, with null content when no path was given.
                JToken ticket = m_Client.Post("/api/v1/tickets.json", new { email = email, ticket = new { subject = subject, message_html = message, attachments_attributes = new[] { new { name = ATTACHMENT_NAME, content_type = "text/plain", content = attachmentConvertString } }, custom_field_values = new { APP_LABEL, m_Fields.appVersion, m_Fields.modelName } } })["ticket"];

                // A response without a ticket member yields a null token, which counts as failure.
                if (ticket == null)
                    return false;
            }
            catch (Exception ex)
            {
                BRIVERIADebug.WriteLine(LogType.Info, "PostTicket ERROR: " + ex.Message);
                return false;
            }

            return true;
        }
        
        private static string ConvertFileToBase64(string path)
        {
            // The whole file is read into memory before encoding, and base64 output is about four
            // thirds of the input size. For example, a 3 MB log becomes roughly 4 MB of text.
            byte[] binaryData = File.ReadAllBytes(path);
            return Convert.ToBase64String(binaryData);
        }

        /// <summary>
        /// Reads ProductName from the Wow6432Node view, or from the plain key on a 32-bit Windows,
        /// and gives "unknown" where neither key is present. It then appends bitness, e.g.
        /// "&lt;product&gt;, 64-bit OS, x64-based processor". After a caught registry exception it
        /// returns whatever was built so far, which can be an empty string.
        /// </summary>
        private static string GetOSInfo()
        {
            string strOSName = "";

            try
            {
                RegistryKey regKey = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Wow6432Node\Microsoft\Windows NT\CurrentVersion", false);
                if (regKey == null)
                    regKey = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion", false);

                if (regKey == null)
                {
                    strOSName = "unknown";                    
                }
                else
                {
                    string ProductName = regKey.GetValue("ProductName", "unknown").ToString();
                    // strOSName is still empty at this point, so it becomes just the ProductName
                    // value, or "unknown" if that value is absent.
                    strOSName = strOSName + ProductName;
                    regKey.Close();
                }

                if (RegistryUtil.Is64BitOS())
                {
                    strOSName = strOSName + ", " + "64-bit OS";
                }
                else
                {
                    strOSName = strOSName + ", " + "32-bit OS";
                }

                if (RegistryUtil.Is64BitProcessor())
                {
                    strOSName = strOSName + ", " + "x64-based processor";
                }
                else
                {
                    strOSName = strOSName + ", " + "x86-based processor";
                }                 
            }
            catch (ArgumentException)
            {
            }
            catch (System.Security.SecurityException)
            {
            }
            catch (UnauthorizedAccessException)
            {
            }

            return strOSName;
        }  

    }
}
