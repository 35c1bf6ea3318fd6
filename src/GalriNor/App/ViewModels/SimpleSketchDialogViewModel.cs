/*
 * View model for a sketch dialog that edits survey and lot fields kept in a drawing's sidecar
 * data, and chooses paper size, title block and plot scale. The constructor loads title-block
 * entries from a JSON support file and status options from the first config file with a usable
 * STATUS array. It then fills the fields from the sidecar's sketch section and filters the title
 * blocks to the chosen paper. Each tool command and OK write every field back to the sidecar and
 * pass a result to RequestClose subscribers; Close passes a result without saving. The sidecar
 * object, the full title-block list and the auto-sketch, pick-points and resultant flags are
 * shared by these paths.
 */
using System.Globalization;
using System.Text.Json;
using System.Windows.Input;
using Alignment;
using Subdivision;
using GalriNor.App.Helpers;
using GalriNor.App.Resources;

namespace GalriNor.App.ViewModels;

public sealed class SimpleSketchDialogViewModel : ViewModelBase
{
    private const string SketchSectionName = "SimpleSketch";
    private const string DefaultPaperSize = "Long (8.5 inch x 13 inch)";
    private const string DefaultTitleBlock = "SKPNOTITLED";
    private readonly CAD.Models.CadNodSidecarData nodSidecar;
    /// <summary>
    /// Every valid entry read from the layouts file; TitleBlockOptions is only the filtered list of
    /// descriptions built from it, and file names are looked up here when a result is built.
    /// </summary>
    private readonly List<TitleBlockEntry> allTitleBlocks = [];
    private bool _isAutoSketch;
    private bool _isSubdivisionWithResultant;
    /// <summary>
    /// Backing delegate for the RequestClose event, invoked with a result for every command,
    /// including tool commands that are not meant to close anything.
    /// </summary>
    private Action<SimpleSketchDialogResult>? _requestClose;
    private IReadOnlyList<string> _titleBlockOptions = Array.Empty<string>();
    private string selectedPaperSize = AppText.SketchPaperDefault;
    private string selectedTitleBlock = string.Empty;
    private string plotScale = AppText.SketchScaleOne;
    private string selectedSummary = string.Empty;
    private string selectedStatus = string.Empty;
    private string selectedSurveyClassification = SurveyClassificationOptionsDefault[0];
    private string dateSurvey = string.Empty;
    /// <summary>
    /// Set directly here, so the date string is not derived from it at construction; DateSurvey
    /// comes from the sidecar instead.
    /// </summary>
    private DateTimeOffset? surveyDatePickerValue = DateTimeOffset.Now;
    private string motherLotNo = string.Empty;
    private string surveyNo = string.Empty;
    private string motherLotClaimant = string.Empty;
    private string areaMotherLot = string.Empty;
    private string regionMotherLot = string.Empty;
    private string provinceMotherLot = string.Empty;
    private string municipalityMotherLot = string.Empty;
    private string brgyMotherLot = string.Empty;
    private string islandMotherLot = string.Empty;
    private string octNo = string.Empty;
    private string issuedOct = string.Empty;
    private string bearingMotherLot = string.Empty;
    private string tpNorthing = string.Empty;
    private string tpEasting = string.Empty;
    private string tpDescription = string.Empty;
    private IReadOnlyList<string> _statusOptions = Array.Empty<string>();

