/*
 * Runs an interactive on-screen session for the traverse editor. An optional first click places a
 * start marker circle. Each later click adds a numbered station with its graphics and, after the
 * first station, a leg line from the previous station. Text input drives skip, undo, finish and
 * cancel. The state field moves through Initial, Started, PointAdded and AwaitingLength and
 * decides which input is accepted. Finishing with two or more picks asks for a length, builds the
 * traverse polyline in place of the leg lines, and passes the builder's result to the finish
 * callback.
 */
using System.Globalization;
using CadImport;
using Collections;
using Geometry;
using Localization;
using SkiaSharp;
using Subdivision;
using GalriNor.App.CAD.Entities;
using GalriNor.App.CAD.Models;
using GalriNor.App.Models.Survey;
using GalriNor.App.Services.Survey;
using TiePoints;

namespace GalriNor.App.CAD.Commands;

/// <summary>
/// Interactive CAD command that collects traverse station picks on screen, then asks for a length,
/// builds the traverse polyline and hands the result back to the traverse editor dialog.
/// </summary>
public sealed class TraverseEditorPickOnScreenCommand : ICadCommand, ISnapPointProvider, ICoordinateReader, IUsesPointInputSnapCommand
{
    private readonly CadDrawing drawing;
    private readonly CadNodSidecarData sidecar;
    private readonly CommandHistory history;
    private readonly TraverseDrawingBuilder drawingBuilder;
    private readonly TraverseEditorDialogSnapshot snapshot;
    private readonly Action<TraverseEditorPickOnScreenResult> finish;
    /// <summary>
    /// Station points in pick order; the start marker point is kept in firstPick and never enters
    /// this list.
    /// </summary>
    private readonly List<ScPoint> picks = new();
    /// <summary>
    /// Parallel to picks: entry i holds the graphics drawn for pick i, so undo can remove exactly
    /// that station's entities.
    /// </summary>
    private readonly List<IReadOnlyList<ScEntity>> pickEntities = new();
    /// <summary>
    /// Holds one leg line for each pick after the first, so its count stays at picks.Count - 1
    /// until the polyline replaces them.
    /// </summary>
    private readonly List<ScPolyline> legLines = new();
    private ScPoint? firstPick;
    /// <summary>
    /// Last position seen from a move or a pick; feeds the preview drawing and TryReadPoint.
    /// </summary>
    private ScPoint? cursorPoint;
    private PickState state;

    /// <summary>
    /// Initializes a new instance of the <see cref="TraverseEditorPickOnScreenCommand" /> class
    /// for the CAD drawing, drawing sidecar, command history, drawing builder, dialog snapshot, and result callback.
    /// </summary>
    public TraverseEditorPickOnScreenCommand(
        CadDrawing presenter,
        CadNodSidecarData sidecarData,
        CommandHistory log,
        TraverseDrawingBuilder pickService,
        TraverseEditorDialogSnapshot snapshot,
        Action<TraverseEditorPickOnScreenResult> finish)
    {
        drawing = presenter;
        sidecar = sidecarData;
        history = log;
        drawingBuilder = pickService;
        this.snapshot = snapshot;
        this.finish = finish;
    }

    /// <summary>
    /// Gets the Traverse Editor pick-on-screen command display name.
    /// </summary>
    public string Name
    {
        get => StringTable.eUy();
    }

    /// <summary>
    /// Gets the CAD tool to activate while this command collects traverse picks.
    /// </summary>
    public CadToolKind Tool => CadToolKind.Polyline2;

    /// <summary>
    /// Gets a value indicating whether the pick-on-screen command has stopped.
    /// </summary>
    public bool IsComplete { get; private set; }

    /// <summary>
    /// Gets the last pick, used as the shared start for the point-input snap overlay;
    /// null before the first pick.
    /// </summary>
    public ScPoint? SnapReferencePoint => picks.Count > 0 ? picks[^1] : null;

