/*
 * Command built from a name, a message and aliases; running it ignores the argument, records its
 * name and the message, then resets the command line.
 */
using System.Collections.Generic;
using System.Threading.Tasks;

namespace GalriNor.App.Services.Commands;

public sealed class ShellPlaceholderCommand : IAppCommand
{
    public ShellPlaceholderCommand(string name, string message, params string[] aliases)
    {
        Name = name;
        _message = message;
        // The params array is exposed as Aliases; when no aliases are passed it is an empty array.
        _aliases = aliases;
    }

    private readonly string _message;

    private readonly string[] _aliases;

    public string Name { get; }

    public IReadOnlyCollection<string> Aliases => _aliases;

    public bool CanExecute(AppCommandContext context) => true;

    public Task ExecuteAsync(AppCommandContext context, string? argument)
    {
        context.CommandLine.Record("Placeholder command: " + Name);
        context.CommandLine.Record(_message);
        context.CommandLine.Reset();
        return Task.CompletedTask;
    }
}
