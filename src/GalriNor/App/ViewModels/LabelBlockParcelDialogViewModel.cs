/*
 * Backs a dialog that collects the options for placing a block/parcel label on a CadDrawing and
 * hands them back to whoever opened it. The view binds to the string and bool properties, which
 * hold raw input, and the mode radio buttons flip one shared selectionMode field through
 * SetSelectionMode. ApplyCommand runs Apply, which parses and checks the text fields in order and
 * stops at the first bad one with a message in StatusText. Once every field passes, Apply packs
 * them into LabelBlockParcelOptions and raises RequestClose; CancelCommand raises RequestClose
 * with null instead.
 */
namespace GalriNor.App.ViewModels;

using System;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Windows.Input;
using CadImport;
using Geometry;
using GalriNor.App.CAD.Annotation;
using GalriNor.App.Helpers;

public sealed class LabelBlockParcelDialogViewModel : ViewModelBase
{
    /// <summary>
    /// Read when the dialog is built to list text styles, and read again on every SelectionSummary
    /// access for the live selection count.
    /// </summary>
    private readonly CadDrawing drawing;
    /// <summary>
    /// The single source for IsAutomatic, IsManual and IsManualFieldsEnabled, and it changes only
    /// through SetSelectionMode so all three stay consistent.
    /// </summary>
    private BlockParcelLabelMode selectionMode;
    private string startingBlockNumber = "1";
    private string parcelNumber = string.Empty;
    private string textHeightMultiplier = "1.0";
    private string layerName = "TEXT";
    private string labelFormat = "DEC";
    private string selectedTextStyle = "Standard";
    private bool labelSelectedOnly;
    private bool useDoubleSpace;
    private string selectedHorizontalAlignment = "Left";
    private string selectedVerticalAlignment = "Baseline";
    private string statusText = "Click OK to place the label.";
    /// <summary>
    /// Backing delegate for RequestClose; it is invoked with a result on Apply and with null on
    /// Cancel, and nothing is raised when no handler is attached.
    /// </summary>
    private System.Action<LabelBlockParcelDialogResult?>? closeRequested;

    public LabelBlockParcelDialogViewModel(CadDrawing mainWindow)
    {
        this.drawing = mainWindow;
        ObservableCollection<string> textStyles = new();
        // DefaultIfEmpty makes a drawing with no text styles still yield one entry, "Standard", so
        // the combo box is never empty.
        foreach (var styleName in mainWindow.TextStyles.Styles.Select(style => style.Name).DefaultIfEmpty("Standard"))
        {
            textStyles.Add(styleName);
        }

        this.TextStyleOptions = textStyles;
        // Ensures the "Standard" fallback used by Apply is always selectable; the check is
        // case-sensitive, so an existing "STANDARD" style still gets a separate "Standard"
        // inserted at the top.
        if (!this.TextStyleOptions.Contains("Standard"))
        {
            this.TextStyleOptions.Insert(0, "Standard");
        }

        this.LabelFormatOptions = new ObservableCollection<string> { "DEC", "DEC~~" };
        this.HorizontalAlignmentOptions = new ObservableCollection<string> { "Left", "Center", "Right" };
        this.VerticalAlignmentOptions = new ObservableCollection<string> { "Baseline", "Middle", "Bottom" };
        this.ApplyCommand = new RelayCommand(_ => this.Apply());
        this.CancelCommand = new RelayCommand(_ => this.Cancel());
    }

    public event Action<LabelBlockParcelDialogResult?> RequestClose
    {
        add => this.closeRequested += value;
        remove => this.closeRequested -= value;
    }

    public ObservableCollection<string> TextStyleOptions { get; }

    public ObservableCollection<string> LabelFormatOptions { get; }

    public ObservableCollection<string> HorizontalAlignmentOptions { get; }

    public ObservableCollection<string> VerticalAlignmentOptions { get; }

    public ICommand ApplyCommand { get; }

    public ICommand CancelCommand { get; }

    public bool IsAutomatic
    {
        get => this.selectionMode == BlockParcelLabelMode.Off;
        // Radio-button binding: only a true value acts, so the button being unchecked as its
        // partner is checked does not flip the mode back.
        set { if (value) { this.SetSelectionMode(BlockParcelLabelMode.Off); } }
    }

    public bool IsManual
    {
        get => this.selectionMode == BlockParcelLabelMode.On;
        set { if (value) { this.SetSelectionMode(BlockParcelLabelMode.On); } }
    }

    public bool IsManualFieldsEnabled
    {
        get => this.selectionMode == BlockParcelLabelMode.On;
    }

    public string StartingBlockNumber
    {
        get => this.startingBlockNumber;
        // A null from the binding is stored as an empty string, so Apply can call Trim on these
        // fields without a null check.
        set => this.SetProperty(ref this.startingBlockNumber, value ?? string.Empty);
    }

    public string ParcelNumber
    {
        get => this.parcelNumber;
        set => this.SetProperty(ref this.parcelNumber, value ?? string.Empty);
    }

    public string TextHeightMultiplier
    {
        get => this.textHeightMultiplier;
        set => this.SetProperty(ref this.textHeightMultiplier, value ?? string.Empty);
    }

    public string LayerName
    {
        get => this.layerName;
        set => this.SetProperty(ref this.layerName, value ?? string.Empty);
    }