    public SimpleSketchDialogViewModel(CAD.Models.CadNodSidecarData nodSidecar, bool isAutoSketch = false)
    {
        // Order matters: the auto-sketch flag must be set before LoadFromSidecar, because the
        // resultant setter stores false whenever auto sketch is off. The option lists must also
        // exist before it, because it reads SurveyClassificationOptions[0] and StatusOptions.
        this.nodSidecar = nodSidecar;
        _isAutoSketch = isAutoSketch;
        PaperSizeOptions = PaperSizeOptionsDefault;
        SurveyClassificationOptions = SurveyClassificationOptionsDefault;

        // Title blocks are loaded before the sidecar values, so the later refresh can filter and
        // select among them.
        LoadTitleBlockOptions();
        StatusOptions = LoadStatusOptions();

        LoadFromSidecar();
        // Needed explicitly, because LoadFromSidecar assigns a paper size equal to the field's
        // initial value, which does not count as a change and so does not trigger the refresh from
        // the setter.
        RefreshTitleBlockOptions();

        SelectPolylineCommand = new RelayCommand(_ => RequestAction(SimpleSketchDialogAction.SelectPolyline));
        // Pick points can run only while auto sketch is off; the IsAutoSketch setter raises
        // CanExecuteChanged so the button follows the flag.
        PickPointsCommand = new RelayCommand(_ => RequestAction(SimpleSketchDialogAction.PickPoints), _ => !IsAutoSketch);
        SegmentLabelerCommand = new RelayCommand(_ => RequestAction(SimpleSketchDialogAction.SegmentLabeler));
        UserScaleCommand = new RelayCommand(_ => RequestAction(SimpleSketchDialogAction.UserScale));
        LocationCommand = new RelayCommand(_ => RequestAction(SimpleSketchDialogAction.Location));
        GeodeticEngineerCommand = new RelayCommand(_ => RequestAction(SimpleSketchDialogAction.GeodeticEngineer));
        TiePointCommand = new RelayCommand(_ => RequestAction(SimpleSketchDialogAction.TiePoint));
        GetAreaCommand = new RelayCommand(_ => RequestAction(SimpleSketchDialogAction.GetArea));
        AddAreaCommand = new RelayCommand(_ => RequestAction(SimpleSketchDialogAction.AddArea));
        OkCommand = new RelayCommand(_ => RaiseGenerate());
        CloseCommand = new RelayCommand(_ => RaiseClose());
    }

    /// <summary>
    /// Explicit accessors expose the private delegate, so RequestAction, RaiseGenerate and
    /// RaiseClose can invoke it directly. Subscribers receive the action in the result and decide
    /// whether the dialog really closes.
    /// </summary>
    public event Action<SimpleSketchDialogResult>? RequestClose
    {
        add => _requestClose += value;
        remove => _requestClose -= value;
    }

    /// <summary>
    /// The drawing's sidecar this dialog reads and writes; the sketch exports carry it along.
    /// </summary>
    public CAD.Models.CadNodSidecarData NodSidecar => nodSidecar;

    public ICommand SelectPolylineCommand { get; }

    public ICommand PickPointsCommand { get; }

    public ICommand SegmentLabelerCommand { get; }

    public ICommand UserScaleCommand { get; }

    public ICommand LocationCommand { get; }

    public ICommand GeodeticEngineerCommand { get; }

    public ICommand TiePointCommand { get; }

    public ICommand GetAreaCommand { get; }

    public ICommand AddAreaCommand { get; }

    public ICommand OkCommand { get; }

    public ICommand CloseCommand { get; }

    public IReadOnlyList<string> PaperSizeOptions { get; }

    public IReadOnlyList<string> SurveyClassificationOptions { get; }

    public IReadOnlyList<string> StatusOptions
    {
        get => _statusOptions;
        private set => SetProperty(ref _statusOptions, value);
    }

    public IReadOnlyList<string> TitleBlockOptions
    {
        get => _titleBlockOptions;
        private set => SetProperty(ref _titleBlockOptions, value);
    }

    public string SelectedPaperSize
    {
        get => selectedPaperSize;
        set
        {
            // A real change of paper size refilters the title blocks and may replace the selected
            // one when it is not offered for the new paper.
            if (SetProperty(ref selectedPaperSize, value ?? string.Empty))
            {
                RefreshTitleBlockOptions();
            }
        }
    }

    public string SelectedTitleBlock
    {
        get => selectedTitleBlock;
        set => SetProperty(ref selectedTitleBlock, value ?? string.Empty);
    }

    public string PlotScale
    {
        get => plotScale;
        // A null or whitespace scale falls back to AppText.SketchScaleOne, so BuildResult never
        // trims a null scale.
        set => SetProperty(ref plotScale, string.IsNullOrWhiteSpace(value) ? AppText.SketchScaleOne : value);
    }

    public bool IsAutoSketch
    {
        get => _isAutoSketch;
        set
        {
            if (SetProperty(ref _isAutoSketch, value))
            {
                // Turning auto sketch off forces the resultant flag to false; turning it back on
                // does not restore the earlier value.
                if (!value)
                {
                    IsSubdivisionWithResultant = false;
                }

                OnPropertyChanged(nameof(IsPickPointsEnabled));
                OnPropertyChanged(nameof(IsSubdivisionWithResultantEnabled));
                (PickPointsCommand as RelayCommand)?.RaiseCanExecuteChanged();
            }
        }
    }

