/*
 * Backs a dialog choosing between inserting and removing a corner. Two flags are kept from both
 * being true; OK returns the chosen action and Cancel returns null.
 */
using System;
using System.Windows.Input;
using GalriNor.App.Helpers;
using GalriNor.App.Models;

namespace GalriNor.App.ViewModels;

public sealed class InsertRemoveCornerActionDialogViewModel : ViewModelBase
{
    private bool isInsertSelected = true;
    private bool isRemoveSelected;

    public InsertRemoveCornerActionDialogViewModel()
    {
        OkCommand = new RelayCommand(_ => RequestClose?.Invoke(new InsertRemoveCornerActionDialogResult(SelectedAction)));
        CancelCommand = new RelayCommand(_ => RequestClose?.Invoke(null));
    }

    public event Action<InsertRemoveCornerActionDialogResult?>? RequestClose;

    public ICommand OkCommand { get; }

    public ICommand CancelCommand { get; }

    public bool IsInsertSelected
    {
        get => isInsertSelected;
        set
        {
            // Selecting one option clears the other, but clearing one selects nothing. If both end
            // up false, SelectedAction falls back to Insert.
            if (SetProperty(ref isInsertSelected, value) && value)
                IsRemoveSelected = false;
        }
    }

    public bool IsRemoveSelected
    {
        get => isRemoveSelected;
        set
        {
            if (SetProperty(ref isRemoveSelected, value) && value)
                IsInsertSelected = false;
        }
    }

    private InsertRemoveCornerAction SelectedAction => IsRemoveSelected
        ? InsertRemoveCornerAction.Remove
        : InsertRemoveCornerAction.Insert;
}
