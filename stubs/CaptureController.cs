// Stand-in for the capture engine's controller, which this repository does not hold. Only the
// members that the code here calls; nothing records, so it always reports not capturing.
namespace TrayApp.Core;

public sealed class CaptureController
{
    public static CaptureController Instance { get; } = new();

    private CaptureController()
    {
    }

    public bool IsCapturing => false;
}
