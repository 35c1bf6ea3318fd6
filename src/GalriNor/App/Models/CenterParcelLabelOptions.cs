/*
 * Immutable settings for parcel labels covering boundary layers, text, parcel-number matching,
 * placement fallbacks and alignment; text height, rotation and offsets are kept as strings.
 */
using System.Collections.Generic;

namespace GalriNor.App.Models;

public sealed record CenterParcelLabelOptions(
    IReadOnlyList<string> BoundaryLayers,
    string TextLayer,
    string TextStyle,
    string TextHeight,
    bool UseXDataParcelNo,
    bool StripLotPrefix,
    bool StripCommaSuffix,
    bool AllowBaseNumberMatch,
    bool UseCentroid,
    bool UseInteriorGridFallback,
    bool UseBoundingBoxFallback,
    bool CenterHorizontal,
    bool MiddleVertical,
    bool PreserveRotation,
    string RotationDegrees,
    string OffsetX,
    string OffsetY);
