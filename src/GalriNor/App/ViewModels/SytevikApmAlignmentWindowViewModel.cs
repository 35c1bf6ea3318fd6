/*
 * Tracks one alignment session's state: a first-seen clone of each touched entity, plus undo and
 * redo stacks of applied transform records. Originals are captured once per entity id, so later
 * captures never overwrite them. Each record carries before and after clones keyed by id, and a
 * signature string used to match the undo head. Result rows hold preformatted text for display.
 */
using System.Text.Json;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Threading;
using SkiaSharp;
using GalriNor.App.CAD.Entities;
using GalriNor.App.Services.Survey;
using Alignment;

namespace GalriNor.App.ViewModels;

/// <summary>
/// All measurement columns are already formatted strings; IsOutOfTolerance defaults to false when
/// not given.
/// </summary>
public sealed record ApmResultRow(
    string Survey,
    string Nearest,
    string DeltaEasting,
    string DeltaNorthing,
    string Error,
    bool IsOutOfTolerance = false);

internal sealed class ApmAlignmentSessionState
{
    private readonly Dictionary<Guid, ScEntity> _originalSnapshots = new();
    private readonly Stack<ApmAppliedTransformRecord> _undoStack = new();
    private readonly Stack<ApmAppliedTransformRecord> _redoStack = new();

    public bool CanUndo => _undoStack.Count > 0;
    public bool CanRedo => _redoStack.Count > 0;
    public bool HasOriginalSnapshots => _originalSnapshots.Count > 0;
    public bool HasActiveState => HasOriginalSnapshots || CanUndo || CanRedo;
    public IReadOnlyDictionary<Guid, ScEntity> OriginalSnapshots => _originalSnapshots;

    public void CaptureOriginals(IEnumerable<ScEntity> entities)
    {
        // TryAdd keeps the first clone stored for an id, so entities captured again after moving
        // still restore to their earliest state.
        foreach (ScEntity entity in entities.Distinct())
            _originalSnapshots.TryAdd(entity.Id, entity.Clone());
    }

    public static Dictionary<Guid, ScEntity> ToSnapshotDictionary(IEnumerable<ScEntity> entities)
        => entities.Distinct().ToDictionary(x => x.Id, x => x.Clone());

    public void PushUndo(ApmAppliedTransformRecord record, bool clearRedo)
    {
        _undoStack.Push(record);
        // With false, existing redo steps survive the push.
        if (clearRedo)
            _redoStack.Clear();
    }

    public void PushRedo(ApmAppliedTransformRecord record)
    {
        _redoStack.Push(record);
    }

    public bool TryUndo(out ApmAppliedTransformRecord? record)
    {
        record = _undoStack.Count > 0 ? _undoStack.Pop() : null;
        return record is not null;
    }

    public bool TryRedo(out ApmAppliedTransformRecord? record)
    {
        record = _redoStack.Count > 0 ? _redoStack.Pop() : null;
        return record is not null;
    }

    public ApmAppliedTransformRecord? PeekUndo()
        => _undoStack.Count > 0 ? _undoStack.Peek() : null;

    /// <summary>
    /// Pops only when the head's signature matches exactly, using ordinal comparison; otherwise the
    /// stack is untouched and null is returned.
    /// </summary>
    public ApmAppliedTransformRecord? PopUndoIfSignature(string signature)
    {
        if (_undoStack.Count == 0)
            return null;

        ApmAppliedTransformRecord head = _undoStack.Peek();
        return head.Signature.Equals(signature, StringComparison.Ordinal)
            ? _undoStack.Pop()
            : null;
    }

    public void ClearHistory()
    {
        _undoStack.Clear();
        _redoStack.Clear();
    }

    /// <summary>
    /// Unlike ClearHistory, this also drops the original snapshots, so HasActiveState becomes
    /// false.
    /// </summary>
    public void Reset()
    {
        ClearHistory();
        _originalSnapshots.Clear();
    }
}

/// <summary>
/// One undo/redo step. Stores the alignment result, the entities that were
/// modified, the joined signature of those entities, and per-target before/after
/// <see cref="ScEntity"/> snapshots.
/// </summary>
internal sealed record ApmAppliedTransformRecord(
    ApmAlignmentResult Result,
    IReadOnlyList<ScEntity> Targets,
    string Signature,
    IReadOnlyDictionary<Guid, ScEntity> BeforeSnapshots,
    IReadOnlyDictionary<Guid, ScEntity> AfterSnapshots);
