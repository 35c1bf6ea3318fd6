using System;
using System.Collections.Generic;
using System.Windows.Input;
using App.Validation;
using GalriNor.App.Helpers;

namespace GalriNor.App.ViewModels;

/// <summary>
/// Drives the cross-section settings modal.
/// </summary>
public sealed class CrossSectionSettingsDialogViewModel : ViewModelBase
{
    private readonly CrossSectionConfigStore _persistenceService;

    private string _distanceTitle = string.Empty;
    private string _elevationTitle = string.Empty;

    private string _sectionTitle = string.Empty;
    private string _datumLabel = string.Empty;

    private string _textStyleName = string.Empty;
    private string _stationText = string.Empty;

    private string _kmSeparator = string.Empty;
    private string _statusText = CrossSectionSettingsTexts.Get("Vp_Radio_Centre");

    private int _style;
    private int _distanceLabelOrientation;
    private int _elevationLabelOrientation;
    private decimal _verticalGridSpacing;
    private decimal _horizontalGridSpacing;
    private decimal _distanceLabelInterval;
    private decimal _elevationLabelInterval;
    private decimal _datumElevation;
    private int _distanceDecimalPlaces;
    private int _elevationDecimalPlaces;
    private decimal _textHeight;
    private int _tickStyle;
    private decimal _tickLabelOffset;
    private Action<bool>? _requestClose;

    /// <summary>
    /// Raised when the dialog should close with a true save or false cancel
    /// result.
    /// </summary>
    public event Action<bool>? RequestClose
    {
        // The event wraps a private delegate field so Save and Cancel can invoke it directly. With
        // no subscribers, the null-conditional invoke does nothing.
        add => _requestClose += value;
        remove => _requestClose -= value;
    }

    /// <summary>
    /// Initializes settings used by the modal cross-section dialog.
    /// </summary>
    public CrossSectionSettingsDialogViewModel(CrossSectionConfigStore? persistenceService = null)
    {
        // When no store is passed in, the view model creates and owns its own store instance.
        // Passing one in lets callers share a store or substitute their own.
        _persistenceService = persistenceService ?? new CrossSectionConfigStore();
        // Settings are loaded before the commands exist, so property-change notifications raised
        // during loading never reach a command.
        LoadFromSettings(_persistenceService.Load());
        SaveCommand = new RelayCommand(Save);
        CancelCommand = new RelayCommand(Cancel);
    }

