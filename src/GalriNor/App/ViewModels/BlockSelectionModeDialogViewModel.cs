/*
 * Keeps two linked flags that choose between selecting all blocks and selecting them manually,
 * with manual selected at the start. OK reports the mode that results from the flags, and Cancel
 * reports null, both through RequestClose.
 */
using System.Windows.Input;
using GalriNor.App.Helpers;
using GalriNor.App.Models;

namespace GalriNor.App.ViewModels;

public sealed class BlockSelectionModeDialogViewModel : ViewModelBase
{
    private bool _isAllSelected;
    private bool _isManualSelected = true;
    private Action<BlockSelectionModeDialogResult?>? _requestClose;

    public BlockSelectionModeDialogViewModel()
    {
        OkCommand = new RelayCommand(_ => _requestClose?.Invoke(new BlockSelectionModeDialogResult(SelectedMode)));
        CancelCommand = new RelayCommand(_ => _requestClose?.Invoke(null));
    }

    public event Action<BlockSelectionModeDialogResult?>? RequestClose
    {
        add => _requestClose += value;
        remove => _requestClose -= value;
    }

    public ICommand OkCommand { get; }

    public ICommand CancelCommand { get; }

    public bool IsAllSelected
    {
        get => _isAllSelected;
        set
        {
            // Setting one flag to true clears the other. Setting it to false leaves the other
            // unchanged, so both can end up false.
            if (SetProperty(ref _isAllSelected, value) && value)
            {
                IsManualSelected = false;
            }
        }
    }

    public bool IsManualSelected
    {
        get => _isManualSelected;
        set
        {
            if (SetProperty(ref _isManualSelected, value) && value)
            {
                IsAllSelected = false;
            }
        }
    }

    /// <summary>
    /// Only IsAllSelected is checked, so when both flags are false the mode is Manual.
    /// </summary>
    private BlockSelectionMode SelectedMode => IsAllSelected
        ? BlockSelectionMode.All
        : BlockSelectionMode.Manual;
}
