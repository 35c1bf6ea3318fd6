/*
 * Backs the dialog that collects options for labelling the vertices of closed parcel boundaries
 * with numbers, coordinates or both, and returns them as LabelBoundaryCoordinatesOptions. The
 * constructor seeds defaults from the drawing: the default text height, the current text style,
 * and layer and style lists for the combo boxes. Groups of bool properties act as radio buttons
 * over four enum fields, each changed only through its Set method, which raises change events for
 * every property in its group. Ok parses the free-text fields with the invariant culture and stops
 * at the first invalid one, reporting it through both StatusText and RequestMessage. When
 * everything parses, Ok raises RequestClose with the options; Cancel raises it with null.
 */
namespace GalriNor.App.ViewModels;

using System;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Windows.Input;
using CadImport;
using Geometry;
using GalriNor.App.CAD.Enums;
using GalriNor.App.Helpers;
using GalriNor.App.Models;

public sealed class LabelBoundaryCoordinatesDialogViewModel : ViewModelBase
{
    private readonly CadDrawing drawing;
    /// <summary>
    /// These four enum fields start as Select, All, Coordinates and EastingNorthing, so one radio
    /// button in each group is checked when the dialog opens.
    /// </summary>
    private LabelBoundaryCoordinateSourceMode sourceMode = LabelBoundaryCoordinateSourceMode.Select;
    private LabelBoundaryVertexSelectionMode vertexMode = LabelBoundaryVertexSelectionMode.All;
    private LabelBoundaryCoordinateContentMode contentMode = LabelBoundaryCoordinateContentMode.Coordinates;
    private LabelBoundaryCoordinateOrder coordinateOrder = LabelBoundaryCoordinateOrder.EastingNorthing;
    /// <summary>
    /// Kept as text so partial or invalid input can sit in the field; it is turned into numbers
    /// only in Ok.
    /// </summary>
    private string coordinatePrecision = "5";
    private string startingVertexNumber = "1";
    private string vertexNumberPrefix = string.Empty;
    private string vertexNumberSuffix = string.Empty;
    /// <summary>
    /// These defaults label eastings "E" and northings "N". They are passed to the options
    /// unchanged.
    /// </summary>
    private string eastingPrefix = "E";
    private string northingPrefix = "N";
    private string coordinateSuffix = string.Empty;
    /// <summary>
    /// Seeded in the constructor from the drawing's default text height rather than a fixed
    /// literal.
    /// </summary>
    private string textHeight;
    private string selectedLayerName = "Text";
    private string selectedTextStyleName;
    private string offsetMultiplier = "0.05";
    private string rotationDegrees = "0";
    private string selectedAlignment = "Bottom Center";
    private string statusText = string.Empty;
    private readonly ObservableCollection<string> layerNames;
    private readonly ObservableCollection<string> textStyleNames;
    private readonly ObservableCollection<string> precisionOptions;
    private readonly ObservableCollection<string> alignmentOptions;
    private readonly ICommand okCommand;
    private readonly ICommand cancelCommand;
    private Action<LabelBoundaryCoordinatesDialogResult?>? closeRequested;
    /// <summary>
    /// Carries a title and a message for the view to show as a prompt; it is raised only for
    /// validation failures.
    /// </summary>
    private Action<string, string>? messageRequested;

