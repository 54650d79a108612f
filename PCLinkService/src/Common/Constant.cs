using System;

namespace PCLinkService.Common
{
    /// <summary>
    /// Folders the service keeps its data in, all under %LOCALAPPDATA%\PC Link (the analytics queue
    /// lives beside them in \ga). None ends with a backslash.
    /// </summary>
    static class Constant
    {
        public static readonly string BRIVERIA_PCLINK_APPLICATION_DATA_FOLDER = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) + @"\PC Link";

        // The same folder BRIVERIADebug writes its logs to.
        public static readonly string BRIVERIA_PCLINK_LOG_FOLDER = BRIVERIA_PCLINK_APPLICATION_DATA_FOLDER + @"\log";

        // Holds androidconfig.txt, fetched by the upgrade check.
        public static readonly string BRIVERIA_ANDROID_VIDEO_CONFIG_FOLDER = BRIVERIA_PCLINK_APPLICATION_DATA_FOLDER + @"\config";
    }
}
