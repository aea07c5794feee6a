namespace TrayApp.BootSplash;

/// <summary>
/// The boot splash's feather on a 36 x 36 grid: a gently curved shaft from the lower left to the
/// upper right with vanes on both sides that taper to both ends. Cells are indexed row * 36 + col.
/// </summary>
public static class FeatherShapeGenerator
{
    public const int GridSize = 36;

    /// <summary>Samples along the shaft used to find each cell's nearest shaft point.</summary>
    private const int ShaftSamples = 256;

    /// <summary>The bare quill is the first part of the shaft, before the vanes begin.</summary>
    private const double QuillLength = 0.2;

    private const double MaxVaneHalfWidth = 5.0;
    private const double ShaftHalfWidth = 0.75;

    /// <summary>
    /// The feather's cells in the order the splash reveals them: quill end first, and from the
    /// shaft outwards at each point along it. The same list on every call.
    /// </summary>
    public static List<int> GenerateRevealOrder()
    {
        var cells = new List<(int Index, double T, double Distance)>();
        for (int row = 0; row < GridSize; row++)
        {
            for (int col = 0; col < GridSize; col++)
            {
                (double t, double distance) = NearestShaftPoint(col + 0.5, row + 0.5);
                if (distance <= Math.Max(ShaftHalfWidth, VaneHalfWidth(t)))
                    cells.Add((row * GridSize + col, t, distance));
            }
        }
        return cells.OrderBy(c => c.T).ThenBy(c => c.Distance).Select(c => c.Index).ToList();
    }

    public static (int Col, int Row) IndexToCell(int index) => (index % GridSize, index / GridSize);

    /// <summary>
    /// The shaft is a quadratic Bezier curve; its control point sits below the straight diagonal,
    /// which bows the shaft gently.
    /// </summary>
    private static (double X, double Y) ShaftPoint(double t)
    {
        (double x0, double y0) = (4.0, 32.0);
        (double x1, double y1) = (20.0, 24.0);
        (double x2, double y2) = (32.0, 4.0);
        double u = 1 - t;
        return (u * u * x0 + 2 * u * t * x1 + t * t * x2,
                u * u * y0 + 2 * u * t * y1 + t * t * y2);
    }

    private static (double T, double Distance) NearestShaftPoint(double x, double y)
    {
        double bestT = 0;
        double bestDistance = double.MaxValue;
        for (int i = 0; i <= ShaftSamples; i++)
        {
            double t = (double)i / ShaftSamples;
            (double sx, double sy) = ShaftPoint(t);
            double distance = Math.Sqrt((x - sx) * (x - sx) + (y - sy) * (y - sy));
            if (distance < bestDistance)
            {
                bestT = t;
                bestDistance = distance;
            }
        }
        return (bestT, bestDistance);
    }

    /// <summary>Zero along the quill, then a sine arch that swells mid-vane and tapers to the tip.</summary>
    private static double VaneHalfWidth(double t) =>
        t <= QuillLength ? 0 : MaxVaneHalfWidth * Math.Sin(Math.PI * (t - QuillLength) / (1 - QuillLength));
}
