/*
 * Runs the setout corner cleaner on the engine, then writes the total and distinct corner counts
 * and the cleaner's own summary to the command line. The canvas and shell are refreshed only when
 * the cleanup reports removed twins.
 */
using App.LotAdjustment;
using Localization;
using GalriNor.App.Services.Survey;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace GalriNor.App.Services.Commands;

public sealed class CleanSetoutCornerDuplicatesCommand : IAppCommand
{
    private readonly SetoutCornerCleaner cleanupService;

    /// <summary>
    /// Callers may pass their own cleaner. Otherwise a fresh one is created, so the field is never
    /// null.
    /// </summary>
    public CleanSetoutCornerDuplicatesCommand(SetoutCornerCleaner? cleanupService = null)
    {
        this.cleanupService = cleanupService ?? new SetoutCornerCleaner();
    }

    public string Name => StringTable.GetString17190();

    public IReadOnlyCollection<string> Aliases => [];

    public bool CanExecute(AppCommandContext context) => true;

    public Task ExecuteAsync(AppCommandContext context, string argument)
    {
        context.CommandLine.Record(StringTable.efJ());
        context.CommandLine.Record(StringTable.efj());

        SetoutCornerCleanupResult result = cleanupService.Cleanup(context.Engine);
        context.CommandLine.Record($"{StringTable.bpN()}{result.TotalSetoutCorners}{StringTable.efK()}{result.DistinctCorners}{StringTable.efk()}");
        context.CommandLine.Record(result.Summary);

        // When no twins were removed the drawing did not change, so the redraw is skipped.
        if (result.RemovedTwins > 0)
        {
            context.InvalidateCanvas();
            context.RefreshShell();
        }

        context.CommandLine.Reset();
        return Task.CompletedTask;
    }
}
