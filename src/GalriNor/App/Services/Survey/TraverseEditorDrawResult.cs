namespace GalriNor.App.Services.Survey;

/// <summary>Outcome of drawing traverse lines and shot stations from the traverse editor table.</summary>
/// <param name="Success"><see langword="true"/> when the drawing succeeded.</param>
/// <param name="Message">Short summary suitable for the traverse editor status line.</param>
/// <param name="TraverseLinesCreated">Count of line entities appended this operation.</param>
/// <param name="TraverseStationsCreated">Count of shot-station points appended this operation.</param>
/// <param name="PlottingScale">Plotting scale used for the drawing.</param>
/// <param name="TraverseLineTypeScale">Line type scale applied to new traverse lines.</param>
public sealed record TraverseEditorDrawResult(
    bool Success,
    string Message,
    int TraverseLinesCreated,
    int TraverseStationsCreated,
    double PlottingScale = 1000.0,
    double TraverseLineTypeScale = 13.333333333333334);
