/*
 * Backs a dialog that collects a plot scale, per-label height factors, a scope choice, layer
 * toggles and update targets, and hands them back as UpdateTextHeightOptions. The constructor
 * loads saved values from a string dictionary through the property setters, and ToSettings writes
 * the same keys back so the values can round-trip. Editing the plot scale or one of four factors
 * raises change notifications for the computed heights shown beside them. Ok checks the inputs in
 * turn and either shows a status message and stays open, or raises RequestClose with the options;
 * Cancel raises it with null.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Windows.Input;
using Geometry;
using Localization;
using Subdivision;
using GalriNor.App.CAD.Annotation;
using GalriNor.App.Helpers;

namespace GalriNor.App.ViewModels;

public sealed class UpdateTextHeightDialogViewModel : ViewModelBase
{
    /// <summary>
    /// The three scope flags act as a radio group through their setters, and this initialiser makes
    /// all matching layers the starting choice.
    /// </summary>
    private bool allMatchingLayersSelected = true;
    private bool currentLayerSelected;
    private bool selectedObjectsSelected;
    /// <summary>
    /// Numeric inputs are kept as raw text so partial or invalid entries stay editable; they are
    /// parsed only in GetComputedHeight and Ok.
    /// </summary>
    private string plotScale = StringTable.mh();
    private string lotNoFactor = StringTable.Esn();
    private string adjLotFactor = StringTable.Esn();
    private string areaFactor = StringTable.aZv();
    private string cornoFactor = StringTable.aZv();
    private string calloutArrowFactor = StringTable.aZv();
    private bool includeParcelNo = true;
    private bool includeArea = true;
    private bool includeClaimant = true;
    private bool includeMotherLotCorno = true;
    private bool includeResultantLotCorno = true;
    private bool includeConsolidationCorno = true;
    private bool includeLabelsMon = true;
    private bool includeConformity = true;
    private bool includeTraverseSta = true;
    private bool includeAdjoiningParcelNo = true;
    private bool includeCornoRoadLot = true;
    private bool updateText = true;
    private bool updateMText = true;
    private bool updateTraverseStaCircleRadius = true;
    private string statusText = string.Empty;
    /// <summary>
    /// Backing delegate for RequestClose: it receives the options on OK and null on cancel.
    /// </summary>
    private Action<UpdateTextHeightOptions?>? requestClose;

    public UpdateTextHeightDialogViewModel(IReadOnlyDictionary<string, string> source)
    {
        PlotScaleOptions = new ObservableCollection<string>(PlotScaleCalculator.DefaultPlotScaleOptions);
        // Load runs inside the constructor, before any view can subscribe, so the notifications
        // its setters raise reach no one.
        Load(source);
        OkCommand = new RelayCommand(_ => Ok(), null);
        CancelCommand = new RelayCommand(_ => requestClose?.Invoke(null), null);
    }

    /// <summary>
    /// Subscribers are stored on requestClose, which Ok and the cancel command invoke directly; a
    /// null argument signals cancel.
    /// </summary>
    public event Action<UpdateTextHeightOptions?>? RequestClose
    {
        add => requestClose += value;
        remove => requestClose -= value;
    }

    public ObservableCollection<string> PlotScaleOptions { get; }

    public ICommand OkCommand { get; }
    public ICommand CancelCommand { get; }

    public bool AllMatchingLayersSelected
    {
        get => allMatchingLayersSelected;
        set
        {
            // Only a change to true clears the other two; setting false clears nothing, so all
            // three can end up false, and GetScope treats that as all matching layers.
            if (SetProperty(ref allMatchingLayersSelected, value) && value)
            {
                CurrentLayerSelected = false;
                SelectedObjectsSelected = false;
            }
        }
    }

    public bool CurrentLayerSelected
    {
        get => currentLayerSelected;
        set
        {
            // Clearing the siblings re-enters their setters, but with false, so the chain stops
            // after one level.
            if (SetProperty(ref currentLayerSelected, value) && value)
            {
                AllMatchingLayersSelected = false;
                SelectedObjectsSelected = false;
            }
        }
    }

    public bool SelectedObjectsSelected
    {
        get => selectedObjectsSelected;
        set
        {
            if (SetProperty(ref selectedObjectsSelected, value) && value)
            {
                AllMatchingLayersSelected = false;
                CurrentLayerSelected = false;
            }
        }
    }

    public string PlotScale
    {
        get => plotScale;
        set
        {
            // Null becomes empty so the Trim in TryParsePositiveDouble never sees null; the
            // computed heights are announced again only when the text actually changed.
            if (SetProperty(ref plotScale, value ?? string.Empty))
            {
                UpdateComputedHeights();
            }
        }
    }

    public string LotNoFactor
    {
        get => lotNoFactor;
        set
        {
            if (SetProperty(ref lotNoFactor, value ?? string.Empty))
            {
                UpdateComputedHeights();
            }
        }
    }

    public string AdjLotFactor
    {
        get => adjLotFactor;
        set
        {
            if (SetProperty(ref adjLotFactor, value ?? string.Empty))
            {
                UpdateComputedHeights();
            }
        }
    }

    public string AreaFactor
    {
        get => areaFactor;
        set
        {
            if (SetProperty(ref areaFactor, value ?? string.Empty))
            {
                UpdateComputedHeights();
            }
        }
    }

    public string CornoFactor
    {
        get => cornoFactor;
        set
        {
            if (SetProperty(ref cornoFactor, value ?? string.Empty))
            {
                UpdateComputedHeights();
            }
        }
    }

    public string CalloutArrowFactor
    {
        get => calloutArrowFactor;
        set
        {
            // No computed height depends on this factor, so no extra notification is raised; Ok
            // still validates it.
            SetProperty(ref calloutArrowFactor, value ?? string.Empty);
        }
    }

    public bool IncludeParcelNo
    {
        get => includeParcelNo;
        set => SetProperty(ref includeParcelNo, value);
    }

    public bool IncludeArea
    {
        get => includeArea;
        set => SetProperty(ref includeArea, value);
    }

    public bool IncludeClaimant
    {
        get => includeClaimant;
        set => SetProperty(ref includeClaimant, value);
    }

    public bool IncludeMotherLotCorno
    {
        get => includeMotherLotCorno;
        set => SetProperty(ref includeMotherLotCorno, value);
    }

    public bool IncludeResultantLotCorno
    {
        get => includeResultantLotCorno;
        set => SetProperty(ref includeResultantLotCorno, value);
    }

    public bool IncludeConsolidationCorno
    {
        get => includeConsolidationCorno;
        set => SetProperty(ref includeConsolidationCorno, value);
    }

    public bool IncludeLabelsMon
    {
        get => includeLabelsMon;
        set => SetProperty(ref includeLabelsMon, value);
    }

    public bool IncludeConformity
    {
        get => includeConformity;
        set => SetProperty(ref includeConformity, value);
    }

    public bool IncludeTraverseSta
    {
        get => includeTraverseSta;
        set => SetProperty(ref includeTraverseSta, value);
    }

    public bool IncludeAdjoiningParcelNo
    {
        get => includeAdjoiningParcelNo;
        set => SetProperty(ref includeAdjoiningParcelNo, value);
    }

    public bool IncludeCornoRoadLot
    {
        get => includeCornoRoadLot;
        set => SetProperty(ref includeCornoRoadLot, value);
    }

    public bool UpdateText
    {
        get => updateText;
        set => SetProperty(ref updateText, value);
    }

    public bool UpdateMText
    {
        get => updateMText;
        set => SetProperty(ref updateMText, value);
    }

    public bool UpdateTraverseStaCircleRadius
    {
        get => updateTraverseStaCircleRadius;
        set => SetProperty(ref updateTraverseStaCircleRadius, value);
    }

    public string StatusText
    {
        get => statusText;
        set => SetProperty(ref statusText, value ?? string.Empty);
    }

    /// <summary>
    /// Each computed height is worked out again on every read from the current text; the view
    /// learns of changes through UpdateComputedHeights.
    /// </summary>
    public string LotNoHeight => GetComputedHeight(LotNoFactor);

    public string AdjLotHeight => GetComputedHeight(AdjLotFactor);

    public string AreaHeight => GetComputedHeight(AreaFactor);

    public string CornoHeight => GetComputedHeight(CornoFactor);

    /// <summary>
    /// Keys match the ones Load reads, and the dictionary ignores key case. Booleans are written
    /// with bool.ToString, which bool.TryParse in GetValue reads back case-insensitively; the scope
    /// is written as the enum name.
    /// </summary>
    public Dictionary<string, string> ToSettings()
    {
        return new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            [StringTable.cp()] = PlotScale,
            [StringTable.btB()] = LotNoFactor,
            [StringTable.bnv()] = AdjLotFactor,
            [StringTable.bOr()] = AreaFactor,
            [StringTable.bTj()] = CornoFactor,
            [StringTable.CVh()] = CalloutArrowFactor,
            [StringTable.duB()] = GetScope().ToString(),
            [StringTable.bbh()] = IncludeParcelNo.ToString(),
            [StringTable.pm()] = IncludeArea.ToString(),
            [StringTable.pn()] = IncludeClaimant.ToString(),
            [StringTable.bbk()] = IncludeMotherLotCorno.ToString(),
            [StringTable.bbl()] = IncludeResultantLotCorno.ToString(),
            [StringTable.bbm()] = IncludeConsolidationCorno.ToString(),
            [StringTable.bbo()] = IncludeLabelsMon.ToString(),
            [StringTable.bbP()] = IncludeConformity.ToString(),
            [StringTable.bbj()] = IncludeTraverseSta.ToString(),
            [StringTable.bbi()] = IncludeAdjoiningParcelNo.ToString(),
            [StringTable.bbn()] = IncludeCornoRoadLot.ToString(),
            [StringTable.bbs()] = UpdateText.ToString(),
            [StringTable.bbT()] = UpdateMText.ToString(),
            [StringTable.bbU()] = UpdateTraverseStaCircleRadius.ToString(),
        };
    }

    /// <summary>
    /// The checks run in a fixed order, and the first failure sets StatusText and returns without
    /// closing, so the user can correct the input.
    /// </summary>
    private void Ok()
    {
        if (!TryParsePositiveDouble(PlotScale, out var plotScale))
        {
            StatusText = StringTable.Eso();
            return;
        }

        // Stops at the first invalid factor; all five factors share one message, while the plot
        // scale has its own.
        if (!TryParsePositiveDouble(LotNoFactor, out var lotNoFactor) ||
            !TryParsePositiveDouble(AdjLotFactor, out var adjLotFactor) ||
            !TryParsePositiveDouble(AreaFactor, out var areaFactor) ||
            !TryParsePositiveDouble(CornoFactor, out var cornoFactor) ||
            !TryParsePositiveDouble(CalloutArrowFactor, out var calloutArrowFactor))
        {
            StatusText = StringTable.EsP();
            return;
        }

        // At least one of the three update targets must be on.
        if (!UpdateText && !UpdateMText && !UpdateTraverseStaCircleRadius)
        {
            StatusText = StringTable.Esp();
            return;
        }

        // An empty layer set means every Include toggle is off, which leaves nothing to update.
        var selectedLayerNames = BuildSelectedLayerNames();
        if (selectedLayerNames.Count == 0)
        {
            StatusText = StringTable.EsQ();
            return;
        }

        // Closes with the parsed numbers rather than the text; IncludeCornoRoadLot is passed on
        // its own as well as adding its layer to the set.
        requestClose?.Invoke(new UpdateTextHeightOptions(
            GetScope(),
            plotScale,
            lotNoFactor,
            adjLotFactor,
            areaFactor,
            cornoFactor,
            calloutArrowFactor,
            IncludeCornoRoadLot,
            UpdateText,
            UpdateMText,
            UpdateTraverseStaCircleRadius,
            selectedLayerNames));
    }

    /// <summary>
    /// CurrentLayer wins over SelectedObjects, and AllMatchingLayers is the fallback, so a scope is
    /// returned even when no flag is set.
    /// </summary>
    private UpdateTextHeightScope GetScope()
    {
        if (CurrentLayerSelected)
        {
            return UpdateTextHeightScope.CurrentLayer;
        }

        return SelectedObjectsSelected
            ? UpdateTextHeightScope.SelectedObjects
            : UpdateTextHeightScope.AllMatchingLayers;
    }

    /// <summary>
    /// The set ignores case, so names that differ only in case become one entry; each enabled
    /// toggle adds one fixed layer name.
    /// </summary>
    private HashSet<string> BuildSelectedLayerNames()
    {
        var selected = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        Add(selected, StringTable.Wz(), IncludeParcelNo);
        Add(selected, StringTable.hT(), IncludeArea);
        Add(selected, StringTable.jC(), IncludeClaimant);
        Add(selected, StringTable.CgJ(), IncludeMotherLotCorno);
        Add(selected, StringTable.Cgj(), IncludeResultantLotCorno);
        Add(selected, StringTable.CgK(), IncludeConsolidationCorno);
        Add(selected, StringTable.bTk(), IncludeLabelsMon);
        Add(selected, StringTable.MK(), IncludeConformity);
        Add(selected, StringTable.bbJ(), IncludeTraverseSta);
        Add(selected, StringTable.bbI(), IncludeAdjoiningParcelNo);
        Add(selected, StringTable.CKW(), IncludeCornoRoadLot);

        return selected;
    }

    /// <summary>
    /// Values go through the public setters, so the scope exclusion and the height notifications
    /// also apply while loading.
    /// </summary>
    private void Load(IReadOnlyDictionary<string, string> source)
    {
        PlotScale = GetValue(source, StringTable.cp(), StringTable.mh());
        LotNoFactor = GetValue(source, StringTable.btB(), StringTable.Esn());
        AdjLotFactor = GetValue(source, StringTable.bnv(), StringTable.Esn());
        AreaFactor = GetValue(source, StringTable.bOr(), StringTable.aZv());
        CornoFactor = GetValue(source, StringTable.bTj(), StringTable.aZv());
        CalloutArrowFactor = GetValue(source, StringTable.CVh(), StringTable.aZv());

        // Example: a stored value equal to StringTable.Esl() first sets AllMatchingLayersSelected
        // to false and then CurrentLayerSelected to true, while SelectedObjectsSelected stays
        // false. A missing or blank scope falls back to StringTable.Esq().
        var scope = GetValue(source, StringTable.duB(), StringTable.Esq());
        AllMatchingLayersSelected = string.Equals(scope, StringTable.Esq(), StringComparison.OrdinalIgnoreCase);
        CurrentLayerSelected = string.Equals(scope, StringTable.Esl(), StringComparison.OrdinalIgnoreCase);
        SelectedObjectsSelected = string.Equals(scope, StringTable.EsR(), StringComparison.OrdinalIgnoreCase);

        IncludeParcelNo = GetValue(source, StringTable.bbh(), true);
        IncludeArea = GetValue(source, StringTable.pm(), true);
        IncludeClaimant = GetValue(source, StringTable.pn(), true);
        IncludeMotherLotCorno = GetValue(source, StringTable.bbk(), true);
        IncludeResultantLotCorno = GetValue(source, StringTable.bbl(), true);
        IncludeConsolidationCorno = GetValue(source, StringTable.bbm(), true);
        IncludeLabelsMon = GetValue(source, StringTable.bbo(), true);
        IncludeConformity = GetValue(source, StringTable.bbP(), true);
        IncludeTraverseSta = GetValue(source, StringTable.bbj(), true);
        IncludeAdjoiningParcelNo = GetValue(source, StringTable.bbi(), true);
        IncludeCornoRoadLot = GetValue(source, StringTable.bbn(), true);
        UpdateText = GetValue(source, StringTable.bbs(), true);
        UpdateMText = GetValue(source, StringTable.bbT(), true);
        UpdateTraverseStaCircleRadius = GetValue(source, StringTable.bbU(), true);

        // A stored scope that matches none of the three leaves every flag false; this restores the
        // all-matching default so the radio group shows a choice.
        if (!AllMatchingLayersSelected && !CurrentLayerSelected && !SelectedObjectsSelected)
        {
            AllMatchingLayersSelected = true;
        }
    }

    /// <summary>
    /// Example: plot scale "500" and factor "2.5" give 500 × 2.5 / 1000 = 1.25, returned as "1.25".
    /// If either value is missing, non-numeric or not above zero, the StringTable.BBk() text is
    /// returned instead.
    /// </summary>
    private string GetComputedHeight(string factorText)
    {
        if (!TryParsePositiveDouble(PlotScale, out var plotScale) || !TryParsePositiveDouble(factorText, out var factor))
        {
            return StringTable.BBk();
        }

        return (plotScale * factor / 1000.0).ToString(CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// All four are raised together because the plot scale feeds each of them; when a single factor
    /// changes, the extra notifications only cause extra reads.
    /// </summary>
    private void UpdateComputedHeights()
    {
        OnPropertyChanged(nameof(LotNoHeight));
        OnPropertyChanged(nameof(AdjLotHeight));
        OnPropertyChanged(nameof(AreaHeight));
        OnPropertyChanged(nameof(CornoHeight));
    }

    private static void Add(HashSet<string> selected, string layerName, bool include)
    {
        if (include)
        {
            selected.Add(layerName);
        }
    }

    /// <summary>
    /// The invariant parse runs first, so "2.5" reads as 2.5 under any culture. The current culture
    /// is tried only if that fails, and it allows group separators: "1,000" gives 1000 under an
    /// English culture. A failed parse leaves value at 0, so it fails the positive check along with
    /// zero and negatives.
    /// </summary>
    private static bool TryParsePositiveDouble(string text, out double value)
    {
        var normalized = text.Trim();
        // The invariant culture takes no group separators, so "2,5" reaches a comma-decimal
        // culture instead of reading as 25.
        return (double.TryParse(normalized, NumberStyles.Float, CultureInfo.InvariantCulture, out value) ||
                double.TryParse(normalized, NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.CurrentCulture, out value)) &&
               value > 0;
    }

    /// <summary>
    /// Missing keys and blank values both fall back, so an empty saved field restores the default
    /// instead of leaving the input empty.
    /// </summary>
    private static string GetValue(IReadOnlyDictionary<string, string> source, string key, string fallback)
    {
        return source.TryGetValue(key, out var value) && !string.IsNullOrWhiteSpace(value)
            ? value
            : fallback;
    }

    /// <summary>
    /// Missing or unparsable text returns the fallback; bool.TryParse accepts True or False in any
    /// letter case.
    /// </summary>
    private static bool GetValue(IReadOnlyDictionary<string, string> source, string key, bool fallback)
    {
        if (!source.TryGetValue(key, out var value) || !bool.TryParse(value, out var parsed))
        {
            return fallback;
        }

        return parsed;
    }
}
