using System.Collections.Generic;
using System.Threading.Tasks;

namespace GalriNor.App.Services.Commands;

public sealed class SavePartialCommand : IAppCommand
{
    private readonly IReadOnlyCollection<string> _aliases = new[] { "partial" };

    public string Name => "savepartial";

    public IReadOnlyCollection<string> Aliases => _aliases;

    public bool CanExecute(AppCommandContext context) => true;

    /// <summary>
    /// Returns the dialog task directly, so any argument is ignored and nothing is written to the
    /// command line here.
    /// </summary>
    public Task ExecuteAsync(AppCommandContext context, string? argument) => context.ShowSavePartialAsync();
}
