/*
 * Suggests an install folder for a download of known size and revalidates the text on every edit,
 * showing the download size, free space on the drive and any error, with Install enabled only when
 * validation passes. A folder chosen by browsing is passed through the installer before it
 * replaces the text. Install closes the window with a true result only after validation succeeds
 * again, and the caller then reads Folder as a full path.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Microsoft.Win32;
using AlsaLix.Services;

namespace AlsaLix;

/// <summary>Borderless install-location prompt: default suggestion, manual
/// editing, folder picker, live free-space display and validation.</summary>
public partial class InstallWindow : Window
{
    /// <summary>
    /// Download size in bytes, set once in the constructor and used for every validation and for
    /// the size text.
    /// </summary>
    private readonly long _downloadSize;

    public InstallWindow(long downloadSize)
    {
        InitializeComponent();
        _downloadSize = downloadSize;
        FolderBox.Text = Installer.SuggestFolder(downloadSize);
    }

    /// <summary>
    /// Relative text resolves against the process's current directory.
    /// </summary>
    public string Folder => Path.GetFullPath(FolderBox.Text.Trim());

    private void OnFolderChanged(object sender, TextChangedEventArgs e)
    {
        string folder = FolderBox.Text.Trim();
        string? error = Installer.Validate(folder, _downloadSize);
        // DriveInfo takes only a drive letter's root; relative or partial input and network shares
        // show no free space instead of throwing.
        string? root = Path.IsPathFullyQualified(folder) ? Path.GetPathRoot(folder) : null;
        string space = root is not null && char.IsAsciiLetter(root[0]) && new DriveInfo(root) is { IsReady: true } d
            ? $" · free on {root}: {d.AvailableFreeSpace / 1073741824.0:N1} GB"
            : string.Empty;
        // Uses binary units, 1048576 bytes per MB, so 52428800 bytes shows as "50 MB".
        SpaceText.Text = $"Download: {_downloadSize / 1048576.0:N0} MB{space}";
        ErrorText.Text = error ?? string.Empty;
        ErrorText.Visibility = error is null ? Visibility.Collapsed : Visibility.Visible;
        InstallButton.IsEnabled = error is null;
    }

    private void OnBrowse(object sender, RoutedEventArgs e)
    {
        OpenFolderDialog dlg = new()
        {
            Title = "Where should PrisaNor be installed?",
        };
        string current = FolderBox.Text.Trim();
        string? start = Path.IsPathFullyQualified(current) ? current : null;
        // Walks up through parent folders to the nearest one that exists; past the root
        // GetDirectoryName gives null, and the dialog keeps its own starting folder.
        while (start is not null && !Directory.Exists(start))
        {
            start = Path.GetDirectoryName(start);
        }
        if (start is not null)
        {
            dlg.InitialDirectory = start;
        }

        if (dlg.ShowDialog(this) == true)
        {
            FolderBox.Text = Installer.FromChosenFolder(dlg.FolderName);
        }
    }

    private void OnInstall(object sender, RoutedEventArgs e)
    {
        // Validation runs again here, so an invalid folder never closes the window with a true
        // result.
        if (Installer.Validate(FolderBox.Text.Trim(), _downloadSize) is null)
        {
            DialogResult = true;
        }
    }

    private void OnCancel(object sender, RoutedEventArgs e) => DialogResult = false;

    private void OnDrag(object sender, MouseButtonEventArgs e)
    {
        // The window has no border, so holding the mouse button down here lets the user move it.
        if (e.ButtonState == MouseButtonState.Pressed)
        {
            DragMove();
        }
    }
}
