using System.Globalization;
using System.Text;

namespace App.Validation;

/// <summary>
/// Outcome of an ETD export: the files written and the parcel counts found in the drawing.
/// Warnings are the messages collected while exporting.
/// </summary>
public sealed record EtdGenerationResult(
    bool Success,
    string Message,
    string OutputDirectory,
    IReadOnlyList<string> OutputPaths,
    int ResultantLotCount,
    int RoadLotCount,
    int AlleyCount,
    int TempLineCount,
    IReadOnlyList<string> Warnings)
{
    public static EtdGenerationResult FromMessage(string message)
        => new(false, message, string.Empty, [], 0, 0, 0, 0, []);
}

/// <summary>
/// The header values of one parcel CSV.
/// </summary>
public sealed record PlanCsvMetadata(
    string PlanNo,
    string LotNo,
    string BlockNo,
    string Area,
    string Surveyor,
    string Accreditation,
    string PlanDate,
    string Origin,
    string Zone,
    string OriginEasting,
    string OriginNorthing,
    string RevisionNo,
    string LocalGovernment,
    string TotalBoundariesText,
    int TotalBoundaries,
    int DrawOrderNo,
    int BoundariesLeftToExport);

/// <summary>
/// One boundary line of a parcel CSV: from and to corner, bearing parts, distance, the start
/// corner's northing and easting, the side direction and what lies beyond it.
/// </summary>
public sealed record PlanAdjacentInfo(
    string FromBoundary,
    string ToBoundary,
    string NorthSouth,
    string Degrees,
    string Minutes,
    string EastWest,
    string Distance,
    string Northing,
    string Easting,
    string Direction,
    string AdjacentLotNo,
    string AdjacentBlockNo,
    string AdjacentPlanNo);

/// <summary>
/// Writes one parcel CSV: a header block of name,value rows, a blank line, then one row per
/// boundary line under a column header. Values holding a comma, quote or line break are quoted.
/// </summary>
public sealed class PlanCsvWriter
{
    private static readonly string[] BoundaryColumns =
    [
        "From", "To", "NS", "Deg", "Min", "EW", "Distance", "Northing", "Easting", "Direction",
        "AdjacentLot", "AdjacentBlock", "AdjacentPlan"
    ];

    public void WriteParcelCsv(string fileName, PlanCsvMetadata metadata, IReadOnlyList<PlanAdjacentInfo> adjacentInfo)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(fileName);
        ArgumentNullException.ThrowIfNull(metadata);
        ArgumentNullException.ThrowIfNull(adjacentInfo);

        var builder = new StringBuilder();
        AppendRow(builder, "PlanNo", metadata.PlanNo);
        AppendRow(builder, "LotNo", metadata.LotNo);
        AppendRow(builder, "BlockNo", metadata.BlockNo);
        AppendRow(builder, "Area", metadata.Area);
        AppendRow(builder, "Surveyor", metadata.Surveyor);
        AppendRow(builder, "Accreditation", metadata.Accreditation);
        AppendRow(builder, "PlanDate", metadata.PlanDate);
        AppendRow(builder, "Origin", metadata.Origin);
        AppendRow(builder, "Zone", metadata.Zone);
        AppendRow(builder, "OriginEasting", metadata.OriginEasting);
        AppendRow(builder, "OriginNorthing", metadata.OriginNorthing);
        AppendRow(builder, "RevisionNo", metadata.RevisionNo);
        AppendRow(builder, "LocalGovernment", metadata.LocalGovernment);
        AppendRow(builder, "TotalBoundaries",
            string.IsNullOrWhiteSpace(metadata.TotalBoundariesText)
                ? metadata.TotalBoundaries.ToString(CultureInfo.InvariantCulture)
                : metadata.TotalBoundariesText);
        AppendRow(builder, "DrawOrderNo", metadata.DrawOrderNo.ToString(CultureInfo.InvariantCulture));
        AppendRow(builder, "BoundariesLeftToExport", metadata.BoundariesLeftToExport.ToString(CultureInfo.InvariantCulture));
        builder.AppendLine();

        AppendRow(builder, BoundaryColumns);
        foreach (PlanAdjacentInfo line in adjacentInfo)
        {
            AppendRow(
                builder,
                line.FromBoundary,
                line.ToBoundary,
                line.NorthSouth,
                line.Degrees,
                line.Minutes,
                line.EastWest,
                line.Distance,
                line.Northing,
                line.Easting,
                line.Direction,
                line.AdjacentLotNo,
                line.AdjacentBlockNo,
                line.AdjacentPlanNo);
        }

        string? directory = Path.GetDirectoryName(fileName);
        if (!string.IsNullOrEmpty(directory))
        {
            Directory.CreateDirectory(directory);
        }

        File.WriteAllText(fileName, builder.ToString(), new UTF8Encoding(false));
    }

    private static void AppendRow(StringBuilder builder, params string[] values)
    {
        builder.AppendLine(string.Join(",", values.Select(Escape)));
    }

    private static string Escape(string? value)
    {
        string text = value ?? string.Empty;
        return text.IndexOfAny([',', '"', '\r', '\n']) >= 0
            ? "\"" + text.Replace("\"", "\"\"", StringComparison.Ordinal) + "\""
            : text;
    }
}
