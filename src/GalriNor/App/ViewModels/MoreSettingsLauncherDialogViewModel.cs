/*
 * Backs a launcher dialog that lists six fixed settings options and hands the chosen one to a
 * caller-supplied async callback. OpenOptionCommand resolves its parameter to an option and sets
 * IsOpeningOption for the length of that callback. The flag disables the command while it is set
 * and is cleared in a finally block. CloseCommand only raises RequestClose.
 */
using System;
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using System.Windows.Input;
using GalriNor.App.Helpers;
using GalriNor.App.Models.Survey;

namespace GalriNor.App.ViewModels;

public sealed class MoreSettingsLauncherDialogViewModel : ViewModelBase
{
    /// <summary>
    /// Caller-supplied action that opens the chosen settings editor; this view model only works out
    /// which option was picked.
    /// </summary>
    private readonly Func<MoreSettingsOption, Task> _openOptionAsync;
    private bool _isOpeningOption;
    private Action? _requestClose;

    public MoreSettingsLauncherDialogViewModel(Func<MoreSettingsOption, Task> openOptionAsync)
    {
        _openOptionAsync = openOptionAsync;
        // The labels are display text only; just the Option value of each item reaches the
        // callback.
        Options = new ObservableCollection<MoreSettingsLauncherOption>
        {
            new("Standard title blocks", MoreSettingsOption.StandardTitleBlocks),
            new("Field Notes Cover", MoreSettingsOption.FieldNotesCover),
            new("Sketch Plan Certification", MoreSettingsOption.SketchPlanCertification),
            new("Conformity Certification", MoreSettingsOption.ConformityCertification),
            new("Authority to Print", MoreSettingsOption.AuthorityToPrint),
            new("Custom template", MoreSettingsOption.CustomSketchPlan)
        };

        // CanExecute is false while an open is in progress, so a second option cannot be launched
        // before the first callback completes.
        OpenOptionCommand = new AsyncRelayCommand(OpenAsync, _ => !IsOpeningOption);
        CloseCommand = new RelayCommand(_ => _requestClose?.Invoke());
    }

    public event Action? RequestClose
    {
        add => _requestClose += value;
        remove => _requestClose -= value;
    }

    public ObservableCollection<MoreSettingsLauncherOption> Options { get; }

    public ICommand OpenOptionCommand { get; }
    public ICommand CloseCommand { get; }

    public bool IsOpeningOption
    {
        get => _isOpeningOption;
        private set
        {
            if (SetProperty(ref _isOpeningOption, value))
            {
                (OpenOptionCommand as AsyncRelayCommand)?.RaiseCanExecuteChanged();
            }
        }
    }

    /// <summary>
    /// Accepts a list item, a raw MoreSettingsOption, or a string parsed case-insensitively, e.g.
    /// "fieldnotescover" gives FieldNotesCover. Any other parameter, including null, resolves to
    /// null, and the method returns without calling back.
    /// </summary>
    private async Task OpenAsync(object? parameter)
    {
        var option = parameter switch
        {
            MoreSettingsLauncherOption item => item.Option,
            MoreSettingsOption direct => direct,
            string label when Enum.TryParse<MoreSettingsOption>(label, true, out var parsed) => parsed,
            _ => (MoreSettingsOption?)null
        };

        if (option is null)
        {
            return;
        }

        IsOpeningOption = true;
        try
        {
            await _openOptionAsync(option.Value);
        }
        finally
        {
            // This runs in finally so the command is re-enabled even when the callback throws.
            IsOpeningOption = false;
        }
    }
}

public sealed class MoreSettingsLauncherOption
{
    public MoreSettingsLauncherOption(string label, MoreSettingsOption option)
    {
        Label = label;
        Option = option;
    }

    public string Label { get; }
    public MoreSettingsOption Option { get; }
}
