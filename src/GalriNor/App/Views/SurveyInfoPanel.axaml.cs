/*
 * Edits a cloned survey information record across six tabbed sections and hands it back through
 * RequestClose when the user saves or cancels. The constructor fills blank dropdown values with
 * the first option, binds the copy as DataContext, and uses fallbacks for any callbacks not
 * supplied. Each picker, measurement or import handler first copies the controls into the copy. It
 * then awaits a callback or dialog, writes the returned fields back and rebinds so the controls
 * show them. Registration status decides which sections stay enabled, and saving waits until every
 * non-blank date parses.
 */
using SkiaSharp;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Markup.Xaml;
using Avalonia.Styling;
using Avalonia.Threading;
using Subdivision;
using GalriNor.App.Controls;
using GalriNor.App.Models;
using GalriNor.App.Models.Survey;

namespace GalriNor.App.Views;

public partial class SurveyInfoPanel : UserControl
{
    /// <summary>
    /// Working copy that the controls are bound to. Clear and SiCon import replace it with a new
    /// instance, so anything holding the old reference will not see later edits.
    /// </summary>
    private SurveyInfoRecord _result;
    /// <summary>
    /// Callbacks are never null after construction. Missing ones become no-ops, the area provider
    /// falls back to returning null, and the four selection callbacks fall back to this panel's own
    /// dialogs.
    /// </summary>
    private readonly Func<Task<double?>> _selectedAreaProvider;
    private readonly Func<Task> _geodeticEngineerAction;
    private readonly Func<Task> _approvingSignatoryAction;
    private readonly Func<Task> _darSignatoryAction;
    private readonly Func<Task> _customAttributesAction;
    private readonly Func<SurveyInfoRecord, Task<SurveyLocationSelection>> _locationSelectionAction;
    private readonly Func<SurveyInfoRecord, Task<SurveyTiePointSelection>> _tiePointSelectionAction;
    private readonly Func<string, Task<string>> _surveyorSelectionAction;
    private readonly Func<SurveyInfoRecord, Task<SurveyInfoRecord>> _moreInfoAction;

    /// <summary>
    /// Stays at its default until the user saves or cancels. Save sets it to the working copy and
    /// cancel sets it to null.
    /// </summary>
    public SurveyInfoRecord Result { get; private set; }

    /// <summary>
    /// Raised with false just before the panel hides to measure an area, and with true once it is
    /// shown again.
    /// </summary>
    public event Action<bool>? CanvasInputBlockChanged;
    /// <summary>
    /// Raised by both Save and Cancel. The argument is null on cancel.
    /// </summary>
    public event Action<SurveyInfoRecord>? RequestClose;

    /// <summary>
    /// Returns true on Android, or when the top level is attached but is not a Window. A panel not
    /// yet attached to any top level gets false. ShowWindowAsync refuses to open dialogs when this
    /// is true.
    /// </summary>
    private bool HasWindowHosting()
    {
        if (OperatingSystem.IsAndroid())
            return true;

        var topLevel = TopLevel.GetTopLevel(this);
        return topLevel is not null && topLevel is not Window;
    }

    /// <summary>
    /// Edits a fresh, empty record.
    /// </summary>
    public SurveyInfoPanel()
        : this(new SurveyInfoRecord())
    {
    }

    public SurveyInfoPanel(SurveyInfoRecord current)
        : this(current, null)
    {
    }

