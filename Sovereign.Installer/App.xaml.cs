/*
 * Shows the main installer wizard window as soon as the application starts.
 */
using System.Windows;

namespace Sovereign.Installer
{
    public partial class App : Application
    {
        private void OnStartup(object sender, StartupEventArgs e)
        {
            var window = new MainWindow();
            window.Show();
        }
    }
}
