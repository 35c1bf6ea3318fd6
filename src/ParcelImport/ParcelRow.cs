using GalriNor.App.CAD.Entities;

namespace ParcelImport;

/// <summary>
/// One parcel polyline as read for the parcel database: its ids, labels and counts, and the key
/// that orders the rows.
/// </summary>
public sealed record ParcelRow(
    ScPolyline Entity,
    string EntityId,
    string Handle,
    string ParcelNo,
    string Claimant,
    double Area,
    string Layer,
    int PriorityNumber,
    int ObjectCount,
    string BlockNumber,
    bool WasConcatenated,
    string SortKey);
