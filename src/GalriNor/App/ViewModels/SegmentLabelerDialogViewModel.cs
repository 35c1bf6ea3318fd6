using Avalonia.Controls;
using System;
using System.Windows.Input;
using GalriNor.App.Helpers;
using GalriNor.App.Models;

namespace GalriNor.App.ViewModels;

/// <summary>
/// Provides the data and behavior for the segment labeler dialog.
/// </summary>
public sealed class SegmentLabelerDialogViewModel : ViewModelBase
{
    private readonly Func<string, string, System.Threading.Tasks.Task> _showValidationAsync;
    private string _labelText = string.Empty;
    private string _activePresetText = string.Empty;

    /// <summary>
    /// Initializes a new instance of the <see cref="SegmentLabelerDialogViewModel"/> class.
    /// </summary>
    /// <param name="showValidationAsync">The callback used to show validation messages.</param>
    public SegmentLabelerDialogViewModel(Func<string, string, System.Threading.Tasks.Task> showValidationAsync)
    {
        _showValidationAsync = showValidationAsync;
        OkCommand = new AsyncRelayCommand(InvokeOkAsync);
        CancelCommand = new RelayCommand(Cancel);
    }

    /// <summary>
    /// Occurs when the dialog requests to close.
    /// </summary>
    public event Action<SegmentLabelerDialogResult?>? RequestClose;

    /// <summary>
    /// Gets the command used to confirm the dialog.
    /// </summary>
    public ICommand OkCommand { get; }

    /// <summary>
    /// Gets the command used to cancel the dialog.
    /// </summary>
    public ICommand CancelCommand { get; }

    /// <summary>
    /// Gets or sets the label text entered by the user.
    /// </summary>
    public string LabelText
    {
        get => _labelText;
        set => SetProperty(ref _labelText, value);
    }

    /// <summary>
    /// Gets or sets a value indicating whether the Creek preset is active.
    /// </summary>
    public bool IsCreek
    {
        get => IsPresetActive(SegmentLinePresets.CreekLabel);
        set => SetPresetIfSelected(value, SegmentLinePresets.CreekLabel);
    }

    /// <summary>
    /// Gets or sets a value indicating whether the River preset is active.
    /// </summary>
    public bool IsRiver
    {
        get => IsPresetActive(SegmentLinePresets.RiverLabel);
        set => SetPresetIfSelected(value, SegmentLinePresets.RiverLabel);
    }

    /// <summary>
    /// Gets or sets a value indicating whether the Sea preset is active.
    /// </summary>
    public bool IsSea
    {
        get => IsPresetActive(SegmentLinePresets.SeaLabel);
        set => SetPresetIfSelected(value, SegmentLinePresets.SeaLabel);
    }

    /// <summary>
    /// Gets or sets a value indicating whether the Bay preset is active.
    /// </summary>
    public bool IsBay
    {
        get => IsPresetActive(SegmentLinePresets.BayLabel);
        set => SetPresetIfSelected(value, SegmentLinePresets.BayLabel);
    }

    /// <summary>
    /// Gets or sets a value indicating whether the Gulf preset is active.
    /// </summary>
    public bool IsGulf
    {
        get => IsPresetActive(SegmentLinePresets.GulfLabel);
        set => SetPresetIfSelected(value, SegmentLinePresets.GulfLabel);
    }

    /// <summary>
    /// Gets or sets a value indicating whether the Strait preset is active.
    /// </summary>
    public bool IsStrait
    {
        get => IsPresetActive(SegmentLinePresets.StraitLabel);
        set => SetPresetIfSelected(value, SegmentLinePresets.StraitLabel);
    }

    /// <summary>
    /// Gets or sets a value indicating whether the Barangay Road preset is active.
    /// </summary>
    public bool IsBarangayRoad
    {
        get => IsPresetActive(SegmentLinePresets.BarangayRoadLabel);
        set => SetPresetIfSelected(value, SegmentLinePresets.BarangayRoadLabel);
    }

