/*
 * Immutable records carry the settings for updating corner number labels and the dialog outcome
 * that pairs them with a chosen action.
 */
namespace GalriNor.App.Models;

/// <summary>
/// Prefix and Suffix sit beside the UsePrefix and UseSuffix flags.
/// </summary>
public sealed record UpdateCornerNoLabelsOptions(
    UpdateCornerNoLabelsMode Mode,
    CornerLabelSelectionMode SelectionMode,
    bool MotherLot,
    bool ResultantLot,
    bool ConsolidationBoundary,
    bool BlockLot,
    bool RoadLot,
    bool Alley,
    bool UsePrefix,
    string Prefix,
    bool UseSuffix,
    string Suffix,
    bool UseCustomTextHeight,
    float TextHeight,
    string LabelLayer,
    string TextStyle);

/// <summary>
/// The dialog outcome pairs the chosen action with the options.
/// </summary>
public sealed record UpdateCornerNoLabelsDialogResult(
    UpdateCornerNoLabelsDialogAction Action,
    UpdateCornerNoLabelsOptions Options);
