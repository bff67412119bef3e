using System;
using System.Diagnostics;
using System.Security.Principal;
using System.Windows;

namespace DaldaDex
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application
    {
        public static string[] args;
        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);

            // Check if the application is running with administrator privileges
            if (!IsRunningAsAdministrator())
            {
                // Re-run the application with administrator privileges
                ProcessStartInfo processInfo = new ProcessStartInfo(System.Reflection.Assembly.GetEntryAssembly().CodeBase);
                // The arguments go along, quoted, with trailing backslashes doubled so a closing
                // quote stays a quote: an unattended run keeps its command line.
                processInfo.Arguments = string.Join(" ", Array.ConvertAll(e.Args, arg => $"\"{arg}{new string('\\', arg.Length - arg.TrimEnd('\\').Length)}\""));
                processInfo.UseShellExecute = true;
                processInfo.Verb = "runas";
                Process.Start(processInfo);
                Application.Current.Shutdown();
            }
        }

        public static bool IsRunningAsAdministrator()
        {
            WindowsIdentity currentIdentity = WindowsIdentity.GetCurrent();
            WindowsPrincipal principal = new WindowsPrincipal(currentIdentity);
            return principal.IsInRole(WindowsBuiltInRole.Administrator);
        }

        /// <summary>
        /// Any unhandled UI-thread exception is shown in a message box and then ends the app.
        /// Marking it handled stops the default crash path.
        /// </summary>
        private void Application_DispatcherUnhandledException(object sender, System.Windows.Threading.DispatcherUnhandledExceptionEventArgs e)
        {
            string errorMessage = string.Format("An unhandled exception occurred: {0}", e.Exception.ToString());
            MessageBox.Show(errorMessage, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            e.Handled = true;
            Application.Current.Shutdown();
        }

        private void Application_Startup(object sender, StartupEventArgs e)
        {
            // args stays null when no arguments are given.
            if (e.Args.Length > 0)
                  args = e.Args;
        }

        private void Application_LoadCompleted(object sender, System.Windows.Navigation.NavigationEventArgs e)
        {
        }
    }
}
