/*
 * Places a technical description table at a picked point. Start and every blank entry prompt for
 * the location. Typing either table-options keyword opens the preferences page without ending the
 * command, and other text is left to the caller. A pick reads the plot scale and table settings
 * from the sidecar data, passes them to TechnicalDescriptionTableBuilder.Create, logs the
 * conformance messages and counts it reports, and then completes. When an existing table was
 * updated successfully, a DXF export prompt is shown without being awaited.
 */
using CadImport;
using Collections;
using Geometry;
using Subdivision;
using GalriNor.App.CAD.Entities;
using GalriNor.App.CAD.Models;
using GalriNor.App.Services.Survey;
using GalriNor.App.ViewModels;
using TiePoints;

namespace GalriNor.App.CAD.Commands;

public sealed class CreateTdTableCommand : ICadCommand, IUsesPointInputSnapCommand
{
    private readonly CadDrawing workspace;
    private readonly CadNodSidecarData sidecarData;
    private readonly CommandHistory commandLine;
    private readonly PlotScaleCalculator plottingSettingsService;
    private readonly SidecarSettingsMapper tableOptionsService;
    private readonly TechnicalDescriptionTableBuilder tableService;
    private readonly Func<PreferencesPage, Task> showPreferencesAsync;
    /// <summary>
    /// Supplies the document path passed into the table options. The default returns null.
    /// </summary>
    private readonly Func<string?> getActiveDocumentPath;
    /// <summary>
    /// Shows a message with a title. The default does nothing and returns an already completed
    /// task.
    /// </summary>
    private readonly Func<string, string, Task> showMessageAsync;

    /// <summary>
    /// True while the preferences page is open, so a second options request only logs that the page
    /// is already open.
    /// </summary>
    private bool openingTableOptions;
    private bool isComplete;

    public CreateTdTableCommand(
        CadDrawing workspace,
        CadNodSidecarData sidecarData,
        CommandHistory commandLine,
        Func<PreferencesPage, Task> showPreferencesAsync,
        Func<string?>? getActiveDocumentPath = null,
        PlotScaleCalculator? plottingSettingsService = null,
        SidecarSettingsMapper? tdTableOptionsService = null,
        TechnicalDescriptionTableBuilder? tableService = null,
        Func<string, string, Task>? showMessageAsync = null)
    {
        this.workspace = workspace;
        this.sidecarData = sidecarData;
        this.commandLine = commandLine;
        this.showPreferencesAsync = showPreferencesAsync;
        this.getActiveDocumentPath = getActiveDocumentPath ?? (() => null);
        this.showMessageAsync = showMessageAsync ?? ((_, _) => Task.CompletedTask);
        this.plottingSettingsService = plottingSettingsService ?? new PlotScaleCalculator();
        this.tableOptionsService = tdTableOptionsService ?? new SidecarSettingsMapper();
        // The default builder receives the same SidecarSettingsMapper instance that this command
        // uses to read and format the table settings.
        this.tableService = tableService ?? new TechnicalDescriptionTableBuilder(this.tableOptionsService, null);
    }

    public string Name => MainWindow.CreateTdTableCommandName;
    public CadToolKind Tool => CadToolKind.Readonly;
    public bool IsComplete { get => isComplete; private set => isComplete = value; }
    public bool AllowObjectSnap => true;
    public CadToolMode InputMode => CadToolMode.Draw;

    public void Start()
    {
        commandLine.Record(MainWindow.LogPromptCreateTdTable);
        PromptForTableLocation();
    }

    public bool HandleTextInput(string input)
    {
        var trimmed = input.Trim();
        // Blank input prompts for the location again instead of cancelling.
        if (string.IsNullOrWhiteSpace(trimmed))
        {
            commandLine.Record(MainWindow.LogPromptTdTableLocation);
            return true;
        }

        if (trimmed.Equals(MainWindow.OptionTableOptions, StringComparison.OrdinalIgnoreCase) ||
            trimmed.Equals(MainWindow.OptionOptions, StringComparison.OrdinalIgnoreCase))
        {
            // Started without awaiting, so input handling returns at once. OpenTableOptionsAsync
            // writes its own failures to the command history.
            _ = OpenTableOptionsAsync();
            return true;
        }

        return false;
    }

