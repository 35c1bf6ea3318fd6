/*
 * Holds seven include flags for a claimant-table dialog and returns them to the host through
 * RequestClose. The flags are seeded from a TableClaimantOptions instance, or from its Default
 * when the parameterless constructor is used. While the dialog is open they are edited through
 * bindable properties. Create sends a result wrapping options rebuilt from the current flags,
 * while Close sends null, so the host tells cancel from create by checking for null.
 */
using System;
using System.Windows.Input;
using GalriNor.App.Helpers;
using GalriNor.App.Models;

namespace GalriNor.App.ViewModels;

public sealed class TableClaimantDialogViewModel : ViewModelBase
{
    private bool includeLotNumber;
    private bool includeClaimant;
    private bool includeArea;
    private bool includeMotherLot;
    private bool includeResultantLot;
    private bool includeRoadLot;
    private bool includeAlley;
    private Action<TableClaimantDialogResult?>? requestClose;

    public TableClaimantDialogViewModel()
        : this(TableClaimantOptions.Default)
    {
    }

    public TableClaimantDialogViewModel(TableClaimantOptions options)
    {
        // Fields are assigned directly, so construction raises no change notifications.
        includeLotNumber = options.IncludeLotNumber;
        includeClaimant = options.IncludeClaimant;
        includeArea = options.IncludeArea;
        includeMotherLot = options.IncludeMotherLot;
        includeResultantLot = options.IncludeResultantLot;
        includeRoadLot = options.IncludeRoadLot;
        includeAlley = options.IncludeAlley;
        // Options are rebuilt when the command runs, so the result reflects every edit made before
        // the click.
        CreateTableCommand = new RelayCommand(_ => requestClose?.Invoke(new TableClaimantDialogResult(CreateOptions())));
        CloseCommand = new RelayCommand(_ => requestClose?.Invoke(null));
    }

    public event Action<TableClaimantDialogResult?>? RequestClose
    {
        add => requestClose += value;
        remove => requestClose -= value;
    }

    public ICommand CreateTableCommand { get; }

    public ICommand CloseCommand { get; }

    public bool IncludeLotNumber
    {
        get => includeLotNumber;
        set => SetProperty(ref includeLotNumber, value);
    }

    public bool IncludeClaimant
    {
        get => includeClaimant;
        set => SetProperty(ref includeClaimant, value);
    }

    public bool IncludeArea
    {
        get => includeArea;
        set => SetProperty(ref includeArea, value);
    }

    public bool IncludeMotherLot
    {
        get => includeMotherLot;
        set => SetProperty(ref includeMotherLot, value);
    }

    public bool IncludeResultantLot
    {
        get => includeResultantLot;
        set => SetProperty(ref includeResultantLot, value);
    }

    public bool IncludeRoadLot
    {
        get => includeRoadLot;
        set => SetProperty(ref includeRoadLot, value);
    }

    public bool IncludeAlley
    {
        get => includeAlley;
        set => SetProperty(ref includeAlley, value);
    }

    /// <summary>
    /// The arguments are positional and all bool, so their order must match the
    /// TableClaimantOptions constructor. Swapping two would silently exchange those flags.
    /// </summary>
    private TableClaimantOptions CreateOptions() =>
        new(
            IncludeLotNumber,
            IncludeClaimant,
            IncludeArea,
            IncludeMotherLot,
            IncludeResultantLot,
            IncludeRoadLot,
            IncludeAlley);
}
