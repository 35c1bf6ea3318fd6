/*
 * Groups the settings for labelling boundary vertices with coordinates into one positional record:
 * where vertices come from, which are picked, what text is built with which prefixes and
 * precision, and how that text is sized, layered, styled, offset, rotated and anchored.
 */
using GalriNor.App.CAD.Enums;

namespace GalriNor.App.Models
{
    public sealed record LabelBoundaryCoordinatesOptions(
        LabelBoundaryCoordinateSourceMode SourceMode,
        LabelBoundaryVertexSelectionMode SelectionMode,
        LabelBoundaryCoordinateContentMode ContentMode,
        LabelBoundaryCoordinateOrder CoordinateOrder,
        int CoordinatePrecision,
        int StartingVertexNumber,
        string VertexNumberPrefix,
        string VertexNumberSuffix,
        string EastingPrefix,
        string NorthingPrefix,
        string CoordinateSuffix,
        float TextHeight,
        string LayerName,
        string TextStyleName,
        float OffsetMultiplier,
        float RotationDegrees,
        TextAttachmentPoint AttachmentPoint);
}
