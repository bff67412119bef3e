/*
 * Prepares a local SQL Server instance: a WPF window collects the instance name, credentials and
 * optional data and log folders, and its Go handler runs a fixed chain of steps through SMO, the
 * registry, service control and netsh. Every step works on the one connected Server object,
 * appends coloured lines to the progress rich text box, and may add to a warning list that is
 * printed at the end. Command-line arguments, read after the first render, can fill the fields and
 * start the same handler unattended, then shut the application down when it finishes. A separate
 * admin-database window decides whether the admin database comes from the embedded backup, a
 * chosen backup, a backup path that window supplies, or attached data and log files.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.AccessControl;
using System.Security.Principal;
using System.ServiceProcess;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using DaldaDex.Properties;
using Microsoft.SqlServer.Management.Common;
using Microsoft.SqlServer.Management.Smo;
using Microsoft.Win32;
using NetFwTypeLib;

namespace DaldaDex
{
    /// <summary>
    ///     Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Replaced by a new instance each time the attach checkbox is checked, and
        /// adminWindowIsClosed is reset with it; while that flag is false, this window reads the
        /// instance's checkboxes and text boxes and closes it on exit.
        /// </summary>
        private AdminDatabaseWindow adminWindow;

        /// <summary>
        /// Selects the registry view for the MSDTC keys, the Program Files folder for the admin
        /// backup, and whether cmd.exe is reached through sysnative.
        /// </summary>
        private readonly bool is64BitOperatingSystem = Environment.Is64BitOperatingSystem;

        /// <summary>
        /// sysnative lets a 32-bit process reach the 64-bit cmd.exe instead of the redirected
        /// SysWOW64 copy; 32-bit Windows has no such alias, so GoButton_Click switches to System32
        /// there.
        /// </summary>
        private string pathToCmd =
            Environment.ExpandEnvironmentVariables("%windir%\\sysnative\\cmd.exe");

        /// <summary>
        /// Relative until LookupOrCreateAdminDatabase joins it to the Program Files folder, and
        /// InstallEmailService uses it after that step; the trailing backslash lets file names be
        /// appended by plain concatenation.
        /// </summary>
        private string sharedToolsPath = "common files\\BS&A Shared\\tools\\";

        /// <summary>
        /// Value names written under the MSDTC Security key; each needs an entry in
        /// msdtcKeyValueDict, or the lookup in SetRegistryValues throws KeyNotFoundException.
        /// </summary>
        private readonly List<string> securityKeyNames = new List<string>
        {
            "NetworkDTCAccess",
            "NetworkDTCAccessClients",
            "NetworkDTCAccessInbound",
            "NetworkDTCAccessOutbound",
            "NetworkDTCAccessTransactions",
            "LUTransactions"
        };

        /// <summary>
        /// Value names written directly under the MSDTC key, looked up in msdtcKeyValueDict in the
        /// same way.
        /// </summary>
        private readonly List<string> msdtcKeyNames = new List<string>
        {
            "AllowOnlySecureRpcCalls",
            "FallbackToUnsecureRPCIfNecessary",
            "TurnOffRpcSecurity"
        };

        /// <summary>
        /// Set by /RUN, or by /RUNDEFAULT when it is the only argument, and read once by
        /// CheckForCmdLineArgs.
        /// </summary>
        private bool shouldRunAfterLaunch;
        /// <summary>
        /// Set only for an unattended run, so an interactive run leaves the window open once Go
        /// completes.
        /// </summary>
        private bool shouldCloseWhenCompleted;

        /// <summary>
        /// Public so the admin window can report that it has closed; once true, its controls are no
        /// longer read and it is not closed again from here.
        /// </summary>
        public bool adminWindowIsClosed = false;
        /// <summary>
        /// When true, StartRestoreProcess attaches existing data and log files instead of restoring
        /// a backup.
        /// </summary>
        public bool attachMdfLdfFiles = false;

        /// <summary>
        /// Filled during a run and listed in the progress box after the final message.
        /// </summary>
        private readonly List<string> warningList = new List<string>();

        /// <summary>
        /// DWORD data for every name in both key lists: 1 for the six network-access values and
        /// TurnOffRpcSecurity, 0 for AllowOnlySecureRpcCalls and FallbackToUnsecureRPCIfNecessary.
        /// </summary>
        private readonly Dictionary<string, object> msdtcKeyValueDict = new Dictionary<string, object>
        {
            {"NetworkDTCAccess", 1},
            {"NetworkDTCAccessClients", 1},
            {"NetworkDTCAccessInbound", 1},
            {"NetworkDTCAccessOutbound", 1},
            {"NetworkDTCAccessTransactions", 1},
            {"LUTransactions", 1},
            {"AllowOnlySecureRpcCalls", 0},
            {"FallbackToUnsecureRPCIfNecessary", 0},
            {"TurnOffRpcSecurity", 1}
        };

        public MainWindow()
        {
            InitializeComponent();
            // An admin window exists from the start, so DefaultAdminIsSelected and the closing
            // logic can read it before the attach checkbox has ever been used.
            adminWindow = new AdminDatabaseWindow(this);
            // Supplies dependent assemblies that are embedded as resources, so the program can run
            // as a single executable; the handler runs only after normal probing fails to find an
            // assembly.
            AppDomain.CurrentDomain.AssemblyResolve += (sender, args) =>
            {
                var thisExe = Assembly.GetEntryAssembly();
                // With the entry point type in namespace DaldaDex, a request for
                // "Microsoft.WindowsAPICodePack, Version=..." looks for the resource
                // DaldaDex.Resources.Microsoft.WindowsAPICodePack.dll.
                var resourceName = $"{thisExe.EntryPoint.DeclaringType.Namespace}.Resources.{new AssemblyName(args.Name).Name}.dll";
                using (var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(resourceName))
                {
                    // An assembly not embedded under that name is left to the ordinary lookup.
                    if (stream == null) return null;
                    // The resource is copied into a byte array and loaded from memory, so the
                    // loaded assembly has no file location.
                    var assemblyData = new byte[stream.Length];
                    stream.Read(assemblyData, 0, assemblyData.Length);
                    return Assembly.Load(assemblyData);
                }
            };
        }

        /// <summary>
        /// ContentRendered fires once, after the window is first drawn, so the command line is
        /// applied and an unattended run started once per launch.
        /// </summary>
        protected override void OnContentRendered(EventArgs e)
        {
            base.OnContentRendered(e);
            // Deferring this until after rendering lets the window appear before an unattended run
            // occupies the UI thread.
            CheckForCmdLineArgs();
        }

        protected override void OnClosing(CancelEventArgs e)
        {
            base.OnClosing(e);
            if (!adminWindowIsClosed)
                adminWindow.Close();
        }

        private void testCredentialsButton_Click(object sender, RoutedEventArgs e)
        {
            // With fromGoButton false, success is reported in the label and the credential fields
            // are locked to the values that worked.
            GetServerConnection();
        }

        /// <summary>
        /// Runs every setup step in order on the UI thread. Only the connection check returns
        /// early; an exception from a later step leaves the handler, and the remaining steps do not
        /// run.
        /// </summary>
        private void GoButton_Click(object sender, RoutedEventArgs e)
        {
            if (!is64BitOperatingSystem)
                pathToCmd = pathToCmd.Replace("sysnative", "System32");

            // Null means the instance is not local or the connection failed; both cases have
            // already been written to the progress box.
            var sqlServer = GetServerConnection(true);

            if (sqlServer == null)
                return;

            // The else belongs to the inner if: invalid custom folders end the run before any
            // server setting changes, and TestCustomPaths has already marked the bad box.
            if (useCustomPathsCheckBox.IsChecked == true)
                if (TestCustomPaths())
                    SetCustomPaths(sqlServer);
                else
                    return;

            // Mixed mode is needed for the SQL login created next; the change takes effect after
            // the SQL service restart near the end.
            SetMixedModeAuthentication(sqlServer);

            LookupOrCreateBralanorUser(sqlServer);

            // Has to run before InstallEmailService, because it makes sharedToolsPath absolute.
            LookupOrCreateAdminDatabase(sqlServer);

            ConfigureMSDTC();

            SetFirewallRules(sqlServer);

            // Done after the login mode change, so the restart applies it.
            GetSqlServiceNameAndRestart(sqlServer);

            if (installEmailServiceCheckBox.IsChecked == true)
                InstallEmailService();

            UpdateProgressWindow("Process complete.", "Green");

            // Warnings do not stop the run; they are repeated here so they are not lost among the
            // earlier lines.
            if (warningList.Count() > 0)
            {
                UpdateProgressWindow("The following warnings were generated:", "DarkOrange");
                foreach (var warning in warningList)
                {
                    UpdateProgressWindow(warning, "RED");
                }
            }

            // The button stays disabled, so each window performs at most one full run.
            GoButton.Content = "Done!";
            GoButton.IsEnabled = false;

            // shouldCloseWhenCompleted is set only for an unattended run started from the command
            // line.
            if (shouldCloseWhenCompleted)
                Application.Current.Shutdown();
        }

        private void ldfBrowseButton_Click(object sender, RoutedEventArgs e)
        {
            BrowseAndSetFolder(ldfTextBox);
        }

        private void mdfBrowseButton_Click(object sender, RoutedEventArgs e)
        {
            BrowseAndSetFolder(mdfTextBox);
        }

        private void useCustomPathsCheckBox_Click(object sender, RoutedEventArgs e)
        {
            ClearBorderBrush();

            if (useCustomPathsCheckBox.IsChecked == true)
            {
                // When the admin window's SetPathAsCustomPaths option is checked, the path
                // controls keep their current enabled state instead of being turned on.
                if (adminWindow.SetPathAsCustomPathsCheckBox.IsChecked == false)
                {
                    mdfTextBox.IsEnabled = ldfTextBox.IsEnabled = mdfBrowseButton.IsEnabled = ldfBrowseButton.IsEnabled = useSamePathAsMDFCheckBox.IsEnabled = true;
                }
                mdfTextBox.Background = ldfTextBox.Background = Brushes.Transparent;
            }
            else
            {
                // The texts are cleared as well, so checking the box again starts with empty
                // folders, which TestCustomPaths rejects until they are filled in.
                mdfTextBox.IsEnabled = ldfTextBox.IsEnabled = ldfBrowseButton.IsEnabled = mdfBrowseButton.IsEnabled = useSamePathAsMDFCheckBox.IsEnabled = false;
                mdfTextBox.Background = ldfTextBox.Background = Brushes.LightGray;
                useSamePathAsMDFCheckBox.IsChecked = false;
                mdfTextBox.Text = ldfTextBox.Text = string.Empty;
            }
        }

        private void usingWindowsRadioButton_Click(object sender, RoutedEventArgs e)
        {
            if (usingWindowsRadioButton.IsChecked == true)
            {
                userIdTextBox.Text = GetCurrentLoggedInUser();
                // The change-credentials toggle applies only to SQL logins.
                changeUserIdAndPasswordcheckBox.Visibility = Visibility.Hidden;
                connectionLabel.Content = passwordBox.Password = string.Empty;
                passwordBox.IsEnabled = userIdTextBox.IsEnabled = false;
                userIdTextBox.Background = passwordBox.Background =Brushes.LightGray;
            }
        }

        private void usingSQLRadioButton_Click(object sender, RoutedEventArgs e)
        {
            if (usingSQLRadioButton.IsChecked == true)
            {
                connectionLabel.Content = passwordBox.Password = string.Empty;
                // Fills in the sa login and a preset password, and both boxes stay editable.
                userIdTextBox.Text = "sa";
                passwordBox.Password = "CHANGE_ME_SA_PASSWORD";
                passwordBox.IsEnabled = userIdTextBox.IsEnabled = true;
                userIdTextBox.Background = passwordBox.Background = Brushes.Transparent;
            }

        }

        private void useDefaultInstancecheckBox_Click(object sender, RoutedEventArgs e)
        {
            // GetServerConnection connects to this text and IsLocalInstance checks it first; both
            // preset values start with .\, so they pass that check unchanged.
            if (useDefaultInstancecheckBox.IsChecked == true)
            {
                instanceTextBox.IsEnabled = false;
                instanceTextBox.Text = ".\\";
            }
            else
            {
                instanceTextBox.IsEnabled = true;
                instanceTextBox.Text = ".\\BRALANOR";
            }
        }

        private void useSamePathAsMDFCheckBox_Click(object sender, RoutedEventArgs e)
        {
            if (useSamePathAsMDFCheckBox.IsChecked == true)
            {
                // Copies the MDF folder at the moment the box is checked; later edits to the MDF
                // box are not mirrored into the LDF box.
                ldfTextBox.Text = mdfTextBox.Text;
                ldfBrowseButton.IsEnabled = ldfTextBox.IsEnabled = false;
                ldfTextBox.Background = Brushes.LightGray;
            }
            else
            {
                ldfTextBox.Text = string.Empty;
                ldfBrowseButton.IsEnabled = ldfTextBox.IsEnabled = true;
                ldfTextBox.Background = Brushes.Transparent;
            }
        }

        /// <summary>
        /// Unlocks the credentials that a successful test locked, then hides the checkbox until the
        /// next successful SQL-login test.
        /// </summary>
        private void changeUserIdAndPasswordcheckBox_Click(object sender, RoutedEventArgs e)
        {
            userIdTextBox.Background = passwordBox.Background = Brushes.Transparent;
            userIdTextBox.IsEnabled = passwordBox.IsEnabled = true;
            connectionLabel.Content = string.Empty;
            changeUserIdAndPasswordcheckBox.IsChecked = false;
            changeUserIdAndPasswordcheckBox.Visibility = Visibility.Hidden;
        }

        private void attachExistingAdminDatabaseCheckBox_Checked(object sender, RoutedEventArgs e)
        {
            // A new window is built because a closed WPF window cannot be shown again; Owner keeps
            // it in front of this window, and it is kept off the taskbar.
            adminWindow = new AdminDatabaseWindow(this) {Owner = this, ShowInTaskbar = false, Height = 120};
            // Reset so this window reads and later closes the new instance.
            adminWindowIsClosed = false;

            LaunchAdminWindow();
        }

        private void ViewAdminPathsButton_Click(object sender, RoutedEventArgs e)
        {
            LaunchAdminWindow();
        }

        private void attachExistingAdminDatabaseCheckBox_Unchecked(object sender, RoutedEventArgs e)
        {
            // Re-enables all custom-path controls, whatever state they were in before.
            useCustomPathsCheckBox.IsEnabled = mdfTextBox.IsEnabled = mdfBrowseButton.IsEnabled = useSamePathAsMDFCheckBox.IsEnabled = ldfTextBox.IsEnabled = ldfBrowseButton.IsEnabled = true;

            // If the admin window had its path applied as the custom paths, those checkboxes are
            // cleared along with it.
            if (!adminWindowIsClosed && adminWindow.SetPathAsCustomPathsCheckBox.IsChecked == true)
            {
                useCustomPathsCheckBox.IsChecked = useSamePathAsMDFCheckBox.IsChecked = false;
            }
            if (!adminWindowIsClosed)
                adminWindow.Close();

            // The view button is useful only while the attach option is checked.
            ViewAdminPathsButton.Visibility = Visibility.Hidden;
        }

        private void CheckForCmdLineArgs()
        {
            // With no arguments nothing is changed and the window waits for input.
            var cmdArgs = App.args;

            if (cmdArgs != null)
                SetFieldsBasedOnCmdArgs(cmdArgs);

            if (shouldRunAfterLaunch)
            {
                // Bad custom folders stop an unattended run and leave the window open with the
                // error shown.
                if (useCustomPathsCheckBox.IsChecked == true)
                    if (!TestCustomPaths()) return;

                // The button is relabelled and disabled first; RaiseEvent then runs GoButton_Click
                // synchronously, on this same call.
                shouldCloseWhenCompleted = true;
                GoButton.Content = "Processing...";
                GoButton.IsEnabled = false;
                GoButton.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
            }
        }

        /// <summary>
        /// Arguments are matched by upper-casing them, and their values keep that upper-casing; for
        /// example, /mdflocation=d:\data puts D:\DATA in the MDF box.
        /// </summary>
        private void SetFieldsBasedOnCmdArgs(string[] cmdArgs)
        {
            foreach (var cmdArg in cmdArgs)
            {
                if (cmdArg.ToUpper().Contains(@"/MDFLOCATION"))
                {
                    mdfTextBox.Text = cmdArg.ToUpper().Replace("/MDFLOCATION=", "");
                    useCustomPathsCheckBox.IsChecked = true;

                    // Without any LDFLOCATION argument, the log folder follows the data folder; a
                    // lone /MDFLOCATION=D:\SQL puts both files in D:\SQL and checks the same-path
                    // box.
                    if (Array.FindAll(cmdArgs, r => r.ToUpper().Contains(@"LDFLOCATION")).Count() == 0)
                    {
                        useSamePathAsMDFCheckBox.IsChecked = true;
                        ldfTextBox.Text = mdfTextBox.Text;
                    }
                }

                if (cmdArg.ToUpper().Contains(@"/LDFLOCATION"))
                {
                    // Setting either location also turns on custom paths, so GoButton_Click
                    // validates and applies them.
                    ldfTextBox.Text = cmdArg.ToUpper().Replace("/LDFLOCATION=", "");
                    useCustomPathsCheckBox.IsChecked = true;
                }

                // /SQLINSTANCE=NAME becomes the local named instance .\NAME; for example,
                // /SQLINSTANCE=prod gives .\PROD.
                if (cmdArg.ToUpper().Contains(@"/SQLINSTANCE"))
                    instanceTextBox.Text = cmdArg.ToUpper().Replace("/SQLINSTANCE=", ".\\");

                // && binds tighter than ||, so /RUN always starts a run, while /RUNDEFAULT does so
                // only when it is the sole argument.
                if (cmdArg.ToUpper().Equals("/RUN") ||
                    cmdArg.ToUpper().Equals("/RUNDEFAULT") && cmdArgs.Count() == 1)
                    shouldRunAfterLaunch = true;
            }
        }

        private void ClearBorderBrush()
        {
            // ClearValue restores the border from the style instead of setting a colour, removing
            // the red marks left by IsLocalInstance and TestCustomPaths.
            instanceTextBox.ClearValue(BorderBrushProperty);
            mdfTextBox.ClearValue(BorderBrushProperty);
            ldfTextBox.ClearValue(BorderBrushProperty);
        }

        private void BrowseAndSetFolder(TextBox textBox)
        {
            var folderBrowserDialog = new Microsoft.WindowsAPICodePack.Dialogs.CommonOpenFileDialog
            {
                IsFolderPicker = true,
                DefaultDirectory = @"C:\"
            };

            var result = folderBrowserDialog.ShowDialog();

            // Only a cancelled dialog leaves the box unchanged.
            if (result != Microsoft.WindowsAPICodePack.Dialogs.CommonFileDialogResult.Cancel)
                textBox.Text = folderBrowserDialog.FileName;
        }

        private string GetCurrentLoggedInUser()
        {
            return WindowsIdentity.GetCurrent().Name;
        }

        private void SetFirewallRules(Server sqlServer)
        {
            // RootDirectory is the instance's install folder, so the rule covers this instance's
            // sqlservr.exe; quotes are removed because the path is wrapped in quotes inside the
            // netsh command.
            var sqlServrPath = string.Format(@"{0}\Binn\sqlservr.exe", sqlServer.RootDirectory).Replace("\"", string.Empty);

            // Each pair holds a rule name, used to test whether the rule exists, and the netsh
            // command that creates it; TCP 135 is the RPC endpoint mapper, TCP 1433 is SQL Server
            // and UDP 1434 is SQL Browser, and UDP 49356 is opened under the email service rule
            // name.
            var firewallRules = new List<Tuple<string, string>>
            {
                new Tuple<string, string>("BRALANOR SQL",
                    $"netsh advfirewall firewall add rule name=\"BRALANOR SQL\" dir=in action=allow program=\"{sqlServrPath}\" enable=yes"),
                new Tuple<string, string>("MSDTC",
                    "netsh advfirewall firewall add rule name=MSDTC dir=in action=allow program='%windir%\\system32\\msdtc.exe' enable=yes"),
                new Tuple<string, string>("MSDTCport",
                    "netsh advfirewall firewall add rule name=MSDTCport dir=in action=allow protocol=TCP localport=135"),
                new Tuple<string, string>("BRALANOR TCP",
                    "netsh advfirewall firewall add rule name=\"BRALANOR TCP\" dir=in action=allow protocol=TCP localport=1433"),
                new Tuple<string, string>("BRALANOR UDP",
                    "netsh advfirewall firewall add rule name=\"BRALANOR UDP\" dir=in action=allow protocol=UDP localport=1434"),
                new Tuple<string, string>("BRALANOR Email Service",
                    "netsh advfirewall firewall add rule name=\"BRALANOR Email Service\" dir=in action=allow protocol=UDP localport=49356")
            };


            // Uses the HNetCfg.FwPolicy2 COM object; a profile mask of int.MaxValue selects every
            // firewall profile for the built-in Distributed Transaction Coordinator rule group.
            var firewallManager = (INetFwPolicy2)Activator.CreateInstance(
                Type.GetTypeFromProgID("HNetCfg.FwPolicy2"));
            firewallManager.EnableRuleGroup(int.MaxValue, "Distributed Transaction Coordinator", true);
            UpdateProgressWindow("DTC Allowed through firewall...", "Green");

            foreach (var rule in firewallRules)
            {
                // The email service port is opened only when that service is being installed.
                if (rule.Item1 == "BRALANOR Email Service" && installEmailServiceCheckBox.IsChecked == false) continue;
                LookupOrCreateFirewallRule(rule);
            }
        }

        private void LookupOrCreateFirewallRule(Tuple<string, string> rule)
        {
            //if firewall rule does not exist add it
            var args = $"/C netsh advfirewall firewall show rule name=\"{rule.Item1}\"& if errorlevel 1 ({rule.Item2})";
            // cmd runs show rule first; netsh sets errorlevel 1 when no rule has that name, and
            // only then does the add command run.
            var result = StartProcess(pathToCmd, args);
            // The rule name appearing in the captured output is taken to mean that show found an
            // existing rule; otherwise the rule is reported as added.
            if (!result.Contains(rule.Item1))
                UpdateProgressWindow($"Added {rule.Item1} Firewall rule... ", "Green");
            else
                UpdateProgressWindow($"{rule.Item1} Firewall rule already exists... ", "Green");
        }

        private void ConfigureMSDTC()
        {
            UpdateProgressWindow("Configuring MSDTC...", "Green");

            // Looked up by service name; if it is absent, InstallMsdtcService registers it, and if
            // it is still missing, the MSDTC steps are skipped.
            var msdtc = ServiceController.GetServices().FirstOrDefault(s => s.ServiceName == "MSDTC") ?? InstallMsdtcService();

            if (msdtc == null)
            {
                UpdateProgressWindow("MSDTC Service is not available!", "Red");
                return;
            }

            // An explicit view reaches the 64-bit registry on 64-bit Windows even from a 32-bit
            // process, where Software would otherwise be redirected to Wow6432Node.
            var hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, is64BitOperatingSystem ? RegistryView.Registry64 : RegistryView.Registry32);

            foreach (var key in securityKeyNames)
                SetRegistryValues(@"Software\Microsoft\MSDTC\Security", key, hklm);

            foreach (var key in msdtcKeyNames)
                SetRegistryValues(@"Software\Microsoft\MSDTC", key, hklm);

            // MSDTC reads these values when it starts, so it is restarted for them to take effect.
            RestartService(msdtc, "MSDTC");
        }

        private ServiceController InstallMsdtcService()
        {
            // Msdtc.exe -Install registers the service; the service list is read again to get a
            // controller for it, which is passed to ServiceHelper.ChangeStartMode with Automatic.
            StartProcess(pathToCmd, "/C Msdtc.exe -Install");

            var msdtc = ServiceController.GetServices().FirstOrDefault(s => s.ServiceName == "MSDTC");
            ServiceHelper.ChangeStartMode(msdtc, System.ServiceProcess.ServiceStartMode.Automatic);

            return msdtc;
        }

        private void SetRegistryValues(string subKey, string keyName, RegistryKey hklm)
        {
            // Opened writable for a single value and closed right after, so no handle is held from
            // one value to the next.
            var msdtcLocalKey = hklm.OpenSubKey(subKey, true);

            msdtcLocalKey.SetValue(keyName, msdtcKeyValueDict[keyName], RegistryValueKind.DWord);

            msdtcLocalKey.Close();
        }

        private void RestartService(ServiceController service, string serviceName)
        {
            UpdateProgressWindow($"Restarting {serviceName} service...", "Green");

            // Stop is requested only for a service that is not stopped; WaitForStatus without a
            // timeout waits until the state is reached, then the service is started and awaited in
            // the same way.
            if (service.Status != ServiceControllerStatus.Stopped) service.Stop();

            service.WaitForStatus(ServiceControllerStatus.Stopped);

            service.Start();

            service.WaitForStatus(ServiceControllerStatus.Running);

            // Releases the controller's handle once the service is running.
            service.Close();
            UpdateProgressWindow($"{serviceName} Service has started...", "Green");
        }

        private void GetSqlServiceNameAndRestart(Server sqlServer)
        {
            const string defaultInstance = "MSSQLSERVER";

            UpdateProgressWindow("Getting SQL Service Name...", "Green");

            var serviceName = defaultInstance;

            // A default instance runs as MSSQLSERVER; a named one as MSSQL$<name>, e.g. instance
            // BRALANOR gives MSSQL$BRALANOR.
            if (!string.IsNullOrEmpty(sqlServer.InstanceName) && sqlServer.InstanceName != defaultInstance)
                serviceName = "MSSQL$" + sqlServer.InstanceName;

            // The controller found under that name is restarted to apply the login mode change.
            var sqlService = ServiceController.GetServices().FirstOrDefault(s => s.ServiceName == serviceName);

            RestartService(sqlService, serviceName);
        }

        private void LookupOrCreateBralanorUser(Server sqlServer)
        {
            // The login gets the fixed server role sysadmin; an existing login is only promoted,
            // and its password is left as it is.
            const string bralanorUser = "bsauser";
            const string sysadmin = "sysadmin";

            //create user if it doesnt exist
            if (sqlServer.Logins[bralanorUser] == null)
                CreateBralanorUser(bralanorUser, sysadmin, sqlServer);
            //if the user exists but doesn't have the sysadmin role, add the role
            else if (!sqlServer.Logins[bralanorUser].IsMember(sysadmin))
            {
                sqlServer.Logins[bralanorUser].AddToRole(sysadmin);
                UpdateProgressWindow($"{bralanorUser} exists. Added {sysadmin} role...", "Green");
            }
            else
                UpdateProgressWindow($"{bralanorUser} already exists as {sysadmin}...", "Green");
        }

        private Server GetServerConnection(bool fromGoButton = false)
        {
            // Every attempt, whether a test or a real run, starts with an empty progress box.
            progressWindow.Document.Blocks.Clear();

            Server sqlServer = null;

            // Remote instances are refused before any connection attempt; IsLocalInstance may also
            // rewrite the instance text to the .\ form used below.
            if (!IsLocalInstance(instanceTextBox.Text)) return null;

            // LoginSecure true means Windows authentication with the process identity; login and
            // password are set only in SQL mode.
            var serverConnection = new ServerConnection(instanceTextBox.Text)
            {
                LoginSecure = usingWindowsRadioButton.IsChecked == true
            };

            if (usingSQLRadioButton.IsChecked == true)
            {
                serverConnection.Login = userIdTextBox.Text;
                serverConnection.Password = passwordBox.Password;
            }

            // SMO connects on demand, so nothing is sent until TestServerConnection reads from the
            // server.
            sqlServer = new Server(serverConnection);

            return TestServerConnection(sqlServer, fromGoButton);
        }

        private Server TestServerConnection(Server sqlServer, bool fromGoButton)
        {
            try
            {
                // Reading the master database makes SMO open the connection, so a bad instance or
                // bad credentials throw here.
                var database = sqlServer.Databases["master"];
                connectionLabel.Foreground = Brushes.Green;

                // A test click locks the credential fields and, for SQL logins, offers the change
                // checkbox; a run only writes a progress line.
                if (!fromGoButton)
                {
                    connectionLabel.Content = "Connection Successful";
                    userIdTextBox.IsEnabled = passwordBox.IsEnabled = false;

                    if (usingSQLRadioButton.IsChecked == true)
                        changeUserIdAndPasswordcheckBox.Visibility = Visibility.Visible;
                }
                else UpdateProgressWindow("Connected to SQL Instance...", "Green");
            }
            catch
            {
                // Any exception counts as a failed connection, and the null return stops
                // GoButton_Click.
                connectionLabel.Foreground = Brushes.Red;
                connectionLabel.Content = "Connection Failed";

                if (fromGoButton) UpdateProgressWindow("Connection to SQL Failed!", "Red");

                return null;
            }

            return sqlServer;
        }

        private bool IsLocalInstance(string instanceName)
        {
            ClearBorderBrush();

            // A "MACHINE\INSTANCE" name is reduced to ".\INSTANCE" once the machine part matches
            // this computer; e.g. "PC1\BRALANOR" on PC1 becomes ".\BRALANOR".
            if (!instanceName.StartsWith(@".\"))
            {
                // The machine part is upper-cased before it is compared with
                // Environment.MachineName.
                var server = instanceName.Split('\\')[0].ToUpper();
                if( server != Environment.MachineName)
                {
                    UpdateProgressWindow("The SQL Instance is not local.", "Red");
                    instanceTextBox.BorderBrush = Brushes.Red;
                    return false;
                }
                // Cutting server.Length characters keeps the backslash and instance name: in
                // PC1\BRALANOR, three characters go and \BRALANOR stays.
                instanceTextBox.Text = "." + instanceName.Substring(server.Length);
            }
            return true;
        }

        private void SetCustomPaths(Server sqlServer)
        {
            sqlServer.DefaultFile = mdfTextBox.Text;
            sqlServer.DefaultLog = ldfTextBox.Text;
            // Alter sends the new default data and log folders to the server in one call.
            sqlServer.Alter();

            UpdateProgressWindow("Set custom paths...", "Green");
        }

        private void LookupOrCreateAdminDatabase(Server sqlServer)
        {
            // On 64-bit Windows the 32-bit Program Files (x86) folder is used, always on drive C:.
            var programFilesPath = is64BitOperatingSystem ? @"C:\program files (x86)" : @"C:\program files";

            // The combined path keeps the relative part's trailing backslash, so D000Admin.BAK can
            // be appended directly.
            sharedToolsPath = Path.Combine(programFilesPath, sharedToolsPath);

            const string adminDatabaseName = "D000Admin";
            var pathToAdminBackup = $"{sharedToolsPath}{adminDatabaseName}.BAK";

            // An existing admin database is never overwritten; it is only reported and added to
            // the warnings.
            if (sqlServer.Databases[adminDatabaseName] == null)
            {
                // Only the embedded-backup choice writes a file here; the other choices use files
                // the admin window points to.
                if (DefaultAdminIsSelected())
                {
                    UpdateProgressWindow("Copying Admin database backup file...", "Green");

                    CreateMissingFolders(programFilesPath);

                    // Writes the backup embedded in the program's resources, replacing any file
                    // with that name.
                    File.WriteAllBytes(pathToAdminBackup, Properties.Resources.D000ADMIN);

                    UpdateProgressWindow("Copied Admin database backup file...", "Green");
                }
                // Runs for every choice, including attach, which StartRestoreProcess routes to a
                // separate path.
                StartRestoreProcess(adminDatabaseName, pathToAdminBackup, sqlServer);
            }
            else
            {
                UpdateProgressWindow("WARNING: Admin Database already exists", "Red");
                warningList.Add("Admin Database Already Exists");
            }
        }

        private static void CreateMissingFolders(string rootPath)
        {
            // Creates Common Files, then the shared folder, then Tools under rootPath, one level
            // at a time; the names match sharedToolsPath apart from letter case, which Windows
            // paths ignore.
            var directory = Path.Combine(rootPath, "Common Files");

            if (!Directory.Exists(directory))
            {
                Directory.CreateDirectory(directory);
                directory = Path.Combine(directory, @"BS&A Shared");
            }
            else
                directory = Path.Combine(directory, @"BS&A Shared");

            if (!Directory.Exists(directory))
            {
                Directory.CreateDirectory(directory);
                directory = Path.Combine(directory, "Tools");
            }
            else
                directory = Path.Combine(directory, "Tools");

            if (!Directory.Exists(directory))
                Directory.CreateDirectory(directory);
        }

        private void CreateBralanorUser(string bralanorUserName, string sysadminRole, Server sqlServer)
        {
            UpdateProgressWindow($"Adding {bralanorUserName}...", "Green");
            // A SQL login with password policy off, so the fixed password is accepted regardless
            // of the server's complexity and expiry rules.
            var bralanorUser = new Login(sqlServer, bralanorUserName)
            {
                LoginType = LoginType.SqlLogin,
                PasswordPolicyEnforced = false
            };

            bralanorUser.Create("CHANGE_ME_SERVICE_LOGIN_PASSWORD");

            // The role is added after Create because the login has to exist on the server first.
            bralanorUser.AddToRole(sysadminRole);

            UpdateProgressWindow($"Created {bralanorUserName}...", "Green");
        }

        private void StartRestoreProcess(string adminDatabaseName, string pathToAdminDatabaseBackup, Server sqlServer)
        {
            //Set destination directories based on check box
            var mdfDirectory = sqlServer.DefaultFile;
            // The server's defaults are used unless custom paths are on; SetCustomPaths has then
            // already made those folders the defaults as well.
            var ldfDirectory = sqlServer.DefaultLog;

            if (useCustomPathsCheckBox.IsChecked == true)
            {
                mdfDirectory = mdfTextBox.Text;
                ldfDirectory = ldfTextBox.Text;

            }

            // UpdateAdminBackupPath is used only while the admin window is open and attach mode is
            // off; otherwise the embedded backup path passed in is kept.
            if (!adminWindowIsClosed && !attachMdfLdfFiles)
                //restore from user selected option
                pathToAdminDatabaseBackup = UpdateAdminBackupPath(pathToAdminDatabaseBackup);

            if (attachMdfLdfFiles) AttachAdminDatabaseFiles(adminDatabaseName, sqlServer, mdfDirectory, ldfDirectory);
            else RestoreAdminDatabase(adminDatabaseName, pathToAdminDatabaseBackup, sqlServer, mdfDirectory, ldfDirectory);
        }

        private void RestoreAdminDatabase(string adminDatabaseName, string pathToAdminDatabaseBackup, Server sqlServer, string mdfDirectory, string ldfDirectory)
        {
            var restore = new Restore();

            restore.Database = adminDatabaseName;
            // ReplaceDatabase allows the restore over the empty database created below, and
            // NoRecovery false brings the database online when the restore ends.
            restore.Action = RestoreActionType.Database;
            restore.Devices.AddDevice(pathToAdminDatabaseBackup, DeviceType.File);
            restore.ReplaceDatabase = true;
            restore.NoRecovery = false;

            //Move files if not default destination
            if (useCustomPathsCheckBox.IsChecked == true)
            {
                // The logical names D000Admin and D000Admin_log have to match those in the backup;
                // the physical files go to the chosen folders, for example D:\SQL\D000Admin.mdf.
                restore.RelocateFiles.Add(new RelocateFile("D000Admin", $@"{mdfDirectory}\{adminDatabaseName}.mdf"));
                restore.RelocateFiles.Add(new RelocateFile($"{adminDatabaseName}_log",
                    $@"{ldfDirectory}\{adminDatabaseName}_log.ldf"));
            }

            // An empty database with this name is created first and dropped again if the restore
            // throws.
            var database = new Database(sqlServer, adminDatabaseName);
            database.Create();
            UpdateProgressWindow("Created Admin database...", "Green");
            var databaseCreated = true;
            try
            {
                restore.SqlRestore(sqlServer);
                sqlServer.Alter();
                UpdateProgressWindow("Restored Admin Database...", "Green");
            }
            catch (Exception)
            {
                // databaseCreated becomes false only after a restore failure, so the drop in
                // finally runs only then, before the exception continues outward.
                databaseCreated = false;
                throw;
            }
            finally
            {
                if (!databaseCreated) database.Drop();
            }
        }

        private void AttachAdminDatabaseFiles(string adminDatabaseName, Server sqlServer, string mdfDirectory, string ldfDirectory)
        {
            // The admin window's two text boxes hold full paths to the existing data and log
            // files; only their file names carry over to the destinations.
            var mdfFileName = Path.GetFileName(adminWindow.adminMdfLocationTextBox.Text);
            var ldfFileName = Path.GetFileName(adminWindow.adminLdfLocationTextBox.Text);
            var toMdfLocation = Path.Combine(mdfDirectory, mdfFileName);
            var toLdfLocation = Path.Combine(ldfDirectory, ldfFileName);

            // A file is moved only when its folder differs from the target folder, compared as
            // plain strings; File.Move throws if the destination file already exists.
            if (mdfDirectory != Path.GetDirectoryName(adminWindow.adminMdfLocationTextBox.Text))
                File.Move(adminWindow.adminMdfLocationTextBox.Text, toMdfLocation);
            if (ldfDirectory != Path.GetDirectoryName(adminWindow.adminLdfLocationTextBox.Text))
                File.Move(adminWindow.adminLdfLocationTextBox.Text, toLdfLocation);

            UpdateProgressWindow("Relocated Database Files...", "Green");

            // SqlDomainGroup is the Windows group SMO reports for the SQL Server service; it gets
            // full control so the service can open the moved files.
            AddFileSecurity(toMdfLocation, sqlServer.SqlDomainGroup, FileSystemRights.FullControl,
            AccessControlType.Allow);
            AddFileSecurity(toLdfLocation, sqlServer.SqlDomainGroup, FileSystemRights.FullControl,
            AccessControlType.Allow);

            var files = new StringCollection();
            files.Add(toMdfLocation);
            files.Add(toLdfLocation);

            // Both files are attached by path, data file first, under the admin database name.
            sqlServer.AttachDatabase(adminDatabaseName, files);

            UpdateProgressWindow("Attached Admin Database...", "Green");
        }

        private string UpdateAdminBackupPath(string pathToAdminDatabaseBackup)
        {
            // The .bak choice uses the MDF location box to hold a backup path, and the zip choice
            // takes the path the admin window stored. If both are checked, the zip path wins
            // because it is assigned last; if neither is checked, the incoming path is returned.
            if (adminWindow.restoreFromBakCheckBox.IsChecked == true)
                pathToAdminDatabaseBackup = adminWindow.adminMdfLocationTextBox.Text;

            if (adminWindow.restoreFromZipCheckBox.IsChecked == true)
                pathToAdminDatabaseBackup = adminWindow.pathToAdminBakFile;

            return pathToAdminDatabaseBackup;
        }

        private bool TestCustomPaths()
        {
            ClearBorderBrush();

            // Checks run in order and stop at the first failure, marking only that box red and
            // re-enabling it so it can be corrected.
            if (mdfTextBox.Text == string.Empty || mdfTextBox.Text == null)
            {
                mdfTextBox.BorderBrush = Brushes.Red;
                mdfBrowseButton.IsEnabled = mdfTextBox.IsEnabled = true;
                UpdateProgressWindow("MDF Directory is not filled in", "Red");
                return false;
            }

            if (!Directory.Exists(mdfTextBox.Text))
            {
                mdfTextBox.BorderBrush = Brushes.Red;
                mdfBrowseButton.IsEnabled = mdfTextBox.IsEnabled = true;
                UpdateProgressWindow("MDF Directory Doesn't Exist or you do not have access", "Red");
                return false;
            }

            // With the same-path box checked, the LDF folder is not tested separately.
            if (useSamePathAsMDFCheckBox.IsChecked == false)
                if (!(Directory.Exists(ldfTextBox.Text) && ldfTextBox.Text != string.Empty) || ldfTextBox.Text == null)
                {
                    ldfTextBox.BorderBrush = Brushes.Red;
                    ldfBrowseButton.IsEnabled = ldfTextBox.IsEnabled = true;
                    UpdateProgressWindow("LDF Directory Doesn't Exist or you do not have access", "Red");
                    return false;
                }

            UpdateProgressWindow("Verified custom paths...", "Green");
            return true;
        }

        private void SetMixedModeAuthentication(Server sqlServer)
        {
            // Mixed mode accepts both Windows and SQL logins; Alter is called only when the mode
            // actually changes.
            if (sqlServer.LoginMode != ServerLoginMode.Mixed)
            {
                sqlServer.LoginMode = ServerLoginMode.Mixed;
                sqlServer.Alter();
                UpdateProgressWindow("Configured Mixed-Mode Authentication", "Green");
            }
            else
                UpdateProgressWindow("Mixed-Mode Authentication is already configured...", "Green");
        }

        private void UpdateProgressWindow(string text, string color = "Green")
        {
            // The colour is a name such as Green or DarkOrange, parsed by BrushConverter; named
            // colours match without regard to case, so RED works too.
            var converter = new BrushConverter();

            // Each message is appended at the end of the document and coloured as a range of its
            // own.
            var range = new TextRange(progressWindow.Document.ContentEnd, progressWindow.Document.ContentEnd)
            {
                Text = text + "\r"
            };

            try
            {
                range.ApplyPropertyValue(TextElement.ForegroundProperty, converter.ConvertFromString(color));
                progressWindow.Refresh();
                // Scrolling keeps the newest line in view.
                progressWindow.ScrollToEnd();
            }
            catch (FormatException)
            {
            }
        }

        private void InstallEmailService()
        {
            // Looked up by service name, so an installed service is never installed again.
            var emailService = ServiceController.GetServices().FirstOrDefault(s => s.ServiceName == "BS&A Software Email Service");

            if (emailService != null)
            {
                UpdateProgressWindow("Email Service is already installed...", "Green");
                return;
            }

            UpdateProgressWindow("Copying Email Service...", "Green");

            var emailServicePath = $"{sharedToolsPath}Email Service.exe";

            // The admin database step makes this folder only when it writes the embedded backup.
            Directory.CreateDirectory(sharedToolsPath);
            // The installer is embedded in the program's resources and is written out before it
            // runs.
            File.WriteAllBytes(emailServicePath, Properties.Resources.Email_Service);

            UpdateProgressWindow("Installing Email Service...", "Green");

            // Runs the installer with silent-install switches; StartProcess returns only after it
            // exits.
            StartProcess(emailServicePath, "/s /V\" /qn\"");

            UpdateProgressWindow("Email Service has been installed.", "Green");
        }

        private string StartProcess(string pathToExecutable, string args)
        {
            using (var process = new Process())
            {
                // UseShellExecute false is required for redirection, and it starts the executable
                // directly instead of through the shell.
                process.StartInfo.FileName = pathToExecutable;
                process.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
                process.StartInfo.Arguments = args;
                process.StartInfo.CreateNoWindow = true;
                process.StartInfo.UseShellExecute = false;
                process.StartInfo.RedirectStandardError = true;
                process.StartInfo.RedirectStandardOutput = true;
                process.Start();
                // Only standard output is returned; standard error is read in the background and
                // dropped, so a full error pipe cannot stop the child.
                process.BeginErrorReadLine();
                // ReadToEnd blocks until the child closes its output, then WaitForExit waits for
                // the process to end.
                var output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();

                return output;
            }
        }

        /// <summary>
        /// True when the admin window was cancelled or none of its three sources is chosen, which
        /// means the embedded backup is used.
        /// </summary>
        private bool DefaultAdminIsSelected()
        {
            // && binds tighter than ||, so the three unchecked boxes together form one condition.
            if (adminWindowIsClosed ||
                        adminWindow.restoreFromBakCheckBox.IsChecked == false &&
                        adminWindow.attachMdfLdfCheckBox.IsChecked == false &&
                        adminWindow.restoreFromZipCheckBox.IsChecked == false)
                return true;

            return false;
        }

        private void ShowOrHideAdminPathsButton()
        {
            // Unchecking the attach box here raises its Unchecked handler, which restores the path
            // controls.
            if (DefaultAdminIsSelected())
            {
                attachExistingAdminDatabaseCheckBox.IsChecked = false;
                ViewAdminPathsButton.Visibility = Visibility.Hidden;
            }
        }

        private void LaunchAdminWindow()
        {
            // The owner is dimmed and blurred while the modal dialog is open; ShowDialog blocks
            // until it closes, and then both effects are removed.
            Opacity = .50;
            Effect = new System.Windows.Media.Effects.BlurEffect();
            adminWindow.ShowDialog();

            Opacity = 1;
            Effect = null;

            // Runs after the dialog closes, when its choices are final.
            ShowOrHideAdminPathsButton();
        }

        public static void AddFileSecurity(string fileName, string account, FileSystemRights rights, AccessControlType controlType)
        {
            // Reads the file's access control list, adds one rule for the account, and writes the
            // list back; with no inheritance flags, the rule applies to this file only.
            var fSecurity = File.GetAccessControl(fileName);
            fSecurity.AddAccessRule(new FileSystemAccessRule(account, rights, controlType));
            File.SetAccessControl(fileName, fSecurity);
        }
    }
}
