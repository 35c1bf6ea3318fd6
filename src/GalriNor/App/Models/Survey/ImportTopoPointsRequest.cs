/*
 * Immutable topo-point import options: properties left out of an initializer keep the defaults
 * shown, and with-expressions copy a request, changing only the named values.
 */
using GalriNor.App.CAD.Models;

namespace GalriNor.App.Models.Survey;

public sealed record ImportTopoPointsRequest
{
    public string PointFile { get; init; } = string.Empty;

    public string PointGroup { get; init; } = string.Empty;

    public string PointFormat { get; init; } = "PENZD";

    public string MappingFile { get; init; } = "PENZD.fmt";

    public bool LabelPointNumber { get; init; }

    public bool LabelElevation { get; init; }

    public bool LabelDescription { get; init; }

    public string BlockSize { get; init; } = "100 100 0 25 25";

    /// <summary>
    /// Nullable with no default, so it stays null unless set.
    /// </summary>
    public CadNodSidecarData? NodData { get; init; }

    public bool ZoomExtentsAfterImport { get; init; }

    /// <summary>
    /// Canvas width and height default to 0 when not set.
    /// </summary>
    public float CanvasWidth { get; init; }

    public float CanvasHeight { get; init; }
}
