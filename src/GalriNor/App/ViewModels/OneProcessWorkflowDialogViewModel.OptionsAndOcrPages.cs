/*
 * Holds the dialog's option settings and manages the ordered list of title pages fed to OCR, along
 * with the extracted title data. The first eight string properties read and write through
 * GetPropertyValue/SetPropertyValue with a default and a key, while the rest use backing fields.
 * Mode groups compare one stored string against StringTable values, and their setters act only
 * when given true, so each group behaves like a radio group. Every page edit (add, remove, move,
 * clear, merge) rebuilds the list, renumbers it from 1, rewrites OcrImagePath through
 * RefreshPageList and usually calls SaveWorkflow. Title data moves into the editable properties
 * through ApplyTitleExtraction and back out, trimmed, through BuildExtractionResult.
 */
using System.Collections.Specialized;
using System.IO;
using App.LotAdjustment;
using Avalonia.Media.Imaging;
using Localization;
using Subdivision;
using GalriNor.App.Models.Survey;
using GalriNor.App.Services.Survey;

namespace GalriNor.App.ViewModels;

public sealed partial class OneProcessWorkflowDialogViewModel : ViewModelBase
{
    public string TraverseDistancePrecision { get => GetPropertyValue(StringTable.DistancePrecisionDefault(), StringTable.TraverseDatableDistancePrecision()); set => SetPropertyValue(value, StringTable.TraverseDatableDistancePrecision()); }
    public string TraverseLoopNumber { get => GetPropertyValue(StringTable.CommonDefault(), StringTable.TraverseNumberLoop()); set => SetPropertyValue(value, StringTable.TraverseNumberLoop()); }
    public string TraverseStartingNumber { get => GetPropertyValue(StringTable.CommonDefault(), StringTable.TraverseNumberStartingStation()); set => SetPropertyValue(value, StringTable.TraverseNumberStartingStation()); }
    public string TraverseStartingNorthing { get => GetPropertyValue(StringTable.NorthingDefault(), StringTable.TraverseStartingNorthing()); set => SetPropertyValue(value, StringTable.TraverseStartingNorthing()); }
    public string TraverseStartingEasting { get => GetPropertyValue(StringTable.EastingDefault(), StringTable.TraverseStartingEasting()); set => SetPropertyValue(value, StringTable.TraverseStartingEasting()); }
    public string TraverseBackSightNorthing { get => GetPropertyValue(StringTable.NorthingDefault(), StringTable.TraverseBackSightNorthing()); set => SetPropertyValue(value, StringTable.TraverseBackSightNorthing()); }
    public string TraverseBackSightEasting { get => GetPropertyValue(StringTable.EastingDefault(), StringTable.TraverseBackSightEasting()); set => SetPropertyValue(value, StringTable.TraverseBackSightEasting()); }
    public string SurveyReturnsOutputFolder { get => GetPropertyValue(StringTable.CommonDefault(), StringTable.SurveyReturnsOutputDirectory()); set => SetPropertyValue(value, StringTable.SurveyReturnsOutputDirectory()); }
    public string TitleType { get => titleType; set => SetProperty(ref titleType, value); }
    public string RegistrationStatus { get => registrationStatus; set => SetProperty(ref registrationStatus, value); }
    public string ParcelType { get => parcelTypeValue; set => SetProperty(ref parcelTypeValue, value); }
    public bool PlotParcelNumber { get => plotParcelNumber; set => SetProperty(ref plotParcelNumber, value); }
    public bool PlotSurveyNumber { get => plotSurveyNumber; set => SetProperty(ref plotSurveyNumber, value); }
    public bool PlotClaimant { get => plotClaimant; set => SetProperty(ref plotClaimant, value); }
    public bool PlotDefineParcel { get => plotDefineParcel; set => SetProperty(ref plotDefineParcel, value); }
    public bool ApplyConformance { get => applyConformanceFlag; set => SetProperty(ref applyConformanceFlag, value); }
    public bool AutomaticAdjoiningCreation { get => automaticAdjoiningCreationFlag; set => SetProperty(ref automaticAdjoiningCreationFlag, value); }
    public bool FromParcelDefinition { get => fromParcelDefinitionFlag; set => SetProperty(ref fromParcelDefinitionFlag, value); }
    public bool CreateRiverSymbol { get => createRiverSymbol; set => SetProperty(ref createRiverSymbol, value); }
    public bool CreateWaterBodySymbol { get => createWaterBodySymbol; set => SetProperty(ref createWaterBodySymbol, value); }
    public bool CreateRoadSymbol { get => createRoadSymbol; set => SetProperty(ref createRoadSymbol, value); }
    public bool CleanupAndDefineMotherLot { get => cleanupAndDefineMotherLot; set => SetProperty(ref cleanupAndDefineMotherLot, value); }
    public bool CreateConsolidationBoundary { get => createConsolidationBoundary; set => SetProperty(ref createConsolidationBoundary, value); }
    public bool DistributeRemainder { get => distributeRemainder; set => SetProperty(ref distributeRemainder, value); }
    public bool ConcatenateSurveyNo { get => concatenateSurveyNo; set => SetProperty(ref concatenateSurveyNo, value); }
    public bool LabelMotherLot { get => labelMotherLot; set => SetProperty(ref labelMotherLot, value); }
    public bool LabelResultantLot { get => labelResultantLot; set => SetProperty(ref labelResultantLot, value); }
    /// <summary>
    /// Changing this also raises TraverseSetAlongBoundary, which is its negation, so a two-option
    /// control bound to both stays consistent.
    /// </summary>
    public bool TraverseByTraverse { get => traverseByTraverse; set { if (SetProperty(ref traverseByTraverse, value)) OnPropertyChanged(nameof(TraverseSetAlongBoundary)); } }
    /// <summary>
    /// Setting false does nothing; only choosing this option (true) clears TraverseByTraverse. The
    /// same pattern is used for TraversePickOnScreen and ComplexSurveyReturns.
    /// </summary>
    public bool TraverseSetAlongBoundary { get => !traverseByTraverse; set { if (value) TraverseByTraverse = false; } }
    public bool TraverseEncoding { get => traverseEncoding; set { if (SetProperty(ref traverseEncoding, value)) OnPropertyChanged(nameof(TraversePickOnScreen)); } }
    public bool TraversePickOnScreen { get => !traverseEncoding; set { if (value) TraverseEncoding = false; } }
    /// <summary>
    /// Turning compass adjustment on turns transit off, and the reverse in the next setter. Turning
    /// either off leaves both false, so unlike the pairs above, "neither" is a reachable state.
    /// </summary>
    public bool TraverseCompassAdjustment { get => traverseCompassAdjustment; set { if (SetProperty(ref traverseCompassAdjustment, value)) { if (value) TraverseTransitAdjustment = false; } } }
    public bool TraverseTransitAdjustment { get => traverseTransitAdjustment; set { if (SetProperty(ref traverseTransitAdjustment, value) && value) TraverseCompassAdjustment = false; } }
    public bool SimpleSurveyReturns { get => simpleSurveyReturns; set { if (SetProperty(ref simpleSurveyReturns, value)) OnPropertyChanged(nameof(ComplexSurveyReturns)); } }
    public bool ComplexSurveyReturns { get => !simpleSurveyReturns; set { if (value) SimpleSurveyReturns = false; } }
    /// <summary>
    /// True when the stored mode string equals this option's value. A false assignment is ignored,
    /// so unchecking a radio button never clears the mode; only selecting another option changes
    /// it.
    /// </summary>
    public bool OcrSourceReviewed { get => ocrSourceMode == StringTable.TitleOcrSourceReviewed(); set { if (value) SetOcrSourceMode(StringTable.TitleOcrSourceReviewed()); } }
    public bool OcrSourceTextFile { get => ocrSourceMode == StringTable.TitleOcrSourceTextFile(); set { if (value) SetOcrSourceMode(StringTable.TitleOcrSourceTextFile()); } }
    public bool PartitionSimple { get => partitionMode == StringTable.SimpleFormatValue(); set { if (value) SetPartitionMode(StringTable.SimpleFormatValue()); } }
    public bool PartitionComplex { get => partitionMode == StringTable.ComplexFormatValue(); set { if (value) SetPartitionMode(StringTable.ComplexFormatValue()); } }
    public bool PartitionOffset { get => partitionMode == StringTable.OffsetPartitionPlanValue(); set { if (value) SetPartitionMode(StringTable.OffsetPartitionPlanValue()); } }
    public bool SubdivisionByArea { get => subdivisionMethod == StringTable.SubdivisionByArea(); set { if (value) SetSubdivisionMethod(StringTable.SubdivisionByArea()); } }
    public bool SubdivisionByPortions { get => subdivisionMethod == StringTable.SubdivisionByPortions(); set { if (value) SetSubdivisionMethod(StringTable.SubdivisionByPortions()); } }
    public bool SuffixAlphabetic { get => suffixMode == StringTable.SuffixAlphabetic(); set { if (value) SetSuffixMode(StringTable.SuffixAlphabetic()); } }
    public bool SuffixNumeric { get => suffixMode == StringTable.SuffixNumeric(); set { if (value) SetSuffixMode(StringTable.SuffixNumeric()); } }
    public bool LotInfoSimple { get => lotInfoMode == StringTable.SimpleFormatValue(); set { if (value) SetLotInfoMode(StringTable.SimpleFormatValue()); } }
    public bool LotInfoComplex { get => lotInfoMode == StringTable.ComplexFormatValue(); set { if (value) SetLotInfoMode(StringTable.ComplexFormatValue()); } }
    public bool AdjoiningAttachSegment { get => adjoiningSource == StringTable.AdjoiningAttachSegment(); set { if (value) SetAdjoiningSource(StringTable.AdjoiningAttachSegment()); } }
    public bool AdjoiningAttachCorner { get => adjoiningSource == StringTable.AdjoiningAttachCorner(); set { if (value) SetAdjoiningSource(StringTable.AdjoiningAttachCorner()); } }
    public bool AdjoiningAttachTable { get => adjoiningSource == StringTable.AdjoiningAttachTable(); set { if (value) SetAdjoiningSource(StringTable.AdjoiningAttachTable()); } }
    public bool AdjoiningCaseUpper { get => adjoiningLabelCase == StringTable.AdjoiningCaseUpper(); set { if (value) SetAdjoiningLabelCase(StringTable.AdjoiningCaseUpper()); } }
    public bool AdjoiningCaseTitle { get => adjoiningLabelCase == StringTable.AdjoiningCaseTitle(); set { if (value) SetAdjoiningLabelCase(StringTable.AdjoiningCaseTitle()); } }
    /// <summary>
    /// A new selection reloads the preview bitmap and raises the OCR-related notifications.
    /// Assigning the same page again does nothing, because SetProperty reports no change.
    /// </summary>
    public WorkflowTitleOcrPage? SelectedTitleOcrPage { get => selectedTitleOcrPage; set { if (SetProperty(ref selectedTitleOcrPage, value)) { RefreshPreview(); RaiseTitleOcrNotifications(); } } }
    /// <summary>
    /// Raises the two derived flags below, because both depend on whether an image is loaded.
    /// </summary>
    public Bitmap? TitleOcrPreviewImage { get => ocrPreviewBitmap; private set { if (SetProperty(ref ocrPreviewBitmap, value)) { OnPropertyChanged(nameof(HasTitleOcrPreviewImage)); OnPropertyChanged(nameof(IsTitleOcrPreviewMessageVisible)); } } }
    public string TitleOcrPreviewMessage { get => titleOcrPreviewMessage; private set { if (SetProperty(ref titleOcrPreviewMessage, value)) { OnPropertyChanged(nameof(IsTitleOcrPreviewMessageVisible)); } } }
    public bool HasTitleOcrPreviewImage => TitleOcrPreviewImage is not null;
    /// <summary>
    /// The message shows whenever there is no image, or when a message is set alongside an image.
    /// RefreshPreview clears the message on a successful load, which hides it.
    /// </summary>
    public bool IsTitleOcrPreviewMessageVisible => !HasTitleOcrPreviewImage || !string.IsNullOrWhiteSpace(TitleOcrPreviewMessage);
    public bool CanOpenSelectedTitleRawOcr => !string.IsNullOrWhiteSpace(SelectedTitleOcrPage?.RawTextPath);
    public bool CanOpenTitleParserDebug => !string.IsNullOrWhiteSpace(titleOcrResult?.CombinedDebugPath);
    public bool CanOpenTitleOcrDebug => !string.IsNullOrWhiteSpace(titleOcrDebugLogPath);

