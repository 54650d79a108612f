using System.IO;
using PCLinkService.Utility;

namespace PCLinkService.Popup
{
    /// <summary>
    /// The screenshot dialog, worded for a recording the mirror program saved. The mirror's text
    /// may be a full path or a bare name; a bare name is taken to be in the save folder.
    /// </summary>
    public class VideoRecordingDialog : ScreenShotDialog
    {
        public VideoRecordingDialog(string videoName)
            : base(Path.IsPathRooted(videoName) ? videoName : RegistryUtil.GetSaveFilePath() + "\\" + videoName, "IDS_RECORDING_SAVED")
        {
        }
    }
}
