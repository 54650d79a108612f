using System.Diagnostics;
using System.Reflection;
using System.Windows;

namespace PCLinkService
{
    /// <summary>
    /// The About window: the running version (the exe's FileVersion, which the upgrade check
    /// compares) and the release notes.
    /// </summary>
    public partial class ReleaseNote : Window
    {
        public ReleaseNote()
        {
            InitializeComponent();
            version.Text = "Version " + FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location).FileVersion;
        }

        private void onCloseButtonClick(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
