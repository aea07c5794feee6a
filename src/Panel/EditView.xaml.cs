using System.IO;
using System.Windows;
using System.Windows.Controls;
using TrayApp.Core;

namespace TrayApp.Panel;

/// <summary>Renames a clip or moves it to another space.</summary>
public partial class EditView : UserControl
{
    private string? _clipPath;

    public EditView()
    {
        InitializeComponent();
    }

    public void ShowClipForEdit(string path)
    {
        StatusText.Text = "";
        ShowClip(path);
    }

    private void ShowClip(string path)
    {
        _clipPath = path;
        string folder = Path.GetDirectoryName(path)!;
        // Both sides go through GetFullPath so differently written paths to the same folder
        // compare equal; a clip directly in the clips root has no space folder and is shown as the
        // unsorted space.
        bool loose = Path.GetFullPath(folder) == Path.GetFullPath(ClipFileOrganizer.GetClipsRoot());
        ClipNameText.Text = Path.GetFileName(path);
        ClipSpaceText.Text = "Space: " + (loose ? ClipFileOrganizer.UnsortedSpace : Path.GetFileName(folder));
        RenameButton.IsEnabled = true;
        MoveButton.IsEnabled = true;
    }

    private void OnRenameClicked(object sender, RoutedEventArgs e)
    {
        string? name = TextPromptWindow.Prompt(Window.GetWindow(this)!, "Rename clip", "New name",
            Path.GetFileNameWithoutExtension(_clipPath!));
        // A cancelled prompt returns null and leaves the clip untouched.
        if (name != null)
            ShowOutcome(ClipFileOrganizer.TryRenameClip(_clipPath!, name, out string newPath, out string? error), newPath, error);
    }

    private void OnMoveClicked(object sender, RoutedEventArgs e)
    {
        string? space = TextPromptWindow.Prompt(Window.GetWindow(this)!, "Move to space", "Space");
        if (space != null)
            ShowOutcome(ClipFileOrganizer.TryMoveClip(_clipPath!, space, out string newPath, out string? error), newPath, error);
    }

    private void ShowOutcome(bool done, string newPath, string? error)
    {
        // On success the view follows the clip to its new path, so the next rename or move acts on
        // the file where it now is; on failure _clipPath stays as it was.
        if (done)
            ShowClip(newPath);
        StatusText.Text = done ? newPath : error;
    }
}
