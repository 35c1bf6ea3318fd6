/*
 * Inserts a BLFORM title block (alias BORDER) using the plot scale and center read from the active
 * NOD data. When the center is missing or the scale is invalid, it starts an interactive setup CAD
 * command instead. That command receives the inserter, the scale calculator and the context's
 * dialog, redraw and refresh callbacks. Otherwise it inserts directly, awaits the result, and
 * records missing attribute tags, the parent lot source and the result message.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Collections;
using Subdivision;
using GalriNor.App.CAD.Commands;
using GalriNor.App.Services.Survey;
using TiePoints;

namespace GalriNor.App.Services.Commands;

public sealed class ImportBlformCommand : IAppCommand
{
    private readonly TitleBlockInserter _service;
    private readonly PlotScaleCalculator _blformPlottingSettingsService;

    public ImportBlformCommand(
        TitleBlockInserter? service = null,
        PlotScaleCalculator? blformPlottingSettingsService = null)
    {
        _service = service ?? new TitleBlockInserter();
        _blformPlottingSettingsService = blformPlottingSettingsService ?? new PlotScaleCalculator();
    }

    public string Name => "BLFORM";

    /// <summary>
    /// Builds a new one-element array on every read.
    /// </summary>
    public IReadOnlyCollection<string> Aliases => new[]
    {
        "BORDER"
    };

    public bool CanExecute(AppCommandContext context) => true;

    public async Task ExecuteAsync(AppCommandContext context, string? argument)
    {
        context.CommandLine.Record("Import blform");

        // Read on every run rather than cached, so the choice between setup and direct insert
        // follows the current NOD data.
        var plottingSettings = _blformPlottingSettingsService.ReadPlottingSettings(context.ActiveNodData);
        if (RequiresPlottingSetup(plottingSettings))
        {
            // This branch inserts nothing itself; it returns right after starting the CAD command,
            // which holds the inserter and the callbacks.
            context.CadCommandManager!.StartCommand(
                new ImportBlformPlottingSetupCommand(
                    context.Engine!,
                    context.ActiveNodData,
                    context.CommandLine,
                    _service,
                    _blformPlottingSettingsService,
                    context.ShowPreferencesPageAsync,
                    context.ShowUserDefinedPlotScaleAsync,
                    context.InvalidateCanvas,
                    context.RefreshShell,
                    plottingSettings),
                CadToolKind.Text,
                false);

            context.RefreshShell();
            return;
        }

        context.CommandLine.Record("Using preselected plotting scale and center coordinates.");
        // The format prints up to eight decimals and drops trailing zeros, e.g. 500 gives "1/500."
        // and 1250.5 gives "1/1250.5.".
        context.CommandLine.Record($"Plotting scale: 1/{plottingSettings.PlotScale:0.########}.");
        context.CommandLine.Record("Select BLFORM file.");

        var result = await _service
            .InsertTitleBlockAsync(
                context.Engine!,
                context.ActiveNodData,
                plottingSettings,
                new CommandOptions(
                    "BLFORM",
                    "BLFORM",
                    "DirectInsert",
                    "BLFORM",
                    "Import blform",
                    true,
                    true,
                    true))
            .ConfigureAwait(true);

        // Each tag the inserter could not find is recorded on its own line before the summary
        // message.
        foreach (var missing in result.MissingAttributeTags)
        {
            context.CommandLine.Record("Field Notes attribute not found: " + missing);
        }

        // The parent lot source is reported only when the block was actually inserted and the
        // value is non-blank.
        if (result.Inserted && !string.IsNullOrWhiteSpace(result.LotNoSourceMotherLot))
        {
            context.CommandLine.Record("LOT NO. source parent: " + result.LotNoSourceMotherLot);
        }

        context.CommandLine.Record(result.Message);
        context.InvalidateCanvas();
        context.RefreshShell();
    }

    /// <summary>
    /// True when the center is absent or the scale fails HasValidPlotScale, so a valid scale with
    /// no center still forces setup.
    /// </summary>
    internal static bool RequiresPlottingSetup(SurveyPlottingSettings settings) => !settings.HasCenter || !PlotScaleCalculator.HasValidPlotScale(settings);
}
