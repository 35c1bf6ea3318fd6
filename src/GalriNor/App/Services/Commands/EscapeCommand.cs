/*
 * Command that cancels the current command by handing control to the context's escape handling and
 * returning its task.
 */
using Localization;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace GalriNor.App.Services.Commands;

/// <summary>
/// Cancels the current command.
/// </summary>
public sealed class EscapeCommand : IAppCommand
{
    /// <summary>
    /// A second name that the dispatcher maps to this command.
    /// </summary>
    private readonly IReadOnlyCollection<string> aliases = [StringTable.GetString17670()];

    public string Name => StringTable.GetString16884();
    public IReadOnlyCollection<string> Aliases => aliases;
    public bool CanExecute(AppCommandContext context) => true;

    /// <summary>
    /// The dispatcher awaits this task and then refreshes the shell and canvas.
    /// </summary>
    public Task ExecuteAsync(AppCommandContext context, string argument)
        => context.CancelCurrentCommandFromEscAsync();
}
