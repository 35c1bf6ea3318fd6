/*
 * Carries the block selection mode chosen in a dialog as one immutable value.
 */
namespace GalriNor.App.Models;

public sealed record BlockSelectionModeDialogResult(BlockSelectionMode Mode);
