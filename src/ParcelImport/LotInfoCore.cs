/*
 * Records that pair a polyline with its lot info and XData flag, and hold a parcel's text details.
 */
namespace ParcelImport
{
    public sealed record PolylineLotRecord(GalriNor.App.CAD.Entities.ScPolyline Entity, LotInfoEntity LotInfo, bool HasEntityXData);

    public sealed record ParcelDetails(string ParcelType, string ObjectCount, string PriorityNumber, string LotNumber, string Claimant, string BlockNumber);
}
