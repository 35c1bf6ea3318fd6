/*
 * Runs section-sheet finalization on the current engine in one synchronous pass, sending each
 * service message to the command line. It then redraws the canvas, refreshes the shell and resets
 * the command line.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Boundary;
using GalriNor.App.Services.Survey;

namespace GalriNor.App.Services.Commands;

public sealed class FinalizeSectionSheetCommand : IAppCommand
{
    private readonly BoundaryCleanup _service;

    /// <summary>
    /// Passing null makes the command build its own BoundaryCleanup; a caller can supply one
    /// instead.
    /// </summary>
    public FinalizeSectionSheetCommand(BoundaryCleanup? service = null)
    {
        _service = service ?? new BoundaryCleanup();
    }

    public string Name => "FINALIZESECTIONSHEET";

    public IReadOnlyCollection<string> Aliases => System.Array.Empty<string>();

    public bool CanExecute(AppCommandContext context) => true;

    public Task ExecuteAsync(AppCommandContext context, string? argument)
    {
        context.CommandLine.Record("Command: finalize section sheet");

        _service.FinalizeSectionSheet(
            context.Engine!,
            message => context.CommandLine.Record(message));

        // Redraw and refresh follow the service call so the canvas shows what it changed; Reset
        // comes last, after all messages are recorded.
        context.InvalidateCanvas();
        context.RefreshShell();
        context.CommandLine.Reset();

        return Task.CompletedTask;
    }
}