    public bool IsSubdivisionWithResultant
    {
        get => _isSubdivisionWithResultant;
        // Coerced on every set: the stored value is IsAutoSketch && value, so setting true while
        // auto sketch is off stores false.
        set => SetProperty(ref _isSubdivisionWithResultant, IsAutoSketch && value);
    }

    public bool IsPickPointsEnabled => !IsAutoSketch;

    public bool IsSubdivisionWithResultantEnabled => IsAutoSketch;

    /// <summary>
    /// OCT fields are disabled when the status equals the consolidation option or the recorded-plan
    /// option, compared ignoring case; the SelectedStatus setter raises the change.
    /// </summary>
    public bool IsOctEnabled =>
        !SelectedStatus.Equals(AppText.OptConsolidation, StringComparison.OrdinalIgnoreCase)
        && !SelectedStatus.Equals(AppText.RecordedPlanStatus, StringComparison.OrdinalIgnoreCase);

    public string SelectedSummary
    {
        get => selectedSummary;
        set => SetProperty(ref selectedSummary, value ?? string.Empty);
    }

    public string SelectedStatus
    {
        get => selectedStatus;
        set
        {
            if (SetProperty(ref selectedStatus, value ?? string.Empty))
            {
                OnPropertyChanged(nameof(IsOctEnabled));
            }
        }
    }

    public string SelectedSurveyClassification
    {
        get => selectedSurveyClassification;
        set => SetProperty(ref selectedSurveyClassification, value ?? string.Empty);
    }

    public string DateSurvey
    {
        get => dateSurvey;
        set => SetProperty(ref dateSurvey, value ?? string.Empty);
    }

    public DateTimeOffset? SurveyDatePickerValue
    {
        get => surveyDatePickerValue;
        set
        {
            // Only a real, non-null date updates the text. Clearing the picker leaves DateSurvey
            // unchanged, and the text is written as year-month-day with hyphens in invariant
            // culture.
            if (SetProperty(ref surveyDatePickerValue, value) && value.HasValue)
            {
                DateSurvey = value.Value.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
            }
        }
    }

    public string MotherLotNo
    {
        get => motherLotNo;
        set => SetProperty(ref motherLotNo, value ?? string.Empty);
    }

    public string SurveyNo
    {
        get => surveyNo;
        set => SetProperty(ref surveyNo, value ?? string.Empty);
    }

    public string MotherLotClaimant
    {
        get => motherLotClaimant;
        set => SetProperty(ref motherLotClaimant, value ?? string.Empty);
    }

    public string AreaMotherLot
    {
        get => areaMotherLot;
        set => SetProperty(ref areaMotherLot, value ?? string.Empty);
    }

    public string RegionMotherLot
    {
        get => regionMotherLot;
        set => SetProperty(ref regionMotherLot, value ?? string.Empty);
    }

    public string ProvinceMotherLot
    {
        get => provinceMotherLot;
        set => SetProperty(ref provinceMotherLot, value ?? string.Empty);
    }

    public string MunicipalityMotherLot
    {
        get => municipalityMotherLot;
        set => SetProperty(ref municipalityMotherLot, value ?? string.Empty);
    }

    public string BrgyMotherLot
    {
        get => brgyMotherLot;
        set => SetProperty(ref brgyMotherLot, value ?? string.Empty);
    }

    public string IslandMotherLot
    {
        get => islandMotherLot;
        set => SetProperty(ref islandMotherLot, value ?? string.Empty);
    }

    public string OctNo
    {
        get => octNo;
        set => SetProperty(ref octNo, value ?? string.Empty);
    }

    public string IssuedOct
    {
        get => issuedOct;
        set => SetProperty(ref issuedOct, value ?? string.Empty);
    }

    public string BearingMotherLot
    {
        get => bearingMotherLot;
        set => SetProperty(ref bearingMotherLot, value ?? string.Empty);
    }

    public string TpNorthing
    {
        get => tpNorthing;
        set => SetProperty(ref tpNorthing, value ?? string.Empty);
    }

