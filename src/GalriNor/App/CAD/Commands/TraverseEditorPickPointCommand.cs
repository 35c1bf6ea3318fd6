using CadImport;
using Collections;
using Localization;
using SkiaSharp;
using GalriNor.App.CAD.Entities;
using GalriNor.App.Models.Survey;

namespace GalriNor.App.CAD.Commands;

/// <summary>
/// Interactive CAD command that collects one traverse editor point from the drawing surface.
/// </summary>
public sealed class TraverseEditorPickPointCommand : ICadCommand, IUsesPointInputSnapCommand
{
    private readonly CommandHistory history;
    private readonly string commandName;
    private readonly string prompt;
    private readonly Action<ScPoint> pointPicked;
    private readonly Action? cancelled;
    /// <summary>
    /// Initializes a new instance of the <see cref="TraverseEditorPickPointCommand" /> class
    /// for the command history, command name, prompt, and target point callback.
    /// </summary>
    public TraverseEditorPickPointCommand(CommandHistory log, string commandName,
        string propertyPrefix, Action<ScPoint> point, Action? cancelled = null)
    {
        history = log;
        this.commandName = commandName;
        prompt = propertyPrefix;
        pointPicked = point;
        this.cancelled = cancelled;
    }

    /// <summary>
    /// Gets the named CAD command display name.
    /// </summary>
    public string Name => commandName;

    /// <summary>
    /// Gets the CAD tool to activate while this command collects the traverse point.
    /// </summary>
    public CadToolKind Tool => CadToolKind.Parcel2;

    /// <summary>
    /// Gets a value indicating whether the point prompt has completed.
    /// </summary>
    public bool IsComplete { get; private set; }

    /// <summary>
    /// Emits the prompts for collecting the traverse point.
    /// </summary>
    public void Start()
    {
        // The command name is prefixed to the start message, and the caller's prompt text follows
        // on its own line.
        history.Record(StringTable.cvx() + commandName);
        history.Record(prompt);
    }

    /// <summary>
    /// Cancels the prompt on empty input; other text is not handled.
    /// </summary>
    public bool HandleTextInput(string raw)
    {
        // Any blank or whitespace-only entry cancels. Non-empty text returns false so the caller
        // can handle it, for example as typed coordinates.
        if (string.IsNullOrWhiteSpace(raw))
        {
            Cancel();
            return true;
        }

        return false;
    }

    /// <summary>
    /// Handles a CAD point input by updating the target traverse editor field.
    /// </summary>
    public void HandlePointInput(ScPoint point)
    {
        // The callback runs before the echo and completion, so the target field is updated even
        // when the history record is the last step.
        pointPicked(point);
        // A trailing colon is trimmed from the prompt so that the echoed line reads as the field
        // label followed by the picked point.
        history.Record(prompt.TrimEnd(':') +
                       StringTable.bDQ() + point);
        IsComplete = true;
    }

    /// <summary>
    /// Handles a CAD point input that should only update preview state.
    /// </summary>
    public void HandlePointMove(ScPoint point)
    {
    }

    /// <summary>
    /// Draws no preview for the point prompt.
    /// </summary>
    public void Draw(SKCanvas canvas, ViewTransform viewport, bool altHeld)
    {
    }

    /// <summary>
    /// Stops the command and invokes the optional cancellation callback.
    /// The target field keeps its previous value.
    /// </summary>
    public void Cancel()
    {
        history.Record(commandName + StringTable.euh());
        // The cancellation callback is optional. Without it, cancelling only logs the message and
        // completes the command.
        cancelled?.Invoke();
        IsComplete = true;
    }
}
