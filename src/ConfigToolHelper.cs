/*
 * Shows a Windows API Code Pack open dialog starting at C:\ and writes the chosen file or folder
 * path into the given text box; a cancelled dialog leaves the box unchanged.
 */
using Microsoft.WindowsAPICodePack.Dialogs;
using Microsoft.SqlServer.Management.Smo;
using Microsoft.SqlServer.Management.Common;
using System.Windows.Controls;
using Microsoft.Win32;
using System.Windows;
using System.ServiceProcess;
using System.Security.Principal;

namespace DaldaDex
{
    public class ConfigToolHelper
    {
        public void BrowseAndSetFolder(TextBox textBox, bool isFolderPicker = true)
        {
            CommonOpenFileDialog dialog = new CommonOpenFileDialog();
            dialog.IsFolderPicker = isFolderPicker;
            dialog.DefaultDirectory = "C:\\";

            CommonFileDialogResult result = dialog.ShowDialog();

            // Only Cancel counts as no choice.
            if (result != CommonFileDialogResult.Cancel)
                textBox.Text = dialog.FileName;
        }
    }
}
