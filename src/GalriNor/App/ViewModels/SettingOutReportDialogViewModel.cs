using System;
using System.Threading.Tasks;
using System.Windows.Input;
using GalriNor.App.Helpers;
using GalriNor.App.Models;
using GalriNor.App.Models.Survey;

namespace GalriNor.App.ViewModels;

/// <summary>
/// Provides the data and behavior for the setting-out report dialog.
/// </summary>
public sealed class SettingOutReportDialogViewModel : ViewModelBase
{
    private readonly Func<string, Task<string>> _pickDocxFileAsync;
    private readonly Func<string, Task<string>> _pickTextFileAsync;
    /// <summary>
    /// Automatic starts selected, so a dialog the user never touches exports in automatic mode.
    /// </summary>
    private bool _isAutomaticSelected = true;
    private bool _isManualSelected;
    private string _outputFilePath;
    private string _fieldNotesFilePath;
    private bool _openFolderAfterExport = true;
    private string _statusMessage;
    /// <summary>
    /// The event is backed by this private delegate so the commands below can invoke it directly.
    /// </summary>
    private Action<SettingOutReportDialogResult?>? _requestClose;

    /// <summary>
    /// Initializes a new instance of the <see cref="SettingOutReportDialogViewModel"/> class.
    /// </summary>
    /// <param name="defaultOutputFilePath">The default output DOCX path.</param>
    /// <param name="defaultFieldNotesFilePath">The default field notes text path.</param>
    /// <param name="automaticTraverseCount">The automatic traverse count.</param>
    /// <param name="selectedTraverseCount">The selected traverse count.</param>
    /// <param name="setAlongBoundaryStationCount">The set-along-boundary station count.</param>
    /// <param name="pickDocxFileAsync">The callback used to select a DOCX path.</param>
    /// <param name="pickTextFileAsync">The callback used to select a text path.</param>
    public SettingOutReportDialogViewModel(
        string defaultOutputFilePath,
        string defaultFieldNotesFilePath,
        int automaticTraverseCount,
        int selectedTraverseCount,
        int setAlongBoundaryStationCount,
        Func<string, Task<string>> pickDocxFileAsync,
        Func<string, Task<string>> pickTextFileAsync)
    {
        _pickDocxFileAsync = pickDocxFileAsync;
        _pickTextFileAsync = pickTextFileAsync;
        _outputFilePath = defaultOutputFilePath;
        _fieldNotesFilePath = defaultFieldNotesFilePath;
        AutomaticTraverseCount = automaticTraverseCount;
        SelectedTraverseCount = selectedTraverseCount;
        SetAlongBoundaryStationCount = setAlongBoundaryStationCount;
        // The status message depends only on the selected traverse count and the boundary station
        // count; the automatic traverse count does not affect it.
        _statusMessage = BuildStatusMessage(selectedTraverseCount, setAlongBoundaryStationCount);
        BrowseReportCommand = new AsyncRelayCommand(InvokeBrowseReportAsync);
        BrowseFieldNotesCommand = new AsyncRelayCommand(InvokeBrowseFieldNotesAsync);
        // Export is enabled only while both paths are non-blank; the path setters below refresh
        // this.
        ExportCommand = new RelayCommand(InvokeExport, CanExport);
        CancelCommand = new RelayCommand(InvokeCancel);
    }

    /// <summary>
    /// Occurs when the dialog requests to close.
    /// </summary>
    public event Action<SettingOutReportDialogResult?>? RequestClose
    {
        add => _requestClose += value;
        remove => _requestClose -= value;
    }

    /// <summary>
    /// Gets the command used to browse the report output location.
    /// </summary>
    public ICommand BrowseReportCommand { get; }

    /// <summary>
    /// Gets the command used to browse the field notes location.
    /// </summary>
    public ICommand BrowseFieldNotesCommand { get; }

    /// <summary>
    /// Gets the command used to export the report.
    /// </summary>
    public ICommand ExportCommand { get; }

    /// <summary>
    /// Gets the command used to cancel the dialog.
    /// </summary>
    public ICommand CancelCommand { get; }

