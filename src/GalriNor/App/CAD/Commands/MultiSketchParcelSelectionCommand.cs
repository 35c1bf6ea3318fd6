/*
 * Lets the user collect parcel polylines, meaning closed polylines with at least three vertices on
 * the ResultantLot layer, by point picks or window selections, keeping the running set in
 * collectedPolylines. Start clears that set and the session selection. Each pick or window merges
 * its qualifying entities through SelectionHelpers and records counts. Blank text finishes and
 * hands a copy of the set to the completed callback, while Cancel hands over null; both paths go
 * through RaiseCompletedAfterSelectionEnds, which acts only once.
 */
using CadImport;
using Collections;
using Geometry;
using GalriNor.App.CAD.Entities;
using GalriNor.App.CAD.Models;
using GalriNor.App.CAD.Tools;
using SkiaSharp;

namespace GalriNor.App.CAD.Commands;

/// <summary>
/// Collects closed parcel polylines on the resultant lot layer. Empty input completes the selection.
/// </summary>
public sealed class MultiSketchParcelSelectionCommand : ICadCommand, IObjectSelectionCommand, IObjectPickCommand, IAsyncCompletingCadCommand, IPolylineTraySelectionCommand
{
    private const string resultantLotLayer = "ResultantLot";
    /// <summary>
    /// Used by GetHitTolerance together with the session's pick tolerance.
    /// </summary>
    private const float parcelPickHitScreenPixelCap = 24f;

    private readonly CadDrawing session;
    private readonly CommandHistory prompt;
    private readonly Action<IReadOnlyList<ScPolyline>> completed;
    /// <summary>
    /// The running selection, rebuilt after every selection result and copied when the command
    /// finishes.
    /// </summary>
    private readonly List<ScPolyline> collectedPolylines = new();
    /// <summary>
    /// Stops completion from being raised twice, for example when Finish is followed by Cancel.
    /// </summary>
    private bool completionRaised;
    private bool isComplete;

    public MultiSketchParcelSelectionCommand(
        CadDrawing session,
        CommandHistory prompt,
        Action<IReadOnlyList<ScPolyline>> completed)
    {
        this.session = session;
        this.prompt = prompt;
        this.completed = completed;
    }

    public event EventHandler? Completed;

    public string Name => LocalizationCatalog.MultiPickSelectCommand;
    public CadToolKind Tool => CadToolKind.Text;
    public bool IsComplete
    {
        get => isComplete;
        private set => isComplete = value;
    }

    public bool IsSelectingObjects { get; private set; }

    public bool IsPickingObject => IsSelectingObjects;

    public IReadOnlyList<ScPolyline> SelectedPolylines => collectedPolylines;

    public bool DeferCompletion => true;

    public bool PreservesSelectionAfterEnd => true;

    public bool CanSelectPolyline(ScPolyline polyline) => QualifiesPolyline(polyline);

    public void Start()
    {
        IsSelectingObjects = true;
        prompt.Record(GlobalClass.Preferences.ActiveLanguageStrings.GetOrNull("REALPARCEL_Prompt_MultiPickParcelsSelect"));
        prompt.Record(GlobalClass.Preferences.ActiveLanguageStrings.GetOrNull("REALPARCEL_MultiPick_HintPick"));
        prompt.Record(GlobalClass.Preferences.ActiveLanguageStrings.GetOrNull("REALPARCEL_MultiPick_HintWindow"));
        collectedPolylines.Clear();
        session.Selection.DeselectAll(session.Entities);
    }

    public bool HandleTextInput(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            Finish();
            return true;
        }

