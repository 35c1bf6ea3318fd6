/*
 * Backs a dialog where the user picks a TIN surface in the drawing and sets contour intervals,
 * layers, ACI colors, smoothing and label options. The constructor lists the drawing's surfaces
 * and text styles, then seeds the fields from a saved key/value map before any command exists.
 * Edits to fields that are validated go through RecalculateState, which refreshes CanGenerate and
 * the Generate command. Generate validates again and raises RequestClose with the full options
 * record, Cancel raises it with null, and the label and color commands wait on callbacks that the
 * host assigns.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using Avalonia.Media;
using CadImport;
using Localization;
using Workflows;
using GalriNor.App.Helpers;
using GalriNor.App.Services.Terrain;
using GalriNor.App.CAD.Models;
using GalriNor.App.CAD.Entities;

namespace GalriNor.App.ViewModels;

// Backing logic for the contour-options dialog. The commands
// (Generate / Cancel / Configure Labels / Major Color / Minor Color)
// raise RequestClose with a populated ContourOptionsDialogResult
// or hand off to caller-supplied callbacks (label sub-dialog, ACI color picker).
public sealed class ContourOptionsDialogViewModel : ViewModelBase
{
    /// <summary>
    /// Shared empty map for the one-argument constructor, so every ReadX helper misses its key and
    /// returns its fallback.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, string> EmptyState =
        new Dictionary<string, string>();
    /// <summary>
    /// Kept for the lifetime of the dialog; surfaces and text styles are read from it only once, in
    /// the constructor.
    /// </summary>
    private readonly CadDrawing _document;
    private readonly List<ScTinSurface> _tinSurfaces;
    /// <summary>
    /// Held as the concrete RelayCommand so RecalculateState can call RaiseCanExecuteChanged, which
    /// ICommand does not expose.
    /// </summary>
    private readonly RelayCommand _generate;
    private bool _eraseExisting;
    private bool _eraseExistingLabels;

    /// <summary>
    /// Private delegate behind the RequestClose event, so the class can invoke it from Generate and
    /// Cancel.
    /// </summary>
    private Action<ContourOptionsDialogResult?>? _requestClose;

    public event Action<ContourOptionsDialogResult?>? RequestClose
    {
        add => _requestClose += value;
        remove => _requestClose -= value;
    }

    public ContourOptionsDialogViewModel(CadDrawing document)
        : this(document, EmptyState)
    {
    }

    // Full constructor. visibleState holds previously saved dialog values
    // keyed by field; missing or unparsable entries fall back to defaults.
    public ContourOptionsDialogViewModel(CadDrawing document, IReadOnlyDictionary<string, string> visibleState)
    {
        _document    = document;
        // Snapshot taken once; surfaces added to the drawing later do not appear in the dialog.
        _tinSurfaces = document.Entities.OfType<ScTinSurface>().ToList();
        // With no surfaces, the list holds a single StringTable entry so the combo box is not
        // empty; SelectedTinSurface then finds no match and Generate stays disabled.
        TinNames     = new System.Collections.ObjectModel.ObservableCollection<string>(
                           _tinSurfaces.Count > 0
                               ? _tinSurfaces.Select(s => s.Surface.Name)
                               : new[] { StringTable.dsq() });
        // The first entry is always selected at start, whether it is a real surface or the
        // placeholder.
        _selectedTinName = TinNames[0];
        // DefaultIfEmpty makes sure the style list holds at least one name, even for a drawing
        // with no text styles.
        TextStyles       = new System.Collections.ObjectModel.ObservableCollection<string>(
                               document.TextStyles.Styles.Select(t => t.Name).DefaultIfEmpty(StringTable.WS()));
        LabelOptions     = new ContourLabelsDialogViewModel(TextStyles);
        // Must run before _generate is assigned: it writes backing fields directly, because going
        // through the setters would call RecalculateState and dereference the still-null
        // _generate.
        ApplyVisibleState(visibleState);
        // Uses the private setter, which raises no notification; that is fine here because no view
        // is bound yet.
        ElevationRangeText = ComputeElevationRange(SelectedTinSurface);
        // The canExecute delegate reads CanGenerate each time, so it reflects the current field
        // values.
        _generate          = new RelayCommand(_ => Generate(), _ => CanGenerate);
        GenerateCommand    = _generate;
        // A null result means the user cancelled; Generate is the only path that sends a non-null
        // result.
        CancelCommand      = new RelayCommand(_ => _requestClose?.Invoke(null));
        ConfigureLabelsCommand = new AsyncRelayCommand(_ => ConfigureLabelsAsync());
        MajorColorCommand  = new AsyncRelayCommand(_ => SelectMajorColorAsync());
        MinorColorCommand  = new AsyncRelayCommand(_ => SelectMinorColorAsync());
    }

    // Sub-dialog opener for the contour-label options. Returns false when
    // the user cancels.
    public Func<ContourLabelsDialogViewModel, Task<bool>> ShowContourLabelsDialogAsync { get; set; }
        = _ => Task.FromResult(false);

    // Opens an ACI color picker with the current color; returns null when
    // the user cancels.
    public Func<short, Task<short?>> ShowAciColorSelectorAsync { get; set; }
        = _ => Task.FromResult<short?>(null);

    public System.Collections.ObjectModel.ObservableCollection<string> TinNames { get; }
    public System.Collections.ObjectModel.ObservableCollection<string> TextStyles { get; }
    public ContourLabelsDialogViewModel LabelOptions { get; }

    public ICommand GenerateCommand { get; }
    public ICommand CancelCommand { get; }
    public ICommand ConfigureLabelsCommand { get; }
    public ICommand MajorColorCommand { get; }
    public ICommand MinorColorCommand { get; }

    private string _elevationRangeText = string.Empty;
    /// <summary>
    /// The setter raises no change notification, so callers must raise it themselves, as
    /// SelectedTinName does.
    /// </summary>
    public string ElevationRangeText
    {
        get => _elevationRangeText;
        private set => _elevationRangeText = value;
    }

    /// <summary>
    /// False when the drawing has no TIN surfaces, so the single placeholder entry cannot be
    /// changed.
    /// </summary>
    public bool IsTinSelectionEnabled => _tinSurfaces.Count > 0;

    // Generate stays disabled until a surface is selected and every
    // required field is valid.
    public bool CanGenerate => SelectedTinSurface != null && ValidateContourOptions(showStatus: false);

    private string _selectedTinName;
    /// <summary>
    /// A change reloads the elevation range for the newly matched surface and re-checks whether
    /// Generate is allowed.
    /// </summary>
    public string SelectedTinName
    {
        get => _selectedTinName;
        set
        {
            if (SetProperty(ref _selectedTinName, value))
            {
                ElevationRangeText = ComputeElevationRange(SelectedTinSurface);
                OnPropertyChanged(nameof(ElevationRangeText));
                RecalculateState();
            }
        }
    }

    // Decimal text bindings parse with the invariant culture.
    private decimal _majorInterval = 5m;
    public decimal MajorInterval
    {
        get => _majorInterval;
        set
        {
            if (SetProperty(ref _majorInterval, value))
            {
                OnPropertyChanged(nameof(MajorIntervalText));
                RecalculateState();
            }
        }
    }
    /// <summary>
    /// Text that fails to parse is ignored and the last valid value stays, so the field can hold
    /// half-typed input without resetting the number.
    /// </summary>
    public string MajorIntervalText
    {
        get => _majorInterval.ToString(CultureInfo.InvariantCulture);
        set
        {
            // Under the invariant culture "2.5" parses as 2.5; it is then checked only in
            // ValidateContourOptions, not here.
            if (decimal.TryParse(value, NumberStyles.Number, CultureInfo.InvariantCulture, out var d))
            {
                MajorInterval = d;
            }
        }
    }

    private decimal _minorInterval = 1m;
    public decimal MinorInterval
    {
        get => _minorInterval;
        set
        {
            if (SetProperty(ref _minorInterval, value))
            {
                OnPropertyChanged(nameof(MinorIntervalText));
                RecalculateState();
            }
        }
    }
    public string MinorIntervalText
    {
        get => _minorInterval.ToString(CultureInfo.InvariantCulture);
        set
        {
            if (decimal.TryParse(value, NumberStyles.Number, CultureInfo.InvariantCulture, out var d))
            {
                MinorInterval = d;
            }
        }
    }

    // Default 1 = red
    private short _majorColor = 1;
    /// <summary>
    /// Colors have no effect on validation, so this setter refreshes the text and the brush but
    /// does not call RecalculateState.
    /// </summary>
    public short MajorColor
    {
        get => _majorColor;
        set
        {
            if (SetProperty(ref _majorColor, value))
            {
                OnPropertyChanged(nameof(MajorColorText));
                OnPropertyChanged(nameof(MajorColorBrush));
            }
        }
    }
    public string MajorColorText
    {
        get => _majorColor.ToString(CultureInfo.InvariantCulture);
        set
        {
            // Numbers outside the short range fail to parse and are ignored; parsed values are
            // clamped, for example "0" becomes 1 and "300" becomes 255.
            if (short.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var s))
            {
                MajorColor = (short)Math.Clamp((int)s, 1, 255);
            }
        }
    }

    // Default 8 = dark grey
    private short _minorColor = 8;
    public short MinorColor
    {
        get => _minorColor;
        set
        {
            if (SetProperty(ref _minorColor, value))
            {
                OnPropertyChanged(nameof(MinorColorText));
                OnPropertyChanged(nameof(MinorColorBrush));
            }
        }
    }
    public string MinorColorText
    {
        get => _minorColor.ToString(CultureInfo.InvariantCulture);
        set
        {
            if (short.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var s))
            {
                MinorColor = (short)Math.Clamp((int)s, 1, 255);
            }
        }
    }

    /// <summary>
    /// Rebuilt on every read from the current index; MajorColor's setter raises the change
    /// notification for it.
    /// </summary>
    public IBrush MajorColorBrush => BuildBrush(MajorColor);
    public IBrush MinorColorBrush => BuildBrush(MinorColor);

    /// <summary>
    /// Starts from a StringTable entry; ApplyVisibleState then replaces it with the saved value or
    /// the same entry.
    /// </summary>
    private string _majorLayer = StringTable.bkU();
    public string MajorLayer
    {
        get => _majorLayer;
        // Layer names count toward validation, so any change re-checks CanGenerate.
        set { if (SetProperty(ref _majorLayer, value)) RecalculateState(); }
    }

    private string _minorLayer = StringTable.bkO();
    public string MinorLayer
    {
        get => _minorLayer;
        set { if (SetProperty(ref _minorLayer, value)) RecalculateState(); }
    }

    private string _majorLabelLayer = StringTable.bko();
    public string MajorLabelLayer
    {
        get => _majorLabelLayer;
        set { if (SetProperty(ref _majorLabelLayer, value)) RecalculateState(); }
    }

    private string _minorLabelLayer = StringTable.bku();
    public string MinorLabelLayer
    {
        get => _minorLabelLayer;
        set { if (SetProperty(ref _minorLabelLayer, value)) RecalculateState(); }
    }

    private bool _smoothContours = true;
    public bool SmoothContours
    {
        get => _smoothContours;
        // Also notifies IsSmoothingEnabled, which is derived from this flag.
        set { if (SetProperty(ref _smoothContours, value)) OnPropertyChanged(nameof(IsSmoothingEnabled)); }
    }

    public bool EraseExisting
    {
        get => _eraseExisting;
        // Erase flags are not validated, so they skip RecalculateState.
        set => SetProperty(ref _eraseExisting, value);
    }

    public bool EraseExistingLabels
    {
        get => _eraseExistingLabels;
        set => SetProperty(ref _eraseExistingLabels, value);
    }

    // Smoothing refinement passes, clamped to 0..10.
    private int _smoothingLevel = 3;
    public int SmoothingLevel
    {
        get => _smoothingLevel;
        // The value is clamped before it is stored, for example 12 becomes 10 and -1 becomes 0, so
        // the view may show a value other than the one typed.
        set => SetProperty(ref _smoothingLevel, Math.Clamp(value, 0, 10));
    }

    // The level spinner is gated on the Smooth Contours checkbox.
    public bool IsSmoothingEnabled => SmoothContours;

    private string _statusText = string.Empty;
    public string StatusText
    {
        get => _statusText;
        // HasStatus depends on this text, so it is notified together with it.
        set { if (SetProperty(ref _statusText, value)) OnPropertyChanged(nameof(HasStatus)); }
    }

    public bool HasStatus => !string.IsNullOrWhiteSpace(StatusText);

    private async Task ConfigureLabelsAsync()
    {
        // Whether the user confirms or cancels, the returned bool is ignored; LabelOptions is
        // edited in place, and the state is re-checked afterwards in both cases.
        await ShowContourLabelsDialogAsync(LabelOptions);
        RecalculateState();
    }

    /// <summary>
    /// Checks the surface and the options again before closing, then puts a status message in place
    /// of the result when either check fails.
    /// </summary>
    private void Generate()
    {
        var surface = SelectedTinSurface;
        // Null when the drawing has no surfaces or the selected name no longer matches one.
        if (surface == null)
        {
            StatusText = StringTable.dsT();
            return;
        }
        // With showStatus set to true, the first failing rule's message goes to StatusText and the
        // dialog stays open.
        if (!ValidateContourOptions(showStatus: true)) return;

        // The decimals are passed through unchanged, with no unit conversion.
        _requestClose?.Invoke(new ContourOptionsDialogResult(
            SurfaceEntityId: surface.Id,
            TinName: SelectedTinName,
            Options: new ContourOptionsUiState(
                MinorInterval: (double)MinorInterval,
                MajorInterval: (double)MajorInterval,
                MinorLayer: MinorLayer.Trim(),
                MajorLayer: MajorLayer.Trim(),
                MinorLabelLayer: MinorLabelLayer.Trim(),
                MajorLabelLayer: MajorLabelLayer.Trim(),
                MinorColorIndex: MinorColor,
                MajorColorIndex: MajorColor,
                SmoothContours: SmoothContours,
                SmoothingLevel: SmoothingLevel,
                EraseExisting: EraseExisting,
                EraseExistingLabels: EraseExistingLabels,
                LabelMajorContours: LabelOptions.LabelMajorContours,
                LabelMajorOutside: LabelOptions.LabelMajorOutside,
                LabelMajorInside: LabelOptions.LabelMajorInside,
                MajorLabelInterval: (double)LabelOptions.MajorLabelInterval,
                LabelMajorBothEnds: LabelOptions.LabelMajorBothEnds,
                LabelMinorContours: LabelOptions.LabelMinorContours,
                LabelMinorOutside: LabelOptions.LabelMinorOutside,
                LabelMinorInside: LabelOptions.LabelMinorInside,
                MinorLabelInterval: (double)LabelOptions.MinorLabelInterval,
                LabelMinorBothEnds: LabelOptions.LabelMinorBothEnds,
                LabelTextStyle: LabelOptions.SelectedTextStyle,
                LabelTextHeight: (double)LabelOptions.TextHeight)));
    }

    /// <summary>
    /// Matches by exact ordinal name; if two surfaces share a name, the first one in drawing order
    /// is the one used.
    /// </summary>
    private ScTinSurface? SelectedTinSurface =>
        _tinSurfaces.FirstOrDefault(s => string.Equals(s.Surface.Name, SelectedTinName, StringComparison.Ordinal));

    /// <summary>
    /// Returns a StringTable entry when there is no surface or it has no vertices, which also keeps
    /// Min and Max away from an empty sequence.
    /// </summary>
    private static string ComputeElevationRange(ScTinSurface? surface)
    {
        if (surface == null || surface.Surface.Vertices.Count == 0)
            return StringTable.dst();
        // Both bounds come from vertex Z values; for vertices with Z of 10.5, 12 and 9, min is 9
        // and max is 12, printed with the invariant culture.
        var min = surface.Surface.Vertices.Min(v => v.Z);
        var max = surface.Surface.Vertices.Max(v => v.Z);
        return $"{StringTable.dsU()}{min.ToString(CultureInfo.InvariantCulture)}{StringTable.CBJ()}{max.ToString(CultureInfo.InvariantCulture)}";
    }

    private async Task SelectMajorColorAsync()
    {
        // A null result means the picker was cancelled and the current color stays; a picked value
        // is stored through the setter and is not clamped.
        var selected = await ShowAciColorSelectorAsync(MajorColor);
        if (selected.HasValue) MajorColor = selected.Value;
    }

    private async Task SelectMinorColorAsync()
    {
        var selected = await ShowAciColorSelectorAsync(MinorColor);
        if (selected.HasValue) MinorColor = selected.Value;
    }

    // Convert an ACI palette index into an Avalonia brush.
    private static IBrush BuildBrush(short color)
    {
        // The returned color's red, green and blue channels become an opaque Avalonia color.
        var sk = ColorPalette.ColorForIndex(color);
        return new SolidColorBrush(Color.FromRgb(sk.Red, sk.Green, sk.Blue));
    }

    /// <summary>
    /// Writes backing fields directly and raises no change notifications; this is safe only during
    /// construction, before the view binds.
    /// </summary>
    private void ApplyVisibleState(IReadOnlyDictionary<string, string> state)
    {
        // Each field falls back to the same default as its field initializer when the key is
        // missing or cannot be parsed.
        _minorInterval       = ReadDecimal(state, StringTable.dsu(), 1m);
        _majorInterval       = ReadDecimal(state, StringTable.dsV(), 5m);
        _minorLayer          = ReadString (state, StringTable.dsv(), StringTable.bkO());
        _majorLayer          = ReadString (state, StringTable.dsW(), StringTable.bkU());
        _minorLabelLayer     = ReadString (state, StringTable.dsw(), StringTable.bku());
        _majorLabelLayer     = ReadString (state, StringTable.dsX(), StringTable.bko());
        _minorColor          = ReadShort  (state, StringTable.dsx(), 8);
        _majorColor          = ReadShort  (state, StringTable.dsY(), 1);
        _smoothContours      = ReadBool   (state, StringTable.dsy(), true);
        _eraseExisting       = ReadBool   (state, StringTable.dsZ(), false);
        _eraseExistingLabels = ReadBool   (state, StringTable.dsz(), false);
        // The saved level is clamped just as the SmoothingLevel setter would clamp it, so a stored
        // 15 loads as 10.
        _smoothingLevel      = Math.Clamp(ReadInt(state, StringTable.dTA(), 3), 0, 10);

        // LabelOptions values are set through its own properties, since they belong to the
        // sub-dialog's view model.
        LabelOptions.LabelMajorContours = ReadBool   (state, StringTable.mc(), true);
        LabelOptions.LabelMajorOutside  = ReadBool   (state, StringTable.md(), true);
        LabelOptions.LabelMajorInside   = ReadBool   (state, StringTable.mG(), false);
        LabelOptions.MajorLabelInterval = ReadDecimal(state, StringTable.mi(), 50m);
        LabelOptions.LabelMajorBothEnds = ReadBool   (state, StringTable.mF(), true);
        LabelOptions.LabelMinorContours = ReadBool   (state, StringTable.mK(), false);
        LabelOptions.LabelMinorOutside  = ReadBool   (state, StringTable.mk(), true);
        LabelOptions.LabelMinorInside   = ReadBool   (state, StringTable.mM(), false);
        LabelOptions.MinorLabelInterval = ReadDecimal(state, StringTable.mN(), 50m);
        LabelOptions.LabelMinorBothEnds = ReadBool   (state, StringTable.ml(), true);
        LabelOptions.TextHeight         = ReadDecimal(state, StringTable.dTa(), 2.5m);
        // The fallback is the style LabelOptions already chose, so a missing key keeps it.
        var style = ReadString(state, StringTable.dTB(), LabelOptions.SelectedTextStyle);
        // A saved style name that is not in this drawing's list is dropped, and the existing
        // selection stays.
        if (LabelOptions.TextStyles.Contains(style)) LabelOptions.SelectedTextStyle = style;
    }

    /// <summary>
    /// Checks run in order and stop at the first failure, so only one message is reported at a
    /// time; showStatus is false when CanGenerate evaluates, so UI queries never change StatusText.
    /// </summary>
    private bool ValidateContourOptions(bool showStatus)
    {
        string? message = null;
        // Both intervals must be positive and minor strictly below major; for example 1 and 5
        // pass, while 5 and 5 fail.
        if (MinorInterval <= 0m)
            message = StringTable.bLK();
        else if (MajorInterval <= 0m)
            message = StringTable.bLk();
        else if (MinorInterval >= MajorInterval)
            message = StringTable.bLL();
        else if (!ContourWorkflowService.IsValidLayerName(MinorLayer))
            message = StringTable.dTb();
        else if (!ContourWorkflowService.IsValidLayerName(MajorLayer))
            message = StringTable.dTC();
        else if (!ContourWorkflowService.IsValidLayerName(MinorLabelLayer))
            message = StringTable.dTc();
        else if (!ContourWorkflowService.IsValidLayerName(MajorLabelLayer))
            message = StringTable.dTD();

        // A passing check with showStatus clears any earlier message.
        if (showStatus)
            StatusText = message ?? string.Empty;
        return message == null;
    }

    /// <summary>
    /// Call this after any change that affects validation, so the bound CanGenerate and the
    /// command's enabled state stay in sync.
    /// </summary>
    private void RecalculateState()
    {
        OnPropertyChanged(nameof(CanGenerate));
        _generate.RaiseCanExecuteChanged();
    }

    private static string ReadString(IReadOnlyDictionary<string, string> values, string key, string fallback)
    {
        // Blank or whitespace-only saved values count as missing; other values are trimmed.
        return values.TryGetValue(key, out var value) && !string.IsNullOrWhiteSpace(value)
            ? value.Trim()
            : fallback;
    }

    private static decimal ReadDecimal(IReadOnlyDictionary<string, string> values, string key, decimal fallback)
    {
        // Parsed with the invariant culture so saved values read the same in any UI locale.
        return values.TryGetValue(key, out var value)
               && decimal.TryParse(value, NumberStyles.Number, CultureInfo.InvariantCulture, out var parsed)
            ? parsed
            : fallback;
    }

    private static short ReadShort(IReadOnlyDictionary<string, string> values, string key, short fallback)
    {
        // Parsed values are clamped to 1..255, so a stored 0 loads as 1.
        return values.TryGetValue(key, out var value)
               && short.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var parsed)
            ? Math.Clamp(parsed, (short)1, (short)255)
            : fallback;
    }

    private static int ReadInt(IReadOnlyDictionary<string, string> values, string key, int fallback)
    {
        // Returns the raw parsed value without a range check; the caller clamps it.
        return values.TryGetValue(key, out var value)
               && int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var parsed)
            ? parsed
            : fallback;
    }

    private static bool ReadBool(IReadOnlyDictionary<string, string> values, string key, bool fallback)
    {
        // bool.TryParse accepts only "True" or "False", ignoring case and surrounding whitespace;
        // any other text falls back.
        return values.TryGetValue(key, out var value)
               && bool.TryParse(value, out var parsed)
            ? parsed
            : fallback;
    }
}
