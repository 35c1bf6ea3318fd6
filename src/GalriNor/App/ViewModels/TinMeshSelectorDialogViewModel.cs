/*
 * Drives a modal dialog that picks a TIN surface either as one mesh or as a whole layer, and hands
 * the choice back through RequestClose. The constructor loads the drawing's surfaces once, fills
 * the TIN-name and layer lists, and chooses defaults. Changing the TIN name rebuilds the mesh list
 * and resets the mesh choice, and each selection or mode change recomputes StatisticsText. OK
 * validates the active mode and either raises RequestClose with a result or sets StatusText and
 * leaves the dialog open; Cancel raises it with null.
 */
using System.Collections.ObjectModel;
using System.Windows.Input;
using CadImport;
using GalriNor.App.CAD.Entities;
using GalriNor.App.Helpers;
using GalriNor.App.Services.Terrain;

namespace GalriNor.App.ViewModels;

/// <summary>
/// Seçilmiş TIN mesh-ini (və ya TIN layını) bağlayan modal ViewModel-dir.
/// </summary>
public sealed class TinMeshSelectorDialogViewModel : ViewModelBase
{
    /// <summary>
    /// Filled once in the constructor, and every list, statistic and result below is derived from
    /// it.
    /// </summary>
    private readonly IReadOnlyList<ScTinSurface> _allSurfaces;
    private readonly CadDrawing _context;
    /// <summary>
    /// Backing field for SelectedTinName, which GetRootScopedSurfaces reads to scope the mesh list.
    /// </summary>
    private string _currentTinName;
    /// <summary>
    /// Mesh mode is the default; the two property setters keep this flag and _isLayerSelection from
    /// both being true.
    /// </summary>
    private bool _isMeshSelection = true;
    private bool _isLayerSelection;
    private string _selectedTinName;
    private string _selectedMeshDisplay;
    private string _selectedLayer;
    private string _statisticsText = "Mesh seçilməyib";
    private string _statusText = string.Empty;
    private Action<TinMeshSelectionResult?>? _requestClose;
    private readonly ObservableCollection<string> _tinNames = [];
    private readonly ObservableCollection<string> _meshes = [];
    private readonly ObservableCollection<string> _layers = [];
    private readonly ICommand _okCommand;
    private readonly ICommand _cancelCommand;

    public TinMeshSelectorDialogViewModel(CadDrawing context)
    {
        _context = context;
        _allSurfaces = new TinSurfaceService().GetTinSurfaces(context);

        // Names are compared ignoring case, so "Ground" and "ground" collapse into the first one
        // seen. Blank names are left out here, but their surfaces still appear in Meshes when no
        // TIN name is selected.
        foreach (string name in _allSurfaces
                     .Select(static surface => surface.Surface.Name)
                     .Where(static name => !string.IsNullOrWhiteSpace(name))
                     .Distinct(StringComparer.OrdinalIgnoreCase)
                     .OrderBy(static name => name, StringComparer.OrdinalIgnoreCase))
        {
            TinNames.Add(name);
        }

        foreach (string layerName in context.Layers.Layers
                     .Select(static layer => layer.Name)
                     .Where(static name => !string.IsNullOrWhiteSpace(name))
                     .Distinct(StringComparer.OrdinalIgnoreCase)
                     .OrderBy(static name => name, StringComparer.OrdinalIgnoreCase))
        {
            Layers.Add(layerName);
        }

        // This must be set before RefreshMeshOptions, because that method scopes by
        // SelectedTinName. Assigning the fields directly avoids the setters' refresh calls. With
        // no TIN names the value is null, so every surface is listed.
        _currentTinName = TinNames.FirstOrDefault();
        RefreshMeshOptions();

        _selectedMeshDisplay = Meshes.FirstOrDefault();

        // The default layer is chosen in this order: the localized default TIN layer name, then
        // the first layer alphabetically that holds any surface, then the first layer. It is null
        // when the drawing has no named layers.
        _selectedLayer = Layers.FirstOrDefault(static item => item.Equals(global::Localization.StringTable.TinDefaultLayerName(), StringComparison.OrdinalIgnoreCase))
            ?? Layers.FirstOrDefault(item => _allSurfaces.Any(surface => surface.LayerName.Equals(item, StringComparison.OrdinalIgnoreCase)))
            ?? Layers.FirstOrDefault();

        // Runs once, after both default selections are in place.
        RefreshStatistics();

        _okCommand = new RelayCommand(_ => ConfirmSelection());
        _cancelCommand = new RelayCommand(_ => _requestClose?.Invoke(null));
    }

    /// <summary>
    /// Explicit accessors wrap the private delegate so that the commands can invoke it. A listener
    /// receives null on cancel or on an empty selection.
    /// </summary>
    public event Action<TinMeshSelectionResult?>? RequestClose
    {
        add => _requestClose += value;
        remove => _requestClose -= value;
    }

    public ObservableCollection<string> TinNames => _tinNames;

    public ObservableCollection<string> Meshes => _meshes;

    public ObservableCollection<string> Layers => _layers;

    public ICommand OkCommand => _okCommand;

    public ICommand CancelCommand => _cancelCommand;

    public bool IsMeshSelection
    {
        get => _isMeshSelection;
        set
        {
            // SetProperty returns false for an unchanged value, which skips the refresh. Setting
            // this to false does not switch layer mode on, so both flags can be false;
            // RefreshStatistics and ConfirmSelection then behave as in layer mode.
            if (!SetProperty(ref _isMeshSelection, value))
            {
                return;
            }

            if (value)
            {
                _isLayerSelection = false;
                OnPropertyChanged(nameof(IsLayerSelection));
            }

            RefreshStatistics();
        }
    }

