/*
 * Runs the survey plan updater against the active engine and document data, then prints a summary
 * of the returned result to the command line. The result supplies the update flags, the missing
 * tags, the per-category counts and the corner-label defaults. This command only reports them. It
 * finishes by resetting the command line and refreshing the shell and canvas, so updated entities
 * are redrawn.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading.Tasks;
using GalriNor.App.Services.Survey;
using TiePoints;

namespace GalriNor.App.Services.Commands;

public sealed class UpdatePlanCommand : IAppCommand
{
    private readonly SurveyPlanUpdater service;

    public UpdatePlanCommand(SurveyPlanUpdater? service = null)
    {
        // Without an injected service, a default updater is built with all five constructor
        // arguments null.
        this.service = service ?? new SurveyPlanUpdater(null, null, null, null, null);
    }

    public string Name => "update";
    public IReadOnlyCollection<string> Aliases => Array.Empty<string>();

    public bool CanExecute(AppCommandContext context) => true;

    public Task ExecuteAsync(AppCommandContext context, string? argument)
    {
        context.CommandLine.Record("UpdatePlan - refreshing ShapeText using Excel lookup...");
        context.CommandLine.Record("UpdatePlan - refreshing text, monuments, and corner labels from Excel lookup...");
        var result = service.UpdatePlan(context.Engine, context.ActiveNodData);
        // The title-block note appears only when updates exist and a title block was found; when
        // there are no updates, the no-updates message is shown instead.
        if (!result.HasPlanUpdates)
        {
            context.CommandLine.Record("  No plan attribute, text, monument, or corner-label updates found.");
        }
        else if (result.TitleBlockFound)
        {
            context.CommandLine.Record($"  Title block excluded: {result.TitleBlockReferenceCount} INSERT reference(s).");
        }

        // Each missing tag gets its own line, whether or not any updates were found.
        foreach (var tag in result.MissingAttributeTags)
        {
            context.CommandLine.Record("  Missing attribute block / lookup data: " + tag);
        }

        // The counts and corner-label defaults below are printed on every run, including when
        // nothing was updated.
        context.CommandLine.Record($"  Attribute text updated: {result.AttributesUpdatedCount}; missing tag/data: {result.MissingDataCount}.");
        context.CommandLine.Record($"  Plan text updated: {result.UpdatedTextCount}; circles updated: {result.UpdatedCircleCount}; lot-adjoining lines updated: {result.UpdatedAdjoiningParcelLineCount}.");
        context.CommandLine.Record($"  Corner monuments updated: {result.CornerMonumentCount}; boundary lockups: {result.BoundaryCornerMonumentCount}; buried surrogates: {result.WipeoutSurrogateCount}; corner labels updated: {result.UpdatedCornerLabelCount}.");
        context.CommandLine.Record("  Corner label default height: " + FormatSetting(result.CornerLabelHeight));
        context.CommandLine.Record("  Corner label default offset: " + FormatSetting(result.CornerLabelOffset));
        context.CommandLine.Record("  Corner label default layer: " + result.CornerLabelLayer);
        context.CommandLine.Record("  Corner label default linetype scale: " + FormatSetting(result.CornerLabelLinetypeScale));
        context.CommandLine.Record("  ShapeText records and plan circles are worksheet edits only; monuments and corner labels are plan-drawing updates.");
        context.CommandLine.Reset();
        context.RefreshShell();
        context.InvalidateCanvas();
        return Task.CompletedTask;
    }

    /// <summary>
    /// Formats with invariant culture, at least one and at most three decimals, e.g. 2 gives "2.0",
    /// 0.125 gives "0.125" and 1.23456 gives "1.235".
    /// </summary>
    private static string FormatSetting(double value)
    {
        return value.ToString("0.0??", CultureInfo.InvariantCulture);
    }
}
