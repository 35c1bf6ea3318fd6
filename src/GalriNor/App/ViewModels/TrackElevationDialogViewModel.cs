using Avalonia.Threading;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows.Input;
using CadImport;
using GalriNor.App.CAD.Entities;
using GalriNor.App.Helpers;
using GalriNor.App.Services.Terrain;

namespace GalriNor.App.ViewModels;

/// <summary>
/// Modeless dialog VM for TRACKELEVATION. Bound to the drawing's triangulated
/// surfaces; the view feeds the cursor's drawing-space position via
/// <see cref="UpdateElevation"/>, and the Z readout follows the cursor by
/// querying the selected surface at that point.
/// </summary>
public sealed class TrackElevationDialogViewModel : ViewModelBase
{
    private readonly ElevationTrackingService _tracker = new();
    private readonly IReadOnlyList<ScTinSurface> _surfaces;

    private TrackElevationTinItem? _selectedTin;
    private string _elevationText;

    public event Action? RequestClose;

    public TrackElevationDialogViewModel(CadDrawing document)
    {
        _surfaces = new TinSurfaceService().GetTinSurfaces(document);
        // Display order by name.
        var ordered = _surfaces
            .Select(s => new TrackElevationTinItem(s))
            .OrderBy(i => i.Name, StringComparer.OrdinalIgnoreCase);
        foreach (var item in ordered)
            TinSurfaces.Add(item);
        // Picks the first surface in name order, not in the order the service returned them, so
        // the initial choice follows the list the user sees.
        _selectedTin = TinSurfaces.FirstOrDefault();

        // Until the first cursor move, the readout shows the selected surface's triangle count, or
        // "—" when the drawing has no surfaces.
        _elevationText = _selectedTin == null
            ? "—"
            : $"({_selectedTin.Surface.Surface.Triangles.Count} triangles)";

        CloseCommand = new RelayCommand(OnCancel, null);
    }

    public ObservableCollection<TrackElevationTinItem> TinSurfaces { get; } = new();

    public TrackElevationTinItem? SelectedTin
    {
        get => _selectedTin;
        set
        {
            if (SetProperty(ref _selectedTin, value, nameof(SelectedTin)))
            {
                // Re-selecting the same item leaves the readout alone because SetProperty reports
                // no change; a real change resets it to the triangle count until the next cursor
                // move.
                ElevationText = _selectedTin == null
                    ? "—"
                    : $"({_selectedTin.Surface.Surface.Triangles.Count} triangles)";
            }
        }
    }

    public string ElevationText
    {
        get => _elevationText;
        private set => SetProperty(ref _elevationText, value, nameof(ElevationText));
    }

    public ICommand CloseCommand { get; }

    /// <summary>
    /// Called from the view on every cursor move (or any code path that needs
    /// a refreshed read-out). Queries the active TIN at the given drawing-
    /// space point and pushes the result into <see cref="ElevationText"/>.
    /// </summary>
    public void UpdateElevation(ScPoint wcsDrawingSpacePoint)
    {
        // Reads the selection once into a local so the null check and the query use the same item.
        var sel = SelectedTin;
        if (sel == null)
        {
            ElevationText = "—";
            return;
        }
        // A point outside every triangle of the surface yields false, and the readout then says
        // there is no coverage instead of showing a stale Z.
        if (_tracker.TryGetElevation(sel.Surface, wcsDrawingSpacePoint, out var z))
        {
            // Up to three decimals with trailing zeros dropped, so 12.5 shows as "Z = 12.5" and
            // 12.34567 as "Z = 12.346".
            ElevationText = $"Z = {z:0.###}";
        }
        else
        {
            ElevationText = "(no TIN coverage)";
        }
    }

    private void OnCancel(object? _) => RequestClose?.Invoke();
}

public sealed class TrackElevationTinItem
{
    public TrackElevationTinItem(ScTinSurface surface)
    {
        Surface = surface;
    }

    public ScTinSurface Surface { get; }

    /// <summary>Prefer the stored TIN name; fall back to the layer name.</summary>
    public string Name => string.IsNullOrWhiteSpace(Surface.Surface.Name)
        ? Surface.LayerName
        : Surface.Surface.Name;

    /// <summary>
    /// Lets a combo box without a template display the name.
    /// </summary>
    public override string ToString() => Name;
}
