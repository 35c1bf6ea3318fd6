using GalriNor.App.CAD.Entities;

namespace ParcelImport;

/// <summary>
/// One parcel of the parcel database as edited and handed back for saving.
/// </summary>
public sealed record ParcelEntry(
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
    bool WasConcatenated);
