/*
 * Holds the editable state of a manual claimant-label dialog: the label text, upper versus title
 * casing, whether the parcel definition is used, and mother versus resultant lot. The three
 * commands each raise RequestClose with a ClaimantLabelDialogResult. Apply and Get send a
 * ClaimantLabelOptions snapshot built from the current state with trimmed text, and Cancel sends
 * null options.
 */
using System;
using System.Windows.Input;
using GalriNor.App.Helpers;
using GalriNor.App.Models;

namespace GalriNor.App.ViewModels;

public sealed class ClaimantLabelManualViewModel : ViewModelBase
{
    private string claimantText = string.Empty;
    private bool isTitleCase;
    private bool fromParcelDefinition;
    private ClaimantLabelParcelType parcelType = ClaimantLabelParcelType.ResultantLot;
    private readonly ICommand applyCommand;
    private readonly ICommand getCommand;
    private readonly ICommand closeCommand;
    private Action<ClaimantLabelDialogResult>? requestClose;

    /// <summary>
    /// A null initialClaimantText becomes empty, and the other options default to upper case, no
    /// parcel definition and resultant lot.
    /// </summary>
    public ClaimantLabelManualViewModel(string? initialClaimantText = null)
        : this(new ClaimantLabelOptions(initialClaimantText ?? string.Empty, false, false, ClaimantLabelParcelType.ResultantLot))
    {
    }

    public ClaimantLabelManualViewModel(ClaimantLabelOptions initialOptions)
    {
        claimantText = initialOptions.ClaimantText;
        isTitleCase = initialOptions.IsTitleCase;
        fromParcelDefinition = initialOptions.FromParcelDefinition;
        parcelType = initialOptions.ParcelType;
        applyCommand = new RelayCommand(_ => RaiseApply());
        getCommand = new RelayCommand(_ => RaiseGet());
        closeCommand = new RelayCommand(_ => RaiseCancel());
    }

    /// <summary>
    /// The event wraps a private delegate, so each command's invoke is null-conditional and does
    /// nothing when no handler is attached.
    /// </summary>
    public event Action<ClaimantLabelDialogResult>? RequestClose
    {
        add => requestClose += value;
        remove => requestClose -= value;
    }

    public ICommand ApplyCommand => applyCommand;

    public ICommand GetCommand => getCommand;

    public ICommand CloseCommand => closeCommand;

    public string ClaimantText
    {
        get => claimantText;
        set => SetProperty(ref claimantText, value ?? string.Empty);
    }

    /// <summary>
    /// Derived purely from isTitleCase with no field of its own. Assigning false is ignored, so the
    /// casing only changes when true is assigned to one of IsUpperCase or IsTitleCase.
    /// </summary>
    public bool IsUpperCase
    {
        get => !isTitleCase;
        set
        {
            if (value)
            {
                IsTitleCase = false;
            }
        }
    }

    public bool IsTitleCase
    {
        get => isTitleCase;
        set
        {
            // IsUpperCase is notified only when SetProperty reports a change, because it has no
            // setter path that would raise its own notice.
            if (SetProperty(ref isTitleCase, value))
            {
                OnPropertyChanged(nameof(IsUpperCase));
            }
        }
    }

    public bool FromParcelDefinition
    {
        get => fromParcelDefinition;
        set
        {
            if (SetProperty(ref fromParcelDefinition, value))
            {
                // IsParcelDefinitionEnabled simply mirrors FromParcelDefinition, so it needs its
                // own notice to refresh bindings.
                OnPropertyChanged(nameof(IsParcelDefinitionEnabled));
            }
        }
    }

    public bool IsParcelDefinitionEnabled => FromParcelDefinition;

    /// <summary>
    /// IsMotherLot and IsResultantLot are two views of the single parcelType field, and assigning
    /// false to either is ignored.
    /// </summary>
    public bool IsMotherLot
    {
        get => parcelType == ClaimantLabelParcelType.MotherLot;
        set
        {
            if (value)
            {
                SetParcelType(ClaimantLabelParcelType.MotherLot);
            }
        }
    }

    public bool IsResultantLot
    {
        get => parcelType == ClaimantLabelParcelType.ResultantLot;
        set
        {
            if (value)
            {
                SetParcelType(ClaimantLabelParcelType.ResultantLot);
            }
        }
    }

    private void RaiseApply()
    {
        requestClose?.Invoke(new ClaimantLabelDialogResult(ClaimantLabelDialogAction.Apply, BuildOptions()));
    }

    /// <summary>
    /// Only the snapshot is trimmed and ClaimantText stays as typed, so "  ABC  " is sent as "ABC".
    /// </summary>
    private ClaimantLabelOptions BuildOptions()
    {
        return new ClaimantLabelOptions(ClaimantText.Trim(), IsTitleCase, FromParcelDefinition, parcelType);
    }

    private void SetParcelType(ClaimantLabelParcelType value)
    {
        // An unchanged value returns early so no redundant notices are raised.
        if (parcelType == value)
        {
            return;
        }

        parcelType = value;
        // Both flags are notified because changing parcelType flips both of them.
        OnPropertyChanged(nameof(IsMotherLot));
        OnPropertyChanged(nameof(IsResultantLot));
    }

    private void RaiseGet()
    {
        requestClose?.Invoke(new ClaimantLabelDialogResult(ClaimantLabelDialogAction.Get, BuildOptions()));
    }

    private void RaiseCancel()
    {
        // Cancel carries null options instead of a snapshot.
        requestClose?.Invoke(new ClaimantLabelDialogResult(ClaimantLabelDialogAction.Cancel, null));
    }
}
