/*
 * Carries the boundary-coordinate labelling options returned by their dialog.
 */
namespace GalriNor.App.Models;

public sealed record LabelBoundaryCoordinatesDialogResult(
    LabelBoundaryCoordinatesOptions Options);