    /// <summary>
    /// Exposes the fixed label-style list.
    /// </summary>
    public IReadOnlyList<string> LabelStyles { get; } = [CrossSectionSettingsTexts.Get("Vp_Radio_Centre"), CrossSectionSettingsTexts.Get("Vp_Radio_Side")];
    /// <summary>
    /// Exposes the fixed label-orientation list.
    /// </summary>
    public IReadOnlyList<string> Orientations { get; } = [CrossSectionSettingsTexts.Get("Up"), CrossSectionSettingsTexts.Get("Down")];
    /// <summary>
    /// Exposes the fixed tick-style list.
    /// </summary>
    public IReadOnlyList<string> TickStyles { get; } = [CrossSectionSettingsTexts.Get("Inner"), CrossSectionSettingsTexts.Get("Outer")];
    /// <summary>
    /// Command that applies validated cross-section settings.
    /// </summary>
    public ICommand SaveCommand { get; }
    /// <summary>
    /// Command that cancels the cross-section settings modal.
    /// </summary>
    public ICommand CancelCommand { get; }
    /// <summary>
    /// Gets or sets the grid label style.
    /// </summary>
    public int Style { get => _style; set => SetProperty(ref _style, Math.Clamp(value, 0, LabelStyles.Count - 1), nameof(Style)); }
    /// <summary>
    /// Gets or sets the distance-label orientation.
    /// </summary>
    public int DistanceLabelOrientation { get => _distanceLabelOrientation; set => SetProperty(ref _distanceLabelOrientation, Math.Clamp(value, 0, Orientations.Count - 1), nameof(DistanceLabelOrientation)); }
    /// <summary>
    /// Gets or sets the elevation-label orientation.
    /// </summary>
    public int ElevationLabelOrientation { get => _elevationLabelOrientation; set => SetProperty(ref _elevationLabelOrientation, Math.Clamp(value, 0, Orientations.Count - 1), nameof(ElevationLabelOrientation)); }
    /// <summary>
    /// Gets or sets the vertical grid spacing.
    /// </summary>
    public decimal VerticalGridSpacing { get => _verticalGridSpacing; set => SetProperty(ref _verticalGridSpacing, value, nameof(VerticalGridSpacing)); }
    /// <summary>
    /// Gets or sets the horizontal grid spacing.
    /// </summary>
    public decimal HorizontalGridSpacing { get => _horizontalGridSpacing; set => SetProperty(ref _horizontalGridSpacing, value, nameof(HorizontalGridSpacing)); }
    /// <summary>
    /// Gets or sets the distance-label chainage interval.
    /// </summary>
    public decimal DistanceLabelInterval { get => _distanceLabelInterval; set => SetProperty(ref _distanceLabelInterval, value, nameof(DistanceLabelInterval)); }
    /// <summary>
    /// Gets or sets the elevation-label spacing.
    /// </summary>
    public decimal ElevationLabelInterval { get => _elevationLabelInterval; set => SetProperty(ref _elevationLabelInterval, value, nameof(ElevationLabelInterval)); }
    /// <summary>
    /// Gets or sets the distance-axis title.
    /// </summary>
    public string DistanceTitle { get => _distanceTitle; set => SetProperty(ref _distanceTitle, value, nameof(DistanceTitle)); }
    /// <summary>
    /// Gets or sets the elevation-axis title.
    /// </summary>
    public string ElevationTitle { get => _elevationTitle; set => SetProperty(ref _elevationTitle, value, nameof(ElevationTitle)); }
    /// <summary>
    /// Gets or sets the section title.
    /// </summary>
    public string SectionTitle { get => _sectionTitle; set => SetProperty(ref _sectionTitle, value, nameof(SectionTitle)); }
    /// <summary>
    /// Gets or sets the datum elevation.
    /// </summary>
    public decimal DatumElevation { get => _datumElevation; set => SetProperty(ref _datumElevation, value, nameof(DatumElevation)); }
    /// <summary>
    /// Gets or sets the datum label.
    /// </summary>
    public string DatumLabel { get => _datumLabel; set => SetProperty(ref _datumLabel, value, nameof(DatumLabel)); }
    /// <summary>
    /// Gets or sets the distance decimal places.
    /// </summary>
    public int DistanceDecimalPlaces { get => _distanceDecimalPlaces; set => SetProperty(ref _distanceDecimalPlaces, Math.Clamp(value, 0, 8), nameof(DistanceDecimalPlaces)); }
    /// <summary>
    /// Gets or sets the elevation decimal places.
    /// </summary>
    public int ElevationDecimalPlaces { get => _elevationDecimalPlaces; set => SetProperty(ref _elevationDecimalPlaces, Math.Clamp(value, 0, 8), nameof(ElevationDecimalPlaces)); }
    /// <summary>
    /// Gets or sets the text style used for section labels.
    /// </summary>
    public string TextStyleName { get => _textStyleName; set => SetProperty(ref _textStyleName, value, nameof(TextStyleName)); }
    /// <summary>
    /// Gets or sets the text height.
    /// </summary>
    public decimal TextHeight { get => _textHeight; set => SetProperty(ref _textHeight, value, nameof(TextHeight)); }
    /// <summary>
    /// Gets or sets the axis tick style.
    /// </summary>
    public int TickStyle { get => _tickStyle; set => SetProperty(ref _tickStyle, Math.Clamp(value, 0, TickStyles.Count - 1), nameof(TickStyle)); }
    /// <summary>
    /// Gets or sets the spacing between ticks and labels.
    /// </summary>
    public decimal TickLabelOffset { get => _tickLabelOffset; set => SetProperty(ref _tickLabelOffset, value, nameof(TickLabelOffset)); }
    /// <summary>
    /// Gets or sets the fallback station text.
    /// </summary>
    public string StationText { get => _stationText; set => SetProperty(ref _stationText, value, nameof(StationText)); }
    /// <summary>
    /// Gets or sets the kilometre separator used by chainage labels.
    /// </summary>
    public string KMSeparator { get => _kmSeparator; set => SetProperty(ref _kmSeparator, value, nameof(KMSeparator)); }
    /// <summary>
    /// Gets the dialog validation status for binding.
    /// </summary>
    public string StatusText { get => _statusText; private set => SetProperty(ref _statusText, value, nameof(StatusText)); }

    private void LoadFromSettings(Models.Survey.CrossSectionConfig settings)
    {
        // Assigning through the properties rather than the fields applies their clamps to stored
        // values. For example, a saved Style of 5 loads as 1, and a saved DistanceDecimalPlaces of
        // 12 loads as 8.
        Style = settings.Style;
        DistanceLabelOrientation = settings.DistanceLabelOrientation;
        ElevationLabelOrientation = settings.ElevationLabelOrientation;
        // Convert.ToDecimal throws OverflowException when the stored double is NaN, infinite or
        // outside the decimal range, and that exception escapes the constructor. In-range values
        // may lose precision beyond decimal's significant digits.
        VerticalGridSpacing = Convert.ToDecimal(settings.VerticalGridSpacing);
        HorizontalGridSpacing = Convert.ToDecimal(settings.HorizontalGridSpacing);
        DistanceLabelInterval = Convert.ToDecimal(settings.DistanceLabelInterval);
        ElevationLabelInterval = Convert.ToDecimal(settings.ElevationLabelInterval);
        DistanceTitle = settings.DistanceTitle;
        ElevationTitle = settings.ElevationTitle;
        SectionTitle = settings.SectionTitle;
        DatumElevation = Convert.ToDecimal(settings.DatumElevation);
        DatumLabel = settings.DatumLabel;
        DistanceDecimalPlaces = settings.DistanceDecimalPlaces;
        ElevationDecimalPlaces = settings.ElevationDecimalPlaces;
        TextStyleName = settings.TextStyleName;
        TextHeight = Convert.ToDecimal(settings.TextHeight);
        TickStyle = settings.TickStyle;
        TickLabelOffset = Convert.ToDecimal(settings.TickLabelOffset);
        StationText = settings.StationText;
        KMSeparator = settings.KMSeparator;
    }

