/*
 * Saves and restores the workflow dialog's settings as a flat, case-insensitive string-to-string
 * map, and holds the dialog's command handlers. BuildStateDictionary builds that map in layers:
 * the step index, mode strings, boolean options as text and four grid row collections as JSON come
 * first, then every value in caseInsensitiveValues, then copies of some values under second key
 * names. LoadFromSidecar reverses this from cadSidecarData: it fills caseInsensitiveValues,
 * assigns backing fields, rebuilds the row collections in place and selects the saved step, with
 * isActionRunning set while it works. Row collection changes and row property changes each call
 * SaveWorkflow, so an edit to any subscribed grid row leads to a save.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Globalization;
using System.Text.Json;
using Localization;

namespace GalriNor.App.ViewModels;

public sealed partial class OneProcessWorkflowDialogViewModel : ViewModelBase
{
    /// <summary>
    /// The same options are used to serialize and to deserialize the row collections. WriteIndented
    /// false keeps each collection's JSON on a single compact line, so it stays a short string
    /// value in the state map.
    /// </summary>
    private static readonly JsonSerializerOptions jsonOptions = new()
    {
        WriteIndented = false
    };

    /// <summary>
    /// The OrdinalIgnoreCase comparer makes lookups in this set ignore letter case.
    /// </summary>
    private static readonly HashSet<string> knownKeys = new(StringComparer.OrdinalIgnoreCase)
    {
        StringTable.aht(),
        StringTable.ahU(),
        StringTable.ahu(),
        StringTable.ahV(),
        StringTable.ahv(),
        StringTable.ahW()
    };

    /// <summary>
    /// Only the names in this list are copied from the stored map into caseInsensitiveValues on
    /// load. A saved key that is not listed here does not reach caseInsensitiveValues, although the
    /// fixed fields further down may still read it. Each name is looked up on its own, so the order
    /// of the list has no effect.
    /// </summary>
    private static readonly string[] persistedKeys =
    {
        StringTable.BFg(),
        StringTable.BFQ(),
        StringTable.vt(),
        StringTable.vu(),
        StringTable.vv(),
        StringTable.BFZ(),
        StringTable.BEF(),
        StringTable.Bfb(),
        StringTable.BfD(),
        StringTable.BfH(),
        StringTable.BfI(),
        StringTable.BfJ(),
        StringTable.BfK(),
        StringTable.BfL(),
        StringTable.BfU(),
        StringTable.BGH(),
        StringTable.Bdp(),
        StringTable.BGJ(),
        StringTable.BGM(),
        StringTable.akv(),
        StringTable.BGn(),
        StringTable.BGP(),
        StringTable.BGQ(),
        StringTable.BGq(),
        StringTable.BGr(),
        StringTable.BGs(),
        StringTable.FF(),
        StringTable.Wb(),
        StringTable.BGU(),
        StringTable.vz(),
        StringTable.qM(),
        StringTable.BGx(),
        StringTable.hZ(),
        StringTable.hz(),
        StringTable.BgG(),
        StringTable.BgH(),
        StringTable.BgI(),
        StringTable.BgO(),
        StringTable.Bgo(),
        StringTable.BgP(),
        StringTable.Bgs(),
        StringTable.BgT(),
        StringTable.Bgt(),
        StringTable.BgY(),
        StringTable.Bgy(),
        StringTable.BgZ(),
        StringTable.BHD(),
        StringTable.amk(),
        StringTable.amM(),
        StringTable.BHK(),
        StringTable.BHk(),
        StringTable.BHL(),
        StringTable.BHo(),
        StringTable.BHp(),
        StringTable.BHq(),
        StringTable.Dx(),
        StringTable.BHV(),
        StringTable.BHY(),
        StringTable.Bhz(),
        StringTable.BIa(),
        StringTable.Bhp(),
        StringTable.Bhq(),
        StringTable.BhS(),
        StringTable.BhT(),
        StringTable.BhU(),
        StringTable.BhV(),
        StringTable.BIh(),
        StringTable.ApiKeyKey(),
        StringTable.OcrImagePathKey(),
        StringTable.MotherLotNoKey(),
        StringTable.SurveyNoKey(),
        StringTable.MotherLotClaimantKey(),
        StringTable.SurveyDateKey(),
        StringTable.ApprovedDateKey(),
        StringTable.SurveyorKey(),
        StringTable.DeclaredAreaKey(),
        StringTable.TitleNumberKey(),
        StringTable.DateOctKey(),
        StringTable.IssuedOctKey(),
        StringTable.PatentNoKey(),
        StringTable.DatePatentKey(),
        StringTable.OcrTextFileKey(),
        StringTable.TitleBlockNameKey(),
        StringTable.FieldNotesCoverKey(),
        StringTable.PlottingScaleKey(),
        StringTable.LinearPrecisionKey(),
        StringTable.CoordinatePrecisionKey(),
        StringTable.AreaPrecisionKey(),
        StringTable.LotNoFactorKey(),
        StringTable.AdjoiningLotFactorKey(),
        StringTable.AreaFactorKey(),
        StringTable.MonumentSizeKey(),
        StringTable.OffsetDistanceKey(),
        StringTable.RegionKey(),
        StringTable.ProvinceKey(),
        StringTable.CityMunicipalityKey(),
        StringTable.BarangayKey(),
        StringTable.DatumKey(),
        StringTable.ProjectionZoneKey(),
        StringTable.NorthingKey(),
        StringTable.EastingKey(),
        StringTable.PartitionAreaPerPortionKey(),
        StringTable.PartitionAreaUnitKey(),
        StringTable.PartitionPortionCountKey(),
        StringTable.ParcelLabelNumberKey(),
        StringTable.ParcelLabelPrefixKey(),
        StringTable.ParcelLabelSurveyNumberKey(),
        StringTable.AlphabeticSuffixValueKey(),
        StringTable.NumericSuffixValueKey(),
        StringTable.SuffixIncrementKey(),
        StringTable.LotInfoLotNumberKey(),
        StringTable.LotInfoSurveyNumberKey(),
        StringTable.LotInfoClaimantKey(),
        StringTable.BoundaryLotNumberKey(),
        StringTable.AreaPrefixKey(),
        StringTable.AreaSuffixKey(),
        StringTable.AdjustParcelTypeKey(),
        StringTable.AdjustTargetAreaKey(),
        StringTable.AdjustToleranceKey(),
        StringTable.ComputedAreaKey(),
        StringTable.AreaDifferenceKey(),
        StringTable.CheckResultKey(),
        StringTable.AdjoiningTextKey(),
        StringTable.PredefinedAdjoiningLabelKey(),
        StringTable.SelectedAdjoiningLotNumberKey(),
        StringTable.TraverseAzimuthFormatKey(),
        StringTable.TraverseDatableDistancePrecision(),
        StringTable.TraverseNumberLoop(),
        StringTable.TraverseNumberStartingStation(),
        StringTable.TraverseStartingNorthing(),
        StringTable.TraverseStartingEasting(),
        StringTable.TraverseBackSightNorthing(),
        StringTable.TraverseBackSightEasting(),
        StringTable.SurveyReturnsOutputDirectory()
    };

    /// <summary>
    /// The map is built in three passes: fixed entries from properties and fields, then an overlay
    /// of caseInsensitiveValues, then copies from one key name to another. A later pass replaces an
    /// earlier one whenever their keys match, ignoring case.
    /// </summary>
    private Dictionary<string, string> BuildStateDictionary()
    {
        // Because of the case-insensitive comparer, keys that differ only in case share one entry.
        // The step index uses the invariant culture so that it is written as plain digits. The
        // four derived text entries below restate the traverse flags as mode text. The Resolve
        // methods can then recover the flags even when the boolean entries are missing. For the
        // adjustment entry, compass wins when both flags are true, and the value is empty when
        // neither is set.
        var state = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            [StringTable.Emc()] = SelectedStepIndex.ToString(CultureInfo.InvariantCulture),
            [StringTable.agQ()] = StepTitle,
            [StringTable.Bfg()] = TitleType,
            [StringTable.Bff()] = RegistrationStatus,
            [StringTable.tM()] = ParcelType,
            [StringTable.BfZ()] = ocrSourceMode,
            [StringTable.BgA()] = partitionMode,
            [StringTable.Bgc()] = subdivisionMethod,
            [StringTable.BgR()] = suffixMode,
            [StringTable.BgW()] = lotInfoMode,
            [StringTable.EmD()] = adjoiningSource,
            [StringTable.Emd()] = adjoiningLabelCase,
            [StringTable.Bfw()] = BoolToText(PlotParcelNumber),
            [StringTable.BfX()] = BoolToText(PlotSurveyNumber),
            [StringTable.Bfx()] = BoolToText(PlotClaimant),
            [StringTable.Bfy()] = BoolToText(PlotDefineParcel),
            [StringTable.BHE()] = BoolToText(ApplyConformance),
            [StringTable.Bhb()] = BoolToText(AutomaticAdjoiningCreation),
            [StringTable.kO()] = BoolToText(FromParcelDefinition),
            [StringTable.BIf()] = BoolToText(SimpleSurveyReturns),
            [StringTable.BhF()] = BoolToText(CreateRiverSymbol),
            [StringTable.Bhg()] = BoolToText(CreateWaterBodySymbol),
            [StringTable.BhI()] = BoolToText(CreateRoadSymbol),
            [StringTable.BgJ()] = BoolToText(CleanupAndDefineMotherLot),
            [StringTable.cK()] = BoolToText(CreateConsolidationBoundary),
            [StringTable.BgN()] = BoolToText(DistributeRemainder),
            [StringTable.Bgp()] = BoolToText(ConcatenateSurveyNo),
            [StringTable.BgQ()] = BoolToText(LabelMotherLot),
            [StringTable.Bgq()] = BoolToText(LabelResultantLot),
            [StringTable.Bhk()] = BoolToText(TraverseByTraverse),
            [StringTable.Bhl()] = BoolToText(TraverseSetAlongBoundary),
            [StringTable.BhN()] = BoolToText(TraverseEncoding),
            [StringTable.BhO()] = BoolToText(TraversePickOnScreen),
            [StringTable.Bhw()] = BoolToText(TraverseCompassAdjustment),
            [StringTable.Bhx()] = BoolToText(TraverseTransitAdjustment),
            [StringTable.buX()] = TraverseSetAlongBoundary ? StringTable.iy() : StringTable.iZ(),
            [StringTable.EIB()] = TraverseSetAlongBoundary ? StringTable.CachedText12409() : StringTable.baj(),
            [StringTable.ho()] = TraverseEncoding ? StringTable.Bhm() : StringTable.baL(),
            [StringTable.EhQ()] = TraverseCompassAdjustment ? StringTable.BhW() : TraverseTransitAdjustment ? StringTable.BhX() : string.Empty,
            [StringTable.EmE()] = JsonSerializer.Serialize(TitleTechDescRows, jsonOptions),
            [StringTable.Eme()] = JsonSerializer.Serialize(LdcRows, jsonOptions),
            [StringTable.EmF()] = JsonSerializer.Serialize(TraverseRows, jsonOptions),
            [StringTable.Emf()] = JsonSerializer.Serialize(AdjoiningRows, jsonOptions)
        };

        // An entry in caseInsensitiveValues replaces any fixed entry above that has the same key,
        // ignoring case.
        foreach (KeyValuePair<string, string> entry in caseInsensitiveValues)
        {
            state[entry.Key] = entry.Value;
        }

        // These copies run after the overlay so that the second name carries the newest value of
        // the first. Where the first name is missing or blank, the second name keeps whatever
        // value it already has.
        CopyIfPresent(state, StringTable.hZ(), StringTable.BrT());
        CopyIfPresent(state, StringTable.hz(), StringTable.Brt());
        CopyIfPresent(state, StringTable.FF(), StringTable.vZ());
        CopyIfPresent(state, StringTable.Wb(), StringTable.WC());
        CopyIfPresent(state, StringTable.BGU(), StringTable.WB());
        CopyIfPresent(state, StringTable.vz(), StringTable.WA());
        CopyIfPresent(state, StringTable.BGx(), StringTable.BXL());
        CopyIfPresent(state, StringTable.BGJ(), StringTable.cp());
        CopyIfPresent(state, StringTable.BGM(), StringTable.BNZ());
        CopyIfPresent(state, StringTable.akv(), StringTable.BNz());
        CopyIfPresent(state, StringTable.BGn(), StringTable.BnA());
        CopyIfPresent(state, StringTable.Bhp(), StringTable.EhO());
        CopyIfPresent(state, StringTable.Bhq(), StringTable.Eho());
        CopyIfPresent(state, StringTable.BhS(), StringTable.baq());
        CopyIfPresent(state, StringTable.BhT(), StringTable.baR());
        CopyIfPresent(state, StringTable.BhU(), StringTable.bas());
        CopyIfPresent(state, StringTable.BhV(), StringTable.baT());

        return state;
    }

    /// <summary>
    /// Copies the value from canonicalName to aliasName, overwriting aliasName, but only when the
    /// value is not null, empty or whitespace. For example, a value of "  " is not copied.
    /// </summary>
    private static void CopyIfPresent(
        IDictionary<string, string> state,
        string canonicalName,
        string aliasName)
    {
        if (state.TryGetValue(canonicalName, out var value) && !string.IsNullOrWhiteSpace(value))
        {
            state[aliasName] = value;
        }
    }

    /// <summary>
    /// The restore runs in a fixed order. Raw values are copied first, then values missing under
    /// their first name are filled from their second name, then the backing fields are assigned
    /// directly rather than through the properties. After that the row collections and OCR pages
    /// are restored, and a step is selected last.
    /// </summary>
    private void LoadFromSidecar()
    {
        // With no sidecar data, nothing is restored and the dialog opens on step 0.
        if (cadSidecarData is null)
        {
            SelectStep(0, false);
            return;
        }

        // The flag stays set while the restore runs and is cleared on both return paths that
        // follow.
        isActionRunning = true;
        var state = global::Subdivision.SidecarStore.CollectStringValues(cadSidecarData, StringTable.aqH());
        // An empty stored map is treated the same as having no sidecar, so the dialog opens on
        // step 0.
        if (state.Count == 0)
        {
            SelectStep(0, false);
            isActionRunning = false;
            return;
        }

        // Stored values overwrite any value already held under the same name.
        foreach (var fieldName in persistedKeys)
        {
            if (state.TryGetValue(fieldName, out var value))
            {
                caseInsensitiveValues[fieldName] = value;
            }
        }

        // The argument order here is the reverse of CopyIfPresent: the first name is filled from
        // the value stored under the second. This step runs after the persisted copy above, so a
        // value saved under the first name always wins. The second name's value is used only when
        // the first name was not loaded.
        CopyValueIfMissing(state, StringTable.hZ(), StringTable.BrT());
        CopyValueIfMissing(state, StringTable.hz(), StringTable.Brt());
        CopyValueIfMissing(state, StringTable.FF(), StringTable.vZ());
        CopyValueIfMissing(state, StringTable.Wb(), StringTable.WC());
        CopyValueIfMissing(state, StringTable.BGU(), StringTable.WB());
        CopyValueIfMissing(state, StringTable.vz(), StringTable.WA());
        CopyValueIfMissing(state, StringTable.BGx(), StringTable.BXL());
        CopyValueIfMissing(state, StringTable.Bhp(), StringTable.EhO());
        CopyValueIfMissing(state, StringTable.Bhq(), StringTable.Eho());
        CopyValueIfMissing(state, StringTable.BhS(), StringTable.baq());
        CopyValueIfMissing(state, StringTable.BhT(), StringTable.baR());
        CopyValueIfMissing(state, StringTable.BhU(), StringTable.bas());
        CopyValueIfMissing(state, StringTable.BhV(), StringTable.baT());

        // Each field keeps its current value when its key is absent. A key that is present with an
        // empty value sets the field to empty.
        titleType = GetStringOrDefault(state, StringTable.Bfg(), titleType);
        registrationStatus = GetStringOrDefault(state, StringTable.Bff(), registrationStatus);
        parcelTypeValue = GetStringOrDefault(state, StringTable.tM(), parcelTypeValue);
        ocrSourceMode = GetStringOrDefault(state, StringTable.BfZ(), ocrSourceMode);
        partitionMode = GetStringOrDefault(state, StringTable.BgA(), partitionMode);
        subdivisionMethod = GetStringOrDefault(state, StringTable.Bgc(), subdivisionMethod);
        suffixMode = GetStringOrDefault(state, StringTable.BgR(), suffixMode);
        lotInfoMode = GetStringOrDefault(state, StringTable.BgW(), lotInfoMode);
        adjoiningSource = GetStringOrDefault(state, StringTable.EmD(), adjoiningSource);
        adjoiningLabelCase = GetStringOrDefault(state, StringTable.Emd(), adjoiningLabelCase);
        // A stored "True" or "false" parses regardless of case. A value such as "yes", or a
        // missing key, leaves the field unchanged.
        plotParcelNumber = GetBoolOrDefault(state, StringTable.Bfw(), plotParcelNumber);
        plotSurveyNumber = GetBoolOrDefault(state, StringTable.BfX(), plotSurveyNumber);
        plotClaimant = GetBoolOrDefault(state, StringTable.Bfx(), plotClaimant);
        plotDefineParcel = GetBoolOrDefault(state, StringTable.Bfy(), plotDefineParcel);
        applyConformanceFlag = GetBoolOrDefault(state, StringTable.BHE(), applyConformanceFlag);
        automaticAdjoiningCreationFlag = GetBoolOrDefault(state, StringTable.Bhb(), automaticAdjoiningCreationFlag);
        fromParcelDefinitionFlag = GetBoolOrDefault(state, StringTable.kO(), fromParcelDefinitionFlag);
        simpleSurveyReturns = GetBoolOrDefault(state, StringTable.BIf(), simpleSurveyReturns);
        createRiverSymbol = GetBoolOrDefault(state, StringTable.BhF(), createRiverSymbol);
        createWaterBodySymbol = GetBoolOrDefault(state, StringTable.Bhg(), createWaterBodySymbol);
        createRoadSymbol = GetBoolOrDefault(state, StringTable.BhI(), createRoadSymbol);
        cleanupAndDefineMotherLot = GetBoolOrDefault(state, StringTable.BgJ(), cleanupAndDefineMotherLot);
        createConsolidationBoundary = GetBoolOrDefault(state, StringTable.cK(), createConsolidationBoundary);
        distributeRemainder = GetBoolOrDefault(state, StringTable.BgN(), distributeRemainder);
        concatenateSurveyNo = GetBoolOrDefault(state, StringTable.Bgp(), concatenateSurveyNo);
        labelMotherLot = GetBoolOrDefault(state, StringTable.BgQ(), labelMotherLot);
        labelResultantLot = GetBoolOrDefault(state, StringTable.Bgq(), labelResultantLot);
        // The traverse flags are resolved from several keys in priority order, described at each
        // Resolve method below.
        traverseByTraverse = ResolveTraverseByTraverseFlag(state, traverseByTraverse);
        traverseEncoding = ResolvePickOnScreenFlag(state, traverseEncoding);
        traverseCompassAdjustment = ResolveCompassAdjustmentFlag(state, traverseCompassAdjustment);
        traverseTransitAdjustment = ResolveTransitAdjustmentFlag(state, traverseTransitAdjustment);
        // The fallback sizes are 10, 8, 10 and 8 blank rows. A fallback is used when the stored
        // JSON is missing, blank, malformed or an empty array. The fallback collections are
        // created on every call, even when they are not needed.
        RestoreCollection(state, StringTable.EmE(), TitleTechDescRows, CreateBearingRows(10));
        RestoreCollection(state, StringTable.Eme(), LdcRows, CreateBearingRows(8));
        RestoreCollection(state, StringTable.EmF(), TraverseRows, CreateTraverseRows(10));
        RestoreCollection(state, StringTable.Emf(), AdjoiningRows, CreateAdjoiningRows(8));

        // Runs after all the restore steps above, so it sees the value OcrImagePath gives once the
        // saved values are in place.
        LoadPagesFromFolder(OcrImagePath);

        // The saved step is used only if it parses as an integer inside 0 to Steps.Count - 1. For
        // example, with 4 steps, "5", "-1" and "abc" all give step 0, while "2" gives step 2.
        var restoredStep = 0;
        if (state.TryGetValue(StringTable.Emc(), out var savedStepValue)
            && int.TryParse(savedStepValue, out var savedStep)
            && savedStep >= 0
            && savedStep < Steps.Count)
        {
            restoredStep = savedStep;
        }

        SelectStep(restoredStep, false);
        isActionRunning = false;
    }

    /// <summary>
    /// Never overwrites a value already in caseInsensitiveValues. Unlike CopyIfPresent, it copies
    /// blank values too.
    /// </summary>
    private void CopyValueIfMissing(
        IReadOnlyDictionary<string, string> state,
        string aliasName,
        string canonicalName)
    {
        if (caseInsensitiveValues.ContainsKey(aliasName))
        {
            return;
        }

        if (state.TryGetValue(canonicalName, out var value))
        {
            caseInsensitiveValues[aliasName] = value;
        }
    }

    /// <summary>
    /// The target collection is refilled in place rather than replaced, so any bindings or handlers
    /// attached to that instance stay attached. Only JsonException is caught. Malformed JSON falls
    /// back to the default rows.
    /// </summary>
    private static void RestoreCollection<T>(
        IReadOnlyDictionary<string, string> state,
        string stateName,
        ObservableCollection<T> target,
        ObservableCollection<T> fallback)
        where T : ViewModelBase
    {
        ObservableCollection<T>? parsed = null;
        if (state.TryGetValue(stateName, out var json) && !string.IsNullOrWhiteSpace(json))
        {
            try
            {
                parsed = JsonSerializer.Deserialize<ObservableCollection<T>>(json, jsonOptions);
            }
            catch (JsonException)
            {
                parsed = null;
            }
        }

        target.Clear();
        // A parsed list with no rows counts as missing. For example, "[]" gives the fallback rows.
        foreach (var row in parsed is null || parsed.Count == 0 ? fallback : parsed)
        {
            target.Add(row);
        }
    }

    /// <summary>
    /// Returns count new default rows. A count of 0 returns an empty collection.
    /// </summary>
    private static ObservableCollection<WorkflowBearingRow> CreateBearingRows(int count)
    {
        var rows = new ObservableCollection<WorkflowBearingRow>();
        for (var index = 0; index < count; index++)
        {
            rows.Add(new WorkflowBearingRow());
        }

        return rows;
    }

    /// <summary>
    /// Returns count new default traverse rows. A count of 0 returns an empty collection.
    /// </summary>
    private static ObservableCollection<WorkflowTraverseRow> CreateTraverseRows(int count)
    {
        var rows = new ObservableCollection<WorkflowTraverseRow>();
        for (var index = 0; index < count; index++)
        {
            rows.Add(new WorkflowTraverseRow());
        }

        return rows;
    }

    /// <summary>
    /// Returns count new default adjoining rows. A count of 0 returns an empty collection.
    /// </summary>
    private static ObservableCollection<WorkflowAdjoiningRow> CreateAdjoiningRows(int count)
    {
        var rows = new ObservableCollection<WorkflowAdjoiningRow>();
        for (var index = 0; index < count; index++)
        {
            rows.Add(new WorkflowAdjoiningRow());
        }

        return rows;
    }

    /// <summary>
    /// Existing rows are subscribed first, and rows added later are handled by OnCollectionChanged.
    /// The CollectionChanged handler is attached without a guard, so this should be called once per
    /// collection.
    /// </summary>
    private void SubscribeItems<T>(ObservableCollection<T> rows)
        where T : ViewModelBase
    {
        foreach (var row in rows)
        {
            SubscribeItem(row);
        }

        rows.CollectionChanged += OnCollectionChanged<T>;
    }

    private void SubscribeItem(ViewModelBase row)
    {
        // Removing the handler before adding it means a row never has this handler twice, even if
        // it is subscribed again.
        row.PropertyChanged -= OnItemPropertyChanged;
        row.PropertyChanged += OnItemPropertyChanged;
    }

    /// <summary>
    /// Any property change on a subscribed row saves the whole workflow.
    /// </summary>
    private void OnItemPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        SaveWorkflow();
    }

    /// <summary>
    /// Gives "True" or "False". bool.TryParse reads these back in GetBoolOrDefault and the Resolve
    /// methods.
    /// </summary>
    private static string BoolToText(bool value)
    {
        return value.ToString();
    }

    /// <summary>
    /// Returns the fallback only when the key is absent. A stored empty string is returned as is.
    /// </summary>
    private static string GetStringOrDefault(
        IReadOnlyDictionary<string, string> state,
        string name,
        string fallback)
    {
        return state.TryGetValue(name, out var value) ? value : fallback;
    }

    /// <summary>
    /// Returns the fallback when the key is absent or the value does not parse. For example, "TRUE"
    /// gives true, while "1" gives the fallback.
    /// </summary>
    private static bool GetBoolOrDefault(
        IReadOnlyDictionary<string, string> state,
        string name,
        bool fallback)
    {
        return state.TryGetValue(name, out var value) && bool.TryParse(value, out var parsed)
            ? parsed
            : fallback;
    }

    /// <summary>
    /// Priority order: the Bhl boolean, inverted; then the Bhk boolean, as is; then the EIB mode
    /// text; then the buX code text; then the fallback. BuildStateDictionary writes Bhl, EIB and
    /// buX from TraverseSetAlongBoundary, so the result is that value negated. For example, Bhl
    /// "True" gives false. Bhk only matters when Bhl is missing or does not parse.
    /// </summary>
    private static bool ResolveTraverseByTraverseFlag(
        IReadOnlyDictionary<string, string> state,
        bool fallback)
    {
        if (state.TryGetValue(StringTable.Bhl(), out var boolValue) && bool.TryParse(boolValue, out var parsedBool))
        {
            return !parsedBool;
        }

        if (state.TryGetValue(StringTable.Bhk(), out var legacyValue) && bool.TryParse(legacyValue, out var legacyBool))
        {
            return legacyBool;
        }

        var modeValue = GetStringOrDefault(state, StringTable.EIB(), string.Empty);
        if (modeValue.Equals(StringTable.CachedText12409(), StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        if (modeValue.Equals(StringTable.baj(), StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        var codeValue = GetStringOrDefault(state, StringTable.buX(), string.Empty);
        if (codeValue.Equals(StringTable.iy(), StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        if (codeValue.Equals(StringTable.iZ(), StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        return fallback;
    }

    /// <summary>
    /// Priority order: the BhO boolean, inverted; then the BhN boolean, as is; then the ho mode
    /// text, where Bhm gives true and baL gives false; then the fallback.
    /// </summary>
    private static bool ResolvePickOnScreenFlag(IReadOnlyDictionary<string, string> state, bool fallback)
    {
        if (state.TryGetValue(StringTable.BhO(), out var boolValue) && bool.TryParse(boolValue, out var parsedBool))
        {
            return !parsedBool;
        }

        if (state.TryGetValue(StringTable.BhN(), out var legacyValue) && bool.TryParse(legacyValue, out var legacyBool))
        {
            return legacyBool;
        }

        var modeValue = GetStringOrDefault(state, StringTable.ho(), string.Empty);
        if (modeValue.Equals(StringTable.Bhm(), StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        if (modeValue.Equals(StringTable.baL(), StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        return fallback;
    }

    /// <summary>
    /// Priority order: the Bhw boolean; then the shared EhQ text, where BhW gives true and BhX
    /// gives false. Empty or unknown text gives the fallback.
    /// </summary>
    private static bool ResolveCompassAdjustmentFlag(
        IReadOnlyDictionary<string, string> state,
        bool fallback)
    {
        if (state.TryGetValue(StringTable.Bhw(), out var boolValue) && bool.TryParse(boolValue, out var parsedBool))
        {
            return parsedBool;
        }

        var modeValue = GetStringOrDefault(state, StringTable.EhQ(), string.Empty);
        if (modeValue.Equals(StringTable.BhW(), StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        if (modeValue.Equals(StringTable.BhX(), StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        return fallback;
    }

    /// <summary>
    /// The mirror of the compass resolver. It reads Bhx first, and in the shared EhQ text BhX gives
    /// true and BhW gives false.
    /// </summary>
    private static bool ResolveTransitAdjustmentFlag(
        IReadOnlyDictionary<string, string> state,
        bool fallback)
    {
        if (state.TryGetValue(StringTable.Bhx(), out var boolValue) && bool.TryParse(boolValue, out var parsedBool))
        {
            return parsedBool;
        }

        var modeValue = GetStringOrDefault(state, StringTable.EhQ(), string.Empty);
        if (modeValue.Equals(StringTable.BhX(), StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        if (modeValue.Equals(StringTable.BhW(), StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        return fallback;
    }

    /// <summary>
    /// Accepts either a step item or any value whose ToString parses as an integer. A null or
    /// non-numeric parameter does nothing.
    /// </summary>
    private void SelectStep(object? parameter)
    {
        if (parameter is OneProcessWorkflowStepItem step)
        {
            GoToStep(step.Index);
            return;
        }

        if (int.TryParse(parameter?.ToString(), out var index))
        {
            GoToStep(index);
        }
    }

    private void GoToPreviousStep(object? parameter)
    {
        GoToPreviousStep();
    }

    private void GoToNextStep(object? parameter)
    {
        GoToNextStep();
    }

    /// <summary>
    /// Disables the next command on the last step.
    /// </summary>
    private bool CanGoToNextStep(object? parameter)
    {
        return !IsLastStep;
    }

    /// <summary>
    /// Saves before invoking the close handlers with false. If no handler is attached, the dialog
    /// only saves.
    /// </summary>
    private void CloseDialog(object? parameter)
    {
        SaveWorkflow();
        requestCloseHandlers?.Invoke(false);
    }

    /// <summary>
    /// Blocks the start command while the dialog is busy.
    /// </summary>
    private bool CanStart(object? parameter)
    {
        return !IsBusy;
    }

    /// <summary>
    /// The grid is chosen by the parameter's text. A null parameter passes null on.
    /// </summary>
    private void AddGridRow(object? parameter)
    {
        AddRowForGrid(parameter?.ToString());
    }

    private void DeleteGridRow(object? parameter)
    {
        RemoveRowForGrid(parameter?.ToString());
    }

    /// <summary>
    /// The boolean tells AddTitleTechDescRow where to place the row: false here for above, true in
    /// the next handler for below.
    /// </summary>
    private void InsertTitleTechDescRowAbove(object? parameter)
    {
        AddTitleTechDescRow(false);
    }

    private void InsertTitleTechDescRowBelow(object? parameter)
    {
        AddTitleTechDescRow(true);
    }

    private void DeleteTitleTechDescRow(object? parameter)
    {
        RemoveTitleTechDescRow();
    }

    /// <summary>
    /// Runs for every change to a subscribed collection, including the Clear and each Add in
    /// RestoreCollection. Each of those events calls SaveWorkflow once.
    /// </summary>
    private void OnCollectionChanged<TItem>(object? sender, NotifyCollectionChangedEventArgs e)
        where TItem : ViewModelBase
    {
        // NewItems is null for Reset and Remove events. Items that are not ViewModelBase are
        // skipped.
        if (e.NewItems is not null)
        {
            foreach (var item in e.NewItems)
            {
                if (item is ViewModelBase row)
                {
                    SubscribeItem(row);
                }
            }
        }

        SaveWorkflow();
    }
}
