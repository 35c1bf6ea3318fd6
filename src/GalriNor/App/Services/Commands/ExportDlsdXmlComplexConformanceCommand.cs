/*
 * Exports the DLSD XML complex conformance file without prompting. It works out a default complex
 * name and output path, echoes the survey info messages, and runs the alternate export. It then
 * reports warnings and the result. On success it marks the drawing dirty and shows a completion
 * dialog with the output path. Any exception is logged with its type name and shown in a message
 * dialog, and the command line is reset afterward.
 */
using Alignment;
using App.Validation;
using Localization;
using GalriNor.App.Services.Survey;
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;

namespace GalriNor.App.Services.Commands;

/// <summary>
/// Exports the DLSD XML complex conformance file. Defaults are shown in the command line before the export runs.
/// </summary>
public sealed class ExportDlsdXmlComplexConformanceCommand : IAppCommand
{
    private readonly DlsdXmlExporter dlsdXmlService;
    private readonly IReadOnlyCollection<string> aliases = [StringTable.bUy()];

    /// <summary>
    /// The exporter can be injected. Otherwise a default instance is created.
    /// </summary>
    public ExportDlsdXmlComplexConformanceCommand(DlsdXmlExporter? dlsdXmlService = null)
    {
        this.dlsdXmlService = dlsdXmlService ?? new DlsdXmlExporter();
    }

    public string Name => StringTable.aYW();

    public IReadOnlyCollection<string> Aliases => aliases;

    /// <summary>
    /// This is the only command in this group that refuses to run, which happens when no engine is
    /// present.
    /// </summary>
    public bool CanExecute(AppCommandContext context) => context.Engine != null;

    public async Task ExecuteAsync(AppCommandContext context, string argument)
    {
        context.CommandLine.Record(StringTable.Fpw());
        context.CommandLine.Record(StringTable.FpX());
        context.CommandLine.Record(StringTable.FHO());
        string? activePath = context.GetActiveDocumentPath();
        // The saved document's file name without its extension is preferred, so "Lot12.dwg" gives
        // "Lot12". An unsaved drawing falls back to the drawing name.
        string defaultComplexName = !string.IsNullOrWhiteSpace(activePath)
            ? Path.GetFileNameWithoutExtension(activePath)
            : context.GetActiveDrawingName();
        string defaultCoordinateOutputPath = ProjectFileResolver.ResolveDefaultCoordinateOutputPath(
            activePath,
            defaultComplexName,
            context.GetDefaultProjectDirectory());
        // The resolved path is shown before any export work starts, so the user sees the target
        // even if the export later fails.
        context.CommandLine.Record($"{StringTable.FHp()}{defaultCoordinateOutputPath}");

        try
        {
            // The survey info is built inside the try block, so a failure while building it is
            // caught and reported like an export failure.
            foreach (string message in dlsdXmlService.BuildSurveyInfo(context.Engine, context.ActiveNodData).EnumerateMessages())
            {
                context.CommandLine.Record(message);
            }

            context.CommandLine.Record(StringTable.FHQ());

            DlsdXmlExportResult result = dlsdXmlService.ExportDlsdXmlAlternate(
                context.Engine,
                context.ActiveNodData,
                new DlsdExportInput(defaultCoordinateOutputPath, defaultComplexName, null));

            // Null warnings are treated as an empty list.
            foreach (string warning in result.Warnings ?? [])
            {
                context.CommandLine.Record(warning);
            }

            context.CommandLine.Record(result.Message);
            // On failure the message is written twice, once plain and once after the failure
            // prefix.
            if (!result.Success)
            {
                context.CommandLine.Record($"{StringTable.FHR()}{result.Message}");
            }
            else
            {
                context.CommandLine.Record(StringTable.Fpx());
                context.CommandLine.Record(StringTable.FpY());
                // If the result carries no output path, the precomputed default is reported
                // instead.
                context.CommandLine.Record(result.OutputPath ?? defaultCoordinateOutputPath);
                context.CommandLine.Record(StringTable.Fpx());
                context.CommandLine.Record(StringTable.FHs());
                // The drawing is marked dirty only after a successful export.
                context.Engine.MarkDirty();
                await context.ShowReportCompletionDialogAsync(new ReportCompletionRequest(
                    StringTable.GetString16864(),
                    result.OutputPath ?? defaultCoordinateOutputPath,
                    StringTable.FHT(),
                    null,
                    false));
            }
        }
        catch (Exception exception)
        {
            context.CommandLine.Record($"{StringTable.FHR()}{exception.GetType().FullName}{StringTable.bIz()}{exception.Message}");
            await context.ShowMessageAsync(StringTable.dOo(), StringTable.FHV() + exception.Message);
        }

        // The catch does not rethrow, so the reset is reached after both success and failure.
        context.CommandLine.Reset();
    }
}
