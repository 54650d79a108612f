
/*
 * Defines device capability flags, each a distinct power of two, so several can share one int mask
 * and be tested with &. For example, a mask of 528 means SUPPORT_CLIPBOARD_SYNC (16) plus
 * SUPPORT_NOTIFICATION (512).
 */
namespace PCLinkService.Utility
{    
    class Features
    {
        public const int SUPPORT_SCREENSHOT             = 1 << 0;
        public const int SUPPORT_WIRELESS_DISPLAY       = 1 << 1;
        /// <summary>
        /// When this bit is set, it marks the absence of an audio source rather than a supported
        /// feature.
        /// </summary>
        public const int NO_AUDIO_SOURCE                = 1 << 2;
        public const int SUPPORT_AUDIO_SWITCH           = 1 << 3;
        public const int SUPPORT_CLIPBOARD_SYNC         = 1 << 4;
        public const int SUPPORT_ENCODING_SETTINGS      = 1 << 5;
        public const int SUPPORT_BLANKING_DISPLAY       = 1 << 6;
        public const int SUPPORT_CLIPBOARD_SYNC_2       = 1 << 7;
        public const int SUPPORT_MULTITOUCH             = 1 << 8;
        public const int SUPPORT_NOTIFICATION           = 1 << 9;
        public const int SUPPORT_FILETRANSFER           = 1 << 10;
    }
}
