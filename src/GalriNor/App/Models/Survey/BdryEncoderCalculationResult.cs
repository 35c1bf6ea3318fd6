/*
 * Immutable record holding the result of a boundary calculation: area, northing and easting
 * errors, linear error, parcel vertices, preview segments and status text.
 */
using System.Collections.Generic;

namespace GalriNor.App.Models.Survey;

public sealed record BdryEncoderCalculationResult(
    double Area,
    double ErrorNorthing,
    double ErrorEasting,
    double LinearError,
    IReadOnlyList<BdryEncoderPoint> ParcelVertices,
    IReadOnlyList<BdryEncoderPreviewSegment> PreviewSegments,
    string Status);
