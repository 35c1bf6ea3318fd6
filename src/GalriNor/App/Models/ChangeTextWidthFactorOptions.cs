using System;
using System.Linq;

namespace GalriNor.App.Models;

/// <summary>
/// Immutable options captured by the Change Text Width Factor dialog.
/// </summary>
/// <param name="WidthFactor">New width factor to apply.</param>
/// <param name="SelectionMode">How candidate entities are picked.</param>
/// <param name="IncludeText">When <see langword="true"/>, scan plain DXF TEXT entities.</param>
/// <param name="IncludeMText">When <see langword="true"/>, scan MTEXT entities.</param>
/// <param name="LayerFilter">Optional layer filter.</param>
/// <param name="TextStyleFilter">Optional text-style name filter.</param>
public sealed record ChangeTextWidthFactorOptions(
    float WidthFactor,
    ChangeTextWidthFactorSelectionMode SelectionMode,
    bool IncludeText,
    bool IncludeMText,
    string? LayerFilter,
    string? TextStyleFilter);

/// <summary>
/// Result payload returned by the Change Text Width Factor options dialog.
/// Combines a <see cref="ChangeTextWidthFactorDialogAction"/> with the final
/// <see cref="ChangeTextWidthFactorOptions"/> snapshot taken from the dialog.
/// </summary>
/// <param name="Action">The user's selected action.</param>
/// <param name="Options">
/// The options snapshot taken from the dialog at the moment of selection.
/// </param>
public sealed record ChangeTextWidthFactorDialogResult(
    ChangeTextWidthFactorDialogAction Action,
    ChangeTextWidthFactorOptions Options);