    public WorkflowBearingRow? SelectedTitleTechDescRow { get => selectedTitleTechDescRow; set => SetProperty(ref selectedTitleTechDescRow, value); }

    public WorkflowBearingRow? SelectedLdcRow { get => selectedLdcRow; set => SetProperty(ref selectedLdcRow, value); }

    public WorkflowTraverseRow? SelectedTraverseRow { get => selectedTraverseRow; set => SetProperty(ref selectedTraverseRow, value); }

    public WorkflowAdjoiningRow? SelectedAdjoiningRow { get => selectedAdjoiningRow; set => SetProperty(ref selectedAdjoiningRow, value); }

    public void GoToStep(int index)
    {
        // Out-of-range indexes are ignored. For example, with 4 steps, index 4 or -1 leaves
        // SelectedStepIndex unchanged.
        if (index < 0 || index >= Steps.Count) return;
        SelectedStepIndex = index;
    }

    public void SaveWorkflow()
    {
        // Saving is skipped entirely when there is no sidecar data or while an action is running,
        // and in that case closeCallback is not invoked either. Otherwise the full state snapshot
        // is stored under the workflow scope key before the callback runs.
        if (cadSidecarData is null || isActionRunning) return;
        var snapshot = BuildStateDictionary();
        SidecarStore.StoreValueSet(cadSidecarData, StringTable.WorkflowParameterScopeKey(), snapshot, true);
        closeCallback?.Invoke();
    }

