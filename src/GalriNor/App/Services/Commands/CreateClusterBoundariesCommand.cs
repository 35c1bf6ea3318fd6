/*
 * Builds cluster boundaries in the active drawing from the engine and the active node data. Each
 * non-empty progress message from the builder is echoed to the command line. The canvas and shell
 * are then refreshed and the command line is reset.
 */
using Alignment;
using Localization;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace GalriNor.App.Services.Commands;

/// <summary>
/// Adds cluster boundaries to the active drawing and reports progress on the command line.
/// </summary>
public sealed class CreateClusterBoundariesCommand : IAppCommand
{
    /// <summary>
    /// The builder is created here and cannot be injected, unlike in the other cleanup commands.
    /// </summary>
    private readonly ClusterBoundaryBuilder drawingService = new();
    /// <summary>
    /// Both aliases resolve to this command through the dispatcher.
    /// </summary>
    private readonly IReadOnlyCollection<string> aliases = [StringTable.GetString17169(), StringTable.efP()];

    public string Name => StringTable.ayb();

    public IReadOnlyCollection<string> Aliases => aliases;

    public bool CanExecute(AppCommandContext context) => true;

    public Task ExecuteAsync(AppCommandContext context, string argument)
    {
        context.CommandLine.Record(StringTable.efo());
        // The callback skips null or empty messages so that no blank lines appear in the log.
        drawingService.Build(context.Engine, context.ActiveNodData, message =>
        {
            if (!string.IsNullOrEmpty(message))
            {
                context.CommandLine.Record(message);
            }
        });

        context.InvalidateCanvas();
        context.RefreshShell();
        context.CommandLine.Reset();
        return Task.CompletedTask;
    }
}