    public string LabelFormat
    {
        get => this.labelFormat;
        set => this.SetProperty(ref this.labelFormat, value ?? string.Empty);
    }

    public string SelectedTextStyle
    {
        get => this.selectedTextStyle;
        set => this.SetProperty(ref this.selectedTextStyle, value ?? string.Empty);
    }

    public bool LabelSelectedOnly
    {
        get => this.labelSelectedOnly;
        set => this.SetProperty(ref this.labelSelectedOnly, value);
    }

    public bool UseDoubleSpace
    {
        get => this.useDoubleSpace;
        set
        {
            // Switching double spacing on upgrades the plain "DEC" format to "DEC~~"; any other
            // custom format is left alone, and switching it off does not revert anything here.
            if (this.SetProperty(ref this.useDoubleSpace, value) && value && this.LabelFormat == "DEC")
            {
                this.LabelFormat = "DEC~~";
            }
        }
    }

    public string SelectedHorizontalAlignment
    {
        get => this.selectedHorizontalAlignment;
        set => this.SetProperty(ref this.selectedHorizontalAlignment, value ?? "Left");
    }

    public string SelectedVerticalAlignment
    {
        get => this.selectedVerticalAlignment;
        set => this.SetProperty(ref this.selectedVerticalAlignment, value ?? "Baseline");
    }

    public string StatusText
    {
        get => this.statusText;
        set => this.SetProperty(ref this.statusText, value ?? string.Empty);
    }

    /// <summary>
    /// Computed on each read from the drawing's current selection.
    /// </summary>
    public string SelectionSummary => $"{this.drawing.Selection.SelectedEntities.Count} entity(ies) selected";

    private void SetSelectionMode(BlockParcelLabelMode value)
    {
        // An unchanged mode returns early so no status text or property notifications are raised.
        if (this.selectionMode == value)
        {
            return;
        }

        this.selectionMode = value;
        // Going back to automatic mode undoes the "DEC~~" format only when double spacing is off;
        // with double spacing on, the "DEC~~" format stays.
        if (this.selectionMode == BlockParcelLabelMode.Off && this.LabelFormat == "DEC~~" && this.UseDoubleSpace == false)
        {
            this.LabelFormat = "DEC";
        }

        this.StatusText = this.selectionMode == BlockParcelLabelMode.Off
            ? "Click OK to place the label."
            : "Enter a parcel number, then click OK to place the label.";
        this.OnPropertyChanged(nameof(this.IsAutomatic));
        this.OnPropertyChanged(nameof(this.IsManual));
        this.OnPropertyChanged(nameof(this.IsManualFieldsEnabled));
    }

    /// <summary>
    /// Checks run in a fixed order and only the first failure is reported, for example a blank
    /// StartingBlockNumber stops here even if the multiplier is also bad.
    /// </summary>
    private void Apply()
    {
        // Invariant culture with NumberStyles.Integer accepts "12" or " 12" but rejects "1.0", "0"
        // and "-3".
        if (!int.TryParse(this.StartingBlockNumber.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out int startingBlockNumber) || startingBlockNumber <= 0)
        {
            this.StatusText = "Starting Block Number must be a positive whole number.";
            return;
        }

        // Invariant parsing means "1.5" is accepted and "1,5" is rejected, whatever the user's
        // locale is.
        if (!float.TryParse(this.TextHeightMultiplier.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out float textHeightMultiplier) || textHeightMultiplier <= 0f)
        {
            this.StatusText = "Text Height Multiplier must be a positive number.";
            return;
        }

        if (string.IsNullOrWhiteSpace(this.LayerName))
        {
            this.StatusText = "Layer name is required.";
            return;
        }

        // A blank format falls back to whichever of the two presets matches the double-space
        // choice, for example "DEC~~" when UseDoubleSpace is true.
        string labelFormat = string.IsNullOrWhiteSpace(this.LabelFormat)
            ? this.UseDoubleSpace ? "DEC~~" : "DEC"
            : this.LabelFormat.Trim();

        // Alignment strings are passed through as they stand, and ParcelNumber is passed as
        // entered, trimmed, in either mode.
        LabelBlockParcelOptions result = new(
            Mode: this.selectionMode,
            StartingBlockNumber: startingBlockNumber,
            ParcelNumber: this.ParcelNumber.Trim(),
            TextHeightMultiplier: textHeightMultiplier,
            LayerName: this.LayerName.Trim(),
            TextStyleName: string.IsNullOrWhiteSpace(this.SelectedTextStyle) ? "Standard" : this.SelectedTextStyle.Trim(),
            LabelFormat: labelFormat,
            LabelSelectedOnly: this.LabelSelectedOnly,
            UseDoubleSpace: this.UseDoubleSpace,
            HorizontalAlignment: this.SelectedHorizontalAlignment,
            VerticalAlignment: this.SelectedVerticalAlignment);

        // The dialog action is always Summary from this dialog. ParcelNumber is passed through
        // even when empty.
        this.closeRequested?.Invoke(new LabelBlockParcelDialogResult(LabelBlockParcelDialogAction.Summary, result));
    }

    private void Cancel()
    {
        // A null result tells the listener the dialog was dismissed without options.
        this.closeRequested?.Invoke(null);
    }
}
