/*
 * Settings and result holders for terrain work: contour generation options with their defaults,
 * counters from a contour run, sampled points of a section profile along a line, and cut and fill
 * volume totals. Only SectionProfile has behaviour: it computes its elevation bounds from its
 * points on demand and resets them to NaN when there are none.
 */
namespace GalriNor.App.Services.Terrain;

public sealed class ContourGenerationOptions
{
    public double MinorInterval { get; set; } = 1.0;
    public double MajorInterval { get; set; } = 5.0;
    public bool SmoothContours { get; set; } = true;
    public int SmoothingLevel { get; set; } = 3;
    public bool IncludeLabels { get; set; } = true;
    public string MinorLayerName { get; set; } = CadLayerDefaults.SurfaceMinorLayerName;
    public string MajorLayerName { get; set; } = CadLayerDefaults.SurfaceMajorLayerName;
    public string MinorLabelLayerName { get; set; } = "Contour-Minor-Label";
    public string MajorLabelLayerName { get; set; } = "Contour-Major-Label";
    public short MinorColorIndex { get; set; } = 8;
    public short MajorColorIndex { get; set; } = 1;
    public bool EraseExisting { get; set; }
    public bool EraseExistingLabels { get; set; }
    public bool LabelMajorContours { get; set; } = true;
    public bool LabelMajorOutside { get; set; } = true;
    public bool LabelMajorInside { get; set; }
    public double MajorLabelInterval { get; set; } = 50.0;
    public bool LabelMajorBothEnds { get; set; } = true;
    public bool LabelMinorContours { get; set; }
    public bool LabelMinorOutside { get; set; } = true;
    public bool LabelMinorInside { get; set; }
    public double MinorLabelInterval { get; set; } = 50.0;
    public bool LabelMinorBothEnds { get; set; } = true;
    public string LabelTextStyle { get; set; } = global::Localization.StringTable.DefaultTextStyleName();
    public double LabelTextHeight { get; set; } = 2.5;
}

public sealed class ContourWorkflowResult
{
    public int MinorContourCount { get; set; }
    public int MajorContourCount { get; set; }
    public int LabelCount { get; set; }
    public int ErasedContourCount { get; set; }
    public int ErasedLabelCount { get; set; }
    public int AddedEntityCount { get; set; }
}

public sealed class SectionPoint
{
    public double Distance { get; set; }
    public double Elevation { get; set; }
    public TinPoint WorldPoint { get; set; }
    public double Offset { get; set; }
    public bool IsTinIntersection { get; set; }
}

public sealed class SectionProfile
{
    public string SurfaceName { get; set; } = string.Empty;
    public double Station { get; set; }
    /// <summary>
    /// Alias of Station, so reading or writing either one changes the same stored value.
    /// </summary>
    public double StationNumber
    {
        get => Station;
        set => Station = value;
    }
    public string SectionName { get; set; } = "Section";
    public TinPoint StartPoint { get; set; }
    public TinPoint EndPoint { get; set; }
    public double VerticalExaggeration { get; set; } = 1.0;
    /// <summary>
    /// NaN means the bounds were never computed or there were no points. Only UpdateElevationBounds
    /// can set them.
    /// </summary>
    public double MinElevation { get; private set; } = double.NaN;
    public double MaxElevation { get; private set; } = double.NaN;
    public List<SectionPoint> Points { get; set; } = [];
    public double TotalLength { get; set; }

    /// <summary>
    /// Recomputes both bounds from Points. Call it again after adding or editing points, because
    /// GetElevationRange only recomputes while a bound is still NaN.
    /// </summary>
    public void UpdateElevationBounds()
    {
        if (Points.Count == 0)
        {
            MinElevation = double.NaN;
            MaxElevation = double.NaN;
            return;
        }

        MinElevation = Points.Min(p => p.Elevation);
        MaxElevation = Points.Max(p => p.Elevation);
    }

    /// <summary>
    /// Fills the bounds on first use and returns max minus min. For example, elevations 9, 10.5 and
    /// 12 give 3. With no points the bounds stay NaN and the result is 0.
    /// </summary>
    public double GetElevationRange()
    {
        if (double.IsNaN(MinElevation) || double.IsNaN(MaxElevation))
        {
            UpdateElevationBounds();
        }

        return !double.IsNaN(MinElevation) && !double.IsNaN(MaxElevation) ? MaxElevation - MinElevation : 0.0;
    }
}

public sealed class VolumeTotals
{
    public double Cut { get; set; }
    public double Fill { get; set; }
    /// <summary>
    /// Positive when fill exceeds cut. For example, Cut 120 and Fill 80 give a Net of -40.
    /// </summary>
    public double Net => Fill - Cut;
}
