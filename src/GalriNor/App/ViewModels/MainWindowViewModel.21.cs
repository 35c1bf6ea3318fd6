using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Threading;
using Collections;
using Localization;
using Platform;
using GalriNor.App.CAD.Entities;
using GalriNor.App.CAD.Models;
using GalriNor.App.CAD.Services;
using GalriNor.App.Services.Terrain;
using GalriNor.App.Models;
using GalriNor.App.Models.Survey;
using TiePoints;

namespace GalriNor.App.ViewModels;
public sealed partial class MainWindowViewModel : ViewModelBase
{
    /// <summary>
    /// The explicit values keep each method's number stable if members are reordered.
    /// </summary>
    private enum PointCloudFitMethod
    {
        BestFit = 0,
        Basic = 1,
        HybridFmSaveRecovery = 2
    }

    private async Task<ImportTopoPointsDialogResult?> ImportTopoPointsAsync(
        ImportTopoPointsRequest request,
        IProgress<string>? progress)
    {
        string filePath = request.FilePath;
        string delimiterToken = request.Delimiter;
        bool useDirectOrderPointRecognitionForCsv = request.UseDirectOrderPointRecognitionForCsv;
        string effectiveUnit = request.SelectedUnit;
        // A unit detected in the file overrides the unit the user picked in the dialog.
        if (TopoImportPreviewService.TryInferUnitFromFile(filePath, out string? inferredUnit))
        {
            effectiveUnit = inferredUnit!;
            progress?.Report($"Detected source coordinate unit '{effectiveUnit}' from the file content.");
        }

        var importer = new TopoPointsImportService();
        string extension = Path.GetExtension(filePath).ToLowerInvariant();

        // Only .3dm, .obj and .dae are handled in this block. A .ply file passes this check but
        // skips the inner branch, so it continues into the group-detection and CSV/DXF path below.
        if (extension is ".3dm" or ".obj" or ".dae" or ".ply")
        {
            if (extension != ".ply")
            {
                progress?.Report(extension == ".3dm"
                    ? "Reading Rhino 3DM mesh data..."
                    : extension == ".dae"
                        ? "Reading Collada .dae mesh data..."
                        : "Reading OBJ mesh data...");

                TinMeshImportAnalysisService.MeshInspectionResult mesh = extension switch
                {
                    ".3dm" => TinMeshImportAnalysisService.InspectRhino3dmFile(filePath),
                    ".dae" => TinMeshImportAnalysisService.InspectColladaFile(filePath),
                    _ => TinMeshImportAnalysisService.InspectObjFile(filePath)
                };

                bool includeMeshPoints = request.ImportWhat is "Both" or "PointsOnly";
                bool createTin = request.ImportWhat is "Both" or "TinOnly";

                // Too many unique texture colours force the hybrid fallback. The TIN is then
                // switched off here, before the createTin check below reads it.
                if (mesh.ColorHandlingMode == MeshColorHandlingMode.ThresholdHybridFallback)
                {
                    await ShowMessageAsync(
                        "Mesh import",
                        "This 3D model contains a very high number of unique texture colors.\n" +
                        "Surevy Calc imported the mesh, but it only used the export vertex points. " +
                        "The TIN deviation grid was disabled to avoid freezing the application.");
                    createTin = false;
                }

                // Sampled points are preferred. When the mesh yields none, points are rebuilt from
                // the raw mesh vertices, so a points import still produces points.
                IReadOnlyList<ScPoint> points = includeMeshPoints
                    ? mesh.SampledPoints.Count == 0 ? BestFit3dmTinController.BuildVertexForLsqTiming(mesh.Points) : mesh.SampledPoints
                    : Array.Empty<ScPoint>();

                string layerName = ResolveLayerName(request.LayerMode, request.CustomLayerName);

                if (points.Count > 0)
                {
                    progress?.Report($"Adding {points.Count:N0} mesh points to '{layerName}'...");
                }

                // A locked layer cannot take points directly. It is unlocked and the points are
                // added as an xref block, and only the entity list (Item2) is kept. Zero points
                // add nothing to either path.
                IReadOnlyList<ScEntity> entities = points.Count == 0
                    ? Array.Empty<ScEntity>()
                    : Engine.Layers.IsLocked(layerName, true)
                        ? Engine.UnlockLayerAndAddPointsXrefBlock(points, layerName, true, LsqImportXrefBlockName).Item2
                        : Engine.AddPoints(points, layerName);

                // A TIN is only built from sampled points. When the vertex fallback above supplied
                // the points, SampledPoints is empty and no TIN is created, even in "Both" or
                // "TinOnly" mode.
                if (createTin && mesh.SampledPoints.Count > 0)
                {
                    TinDeviationMethod m = request.TriangulationMethod is "Rhino" 
                        ? TinDeviationMethod.Rhino 
                        : TinDeviationMethod.KangarooMold;

                    await FitToScreenAsync();
                    Models.Survey.TriangleTinMetadata meta = BestFit3dmTinController.Finish(
                        mesh.SampledPoints, mesh.Deviations ?? new float[mesh.SampledPoints.Count], mesh.ColorHandlingMode,
                        m, layerName, Engine);

                    if (meta.EvenlySpacedDeviationGrid == null)
                    {
                        CommandLineService.Record(
                            "[TIN3DM] No white-gap grid available after Rhino deviations.");
                    }

                    await FitToScreenAsync(); 
                    await Task.Delay(50); // Give the UI thread a moment to catch up on drawing static triangle edges
                    progress?.Report("Calculating deviations using Rhino-style closest-point on closed mesh...");
                }

                return new ImportTopoPointsDialogResult
                {
                    Coordinates = points,
                    Entities = entities,
                    OpenViewSettings = IsStarshipPerformanceModeEnabled()
                        ? Array.Empty<ScViewSetting>()
                        : CreateEntityViewSettings(entities)
                };
            }
        }

        progress?.Report(IsCsvExtension(extension)
            ? "Analyzing CSV or TXT points..."
            : "Analyzing DXF imports for car split/match...");
        var detectedSurfaceGroups = TopoImportPreviewService.DetectPointCloudTinGroups(
            filePath,
            IsCsvExtension(extension),
            request.CsvLayout,
            request.IncludeElevationForCsv,
            request);
        // Each group is cloned so that narrowing the selection below never changes the detected
        // groups, which are read again later.
        var selectedSurfaceGroups = detectedSurfaceGroups
            .Select(CloneTinSurfaceGroup)
            .ToList();
        var selectedSurfaceKeys = selectedSurfaceGroups
            .Select(group => group.SuggestedLayerName)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        PointCloudFitMethod fitMethod = PointCloudFitMethod.HybridFmSaveRecovery;
        ScTrimExteriorSettings trimExteriorSettings = CreateDefaultTrimExteriorSettings();

        if (detectedSurfaceGroups.Count > 0)
        {
            // Headless runs with a positive threshold never show the selector. All detected groups
            // are merged into one CAR_FULLSURFACE_FIT group, with its point count summed and null
            // coordinate lists treated as empty.
            if (CommandLineService.BestLSQEnabled && CommandLineService.ScriptedLsqThresholdMeters > 0d)
            {
                progress?.Report($"Headless BestLSQ combining {detectedSurfaceGroups.Count:N0} surface groups...");
                selectedSurfaceGroups = new List<PointCloudTinSurfaceGroup>
                {
                    new()
                    {
                        SuggestedLayerName = "CAR_FULLSURFACE_FIT",
                        PointCount = detectedSurfaceGroups.Sum(g => g.PointCount),
                        Coordinates = detectedSurfaceGroups.SelectMany(g => g.Coordinates ?? []).ToList()
                    }
                };
                selectedSurfaceKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "CAR_FULLSURFACE_FIT" };

                progress?.Report($"Applying headless BestLSQ at {CommandLineService.ScriptedLsqThresholdMeters * 1000:0.00} mm threshold...");
                fitMethod = PointCloudFitMethod.HybridFmSaveRecovery;
            }
            else
            {
                progress?.Report("Waiting for Points Clouds Import: Select Car or Point Group...");
                string? fitOption = await SelectPointGroupAsync(detectedSurfaceGroups.Select(g => g.SuggestedLayerName).Distinct().ToList());
                // A null result means the selector was dismissed. The import stops here before any
                // file is parsed or any entity is added.
                if (fitOption == null)
                {
                    return null;
                }

                request.FitOption = fitOption;

                // Names beginning with "CAR_" select the trimmed hybrid fit. Any other group is
                // loaded as raw coordinates with trimming off.
                bool isCar = fitOption.StartsWith("CAR_");
                selectedSurfaceKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { fitOption };
                selectedSurfaceGroups = detectedSurfaceGroups.Select(CloneTinSurfaceGroup)
                    .Where(group => selectedSurfaceKeys.Contains(group.SuggestedLayerName)).ToList();

                if (isCar)
                {
                    progress?.Report("Fast Auto-Fit enabled. Using FullSurface Hybrid BestLSQ...");
                    trimExteriorSettings.Enabled = true;
                    fitMethod = PointCloudFitMethod.HybridFmSaveRecovery;
                }
                else
                {
                    progress?.Report($"Import mode '{fitOption}': skipping FitMethod.BestFit semantics. Loading raw source coordinates.");
                    trimExteriorSettings.Enabled = false;
                    fitMethod = PointCloudFitMethod.Basic;
                }
            }


        }

