/*
 * Backs a dialog that checks a subdivision plan against housing-type standards. The user's inputs
 * (gross area, housing type, lot count or average lot size, and dwelling units) are held as
 * display strings. Their setters recompute lot count, density and housing type, and refill the
 * road and block standards. TryBuildCalculationInput parses the inputs into a ComplianceResult.
 * The requirement, drawing and report commands turn that result into display text. Every displayed
 * value is saved to a keyed value set in the sidecar data after each change, and the constructor
 * reads it back before any recalculation runs.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Threading.Tasks;
using System.Windows.Input;
using App.LotAdjustment;
using CadImport;
using Localization;
using Subdivision;
using GalriNor.App.CAD.Models;
using GalriNor.App.Helpers;
using GalriNor.App.Services.Survey;

namespace GalriNor.App.ViewModels;

public sealed class SubdivisionComplianceDialogViewModel : ViewModelBase
{
    /// <summary>
    /// Sidecar store shared with the host: RestorePreservedValues reads the saved value set from it
    /// once, and PersistPreservedValues rewrites the set after each user action.
    /// </summary>
    private readonly CadNodSidecarData nodData;
    /// <summary>
    /// Drawing used to measure actual areas; when null, CalculateFromDrawing shows a message and
    /// does nothing else.
    /// </summary>
    private readonly CadDrawing? document;
    /// <summary>
    /// Used for SuggestedReportFileName and as the base name when the report is saved without a
    /// host save delegate.
    /// </summary>
    private readonly string? sourceFileName;
    private readonly HousingTypeCatalog housingTypeCatalog = new();
    private readonly AreaCalculator areaCalculator = new();
    private readonly ReportWriter reportWriter = new();
    private readonly IReadOnlyList<string> housingTypeOptions;
    private string grossArea = string.Empty;
    /// <summary>
    /// Only a starting value; the constructor replaces it with the stored housing type when one
    /// exists.
    /// </summary>
    private string selectedHousingType = HousingTypeCatalog.HousingTypeLabels[0];
    /// <summary>
    /// The two mode flags are kept exclusive by their setters only when one is switched on;
    /// RestorePreservedValues sets both fields directly as exact opposites.
    /// </summary>
    private bool isByLotCount = true;
    private bool isByAverageLotSize;
    private string numberOfLots = StringTable.CachedString27();
    private string averageLotSize = StringTable.CachedString27();
    private string numberOfDwellingUnits = StringTable.CachedString27();
    private string density = string.Empty;
    private string regulation = string.Empty;
    private string interconnectingRoad = string.Empty;
    private string majorRoad = string.Empty;
    private string minorRoad = string.Empty;
    private string alley = string.Empty;
    private string maxBlockNoAlley = string.Empty;
    private string maxBlockWithAlley = string.Empty;
    private string maxRowHouse = string.Empty;
    private string maxAlleyLength = string.Empty;
    private string requiredParks = string.Empty;
    private string requiredParksPercent = string.Empty;
    private string requiredCommunity = string.Empty;
    private string requiredCommunityPercent = string.Empty;
    private string requiredOpenSpace = string.Empty;
    private string requiredOpenSpacePercent = string.Empty;
    private string requiredRoads = string.Empty;
    private string requiredRoadsPercent = string.Empty;
    private string requiredTotal = string.Empty;
    private string requiredTotalPercent = string.Empty;
    private string requiredSaleable = string.Empty;
    private string requiredSaleablePercent = string.Empty;
    private string actualRoadLot = string.Empty;
    private string actualAlley = string.Empty;
    private string actualNonSaleable = string.Empty;
    private string complianceStatus = string.Empty;
    private string difference = string.Empty;
    /// <summary>
    /// Last built plan. It is set by the restore step, CalculateRequirements, CalculateFromDrawing
    /// and SaveReportAsync, and input setters do not clear it. So CalculateFromDrawing and
    /// SaveReportAsync reuse the last plan rather than rebuilding from the current inputs.
    /// </summary>
    private ComplianceResult? lastResult;

    /// <summary>
    /// The order matters. Stored values are restored first so that the stored housing type drives
    /// PopulateStandardCompliance, and RaiseDivisionPropertiesChanged then refreshes the enabled
    /// flags and recomputes lots when average-size mode is on. The restore step assigns several
    /// backing fields directly, because their public setters would recompute and persist before
    /// restoring finishes.
    /// </summary>
    public SubdivisionComplianceDialogViewModel(CadNodSidecarData nodData, CadDrawing? document = null, string? sourceFileName = null)
    {
        this.nodData = nodData;
        this.document = document;
        this.sourceFileName = sourceFileName;
        housingTypeOptions = HousingTypeCatalog.HousingTypeLabels;
        RestorePreservedValues();
        PopulateStandardCompliance();
        RaiseDivisionPropertiesChanged();
        // The command only raises RequestBoundarySelection. PickBoundaryAsync and
        // ApplyBoundarySelection are separate public steps that a handler can call to do the
        // selection round trip.
        SelectBoundaryCommand = new AsyncRelayCommand(_ => RequestBoundarySelectionAsync(), null, null);
        CalculateRequirementsCommand = new RelayCommand(_ => CalculateRequirements(), null);
        CalculateFromDrawingCommand = new RelayCommand(_ => CalculateFromDrawing(), null);
        // The park and community commands differ only in the kind and data strings they pass.
        // CreateBoundaryAsync compares the kind against the park kind to choose the action it
        // records.
        CreateParkPlaygroundCommand = new AsyncRelayCommand(_ => RequestBoundaryCreationAsync(StringTable.CachedString12928(), StringTable.CachedString23475()), null, null);
        CreateCommunityFacilitiesCommand = new AsyncRelayCommand(_ => RequestBoundaryCreationAsync(StringTable.CachedString12929(), StringTable.CachedString23476()), null, null);
        GenerateReportCommand = new AsyncRelayCommand(_ => SaveReportAsync(), null, null);
        CloseCommand = new RelayCommand(_ => CloseDialog(SubdivisionComplianceDialogAction.Close), null);
        HelpGrossAreaCommand = new RelayCommand(_ => ShowGrossAreaHelp(), null);
        HelpHousingTypeCommand = new RelayCommand(_ => ShowHousingTypeHelp(), null);
        HelpInputMethodCommand = new RelayCommand(_ => ShowInputMethodHelp(), null);
        HelpDwellingUnitsCommand = new RelayCommand(_ => ShowDwellingUnitsHelp(), null);
        HelpRoadsCommand = new RelayCommand(_ => ShowRoadsHelp(), null);
        HelpBlocksCommand = new RelayCommand(_ => ShowBlocksHelp(), null);
    }

    public event Action<SubdivisionComplianceDialogResult>? RequestClose;
    /// <summary>
    /// Arguments are a title and a message text; the help, error and confirmation messages all go
    /// through this event and are simply dropped when nothing subscribes.
    /// </summary>
    public event Action<string, string>? RequestMessage;
    public event Func<Task>? RequestBoundarySelection;
    public event Func<string, string, Task>? RequestCreateBoundary;
    /// <summary>
    /// Invoked after every save to the sidecar store.
    /// </summary>
    public Action? ValuesChanged { get; set; }
    /// <summary>
    /// The default delegate returns Canceled, so PickBoundaryAsync works without a host.
    /// ApplyBoundarySelection treats that result as a silent no-op.
    /// </summary>
    public Func<Task<SubdivisionBoundarySelectionResult>> SelectBoundaryFromDrawingAsync { get; set; } = () => Task.FromResult(SubdivisionBoundarySelectionResult.Canceled);
    /// <summary>
    /// The default delegate does nothing, so CreateBoundaryAsync completes without touching a
    /// drawing unless the host replaces it.
    /// </summary>
    public Func<string, string, Task> CreateBoundaryInDrawingAsync { get; set; } = (_, _) => Task.CompletedTask;
    /// <summary>
    /// Receives the report text and returns the saved path, or null or blank to mean nothing was
    /// saved. When this is unset, SaveReportAsync writes the file through ReportWriter.SaveReport.
    /// </summary>
    public Func<string, Task<string?>>? RequestSaveReportAsync { get; set; }
    public ICommand SelectBoundaryCommand { get; }
    public ICommand CalculateRequirementsCommand { get; }
    public ICommand CalculateFromDrawingCommand { get; }
    public ICommand CreateParkPlaygroundCommand { get; }
    public ICommand CreateCommunityFacilitiesCommand { get; }
    public ICommand GenerateReportCommand { get; }
    public ICommand CloseCommand { get; }
    public ICommand HelpGrossAreaCommand { get; }
    public ICommand HelpHousingTypeCommand { get; }
    public ICommand HelpInputMethodCommand { get; }
    public ICommand HelpDwellingUnitsCommand { get; }
    public ICommand HelpRoadsCommand { get; }
    public ICommand HelpBlocksCommand { get; }
    public IReadOnlyList<string> HousingTypeOptions => housingTypeOptions;
    /// <summary>
    /// Without a source file, this returns a fixed name. Otherwise it takes the base name and adds
    /// a suffix, so "site.dwg" gives "site" followed by that suffix.
    /// </summary>
    public string SuggestedReportFileName => string.IsNullOrWhiteSpace(sourceFileName) ? StringTable.CachedString12969() : Path.GetFileNameWithoutExtension(sourceFileName) + StringTable.CachedString12970();
    /// <summary>
    /// Like the other plain text properties, this stores null as an empty string and triggers no
    /// recalculation or save. Gross area is only re-read when another input changes or a command
    /// runs.
    /// </summary>
    public string GrossArea { get => grossArea; set => SetProperty(ref grossArea, value ?? string.Empty); }
    public string SelectedHousingType
    {
        get => selectedHousingType;
        set
        {
            // A blank value falls back to the first option. On a real change the road and block
            // standards are refilled, lots are recomputed in average-size mode, and the state is
            // saved.
            if (SetProperty(
                ref selectedHousingType,
                string.IsNullOrWhiteSpace(value) ? HousingTypeOptions[0] : value))
            {
                PopulateStandardCompliance();
                RecalculateLotCount();
                PersistPreservedValues(SubdivisionComplianceDialogAction.Calculate);
            }
        }
    }

    public bool IsByLotCount
    {
        get => isByLotCount;
        set
        {
            // Turning this mode on turns the other one off. The nested setter receives false, so
            // it does not loop back here. Turning a mode off does not turn the other on, so both
            // flags can be false, which disables both input fields.
            if (SetProperty(ref isByLotCount, value))
            {
                if (value)
                {
                    IsByAverageLotSize = false;
                }

                RaiseDivisionPropertiesChanged();
                PersistPreservedValues(SubdivisionComplianceDialogAction.Calculate);
            }
        }
    }

    /// <summary>
    /// True when average-lot-size mode drives the lot-count calculation.
    /// </summary>
    public bool IsByAverageLotSize
    {
        get => isByAverageLotSize;
        set
        {
            if (SetProperty(ref isByAverageLotSize, value))
            {
                if (value)
                {
                    IsByLotCount = false;
                }

                RaiseDivisionPropertiesChanged();
                PersistPreservedValues(SubdivisionComplianceDialogAction.Calculate);
            }
        }
    }

    /// <summary>
    /// These flags are computed, so RaiseDivisionPropertiesChanged raises their change notices
    /// explicitly whenever the mode changes.
    /// </summary>
    public bool IsNumberOfLotsEnabled => IsByLotCount;
    public bool IsAverageLotSizeEnabled => IsByAverageLotSize;

    /// <summary>
    /// Density is recomputed from a typed lot count only in lot-count mode. In average-size mode
    /// RecalculateLotCount overwrites the backing field directly, so no setter logic runs from that
    /// path.
    /// </summary>
    public string NumberOfLots { get => numberOfLots; set { if (SetProperty(ref numberOfLots, value ?? string.Empty) && IsByLotCount) { CalculateDwellingUnitDensity(); PersistPreservedValues(SubdivisionComplianceDialogAction.Calculate); } } }

    /// <summary>
    /// RecalculateLotCount returns immediately unless average-size mode is on, so outside that mode
    /// this setter only saves the new value.
    /// </summary>
    public string AverageLotSize { get => averageLotSize; set { if (SetProperty(ref averageLotSize, value ?? string.Empty)) { RecalculateLotCount(); PersistPreservedValues(SubdivisionComplianceDialogAction.Calculate); } } }

    /// <summary>
    /// A positive dwelling-unit count takes precedence over the lot count when density is computed;
    /// zero or unparseable text falls back to lots.
    /// </summary>
    public string NumberOfDwellingUnits { get => numberOfDwellingUnits; set { if (SetProperty(ref numberOfDwellingUnits, value ?? string.Empty)) { CalculateDwellingUnitDensity(); PersistPreservedValues(SubdivisionComplianceDialogAction.Calculate); } } }
    /// <summary>
    /// Density and the fields after it are output text filled by the calculation methods. Their
    /// setters only store the value and notify.
    /// </summary>
    public string Density { get => density; set => SetProperty(ref density, value ?? string.Empty); }
    public string Regulation { get => regulation; set => SetProperty(ref regulation, value ?? string.Empty); }

    public string InterconnectingRoad { get => interconnectingRoad; set => SetProperty(ref interconnectingRoad, value ?? string.Empty); }

    public string MajorRoad { get => majorRoad; set => SetProperty(ref majorRoad, value ?? string.Empty); }
    public string MinorRoad { get => minorRoad; set => SetProperty(ref minorRoad, value ?? string.Empty); }
    public string Alley { get => alley; set => SetProperty(ref alley, value ?? string.Empty); }

    public string MaxBlockNoAlley { get => maxBlockNoAlley; set => SetProperty(ref maxBlockNoAlley, value ?? string.Empty); }
    public string MaxBlockWithAlley { get => maxBlockWithAlley; set => SetProperty(ref maxBlockWithAlley, value ?? string.Empty); }
    public string MaxRowHouse { get => maxRowHouse; set => SetProperty(ref maxRowHouse, value ?? string.Empty); }
    public string MaxAlleyLength { get => maxAlleyLength; set => SetProperty(ref maxAlleyLength, value ?? string.Empty); }
    public string RequiredParks { get => requiredParks; set => SetProperty(ref requiredParks, value ?? string.Empty); }

    public string RequiredParksPercent { get => requiredParksPercent; set => SetProperty(ref requiredParksPercent, value ?? string.Empty); }
    public string RequiredCommunity { get => requiredCommunity; set => SetProperty(ref requiredCommunity, value ?? string.Empty); }

    public string RequiredCommunityPercent { get => requiredCommunityPercent; set => SetProperty(ref requiredCommunityPercent, value ?? string.Empty); }
    public string RequiredOpenSpace { get => requiredOpenSpace; set => SetProperty(ref requiredOpenSpace, value ?? string.Empty); }

    public string RequiredOpenSpacePercent { get => requiredOpenSpacePercent; set => SetProperty(ref requiredOpenSpacePercent, value ?? string.Empty); }
    public string RequiredRoads { get => requiredRoads; set => SetProperty(ref requiredRoads, value ?? string.Empty); }

    public string RequiredRoadsPercent { get => requiredRoadsPercent; set => SetProperty(ref requiredRoadsPercent, value ?? string.Empty); }
    public string RequiredTotal { get => requiredTotal; set => SetProperty(ref requiredTotal, value ?? string.Empty); }

    public string RequiredTotalPercent { get => requiredTotalPercent; set => SetProperty(ref requiredTotalPercent, value ?? string.Empty); }
    public string RequiredSaleable { get => requiredSaleable; set => SetProperty(ref requiredSaleable, value ?? string.Empty); }

    public string RequiredSaleablePercent { get => requiredSaleablePercent; set => SetProperty(ref requiredSaleablePercent, value ?? string.Empty); }
    public string ActualRoadLot { get => actualRoadLot; set => SetProperty(ref actualRoadLot, value ?? string.Empty); }
    public string ActualAlley { get => actualAlley; set => SetProperty(ref actualAlley, value ?? string.Empty); }
    public string ActualNonSaleable { get => actualNonSaleable; set => SetProperty(ref actualNonSaleable, value ?? string.Empty); }
    public string ComplianceStatus { get => complianceStatus; set => SetProperty(ref complianceStatus, value ?? string.Empty); }
    public string Difference { get => difference; set => SetProperty(ref difference, value ?? string.Empty); }

    /// <summary>
    /// GetValue falls back to the given default for missing or blank entries. Average-size mode is
    /// on only when the stored mode flag equals one marker, compared case-insensitively; any other
    /// value means lot-count mode. The last step builds a plan silently (showMessage false) so the
    /// drawing and report commands have a plan without the user recalculating. When the inputs are
    /// invalid, lastResult stays null.
    /// </summary>
    private void RestorePreservedValues()
    {
        Dictionary<string, string> preservedValues = SidecarStore.CollectStringValues(nodData, StringTable.CachedString5221());
        GrossArea = GetValue(preservedValues, StringTable.CachedString7531(), StringTable.CachedString7139());
        selectedHousingType = GetValue(preservedValues, StringTable.CachedString22400(), HousingTypeOptions[0]);
        isByAverageLotSize = GetValue(preservedValues, StringTable.CachedString809(), StringTable.CachedString7139()).Equals(StringTable.CachedString22402(), StringComparison.OrdinalIgnoreCase);
        isByLotCount = !isByAverageLotSize;
        numberOfLots = GetValue(preservedValues, StringTable.CachedString7543(), StringTable.CachedString27());
        averageLotSize = GetValue(preservedValues, StringTable.CachedString7546(), StringTable.CachedString27());
        numberOfDwellingUnits = GetValue(preservedValues, StringTable.CachedString22403(), StringTable.CachedString27());
        Density = GetValue(preservedValues, StringTable.CachedString7551(), StringTable.CachedString7139());
        RequiredParks = GetValue(preservedValues, StringTable.CachedString7576(), StringTable.CachedString7139());
        RequiredParksPercent = GetValue(preservedValues, StringTable.CachedString7577(), StringTable.CachedString7139());
        RequiredCommunity = GetValue(preservedValues, StringTable.CachedString7579(), StringTable.CachedString7139());
        RequiredCommunityPercent = GetValue(preservedValues, StringTable.CachedString7580(), StringTable.CachedString7139());
        RequiredOpenSpace = GetValue(preservedValues, StringTable.CachedString7582(), StringTable.CachedString7139());
        RequiredOpenSpacePercent = GetValue(preservedValues, StringTable.CachedString7583(), StringTable.CachedString7139());
        RequiredRoads = GetValue(preservedValues, StringTable.CachedString7585(), StringTable.CachedString7139());
        RequiredRoadsPercent = GetValue(preservedValues, StringTable.CachedString7586(), StringTable.CachedString7139());
        RequiredTotal = GetValue(preservedValues, StringTable.CachedString7588(), StringTable.CachedString7139());
        RequiredTotalPercent = GetValue(preservedValues, StringTable.CachedString7589(), StringTable.CachedString7139());
        RequiredSaleable = GetValue(preservedValues, StringTable.CachedString7591(), StringTable.CachedString7139());
        RequiredSaleablePercent = GetValue(preservedValues, StringTable.CachedString7592(), StringTable.CachedString7139());
        ActualRoadLot = GetValue(preservedValues, StringTable.CachedString7597(), StringTable.CachedString7139());
        ActualAlley = GetValue(preservedValues, StringTable.CachedString7599(), StringTable.CachedString7139());
        ActualNonSaleable = GetValue(preservedValues, StringTable.CachedString7601(), StringTable.CachedString7139());
        ComplianceStatus = GetValue(preservedValues, StringTable.CachedString7608(), StringTable.CachedString7139());
        Difference = GetValue(preservedValues, StringTable.CachedString3392(), StringTable.CachedString7139());
        if (TryBuildCalculationInput(false, out ComplianceResult? result))
        {
            lastResult = result;
        }
    }

    /// <summary>
    /// Called on every mode change and once in the constructor; the trailing recalculation is what
    /// refreshes the lot count when average-size mode becomes active.
    /// </summary>
    private void RaiseDivisionPropertiesChanged()
    {
        OnPropertyChanged(nameof(IsNumberOfLotsEnabled));
        OnPropertyChanged(nameof(IsAverageLotSizeEnabled));
        RecalculateLotCount();
    }

    /// <summary>
    /// Needs a positive gross area and a positive average lot size, both parsed with invariant
    /// culture; otherwise the current lot count is left unchanged. Hectares are multiplied by
    /// 10,000 to get square metres for the catalog, so 2.5 ha becomes 25,000 m².
    /// </summary>
    private void RecalculateLotCount()
    {
        if (!IsByAverageLotSize)
        {
            return;
        }

        if (!TryParseGrossAreaHectares(out double grossAreaHectares) ||
            !double.TryParse(AverageLotSize, NumberStyles.Float, CultureInfo.InvariantCulture, out double averageLotSizeValue) ||
            grossAreaHectares <= 0d ||
            averageLotSizeValue <= 0d)
        {
            return;
        }

        // The share reserved for parks is 30 percent for housing types whose label starts with one
        // prefix, and 25 percent for all other types.
        double parksPercent = SelectedHousingType.StartsWith(StringTable.CachedString23449(), StringComparison.OrdinalIgnoreCase)
            ? 0.30d
            : 0.25d;
        int lotCount = housingTypeCatalog.CalculateLotCount(
            grossAreaHectares * 10_000d,
            averageLotSizeValue,
            parksPercent);
        // The count is written to the backing field, with a text suffix, so the NumberOfLots
        // setter does not run. GetRequestedLotCount strips its own marker text before parsing this
        // value back.
        numberOfLots = $"{lotCount}{StringTable.CachedString23450()}";
        OnPropertyChanged(nameof(NumberOfLots));
        CalculateDwellingUnitDensity();
    }

    /// <summary>
    /// Needs a positive gross area. Example: 40 lots, no explicit units and 2 ha give 40 / 2 = 20
    /// units per hectare. With zero lots and zero units the density is 0, and 0 is still
    /// classified.
    /// </summary>
    private void CalculateDwellingUnitDensity()
    {
        if (!TryParseGrossAreaHectares(out double grossAreaHectares) ||
            grossAreaHectares <= 0d)
        {
            return;
        }

        int lotCount = GetRequestedLotCount();
        _ = int.TryParse(NumberOfDwellingUnits, NumberStyles.Integer, CultureInfo.InvariantCulture, out int explicitDwellingUnits);
        int dwellingUnits = explicitDwellingUnits > 0 ? explicitDwellingUnits : lotCount;
        double densityValue = dwellingUnits / grossAreaHectares;

        Density = densityValue.ToString();

        // The housing type is reclassified from the density. On a change, the backing field is set
        // instead of the property, because that setter calls RecalculateLotCount, which calls back
        // into this method. The standards are refilled here, but the change is not saved until the
        // caller saves.
        string classifiedType = housingTypeCatalog.GetHousingTypeLabel(housingTypeCatalog.ClassifyHousingType(densityValue));
        if (!string.IsNullOrWhiteSpace(classifiedType) && SelectedHousingType != classifiedType)
        {
            selectedHousingType = classifiedType;
            OnPropertyChanged(nameof(SelectedHousingType));
            PopulateStandardCompliance();
        }
    }

    /// <summary>
    /// Refills the road, block, row-house and alley limits from the default standards for the
    /// parsed housing type, each with a unit suffix. The Regulation text depends only on whether
    /// the parsed type equals the enum's default value.
    /// </summary>
    private void PopulateStandardCompliance()
    {
        HousingTypeStandards housingTypeDefaults = HousingTypeStandards.CreateDefault(housingTypeCatalog.ParseHousingType(SelectedHousingType));
        InterconnectingRoad = housingTypeDefaults.InterconnectingRoad.ToString() + StringTable.CachedString13281();
        MajorRoad = housingTypeDefaults.MajorRoad.ToString() + StringTable.CachedString13281();
        MinorRoad = housingTypeDefaults.MinorRoad.ToString() + StringTable.CachedString13281();
        Alley = housingTypeDefaults.Alley.ToString() + StringTable.CachedString13281();
        MaxBlockNoAlley = housingTypeDefaults.MaxBlockLengthWithoutAlley.ToString() + StringTable.CachedString13281();
        MaxBlockWithAlley = housingTypeDefaults.MaxBlockLengthWithAlley.ToString() + StringTable.CachedString13281();
        MaxRowHouse = housingTypeDefaults.MaxRowHouseLength.ToString() + StringTable.CachedString23451() + housingTypeDefaults.MaxRowHouseUnits + StringTable.CachedString23452();
        MaxAlleyLength = housingTypeDefaults.MaxAlleyPathwalkLength.ToString() + StringTable.CachedString13281();
        Regulation = housingTypeCatalog.ParseHousingType(SelectedHousingType) == default
            ? StringTable.CachedString23454()
            : StringTable.CachedString23453();
    }

    private void ShowHelp(string message)
    {
        RequestMessage?.Invoke(StringTable.CachedString869(), message);
    }

    /// <summary>
    /// Without a subscriber, the user gets a message instead of a selection prompt.
    /// </summary>
    private async Task RequestBoundarySelectionAsync()
    {
        if (RequestBoundarySelection is null)
        {
            RequestMessage?.Invoke(StringTable.CachedString23460(), StringTable.CachedString28562());
            return;
        }

        await RequestBoundarySelection();
    }

    /// <summary>
    /// The state is saved with the SelectedBoundary action before control passes to the drawing
    /// delegate. Any exception from the delegate becomes a Failure result carrying its message, so
    /// callers always get a result back.
    /// </summary>
    public async Task<SubdivisionBoundarySelectionResult> PickBoundaryAsync()
    {
        PersistPreservedValues(SubdivisionComplianceDialogAction.SelectedBoundary);
        try
        {
            return await SelectBoundaryFromDrawingAsync();
        }
        catch (Exception ex)
        {
            return SubdivisionBoundarySelectionResult.Failure(ex.Message);
        }
    }

    private async Task RequestBoundaryCreationAsync(string boundaryKind, string boundaryData)
    {
        if (RequestCreateBoundary is null)
        {
            RequestMessage?.Invoke(StringTable.CachedString23460(), StringTable.CachedString28563());
            return;
        }

        await RequestCreateBoundary(boundaryKind, boundaryData);
    }

    /// <summary>
    /// Saves first, recording the park action when the kind matches the park kind
    /// case-insensitively and the community action otherwise. Failures from the drawing delegate
    /// are shown as an error message instead of being thrown.
    /// </summary>
    public async Task CreateBoundaryAsync(string boundaryKind, string boundaryData)
    {
        PersistPreservedValues(boundaryKind.Equals(StringTable.CachedString12928(), StringComparison.OrdinalIgnoreCase)
            ? SubdivisionComplianceDialogAction.CreateParkPlayground
            : SubdivisionComplianceDialogAction.CreateCommunityFacilities);
        try
        {
            await CreateBoundaryInDrawingAsync(boundaryKind, boundaryData);
        }
        catch (Exception ex)
        {
            RequestMessage?.Invoke(StringTable.CachedString500(), StringTable.CachedString28564() + ex.Message);
        }
    }

    /// <summary>
    /// A selection becomes GrossArea text that begins with the hectare value, then the square-metre
    /// area and the polyline count; for example 12,500 m² gives 1.25 at the start.
    /// TryParseGrossAreaHectares later parses only the part before its unit marker. An error
    /// message is shown as an error, and a cancel stays silent. Any other empty result gets a
    /// notice.
    /// </summary>
    public void ApplyBoundarySelection(SubdivisionBoundarySelectionResult result)
    {
        if (result.HasSelection)
        {
            double hectares = result.AreaSqm / 10_000d;
            GrossArea = hectares.ToString() + StringTable.CachedString22405() + result.AreaSqm.ToString() + StringTable.CachedString22406() + result.PolylineCount + StringTable.CachedString22407();
            RecalculateLotCount();
            PersistPreservedValues(SubdivisionComplianceDialogAction.SelectedBoundary);
            return;
        }

        if (!string.IsNullOrWhiteSpace(result.ErrorMessage))
        {
            RequestMessage?.Invoke(StringTable.CachedString500(), StringTable.CachedString23455() + result.ErrorMessage);
            return;
        }

        if (!result.WasCanceled)
        {
            RequestMessage?.Invoke(StringTable.CachedString23456(), StringTable.CachedString23457());
        }
    }

    /// <summary>
    /// Builds a fresh plan with user messages on invalid input. ThrowIfNull narrows the nullable
    /// out value. Difference is cleared because no measured areas have been compared yet.
    /// </summary>
    private void CalculateRequirements()
    {
        if (!TryBuildCalculationInput(true, out ComplianceResult? result))
        {
            return;
        }

        ArgumentNullException.ThrowIfNull(result, StringTable.CachedString23458());
        lastResult = result;
        ApplyRequiredAreas(result);
        ComplianceStatus = StringTable.CachedString23459();
        Difference = string.Empty;
        PersistPreservedValues(SubdivisionComplianceDialogAction.CalculateRequirements);
    }

    /// <summary>
    /// Uses the cached plan when there is one and builds one otherwise. The measured areas are
    /// stored on the result before its compliance values are read for display.
    /// </summary>
    private void CalculateFromDrawing()
    {
        if (document is null)
        {
            RequestMessage?.Invoke(StringTable.CachedString23460(), StringTable.CachedString23461());
            return;
        }

        ComplianceResult? result = lastResult;
        if (result is null && !TryBuildCalculationInput(true, out result))
        {
            return;
        }

        ArgumentNullException.ThrowIfNull(result, StringTable.CachedString23458());
        lastResult = result;
        ActualAreas actualAreas = areaCalculator.CreateSummary(document);
        result.ActualRoadLotAreaSqm = actualAreas.RoadLotAreaSqm;
        result.ActualAlleyAreaSqm = actualAreas.AlleyAreaSqm;
        result.ActualNonSaleableAreaSqm = actualAreas.CombinedNonSaleableAreaSqm;
        ActualRoadLot = actualAreas.RoadLotAreaSqm.ToString() + StringTable.CachedText12342();
        ActualAlley = actualAreas.AlleyAreaSqm.ToString() + StringTable.CachedText12342();
        ActualNonSaleable = StringTable.CachedString22416() + actualAreas.CombinedNonSaleableAreaSqm.ToString() + StringTable.CachedText12342();
        ApplyComplianceResult(result);
        PersistPreservedValues(SubdivisionComplianceDialogAction.CalculateFromDrawing);
    }

    /// <summary>
    /// A missing plan is built first, and the required areas are shown again so the report snapshot
    /// matches the plan. A null or blank path means nothing was saved, and status and saved state
    /// are left unchanged.
    /// </summary>
    private async Task SaveReportAsync()
    {
        ComplianceResult? result = lastResult;
        if (result is null && !TryBuildCalculationInput(true, out result))
        {
            return;
        }

        ArgumentNullException.ThrowIfNull(result, StringTable.CachedString23458());
        lastResult = result;
        ApplyRequiredAreas(result);
        // The text is built on both paths, although only the host delegate receives it; the
        // default path passes a fresh snapshot to SaveReport instead.
        string reportText = reportWriter.BuildReportText(BuildReportSnapshot());
        string? savedPath;
        if (RequestSaveReportAsync is null)
        {
            savedPath = reportWriter.SaveReport(BuildReportSnapshot(), sourceFileName);
        }
        else
        {
            savedPath = await RequestSaveReportAsync(reportText);
        }

        if (string.IsNullOrWhiteSpace(savedPath))
        {
            return;
        }

        ComplianceStatus = StringTable.CachedString20755();
        Difference = StringTable.CachedString28560();
        PersistPreservedValues(SubdivisionComplianceDialogAction.GenerateReport);
        RequestMessage?.Invoke(StringTable.CachedString1254(), StringTable.CachedString28561() + savedPath);
    }

    /// <summary>
    /// Two checks stop the build: gross area must parse and be positive, and the lot count and
    /// dwelling units cannot both be zero. Unparseable units or average size become 0 instead of
    /// failing. The input method passed to the catalog follows the current mode flag.
    /// </summary>
    private bool TryBuildCalculationInput(bool showMessage, out ComplianceResult? result)
    {
        result = null;
        if (!TryParseGrossAreaHectares(out double grossAreaHectares) || grossAreaHectares <= 0d)
        {
            if (showMessage)
            {
                RequestMessage?.Invoke(StringTable.CachedString23462(), StringTable.CachedString23463());
            }

            return false;
        }

        int lotCount = GetRequestedLotCount();
        _ = int.TryParse(NumberOfDwellingUnits, NumberStyles.Integer, CultureInfo.InvariantCulture, out int dwellingUnits);
        _ = double.TryParse(AverageLotSize, NumberStyles.Float, CultureInfo.InvariantCulture, out double averageLotSizeValue);
        if (lotCount == 0 && dwellingUnits == 0)
        {
            if (showMessage)
            {
                RequestMessage?.Invoke(StringTable.CachedString23462(), StringTable.CachedString23464());
            }

            return false;
        }

        result = housingTypeCatalog.CreatePlan(
            grossAreaHectares,
            lotCount,
            dwellingUnits,
            housingTypeCatalog.ParseHousingType(SelectedHousingType),
            IsByAverageLotSize ? LotCountInputMethod.FirstAlt : LotCountInputMethod.First,
            averageLotSizeValue);
        return true;
    }

    /// <summary>
    /// Required open space shows an area only when the plan's regulation type is the enum default;
    /// otherwise fixed texts are shown in both fields.
    /// </summary>
    private void ApplyRequiredAreas(ComplianceResult result)
    {
        RequiredParks = result.RequiredParksPlaygroundSqm.ToString() + StringTable.CachedText12342();
        RequiredParksPercent = result.ParksPlaygroundPercent.ToString() + StringTable.CachedString5563();
        RequiredCommunity = result.RequiredCommunityFacilitiesSqm.ToString() + StringTable.CachedText12342();
        RequiredCommunityPercent = result.CommunityFacilitiesPercent.ToString() + StringTable.CachedString5563();
        if (result.RegulationType == default)
        {
            RequiredOpenSpace = result.RequiredOpenSpaceSqm.ToString() + StringTable.CachedText12342();
            RequiredOpenSpacePercent = StringTable.CachedString23465();
        }
        else
        {
            RequiredOpenSpace = StringTable.CachedString23466();
            RequiredOpenSpacePercent = StringTable.CachedString5533();
        }

        RequiredRoads = result.EstimatedRoadAreaSqm.ToString() + StringTable.CachedText12342();
        RequiredRoadsPercent = result.RoadPercent.ToString() + StringTable.CachedString5563();
        RequiredTotal = result.TotalRequiredNonSaleableSqm.ToString() + StringTable.CachedText12342();
        RequiredTotalPercent = result.NonSaleablePercent.ToString() + StringTable.CachedString5563();
        RequiredSaleable = result.MaximumSaleableSqm.ToString() + StringTable.CachedText12342();
        RequiredSaleablePercent = result.SaleablePercent.ToString() + StringTable.CachedString5563();
    }

    /// <summary>
    /// A compliant plan shows any excess area, or a fixed text when the excess is zero or less. A
    /// non-compliant plan shows the deficiency between a prefix and a suffix.
    /// </summary>
    private void ApplyComplianceResult(ComplianceResult result)
    {
        if (result.IsCompliant)
        {
            ComplianceStatus = StringTable.CachedString23467();
            Difference = result.ExcessSqm > 0d
                ? StringTable.CachedString4135() + result.ExcessSqm.ToString() + StringTable.CachedString23469()
                : StringTable.CachedString23468();
            return;
        }

        ComplianceStatus = StringTable.CachedString23470();
        Difference = StringTable.CachedString5533() + result.DeficiencySqm.ToString() + StringTable.CachedString23471();
    }

    /// <summary>
    /// Copies the current display strings, not the numbers, in the positional order
    /// SubdivisionLayout's constructor expects.
    /// </summary>
    private SubdivisionLayout BuildReportSnapshot()
    {
        return new SubdivisionLayout(
            GrossArea,
            SelectedHousingType,
            NumberOfLots,
            AverageLotSize,
            NumberOfDwellingUnits,
            Density,
            Regulation,
            RequiredParks,
            RequiredParksPercent,
            RequiredCommunity,
            RequiredCommunityPercent,
            RequiredOpenSpace,
            RequiredOpenSpacePercent,
            RequiredRoads,
            RequiredRoadsPercent,
            RequiredTotal,
            RequiredTotalPercent,
            RequiredSaleable,
            RequiredSaleablePercent,
            ActualRoadLot,
            ActualAlley,
            ActualNonSaleable,
            ComplianceStatus,
            Difference,
            InterconnectingRoad,
            MajorRoad,
            MinorRoad,
            Alley,
            MaxBlockNoAlley,
            MaxBlockWithAlley,
            MaxRowHouse,
            MaxAlleyLength);
    }

    /// <summary>
    /// Saves before raising RequestClose, so the stored state reflects the action that closed the
    /// dialog.
    /// </summary>
    private void CloseDialog(SubdivisionComplianceDialogAction action)
    {
        PersistPreservedValues(action);
        RequestClose?.Invoke(BuildResult(action));
    }

    /// <summary>
    /// The existing value set is read first, so entries this method does not write are kept. Fixed
    /// metadata entries are written next, then every displayed value trimmed, the action name and a
    /// UTC timestamp. The road and block limits are not stored, and Regulation is stored but not
    /// read back, because PopulateStandardCompliance rebuilds them from the housing type.
    /// </summary>
    private void PersistPreservedValues(SubdivisionComplianceDialogAction action)
    {
        Dictionary<string, string> values = SidecarStore.CollectStringValues(nodData, StringTable.CachedString5221());
        values[StringTable.CachedString1204()] = StringTable.CachedString5221();
        values[StringTable.CachedString10408()] = StringTable.CachedString5222();
        values[StringTable.CachedString10409()] = StringTable.CachedString22398();
        values[StringTable.CachedString10410()] = StringTable.CachedString22399();
        values[StringTable.CachedString7531()] = GrossArea.Trim();
        values[StringTable.CachedString22400()] = SelectedHousingType.Trim();
        values[StringTable.CachedString809()] = IsByAverageLotSize ? StringTable.CachedString22402() : StringTable.CachedString22401();
        values[StringTable.CachedString7543()] = NumberOfLots.Trim();
        values[StringTable.CachedString7546()] = AverageLotSize.Trim();
        values[StringTable.CachedString22403()] = NumberOfDwellingUnits.Trim();
        values[StringTable.CachedString7551()] = Density.Trim();
        values[StringTable.CachedString7553()] = Regulation.Trim();
        values[StringTable.CachedString7576()] = RequiredParks.Trim();
        values[StringTable.CachedString7577()] = RequiredParksPercent.Trim();
        values[StringTable.CachedString7579()] = RequiredCommunity.Trim();
        values[StringTable.CachedString7580()] = RequiredCommunityPercent.Trim();
        values[StringTable.CachedString7582()] = RequiredOpenSpace.Trim();
        values[StringTable.CachedString7583()] = RequiredOpenSpacePercent.Trim();
        values[StringTable.CachedString7585()] = RequiredRoads.Trim();
        values[StringTable.CachedString7586()] = RequiredRoadsPercent.Trim();
        values[StringTable.CachedString7588()] = RequiredTotal.Trim();
        values[StringTable.CachedString7589()] = RequiredTotalPercent.Trim();
        values[StringTable.CachedString7591()] = RequiredSaleable.Trim();
        values[StringTable.CachedString7592()] = RequiredSaleablePercent.Trim();
        values[StringTable.CachedString7597()] = ActualRoadLot.Trim();
        values[StringTable.CachedString7599()] = ActualAlley.Trim();
        values[StringTable.CachedString7601()] = ActualNonSaleable.Trim();
        values[StringTable.CachedString7608()] = ComplianceStatus.Trim();
        values[StringTable.CachedString3392()] = Difference.Trim();
        values[StringTable.CachedString12025()] = action.ToString();
        values[StringTable.CachedString9998()] = StringTable.CachedString23472();
        values[StringTable.CachedString9655()] = DateTimeOffset.UtcNow.ToString();
        SidecarStore.StoreValueSet(nodData, StringTable.CachedString5221(), values, true);
        ValuesChanged?.Invoke();
    }

    /// <summary>
    /// Carries only the inputs, trimmed, with the action; calculated outputs stay in the sidecar
    /// store.
    /// </summary>
    internal SubdivisionComplianceDialogResult BuildResult(SubdivisionComplianceDialogAction action)
    {
        return new SubdivisionComplianceDialogResult(
            action,
            GrossArea.Trim(),
            SelectedHousingType.Trim(),
            IsByAverageLotSize,
            NumberOfLots.Trim(),
            AverageLotSize.Trim(),
            NumberOfDwellingUnits.Trim());
    }

    /// <summary>
    /// A unit marker found after position 0 cuts the text there. A marker at position 0, or no
    /// marker at all, means the whole trimmed text is parsed. Parsing uses invariant culture, so
    /// "1,5" fails while "1.5" gives 1.5.
    /// </summary>
    private bool TryParseGrossAreaHectares(out double grossAreaHectares)
    {
        grossAreaHectares = 0d;
        if (string.IsNullOrWhiteSpace(GrossArea))
        {
            return false;
        }

        int unitIndex = GrossArea.IndexOf(StringTable.CachedString23473(), StringComparison.OrdinalIgnoreCase);
        return double.TryParse(unitIndex > 0 ? GrossArea.Substring(0, unitIndex).Trim() : GrossArea.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out grossAreaHectares);
    }

    /// <summary>
    /// The marker text is removed case-insensitively before parsing. Any unparseable text yields 0,
    /// which TryBuildCalculationInput treats as no lots.
    /// </summary>
    private int GetRequestedLotCount()
    {
        if (!int.TryParse(NumberOfLots.Replace(StringTable.CachedString23474(), string.Empty, StringComparison.OrdinalIgnoreCase).Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out int lotCount))
        {
            return 0;
        }

        return lotCount;
    }

    /// <summary>
    /// A blank stored value counts as missing, so an empty saved field restores to the default
    /// instead of to blank.
    /// </summary>
    private static string GetValue(IReadOnlyDictionary<string, string> values, string key, string defaultValue = "")
    {
        if (!values.TryGetValue(key, out string? value) || string.IsNullOrWhiteSpace(value))
        {
            return defaultValue;
        }

        return value;
    }

    /// <summary>
    /// Each help method passes one fixed text to ShowHelp, which uses a shared title.
    /// </summary>
    private void ShowGrossAreaHelp()
    {
        ShowHelp(StringTable.CachedString23477());
    }

    private void ShowHousingTypeHelp()
    {
        ShowHelp(StringTable.CachedString23478());
    }

    private void ShowInputMethodHelp()
    {
        ShowHelp(StringTable.CachedString23479());
    }

    private void ShowDwellingUnitsHelp()
    {
        ShowHelp(StringTable.CachedString23480());
    }

    private void ShowRoadsHelp()
    {
        ShowHelp(StringTable.CachedString23481());
    }

    private void ShowBlocksHelp()
    {
        ShowHelp(StringTable.CachedString23482());
    }
}
