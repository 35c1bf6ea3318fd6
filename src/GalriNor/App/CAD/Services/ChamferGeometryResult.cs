/*
 * Holds a chamfer's corner, both points, the optional line and both unit directions.
 */
using GalriNor.App.CAD.Entities;

namespace GalriNor.App.CAD.Services;

internal readonly record struct ChamferGeometryResult(ScPoint Corner, ScPoint FirstPoint, ScPoint SecondPoint, ScLine ChamferLine, float FirstUx, float FirstUy, float SecondUx, float SecondUy);
