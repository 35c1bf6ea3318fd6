namespace GalriNor.App.Models;

/// <summary>
/// Displayable command history entry. When created from text and a timestamp
/// only, <see cref="TypedCommand"/> and <see cref="ResolvedCommand"/> equal
/// <see cref="Text"/>, the entry counts as succeeded and the result is empty.
/// </summary>
public sealed class CommandHistoryItem
{
    /// <summary>
    /// Fields are readonly and exposed only through getters, so an entry never changes after
    /// construction.
    /// </summary>
    private readonly string text;

    private readonly string typedCommand;

    private readonly string resolvedCommand;

    private readonly System.DateTimeOffset timestamp;

    private readonly bool succeeded;

    private readonly string result;

    /// <summary>
    /// Text-only entries repeat the text as typed and resolved command, count as succeeded and keep
    /// an empty result.
    /// </summary>
    public CommandHistoryItem(string text, System.DateTimeOffset timestamp)
        : this(
              text,
              text,
              text,
              timestamp,
              succeeded: true,
              result: string.Empty)
    {
    }

    /// <summary>
    /// Stores every argument as given with no null or empty check; an empty result with a true
    /// succeeded flag matches the short constructor.
    /// </summary>
    public CommandHistoryItem(
        string text,
        string typedCommand,
        string resolvedCommand,
        System.DateTimeOffset timestamp,
        bool succeeded,
        string result)
    {
        this.text = text;
        this.typedCommand = typedCommand;
        this.resolvedCommand = resolvedCommand;
        this.timestamp = timestamp;
        this.succeeded = succeeded;
        this.result = result;
    }

    public string Text => text;

    public string TypedCommand => typedCommand;

    public string ResolvedCommand => resolvedCommand;

    public System.DateTimeOffset Timestamp => timestamp;

    public bool Succeeded => succeeded;

    public string Result => result;
}
