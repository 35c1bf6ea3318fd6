/*
 * Provides the shared flow for commands that transform a set of entities: gather targets, take a
 * base point, then apply the transform at a second point. Start either takes the drawing's current
 * selection and goes straight to the base-point prompt, or enters selection mode. In selection
 * mode, picks, windows and the all keyword add to selectedEntities until an empty answer ends
 * selection. After that, HandlePointInput stores the first point in basePoint and passes the next
 * point to the subclass's ApplyTransform. The parsing helpers accept both invariant and
 * current-culture numbers, and the formatting helpers use the drawing's units.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using CadImport;
using Collections;
using Geometry;
using Localization;
using SkiaSharp;
using GalriNor.App.CAD.Entities;
using GalriNor.App.CAD.Models;

namespace GalriNor.App.CAD.Commands;

/// <summary>
/// 変形系コマンドの共通基盤。
/// 
/// 方針:
/// - 未選択状態でコマンド開始した場合は、オブジェクト選択に入る。
/// - 対象オブジェクトが選択済みの状態で変形コマンドを開始した場合は、そのオブジェクトを対象にして操作開始する。
/// </summary>
public abstract class ModifyTransformCommand : ICadCommand, IObjectSelectionCommand, IObjectPickCommand
{
    protected readonly CadDrawing drawing;
    protected readonly CommandHistory output;

    /// <summary>
    /// Targets for this run, kept in pick order without duplicates and shared with subclasses.
    /// </summary>
    protected readonly List<ScEntity> selectedEntities = [];
    /// <summary>
    /// Null until the first point after selection; the next point then goes to ApplyTransform.
    /// </summary>
    protected ScPoint? basePoint;

    private bool isComplete;
    private bool isSelectingObjects;

    protected ModifyTransformCommand(CadDrawing canvas, CommandHistory status)
    {
        drawing = canvas;
        output = status;
    }

    public abstract string Name { get; }
    public abstract CadToolKind Tool { get; }

    public bool IsComplete
    {
        get => isComplete;
        protected set => isComplete = value;
    }

    public bool IsSelectingObjects
    {
        get => isSelectingObjects;
        private set => isSelectingObjects = value;
    }

    public bool IsPickingObject => IsSelectingObjects;

    public virtual CadToolMode InputMode => CadToolMode.Select;

    /// <summary>
    /// When false, Start skips the count message for a preselection.
    /// </summary>
    protected virtual bool ShouldReportPreselectedCount => true;

    public virtual void Start()
    {
        output.Record(StringTable.ModifyCommandStart() + Name);

        selectedEntities.Clear();
        selectedEntities.AddRange(drawing.GetSelectedEntities());

        // A non-empty preselection skips selection mode; IsSelectingObjects stays false, so the
        // next point becomes the base point.
        if (selectedEntities.Count > 0)
        {
            if (ShouldReportPreselectedCount)
            {
                output.Record($"{selectedEntities.Count}{StringTable.ObjectsFoundSuffix()}");
            }

            PromptForBasePoint();
            return;
        }

        IsSelectingObjects = true;
        PromptForSelection();
    }

    public virtual bool HandleTextInput(string rawText)
    {
        // An empty answer ends selection only once at least one entity is selected; with none,
        // selection continues.
        if (IsSelectingObjects && string.IsNullOrWhiteSpace(rawText))
        {
            if (selectedEntities.Count == 0)
            {
                output.Record(StringTable.NoObjectsSelected());
                PromptForSelection();
                return true;
            }

            IsSelectingObjects = false;
            output.Record($"{selectedEntities.Count}{StringTable.ObjectsFoundSuffix()}");
            PromptForBasePoint();
            return true;
        }

        // The all keyword adds every visible entity as a non-replacing result. That re-prompts and
        // leaves selection mode on until an empty answer.
        if (IsSelectingObjects && rawText.Trim().Equals(StringTable.AllKeyword(), StringComparison.OrdinalIgnoreCase))
        {
            OnSelectionResult(drawing.VisibleEntities.ToList(), CadSelectionResultKind.All, false);
            return true;
        }

        // Any other text is left for the caller or a subclass override.
        return false;
    }

    public void SelectAt(ScPoint modelPoint)
    {
        ScEntity? entity = drawing.HitTestEntity(modelPoint);
        // A miss gives an empty list, which still reports a zero count and re-prompts.
        IReadOnlyList<ScEntity> entities = entity != null ? new SingleItemList<ScEntity>(entity) : Array.Empty<ScEntity>();
        OnSelectionResult(entities, CadSelectionResultKind.Picked, false);
    }

    public void SelectWindow(ScPoint firstPoint, ScPoint secondPoint, bool crossing)
    {
        OnSelectionResult(
            drawing.QueryEntitiesInBox(firstPoint, secondPoint, crossing),
            crossing ? CadSelectionResultKind.Crossing : CadSelectionResultKind.Window,
            false);
    }

    public void OnSelectionResult(IReadOnlyList<ScEntity> sourceEntities, CadSelectionResultKind kind, bool replace)
    {
        if (replace)
        {
            // With replace set, the given entities are removed from both the local list and the
            // drawing's selection rather than substituted for them.
            HashSet<ScEntity> replaceSet = new(sourceEntities);
            selectedEntities.RemoveAll(replaceSet.Contains);
            drawing.Selection.RemoveFromSelection(drawing.Entities, sourceEntities);
        }
        else
        {
            foreach (ScEntity entity in sourceEntities)
            {
                // Duplicates are skipped, so picking the same entity twice leaves the total
                // unchanged.
                if (!selectedEntities.Contains(entity))
                {
                    selectedEntities.Add(entity);
                }
            }

            drawing.Selection.AddToSelection(drawing.Entities, sourceEntities);
        }

        // Reports the kind, how many entities this result held and the running total.
        output.Record($"{DescribeSelectionKind(kind)}{StringTable.SelectionCountSeparator()}{sourceEntities.Count}{StringTable.SelectionTotalSeparator()}{selectedEntities.Count}{StringTable.CountSuffix()}");
        PromptForSelection();
    }

    public virtual void HandlePointInput(ScPoint modelPoint)
    {
        if (IsSelectingObjects)
        {
            SelectAt(modelPoint);
            return;
        }

        // Reached only after selection ended or a preselection was taken.
        if (basePoint == null)
        {
            basePoint = modelPoint;
            PromptForDestination();
            return;
        }

        ApplyTransform(modelPoint);
    }

    public virtual void HandlePointMove(ScPoint modelPoint)
    {
    }

    public virtual void Draw(SKCanvas canvas, ViewTransform view, bool darkMode)
    {
    }

    public virtual void Cancel()
    {
        IsComplete = true;
    }

    protected abstract void PromptForDestination();

    /// <summary>
    /// 対象決定後、基点またはピック点が入った後の固有処理。
    /// </summary>
    protected abstract void ApplyTransform(ScPoint point);

    /// <summary>
    /// 対象オブジェクトが決まり、自動対象・オブジェクト画面君のどちらでも共通に呼ぶ。
    /// ここから固有プロンプトへ入る。
    /// </summary>
    protected abstract void PromptForBasePoint();

    protected void FinishSelection()
    {
        // Notifies the selection that the entity set changed, then completes the command.
        drawing.Selection.NotifyEntitySetChanged(drawing.Entities);
        IsComplete = true;
    }

    protected static bool TryParseDouble(string input, out double value)
    {
        // Invariant culture is tried first, then the current culture. NumberStyles.Float allows no
        // thousands separator, so 1,5 fails the invariant parse and reads as 1.5 under a culture
        // whose decimal separator is a comma.
        return double.TryParse(input, NumberStyles.Float, CultureInfo.InvariantCulture, out value)
            || double.TryParse(input, NumberStyles.Float, CultureInfo.CurrentCulture, out value);
    }

    protected static bool TryParseFloat(string input, out float value)
    {
        if (TryParseDouble(input, out double doubleValue))
        {
            // Values outside float range become infinity after the cast.
            value = (float)doubleValue;
            return true;
        }

        value = 0.0f;
        return false;
    }

    protected string FormatDouble(double value)
    {
        return new LengthFormatter(drawing.DrawingUnits).FormatLength(value);
    }

    protected string FormatFloat(float value)
    {
        // Formats with the angle formatter for the drawing's units.
        return new AngleFormatter(drawing.DrawingUnits).FormatAngle(value);
    }

    protected string FormatPoint(ScPoint value)
    {
        return new CoordinateFormatter(drawing.DrawingUnits).FormatPoint(value);
    }

    protected virtual void PromptForSelection()
    {
        output.Record(StringTable.PickTarget());
    }

    protected static string DescribeSelectionKind(CadSelectionResultKind kind)
    {
        // Picked and Window have no case of their own and fall to the generic text.
        return kind switch
        {
            CadSelectionResultKind.Crossing => StringTable.SelectionStatusCrossing(),
            CadSelectionResultKind.BoxLeftToRight => StringTable.SelectionStatusBoxLeftToRight(),
            CadSelectionResultKind.BoxRightToLeft => StringTable.SelectionStatusBoxRightToLeft(),
            CadSelectionResultKind.WindowPolygon => StringTable.SelectionStatusWindowPolygon(),
            CadSelectionResultKind.CrossingPolygon => StringTable.SelectionStatusCrossingPolygon(),
            CadSelectionResultKind.Fence => StringTable.SelectionStatusFence(),
            CadSelectionResultKind.All => StringTable.SelectionStatusAll(),
            _ => StringTable.SelectionStatusOther(),
        };
    }
}
