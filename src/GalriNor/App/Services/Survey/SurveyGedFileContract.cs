using ParcelImport;

namespace GalriNor.App.Core.IO;

/// <summary>
/// Markers of the GED boundary file that GedImporter reads.
/// </summary>
public static class SurveyGedFileContract
{
    /// <summary>Line that starts a boundary polyline record.</summary>
    public const string BPlineWithWidthStart = "bPlineWithWidth";

    /// <summary>
    /// Prefix of the record marker lines ("b" followed by the record type, as in bPlineWithWidth);
    /// such a line is never read as a point even when it holds "$" fields.
    /// </summary>
    public const string NonPointLinePrefix = "b";
}

/// <summary>
/// XData that GedImporter writes on imported boundary polylines, in the lot information layout
/// that LotInfoBuilder.TryReadLotInfo reads: the source tag is an app tag, so it is not taken for
/// the claimant.
/// </summary>
public static class SurveyXDataSchema
{
    public static string ApplicationName => LotInfoContract.LegacyApplicationName;

    public const string SourceGuiGedImport = LotInfoContract.AppTag;
}
