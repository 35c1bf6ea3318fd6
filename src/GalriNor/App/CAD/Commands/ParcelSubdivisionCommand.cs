/*
 * Subdivides one picked closed polyline into a typed number of pieces. Until a closed polyline is
 * clicked, the command is in pick mode and declines text; after that it takes raw text as the
 * count. An invalid count is reported and the command waits for another. A valid count sends the
 * polyline to the partitioner, and any returned entities are added as one undoable step.
 */
using System.Globalization;
using CadImport;
using Collections;
using Geometry;
using Localization;
using ParcelImport;
using SkiaSharp;
using GalriNor.App.CAD.Models;
using GalriNor.App.CAD.Entities;

namespace GalriNor.App.CAD.Commands;

public sealed class ParcelSubdivisionCommand(CadDrawing state,
                                             CommandHistory commandHost) : ICadCommand, IObjectPickCommand
{
    private readonly ParcelPartitioner _subdivisionService = new();
    private ScPolyline? _targetPolyline;

    public string Name => StringTable.CMD_PARCEL_SUBDIVISION();
    public CadToolKind Tool => CadToolKind.Text;
    public bool IsComplete { get; private set; }
    public bool IsPickingObject => _targetPolyline is null;
    public bool AcceptsRawTextInput => _targetPolyline is not null;

    public CadToolMode InputMode => _targetPolyline is null
        ? CadToolMode.Select
        : CadToolMode.Move;

    public void Start()
    {
        commandHost.Record(StringTable.CommandPromptSelectClosedPolylineForSubdivision());
        commandHost.Record(StringTable.CommandTipSelectClosedPolyline());
    }

    public bool HandleTextInput(string normalized)
    {
        if (_targetPolyline is null)
        {
            return false;
        }

        // The count must be an invariant-culture integer of at least 2: "3" passes, while "1",
        // "2.5" or "abc" are rejected. Returning true marks the input as consumed.
        if (!int.TryParse(normalized.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var count) || count < 2)
        {
            commandHost.Record(StringTable.StatusEnterValidParcelCount());
            return true;
        }

        var children = _subdivisionService.SplitIntoTriangles(_targetPolyline, count);
        // Getting no pieces ends the command with no changes and no other try.
        if (children.Count == 0)
        {
            commandHost.Record(StringTable.StatusUnableToSubdivideThisPolyline());
            IsComplete = true;
            return true;
        }

        new ParcelEntityConverter().CreateLayers(state);
        state.AddEntitiesWithUndo(children, StringTable.CommandParcelSubdivisionUndoLabel());
        commandHost.Record($"{StringTable.StatusSubdivisionCreated()}{children.Count}{StringTable.StatusSubdivisionCreatedSuffix()}");
        IsComplete = true;
        return true;
    }

    public void HandlePointInput(ScPoint point)
    {
        var polyline = state.HitTestEntity(point) as ScPolyline;
        // Misses, other entity types and open polylines are rejected, and the command stays in
        // pick mode.
        if (polyline is null || !polyline.IsClosed)
        {
            commandHost.Record(StringTable.StatusSelectClosedPolyline());
            return;
        }

        // Point input is not gated on this field, so clicking another closed polyline later
        // replaces the choice.
        _targetPolyline = polyline;
        commandHost.Record(StringTable.StatusEnterTheNumberOfParcels());
    }

    public void HandlePointMove(ScPoint world) { }
    public void Draw(SKCanvas canvas, ViewTransform mapper, bool dark) { }
    /// <summary>Marks the command as complete.</summary>
    public void Cancel() => IsComplete = true;
}