    public string TpEasting
    {
        get => tpEasting;
        set => SetProperty(ref tpEasting, value ?? string.Empty);
    }

    public string TpDescription
    {
        get => tpDescription;
        set => SetProperty(ref tpDescription, value ?? string.Empty);
    }

    /// <summary>
    /// Expression-bodied, so each access builds a new list; the constructor reads it once into
    /// PaperSizeOptions.
    /// </summary>
    private static IReadOnlyList<string> PaperSizeOptionsDefault =>
    [
        AppText.SketchPaperDefault,
        AppText.SketchPaperShort,
        AppText.SketchPaperLong
    ];

    /// <summary>
    /// Also used by the field initializer for the default classification, which takes its first
    /// entry.
    /// </summary>
    private static IReadOnlyList<string> SurveyClassificationOptionsDefault =>
    [
        AppText.OptPublic,
        AppText.OptPrivate,
        AppText.OptAGENCY,
        AppText.OptAgriculture,
        AppText.OptAND,
        AppText.OptCOMMERCIAL,
        AppText.OptCharitable,
        AppText.OptCharity,
        AppText.OptIndustrial,
        AppText.OptORDINARY,
        AppText.OptOther,
        AppText.OptOthers,
        AppText.OptROAD,
        AppText.OptRELIGIOUS
    ];

    /// <summary>
    /// Fills every field from the sidecar's sketch section through ReadValue, so a missing or blank
    /// key yields the given fallback. Properties are set through their setters, which raises change
    /// notifications and applies each setter's coercion.
    /// </summary>
    private void LoadFromSidecar()
    {
        var values = SidecarStore.CollectStringValues(nodSidecar, AppText.SimpleSketchSection);
        SidecarStore.CopyAllValuesInto(nodSidecar, values);

        // PlotScale's setter replaces a blank label with the default scale.
        PlotScale = SidecarStore.GetPrimaryLabel(nodSidecar);
        SelectedPaperSize = AppText.SketchPaperDefault;

        SelectedSurveyClassification = ReadValue(values, AppText.SurveyClassificationKey, SurveyClassificationOptions[0]);
        // When no status is stored, the first status option is used, and NormalizeStatus then maps
        // it onto the list's own spelling.
        SelectedStatus = NormalizeStatus(ReadValue(values, AppText.StatusKey, StatusOptions.Count > 0 ? StatusOptions[0] : string.Empty), StatusOptions);

        MotherLotNo = ReadValue(values, nameof(MotherLotNo), AppText.MissingValue);
        SurveyNo = ReadValue(values, nameof(SurveyNo), AppText.MissingValue);
        MotherLotClaimant = ReadValue(values, nameof(MotherLotClaimant), AppText.MissingValue);
        AreaMotherLot = ReadValue(values, nameof(AreaMotherLot), AppText.MissingValue);
        RegionMotherLot = ReadValue(values, nameof(RegionMotherLot), AppText.MissingValue);
        ProvinceMotherLot = ReadValue(values, nameof(ProvinceMotherLot), AppText.MissingValue);
        MunicipalityMotherLot = ReadValue(values, nameof(MunicipalityMotherLot), AppText.MissingValue);
        BrgyMotherLot = ReadValue(values, nameof(BrgyMotherLot), AppText.MissingValue);
        IslandMotherLot = ReadValue(values, nameof(IslandMotherLot), AppText.MissingValue);
        DateSurvey = ReadValue(values, nameof(DateSurvey), AppText.MissingValue);
        OctNo = ReadValue(values, nameof(OctNo), AppText.MissingValue);
        IssuedOct = ReadValue(values, nameof(IssuedOct), AppText.MissingValue);
        BearingMotherLot = ReadValue(values, nameof(BearingMotherLot), AppText.MissingValue);
        TpNorthing = ReadValue(values, nameof(TpNorthing), AppText.MissingValue);
        TpEasting = ReadValue(values, nameof(TpEasting), AppText.MissingValue);
        TpDescription = ReadValue(values, nameof(TpDescription), AppText.MissingValue);
        SelectedSummary = ReadValue(values, AppText.SketchSubdithTypeTieKeySpaced, AppText.MissingValue);

        // Resultant is on only when the stored tie-type value equals the survey record's resultant
        // constant, ignoring case; the setter then still clears it unless auto sketch is on.
        IsSubdivisionWithResultant = ReadValue(values, AppText.SketchSubdithTypeTieKey, AppText.MissingValue).Equals(Models.Survey.SurveyInfoRecord.SubdithTypeTieResultant, StringComparison.OrdinalIgnoreCase);

        var sketchPath = ReadValue(values, "SKPPath", AppText.MissingValue);
        if (!string.IsNullOrWhiteSpace(sketchPath))
        {
            // Assigned to the field, bypassing the setter and its notification. The value is the
            // stored file name without folder or extension, and the refresh that follows keeps it
            // only if it matches a filtered description, ignoring case.
            selectedTitleBlock = Path.GetFileNameWithoutExtension(sketchPath);
        }
    }

