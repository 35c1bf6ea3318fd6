/*
 * Opens the layer properties UI under LAYERPROPERTIES or any of four short aliases, recording a
 * heading first.
 */
using System.Collections.Generic;
using System.Threading.Tasks;

namespace GalriNor.App.Services.Commands;

public sealed class LayerPropertiesCommand : IAppCommand
{
    private readonly IReadOnlyCollection<string> _aliases = new[] { "LA", "LAYER", "LAYERS", "LP" };

    public string Name => "LAYERPROPERTIES";

    public IReadOnlyCollection<string> Aliases => _aliases;

    public bool CanExecute(AppCommandContext context) => true;

    public async Task ExecuteAsync(AppCommandContext context, string? argument)
    {
        context.CommandLine.Record("Layer Properties");
        // ConfigureAwait(true) resumes on the captured context, so any work after the await stays
        // on the original thread.
        await context.ShowLayerPropertiesAsync().ConfigureAwait(true);
    }
}