        List<ScEntity> dxfImportedEntities = new();
        var entities = new List<ScEntity>();
        var acceptedRecords = new List<CoordinateStandardImportRecord>();
        // This is recomputed for the point-file path, because the mesh branch above returns before
        // reaching here.
        bool createTin = request.ImportWhat is "Both" or "TinOnly";
        List<ScPoint? > parsedCoordinates;
        try
        {
            if (extension == ".dxf" || extension == ".dwg")
            {
                TopoImportPreviewService.DxfTinAttemptResult attempt = TopoImportPreviewService.ParseDxfForTinAttempt(filePath);
                parsedCoordinates = attempt.Points.Select(p => (ScPoint?)new ScPoint(p.X, p.Y, p.Z)).ToList();
                // DXF parsing may return no entity list. Only a non-null list is merged.
                if (attempt.DxfEntities != null)
                {
                    dxfImportedEntities.AddRange(attempt.DxfEntities);
                }
                
                // Text items are imported only when the drawing is classified as text or mixed.
                // Pure geometry drawings add no CAR_TEXT labels.
                if (attempt.EffectiveKind == TopoImportPreviewService.DxfTinKind.Text || attempt.EffectiveKind == TopoImportPreviewService.DxfTinKind.Mixed)
                {
                    if (attempt.DxfTextMatches != null && attempt.DxfTextMatches.Count > 0)
                    {
                        progress?.Report($"Importing {attempt.DxfTextMatches.Count:N0} CAR code text items...");
                        foreach (var text in attempt.DxfTextMatches)
                        {
                            var textEntity = new GalriNor.App.CAD.Entities.ScText
                            {
                                Text = text.GeometryText,
                                Coordinate = new ScPoint(text.Easting, text.Northing, text.Elevation),
                                LayerName = "CAR_TEXT",
                                Height = text.Height > 0 ? text.Height : 2.5,
                                RotationDegrees = text.RotationDegrees
                            };
                            entities.Add(textEntity);
                            dxfImportedEntities.Add(textEntity);
                        }
                    }
                    else
                    {
                        progress?.Report("No car code text items found in this drawing.");
                    }
                }
            }
            else
            {
                parsedCoordinates = importer.Import(filePath, delimiterToken, effectiveUnit, useDirectOrderPointRecognitionForCsv);
            }
        }
        catch (Exception ex)
        {
            await ShowMessageAsync("SeltaNo CAD", $"There was a problem reading this topo file.{Environment.NewLine}{ex.Message}");
            return null;
        }