    public LabelBoundaryCoordinatesDialogViewModel(CadDrawing mainWindow)
    {
        this.drawing = mainWindow;
        // "0.###" keeps at most three decimals and drops trailing zeros, so a default of 2.5 shows
        // as "2.5" and 0.12345 as "0.123".
        this.textHeight = LabelFactory.GetDefaultTextHeight(this.drawing).ToString("0.###", CultureInfo.InvariantCulture);
        this.selectedTextStyleName = this.drawing.TextStyles.CurrentStyleName;
        // The two fixed layer names are appended and duplicates are removed ignoring case, so a
        // drawing that already has a "TEXT" layer keeps its own spelling and no separate "Text"
        // entry is added.
        this.layerNames = new ObservableCollection<string>(this.drawing.Layers.Layers.Select(layer => layer.Name).Concat(new[] { "Text", "Text (Boundary Coordinates)" }).Distinct(StringComparer.OrdinalIgnoreCase));
        this.textStyleNames = new ObservableCollection<string>(this.drawing.TextStyles.Styles.Select(style => style.Name));
        // Range(0, 7) yields the strings "0" through "6"; Ok itself accepts any whole number from
        // 0 to 8.
        this.precisionOptions = new ObservableCollection<string>(Enumerable.Range(0, 7).Select(value => value.ToString(CultureInfo.InvariantCulture)));
        // These display strings are the ones ParseAlignment recognises, matched after trimming and
        // ignoring case.
        this.alignmentOptions = new ObservableCollection<string>(new[] { "Bottom Right", "Bottom Center", "Bottom Left" });
        this.okCommand = new RelayCommand(_ => this.Ok());
        this.cancelCommand = new RelayCommand(_ => this.Cancel());
    }

    public event Action<LabelBoundaryCoordinatesDialogResult?>? RequestClose
    {
        add => this.closeRequested += value;
        remove => this.closeRequested -= value;
    }

    public event Action<string, string>? RequestMessage
    {
        add => this.messageRequested += value;
        remove => this.messageRequested -= value;
    }

    public ICommand OkCommand => this.okCommand;
    public ICommand CancelCommand => this.cancelCommand;
    public ObservableCollection<string> LayerNames => this.layerNames;
    public ObservableCollection<string> TextStyleNames => this.textStyleNames;
    public ObservableCollection<string> PrecisionOptions => this.precisionOptions;
    public ObservableCollection<string> AlignmentOptions => this.alignmentOptions;

    public bool SourceSelect
    {
        get => this.sourceMode == LabelBoundaryCoordinateSourceMode.Select;
        // Only a true value acts, so unchecking one radio button in a group never changes the
        // mode; the partner button's true setter does that.
        set { if (value) this.SetSourceMode(LabelBoundaryCoordinateSourceMode.Select); }
    }

    public bool SourcePick
    {
        get => this.sourceMode == LabelBoundaryCoordinateSourceMode.Pick;
        set { if (value) this.SetSourceMode(LabelBoundaryCoordinateSourceMode.Pick); }
    }

    public bool SpecificVertex
    {
        get => this.vertexMode == LabelBoundaryVertexSelectionMode.Specific;
        set { if (value) this.SetVertexMode(LabelBoundaryVertexSelectionMode.Specific); }
    }

    public bool AllVertices
    {
        get => this.vertexMode == LabelBoundaryVertexSelectionMode.All;
        set { if (value) this.SetVertexMode(LabelBoundaryVertexSelectionMode.All); }
    }

    public bool ContentNumber
    {
        get => this.contentMode == LabelBoundaryCoordinateContentMode.Number;
        set { if (value) this.SetContentMode(LabelBoundaryCoordinateContentMode.Number); }
    }

    public bool ContentCoordinates
    {
        get => this.contentMode == LabelBoundaryCoordinateContentMode.Coordinates;
        set { if (value) this.SetContentMode(LabelBoundaryCoordinateContentMode.Coordinates); }
    }

    public bool ContentBoth
    {
        get => this.contentMode == LabelBoundaryCoordinateContentMode.Both;
        set { if (value) this.SetContentMode(LabelBoundaryCoordinateContentMode.Both); }
    }

    public bool EastingNorthing
    {
        get => this.coordinateOrder == LabelBoundaryCoordinateOrder.EastingNorthing;
        set { if (value) this.SetCoordinateOrder(LabelBoundaryCoordinateOrder.EastingNorthing); }
    }

    public bool NorthingEasting
    {
        get => this.coordinateOrder == LabelBoundaryCoordinateOrder.NorthingEasting;
        set { if (value) this.SetCoordinateOrder(LabelBoundaryCoordinateOrder.NorthingEasting); }
    }

    public string CoordinatePrecision
    {
        get => this.coordinatePrecision;
        // Unlike the block-parcel dialog, null is stored as given here; int.TryParse and
        // float.TryParse then fail on it and Ok reports the field as invalid.
        set => this.SetProperty(ref this.coordinatePrecision, value);
    }

