using TrayApp.Core;

namespace TrayApp.Tests;

/// <summary>
/// Tests that use the app's data folder: FeatherclipConfig.TestOverrideFolder is process-wide,
/// so they run one at a time, each against a temp folder of its own.
/// </summary>
[CollectionDefinition(Name, DisableParallelization = true)]
public sealed class ConfigFolderCollection
{
    public const string Name = "Config folder";
}

[Collection(ConfigFolderCollection.Name)]
public abstract class ConfigFolderTest : IDisposable
{
    protected readonly string Folder = Path.Combine(Path.GetTempPath(), "FeatherclipTests_" + Guid.NewGuid().ToString("N"));

    protected ConfigFolderTest() => FeatherclipConfig.TestOverrideFolder = Folder;

    public void Dispose()
    {
        try { Directory.Delete(Folder, recursive: true); } catch (IOException) { }
    }
}
