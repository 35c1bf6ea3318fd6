/*
 * Fits the viewport to the bounds returned by the engine's GetSelectionBounds, using the current
 * canvas size; it is also reachable as z, e or extents.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using SkiaSharp;

namespace GalriNor.App.Services.Commands;

public sealed class ZoomExtentsCommand : IAppCommand
{
    private readonly IReadOnlyCollection<string> _aliases = new[] { "z", "e", "extents" };

    public string Name => "zoom";

    public IReadOnlyCollection<string> Aliases => _aliases;

    public bool CanExecute(AppCommandContext context) => true;

    public Task ExecuteAsync(AppCommandContext context, string? argument)
    {
        var (width, height) = context.GetCanvasSize();
        SKRect? extents = context.Engine.GetSelectionBounds();
        // FitToBounds is reached only with bounds present and a canvas whose width and height are
        // both positive.
        if (!extents.HasValue || width <= 0 || height <= 0)
        {
            context.CommandLine.Record("Regen failed: drawing extents are empty.");
            return Task.CompletedTask;
        }

        context.Engine.Viewport.FitToBounds(extents.Value, width, height, 40f);
        context.CommandLine.Record("Zoomed extents.");
        // The command line is not reset here; a prompt line is recorded instead.
        context.CommandLine.Record("Command: ");
        return Task.CompletedTask;
    }
}