    private void Save()
    {
        // Only these five values must be strictly positive, so a zero or negative grid spacing,
        // label interval or text height blocks the whole save. DatumElevation and TickLabelOffset
        // are not checked here and may be zero or negative. For example, a HorizontalGridSpacing
        // of 0 stops the save while a DatumElevation of -5 passes.
        if (HorizontalGridSpacing <= 0m
            || VerticalGridSpacing <= 0m
            || DistanceLabelInterval <= 0m
            || ElevationLabelInterval <= 0m
            || TextHeight <= 0m)
        {
            // On failure the dialog stays open and nothing is persisted. The message is bound
            // through StatusText so the user can correct the value and press Save again.
            StatusText = CrossSectionSettingsTexts.Get("Cross_Settings_Validation_PositiveNumbers");
            return;
        }

        // Blank or whitespace-only texts are replaced with translated defaults, and any other text
        // is trimmed. For example, "  Offset " is stored as "Offset", while "   " becomes the
        // ChainageAxisDefault text. Decimal values go back to double for storage.
        var settings = new Models.Survey.CrossSectionConfig
        {
            Style = Style,
            DistanceLabelOrientation = DistanceLabelOrientation,
            ElevationLabelOrientation = ElevationLabelOrientation,
            VerticalGridSpacing = Convert.ToDouble(VerticalGridSpacing),
            HorizontalGridSpacing = Convert.ToDouble(HorizontalGridSpacing),
            DistanceLabelInterval = Convert.ToDouble(DistanceLabelInterval),
            ElevationLabelInterval = Convert.ToDouble(ElevationLabelInterval),
            DistanceTitle = string.IsNullOrWhiteSpace(DistanceTitle) ? CrossSectionSettingsTexts.Get("ChainageAxisDefault") : DistanceTitle.Trim(),
            ElevationTitle = string.IsNullOrWhiteSpace(ElevationTitle) ? CrossSectionSettingsTexts.Get("ElevationAxisDefault") : ElevationTitle.Trim(),
            SectionTitle = string.IsNullOrWhiteSpace(SectionTitle) ? CrossSectionSettingsTexts.Get("CrossSectionDefaultTitle") : SectionTitle.Trim(),
            DatumElevation = Convert.ToDouble(DatumElevation),
            DatumLabel = string.IsNullOrWhiteSpace(DatumLabel) ? CrossSectionSettingsTexts.Get("DatumLabel") : DatumLabel.Trim(),
            DistanceDecimalPlaces = DistanceDecimalPlaces,
            ElevationDecimalPlaces = ElevationDecimalPlaces,
            TextStyleName = string.IsNullOrWhiteSpace(TextStyleName) ? CrossSectionSettingsTexts.Get("TextStyle") : TextStyleName.Trim(),
            TextHeight = Convert.ToDouble(TextHeight),
            TickStyle = TickStyle,
            TickLabelOffset = Convert.ToDouble(TickLabelOffset),
            StationText = string.IsNullOrWhiteSpace(StationText) ? CrossSectionSettingsTexts.Get("CrossSectionStationText") : StationText.Trim(),
            KMSeparator = string.IsNullOrWhiteSpace(KMSeparator) ? CrossSectionSettingsTexts.Get("DefaultKMSeparator") : KMSeparator.Trim()
        };

        // The store is written before RequestClose fires, so any listener reacting to a true
        // result can rely on the new settings already being saved. If Save throws, the close event
        // is never raised.
        _persistenceService.Save(settings);
        // A true result is sent only after validation passed and the store was written.
        _requestClose?.Invoke(true);
    }

    /// <summary>
    /// This parameter-taking overload matches the command delegate shape, and the command parameter
    /// is ignored.
    /// </summary>
    private void Save(object? _)
    {
        Save();
    }

    /// <summary>
    /// Cancel discards every edit without touching the store. The values on disk stay as they were
    /// at load time.
    /// </summary>
    private void Cancel(object? _)
    {
        // A false result tells the host the dialog closed without saving.
        _requestClose?.Invoke(false);
    }
}