    public bool IsLayerSelection
    {
        get => _isLayerSelection;
        set
        {
            if (!SetProperty(ref _isLayerSelection, value))
            {
                return;
            }

            if (value)
            {
                _isMeshSelection = false;
                OnPropertyChanged(nameof(IsMeshSelection));
            }

            RefreshStatistics();
        }
    }

    public string SelectedTinName
    {
        get => _currentTinName;
        set
        {
            if (SetProperty(ref _currentTinName, value))
            {
                RefreshMeshOptions();
                // Goes through the setter so that statistics refresh for the new first mesh, or
                // show the empty message when the scope has none.
                SelectedMeshDisplay = Meshes.FirstOrDefault();
            }
        }
    }

    public string SelectedMeshDisplay
    {
        get => _selectedMeshDisplay;
        set
        {
            if (SetProperty(ref _selectedMeshDisplay, value))
            {
                RefreshStatistics();
            }
        }
    }

    public string SelectedLayer
    {
        get => _selectedLayer;
        set
        {
            if (SetProperty(ref _selectedLayer, value))
            {
                RefreshStatistics();
            }
        }
    }

    public string StatisticsText
    {
        get => _statisticsText;
        private set => SetProperty(ref _statisticsText, value);
    }

    public string StatusText
    {
        get => _statusText;
        private set => SetProperty(ref _statusText, value);
    }

    private void RefreshMeshOptions()
    {
        Meshes.Clear();

        foreach (ScTinSurface surface in GetRootScopedSurfaces())
        {
            Meshes.Add(FormatMeshDisplay(surface));
        }
    }

    /// <summary>
    /// A null or blank name means no filter; otherwise surfaces are matched by name, ignoring case.
    /// </summary>
    private IEnumerable<ScTinSurface> GetRootScopedSurfaces()
    {
        if (string.IsNullOrWhiteSpace(SelectedTinName))
        {
            return _allSurfaces;
        }

        return _allSurfaces.Where(surface => surface.Surface.Name.Equals(SelectedTinName, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// For example, three surfaces on layer "TIN" in layer mode give "…TIN entity: 3".
    /// </summary>
    private void RefreshStatistics()
    {
        if (IsMeshSelection)
        {
            ScTinSurface? selected = ResolveSelectedMesh();
            if (selected is null)
            {
                StatisticsText = "Mesh seçilməyib";
                return;
            }

            StatisticsText = $"Model: {selected.Surface.Name} | Layer: {selected.LayerName} | Handle: {selected.Handle}";
            return;
        }

        if (string.IsNullOrWhiteSpace(SelectedLayer))
        {
            StatisticsText = "Mesh seçilməyib";
            return;
        }

        int count = _allSurfaces.Count(surface => surface.LayerName.Equals(SelectedLayer, StringComparison.OrdinalIgnoreCase));
        StatisticsText = $"Layer '{SelectedLayer}' üzrə tapılan TIN entity: {count}";
    }

    private void ConfirmSelection()
    {
        // Clears the message from an earlier failed attempt before validating again.
        StatusText = string.Empty;

        if (IsMeshSelection)
        {
            ScTinSurface? selected = ResolveSelectedMesh();
            if (selected is null)
            {
                StatusText = "Mesh seçilməyib. Siyahıdan model seçin.";
                return;
            }

            // UseLayer is false, and the layer reported is the mesh's own layer.
            _requestClose?.Invoke(new TinMeshSelectionResult(selected, false, selected.LayerName));
            return;
        }

        if (string.IsNullOrWhiteSpace(SelectedLayer))
        {
            StatusText = "Seçilmiş layer tapılmadı.";
            return;
        }

        // When several surfaces share the layer, the last one in load order is returned.
        ScTinSurface? fromLayer = _allSurfaces.LastOrDefault(surface => surface.LayerName.Equals(SelectedLayer, StringComparison.OrdinalIgnoreCase));
        if (fromLayer is null)
        {
            StatusText = "Seçilmiş layer-də uyğun TIN entity tapılmadı.";
            return;
        }

        _requestClose?.Invoke(new TinMeshSelectionResult(fromLayer, true, SelectedLayer));
    }

    /// <summary>
    /// The display string serves as the key. Two named surfaces with the same name and layer format
    /// identically, so the first one in scope is the one resolved.
    /// </summary>
    private ScTinSurface? ResolveSelectedMesh()
    {
        string? displayId = SelectedMeshDisplay;
        if (string.IsNullOrWhiteSpace(displayId))
        {
            return null;
        }

        return GetRootScopedSurfaces().FirstOrDefault(surface => FormatMeshDisplay(surface).Equals(displayId, StringComparison.Ordinal));
    }

    /// <summary>
    /// For example, name "Ground" on layer "TIN" gives "Ground | TIN". A blank name gives
    /// "(Unnamed) | TIN | handle=…", so the handle tells unnamed entries apart.
    /// </summary>
    private static string FormatMeshDisplay(ScTinSurface surface)
    {
        string name = string.IsNullOrWhiteSpace(surface.Surface.Name) ? string.Empty : surface.Surface.Name;
        if (!string.IsNullOrEmpty(name))
        {
            return $"{name} | {surface.LayerName}";
        }

        return $"(Unnamed) | {surface.LayerName} | handle={surface.Handle}";
    }
}
