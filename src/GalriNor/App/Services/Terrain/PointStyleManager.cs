/*
 * Holds the marker and label settings that PointImportService.BuildEntities reads: two scale
 * factors, three label switches and two layer names. Setters store values unchecked, and the
 * scales are clamped only where BuildEntities uses them. By default all labels show at scale 1, on
 * CreatePoints and PointLabels.
 */
namespace GalriNor.App.Services.Terrain;
public sealed class PointStyleManager
{
    private double blockScale = 1d;
    private double textScale = 1d;
    private bool showPointNumber = true;
    private bool showElevation = true;
    private bool showDescription = true;
    private string pointLayerName = "CreatePoints";
    private string labelLayerName = "PointLabels";

    public double BlockScale
    {
        get => blockScale;
        set => blockScale = value;
    }

    public double TextScale
    {
        get => textScale;
        set => textScale = value;
    }

    public bool ShowPointNumber
    {
        get => showPointNumber;
        set => showPointNumber = value;
    }

    public bool ShowElevation
    {
        get => showElevation;
        set => showElevation = value;
    }

    public bool ShowDescription
    {
        get => showDescription;
        set => showDescription = value;
    }

    public string PointLayerName
    {
        get => pointLayerName;
        set => pointLayerName = value;
    }

    public string LabelLayerName
    {
        get => labelLayerName;
        set => labelLayerName = value;
    }
}