    /// <summary>
    /// Gets or sets a value indicating whether the Provincial Road preset is active.
    /// </summary>
    public bool IsProvincialRoad
    {
        get => IsPresetActive(SegmentLinePresets.ProvincialRoadLabel);
        set => SetPresetIfSelected(value, SegmentLinePresets.ProvincialRoadLabel);
    }

    /// <summary>
    /// Gets or sets a value indicating whether the National Road preset is active.
    /// </summary>
    public bool IsNationalRoad
    {
        get => IsPresetActive(SegmentLinePresets.NationalRoadLabel);
        set => SetPresetIfSelected(value, SegmentLinePresets.NationalRoadLabel);
    }

    /// <summary>
    /// Determines whether the specified preset is active.
    /// </summary>
    /// <param name="presetName">The preset display name.</param>
    /// <returns><see langword="true"/> when the preset is active; otherwise, <see langword="false"/>.</returns>
    private bool IsPresetActive(string presetName)
    {
        return string.Equals(_activePresetText, presetName, System.StringComparison.Ordinal);
    }

    /// <summary>
    /// Selects the specified preset when it is checked.
    /// </summary>
    /// <param name="isChecked">A value indicating whether the preset checkbox is checked.</param>
    /// <param name="presetName">The preset display name.</param>
    private void SetPresetIfSelected(bool isChecked, string presetName)
    {
        // Unchecking a preset is ignored, so a preset stays active until another one is checked;
        // typing in the label box does not clear it either.
        if (!isChecked)
        {
            return;
        }

        // The active preset is stored apart from the label, so editing the label text after
        // picking a preset leaves that preset still reading as checked.
        _activePresetText = presetName;
        LabelText = presetName;
        // All nine flags share one backing field, so every one must be re-announced; otherwise the
        // previously checked preset would keep showing as checked in the view.
        OnPropertyChanged(nameof(IsCreek));
        OnPropertyChanged(nameof(IsRiver));
        OnPropertyChanged(nameof(IsSea));
        OnPropertyChanged(nameof(IsBay));
        OnPropertyChanged(nameof(IsGulf));
        OnPropertyChanged(nameof(IsStrait));
        OnPropertyChanged(nameof(IsBarangayRoad));
        OnPropertyChanged(nameof(IsProvincialRoad));
        OnPropertyChanged(nameof(IsNationalRoad));
    }

    /// <summary>
    /// Validates the dialog input and closes the dialog with the entered value.
    /// </summary>
    /// <returns>A task that completes when the operation is finished.</returns>
    private async System.Threading.Tasks.Task OkAsync()
    {
        // Whitespace is removed before the check and before the result is built, so "  Creek "
        // closes with "Creek" and a blank entry never closes the dialog.
        var trimmedText = LabelText.Trim();
        if (string.IsNullOrWhiteSpace(trimmedText))
        {
            // The dialog stays open after the message; only a valid name raises RequestClose.
            await _showValidationAsync("Invalid Name Entry", "Please specify line segment name to proceed.");
            return;
        }

        RequestClose?.Invoke(new SegmentLabelerDialogResult(trimmedText));
    }

    /// <summary>
    /// Runs the confirm operation for the command.
    /// </summary>
    /// <param name="parameter">The command parameter supplied by the UI framework.</param>
    /// <returns>A task that completes when the operation is finished.</returns>
    private System.Threading.Tasks.Task InvokeOkAsync(object? parameter)
    {
        return OkAsync();
    }

    /// <summary>
    /// Closes the dialog without returning a result.
    /// </summary>
    /// <param name="parameter">The command parameter supplied by the UI framework.</param>
    private void Cancel(object? parameter)
    {
        // A null result marks cancellation, which is how a listener tells it apart from a
        // confirmed name.
        RequestClose?.Invoke(null);
    }
}
