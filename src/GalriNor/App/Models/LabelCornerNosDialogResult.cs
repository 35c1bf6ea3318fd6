/*
 * Wraps the corner-number labelling options returned by their dialog.
 */
namespace GalriNor.App.Models;

public sealed record LabelCornerNosDialogResult(
    LabelCornerNosOptions Options);
