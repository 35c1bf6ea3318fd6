using System;
using System.Text.Json.Serialization;

namespace GalriNor.App.Models.Survey;

/// <summary>
/// Configuration options for generating a cross-section diagram.
/// </summary>
public sealed class CrossSectionConfig
{
    /// <summary>
    /// 0 = single outer axis frame, 1 = double Railway Bureau axis with inner frames.
    /// </summary>
    public int Style { get; set; }

    /// <summary>
    /// 0–4 orientation for station labels: 0=Rotated90, 1=Horizontal, 2=Slanted, 3=Inclined, 4=Parallel (rotated).
    /// Default = 1 (Horizontal). Parallel option only relevant for inclined sections.
    /// </summary>
    public int DistanceLabelOrientation { get; set; } = 1;

    /// <summary>
    /// 0–4 orientation for elevation labels: 0=Rotated90, 1=Horizontal, 2=Slanted, 3=Inclined, 4=Parallel (rotated).
    /// Default = 1 (Horizontal). Parallel option only relevant for inclined sections.
    /// </summary>
    public int ElevationLabelOrientation { get; set; } = 1;

    /// <summary>
    /// Horizontal (X) grid spacing in metres (cross-section distance). Default 1 m.
    /// </summary>
    public double VerticalGridSpacing { get; set; } = 1;

    /// <summary>
    /// Vertical (Y) grid spacing in metres (cross-section elevation). Default 10 m.
    /// </summary>
    public double HorizontalGridSpacing { get; set; } = 10;

    /// <summary>
    /// Interval (metres) between adjacent cross-section distance labels. Default 10 m.
    /// </summary>
    public double DistanceLabelInterval { get; set; } = 10;

    /// <summary>
    /// Vertical (elevation) analogue of <see cref="DistanceLabelInterval"/>. Default 2 m.
    /// </summary>
    public double ElevationLabelInterval { get; set; } = 2;

    /// <summary>Title for the distance axis label (default "Distance (m)").</summary>
    public string DistanceTitle { get; set; } = "Distance (m)";

    /// <summary>Title for the elevation axis label (default "Elevation (m)").</summary>
    public string ElevationTitle { get; set; } = "Elevation (m)";

    /// <summary>Optional section title drawn above the frame. Empty = no title.</summary>
    public string SectionTitle { get; set; } = "";

    /// <summary>Horizontal elevation reference line height in metres. 0 = sea level.</summary>
    public double DatumElevation { get; set; } = 0;

    /// <summary>Label for the datum line drawn at the left edge. Empty = no label.</summary>
    public string DatumLabel { get; set; } = "";

    /// <summary>Number of decimal places used when displaying distance values in labels.</summary>
    public int DistanceDecimalPlaces { get; set; } = 2;

    /// <summary>Number of decimal places used when displaying elevation values in labels.</summary>
    public int ElevationDecimalPlaces { get; set; } = 2;

    /// <summary>Name of the text style in the document to apply to all annotation text.</summary>
    public string TextStyleName { get; set; } = "GalbedorFont";

    /// <summary>Text height in drawing units for axis numbers, labels, titles and legend.</summary>
    public double TextHeight { get; set; } = 2;

    /// <summary>0 = inward (to the right), 1 = outward (to the left). Affects tick marks, text placement, and distance label clearance.</summary>
    public int TickStyle { get; set; } = 0;

    /// <summary>Offset in drawing units from the left frame edge to the first distance label.</summary>
    public double TickLabelOffset { get; set; }

    /// <summary>Station label for chainage 0 (e.g. "No.O"). Default "No.O".</summary>
    public string StationText { get; set; } = "No.O";

    /// <summary>
    /// Separator between km and metres within chainage labels. Default "·".
    /// </summary>
    public string KMSeparator { get; set; } = "·";

    /// <summary>
    /// Clamped values of the grid spacings, label intervals and text height, so a near-zero or
    /// out-of-range setting cannot produce a degenerate axis.
    /// </summary>
    [JsonIgnore]
    public double SafeHorizontalGridSpacing => Math.Max(HorizontalGridSpacing, 0.001);

    /// <summary>
    /// Floors the distance grid spacing at 0.001 m, so a setting of 0 or below becomes 0.001; e.g.
    /// -5 gives 0.001 and 1 stays 1. Not serialized, so only the raw value is saved.
    /// </summary>
    [JsonIgnore]
    public double SafeVerticalGridSpacing => Math.Max(VerticalGridSpacing, 0.001);

    /// <summary>
    /// Same 0.001 floor for the distance label interval, so the label step is never zero or
    /// negative.
    /// </summary>
    [JsonIgnore]
    public double SafeDistanceLabelInterval => Math.Max(DistanceLabelInterval, 0.001);

    /// <summary>
    /// Same 0.001 floor for the elevation label interval; a default of 2 passes through unchanged.
    /// </summary>
    [JsonIgnore]
    public double SafeElevationLabelInterval => Math.Max(ElevationLabelInterval, 0.001);

    /// <summary>
    /// Text height is clamped to 0.1..1000 and then narrowed to float; e.g. 0 gives 0.1f, 5000
    /// gives 1000f, and 2 stays 2f.
    /// </summary>
    [JsonIgnore]
    public float SafeTextHeight => (float)Math.Clamp(TextHeight, 0.1, 1000.0);
}
