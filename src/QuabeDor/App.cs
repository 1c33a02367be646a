/*
 * Starts the WPF app. Crash handlers are attached first, so a failure anywhere later is logged and
 * the install reports get up to two seconds to send. With --render-splash and a folder it only
 * renders the splash states into that folder and exits; otherwise it hands the arguments to the
 * splash window's work.
 */
using System;
using System.Windows;

namespace QuabeDor
{
    public partial class App
    {
        protected override void OnStartup(StartupEventArgs e)
        {
            // This handler cannot stop the process ending; it only logs the crash and flushes
            // reports.
            AppDomain.CurrentDomain.UnhandledException += delegate(object _, System.UnhandledExceptionEventArgs a)
            {
                SplashWindow.Log("CRASH: " + a.ExceptionObject);
                InstallReport.Flush(2000);
            };
            DispatcherUnhandledException += delegate(object _, System.Windows.Threading.DispatcherUnhandledExceptionEventArgs a)
            {
                SplashWindow.Log("CRASH (window): " + a.Exception);
                InstallReport.Flush(2000);
                try
                {
                    MessageBox.Show(
                        "GarriLia could not start: " + a.Exception.Message + "\n\nPlease open GarriLia again. If this keeps happening, contact GarriLia support (support.example).",
                        "GarriLia", MessageBoxButton.OK, MessageBoxImage.Error);
                }
                catch { }
                // Marking the exception handled stops WPF's own crash handling; Shutdown(1) then
                // ends the app with exit code 1 after the message.
                a.Handled = true;
                Shutdown(1);
            };
            base.OnStartup(e);
            if (e.Args.Length >= 2 && e.Args[0] == "--render-splash")
            {
                try { new SplashWindow(e.Args).RenderStates(e.Args[1]); }
                catch (System.Exception ex) { System.IO.File.WriteAllText(System.IO.Path.Combine(e.Args[1], "render_error.txt"), ex.ToString()); }
                Shutdown();
                return;
            }
            new SplashWindow(e.Args).BeginWork();
        }
    }
}
