/*
 * Runs the main window's geo commands, which are geo labels, geodetic engineer details, a
 * geographic calculator, the GNSS network, grid convergence and DWG/DXF import. Most of them read
 * a named value set from the active document's NOD sidecar, seed a dialog view model with it and
 * await the dialog. When the dialog is accepted, they write values back with
 * SidecarStore.StoreValueSet. They then refresh the view and raise commandCompleted. Grid
 * convergence shows its dialog again each time the user asks for a calculation. The import command
 * hands the chosen file to either OpenDocumentAsync or ImportFileAsync.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading.Tasks;
using Alignment;
using CloudSync2;
using Collections;
using Subdivision;
using GalriNor.App.CAD.Commands;
using GalriNor.App.CAD.Entities;
using GalriNor.App.CAD.Services;
using GalriNor.App.Models;
using GalriNor.App.Models.Gnss;
using GalriNor.App.Models.Survey;
using GalriNor.App.Services.Survey;
using Localization;

namespace GalriNor.App.ViewModels;

public sealed partial class MainWindowViewModel : ViewModelBase
{
    private async Task ShowGeoLabelAsync()
    {
        // ActiveDocument is only read after this check, so with no drawing open the command
        // records a message and completes without showing a dialog.
        if (documentService.OpenDocuments.Count == 0)
        {
            CommandLineService.Record("Geo label requires an open drawing.");
            commandCompleted?.Invoke();
            return;
        }

        CommandLineService.Record("Geo label.");
        CadOpenDocument document = documentService.ActiveDocument;
        // Keys are compared case-insensitively, so keys from the three sets that differ only in
        // case fall into one entry.
        Dictionary<string, string> settings = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // The project_info, coordinate_system and geo_label sets are merged into the dialog's
        // settings in this order.
        MergeMetadataValues(settings, SidecarStore.CollectStringValues(document.NodSidecarData, "project_info"));
        MergeMetadataValues(settings, SidecarStore.CollectStringValues(document.NodSidecarData, "coordinate_system"));
        MergeMetadataValues(settings, SidecarStore.CollectStringValues(document.NodSidecarData, "geo_label"));
        GeoLabelDialogViewModel dialog = new GeoLabelDialogViewModel(settings);
        GeoLabelDialogResult result = await ShowGeoLabelDialogAsync(dialog);
        if (result == null)
        {
            CommandLineService.Record("Geo label cancelled.");
            commandCompleted?.Invoke();
            return;
        }

        // The dialog's own option map is stored under geo_label, rather than result.Options, so
        // the next Geo label opens with these values.
        SidecarStore.StoreValueSet(document.NodSidecarData, "geo_label", dialog.BuildOptionMap(), true);
        // The interactive GeoLabelCommand is only started here, and commandCompleted is raised
        // right after the command starts rather than when it finishes.
        cadInputController.StartCommand(new GeoLabelCommand(Engine, CommandLineService, result.Options), CadToolKind.Clear2, false);
        RefreshViewState();
        commandCompleted?.Invoke();
    }

    /// <summary>
    /// The caller supplies the function that shows the dialog, and ShowGeodeticEngineerInfoAsync
    /// passes ShowGeodeticEngineerInfoDialogAsync. The stored geodetic_engineer_info set is turned
    /// into a profile, and an accepted dialog replaces that set.
    /// </summary>
    private async Task RunGeodeticEngineerInfoDialogAsync(Func<GeodeticEngineerInfoDialogViewModel, Task<bool>> showDialog)
    {
        CadOpenDocument document = documentService.ActiveDocument;
        GeodeticEngineerProfile profile = GeodeticEngineerProfile.FromDictionary(SidecarStore.CollectStringValues(document.NodSidecarData, "geodetic_engineer_info"));
        GeodeticEngineerInfoDialogViewModel dialog = new GeodeticEngineerInfoDialogViewModel(profileStore, profile);
        // The log gets only the profile count and whether a name is present, not the profile's
        // values.
        AppLogger.WriteLog($"[setup-info] dialog-open profiles={dialog.ProfileNames.Count} hasName={!string.IsNullOrWhiteSpace(profile.Name)}");
        bool accepted = await showDialog(dialog);
        AppLogger.WriteLog($"[setup-info] dialog-close dialogResult={accepted}");
        if (!accepted)
        {
            CommandLineService.Record("Geodetic engineer information setup cancelled.");
            commandCompleted?.Invoke();
            return;
        }

        Dictionary<string, string> values = dialog.CopyCurrentProfile().ToDictionary();
        // These two keys are written after the profile's keys, so they replace any entries of the
        // same name. The "O" format writes the UTC time as an ISO 8601 round-trip string with its
        // offset.
        values["status"] = "geodetic_engineer_info";
        values["collected_at_utc"] = DateTimeOffset.UtcNow.ToString("O");
        SidecarStore.StoreValueSet(document.NodSidecarData, "geodetic_engineer_info", values, true);
        // The document is marked dirty so the stored set counts as an unsaved change, and the
        // active document is refreshed after that.
        Engine.MarkDirty();
        documentService.RefreshActiveDocument();
        CommandLineService.Record("Geodetic engineer information saved. Stamp title block fields and NOD geodeticEngineer metadata are active.");
        RefreshViewState();
        commandCompleted?.Invoke();
    }

    internal async Task ShowGeodeticEngineerInfoAsync()
    {
        await RunGeodeticEngineerInfoDialogAsync(ShowGeodeticEngineerInfoDialogAsync);
    }

    private async Task ShowGeographicCalculatorAsync()
    {
        CommandLineService.Record("Opening geographic calculator.");
        // The dialog gets callbacks for picking a batch file, showing messages and recording to
        // the command line. Nothing from it is stored in the sidecar.
        GeoCalcDialogViewModel dialog = new GeoCalcDialogViewModel(PickGeoCalcBatchFileAsync, ShowMessageAsync, CommandLineService.Record);
        await ShowGeographicCalculatorDialogAsync(dialog);
        CommandLineService.Record("Geographic calculator closed.");
        commandCompleted?.Invoke();
    }

    private async Task ShowGnssNetworkAsync(int workspaceTabIndex)
    {
        CadOpenDocument document = documentService.ActiveDocument;
        // The project is loaded from the sidecar together with the drawing name and document path,
        // and the same object goes to the dialog and then to the final save.
        GnssProject project = gnssProjectStore.LoadProject(document.NodSidecarData, document.DrawingName, GetDocumentPath(document));

        // The tab index passes through ClampTabIndex before it selects the workflow. The request
        // callbacks let the open dialog save, insert into CAD and run CAD actions itself.
        GnssNetworkViewModel viewModel = new GnssNetworkViewModel(project)
        {
            SelectedWorkflowIndex = GnssWorkspaceTabs.ClampTabIndex(workspaceTabIndex),
            RequestSaveProjectAsync = SaveGnssProjectAsync,
            RequestSaveProjectFileAsync = SaveGnssProjectFileAsync,
            RequestInsertToCadAsync = ImportGnssProject,
            RequestCadActionAsync = ExecuteProjectActionAsync,
        };

        CommandLineService.Record("Opening GNSS network. " + GnssWorkspaceTabs.GetTabTitle(workspaceTabIndex));
        await ShowGnssNetworkDialogAsync(viewModel);
        // The project is handed to SaveGnssProjectAsync after the dialog closes whatever way it was
        // closed; this path never calls commandCompleted.
        await SaveGnssProjectAsync(project);
        RefreshViewState();
        redrawRequested?.Invoke();
    }

    private async Task ShowGridConvergenceAsync()
    {
        if (documentService.OpenDocuments.Count == 0)
        {
            CommandLineService.Record("Grid convergence correction requires an open drawing.");
            commandCompleted?.Invoke();
            return;
        }

        CommandLineService.Record("Grid convergence correction.");
        CadOpenDocument document = documentService.ActiveDocument;
        // The stored grid_convergence values seed the dialog, so a second run starts from the last
        // stored settings.
        Dictionary<string, string> dictionary = SidecarStore.CollectStringValues(document.NodSidecarData, "grid_convergence");
        GridConvergenceDialogViewModel gridConvergenceDialog = new GridConvergenceDialogViewModel(dictionary);
        GridConvergenceDialogResult result = await ShowGridConvergenceDialogAsync(gridConvergenceDialog);
        // Calculate runs the calculator on the dialog's settings and base point, puts the result in
        // the dialog and shows it again. A base point that does not parse, or settings the
        // calculator rejects, leave the result empty and put the text or the calculator's message
        // in the status.
        while (result?.Action == GridConvergenceDialogAction.Calculate)
        {
            ApmGridConvergenceResult? convergence = null;
            // The status is cleared on each pass so that a message from an earlier calculation
            // does not linger.
            gridConvergenceDialog.StatusText = string.Empty;
            // Parsing uses the invariant culture with NumberStyles.Float, which has no thousands
            // separator. For example, "12,5" fails and that text itself becomes the status.
            if (!double.TryParse(gridConvergenceDialog.BasePointEasting, NumberStyles.Float, CultureInfo.InvariantCulture, out double easting))
                gridConvergenceDialog.StatusText = gridConvergenceDialog.BasePointEasting;
            else if (!double.TryParse(gridConvergenceDialog.BasePointNorthing, NumberStyles.Float, CultureInfo.InvariantCulture, out double northing))
                gridConvergenceDialog.StatusText = gridConvergenceDialog.BasePointNorthing;
            else
            {
                try
                {
                    // The base point is given an elevation of 0.
                    convergence = new GridConvergenceCalculator().Calculate(BuildGridConvergenceSettings(gridConvergenceDialog), new ScPoint(easting, northing, 0d));
                }
                catch (InvalidOperationException ex)
                {
                    // Only InvalidOperationException is turned into a status message, and any
                    // other exception leaves the command.
                    gridConvergenceDialog.StatusText = ex.Message;
                }
            }

            // Each value is shown with six decimals, so 0.5 becomes "0.500000". With no result,
            // all four fields are emptied rather than left holding the previous calculation.
            gridConvergenceDialog.LatitudeUsed = convergence?.LatitudeUsedDeg.ToString("F6", CultureInfo.InvariantCulture) ?? string.Empty;
            gridConvergenceDialog.LongitudeUsed = convergence?.LongitudeUsedDeg.ToString("F6", CultureInfo.InvariantCulture) ?? string.Empty;
            gridConvergenceDialog.Convergence = convergence?.ConvergenceDeg.ToString("F6", CultureInfo.InvariantCulture) ?? string.Empty;
            gridConvergenceDialog.AppliedRotation = convergence?.AppliedRotationDeg.ToString("F6", CultureInfo.InvariantCulture) ?? string.Empty;
            result = await ShowGridConvergenceDialogAsync(gridConvergenceDialog);
        }

        // A closed dialog (null) and Cancel are handled alike, and nothing is stored for either.
        if (result == null || result.Action == GridConvergenceDialogAction.Cancel)
        {
            CommandLineService.Record("Grid convergence correction was closed without applying.");
            commandCompleted?.Invoke();
            return;
        }

        // The dialog's exported settings are stored together with the status, the action's enum
        // name, such as "SaveOnly", and a UTC timestamp. This covers every action that reaches
        // here, None included.
        Dictionary<string, string> values = new Dictionary<string, string>(gridConvergenceDialog.ExportSettings(), StringComparer.OrdinalIgnoreCase)
        {
            ["status"] = "provided",
            ["action"] = result.Action.ToString(),
            ["collected_at_utc"] = DateTimeOffset.UtcNow.ToString("O"),
        };
        SidecarStore.StoreValueSet(document.NodSidecarData, "grid_convergence", values, true);

        // Only ApplyToImportedGeometry does more than record a message, since it awaits
        // OpenTiePointDatabaseAsync. An action not listed records nothing here.
        switch (result.Action)
        {
            case GridConvergenceDialogAction.SaveOnly:
                CommandLineService.Record("Grid convergence correction saved. External GIS, NOD, or natural-coordinate geometry was not changed.");
                break;

            case GridConvergenceDialogAction.ApplyToImportedGeometry:
                CommandLineService.Record("Grid convergence correction scheduled after loading the imported CAD geometry.");
                await OpenTiePointDatabaseAsync();
                break;

            case GridConvergenceDialogAction.None:
                CommandLineService.Record("No grid convergence correction requested. Document marked as no.");
                break;

            case GridConvergenceDialogAction.ApplyToSidecarGeometry:
                CommandLineService.Record("Grid convergence correction scheduled after loading geometry saved in the current NOD sidecar.");
                break;

            case GridConvergenceDialogAction.ApplyToSelectedGeometry:
                CommandLineService.Record("Grid convergence correction scheduled for the selected geometry extraction.");
                break;

            case GridConvergenceDialogAction.KeepGnssPreprocessOpen:
                CommandLineService.Record("GNSS network preprocess remains open for grid convergence correction.");
                break;
        }

        RefreshViewState();
        commandCompleted?.Invoke();
    }

    /// <summary>
    /// The dialog's five zones and the calculator's five zones are in the same order. Numbers
    /// that do not parse become 0, so an unusable plane scale gets the calculator's own message.
    /// </summary>
    private static ApmGridConvergenceSettings BuildGridConvergenceSettings(GridConvergenceDialogViewModel dialog)
    {
        // Text that fails to parse becomes 0 rather than an error. For example, "abc" gives 0 and
        // "1e3" gives 1000.
        static double Parse(string text) => double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out double value) ? value : 0d;
        ApmGridConvergenceSettings settings = new ApmGridConvergenceSettings
        {
            Zone = ZoneCatalog.ZoneAt(dialog.ZoneOptions.IndexOf(dialog.SelectedZone)).ZoneName,
            TiePointDescription = dialog.TiePointDescription,
            TiePointProjection = dialog.TiePointProjection,
            TiePointNorthing = Parse(dialog.TiePointNorthing),
            TiePointEasting = Parse(dialog.TiePointEasting),
            TiePointLatitudeDeg = Parse(dialog.TiePointLatitude),
            TiePointLongitudeDeg = Parse(dialog.TiePointLongitude),
            MetersPerSecondLatitude = Parse(dialog.MetersPerSecondLatitude),
            MetersPerSecondLongitude = Parse(dialog.MetersPerSecondLongitude)
        };
        // These two flags only set their properties when true, and otherwise the settings keep
        // their initial values.
        if (dialog.IsPlaneCoordinateSystem)
            settings.DrawingCoordinateSystem = StringTable.ZD();
        if (dialog.IsGridToTrue)
            settings.RotationDirection = StringTable.bol();
        return settings;
    }

    private async Task ImportDwgDxfModelSpaceAsync()
    {
        // The source name is appended to "Importing ", and the cancel message is recorded if no
        // file is chosen.
        await RunImportDwgDxfDialogAsync("DWG/DXF modeling space.", "Import cancelled.");
    }

    private async Task RunImportDwgDxfDialogAsync(string sourceName, string cancelMessage)
    {
        CommandLineService.Record("Importing " + sourceName);
        // The dialog gets the importer, the active document's directory, both stores and
        // PostCommandLineMessage for reporting while it is open.
        ImportDwgDxfDialogViewModel importDialog = new ImportDwgDxfDialogViewModel(cadEntityImporter, GetActiveDocumentDirectory(), settingsStore, projectStorage, PostCommandLineMessage);
        CommandLineService.Record("DWG/DXF root settings: Model space only. Layout and paper space will not be imported.");
        CommandLineService.Record("Selected folder: " + importDialog.FolderPath);
        CommandLineService.Record($"Selected DWG/DXF files: {importDialog.CadFileCount}");
        ImportDwgDxfDialogResult result = await ShowImportDwgDxfDialogAsync(importDialog);
        // A missing result or a blank file path counts as cancelled. The folder and file count are
        // recorded again so the log shows them as they stood when the dialog closed.
        if (result == null || string.IsNullOrWhiteSpace(result.FilePath))
        {
            CommandLineService.Record("Selected folder: " + importDialog.FolderPath);
            CommandLineService.Record($"Selected DWG/DXF files: {importDialog.CadFileCount}");
            CommandLineService.Record(cancelMessage);
            commandCompleted?.Invoke();
            return;
        }

        CommandLineService.Record("Selected folder: " + importDialog.FolderPath);
        CommandLineService.Record($"Selected DWG/DXF files: {importDialog.CadFileCount}");
        CommandLineService.Record("Selected file: " + result.FilePath);
        // Mode compared to the enum's default (zero) value picks OpenDocumentAsync; every other mode
        // goes through ImportFileAsync.
        if (result.Mode == default(ImportDwgDxfDialogMode))
        {
            // Neither branch raises commandCompleted in this method.
            await OpenDocumentAsync(result.FilePath, null, default);
        }
        else
        {
            await ImportFileAsync(result.FilePath);
        }
    }
}