    /// <summary>
    /// Gets the automatic traverse count.
    /// </summary>
    public int AutomaticTraverseCount { get; }

    /// <summary>
    /// Gets the explicit traverse count in the selected-traverse path.
    /// </summary>
    public int SelectedTraverseCount { get; }

    /// <summary>
    /// Gets the onboundary station count.
    /// </summary>
    public int SetAlongBoundaryStationCount { get; }

    /// <summary>
    /// Gets or sets a value indicating whether the automatic mode is active.
    /// </summary>
    public bool IsAutomaticSelected
    {
        get => _isAutomaticSelected;
        set
        {
            // Returning when the value is unchanged stops the two mode setters from calling each
            // other endlessly.
            if (!SetProperty(ref _isAutomaticSelected, value))
            {
                return;
            }

            // Only a true value clears the other mode; setting false leaves the other untouched,
            // so both can read false at once.
            if (value)
            {
                IsManualSelected = false;
            }
        }
    }

    /// <summary>
    /// Gets or sets a value indicating whether the manual mode is active.
    /// </summary>
    public bool IsManualSelected
    {
        get => _isManualSelected;
        set
        {
            // Same guard as the automatic setter; without it the paired setters would keep calling
            // each other.
            if (!SetProperty(ref _isManualSelected, value))
            {
                return;
            }

            // Selecting manual switches automatic off, keeping the two choices exclusive when
            // either is set true.
            if (value)
            {
                IsAutomaticSelected = false;
            }
        }
    }

    /// <summary>
    /// Gets or sets the selected output DOCX path.
    /// </summary>
    public string OutputFilePath
    {
        get => _outputFilePath;
        set
        {
            // Null is stored as an empty string so the property never returns null, and the export
            // command is refreshed only on an actual change.
            if (SetProperty(ref _outputFilePath, value ?? string.Empty))
            {
                RaiseExportCommandCanExecuteChanged();
            }
        }
    }

    /// <summary>
    /// Gets or sets the selected field notes path.
    /// </summary>
    public string FieldNotesFilePath
    {
        get => _fieldNotesFilePath;
        set
        {
            // Same null-to-empty rule as the report path; a blank field notes path disables
            // export.
            if (SetProperty(ref _fieldNotesFilePath, value ?? string.Empty))
            {
                RaiseExportCommandCanExecuteChanged();
            }
        }
    }

    /// <summary>
    /// Gets or sets a value indicating whether the output folder should open after export.
    /// </summary>
    public bool OpenFolderAfterExport
    {
        get => _openFolderAfterExport;
        set => SetProperty(ref _openFolderAfterExport, value);
    }

    /// <summary>
    /// Gets or sets the status message shown in the dialog.
    /// </summary>
    public string StatusMessage
    {
        get => _statusMessage;
        set => SetProperty(ref _statusMessage, value ?? string.Empty);
    }

    /// <summary>
    /// Opens a save-file dialog for the report path.
    /// </summary>
    /// <returns>A task that completes when the browse operation is finished.</returns>
    private async Task BrowseReportAsync()
    {
        var selectedPath = await _pickDocxFileAsync(OutputFilePath);
        // A blank result from the picker is treated as the user cancelling, so the current path
        // and status message are kept.
        if (string.IsNullOrWhiteSpace(selectedPath))
        {
            return;
        }

        OutputFilePath = selectedPath;
        // The status message is replaced only after a real selection, overwriting the initial
        // summary built in the constructor.
        StatusMessage = SettingOutReportDialogResources.ReportOutputUpdatedMessage;
    }

    /// <summary>
    /// Opens a save-file dialog for the field notes path.
    /// </summary>
    /// <returns>A task that completes when the browse operation is finished.</returns>
    private async Task BrowseFieldNotesAsync()
    {
        var selectedPath = await _pickTextFileAsync(FieldNotesFilePath);
        // A blank picker result keeps the existing field notes path unchanged.
        if (string.IsNullOrWhiteSpace(selectedPath))
        {
            return;
        }

        FieldNotesFilePath = selectedPath;
        StatusMessage = SettingOutReportDialogResources.FieldNotesUpdatedMessage;
    }

