namespace PCLinkService.GoogleAnalytics
{
    // Where a window or the service was started from; BriveriaAnalytics turns each value into the
    // label it reports.

    public enum DiagnosticToolStartFrom
    {
        SystemTray = 0,
        ConnectionDialog = 1,
        WhatIsWrong = 2,
        WizardView = 3,
    }

    // The bug report window takes this as its first constructor argument.
    public enum BugReportToolStartFrom
    {
        SystemTray = 0,
        DiagnosticTool = 1,
    }

    public enum PCLinkServiceStartFrom
    {
        Boot = 0,
        Desktop = 1,
    }

    // Same values as NotificationThread.FromWhere.
    public enum MirrorWindowStartFrom
    {
        Normal = 0,
        Notification = 1,
    }

    // The mirror program asks for settings with Command_ShowSettingWnd, reported as 2.
    public enum SettingsStartFrom
    {
        SystemTray = 0,
        ConnectionDialog = 1,
        MirrorWindow = 2,
    }
}