    private void GoToPreviousStep()
    {
        // On the first step there is no earlier step, so "back" saves and reports a status instead
        // of moving.
        if (SelectedStepIndex == 0) { SaveWorkflow(); SetStatus(StringTable.BackSelectedValue(), StringTable.BackSelectedMessage()); return; }
        SaveWorkflow();
        GoToStep(SelectedStepIndex - 1);
    }

    private void GoToNextStep()
    {
        SaveWorkflow();
        // On the last step the workflow is still saved, but the step index stays where it is.
        if (!IsLastStep) GoToStep(SelectedStepIndex + 1);
    }

    /// <summary>
    /// Copies the grid rows in their order into BoundaryCourse records, without trimming or
    /// filtering. BuildExtractionResult does that filtering afterwards.
    /// </summary>
    public IReadOnlyList<BoundaryCourse> GetTechDescRows() => [.. TitleTechDescRows.Select(row => new BoundaryCourse(row.From, row.To, row.Ns, row.Degrees, row.Minutes, row.Ew, row.Distance, row.Adjoining))];

    private void ApplyTitleExtraction(TitleOcrExtractionResult extraction)
    {
        // Keeps the extraction object itself, so a later BuildExtractionResult writes the edited
        // values back into this same instance.
        titleOcrResult = extraction;
        // Each missing (null) field becomes an empty string, so the bound text properties are
        // never null and the Trim calls in BuildExtractionResult can run.
        MotherLotNo = extraction.MotherLotNo ?? string.Empty;
        SurveyNo = extraction.SurveyNo ?? string.Empty;
        MotherLotClaimant = extraction.MotherLotClaimant ?? string.Empty;
        SurveyDate = extraction.DateSurveyMotherLot ?? string.Empty;
        ApprovedDate = extraction.DateApprovedMotherLot ?? string.Empty;
        Surveyor = extraction.SurveyorMotherLot ?? string.Empty;
        DeclaredArea = extraction.AreaMotherLot ?? string.Empty;
        Region = extraction.RegionMotherLot ?? string.Empty;
        Province = extraction.ProvinceMotherLot ?? string.Empty;
        CityMunicipality = extraction.MunicipalityMotherLot ?? string.Empty;
        Barangay = extraction.BrgyMotherLot ?? string.Empty;
        ProjectionZone = extraction.ProjectionMotherLot ?? string.Empty;
        Northing = extraction.TpNorthing ?? string.Empty;
        Easting = extraction.TpEasting ?? string.Empty;
        TitleNumber = extraction.OctNo ?? string.Empty;
        DateOct = extraction.DateOct ?? string.Empty;
        IssuedOct = extraction.IssuedOct ?? string.Empty;
        PatentNo = extraction.PatentNo ?? string.Empty;
        DatePatent = extraction.DatePatent ?? string.Empty;
        // Replaces the rows instead of merging them, so any manual edits in the grid are lost when
        // a new extraction is applied.
        TitleTechDescRows.Clear();
        foreach (var line in extraction.TechnicalDescriptionLines)
        {
            TitleTechDescRows.Add(new WorkflowBearingRow{ From = line.From ?? string.Empty, To = line.To ?? string.Empty, Ns = line.NS ?? string.Empty, Degrees = line.Degrees ?? string.Empty, Minutes = line.Minutes ?? string.Empty, Ew = line.EW ?? string.Empty, Distance = line.Distance ?? string.Empty, Adjoining = line.Adjoining ?? string.Empty });
        }
        // Guarantees at least one blank row, so the grid always has a row to select and edit even
        // when OCR found no technical description.
        if (TitleTechDescRows.Count == 0) TitleTechDescRows.Add(new WorkflowBearingRow());
        SelectedTitleTechDescRow = TitleTechDescRows.FirstOrDefault();
    }