        // Null entries are rows the parser could not turn into points. Only rows that have a value
        // are counted and kept.
        var coordinates = parsedCoordinates.Count(point => point.HasValue);
        var allCoordinates = coordinates == 0
            ? new List<ScPoint?>()
            : parsedCoordinates.Where(point => point.HasValue).Cast<ScPoint?>().ToList();

        // Hydrate the selected groups with raw un-fitted coordinates
        if (selectedSurfaceGroups.Count > 0)
        {
            progress?.Report($"Processing FinalizeIntoEntities for {allCoordinates.Count:N0} points...");
            // The loop walks every detected group, not the cloned selection. The selection only
            // decides whether the loop runs at all, and its count feeds the final-layer choice
            // below.
            var pointGroups = detectedSurfaceGroups.Select(g => g.Coordinates ?? Enumerable.Empty<ScPoint?>()).ToList();
            var finalGroupIndex = 0;
            foreach (var pointGroup in pointGroups)
            {
                // In performance mode the loop yields every 15th group (15, 30, 45 and so on,
                // never at 0). It refits the view at render priority and pauses 15 ms, so painting
                // keeps up during long imports.
                if (IsStarshipPerformanceModeEnabled() && finalGroupIndex % 15 == 0 && finalGroupIndex > 0)
                {
                    progress?.Report($"[Performance] Yielding to process queue paints for stability ({finalGroupIndex}/{pointGroups.Count})...");
                    await Dispatcher.UIThread.InvokeAsync(async () => await FitToScreenAsync(), DispatcherPriority.Render);
                    await Task.Delay(15);
                }

                if (pointGroup.Any(p => p.HasValue))
                {
                    progress?.Report($"UnlockLayerAndAddPointsXrefBlock {pointGroup.Count(p => p.HasValue):N0} points...");
                    var pointList = pointGroup.Where(point => point.HasValue).Cast<ScPoint?>().ToList();
                    int beforeCount = entities.Count;
                    if (createTin)
                    {
                        // The index only advances for groups that are actually written as TIN.
                        // Groups skipped in points-only mode therefore do not consume a CAR_n
                        // layer number.
                        finalGroupIndex++;
                        // The first group, or the one whose index equals the selected-group count,
                        // goes to CAR_Final_LSQ while that layer does not yet exist. Every other
                        // group goes to CAR_<index>, for example the second group goes to CAR_2.
                        string layerToUse = ((finalGroupIndex == 1 || finalGroupIndex == selectedSurfaceGroups.Count) && !Engine.Layers.Contains("CAR_Final_LSQ"))
                            ? "CAR_Final_LSQ"
                            : $"CAR_{finalGroupIndex:0}";
                        bool useXref = Engine.Layers.IsLocked(layerToUse, true);
                        if (useXref)
                        {
                            progress?.Report($"UnlockLayerAndAddPointsXrefBlock xref {pointList.Count:N0} points, BulkAddPoints → {layerToUse} (fire-and-forget)");
                            var (_, xrefEntities) = Engine.UnlockLayerAndAddPointsXrefBlock(pointList, layerToUse);
                            entities.AddRange(xrefEntities);
                        }
                        else
                        {
                            // One BulkAddPointsAsync call is started per point and all of them are
                            // awaited together. These points are not appended to the entities
                            // list, which only grows in the xref branch.
                            await Task.WhenAll(pointList.Select(point => Engine.BulkAddPointsAsync([point], layerToUse)));
                        }

                        progress?.Report($"AddGrid returned {entities.Count - beforeCount:N0} entities → {layerToUse}");
                    }
                    else
                    {
                        progress?.Report($"Skipping TIN creation for {pointList.Count:N0} points (Points Only mode)");
                    }
                }
            }
        }