    /// <summary>
    /// Without InitializeComponent the named controls used below would not exist. The controls also
    /// need their DataContext and ItemsSource before ShowTab and ApplyPsuFieldLocking read or
    /// toggle them.
    /// </summary>
    public SurveyInfoPanel(
        SurveyInfoRecord current,
        Func<Task<double?>>? selectedAreaProvider,
        Func<Task>? geodeticEngineerAction = null,
        Func<Task>? approvingSignatoryAction = null,
        Func<Task>? darSignatoryAction = null,
        Func<Task>? customAttributesAction = null,
        Func<SurveyInfoRecord, Task<SurveyLocationSelection>>? locationSelectionAction = null,
        Func<SurveyInfoRecord, Task<SurveyTiePointSelection>>? tiePointSelectionAction = null,
        Func<string, Task<string>>? surveyorSelectionAction = null,
        Func<SurveyInfoRecord, Task<SurveyInfoRecord>>? moreInfoAction = null)
    {
        InitializeComponent(true);
        // Cloned so that the caller's record is left alone until Save hands back the edited copy.
        _result = current.CloneRecord();
        _selectedAreaProvider = selectedAreaProvider ?? (() => Task.FromResult<double?>(null));
        _geodeticEngineerAction = geodeticEngineerAction ?? (() => Task.CompletedTask);
        _approvingSignatoryAction = approvingSignatoryAction ?? (() => Task.CompletedTask);
        _darSignatoryAction = darSignatoryAction ?? (() => Task.CompletedTask);
        _customAttributesAction = customAttributesAction ?? (() => Task.CompletedTask);
        _locationSelectionAction = locationSelectionAction ?? ShowGeographicLocationDialogAsync;
        _tiePointSelectionAction = tiePointSelectionAction ?? ShowTiePointSelectionDialogAsync;
        _surveyorSelectionAction = surveyorSelectionAction ?? ShowSurveyorSelectionDialogAsync;
        _moreInfoAction = moreInfoAction ?? ShowMoreInfoDialogAsync;

        // Normalising before binding means each dropdown starts on a real option instead of an
        // empty value. For example, a blank LandUse becomes the first entry of SecondaryOptions.
        NormalizeSelectValues(_result);
        DataContext = _result;
        BindSelectors();
        ShowTab(SectionButton1);
        ApplyPsuFieldLocking();
    }

    private void BindSelectors()
    {
        LandUseInput.ItemsSource = SurveyInfoOptions.SecondaryOptions;
        LandCondInput.ItemsSource = SurveyInfoOptions.ExtraOptions;
        SurveyClassificationInput.ItemsSource = SurveyInfoOptions.MainOptions;
        RegStatusInput.ItemsSource = SurveyInfoOptions.PairedOptions;
    }

    /// <summary>
    /// Applies NormalizeSelectValue to the four fields shown in dropdowns, each against its own
    /// option list.
    /// </summary>
    private static void NormalizeSelectValues(SurveyInfoRecord record)
    {
        record.LandUse = NormalizeSelectValue(record.LandUse, SurveyInfoOptions.SecondaryOptions);
        record.LandCond = NormalizeSelectValue(record.LandCond, SurveyInfoOptions.ExtraOptions);
        record.SurveyClassification = NormalizeSelectValue(record.SurveyClassification, SurveyInfoOptions.MainOptions);
        record.RegStatus = NormalizeSelectValue(record.RegStatus, SurveyInfoOptions.PairedOptions);
    }

    /// <summary>
    /// Replaces only null or whitespace values, and only when the list has at least one entry. Any
    /// other value, even one not in the list, is returned unchanged.
    /// </summary>
    private static string NormalizeSelectValue(string? value, IReadOnlyList<string> options)
    {
        if (string.IsNullOrWhiteSpace(value) && options.Count > 0)
            return options[0];
        return value!;
    }

    private void OnTabButtonClick(object? sender, RoutedEventArgs e)
    {
        if (sender is Button button)
            ShowTab(button);
    }

