/*
 * Backs a dialog that picks a number of spaces from 0 to 5. OK raises RequestClose with a result
 * holding that number, and Close raises it with null, so the listener tells confirm from cancel by
 * null.
 */
using System;
using System.Collections.Generic;
using System.Windows.Input;
using GalriNor.App.Helpers;
using GalriNor.App.Models;

namespace GalriNor.App.ViewModels;

public sealed class AddSpacesToTextDialogViewModel : ViewModelBase
{
    private int _numberOfSpaces = 1;

    public AddSpacesToTextDialogViewModel()
    {
        OkCommand = new RelayCommand(_ => Confirm());
        CloseCommand = new RelayCommand(_ => Cancel());
    }

    public event Action<AddSpacesToTextDialogResult?>? RequestClose;
    public ICommand OkCommand { get; }
    public ICommand CloseCommand { get; }
    public IReadOnlyList<int> SpaceOptions { get; } =
    [
        0,
        1,
        2,
        3,
        4,
        5
    ];

    public int NumberOfSpaces
    {
        get => _numberOfSpaces;
        // Out-of-range values are clamped to the SpaceOptions range, so 9 becomes 5 and -2 becomes
        // 0.
        set => SetProperty(ref _numberOfSpaces, Math.Clamp(value, 0, 5));
    }

    private void Confirm() => RequestClose?.Invoke(new AddSpacesToTextDialogResult(NumberOfSpaces));
    private void Cancel() => RequestClose?.Invoke(null);
}
