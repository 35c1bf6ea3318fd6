/*
 * Immutable record holding the layer name, colour index and IsTinable flag chosen for a break
 * line.
 */
namespace GalriNor.App.Models.Survey;

public sealed record CreateBreakLineDialogResult(string LayerName, int ColorIndex, bool IsTinable);
