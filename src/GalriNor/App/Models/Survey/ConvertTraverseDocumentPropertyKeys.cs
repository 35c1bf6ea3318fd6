namespace GalriNor.App.Models.Survey;

/// <summary>
/// Keys of the convert-traverse record that are read back from the drawing's properties. The
/// values are the ones ReportSidecarKeys writes.
/// </summary>
public static class ConvertTraverseDocumentPropertyKeys
{
    public const string BackSightPoint = GalriNor.App.Models.Report.ReportSidecarKeys.BackSightPoint;
}