    private void ApplyOcrRunResult(OneProcessWorkflowTitleOcrRunResult result)
    {
        // The log path is overwritten on every run, and becomes empty when the run reports none.
        // That turns CanOpenTitleOcrDebug false.
        titleOcrDebugLogPath = result.OcrDebugLogPath ?? string.Empty;
        // A run without an extraction keeps the previous result. This only stores the object and
        // does not push its fields into the properties; ApplyTitleExtraction does that.
        if (result.Extraction is not null) titleOcrResult = result.Extraction;
        if (result.Pages.Count > 0)
        {
            foreach (var page in result.Pages)
            {
                // Pages are matched by file path, ignoring case. Matching pages are updated in
                // place and new ones are appended. Existing pages missing from the result are kept
                // unchanged.
                var existing = TitleOcrPages.FirstOrDefault(item => string.Equals(item.FilePath, page.FilePath, StringComparison.OrdinalIgnoreCase));
                if (existing is null) { existing = new WorkflowTitleOcrPage{ FilePath = page.FilePath }; TitleOcrPages.Add(existing); }
                existing.PageNumber = page.PageNumber;
                existing.RawTextPath = page.RawTextPath ?? string.Empty;
                existing.ErrorMessage = page.ErrorMessage ?? string.Empty;
            }
            RenumberPages();
            RefreshPageList();
            // Keeps the user's current selection; the first page is selected only when nothing was
            // selected.
            SelectedTitleOcrPage ??= TitleOcrPages.FirstOrDefault();
        }
        RaiseTitleOcrNotifications();
    }

