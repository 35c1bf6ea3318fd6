/*
 * Backs a dialog for editing approving signatory records per regional office, kept in a
 * SignatoryStore. The constructor starts an unawaited initialization that fills RegionalOffices
 * and then shows the caller's initial record, the first office's stored record, or blank fields.
 * Picking an office loads its record into the editable properties. Add, Update and Remove write
 * through the store, reload the office list and reselect without a second load. A shared load
 * counter lets only the latest load write fields, and OK passes the current fields to the caller's
 * save delegate before raising RequestClose with true.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using Alignment;
using GalriNor.App.Helpers;
using GalriNor.App.Models.Survey;

namespace GalriNor.App.ViewModels;

public sealed class ApprovingSignatoryDialogViewModel : ViewModelBase
{
    private readonly SignatoryStore _service;
    private readonly Func<ApprovingSignatoryRecord, Task> _saveSelectedRegionAsync;
    private readonly Func<string, string, Task<bool>> _confirmAsync;
    private readonly Func<string, string, Task> _showMessageAsync;
    private readonly ObservableCollection<string> _regionalOffices;
    private readonly ICommand _okCommand;
    private readonly ICommand _addCommand;
    private readonly ICommand _updateCommand;
    private readonly ICommand _removeCommand;
    private string? _selectedRegionalOffice;
    /// <summary>
    /// Store key of the record on screen. Update looks the record up by this key, so it is still
    /// found after the Region text has been edited.
    /// </summary>
    private string _originalRegionalOffice = string.Empty;
    private string _region = string.Empty;
    private string _address = string.Empty;
    private string _division = string.Empty;
    private string _nameChief = string.Empty;
    private string _positionChief = string.Empty;
    private string _nameArd = string.Empty;
    private string _posArd = string.Empty;
    private string _lraName = string.Empty;
    private string _admin = string.Empty;
    private string _statusText = string.Empty;
    /// <summary>
    /// While true, setting SelectedRegionalOffice only changes the selection and starts no load. It
    /// is set only inside SelectRegionalOffice.
    /// </summary>
    private bool _suppressRegionSelectionChanged;
    /// <summary>
    /// Rises with each load start and each programmatic selection. A load writes its result only if
    /// the counter still holds the value it took when it started.
    /// </summary>
    private int _loadVersion;
    private Action<bool>? _requestClose;

    public ApprovingSignatoryDialogViewModel(
        SignatoryStore service,
        ApprovingSignatoryRecord initialRecord,
        Func<ApprovingSignatoryRecord, Task> saveSelectedRegionAsync,
        Func<string, string, Task<bool>> confirmAsync,
        Func<string, string, Task> showMessageAsync)
    {
        _service = service;
        _saveSelectedRegionAsync = saveSelectedRegionAsync;
        _confirmAsync = confirmAsync;
        _showMessageAsync = showMessageAsync;
        _regionalOffices = new ObservableCollection<string>();
        _okCommand = new AsyncRelayCommand(_ => OkAsync());
        _addCommand = new AsyncRelayCommand(_ => AddAsync());
        _updateCommand = new AsyncRelayCommand(_ => UpdateAsync());
        _removeCommand = new AsyncRelayCommand(_ => RemoveAsync());
        // Async void and not awaited, so the constructor returns before the office list is filled,
        // and a failure inside it does not reach the constructor's caller.
        InitializeAsync(initialRecord);
    }

    public event Action<bool>? RequestClose
    {
        add => _requestClose += value;
        remove => _requestClose -= value;
    }

    public ObservableCollection<string> RegionalOffices => _regionalOffices;
    public string? SelectedRegionalOffice
    {
        get => _selectedRegionalOffice;
        set
        {
            // The load runs without being awaited. Status and fields are replaced only if no newer
            // load or selection happened before it completes.
            if (SetProperty(ref _selectedRegionalOffice, value) && !_suppressRegionSelectionChanged)
            {
                LoadSelectedRegionalOffice(value);
            }
        }
    }

    public string Region { get => _region; set { if (SetProperty(ref _region, value)) RaiseCommandStates(); } }
    public string Address { get => _address; set => SetProperty(ref _address, value); }
    public string Division { get => _division; set => SetProperty(ref _division, value); }
    public string NameChief { get => _nameChief; set => SetProperty(ref _nameChief, value); }
    public string PositionChief { get => _positionChief; set => SetProperty(ref _positionChief, value); }
    public string NameArd { get => _nameArd; set => SetProperty(ref _nameArd, value); }
    public string PosArd { get => _posArd; set => SetProperty(ref _posArd, value); }
    public string LraName { get => _lraName; set => SetProperty(ref _lraName, value); }
    public string Admin { get => _admin; set => SetProperty(ref _admin, value); }
    public string StatusText { get => _statusText; set { if (SetProperty(ref _statusText, value)) OnPropertyChanged(nameof(HasStatus)); } }
    public bool HasStatus => !string.IsNullOrWhiteSpace(StatusText);

    public ICommand OkCommand => _okCommand;
    public ICommand AddCommand => _addCommand;
    public ICommand UpdateCommand => _updateCommand;
    public ICommand RemoveCommand => _removeCommand;

    private async void InitializeAsync(ApprovingSignatoryRecord initialRecord)
    {
        await LoadRegionalOfficesAsync();
        // The initial record is shown as given rather than read from the store. The selection is
        // set without a load, so nothing overwrites it; if no entry matches ignoring case, the
        // selection becomes null while the fields still show the record.
        if (!string.IsNullOrWhiteSpace(initialRecord.Region))
        {
            SetRecord(initialRecord, initialRecord.Region);
            SelectRegionalOffice(RegionalOffices.FirstOrDefault(x => string.Equals(x, initialRecord.Region, StringComparison.OrdinalIgnoreCase)));
        }
        else if (RegionalOffices.FirstOrDefault() is { } firstOffice && !string.IsNullOrWhiteSpace(firstOffice))
        {
            // When the value changes, the setter starts its own load. The awaited load below takes
            // a newer counter value, so the setter's load drops its result and only this one fills
            // the fields.
            SelectedRegionalOffice = firstOffice;
            await LoadRegionalOfficeAsync(firstOffice);
        }
        else
        {
            // No offices at all gives blank fields and an empty key.
            SetRecord(new ApprovingSignatoryRecord(), string.Empty);
        }
    }

    private async Task LoadRegionalOfficesAsync()
    {
        var regions = await _service.ListRegionsAsync();
        // Refilled in place so the same collection instance stays bound to the view.
        RegionalOffices.Clear();
        foreach (var region in regions)
        {
            RegionalOffices.Add(region);
        }
    }

    private async void LoadSelectedRegionalOffice(string? regionalOffice)
    {
        // The version is read after the call because LoadRegionalOfficeAsync increments the
        // counter before its first await, so it equals this load's own number. Example: selecting
        // A starts load 1 and selecting B starts load 2; if load 1 then fails, 1 ≠ 2 and no
        // message is shown.
        var task = LoadRegionalOfficeAsync(regionalOffice);
        var version = _loadVersion;
        try
        {
            await task;
        }
        catch (Exception ex)
        {
            // A failure of a load that a newer one has replaced is dropped; this method is async
            // void, so a rethrown exception would end the application.
            if (version == _loadVersion)
            {
                await _showMessageAsync("Approving Signatory", ex.Message);
            }
        }
    }

    private async Task LoadRegionalOfficeAsync(string? regionalOffice)
    {
        var version = ++_loadVersion;
        var record = await _service.FindRecordAsync(regionalOffice!);
        // A newer load or selection has taken over, so this result is dropped.
        if (version != _loadVersion)
        {
            return;
        }

        // An office with no stored record gets blank fields, but its name still becomes the key
        // for Update and Remove.
        SetRecord(record ?? new ApprovingSignatoryRecord(), regionalOffice ?? string.Empty);
        StatusText = string.Empty;
    }

    private void SetRecord(ApprovingSignatoryRecord record, string originalRegionalOffice)
    {
        Region = record.Region ?? string.Empty;
        Address = record.Address ?? string.Empty;
        Division = record.Division ?? string.Empty;
        NameChief = record.NameChief ?? string.Empty;
        PositionChief = record.PositionChief ?? string.Empty;
        NameArd = record.NameArd ?? string.Empty;
        PosArd = record.PosArd ?? string.Empty;
        LraName = record.LraName ?? string.Empty;
        Admin = record.Admin ?? string.Empty;
        _originalRegionalOffice = originalRegionalOffice;
    }

    private void SelectRegionalOffice(string? regionalOffice)
    {
        // Makes any load still in flight discard its result, so it cannot overwrite fields set
        // just before this call.
        _loadVersion++;
        _suppressRegionSelectionChanged = true;
        try
        {
            // Prefers the list entry with its stored casing. For example, "region x" selects
            // "Region X" if that is listed; with no match, the given text itself is selected.
            SelectedRegionalOffice = RegionalOffices.FirstOrDefault(x => string.Equals(x, regionalOffice, StringComparison.OrdinalIgnoreCase)) ?? regionalOffice;
        }
        finally
        {
            _suppressRegionSelectionChanged = false;
        }
    }

    /// <summary>
    /// Every field is trimmed, and null becomes empty, before the record reaches the store or the
    /// save delegate.
    /// </summary>
    private ApprovingSignatoryRecord BuildRecord()
        => new ApprovingSignatoryRecord
        {
            Region = Region?.Trim() ?? string.Empty,
            Address = Address?.Trim() ?? string.Empty,
            Division = Division?.Trim() ?? string.Empty,
            NameChief = NameChief?.Trim() ?? string.Empty,
            PositionChief = PositionChief?.Trim() ?? string.Empty,
            NameArd = NameArd?.Trim() ?? string.Empty,
            PosArd = PosArd?.Trim() ?? string.Empty,
            LraName = LraName?.Trim() ?? string.Empty,
            Admin = Admin?.Trim() ?? string.Empty
        };

    /// <summary>
    /// Runs from the Region setter, so each record load and each edit of Region re-raises
    /// CanExecuteChanged. Only commands that are AsyncRelayCommand instances are notified.
    /// </summary>
    private void RaiseCommandStates()
    {
        (_okCommand as AsyncRelayCommand)?.RaiseCanExecuteChanged();
        (_addCommand as AsyncRelayCommand)?.RaiseCanExecuteChanged();
        (_updateCommand as AsyncRelayCommand)?.RaiseCanExecuteChanged();
        (_removeCommand as AsyncRelayCommand)?.RaiseCanExecuteChanged();
    }

    private async Task AddAsync()
    {
        var record = BuildRecord();
        if (!record.HasRegion)
        {
            await _showMessageAsync("Add Approving Signatory", "Fill up all details before adding.");
            return;
        }

        // If the store throws, the exception leaves this method before the list, fields or status
        // change.
        await _service.AddRecordAsync(record);

        // The list is reloaded before selecting so the new region exists as an entry. The fields
        // come from the saved record, and the selection triggers no read-back from the store.
        await LoadRegionalOfficesAsync();
        SetRecord(record, record.Region);
        SelectRegionalOffice(record.Region);
        StatusText = $"Record for {record.Region} was saved.";
    }

    private async Task UpdateAsync()
    {
        var record = BuildRecord();
        if (!record.HasRegion)
        {
            await _showMessageAsync("Update Approving Signatory", "Select a regional office from the list before updating.");
            return;
        }

        // Looked up by the key the record was loaded under, so a record whose Region was edited
        // replaces its old entry.
        if (!await _service.UpdateRecordAsync(_originalRegionalOffice, record))
        {
            await _showMessageAsync("Update Approving Signatory", "Record not found.");
            return;
        }

        await LoadRegionalOfficesAsync();
        SetRecord(record, record.Region);
        SelectRegionalOffice(record.Region);
        StatusText = $"Record for {record.Region} was updated.";
    }

    private async Task RemoveAsync()
    {
        // The key is chosen in order: the loaded key, then the selection, then the typed Region.
        var selectedRegionalOffice = string.IsNullOrWhiteSpace(_originalRegionalOffice)
            ? SelectedRegionalOffice ?? Region
            : _originalRegionalOffice;

        if (string.IsNullOrWhiteSpace(selectedRegionalOffice))
        {
            await _showMessageAsync("Delete Approving Signatory", "Select a regional office from the list before deleting.");
            return;
        }

        // Declining leaves the store and the fields unchanged.
        if (!await _confirmAsync("Delete Approving Signatory", $"Are you sure you want to delete the record for {selectedRegionalOffice}?"))
        {
            return;
        }

        if (!await _service.RemoveRecordAsync(selectedRegionalOffice))
        {
            await _showMessageAsync("Delete Approving Signatory", "Record not found.");
            return;
        }

        await LoadRegionalOfficesAsync();
        // After a delete, the first remaining office is selected and its record loaded. With none
        // left, the selection and fields are cleared.
        if (RegionalOffices.FirstOrDefault() is { } firstOffice && !string.IsNullOrWhiteSpace(firstOffice))
        {
            SelectRegionalOffice(firstOffice);
            await LoadRegionalOfficeAsync(firstOffice);
        }
        else
        {
            SelectRegionalOffice(null);
            SetRecord(new ApprovingSignatoryRecord(), string.Empty);
        }

        // Set last because LoadRegionalOfficeAsync clears StatusText; set earlier, the message
        // would be erased.
        StatusText = $"Record for {selectedRegionalOffice} was deleted.";
    }

    private async Task OkAsync()
    {
        // If the save delegate throws, RequestClose is not raised and the dialog stays open.
        await _saveSelectedRegionAsync(BuildRecord());
        _requestClose?.Invoke(true);
    }
}