        return false;
    }

    public void HandlePointInput(ScPoint point)
    {
        SelectAt(point);
    }

    public void SelectAt(ScPoint point)
    {
        // The same hit-test result also serves as the viewport list in OnSelectionPicked, which
        // tests again; the duplicates are removed there.
        OnSelectionPicked(session.HitTestEntities(point, GetHitTolerance()), point, false);
    }

    public void OnSelectionPicked(IReadOnlyList<ScEntity> viewportEntities, ScPoint hitWorld, bool add)
    {
        // Entities hit with this command's tolerance come first, followed by the caller's list;
        // hidden entities are dropped and duplicates removed, with first-occurrence order kept.
        IReadOnlyList<ScEntity> workspaceFirst =
            session.HitTestEntities(hitWorld, GetHitTolerance())
                .Concat(viewportEntities)
                .Where(session.IsEntityVisible)
                .Distinct()
                .ToList();
        // When any qualifying polyline lies under the point, only the first one is passed on, so
        // one click selects at most one parcel even where several overlap.
        ScPolyline? anchor = workspaceFirst.OfType<ScPolyline>().FirstOrDefault(QualifiesPolyline);
        if (anchor is not null)
        {
            OnSelectionResult(new SingleItemList<ScEntity>(anchor), CadSelectionResultKind.Picked, add);
            return;
        }

        // Without a qualifying polyline the whole list is forwarded; none of its entities pass the
        // qualification filter in OnSelectionResult.
        OnSelectionResult(workspaceFirst, CadSelectionResultKind.Picked, add);
    }

    public void SelectWindow(ScPoint firstCorner, ScPoint oppositeCorner, bool crossingWindow)
    {
        OnSelectionResult(
            session.SelectEntitiesInBox(firstCorner, oppositeCorner, crossingWindow).ToList(),
            crossingWindow ? CadSelectionResultKind.Crossing : CadSelectionResultKind.Window,
            false);
    }

    public void OnSelectionResult(
        IReadOnlyList<ScEntity> viewportEntities,
        CadSelectionResultKind resultKind,
        bool add)
    {
        // collectedPolylines is rebuilt from this list after the helper call, so whatever the
        // helper leaves in it becomes the new collection, with non-polylines dropped.
        List<ScEntity> previous = collectedPolylines.Cast<ScEntity>().ToList();

        IReadOnlyList<ScEntity> sweepQualified = SelectionHelpers.SelectEntities(
            session,
            previous,
            viewportEntities,
            add,
            entity => entity is ScPolyline polyline && QualifiesPolyline(polyline));

        collectedPolylines.Clear();
        collectedPolylines.AddRange(previous.OfType<ScPolyline>());

        prompt.Record(SelectionHelpers.BuildSelectionMessage(
            resultKind,
            sweepQualified.Count,
            collectedPolylines.Count,
            add));
        // When nothing qualified, the "nothing found" message is added only if the input list
        // itself was empty; the no-parcel hint follows and the count line is skipped.
        if (sweepQualified.Count == 0)
        {
            if (viewportEntities.Count == 0)
            {
                prompt.Record(LocalizationCatalog.NothingFound);
            }

            prompt.Record(GlobalClass.Preferences.ActiveLanguageStrings.RealParcelMultiPickNoParcelHint);
            return;
        }

        prompt.Record($"{collectedPolylines.Count}{GlobalClass.Preferences.ActiveLanguageStrings.RealParcelMultiPickSelectedSuffix}");
    }

    public void HandlePointMove(ScPoint point)
    {
    }

    public void Draw(SKCanvas canvas, ViewTransform viewport, bool darkBackground)
    {
    }

    public void Cancel()
    {
        IsSelectingObjects = false;
        // Cancelling hands null to the completed callback instead of a list.
        RaiseCompletedAfterSelectionEnds(null);
    }

    private void Finish()
    {
        IsSelectingObjects = false;
        prompt.Record(collectedPolylines.Count != 0
            ? $"{GlobalClass.Preferences.ActiveLanguageStrings.RealParcelMultiPickDonePrefix}{collectedPolylines.Count}{GlobalClass.Preferences.ActiveLanguageStrings.RealParcelMultiPickDoneSuffix}"
            : GlobalClass.Preferences.ActiveLanguageStrings.GetOrNull("REALPARCEL_Prompt_MultiPickParcelsDoneNoChange"));

        // A copied array is passed, so later changes to collectedPolylines do not alter the
        // delivered result.
        RaiseCompletedAfterSelectionEnds(new ArrayReadOnlyList<ScPolyline>(collectedPolylines.ToArray()));
    }

    /// <summary>
    /// The result is never below 24 pixels: a session tolerance of 5 gives 24, and one of 30 gives
    /// 30.
    /// </summary>
    private float GetHitTolerance() =>
        MathF.Max(MathF.Max(1f, session.PickToleranceScreenPixels), parcelPickHitScreenPixelCap);

    /// <summary>
    /// The layer match ignores case, so "resultantlot" also qualifies.
    /// </summary>
    private static bool QualifiesPolyline(ScPolyline polyline) =>
        polyline.IsClosed
        && polyline.Vertices.Count >= 3
        && polyline.LayerName.Equals(resultantLotLayer, StringComparison.OrdinalIgnoreCase);

    private void RaiseCompletedAfterSelectionEnds(IReadOnlyList<ScPolyline>? result)
    {
        if (completionRaised)
        {
            return;
        }

        // The callback runs before the Completed event.
        completionRaised = true;
        IsComplete = true;
        completed(result!);
        Completed?.Invoke(this, EventArgs.Empty);
    }
}
