/*
 * Holds one triangle as three terrain points plus a shade factor defaulting to 1.
 */
using GalriNor.App.Services.Terrain;

namespace GalriNor.App.Models.Survey;

public sealed record ViewTin3dTriangleMeshItem(
    TinPoint FirstPoint,
    TinPoint SecondPoint,
    TinPoint ThirdPoint,
    double Shade = 1d);
