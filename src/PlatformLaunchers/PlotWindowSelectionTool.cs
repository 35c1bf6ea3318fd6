/*
 * Lets the user pick a plot window on the drawing by running a PlotWindowSelectionCommand through
 * the input controller and awaiting its result. While the pick runs, object snap is forced on with
 * endpoint snapping enabled. The original snap settings are restored afterwards, whether the pick
 * succeeds, is cancelled or throws. Snap changes go through the optional callbacks when they are
 * given, otherwise straight to the engine.
 */
using CadImport;
using SkiaSharp;
using GalriNor.App.CAD.Commands;
using GalriNor.App.CAD.Models;
using GalriNor.App.Services.Plotting;
using Workflows;
using TiePoints;

namespace PlatformLaunchers;

public sealed class PlotWindowSelectionTool : IPlotPreviewRenderer
{
    private readonly CadInputController commandManager;
    private readonly Action? beginBusy;
    private readonly Action? endBusy;
    private readonly Action<OsnapSettings>? applyTemporaryOsnap;
    private readonly Action<OsnapSettings>? restoreOsnap;

    public PlotWindowSelectionTool(
        CadInputController commandManager,
        Action? beginBusy = null,
        Action? endBusy = null,
        Action<OsnapSettings>? applyTemporaryOsnapSettings = null,
        Action<OsnapSettings>? restoreOsnapSettings = null)
    {
        this.commandManager = commandManager;
        this.beginBusy = beginBusy;
        this.endBusy = endBusy;
        applyTemporaryOsnap = applyTemporaryOsnapSettings;
        restoreOsnap = restoreOsnapSettings;
    }

    public async Task<SKRect?> RenderPreviewBoundsAsync(PlotSettings plotSettings, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(plotSettings);

        var command = new PlotWindowSelectionCommand(commandManager.CommandLine);
        // Two copies are taken so the temporary settings can be changed without touching the
        // engine's object, and the original values stay available for restoring.
        var original = CloneSettings(commandManager.Engine.OsnapSettings);
        var temporary = CloneSettings(original);
        temporary.Enabled = true;
        temporary.Endpoint = true;
        // Cancelling the token completes the command's task with null, which ends the await below.
        var registration = cancellationToken.Register(() =>
        {
            command.Cancel();
            beginBusy?.Invoke();
        });

        try
        {
            ApplyTemporaryOsnap(temporary);
            try
            {
                commandManager.StartCommand(command, command.Tool, false);
                beginBusy?.Invoke();
                endBusy?.Invoke();
                // Yields null when the pick was cancelled, otherwise the rectangle built from the
                // two picked world points.
                return await command.SelectionTask;
            }
            finally
            {
                // Restoring in finally returns snap settings to the user's values even when the
                // await throws.
                RestoreOsnap(original);
                beginBusy?.Invoke();
                endBusy?.Invoke();
            }
        }
        finally
        {
            // The token registration is released only after the settings are restored.
            registration.Dispose();
        }
    }

    private void ApplyTemporaryOsnap(OsnapSettings settings)
    {
        if (applyTemporaryOsnap is not null)
        {
            // The callback gets its own copy, so later changes on either side do not reach the
            // other.
            applyTemporaryOsnap(CloneSettings(settings));
            return;
        }

        commandManager.Engine.ApplyOsnapSettings(settings, false);
    }

    private void RestoreOsnap(OsnapSettings settings)
    {
        if (restoreOsnap is not null)
        {
            restoreOsnap(CloneSettings(settings));
            return;
        }

        commandManager.Engine.ApplyOsnapSettings(settings, false);
    }

    /// <summary>
    /// Copies the listed snap flags and tolerance into a new instance, so edits to the copy leave
    /// the source unchanged.
    /// </summary>
    private static OsnapSettings CloneSettings(OsnapSettings source)
    {
        return new OsnapSettings
        {
            Enabled = source.Enabled,
            Endpoint = source.Endpoint,
            Midpoint = source.Midpoint,
            Center = source.Center,
            Intersection = source.Intersection,
            Perpendicular = source.Perpendicular,
            Node = source.Node,
            Insertion = source.Insertion,
            Nearest = source.Nearest,
            SnapToleranceScreenPixels = source.SnapToleranceScreenPixels
        };
    }
}
