/*
 * Backs a dialog that collects settings for labelling point coordinates in a CAD drawing and hands
 * them back as a PointCoordinateLabelOptions. The constructor sets defaults, lists the drawing's
 * text styles, then overlays saved values from a string dictionary through typed readers for
 * strings, bools and enums. Bindable string fields hold raw user input, and pairs or triples of
 * radio-style booleans read and write one shared enum field each. Changing plot scale or text
 * factor recomputes the text height. Start validates the text fields and raises RequestClose with
 * a Start result, Preferences raises it with an Ok result and no options, and Cancel raises it
 * with null.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Windows.Input;
using CadImport;
using Collections;
using GalriNor.App.CAD.Annotation;
using GalriNor.App.CAD.Models;
using GalriNor.App.Helpers;
using Localization;

namespace GalriNor.App.ViewModels;

public sealed class LabelPointCoordinatesDialogViewModel : ViewModelBase
{
    /// <summary>
    /// Each enum field backs a group of radio-style boolean properties whose getters all compare
    /// against it, so exactly one boolean in a group reads true at a time.
    /// </summary>
    private CoordinateLabelMode mode;
    private PointCoordinateOrder order;
    private PointCoordinateNumberFormat format;
    private PointCoordinateHorizontalAlignment alignment;
    /// <summary>
    /// Raw precision text as typed; precisionValue holds its parsed form clamped to 0–8, and the
    /// Precision and PrecisionValue setters keep the two in step.
    /// </summary>
    private string precision;
    private string northingPrefix;
    private string northingSuffix;
    private string eastingPrefix;
    private string eastingSuffix;
    /// <summary>
    /// Numeric entries are kept as strings so invalid input can stay visible and editable; they are
    /// parsed only in Start, UpdateTextHeight and ComputeTextHeight.
    /// </summary>
    private string plotScale;
    private string textFactor;
    private string textHeight;
    private string layerName;
    private string selectedTextStyle;
    private string rotationDegrees;
    private string lineSpacingFactor;
    private string xOffset;
    private string yOffset;
    private bool includeNorthing;
    private bool includeEasting;
    private bool promptForTextLocation;
    private bool addLeader;
    private bool drawBoundingBox;
    private bool filletBoundingBox;
    private string boundingBoxColor;
    private bool fillBoundingBox;
    private string boundingBoxFillColor;
    private decimal precisionValue;
    private string statusText;
    /// <summary>
    /// Backing delegate for RequestClose; it is null while no handler is attached, which is why
    /// every raise uses a null-conditional call.
    /// </summary>
    private Action<PointCoordinateLabelDialogResult> closeRequested;

    /// <summary>
    /// Defaults are set first and then passed as fallbacks to the Value readers, so each field must
    /// be assigned before the line that reads its saved value.
    /// </summary>
    public LabelPointCoordinatesDialogViewModel(
        CadDrawing document,
        IReadOnlyDictionary<string, string> values)
    {
        this.northingPrefix = StringTable.CNu();
        this.northingSuffix = string.Empty;
        this.eastingPrefix = StringTable.CachedText12517();
        this.eastingSuffix = string.Empty;
        this.layerName = StringTable.dGH();
        this.rotationDegrees = StringTable.n();
        this.lineSpacingFactor = 1.5f.ToString(CultureInfo.InvariantCulture);
        this.xOffset = StringTable.n();
        this.yOffset = StringTable.n();
        this.includeNorthing = true;
        this.includeEasting = true;
        this.promptForTextLocation = true;
        this.addLeader = true;
        this.filletBoundingBox = true;
        this.boundingBoxColor = StringTable.bhG();
        this.boundingBoxFillColor = StringTable.bHx();
        this.statusText = string.Empty;
        // DefaultIfEmpty guarantees at least one entry, so indexing TextStyleOptions[0] below
        // cannot fail on a drawing with no text styles.
        var textStyleOptions = new ObservableCollection<string>(
            document.TextStyles.Styles.Select(style => style.Name).DefaultIfEmpty(StringTable.WS()));
        this.TextStyleOptions = textStyleOptions;
        // The drawing's current style is preferred; a saved style replaces it only if the drawing
        // still defines that style, otherwise the earlier choice stands.
        this.selectedTextStyle = this.TextStyleOptions.Contains(document.TextStyles.CurrentStyleName)
            ? document.TextStyles.CurrentStyleName
            : this.TextStyleOptions[0];
        var savedTextStyle = Value(values, StringTable.qC(), this.selectedTextStyle);
        if (this.TextStyleOptions.Contains(savedTextStyle))
        {
            this.selectedTextStyle = savedTextStyle;
        }
        this.precision = Value(values, StringTable.BNz(), StringTable.aZr());
        // Deriving precisionValue from the text keeps both views consistent from the start; saved
        // text that is not an integer gives 2.
        this.precisionValue = ParsePrecision(this.precision);
        this.plotScale = Value(values, StringTable.cp(), StringTable.mh());
        // The text factor is looked up under two keys in turn, and the default applies only when
        // neither holds a non-blank value.
        this.textFactor = Value(values, StringTable.pL(), Value(values, StringTable.bOr(), StringTable.aZr()));
        // A saved text height wins; otherwise it is plot scale times factor divided by 1000, e.g.
        // scale 500 and factor 2.5 give 1.25, with 2 used if either input is not a positive
        // number.
        this.textHeight = Value(values, StringTable.Kh(), ComputeTextHeight(this.plotScale, this.textFactor).ToString(CultureInfo.InvariantCulture));
        this.northingPrefix = Value(values, StringTable.akx(), this.northingPrefix);
        this.northingSuffix = Value(values, StringTable.Ebx(), this.northingSuffix);
        this.eastingPrefix = Value(values, StringTable.akw(), this.eastingPrefix);
        this.eastingSuffix = Value(values, StringTable.EbY(), this.eastingSuffix);
        this.layerName = StringTable.dGH();
        this.rotationDegrees = Value(values, StringTable.Kf(), this.rotationDegrees);
        this.lineSpacingFactor = Value(values, StringTable.Eby(), this.lineSpacingFactor);
        this.xOffset = Value(values, StringTable.EbZ(), this.xOffset);
        this.yOffset = Value(values, StringTable.Ebz(), this.yOffset);
        this.includeNorthing = Value(values, StringTable.aNZ(), this.includeNorthing);
        this.includeEasting = Value(values, StringTable.aNz(), this.includeEasting);
        this.promptForTextLocation = Value(values, StringTable.ECA(), this.promptForTextLocation);
        this.addLeader = Value(values, StringTable.aNS(), this.addLeader);
        this.drawBoundingBox = Value(values, StringTable.anC(), this.drawBoundingBox);
        this.filletBoundingBox = Value(values, StringTable.jM(), this.filletBoundingBox);
        this.fillBoundingBox = Value(values, StringTable.anf(), this.fillBoundingBox);
        // The shared static colour list is copied into a per-instance collection so that
        // EnsureColorOption can add entries without touching the array.
        var colorOptions = new ObservableCollection<string>();
        foreach (var colorName in boundingBoxColorValues)
        {
            colorOptions.Add(colorName);
        }
        this.BoundingBoxColorOptions = colorOptions;
        // Saved colours are trimmed and matched case-insensitively to the list's spelling; unknown
        // names are kept as given and then added to the options so the selector can display them.
        this.boundingBoxColor = NormalizeBoundingBoxColor(Value(values, StringTable.ane(), this.boundingBoxColor));
        this.boundingBoxFillColor = NormalizeBoundingBoxColor(Value(values, StringTable.anH(), this.boundingBoxFillColor));
        this.EnsureColorOption(this.boundingBoxColor);
        this.EnsureColorOption(this.boundingBoxFillColor);
        // Mode has its own reader because it also accepts an older key; the mode field is still at
        // its enum default here, which serves as the fallback, as do order, format and alignment
        // on the next lines.
        this.mode = Mode(values, this.mode);
        this.order = Value(values, StringTable.akT(), this.order);
        this.format = Value(values, StringTable.ECa(), this.format);
        this.alignment = Value(values, StringTable.ECB(), this.alignment);
        this.statusText = string.Empty;
        // Each command forwards to a private handler; only Start validates before raising
        // RequestClose.
        this.StartCommand = new RelayCommand(ExecuteStart, null);
        this.PreferencesCommand = new RelayCommand(Preferences, null);
        this.CancelCommand = new RelayCommand(Cancel, null);
    }

    /// <summary>
    /// Handlers receive a Start result carrying options, an Ok result with null options, or a null
    /// argument for cancel.
    /// </summary>
    public event Action<PointCoordinateLabelDialogResult> RequestClose
    {
        add => this.closeRequested += value;
        remove => this.closeRequested -= value;
    }

    public ObservableCollection<string> TextStyleOptions { get; }
    public ICommand StartCommand { get; }
    public ICommand PreferencesCommand { get; }
    public ICommand CancelCommand { get; }

    /// <summary>
    /// Setting false is ignored, so unchecking a radio button never changes the mode; only the
    /// button being set true takes effect through SetMode.
    /// </summary>
    public bool IsManualMode
    {
        get => this.mode == CoordinateLabelMode.Manual;
        set { if (value) { this.SetMode(CoordinateLabelMode.Manual); } }
    }

    public bool IsPolylineMode
    {
        get => this.mode == CoordinateLabelMode.Polyline;
        set { if (value) { this.SetMode(CoordinateLabelMode.Polyline); } }
    }

    /// <summary>
    /// Same radio-style pattern for coordinate order: only a true assignment changes the order
    /// field.
    /// </summary>
    public bool IsNorthingThenEasting
    {
        get => this.order == PointCoordinateOrder.NorthingThenEasting;
        set { if (value) { this.SetOrder(PointCoordinateOrder.NorthingThenEasting); } }
    }

    public bool IsEastingThenNorthing
    {
        get => this.order == PointCoordinateOrder.EastingThenNorthing;
        set { if (value) { this.SetOrder(PointCoordinateOrder.EastingThenNorthing); } }
    }

    /// <summary>
    /// Same radio-style pattern for number format.
    /// </summary>
    public bool IsFixedFormat
    {
        get => this.format == PointCoordinateNumberFormat.Fixed;
        set { if (value) { this.SetFormat(PointCoordinateNumberFormat.Fixed); } }
    }

    public bool IsNumberFormat
    {
        get => this.format == PointCoordinateNumberFormat.Number;
        set { if (value) { this.SetFormat(PointCoordinateNumberFormat.Number); } }
    }

    /// <summary>
    /// Three-way radio group for alignment; a false assignment is ignored and SetAlignment notifies
    /// all three booleans.
    /// </summary>
    public bool IsAutoAlignment
    {
        get => this.alignment == PointCoordinateHorizontalAlignment.Auto;
        set { if (value) { this.SetAlignment(PointCoordinateHorizontalAlignment.Auto); } }
    }

    public bool IsLeftAlignment
    {
        get => this.alignment == PointCoordinateHorizontalAlignment.Left;
        set { if (value) { this.SetAlignment(PointCoordinateHorizontalAlignment.Left); } }
    }

    public bool IsRightAlignment
    {
        get => this.alignment == PointCoordinateHorizontalAlignment.Right;
        set { if (value) { this.SetAlignment(PointCoordinateHorizontalAlignment.Right); } }
    }

    public bool IncludeNorthing { get => this.includeNorthing; set => this.SetProperty(ref this.includeNorthing, value); }
    public bool IncludeEasting { get => this.includeEasting; set => this.SetProperty(ref this.includeEasting, value); }
    public bool PromptForTextLocation { get => this.promptForTextLocation; set => this.SetProperty(ref this.promptForTextLocation, value); }
    public bool AddLeader { get => this.addLeader; set => this.SetProperty(ref this.addLeader, value); }
    public ObservableCollection<string> BoundingBoxColorOptions { get; }

    /// <summary>
    /// Dependent computed properties are notified only when SetProperty reports a real change, so
    /// repeated identical assignments raise nothing extra.
    /// </summary>
    public bool DrawBoundingBox
    {
        get => this.drawBoundingBox;
        set
        {
            if (this.SetProperty(ref this.drawBoundingBox, value))
            {
                this.OnPropertyChanged(nameof(ShowBoundingBoxOptions));
                this.OnPropertyChanged(nameof(ShowFillColor));
            }
        }
    }

    public bool FilletBoundingBox { get => this.filletBoundingBox; set => this.SetProperty(ref this.filletBoundingBox, value); }

    /// <summary>
    /// A blank or whitespace assignment is replaced by the default colour rather than stored, so
    /// this setter never leaves the colour blank.
    /// </summary>
    public string BoundingBoxColor { get => this.boundingBoxColor; set => this.SetProperty(ref this.boundingBoxColor, string.IsNullOrWhiteSpace(value) ? StringTable.bHx() : value); }

    /// <summary>
    /// Toggling fill affects ShowFillColor, which also depends on DrawBoundingBox.
    /// </summary>
    public bool FillBoundingBox
    {
        get => this.fillBoundingBox;
        set
        {
            if (this.SetProperty(ref this.fillBoundingBox, value))
            {
                this.OnPropertyChanged(nameof(ShowFillColor));
            }
        }
    }

    public string BoundingBoxFillColor { get => this.boundingBoxFillColor; set => this.SetProperty(ref this.boundingBoxFillColor, string.IsNullOrWhiteSpace(value) ? StringTable.bHx() : value); }
    public bool ShowBoundingBoxOptions => this.DrawBoundingBox;
    public bool ShowFillColor => this.DrawBoundingBox && this.FillBoundingBox;

    /// <summary>
    /// Null is stored as empty text; PrecisionValue is reparsed and notified only when the number
    /// differs, e.g. changing "3" to "03" parses to 3 both times and raises no PrecisionValue
    /// notice, while "abc" gives 2.
    /// </summary>
    public string Precision
    {
        get => this.precision;
        set
        {
            if (this.SetProperty(ref this.precision, value ?? string.Empty))
            {
                var parsedPrecision = ParsePrecision(this.precision);
                if (this.precisionValue != parsedPrecision)
                {
                    this.precisionValue = parsedPrecision;
                    this.OnPropertyChanged(nameof(PrecisionValue));
                }
            }
        }
    }

    /// <summary>
    /// The number is truncated, then clamped, e.g. 9.7 becomes 9 then 8 and -1.5 becomes -1 then 0;
    /// the text is written to the field directly so Precision's setter does not run again, then
    /// Precision is notified by hand.
    /// </summary>
    public decimal PrecisionValue
    {
        get => this.precisionValue;
        set
        {
            var clamped = Math.Clamp(Math.Truncate(value), 0m, 8m);
            if (this.SetProperty(ref this.precisionValue, clamped))
            {
                this.precision = ((int)clamped).ToString(CultureInfo.InvariantCulture);
                this.OnPropertyChanged(nameof(Precision));
            }
        }
    }

    public string NorthingPrefix { get => this.northingPrefix; set => this.SetProperty(ref this.northingPrefix, value ?? string.Empty); }
    public string NorthingSuffix { get => this.northingSuffix; set => this.SetProperty(ref this.northingSuffix, value ?? string.Empty); }
    public string EastingPrefix { get => this.eastingPrefix; set => this.SetProperty(ref this.eastingPrefix, value ?? string.Empty); }
    public string EastingSuffix { get => this.eastingSuffix; set => this.SetProperty(ref this.eastingSuffix, value ?? string.Empty); }
    /// <summary>
    /// A change to plot scale or text factor recomputes TextHeight only when both parse as positive
    /// numbers; otherwise TextHeight keeps its last value, and a hand-typed height is overwritten
    /// on the next change to either field.
    /// </summary>
    public string PlotScale { get => this.plotScale; set { if (this.SetProperty(ref this.plotScale, value ?? string.Empty)) { UpdateTextHeight(); } } }
    public string TextFactor { get => this.textFactor; set { if (this.SetProperty(ref this.textFactor, value ?? string.Empty)) { UpdateTextHeight(); } } }
    public string TextHeight { get => this.textHeight; set => this.SetProperty(ref this.textHeight, value ?? string.Empty); }
    public string LayerName { get => this.layerName; set => this.SetProperty(ref this.layerName, value ?? string.Empty); }
    public string SelectedTextStyle { get => this.selectedTextStyle; set => this.SetProperty(ref this.selectedTextStyle, value ?? string.Empty); }
    public string RotationDegrees { get => this.rotationDegrees; set => this.SetProperty(ref this.rotationDegrees, value ?? string.Empty); }
    public string LineSpacingFactor { get => this.lineSpacingFactor; set => this.SetProperty(ref this.lineSpacingFactor, value ?? string.Empty); }
    public string XOffset { get => this.xOffset; set => this.SetProperty(ref this.xOffset, value ?? string.Empty); }
    public string YOffset { get => this.yOffset; set => this.SetProperty(ref this.yOffset, value ?? string.Empty); }

    /// <summary>
    /// HasStatus is derived from StatusText, so it is notified whenever the status text actually
    /// changes.
    /// </summary>
    public string StatusText
    {
        get => this.statusText;
        set { if (this.SetProperty(ref this.statusText, value ?? string.Empty)) { this.OnPropertyChanged(nameof(HasStatus)); } }
    }

    public bool HasStatus => !string.IsNullOrWhiteSpace(this.StatusText);

    /// <summary>
    /// Checks run in a fixed order and stop at the first failure, which sets StatusText and raises
    /// no event; precision is checked from its text as an integer 0–8, scale, factor, height and
    /// line spacing must be greater than zero, and rotation and offsets may be any number including
    /// negatives.
    /// </summary>
    private void Start()
    {
        if (!int.TryParse(this.Precision.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var parsedPrecision) || parsedPrecision < 0 || parsedPrecision > 8)
        {
            this.StatusText = StringTable.ECb();
            return;
        }
        if (!TryPositive(this.PlotScale, out var parsedPlotScale))
        {
            this.StatusText = StringTable.ECC();
            return;
        }
        if (!TryPositive(this.TextFactor, out var parsedTextFactor))
        {
            this.StatusText = StringTable.ECc();
            return;
        }
        if (!TryPositive(this.TextHeight, out var parsedTextHeight))
        {
            this.StatusText = StringTable.ECD();
            return;
        }
        if (!TryPositive(this.LineSpacingFactor, out var parsedLineSpacingFactor))
        {
            this.StatusText = StringTable.ECd();
            return;
        }
        // The short-circuiting OR stops parsing at the first bad value, and all three fields share
        // one error message.
        if (!TryAny(this.RotationDegrees, out var parsedRotation)
            || !TryAny(this.XOffset, out var parsedXOffset)
            || !TryAny(this.YOffset, out var parsedYOffset))
        {
            this.StatusText = StringTable.ECE();
            return;
        }
        // At least one coordinate must be included, otherwise the label would have no content.
        if (!this.IncludeNorthing && !this.IncludeEasting)
        {
            this.StatusText = StringTable.ECe();
            return;
        }
        if (string.IsNullOrWhiteSpace(this.LayerName))
        {
            this.StatusText = StringTable.dSY();
            return;
        }
        // After the blank check the layer name is trimmed, and three specific names, compared
        // case-insensitively, are swapped for the default label layer.
        var layerName = NormalizeLabelLayerName(this.LayerName);
        // A blank style selection falls back to the default style name; otherwise the selection is
        // trimmed.
        var textStyleName = string.IsNullOrWhiteSpace(this.SelectedTextStyle) ? StringTable.WS() : this.SelectedTextStyle.Trim();
        var options = new PointCoordinateLabelOptions(
            this.mode,
            this.order,
            this.format,
            parsedPrecision,
            this.NorthingPrefix,
            this.NorthingSuffix,
            this.EastingPrefix,
            this.EastingSuffix,
            parsedPlotScale,
            parsedTextFactor,
            parsedTextHeight,
            layerName,
            textStyleName,
            this.alignment,
            parsedRotation,
            parsedLineSpacingFactor,
            parsedXOffset,
            parsedYOffset,
            this.IncludeNorthing,
            this.IncludeEasting,
            this.PromptForTextLocation,
            this.AddLeader,
            this.DrawBoundingBox,
            this.FilletBoundingBox,
            string.IsNullOrWhiteSpace(this.BoundingBoxColor) ? StringTable.bHx() : this.BoundingBoxColor,
            this.FillBoundingBox,
            string.IsNullOrWhiteSpace(this.BoundingBoxFillColor) ? StringTable.bHx() : this.BoundingBoxFillColor);
        // Only a fully validated options object reaches this point; closing the dialog is left to
        // the handler.
        this.closeRequested?.Invoke(new PointCoordinateLabelDialogResult(DialogResultKind.Start, options));
    }

    /// <summary>
    /// Returns early when unchanged; a real change clears any earlier validation message and
    /// notifies both booleans so the other radio button unchecks.
    /// </summary>
    private void SetMode(CoordinateLabelMode value)
    {
        if (this.mode == value)
        {
            return;
        }

        this.mode = value;
        this.StatusText = string.Empty;
        this.OnPropertyChanged(nameof(IsManualMode));
        this.OnPropertyChanged(nameof(IsPolylineMode));
    }

    /// <summary>
    /// Unlike SetMode there is no equality check, so both notices are raised each time a button in
    /// this group is set true.
    /// </summary>
    private void SetOrder(PointCoordinateOrder value)
    {
        this.order = value;
        this.OnPropertyChanged(nameof(IsNorthingThenEasting));
        this.OnPropertyChanged(nameof(IsEastingThenNorthing));
    }

    private void SetFormat(PointCoordinateNumberFormat value)
    {
        this.format = value;
        this.OnPropertyChanged(nameof(IsFixedFormat));
        this.OnPropertyChanged(nameof(IsNumberFormat));
    }

    private void SetAlignment(PointCoordinateHorizontalAlignment value)
    {
        this.alignment = value;
        this.OnPropertyChanged(nameof(IsAutoAlignment));
        this.OnPropertyChanged(nameof(IsLeftAlignment));
        this.OnPropertyChanged(nameof(IsRightAlignment));
    }

    /// <summary>
    /// Writes through the TextHeight property so its change notice fires, e.g. scale 1000 and
    /// factor 2 give "2".
    /// </summary>
    private void UpdateTextHeight()
    {
        if (TryPositive(this.PlotScale, out var scale) && TryPositive(this.TextFactor, out var factor))
        {
            this.TextHeight = (scale * factor / 1000.0).ToString(CultureInfo.InvariantCulture);
        }
    }

    /// <summary>
    /// A missing, null or whitespace-only entry yields the fallback; a usable value is returned
    /// untrimmed.
    /// </summary>
    private static string Value(IReadOnlyDictionary<string, string> values, string key, string fallback)
    {
        return values.TryGetValue(key, out var value) && !string.IsNullOrWhiteSpace(value) ? value : fallback;
    }

    /// <summary>
    /// The case-insensitive check avoids adding a name that differs from an existing option only in
    /// letter case.
    /// </summary>
    private void EnsureColorOption(string colorName)
    {
        if (!string.IsNullOrWhiteSpace(colorName) && !this.BoundingBoxColorOptions.Contains(colorName, StringComparer.OrdinalIgnoreCase))
        {
            this.BoundingBoxColorOptions.Add(colorName);
        }
    }

    /// <summary>
    /// Null or blank input maps to the default colour; a case-insensitive match returns the list's
    /// own spelling, and any other name is returned trimmed.
    /// </summary>
    private static string NormalizeBoundingBoxColor(string value)
    {
        value = (value ?? string.Empty).Trim();
        if (string.IsNullOrWhiteSpace(value))
        {
            return StringTable.bHx();
        }

        var color = boundingBoxColorValues.FirstOrDefault(colorName => colorName.Equals(value, StringComparison.OrdinalIgnoreCase));
        return color ?? value;
    }

    /// <summary>
    /// Static field initialisers run before the first instance is created, so the constructor and
    /// NormalizeBoundingBoxColor can rely on this list being filled.
    /// </summary>
    private static readonly string[] boundingBoxColorValues = new[]
    {
        StringTable.bHx(), StringTable.bHw(), StringTable.bhe(), StringTable.bhF(), StringTable.bhf(),
        StringTable.bhG(), StringTable.bhg(), StringTable.bhH(), StringTable.bHV(), StringTable.bhh(), StringTable.bhI()
    };

    private void ExecuteStart(object parameter) => this.Start();

    /// <summary>
    /// Preferences closes with an Ok result and null options, so handlers must not assume Options
    /// is set.
    /// </summary>
    private void Preferences(object parameter) => this.closeRequested?.Invoke(new PointCoordinateLabelDialogResult(DialogResultKind.Ok, null));

    /// <summary>
    /// Cancel passes null as the whole result rather than a result object.
    /// </summary>
    private void Cancel(object parameter) => this.closeRequested?.Invoke(null);

    /// <summary>
    /// Non-integer text gives 2; parsed values are clamped, e.g. "12" gives 8 and "-3" gives 0; a
    /// null argument would throw at Trim.
    /// </summary>
    private static decimal ParsePrecision(string value)
    {
        if (!int.TryParse(value.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var parsed))
        {
            return 2m;
        }
        return Math.Clamp(parsed, 0, 8);
    }

    /// <summary>
    /// Callers pass non-null text; blank text after trimming also falls back to the default layer
    /// name.
    /// </summary>
    private static string NormalizeLabelLayerName(string value)
    {
        var normalized = value.Trim();
        return normalized.Equals(StringTable.dGh(), StringComparison.OrdinalIgnoreCase)
            || normalized.Equals(StringTable.CHw(), StringComparison.OrdinalIgnoreCase)
            || normalized.Equals(StringTable.ECg(), StringComparison.OrdinalIgnoreCase)
            ? StringTable.dGH()
            : string.IsNullOrWhiteSpace(normalized)
                ? StringTable.dGH()
                : normalized;
    }

    /// <summary>
    /// Same formula as UpdateTextHeight, but it returns 2.0 instead of leaving a value unchanged
    /// when either input is invalid.
    /// </summary>
    private static double ComputeTextHeight(string plotScale, string textFactor)
    {
        if (!TryPositive(plotScale, out var scale) || !TryPositive(textFactor, out var factor))
        {
            return 2.0;
        }
        return scale * factor / 1000.0;
    }

    /// <summary>
    /// Parsing uses the invariant culture without thousands separators, so "1.5" succeeds and "1,5"
    /// fails; zero, negatives and NaN fail the greater-than-zero test.
    /// </summary>
    private static bool TryPositive(string value, out double parsed)
    {
        return double.TryParse(value.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out parsed) && parsed > 0;
    }

    /// <summary>
    /// Same parsing as TryPositive but with no sign check, so zero and negative values pass.
    /// </summary>
    private static bool TryAny(string value, out double parsed)
    {
        return double.TryParse(value.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out parsed);
    }

    /// <summary>
    /// bool.TryParse accepts "true" or "false" in any letter case with surrounding whitespace; any
    /// other text, or a missing key, gives the fallback.
    /// </summary>
    private static bool Value(IReadOnlyDictionary<string, string> values, string key, bool fallback)
    {
        return values.TryGetValue(key, out var value) && bool.TryParse(value, out var parsed) ? parsed : fallback;
    }

    /// <summary>
    /// Enum names match case-insensitively; Enum.TryParse also accepts numeric strings, including
    /// numbers that match no defined member.
    /// </summary>
    private static TEnum Value<TEnum>(IReadOnlyDictionary<string, string> values, string key, TEnum fallback)
        where TEnum : struct
    {
        return values.TryGetValue(key, out var value) && Enum.TryParse<TEnum>(value, true, out var parsed) ? parsed : fallback;
    }

    /// <summary>
    /// The current key wins when it holds a parsable mode name; otherwise an older key is checked,
    /// and only one specific value there maps to Manual; anything else gives the fallback.
    /// </summary>
    private static CoordinateLabelMode Mode(IReadOnlyDictionary<string, string> values, CoordinateLabelMode fallback)
    {
        if (values.TryGetValue(StringTable.ECH(), out var value) && Enum.TryParse<CoordinateLabelMode>(value, true, out var parsed))
        {
            return parsed;
        }
        if (values.TryGetValue(StringTable.ECh(), out var legacy) && legacy.Equals(StringTable.ECI(), StringComparison.OrdinalIgnoreCase))
        {
            return CoordinateLabelMode.Manual;
        }
        return fallback;
    }
}
