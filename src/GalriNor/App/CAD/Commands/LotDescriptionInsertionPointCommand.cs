using CadImport;
using Collections;
using Geometry;
using Localization;
using SkiaSharp;
using GalriNor.App.CAD.Entities;
using GalriNor.App.CAD.Models;

namespace GalriNor.App.CAD.Commands;

/// <summary>Picks the insertion point for a lot description block.</summary>
public sealed class LotDescriptionInsertionPointCommand : ICadCommand, IUsesPointInputSnapCommand, ICursorModeProvider
{
    private readonly CommandHistory _status;
    private readonly bool _editExisting;
    private readonly System.Action<ScPoint> _completed;
    private bool _isComplete;

    /// <summary>Creates a lot-description placement command.</summary>
    /// <param name="status">Command-line status sink.</param>
    /// <param name="editExisting">True when an existing block is being moved.</param>
    /// <param name="completed">Completion callback with its final insertion point.</param>
    public LotDescriptionInsertionPointCommand(CommandHistory status, bool editExisting, System.Action<ScPoint> completed)
    {
        _status = status;
        _editExisting = editExisting;
        _completed = completed;
    }

    /// <summary>Gets the canonical command name.</summary>
    public string Name => StringTable.LotDescriptionInsertionPointName();

    /// <summary>Gets the command tool.</summary>
    public CadToolKind Tool => CadToolKind.Deprecated;

    /// <summary>Gets a value indicating whether this command is complete.</summary>
    public bool IsComplete
    {
        get => _isComplete;
        private set => _isComplete = value;
    }

    /// <summary>Gets accepted input mode.</summary>
    public CadToolMode InputMode => CadToolMode.Draw;

    /// <summary>Gets the cursor mode.</summary>
    public CadCursorMode CursorMode => CadCursorMode.Group;

    /// <summary>Starts placement.</summary>
    public void Start() => _status.Record(_editExisting ? StringTable.LotDescriptionInsertionMove() : StringTable.LotDescriptionInsertionPlace());

    /// <summary>Ends placement when empty text input is submitted.</summary>
    /// <param name="value">Raw submitted text.</param>
    public bool HandleTextInput(string value)
    {
        // Blank or whitespace input cancels placement without calling the completion callback;
        // other text is left unhandled.
        if (string.IsNullOrWhiteSpace(value))
        {
            Cancel();
            return true;
        }

        return false;
    }

    /// <summary>Completes placement with the picked point.</summary>
    /// <param name="point">Selected insertion point.</param>
    public void HandlePointInput(ScPoint point)
    {
        // The command is marked complete before the callback runs, so it is already finished if
        // the callback starts other work or throws.
        IsComplete = true;
        // The picked point goes to the callback as is; this command never changes it.
        _completed(point);
    }

    /// <summary>Ignores pointer movement.</summary>
    /// <param name="point">Picked point.</param>
    public void HandlePointMove(ScPoint point)
    {
    }

    /// <summary>Transient placement needs no preview draw.</summary>
    /// <param name="canvas">Drawing canvas.</param>
    /// <param name="viewport">Viewport transform.</param>
    /// <param name="showSnapPreview">Reserved snap-preview flag.</param>
    public void Draw(SKCanvas canvas, ViewTransform viewport, bool showSnapPreview)
    {
    }

    /// <summary>Cancels placement.</summary>
    public void Cancel()
    {
        // Cancel only records a message and completes; the completion callback is never called, so
        // the caller receives no point.
        _status.Record(StringTable.LotDescriptionInsertionCancel());
        IsComplete = true;
    }
}
