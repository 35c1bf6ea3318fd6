/*
 * Runs the adjoining-cleanup split over the active engine and document data, then reports
 * warnings, the number of files written and each written path. The service's progress messages go
 * straight to the command line through the passed Record callback. It finishes by resetting the
 * command line and refreshing the shell and canvas.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using Subdivision;
using GalriNor.App.Services.Survey;

namespace GalriNor.App.Services.Commands;

public sealed class SplitPlanComplexCommand : IAppCommand
{
    private readonly AdjoiningCleanup service;

    public SplitPlanComplexCommand(AdjoiningCleanup? service = null)
    {
        // Without an injected service, a default one is built with all five constructor arguments
        // null.
        this.service = service ?? new AdjoiningCleanup(null, null, null, null, null);
    }

    public string Name => "split";
    public IReadOnlyCollection<string> Aliases => Array.Empty<string>();

    public bool CanExecute(AppCommandContext context) => true;

    public async Task ExecuteAsync(AppCommandContext context, string? argument)
    {
        context.CommandLine.Record("SplitPlanComplex - splitting parcels by boundary type; Plan_<number>_split.dxf per parcel…");

        var documentPath = context.GetActiveDocumentPath();
        // The section folder name is the document's file stem, falling back to "Plan" when no
        // document is open, e.g. C:\Jobs\Lot7.survdoc gives Lot7.
        var sectionFolder = Path.GetFileNameWithoutExtension(documentPath ?? "Plan");

        var result = await service.SplitPlanAsync(
            context.Engine,
            context.ActiveNodData,
            documentPath,
            sectionFolder,
            context.CommandLine.Record);

        foreach (var warning in result.Warnings)
            context.CommandLine.Record("  Warning: " + warning);

        // A zero count gets its own message; otherwise the count heads the list of paths that
        // follows.
        context.CommandLine.Record(result.CreatedCount == 0
            ? "Wrote no split plan files."
            : $"Wrote {result.CreatedCount} split plan file(s):");

        foreach (var path in result.CreatedPaths)
            context.CommandLine.Record(path);

        context.CommandLine.Reset();
        context.RefreshShell();
        context.InvalidateCanvas();
    }
}
