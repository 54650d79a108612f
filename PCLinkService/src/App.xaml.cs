using System.Windows;

namespace PCLinkService
{
    /// <summary>
    /// Starts the hidden MessageOnlyWindow (StartupUri), whose constructor wires the service and
    /// shuts a second instance down. The texts the code looks up live in Resources/Strings.xaml.
    /// </summary>
    public partial class App : Application
    {
    }
}
