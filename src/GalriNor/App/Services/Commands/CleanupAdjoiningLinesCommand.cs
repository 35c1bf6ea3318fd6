/*
 * Runs the adjoining line cleaner on the whole engine and writes five result lines: the mother lot
 * polyline count, the resultant lot polyline count, the adjoining line and adjoining polyline
 * counts, and the summary. An extra notice is written when no candidates were found. Nothing is
 * redrawn here; when the dispatcher runs this command it refreshes afterward.
 */
using Localization;
using Platform;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace GalriNor.App.Services.Commands;

public sealed class CleanupAdjoiningLinesCommand : IAppCommand
{
    private readonly AdjoiningLineCleaner cleanupService;

    /// <summary>
    /// An injected cleaner is used if given. Otherwise a default instance is built.
    /// </summary>
    public CleanupAdjoiningLinesCommand(AdjoiningLineCleaner? cleanupService = null)
    {
        this.cleanupService = cleanupService ?? new AdjoiningLineCleaner();
    }

    public string Name => StringTable.ayr();

    public IReadOnlyCollection<string> Aliases => [];

    public bool CanExecute(AppCommandContext context) => true;

    public Task ExecuteAsync(AppCommandContext context, string argument)
    {
        context.CommandLine.Record(StringTable.efL());
        context.CommandLine.Record(StringTable.efl());

        // The second argument is passed as null, which leaves the cleaner to choose its own scope
        // or options.
        Models.CleanupAdjoiningLinesResult result = cleanupService.CleanupAdjoiningLines(context.Engine, null);
        context.CommandLine.Record($"{StringTable.bpN()}{result.MotherLotPolylineCount}{StringTable.efM()}");
        context.CommandLine.Record($"{StringTable.bpN()}{result.ResultantLotPolylineCount}{StringTable.efm()}");
        context.CommandLine.Record($"{StringTable.bpN()}{result.AdjoiningLineCount}{StringTable.bDQ()}{StringTable.bnZ()}{StringTable.efN()}");
        context.CommandLine.Record($"{StringTable.bpN()}{result.AdjoiningPolylineCount}{StringTable.bDQ()}{StringTable.bnZ()}{StringTable.efn()}");
        // The zero-candidate notice is written in addition to the summary, not instead of it.
        if (result.CandidateCount == 0)
        {
            context.CommandLine.Record(StringTable.efO());
        }

        context.CommandLine.Record(result.Summary);
        context.CommandLine.Reset();
        return Task.CompletedTask;
    }
}