    private TitleOcrExtractionResult BuildExtractionResult()
    {
        // Reuses the current result object when there is one. Fields this method does not assign,
        // such as CombinedDebugPath, therefore keep their values from the last OCR run.
        var extraction = titleOcrResult ?? new TitleOcrExtractionResult();
        extraction.MotherLotNo = MotherLotNo.Trim();
        extraction.SurveyNo = SurveyNo.Trim();
        extraction.MotherLotClaimant = MotherLotClaimant.Trim();
        extraction.SurveyorMotherLot = Surveyor.Trim();
        extraction.DateSurveyMotherLot = SurveyDate.Trim();
        extraction.DateApprovedMotherLot = ApprovedDate.Trim();
        extraction.AreaMotherLot = DeclaredArea.Trim();
        extraction.RegionMotherLot = Region.Trim();
        extraction.ProvinceMotherLot = Province.Trim();
        extraction.MunicipalityMotherLot = CityMunicipality.Trim();
        extraction.BrgyMotherLot = Barangay.Trim();
        extraction.ProjectionMotherLot = ProjectionZone.Trim();
        extraction.TpNorthing = Northing.Trim();
        extraction.TpEasting = Easting.Trim();
        extraction.OctNo = TitleNumber.Trim();
        extraction.DateOct = DateOct.Trim();
        extraction.IssuedOct = IssuedOct.Trim();
        extraction.PatentNo = PatentNo.Trim();
        extraction.DatePatent = DatePatent.Trim();
        // The lines are rebuilt from the grid, so rows that were deleted in the grid disappear
        // from the result too.
        extraction.TechnicalDescriptionLines.Clear();
        foreach (var row in GetTechDescRows())
        {
            // A row is dropped only when From, To and Adjoining are all blank. For example, a row
            // with only a bearing of N 45-30 E and a distance of 12.50 is still discarded, while a
            // row with only From = "1" is kept.
            if (string.IsNullOrWhiteSpace(row.From) && string.IsNullOrWhiteSpace(row.To) && string.IsNullOrWhiteSpace(row.Adjoining)) continue;
            extraction.TechnicalDescriptionLines.Add(new TitleLineData{ From = row.From.Trim(), To = row.To.Trim(), NS = row.Ns.Trim(), Degrees = row.Degrees.Trim(), Minutes = row.Minutes.Trim(), EW = row.Ew.Trim(), Distance = row.Distance.Trim(), Adjoining = row.Adjoining.Trim() });
        }
        titleOcrResult = extraction;
        return extraction;
    }

