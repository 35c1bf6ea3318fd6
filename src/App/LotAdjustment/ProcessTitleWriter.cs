using Platform;

namespace App.LotAdjustment;

/// <summary>
/// Names of the process-title traverse: the first course runs from the tie point to the monument.
/// </summary>
public static class ProcessTitleWriter
{
    public const string FirstSegmentFrom = "TIE POINT";
}

/// <summary>
/// Colours of the process-title boundary and tie line.
/// </summary>
public static class ScColors
{
    public const string Yellow = CadColorPalette.Yellow;
    public const string Green = CadColorPalette.Green;

    /// <summary>
    /// ACI 62, the yellow-green both drawn lines take.
    /// </summary>
    public const string YellowGreenish = "62" + CadColorPalette.AciColorSuffix;
}

/// <summary>
/// Outcome of a one-process title technical description action: how many calls were used, how
/// many entities were written, the exported file when there is one, and whether an arbitrary
/// start point had to be used.
/// </summary>
public sealed record OneProcessWorkflowTitleTechDescActionResult(
    bool Success,
    string Message,
    int CallCount,
    int WrittenEntityCount,
    string? ExportPath,
    bool UsedArbitraryStart)
{
    public static OneProcessWorkflowTitleTechDescActionResult Failure(string message)
        => new(false, message, 0, 0, null, false);

    public static OneProcessWorkflowTitleTechDescActionResult A(string message) => Failure(message);
}
