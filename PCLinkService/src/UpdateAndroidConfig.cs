/*
 * Downloads a remote file to a side path, then swaps it in over the local file it replaces. The
 * response body is streamed into strLocalNewFile first. The original is deleted, the new file
 * copied onto the original path and the side copy removed only when that download finishes without
 * an exception. A missing target folder makes the method create the application-data and
 * video-config folders and return, so the file is only refreshed on a later call. Download and
 * swap failures are logged, not thrown.
 */
using System;
using System.IO;
using System.Net;
using PCLinkService.Utility;
using PCLinkService.Common;

namespace PCLinkService
{
    class UpdateAndroidConfig
    {
        public static void UpdateAndroidConfiguration(string strLocalOriginFile, string strLocalNewFile, string strRemoteURL)
        {
            DateTime nBeforDT = System.DateTime.Now;
            HttpWebResponse webRes = null;
            Stream stream = null;
            FileStream fs = null;

            try
            {
                HttpWebRequest webReq = (HttpWebRequest)HttpWebRequest.Create(strRemoteURL);
                webRes = (HttpWebResponse)webReq.GetResponse();

                stream = webRes.GetResponseStream();
                // Reads go through an 8192-byte buffer. The loop ends when Read returns 0, the end
                // of the response stream, and only the bytes actually read are written.
                int maxlength = 8192;
                byte[] buffer = new byte[maxlength];

                fs = new FileStream(strLocalNewFile, FileMode.Create, FileAccess.Write);
                int bytesRead = 0;
                uint totalBytes = 0;
                do
                {
                    bytesRead = stream.Read(buffer, 0, buffer.Length);
                    totalBytes += Convert.ToUInt32(bytesRead);
                    if (bytesRead > 0)
                    {
                        fs.Write(buffer, 0, bytesRead);
                    }
                } while (bytesRead > 0);

                fs.Close();
                webRes.Close();
                stream.Close();
            }
            catch (DirectoryNotFoundException de)
            {
                BRIVERIADebug.Write(LogType.Error, "UpdateAndroidConfiguration(). DirectoryNotFoundException: \n" + de.ToString());
                // to create root directory first ...

                Directory.CreateDirectory(Constant.BRIVERIA_PCLINK_APPLICATION_DATA_FOLDER);
                // The application-data folder is created before the video-config folder. There is
                // no retry here, so the existing local file keeps its old content until the next
                // call.
                Directory.CreateDirectory(Constant.BRIVERIA_ANDROID_VIDEO_CONFIG_FOLDER);

                return;
            }
            catch (Exception e)
            {
                BRIVERIADebug.Write(LogType.Error, "UpdateAndroidConfiguration(). Exception: \n" + e.ToString());
                return;
            }
            finally
            {
                // A failed download leaves them open above; closing one twice is harmless.
                if (fs != null)
                    fs.Close();
                if (webRes != null)
                    webRes.Close();
                if (stream != null)
                    stream.Close();
            }

            // remove origin file first...
            try
            {
                FileInfo fiLocalOrigin = new FileInfo(strLocalOriginFile);
                if (fiLocalOrigin.Exists)
                {
                    fiLocalOrigin.Delete();
                }

                FileInfo fiLocalNew = new FileInfo(strLocalNewFile);
                // The copy overwrites the original path. If it throws an IOException, the side
                // file is left in place and only a log entry records it.
                fiLocalNew.CopyTo(strLocalOriginFile, true);

                if (fiLocalNew.Exists)
                {
                    fiLocalNew.Delete();
                }
            }
            catch (IOException e)
            {
                BRIVERIADebug.Write(LogType.Error, "IOException: \n" + e.ToString());
            }

            DateTime nAfterDT = System.DateTime.Now;
            TimeSpan ts = nAfterDT.Subtract(nBeforDT);

            // The elapsed time covers download and swap, formatted as hours:minutes:seconds. It is
            // not logged when the download step returned early.
            BRIVERIADebug.Write(LogType.Info, "UpdateAndroidConfiguration() Done. Cost Time: " + ts.ToString(@"hh\:mm\:ss"));
        }
    }
}
