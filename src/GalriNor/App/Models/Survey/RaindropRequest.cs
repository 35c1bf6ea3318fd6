namespace GalriNor.App.Models.Survey;

/// <summary>
/// User-editable parameters for drainage drop-point generation over an existing imported surface.
/// </summary>
public sealed record RaindropRequest
{
    /// <summary>
    /// Initializes a mutable request for the dialog.
    /// </summary>
    public RaindropRequest()
    {
        // Starts empty rather than null so the non-nullable label is always set even before the
        // dialog picks a surface; callers replace it through init.
        SurfaceLabel = string.Empty;
        // Defaults come from the engine constants so a fresh dialog matches what the engine would
        // otherwise use; changing those constants changes the dialog's starting values too.
        DropCount = RainDropEngine.DefaultDropCountPerDrawing;
        StepLength = RainDropEngine.DefaultStepLengthMeters;
        MaxSteps = RainDropEngine.DefaultMaxSteps;
        // Traces land on this layer unless the user enters another name.
        FlowLayerName = RainDropEngine.DefaultFlowLayerName;
    }

    /// <summary>
    /// Gets the selected imported surface entity identifier.
    /// </summary>
    public Guid SurfaceEntityId { get; init; }

    /// <summary>
    /// Gets the selected imported surface display label.
    /// </summary>
    public string SurfaceLabel { get; init; }

    /// <summary>
    /// Gets the number of drop points to generate for the selected surface.
    /// </summary>
    public int DropCount { get; init; }

    /// <summary>
    /// Gets the downhill trace step length in metres.
    /// </summary>
    public decimal StepLength { get; init; }

    /// <summary>
    /// Gets the maximum trace steps per drop point.
    /// </summary>
    public int MaxSteps { get; init; }

    /// <summary>
    /// Gets the AutoCAD output layer for generated traces.
    /// </summary>
    public string FlowLayerName { get; init; }
}

/// <summary>
/// Dialog outcome for drainage drop-point generation.
/// </summary>
public sealed record RaindropDialogResult(
    RaindropDialogAction Action,
    RaindropRequest? Request);
