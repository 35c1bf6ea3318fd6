/*
 * Declares seven sealed undo actions that differ only in their type name. Each one passes its
 * description text and its list of entities to the shared entities undo action base, always with
 * null as the third argument.
 */
using System.Collections.Generic;
using GalriNor.App.CAD.Entities;
using GalriNor.App.Services.Terrain;

namespace w;

/// <summary>
/// Has no members beyond the constructor, so all undo and redo behavior comes from the base action.
/// </summary>
public sealed class PrimaryEntityGroup : CadUndoCommands.EntitiesUndoAction
{
    public PrimaryEntityGroup(string text, IReadOnlyList<ScEntity> newEntities) : base(text, newEntities, null) { }
}

public sealed class QueryEntityGroup : CadUndoCommands.EntitiesUndoAction
{
    public QueryEntityGroup(string text, IReadOnlyList<ScEntity> newEntities) : base(text, newEntities, null) { }
}

public sealed class QuietEntityGroup : CadUndoCommands.EntitiesUndoAction
{
    public QuietEntityGroup(string text, IReadOnlyList<ScEntity> newEntities) : base(text, newEntities, null) { }
}

public sealed class RouteEntityGroup : CadUndoCommands.EntitiesUndoAction
{
    public RouteEntityGroup(string text, IReadOnlyList<ScEntity> newEntities) : base(text, newEntities, null) { }
}

public sealed class RegionEntityGroup : CadUndoCommands.EntitiesUndoAction
{
    public RegionEntityGroup(string text, IReadOnlyList<ScEntity> newEntities) : base(text, newEntities, null) { }
}

public sealed class SketchEntityGroup : CadUndoCommands.EntitiesUndoAction
{
    public SketchEntityGroup(string text, IReadOnlyList<ScEntity> newEntities) : base(text, newEntities, null) { }
}

public sealed class SpanEntityGroup : CadUndoCommands.EntitiesUndoAction
{
    public SpanEntityGroup(string text, IReadOnlyList<ScEntity> newEntities) : base(text, newEntities, null) { }
}