    public void HandlePointMove(ScPoint worldPoint)
    {
    }

    public void HandlePointInput(ScPoint worldPoint)
    {
        // Picks after completion are ignored, so one run creates at most one table.
        if (IsComplete)
            return;

        var placementPoint = worldPoint;
        var plottingSettings = plottingSettingsService.ReadPlottingSettings(sidecarData);
        var tableStyle = tableOptionsService.ReadTableSettings(sidecarData);
        commandLine.Record(tableOptionsService.FormatTableSettings(tableStyle));

        // Source polylines are null and lot information is not required. The document path is read
        // at pick time, not at construction.
        var options = new TechnicalDescriptionTableOptions(
            MainWindow.CreateTdTableCommandName,
            MainWindow.CreateTdTableCommandName,
            MainWindow.Unitary.LinkMSettingName,
            SourcePolylines: null,
            RequireLotInformation: false,
            tableStyle,
            getActiveDocumentPath());
        var result = tableService.Create(
            workspace, 
            sidecarData, 
            placementPoint, 
            plottingSettings, 
            options);

        // A null message list is treated as empty.
        foreach (var message in result.ConformanceMessages ?? Array.Empty<string>())
            commandLine.Record(message);
        commandLine.Record(result.ConformanceEnabled
            ? MainWindow.LogConformanceTrimmingEnabled
            : MainWindow.LogConformanceTrimmingDisabled);
        commandLine.Record(result.UpdatedExistingTable
            ? string.Format(MainWindow.LogTableUpdated, result.PolylineCount)
            : string.Format(MainWindow.LogTableCreated, result.PolylineCount));
        commandLine.Record(string.Format(MainWindow.LogTableColumnsCorrected, result.CorrectedRowCount));
        commandLine.Record(string.Format(MainWindow.LogTableTextCreated, result.BlockReferenceCount));
        commandLine.Record(result.Message);
        // Only a successful update of an existing table starts the export prompt, and that prompt
        // is not awaited.
        if (result.Success && result.UpdatedExistingTable)
            _ = PromptExportDxfAsync();

        // The command completes whether or not result.Success is true.
        IsComplete = true;
    }

    public void Draw(SkiaSharp.SKCanvas canvas, ViewTransform view, bool drawPoints)
    {
    }

    public void Cancel()
    {
        commandLine.Record(MainWindow.LogTdTableCancelled);
        IsComplete = true;
    }

    private async Task PromptExportDxfAsync()
    {
        try
        {
            // Errors from the dialog are logged so they do not stay unobserved inside the
            // unawaited task.
            await showMessageAsync(MainWindow.TableUpdatedSettingDialogTitle, MainWindow.ExportDxfPromptMessage);
        }
        catch (Exception exception)
        {
            commandLine.Record(MainWindow.LogTableUpdatedExportDxfFailed + exception.Message);
        }
    }

    private async Task OpenTableOptionsAsync()
    {
        if (openingTableOptions)
        {
            commandLine.Record(MainWindow.LogTdTableOptionsAlreadyOpen);
            return;
        }

        openingTableOptions = true;
        commandLine.Record(MainWindow.LogTdTableOptionsOpened);

        try
        {
            await showPreferencesAsync(PreferencesPage.TableOptions);
        }
        catch (Exception exception)
        {
            commandLine.Record(MainWindow.LogTdTableOptionsOpenFailed + exception.Message);
        }
        finally
        {
            // Reset in finally so the options page can be reopened even after a failure. The
            // location prompt repeats only while the command is still running.
            openingTableOptions = false;
            if (!IsComplete)
                PromptForTableLocation();
        }
    }

    private void PromptForTableLocation()
    {
        commandLine.Record(MainWindow.LogPromptTdTableLocation);
    }
}
