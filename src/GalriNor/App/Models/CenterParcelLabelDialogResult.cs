using System;
using System.Linq;

namespace GalriNor.App.Models;

/// <summary>
/// Result payload returned by the Center parcel label options dialog.
/// Combines the chosen <see cref="CenterParcelLabelDialogAction"/> with the
/// final <see cref="CenterParcelLabelOptions"/> snapshot taken from the dialog.
/// </summary>
/// <param name="Action">The user's selected action.</param>
/// <param name="Options">
/// The options snapshot taken from the dialog at the moment of selection.
/// </param>
public sealed record CenterParcelLabelDialogResult(
    CenterParcelLabelDialogAction Action,
    CenterParcelLabelOptions Options);
