/*
 * Holds the string keys for parcel attribute fields, so code refers to each field by a constant
 * and not by a repeated literal.
 */
namespace Geometry;

public static class ParcelFieldNames
{
    public const string ParcelNumber = "ParcelNo";
    public const string Claimant = "Claimant";
    public const string Area = "Area";
    public const string CornerNumber = "CornerNo";
    /// <summary>
    /// A stored key can differ from its constant's name: MotherLotCornerNo holds Corno_MotherLot.
    /// </summary>
    public const string MotherLotCornerNo = "Corno_MotherLot";
    public const string ResultantLotCornerNo = "Corno_ResultantLot";
    public const string AdjoiningParcelNumber = "AdjoiningParcelNo";
    public const string AdjoiningParcelLine = "AdjoiningParcelLine";
}