        progress?.Report($"Evaluating meatdata commit criteria after fit: startupPriority={IsStartupPriorityRuntime()}, " +
                         $"bestFitEnabled={fitMethod == PointCloudFitMethod.BestFit}, " +
                         $"hasEntities={entities.Count > 0}");

        progress?.Report($"[TIN XElement Debug] TIN Reading Flags (after commit): " +
            $"TINWriteSplitMeshes={Models.SavedPreferences.App.TINWriteSplitMeshes}, " +
            $"TINWriteCentroidPts={Models.SavedPreferences.App.TINWriteCentroidPts}, " +
            $"TINWriteVertexSequence={Models.SavedPreferences.App.TINWriteVertexSequence}, " +
            $"TINWriteNodTriangles={Models.SavedPreferences.App.TINWriteNodTriangles}, " +
            $"TINWriteLayerByFaces={Models.SavedPreferences.App.TINWriteLayerByFaces}, " +
            $"TINWritePointsPerLayer={Models.SavedPreferences.App.TINWritePointsPerLayer}");
        // Layer order is fixed after all groups are written, so the newly added layers are
        // included.
        await FixLayerOrderViaIndexSegregationByDisplayFirstWithRetry(progress);

        progress?.Report($"Added {entities.Count:N0} TIN entities, {acceptedRecords.Count:N0} normalized thermal rows, and {dxfImportedEntities.Count:N0} DXF entities.");
        // With no valid coordinates the import returns null, even if DXF text entities were
        // created above. The returned coordinates are the unfiltered parsed list, including null
        // rows.
        return coordinates == 0
            ? null
            : new ImportTopoPointsDialogResult
            {
                Coordinates = parsedCoordinates,
                Entities = entities,
                OpenViewSettings = IsStarshipPerformanceModeEnabled()
                    ? Array.Empty<ScViewSetting>()
                    : CreateEntityViewSettings(entities)
            };
    }

    public async Task RefreshLayersAsync2()
    {
        // With nothing in the copy buffer the command does nothing, not even a status message.
        if (CoordinatesCopy.Count == 0)
        {
            return;
        }

        if (SelectedEntities.Count == 0)
        {
            StatusMessage = "Select one already imported point, GPS, or thermal symbol first.";
            return;
        }

        var settings = new CopySelectedEntityDialogSettings
        {
            Separator = appSettings.CoordinateCopyDelimiter
        };
        var dialog = new CopySelectedEntityDialog(settings);
        string? result = await dialog.ShowDialogAsync();
        if (result == null)
        {
            return;
        }

        // The chosen separator is normalized and saved before the copy, so it becomes the default
        // the next time the dialog opens.
        appSettings.CoordinateCopyDelimiter = NormalizeCoordinateCopyDelimiter(dialog.Separator);

        settingsStore.Save(appSettings);
        // The stored setting is resolved to the actual delimiter characters and substituted into
        // the dialog's text.
        string separator = ResolveDelimiterValue(appSettings.CoordinateCopyDelimiter);
        await Context.SetClipboardTextAsync(ReplaceSeparators(result, separator));
        StatusMessage = "Copied selected point, thermal symbol, or GPS attributes to the clipboard.";
    }

    public async Task RefreshTinSurfacesAsync()
    {
        CadOpenDocument pdfDocument = Engine.GetActiveDocument();
        // Export needs both an open CAD document and at least one entity. An empty drawing stops
        // here with a status hint.
        if (pdfDocument.CadDocument == null || pdfDocument.Entities.Count == 0)
        {
            StatusMessage = "Export is available after a CAD drawing or entities tag project has been opened.";
            return;
        }

        string projectName = ResolveExportProjectName(pdfDocument);
        var dialog = new ExportToKmlDialogViewModel(new ExportToKmlDialogSettings
        {
            ProjectName = projectName,
            Format = CadExportFormat.Kmz
        });
        string? fullPath = await ExportToKmlAsync(pdfDocument, dialog);
        // A null or blank path means the export was cancelled or not written, so the status
        // message is left unchanged.
        if (string.IsNullOrWhiteSpace(fullPath))
        {
            return;
        }

        StatusMessage = $"Export saved to {Path.GetFileName(fullPath)}.";
    }

    private IReadOnlyList<ViewTin3dSurfaceOption> GetTinSurfaceOptions()
    {
        return tinService.GetSurfaceOptions(Engine);
    }

    private Task<string?> SelectPointGroupAsync(IReadOnlyList<string> groupNames)
    {
        PointGroupSelectorDialogViewModel dialog = new PointGroupSelectorDialogViewModel(groupNames);
        // The dialog delegate must be assigned by the view before this is called, because it is
        // invoked without a null check.
        return ShowPointGroupSelectorDialogAsync!.Invoke(dialog);
    }

    /// <summary>
    /// This builds a copy of the template that requests satellite imagery only. DEM, hillshade and
    /// all vector feature layers are switched off, and the result merges into existing layers.
    /// </summary>
    private static MapDataDownloadRequest CreateImageryDownloadRequest(
        MapDataDownloadRequest template,
        KmlExportOptions options,
        MapDataDownloadArea area,
        StorageMode imagerySource,
        string sentinelHubApiKey)
    {
        return template with
        {
            Projection = StringTable.CeU(),
            Datum = options.Datum,
            Zone = options.Zone,
            DoNotUseReferencePoint = options.DoNotUseReferencePoint,
            DrawingNorth = options.ReferenceNorthing.ToString(StringTable.aZl(), CultureInfo.InvariantCulture),
            DrawingEast = options.ReferenceEasting.ToString(StringTable.aZl(), CultureInfo.InvariantCulture),
            GoogleEarthLatitude = options.ReferenceLatitude.ToString(StringTable.aZl(), CultureInfo.InvariantCulture),
            GoogleEarthLongitude = options.ReferenceLongitude.ToString(StringTable.aZl(), CultureInfo.InvariantCulture),
            SatelliteImagery = true,
            ImagerySourceOverride = imagerySource,
            SentinelHubApiKey = sentinelHubApiKey,
            DownloadDem = false,
            AddHillshade = false,
            CreateDemPointGrid = false,
            RoadsAndStreets = false,
            Buildings = false,
            WaterFeatures = false,
            AdministrativeBoundaries = false,
            LandUse = false,
            Railways = false,
            MergeWithExistingLayers = true,
            SelectedArea = area
        };
    }

    /// <summary>
    /// A null key is stored as an empty string, and surrounding whitespace is dropped. An unchanged
    /// key returns early, so the settings file is only written on a real change.
    /// </summary>
    private void SaveSentinelHubApiKey(string? apiKey)
    {
        string normalizedKey = apiKey?.Trim() ?? string.Empty;
        if (string.Equals(appSettings.SentinelHubApiKey, normalizedKey, StringComparison.Ordinal))
        {
            return;
        }

        appSettings.SentinelHubApiKey = normalizedKey;
        settingsStore.Save(appSettings);
    }

    /// <summary>
    /// This writes the full placement list into the survey data. It also writes a summary into a
    /// metadata dictionary that is created on first use and reused afterwards.
    /// </summary>
    private static void WriteOrthophotoSidecar(CadNodSidecarData sidecar, IReadOnlyList<OrthophotoPlacementRecord> records)
    {
        sidecar.ApplicationName = StringTable.ZU();
        List<Dictionary<string, object>> placements = records
            .Select(record => record.ToDictionary())
            .ToList();
        sidecar.SeltaNoData[StringTable.Eiq()] = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase)
        {
            [StringTable.EiR()] = StringTable.avy(),
            [StringTable.Eir()] = DateTimeOffset.UtcNow.ToString(StringTable.aRh()),
            [StringTable.EiS()] = true,
            [StringTable.asE()] = StringTable.Eis(),
            [StringTable.EiT()] = placements
        };

        if (!sidecar.Dictionaries.TryGetValue(StringTable.boq(), out Dictionary<string, object>? metadata))
        {
            metadata = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
            sidecar.Dictionaries[StringTable.boq()] = metadata;
        }

        // With no records the summary still gets written: the count is "0", the path and datum are
        // empty, and the layer is the default layer name.
        OrthophotoPlacementRecord? firstRecord = records.FirstOrDefault();
        metadata[StringTable.Eit()] = StringTable.Eis();
        metadata[StringTable.EiU()] = records.Count.ToString(CultureInfo.InvariantCulture);
        metadata[StringTable.Eiu()] = firstRecord?.SourceFilePath ?? string.Empty;
        metadata[StringTable.EiV()] = firstRecord?.TargetLayer ?? StringTable.CmL();
        metadata[StringTable.Eiv()] = firstRecord?.DatumKey ?? string.Empty;
    }

    /// <summary>
    /// The result is resolved in three cases. A recognised support folder is returned as it is. Its
    /// parent folder is extended with the support subfolder. Any other path falls back to the
    /// bootstrapper's support root.
    /// </summary>
    private static string ResolveSupportDirectory(string path)
    {
        string fullPath = Path.GetFullPath(path);
        // Trailing separators are trimmed first. Otherwise GetFileName would return an empty
        // folder name for a path like "dir/".
        string folderName = Path.GetFileName(fullPath.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));
        if (string.Equals(folderName, StringTable.ZV(), StringComparison.OrdinalIgnoreCase)
            && fullPath.Replace('\\', '/').Contains(StringTable.EiW(), StringComparison.OrdinalIgnoreCase))
        {
            return fullPath;
        }

        if (string.Equals(folderName, StringTable.ZU(), StringComparison.OrdinalIgnoreCase))
        {
            return Path.Combine(fullPath, StringTable.ZV());
        }

        return StorageBootstrapper.SupportFilesRoot;
    }

    private IReadOnlyList<ScRasterImage> InsertOrthophotoImages(IReadOnlyList<OrthophotoPlacementRecord> records)
    {
        List<ScRasterImage> images = new List<ScRasterImage>();
        foreach (OrthophotoPlacementRecord record in records)
        {
            // Records without valid coordinates are reported and skipped. They produce no image
            // and no layer.
            if (!record.HasValidCoordinates)
            {
                CommandLineService.Record(StringTable.Eiw() + record.SourceFileName);
            }
            else
            {
                // A blank target layer maps to the default layer name. Otherwise the name is
                // trimmed and the layer is created if it is missing.
                string layerName = string.IsNullOrWhiteSpace(record.TargetLayer) ? StringTable.CmL() : record.TargetLayer.Trim();
                Engine.Layers.EnsureLayer(new CadLayer(layerName, StringTable.bhh(), StringTable.bHv(), -1f));
                // The insertion point and the width and height vectors are placed at elevation 0.
                // The vectors give the image's on-plan size and rotation.
                ScRasterImage image = new ScRasterImage(
                    record.SourceFilePath,
                    new ScPoint(record.InsertionEasting, record.InsertionNorthing, 0d),
                    new ScPoint(record.WidthVectorX, record.WidthVectorY, 0d),
                    new ScPoint(record.HeightVectorX, record.HeightVectorY, 0d),
                    layerName,
                    StringTable.bHx(),
                    StringTable.bHv(),
                    -1f,
                    (float)record.TransparencyPercent,
                    record.WidthPixels,
                    record.HeightPixels);
                images.Add(image);
            }
        }

        if (images.Count > 0)
        {
            // All images are added as one undo step, so a single undo removes the whole batch.
            Engine.AddEntitiesWithUndo(images, StringTable.EiX());
            if (records.Any(record => record.HasValidCoordinates))
            {
                (float width, float height) = GetCanvasSize!.Invoke();
                // Zooming is skipped while the canvas has no size yet, for example before the
                // first layout.
                if (width > 0f && height > 0f)
                {
                    ZoomExtents(width, height);
                }
            }
        }

        return images;
    }

    /// <summary>
    /// These keys and defaults must match the CreateDataField calls in BuildSeltaNoDataSections.
    /// Each entry is a key, a label and a default value.
    /// </summary>
    private static IReadOnlyList<(string Key, string Label, string DefaultValue)> GetSeltaNoDataFieldDefinitions()
    {
        return new ArrayReadOnlyList<(string, string, string)>(new (string, string, string)[]
        {
            (StringTable.cp(), StringTable.Eix(), StringTable.mh()),
            (StringTable.btB(), StringTable.EiY(), StringTable.aZu()),
            (StringTable.bnv(), StringTable.Eiy(), StringTable.aZu()),
            (StringTable.bOr(), StringTable.EiZ(), StringTable.aZu()),
            (StringTable.bTF(), StringTable.Eiz(), StringTable.aZu()),
            (StringTable.bTj(), StringTable.EJA(), StringTable.aZu()),
            (StringTable.CachedString12878(), StringTable.EJa(), StringTable.aZu()),
            (StringTable.Chl(), StringTable.EJB(), StringTable.aZu()),
            (StringTable.bSD(), StringTable.EJb(), StringTable.aZu()),
            (StringTable.bZq(), StringTable.EJC(), StringTable.aZv()),
            (StringTable.bTK(), StringTable.EJc(), StringTable.Hh()),
            (StringTable.EJD(), StringTable.EJd(), StringTable.aZu()),
            (StringTable.bVT(), StringTable.EJE(), StringTable.aZu()),
            (StringTable.CVh(), StringTable.EJe(), StringTable.aZv()),
            (StringTable.BnA(), StringTable.EJF(), StringTable.n()),
            (StringTable.BNZ(), StringTable.EJf(), StringTable.aZr()),
            (StringTable.BNz(), StringTable.EJG(), StringTable.aav()),
            (StringTable.Bnb(), StringTable.EJg(), StringTable.dtA()),
            (StringTable.Cvd(), StringTable.CachedString6525(), StringTable.Bqh()),
            (StringTable.dgP(), StringTable.EJH(), StringTable.aqz()),
            (StringTable.BnX(), StringTable.EJh(), StringTable.pM()),
            (StringTable.Bny(), StringTable.EJI(), StringTable.CXf()),
            (StringTable.BOA(), StringTable.EJi(), StringTable.CXG()),
            (StringTable.BOB(), StringTable.EJJ(), StringTable.CXg()),
            (StringTable.BOE(), StringTable.EJj(), StringTable.bLI()),
            (StringTable.BOf(), StringTable.EJK(), StringTable.bLg()),
            (StringTable.BOc(), StringTable.EJk(), StringTable.to()),
            (StringTable.BNU(), StringTable.EJL(), StringTable.EJl()),
            (StringTable.BNu(), StringTable.EJM(), StringTable.aZT()),
            (StringTable.BNQ(), StringTable.EJm(), StringTable.BtP()),
            (StringTable.BNW(), StringTable.EJN(), StringTable.CcO()),
            (StringTable.BNX(), StringTable.EJn(), StringTable.CachedText12459()),
            (StringTable.BNY(), StringTable.EJO(), StringTable.ccU())
        });
    }

    /// <summary>
    /// Each section lists its fields in display order. Stored values are looked up by key, and the
    /// listed defaults apply where a key is absent.
    /// </summary>
    private static IReadOnlyList<SeltaNoDataSection> BuildSeltaNoDataSections(IReadOnlyDictionary<string, string> values)
    {
        return new ArrayReadOnlyList<SeltaNoDataSection>(new SeltaNoDataSection[]
        {
            new SeltaNoDataSection(
                StringTable.BNL(),
                new SingleItemList<SeltaNoDataField>(
                    CreateDataField(StringTable.cp(), StringTable.Eix(), StringTable.mh(), new ArrayReadOnlyList<string>(new[]
                    {
                        StringTable.mh(), StringTable.Cvk(), StringTable.CvK(), StringTable.Cvj(), StringTable.CvJ(),
                        StringTable.Cvi(), StringTable.CvI(), StringTable.Hh(), StringTable.bZi(), StringTable.CvM(),
                        StringTable.Cvm(), StringTable.Boc(), StringTable.Cvn(), StringTable.CvN(), StringTable.iE()
                    }), values)),
                null),
            new SeltaNoDataSection(
                StringTable.BNl(),
                new ArrayReadOnlyList<SeltaNoDataField>(new SeltaNoDataField[]
                {
                    CreateDataField(StringTable.Cvd(), StringTable.EJo(), StringTable.EJP(), new ArrayReadOnlyList<string>(new[] { StringTable.EJP(), StringTable.EJp(), StringTable.EJQ() }), values),
                    CreateDataField(StringTable.BNQ(), StringTable.EJq(), values.TryGetValue(StringTable.bXg(), out string? storedValue) ? storedValue : StringTable.EJR(), new ArrayReadOnlyList<string>(new[] { StringTable.EJR(), StringTable.EJr() }), values),
                    CreateReadOnlyField(StringTable.Chv(), StringTable.EJS()),
                    CreateReadOnlyField(StringTable.EJs(), StringTable.EJT()),
                    CreateDataField(StringTable.BNW(), StringTable.EJN(), StringTable.CcO(), null, values),
                    CreateDataField(StringTable.BNX(), StringTable.EJn(), StringTable.CachedText12459(), null, values),
                    CreateDataField(StringTable.BNY(), StringTable.EJO(), StringTable.ccU(), null, values),
                    CreateDataField(StringTable.BNU(), StringTable.EJL(), StringTable.EJl(), null, values),
                    CreateDataField(StringTable.BNu(), StringTable.EJM(), StringTable.aZT(), null, values)
                }),
                null),
            new SeltaNoDataSection(
                StringTable.BGL(),
                new ArrayReadOnlyList<SeltaNoDataField>(new SeltaNoDataField[]
                {
                    CreateDataField(StringTable.BNz(), StringTable.EJt(), StringTable.aav(), null, values),
                    CreateDataField(StringTable.BNZ(), StringTable.EJU(), StringTable.aZr(), null, values),
                    CreateDataField(StringTable.Bnb(), StringTable.EJu(), StringTable.dtA(), new ArrayReadOnlyList<string>(new[] { StringTable.dtA(), StringTable.dta(), StringTable.EJV() }), values),
                    CreateDataField(StringTable.dgP(), StringTable.EJv(), StringTable.aqz(), new ArrayReadOnlyList<string>(new[] { StringTable.aqz(), StringTable.VM() }), values),
                    CreateDataField(StringTable.BnA(), StringTable.EJW(), StringTable.n(), null, values)
                }),
                null),
            new SeltaNoDataSection(
                StringTable.BGo(),
                new ArrayReadOnlyList<SeltaNoDataField>(new SeltaNoDataField[]
                {
                    CreateDataField(StringTable.btB(), StringTable.EiY(), StringTable.aZu(), null, values),
                    CreateDataField(StringTable.bnv(), StringTable.Eiy(), StringTable.aZu(), null, values),
                    CreateDataField(StringTable.bOr(), StringTable.EiZ(), StringTable.aZu(), null, values),
                    CreateDataField(StringTable.bTF(), StringTable.Eiz(), StringTable.aZu(), null, values),
                    CreateDataField(StringTable.bTj(), StringTable.EJA(), StringTable.aZu(), null, values),
                    CreateDataField(StringTable.CachedString12878(), StringTable.EJa(), StringTable.aZu(), null, values),
                    CreateDataField(StringTable.Chl(), StringTable.EJB(), StringTable.aZu(), null, values),
                    CreateDataField(StringTable.bSD(), StringTable.EJb(), StringTable.aZu(), null, values),
                    CreateDataField(StringTable.bZq(), StringTable.EJC(), StringTable.aZv(), null, values),
                    CreateDataField(StringTable.bTK(), StringTable.EJc(), StringTable.Hh(), null, values),
                    CreateDataField(StringTable.EJD(), StringTable.EJd(), StringTable.aZu(), null, values),
                    CreateDataField(StringTable.bVT(), StringTable.EJE(), StringTable.aZu(), null, values),
                    CreateDataField(StringTable.CVh(), StringTable.EJe(), StringTable.aZv(), null, values)
                }),
                null),
            new SeltaNoDataSection(
                StringTable.BNn(),
                new ArrayReadOnlyList<SeltaNoDataField>(new SeltaNoDataField[]
                {
                    CreateDataField(StringTable.BnX(), StringTable.EJh(), StringTable.pM(), new ArrayReadOnlyList<string>(new[] { StringTable.pM(), StringTable.EHb() }), values),
                    CreateDataField(StringTable.Bny(), StringTable.EJI(), StringTable.CXf(), new ArrayReadOnlyList<string>(new[] { StringTable.pN(), StringTable.CXf() }), values),
                    CreateDataField(StringTable.BOA(), StringTable.EJi(), StringTable.CXG(), new ArrayReadOnlyList<string>(new[] { StringTable.CXG(), StringTable.EHC() }), values),
                    CreateDataField(StringTable.BOB(), StringTable.EJJ(), StringTable.CXg(), new ArrayReadOnlyList<string>(new[] { StringTable.CXg(), StringTable.EHc() }), values),
                    CreateDataField(StringTable.BOc(), StringTable.EJk(), StringTable.to(), new ArrayReadOnlyList<string>(new[] { StringTable.to(), StringTable.BZW() }), values),
                    CreateDataField(StringTable.BOE(), StringTable.EJj(), StringTable.bLI(), new ArrayReadOnlyList<string>(new[] { StringTable.bLI(), StringTable.bLg() }), values),
                    CreateDataField(StringTable.BOf(), StringTable.EJK(), StringTable.bLg(), new ArrayReadOnlyList<string>(new[] { StringTable.bLI(), StringTable.bLg() }), values)
                }),
                StringTable.EJw())
        });
    }

    /// <summary>
    /// All auxiliary fields share one category value. Each entry is a key, a label and a category.
    /// </summary>
    private static IReadOnlyList<(string Key, string Label, string Category)> GetAuxiliaryFieldDefinitions()
    {
        return new ArrayReadOnlyList<(string, string, string)>(new (string, string, string)[]
        {
            (StringTable.bpG(), StringTable.MP(), StringTable.Bqh()),
            (StringTable.MP(), StringTable.EJX(), StringTable.Bqh()),
            (StringTable.buQ(), StringTable.buR(), StringTable.Bqh()),
            (StringTable.buP(), StringTable.EJx(), StringTable.Bqh()),
            (StringTable.buo(), StringTable.EJY(), StringTable.Bqh()),
            (StringTable.CIl(), StringTable.EJy(), StringTable.Bqh()),
            (StringTable.bxd(), StringTable.EJZ(), StringTable.Bqh()),
            (StringTable.bxD(), StringTable.EJz(), StringTable.Bqh()),
            (StringTable.bxc(), StringTable.EjA(), StringTable.Bqh()),
            (StringTable.bxb(), StringTable.Eja(), StringTable.Bqh()),
            (StringTable.bxC(), StringTable.BVt(), StringTable.Bqh()),
            (StringTable.CKF(), StringTable.aUH(), StringTable.Bqh()),
            (StringTable.bXz(), StringTable.EjB(), StringTable.Bqh()),
            (StringTable.bxF(), StringTable.Ejb(), StringTable.Bqh()),
            (StringTable.bxa(), StringTable.EjC(), StringTable.Bqh()),
            (StringTable.bxA(), StringTable.Ejc(), StringTable.Bqh()),
            (StringTable.bxe(), StringTable.EjD(), StringTable.Bqh()),
            (StringTable.bxE(), StringTable.Ejd(), StringTable.Bqh()),
            (StringTable.LoadString18353(), StringTable.FG(), StringTable.Bqh()),
            (StringTable.LoadString18354(), StringTable.Wb(), StringTable.Bqh()),
            (StringTable.LoadString18355(), StringTable.aPj(), StringTable.Bqh()),
            (StringTable.LoadString18356(), StringTable.EjE(), StringTable.Bqh())
        });
    }
}
