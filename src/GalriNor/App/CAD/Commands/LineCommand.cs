using CadImport;
using Collections;
using Geometry;
using Localization;
using SkiaSharp;
using GalriNor.App.CAD.Entities;
using GalriNor.App.CAD.Models;

namespace GalriNor.App.CAD.Commands;

/// <summary>Draws a chain of line segments with undo and close options.</summary>
public sealed class LineCommand : ICadCommand, ISnapPointProvider, ICoordinateReader
{
    private readonly CadDrawing _document;
    private readonly CommandHistory _status;
    private ScPoint? _firstPoint;
    private ScPoint? _previousPoint;
    private ScPoint? _cursorPoint;
    private bool _isComplete;
    /// <summary>
    /// Holds the segments placed by this command in order, used by undo, close and the offset
    /// reading; cancelling clears the list but leaves added lines in the drawing.
    /// </summary>
    private readonly List<ScLine> _lines = new();

    /// <summary>Creates the line command.</summary>
    /// <param name="document">The document.</param>
    /// <param name="status">The status.</param>
    public LineCommand(CadDrawing document, CommandHistory status)
    {
        _document = document;
        _status = status;
    }

    /// <summary>Gets the name.</summary>
    public string Name => StringTable.LineCommandName();

    /// <summary>Gets the tool.</summary>
    public CadToolKind Tool => CadToolKind.Time;
    /// <summary>Gets the value indicating whether this instance is complete.</summary>
    public bool IsComplete
    {
        get => _isComplete;
        private set => _isComplete = value;
    }
    /// <summary>Gets the last placed point used as the snap reference.</summary>
    public ScPoint? SnapReferencePoint => _previousPoint;

    /// <summary>Starts the command.</summary>
    public void Start()
    {
        _status.Record(StringTable.LineStarted());
        _status.Record(StringTable.LineFirstPoint());
        _status.Record(StringTable.LineSnapStatus() + (_document.GridSettings.SnapToGridEnabled ? StringTable.SnapOn() : StringTable.SnapOff()));
        _status.Record(StringTable.LineFirstPointPrompt());
    }

    /// <summary>Handles the undo and close options.</summary>
    /// <param name="text">The text.</param>
    public bool HandleTextInput(string text)
    {
        string normalized = text.Trim().ToUpperInvariant();
        // Input is trimmed and upper-cased before comparing, so the option words match whatever
        // case is typed.
        if (normalized == StringTable.LineUndoOption() || normalized == StringTable.LineUndoAlias())
        {
            BulgeLastSegment();
            return true;
        }

        if (normalized == StringTable.LineCloseOption() || normalized == StringTable.LineCloseAlias())
        {
            CloseChain();
            return true;
        }

        return false;
    }

    /// <summary>Places the next point of the chain.</summary>
    /// <param name="point">The point.</param>
    public void HandlePointInput(ScPoint point)
    {
        // The first point only anchors the chain; segments start with the second point.
        if (_previousPoint is null)
        {
            _firstPoint = point;
            _previousPoint = point;
            _cursorPoint = point;
            CoordinateFormatter formatter = new(_document.DrawingUnits);
            _status.Record(StringTable.LineFirstPointRecorded() + formatter.FormatPoint(point));
            _status.Record(StringTable.LinePointCoordinate() + formatter.FormatPoint(point));
            Prompt();
            return;
        }

        var line = new ScLine(_previousPoint.Value, point, _document.CurrentLayerName, _document.CurrentColorName, _document.CurrentLineTypeName, _document.CurrentLineWeight);
        // Each segment is added to the drawing right away with undo, so lines already placed
        // remain if the command is cancelled later.
        _document.AddEntityWithUndo(line);
        _lines.Add(line);
        _previousPoint = point;
        _cursorPoint = point;
        _status.Record(StringTable.LinePointCoordinate() + new CoordinateFormatter(_document.DrawingUnits).FormatPoint(point));
        _status.Record(StringTable.LineNextEndpoint());
        Prompt();
    }

    /// <summary>Updates the preview state from the latest pointer position.</summary>
    /// <param name="point">The point.</param>
    public void HandlePointMove(ScPoint point)
    {
        _cursorPoint = point;
    }