    public string StartingVertexNumber
    {
        get => this.startingVertexNumber;
        set => this.SetProperty(ref this.startingVertexNumber, value);
    }

    public string VertexNumberPrefix
    {
        get => this.vertexNumberPrefix;
        set => this.SetProperty(ref this.vertexNumberPrefix, value);
    }

    public string VertexNumberSuffix
    {
        get => this.vertexNumberSuffix;
        set => this.SetProperty(ref this.vertexNumberSuffix, value);
    }

    public string EastingPrefix
    {
        get => this.eastingPrefix;
        set => this.SetProperty(ref this.eastingPrefix, value);
    }

    public string NorthingPrefix
    {
        get => this.northingPrefix;
        set => this.SetProperty(ref this.northingPrefix, value);
    }

    public string CoordinateSuffix
    {
        get => this.coordinateSuffix;
        set => this.SetProperty(ref this.coordinateSuffix, value);
    }

    public string TextHeight
    {
        get => this.textHeight;
        set => this.SetProperty(ref this.textHeight, value);
    }

    public string SelectedLayerName
    {
        get => this.selectedLayerName;
        set => this.SetProperty(ref this.selectedLayerName, value);
    }

    public string SelectedTextStyleName
    {
        get => this.selectedTextStyleName;
        set => this.SetProperty(ref this.selectedTextStyleName, value);
    }

    public string OffsetMultiplier
    {
        get => this.offsetMultiplier;
        set => this.SetProperty(ref this.offsetMultiplier, value);
    }

    public string RotationDegrees
    {
        get => this.rotationDegrees;
        set => this.SetProperty(ref this.rotationDegrees, value);
    }

    public string SelectedAlignment
    {
        get => this.selectedAlignment;
        set => this.SetProperty(ref this.selectedAlignment, value);
    }

    public string StatusText
    {
        get => this.statusText;
        // HasStatusText is derived from StatusText, so its change is raised only when StatusText
        // actually changes value.
        set { if (this.SetProperty(ref this.statusText, value)) { this.OnPropertyChanged(nameof(this.HasStatusText)); } }
    }

    public bool HasStatusText => !string.IsNullOrWhiteSpace(this.StatusText);

    public string SourceSummaryText => "Use the current closed parcel selection. Blank vertex prefix/suffix omits that portion of the label.";

    private void SetSourceMode(LabelBoundaryCoordinateSourceMode value)
    {
        // An unchanged mode returns early so bindings are not notified needlessly; every Set
        // method below follows the same pattern.
        if (this.sourceMode == value)
        {
            return;
        }

        // Both properties in the pair are notified because selecting one radio button must visibly
        // clear the other.
        this.sourceMode = value;
        this.OnPropertyChanged(nameof(this.SourceSelect));
        this.OnPropertyChanged(nameof(this.SourcePick));
    }

    private void SetVertexMode(LabelBoundaryVertexSelectionMode value)
    {
        if (this.vertexMode == value)
        {
            return;
        }

        this.vertexMode = value;
        this.OnPropertyChanged(nameof(this.SpecificVertex));
        this.OnPropertyChanged(nameof(this.AllVertices));
    }

    private void SetContentMode(LabelBoundaryCoordinateContentMode value)
    {
        if (this.contentMode == value)
        {
            return;
        }

        this.contentMode = value;
        // All three content properties are notified, since any one of them may have gone from true
        // to false.
        this.OnPropertyChanged(nameof(this.ContentNumber));
        this.OnPropertyChanged(nameof(this.ContentCoordinates));
        this.OnPropertyChanged(nameof(this.ContentBoth));
    }

    private void SetCoordinateOrder(LabelBoundaryCoordinateOrder value)
    {
        if (this.coordinateOrder == value)
        {
            return;
        }

        this.coordinateOrder = value;
        this.OnPropertyChanged(nameof(this.EastingNorthing));
        this.OnPropertyChanged(nameof(this.NorthingEasting));
    }

