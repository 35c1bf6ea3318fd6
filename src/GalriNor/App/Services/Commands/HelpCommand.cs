/*
 * Shows command help, either general help or help for one command named by the argument.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Localization;

namespace GalriNor.App.Services.Commands;

public sealed class HelpCommand : IAppCommand
{
    private readonly IReadOnlyCollection<string> _aliases = new[] { "?" };

    /// <summary>
    /// The name is read from the localized StringTable rather than written as a literal.
    /// </summary>
    public string Name => StringTable.GetString5291();

    public IReadOnlyCollection<string> Aliases => _aliases;

    public bool CanExecute(AppCommandContext context) => true;

    public async Task ExecuteAsync(AppCommandContext context, string? argument)
    {
        // A blank or whitespace argument becomes null, so no selector is passed; otherwise it is
        // trimmed, e.g. "  LAYER " gives "LAYER" and the line "Help LAYER".
        var selector = string.IsNullOrWhiteSpace(argument) ? null : argument.Trim();
        context.CommandLine.Record(selector is null ? "Help" : "Help " + selector);
        await context.ShowCommandHelpAsync(selector).ConfigureAwait(true);
    }
}
