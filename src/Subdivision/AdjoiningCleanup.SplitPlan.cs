/*
 * Splits a drawing into one saved drawing file per section guide and reports how many files were
 * written, their paths and any warnings. SplitPlanAsync collects the guides, records an undo step,
 * runs AlignSectionSheets and then collects the guides again. It prepares the output directory and
 * hands each sheet to ProcessSheetAsync. ProcessSheetAsync builds a fresh CadDrawing and sidecar
 * for that sheet, runs a fixed sequence of labelling and cleanup passes, inserts a title block,
 * writes reports and saves the file. A failure inside a sheet becomes a warning rather than
 * stopping the loop.
 */
using CadImport;
using CadUndoCommands;
using Localization;
using GalriNor.App.CAD.Entities;
using GalriNor.App.CAD.Models;
using GalriNor.App.Services.Survey;
using TiePoints;

namespace Subdivision;

public sealed partial class AdjoiningCleanup
{
    /// <summary>
    /// 区画ガイドごとに図面を分割し、シートごとの図面ファイルを作成します。
    /// 作成に失敗したシートは飛ばし、その内容を警告として返します。
    /// </summary>
    public async Task<SplitPlanComplexResult> SplitPlanAsync(
        CadDrawing drawing,
        CadNodSidecarData sidecarData,
        string sourcePath,
        string baseName,
        Action<string> log)
    {
        // sourcePath and baseName are not checked here; ProcessSheetAsync falls back from a blank
        // sourcePath to baseName.
        ArgumentNullException.ThrowIfNull(drawing);
        ArgumentNullException.ThrowIfNull(sidecarData);
        ArgumentNullException.ThrowIfNull(log);
        log(StringTable.EZn());
        log(StringTable.EZO());

        List<SheetBoundary> sheets = CollectSectionGuides(drawing, log);
        // With no guides the method returns a zero count and empty lists, before any undo step,
        // alignment or output directory is created.
        if (sheets.Count == 0)
        {
            log(StringTable.EZo());
            return new SplitPlanComplexResult(0, Array.Empty<string>(), Array.Empty<string>());
        }

        log($"{StringTable.EZP()}{sheets.Count}{StringTable.EZp()}");
        // The undo step is pushed before AlignSectionSheets runs, so it sits ahead of any edits
        // that call makes to the drawing.
        drawing.PushUndo(new EntitiesUndoAction(
            StringTable.EZQ(),
            drawing.Entities,
            drawing.BlockDefinitions));
        AlignSectionSheets(drawing, sheets, log);
        // Guides are collected again after alignment, so the loop works on the refreshed
        // boundaries rather than the list taken before AlignSectionSheets.
        sheets = CollectSectionGuides(drawing, log);

        string outputDirectory = EnsureOutputDirectory(sourcePath, baseName);
        log(string.Concat(StringTable.EZq(), outputDirectory));

        var createdPaths = new List<string>();
        var warnings = new List<string>();
        foreach (SheetBoundary sheet in sheets)
        {
            // This call is outside ProcessSheetAsync's try block, so an exception here ends
            // SplitPlanAsync instead of becoming a warning.
            ExportSheetEntities(drawing, sheet, log);
            string? createdPath = await ProcessSheetAsync(
                drawing,
                sidecarData,
                sheet,
                outputDirectory,
                sourcePath,
                baseName,
                log,
                warnings);
            // ProcessSheetAsync returns null for a failed sheet, so only saved paths are kept and
            // CreatedCount matches createdPaths.Count.
            if (!string.IsNullOrWhiteSpace(createdPath))
            {
                createdPaths.Add(createdPath);
            }
        }

        log($"{StringTable.EZR()}{createdPaths.Count}{StringTable.EZr()}");
        if (createdPaths.Count > 0)
        {
            log(StringTable.EZS());
        }

        return new SplitPlanComplexResult(createdPaths.Count, createdPaths, warnings);
    }