    private void LoadTitleBlockOptions()
    {
        allTitleBlocks.Clear();

        try
        {
            // Any failure while reading or parsing, including a wrongly typed property inside an
            // entry, clears the list in the catch. No partial set of title blocks is kept.
            using var titleDoc = JsonDocument.Parse(SupportFileLocator.Shared.ReadSupportText(AppText.AutocadLayoutsRelativePath));
            if (!TryProp(titleDoc.RootElement, AppText.TitleBlocksArrayProperty, out var titleBlocksElement) ||
                titleBlocksElement.ValueKind != JsonValueKind.Array)
            {
                return;
            }

            foreach (var element in titleBlocksElement.EnumerateArray())
            {
                var dwgName = PropString(element, "dwgName");
                var description = PropString(element, "description");
                var paperSize = PropString(element, "paperSize");
                // Entries need a non-blank file name and description; a blank paper size is kept
                // and later matches every paper.
                if (!string.IsNullOrWhiteSpace(dwgName) && !string.IsNullOrWhiteSpace(description))
                {
                    allTitleBlocks.Add(new TitleBlockEntry(dwgName, description, paperSize));
                }
            }
        }
        catch
        {
            allTitleBlocks.Clear();
        }
    }

    private static IReadOnlyList<string> LoadStatusOptions()
    {
        // The app config is tried first, then the default config. The first file that yields at
        // least one status wins.
        var configPaths = new[] { AppText.AppConfigRelativePath, AppText.AppConfigDefaultRelativePath };

        foreach (var path in configPaths)
        {
            try
            {
                // A missing file, bad JSON or a non-string "name" makes this throw. The empty
                // catch then moves on to the next path.
                using var configDoc = JsonDocument.Parse(SupportFileLocator.Shared.ReadSupportText(path));
                if (!TryProp(configDoc.RootElement, "STATUS", out var statusElement) ||
                    statusElement.ValueKind != JsonValueKind.Array)
                {
                    continue;
                }

                var items = new List<string>();
                foreach (var element in statusElement.EnumerateArray())
                {
                    var value = PropString(element, "name").Trim();
                    // Names are trimmed; empty names and repeats that differ only in case are
                    // skipped, so the first spelling is kept.
                    if (value.Length > 0 && !items.Contains(value, StringComparer.OrdinalIgnoreCase))
                    {
                        items.Add(value);
                    }
                }

                if (items.Count > 0)
                {
                    return items;
                }
            }
            catch
            {
            }
        }

        // Reached when neither file gives a usable list, leaving the recorded-plan status and the
        // blank label as the only choices.
        return FallbackStatusOptions();
    }

    private static IReadOnlyList<string> FallbackStatusOptions() => [AppText.RecordedPlanStatus, AppText.BlankOptionLabel];

    /// <summary>
    /// Maps the subdivision option to the blank label and the consolidation option to the
    /// recorded-plan status by exact match after trimming. The result is then matched against the
    /// options ignoring case and returned in the list's own spelling. For example, with the
    /// fallback options, a stored consolidation status becomes RecordedPlanStatus. A value not in
    /// the list becomes the first option, and the value itself is returned only when the list is
    /// empty.
    /// </summary>
    private static string NormalizeStatus(string status, IReadOnlyList<string> options)
    {
        var trimmed = status.Trim();
        var normalized = trimmed == AppText.OptSubDIVISION
            ? AppText.BlankOptionLabel
            : trimmed == AppText.OptConsolidation
                ? AppText.RecordedPlanStatus
                : trimmed;

        if (options.Contains(normalized, StringComparer.OrdinalIgnoreCase))
        {
            return options.First(option => option.Equals(normalized, StringComparison.OrdinalIgnoreCase));
        }

        return options.Count > 0 ? options[0] : normalized;
    }

