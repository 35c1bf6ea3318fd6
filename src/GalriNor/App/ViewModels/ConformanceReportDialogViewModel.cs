using System.Collections.ObjectModel;
using System.Windows.Input;
using App.Validation;
using Platform;
using GalriNor.App.Helpers;
using GalriNor.App.Models;

namespace GalriNor.App.ViewModels;

/// <summary>
/// Implements the conformance report dialog view model support.
/// </summary>
public sealed class ConformanceReportDialogViewModel : ViewModelBase
{
    private string _setoutLayer = string.Empty;
    private string _stakeLayer = string.Empty;
    private string _searchRadius = string.Empty;
    /// <summary>
    /// Defaults to 0.001 so the tolerance field starts filled in while the layer and radius fields
    /// start empty.
    /// </summary>
    private string _tolerance = "0.001";
    private string _statusMessage = string.Empty;

    /// <summary>
    /// Initializes a new instance of the <see cref="ConformanceReportDialogViewModel"/> class.
    /// </summary>
    public ConformanceReportDialogViewModel()
    {
        // Picking a layer is handed to the view through RequestLayerPick; the view model only
        // reports which of the two fields the pick is for.
        GetSetoutLayerCommand = new RelayCommand(_ => RequestLayerPick?.Invoke(ConformanceReportLayerPickTarget.Setout));
        GetStakeLayerCommand = new RelayCommand(_ => RequestLayerPick?.Invoke(ConformanceReportLayerPickTarget.Stake));
        // Generation runs asynchronously so the dialog stays responsive while the report handler
        // runs.
        GenerateReportCommand = new AsyncRelayCommand(_ => ExecuteAsync());
        CloseCommand = new RelayCommand(_ => RequestClose?.Invoke(null));
    }

    /// <summary>
    /// Occurs when the dialog requests to close.
    /// </summary>
    public event Action<ConformanceReportDialogResult?>? RequestClose;

    /// <summary>
    /// Occurs when the dialog requests a layer pick.
    /// </summary>
    public event Action<ConformanceReportLayerPickTarget>? RequestLayerPick;

    /// <summary>
    /// Gets or sets the generate requested.
    /// </summary>
    public Func<ConformanceReportRequest, Task>? GenerateRequested { get; set; }

    /// <summary>
    /// Gets the layer names.
    /// </summary>
    public ObservableCollection<string> LayerNames { get; } = new();

    /// <summary>
    /// Gets the get setout layer command.
    /// </summary>
    public ICommand GetSetoutLayerCommand { get; }

    /// <summary>
    /// Gets the get stake layer command.
    /// </summary>
    public ICommand GetStakeLayerCommand { get; }

    /// <summary>
    /// Gets the generate report command.
    /// </summary>
    public ICommand GenerateReportCommand { get; }

    /// <summary>
    /// Gets the close command.
    /// </summary>
    public ICommand CloseCommand { get; }

    /// <summary>
    /// Gets or sets the setout layer.
    /// </summary>
    public string SetoutLayer
    {
        get => _setoutLayer;
        // Null is stored as an empty string so the request built from these fields never carries a
        // null layer name.
        set => SetProperty(ref _setoutLayer, value ?? string.Empty);
    }

    /// <summary>
    /// Gets or sets the stake layer.
    /// </summary>
    public string StakeLayer
    {
        get => _stakeLayer;
        set => SetProperty(ref _stakeLayer, value ?? string.Empty);
    }

    /// <summary>
    /// Gets or sets the search radius.
    /// </summary>
    public string SearchRadius
    {
        get => _searchRadius;
        set => SetProperty(ref _searchRadius, value ?? string.Empty);
    }

    /// <summary>
    /// Gets or sets the tolerance.
    /// </summary>
    public string Tolerance
    {
        get => _tolerance;
        set => SetProperty(ref _tolerance, value ?? string.Empty);
    }

