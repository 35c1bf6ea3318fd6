/*
 * Two dialog view models work over a CadDrawing. The layer-properties model rebuilds a naturally
 * sorted list of rows from the drawing's layers after each command, reselects a matching row and
 * raises LayersChanged. It also hands its Refresh method to every row it creates. The thaw model
 * lists frozen layer names obtained through a LayerManager and enables thawing only while a name
 * is selected. It reports the outcome through RequestClose, which carries a result on thaw and
 * null on close.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows.Input;
using CadImport;
using Geometry;
using Platform;
using GalriNor.App.Helpers;
using GalriNor.App.Models;
using GalriNor.App.CAD.Entities;

namespace GalriNor.App.ViewModels;

/// <summary>
/// ViewModel for the Layer Properties Manager dialog.
/// </summary>
public sealed class LayerPropertiesDialogViewModel : ViewModelBase
{
    private readonly CadDrawing _host;
    private readonly ObservableCollection<LayerRow> _layers = new();
    private LayerRow? _selectedLayer;
    private readonly ICommand _newLayerCommand;
    private readonly ICommand _newLayerFromSelectedCommand;
    private readonly ICommand _deleteLayerCommand;
    private readonly ICommand _setCurrentLayerCommand;
    private Action? _layersChanged;

    public LayerPropertiesDialogViewModel(CadDrawing host)
    {
        _host = host;
        _newLayerCommand = new RelayCommand(_ => NewLayer());
        _newLayerFromSelectedCommand = new RelayCommand(_ => NewLayerFromSelected());
        _deleteLayerCommand = new RelayCommand(_ => DeleteSelectedLayer());
        _setCurrentLayerCommand = new RelayCommand(_ => SetSelectedAsCurrent());
        LoadRows();
        // Prefer the row for the current layer, fall back to the first row, and leave the
        // selection null when the drawing has no layers.
        SelectedLayer = _layers.FirstOrDefault(l => l.Layer.IsCurrent) ?? _layers.FirstOrDefault();
    }

    public ObservableCollection<LayerRow> Layers => _layers;

    public ICommand NewLayerCommand => _newLayerCommand;
    public ICommand NewLayerFromSelectedCommand => _newLayerFromSelectedCommand;
    public ICommand DeleteLayerCommand => _deleteLayerCommand;
    public ICommand SetCurrentLayerCommand => _setCurrentLayerCommand;

    /// <summary>
    /// Computed on demand, so LoadRows and Refresh raise its change notification explicitly.
    /// </summary>
    public string FooterText => $"Showing {_layers.Count} / {_host.Layers.Layers.Count} layers";

    public LayerRow? SelectedLayer
    {
        get => _selectedLayer;
        set => SetProperty(ref _selectedLayer, value);
    }

    public event Action? LayersChanged
    {
        add => _layersChanged += value;
        remove => _layersChanged -= value;
    }

    /// <summary>
    /// Re-raises notifications on the existing row objects instead of rebuilding them, so the rows
    /// and the current selection stay in place.
    /// </summary>
    public void Refresh()
    {
        foreach (var row in _layers)
        {
            row.RaiseAllChanged();
        }

        OnPropertyChanged(nameof(FooterText));
        _layersChanged?.Invoke();
    }

    private void NewLayer()
    {
        var layer = _host.Layers.AddLayer("Layer1");
        _host.MarkDirty();
        LoadRows();
        // LoadRows replaced every row object, so the new row is found by comparing the underlying
        // layer instance.
        SelectedLayer = _layers.FirstOrDefault(l => ReferenceEquals(l.Layer, layer));
        _layersChanged?.Invoke();
    }

    private void NewLayerFromSelected()
    {
        // The source is the first selected entity whose layer is found, else the selected row's
        // layer, else the current layer. For example, with entities on "Walls" selected, the new
        // layer is named "Walls1".
        var source = _host.Selection.SelectedEntities.Select(e => _host.Layers.FindLayer(e.LayerName)).FirstOrDefault(l => l != null)
                    ?? SelectedLayer?.Layer
                    ?? _host.Layers.CurrentLayer;
        var layer = _host.Layers.AddLayer(source.Name + "1");
        _host.UpdateLayerProperties(layer, source.ColorName, source.LineTypeName, source.LineWeight);
        layer.IsOn = source.IsOn;
        // Every other flag is copied from the source, but the new layer always starts thawed.
        layer.IsFrozen = false;
        layer.IsLocked = source.IsLocked;
        layer.IsPlotEnabled = source.IsPlotEnabled;
        LoadRows();
        SelectedLayer = _layers.FirstOrDefault(l => ReferenceEquals(l.Layer, layer));
        _layersChanged?.Invoke();
    }

    private void DeleteSelectedLayer()
    {
        var row = SelectedLayer;
        if (row == null) return;
        // Deletion is silently refused for the root layer, for the current layer, and for any
        // layer that an entity still references, compared case-insensitively.
        if (row.Layer.Name.Equals(global::GalriNor.App.AppConstants.RootLayerName, StringComparison.OrdinalIgnoreCase) || row.Layer.IsCurrent || _host.Entities.Any(e => e.LayerName.Equals(row.Layer.Name, StringComparison.OrdinalIgnoreCase)))
        {
            return;
        }
        _host.Layers.RemoveLayer(row.Layer.Name);
        _host.MarkDirty();
        LoadRows();
        // The deleted row is gone, so the selection returns to the current layer or to the first
        // row.
        SelectedLayer = _layers.FirstOrDefault(l => l.Layer.IsCurrent) ?? _layers.FirstOrDefault();
        _layersChanged?.Invoke();
    }

    private void SetSelectedAsCurrent()
    {
        var row = SelectedLayer;
        if (row == null) return;
        _host.SetCurrentLayer(row.Layer.Name);
        LoadRows();
        // Rows were rebuilt, so the selection is restored by case-insensitive name rather than by
        // the old row reference.
        SelectedLayer = _layers.FirstOrDefault(l => l.Layer.Name.Equals(row.Layer.Name, StringComparison.OrdinalIgnoreCase));
        _layersChanged?.Invoke();
    }

    private void LoadRows()
    {
        _layers.Clear();
        // The list is cleared and refilled with natural ordering, so "Layer2" sorts before
        // "Layer10". Callers must reassign SelectedLayer afterwards because the old row object is
        // no longer in the list.
        foreach (var layer in NaturalStringComparer.SortNaturalBy(_host.Layers.Layers, l => l.Name))
        {
            _layers.Add(new LayerRow(layer, _host, Refresh));
        }
        OnPropertyChanged(nameof(FooterText));
    }
}

/// <summary>
/// ViewModel for frozen-layer management dialog.
/// </summary>
public sealed class LayerThawDialogViewModel : ViewModelBase
{
    private readonly CadDrawing _host;
    /// <summary>
    /// Each dialog instance creates its own LayerManager and uses it both to list and to thaw
    /// layers.
    /// </summary>
    private readonly global::Geometry.LayerManager _frozenService = new();
    private readonly RelayCommand _thawCommand;
    private string? _selectedLayer;
    private readonly ICommand _thawCommandView;
    private readonly ICommand _closeCommand;
    private Action<LayerThawDialogResult?>? _requestClose;
    private Action<string, string>? _messageRequested;

    public LayerThawDialogViewModel(CadDrawing host)
    {
        _host = host;
        // Thaw is enabled only for a non-blank selection, and the SelectedLayer setter raises
        // CanExecuteChanged whenever the value changes.
        _thawCommand = new RelayCommand(_ => Thaw(), _ => !string.IsNullOrWhiteSpace(SelectedLayer));
        _thawCommandView = _thawCommand;
        _closeCommand = new RelayCommand(_ => Close());
        Refresh();
    }

    public ObservableCollection<string> FrozenLayers { get; } = new();

    public ICommand ThawCommand => _thawCommandView;
    public ICommand CloseCommand => _closeCommand;

    public string? SelectedLayer
    {
        get => _selectedLayer;
        set
        {
            if (SetProperty(ref _selectedLayer, value))
            {
                _thawCommand.RaiseCanExecuteChanged();
            }
        }
    }

    public event Action<LayerThawDialogResult?>? RequestClose
    {
        add => _requestClose += value;
        remove => _requestClose -= value;
    }

    public event Action<string, string>? MessageRequested
    {
        add => _messageRequested += value;
        remove => _messageRequested -= value;
    }

    private void Refresh()
    {
        FrozenLayers.Clear();
        foreach (var layer in NaturalStringComparer.SortNatural(_frozenService.GetFrozenLayerNames(_host)))
        {
            FrozenLayers.Add(layer);
        }
        // Clearing the selection after a reload disables Thaw until the user picks a name.
        SelectedLayer = null;
    }

    private void Thaw()
    {
        // Guards against the command being executed directly without its CanExecute check.
        if (string.IsNullOrWhiteSpace(SelectedLayer))
        {
            _messageRequested?.Invoke("NO LAYER NAME GIVEN", "Please ensure you pass a layer name.");
            return;
        }
        var count = _frozenService.ThawLayerByName(_host, SelectedLayer);
        // The result pairs the thawed name with the count returned by ThawLayerByName. Close sends
        // null instead, so subscribers can tell a thaw from a cancel.
        _requestClose?.Invoke(new LayerThawDialogResult(SelectedLayer, count));
    }

    private void Close()
    {
        _requestClose?.Invoke(null);
    }
}
