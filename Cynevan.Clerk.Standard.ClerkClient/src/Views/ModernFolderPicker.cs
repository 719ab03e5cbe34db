/*
 * The system folder picker (the Windows Vista-style folder dialog through WPF's OpenFolderDialog)
 * for choosing a workspace or the folder a shared session is opened in.
 */
using System.IO;
using System.Windows;
using Microsoft.Win32;

namespace Cynevan.Clerk.Standard.ClerkClient.Views;

public static class ModernFolderPicker
{
    /// <summary>
    /// The chosen folder, or null when the user cancels. The dialog opens at initialDir when that
    /// folder exists.
    /// </summary>
    public static string? Pick(Window? owner, string title, string? initialDir = null)
    {
        var dialog = new OpenFolderDialog { Title = title };
        if (!string.IsNullOrEmpty(initialDir) && Directory.Exists(initialDir))
            dialog.InitialDirectory = initialDir;
        bool? ok = owner != null ? dialog.ShowDialog(owner) : dialog.ShowDialog();
        return ok == true ? dialog.FolderName : null;
    }
}
