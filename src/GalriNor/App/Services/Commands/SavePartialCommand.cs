/*
 * Command, also reachable as "partial", that can always run and passes straight to the context's
 * save-partial routine, ignoring any argument.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Localization;

namespace GalriNor.App.Services.Commands;

public sealed class SavePartialCommand : IAppCommand
{
    private readonly IReadOnlyCollection<string> _aliases = new[] { "partial" };

    public string Name => StringTable.GetString4684();

    public IReadOnlyCollection<string> Aliases => _aliases;

    public bool CanExecute(AppCommandContext context) => true;

    public Task ExecuteAsync(AppCommandContext context, string? argument) => context.ShowSavePartialAsync();
}
