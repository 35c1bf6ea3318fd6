using System.Linq;

namespace GalriNor.App.Models;

/// <summary>
/// Immutable options captured by the Claimant Label dialog before it places
/// labels.
/// </summary>
/// <param name="ClaimantText">Claimant text typed into the dialog.</param>
/// <param name="IsTitleCase">
/// When <see langword="true"/>, the typed text is used in Title Case;
/// otherwise in uppercase.
/// </param>
/// <param name="FromParcelDefinition">
/// When <see langword="true"/>, the parcel type is taken from the parcel
/// definition.
/// </param>
/// <param name="ParcelType">Manual parcel type.</param>
public sealed record ClaimantLabelOptions(
    string? ClaimantText,
    bool IsTitleCase,
    bool FromParcelDefinition,
    ClaimantLabelParcelType ParcelType);
