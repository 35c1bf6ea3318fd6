/*
 * Wraps a delegate as a command: name and aliases are set at construction, and running it calls
 * the delegate with the context, dropping the argument.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace GalriNor.App.Services.Commands;

public sealed class SimpleCallbackCommand : IAppCommand
{
    private readonly Func<AppCommandContext, Task> execute;

    private readonly string[] aliases;

    private readonly string name;

    public SimpleCallbackCommand(string name, Func<AppCommandContext, Task> execute, params string[] aliases)
    {
        this.name = name;
        this.execute = execute;
        this.aliases = aliases;
    }

    public string Name => name;
    public IReadOnlyCollection<string> Aliases => aliases;

    public bool CanExecute(AppCommandContext context) => true;

    public Task ExecuteAsync(AppCommandContext context, string? argument)
    {
        // The delegate's own task is returned, so awaiting the command waits for the callback to
        // finish.
        return execute(context);
    }
}