    /// <summary>
    /// Gets or sets the status message.
    /// </summary>
    public string StatusMessage
    {
        get => _statusMessage;
        set => SetProperty(ref _statusMessage, value ?? string.Empty);
    }

    /// <summary>
    /// Applies the cad layer names.
    /// </summary>
    /// <param name="layerNames">The layer names.</param>
    public void PopulateLayerNames(IEnumerable<string> layerNames)
    {
        // Names are cleaned before listing: blank entries dropped, whitespace trimmed, duplicates
        // that differ only by case merged, then sorted in natural order so "L2" comes before
        // "L10".
        LayerNames.Clear();
        foreach (string layerName in layerNames
            .Where(static name => !string.IsNullOrWhiteSpace(name))
            .Select(static name => name.Trim())
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(static name => name, NaturalStringComparer.Instance))
        {
            LayerNames.Add(layerName);
        }

        // With no layers there is nothing to preselect, and ResolvePreferredLayer would fail on
        // LayerNames[0].
        if (LayerNames.Count == 0)
        {
            return;
        }

        // The setout layer is chosen first because the stake choice below excludes whatever it
        // picked.
        SetoutLayer = ResolvePreferredLayer(
            new[] { "_renamed_setouts", "_renamed" },
            static name => name.Contains("_renamed_setout", StringComparison.OrdinalIgnoreCase));
        // The preferred names are tried in order, exact match first; the partial-name fallback
        // skips the setout layer so both fields do not land on the same layer by substring match.
        StakeLayer = new[] { "_renamed_existing_monuments", "_renamed_existing", "_renamed_existing_monumetns" }
            .Select(preferredName => LayerNames.FirstOrDefault(name => name.Equals(preferredName, StringComparison.OrdinalIgnoreCase)))
            .FirstOrDefault(match => !string.IsNullOrWhiteSpace(match))
            ?? LayerNames.FirstOrDefault(name => name.Contains("_renamed_existing_monument", StringComparison.OrdinalIgnoreCase)
                && !name.Equals(SetoutLayer, StringComparison.OrdinalIgnoreCase))
            ?? string.Empty;

        // The stake fallback takes the first layer that differs from the setout layer, and reuses
        // the only layer when just one exists.
        if (string.IsNullOrWhiteSpace(StakeLayer))
        {
            StakeLayer = LayerNames.FirstOrDefault(name => !name.Equals(SetoutLayer, StringComparison.OrdinalIgnoreCase))
                ?? LayerNames[0];
        }
    }

    /// <summary>
    /// Sets the status message.
    /// </summary>
    /// <param name="message">The message.</param>
    public void SetStatusMessage(string message)
    {
        StatusMessage = message;
    }

    private async Task ExecuteAsync()
    {
        ConformanceReportRequest request = BuildRequest();
        // Validation failures are shown in the status line and the report handler is not called.
        if (!ConformanceReportGenerator.TryValidate(request, out string validationMessage))
        {
            StatusMessage = validationMessage;
            return;
        }

        // With no handler attached, a valid request is built and then dropped.
        if (GenerateRequested is not null)
        {
            await GenerateRequested(request);
        }
    }

    /// <summary>
    /// Returns the first exact, case-insensitive match from preferredNames in their given order,
    /// then the first layer passing fallback, then the first layer. Requires LayerNames to be
    /// non-empty.
    /// </summary>
    private string ResolvePreferredLayer(IReadOnlyList<string> preferredNames, Func<string, bool> fallback)
    {
        foreach (string preferredName in preferredNames)
        {
            string? match = LayerNames.FirstOrDefault(name => name.Equals(preferredName, StringComparison.OrdinalIgnoreCase));
            if (!string.IsNullOrWhiteSpace(match))
            {
                return match;
            }
        }

        return LayerNames.FirstOrDefault(fallback) ?? LayerNames[0];
    }

    private ConformanceReportRequest BuildRequest()
    {
        return new ConformanceReportRequest(SetoutLayer, StakeLayer, SearchRadius, Tolerance);
    }
}
