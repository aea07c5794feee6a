using System.Windows;
using System.Windows.Controls;
using TrayApp.Core;

namespace TrayApp.Panel;

/// <summary>The saved clips, filtered by space, with Edit handing the chosen clip to the Edit tab.</summary>
public partial class ClipsView : UserControl
{
    private const string AllSpaces = "All";

    /// <summary>Raised with the chosen clip's full path.</summary>
    public event Action<string>? EditRequested;

    public ClipsView()
    {
        InitializeComponent();
    }

    /// <summary>Reloads the spaces and the clip list, keeping the chosen space while it exists.</summary>
    public void RefreshAll()
    {
        object? chosen = SpaceFilter.SelectedItem;
        SpaceFilter.ItemsSource = new[] { AllSpaces }.Concat(ClipFileOrganizer.GetTopLevelFolders()).ToList();
        // A new ItemsSource clears the selection, so choosing a space below always raises
        // SelectionChanged, which reloads the clip list.
        SpaceFilter.SelectedItem = chosen ?? AllSpaces;
        if (SpaceFilter.SelectedIndex < 0)
            SpaceFilter.SelectedIndex = 0;
    }

    private void RefreshClips()
    {
        string? space = SpaceFilter.SelectedItem as string;
        ClipList.ItemsSource = ClipFileOrganizer.EnumerateClips(space == AllSpaces ? null : space).ToList();
    }

    private void OnSpaceFilterChanged(object sender, SelectionChangedEventArgs e) => RefreshClips();

    private void OnEditClicked(object sender, RoutedEventArgs e)
    {
        if (ClipList.SelectedItem is ClipInfo clip)
            EditRequested?.Invoke(clip.FullPath);
    }
}
