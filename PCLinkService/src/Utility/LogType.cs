using System.Diagnostics;
using System.Runtime.CompilerServices;

using System.Windows.Controls;
using System.Windows;

using System.Net.Sockets;
using Microsoft.Win32;
using PCLinkService.USB;


namespace PCLinkService.Utility
{
    /// <summary>
    /// Log level passed to BRIVERIADebug.WriteLine; the notification window logs at Info.
    /// </summary>
    public enum LogType
    {
        Debug,
        Info,
        Normal,
        Warning,
        Error,
        Assert
    }
}
