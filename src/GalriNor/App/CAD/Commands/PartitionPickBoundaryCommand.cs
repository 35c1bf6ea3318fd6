/*
 * Runs the partition executor on one clicked closed polyline, using the options given at
 * construction. A miss, another entity type or an open polyline gets a message, and the command
 * keeps picking. Otherwise the executor's result message is recorded and the command completes,
 * whatever that result says.
 */
using CadImport;
using Collections;
using Localization;
using ParcelImport;
using SkiaSharp;
using GalriNor.App.CAD.Entities;
using GalriNor.App.Models;

namespace GalriNor.App.CAD.Commands;

public sealed class PartitionPickBoundaryCommand(CadDrawing state,
                                                 CommandHistory commandHost,
                                                 ParcelPartitionOptions options) : ICadCommand, IObjectPickCommand
{
    private readonly ParcelPartitionExecutor _partitionService = new();

    public string Name => StringTable.CMD_PARCEL_SUBDIVISION();
    public CadToolKind Tool => CadToolKind.Text;
    public bool IsComplete { get; private set; }
    /// <summary>
    /// The command stays in pick mode for every click until the partition runs.
    /// </summary>
    public bool IsPickingObject => !IsComplete;

    public void Start()
    {
        commandHost.Record(StringTable.CommandPromptSelectClosedPolylineForSubdivision());
        commandHost.Record(StringTable.CommandTipSelectBoundaryForPartition());
    }

    public bool HandleTextInput(string normalized) => false;

    public void HandlePointInput(ScPoint point)
    {
        var polyline = state.HitTestEntity(point) as ScPolyline;
        if (polyline is null || !polyline.IsClosed)
        {
            commandHost.Record("Select a closed polyline for parcel partition.");
            return;
        }

        var result = _partitionService.Partition(state, polyline, options);
        commandHost.Record(result.Message);
        // Completion follows a single partition attempt, and a failed attempt is not retried here.
        IsComplete = true;
    }

    public void HandlePointMove(ScPoint world) { }
    public void Draw(SKCanvas canvas, ViewTransform mapper, bool dark) { }
    /// <summary>Marks the command as complete.</summary>
    public void Cancel() => IsComplete = true;
}
