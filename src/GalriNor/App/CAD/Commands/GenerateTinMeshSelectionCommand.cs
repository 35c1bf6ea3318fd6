/*
 * Lets the user pick survey-point entities and polylines, then builds a TIN surface from them in
 * the background and inserts it into the drawing. Picks and window selections both go through
 * OnSelectionResult, which filters candidates with CanBeInTinMeshSelection and adds them to the
 * running list. An empty text entry confirms the selection and starts GenerateMeshAsync. That
 * method collects inputs, runs BuildSurface on a worker task with a cancellation token, upserts
 * the surface and logs the counts. Cancel and the build's finally block both end in Complete,
 * which finishes the Completion task and raises Completed once.
 */
using CadImport;
using Collections;
using Geometry;
using GalriNor.App.CAD.Entities;
using GalriNor.App.CAD.Models;
using GalriNor.App.Models.Survey;
using GalriNor.App.Services.Terrain;

namespace GalriNor.App.CAD.Commands;

public sealed class GenerateTinMeshSelectionCommand : TinCommandBase, IObjectSelectionCommand, IAsyncCompletingCadCommand
{
    private readonly GenerateTinSurfaceDialogResult _options;
    private readonly TinSurfaceService _tinSurfaceService = new();
    private readonly List<ScEntity> _selectedEntities = [];
    /// <summary>
    /// Continuations run asynchronously, so code awaiting Completion does not run inline inside
    /// TrySetResult in Complete.
    /// </summary>
    private readonly TaskCompletionSource _completion = new(TaskCreationOptions.RunContinuationsAsynchronously);
    private readonly Action<TinMeshGenerationResult>? _generated;
    /// <summary>
    /// This is only created when a build starts, so a Cancel before confirmation has nothing to
    /// cancel.
    /// </summary>
    private CancellationTokenSource? _cts;
    /// <summary>
    /// This is set once a non-empty selection is confirmed. It freezes the selection methods, and
    /// it makes Cancel leave completion to the build's finally block.
    /// </summary>
    private bool _selectionConfirmed;
    private EventHandler? _completed;

    public GenerateTinMeshSelectionCommand(
        CadDrawing engine,
        CommandHistory commandLine,
        GenerateTinSurfaceDialogResult options,
        Action<TinMeshGenerationResult>? generated = null)
        : base(engine, commandLine, TinCommandLog.GenerateMeshPrompt, CadToolKind.Flip)
    {
        _options = options;
        _generated = generated;
    }

    public event EventHandler? Completed
    {
        add => _completed += value;
        remove => _completed -= value;
    }

    public Task Completion => _completion.Task;

    public bool IsSelectingObjects => !IsComplete && !_selectionConfirmed;

    public override void Start()
    {
        CommandLine.Record(TinCommandLog.GenerateMeshSelectPointsPrompt);
        CommandLine.Record(TinCommandLog.GenerateMeshSelectModeHint);
    }

    /// <summary>
    /// Only empty or whitespace input acts as confirmation. Any other text returns false and is
    /// left unhandled here.
    /// </summary>
    public override bool HandleTextInput(string input)
    {
        if (!string.IsNullOrWhiteSpace(input))
            return false;

        // A repeated Enter while the build runs is consumed, so a second build cannot start.
        if (_selectionConfirmed)
            return true;

        if (_selectedEntities.Count == 0)
        {
            CommandLine.Record(TinCommandLog.GenerateMeshSelectNoneCancelled);
            Complete();
            return true;
        }

        _selectionConfirmed = true;
        // The task is not awaited. GenerateMeshAsync catches its own exceptions and always calls
        // Complete.
        _ = GenerateMeshAsync();
        return true;
    }

