/*
 * Eight insertion scales, Unitless first at zero, then imperial and metric units.
 */
namespace GalriNor.App.CAD.Models;

public enum CadInsertionScale
{
    Unitless,
    Inches,
    Feet,
    Miles,
    Millimeters,
    Centimeters,
    Meters,
    Kilometers
}
