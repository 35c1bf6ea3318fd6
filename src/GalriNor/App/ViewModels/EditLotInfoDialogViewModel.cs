/*
 * Holds the editable text fields of a parcel lot dialog and validates them before handing them
 * back through RequestClose. LoadLotInfo fills the fields from a PolylineLotRecord and marks the
 * dialog as editing; ClearLotInfo empties the fields and clears that mark. Update succeeds only
 * while the mark is set. Each command ends the dialog with a different result: Select with a fixed
 * record, Update with the trimmed fields, and Close with null. Validation failures go to the
 * injected message callback and leave the dialog open.
 */
using System.Windows.Input;
using ParcelImport;
using GalriNor.App.Helpers;

namespace GalriNor.App.ViewModels;

public sealed class EditLotInfoDialogViewModel : ViewModelBase
{
    private readonly Func<string, string, Task> _showMessageAsync;
    /// <summary>
    /// Read from ParcelLotEditor.ParcelLayerNames when the view model is created and exposed
    /// unchanged as ParcelTypes.
    /// </summary>
    private readonly IReadOnlyList<string> _parcelTypes = ParcelLotEditor.ParcelLayerNames;
    private string _parcelType = string.Empty;
    private string _objectCount = string.Empty;
    private string _priorityNumber = string.Empty;
    private string _lotNumber = string.Empty;
    private string _claimant = string.Empty;
    private string _blockNumber = string.Empty;
    /// <summary>
    /// Set only by LoadLotInfo and reset by ClearLotInfo. While it is false, UpdateAsync shows a
    /// message instead of closing.
    /// </summary>
    private bool _isEditingExistingLot;
    private Action<EditLotInfoDialogResult?>? _requestClose;

    public EditLotInfoDialogViewModel(Func<string, string, Task> showMessageAsync)
    {
        _showMessageAsync = showMessageAsync;
        SelectParcelCommand = new RelayCommand(_ => SelectParcel());
        UpdateCommand = new AsyncRelayCommand(_ => UpdateAsync());
        CloseCommand = new RelayCommand(_ => Close());
    }

    public event Action<EditLotInfoDialogResult?>? RequestClose
    {
        add => _requestClose = (Action<EditLotInfoDialogResult?>?)Delegate.Combine(_requestClose, value);
        remove => _requestClose = (Action<EditLotInfoDialogResult?>?)Delegate.Remove(_requestClose, value);
    }

    public IReadOnlyList<string> ParcelTypes => _parcelTypes;

    public ICommand SelectParcelCommand { get; }

    public ICommand UpdateCommand { get; }

    public ICommand CloseCommand { get; }

    public string ParcelType
    {
        get => _parcelType;
        // Null is stored as an empty string, so the Trim calls in UpdateAsync never see null. The
        // same rule applies to every text property below.
        set => SetProperty(ref _parcelType, value ?? string.Empty);
    }

    public string ObjectCount
    {
        get => _objectCount;
        set => SetProperty(ref _objectCount, value ?? string.Empty);
    }

    public string PriorityNumber
    {
        get => _priorityNumber;
        set => SetProperty(ref _priorityNumber, value ?? string.Empty);
    }

    public string LotNumber
    {
        get => _lotNumber;
        set => SetProperty(ref _lotNumber, value ?? string.Empty);
    }

    public string Claimant
    {
        get => _claimant;
        set => SetProperty(ref _claimant, value ?? string.Empty);
    }

    public string BlockNumber
    {
        get => _blockNumber;
        set => SetProperty(ref _blockNumber, value ?? string.Empty);
    }

    public void LoadLotInfo(PolylineLotRecord block)
    {
        // A blank layer name on the lot info falls back to the entity's own layer name.
        ParcelType = string.IsNullOrWhiteSpace(block.LotInfo.LayerName) ? block.Entity.LayerName : block.LotInfo.LayerName;
        // Counts of zero or less show as empty text, so UpdateAsync reports the field as missing
        // until the user fills it in.
        ObjectCount = block.LotInfo.ObjectCount > 0 ? block.LotInfo.ObjectCount.ToString(System.Globalization.CultureInfo.InvariantCulture) : string.Empty;
        PriorityNumber = block.LotInfo.PriorityNumber > 0 ? block.LotInfo.PriorityNumber.ToString(System.Globalization.CultureInfo.InvariantCulture) : string.Empty;
        LotNumber = block.LotInfo.LotNumber;
        Claimant = block.LotInfo.Claimant;
        BlockNumber = block.LotInfo.BlockNumber;
        _isEditingExistingLot = true;
    }

    public void ClearLotInfo()
    {
        ParcelType = string.Empty;
        ObjectCount = string.Empty;
        PriorityNumber = string.Empty;
        LotNumber = string.Empty;
        Claimant = string.Empty;
        BlockNumber = string.Empty;
        _isEditingExistingLot = false;
    }

    private void SelectParcel()
    {
        ClearLotInfo();
        // Fields are cleared before closing, so the dialog no longer counts as editing a lot.
        // Every text field of the result is a fixed "-".
        _requestClose?.Invoke(new EditLotInfoDialogResult(EditLotInfoDialogAction.Select, "-", "-", "-", "-", "-", "-"));
    }

    private Task UpdateAsync()
    {
        // The checks run in this order, and the first failure returns its message task and leaves
        // the dialog open. BlockNumber is the only field allowed to be blank.
        if (!_isEditingExistingLot)
        {
            return _showMessageAsync("NO-BLOCK-TO-EDIT", "Select an existing parcel block to edit.");
        }

        if (string.IsNullOrWhiteSpace(LotNumber) || string.IsNullOrWhiteSpace(Claimant) || string.IsNullOrWhiteSpace(PriorityNumber) || string.IsNullOrWhiteSpace(ObjectCount) || string.IsNullOrWhiteSpace(ParcelType))
        {
            return _showMessageAsync("LOT INFO ERROR", "Please enter all data");
        }

        if (!ParcelLotEditor.IsParcelLayer(ParcelType))
        {
            return _showMessageAsync("BLOCK-NAME-CHECK", "Block name must be an existing parcel type.");
        }

        // int.TryParse accepts signed values, so "-1" passes. Only the format is checked, and the
        // parsed number is discarded.
        if (!int.TryParse(PriorityNumber.Trim(), out _))
        {
            return _showMessageAsync("LOT INFO ERROR", "Please make sure the priority number is numeric.");
        }

        if (!int.TryParse(ObjectCount.Trim(), out _))
        {
            return _showMessageAsync("NUMERIC-OBJECT-TEST", "Please make sure you are entering numeric values.");
        }

        // Every field is trimmed on the way out, e.g. " 7 " becomes "7".
        _requestClose?.Invoke(new EditLotInfoDialogResult(EditLotInfoDialogAction.Update, ParcelType.Trim(), ObjectCount.Trim(), PriorityNumber.Trim(), LotNumber.Trim(), Claimant.Trim(), BlockNumber.Trim()));
        return Task.CompletedTask;
    }

    private void Close()
    {
        // Closing passes null, which tells the caller apart from the Select and Update results.
        _requestClose?.Invoke(null);
    }
}