    /// <summary>
    /// Marks the given button "active" and shows the matching panel, turning every other button and
    /// panel off. Passing null or an unknown button hides all six panels.
    /// </summary>
    private void ShowTab(Button? activeTabButton)
    {
        SectionButton1.Classes.Set("active", ReferenceEquals(activeTabButton, SectionButton1));
        SectionButton2.Classes.Set("active", ReferenceEquals(activeTabButton, SectionButton2));
        SectionButton3.Classes.Set("active", ReferenceEquals(activeTabButton, SectionButton3));
        SectionButton4.Classes.Set("active", ReferenceEquals(activeTabButton, SectionButton4));
        SectionButton5.Classes.Set("active", ReferenceEquals(activeTabButton, SectionButton5));
        SectionButton6.Classes.Set("active", ReferenceEquals(activeTabButton, SectionButton6));

        SectionPanel1.IsVisible = ReferenceEquals(activeTabButton, SectionButton1);
        SectionPanel2.IsVisible = ReferenceEquals(activeTabButton, SectionButton2);
        SectionPanel3.IsVisible = ReferenceEquals(activeTabButton, SectionButton3);
        SectionPanel4.IsVisible = ReferenceEquals(activeTabButton, SectionButton4);
        SectionPanel5.IsVisible = ReferenceEquals(activeTabButton, SectionButton5);
        SectionPanel6.IsVisible = ReferenceEquals(activeTabButton, SectionButton6);
    }

    /// <summary>
    /// Starts over with an empty record. Dropdown values are not normalised here, so they stay
    /// blank until the user picks one.
    /// </summary>
    private void OnClearClick(object? sender, RoutedEventArgs e)
    {
        _result = new SurveyInfoRecord();
        // Rebinding is needed because the controls are still bound to the old record.
        // ApplyPsuFieldLocking then re-evaluates locking against the new blank status.
        RefreshEditableFields();
        ApplyPsuFieldLocking();
    }

    /// <summary>
    /// Copies every text box, date input and dropdown into the working copy, trimmed. Handlers call
    /// it before rebinding so typed edits are not overwritten. PSU, decree and code fields are left
    /// alone because they only change through dialogs and imports.
    /// </summary>
    private void ReadInputsToModel()
    {
        _result.MotherLotNo = TextOrEmpty(MotherLotNoInput);
        _result.SurveyNo = TextOrEmpty(SurveyNoInput);
        _result.MotherLotClaimant = TextOrEmpty(MotherLotClaimantInput);
        _result.SurveyorMotherLot = TextOrEmpty(SurveyorMotherLotInput);
        _result.DateSurveyMotherLot = SelectedDateOrEmpty(DateSurveyMotherLotInput);
        _result.DateApprovedMotherLot = SelectedDateOrEmpty(DateApprovedMotherLotInput);
        _result.AreaMotherLot = TextOrEmpty(AreaMotherLotInput);
        _result.RegionMotherLot = TextOrEmpty(RegionMotherLotInput);
        _result.ProvinceMotherLot = TextOrEmpty(ProvinceMotherLotInput);
        _result.MunicipalityMotherLot = TextOrEmpty(MunicipalityMotherLotInput);
        _result.BrgyMotherLot = TextOrEmpty(BrgyMotherLotInput);
        _result.IslandMotherLot = TextOrEmpty(IslandMotherLotInput);
        _result.LandUse = SelectTextOrExisting(LandUseInput, _result.LandUse);
        _result.LandCond = SelectTextOrExisting(LandCondInput, _result.LandCond);
        _result.ProjectionMotherLot = TextOrEmpty(ProjectionMotherLotInput);
        _result.BearingMotherLot = TextOrEmpty(BearingMotherLotInput);
        _result.TpNorthing = TextOrEmpty(TpNorthingInput);
        _result.TpEasting = TextOrEmpty(TpEastingInput);
        _result.TpDescription = TextOrEmpty(TpDescriptionInput);
        _result.SurveyClassification = SelectTextOrExisting(SurveyClassificationInput, _result.SurveyClassification);
        _result.DateSurvey = SelectedDateOrEmpty(DateSurveyInput);
        _result.EndDateSurvey = SelectedDateOrEmpty(EndDateSurveyInput);
        _result.RegStatus = SelectTextOrExisting(RegStatusInput, _result.RegStatus);
        _result.PatentNo = TextOrEmpty(PatentNoInput);
        _result.DatePatent = SelectedDateOrEmpty(DatePatentInput);
        _result.OctNo = TextOrEmpty(OctNoInput);
        _result.DateOct = SelectedDateOrEmpty(DateOctInput);
        _result.IssuedOct = TextOrEmpty(IssuedOctInput);
        _result.TctNo = TextOrEmpty(TctNoInput);
        _result.DateTct = SelectedDateOrEmpty(DateTctInput);
        _result.IssuedTct = TextOrEmpty(IssuedTctInput);
        _result.NameCenro = TextOrEmpty(NameCenroInput);
        _result.DateCenro = SelectedDateOrEmpty(DateCenroInput);
        _result.NameDpli = TextOrEmpty(NameDpliInput);
        _result.DateReportDpli = SelectedDateOrEmpty(DateReportDpliInput);
    }