    private async Task GenerateMeshAsync()
    {
        _cts = new CancellationTokenSource();
        var token = _cts.Token;
        // Progress<string> captures the synchronization context of the thread that calls this
        // method. Reports from BuildSurface on the worker are therefore posted back to it.
        IProgress<string> progress = new Progress<string>(message => CommandLine.Record(message));

        try
        {
            var inputs = _tinSurfaceService.CollectInputs(_selectedEntities);
            CommandLine.Record($"Found {inputs.Points.Count} tinable point(s). Meshing in background...");

            // The token goes to Task.Run, so an already-cancelled build never starts, and also
            // into BuildSurface, so it can stop partway.
            var surface = await Task.Run(
                () => _tinSurfaceService.BuildSurface(
                    inputs.Points,
                    inputs.Breaklines,
                    BuildTinOptions(_options),
                    null,
                    progress,
                    token),
                token);

            // This catches a cancel that arrives after BuildSurface returns but before the drawing
            // is changed.
            token.ThrowIfCancellationRequested();
            progress.Report("Drawing triangles...");

            _tinSurfaceService.UpsertTinSurface(
                Engine,
                surface,
                false);
            Engine.Selection.ResetSelection(Engine.Entities);
            progress.Report("Building TIN mesh...");

            // The point and breakline counts come from the collected inputs, not from the built
            // surface, so they can differ from Surface.Vertices.Count.
            var result = new TinMeshGenerationResult(
                surface,
                inputs.Points.Count,
                inputs.Breaklines.Count,
                inputs.SkippedEntityCount);
            _generated?.Invoke(result);

            CommandLine.Record($"TIN surface '{result.Surface.Name}' generated: {result.Surface.Triangles.Count} triangles.");
            CommandLine.Record($"Vertices: {result.Surface.Vertices.Count}");
            CommandLine.Record($"Skipped entities: {result.SkippedEntityCount}");
            CommandLine.Record($"Triangles drawn: {result.Surface.Triangles.Count}.");
        }
        catch (OperationCanceledException)
        {
            CommandLine.Record("TIN mesh generation cancelled.");
        }
        catch (Exception ex)
        {
            CommandLine.Record("TIN mesh generation error: " + ex.Message);
        }
        finally
        {
            // Reset so that a Complete triggered by Cancel during the build and this one agree on
            // the final state.
            _selectionConfirmed = false;
            Complete();
        }
    }

    public override void Cancel()
    {
        try
        {
            _cts?.Cancel();
        }
        catch (ObjectDisposedException)
        {
        }

        // Before confirmation no build is running, so the command completes at once. During a
        // build it is only marked complete, and the finally block's Complete call finishes the
        // task and raises the event.
        if (!_selectionConfirmed)
            Complete();
        else
            IsComplete = true;
    }

    private void Complete()
    {
        // Guards against raising Completed twice when both Cancel and the build path reach here.
        if (IsComplete && _completion.Task.IsCompleted)
            return;

        IsComplete = true;
        _completion.TrySetResult();
        _completed?.Invoke(this, EventArgs.Empty);
    }

    public void SelectAt(ScPoint point)
    {
        if (_selectionConfirmed)
            return;

        var entity = Engine.HitTestEntity(point);
        // A miss passes an empty list, so the selection message is still logged.
        OnSelectionResult(entity is null ? Array.Empty<ScEntity>() : [entity], CadSelectionResultKind.Picked, isCtrlPressed: false);
    }

    public void SelectWindow(ScPoint firstPoint, ScPoint secondPoint, bool isCrossing)
    {
        if (_selectionConfirmed)
            return;

        var entities = Engine.QueryEntitiesInBox(firstPoint, secondPoint, isCrossing);
        OnSelectionResult(entities, isCrossing ? CadSelectionResultKind.Crossing : CadSelectionResultKind.Window, isCtrlPressed: false);
    }

    /// <summary>
    /// Both callers here pass isCtrlPressed false. SelectEntities updates _selectedEntities using
    /// the filter below.
    /// </summary>
    public void OnSelectionResult(IReadOnlyList<ScEntity> candidates, CadSelectionResultKind resultKind, bool isCtrlPressed)
    {
        if (_selectionConfirmed)
            return;

        var selection = SelectionHelpers.SelectEntities(
            Engine,
            _selectedEntities,
            candidates,
            isCtrlPressed,
            CanBeInTinMeshSelection);

        CommandLine.Record(SelectionHelpers.BuildSelectionMessage(resultKind, selection.Count, _selectedEntities.Count, isCtrlPressed));
        CommandLine.Record(TinCommandLog.GenerateMeshSelectConfirmHint);
    }

    /// <summary>
    /// Point entities, circles and block references qualify only when they carry a survey point
    /// marked Tinable. Any polyline qualifies, and null fails both tests.
    /// </summary>
    private static bool CanBeInTinMeshSelection(ScEntity? entity)
    {
        if (entity is ScPointEntity or ScCircle or ScBlockReference
            && TinSurfaceService.TryGetSurveyPoint(entity, out var point)
            && point is not null
            && point.Tinable)
        {
            return true;
        }

        return entity is ScPolyline;
    }

    /// <summary>
    /// Breaklines are always included and contours are never rebuilt, whatever the dialog held. The
    /// mesh type enum is passed as its name.
    /// </summary>
    internal static TinGenerationOptions BuildTinOptions(GenerateTinSurfaceDialogResult options)
    {
        return new TinGenerationOptions
        {
            SurfaceName = options.TinName,
            LayerName = options.LayerName,
            MeshType = options.MeshType.ToString(),
            IncludeBreaklines = true,
            RebuildContours = false
        };
    }
}
