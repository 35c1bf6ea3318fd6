namespace GalriNor.App.CAD.Commands;

/// <summary>
/// Texts of the CAD commands that are not in StringTable. The text itself is not in the source: each display entry answers its own name.
/// </summary>
internal static class CommandMessages
{
    /// <summary>
    /// Fixed texts are const. Texts with values are methods that append each argument after a
    /// space, with no "{0}" placeholder, so they are called directly rather than given to
    /// string.Format.
    /// </summary>
    public const string CreatePointsPrompt = nameof(CreatePointsPrompt);
    public const string CreatePointsNoTin = nameof(CreatePointsNoTin);
    public static string CreatePointsTinNotFound(object? arg0 = null) => nameof(CreatePointsTinNotFound) + " " + arg0;
    public static string CreatePointsTinSelected(object? arg0 = null) => nameof(CreatePointsTinSelected) + " " + arg0;
    public static string CreatePointsPickInstruction(object? arg0 = null, object? arg1 = null) => nameof(CreatePointsPickInstruction) + " " + arg0 + " " + arg1;
    public static string CreatePointsTinElevation(object? arg0 = null) => nameof(CreatePointsTinElevation) + " " + arg0;
    public const string CreatePointsPolylinePrompt = nameof(CreatePointsPolylinePrompt);
    public static string CreatePointsElevation(object? arg0 = null) => nameof(CreatePointsElevation) + " " + arg0;
    public static string CreatePointsDone(object? arg0 = null) => nameof(CreatePointsDone) + " " + arg0;
    public const string CreatePointsTinMissing = nameof(CreatePointsTinMissing);
    public const string CreatePointsOutsideTin = nameof(CreatePointsOutsideTin);
    public const string CreatePointsPickPolyline = nameof(CreatePointsPickPolyline);
    public const string CreatePointsNotPolyline = nameof(CreatePointsNotPolyline);
    public const string CreatePointsEmptyPolyline = nameof(CreatePointsEmptyPolyline);
    public static string CreatePointsVertexSkippedTin(object? arg0 = null, object? arg1 = null) => nameof(CreatePointsVertexSkippedTin) + " " + arg0 + " " + arg1;
    public static string CreatePointsPolylineDoneTin(object? arg0 = null) => nameof(CreatePointsPolylineDoneTin) + " " + arg0;
    public static string CreatePointsPolylineDone(object? arg0 = null) => nameof(CreatePointsPolylineDone) + " " + arg0;
    public static string CreatePointsSkipped(object? arg0 = null) => nameof(CreatePointsSkipped) + " " + arg0;
    /// <summary>
    /// Unsupplied arguments still add their space: CreatePointsCreated(5, 2) gives
    /// "CreatePointsCreated 5 2  " with two trailing spaces.
    /// </summary>
    public static string CreatePointsCreated(object? arg0 = null, object? arg1 = null, object? arg2 = null, object? arg3 = null) => nameof(CreatePointsCreated) + " " + arg0 + " " + arg1 + " " + arg2 + " " + arg3;
}
