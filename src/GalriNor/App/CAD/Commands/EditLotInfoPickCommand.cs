/*
 * Waits for a click on a closed polyline, reads that polyline's lot record using the sidecar data,
 * and hands the record to the caller's callback. A miss, a non-polyline hit or an open polyline
 * records a message and repeats the prompt, and the command stays active. Cancel reports null
 * through the same completion path. Complete guarantees the callback fires at most once.
 */
using CadImport;
using Collections;
using Localization;
using ParcelImport;
using GalriNor.App.CAD.Entities;

namespace GalriNor.App.CAD.Commands;

public sealed class EditLotInfoPickCommand : ICadCommand, IObjectPickCommand
{
    private readonly CadDrawing _cadDocument;
    private readonly CommandHistory _commandHost;
    private readonly GalriNor.App.CAD.Models.CadNodSidecarData _nodData;
    private readonly ParcelLotEditor _lotInfoService;
    /// <summary>
    /// The callback receives the picked record, or null when the command is cancelled.
    /// </summary>
    private readonly Action<PolylineLotRecord?> _completed;
    private bool _isCompleting;
    private bool _isCompleted;

    public EditLotInfoPickCommand(CadDrawing cadDocument, CommandHistory commandHost, GalriNor.App.CAD.Models.CadNodSidecarData nodData, ParcelLotEditor lotInfoService, Action<PolylineLotRecord?> completed)
    {
        _cadDocument = cadDocument;
        _commandHost = commandHost;
        _nodData = nodData;
        _lotInfoService = lotInfoService;
        _completed = completed;
    }

    public string Name => StringTable.dAY();
    public CadToolKind Tool => CadToolKind.Parcel2;
    public bool IsComplete
    {
        get => _isCompleted;
        private set => _isCompleted = value;
    }
    /// <summary>
    /// Object picking stays on until completion.
    /// </summary>
    public bool IsPickingObject => !IsComplete;

    public void Start() => _commandHost.Record(StringTable.elZ());

    /// <summary>
    /// Typed input is never handled by this command.
    /// </summary>
    public bool HandleTextInput(string input) => false;

    public void HandlePointInput(ScPoint point)
    {
        // Hit testing uses the drawing's screen-pixel pick tolerance. Anything that is not a
        // polyline is treated the same as a miss.
        if (_cadDocument.HitTestEntityWithTolerance(point, _cadDocument.PickToleranceScreenPixels) as ScPolyline is not ScPolyline polyline)
        {
            _commandHost.Record(StringTable.elz());
            _commandHost.Record(StringTable.elZ());
            return;
        }

        // Only closed polygons qualify as lots. Open polylines are rejected and the pick prompt is
        // shown again.
        if (!ParcelLotEditor.IsClosedPolygon(polyline))
        {
            _commandHost.Record(StringTable.eMA());
            _commandHost.Record(StringTable.elZ());
            return;
        }

        PolylineLotRecord result = _lotInfoService.ReadPolylineRecord(polyline, _nodData);
        // A polyline without entity XData still completes. The only difference is an extra
        // message, and the record is passed on anyway.
        if (!result.HasEntityXData)
        {
            _commandHost.Record(StringTable.eMa());
        }
        _commandHost.Record($"{StringTable.eMB()}{polyline.LayerName}{StringTable.aRH()}");
        Complete(result);
    }

    public void HandlePointMove(ScPoint point)
    {
    }

    public void Draw(SkiaSharp.SKCanvas canvas, ViewTransform viewState, bool isOverlay)
    {
    }

    public void Cancel() => Complete(null);

    /// <summary>
    /// IsComplete is set first, and _isCompleting makes sure the callback runs at most once, even
    /// if Cancel follows a successful pick.
    /// </summary>
    private void Complete(PolylineLotRecord? result)
    {
        IsComplete = true;
        if (_isCompleting)
        {
            return;
        }

        _isCompleting = true;
        _completed(result);
    }
}
