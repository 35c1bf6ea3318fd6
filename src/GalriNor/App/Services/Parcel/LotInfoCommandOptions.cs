/*
 * Holds the options for a lot-info command; the procedure code "WD", in any letter case, marks the
 * procedure as complex.
 */
using GalriNor.App.CAD.Entities;
using GalriNor.App.CAD.Models;

namespace GalriNor.App.Services.Parcel;

public sealed record LotInfoCommandOptions(
    string Procedure,
    string ParcelClass,
    string Method,
    string LotNumber,
    string Claimant,
    bool AddCornerNumberLabel,
    bool PlaceOutside,
    string BlockNumber = "")
{
    public bool IsComplexProcedure => Procedure.Equals("WD", StringComparison.OrdinalIgnoreCase);
}