    private static string TextOrEmpty(TextBox box)
    {
        return box.Text?.Trim() ?? string.Empty;
    }

    private static string SelectedDateOrEmpty(CompactDateInput input)
    {
        return input.SelectedDateText?.Trim() ?? string.Empty;
    }

    /// <summary>
    /// With no selection the existing value is kept, trimmed. This assumes existing is not null.
    /// </summary>
    private static string SelectTextOrExisting(ComboBox comboBox, string existing)
    {
        var selected = comboBox.SelectedItem?.ToString()?.Trim();
        return selected ?? existing.Trim();
    }

    /// <summary>
    /// Blank dates are allowed. The first non-blank date that CompactDateInput cannot parse stops
    /// the check and is named in the message, so the order of the array sets which error the user
    /// sees first.
    /// </summary>
    private bool ValidateSupportedDates()
    {
        var checks = new[]
        {
            (Label: "Start Date Survey (Mother Lot)", Value: _result.DateSurveyMotherLot),
            (Label: "Date Approved (Mother Lot)", Value: _result.DateApprovedMotherLot),
            (Label: "Survey Start Date", Value: _result.DateSurvey),
            (Label: "Survey End Date", Value: _result.EndDateSurvey),
            (Label: "Date Survey CENRO/DENR Technician", Value: _result.DateCenro),
            (Label: "Date Survey DPLI", Value: _result.DateReportDpli),
            (Label: "Patent Date", Value: _result.DatePatent),
            (Label: "OCT Date", Value: _result.DateOct),
            (Label: "TCT Date", Value: _result.DateTct),
            (Label: "PSU Date", Value: _result.PsuDate),
            (Label: "PSU Approved Date", Value: _result.PsuApproved),
            (Label: "Decree Date", Value: _result.DecreeDate)
        };

        foreach (var (label, value) in checks)
        {
            if (string.IsNullOrWhiteSpace(value))
                continue;

            if (!CompactDateInput.TryParseDate(value, out _))
            {
                ValidationMessage.Text = $"{label} is not a valid date.";
                ValidationMessage.IsVisible = true;
                return false;
            }
        }

        // Reaching this point means all dates passed, so any earlier date error is cleared.
        ValidationMessage.Text = string.Empty;
        ValidationMessage.IsVisible = false;
        return true;
    }

    /// <summary>
    /// A null selection means the dialog was dismissed, and the record is then left as it was.
    /// </summary>
    private async void OnSelectLocationClick(object? sender, RoutedEventArgs e)
    {
        ReadInputsToModel();
        var selection = await _locationSelectionAction(_result);
        if (selection is null)
            return;

        _result.RegionMotherLot = selection.Region;
        _result.ProvinceMotherLot = selection.Province;
        _result.MunicipalityMotherLot = selection.MunCity;
        _result.BrgyMotherLot = selection.Brgy;
        _result.IslandMotherLot = selection.Island;
        _result.BrgyCodeMotherLot = selection.BrgyCode;
        _result.RegCodeMotherLot = selection.RegionCode;
        _result.ProvCodeMotherLot = selection.ProvCode;
        _result.MunCityCodeMotherLot = selection.MunCityCode;
        // BarangayId is filled from the barangay code, not from a separate id on the selection.
        _result.BarangayId = selection.BrgyCode;
        _result.RegionId = selection.RegionId;
        _result.ProvinceId = selection.ProvinceId;
        _result.MunicipalityId = selection.MunicipalityId;
        _result.UrbanCode = selection.UrbanCode;
        RefreshEditableFields();
    }

