/*
 * Immutable records pair a callout label dialog action with its options; ParcelType and ArrowSize
 * are nullable, so either can be left unset.
 */
namespace GalriNor.App.Models;

public sealed record CalloutLabelOptions(
    bool ParcelNumberEnabled,
    bool AreaEnabled,
    bool ClaimantEnabled,
    bool TwoPersonClaimantEnabled,
    bool FilletBoundingBox,
    bool AutoDetectPolyline,
    CalloutLabelParcelType? ParcelType,
    float? ArrowSize);

public sealed record CalloutLabelDialogResult(
    CalloutLabelDialogAction Action,
    CalloutLabelOptions Options);
