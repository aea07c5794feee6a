namespace TrayApp.Core;

/// <summary>
/// Progress of an in-flight "Save Last X Seconds" operation, polled by the UI via
/// <see cref="BufferManager.Progress"/> (the save itself runs off the Dispatcher so this has
/// to be fetched, no event). <see cref="WeightedPercent"/> gives the whole save one smooth
/// 0→100 scale rather than resetting per stage, because most of a save's real wall time is
/// spent encoding rather than copying/remuxing/mixing.
/// </summary>
public readonly record struct SaveProgress(bool Active, SaveStage Stage, int Current, int Total)
{
    /// <summary>
    /// Preparing and mixing report fixed points; encoding spans 15 to 95, so Current 30 of Total 60
    /// gives 15 + 40 = 55. Total 0 stays at 15 instead of dividing by zero.
    /// </summary>
    public int WeightedPercent => Stage switch
    {
        SaveStage.Preparing => 5,
        SaveStage.MixingAudio => 15,
        SaveStage.EncodingVideo => Total > 0 ? Math.Clamp(15 + (int)(80.0 * Current / Total), 15, 95) : 15,
        SaveStage.Finalizing => 98,
        _ => 0,
    };

    /// <summary>
    /// The encoding label reuses WeightedPercent, so it shows the whole-save percent, not the
    /// encoder's own share.
    /// </summary>
    public string StatusLabel => Stage switch
    {
        SaveStage.Preparing => "Preparing...",
        SaveStage.MixingAudio => "Mixing audio...",
        SaveStage.EncodingVideo => $"Encoding {WeightedPercent}%",
        SaveStage.Finalizing => "Finalizing...",
        _ => "Compiling...",
    };
}

/// <summary>The stages of a save, in the order they run.</summary>
public enum SaveStage
{
    Preparing,
    MixingAudio,
    EncodingVideo,
    Finalizing,
}
