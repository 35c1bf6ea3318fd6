/*
 * Immutable settings for a KML export: output file, drawing name, datum and zone, scope and layer,
 * a reference point linking grid and geographic coordinates, label and geometry switches, and
 * style values. Text defaults are looked up in StringTable when the record is created.
 * DoNotUseReferencePoint defaults to true, and the four reference values stay zero unless set.
 */
using Localization;

namespace TiePoints;

public sealed record KmlExportOptions
{
    public string OutputFilePath { get; init; } = string.Empty;

    public string DrawingName { get; init; } = StringTable.Text("Survey.Kml.DefaultName");

    public string Datum { get; init; } = StringTable.Text("Survey.Kml.DefaultDatum");

    public string Zone { get; init; } = StringTable.Text("Survey.Kml.DefaultZone");

    public KmlExportScope Scope { get; init; }

    public string LayerName { get; init; } = string.Empty;

    public bool DoNotUseReferencePoint { get; init; } = true;

    public double ReferenceNorthing { get; init; }

    public double ReferenceEasting { get; init; }

    public double ReferenceLatitude { get; init; }

    public double ReferenceLongitude { get; init; }

    public bool IncludeLabels { get; init; } = true;

    public bool IncludeLotNames { get; init; } = true;

    public bool IncludeClaimantNames { get; init; } = true;

    public bool IncludeOpenGeometry { get; init; }

    public bool OpenFileAfterExport { get; init; }

    public string LineColor { get; init; } = "#008F46FF";

    public string FillColor { get; init; } = "#33008F46";

    public double LineWidth { get; init; } = 2.0;

    public double FillOpacity { get; init; } = 0.35;

    public KmlBasemap Basemap { get; init; }
}
