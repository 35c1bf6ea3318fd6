/*
 * Shows object properties under OBJECTPROPERTIES or its aliases PR, PROPERTIES, PROPS and CH,
 * recording a heading first and completing synchronously.
 */
using System.Collections.Generic;
using System.Threading.Tasks;

namespace GalriNor.App.Services.Commands;

public sealed class ObjectPropertiesCommand : IAppCommand
{
    private readonly IReadOnlyCollection<string> _aliases = new[] { "PR", "PROPERTIES", "PROPS", "CH" };

    public string Name => "OBJECTPROPERTIES";

    public IReadOnlyCollection<string> Aliases => _aliases;

    public bool CanExecute(AppCommandContext context) => true;

    public Task ExecuteAsync(AppCommandContext context, string? argument)
    {
        context.CommandLine.Record("Object Properties");
        // A synchronous call with nothing to await, so the method returns an already completed
        // task.
        context.ShowObjectProperties();
        return Task.CompletedTask;
    }
}