    private async void OnSelectTiePointClick(object? sender, RoutedEventArgs e)
    {
        ReadInputsToModel();
        var selection = await _tiePointSelectionAction(_result);
        if (selection is null)
            return;

        _result.ProjectionMotherLot = selection.Projection;
        _result.BearingMotherLot = selection.Bearing;
        _result.TpNorthing = selection.Northing;
        _result.TpEasting = selection.Easting;
        _result.TpDescription = selection.Description;
        _result.TpSurveyProjectNo = selection.SurveyProjectNo;
        _result.TpMonumentName = selection.MonumentName;
        // The project name comes from the selection's municipality/city and the project number
        // repeats the survey project number.
        _result.ProjName = selection.MunCity;
        _result.ProjNo = selection.SurveyProjectNo;
        _result.TpLatitude = selection.Latitude;
        _result.TpLongitude = selection.Longitude;
        RefreshEditableFields();
    }

    private async void OnSelectSurveyorClick(object? sender, RoutedEventArgs e)
    {
        ReadInputsToModel();
        var selected = await _surveyorSelectionAction(_result.SurveyorMotherLot);
        // An empty or whitespace answer counts as a cancel and keeps the current surveyor.
        if (string.IsNullOrWhiteSpace(selected))
            return;

        _result.SurveyorMotherLot = selected.Trim();
        ValidationMessage.Text = string.Empty;
        ValidationMessage.IsVisible = false;
        RefreshEditableFields();
    }

    /// <summary>
    /// Adds the measured area to the area already entered. A null measurement shows an error, and a
    /// result of zero or less changes nothing.
    /// </summary>
    private async void OnUseSelectedAreaClick(object? sender, RoutedEventArgs e)
    {
        ReadInputsToModel();
        var selectedArea = await MeasureSelectedAreaAsync();
        if (selectedArea is null)
        {
            ValidationMessage.Text = "No selected boundary to measure.";
            ValidationMessage.IsVisible = true;
            return;
        }

        if (selectedArea > 0)
        {
            // Re-reads the text box directly. A null Text keeps the model value.
            _result.AreaMotherLot = AreaMotherLotInput.Text?.Trim() ?? _result.AreaMotherLot;
            // Strips the " sq. m." or " sqm" suffix so the number parses. Current culture is tried
            // first, then invariant culture, and anything unparseable counts as 0. For example,
            // "120.5 sq. m." plus a 30 m² selection gives 150.5 passed to FormatArea.
            var normalized = _result.AreaMotherLot.Trim().Replace(" sq. m.", string.Empty, StringComparison.Ordinal).Replace(" sqm", string.Empty, StringComparison.Ordinal);
            var current = double.TryParse(normalized, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.CurrentCulture, out var parsed)
                        || double.TryParse(normalized, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out parsed)
                ? parsed
                : 0;

            _result.AreaMotherLot = ClosedShapeArea.FormatArea(current + selectedArea.Value);
            ValidationMessage.Text = string.Empty;
            ValidationMessage.IsVisible = false;
            RefreshEditableFields();
        }
    }

    /// <summary>
    /// Unlike the handler above, this replaces the entered area with the measurement instead of
    /// adding to it.
    /// </summary>
    private async void OnUseEntireSurveyAreaClick(object? sender, RoutedEventArgs e)
    {
        ReadInputsToModel();
        var selectedArea = await MeasureSelectedAreaAsync();
        if (selectedArea is null)
        {
            ValidationMessage.Text = "No selected boundary to measure.";
            ValidationMessage.IsVisible = true;
            return;
        }

        _result.AreaMotherLot = ClosedShapeArea.FormatArea(selectedArea.Value);
        ValidationMessage.Text = string.Empty;
        ValidationMessage.IsVisible = false;
        RefreshEditableFields();
    }

