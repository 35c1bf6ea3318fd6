/*
 * An immutable object snap result holding the point, an optional snap kind, an optional entity id
 * and a success flag.
 */
using GalriNor.App.CAD.Entities;
using GalriNor.App.CAD.Models;

namespace GalriNor.App.Models.Snapping;

public readonly record struct ObjectSnapResult(
    ScPoint Point,
    OsnapKind? SnapType,
    Guid? EntityId,
    bool Success);
