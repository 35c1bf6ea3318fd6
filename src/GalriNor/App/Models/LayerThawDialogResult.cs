using GalriNor.App.Models;

namespace GalriNor.App.Models;

/// <summary>
/// Names a layer from the thaw dialog with the count of layers that were thawed.
/// </summary>
public sealed record LayerThawDialogResult(
    string LayerName,
    int ThawedLayerCount);
