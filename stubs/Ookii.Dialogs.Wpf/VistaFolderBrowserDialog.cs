// Stand-in for Ookii.Dialogs.Wpf's VistaFolderBrowserDialog, whose package is not served here.
// It holds only the members SettingsWindow uses and hands the work on to WPF's own
// Microsoft.Win32.OpenFolderDialog.
using Microsoft.Win32;

namespace Ookii.Dialogs.Wpf;

public class VistaFolderBrowserDialog
{
    public string Description { get; set; } = string.Empty;

    public bool UseDescriptionForTitle { get; set; }

    public string SelectedPath { get; set; } = string.Empty;

    public bool? ShowDialog()
    {
        var dialog = new OpenFolderDialog { InitialDirectory = SelectedPath };
        if (UseDescriptionForTitle)
            dialog.Title = Description;
        var result = dialog.ShowDialog();
        if (result == true)
            SelectedPath = dialog.FolderName;
        return result;
    }
}
