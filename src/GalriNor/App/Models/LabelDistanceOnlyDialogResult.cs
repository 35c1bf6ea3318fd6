/*
 * Immutable record that carries a chosen LabelDistanceOnlyMethod and LabelDistanceOnlyStyle
 * together.
 */
using GalriNor.App.Models;

namespace GalriNor.App.Models;

public sealed record LabelDistanceOnlyDialogResult(
    LabelDistanceOnlyMethod Method,
    LabelDistanceOnlyStyle Style);
