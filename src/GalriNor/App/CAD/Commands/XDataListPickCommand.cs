/*
 * Lets the user click one entity, selects it, and passes it to a callback supplied by the caller.
 * A blank line or Cancel passes null instead. Every ending path goes through Settle, which runs
 * the callback, logs a message, marks completion and then raises Completed, so listeners already
 * see IsComplete as true.
 */
using CadImport;
using Collections;
using SkiaSharp;
using GalriNor.App.CAD.Entities;

namespace GalriNor.App.CAD.Commands;

/// <summary>
/// Pick an entity to inspect DXF XDATA.
/// </summary>
public sealed class XDataListPickCommand : ICadCommand, IObjectPickCommand, IAsyncCompletingCadCommand
{
    private readonly CadDrawing drawing;
    private readonly CommandHistory history;
    private readonly Action<ScEntity?> completed;
    private EventHandler? completedHandlers;
    private bool isComplete;

    public XDataListPickCommand(CadDrawing drawing, CommandHistory history, Action<ScEntity?> completed)
    {
        this.drawing = drawing;
        this.history = history;
        this.completed = completed;
    }

    public event EventHandler? Completed
    {
        add { completedHandlers += value; }
        remove { completedHandlers -= value; }
    }

    public string Name => "XDATALISTPICK";

    public CadToolKind Tool => CadToolKind.Text;

    public bool IsComplete
    {
        get => isComplete;
        private set => isComplete = value;
    }

    /// <summary>
    /// Picking stays active until the command settles; there is no separate stage.
    /// </summary>
    public bool IsPickingObject => !IsComplete;

    public void Start()
    {
        history.Record("Select an entity to inspect XDATA.");
        history.Record("Press Esc to cancel.");
    }

    public bool HandleTextInput(string textInput)
    {
        // Non-blank text is not consumed here; only a blank line closes the command.
        if (!string.IsNullOrWhiteSpace(textInput))
        {
            return false;
        }
        Settle(null, "XDATA playback closed.");
        return true;
    }

    public void HandlePointInput(ScPoint relativePoint)
    {
        // Unlike the other XDATA commands, this hit test uses the drawing's pick tolerance in
        // screen pixels.
        var entity = drawing.HitTestEntityWithTolerance(relativePoint, drawing.PickToleranceScreenPixels);
        if (entity is null)
        {
            history.Record("No entity was near the point.");
            history.Record("Press Esc to cancel.");
            return;
        }

        drawing.Selection.SetSelection(drawing.Entities, entity);
        Settle(entity, "XDATA: selected entity.");
    }

    public void HandlePointMove(ScPoint point)
    {
    }

    public void Draw(SKCanvas canvas, ViewTransform view, bool useEntityColor)
    {
    }

    public void Cancel()
    {
        Settle(null, "XDATA playback closed.");
    }

    private void Settle(ScEntity? entity, string message)
    {
        // The guard lets the callback and the event fire only once, so a Cancel after a successful
        // pick does nothing.
        if (IsComplete)
        {
            return;
        }

        completed(entity);
        history.Record(message);
        IsComplete = true;
        completedHandlers?.Invoke(this, EventArgs.Empty);
    }
}