    /// <summary>
    /// Keeps title blocks whose paper size is blank or equals the normalized paper key, ignoring
    /// case. Their descriptions are published as TitleBlockOptions.
    /// </summary>
    private void RefreshTitleBlockOptions()
    {
        var paper = NormalizePaperKey(SelectedPaperSize);
        var filteredTitleBlocks = allTitleBlocks
            .Where(tb => string.IsNullOrWhiteSpace(tb.PaperSize) ||
                         tb.PaperSize.Equals(paper, StringComparison.OrdinalIgnoreCase))
            .Select(tb => tb.Description)
            .ToList();

        TitleBlockOptions = filteredTitleBlocks;

        if (filteredTitleBlocks.Count == 0)
        {
            SelectedTitleBlock = string.Empty;
            return;
        }

        // A current selection that is still offered is kept in its own casing. Otherwise
        // SKPNOTITLED is chosen when present, and failing that the first description.
        if (string.IsNullOrWhiteSpace(SelectedTitleBlock) ||
            !filteredTitleBlocks.Contains(SelectedTitleBlock, StringComparer.OrdinalIgnoreCase))
        {
            SelectedTitleBlock = filteredTitleBlocks.Contains(DefaultTitleBlock, StringComparer.OrdinalIgnoreCase)
                ? filteredTitleBlocks.First(t => t.Equals(DefaultTitleBlock, StringComparison.OrdinalIgnoreCase))
                : filteredTitleBlocks[0];
        }
    }

    /// <summary>
    /// Reduces a paper label to its prefix so it can match the paperSize values in the layouts
    /// file. The prefixes are checked short, long, then default, and the first that matches wins. A
    /// label with none of them is returned unchanged.
    /// </summary>
    private static string NormalizePaperKey(string paperSize)
    {
        if (paperSize.StartsWith(AppText.PaperShortPrefix, StringComparison.OrdinalIgnoreCase))
        {
            return AppText.PaperShortPrefix;
        }

        if (paperSize.StartsWith(AppText.PaperLongPrefix, StringComparison.OrdinalIgnoreCase))
        {
            return AppText.PaperLongPrefix;
        }

        if (paperSize.StartsWith(AppText.PaperDefaultPrefix, StringComparison.OrdinalIgnoreCase))
        {
            return AppText.PaperDefaultPrefix;
        }

        return paperSize;
    }

    private void RequestAction(SimpleSketchDialogAction action)
    {
        // ExecuteAction saves to the sidecar even when nobody subscribes to RequestClose.
        _requestClose?.Invoke(ExecuteAction(action));
    }

    /// <summary>
    /// Public so callers can run a tool action without the close event. The summary is replaced by
    /// the text for the action, then every field is saved and the result is built.
    /// </summary>
    public SimpleSketchDialogResult ExecuteAction(SimpleSketchDialogAction action)
    {
        SelectedSummary = action switch
        {
            SimpleSketchDialogAction.SelectPolyline => AppText.HfdbSketchingFrmSketchingToolIdA7,
            SimpleSketchDialogAction.PickPoints => AppText.HfdbSketchingFrmSketchingToolIdA8,
            SimpleSketchDialogAction.SegmentLabeler => AppText.TextSectionsToolId,
            SimpleSketchDialogAction.UserScale => AppText.HfdbSketchingFrmSketchingToolIdA9,
            SimpleSketchDialogAction.Location => AppText.SketchToolLocation,
            SimpleSketchDialogAction.GeodeticEngineer => AppText.SketchToolGeodeticEngineer,
            SimpleSketchDialogAction.TiePoint => AppText.SketchToolTiePoint,
            SimpleSketchDialogAction.GetArea => AppText.HfdbSketchingFrmSketchingToolIdA10,
            SimpleSketchDialogAction.AddArea => AppText.SketchToolAddArea,
            _ => SelectedSummary
        };

        SaveSummaryToSidecar(action);
        return BuildResult(action);
    }

