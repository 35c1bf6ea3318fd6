namespace GalriNor.App.Services.Survey;

/// <summary>
/// Result of generating corner wipeout areas for traversal survey points.
/// </summary>
/// <param name="Succeeded">Wheter wipeout areas were generated.</param>
/// <param name="SourceCornerPolygonCount">Number of traverse corner polygons found before offsetting.</param>
/// <param name="WipeoutCount">Number of wipeout hatch entities committed.</param>
/// <param name="Message">User-facing result message.</param>
public sealed record WipeoutCornerResult(
    bool Succeeded,
    int SourceCornerPolygonCount,
    int WipeoutCount,
    string Message);
