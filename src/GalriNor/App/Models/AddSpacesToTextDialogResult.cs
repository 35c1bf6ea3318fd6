/*
 * Immutable record carrying one integer count of spaces from a dialog.
 */
namespace GalriNor.App.Models;

public sealed record AddSpacesToTextDialogResult(int NumberOfSpaces);
