/*
 * Runs LDC conformance on the active drawing and reports the outcome. The drawing is saved first,
 * through Save As when it has no path, and a path that is still blank ends the command. The
 * service then does the work in one synchronous call. Its diagnostics, validation issues and
 * summary are recorded, and on success the sheet counts, output path and completion dialog are
 * shown before the spatial index is refreshed.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Alignment;
using App.Validation;
using Boundary;

namespace GalriNor.App.Services.Commands;

public sealed class LdcComplexConformanceCommand : IAppCommand
{
    private readonly ConformanceService _service;
    private readonly IReadOnlyCollection<string> _aliases = System.Array.Empty<string>();

    public LdcComplexConformanceCommand(ConformanceService? service = null)
    {
        _service = service ?? new ConformanceService();
    }

    public string Name => "LDCCONFORMANCE";

    public IReadOnlyCollection<string> Aliases => _aliases;

    /// <summary>
    /// Only the engine is checked; no CAD command is started here.
    /// </summary>
    public bool CanExecute(AppCommandContext context) => context.Engine is not null;

    public async Task ExecuteAsync(AppCommandContext context, string? argument)
    {
        context.CommandLine.Record("LDC Conformance");

        var drawingPath = context.GetActiveDocumentPath();
        // An unsaved drawing has no path, so Save As is shown and the path is read again
        // afterwards.
        if (string.IsNullOrWhiteSpace(drawingPath))
        {
            await context.SaveDrawingAsAsync();
            drawingPath = context.GetActiveDocumentPath();
        }
        else
        {
            // In this branch the path read before the save is kept.
            await context.SaveDrawingAsync();
        }

        // A blank path here is reported as a user cancellation and the command line is reset.
        if (string.IsNullOrWhiteSpace(drawingPath))
        {
            context.CommandLine.Record("LDC Conformance cancelled by user.");
            context.CommandLine.Reset();
            return;
        }

        // All three prompts are recorded up front, before RunConformance is called.
        context.CommandLine.Record("Select planchet.");
        context.CommandLine.Record("Select mother lot polyline.");
        context.CommandLine.Record("Select resultant lot polyline.");

        // The raw argument is passed through unchanged.
        var result = _service.RunConformance(context.Engine!, context.ActiveNodData, drawingPath, argument);

        // Null message lists are replaced by empty arrays, so the loops just skip them.
        foreach (var message in result.DiagnosticMessages ?? System.Array.Empty<string>())
        {
            context.CommandLine.Record(message);
        }

        foreach (var issue in result.ValidationMessages ?? System.Array.Empty<ValidationIssue>())
        {
            // Each issue is recorded as "LDC " + severity + ": " + message.
            context.CommandLine.Record("LDC " + issue.Severity + ": " + issue.Message);
        }

        context.CommandLine.Record(result.Message);

        if (result.Success)
        {
            context.CommandLine.Record("Source layers are copied into the output drawing. Source plan layout settings are applied from the planchet.");
            context.CommandLine.Record(
                $"Mother lot sheets: {result.MotherLotSheetCount}; " +
                $"resultant lot sheets: {result.ResultantLotSheetCount}.");

            // The dialog needs a non-blank output path; a success without one still records the
            // counts and refreshes the index.
            if (!string.IsNullOrWhiteSpace(result.OutputPath))
            {
                context.CommandLine.Record(result.OutputPath!);
                await context.ShowReportCompletionDialogAsync(new ReportCompletionRequest(
                    "LDC Conformance",
                    result.OutputPath!,
                    "LDC Conformance completed successfully.",
                    null,
                    false));
            }

            // Refreshed only on success, after any completion dialog has been awaited.
            context.Engine!.RefreshSpatialIndex();
        }

        // Reset runs whether or not the run succeeded.
        context.CommandLine.Reset();
    }
}