    /// <summary>
    /// The picker accepts a single file whose type filter is "SiCon.si", remembers its folder under
    /// the given setting key and opens at 920 by 600. An empty path means the user cancelled.
    /// </summary>
    private async void OnImportSiConClick(object? sender, RoutedEventArgs e)
    {
        ReadInputsToModel();
        var selectedFilePath = await CustomPickerPanelHost.PickFileAsync(this, new FilePickerOptions
        {
            Title = "Select SiCon.si file",
            FileTypeFilter = ["SiCon.si"],
            SelectionKind = FilePickerSelectionKind.File,
            ShowPreview = false,
            AllowMultiple = false,
            RememberFolderSettingKey = "mother_lot_sicon_initial_folder",
            FileTypeDisplayName = "SiCon",
            AllowExternalFolderBrowse = false
        }, null, 920, 600);
        if (string.IsNullOrWhiteSpace(selectedFilePath))
            return;

        try
        {
            // The current working copy is passed to the loader, and the result is only adopted if
            // loading succeeds. A failure leaves the working copy untouched and shows the
            // exception message.
            var loaded = SurveyInfoFileLoader.LoadFromFile(selectedFilePath, _result);
            _result = loaded;
            // Imported values go through the same dropdown normalisation and status locking as the
            // constructor applies.
            NormalizeSelectValues(_result);
            RefreshEditableFields();
            ApplyPsuFieldLocking();
            ValidationMessage.Text = string.Empty;
            ValidationMessage.IsVisible = false;
        }
        catch (Exception ex)
        {
            ValidationMessage.Text = $"Failed to import SiCon: {ex.Message}";
            ValidationMessage.IsVisible = true;
        }
    }

    /// <summary>
    /// Only the PSU, decree and LRC record fields are copied back from the dialog's record, so its
    /// other fields are ignored.
    /// </summary>
    private async void OnMotherLotMoreInfoClick(object? sender, RoutedEventArgs e)
    {
        ReadInputsToModel();
        var result = await _moreInfoAction(_result);
        if (result is null)
            return;

        _result.PsuNo = result.PsuNo;
        _result.PsuDate = result.PsuDate;
        _result.PsuApproved = result.PsuApproved;
        _result.DecreeNo = result.DecreeNo;
        _result.DecreeDate = result.DecreeDate;
        _result.LrcRecNo = result.LrcRecNo;
        RefreshEditableFields();
    }

    /// <summary>
    /// These four buttons just await the supplied callbacks and do not touch the working copy.
    /// </summary>
    private async void OnPsuGeodeticEngineerClick(object? sender, RoutedEventArgs e)
    {
        await _geodeticEngineerAction();
    }

    private async void OnApprovingSignatoryClick(object? sender, RoutedEventArgs e)
    {
        await _approvingSignatoryAction();
    }

    private async void OnDarSignatoryClick(object? sender, RoutedEventArgs e)
    {
        await _darSignatoryAction();
    }

    private async void OnCustomAttributesClick(object? sender, RoutedEventArgs e)
    {
        await _customAttributesAction();
    }

    /// <summary>
    /// Clears any message, raises the unblock event and hides the panel so the canvas is reachable
    /// while the provider runs. The finally block shows the panel and raises the block event again
    /// even if the provider throws.
    /// </summary>
    private async Task<double?> MeasureSelectedAreaAsync()
    {
        ClearValidationState();
        CanvasInputBlockChanged?.Invoke(false);
        IsVisible = false;

        try
        {
            return await _selectedAreaProvider();
        }
        finally
        {
            IsVisible = true;
            CanvasInputBlockChanged?.Invoke(true);
        }
    }

    /// <summary>
    /// Assigning the same reference again would not raise a change. Setting null first forces every
    /// binding to re-read the working copy.
    /// </summary>
    private void RefreshEditableFields()
    {
        DataContext = null;
        DataContext = _result;
    }

    private void OnCancelClick(object? sender, RoutedEventArgs e)
    {
        Result = null!;
        CloseDialog(null);
    }

    /// <summary>
    /// Nothing is returned or closed while any date is invalid. The validation message stays
    /// visible and the user remains on the panel.
    /// </summary>
    private void OnSaveClick(object? sender, RoutedEventArgs e)
    {
        ReadInputsToModel();
        if (!ValidateSupportedDates())
            return;

        Result = _result;
        CloseDialog(_result);
    }

