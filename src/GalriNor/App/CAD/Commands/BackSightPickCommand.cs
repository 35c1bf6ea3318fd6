/*
 * Lets the user pick one point while a circle previews at the pointer. On a click it adds a layer
 * and an undoable circle marker at that point, passes the point to the picked callback and records
 * it. Blank text goes through Cancel, which records a message and invokes the optional cancelled
 * callback before completing.
 */
using CadImport;
using Collections;
using Localization;
using SkiaSharp;
using GalriNor.App.CAD.Entities;
using GalriNor.App.CAD.Models;
namespace GalriNor.App.CAD.Commands;
public sealed class BackSightPickCommand : ICadCommand, IUsesPointInputSnapCommand
{
    private readonly CadDrawing _document;
    private readonly CommandHistory _session;
    private readonly float _markerRadius;
    private readonly Action<ScPoint> _picked;
    private readonly Action? _cancelled;
    private ScPoint? _preview;
    private bool _isComplete;

    public BackSightPickCommand(CadDrawing document, CommandHistory session, float markerRadius, Action<ScPoint> picked, Action? cancelled = null) {
        _document = document;
        _session = session;
        // The radius is floored at 0.001 so the marker and the preview circle always have a
        // positive radius.
        _markerRadius = MathF.Max(markerRadius, 0.001f);
        _picked = picked;
        _cancelled = cancelled;
    }

    public string Name => StringTable.ejW();
    public CadToolKind Tool => CadToolKind.Choice;
    public bool IsComplete { get => _isComplete; private set => _isComplete = value; }

    public void Start() {
        _session.Record(StringTable.ejw());
        _session.Record(StringTable.ejX());
    }

    public bool HandleTextInput(string value) {
        if (!string.IsNullOrWhiteSpace(value)) { return false; }

        Cancel();
        return true;
    }

    public void HandlePointInput(ScPoint point) {
        _document.Layers.Add(new CadLayer(StringTable.BID(), StringTable.bhg(), StringTable.bHv()));
        _document.AddEntityWithUndo(new ScCircle(point, _markerRadius, StringTable.BID(), StringTable.bHx(), StringTable.bHv()));
        // The callback runs after the marker has been added, so the drawing it sees already
        // contains the marker.
        _picked(point);
        _session.Record($"{StringTable.ejx()}{point}");
        IsComplete = true;
    }

    public void HandlePointMove(ScPoint point) => _preview = point;

    public void Draw(SKCanvas canvas, ViewTransform transform, bool dark)
    {
        if (_preview is not { } point) { return; }
        using var paint = _document.CreateCurrentPaint(dark);
        // World radius times ZoomScale gives the screen radius; radius 0.5 at ZoomScale 20 draws a
        // 10 pixel circle.
        canvas.DrawCircle(transform.WorldToScreen(point), _markerRadius * transform.ZoomScale, paint);
    }

    public void Cancel()
    {
        _session.Record(StringTable.ejY());
        _cancelled?.Invoke();
        IsComplete = true;
    }
}
