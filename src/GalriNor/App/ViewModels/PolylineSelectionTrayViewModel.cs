using System.Collections.ObjectModel;
using System.Linq;
using System.Windows.Input;
using Alignment;
using GalriNor.App.Helpers;

namespace GalriNor.App.ViewModels;

/// <summary>
/// Live view-model for the contextual polyline-selection tray. The host
/// constructs it with the selection coordinator and pins the VM as the
/// tray's <c>DataContext</c>; the VM subscribes to the coordinator's
/// <c>StateChanged</c> and refreshes its row collection on every
/// transition.
/// </summary>
public sealed class PolylineSelectionTrayViewModel : ViewModelBase
{
    private readonly PolylineSelectionTrayCoordinator controller;
    private readonly ObservableCollection<PolylineTrayItem> items = new();
    private string header = "No polylines selected";
    private bool hasSelection;

    /// <summary>Initializes a new instance.</summary>
    public PolylineSelectionTrayViewModel(PolylineSelectionTrayCoordinator controller)
    {
        this.controller = controller;

        // Parameters that are not a tray row are ignored, so a stray binding does nothing rather
        // than removing a polyline.
        RemoveCommand  = new RelayCommand(p => { if (p is PolylineTrayItem item) controller.RemovePolyline(item.Entity); });
        // Confirm is enabled only while HasSelection is true; the HasSelection setter raises
        // CanExecuteChanged so the button updates.
        ConfirmCommand = new RelayCommand(_ => controller.SubmitEmptyInput(), _ => HasSelection);
        CancelCommand  = new RelayCommand(_ => controller.Cancel());

        // The handler is run once right after subscribing so the tray reflects a selection that
        // existed before construction.
        controller.StateChanged += OnStateChanged;
        OnStateChanged();
    }

    /// <summary>Tray rows.</summary>
    public ObservableCollection<PolylineTrayItem> Items => items;

    /// <summary>Header strip text — "N polyline(s) selected".</summary>
    public string Header
    {
        get => header;
        private set => SetProperty(ref header, value);
    }

    /// <summary>Drives <see cref="ConfirmCommand"/>'s IsEnabled.</summary>
    public bool HasSelection
    {
        get => hasSelection;
        private set
        {
            // CanExecuteChanged is raised only when the value actually changes, avoiding needless
            // re-queries on every refresh.
            if (SetProperty(ref hasSelection, value))
                (ConfirmCommand as RelayCommand)?.RaiseCanExecuteChanged();
        }
    }

    /// <summary>Bound to each row's × button.</summary>
    public ICommand RemoveCommand { get; }

    /// <summary>Bound to the Apply (✓) button.</summary>
    public ICommand ConfirmCommand { get; }

    /// <summary>Bound to the Cancel (×) button.</summary>
    public ICommand CancelCommand { get; }

    /// <summary>
    /// Rebuilds <see cref="Items"/> from the coordinator's current
    /// selection and updates <see cref="Header"/> /
    /// <see cref="HasSelection"/>.
    /// </summary>
    private void OnStateChanged()
    {
        // The row list is rebuilt in full on each change instead of patched, so rows always match
        // the coordinator's current order and numbers.
        items.Clear();
        // Rows are sorted by the coordinator's index, and each label uses that same index, e.g.
        // index 3 gives "Polyline 3".
        foreach (var pl in controller.SelectedPolylines.OrderBy(controller.IndexOfPolyline))
        {
            int idx = controller.IndexOfPolyline(pl);
            items.Add(new PolylineTrayItem(idx, "Polyline " + idx, pl));
        }

        // The text is always singular, e.g. "2 polyline selected"; zero rows give "0 polyline
        // selected" and disable Confirm.
        Header = $"{items.Count} " + "polyline selected";
        HasSelection = items.Count > 0;
    }
}
