/*
 * Holds the result of a fillet calculation: the corner, the two tangent points, the arc, and two
 * X/Y value pairs kept as floats.
 */
using GalriNor.App.CAD.Entities;

namespace GalriNor.App.CAD.Services;

internal readonly record struct FilletGeometryResult(
    ScPoint Corner,
    ScPoint FirstTangent,
    ScPoint SecondTangent,
    ScArc Arc,
    float FirstUx,
    float FirstUy,
    float SecondUx,
    float SecondUy)
{
    /// <summary>
    /// Deconstructs into all eight values, in the same order as the positional parameters.
    /// </summary>
    public void Deconstruct(
        out ScPoint corner,
        out ScPoint firstTangent,
        out ScPoint secondTangent,
        out ScArc arc,
        out float firstUx,
        out float firstUy,
        out float secondUx,
        out float secondUy)
    {
        corner = Corner;
        firstTangent = FirstTangent;
        secondTangent = SecondTangent;
        arc = Arc;
        firstUx = FirstUx;
        firstUy = FirstUy;
        secondUx = SecondUx;
        secondUy = SecondUy;
    }
}
