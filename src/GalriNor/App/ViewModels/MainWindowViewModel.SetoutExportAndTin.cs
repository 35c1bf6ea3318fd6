/*
 * Handles the set-out point export dialog and the TIN surface options, plus a few helpers for
 * importing files. When the export dialog opens, its fields are filled from values saved in the
 * document's sidecar section. The output folder is chosen from a fallback chain and the file name
 * from a fixed pattern. The chosen options are then written back to app settings and to the
 * sidecar. Both apply methods follow the same order: store the sidecar value set, mark the engine
 * dirty, refresh the active document, then refresh view state. Survey points from the drawing's
 * entities are filtered to tinable ones for group lists and TIN input.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using CadImport;
using ParcelImport;
using Platform;
using Subdivision;
using GalriNor.App.CAD.Services;
using GalriNor.App.Models;
using GalriNor.App.Models.Survey;
using GalriNor.App.Services.Parcel;
using GalriNor.App.Services.Setout;
using GalriNor.App.Services.Shell;
using GalriNor.App.Services.Terrain;

namespace GalriNor.App.ViewModels;

public sealed partial class MainWindowViewModel : ViewModelBase
{
    /// <summary>
    /// Checks a path before it is handed to an editor. Blank input, a path that Path.GetFullPath
    /// rejects, or a file that is not on disk each return false with a user-facing message in
    /// error. On success normalizedPath holds the absolute form.
    /// </summary>
    private static bool TryResolveExistingFile(string filePath, out string normalizedPath, out string error)
    {
        // Cleared first so that every failure branch leaves it empty, as an out parameter must be
        // assigned on all paths.
        normalizedPath = string.Empty;
        if (string.IsNullOrWhiteSpace(filePath))
        {
            error = "Enter the saved export file before opening it with a text editor.";
            return false;
        }

        try
        {
            normalizedPath = Path.GetFullPath(filePath);
        }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException)
        {
            error = "Enter a valid export file path.";
            return false;
        }

        if (!File.Exists(normalizedPath))
        {
            error = $"The export file could not be found: {normalizedPath}";
            return false;
        }

        error = string.Empty;
        return true;
    }

    /// <summary>
    /// Launches the file itself through the shell's file association, not its folder. All work runs
    /// synchronously and each outcome is wrapped in an already-completed Task. Blank, invalid and
    /// missing paths fail before any process is started.
    /// </summary>
    private static Task<FileExplorerLaunchResult> OpenFileInExplorerAsync(string filePath)
    {
        if (string.IsNullOrWhiteSpace(filePath))
        {
            return Task.FromResult(FileExplorerLaunchResult.CreateFailure("Enter the file path to reveal in Explorer.", null));
        }

        string normalizedFile;
        try
        {
            normalizedFile = Path.GetFullPath(filePath);
        }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException)
        {
            return Task.FromResult(FileExplorerLaunchResult.CreateFailure("Enter a valid file path.", ex));
        }

        if (!File.Exists(normalizedFile))
        {
            return Task.FromResult(FileExplorerLaunchResult.CreateFailure("The file could not be found.", null));
        }

        try
        {
            // UseShellExecute is what lets a non-executable document open in its associated
            // application. When GetDirectoryName returns null, for example for a root path, the
            // working directory falls back to the current directory.
            var startInfo = new ProcessStartInfo(normalizedFile)
            {
                UseShellExecute = true,
                WorkingDirectory = Path.GetDirectoryName(normalizedFile) ?? Environment.CurrentDirectory
            };
            // A null Process counts as failure. On success the result carries the file's
            // containing folder along with the message.
            return Task.FromResult(Process.Start(startInfo) is not null
                ? new FileExplorerLaunchResult(true, $"Opened {normalizedFile}", Path.GetDirectoryName(normalizedFile), null)
                : FileExplorerLaunchResult.CreateFailure("Unable to open the file.", null));
        }
        catch (Exception ex)
        {
            // Any launch exception, such as a missing file association, is returned inside the
            // result instead of being thrown to the caller.
            return Task.FromResult(FileExplorerLaunchResult.CreateFailure("Unable to open the file.", ex));
        }
    }

    /// <summary>
    /// Fills the dialog from the last saved sidecar values. A missing or unparseable mode falls
    /// back to All, a missing start point to "1", and a missing end point to empty. Decimal places
    /// come from the document's Preferences section, not from this sidecar section.
    /// </summary>
    private ExportSetoutPointsDialogViewModel CreateExportSetoutPointsDialog(CadOpenDocument activeDoc, IReadOnlyDictionary<string, string> sidecarSection)
    {
        // Parsing ignores case, so a stored "range" still selects ExportSetoutPointsMode.Range.
        var mode = sidecarSection.TryGetValue(ExportSetoutPointsSidecarKeys.ExportMode, out var modeValue)
            && Enum.TryParse(modeValue, ignoreCase: true, out ExportSetoutPointsMode parsedMode)
            ? parsedMode
            : ExportSetoutPointsMode.All;
        // The path is built with the range 1 to int.MaxValue, so no range suffix is added even in
        // Range mode. A saved path keeps only its folder and gets a freshly built file name.
        // Without a saved path, a unique default path is resolved instead.
        return new ExportSetoutPointsDialogViewModel
        {
            Mode = mode,
            StartPoint = sidecarSection.TryGetValue(ExportSetoutPointsSidecarKeys.StartPoint, out var startPoint) ? startPoint : "1",
            EndPoint = sidecarSection.TryGetValue(ExportSetoutPointsSidecarKeys.EndPoint, out var endPoint) ? endPoint : string.Empty,
            DecimalPlaces = GetDecimalPlaces(activeDoc).ToString(System.Globalization.CultureInfo.InvariantCulture),
            OutputFilePath = sidecarSection.TryGetValue(ExportSetoutPointsSidecarKeys.OutputFilePath, out var outputFilePath) && !string.IsNullOrWhiteSpace(outputFilePath)
                ? BuildExportFilePath(outputFilePath, activeDoc, mode, 1, int.MaxValue)
                : ResolveExportSetoutOutputPath(activeDoc, sidecarSection, mode, 1, int.MaxValue),
            PickOutputFileAsync = PickExportSetoutPointsFileAsync
        };
    }

    /// <summary>
    /// Persists a confirmed export. The folder is remembered in app settings and saved immediately,
    /// and the sidecar section is replaced (final argument true). The engine is then marked dirty
    /// so the document save includes the new section, and the document is refreshed before the
    /// view.
    /// </summary>
    private void ApplyExportSetoutPoints(CadOpenDocument activeDoc, ExportSetoutPointsDialogResult result, string ruleSetDisplayName)
    {
        // For a bare file name GetDirectoryName gives an empty result, and the previously
        // remembered folder is left unchanged.
        var exportDirectory = Path.GetDirectoryName(result.OutputFilePath);
        if (!string.IsNullOrWhiteSpace(exportDirectory))
        {
            appSettings.LastSetoutExportFolder = exportDirectory;
            settingsStore.Save(appSettings);
        }

        SidecarStore.StoreValueSet(
            activeDoc.NodSidecarData,
            SetoutExportSidecarService.ExportSetoutPointsSectionName,
            BuildExportSetoutPointsMetadata(result, ruleSetDisplayName),
            true);

        Engine.MarkDirty();
        documentService.RefreshActiveDocument();
        RefreshViewState();
    }

    private static Dictionary<string, string> BuildExportSetoutPointsMetadata(ExportSetoutPointsDialogResult result, string ruleSetDisplayName)
    {
        // Keys compare case-insensitively. Numbers are written with the invariant culture so they
        // read back the same under any locale. An open-ended EndPoint (int.MaxValue) is stored as
        // an empty string, which CreateExportSetoutPointsDialog reads back as an empty end field.
        // The timestamp uses the "O" round-trip format.
        var values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            [SetoutExportSidecarService.MetaProviderKey] = SetoutExportSidecarService.MetaProviderValue,
            [SetoutExportSidecarService.MetaSchemaKey] = SetoutExportSidecarService.ExportSetoutPointsSectionName,
            [SetoutExportSidecarService.MetaSchemaVersionKey] = SetoutExportSidecarService.MetaSchemaVersionValue,
            [SetoutExportSidecarService.MetaContractVersionKey] = SetoutExportSidecarService.MetaContractVersionValue,
            [ExportSetoutPointsSidecarKeys.ExportMode] = result.Mode.ToString(),
            [ExportSetoutPointsSidecarKeys.StartPoint] = result.StartPoint.ToString(System.Globalization.CultureInfo.InvariantCulture),
            [ExportSetoutPointsSidecarKeys.EndPoint] = result.EndPoint == int.MaxValue ? string.Empty : result.EndPoint.ToString(System.Globalization.CultureInfo.InvariantCulture),
            [ExportSetoutPointsSidecarKeys.OutputFilePath] = result.OutputFilePath,
            [ExportSetoutPointsSidecarKeys.OutputDirectory] = Path.GetDirectoryName(result.OutputFilePath) ?? string.Empty,
            [ExportSetoutPointsSidecarKeys.OpenWithEditorOnSave] = "true",
            [ExportSetoutPointsSidecarKeys.OpenOutputFolder] = "false",
            [ExportSetoutPointsSidecarKeys.DecimalPlaces] = result.DecimalPlaces.ToString(System.Globalization.CultureInfo.InvariantCulture),
            [ExportSetoutPointsSidecarKeys.UpdateSidecarPointLabels] = "true",
            [ExportSetoutPointsSidecarKeys.RevealOutputFolder] = "false",
            [SetoutExportSidecarService.MetaProducerModuleKey] = SetoutExportSidecarService.MetaProducerModuleValue,
            [ExportSetoutPointsSidecarKeys.Consumer] = ExportSetoutPointsSidecarKeys.ConsumerValue,
            [ExportSetoutPointsSidecarKeys.CoordinateStatus] = ExportSetoutPointsSidecarKeys.CoordinateStatusValue,
            ["meta:section"] = SetoutExportSidecarService.ExportSetoutPointsSectionName,
            [ExportSetoutPointsSidecarKeys.LastRuleSet] = ruleSetDisplayName,
            [ExportSetoutPointsSidecarKeys.ExportedAtUtc] = DateTimeOffset.UtcNow.ToString("O")
        };

        return values;
    }

    /// <summary>
    /// Builds the default name "&lt;base&gt;_Setout_Points[_start-end].prc" inside the default
    /// folder and makes it unique. For example, Lot12.dwg in Range mode from 5 to 20 gives
    /// Lot12_Setout_Points_5-20.prc, or Lot12_Setout_Points_5-20_1.prc if that file already exists.
    /// </summary>
    private string ResolveExportSetoutOutputPath(CadOpenDocument activeDoc, IReadOnlyDictionary<string, string> values, ExportSetoutPointsMode mode, int startPoint, int endPoint)
    {
        // If sanitizing leaves nothing usable, the name falls back to "Survey".
        var baseName = SanitizeFileName(GetDocumentBaseName(activeDoc));
        if (string.IsNullOrWhiteSpace(baseName))
        {
            baseName = "Survey";
        }

        // The suffix is added only in Range mode with a bounded end, because int.MaxValue marks an
        // open-ended range.
        var rangeSuffix = mode == ExportSetoutPointsMode.Range && endPoint != int.MaxValue
            ? $"_{startPoint}-{endPoint}"
            : string.Empty;

        return GetUniqueFilePath(Path.Combine(ResolveDefaultExportFolder(values, activeDoc), $"{baseName}_Setout_Points{rangeSuffix}.prc"));
    }

    /// <summary>
    /// Uses the folder of the given file when it has one. An empty path or a bare file name falls
    /// through to the default chain, which is called without sidecar values.
    /// </summary>
    private string ResolveExportFolder(string outputFilePath, CadOpenDocument activeDoc)
    {
        if (!string.IsNullOrWhiteSpace(outputFilePath))
        {
            var directory = Path.GetDirectoryName(outputFilePath);
            if (!string.IsNullOrWhiteSpace(directory))
            {
                return directory;
            }
        }

        return ResolveDefaultExportFolder(null, activeDoc);
    }

    /// <summary>
    /// Candidates are tried in this order: the open .dwg's folder, the sidecar's saved directory,
    /// the last export folder from settings, the projects root (only when IsUnsupportedEnvironment
    /// is true), Documents, then Desktop. The first one that GetFullPath accepts is returned, and
    /// whether it exists is not checked. Null or empty candidates, such as a special folder that is
    /// unavailable, are skipped.
    /// </summary>
    private string ResolveDefaultExportFolder(IReadOnlyDictionary<string, string>? values, CadOpenDocument activeDoc)
    {
        var sidecarDirectory = values is not null && values.TryGetValue(ExportSetoutPointsSidecarKeys.OutputDirectory, out var savedDirectory)
            ? savedDirectory
            : null;

        foreach (var candidate in new[]
        {
            GetDwgFolder(activeDoc),
            sidecarDirectory,
            appSettings.LastSetoutExportFolder,
            IsUnsupportedEnvironment() ? StorageBootstrapper.DefaultProjectsRoot : null,
            Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
            Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory)
        })
        {
            if (TryGetFullFolderPath(candidate, out var normalized))
            {
                return normalized;
            }
        }

        // Reached only when every candidate is blank or invalid.
        return Environment.CurrentDirectory;
    }

    /// <summary>
    /// Keeps the directory of the saved path but replaces its file name with the standard pattern.
    /// Unlike ResolveExportSetoutOutputPath, it does not add a uniqueness suffix. A path with no
    /// directory part is returned unchanged.
    /// </summary>
    private static string BuildExportFilePath(string outputFilePath, CadOpenDocument activeDoc, ExportSetoutPointsMode mode, int startPoint, int endPoint)
    {
        var directory = Path.GetDirectoryName(outputFilePath);
        if (string.IsNullOrWhiteSpace(directory))
        {
            return outputFilePath;
        }

        var baseName = SanitizeFileName(GetDocumentBaseName(activeDoc));
        if (string.IsNullOrWhiteSpace(baseName))
        {
            baseName = "Survey";
        }

        var rangeSuffix = mode == ExportSetoutPointsMode.Range && endPoint != int.MaxValue
            ? $"_{startPoint}-{endPoint}"
            : string.Empty;

        var fileName = baseName + "_Setout_Points" + rangeSuffix + ".prc";

        return Path.Combine(directory, fileName);
    }

    /// <summary>
    /// Takes the name from FilePath, or from BridgeSourceFilePath when FilePath is null. An invalid
    /// path, or one without a file name, falls back to DrawingName.
    /// </summary>
    private static string GetDocumentBaseName(CadOpenDocument activeDoc)
    {
        var filePath = activeDoc.FilePath ?? activeDoc.BridgeSourceFilePath;
        if (!string.IsNullOrWhiteSpace(filePath))
        {
            try
            {
                var fileNameWithoutExtension = Path.GetFileNameWithoutExtension(filePath);
                if (!string.IsNullOrWhiteSpace(fileNameWithoutExtension))
                {
                    return fileNameWithoutExtension;
                }
            }
            catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException)
            {
            }
        }

        return activeDoc.DrawingName;
    }

    /// <summary>
    /// Returns a folder only for a document whose FilePath ends in .dwg, case-insensitively.
    /// Unsaved or non-DWG documents yield null so the fallback chain moves on.
    /// </summary>
    private static string GetDwgFolder(CadOpenDocument activeDoc)
    {
        if (string.IsNullOrWhiteSpace(activeDoc.FilePath) || !Path.GetExtension(activeDoc.FilePath).Equals(".dwg", StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }

        var directory = Path.GetDirectoryName(activeDoc.FilePath);
        if (!string.IsNullOrWhiteSpace(directory))
        {
            return directory;
        }

        return null;
    }

    /// <summary>
    /// Unlike GetDwgFolder, this accepts any extension and also falls back to BridgeSourceFilePath.
    /// </summary>
    private static string GetDocumentFolderOrNull(CadOpenDocument activeDoc)
    {
        var filePath = activeDoc.FilePath ?? activeDoc.BridgeSourceFilePath;
        if (string.IsNullOrWhiteSpace(filePath))
        {
            return null;
        }

        return Path.GetDirectoryName(filePath);
    }

    /// <summary>
    /// Only normalizes the path. A true result does not mean the folder exists.
    /// </summary>
    private static bool TryGetFullFolderPath(string folderPath, out string normalizedPath)
    {
        normalizedPath = string.Empty;
        if (string.IsNullOrWhiteSpace(folderPath))
        {
            return false;
        }

        try
        {
            normalizedPath = Path.GetFullPath(folderPath);
            return true;
        }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException)
        {
            return false;
        }
    }

    /// <summary>
    /// Reads PrecLinear from the Preferences sidecar section. A missing or non-integer value gives
    /// 2, and anything else is clamped to the range 0 to 8, so 12 becomes 8 and -1 becomes 0.
    /// </summary>
    private static int GetDecimalPlaces(CadOpenDocument activeDoc)
    {
        if (!SidecarStore.CollectStringValues(activeDoc.NodSidecarData, "Preferences").TryGetValue("PrecLinear", out var decimalPlacesText)
            || !int.TryParse(decimalPlacesText, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out var decimalPlaces))
        {
            return 2;
        }

        return Math.Clamp(decimalPlaces, 0, 8);
    }

    /// <summary>
    /// Appends _1, _2 and so on before the extension until a name is free. For example, if A.prc
    /// and A_1.prc both exist, the result is A_2.prc. A blank or non-existent path is returned as
    /// is.
    /// </summary>
    private static string GetUniqueFilePath(string filePath)
    {
        if (string.IsNullOrWhiteSpace(filePath) || !File.Exists(filePath))
        {
            return filePath;
        }

        var directory = Path.GetDirectoryName(filePath);
        var fileNameWithoutExtension = Path.GetFileNameWithoutExtension(filePath);
        var extension = Path.GetExtension(filePath);

        var attempt = 1;
        string candidate;
        do
        {
            candidate = string.IsNullOrWhiteSpace(directory)
                ? $"{fileNameWithoutExtension}_{attempt}{extension}"
                : Path.Combine(directory, $"{fileNameWithoutExtension}_{attempt}{extension}");
            attempt++;
        }
        while (File.Exists(candidate));

        return candidate;
    }

    /// <summary>
    /// Starts the point import with no workflow state, so the dialog opens with its own defaults.
    /// </summary>
    public Task ImportFileAsync()
    {
        return ImportOneProcessPointsAsync(null);
    }

    /// <summary>
    /// Same import entry, but carries one-process workflow state into the dialog.
    /// </summary>
    private Task ImportFileOverload(OneProcessWorkflowImportFileState? workflowState)
    {
        return ImportOneProcessPointsAsync(workflowState);
    }

    /// <summary>
    /// Copies workflow state into the import dialog. The label flags and DefineParcel are copied as
    /// given. A parcel type is selected only when its mapped name matches one of the dialog's
    /// offered types case-insensitively, and the dialog's own spelling of that type is used.
    /// </summary>
    internal static void ApplyImportFileState(ImportFileDialogViewModel viewModel, OneProcessWorkflowImportFileState state)
    {
        SetIfPresent(state.TextFilePath, value => viewModel.FilePath = value);
        SetIfPresent(state.DataSource, value => viewModel.DataSource = value);

        viewModel.LabelParcelNumber = state.LabelParcelNumber;
        viewModel.LabelSurveyNumber = state.LabelSurveyNumber;
        viewModel.LabelClaimant = state.LabelClaimant;
        viewModel.DefineParcel = state.DefineParcel;

        var detectedType = MapParcelType(state.ParcelType);
        if (!string.IsNullOrWhiteSpace(detectedType) && viewModel.ParcelTypes.Any(type => type.Equals(detectedType, StringComparison.OrdinalIgnoreCase)))
        {
            viewModel.SelectedParcelType = viewModel.ParcelTypes.First(type => type.Equals(detectedType, StringComparison.OrdinalIgnoreCase));
        }
    }

    /// <summary>
    /// Maps display labels to parcel type identifiers using case-sensitive string equality after
    /// trimming. Site is compared against its identifier directly. Unrecognized text passes through
    /// trimmed, and null becomes empty.
    /// </summary>
    private static string MapParcelType(string? parcelType)
    {
        var normalized = parcelType?.Trim();
        return normalized switch
        {
            var type when type == ParcelTypeLabels.Parcel => ParcelTypes.Parcel,
            var type when type == ParcelTypeLabels.Path => ParcelTypes.Path,
            var type when type == ParcelTypeLabels.Control => ParcelTypes.Control,
            var type when type == ParcelTypeLabels.Topo => ParcelTypes.Topo,
            var type when type == ParcelTypeLabels.TieLine => ParcelTypes.TieLine,
            var type when type == ParcelTypes.Site => ParcelTypes.Site,
            _ => parcelType?.Trim() ?? string.Empty
        };
    }

    /// <summary>
    /// The mode arrives as text and is parsed into a SelectionMode before the options are built,
    /// together with the layers and the minimum area from the dialog.
    /// </summary>
    private static ScMultiBPolyOptions CreateMultiBPolyOptions(ScMultiBPolyDialogResult result)
    {
        SelectionMode selectionMode;
        BoundaryPolylineBuilder.TryParseMode(result.Mode, out selectionMode);
        return new ScMultiBPolyOptions(selectionMode, result.SourceLayer, result.OutputLayerName, result.MinAreaThreshold);
    }

    /// <summary>
    /// Asks about unsaved changes for whichever document is active at the time of the call.
    /// </summary>
    private Task<SaveChangesChoice> ConfirmSaveChanges()
    {
        var activeDoc = documentService.ActiveDocument;
        return ConfirmSaveChangesAsync(activeDoc);
    }

    /// <summary>
    /// Lists the point groups of tinable survey points, with duplicates removed and sorting done
    /// case-insensitively. Distinct keeps the first spelling it meets, so "Topo" and "TOPO" appear
    /// once, in the spelling found first. Entities that are not survey points are dropped.
    /// </summary>
    private List<string> GetSurveyPointGroups()
    {
        return Engine.Entities
            .Select(entity => TinSurfaceService.TryGetSurveyPoint(entity, out var point) ? point : null)
            .Where(point => point is not null && point.Tinable)
            .Select(point => point!.PointGroup)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(group => group, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    /// <summary>
    /// Creates a new TinSurfaceService for each call. Blank surface names are dropped, and the rest
    /// are deduplicated and sorted case-insensitively.
    /// </summary>
    private List<string> GetTinSurfaceNames()
    {
        return new TinSurfaceService().GetTinSurfaces(Engine)
            .Select(surface => surface.Surface.Name)
            .Where(name => !string.IsNullOrWhiteSpace(name))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(name => name, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    /// <summary>
    /// A blank pointGroup selects every tinable survey point. Otherwise only points whose group
    /// matches case-insensitively are converted to TinPoint.
    /// </summary>
    private static List<TinPoint> CollectTinPoints(CadDrawing drawing, string pointGroup)
    {
        var points = new List<TinPoint>();
        foreach (var entity in drawing.Entities)
        {
            if (TinSurfaceService.TryGetSurveyPoint(entity, out var surveyPoint) && surveyPoint != null && surveyPoint.Tinable)
            {
                if (string.IsNullOrWhiteSpace(pointGroup) || surveyPoint.PointGroup.Equals(pointGroup, StringComparison.OrdinalIgnoreCase))
                {
                    points.Add(surveyPoint.ToTinPoint());
                }
            }
        }

        return points;
    }

    /// <summary>
    /// Follows the same sidecar-store, mark-dirty and refresh order as ApplyExportSetoutPoints, but
    /// does not touch app settings.
    /// </summary>
    private void ApplyGenerateTinSurface(CadOpenDocument activeDoc, GenerateTinSurfaceDialogResult dialogResult, string ruleSetDisplayName)
    {
        SidecarStore.StoreValueSet(
            activeDoc.NodSidecarData,
            TinSurfaceSidecarService.CreateTinSurfaceSectionName,
            BuildGenerateTinSurfaceMetadata(dialogResult, ruleSetDisplayName),
            true);

        Engine.MarkDirty();
        documentService.RefreshActiveDocument();
        RefreshViewState();
    }

    /// <summary>
    /// The selection scope is stored as "manual" or "pointGroup", and a null point group is stored
    /// as an empty string. The timestamp uses the "O" round-trip format.
    /// </summary>
    private static Dictionary<string, string> BuildGenerateTinSurfaceMetadata(GenerateTinSurfaceDialogResult dialogResult, string ruleSetDisplayName)
    {
        var values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["meta:schema"] = TinSurfaceSidecarService.CreateTinSurfaceSectionName,
            [TinSurfaceSidecarService.MetaProducerModuleKey] = "SeltaNo.Desktop",
            ["tinName"] = dialogResult.TinName,
            ["layerName"] = dialogResult.LayerName,
            ["meshType"] = dialogResult.MeshType.ToString(),
            ["selectionScope"] = dialogResult.UseManualSelection ? "manual" : "pointGroup",
            ["pointGroup"] = dialogResult.SelectedPointGroup ?? string.Empty,
            ["meta:section"] = TinSurfaceSidecarService.CreateTinSurfaceSectionName,
            [ExportSetoutPointsSidecarKeys.LastRuleSet] = ruleSetDisplayName,
            ["exportedAtUtc"] = DateTimeOffset.UtcNow.ToString("O")
        };

        return values;
    }
}
