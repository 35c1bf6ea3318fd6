/*
 * A modal window for editing one survey info record across six tabbed panels. Edits go into a
 * working record held in _original; it starts as a clone of the caller's record and is replaced by
 * Reset and by opening a file. Before each button action, text typed into the controls is copied
 * back into that record; child dialogs then fill in more fields, and the controls are refreshed by
 * rebinding DataContext. Picking an area hides this window while a provider supplied by the caller
 * runs, and raises CanvasInputBlockChanged around it. OK checks the dates and returns the working
 * record; Cancel returns null; on Android, closing goes through RequestClose instead of Close.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Collections;
using Subdivision;
using GalriNor.App.Controls;
using GalriNor.App.Models;
using GalriNor.App.Models.Survey;

namespace GalriNor.App.Views;

public partial class SurveyInfoDialog : Window
{
    /// <summary>
    /// The working record that every handler reads and writes. It is not readonly because Reset and
    /// OpenInfo replace it.
    /// </summary>
    private SurveyInfoRecord _original;
    /// <summary>
    /// Never null after construction: without a provider, it yields null, which the area handlers
    /// treat as "no area selected".
    /// </summary>
    private readonly Func<Task<double?>> _selectedAreaProvider;
    /// <summary>
    /// This and the next three actions fall back to no-ops, so their buttons can be wired up
    /// without checks.
    /// </summary>
    private readonly Func<Window, Task> _geodeticEngineerAction;
    private readonly Func<Window, Task> _approvingSignatoryAction;
    private readonly Func<Window, Task> _darSignatoryAction;
    private readonly Func<Window, Task> _customAttributesAction;
    private SurveyInfoRecord _result;

    /// <summary>
    /// Stays null until OK or Cancel. Cancel sets it to null; OK sets it to the working record.
    /// </summary>
    public SurveyInfoRecord Result
    {
        get => _result;
        private set => _result = value;
    }

    /// <summary>
    /// Raised with false just before the window hides so an area can be picked, and with true once
    /// the window is shown again.
    /// </summary>
    public event Action<bool> CanvasInputBlockChanged;
    /// <summary>
    /// Raised only on Android, in place of Window.Close, carrying the same result that Close would
    /// have been given.
    /// </summary>
    public event Action<SurveyInfoRecord> RequestClose;

    /// <summary>
    /// Opens with a blank record and no providers, so area selection and the signatory actions do
    /// nothing.
    /// </summary>
    public SurveyInfoDialog()
        : this(new SurveyInfoRecord())
    {
    }

    public SurveyInfoDialog(SurveyInfoRecord info)
        : this(info, null, null, null, null, null)
    {
    }

    /// <summary>
    /// The order matters here: InitializeComponent must run before any named control is used.
    /// Defaults are filled into the combo fields before DataContext is set, so the bindings see
    /// them. ApplySelectionState runs last, once RegStatusComboBox has its items.
    /// </summary>
    public SurveyInfoDialog(
        SurveyInfoRecord info,
        Func<Task<double?>> selectedAreaProvider,
        Func<Window, Task> geodeticEngineerAction = null,
        Func<Window, Task> approvingSignatoryAction = null,
        Func<Window, Task> darSignatoryAction = null,
        Func<Window, Task> customAttributesAction = null)
    {
        InitializeComponent(true);
        _original = info.CloneRecord();
        _selectedAreaProvider = selectedAreaProvider ?? (() => Task.FromResult<double?>(null));
        _geodeticEngineerAction = geodeticEngineerAction ?? (_ => Task.CompletedTask);
        _approvingSignatoryAction = approvingSignatoryAction ?? (_ => Task.CompletedTask);
        _darSignatoryAction = darSignatoryAction ?? (_ => Task.CompletedTask);
        _customAttributesAction = customAttributesAction ?? (_ => Task.CompletedTask);
        NormalizeLegacyComboValues(_original);
        DataContext = _original;
        InitializeCombos();
        SelectTab(MotherLotTabButton);
        ApplySelectionState();
    }

    /// <summary>
    /// Each combo gets the same option list that NormalizeLegacyComboValues uses for its field, so
    /// a defaulted value is always one of the combo's items.
    /// </summary>
    private void InitializeCombos()
    {
        LandUseComboBox.ItemsSource = SurveyInfoOptions.SecondaryOptions;
        LandCondComboBox.ItemsSource = SurveyInfoOptions.ExtraOptions;
        SurveyClassificationComboBox.ItemsSource = SurveyInfoOptions.MainOptions;
        RegStatusComboBox.ItemsSource = SurveyInfoOptions.PairedOptions;
    }

    private static void NormalizeLegacyComboValues(SurveyInfoRecord info)
    {
        info.LandUse = NormalizeLegacyComboValue(info.LandUse, SurveyInfoOptions.SecondaryOptions);
        info.LandCond = NormalizeLegacyComboValue(info.LandCond, SurveyInfoOptions.ExtraOptions);
        info.SurveyClassification = NormalizeLegacyComboValue(info.SurveyClassification, SurveyInfoOptions.MainOptions);
        info.RegStatus = NormalizeLegacyComboValue(info.RegStatus, SurveyInfoOptions.PairedOptions);
    }

    /// <summary>
    /// A blank value becomes the first option; for example, "  " with options [A, B] becomes A. A
    /// non-blank value is kept even if it is not in the list, and an empty list leaves the blank
    /// value as it is.
    /// </summary>
    private static string NormalizeLegacyComboValue(string currentValue, IReadOnlyList<string> options)
    {
        return string.IsNullOrWhiteSpace(currentValue) && options.Count > 0
            ? options[0]
            : currentValue;
    }

    /// <summary>
    /// Shared by all six tab buttons; the sender picks the tab.
    /// </summary>
    private void NavButton_OnClick(object sender, RoutedEventArgs e)
    {
        if (sender is not Button button) return;
        SelectTab(button);
    }

    /// <summary>
    /// Marks the active button with the outline style class and shows only its panel. A button that
    /// is not one of the six hides every panel.
    /// </summary>
    private void SelectTab(Button activeButton)
    {
        MotherLotTabButton.Classes.Set("SelectedOutlineButton", activeButton == MotherLotTabButton);
        SurveyTabButton.Classes.Set("SelectedOutlineButton", activeButton == SurveyTabButton);
        TiePointTabButton.Classes.Set("SelectedOutlineButton", activeButton == TiePointTabButton);
        PatentTabButton.Classes.Set("SelectedOutlineButton", activeButton == PatentTabButton);
        RegistrationTabButton.Classes.Set("SelectedOutlineButton", activeButton == RegistrationTabButton);
        ReportTabButton.Classes.Set("SelectedOutlineButton", activeButton == ReportTabButton);

        MotherLotPanel.IsVisible = activeButton == MotherLotTabButton;
        SurveyPanel.IsVisible = activeButton == SurveyTabButton;
        TiePointPanel.IsVisible = activeButton == TiePointTabButton;
        PatentPanel.IsVisible = activeButton == PatentTabButton;
        RegistrationPanel.IsVisible = activeButton == RegistrationTabButton;
        ReportPanel.IsVisible = activeButton == ReportTabButton;
    }

    /// <summary>
    /// Replaces the working record with a new blank one instead of clearing fields, then rebinds it
    /// and re-evaluates which panels are enabled.
    /// </summary>
    private void Reset_OnClick(object sender, RoutedEventArgs e)
    {
        _original = new SurveyInfoRecord();
        ApplyValuesToControls();
        ApplySelectionState();
    }

    private void Cancel_OnClick(object sender, RoutedEventArgs e)
    {
        Result = null;
        CloseWithResult(null);
    }

    /// <summary>
    /// Control values are copied first, so validation sees dates typed but not yet bound. If any
    /// date is invalid, the window stays open with the message shown.
    /// </summary>
    private void Ok_OnClick(object sender, RoutedEventArgs e)
    {
        ApplyControlValues();
        if (!ValidateDates()) return;

        Result = _original;
        CloseWithResult(_original);
    }

    private void CloseWithResult(SurveyInfoRecord result)
    {
        // On Android this window is not closed here; whoever handles RequestClose must close it.
        if (OperatingSystem.IsAndroid())
        {
            RequestClose?.Invoke(result);
            return;
        }

        Close(result);
    }

    private void SurveyCategoryCombo_OnSelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        ApplySelectionState();
    }

    /// <summary>
    /// Uses the combo's current selection, falling back to the record's RegStatus when nothing is
    /// selected. "REPUBLIC ACT SURVEY" disables the report panel. "PATENT" disables the
    /// registration panel but keeps RegStatusComboBox enabled, so the user can still change the
    /// category back. The comparisons ignore case.
    /// </summary>
    private void ApplySelectionState()
    {
        var surveyCategory = RegStatusComboBox.SelectedItem as string ?? _original.RegStatus;
        SetEnabled(ReportPanel, !surveyCategory.Equals("REPUBLIC ACT SURVEY", StringComparison.OrdinalIgnoreCase));
        SetEnabled(RegistrationPanel, !surveyCategory.Equals("PATENT", StringComparison.OrdinalIgnoreCase), RegStatusComboBox);
    }

    /// <summary>
    /// Only direct Control children of the panel change; controls nested deeper follow their
    /// parent's IsEnabled. The except control is forced to enabled whatever the flag says.
    /// </summary>
    private static void SetEnabled(Panel panel, bool enabled, Control except = null)
    {
        foreach (var child in panel.Children.OfType<Control>())
        {
            if (ReferenceEquals(child, except))
                child.IsEnabled = true;
            else
                child.IsEnabled = enabled;
        }
    }

    /// <summary>
    /// Copying the controls first lets the child dialog see current edits, and keeps the later
    /// rebind from discarding typed text. A null result means the dialog was cancelled.
    /// </summary>
    private async void GeographicLocation_OnClick(object sender, RoutedEventArgs e)
    {
        ApplyControlValues();
        var dialog = new GeographicLocationDialog(_original);
        var result = await ShowChildDialogAsync<SurveyLocationSelection>(dialog);
        if (result == null) return;

        _original.RegionMotherLot = result.Region;
        _original.ProvinceMotherLot = result.Province;
        _original.MunicipalityMotherLot = result.MunCity;
        _original.BrgyMotherLot = result.Brgy;
        _original.IslandMotherLot = result.Island;
        _original.BrgyCodeMotherLot = result.BrgyCode;
        _original.RegCodeMotherLot = result.RegionCode;
        _original.ProvCodeMotherLot = result.ProvCode;
        _original.MunCityCodeMotherLot = result.MunCityCode;
        // BarangayId is filled from the barangay code, not from a separate id.
        _original.BarangayId = result.BrgyCode;
        _original.RegionId = result.RegionId;
        _original.ProvinceId = result.ProvinceId;
        _original.MunicipalityId = result.MunicipalityId;
        _original.UrbanCode = result.UrbanCode;
        ApplyValuesToControls();
    }

    /// <summary>
    /// Same pattern as the location picker; a null result leaves the record unchanged.
    /// </summary>
    private async void TiePointSelection_OnClick(object sender, RoutedEventArgs e)
    {
        ApplyControlValues();
        var dialog = new TiePointSelectionDialog(_original);
        var result = await ShowChildDialogAsync<SurveyTiePointSelection>(dialog);
        if (result == null) return;

        _original.ProjectionMotherLot = result.Projection;
        _original.BearingMotherLot = result.Bearing;
        _original.TpNorthing = result.Northing;
        _original.TpEasting = result.Easting;
        _original.TpDescription = result.Description;
        _original.TpSurveyProjectNo = result.SurveyProjectNo;
        _original.TpMonumentName = result.MonumentName;
        // ProjName takes the selection's MunCity, and ProjNo repeats SurveyProjectNo.
        _original.ProjName = result.MunCity;
        _original.ProjNo = result.SurveyProjectNo;
        _original.TpLatitude = result.Latitude;
        _original.TpLongitude = result.Longitude;
        ApplyValuesToControls();
    }

    private async void SurveyorSelection_OnClick(object sender, RoutedEventArgs e)
    {
        ApplyControlValues();
        var dialog = new SurveyorSelectionDialog(_original.SurveyorMotherLot);
        var selected = await ShowChildDialogAsync<string>(dialog);
        // An empty or blank selection is treated like a cancel, so a blank surveyor name never
        // replaces an existing one.
        if (string.IsNullOrWhiteSpace(selected)) return;

        _original.SurveyorMotherLot = selected.Trim();
        ClearValidationMessage();
        ApplyValuesToControls();
    }

    /// <summary>
    /// Replaces the area text with the selected area, formatted by ClosedShapeArea.FormatArea.
    /// </summary>
    private async void SelectArea_OnClick(object sender, RoutedEventArgs e)
    {
        ApplyControlValues();
        var area = await ShowSelectedAreaAsync();
        if (area == null)
        {
            ValidationMessageText.Text = "No area is selected.";
            ValidationMessageText.IsVisible = true;
            return;
        }

        _original.AreaMotherLot = ClosedShapeArea.FormatArea(area.Value);
        ClearValidationMessage();
        ApplyValuesToControls();
    }

    /// <summary>
    /// Adds the selected area to the area already entered.
    /// </summary>
    private async void AddArea_OnClick(object sender, RoutedEventArgs e)
    {
        ApplyControlValues();
        var area = await ShowSelectedAreaAsync();
        if (area == null)
        {
            ValidationMessageText.Text = "No area is selected to add.";
            ValidationMessageText.IsVisible = true;
            return;
        }

        // An area of zero or less returns without changing anything and without a message.
        if (area.Value <= 0) return;

        // Uses the box text when present, otherwise the stored value.
        _original.AreaMotherLot = AreaMotherLotBox.Text?.Trim() ?? _original.AreaMotherLot;
        // The comma separators and the unit suffix are stripped so the text can be parsed; for
        // example, "1,234.5 sq.m." becomes "1234.5 ", which parses as 1234.5.
        var currentText = _original.AreaMotherLot.Trim()
            .Replace(",", string.Empty, StringComparison.Ordinal)
            .Replace("sq.m.", string.Empty, StringComparison.Ordinal);
        // Tries the current culture first, then the invariant culture. Text that fails both counts
        // as 0, so the result is just the new area.
        var current = double.TryParse(currentText, NumberStyles.Float, CultureInfo.CurrentCulture, out var parsed)
            || double.TryParse(currentText, NumberStyles.Float, CultureInfo.InvariantCulture, out parsed)
            ? parsed
            : 0d;
        // Continuing the example, an added area of 100 stores FormatArea(1334.5).
        _original.AreaMotherLot = ClosedShapeArea.FormatArea(current + area.Value);
        ClearValidationMessage();
        ApplyValuesToControls();
    }

    private async void GeodeticEngineer_OnClick(object sender, RoutedEventArgs e)
    {
        await RunSignatoryActionAsync(_geodeticEngineerAction);
    }

    private async void ApprovingSignatory_OnClick(object sender, RoutedEventArgs e)
    {
        await RunSignatoryActionAsync(_approvingSignatoryAction);
    }

    private async void DarSignatory_OnClick(object sender, RoutedEventArgs e)
    {
        await RunSignatoryActionAsync(_darSignatoryAction);
    }

    /// <summary>
    /// Passes this window to the action, so any dialog it opens can use this window as its owner.
    /// The custom attributes button uses this method too.
    /// </summary>
    private async Task RunSignatoryActionAsync(Func<Window, Task> action)
    {
        await action(this);
    }

    /// <summary>
    /// Hides the dialog so the user can pick a shape; raising false releases the canvas input block
    /// meanwhile. The finally block shows the window again and restores the block even if the
    /// provider throws.
    /// </summary>
    private async Task<double?> ShowSelectedAreaAsync()
    {
        ClearValidationMessage();
        CanvasInputBlockChanged?.Invoke(false);
        Hide();
        try
        {
            return await _selectedAreaProvider();
        }
        finally
        {
            Show();
            Activate();
            CanvasInputBlockChanged?.Invoke(true);
        }
    }

    /// <summary>
    /// The child inherits Topmost, so it is not hidden behind this window. Activation is posted at
    /// Background priority after Opened, and again for this window after the child closes, so focus
    /// moves only after the window change has been processed. A child closed without a value yields
    /// default(TResult), which callers treat as a cancel.
    /// </summary>
    private async Task<TResult> ShowChildDialogAsync<TResult>(Window dialog)
    {
        dialog.WindowStartupLocation = WindowStartupLocation.CenterOwner;
        dialog.ShowActivated = true;
        dialog.Topmost = Topmost;
        dialog.Opened += (_, _) => Dispatcher.UIThread.Post(dialog.Activate, DispatcherPriority.Background);
        try
        {
            return await dialog.ShowDialog<TResult>(this);
        }
        finally
        {
            Dispatcher.UIThread.Post(Activate, DispatcherPriority.Background);
        }
    }

    /// <summary>
    /// Copies control values first so that the current edits are in the record passed to
    /// LoadFromFile.
    /// </summary>
    private async void OpenInfo_OnClick(object sender, RoutedEventArgs e)
    {
        ApplyControlValues();
        var path = await CustomPickerPanelHost.PickFileAsync(this, new FilePickerOptions
        {
            Title = "Open Survey Info",
            FileTypeFilter = new SingleItemList<string>(".json"),
            ShowPreview = false,
            AllowMultiple = false,
            RememberFolderSettingKey = "SurveyInfoFileNavigation",
            FileTypeDisplayName = "JSON files",
            AllowExternalFolderBrowse = false,
        }, null, 920d, 600d);
        if (string.IsNullOrWhiteSpace(path)) return;

        try
        {
            // If loading throws, the assignment never happens, and the previous working record
            // stays bound.
            _original = SurveyInfoFileLoader.LoadFromFile(path, _original);
            // A loaded file may leave combo fields blank, so the same defaults as in the
            // constructor are applied.
            NormalizeLegacyComboValues(_original);
            ApplyValuesToControls();
            ApplySelectionState();
            ClearValidationMessage();
        }
        catch (Exception ex)
        {
            ValidationMessageText.Text = "Unable to open survey info: " + ex.Message;
            ValidationMessageText.IsVisible = true;
        }
    }

    /// <summary>
    /// Only the PSU, decree and LRC fields are copied from the returned record; all its other
    /// fields are ignored.
    /// </summary>
    private async void MoreInfo_OnClick(object sender, RoutedEventArgs e)
    {
        ApplyControlValues();
        var dialog = new SurveyInfoMoreDialog(_original);
        var result = await ShowChildDialogAsync<SurveyInfoRecord>(dialog);
        if (result == null) return;

        _original.PsuNo = result.PsuNo;
        _original.PsuDate = result.PsuDate;
        _original.PsuApproved = result.PsuApproved;
        _original.DecreeNo = result.DecreeNo;
        _original.DecreeDate = result.DecreeDate;
        _original.LrcRecNo = result.LrcRecNo;
        ApplyValuesToControls();
    }

    private async void CustomAttributes_OnClick(object sender, RoutedEventArgs e)
    {
        await RunSignatoryActionAsync(_customAttributesAction);
    }

    /// <summary>
    /// Assigning the same instance again would not count as a change, so clearing DataContext first
    /// makes every binding re-read the record.
    /// </summary>
    private void ApplyValuesToControls()
    {
        DataContext = null;
        DataContext = _original;
    }

    /// <summary>
    /// Text fields are trimmed, and null becomes empty. A combo with no selection keeps the
    /// record's existing value, trimmed. Fields not listed here, such as the PSU and decree values
    /// and the tie point coordinates, change only through the child dialogs.
    /// </summary>
    private void ApplyControlValues()
    {
        _original.MotherLotNo = MotherLotNoBox.Text?.Trim() ?? string.Empty;
        _original.SurveyNo = SurveyNoBox.Text?.Trim() ?? string.Empty;
        _original.MotherLotClaimant = MotherLotClaimantBox.Text?.Trim() ?? string.Empty;
        _original.SurveyorMotherLot = SurveyorMotherLotBox.Text?.Trim() ?? string.Empty;
        _original.DateSurveyMotherLot = CompactDateText(DateSurveyMotherLotInput);
        _original.DateApprovedMotherLot = CompactDateText(DateApprovedMotherLotInput);
        _original.AreaMotherLot = AreaMotherLotBox.Text?.Trim() ?? string.Empty;
        _original.RegionMotherLot = RegionMotherLotBox.Text?.Trim() ?? string.Empty;
        _original.ProvinceMotherLot = ProvinceMotherLotBox.Text?.Trim() ?? string.Empty;
        _original.MunicipalityMotherLot = MunicipalityMotherLotBox.Text?.Trim() ?? string.Empty;
        _original.BrgyMotherLot = BrgyMotherLotBox.Text?.Trim() ?? string.Empty;
        _original.IslandMotherLot = IslandMotherLotBox.Text?.Trim() ?? string.Empty;
        _original.LandUse = LandUseComboBox.SelectedItem?.ToString()?.Trim() ?? _original.LandUse.Trim();
        _original.LandCond = LandCondComboBox.SelectedItem?.ToString()?.Trim() ?? _original.LandCond.Trim();
        _original.ProjectionMotherLot = ProjectionBox.Text?.Trim() ?? string.Empty;
        _original.BearingMotherLot = BearingBox.Text?.Trim() ?? string.Empty;
        _original.TpNorthing = NorthingBox.Text?.Trim() ?? string.Empty;
        _original.TpEasting = EastingBox.Text?.Trim() ?? string.Empty;
        _original.TpDescription = DescriptionBox.Text?.Trim() ?? string.Empty;
        _original.SurveyClassification = SurveyClassificationComboBox.SelectedItem?.ToString()?.Trim() ?? _original.SurveyClassification.Trim();
        _original.DateSurvey = CompactDateText(DateSurveyInput);
        _original.EndDateSurvey = CompactDateText(EndDateSurveyInput);
        _original.RegStatus = RegStatusComboBox.SelectedItem?.ToString()?.Trim() ?? _original.RegStatus.Trim();
        _original.PatentNo = PatentNoBox.Text?.Trim() ?? string.Empty;
        _original.DatePatent = CompactDateText(DatePatentInput);
        _original.OctNo = OctNoBox.Text?.Trim() ?? string.Empty;
        _original.DateOct = CompactDateText(DateOctInput);
        _original.IssuedOct = IssuedOctBox.Text?.Trim() ?? string.Empty;
        _original.TctNo = TctNoBox.Text?.Trim() ?? string.Empty;
        _original.DateTct = CompactDateText(DateTctInput);
        _original.IssuedTct = IssuedTctBox.Text?.Trim() ?? string.Empty;
        _original.NameCenro = NameCenroBox.Text?.Trim() ?? string.Empty;
        _original.DateCenro = CompactDateText(DateCenroInput);
        _original.NameDpli = NameDpliBox.Text?.Trim() ?? string.Empty;
        _original.DateReportDpli = CompactDateText(DateReportDpliInput);
    }

    private static string CompactDateText(CompactDateInput input)
        => input.SelectedDateText?.Trim() ?? string.Empty;

    /// <summary>
    /// Blank dates pass. The first non-blank date that CompactDateInput.TryParseDate rejects stops
    /// the check and shows its label. The PSU and decree dates come from the More Info dialog, not
    /// from this window's inputs.
    /// </summary>
    private bool ValidateDates()
    {
        foreach (var item in new[]
        {
            ("Date Survey (Mother Lot)", _original.DateSurveyMotherLot),
            ("Approved / Status Date", _original.DateApprovedMotherLot),
            ("Start Date (Actual Survey)", _original.DateSurvey),
            ("End Date (Actual Survey)", _original.EndDateSurvey),
            ("CENRO Date", _original.DateCenro),
            ("DPLI/LIDAR Date", _original.DateReportDpli),
            ("Patent Date", _original.DatePatent),
            ("OCT Date", _original.DateOct),
            ("TCT Date", _original.DateTct),
            ("PSU Date", _original.PsuDate),
            ("PSU Approved Date", _original.PsuApproved),
            ("Decree Date", _original.DecreeDate),
        })
        {
            if (!string.IsNullOrWhiteSpace(item.Item2) && !CompactDateInput.TryParseDate(item.Item2, out _))
            {
                ValidationMessageText.Text = $"{item.Item1} must be a valid date";
                ValidationMessageText.IsVisible = true;
                return false;
            }
        }

        ClearValidationMessage();
        return true;
    }

    /// <summary>
    /// Hides the message as well as emptying it, so no blank message area is left visible.
    /// </summary>
    private void ClearValidationMessage()
    {
        ValidationMessageText.Text = string.Empty;
        ValidationMessageText.IsVisible = false;
    }
}
