/*
 * Logs its start, passes the engine and the command-line logger to BlockTraverseService.Build,
 * then redraws the canvas and refreshes the shell. It has no aliases, runs synchronously and
 * returns a completed task.
 */
using Alignment;

namespace GalriNor.App.Services.Commands;

public sealed class BlockTraverseSideshotCommand : IAppCommand
{
    private readonly BlockTraverseService blockTraverseService;

    /// <summary>
    /// A null argument is replaced by a new default service.
    /// </summary>
    public BlockTraverseSideshotCommand(BlockTraverseService? injector = null)
    {
        this.blockTraverseService = injector ?? new BlockTraverseService();
    }

    public string Name => CommandNames.BlkTraSideshot;

    public IReadOnlyCollection<string> Aliases => Array.Empty<string>();

    public bool CanExecute(AppCommandContext context) => true;

    public Task ExecuteAsync(AppCommandContext context, string argument)
    {
        context.CommandLine.AppendLog(AppSettingsService.IsZhCn() ? $"开始命令 {context.CommandLine.CurrentPrompt}" : $"BEGAN {context.CommandLine.CurrentPrompt}");
        blockTraverseService.Build(context.Engine, context.CommandLine.AppendLog);
        context.InvalidateCanvas();
        context.RefreshShell();
        return Task.CompletedTask;
    }
}