    /// <summary>
    /// Emits the prompts for collecting the first pick-on-screen point.
    /// </summary>
    public void Start()
    {
        history.Record(StringTable.eUZ());
        history.Record(StringTable.eUz());
    }

    /// <summary>
    /// Handles empty, undo, finish, and length input.
    /// </summary>
    public bool HandleTextInput(string raw)
    {
        var s = raw.Trim();

        // While a length is awaited, every input goes to CompleteWithLength, including empty text
        // and the undo or finish words, so those keywords are not recognised in that state.
        if (state == PickState.AwaitingLength)
        {
            return CompleteWithLength(s);
        }

        // Empty input has three meanings: in Initial it skips the start marker; with two or more
        // picks it starts length entry; otherwise, with zero or one pick, it cancels the command.
        if (string.IsNullOrWhiteSpace(s))
        {
            if (state == PickState.Initial)
            {
                history.Record(StringTable.euA());
                state = PickState.Started;
                PromptNext();
                return true;
            }

            if (picks.Count >= 2)
            {
                BeginLengthEntry();
                return true;
            }

            Cancel();
            return true;
        }

        // Keywords are compared after invariant upper-casing, and undo and finish each accept two
        // alternative words.
        var norm = s.ToUpperInvariant();
        if (norm == StringTable.BBR() || norm == StringTable.aQT())
        {
            UndoLastPick();
            return true;
        }

        if (norm == StringTable.aZk() || norm == StringTable.aTB())
        {
            // A traverse needs at least two stations, so finishing earlier only reports a message
            // and re-prompts.
            if (picks.Count < 2)
            {
                history.Record(StringTable.eua());
                PromptNext();
                return true;
            }

            BeginLengthEntry();
            return true;
        }

        // Unrecognised text returns false so the caller can handle it.
        return false;
    }

    /// <summary>
    /// Handles a CAD point input, placing the start marker or adding a traverse station.
    /// </summary>
    public void HandlePointInput(ScPoint point)
    {
        // The first click in Initial only places the start marker; it is not a station and gets no
        // number.
        if (state == PickState.Initial)
        {
            firstPick = point;
            var circle = drawingBuilder.DrawStationCircle(drawing, sidecar, point);
            drawing.AddEntityWithUndo(circle);
            cursorPoint = point;
            history.Record($"{StringTable.euB()}{point}");
            state = PickState.Started;
            PromptNext();
            return;
        }

        // Points arriving while AwaitingLength fall through both branches and are ignored.
        if (state is PickState.Started or PickState.PointAdded)
        {
            var previousPick = picks.Count > 0 ? picks[^1] : (ScPoint?)null;
            picks.Add(point);
            cursorPoint = point;
            // Numbering continues from the snapshot's starting number, for example a starting
            // number of "5" makes the third pick station 7 (5 + 3 - 1); an unparsable value starts
            // at 1.
            var entityCounter = GetStartingNumber() + picks.Count - 1;
            var entities = drawingBuilder.DrawStationGraphics(
                drawing,
                sidecar,
                point,
                entityCounter,
                picks.Count == 1);
            drawing.AddEntitiesWithUndo(entities, $"{StringTable.eub()}{entityCounter}");
            pickEntities.Add(entities);

            // A leg line is drawn only when there was a station before this one.
            if (previousPick.HasValue)
            {
                var boundary =
                    drawingBuilder.DrawLegLine(
                        drawing,
                        sidecar,
                        previousPick.Value,
                        point);
                drawing.AddEntityWithUndo(boundary);
                legLines.Add(boundary);
            }

            history.Record(picks.Count != 1
                ? $"{StringTable.euC()}{entityCounter}{StringTable.bIz()}{point}"
                : $"{StringTable.euc()}{entityCounter}{StringTable.bIz()}{point}"
            );

            state = PickState.PointAdded;
            PromptNext();
        }
    }

