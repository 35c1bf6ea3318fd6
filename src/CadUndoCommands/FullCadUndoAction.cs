/*
 * Keeps separate copies of a CAD drawing's state from before and after an edit so the edit can be
 * undone and redone. The constructor copies the before state. Capture must run after the edit to
 * copy the drawing's current state, and it fills only the snapshots that are still empty. Undo
 * writes the before copy back; Redo writes the after copy and does nothing if Capture never ran.
 * Passing a before list of block definitions decides, once, whether blocks are copied and which
 * replace call on the drawing is used. FullCadUndoAction also restores layers and the current
 * layer name.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CadImport;
using Collections;
using Localization;
using GalriNor.App.CAD.Entities;

namespace CadUndoCommands;

/// <summary>
/// Undoes and redoes a CAD edit by restoring snapshots of entities, layers, the current layer and, optionally, block definitions.
/// The snapshot before the edit is taken on construction; the snapshot after it is taken on capture.
/// </summary>
public sealed class FullCadUndoAction(
    string name,
    IReadOnlyList<ScEntity> beforeEntities,
    IReadOnlyList<GalriNor.App.CAD.Models.CadLayer> beforeLayers,
    string beforeCurrentLayerName,
    IReadOnlyList<ScBlockDefinition>? beforeBlockDefinitions = null) : IUndoAction
{
    /// <summary>
    /// Holds Clone results in a new list, so adding or removing entities in the caller's list later
    /// does not change this snapshot.
    /// </summary>
    private readonly List<ScEntity> beforeEntities = [.. beforeEntities.Select(static entity => entity.Clone())];
    /// <summary>
    /// Null means block definitions are not tracked; Capture then skips blocks and Undo and Redo
    /// use the replace calls without blocks.
    /// </summary>
    private readonly List<ScBlockDefinition>? beforeBlockDefinitions = beforeBlockDefinitions is null
        ? null
        : [.. beforeBlockDefinitions.Select(static block => block.Clone())];
    /// <summary>
    /// Each layer is rebuilt as a new CadLayer, copying name, color, line type, weight and the on,
    /// frozen, locked, plot and current flags.
    /// </summary>
    private readonly List<GalriNor.App.CAD.Models.CadLayer> beforeLayers = [.. beforeLayers.Select(static layer => new GalriNor.App.CAD.Models.CadLayer(layer.Name, layer.ColorName, layer.LineTypeName, layer.LineWeight) { IsOn = layer.IsOn, IsFrozen = layer.IsFrozen, IsLocked = layer.IsLocked, IsPlotEnabled = layer.IsPlotEnabled, IsCurrent = layer.IsCurrent })];
    /// <summary>
    /// The after fields stay null until Capture; Redo checks them to decide whether there is
    /// anything to apply.
    /// </summary>
    private List<ScEntity>? afterEntities;
    private List<ScBlockDefinition>? afterBlockDefinitions;
    private List<GalriNor.App.CAD.Models.CadLayer>? afterLayers;
    private string? afterCurrentLayerName;

    public string Name { get; } = name;
    /// <summary>
    /// Counts both entity snapshots plus one, using the before count until Capture runs: 10 before
    /// and 12 after give 23, or 21 before capture; layers and blocks are not counted.
    /// </summary>
    public int ApproximateUndoWeight => beforeEntities.Count + (afterEntities?.Count ?? beforeEntities.Count) + 1;

    public void Capture(CadDrawing editor)
    {
        // Because of ??=, the first Capture fixes the after state and later calls leave it
        // unchanged.
        afterEntities ??= [.. editor.Entities.Select(static entity => entity.Clone())];
        // Blocks are copied only when they were tracked at construction, so afterBlockDefinitions
        // stays null otherwise and Redo takes the branch without blocks.
        if (beforeBlockDefinitions is not null)
            afterBlockDefinitions ??= [.. editor.BlockDefinitions.Select(static block => block.Clone())];
        afterLayers ??= [.. editor.Layers.Layers.Select(static layer => new GalriNor.App.CAD.Models.CadLayer(layer.Name, layer.ColorName, layer.LineTypeName, layer.LineWeight) { IsOn = layer.IsOn, IsFrozen = layer.IsFrozen, IsLocked = layer.IsLocked, IsPlotEnabled = layer.IsPlotEnabled, IsCurrent = layer.IsCurrent })];
        afterCurrentLayerName ??= editor.CurrentLayerName;
    }

    public void Undo(CadDrawing editor)
    {
        // Undo does not depend on Capture, because the before state exists from construction.
        if (beforeBlockDefinitions is not null)
            editor.ReplaceDocumentContentWithLayers(beforeEntities, beforeBlockDefinitions, beforeLayers, beforeCurrentLayerName);
        else
            editor.ReplaceEntitiesAndLayers(beforeEntities, beforeLayers, beforeCurrentLayerName);
    }

    public void Redo(CadDrawing editor)
    {
        // If Capture never ran, neither branch matches and Redo leaves the drawing unchanged; a
        // null captured layer name falls back to StringTable.n().
        if (afterEntities is not null && afterBlockDefinitions is not null && afterLayers is not null)
            editor.ReplaceDocumentContentWithLayers(afterEntities, afterBlockDefinitions, afterLayers, afterCurrentLayerName ?? StringTable.n());
        else if (afterEntities is not null && afterLayers is not null)
            editor.ReplaceEntitiesAndLayers(afterEntities, afterLayers, afterCurrentLayerName ?? StringTable.n());
    }
}

/// <summary>
/// Undoes and redoes a CAD edit by restoring snapshots of the entities and, optionally, the block definitions.
/// The snapshot before the edit is taken on construction; the snapshot after it is taken on capture.
/// </summary>
public class EntitiesUndoAction(
    string name,
    IReadOnlyList<ScEntity> beforeEntities,
    IReadOnlyList<ScBlockDefinition>? beforeBlockDefinitions = null) : IUndoAction
{
    private readonly List<ScEntity> beforeEntities = [.. beforeEntities.Select(static entity => entity.Clone())];
    private readonly List<ScBlockDefinition>? beforeBlockDefinitions = beforeBlockDefinitions is null
        ? null
        : [.. beforeBlockDefinitions.Select(static block => block.Clone())];
    private List<ScEntity>? afterEntities;
    private List<ScBlockDefinition>? afterBlockDefinitions;

    public string Name { get; } = name;
    /// <summary>
    /// Same weight rule as above: before count plus after count (or before count again) plus one.
    /// </summary>
    public int ApproximateUndoWeight => beforeEntities.Count + (afterEntities?.Count ?? beforeEntities.Count) + 1;

    public void Capture(CadDrawing editor)
    {
        afterEntities ??= [.. editor.Entities.Select(static entity => entity.Clone())];
        if (beforeBlockDefinitions is not null)
            afterBlockDefinitions ??= [.. editor.BlockDefinitions.Select(static block => block.Clone())];
    }

    public void Undo(CadDrawing editor)
    {
        if (beforeBlockDefinitions is not null)
        {
            editor.ReplaceDocumentContent(beforeEntities, beforeBlockDefinitions);
            return;
        }

        editor.ReplaceEntities(beforeEntities);
    }

    public void Redo(CadDrawing editor)
    {
        // Blocks exist after Capture only when they were tracked at construction, so this branch
        // mirrors the one Undo takes.
        if (afterEntities is not null && afterBlockDefinitions is not null)
        {
            editor.ReplaceDocumentContent(afterEntities, afterBlockDefinitions);
            return;
        }

        // Without Capture this check fails and Redo does nothing.
        if (afterEntities is not null)
        {
            editor.ReplaceEntities(afterEntities);
        }
    }
}
