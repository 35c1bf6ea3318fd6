/*
 * Bundles what the setout-points dialog returns: the chosen action, the starting point number, the
 * creation method and the marker sizes.
 */
namespace GalriNor.App.Models.Survey;

public sealed record CreateSetoutPointsDialogResult(
    CreateSetoutPointsDialogAction Action,
    int StartingPointNumber,
    CreateSetoutPointsCreationMethod CreationMethod,
    SetoutMarkerSizeSettings MarkerSize);