    /// <summary>
    /// Determines whether the dialog can export.
    /// </summary>
    /// <returns><see langword="true"/> when both paths are populated; otherwise, <see langword="false"/>.</returns>
    private bool CanExport()
    {
        return !string.IsNullOrWhiteSpace(OutputFilePath)
            && !string.IsNullOrWhiteSpace(FieldNotesFilePath);
    }

    /// <summary>
    /// Builds the dialog status message from the work parameters.
    /// </summary>
    /// <param name="traverseCount">The traverse count.</param>
    /// <param name="setAlongBoundaryStationCount">The set-along-boundary station count.</param>
    /// <returns>The dialog status message.</returns>
    private static string BuildStatusMessage(int traverseCount, int setAlongBoundaryStationCount)
    {
        // Traverse work takes precedence: with 3 traverses and 5 boundary stations the message
        // reads "3-line selected-traverse report path.".
        if (traverseCount > 0)
        {
            return $"{traverseCount}-line selected-traverse report path.";
        }

        // Reached only when the traverse count is zero or negative and at least one boundary
        // station exists.
        if (setAlongBoundaryStationCount > 0)
        {
            return $"{setAlongBoundaryStationCount}-station onboundary path exists in the desktop workflow but is not yet available here.";
        }

        // Shown when both counts are zero or below.
        return "No selected traverse or onboundary setting-out work was found in the current survey data.";
    }

    /// <summary>
    /// Notifies the export command that its availability may have changed.
    /// </summary>
    private void RaiseExportCommandCanExecuteChanged()
    {
        // The cast only succeeds because the constructor creates ExportCommand as a RelayCommand;
        // any other command type would skip the notification.
        var command = ExportCommand as RelayCommand;
        command?.RaiseCanExecuteChanged();
    }

    /// <summary>
    /// Creates the dialog result from the current response values.
    /// </summary>
    /// <returns>The dialog result.</returns>
    private SettingOutReportDialogResult CreateExportResult()
    {
        // Manual wins whenever it is true; if neither mode is selected the result falls back to
        // automatic.
        return new SettingOutReportDialogResult(
            IsManualSelected ? SettingOutReportSelectionMode.Manual : SettingOutReportSelectionMode.Automatic,
            OutputFilePath,
            FieldNotesFilePath,
            OpenFolderAfterExport);
    }

    /// <summary>
    /// Runs the report browse operation for the command.
    /// </summary>
    /// <param name="parameter">The command parameter.</param>
    /// <returns>A task that completes when the browse operation is finished.</returns>
    private Task InvokeBrowseReportAsync(object? parameter)
    {
        return BrowseReportAsync();
    }

    /// <summary>
    /// Runs the field notes browse operation for the command.
    /// </summary>
    /// <param name="parameter">The command parameter.</param>
    /// <returns>A task that completes when the browse operation is finished.</returns>
    private Task InvokeBrowseFieldNotesAsync(object? parameter)
    {
        return BrowseFieldNotesAsync();
    }

    /// <summary>
    /// Closes the dialog when export is chosen.
    /// </summary>
    /// <param name="parameter">The command parameter.</param>
    private void InvokeExport(object? parameter)
    {
        // No path check is made here; the command's CanExport guard is what keeps blank paths out
        // of the result.
        _requestClose?.Invoke(CreateExportResult());
    }

    /// <summary>
    /// Determines whether export is currently allowed.
    /// </summary>
    /// <param name="parameter">The command parameter.</param>
    /// <returns><see langword="true"/> when export can proceed; otherwise, <see langword="false"/>.</returns>
    private bool CanExport(object? parameter)
    {
        return CanExport();
    }

    /// <summary>
    /// Closes the dialog without returning a result.
    /// </summary>
    /// <param name="parameter">The command parameter.</param>
    private void InvokeCancel(object? parameter)
    {
        // A null result means the dialog closed without exporting.
        _requestClose?.Invoke(null);
    }
}
