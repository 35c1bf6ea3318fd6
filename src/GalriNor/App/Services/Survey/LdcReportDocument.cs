/*
 * Holds one report page's text, its source polyline and its page position.
 */
namespace GalriNor.App.Services.Survey
{
    public sealed record LdcReportDocument(
        string Text,
        string PolylineHandle,
        string LayerName,
        string LotNumber,
        int PageNumber,
        int TotalPages);
}
