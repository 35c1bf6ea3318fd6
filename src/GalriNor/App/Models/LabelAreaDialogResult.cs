/*
 * Pairs the action picked in an area-labelling dialog with the options entered.
 */
namespace GalriNor.App.Models;

public sealed record LabelAreaDialogResult(
    LabelAreaDialogAction Action,
    LabelAreaOptions Options);