    /// <summary>Draws the active transient preview.</summary>
    /// <param name="canvas">The canvas.</param>
    /// <param name="viewport">The viewport.</param>
    /// <param name="showSnapPreview">The show snap preview.</param>
    public void Draw(SKCanvas canvas, ViewTransform viewport, bool showSnapPreview)
    {
        if (_previousPoint is null || _cursorPoint is null)
        {
            return;
        }

        using SKPaint paint = _document.CreateCurrentPaint(showSnapPreview);
        canvas.DrawLine(viewport.WorldToScreen(_previousPoint.Value), viewport.WorldToScreen(_cursorPoint.Value), paint);
    }

    /// <summary>Cancels the command.</summary>
    public void Cancel()
    {
        _firstPoint = null;
        _previousPoint = null;
        _cursorPoint = null;
        _lines.Clear();
        IsComplete = true;
    }

    /// <summary>Reads the offset from the last placed point to the cursor, or else the last segment's offset.</summary>
    /// <param name="dx">The dx.</param>
    /// <param name="dy">The dy.</param>
    public bool TryReadPoint(out double dx, out double dy)
    {
        dx = 0;
        dy = 0;
        if (_previousPoint is { } previous && _cursorPoint is { } cursor)
        {
            dx = cursor.PreciseX - previous.PreciseX;
            dy = cursor.PreciseY - previous.PreciseY;
        }

        // When the cursor is on the last point, the last segment's offset is used instead.
        // Example: a last segment from (0,0) to (3,4) gives dx=3, dy=4.
        if (Math.Abs(dx) <= 0.0001 && Math.Abs(dy) <= 0.0001 && _lines.Count > 0)
        {
            ScLine last = _lines[^1];
            dx = last.End.PreciseX - last.Start.PreciseX;
            dy = last.End.PreciseY - last.Start.PreciseY;
        }

        // An offset of 0.0001 or less on both axes counts as no offset, so false is returned.
        return Math.Abs(dx) > 0.0001 || Math.Abs(dy) > 0.0001;
    }

    /// <summary>Removes the last segment, or the first point when no segment exists.</summary>
    private void BulgeLastSegment()
    {
        if (_lines.Count > 0)
        {
            ScLine last = _lines[^1];
            _lines.RemoveAt(_lines.Count - 1);
            _document.DeleteEntityWithUndo(last);
            // Undoing a segment moves the chain end back to its start, so the next segment
            // continues from there.
            _previousPoint = last.Start;
            _cursorPoint = _previousPoint;
            _status.Record(StringTable.LineDeletedLast());
            Prompt();
            return;
        }

        if (_previousPoint is not null)
        {
            _firstPoint = null;
            _previousPoint = null;
            _cursorPoint = null;
            _status.Record(StringTable.LineDeletedFirstPoint());
            _status.Record(StringTable.LineFirstPointPrompt());
            return;
        }

        _status.Record(StringTable.LineNothingToUndo());
        _status.Record(StringTable.LineFirstPointPrompt());
    }

    /// <summary>Closes the chain back to its first point.</summary>
    private void CloseChain()
    {
        // Closing needs at least two segments, because closing a single segment would only draw it
        // again in reverse.
        if (_lines.Count < 2 || _previousPoint is null || _firstPoint is null)
        {
            _status.Record(StringTable.LineNeedsTwoSegments());
            Prompt();
            return;
        }

        var closing = new ScLine(_previousPoint.Value, _firstPoint.Value, _document.CurrentLayerName, _document.CurrentColorName, _document.CurrentLineTypeName, _document.CurrentLineWeight);
        _document.AddEntityWithUndo(closing);
        _lines.Add(closing);
        // Clearing the cursor stops the rubber-band preview once the chain is closed.
        _cursorPoint = null;
        _status.Record(StringTable.LineClosed());
        IsComplete = true;
    }

    /// <summary>Prompts for the next point.</summary>
    private void Prompt()
    {
        // The close option is offered only once two segments exist, the same rule CloseChain
        // enforces.
        _status.Record(_lines.Count >= 2 ? StringTable.LineNextPointWithClose() : StringTable.LineNextPoint());
    }
}