    /// <summary>
    /// Re-reads the sidecar into the fields, then refilters the title blocks so a loaded SKPPath is
    /// checked against the current options.
    /// </summary>
    public void Reload()
    {
        LoadFromSidecar();
        RefreshTitleBlockOptions();
    }

    private void RaiseGenerate()
    {
        // The sidecar is saved before subscribers get the result, so they see the values stored
        // under the Generate action.
        SaveSummaryToSidecar(SimpleSketchDialogAction.Generate);
        _requestClose?.Invoke(BuildResult(SimpleSketchDialogAction.Generate));
    }

    private void RaiseClose()
    {
        // Unlike every other command, closing does not save, so edits since the last action stay
        // only in this view model.
        _requestClose?.Invoke(BuildResult(SimpleSketchDialogAction.Close));
    }

    private void SaveSummaryToSidecar(SimpleSketchDialogAction action)
    {
        var titleBlock = BuildTitleBlockFileName();
        // Case-insensitive keys set through indexer initializers, so if two keys are equal
        // ignoring case the later value wins rather than throwing. Most values are trimmed copies
        // of the fields.
        var values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            [nameof(MotherLotNo)] = MotherLotNo.Trim(),
            [nameof(SurveyNo)] = SurveyNo.Trim(),
            [AppText.SidecarSurveyNoKey] = AppText.PrefixMotherLotNo + MotherLotNo.Trim() + AppText.DashSeparator + SurveyNo.Trim(),
            [AppText.SidecarSurveyNumberKey] = AppText.PrefixMotherLotNo + MotherLotNo.Trim() + AppText.DashSeparator + SurveyNo.Trim(),
            [nameof(MotherLotClaimant)] = MotherLotClaimant.Trim(),
            [nameof(AreaMotherLot)] = AreaMotherLot.Trim(),
            [AppText.ReadAreaDashMotherLot] = string.IsNullOrWhiteSpace(AreaMotherLot) ? string.Empty : AreaMotherLot.Trim() + AppText.AreaMotherLotDashSuffix,
            [nameof(RegionMotherLot)] = RegionMotherLot.Trim(),
            [nameof(ProvinceMotherLot)] = ProvinceMotherLot.Trim(),
            [nameof(MunicipalityMotherLot)] = MunicipalityMotherLot.Trim(),
            [nameof(BrgyMotherLot)] = BrgyMotherLot.Trim(),
            [nameof(IslandMotherLot)] = IslandMotherLot.Trim(),
            [AppText.StatusKey] = SelectedStatus.Trim(),
            [AppText.SurveyClassificationKey] = SelectedSurveyClassification.Trim(),
            ["SKPPath"] = titleBlock,
            [nameof(DateSurvey)] = DateSurvey.Trim(),
            [nameof(OctNo)] = OctNo.Trim(),
            [nameof(IssuedOct)] = IssuedOct.Trim(),
            [nameof(BearingMotherLot)] = BearingMotherLot.Trim(),
            [nameof(TpNorthing)] = TpNorthing.Trim(),
            [nameof(TpEasting)] = TpEasting.Trim(),
            [nameof(TpDescription)] = TpDescription.Trim(),
            [nameof(PlotScale)] = PlotScale.Trim(),
            ["paperSize"] = SelectedPaperSize.Trim(),
            [AppText.SketchSubdithTypeTieKey] = IsSubdivisionWithResultant.ToString(CultureInfo.InvariantCulture),
            [AppText.SketchSubdithTypeTieKeySpaced] = SelectedSummary.Trim(),
            [AppText.SketchLastActionKey] = action.ToString(),
            [AppText.AutoCADCommandExpectedKey] = action == SimpleSketchDialogAction.Generate
                ? AppText.KeyGenSkpFile
                : AppText.KeyAcGeodeticEngineer
        };