    /// <summary>
    /// Handles a CAD point input that should only update preview state.
    /// </summary>
    public void HandlePointMove(ScPoint point)
    {
        cursorPoint = point;
    }

    /// <summary>
    /// Draws the start marker preview or the rubber-band line from the last pick to the cursor.
    /// </summary>
    public void Draw(SKCanvas canvas, ViewTransform viewport, bool altHeld)
    {
        // Before the start marker is placed, a dot follows the cursor; its radius is in world
        // units, multiplied by the zoom and kept above zero.
        if (state == PickState.Initial && cursorPoint.HasValue)
        {
            var center = cursorPoint.Value;
            using var dotPaint = drawing.CreateCurrentPaint(altHeld);
            var dotRadius = MathF.Max(GetStationMarkerRadius(), 0.001f);
            canvas.DrawCircle(
                viewport.WorldToScreen(center),
                dotRadius * viewport.ZoomScale,
                dotPaint);
            return;
        }

        // The rubber band from the last station to the cursor is shown only once a station exists
        // and not while a length is being typed.
        if (picks.Count == 0 || cursorPoint is not { } target || state == PickState.AwaitingLength)
        {
            return;
        }

        using var paint = drawing.CreateCurrentPaint(altHeld);
        canvas.DrawLine(
            viewport.WorldToScreen(picks[^1]),
            viewport.WorldToScreen(target),
            paint);
    }

    /// <summary>
    /// Stops the command and reports a cancelled result through the finish callback.
    /// </summary>
    public void Cancel()
    {
        history.Record(StringTable.euD());
        // The cancelled result carries the message, the unchanged snapshot, zeros for the numeric
        // values, the start pick and a copy of the picks made so far.
        finish(new TraverseEditorPickOnScreenResult(
            false,
            true,
            StringTable.euD(),
            snapshot,
            0,
            0,
            firstPick,
            picks.ToArray()));
        IsComplete = true;
    }

    /// <summary>
    /// Gets the live rubber-band direction preview for the cursor overlay,
    /// as the signed survey delta from the current pick to the tentative pick.
    /// </summary>
    public bool TryReadPoint(out double dE, out double dN)
    {
        dE = 0;
        dN = 0;

        // No direction is reported without a station and a cursor position.
        if (picks.Count == 0 ||
            cursorPoint is not { } target)
        {
            return false;
        }

        var from = picks[^1];

        dE = target.PreciseX - from.PreciseX;
        dN = target.PreciseY - from.PreciseY;
        // A cursor within 0.0001 of the last station on both axes counts as no direction; for
        // example from (10, 20) to (13, 16) the result is dE 3, dN -4.
        return Math.Abs(dE) > 0.0001 || Math.Abs(dN) > 0.0001;
    }

    private bool CompleteWithLength(string text)
    {
        double length = 0;
        // Empty text means length 0; text that fails invariant-culture parsing (decimal point, no
        // thousands separators) or is negative is rejected, and the state stays AwaitingLength so
        // the user can retype.
        if (!string.IsNullOrWhiteSpace(text) &&
            (!double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture,
                out length) || length < 0))
        {
            history.Record(StringTable.eud());
            history.Record(StringTable.euE());
            return true;
        }

        ScPolyline polyline;
        ScPoint endPoint;
        try
        {
            polyline = drawingBuilder.DrawTraversePolyline(
                drawing,
                sidecar,
                snapshot,
                picks,
                length,
                out endPoint);
        }
        catch (InvalidOperationException o)
        {
            // A builder failure is shown to the user and the command returns to PointAdded so
            // picking can continue or the user can finish again.
            history.Record(o.Message);
            PromptNext();
            state = PickState.PointAdded;
            return true;
        }

        // The checkpoint comes before the leg lines are removed with RemoveEntity and the polyline
        // is added with AddEntityInternal; neither of those calls goes through the WithUndo
        // methods used elsewhere.
        drawing.RecordUndoCheckpoint();
        foreach (ScPolyline item in legLines)
        {
            drawing.RemoveEntity(item);
        }

