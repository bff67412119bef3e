/*
 * Collects where an existing admin database comes from (an MDF and LDF to attach, a .BAK to
 * restore, or a ZIP holding a backup), checks the chosen paths and pushes the result into the
 * owning MainWindow. Three mode check boxes exclude each other: each Checked handler unchecks the
 * other two, whose Unchecked handlers run before the rest of that Checked handler. OK runs
 * TestPaths, which also sets MainWindow.attachMdfLdfFiles and pathToAdminBakFile, then
 * UpdateMainWindow, then hides the window. Closing the window instead resets MainWindow's
 * admin-database state.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Microsoft.WindowsAPICodePack.Dialogs;
using System.ServiceProcess;
using System.IO;
using System.Security.Principal;
using System.ComponentModel;
using System.IO.Compression;

namespace DaldaDex
{
    /// <summary>
    /// Interaction logic for AdminDatabaseWindow.xaml
    /// </summary>
    public partial class AdminDatabaseWindow : Window
    {
        MainWindow mainWindow;
        /// <summary>
        /// Controls on MainWindow that UpdateMainWindow locks when the chosen folders become
        /// MainWindow's custom paths; null until then.
        /// </summary>
        public object[] itemsToDisable;

        /// <summary>
        /// Full path of the backup extracted from a ZIP into the temp folder; set only by the ZIP
        /// branch of TestPaths, and reset to empty when that branch rejects the file.
        /// </summary>
        public string pathToAdminBakFile = string.Empty;

        ConfigToolHelper configToolHelper = new ConfigToolHelper();

        public AdminDatabaseWindow(MainWindow mw)
        {
            InitializeComponent();
            mainWindow = mw;
        }

        private void OkButton_Click(object sender, RoutedEventArgs e)
        {
            // On failure TestPaths has already marked the bad box red and set infoLabel, so the
            // window stays open for correction.
            if (!TestPaths()) return;

            UpdateMainWindow();

            mainWindow.ViewAdminPathsButton.Visibility = Visibility.Visible;
            // Hide rather than Close: Window_Closing does not run, so MainWindow keeps
            // attachMdfLdfFiles and this instance keeps pathToAdminBakFile.
            Hide();
        }

        private bool TestPaths()
        {
            // Clear the marks and flag from any earlier attempt, so a later pass leaves nothing
            // red and attachMdfLdfFiles is true only when every attach check below passes.
            adminMdfLocationTextBox.ClearValue(TextBox.BorderBrushProperty);
            adminLdfLocationTextBox.ClearValue(TextBox.BorderBrushProperty);
            infoLabel.Content = "";
            mainWindow.attachMdfLdfFiles = false;

            if(restoreFromBakCheckBox.IsChecked == true || attachMdfLdfCheckBox.IsChecked == true)
            {
                // BAK and attach modes both need the MDF box's folder to exist; for example,
                // C:\data\admin.bak passes here if C:\data exists, and the file itself is tested
                // further down.
                if (adminMdfLocationTextBox.Text == string.Empty || !Directory.Exists(Path.GetDirectoryName(adminMdfLocationTextBox.Text)))
                {
                    adminMdfLocationTextBox.BorderBrush = Brushes.Red;
                    infoLabel.Content = "Invalid Directory";
                    return false;
                }
                else
                if (attachMdfLdfCheckBox.IsChecked == true)
                {
                    if (adminLdfLocationTextBox.Text == string.Empty || !Directory.Exists(Path.GetDirectoryName(adminLdfLocationTextBox.Text)))
                    {
                        adminLdfLocationTextBox.BorderBrush = Brushes.Red;
                        infoLabel.Content = "Invalid Directory";
                        return false;
                    }
                    else //directory exists, but need to test for valid mdf and ldf
                    {
                        // The MDF must end in .MDF, ignoring case and surrounding spaces, and must
                        // exist; admin.txt fails on the extension, and a missing admin.mdf fails
                        // on the existence test.
                        if (!adminMdfLocationTextBox.Text.Trim().ToUpper().EndsWith(".MDF") || (adminMdfLocationTextBox.Text.Trim().ToUpper().EndsWith(".MDF") && !File.Exists(adminMdfLocationTextBox.Text)))
                        {
                            adminMdfLocationTextBox.BorderBrush = Brushes.Red;
                            infoLabel.Content = "Invalid File";
                            return false;
                        }
                        // The LDF box gets the same extension-and-existence test with .LDF.
                        if (adminLdfLocationTextBox.Text != string.Empty && (!adminLdfLocationTextBox.Text.Trim().ToUpper().EndsWith(".LDF") || (adminLdfLocationTextBox.Text.Trim().ToUpper().EndsWith(".LDF") && !File.Exists(adminLdfLocationTextBox.Text))))
                        {
                            adminLdfLocationTextBox.BorderBrush = Brushes.Red;
                            infoLabel.Content = "Invalid File";
                            return false;
                        }

                        // Reached only when both files pass, so MainWindow is told to attach only
                        // files that exist with the right extensions.
                        mainWindow.attachMdfLdfFiles = true;
                    }
                }

                //name can be different, but must be valid .bak file
                if (restoreFromBakCheckBox.IsChecked == true)
                {
                    // In BAK mode the MDF box holds the backup path, and the folder check above
                    // has already run on it.
                    if (!adminMdfLocationTextBox.Text.Trim().ToUpper().EndsWith(".BAK") || (adminMdfLocationTextBox.Text.Trim().ToUpper().EndsWith(".BAK") && !File.Exists(adminMdfLocationTextBox.Text)))
                    {
                        adminMdfLocationTextBox.BorderBrush = Brushes.Red;
                        infoLabel.Content = "Invalid File";
                        return false;
                    }
                }
            }

            // ZIP mode skips the folder check above and tests only the archive path; a passing
            // archive is then extracted, so pressing OK writes to the temp folder.
            if (restoreFromZipCheckBox.IsChecked == true)
            {
                if (!adminMdfLocationTextBox.Text.Trim().ToUpper().EndsWith(".ZIP") || (adminMdfLocationTextBox.Text.Trim().ToUpper().EndsWith(".ZIP") && !File.Exists(adminMdfLocationTextBox.Text)))
                {
                    adminMdfLocationTextBox.BorderBrush = Brushes.Red;
                    infoLabel.Content = "Invalid File";
                    return false;
                }

                // Full temp path with a trailing separator, so the prefix test below cannot match
                // a sibling such as C:\Temp2 when the temp folder is C:\Temp\.
                string tempFolderPath = Path.GetFullPath(Path.GetTempPath());
                if (!tempFolderPath.EndsWith(Path.DirectorySeparatorChar.ToString()))
                    tempFolderPath += Path.DirectorySeparatorChar;

                // A damaged or empty zip, or an entry that is already in the temp folder, is
                // rejected like a wrong file.
                try
                {
                    // Opened only to read the first entry's name; the archive is disposed before
                    // ExtractToDirectory opens it again.
                    using (ZipArchive archive = ZipFile.OpenRead(adminMdfLocationTextBox.Text))
                    {
                        //there should only be one .bak file in the .zip
                        var backupFile = archive.Entries.First();
                        string zipEntryName = backupFile.FullName;

                        // Resolve the entry name against the temp folder; a name such as ..\x.bak
                        // resolves outside it, fails the prefix test, and the archive is rejected
                        // before anything is written.
                        string entryPath = Path.GetFullPath(Path.Combine(tempFolderPath, zipEntryName));
                        if (!entryPath.StartsWith(tempFolderPath, StringComparison.OrdinalIgnoreCase))
                        {
                            pathToAdminBakFile = string.Empty;
                            adminMdfLocationTextBox.BorderBrush = Brushes.Red;
                            infoLabel.Content = "Invalid File";
                            return false;
                        }

                        pathToAdminBakFile = entryPath;
                    }

                    // Remove a copy left by an earlier extraction of the same name, since the
                    // two-argument ExtractToDirectory does not overwrite existing files.
                    if (File.Exists(pathToAdminBakFile))
                        File.Delete(pathToAdminBakFile);

                    // Extracts every entry into the temp folder; pathToAdminBakFile points at the
                    // first entry's copy.
                    ZipFile.ExtractToDirectory(adminMdfLocationTextBox.Text, Path.GetTempPath());
                }
                catch (Exception ex) when (ex is IOException || ex is InvalidDataException || ex is InvalidOperationException)
                {
                    pathToAdminBakFile = string.Empty;
                    adminMdfLocationTextBox.BorderBrush = Brushes.Red;
                    infoLabel.Content = "Invalid File";
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Runs only after TestPaths passes. With the custom-paths box checked, it copies the
        /// folders of the chosen files into MainWindow's custom path boxes and locks them;
        /// otherwise it turns MainWindow's custom paths off.
        /// </summary>
        private void UpdateMainWindow()
        {
            if (SetPathAsCustomPathsCheckBox.IsChecked == true)
            {
                string mdfPath = Path.GetDirectoryName(adminMdfLocationTextBox.Text);
                string ldfPath = Path.GetDirectoryName(adminLdfLocationTextBox.Text);
                mainWindow.useCustomPathsCheckBox.IsChecked = true;
                mainWindow.mdfTextBox.Text = mdfPath;

                // The same folder for both files, for example C:\data\a.mdf and C:\data\a.ldf
                // giving C:\data twice, sets MainWindow to reuse the MDF path for the LDF.
                if (mdfPath == ldfPath)
                {
                    mainWindow.useSamePathAsMDFCheckBox.IsChecked = true;
                    mainWindow.ldfTextBox.Text = mainWindow.mdfTextBox.Text;
                }
                else
                {
                    // An empty LDF box leaves MainWindow's LDF text as it was.
                    if(adminLdfLocationTextBox.Text != String.Empty)
                        mainWindow.ldfTextBox.Text = ldfPath;
                    mainWindow.useSamePathAsMDFCheckBox.IsChecked = false;
                }

                //lock controls
                itemsToDisable = new object[] {
                    mainWindow.mdfTextBox,
                    mainWindow.mdfBrowseButton,
                    mainWindow.ldfTextBox,
                    mainWindow.ldfBrowseButton,
                    mainWindow.useCustomPathsCheckBox,
                    mainWindow.useSamePathAsMDFCheckBox
                };
                // Locks the paths just set; the else branch below re-enables only
                // useCustomPathsCheckBox.
                DisableItems(itemsToDisable);
            }
            else
            {
                // Clear MainWindow's path boxes only if custom paths were on, so text entered
                // while they were off is kept.
                if (mainWindow.useCustomPathsCheckBox.IsChecked == true)
                    mainWindow.mdfTextBox.Text = mainWindow.ldfTextBox.Text = ""; //clear out values

                mainWindow.useSamePathAsMDFCheckBox.IsChecked = mainWindow.useCustomPathsCheckBox.IsChecked = false;
                mainWindow.useCustomPathsCheckBox.IsEnabled = true;
            }
        }

        private void mdfBrowseButton_Click(object sender, RoutedEventArgs e)
        {
            // false makes the dialog pick a file rather than a folder, so the box gets a full file
            // path that TestPaths checks by extension.
            configToolHelper.BrowseAndSetFolder(adminMdfLocationTextBox, false);
        }

        private void ldfBrowseButton_Click(object sender, RoutedEventArgs e)
        {
            configToolHelper.BrowseAndSetFolder(adminLdfLocationTextBox, false);
        }

        private void SetPathAsCustomPathsCheckBox_Checked(object sender, RoutedEventArgs e)
        {
        }

        private void useSamePathAsMDFCheckBox_Checked(object sender, RoutedEventArgs e)
        {
        }
        private void restoreFromBakCheckBox_Checked(object sender, RoutedEventArgs e)
        {
            SetHeight(301);
            // Unchecking the other two runs their Unchecked handlers first; attach's handler
            // clears and disables the MDF box, which is why the box is enabled again after this
            // line.
            attachMdfLdfCheckBox.IsChecked = restoreFromZipCheckBox.IsChecked = false;
            adminMdflabel.Content = "Admin Database .BAK File Location";
            SetPathAsCustomPathsCheckBox.Visibility = adminLdflabel.Visibility = adminLdfLocationTextBox.Visibility = ldfBrowseButton.Visibility = Visibility.Hidden;
            adminMdfLocationTextBox.IsEnabled = mdfBrowseButton.IsEnabled = true;
            SetPathAsCustomPathsCheckBox.IsChecked = adminLdfLocationTextBox.IsEnabled = ldfBrowseButton.IsEnabled = false;
            adminMdfLocationTextBox.Focus();
        }

        private void attachMdfLdfCheckBox_Checked(object sender, RoutedEventArgs e)
        {
            SetHeight(301);
            // Unchecking the BAK box runs its Unchecked handler, which disables the MDF box and
            // its browse button; the lines below enable them again.
            restoreFromBakCheckBox.IsChecked = restoreFromZipCheckBox.IsChecked = false;
            SetPathAsCustomPathsCheckBox.Visibility = Visibility.Visible;
            ldfBrowseButton.IsEnabled = mdfBrowseButton.IsEnabled = adminLdfLocationTextBox.IsEnabled = adminMdfLocationTextBox.IsEnabled = true;
            adminLdflabel.Visibility = SetPathAsCustomPathsCheckBox.Visibility = ldfBrowseButton.Visibility = attachMdfLdfCheckBox.Visibility = adminLdfLocationTextBox.Visibility = Visibility.Visible;
            adminMdfLocationTextBox.Focus();
        }

        private void attachMdfLdfCheckBox_Unchecked(object sender, RoutedEventArgs e)
        {
            SetPathAsCustomPathsCheckBox.Visibility = Visibility.Hidden;
            SetPathAsCustomPathsCheckBox.IsChecked = false;
            adminLdfLocationTextBox.IsEnabled = ldfBrowseButton.IsEnabled = adminMdfLocationTextBox.IsEnabled = mdfBrowseButton.IsEnabled = false;

            // Clearing both boxes means a switch from attach to BAK or ZIP starts with an empty
            // path.
            adminMdfLocationTextBox.Text = adminLdfLocationTextBox.Text = "";
        }

        private void restoreFromBakCheckBox_Unchecked(object sender, RoutedEventArgs e)
        {
            adminMdflabel.Content = "Admin Database MDF File Location";
            adminLdflabel.Visibility = SetPathAsCustomPathsCheckBox.Visibility = ldfBrowseButton.Visibility = attachMdfLdfCheckBox.Visibility = adminLdfLocationTextBox.Visibility = Visibility.Visible;
            adminMdfLocationTextBox.IsEnabled = mdfBrowseButton.IsEnabled = false;
            SetPathAsCustomPathsCheckBox.Visibility = Visibility.Hidden;
        }

        private void useSamePathAsMDFCheckBox_Unchecked(object sender, RoutedEventArgs e)
        {
        }

        private void adminMdfLocationTextBox_MouseDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
        }

        private void SetHeight(int height)
        {
            this.Height = height;
        }

        /// <summary>
        /// Disables only TextBox, CheckBox and Button instances; anything else in the array is
        /// skipped.
        /// </summary>
        private void DisableItems(object[] items)
        {
            foreach (object control in items)
            {
                if (control is TextBox) (control as TextBox).IsEnabled = false;
                if (control is CheckBox) (control as CheckBox).IsEnabled = false;
                if (control is Button) (control as Button).IsEnabled = false;
            }
        }

        private void SetPathAsCustomPathsCheckBox_Unchecked(object sender, RoutedEventArgs e)
        {
        }

        private void Window_Closing(object sender, CancelEventArgs e)
        {
            // Unlike OK's Hide, closing abandons the admin-database choice: MainWindow's flags go
            // off, its check box is cleared and the view button is hidden.
            mainWindow.adminWindowIsClosed = true;
            mainWindow.attachMdfLdfFiles = false;
            mainWindow.attachExistingAdminDatabaseCheckBox.IsChecked = false;
            mainWindow.ViewAdminPathsButton.Visibility = Visibility.Hidden;
        }

        private void restoreFromZipCheckBox_Checked(object sender, RoutedEventArgs e)
        {
            SetHeight(301);
            // Same exclusivity and re-enabling order as the BAK handler; only the label text
            // differs.
            restoreFromBakCheckBox.IsChecked = attachMdfLdfCheckBox.IsChecked = false;
            adminMdflabel.Content = "Admin Database ZIP File Location";
            SetPathAsCustomPathsCheckBox.Visibility = adminLdflabel.Visibility = adminLdfLocationTextBox.Visibility = ldfBrowseButton.Visibility = Visibility.Hidden;
            adminMdfLocationTextBox.IsEnabled = mdfBrowseButton.IsEnabled = true;
            SetPathAsCustomPathsCheckBox.IsChecked = adminLdfLocationTextBox.IsEnabled = ldfBrowseButton.IsEnabled = false;
            adminMdfLocationTextBox.Focus();
        }

        private void restoreFromZipCheckBox_Unchecked(object sender, RoutedEventArgs e)
        {
        }
    }
}
