/*
 * Backs the dialog that sets up automatic parcel labels: it collects lot-type checkboxes, target
 * layer and style, text height, parcel-number matching rules, placement fallbacks, alignment,
 * rotation and offsets. The constructor fills the layer and style lists from the drawing, picks
 * initial selections, and then lets saved preferences override every field. OK runs Submit, which
 * checks the inputs in a fixed order and reports the first failure through StatusText without
 * closing. Once every check passes, Submit raises RequestClose with an options record built from
 * the current property values. Cancel raises RequestClose with null.
 */
using System.Collections.ObjectModel;
using System.Windows.Input;
using CadImport;
using Localization;
using GalriNor.App.Helpers;
using GalriNor.App.Models;

namespace GalriNor.App.ViewModels;

public sealed class CenterParcelLabelDialogViewModel : ViewModelBase
{
    /// <summary>
    /// Passes an empty case-insensitive dictionary, so ApplyPreferences finds no keys and every
    /// field keeps its built-in default.
    /// </summary>
    public CenterParcelLabelDialogViewModel(CadDrawing state)
        : this(state, new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase))
    {
    }

    public CenterParcelLabelDialogViewModel(CadDrawing state, IReadOnlyDictionary<string, string> preferences)
    {
        // The current-layer filter entry is prepended before Distinct. Distinct keeps the first of
        // any case-insensitive duplicates, so a drawing layer whose name matches the filter text
        // is dropped and the filter entry stays first.
        TextLayers =
        [
            .. state.Layers.Layers.Select(static layer => layer.Name).Prepend(StringTable.ChangeTextWidthCurrentLayerFilter()).Distinct(StringComparer.OrdinalIgnoreCase),
        ];
        // DefaultIfEmpty makes sure the list has at least one entry: when the drawing has no
        // styles, it holds just the current style name.
        TextStyles = new ObservableCollection<string>(state.TextStyles.Styles.Select(static style => style.Name).DefaultIfEmpty(state.TextStyles.CurrentStyleName));
        // The prepended filter entry is always in TextLayers, so this first match is what sets the
        // initial layer.
        selectedTextLayer = TextLayers.FirstOrDefault(static value => value.Equals(StringTable.ChangeTextWidthCurrentLayerFilter(), StringComparison.OrdinalIgnoreCase))
            ?? TextLayers.FirstOrDefault()
            ?? StringTable.ChangeTextWidthCurrentLayerFilter();
        // Prefers the drawing's current style when it is in the list (case-insensitive), then the
        // first listed style, then the built-in default name.
        selectedTextStyle = TextStyles.FirstOrDefault(value => value.Equals(state.TextStyles.CurrentStyleName, StringComparison.OrdinalIgnoreCase))
            ?? TextStyles.FirstOrDefault()
            ?? StringTable.PropertiesDefaultTextStyleName();

        // Runs after the lists and selections exist, because the layer and style preferences fall
        // back to the selections chosen just above.
        ApplyPreferences(preferences);
        OkCommand = new RelayCommand(_ => Submit());
        CancelCommand = new RelayCommand(_ => RequestClose?.Invoke(null));
    }

    private bool motherLot = true;
    private bool resultantLot = true;
    private bool consolidationBoundary = true;
    private bool blockLot = true;
    private bool roadLot = true;
    private bool alley = true;
    private string selectedTextLayer = StringTable.ChangeTextWidthCurrentLayerFilter();
    private string selectedTextStyle = StringTable.PropertiesDefaultTextStyleName();
    private string textHeight = StringTable.GuardhouseTextHeightDefault();
    private bool useXDataParcelNo = true;
    private bool stripLotPrefix = true;
    private bool stripCommaSuffix = true;
    private bool allowBaseNumberMatch = true;
    private bool useCentroid = true;
    private bool useInteriorGridFallback = true;
    private bool useBoundingBoxFallback = true;
    private bool centerHorizontal = true;
    private bool middleVertical = true;
    private bool preserveRotation = true;
    private string rotationDegrees = StringTable.NewTextDefaultRotation();
    private string offsetX = StringTable.NewTextDefaultRotation();
    private string offsetY = StringTable.NewTextDefaultRotation();
    private string statusText = StringTable.CenterParcelLabelInitialStatus();

    public event Action<CenterParcelLabelDialogResult>? RequestClose;

    public ICommand OkCommand { get; }

    public ICommand CancelCommand { get; }

    public ObservableCollection<string> TextLayers { get; }

    public ObservableCollection<string> TextStyles { get; }

    public bool MotherLot
    {
        get => motherLot;
        set => SetProperty(ref motherLot, value);
    }

    public bool ResultantLot
    {
        get => resultantLot;
        set => SetProperty(ref resultantLot, value);
    }

    public bool ConsolidationBoundary
    {
        get => consolidationBoundary;
        set => SetProperty(ref consolidationBoundary, value);
    }

    public bool BlockLot
    {
        get => blockLot;
        set => SetProperty(ref blockLot, value);
    }

    public bool RoadLot
    {
        get => roadLot;
        set => SetProperty(ref roadLot, value);
    }

    public bool Alley
    {
        get => alley;
        set => SetProperty(ref alley, value);
    }

    public string SelectedTextLayer
    {
        get => selectedTextLayer;
        set => SetProperty(ref selectedTextLayer, value);
    }

    public string SelectedTextStyle
    {
        get => selectedTextStyle;
        set => SetProperty(ref selectedTextStyle, value);
    }

    public string TextHeight
    {
        get => textHeight;
        set => SetProperty(ref textHeight, value);
    }

    public bool UseXDataParcelNo
    {
        get => useXDataParcelNo;
        set => SetProperty(ref useXDataParcelNo, value);
    }

    public bool StripLotPrefix
    {
        get => stripLotPrefix;
        set => SetProperty(ref stripLotPrefix, value);
    }

    public bool StripCommaSuffix
    {
        get => stripCommaSuffix;
        set => SetProperty(ref stripCommaSuffix, value);
    }

    public bool AllowBaseNumberMatch
    {
        get => allowBaseNumberMatch;
        set => SetProperty(ref allowBaseNumberMatch, value);
    }

    public bool UseCentroid
    {
        get => useCentroid;
        set => SetProperty(ref useCentroid, value);
    }

    public bool UseInteriorGridFallback
    {
        get => useInteriorGridFallback;
        set => SetProperty(ref useInteriorGridFallback, value);
    }

    public bool UseBoundingBoxFallback
    {
        get => useBoundingBoxFallback;
        set => SetProperty(ref useBoundingBoxFallback, value);
    }

    public bool CenterHorizontal
    {
        get => centerHorizontal;
        set => SetProperty(ref centerHorizontal, value);
    }

    public bool MiddleVertical
    {
        get => middleVertical;
        set => SetProperty(ref middleVertical, value);
    }

    public bool PreserveRotation
    {
        get => preserveRotation;
        set
        {
            // IsRotationEnabled is derived from PreserveRotation, so it needs its own change
            // notification. It is raised only when the stored value actually changed.
            if (SetProperty(ref preserveRotation, value))
            {
                OnPropertyChanged(nameof(IsRotationEnabled));
            }
        }
    }

    public bool IsRotationEnabled
    {
        get => !PreserveRotation;
    }

    public string RotationDegrees
    {
        get => rotationDegrees;
        set => SetProperty(ref rotationDegrees, value);
    }

    public string OffsetX
    {
        get => offsetX;
        set => SetProperty(ref offsetX, value);
    }

    public string OffsetY
    {
        get => offsetY;
        set => SetProperty(ref offsetY, value);
    }

    public string StatusText
    {
        get => statusText;
        set => SetProperty(ref statusText, value);
    }

    /// <summary>
    /// Checks run in this order: lot types, height, rotation, offsets. Only the first failure is
    /// shown, and the dialog stays open until every check passes.
    /// </summary>
    private void Submit()
    {
        if (!HasAnySelection())
        {
            StatusText = StringTable.CenterParcelLabelSelectAtLeastOne();
            return;
        }

        // A height equal to the built-in default string (case-insensitive) is accepted without
        // being parsed. Any other value must parse under the invariant culture. With
        // NumberStyles.Float, "2.5" and "1e3" pass, but "2,5" fails because thousands separators
        // are not allowed.
        if (!IsCurrentTextHeight() && !double.TryParse(TextHeight.Trim(), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out _))
        {
            StatusText = StringTable.CenterParcelLabelHeightInvalid();
            return;
        }

        // Rotation is checked only when the user chose to override it. While PreserveRotation is
        // true, any text in the field is passed through unchecked.
        if (!PreserveRotation && !double.TryParse(RotationDegrees.Trim(), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out _))
        {
            StatusText = StringTable.CenterParcelLabelRotationInvalid();
            return;
        }

        // Both offsets are always checked, even when they are left at their initial values.
        if (!double.TryParse(OffsetX.Trim(), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out _)
            || !double.TryParse(OffsetY.Trim(), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out _))
        {
            StatusText = StringTable.CenterParcelLabelOffsetInvalid();
            return;
        }

        // The parsed numbers are thrown away and the options carry the raw strings, so the
        // consumer must parse them again with the same invariant-culture rules.
        RequestClose?.Invoke(new CenterParcelLabelDialogResult(CenterParcelLabelDialogAction.Label, BuildOptions()));
    }

    /// <summary>
    /// Each selected lot type is recorded by its preference-key string, in a fixed order: mother,
    /// resultant, boundary, block, road, alley. For example, with only BlockLot and Alley checked,
    /// the list holds the block key followed by the alley key. Every other value is copied from its
    /// property unchanged.
    /// </summary>
    private CenterParcelLabelOptions BuildOptions()
    {
        var lotTypes = new List<string>();
        AddLotType(lotTypes, MotherLot, StringTable.CenterParcelLabelMotherPreferenceKey());
        AddLotType(lotTypes, ResultantLot, StringTable.CenterParcelLabelResultantPreferenceKey());
        AddLotType(lotTypes, ConsolidationBoundary, StringTable.CenterParcelLabelBoundaryPreferenceKey());
        AddLotType(lotTypes, BlockLot, StringTable.CenterParcelLabelBlockPreferenceKey());
        AddLotType(lotTypes, RoadLot, StringTable.CenterParcelLabelRoadPreferenceKey());
        AddLotType(lotTypes, Alley, StringTable.CenterParcelLabelAlleyPreferenceKey());

        return new CenterParcelLabelOptions(
            lotTypes,
            SelectedTextLayer,
            SelectedTextStyle,
            TextHeight,
            UseXDataParcelNo,
            StripLotPrefix,
            StripCommaSuffix,
            AllowBaseNumberMatch,
            UseCentroid,
            UseInteriorGridFallback,
            UseBoundingBoxFallback,
            CenterHorizontal,
            MiddleVertical,
            PreserveRotation,
            RotationDegrees,
            OffsetX,
            OffsetY);
    }

    /// <summary>
    /// Every assignment goes through a property setter, so change notifications fire and
    /// PreserveRotation also refreshes IsRotationEnabled. Layer and style fall back to the
    /// selections made in the constructor. A saved layer or style name is taken even if it is not
    /// in TextLayers or TextStyles.
    /// </summary>
    private void ApplyPreferences(IReadOnlyDictionary<string, string> preferences)
    {
        MotherLot = ReadBool(preferences, StringTable.CenterParcelLabelMotherPreferenceKey(), true);
        ResultantLot = ReadBool(preferences, StringTable.CenterParcelLabelResultantPreferenceKey(), true);
        ConsolidationBoundary = ReadBool(preferences, StringTable.CenterParcelLabelBoundaryPreferenceKey(), true);
        BlockLot = ReadBool(preferences, StringTable.CenterParcelLabelBlockPreferenceKey(), true);
        RoadLot = ReadBool(preferences, StringTable.CenterParcelLabelRoadPreferenceKey(), true);
        Alley = ReadBool(preferences, StringTable.CenterParcelLabelAlleyPreferenceKey(), true);
        SelectedTextLayer = ReadString(preferences, StringTable.CenterParcelLabelTextLayerPreferenceKey(), SelectedTextLayer);
        SelectedTextStyle = ReadString(preferences, StringTable.CenterParcelLabelTextStylePreferenceKey(), SelectedTextStyle);
        TextHeight = ReadString(preferences, StringTable.CenterParcelLabelHeightPreferenceKey(), StringTable.GuardhouseTextHeightDefault());
        UseXDataParcelNo = ReadBool(preferences, StringTable.CenterParcelLabelUseXDataPreferenceKey(), true);
        StripLotPrefix = ReadBool(preferences, StringTable.CenterParcelLabelStripPrefixPreferenceKey(), true);
        StripCommaSuffix = ReadBool(preferences, StringTable.CenterParcelLabelStripSuffixPreferenceKey(), true);
        AllowBaseNumberMatch = ReadBool(preferences, StringTable.CenterParcelLabelAllowBaseNumberPreferenceKey(), true);
        UseCentroid = ReadBool(preferences, StringTable.CenterParcelLabelCentroidPreferenceKey(), true);
        UseInteriorGridFallback = ReadBool(preferences, StringTable.CenterParcelLabelGridFallbackPreferenceKey(), true);
        UseBoundingBoxFallback = ReadBool(preferences, StringTable.CenterParcelLabelBBoxFallbackPreferenceKey(), true);
        CenterHorizontal = ReadBool(preferences, StringTable.CenterParcelLabelCenterHorizontalPreferenceKey(), true);
        MiddleVertical = ReadBool(preferences, StringTable.CenterParcelLabelMiddleVerticalPreferenceKey(), true);
        PreserveRotation = ReadBool(preferences, StringTable.CenterParcelLabelPreserveRotationPreferenceKey(), true);
        RotationDegrees = ReadString(preferences, StringTable.CenterParcelLabelRotationPreferenceKey(), StringTable.NewTextDefaultRotation());
        OffsetX = ReadString(preferences, StringTable.CenterParcelLabelOffsetXPreferenceKey(), StringTable.NewTextDefaultRotation());
        OffsetY = ReadString(preferences, StringTable.CenterParcelLabelOffsetYPreferenceKey(), StringTable.NewTextDefaultRotation());
    }

    private bool HasAnySelection()
    {
        // With all six unchecked there is nothing to label, so Submit stops at its first check.
        return MotherLot || ResultantLot || ConsolidationBoundary || BlockLot || RoadLot || Alley;
    }

    private bool IsCurrentTextHeight()
    {
        return TextHeight.Equals(StringTable.GuardhouseTextHeightDefault(), StringComparison.OrdinalIgnoreCase);
    }

    private static void AddLotType(List<string> lotTypes, bool isSelected, string label)
    {
        if (isSelected)
        {
            lotTypes.Add(label);
        }
    }

    private static string ReadString(IReadOnlyDictionary<string, string> preferences, string key, string fallback)
    {
        // A key that is present but holds an empty or whitespace-only value counts as absent and
        // returns the fallback.
        return preferences.TryGetValue(key, out var value) && !string.IsNullOrWhiteSpace(value) ? value : fallback;
    }

    private static bool ReadBool(IReadOnlyDictionary<string, string> preferences, string key, bool fallback)
    {
        // bool.TryParse accepts "true" or "false" in any case, with surrounding whitespace
        // allowed. Anything else, such as "1" or "yes", returns the fallback rather than false.
        return preferences.TryGetValue(key, out var value) && bool.TryParse(value, out var parsed) ? parsed : fallback;
    }
}
