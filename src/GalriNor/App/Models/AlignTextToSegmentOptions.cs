/*
 * Immutable bundle of seven boolean flags, compared by value and passed around as one options
 * object.
 */
namespace GalriNor.App.Models;

public sealed record AlignTextToSegmentOptions(
    bool IncludeText,
    bool IncludeMText,
    bool IncludeLines,
    bool IncludePolylines,
    bool UseReadableRotation,
    bool FlipRotation180,
    bool PreserveInsertionPoint);
