/*
 * One class serves two commands: the constructor flag selects STRIPDRAWINGOPTIONS with no aliases,
 * or MULTIPLESHEETCLEANUP with alias MSC. Either way, one synchronous cleanup call receives the
 * engine, NOD data, document path, flag and a message sink to the command line. The command then
 * redraws, refreshes and resets the command line.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Boundary;
using GalriNor.App.Services.Survey;

namespace GalriNor.App.Services.Commands;

public sealed class MultipleSheetCleanupCommand : IAppCommand
{
    private readonly BoundaryCleanup _service;
    /// <summary>
    /// Fixed per instance, so registering both commands requires two instances.
    /// </summary>
    private readonly bool _stripDrawingOptions;

    public MultipleSheetCleanupCommand(BoundaryCleanup? service = null, bool stripDrawingOptions = false)
    {
        _service = service ?? new BoundaryCleanup();
        _stripDrawingOptions = stripDrawingOptions;
    }

    public string Name => _stripDrawingOptions ? "STRIPDRAWINGOPTIONS" : "MULTIPLESHEETCLEANUP";

    public IReadOnlyCollection<string> Aliases => _stripDrawingOptions
        ? System.Array.Empty<string>()
        : new[] { "MSC" };

    public bool CanExecute(AppCommandContext context) => true;

    public Task ExecuteAsync(AppCommandContext context, string? argument)
    {
        // Uses the same test as Name, so the recorded name matches the registered one.
        var commandName = _stripDrawingOptions ? "STRIPDRAWINGOPTIONS" : "MULTIPLESHEETCLEANUP";
        context.CommandLine.Record("Command: " + commandName);

        _service.CleanupMultipleSheets(
            context.Engine!,
            context.ActiveNodData,
            context.GetActiveDocumentPath(),
            _stripDrawingOptions,
            message => context.CommandLine.Record(message));

        context.InvalidateCanvas();
        context.RefreshShell();
        context.CommandLine.Reset();

        return Task.CompletedTask;
    }
}
