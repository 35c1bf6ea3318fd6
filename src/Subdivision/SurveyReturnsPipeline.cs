/*
 * Runs the survey-returns job on an open drawing as one ordered pipeline and records each stage as
 * a numbered MeasurementResult. RunAsync first resolves an output folder and writes the request's
 * settings into the sidecar data. It stops early only when the plotting centre is missing or the
 * title block cannot be inserted. Every later stage goes through RunStepAsync, so a thrown
 * exception becomes a failed step and the run continues. The stages produce reports and drawings
 * and update the plan. Local functions share the resolved paths, the plotting settings and the
 * computed anchor points. At the end a summary of step outcomes is written back to the sidecar,
 * and the user may open the output folder.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Alignment;
using App.Validation;
using Boundary;
using CadImport;
using Localization;
using App.LotAdjustment;
using GalriNor.App.CAD.Commands;
using GalriNor.App.CAD.Entities;
using GalriNor.App.CAD.Models;
using GalriNor.App.Models.Survey;
using GalriNor.App.Services.Shell;
using GalriNor.App.Services.Survey;
using TiePoints;
using Workflows;

namespace Subdivision;

public sealed class SurveyReturnsPipeline
{
    public const string SurveyReturnsLayerName = "SurveyReturns";
    public const string SetoutCornerLayerName = "SetoutCorner";
    public const string SubLineLayerName = "SubLine";

    /// <summary>
    /// Counts returned by RemoveTargetedObjects. RemovedBlockDefinitionCount is how many
    /// definitions existed before the whole list was cleared.
    /// </summary>
    private sealed record SurveyReturnsCleanupResult(int RemovedEntityCount, int RemovedLayerCount, int RemovedBlockDefinitionCount);

    /// <summary>
    /// Outcome of title-block insertion as the pipeline needs it. BlockName is what
    /// ValidateBlockReference later searches the drawing's block references for.
    /// </summary>
    private sealed record SurveyReturnsTitleBlockResult(
        bool Inserted,
        string Message,
        IReadOnlyList<string> MissingAttributeTags,
        string BlockName = "")
    {
        /// <summary>
        /// Short form used for failures: it has no missing tags, and the block name comes from a
        /// StringTable lookup instead of an inserted reference.
        /// </summary>
        public SurveyReturnsTitleBlockResult(bool inserted, string message)
            : this(inserted, message, Array.Empty<string>(), StringTable.Bqh())
        {
        }
    }

    private readonly BlockLibrary _blockLibrary;
    private readonly EntityCollections _entityCollections;
    private readonly EntityCounter _entityCounter;
    private readonly DlsdXmlExporter _dlsdXmlExporter;
    private readonly FieldNotesDrawingBuilder _fieldNotesDrawingBuilder;
    private readonly TransmittalBuilder _transmittalBuilder;
    private readonly SettingOutPointGenerator _settingOutPointGenerator;
    private readonly CadHost _cadHost;
    private readonly SupportFileLocator _supportFileLocator;
    private readonly PlotScaleCalculator _plotScaleCalculator;
    private readonly TitleBlockInserter _titleBlockInserter;
    private readonly TdTableExporter _tdTableExporter;
    private readonly CertificationService _certificationService;
    private readonly SurveyPlanUpdater _surveyPlanUpdater;

    /// <summary>
    /// Every dependency is optional and is built with its own defaults when null. One
    /// TitleBlockBuilder instance feeds both the default TitleBlockInserter and the default
    /// SurveyPlanUpdater. The resolved CadHost, SupportFileLocator and PlotScaleCalculator are
    /// passed into the defaults that need them. If a TitleBlockInserter is injected, the builder is
    /// used only by the plan updater.
    /// </summary>
    public SurveyReturnsPipeline(
        BlockLibrary? blockLibrary = null,
        EntityCollections? entityCollections = null,
        EntityCounter? entityCounter = null,
        DlsdXmlExporter? dlsdXmlExporter = null,
        FieldNotesDrawingBuilder? fieldNotesDrawingBuilder = null,
        TransmittalBuilder? transmittalBuilder = null,
        SettingOutPointGenerator? settingOutPointGenerator = null,
        CadHost? cadHost = null,
        SupportFileLocator? supportFileLocator = null,
        PlotScaleCalculator? plotScaleCalculator = null,
        TitleBlockBuilder? titleBlockBuilder = null,
        TitleBlockInserter? titleBlockInserter = null,
        TdTableExporter? tdTableExporter = null,
        CertificationService? certificationService = null,
        SurveyPlanUpdater? surveyPlanUpdater = null)
    {
        _blockLibrary = blockLibrary ?? new BlockLibrary();
        _entityCollections = entityCollections ?? new EntityCollections();
        _entityCounter = entityCounter ?? new EntityCounter();
        _dlsdXmlExporter = dlsdXmlExporter ?? new DlsdXmlExporter();
        _fieldNotesDrawingBuilder = fieldNotesDrawingBuilder ?? new FieldNotesDrawingBuilder();
        _transmittalBuilder = transmittalBuilder ?? new TransmittalBuilder(null, null, null, null);
        _settingOutPointGenerator = settingOutPointGenerator ?? new SettingOutPointGenerator();
        _cadHost = cadHost ?? new CadHost();
        // Falls back to the shared locator instance rather than a new one, so the default inserter
        // and certification service below use that same instance.
        _supportFileLocator = supportFileLocator ?? SupportFileLocator.Shared;
        _plotScaleCalculator = plotScaleCalculator ?? new PlotScaleCalculator();
        TitleBlockBuilder builder = titleBlockBuilder ?? new TitleBlockBuilder(null, null);
        _titleBlockInserter = titleBlockInserter ?? new TitleBlockInserter(_cadHost, _supportFileLocator, builder, null, null);
        _tdTableExporter = tdTableExporter ?? new TdTableExporter();
        _certificationService = certificationService ?? new CertificationService(_supportFileLocator, null);
        _surveyPlanUpdater = surveyPlanUpdater ?? new SurveyPlanUpdater(builder, _plotScaleCalculator, null, null, null);
    }

    /// <summary>
    /// Executes the full pipeline and returns a result holding the ordered step list, every
    /// progress line and, on success, the output files that were registered. flushHostAsync and
    /// confirmAsync are supplied by the caller. flushHostAsync is awaited between stage groups, and
    /// confirmAsync decides whether the output folder is opened. Progress is optional; each report
    /// is always mirrored into reportLines.
    /// </summary>
    public async Task<SurveyReturnsPipelineResult> RunAsync(
        CadDrawing document,
        CadNodSidecarData sidecarData,
        SurveyReturnsRequest request,
        string activeDocumentPath,
        string documentName,
        Func<Task> flushHostAsync,
        Func<string, Task<bool>> confirmAsync,
        IFileExplorerLauncher fileExplorerLauncher,
        IProgress<ProgressReport>? progress = null)
    {
        ArgumentNullException.ThrowIfNull(document);
        ArgumentNullException.ThrowIfNull(sidecarData);
        ArgumentNullException.ThrowIfNull(request);
        ArgumentNullException.ThrowIfNull(flushHostAsync);
        ArgumentNullException.ThrowIfNull(confirmAsync);
        ArgumentNullException.ThrowIfNull(fileExplorerLauncher);

        // steps is appended in execution order, not in step-number order. Step 9 runs before 7 and
        // 10, so consumers should not assume the list is sorted by Number.
        var steps = new List<MeasurementResult>();
        var reportLines = new List<string>();
        var createdFiles = new List<string>();
        // Root precedence is the explicit report location, then the active document's folder, then
        // a folder under My Documents. The CAD subfolder is always created under that root.
        string root = ResolveOutputRoot(request.ReportFilesLocation, activeDocumentPath);
        string cadFilesPath = Path.Combine(root, StringTable.Hl());
        Directory.CreateDirectory(root);
        Directory.CreateDirectory(cadFilesPath);
        // Invalid file-name characters are stripped from the base name because it becomes the
        // prefix of every output file built below.
        string documentBaseName = SanitizeFileName(ResolveBasePlanName(activeDocumentPath, documentName));

        // Writes the initial attribute set before any drawing work, so even an early failure
        // leaves the request and paths recorded. The failure paths overwrite this same section.
        Dictionary<string, string> planAttributes = CreateSidecarStore(request, root, cadFilesPath);
        SidecarStore.StoreValueSet(sidecarData, StringTable.axi(), planAttributes, true);
        WriteSidecarValue(sidecarData, StringTable.apP(), request.ProcedureType);
        WriteSidecarValue(sidecarData, StringTable.Bxl(), root);

        ReportStep(0, StringTable.EzH());
        SurveyPlottingSettings plotting = _plotScaleCalculator.ReadPlottingSettings(sidecarData);
        // Without a plot centre no anchor points can be placed. The run fails here, before any
        // entities are removed.
        if (!plotting.HasCenter)
        {
            steps.Add(new MeasurementResult(1d, StringTable.Ezh(), false, StringTable.EzI()));
            ReportStep(0, StringTable.EzI());
            SidecarStore.StoreValueSet(sidecarData, StringTable.axi(), CreateFailureStore(request, root, cadFilesPath, StringTable.EzI()), true);
            return new SurveyReturnsPipelineResult(false, StringTable.EzI(), steps, reportLines, root);
        }

        // Percent values rise monotonically through the run (0, 1, 5, 10, 11, 20, …, 100), so a
        // progress bar never moves backwards.
        ReportStep(1, $"{StringTable.Ezi()}{plotting.PlotScale.ToString(CultureInfo.InvariantCulture)}{StringTable.EzJ()}{FormatPoint(plotting.Center)}{StringTable.CBL()}{plotting.CenterSource}{StringTable.aRH()}");

        // Cleanup runs before title-block insertion. It clears every existing block reference and
        // block definition, so the block inserted next is the only one ValidateBlockReference can
        // match.
        await RunStepAsync(steps, 0d, StringTable.Ezj(), BuildCleanupSummary, ReportStep, 5);

        // Title-block insertion is awaited directly rather than through RunStepAsync. Its failure
        // must stop the run, whereas RunStepAsync would only record the failure and carry on.
        SurveyReturnsTitleBlockResult titleBlockResult = await InsertTitleBlockAsync(document, sidecarData, plotting);
        if (!titleBlockResult.Inserted)
        {
            steps.Add(new MeasurementResult(1d, StringTable.EzK(), false, titleBlockResult.Message));
            ReportStep(10, titleBlockResult.Message);
            SidecarStore.StoreValueSet(sidecarData, StringTable.axi(), CreateFailureStore(request, root, cadFilesPath, titleBlockResult.Message), true);
            return new SurveyReturnsPipelineResult(false, titleBlockResult.Message, steps, reportLines, root);
        }

        RecordStep(steps, 1d, StringTable.EzK(), titleBlockResult.Message);
        ReportStep(10, titleBlockResult.Message);
        // Each attribute tag the inserter could not fill is reported as its own progress line.
        // This does not change the step's success.
        foreach (string missingAttribute in titleBlockResult.MissingAttributeTags)
        {
            ReportStep(10, StringTable.Ezk() + missingAttribute);
        }

        // Step 1.1 throws when no reference with the inserted block name exists; RunStepAsync
        // turns that into a failed step without ending the run.
        await RunStepAsync(steps, 1.1, StringTable.EzL(), ValidateBlockReference, ReportStep, 11);

        double centerX = plotting.Center.PreciseX;
        double centerY = plotting.Center.PreciseY;
        RecordStep(steps, 2d, StringTable.Ezl(), $"{StringTable.EzM()}{plotting.CenterSource}{StringTable.Ezm()}{centerX.ToString(CultureInfo.InvariantCulture)}{StringTable.bxs()}{centerY.ToString(CultureInfo.InvariantCulture)}{StringTable.aRH()}");
        ReportStep(20, steps[^1].Message);

        double plottingScale = plotting.PlotScale;
        // scaleHeight is the plot scale expressed per thousand. For example, a scale of 500 gives
        // 0.5. It appears only in the recorded message.
        double scaleHeight = plottingScale / 1000d;
        RecordStep(steps, 3d, StringTable.EzN(), $"{StringTable.Ezn()}{plotting.PlotScaleSource}{StringTable.EzO()}{plottingScale.ToString(CultureInfo.InvariantCulture)}{StringTable.Ezo()}{scaleHeight.ToString(CultureInfo.InvariantCulture)}{StringTable.aRH()}");
        ReportStep(30, steps[^1].Message);

        // Anchor points are offset from the centre by fractions of the plot scale. For scale 500
        // and centre (cx, cy), tableAnchor is (cx − 166.67, cy + 33.33 + 50 = cy + 83.33) and
        // cornerPointTwo is (cx + 216.67, cy − 100). cornerPointThree is cornerPointTwo shifted a
        // further fixed 1000 units in X. The table export, field notes and transmittal each use
        // one of these three points.
        var tableAnchor = new ScPoint(
            centerX - (plottingScale / 3d),
            centerY + (plottingScale / 15d) + (plottingScale / 10d),
            0d);
        var cornerPointTwo = new ScPoint(
            centerX + (plottingScale / 3d) + (plottingScale / 10d),
            centerY - (plottingScale / 5d),
            0d);
        var cornerPointThree = new ScPoint(
            centerX + 1000d + (plottingScale / 3d) + (plottingScale / 10d),
            centerY - (plottingScale / 5d),
            0d);
        RecordStep(steps, 4d, StringTable.EzP(), $"{StringTable.Ezp()}{FormatPoint(tableAnchor)}{StringTable.EzQ()}{FormatPoint(cornerPointTwo)}{StringTable.Ezq()}{FormatPoint(cornerPointThree)}{StringTable.aRH()}");
        ReportStep(40, steps[^1].Message);

        await RunStepAsync(steps, 5d, StringTable.EzR(), GenerateSettingPoints, ReportStep, 50);

        // ReadSidecarValue returns its fallback when the key is absent, and the comparison is
        // against that same fallback. So step 5.1 is recorded both when the stored value matches
        // and when nothing is stored.
        if (ReadSidecarValue(sidecarData, StringTable.bUM(), StringTable.iZ()).Equals(StringTable.iZ(), StringComparison.OrdinalIgnoreCase))
        {
            RecordStep(steps, 5.1, StringTable.Ezr(), StringTable.EzS());
            ReportStep(55, steps[^1].Message);
        }

        await RunStepAsync(steps, 6d, StringTable.Ezs(), GenerateSurveyPlot, ReportStep, 60);

        // Same pattern as above: a missing value counts as a match, so the traverse report is
        // produced unless the sidecar holds some other non-blank value. Otherwise step 8 is
        // recorded as successful with a fixed message and no file is registered.
        if (ReadSidecarValue(sidecarData, StringTable.buX(), StringTable.iZ()).Equals(StringTable.iZ(), StringComparison.OrdinalIgnoreCase))
        {
            string reportPath = Path.Combine(cadFilesPath, documentBaseName + StringTable.Ehl());
            await RunStepAsync(
                steps,
                8d,
                StringTable.EzT(),
                () => Task.FromResult(_blockLibrary.CreateTraverseReport(document, sidecarData, new TraverseReportDialogResult(TraverseReportSelectionMode.All, reportPath, false)).Message),
                ReportStep,
                70);
            // The path is registered after the step whether the step succeeded or failed, so
            // createdFiles lists intended outputs rather than confirmed ones. The same holds for
            // the later AddCreatedFile calls.
            AddCreatedFile(createdFiles, reportPath);
        }
        else
        {
            RecordStep(steps, 8d, StringTable.EzT(), StringTable.Ezt());
            ReportStep(70, steps[^1].Message);
        }

        // Both report paths are captured by GenerateSettingOutReport. The traverse path sits in
        // the CAD subfolder and the setting-out path sits directly in the root.
        string traverseReportPath = Path.Combine(cadFilesPath, documentBaseName + StringTable.EzU());
        string settingOutReportPath = Path.Combine(root, documentBaseName + StringTable.EhN());
        await RunStepAsync(steps, 9d, StringTable.Ezu(), GenerateSettingOutReport, ReportStep, 80);
        AddCreatedFile(createdFiles, traverseReportPath);
        AddCreatedFile(createdFiles, settingOutReportPath);

        string cornerDrawingPath = Path.Combine(cadFilesPath, documentBaseName + StringTable.CDR());
        // Step 7 calls WriteCornerDrawing with cornerDrawingPath, and step 10 exports the XML with
        // resultWriterPath. Each path variable is consumed by the local function that captures it,
        // whatever the function names suggest.
        await RunStepAsync(steps, 7d, StringTable.EzV(), GenerateResultWriter, ReportStep, 90);
        AddCreatedFile(createdFiles, cornerDrawingPath);

        string resultWriterPath = Path.Combine(cadFilesPath, documentBaseName + StringTable.bts());
        await RunStepAsync(steps, 10d, StringTable.dOo(), GenerateCornerDrawing, ReportStep, 92);
        AddCreatedFile(createdFiles, resultWriterPath);

        await flushHostAsync();
        reportLines.Add(StringTable.Ezv());

        // Field notes are placed at cornerPointTwo and the transmittal at cornerPointThree; the
        // two placements are 1000 units apart in X.
        await RunStepAsync(steps, 11d, StringTable.EzW(), GenerateFieldNotes, ReportStep, 94);
        await RunStepAsync(steps, 12d, StringTable.Ezw(), GenerateTransmittal, ReportStep, 96);
        await RunStepAsync(steps, 13d, StringTable.EzX(), GenerateCertification, ReportStep, 97);

        await flushHostAsync();
        reportLines.Add(StringTable.Ezx());
        // The text style is applied and two layers are frozen outside RunStepAsync. Their messages
        // go only to reportLines, not to steps, so they never count towards the success or failure
        // totals.
        string textStyleMessage = ApplyTitleBlockTextStyle(document);
        reportLines.Add(textStyleMessage);
        FreezeLayer(document, StringTable.bxj(), reportLines);
        FreezeLayer(document, StringTable.cNn(), reportLines);
        await flushHostAsync();

        // The plan update freezes the same two layers again after its own changes (see
        // UpdatePlan).
        await RunStepAsync(steps, 14d, StringTable.EzY(), UpdatePlan, ReportStep, 99);
        await flushHostAsync();

        // Summary store counts successes and failures across all recorded steps. It replaces the
        // initial attribute set in the same section.
        SidecarStore.StoreValueSet(sidecarData, StringTable.axi(), CreateSummaryStore(request, root, cadFilesPath, steps), true);
        ReportStep(100, StringTable.Ezy());

        // Runs after progress has reached 100. The pipeline result is successful whether or not
        // the user opens the folder or the launch reports a problem.
        bool launchFolder = await confirmAsync(StringTable.EzZ());
        if (launchFolder)
        {
            FileExplorerLaunchResult launchResult = await fileExplorerLauncher.OpenFolderAsync(root);
            reportLines.Add(launchResult.Message);
        }

        // Success here only means the run reached the end; individual steps may still have failed.
        return new SurveyReturnsPipelineResult(true, StringTable.Ezz(), steps, reportLines, root, createdFiles);

        // Shared reporter: pushes to the optional progress sink and always keeps a copy in
        // reportLines, which the result returns.
        void ReportStep(int percent, string message)
        {
            progress?.Report(new ProgressReport(percent, message));
            reportLines.Add(message);
        }

        Task<string> BuildCleanupSummary()
        {
            SurveyReturnsCleanupResult cleanup = RemoveTargetedObjects(document);
            return Task.FromResult($"{StringTable.EZv()}{cleanup.RemovedEntityCount}{StringTable.EZW()}{cleanup.RemovedLayerCount}{StringTable.EZw()}{cleanup.RemovedBlockDefinitionCount}{StringTable.EZX()}");
        }

        // Counts block references whose name equals the inserted block name, ignoring case. Zero
        // matches throws so the step is recorded as failed.
        Task<string> ValidateBlockReference()
        {
            int matchCount = document.Entities
                .OfType<ScBlockReference>()
                .Count(reference => reference.BlockName.Equals(titleBlockResult.BlockName, StringComparison.OrdinalIgnoreCase));
            if (matchCount == 0)
            {
                throw new InvalidOperationException(StringTable.EZx() + titleBlockResult.BlockName + StringTable.blZ());
            }

            return Task.FromResult(StringTable.EZY() + titleBlockResult.BlockName + StringTable.EZy());
        }

        // Chooses setout mode when either the request or the stored procedure type matches. A
        // generator result with Success false still returns normally, only with a different
        // message prefix, so the step itself is recorded as successful.
        Task<string> GenerateSettingPoints()
        {
            bool isSetout = IsSetoutProcedure(sidecarData, request);
            GenerateSettingPointsResult result = _settingOutPointGenerator.Generate(document, sidecarData, isSetout, activeDocumentPath);
            if (!result.Success)
            {
                return Task.FromResult(StringTable.EZZ() + result.Message);
            }

            return Task.FromResult(StringTable.EZz() + result.Message);
        }

        Task<string> GenerateSurveyPlot()
        {
            return Task.FromResult(_tdTableExporter.BuildTdTable(document, sidecarData, tableAnchor, plotting, activeDocumentPath).Message);
        }

        Task<string> GenerateSettingOutReport()
        {
            return Task.FromResult(_entityCollections.CreateSettingOutReport(document, sidecarData, new SettingOutReportDialogResult(SettingOutReportSelectionMode.All, traverseReportPath, settingOutReportPath, false)).Message);
        }

        Task<string> GenerateResultWriter()
        {
            return Task.FromResult(_entityCounter.WriteCornerDrawing(document, sidecarData, cornerDrawingPath).Message);
        }

        Task<string> GenerateCornerDrawing()
        {
            return Task.FromResult(_dlsdXmlExporter.ExportDlsdXml(document, sidecarData, new DlsdExportInput(resultWriterPath, documentBaseName, (IDocumentDisplay?)null)).Message);
        }

        async Task<string> GenerateFieldNotes()
        {
            FieldNotesDrawingResult result = await _fieldNotesDrawingBuilder.BuildFieldNotesDrawingAsync(document, sidecarData, activeDocumentPath, cornerPointTwo);
            return result.Message;
        }

        // Loads the transmittal definition and drives a TransmittalCommand as an interactive
        // command would: Start, then one point input at cornerPointThree. It uses a fresh
        // CommandHistory rather than any shared one.
        async Task<string> GenerateTransmittal()
        {
            TransmittalInfo transmittalInfo = await _transmittalBuilder.LoadDefinitionAsync();
            var command = new TransmittalCommand(document, new CommandHistory(), sidecarData, _transmittalBuilder, transmittalInfo);
            command.Start();
            command.HandlePointInput(cornerPointThree);
            return StringTable.FoW() + FormatPoint(cornerPointThree) + StringTable.aRH();
        }

        // Certification warnings are reported as separate progress lines at 97 percent before the
        // step's own message is recorded.
        Task<string> GenerateCertification()
        {
            SurveyReturnsCertificationResult result = _certificationService.Certify(document, sidecarData, plotting, ResolveTitleBlockName(sidecarData), null);
            foreach (string warning in result.Warnings)
            {
                ReportStep(97, StringTable.EzA() + warning);
            }

            return Task.FromResult(result.Message);
        }

        // Builds one message from all update counters. Corner-label height, offset and linetype
        // scale go through FormatNumber so the invariant culture is used for decimals.
        Task<string> UpdatePlan()
        {
            UpdatePlanResult result = _surveyPlanUpdater.UpdatePlan(document, sidecarData);
            FreezeLayer(document, StringTable.bxj(), reportLines);
            FreezeLayer(document, StringTable.cNn(), reportLines);
            return Task.FromResult(
                $"{StringTable.Eza()}{result.TitleBlockReferenceCount}{StringTable.LookupString24043()}{result.AttributesUpdatedCount}{StringTable.EzB()}{result.MissingDataCount}{StringTable.Ezb()}{result.UpdatedTextCount}{StringTable.EzC()}{result.UpdatedCircleCount}{StringTable.Ezc()}{result.UpdatedAdjoiningParcelLineCount}{StringTable.LookupString24100()}{result.UpdatedCornerLabelCount}{StringTable.EzD()}{StringTable.Ezd()}{FormatNumber(result.CornerLabelHeight)}{StringTable.bjk()}{StringTable.EzE()}{FormatNumber(result.CornerLabelOffset)}{StringTable.bjk()}{StringTable.Eze()}{result.CornerLabelLayer}{StringTable.bjk()}{StringTable.EzF()}{FormatNumber(result.CornerLabelLinetypeScale)}");
        }
    }

    /// <summary>
    /// Wraps one stage: awaits it, records a successful step with its message, and reports
    /// progress. Any exception is caught and recorded as a failed step whose message combines the
    /// formatted step number, the name and the exception message. The exception is never rethrown,
    /// so later steps still run.
    /// </summary>
    private static async Task RunStepAsync(
        List<MeasurementResult> steps,
        double number,
        string name,
        Func<Task<string>> step,
        Action<int, string> report,
        int percent)
    {
        try
        {
            string message = await step();
            RecordStep(steps, number, name, message);
            report(percent, message);
        }
        catch (Exception ex)
        {
            string failureMessage = $"{StringTable.EMF()}{FormatStepNumber(number)}{StringTable.bIz()}{name}{StringTable.eAA()}{ex.Message}";
            steps.Add(new MeasurementResult(number, name, false, failureMessage));
            report(percent, failureMessage);
        }
    }

    private static void RecordStep(List<MeasurementResult> steps, double number, string name, string message)
    {
        steps.Add(new MeasurementResult(number, name, true, message));
    }

    /// <summary>
    /// Blank paths are skipped; a non-blank path is added even if a file with that path was never
    /// written.
    /// </summary>
    private static void AddCreatedFile(List<string> createdFiles, string outputPath)
    {
        if (!string.IsNullOrWhiteSpace(outputPath))
        {
            createdFiles.Add(outputPath);
        }
    }

    /// <summary>
    /// Collects every block reference plus any entity on three specific layers, removes them in one
    /// undoable operation, then clears all block definitions. The current layer is moved off those
    /// three layers before they are removed, and removedLayerCount counts only the layers that
    /// actually existed.
    /// </summary>
    private SurveyReturnsCleanupResult RemoveTargetedObjects(CadDrawing document)
    {
        List<ScEntity> targetEntities = document.Entities
            .Where(entity => entity is ScBlockReference
                || entity.LayerName.Equals(StringTable.bXG(), StringComparison.OrdinalIgnoreCase)
                || entity.LayerName.Equals(StringTable.CHw(), StringComparison.OrdinalIgnoreCase)
                || entity.LayerName.Equals(StringTable.vr(), StringComparison.OrdinalIgnoreCase))
            .ToList();

        // Skips the undo call entirely when nothing matched, so an empty drawing records no undo
        // entry.
        int removedEntityCount = targetEntities.Count == 0
            ? 0
            : document.RemoveEntitiesWithUndo(targetEntities, StringTable.CWG());

        // Counts definitions before clearing them; this pre-clear count is what the result reports
        // as removed.
        int blockDefinitionCount = document.BlockDefinitions.Count;
        if (blockDefinitionCount > 0)
        {
            document.SetBlockDefinitions(Array.Empty<ScBlockDefinition>());
        }

        int removedLayerCount = 0;
        if (document.CurrentLayerName.Equals(StringTable.bXG(), StringComparison.OrdinalIgnoreCase)
            || document.CurrentLayerName.Equals(StringTable.CHw(), StringComparison.OrdinalIgnoreCase)
            || document.CurrentLayerName.Equals(StringTable.vr(), StringComparison.OrdinalIgnoreCase))
        {
            document.SetCurrentLayer(StringTable.n());
        }

        foreach (string layerName in new[] { StringTable.bXG(), StringTable.CHw(), StringTable.vr() })
        {
            if (document.Layers.RemoveLayer(layerName))
            {
                removedLayerCount++;
                document.MarkDirty();
            }
        }

        return new SurveyReturnsCleanupResult(removedEntityCount, removedLayerCount, blockDefinitionCount);
    }

    /// <summary>
    /// Inserts the title block with fixed command options. Thrown exceptions and a non-inserted
    /// result both become a failed result with the same message prefix. On success the block name
    /// comes from the inserted reference, or, when there is none, from the title-block name plus a
    /// fixed suffix.
    /// </summary>
    private async Task<SurveyReturnsTitleBlockResult> InsertTitleBlockAsync(
        CadDrawing document,
        CadNodSidecarData sidecarData,
        SurveyPlottingSettings plotting)
    {
        TitleBlockInsertionResult result;
        try
        {
            result = await _titleBlockInserter.InsertTitleBlockAsync(
                document,
                sidecarData,
                plotting,
                new CommandOptions(
                    StringTable.axi(),
                    StringTable.eAa(),
                    StringTable.eAB(),
                    StringTable.eAb(),
                    StringTable.eAC(),
                    false,
                    false,
                    true));
        }
        catch (Exception ex)
        {
            return new SurveyReturnsTitleBlockResult(false, StringTable.eAc() + ex.Message);
        }

        if (!result.Inserted)
        {
            return new SurveyReturnsTitleBlockResult(false, StringTable.eAc() + result.Message);
        }

        return new SurveyReturnsTitleBlockResult(
            true,
            result.Message,
            result.MissingAttributeTags,
            result.Reference?.BlockName ?? result.TitleBlockName + StringTable.bvx());
    }

    /// <summary>
    /// Looks up the title-block name under a primary key and then a secondary one. A blank name, or
    /// one starting with a particular prefix, yields a fixed default. Otherwise the trimmed value
    /// is reduced to its file name without extension; for example, " Plans\TB.dwg " becomes "TB".
    /// </summary>
    private static string ResolveTitleBlockName(CadNodSidecarData sidecarData)
    {
        string name = ReadSidecarValue(sidecarData, StringTable.Chu(), string.Empty);
        if (string.IsNullOrWhiteSpace(name))
        {
            name = ReadSidecarValue(sidecarData, StringTable.Chv(), string.Empty);
        }

        if (string.IsNullOrWhiteSpace(name) || name.TrimStart().StartsWith(StringTable.CWg(), StringComparison.OrdinalIgnoreCase))
        {
            return StringTable.BtP();
        }

        return Path.GetFileNameWithoutExtension(name.Trim());
    }

    /// <summary>
    /// Freezes a layer by name and adds one report line either way. A missing layer is reported and
    /// skipped. If the layer is current, the current layer is switched to another first, and the
    /// outcome of SetLayerFrozen picks the success or failure line.
    /// </summary>
    private static void FreezeLayer(CadDrawing document, string layerName, List<string> reportLines)
    {
        CadLayer? layer = document.Layers.FindLayer(layerName);
        if (layer == null)
        {
            reportLines.Add(StringTable.CWH() + layerName + StringTable.CWh());
            return;
        }

        if (layer.IsCurrent)
        {
            document.SetCurrentLayer(StringTable.n());
        }

        if (document.SetLayerFrozen(layer, true))
        {
            reportLines.Add(StringTable.CWH() + layerName + StringTable.CWI());
            return;
        }

        reportLines.Add(StringTable.CWi() + layerName + StringTable.CWJ());
    }

    /// <summary>
    /// Finds the named text style or creates it, sets its font and tries to make it current. The
    /// drawing is marked dirty even when TrySetCurrentStyle does not succeed.
    /// </summary>
    private static string ApplyTitleBlockTextStyle(CadDrawing document)
    {
        CadTextStyle style = document.TextStyles.FindStyle(StringTable.bTL())
            ?? document.TextStyles.AddStyle(StringTable.bTL());
        style.FontName = StringTable.bif();
        document.TextStyles.TrySetCurrentStyle(style.Name);
        document.MarkDirty();
        return StringTable.CWj();
    }

    /// <summary>
    /// Base attribute set written to the sidecar, keyed case-insensitively. The timestamp uses
    /// DateTimeOffset.ToString without a culture, so its text follows the current culture.
    /// CreateSummaryStore and CreateFailureStore start from this set and overwrite selected keys.
    /// </summary>
    private static Dictionary<string, string> CreateSidecarStore(SurveyReturnsRequest request, string root, string cadFilesPath)
    {
        return new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            [StringTable.lE()] = StringTable.axi(),
            [StringTable.bUY()] = StringTable.CWK(),
            [StringTable.bWE()] = StringTable.axI(),
            [StringTable.bWe()] = StringTable.CWk(),
            [StringTable.bWF()] = StringTable.CWL(),
            [StringTable.CAi()] = StringTable.CWl(),
            [StringTable.Bxl()] = root,
            [StringTable.CWM()] = cadFilesPath,
            [StringTable.apP()] = request.ProcedureType,
            [StringTable.CWm()] = StringTable.bLI(),
            [StringTable.boR()] = StringTable.axi(),
            [StringTable.bSH()] = StringTable.CWN(),
            [StringTable.bor()] = DateTimeOffset.UtcNow.ToString(),
        };
    }

    private static Dictionary<string, string> CreateSummaryStore(
        SurveyReturnsRequest request,
        string root,
        string cadFilesPath,
        IReadOnlyList<MeasurementResult> steps)
    {
        Dictionary<string, string> store = CreateSidecarStore(request, root, cadFilesPath);
        store[StringTable.bSH()] = StringTable.CWn();
        store[StringTable.CWO()] = steps.Count(step => step.Success).ToString(CultureInfo.InvariantCulture);
        store[StringTable.CWo()] = steps.Count(step => !step.Success).ToString(CultureInfo.InvariantCulture);
        // Joins one entry per step, each made of the formatted step number, a separator and one of
        // two markers chosen by Success, in execution order.
        store[StringTable.CWP()] = string.Join(
            StringTable.CWp(),
            steps.Select(step => FormatStepNumber(step.Number) + StringTable.Bbe() + (step.Success ? StringTable.aB() : StringTable.EZV())));
        return store;
    }

    /// <summary>
    /// Failure variant: records the message and replaces the counts and step list with fixed
    /// StringTable values instead of counting real steps.
    /// </summary>
    private static Dictionary<string, string> CreateFailureStore(
        SurveyReturnsRequest request,
        string root,
        string cadFilesPath,
        string message)
    {
        Dictionary<string, string> store = CreateSidecarStore(request, root, cadFilesPath);
        store[StringTable.bSH()] = StringTable.CWQ();
        store[StringTable.CWq()] = message;
        store[StringTable.CWO()] = StringTable.n();
        store[StringTable.CWo()] = StringTable.JL();
        store[StringTable.CWP()] = StringTable.CWR();
        return store;
    }

    /// <summary>
    /// Read-modify-write: merges the key into the survey values already stored in one section and
    /// writes the whole set back, then also sets the key as a standalone sidecar value. Other keys
    /// in that section are preserved.
    /// </summary>
    internal static void WriteSidecarValue(CadNodSidecarData sidecarData, string key, string value)
    {
        Dictionary<string, string> values = SidecarStore.CollectSurveyValues(sidecarData, StringTable.pl());
        values[key] = value;
        SidecarStore.StoreValueSet(sidecarData, StringTable.pl(), values, false);
        SidecarStore.SetSidecarValue(sidecarData, key, value);
    }

    private static bool IsSetoutProcedure(CadNodSidecarData sidecarData, SurveyReturnsRequest request)
    {
        return request.ProcedureType.Equals(StringTable.WI(), StringComparison.OrdinalIgnoreCase)
            || ReadSidecarValue(sidecarData, StringTable.apP(), StringTable.Wg()).Equals(StringTable.WI(), StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// A non-blank report location is used as given after trimming. Otherwise the document's
    /// directory is used, and finally a folder under the user's Documents.
    /// </summary>
    private static string ResolveOutputRoot(string reportFilesLocation, string activeDocumentPath)
    {
        if (!string.IsNullOrWhiteSpace(reportFilesLocation))
        {
            return reportFilesLocation.Trim();
        }

        if (!string.IsNullOrWhiteSpace(activeDocumentPath))
        {
            string? directory = Path.GetDirectoryName(activeDocumentPath);
            if (!string.IsNullOrWhiteSpace(directory))
            {
                return directory;
            }
        }

        return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), StringTable.ZU());
    }

    private static string ResolveBasePlanName(string activeDocumentPath, string documentName)
    {
        if (!string.IsNullOrWhiteSpace(activeDocumentPath))
        {
            string fileName = Path.GetFileNameWithoutExtension(activeDocumentPath);
            if (!string.IsNullOrWhiteSpace(fileName))
            {
                return fileName;
            }
        }

        if (!string.IsNullOrWhiteSpace(documentName))
        {
            return documentName;
        }

        return StringTable.btt();
    }

    /// <summary>
    /// Removes every character that Path.GetInvalidFileNameChars reports for the current platform.
    /// A name made only of such characters or whitespace falls back to a fixed default.
    /// </summary>
    private static string SanitizeFileName(string name)
    {
        var invalidCharacters = new HashSet<char>();
        foreach (char invalidCharacter in Path.GetInvalidFileNameChars())
        {
            invalidCharacters.Add(invalidCharacter);
        }

        string sanitized = new string(name.Where(character => !invalidCharacters.Contains(character)).ToArray());
        if (!string.IsNullOrWhiteSpace(sanitized))
        {
            return sanitized;
        }

        return StringTable.btt();
    }

    private static string FormatPoint(ScPoint point)
    {
        return $"{StringTable.BbB()}{point.PreciseX.ToString(CultureInfo.InvariantCulture)}{StringTable.iR()}{point.PreciseY.ToString(CultureInfo.InvariantCulture)}{StringTable.Bbb()}";
    }

    private static string FormatNumber(double value)
    {
        return value.ToString(CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Whole numbers within 0.0001 print without decimals, for example 5.0 as "5" and 14.00001 as
    /// "14". Other values keep their decimals, so 1.1 stays "1.1".
    /// </summary>
    private static string FormatStepNumber(double number)
    {
        if (!(Math.Abs(number - Math.Round(number)) < 0.0001))
        {
            return number.ToString(CultureInfo.InvariantCulture);
        }

        return ((int)Math.Round(number)).ToString(CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Returns the first non-blank trimmed value found, else the fallback. One special key first
    /// searches the survey values of six sections. Then every key is searched in the string values
    /// of five sections, in the order listed. The last resort is a raw dictionary entry converted
    /// with the invariant culture.
    /// </summary>
    private static string ReadSidecarValue(CadNodSidecarData sidecarData, string key, string fallback)
    {
        if (key.Equals(StringTable.bUM(), StringComparison.OrdinalIgnoreCase))
        {
            foreach (string section in new[] { StringTable.bVh(), StringTable.axi(), StringTable.pl(), StringTable.aYc(), StringTable.bOb(), StringTable.axb() })
            {
                if (SidecarStore.CollectSurveyValues(sidecarData, section).TryGetValue(key, out string? surveyValue)
                    && !string.IsNullOrWhiteSpace(surveyValue))
                {
                    return surveyValue.Trim();
                }
            }
        }

        foreach (string section in new[] { StringTable.axi(), StringTable.pl(), StringTable.aYc(), StringTable.bOb(), StringTable.axb() })
        {
            if (SidecarStore.CollectStringValues(sidecarData, section).TryGetValue(key, out string? value)
                && !string.IsNullOrWhiteSpace(value))
            {
                return value.Trim();
            }
        }

        if (sidecarData.Dictionaries.TryGetValue(StringTable.boq(), out var dictionary)
            && dictionary.TryGetValue(key, out object? rawValue))
        {
            string text = Convert.ToString(rawValue, CultureInfo.InvariantCulture) ?? string.Empty;
            if (!string.IsNullOrWhiteSpace(text))
            {
                return text.Trim();
            }
        }

        return fallback;
    }
}