    private void CloseDialog(SurveyInfoRecord? result)
    {
        if (HasWindowHosting())
        {
            RequestClose?.Invoke(result!);
            return;
        }

        RequestClose?.Invoke(result!);
    }

    private void PsuActionSelectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        ApplyPsuFieldLocking();
    }

    /// <summary>
    /// Status comes from the dropdown if it has a string selection, otherwise from the record.
    /// Section 6 is disabled when the status equals NewIssuance, and section 5 when it equals
    /// PatentIssued, compared ignoring case. RegStatusInput stays enabled so the user can change
    /// the status back.
    /// </summary>
    private void ApplyPsuFieldLocking()
    {
        var selectedStatus = RegStatusInput.SelectedItem as string ?? _result.RegStatus;
        var isNotNewIssuance = !selectedStatus.Equals(SurveyInfoOptions.NewIssuance, StringComparison.OrdinalIgnoreCase);
        var isNotPatentIssued = !selectedStatus.Equals(SurveyInfoOptions.PatentIssued, StringComparison.OrdinalIgnoreCase);

        SetPanelState(SectionPanel6, isNotNewIssuance);
        SetPanelState(SectionPanel5, isNotPatentIssued, RegStatusInput);
    }

    /// <summary>
    /// Only direct children of the panel are toggled. A control equal to except is always enabled,
    /// whatever the flag says.
    /// </summary>
    private static void SetPanelState(Panel panel, bool enabled, Control? except = null)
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
    /// Shows the dialog modally over the owning Window and returns its result. It returns default,
    /// with a message, when HasWindowHosting is true, and returns default silently when the top
    /// level is not a Window. Focus comes back to this panel afterwards in every case.
    /// </summary>
    private async Task<T?> ShowWindowAsync<T>(Window window)
    {
        if (HasWindowHosting())
        {
            ValidationMessage.Text = "Unable to open dialog without a host window.";
            ValidationMessage.IsVisible = true;
            return default!;
        }

        window.WindowStartupLocation = WindowStartupLocation.CenterOwner;
        window.ShowActivated = true;
        // Activation is posted at background priority so it runs after the open has finished.
        window.Opened += (_, _) =>
        {
            Dispatcher.UIThread.Post(window.Activate, DispatcherPriority.Background);
        };

        try
        {
            if (TopLevel.GetTopLevel(this) is not Window owner)
                return default!;

            return await window.ShowDialog<T>(owner);
        }
        finally
        {
            // Posted from finally so that focus returns to the panel even when no dialog was
            // shown.
            Dispatcher.UIThread.Post(() =>
            {
                Focus();
            }, DispatcherPriority.Background);
        }
    }

    private async Task<SurveyLocationSelection?> ShowGeographicLocationDialogAsync(SurveyInfoRecord current)
    {
        var dialog = new GeographicLocationDialog(current);
        return await ShowWindowAsync<SurveyLocationSelection>(dialog);
    }

    private async Task<SurveyTiePointSelection?> ShowTiePointSelectionDialogAsync(SurveyInfoRecord current)
    {
        var dialog = new TiePointSelectionDialog(current);
        return await ShowWindowAsync<SurveyTiePointSelection>(dialog);
    }

    private async Task<string?> ShowSurveyorSelectionDialogAsync(string currentSurveyor)
    {
        var dialog = new SurveyorSelectionDialog(currentSurveyor);
        return await ShowWindowAsync<string>(dialog);
    }

    private async Task<SurveyInfoRecord?> ShowMoreInfoDialogAsync(SurveyInfoRecord current)
    {
        var dialog = new SurveyInfoMoreDialog(current);
        return await ShowWindowAsync<SurveyInfoRecord>(dialog);
    }

    /// <summary>
    /// Hides the message line and empties its text so that a stale error is not shown.
    /// </summary>
    private void ClearValidationState()
    {
        ValidationMessage.Text = string.Empty;
        ValidationMessage.IsVisible = false;
    }
}
