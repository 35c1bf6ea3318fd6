/*
 * Creates a new drawing through the context without recording anything on the command line; its
 * name comes from the localized StringTable.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Localization;

namespace GalriNor.App.Services.Commands;

public sealed class NewDrawingCommand : IAppCommand
{
    private readonly IReadOnlyCollection<string> _aliases = System.Array.Empty<string>();

    public string Name => StringTable.GetString4679();

    public IReadOnlyCollection<string> Aliases => _aliases;

    public bool CanExecute(AppCommandContext context) => true;

    public async Task ExecuteAsync(AppCommandContext context, string? argument)
    {
        await context.NewDrawingAsync();
    }
}