        SidecarStore.StoreValueSet(nodSidecar, AppText.SimpleSketchSection, values, true);
        // The section is written first, then the shared survey header is updated separately.
        SaveModifiedSidecarHeaderValues();
    }

    /// <summary>
    /// Copies seven fields into the sidecar's survey header, and only non-blank values that differ
    /// from the stored ones, compared after trimming. A blank field never clears a stored header
    /// value. The header is written back only when at least one field changed.
    /// </summary>
    private void SaveModifiedSidecarHeaderValues()
    {
        var before = SurveyInfoSidecar.FromSidecar(nodSidecar);
        var changed = false;
        Save(MotherLotClaimant, () => before.MotherLotClaimant, value => before.MotherLotClaimant = value);
        Save(DateSurvey, () => before.DateSurvey, value => before.DateSurvey = value);
        Save(RegionMotherLot, () => before.RegionMotherLot, value => before.RegionMotherLot = value);
        Save(ProvinceMotherLot, () => before.ProvinceMotherLot, value => before.ProvinceMotherLot = value);
        Save(MunicipalityMotherLot, () => before.MunicipalityMotherLot, value => before.MunicipalityMotherLot = value);
        Save(BrgyMotherLot, () => before.BrgyMotherLot, value => before.BrgyMotherLot = value);
        Save(IslandMotherLot, () => before.IslandMotherLot, value => before.IslandMotherLot = value);

        if (changed)
        {
            SurveyInfoSidecar.WriteToSidecar(nodSidecar, before);
        }

        // Local function that sets the captured changed flag. Example: a stored value " X" and a
        // field value "X " trim to the same text, so nothing is written.
        void Save(string value, Func<string> getter, Action<string> setter)
        {
            var trimmed = value.Trim();
            if (trimmed.Length != 0 && !getter().Trim().Equals(trimmed, StringComparison.Ordinal))
            {
                setter(trimmed);
                changed = true;
            }
        }
    }

    private SimpleSketchDialogResult BuildResult(SimpleSketchDialogAction action)
    {
        // Carries the action, the title-block file name, and the trimmed scale and paper size.
        return new SimpleSketchDialogResult(action, BuildTitleBlockFileName(), PlotScale.Trim(), SelectedPaperSize.Trim());
    }

    /// <summary>
    /// Resolves the selected description to its DWG file name, ignoring case. When no entry
    /// matches, the selected text itself is used, so a name loaded from SKPPath still works.
    /// </summary>
    private string BuildTitleBlockFileName()
    {
        var selected = allTitleBlocks.FirstOrDefault(tb => tb.Description.Equals(SelectedTitleBlock, StringComparison.OrdinalIgnoreCase));
        var value = selected?.DwgName ?? SelectedTitleBlock;

        if (string.IsNullOrWhiteSpace(value))
        {
            return string.Empty;
        }

        // A name with no extension, or with a different one, gets the DWG extension appended; one
        // that already ends with it in any case is returned as is.
        if (!Path.GetExtension(value).Equals(AppText.DotDwg, StringComparison.OrdinalIgnoreCase))
        {
            return value + AppText.DotDwg;
        }

        return value;
    }

    /// <summary>
    /// Returns the fallback when the key is missing or the stored text is null or whitespace. A
    /// present value is returned untrimmed.
    /// </summary>
    private static string ReadValue(IReadOnlyDictionary<string, string> values, string key, string fallback = "")
    {
        if (!values.TryGetValue(key, out var value) || string.IsNullOrWhiteSpace(value))
        {
            return fallback;
        }

        return value;
    }

    /// <summary>
    /// Linear scan with property names matched ignoring case; the first match wins. A non-object
    /// element always gives false and a default value.
    /// </summary>
    private static bool TryProp(JsonElement element, string name, out JsonElement value)
    {
        if (element.ValueKind == JsonValueKind.Object)
        {
            foreach (var property in element.EnumerateObject())
            {
                if (property.Name.Equals(name, StringComparison.OrdinalIgnoreCase))
                {
                    value = property.Value;
                    return true;
                }
            }
        }

        value = default;
        return false;
    }

    private static string PropString(JsonElement element, string name)
    {
        if (!TryProp(element, name, out var value))
        {
            return string.Empty;
        }

        // GetString returns null for a JSON null, which becomes empty. It throws for numbers,
        // booleans and other non-string kinds, and the loaders' catch blocks handle that.
        return value.GetString() ?? string.Empty;
    }

    /// <summary>
    /// One entry from the layouts file: the DWG file name used in results, the description shown in
    /// the list, and an optional paper-size key used for filtering.
    /// </summary>
    private sealed record TitleBlockEntry(string DwgName, string Description, string PaperSize);
}
