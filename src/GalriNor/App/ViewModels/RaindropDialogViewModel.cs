/*
 * Builds the state of a dialog that sets up a raindrop flow run on a TIN surface taken from the
 * drawing. The constructor loads the surfaces, wraps them as items sorted by label ignoring case,
 * and selects the first one. Each new selection recomputes the drop count, step length and step
 * limit from that surface's size and edge lengths. The setters then clamp these values to fixed
 * ranges. Run and Cancel both raise RequestClose with a result that carries a request built from
 * the current values.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows.Input;
using CadImport;
using GalriNor.App.CAD.Entities;
using GalriNor.App.Helpers;
using GalriNor.App.Models.Survey;
using GalriNor.App.Services.Terrain;

namespace GalriNor.App.ViewModels;

public sealed class RaindropDialogViewModel : ViewModelBase
{
    private const string DefaultFlowLayerName = "GM_Raindrop";

    private readonly IReadOnlyList<ScTinSurface> _surfaces;
    private RaindropTinItem? _selectedTin;
    /// <summary>
    /// Starting values; choosing a surface in the constructor overwrites them.
    /// </summary>
    private int _dropCount = 120;
    private decimal _stepLength = 1.000m;
    private int _maxSteps = 500;
    private string _statusText = "TIN 곡면을 선택해 주세요.";

    public event Action<RaindropDialogResult>? RequestClose;

    public RaindropDialogViewModel(CadDrawing documentContext)
    {
        _surfaces = new TinSurfaceService().GetTinSurfaces(documentContext);

        foreach (RaindropTinItem item in _surfaces.Select(static surface => new RaindropTinItem(surface)).OrderBy(static item => item.Label, StringComparer.OrdinalIgnoreCase))
        {
            TinSurfaces.Add(item);
        }

        // Simulate is enabled only while a surface is selected. The SelectedTin setter raises
        // CanExecuteChanged so the button follows the selection.
        SimulateCommand = new RelayCommand(_ => Run(), _ => SelectedTin is not null);
        CancelCommand = new RelayCommand(_ => RequestClose?.Invoke(new RaindropDialogResult(RaindropDialogAction.Cancel, BuildRequest())));
        // Assigned after both commands exist, so the setter's CanExecuteChanged call reaches a
        // real command. An empty list gives null here, and the initial prompt stays in place.
        SelectedTin = TinSurfaces.FirstOrDefault();
    }

    public ObservableCollection<RaindropTinItem> TinSurfaces { get; } = new();

    public ICommand SimulateCommand { get; }

    public ICommand CancelCommand { get; }

    public string FlowLayerName => DefaultFlowLayerName;

    public RaindropTinItem? SelectedTin
    {
        get => _selectedTin;
        set
        {
            if (SetProperty(ref _selectedTin, value))
            {
                UpdateSelectedTinDefaults();
                (SimulateCommand as RelayCommand)?.RaiseCanExecuteChanged();
            }
        }
    }

    public int DropCount
    {
        get => _dropCount;
        // Any entered value is forced into 1..5000. For example, 0 becomes 1 and 9000 becomes
        // 5000.
        set => SetProperty(ref _dropCount, Math.Clamp(value, 1, 5000));
    }

    public decimal StepLength
    {
        get => _stepLength;
        // Only the lower bound of 0.01 is enforced; there is no upper limit.
        set => SetProperty(ref _stepLength, value < 0.01m ? 0.01m : value);
    }

    public int MaxSteps
    {
        get => _maxSteps;
        set => SetProperty(ref _maxSteps, Math.Clamp(value, 20, 5000));
    }

    public string StatusText
    {
        get => _statusText;
        private set => SetProperty(ref _statusText, value);
    }

    private void UpdateSelectedTinDefaults()
    {
        if (SelectedTin is null)
        {
            StatusText = "TIN 곡면을 선택해 주세요.";
            return;
        }

        ScTinSurface surface = SelectedTin.Surface;
        int triangleCount = surface.Surface.Triangles.Count;

        // One drop per four triangles, kept within 80..400. For example, 1000 triangles gives 250
        // and 100 triangles gives 80.
        DropCount = Math.Min(400, Math.Max(80, triangleCount / 4));

        decimal suggested = (decimal)SuggestStepLength(surface);
        StepLength = decimal.Round(suggested, 3);
        // Must follow the StepLength assignment so the limit is based on the rounded and clamped
        // step, not the raw suggestion.
        MaxSteps = SuggestMaxSteps(surface, (double)StepLength);

        StatusText = $"삼각형 {triangleCount}개 / 배수 방향 안내선은 {FlowLayerName} 레이어에 생성";
    }

    private void Run()
    {
        if (SelectedTin is null)
        {
            StatusText = "실행할 TIN 곡면을 선택하세요.";
            return;
        }

        RequestClose?.Invoke(new RaindropDialogResult(RaindropDialogAction.Run, BuildRequest()));
    }

    /// <summary>
    /// With no selection this yields Guid.Empty and an empty label, which the Cancel path can still
    /// send.
    /// </summary>
    private RaindropRequest BuildRequest()
    {
        return new RaindropRequest
        {
            SurfaceEntityId = SelectedTin?.Surface.Id ?? Guid.Empty,
            SurfaceLabel = SelectedTin?.Label ?? string.Empty,
            DropCount = DropCount,
            StepLength = StepLength,
            MaxSteps = MaxSteps,
            FlowLayerName = DefaultFlowLayerName
        };
    }

    private static double SuggestStepLength(ScTinSurface surface)
    {
        if (surface.Surface.Triangles.Count == 0)
        {
            return 1d;
        }

        double diag = SurfaceDiagonal(surface);

        double sum = 0;
        int count = 0;
        foreach (TinTriangle tri in surface.Surface.Triangles)
        {
            foreach (TinEdge edge in tri.Edges)
            {
                sum += edge.Length;
                count++;
            }
        }

        // Three quarters of the mean length over every triangle's edges. The result is then kept
        // between 0.3% and 5% of the bounding diagonal, and is at least 0.01.
        double edgeBased = count > 0 ? (sum / count) * 0.75 : 1d;
        double diagCap = diag * 0.003; // 전체 곡면 대각선의 0.3%
        double diagFloor = diag * 0.05;

        // Example: a diagonal of 1000 and a mean edge of 2 give edgeBased 1.5. It is raised to 3,
        // stays under the 50 cap, and so returns 3.
        return Math.Max(Math.Min(Math.Max(edgeBased, diagCap), diagFloor), 0.01);
    }

    private static int SuggestMaxSteps(ScTinSurface surface, double step)
    {
        if (step < 1e-6)
        {
            return 300;
        }

        double diag = SurfaceDiagonal(surface);
        // Enough steps to travel 1.5 diagonals, kept in 150..1200. For example, a diagonal of 1000
        // and a step of 3 give 500.
        int dynamic = (int)Math.Ceiling(diag / step * 1.5);
        return Math.Max(150, Math.Min(1200, dynamic));
    }

    /// <summary>
    /// Diagonal of the vertices' XY bounding box, ignoring elevation. For example, a 300 by 400 box
    /// gives 500. With no vertices it falls back to 1.
    /// </summary>
    private static double SurfaceDiagonal(ScTinSurface surface)
    {
        if (surface.Surface.Vertices.Count == 0)
        {
            return 1d;
        }

        double minX = surface.Surface.Vertices.Min(v => v.X);
        double maxX = surface.Surface.Vertices.Max(v => v.X);
        double minY = surface.Surface.Vertices.Min(v => v.Y);
        double maxY = surface.Surface.Vertices.Max(v => v.Y);

        double dx = maxX - minX;
        double dy = maxY - minY;
        return Math.Sqrt(dx * dx + dy * dy);
    }
}

public sealed class RaindropTinItem
{
    public RaindropTinItem(ScTinSurface surface)
    {
        Surface = surface;
    }

    public ScTinSurface Surface { get; }

    public string Label
    {
        get
        {
            // A blank surface name falls back to a fixed default; any other name is trimmed.
            string name = string.IsNullOrWhiteSpace(Surface.Surface.Name)
                ? "TIN DTM"
                : Surface.Surface.Name.Trim();
            return $"곡면: {name} (레이어: {Surface.LayerName})";
        }
    }

    /// <summary>
    /// Returns the label so list controls without a template still show readable text.
    /// </summary>
    public override string ToString() => Label;
}
