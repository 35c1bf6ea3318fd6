/*
 * Describes one polyline as an ordered list of terrain points, marked closed or open and
 * optionally major, which defaults to false.
 */
using System.Collections.Generic;
using GalriNor.App.Services.Terrain;

namespace GalriNor.App.Models.Survey;

public sealed record ViewTin3dPolylineMeshItem(
    IReadOnlyList<TinPoint> Points,
    bool Closed,
    bool IsMajor = false);