    private IReadOnlyList<string> GetOcrSourcePaths()
    {
        // The page list takes priority. The raw OcrImagePath text is split only when no pages
        // exist yet, for example before the list has been built.
        if (TitleOcrPages.Count > 0) return [.. TitleOcrPages.Select(page => page.FilePath).Where(path => !string.IsNullOrWhiteSpace(path))];
        return [.. SplitSupportedPaths(OcrImagePath)];
    }

    /// <summary>
    /// Gives the directory of the first source path, or null when there are no paths.
    /// </summary>
    private string? GetOcrDirectory() => GetOcrSourcePaths().FirstOrDefault() is { } path && !string.IsNullOrWhiteSpace(path) ? Path.GetDirectoryName(path) : null;

    /// <summary>
    /// Adds the pages, then saves, then reports a count. For example, dropping three files where
    /// one is a duplicate reports 2 added. When nothing was added, the "no new supported files"
    /// message names the source instead.
    /// </summary>
    public int AddFiles(IEnumerable<string> paths, string source = "drag and drop")
    {
        var added = AddPagesFromFiles(paths);
        SaveWorkflow();
        // A blank source label falls back to the StringTable default, so the status never shows an
        // empty source.
        var sourceText = string.IsNullOrWhiteSpace(source) ? StringTable.DefaultDropSource() : source.Trim();
        SetStatus(sourceText, added > 0 ? StringTable.AddedTitleOcrPages() + added + StringTable.TitlePagesFrom() + sourceText + StringTable.SentenceEnd() : StringTable.NoNewSupportedTitlePageFilesFoundFrom() + sourceText + StringTable.SentenceEnd());
        return added;
    }

    private int AddPagesFromFiles(IEnumerable<string> paths)
    {
        var added = 0;
        WorkflowTitleOcrPage? firstAdded = null;
        // Each incoming entry may hold several paths, and SplitSupportedPaths expands them before
        // filtering.
        foreach (var rawPath in paths.SelectMany(SplitSupportedPaths))
        {
            // A file is skipped if its extension is unsupported or its path is already listed
            // (ignoring case). Because new items join TitleOcrPages at once, duplicates within the
            // same batch are skipped as well.
            if (!IsSupportedFileExtension(rawPath) || TitleOcrPages.Any(item => string.Equals(item.FilePath, rawPath, StringComparison.OrdinalIgnoreCase))) continue;
            var item = new WorkflowTitleOcrPage{ FilePath = rawPath };
            TitleOcrPages.Add(item);
            firstAdded ??= item;
            added++;
        }
        // When nothing new was added, the existing OCR state, numbering and selection are left
        // untouched.
        if (added == 0) return 0;
        ResetTitleOcrState();
        RenumberPages();
        RefreshPageList();
        // An existing selection wins; otherwise the first newly added page becomes selected.
        SelectedTitleOcrPage ??= firstAdded ?? TitleOcrPages.FirstOrDefault();
        RefreshPreview();
        return added;
    }

    private void RemoveSelectedPage(string change)
    {
        if (SelectedTitleOcrPage is null) { SetStatus(change, StringTable.SelectTitlePageFirst()); return; }
        // IndexOf returns -1 when the selected object is no longer in the list, and that case is
        // reported the same way as having no selection.
        var removedIndex = TitleOcrPages.IndexOf(SelectedTitleOcrPage);
        if (removedIndex < 0) { SetStatus(change, StringTable.SelectTitlePageFirst()); return; }
        ResetTitleOcrState();
        TitleOcrPages.RemoveAt(removedIndex);
        RenumberPages();
        // Selection stays at the same position, or moves to the new last page. For example,
        // removing index 2 of three pages leaves two pages, Math.Min(2, 1) = 1, so the last page
        // is selected. Removing the only page selects null.
        SelectedTitleOcrPage = TitleOcrPages.Count == 0 ? null : TitleOcrPages[Math.Min(removedIndex, TitleOcrPages.Count - 1)];
        RefreshPageList();
        SaveWorkflow();
        SetStatus(change, StringTable.TitlePageRemoved());
    }

