/*
 * Turns a surveyed point into a CAD point entity tagged with XData that records its survey
 * attributes as key=value strings, and adds layers to a drawing. BuildXData is static and shared:
 * the import and text-conversion services call it too, each passing its own layer label.
 */
using GalriNor.App.CAD.Entities;
using GalriNor.App.CAD.Models;
using System.Globalization;
using CadLayer = GalriNor.App.CAD.Models.CadLayer;

namespace GalriNor.App.Services.Terrain;
public sealed class CreatePointsService
{
    /// <summary>Application name of the point XDATA; TinSurfaceService reads it back.</summary>
    public const string XDataApplicationName = "GALRINOR";

    private static readonly CadPointDisplaySettings DefaultPointDisplay = new()
    {
        StyleName = "Circle",
        Size = 2f,
        IsScreenRelative = false
    };

    public ScPointEntity CreatePointEntity(SurveyPoint point, string layerName, string colorName, string sourceLayerName)
    {
        // The entity sits at Z 0, and the survey elevation travels as a separate constructor
        // argument and in the XData.
        var entity = new ScPointEntity(
            new ScPoint(point.Easting, point.Northing, 0d),
            layerName,
            colorName,
            "BYLAYER",
            -1f,
            DefaultPointDisplay,
            point.Elevation);
        entity.SetXData(BuildXData(point, sourceLayerName));
        return entity;
    }

    public void AddLayer(CadImport.CadDrawing document, string layerName, string colorName)
    {
        document.Layers.Add(new CadLayer(layerName, colorName, "BYLAYER", -1f));
    }

    /// <summary>
    /// Builds eight string items in a fixed order, with every number in invariant culture so the
    /// decimal mark is a point on any machine locale; elevation 101.5 becomes "Elevation=101.5",
    /// and Tinable is written as True or False.
    /// </summary>
    public static CadXData BuildXData(SurveyPoint point, string layerName)
    {
        return new CadXData
        {
            ApplicationName = XDataApplicationName,
            Items =
            [
                CadXDataItem.FromString($"Point#={point.PointNumber}"),
                CadXDataItem.FromString($"Northing={point.Northing.ToString(CultureInfo.InvariantCulture)}"),
                CadXDataItem.FromString($"Easting={point.Easting.ToString(CultureInfo.InvariantCulture)}"),
                CadXDataItem.FromString($"Elevation={point.Elevation.ToString(CultureInfo.InvariantCulture)}"),
                CadXDataItem.FromString($"Description={point.Description}"),
                CadXDataItem.FromString($"Group={point.PointGroup}"),
                CadXDataItem.FromString($"TINable={point.Tinable}"),
                CadXDataItem.FromString($"Layer={layerName}")
            ]
        };
    }
}