    /// <summary>
    /// 1 シート分の図面を作成して保存します。失敗した場合は警告を追加して null を返します。
    /// </summary>
    private async Task<string?> ProcessSheetAsync(
        CadDrawing drawing,
        CadNodSidecarData sidecarData,
        SheetBoundary sheet,
        string outputDirectory,
        string sourcePath,
        string baseName,
        Action<string> log,
        List<string> warnings)
    {
        // With a source path such as plan.dat the sheet name starts with "plan"; only a blank
        // source path falls back to the sanitized baseName.
        string sheetBaseName = !string.IsNullOrWhiteSpace(sourcePath)
            ? Path.GetFileNameWithoutExtension(sourcePath)
            : SanitizeFileName(baseName);
        // The file name is the base name, a separator string, the sheet number and a suffix
        // string. Sheets that share a number would therefore share one output path.
        string fileName = $"{sheetBaseName}{StringTable.EZF()}{sheet.SheetNumber}{StringTable.bdS()}";
        string outputPath = Path.Combine(outputDirectory, fileName);
        log(string.Concat(StringTable.EZf(), fileName, StringTable.bqp()));
        log($"{StringTable.CachedString12750()}{sheet.ObjectsToExport.Count}");

        try
        {
            // Each sheet works on a new drawing and on the value CloneSidecarData returns, so
            // per-sheet metadata is written there instead of into sidecarData.
            var sheetDrawing = new CadDrawing();
            CadNodSidecarData sheetData = CloneSidecarData(sidecarData);
            IReadOnlyList<ScPoint> sectionVertices = sheet.SectionGuide.Vertices;
            var sheetEntities = new List<ScEntity>();
            foreach (ScEntity entity in sheet.ObjectsToExport)
            {
                sheetEntities.AddRange(CloneForSection(entity, sectionVertices));
            }

            // This adds a clone of the guide when the list does not already hold the guide, so the
            // sheet drawing carries its own boundary.
            if (!sheetEntities.Contains(sheet.SectionGuide))
            {
                sheetEntities.Add(sheet.SectionGuide.Clone());
            }

            WriteDrawing(drawing, sheetDrawing, sheetEntities);
            int convertedLayerCount = ConvertPolylineLayers(sheetDrawing, sheetData, sheet.SheetNumber, log);
            WriteSheetMetadata(sheetData, sheet, sheetDrawing.Entities.Count);

            // The padded bounds of the guide vertices feed both the scale text and the label
            // position passed to WritePlottingMetadata.
            PaddedBounds bounds = ComputeBounds(sheet.SectionGuide.Vertices);
            string scaleText = ResolveScaleText(sheetData, bounds);
            plotScaleCalculator.WritePlottingMetadata(
                sheetData,
                StringTable.ayc(),
                scaleText,
                ComputeLabelPosition(bounds, sheetData),
                StringTable.EZG(),
                null);

            UpdatePlanResult updateResult = planUpdater.UpdatePlan(sheetDrawing, sheetData);
            log($"{StringTable.EZg()}{sheet.SheetNumber}{StringTable.EZH()}{updateResult.TitleBlockReferenceCount}{StringTable.EZh()}{updateResult.UpdatedTextCount}{StringTable.EZI()}{updateResult.UpdatedAdjoiningParcelLineCount}{StringTable.aRH()}");

            // The passes below run in order on sheetDrawing, and their results are gathered for
            // WriteCleanupReport. CompleteAdjoiningBoundary and LabelAdjoiningSections also read
            // the source drawing.
            CompleteAdjoiningBoundaryResult boundaryResult =
                CompleteAdjoiningBoundary(drawing, sheetDrawing, sheet.SheetNumber, log);
            AdjoiningLayerMoveResult layerMoveResult =
                MoveAdjoiningLayers(sheetDrawing, sheetData, sheet.SheetNumber, log);
            RoadAlleyLabelResult roadLabelResult =
                LabelRoadAlleys(sheetDrawing, sheetData, sheet.SheetNumber, log);
            AdjoiningSectionLabelResult sectionLabelResult =
                LabelAdjoiningSections(drawing, sheetDrawing, sheetData, sheet.SheetNumber, log);
            AdjoiningCornerCleanupResult cornerCleanupResult =
                CleanupAdjoiningCorners(sheetDrawing, sheet.SheetNumber, log);
            SectionGuideExtrimResult guideExtrimResult =
                TrimSectionGuides(sheetDrawing, sheet.SheetNumber, log);

            // Plotting settings are read back from sheetData, so they reflect what
            // WritePlottingMetadata wrote above.
            TitleBlockInsertionResult titleBlockResult = await sheetWriter.InsertTitleBlockAsync(
                sheetDrawing,
                sheetData,
                plotScaleCalculator.ReadPlottingSettings(sheetData),
                new CommandOptions(
                    StringTable.ayc(),
                    StringTable.ayc(),
                    $"{StringTable.EZi()}{sheet.SheetNumber}",
                    StringTable.EZJ(),
                    StringTable.EZj(),
                    false,
                    false,
                    true));
            // A title block that is not inserted adds a warning, but the sheet is still cleaned
            // and saved.
            if (titleBlockResult.Inserted)
            {
                log($"{StringTable.EZK()}{sheet.SheetNumber}{StringTable.aRH()}");
            }
            else
            {
                string warning = $"{StringTable.EZk()}{sheet.SheetNumber}{StringTable.bIz()}{titleBlockResult.Message}";
                warnings.Add(warning);
                log(string.Concat(StringTable.EZL(), titleBlockResult.Message));
                log(StringTable.EZl());
            }

            // Cleanup and the polyline copy run after the title block insertion, and their counts
            // go into the report written next.
            ConstructionCleanupResult constructionCleanup = CleanupConstructionLayers(sheetDrawing, log);
            ExportLayerCleanupResult exportLayerCleanup = CleanupForExport(sheetDrawing, log);
            int copiedPolylineCount = CopyPolylinesToLayer(drawing, sheetDrawing, sheet, log);
            WriteCleanupReport(
                sheetData,
                convertedLayerCount,
                boundaryResult,
                layerMoveResult,
                roadLabelResult,
                sectionLabelResult,
                cornerCleanupResult,
                guideExtrimResult,
                constructionCleanup,
                exportLayerCleanup,
                copiedPolylineCount);
            WriteSheetOutputs(sheetDrawing, sheetData, outputPath, sheet, sheetDrawing.Entities.Count, log);

            // The drawing name passed to SaveAsync is the output file name without its extension.
            // The sidecar dictionary is built from the source drawing and this sheet.
            await _projectService.SaveAsync(
                outputPath,
                sheetDrawing,
                Path.GetFileNameWithoutExtension(outputPath),
                BuildSidecarDictionary(drawing, sheet, sourcePath),
                sheetData,
                null);

            log(string.Concat(StringTable.EZM(), outputPath));
            return outputPath;
        }
        catch (Exception ex)
        {
            string warning = $"{StringTable.EZk()}{sheet.SheetNumber}{StringTable.bIz()}{ex.Message}";
            warnings.Add(warning);
            log($"{StringTable.EZm()}{sheet.SheetNumber}{StringTable.bIz()}{ex.Message}");
            return null;
        }
    }

    /// <summary>シートへ書き出す要素の複製を返します。</summary>
    private static IEnumerable<ScEntity> CloneForSection(
        ScEntity entity,
        IReadOnlyList<ScPoint> sectionVertices)
    {
        _ = sectionVertices;
        yield return entity.Clone();
    }

    private enum CutterPlacement
    {
        Default,
        Alternate,
        Extended,
    }
}