    private void MoveSelectedPage(int delta, string statusLabel)
    {
        if (SelectedTitleOcrPage is null) { SetStatus(statusLabel, StringTable.SelectTitlePageToMove()); return; }
        var sourceIndex = TitleOcrPages.IndexOf(SelectedTitleOcrPage);
        // The target position is counted on the list before the move. For example, delta -1 at
        // index 0 gives -1, and the move is refused with a status message.
        var targetIndex = sourceIndex + delta;
        if (sourceIndex < 0 || targetIndex < 0 || targetIndex >= TitleOcrPages.Count) { SetStatus(statusLabel, StringTable.TitlePageCannotMove()); return; }
        ResetTitleOcrState();
        var selected = TitleOcrPages[sourceIndex];
        // Removing and then reinserting at targetIndex places the page exactly delta positions
        // away. With ±1 this swaps it with its neighbour.
        TitleOcrPages.RemoveAt(sourceIndex);
        TitleOcrPages.Insert(targetIndex, selected);
        RenumberPages();
        // The same page object stays selected after the move, so the user can keep moving it.
        SelectedTitleOcrPage = selected;
        RefreshPageList();
        SaveWorkflow();
        SetStatus(statusLabel, StringTable.TitlePageMoved());
    }

    private void ClearPages(string change)
    {
        // Clearing an empty list only reports that it is already clear; it does not reset, save or
        // refresh anything.
        if (TitleOcrPages.Count == 0) { SetStatus(change, StringTable.TitlePagesAlreadyClear()); return; }
        ResetTitleOcrState();
        TitleOcrPages.Clear();
        SelectedTitleOcrPage = null;
        RefreshPageList();
        RefreshPreview();
        SaveWorkflow();
        SetStatus(change, StringTable.TitlePagesCleared());
    }

    private void LoadPagesFromFolder(string pathText)
    {
        // While isDirty is set, OnTitleOcrPagesChanged returns early, so the bulk rebuild below
        // does not renumber, rewrite OcrImagePath and save once for every page added.
        isDirty = true;
        TitleOcrPages.Clear();
        foreach (var path in SplitSupportedPaths(pathText))
        {
            // Duplicate paths in the text (ignoring case) produce only one page.
            if (!TitleOcrPages.Any(item => string.Equals(item.FilePath, path, StringComparison.OrdinalIgnoreCase))) TitleOcrPages.Add(new WorkflowTitleOcrPage{ FilePath = path });
        }
        RenumberPages();
        // The flag is cleared before the selection changes, so later single edits are handled by
        // the change handler again. This method itself neither saves nor rewrites OcrImagePath.
        isDirty = false;
        SelectedTitleOcrPage = TitleOcrPages.FirstOrDefault();
        RefreshPreview();
        RaiseTitleOcrNotifications();
    }

    private void OnTitleOcrPagesChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
        // Skipped during LoadPagesFromFolder's bulk rebuild. Otherwise every collection change
        // renumbers the pages, syncs the path text, raises notifications and saves.
        if (isDirty) return;
        RenumberPages();
        RefreshPageList();
        RaiseTitleOcrNotifications();
        SaveWorkflow();
    }

    private void RenumberPages()
    {
        // Page numbers are 1-based and follow list order, so they are reassigned after every
        // insert, removal or move.
        for (var index = 0; index < TitleOcrPages.Count; index++) TitleOcrPages[index].PageNumber = index + 1;
    }

    private void RefreshPageList()
    {
        // The flag is raised only while OcrImagePath is rewritten from the pages and is lowered
        // right after. The joined text lists the pages in their current order.
        isOcrPathSuppressed = true;
        OcrImagePath = string.Join(StringTable.OcrPathSeparator(), TitleOcrPages.Select(page => page.FilePath));
        isOcrPathSuppressed = false;
    }

    private void RefreshPreview()
    {
        // The old image is cleared first, so a failed load or an empty selection never leaves a
        // stale preview visible.
        TitleOcrPreviewImage = null;
        var path = SelectedTitleOcrPage?.FilePath;
        if (string.IsNullOrWhiteSpace(path)) { TitleOcrPreviewMessage = StringTable.NoTitleOcrPageSelected(); return; }
        // Any exception while decoding the file is caught. The message then tells a missing file
        // apart from a file that exists but could not be loaded as an image.
        try { TitleOcrPreviewImage = new Bitmap(path); TitleOcrPreviewMessage = string.Empty; }
        catch { TitleOcrPreviewMessage = File.Exists(path) ? StringTable.PreviewLoadFailed() : StringTable.PageFileNotFound(); }
    }
}
