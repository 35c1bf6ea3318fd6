/*
 * Backs a dialog for corner monument options, starting from a dictionary of string preferences.
 * The constructor reads each setting through GetString or GetBool with a fallback, and the two
 * labels fall back through a second key before a built-in value. Each of the three commands raises
 * RequestClose with the action that closed the dialog and a snapshot of the current options. The
 * caller can therefore tell Preferences, Close and OK apart and still see any edits the user made.
 * The plotting scale is only displayed and is not part of the result.
 */
using System;
using System.Collections.Generic;
using System.Windows.Input;
using Localization;
using GalriNor.App.Helpers;
using GalriNor.App.Models;

namespace GalriNor.App.ViewModels;

public sealed class CreateCornerMonDialogViewModel : ViewModelBase
{
    /// <summary>
    /// Read from preferences with a default of "100"; it appears only through PlottingScaleText and
    /// is not passed to BuildResult.
    /// </summary>
    private string _plottingScale;
    private string _boundaryMonumentLabel;
    private string _newMonumentLabel;
    private bool _skipBoundaryMonumentLabel;
    private bool _skipNewMonumentLabel;
    private bool _addBoundaryDoubleCircle;
    private bool _skipWipeout;
    private bool _reduceMotherLotMonumentDiameter50;

    private Action<CreateCornerMonDialogResult>? _requestClose;
    private readonly ICommand _preferencesCommand;
    private readonly ICommand _okCommand;
    private readonly ICommand _closeCommand;

    public CreateCornerMonDialogViewModel(IReadOnlyDictionary<string, string> preferences)
    {
        _plottingScale = GetString(preferences, StringTable.cp(), "100");
        // Two-level fallback: a missing or blank primary key falls to the secondary key, and if
        // that is missing or blank too, the StringTable value is used.
        _boundaryMonumentLabel = GetString(
            preferences,
            StringTable.bTn(),
            GetString(preferences, StringTable.bTO(), StringTable.bTo()));
        _newMonumentLabel = GetString(
            preferences,
            StringTable.bTP(),
            GetString(preferences, StringTable.bTp(), StringTable.bTQ()));
        _skipBoundaryMonumentLabel = GetBool(preferences, StringTable.BnS(), false);
        _skipNewMonumentLabel = GetBool(preferences, StringTable.BnT(), false);
        // The only flag that defaults to true when the preference is absent or unreadable.
        _addBoundaryDoubleCircle = GetBool(preferences, StringTable.BnU(), true);
        _skipWipeout = GetBool(preferences, StringTable.BnV(), false);
        _reduceMotherLotMonumentDiameter50 = GetBool(
            preferences,
            StringTable.bTs(),
            false);

        // All three commands are always enabled and each one closes the dialog.
        _preferencesCommand = new RelayCommand(_ => OnPreferencesExecuted(), null);
        _okCommand = new RelayCommand(_ => OnOkExecuted(), null);
        _closeCommand = new RelayCommand(_ => OnCloseExecuted(), null);
    }

    public event Action<CreateCornerMonDialogResult>? RequestClose
    {
        add => _requestClose += value;
        remove => _requestClose -= value;
    }

    public ICommand PreferencesCommand => _preferencesCommand;

    public ICommand OkCommand => _okCommand;

    public ICommand CloseCommand => _closeCommand;

    public string PlottingScale
    {
        get => _plottingScale;
        set
        {
            if (SetProperty(ref _plottingScale, value, nameof(PlottingScale)))
            {
                // PlottingScaleText is derived from this value, so its change must be raised as
                // well or the displayed label would stay stale.
                OnPropertyChanged(nameof(PlottingScaleText));
            }
        }
    }

    /// <summary>
    /// For example, a scale of "100" is shown as "КФП = 100".
    /// </summary>
    public string PlottingScaleText => "КФП = " + PlottingScale;

    public string BoundaryMonumentLabel
    {
        get => _boundaryMonumentLabel;
        set => SetProperty(ref _boundaryMonumentLabel, value, nameof(BoundaryMonumentLabel));
    }

    public string NewMonumentLabel
    {
        get => _newMonumentLabel;
        set => SetProperty(ref _newMonumentLabel, value, nameof(NewMonumentLabel));
    }

    public bool SkipBoundaryMonumentLabel
    {
        get => _skipBoundaryMonumentLabel;
        set => SetProperty(ref _skipBoundaryMonumentLabel, value, nameof(SkipBoundaryMonumentLabel));
    }

    public bool SkipNewMonumentLabel
    {
        get => _skipNewMonumentLabel;
        set => SetProperty(ref _skipNewMonumentLabel, value, nameof(SkipNewMonumentLabel));
    }

    public bool AddBoundaryDoubleCircle
    {
        get => _addBoundaryDoubleCircle;
        set => SetProperty(ref _addBoundaryDoubleCircle, value, nameof(AddBoundaryDoubleCircle));
    }

    public bool SkipWipeout
    {
        get => _skipWipeout;
        set => SetProperty(ref _skipWipeout, value, nameof(SkipWipeout));
    }

    public bool ReduceMotherLotMonumentDiameter50
    {
        get => _reduceMotherLotMonumentDiameter50;
        set => SetProperty(ref _reduceMotherLotMonumentDiameter50, value, nameof(ReduceMotherLotMonumentDiameter50));
    }

    /// <summary>
    /// Every action, including Close, carries the current option values, so the caller decides
    /// whether to use or discard them.
    /// </summary>
    private CreateCornerMonDialogResult BuildResult(CreateCornerMonDialogAction action)
    {
        return new CreateCornerMonDialogResult(
            action,
            new CreateCornerMonOptions(
                BoundaryMonumentLabel,
                NewMonumentLabel,
                SkipBoundaryMonumentLabel,
                SkipNewMonumentLabel,
                AddBoundaryDoubleCircle,
                SkipWipeout,
                ReduceMotherLotMonumentDiameter50));
    }

    private static string GetString(
        IReadOnlyDictionary<string, string> preferences,
        string key,
        string fallback)
    {
        // Blank values are treated like missing keys; a non-blank value is returned trimmed.
        if (!preferences.TryGetValue(key, out string? value) || string.IsNullOrWhiteSpace(value))
        {
            return fallback;
        }

        return value.Trim();
    }

    private static bool GetBool(
        IReadOnlyDictionary<string, string> preferences,
        string key,
        bool fallback)
    {
        if (!preferences.TryGetValue(key, out string? value) || string.IsNullOrWhiteSpace(value))
        {
            return fallback;
        }

        // Accepts "true" and "false" in any letter case before the numeric and word forms are
        // tried.
        if (bool.TryParse(value, out bool parsed))
        {
            return parsed;
        }

        // These comparisons use the value untrimmed, so " 1" matches neither list and falls
        // through to the fallback.
        if (string.Equals(value, "1", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(value, "Есть", StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        if (string.Equals(value, "0", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(value, "Нет", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        // Any other text, such as "yes", keeps the fallback rather than guessing.
        return fallback;
    }

    /// <summary>
    /// Preferences also closes the dialog, with its own action value, so the caller can open
    /// preferences and show the dialog again.
    /// </summary>
    private void OnPreferencesExecuted() =>
        _requestClose?.Invoke(BuildResult(CreateCornerMonDialogAction.Preferences));

    private void OnCloseExecuted() =>
        _requestClose?.Invoke(BuildResult(CreateCornerMonDialogAction.Close));

    private void OnOkExecuted() =>
        _requestClose?.Invoke(BuildResult(CreateCornerMonDialogAction.Ok));
}
