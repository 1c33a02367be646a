/*
 * Starts the splash window's background work without showing it; ShowUi decides later whether it
 * appears.
 */
using System.Windows;

namespace QuabeDor
{
    public partial class App : Application
    {
        protected override void OnStartup(StartupEventArgs e)
        {
            var splash = new SplashWindow(e.Args);
            MainWindow = splash;
            splash.BeginWork();
        }
    }
}