    private void Ok()
    {
        // NumberStyles.Integer allows surrounding whitespace and a sign, so " 3" passes while
        // "-1", "9" and "2.5" fail.
        if (!int.TryParse(this.CoordinatePrecision, NumberStyles.Integer, CultureInfo.InvariantCulture, out int precision) || precision < 0 || precision > 8)
        {
            this.ShowValidationError("Precision must be a whole number between 0 and 8.");
            return;
        }

        // Vertex numbering must start at 1 or higher; "0" is rejected.
        if (!int.TryParse(this.StartingVertexNumber, NumberStyles.Integer, CultureInfo.InvariantCulture, out int startingVertex) || startingVertex < 1)
        {
            this.ShowValidationError("Starting vertex number must be a whole number greater than 0.");
            return;
        }

        if (!float.TryParse(this.TextHeight, NumberStyles.Float, CultureInfo.InvariantCulture, out float textHeight) || textHeight <= 0f)
        {
            this.ShowValidationError("Text height must be greater than 0.");
            return;
        }

        // Zero is allowed here, unlike text height.
        if (!float.TryParse(this.OffsetMultiplier, NumberStyles.Float, CultureInfo.InvariantCulture, out float offsetMultiplier) || offsetMultiplier < 0f)
        {
            this.ShowValidationError("Offset multiplier must be a non-negative number.");
            return;
        }

        // Rotation has no range check, so a value such as "450" or "-30" passes through unchanged.
        if (!float.TryParse(this.RotationDegrees, NumberStyles.Float, CultureInfo.InvariantCulture, out float rotationDegrees))
        {
            this.ShowValidationError("Rotation must be a valid number.");
            return;
        }

        // A blank layer falls back to "Text", which the constructor always adds to the layer list.
        string layerName = string.IsNullOrWhiteSpace(this.SelectedLayerName) ? "Text" : this.SelectedLayerName.Trim();
        // A style name that the drawing cannot find is replaced by the drawing's current style, so
        // the options name a style that FindStyle returned or the current one.
        string textStyle = this.drawing.TextStyles.FindStyle(this.SelectedTextStyleName) is null ? this.drawing.TextStyles.CurrentStyleName : this.SelectedTextStyleName;

        this.closeRequested?.Invoke(new LabelBoundaryCoordinatesDialogResult(new LabelBoundaryCoordinatesOptions(
            SourceMode: this.sourceMode,
            SelectionMode: this.vertexMode,
            ContentMode: this.contentMode,
            CoordinateOrder: this.coordinateOrder,
            CoordinatePrecision: precision,
            StartingVertexNumber: startingVertex,
            VertexNumberPrefix: this.VertexNumberPrefix,
            VertexNumberSuffix: this.VertexNumberSuffix,
            EastingPrefix: this.EastingPrefix,
            NorthingPrefix: this.NorthingPrefix,
            CoordinateSuffix: this.CoordinateSuffix,
            TextHeight: textHeight,
            LayerName: layerName,
            TextStyleName: textStyle,
            OffsetMultiplier: offsetMultiplier,
            RotationDegrees: rotationDegrees,
            AttachmentPoint: ParseAlignment(this.SelectedAlignment))));
    }

    /// <summary>
    /// Sets the inline status text and also raises RequestMessage with the title "Input Required",
    /// so the view can show the problem in both places.
    /// </summary>
    private void ShowValidationError(string message)
    {
        this.StatusText = message;
        this.messageRequested?.Invoke("Input Required", message);
    }

    private static TextAttachmentPoint ParseAlignment(string? text)
    {
        // Trimming and upper-casing makes " bottom center " match; null, "Bottom Left" and any
        // unrecognised text all map to BottomLeft.
        return (text?.Trim().ToUpperInvariant()) switch
        {
            "BOTTOM CENTER" => TextAttachmentPoint.BottomCenter,
            "BOTTOM RIGHT" => TextAttachmentPoint.BottomRight,
            _ => TextAttachmentPoint.BottomLeft,
        };
    }

    private void Cancel()
    {
        // A null result signals cancellation, in the same way as the block-parcel dialog.
        this.closeRequested?.Invoke(null);
    }
}
