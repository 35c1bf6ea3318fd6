using GalriNor.App.CAD.Entities;

namespace GalriNor.App.CAD.Models;

/// <summary>
/// Result of an OSNAP + grid snapping pass.
/// </summary>
public readonly record struct CadSnapResult(ScPoint Point, OsnapKind Kind, Guid? EntityId = null);
