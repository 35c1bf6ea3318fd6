/*
 * Seven length display types with explicit values zero through six.
 */
namespace GalriNor.App.CAD.Models;

public enum CadLengthType
{
    Scientific = 0,
    Decimal = 1,
    Engineering = 2,
    Architectural = 3,
    Fractional = 4,
    Feet = 5,
    US_Feet = 6
}
