/*
 * Draws a ray construction line from two clicks: the first fixes the base and the second gives the
 * direction. The direction is the raw offset from base to second click. Between clicks, Draw
 * renders a temporary ray toward the cursor, and the snap reference is the base. The second click
 * completes the command only when it is not nearly on top of the base.
 */
using CadImport;
using Collections;
using Geometry;
using Localization;
using GalriNor.App.CAD.Entities;

namespace GalriNor.App.CAD.Commands;

public sealed class RayCommand : ICadCommand, ISnapPointProvider
{
    private readonly CadDrawing _cadDocument;
    private readonly CommandHistory _commandHost;
    private ScPoint? _base;
    private ScPoint? _preview;
    private bool _isCompleted;

    public RayCommand(CadDrawing cadDocument, CommandHistory commandHost)
    {
        _cadDocument = cadDocument;
        _commandHost = commandHost;
    }

    public string Name => StringTable.aun();
    public CadToolKind Tool => CadToolKind.Custom;
    public bool IsComplete
    {
        get => _isCompleted;
        private set => _isCompleted = value;
    }
    /// <summary>
    /// Before the first click this is null, so no snap reference is offered.
    /// </summary>
    public ScPoint? SnapReferencePoint => _base;

    public void Start()
    {
        _commandHost.Record(StringTable.elq());
        _commandHost.Record(StringTable.ejp());
    }

    /// <summary>
    /// Only point input is used, and text is left unhandled.
    /// </summary>
    public bool HandleTextInput(string input) => false;

    public void HandlePointInput(ScPoint point)
    {
        if (!_base.HasValue)
        {
            _base = point;
            // The preview starts at the base, so Draw shows a zero-offset ray until the cursor
            // moves.
            _preview = point;
            _commandHost.Record(StringTable.elN());
            return;
        }

        float dx = point.X - _base.Value.X;
        float dy = point.Y - _base.Value.Y;
        // A second click within 0.01 of the base on both axes is rejected and the base is kept.
        // For example, with base (0,0), a click at (0.005, 0.008) is refused while (0.02, 0) is
        // accepted.
        if (Math.Abs(dx) <= 0.01f && Math.Abs(dy) <= 0.01f)
        {
            _commandHost.Record(StringTable.elR());
            _commandHost.Record(StringTable.elN());
            return;
        }

        _cadDocument.AddEntityWithUndo(new ScConstructionLine(
            _base.Value,
            dx,
            dy,
            isRay: true,
            _cadDocument.CurrentLayerName,
            _cadDocument.CurrentColorName,
            _cadDocument.CurrentLineTypeName,
            _cadDocument.CurrentLineWeight));
        _commandHost.Record(StringTable.elr());
        IsComplete = true;
    }

    public void HandlePointMove(ScPoint point)
    {
        _preview = point;
    }

    public void Draw(SkiaSharp.SKCanvas canvas, ViewTransform viewState, bool isOverlay)
    {
        if (_base is not ScPoint start || _preview is not ScPoint end)
        {
            return;
        }

        // This entity is built only for drawing the preview and is never added to the drawing.
        new ScConstructionLine(
            start,
            end.X - start.X,
            end.Y - start.Y,
            isRay: true,
            _cadDocument.CurrentLayerName,
            _cadDocument.CurrentColorName,
            _cadDocument.CurrentLineTypeName,
            _cadDocument.CurrentLineWeight).Draw(canvas, viewState.WorldToScreen, viewState.ZoomScale, isOverlay);
    }

    public void Cancel() => IsComplete = true;
}
