using ACadSharp;
using ACadSharp.Blocks;
using ACadSharp.Entities;
using ACadSharp.XData;
using CSMath;

namespace GalriNor.App.CAD.Annotation
{
    /// <summary>
    /// All user-adjustable options for the SeltaNo standalone
    /// Point Coordinate Label command.
    /// </summary>
    public sealed record PointCoordinateLabelOptions(
        CoordinateLabelMode LabelMode,
        PointCoordinateOrder CoordinateOrder,
        PointCoordinateNumberFormat NumberFormat,
        int Precision,
        string NorthingPrefix,
        string NorthingSuffix,
        string EastingPrefix,
        string EastingSuffix,
        double PlotScale,
        double TextFactor,
        double TextHeight,
        string LayerName,
        string TextStyleName,
        PointCoordinateHorizontalAlignment HorizontalAlignment,
        double RotationDegrees,
        double LineSpacingFactor,
        double XOffset,
        double YOffset,
        bool IncludeNorthing,
        bool IncludeEasting,
        bool PromptForTextLocation,
        bool AddLeader,
        bool DrawBoundingBox = false,
        bool FilletBoundingBox = true,
        string BoundingBoxColor = "4 Cyan",
        bool FillBoundingBox = false,
        string BoundingBoxFillColor = "ByLayer");
}
