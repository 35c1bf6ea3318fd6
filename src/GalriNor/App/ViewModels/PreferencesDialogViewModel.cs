using System;
using System.Collections.Generic;
using System.Text;
using System.Threading.Tasks;
using Localization;

namespace GalriNor.App.ViewModels;

/// <summary>
/// Preferences dialog: edits the drawing's preference values (plot scale, title block, field
/// notes cover, output precisions and default factors), each stored under its preference key.
/// Keys the dialog does not show pass through BuildValues unchanged.
/// </summary>
public sealed class PreferencesDialogViewModel : ViewModelBase
{
    private readonly Dictionary<string, string> _initialValues;
    private readonly Dictionary<string, string> _values;
    private PreferencesPage _selectedPage = PreferencesPage.PlottingScale;
    private string _pickStatus = string.Empty;
    private string _pickedCenterX = string.Empty;
    private string _pickedCenterY = string.Empty;

    public PreferencesDialogViewModel(IReadOnlyDictionary<string, string>? values)
    {
        // Keys are case-insensitive. If the incoming values hold keys that differ only in case,
        // the last one wins.
        _initialValues = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        if (values is not null)
        {
            foreach (var pair in values)
                _initialValues[pair.Key] = pair.Value;
        }

        // A separate working copy, so ResetToDefaults can restore the opening values.
        _values = new Dictionary<string, string>(_initialValues, StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Runs the drawing pick that measures a plot scale; set by the host before the dialog opens.
    /// </summary>
    public Func<PreferencesPlotScalePickMode, Task<PreferencesPlotScalePickResult>>? PlotScalePicker { get; set; }

    public PreferencesPage SelectedPage
    {
        get => _selectedPage;
        private set
        {
            // The page flags depend only on SelectedPage, so they are raised only when it really
            // changes.
            if (SetProperty(ref _selectedPage, value))
            {
                OnPropertyChanged(nameof(IsPlottingScalePage));
                OnPropertyChanged(nameof(IsTitleBlockFormsPage));
                OnPropertyChanged(nameof(IsOutputPrecisionPage));
                OnPropertyChanged(nameof(IsDefaultFactorsPage));
                OnPropertyChanged(nameof(IsTableOptionsPage));
            }
        }
    }

    public bool IsPlottingScalePage => SelectedPage == PreferencesPage.PlottingScale;

    public bool IsTitleBlockFormsPage => SelectedPage == PreferencesPage.TitleBlockForms;

    public bool IsOutputPrecisionPage => SelectedPage == PreferencesPage.OutputPrecision;

    public bool IsDefaultFactorsPage => SelectedPage == PreferencesPage.DefaultFactors;

    public bool IsTableOptionsPage => SelectedPage == PreferencesPage.TableOptions;

    public string PlotScale
    {
        get => Get(StringTable.DrawingScaleKey());
        set => Set(StringTable.DrawingScaleKey(), value);
    }

    public string PaperSize
    {
        get => Get(StringTable.TitleBlockNameKey());
        set => Set(StringTable.TitleBlockNameKey(), value);
    }

    public string FnCover
    {
        get => Get(StringTable.FieldNotesCoverKey());
        set => Set(StringTable.FieldNotesCoverKey(), value);
    }

    public string PrecLinear
    {
        get => Get(StringTable.LinearPrecisionKey());
        set => Set(StringTable.LinearPrecisionKey(), value);
    }

    public string PrecCoordinate
    {
        get => Get(StringTable.CoordinatePrecisionKey());
        set => Set(StringTable.CoordinatePrecisionKey(), value);
    }

    public string PrecArea
    {
        get => Get(StringTable.AreaPrecisionKey());
        set => Set(StringTable.AreaPrecisionKey(), value);
    }

    public string LotNo
    {
        get => Get(StringTable.LotNoFactorKey());
        set => Set(StringTable.LotNoFactorKey(), value);
    }

    public string AdjLot
    {
        get => Get(StringTable.AdjoiningLotFactorKey());
        set => Set(StringTable.AdjoiningLotFactorKey(), value);
    }

    public string Area
    {
        get => Get(StringTable.AreaFactorKey());
        set => Set(StringTable.AreaFactorKey(), value);
    }

    public string MonSize
    {
        get => Get(StringTable.MonumentSizeKey());
        set => Set(StringTable.MonumentSizeKey(), value);
    }

    public string Distance
    {
        get => Get(StringTable.OffsetDistanceKey());
        set => Set(StringTable.OffsetDistanceKey(), value);
    }

    /// <summary>
    /// The message of the last plot scale pick.
    /// </summary>
    public string PickStatus
    {
        get => _pickStatus;
        private set => SetProperty(ref _pickStatus, value);
    }

    public string PickedCenterX => _pickedCenterX;

    public string PickedCenterY => _pickedCenterY;

    public bool HasPickedCenter => _pickedCenterX.Length > 0 && _pickedCenterY.Length > 0;

    /// <summary>
    /// Enum.TryParse also accepts numeric text such as "99" that names no member, and IsDefined
    /// rejects it. A null or blank tag fails.
    /// </summary>
    public static bool TryParsePage(string? tag, out PreferencesPage page)
        => Enum.TryParse(tag?.Trim(), ignoreCase: true, out page) && Enum.IsDefined(page);

    public void NavigatePage(PreferencesPage page) => SelectedPage = page;

    /// <summary>
    /// Tells the view that values set from outside (a restored workflow state or a pick) changed.
    /// </summary>
    public void NotifyPickedStateChanged()
    {
        OnPropertyChanged(nameof(PlotScale));
        OnPropertyChanged(nameof(PaperSize));
        OnPropertyChanged(nameof(FnCover));
        OnPropertyChanged(nameof(PrecLinear));
        OnPropertyChanged(nameof(PrecCoordinate));
        OnPropertyChanged(nameof(PrecArea));
        OnPropertyChanged(nameof(LotNo));
        OnPropertyChanged(nameof(AdjLot));
        OnPropertyChanged(nameof(Area));
        OnPropertyChanged(nameof(MonSize));
        OnPropertyChanged(nameof(Distance));
        OnPropertyChanged(nameof(PickedCenterX));
        OnPropertyChanged(nameof(PickedCenterY));
        OnPropertyChanged(nameof(HasPickedCenter));
    }

    /// <summary>
    /// Runs the host's picker; null when no picker is set or the pick gave nothing back.
    /// </summary>
    public async Task<PreferencesPlotScalePickResult?> InvokePlotScalePicker(PreferencesPlotScalePickMode mode)
    {
        if (PlotScalePicker is null)
            return null;
        return await PlotScalePicker(mode);
    }

    /// <summary>
    /// A successful pick sets the plot scale and the picked centre; every pick shows its message.
    /// </summary>
    public void ApplyPlotScalePick(PreferencesPlotScalePickResult? result)
    {
        // No picker or no result leaves the status and values untouched.
        if (result is null)
            return;

        // The message is shown even for a failed pick, which keeps the previous scale and centre.
        PickStatus = result.Message ?? string.Empty;
        if (!result.Success)
            return;

        // A successful pick with a blank scale keeps the current scale but still replaces the
        // centre.
        if (!string.IsNullOrWhiteSpace(result.PlotScale))
            PlotScale = result.PlotScale.Trim();
        // The centre fields are set without notifications. The call below raises them, and
        // HasPickedCenter needs both X and Y non-empty.
        _pickedCenterX = result.CenterX?.Trim() ?? string.Empty;
        _pickedCenterY = result.CenterY?.Trim() ?? string.Empty;
        NotifyPickedStateChanged();
    }

    public async Task PickPlotScaleAsync(PreferencesPlotScalePickMode mode)
        => ApplyPlotScalePick(await InvokePlotScalePicker(mode));

    /// <summary>
    /// Puts back the values the dialog was opened with.
    /// </summary>
    public void ResetToDefaults()
    {
        // Clearing first also drops any key added since opening, so the set of keys matches the
        // opening one exactly.
        _values.Clear();
        foreach (var pair in _initialValues)
            _values[pair.Key] = pair.Value;
        _pickedCenterX = string.Empty;
        _pickedCenterY = string.Empty;
        PickStatus = string.Empty;
        NotifyPickedStateChanged();
    }

    /// <summary>
    /// Returns a copy, so later edits by the caller do not reach the dialog.
    /// </summary>
    public Dictionary<string, string> BuildValues()
        => new(_values, StringComparer.OrdinalIgnoreCase);

    public string BuildSummaryText()
    {
        var text = new StringBuilder();
        AppendLine(text, nameof(PlotScale), PlotScale);
        AppendLine(text, nameof(PaperSize), PaperSize);
        AppendLine(text, nameof(FnCover), FnCover);
        AppendLine(text, nameof(PrecLinear), PrecLinear);
        AppendLine(text, nameof(PrecCoordinate), PrecCoordinate);
        AppendLine(text, nameof(PrecArea), PrecArea);
        AppendLine(text, nameof(LotNo), LotNo);
        AppendLine(text, nameof(AdjLot), AdjLot);
        AppendLine(text, nameof(Area), Area);
        AppendLine(text, nameof(MonSize), MonSize);
        AppendLine(text, nameof(Distance), Distance);
        // Removes the line break left after the last entry.
        return text.ToString().TrimEnd();
    }

    private static void AppendLine(StringBuilder text, string name, string value)
        => text.Append(name).Append(": ").AppendLine(value);

    /// <summary>
    /// A missing key and a stored null both read as an empty string.
    /// </summary>
    private string Get(string key)
        => _values.TryGetValue(key, out var value) ? value ?? string.Empty : string.Empty;

    /// <summary>
    /// CallerMemberName supplies the notified property name, so Set must be called from the setter
    /// of the property it backs.
    /// </summary>
    private void Set(string key, string? value, [System.Runtime.CompilerServices.CallerMemberName] string? propertyName = null)
    {
        // Null is stored as an empty string, so setting null on a missing key adds an empty entry
        // and notifies.
        value ??= string.Empty;
        // An ordinal comparison means a change only in letter case counts as a change.
        if (_values.TryGetValue(key, out var current) && string.Equals(current, value, StringComparison.Ordinal))
            return;
        _values[key] = value;
        OnPropertyChanged(propertyName);
    }
}
