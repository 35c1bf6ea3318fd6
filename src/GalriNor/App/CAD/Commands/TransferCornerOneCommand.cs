/*
 * Takes a closed polyline and then a point, and runs the corner-one transfer with them. The first
 * click must hit a closed polyline with at least three vertices, or the command asks again. The
 * second click goes to the processor along with the polyline and the optional sidecar data, and
 * all of the processor's messages are recorded before the command completes.
 */
using CadImport;
using Collections;
using Localization;
using ParcelImport;
using SkiaSharp;
using GalriNor.App.CAD.Models;
using GalriNor.App.CAD.Entities;

namespace GalriNor.App.CAD.Commands;

/// <summary>
/// Picks a closed polyline and then a point, and runs the corner-one transfer on that polyline.
/// </summary>
public sealed class TransferCornerOneCommand(CadDrawing state,
                                             CommandHistory commandHost,
                                             GalriNor.App.CAD.Models.CadNodSidecarData? nodData = null) : ICadCommand, IObjectPickCommand
{
    private readonly PolylineCornerTransfer _processor = new();
    private ScPolyline? _targetPolyline;

    public string Name => StringTable.CMD_TRANSFER_CORNER_1();
    public CadToolKind Tool => CadToolKind.Text;
    public bool IsComplete { get; private set; }
    /// <summary>
    /// Picking ends once a polyline is held or the command is done.
    /// </summary>
    public bool IsPickingObject => _targetPolyline is null && !IsComplete;

    public void Start()
    {
        commandHost.Record(StringTable.CommandPromptSelectClosedPolylineForTransfer());
        commandHost.Record(StringTable.CommandTipSelectClosedPolylineForTransfer());
    }

    public bool HandleTextInput(string normalized) => false;

    public void HandlePointInput(ScPoint point)
    {
        if (_targetPolyline is null)
        {
            // The pattern tests the type and the closed flag together, so a closed polyline with
            // only two vertices still fails on the count check.
            if (state.HitTestEntity(point) is not ScPolyline { IsClosed: true } pick || pick.Vertices.Count < 3)
            {
                commandHost.Record(StringTable.StatusSelectClosedPolyline());
                return;
            }
            _targetPolyline = pick;
            commandHost.Record(StringTable.StatusChooseTransferCornerSide());
            return;
        }

        // nodData may be null here, since it defaults to null in the constructor.
        var result = _processor.TransferCornerOne(state, nodData, _targetPolyline, point);
        foreach (var message in result.Messages)
        {
            commandHost.Record(message);
        }

        IsComplete = true;
    }

    public void HandlePointMove(ScPoint world) { }
    public void Draw(SKCanvas canvas, ViewTransform mapper, bool dark) { }
    public void Cancel() => IsComplete = true;
}
