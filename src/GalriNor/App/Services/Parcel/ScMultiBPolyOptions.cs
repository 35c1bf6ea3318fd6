namespace ParcelImport;

/// <summary>
/// Options of the multiple boundary-polyline command: which entities are sources (all, one layer or
/// the selection), the source layer for the layer mode, the output layer and the smallest area kept.
/// </summary>
public sealed record ScMultiBPolyOptions(SelectionMode Mode, string? SourceLayer, string? OutputLayer, double MinArea);
