/*
 * Draws an infinite construction line in one of two ways. Before a base point is picked, a typed
 * option can switch to horizontal or vertical mode, in which one click places the line through
 * that point. Otherwise the first click sets the base and the second gives the direction. All
 * paths end in AddConstructionLine, which rejects a near-zero direction, adds the line with undo
 * and completes the command. Draw previews only in two-point mode, because the horizontal and
 * vertical modes never set the base.
 */
using CadImport;
using Collections;
using Geometry;
using Localization;
using GalriNor.App.CAD.Entities;

namespace GalriNor.App.CAD.Commands;

public sealed class XLineCommand : ICadCommand, ISnapPointProvider
{
    /// <summary>
    /// None means two-point mode. Horizontal and Vertical each need just one click.
    /// </summary>
    private enum XLineMode { None, Horizontal, Vertical }

    private readonly CadDrawing _cadDocument;
    private readonly CommandHistory _commandHost;
    private ScPoint? _base;
    private ScPoint? _preview;
    private XLineMode _mode = XLineMode.None;
    private bool _isCompleted;

    public XLineCommand(CadDrawing cadDocument, CommandHistory commandHost)
    {
        _cadDocument = cadDocument;
        _commandHost = commandHost;
    }

    public string Name => StringTable.aum();
    public CadToolKind Tool => CadToolKind.Default;
    public bool IsComplete
    {
        get => _isCompleted;
        private set => _isCompleted = value;
    }
    public ScPoint? SnapReferencePoint => _base;

    public void Start()
    {
        _commandHost.Record(StringTable.ell());
        _commandHost.Record(StringTable.elM());
    }

    public bool HandleTextInput(string input)
    {
        // Input is trimmed and upper-cased before comparison, so it matches only tokens whose text
        // is upper case.
        string value = input.Trim().ToUpperInvariant();
        // Orientation can be chosen only before a base exists, so _mode and _base are never both
        // set.
        if (_base is null && (value == StringTable.Rz() || value == StringTable.elm()))
        {
            _mode = XLineMode.Horizontal;
            _commandHost.Record(StringTable.elN());
            return true;
        }

        if (_base is null && (value == StringTable.BBw() || value == StringTable.eln()))
        {
            _mode = XLineMode.Vertical;
            _commandHost.Record(StringTable.elN());
            return true;
        }

        // These tokens are accepted at any stage, but they only record a message and repeat the
        // point prompt, leaving mode and base untouched.
        if (value == StringTable.BBs() || value == StringTable.elO() || value == StringTable.elo() || value == StringTable.auZ())
        {
            _commandHost.Record(StringTable.elP());
            _commandHost.Record(StringTable.elM());
            return true;
        }

        // Any other text is left unhandled.
        return false;
    }

    public void HandlePointInput(ScPoint point)
    {
        if (_mode == XLineMode.Horizontal)
        {
            // The unit direction (1,0) gives a horizontal line through the clicked point.
            AddConstructionLine(point, 1f, 0f);
            return;
        }
        if (_mode == XLineMode.Vertical)
        {
            // The unit direction (0,1) gives a vertical line.
            AddConstructionLine(point, 0f, 1f);
            return;
        }

        if (_base is not ScPoint start)
        {
            _base = point;
            _preview = point;
            _commandHost.Record(StringTable.elN());
            return;
        }

        float dx = point.X - start.X;
        float dy = point.Y - start.Y;
        // The direction is the raw offset from the base to the second click.
        AddConstructionLine(start, dx, dy);
    }

    public void HandlePointMove(ScPoint point)
    {
        _preview = point;
    }

    public void Draw(SkiaSharp.SKCanvas canvas, ViewTransform viewState, bool isOverlay)
    {
        // Nothing is previewed in horizontal or vertical mode, since _base stays null there.
        if (_base is not ScPoint start || _preview is not ScPoint end)
        {
            return;
        }

        var entity = new ScConstructionLine(
            start,
            end.X - start.X,
            end.Y - start.Y,
            isRay: false,
            _cadDocument.CurrentLayerName,
            _cadDocument.CurrentColorName,
            _cadDocument.CurrentLineTypeName,
            _cadDocument.CurrentLineWeight);
        entity.Draw(canvas, viewState.WorldToScreen, viewState.ZoomScale, isOverlay);
    }

    public void Cancel() => IsComplete = true;

    private void AddConstructionLine(ScPoint start, float dx, float dy)
    {
        // With unit directions this check never trips. In two-point mode it rejects a second click
        // within 0.01 of the base on both axes and keeps the base, so the next click tries again.
        if (Math.Abs(dx) <= 0.01f && Math.Abs(dy) <= 0.01f)
        {
            _commandHost.Record(StringTable.elp());
            _commandHost.Record(StringTable.elN());
            return;
        }

        _cadDocument.AddEntityWithUndo(new ScConstructionLine(
            start,
            dx,
            dy,
            isRay: false,
            _cadDocument.CurrentLayerName,
            _cadDocument.CurrentColorName,
            _cadDocument.CurrentLineTypeName,
            _cadDocument.CurrentLineWeight));
        _commandHost.Record(StringTable.elQ());
        IsComplete = true;
    }
}
