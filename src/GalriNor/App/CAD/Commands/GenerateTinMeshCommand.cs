/*
 * Runs TIN surface generation as a fire-and-forget background task and reports its end both as the
 * Completion task and as the Completed event. Start logs a prompt and launches RunAsync. RunAsync
 * gathers points and breaklines on the calling thread, builds the surface on the thread pool, then
 * inserts it into the drawing and logs its counts. Every outcome of RunAsync, including
 * cancellation and errors, ends in SignalCompleted, which completes the task source and raises the
 * event. While a run is in flight, Cancel only requests cancellation and leaves the signalling to
 * the run.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CadImport;
using Collections;
using GalriNor.App.CAD.Entities;
using GalriNor.App.Services.Terrain;

namespace GalriNor.App.CAD.Commands;

public sealed class GenerateTinMeshCommand : TinCommandBase, IAsyncCompletingCadCommand
{
    private readonly TinSurfaceService _surfaceService = new();
    private CancellationTokenSource? _cts;
    /// <summary>
    /// RunContinuationsAsynchronously keeps code awaiting Completion from running inline inside
    /// SignalCompleted, which is reached from RunAsync's finally block.
    /// </summary>
    private readonly TaskCompletionSource _completionSource = new(TaskCreationOptions.RunContinuationsAsynchronously);
    private bool _completedSignaled;
    private EventHandler? _completedHandlers;

    public event EventHandler? Completed
    {
        add => _completedHandlers += value;
        remove => _completedHandlers -= value;
    }

    public Task Completion => _completionSource.Task;

    public GenerateTinMeshCommand(CadDrawing engine, CommandHistory cmdLine)
        : base(engine, cmdLine, CadLanguageSelector.S.TinGenerateMeshCommandName(), CadToolKind.Flip) { }

    public override void Start()
    {
        CommandLine.Record(CadLanguageSelector.S.TinGenerateMeshStartRunning());
        // Set before the run starts so that a Cancel during the run does not signal completion
        // itself; RunAsync's finally clears it and then signals.
        _completedSignaled = true;
        _ = RunAsync();
    }

    public override void Cancel()
    {
        try { _cts?.Cancel(); } catch (ObjectDisposedException) { }
        // With no run in flight, Cancel completes the command directly. Otherwise it only sets
        // IsComplete, and the pending run signals after BuildSurface observes the token.
        if (!_completedSignaled)
        {
            SignalCompleted();
            return;
        }

        IsComplete = true;
    }

    private async Task RunAsync()
    {
        _cts = new CancellationTokenSource();
        var ct = _cts.Token;
        IProgress<string> progress = new Progress<string>(msg => CommandLine.Record(msg));

        try
        {
            var points = _surfaceService.CollectTinPoints(Engine);
            var breaklines = _surfaceService.CollectBreaklines(Engine);

            var surfaceName = CadLanguageSelector.S.TinGenerateMeshDefaultName(
                Engine.Entities.OfType<ScTinSurface>().Count() + 1);
            var generationOptions = new TinGenerationOptions
            {
                SurfaceName = surfaceName,
                LayerName = TinSurfaceService.SanitizeSurfaceName(surfaceName)
            };
            var surface = await Task.Run(() => _surfaceService.BuildSurface(
                points, breaklines, generationOptions, null, progress, ct), ct);

            // Checked again after the background build, so a cancel that arrives just as
            // BuildSurface returns still keeps the surface out of the drawing.
            ct.ThrowIfCancellationRequested();
            progress.Report(CadLanguageSelector.S.TinGenerateMeshRegisterEntityProgress());
            _surfaceService.UpsertTinSurface(Engine, surface, false);
            progress.Report(CadLanguageSelector.S.TinGenerateMeshUiRefreshComplete());

            CommandLine.Record(CadLanguageSelector.S.TinGenerateMeshCompletedWithCounts(
                surface.Name,
                surface.Vertices.Count,
                surface.Triangles.Count,
                surface.ContourCache.Count));

            CommandLine.Record(CadLanguageSelector.S.TinGenerateMeshShowPromptHint(surface.Triangles.Count));
        }
        catch (OperationCanceledException)
        {
            CommandLine.Record(CadLanguageSelector.S.TinGenerateMeshCancelled());
        }
        catch (Exception ex)
        {
            CommandLine.Record($"{CadLanguageSelector.S.TinGenerateMeshErrorPrefix()}{ex.Message}");
        }
        finally
        {
            _completedSignaled = false;
            SignalCompleted();
        }
    }

    private void SignalCompleted()
    {
        // Returns only when both flags are set. A Cancel that set IsComplete mid-run therefore
        // does not block the run's final signal, while any call after completion does nothing.
        if (IsComplete && _completionSource.Task.IsCompleted)
            return;

        IsComplete = true;
        _completionSource.TrySetResult();
        _completedHandlers?.Invoke(this, EventArgs.Empty);
    }
}
