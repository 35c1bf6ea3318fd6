/*
 * Undo action that stores whole-drawing snapshots around an edit. The constructor clones every
 * entity, and the sidecar when one is given, before the edit. Capture clones the after state once,
 * on its first call. Undo and Redo swap in the stored entity list and copy the stored sidecar
 * values into the same target object, so holders of that object see the change. Sidecars are
 * copied by a JSON round-trip through System.Text.Json.
 */
using CadImport;
using Collections;
using GalriNor.App.CAD.Entities;
using GalriNor.App.CAD.Models;

namespace Undo;

internal sealed class EntitySnapshotAction : IUndoAction
{
    private readonly List<ScEntity> _beforeEntities;
    private readonly CadNodSidecarData? _targetNodData;
    private readonly CadNodSidecarData? _beforeNodData;
    /// <summary>
    /// Stays null until Capture runs; until then Redo leaves the entities untouched.
    /// </summary>
    private List<ScEntity>? _afterEntities;
    private CadNodSidecarData? _afterNodData;

    public EntitySnapshotAction(string name, CadDrawing workspace, CadNodSidecarData? targetNodData)
    {
        Name = name;
        _beforeEntities = CloneEntities(workspace.Entities);
        _targetNodData = targetNodData;
        _beforeNodData = targetNodData == null ? null : CloneSidecar(targetNodData);
    }

    public string Name { get; }

    public void Capture(CadDrawing workspace)
    {
        // Because of ??=, only the first Capture is kept; later calls do not overwrite the
        // recorded after state.
        _afterEntities ??= CloneEntities(workspace.Entities);
        if (_targetNodData != null && _afterNodData == null)
            _afterNodData = CloneSidecar(_targetNodData);
    }

    public void Undo(CadDrawing workspace)
    {
        workspace.ReplaceEntities(_beforeEntities);
        // When no sidecar was given at construction, only the entity list is restored.
        if (_targetNodData != null && _beforeNodData != null)
            CopySidecar(_targetNodData, _beforeNodData);
    }

    public void Redo(CadDrawing workspace)
    {
        if (_afterEntities != null)
            workspace.ReplaceEntities(_afterEntities);
        if (_targetNodData != null && _afterNodData != null)
            CopySidecar(_targetNodData, _afterNodData);
    }

    private static List<ScEntity> CloneEntities(IReadOnlyList<ScEntity> source) =>
        source.Select(static e => e.Clone()).ToList();

    private static CadNodSidecarData CloneSidecar(CadNodSidecarData source) =>
        System.Text.Json.JsonSerializer.Deserialize<CadNodSidecarData>(
            System.Text.Json.JsonSerializer.Serialize(source)) ?? new CadNodSidecarData();

    /// <summary>
    /// The target instance is updated in place, so anything holding a reference to it sees the
    /// restored values. A fresh copy of the snapshot's collections is assigned, so later edits
    /// leave the snapshot as it was.
    /// </summary>
    private static void CopySidecar(CadNodSidecarData target, CadNodSidecarData snapshot)
    {
        snapshot = CloneSidecar(snapshot);
        target.ApplicationName = snapshot.ApplicationName;
        target.Dictionaries = snapshot.Dictionaries;
        target.KeyValueData = snapshot.KeyValueData;
        target.SeltaNoData = snapshot.SeltaNoData;
    }
}
