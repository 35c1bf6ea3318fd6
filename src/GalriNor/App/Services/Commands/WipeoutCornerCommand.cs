/*
 * Asks the wipeout corner service to process the active engine and document data, then reports
 * either the service's failure message or the counts of polygons checked and added. In both cases
 * the command line is reset and the shell and canvas refreshed afterwards.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using GalriNor.App.Services.Survey;
using TiePoints;

namespace GalriNor.App.Services.Commands;

public sealed class WipeoutCornerCommand : IAppCommand
{
    private readonly WipeoutCornerService service;

    public WipeoutCornerCommand(WipeoutCornerService? service = null)
    {
        // Without an injected service, the parameterless constructor supplies one.
        this.service = service ?? new WipeoutCornerService();
    }

    public string Name => "wipeoutcorner";
    /// <summary>
    /// Each read of Aliases creates a new single-entry array.
    /// </summary>
    public IReadOnlyCollection<string> Aliases => new[] { "wipecorner" };

    public bool CanExecute(AppCommandContext context) => true;

    public Task ExecuteAsync(AppCommandContext context, string? argument)
    {
        context.CommandLine.Record("WipeoutCorner - adding WpOut polygons from CornerType boundary corners...");
        var result = service.ProcessWipeouts(context.Engine, context.ActiveNodData);
        // On failure only the service's message is shown; the counts are printed only on success.
        if (!result.Succeeded)
        {
            context.CommandLine.Record(result.Message);
        }
        else
        {
            context.CommandLine.Record($"  CornerType P/R/T corner polygons checked: {result.SourceCornerPolygonCount}; WpOut added: {result.WipeoutCount}.");
            context.CommandLine.Record("  WpOut polygons are plan drawing entities. No other DXF entities were intentionally changed.");
        }

        context.CommandLine.Reset();
        context.RefreshShell();
        context.InvalidateCanvas();
        return Task.CompletedTask;
    }
}
