using System;
using System.Linq;

namespace GalriNor.App.Models;

/// <summary>
/// Result payload returned by the Claimant Label dialog. Combines the
/// <see cref="ClaimantLabelDialogAction"/> with the final
/// <see cref="ClaimantLabelOptions"/> snapshot taken from the dialog.
/// </summary>
/// <param name="Action">The user's selected action.</param>
/// <param name="Options">
/// The options snapshot taken from the dialog at the moment of selection.
/// </param>
public sealed record ClaimantLabelDialogResult(
    ClaimantLabelDialogAction Action,
    ClaimantLabelOptions Options);
