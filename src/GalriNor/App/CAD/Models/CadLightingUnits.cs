/*
 * Three lighting unit choices; Generic comes first, with value zero.
 */
namespace GalriNor.App.CAD.Models;

public enum CadLightingUnits
{
    Generic,
    International,
    American
}