        legLines.Clear();

        drawing.AddEntityInternal(polyline);
        var result = drawingBuilder.ApplyPickResult(snapshot, firstPick, picks, endPoint, length);
        // The plotting and line type scales are read from the sidecar and reported after the
        // polyline is built.
        var scaleSettings = PlotScaleCalculator.ReadLineTypeScaleSettings(sidecar, null);
        history.Record(
            StringTable.eue() +
            FormatScale(scaleSettings.PlottingScale));
        history.Record(StringTable.euF() +
                     FormatScale(scaleSettings.LineTypeScale));
        history.Record(result.Message);
        finish(result);
        IsComplete = true;
        return true;
    }

    private void UndoLastPick()
    {
        // Nothing can be undone before the start step, so the start prompt is repeated.
        if (state == PickState.Initial)
        {
            history.Record(StringTable.bmk());
            history.Record(StringTable.eUz());
            return;
        }

        // With no stations, undo does nothing more; a placed start marker is not removed here.
        if (picks.Count == 0 ||
            pickEntities.Count == 0)
        {
            history.Record(StringTable.bmk());
            PromptNext();
            return;
        }

        List<ScEntity> list = pickEntities[^1].ToList();
        pickEntities.RemoveAt(pickEntities.Count -
                   1);
        // The first station has no leg line, so a leg line is removed only when more than one pick
        // exists.
        if (legLines.Count > 0 && picks.Count > 1)
        {
            list.Add(legLines[legLines.Count - 1]);
            legLines.RemoveAt(legLines.Count -
                       1);
        }

        // The station graphics and the leg line are removed together in one undoable step.
        drawing.RemoveEntitiesWithUndo(list, StringTable.euf());
        picks.RemoveAt(picks.Count - 1);
        cursorPoint = picks.Count > 0 ? picks[^1] : null;
        // State falls back to Started when no station is left, so the next click becomes a station
        // again rather than a start marker.
        state = picks.Count == 0 ? PickState.Started : PickState.PointAdded;
        history.Record(StringTable.euG());
        PromptNext();
    }

    private static string FormatScale(double value)
    {
        return value.ToString(CultureInfo.InvariantCulture);
    }

    private void BeginLengthEntry()
    {
        state = PickState.AwaitingLength;
        history.Record(StringTable.euE());
    }

    private void PromptNext()
    {
        // The prompt differs before and after the first station.
        history.Record(picks.Count == 0 ? StringTable.euH() : StringTable.eug());
    }

    private int GetStartingNumber()
    {
        return int.TryParse(snapshot.StartingTraverseNumber,
            NumberStyles.Integer, CultureInfo.InvariantCulture,
            out var number) ? number : 1;
    }

    private float GetStationMarkerRadius()
    {
        // The radius is half of the first setting times the second divided by 1000; with the
        // defaults, 1000 * 2 / 1000 = 2 gives a radius of 1, and a non-positive product also
        // yields 1.
        var dictionary = SidecarStore.CollectStringValues(sidecar, StringTable.pl());
        var cpEven = ReadSetting(dictionary, StringTable.cp(), 1000f);
        var bTj = ReadSetting(dictionary, StringTable.bTj(), 2f);
        var num = cpEven * bTj / 1000f;
        return num > 0f ? num / 2f : 1f;
    }

    private static float ReadSetting(IReadOnlyDictionary<string, string> values, string key, float fallback)
    {
        // A missing key or a value that is not an invariant-culture float falls back to the given
        // default.
        return !values.TryGetValue(key, out var value) || !float.TryParse(value,
            NumberStyles.Float, CultureInfo.InvariantCulture,
            out var result)
            ? fallback
            : result;
    }

    private enum PickState
    {
         Initial,
         Started,
         PointAdded,
         AwaitingLength
    }
}
