namespace GalriNor.App.Models.Survey
{
#pragma warning disable CS8618
    /// <summary>
    /// Captures all dialog inputs needed to calculate convergence and rotate a drawing.
    /// </summary>
    public sealed record GridConvergenceOptions(
        GridConvergenceDrawingCoordinateSystem DrawingCoordinateSystem,
        GridConvergenceDatum Datum,
        string Zone,
        GridConvergenceRotationDirection RotationDirection,
        string BasePointEasting,
        string BasePointNorthing,
        string TiePointDescription,
        string TiePointProjection,
        string TiePointNorthing,
        string TiePointEasting,
        string TiePointLatitude,
        string TiePointLongitude,
        string MetersPerSecondLatitude,
        string MetersPerSecondLongitude,
        string LatitudeUsed,
        string LongitudeUsed,
        string Convergence,
        string AppliedRotation);

    /// <summary>
    /// Represents the user's response from the grid convergence dialog.
    /// </summary>
    public sealed record GridConvergenceDialogResult(
        GridConvergenceDialogAction Action,
        GridConvergenceOptions Options);
#pragma warning restore CS8618
}
