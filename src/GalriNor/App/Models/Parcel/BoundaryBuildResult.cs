/*
 * Result of building a boundary: its points, courses, area and closure error.
 */
using GalriNor.App.CAD.Entities;

namespace GalriNor.App.Models.Parcel;

public sealed record BoundaryBuildResult(
    IReadOnlyList<ScPoint> Points,
    IReadOnlyList<ParcelCourse> Courses,
    double Area,
    double ClosureError);
