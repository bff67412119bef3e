// Stand-in for the Windows API Code Pack's common file dialog, which no package source here serves.
// It holds only the members this program calls and hands on to the framework's own dialogs: Windows
// Forms' FolderBrowserDialog to pick a folder, WPF's OpenFileDialog to pick a file.

namespace Microsoft.WindowsAPICodePack.Dialogs
{
    public enum CommonFileDialogResult
    {
        Ok,
        Cancel
    }

    public class CommonOpenFileDialog
    {
        public bool IsFolderPicker { get; set; }

        public string DefaultDirectory { get; set; }

        public string FileName { get; private set; }

        public CommonFileDialogResult ShowDialog()
        {
            if (IsFolderPicker)
            {
                using (var folderDialog = new System.Windows.Forms.FolderBrowserDialog { SelectedPath = DefaultDirectory })
                {
                    if (folderDialog.ShowDialog() != System.Windows.Forms.DialogResult.OK)
                        return CommonFileDialogResult.Cancel;
                    FileName = folderDialog.SelectedPath;
                }
            }
            else
            {
                var fileDialog = new Microsoft.Win32.OpenFileDialog { InitialDirectory = DefaultDirectory };
                if (fileDialog.ShowDialog() != true)
                    return CommonFileDialogResult.Cancel;
                FileName = fileDialog.FileName;
            }

            return CommonFileDialogResult.Ok;
        }
    }
}
