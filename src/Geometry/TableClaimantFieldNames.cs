namespace Geometry;

/// <summary>
/// Field names of the structured text that TableClaimantDrawer reads from a parcel.
/// </summary>
public static class TableClaimantFieldNames
{
    public const string Claimant = "Claimant";
    public const string LotNumber = "LotNumber";
}
