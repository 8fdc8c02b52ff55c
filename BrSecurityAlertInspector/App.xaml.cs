using System.Windows;

namespace BrSecurityAlertInspector
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application
    {
        // The window reads the alert file named on the command line.
        private void OnStartup(object sender, StartupEventArgs e)
        {
            // If no filename is given or loading fails, the constructor ends the process itself.
            new BrSecurityAlertInspector_MainWindow().Show();
        }
    }
}
