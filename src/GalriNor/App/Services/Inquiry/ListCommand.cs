/*
 * Inquiry command that gathers entities into a target list without duplicates and writes their
 * reports to the command history. If the drawing already has a selection, Start uses it and
 * finishes at once. Otherwise it enters selection mode, where picks, windows and the select-all
 * option add targets, subtraction removes them, and the document selection follows each batch.
 * Blank text input prints the reports and ends the command, while Cancel ends it without printing.
 */
using CadImport;
using Collections;
using Core;
using Localization;
using GalriNor.App.CAD.Commands;
using GalriNor.App.CAD.Entities;
using GalriNor.App.CAD.Models;
using SkiaSharp;

namespace GalriNor.App.Services.Inquiry;

public sealed class ListCommand(
    CadDrawing document,
    CommandHistory commandLine,
    EntityListReporter listDescriber) :
    ICadCommand, IObjectSelectionCommand, IObjectPickCommand
{
    private readonly CadDrawing _document = document;
    private readonly CommandHistory _commandLine = commandLine;
    private readonly EntityListReporter _listDescriber = listDescriber;
    /// <summary>
    /// Keeps targets in insertion order with no duplicates; AddTarget enforces uniqueness using the
    /// entity's default equality.
    /// </summary>
    private readonly List<ScEntity> _inquiryTargets = [];
    private bool _isComplete;
    private bool _isSelectingObjects;

    public string Name => StringTable.ave();

    public CadToolKind Tool => CadToolKind.Text;

    public bool IsComplete
    {
        get => _isComplete;
        private set => _isComplete = value;
    }

    public bool IsSelectingObjects
    {
        get => _isSelectingObjects;
        private set => _isSelectingObjects = value;
    }

    /// <summary>
    /// For this command, picking and selecting are one and the same state.
    /// </summary>
    public bool IsPickingObject => IsSelectingObjects;

    public void Start()
    {
        _commandLine.Record(StringTable.eDY());
        _inquiryTargets.Clear();
        _inquiryTargets.AddRange(_document.GetSelectedEntities());

        if (_inquiryTargets.Count > 0)
        {
            _commandLine.Record(FormatTargetCountMessage(_inquiryTargets.Count));
            ShowInquiry();
            IsComplete = true;

            return;
        }

        IsSelectingObjects = true;
        ShowSelectionHint();
    }

    public bool HandleTextInput(string input)
    {
        var option = input.Trim();

        if (string.IsNullOrWhiteSpace(option))
        {
            ShowInquiry();
            IsSelectingObjects = false;
            IsComplete = true;

            return true;
        }

        if (option.Equals(StringTable.IW(), StringComparison.OrdinalIgnoreCase))
        {
            // Adds every visible entity not already listed; the message that follows shows the
            // running total, unlike OnSelectionResult.
            SelectAll(_document.VisibleEntities);
            _commandLine.Record(FormatTargetCountMessage(_inquiryTargets.Count));
            ShowSelectionHint();

            return true;
        }

        return false;
    }

    public void SelectAt(ScPoint point)
    {
        var entity = _document.HitTestEntity(point);
        // A miss yields an empty batch, which still records a count of 0 followed by the hint.
        IReadOnlyList<ScEntity> targets = entity is null ? [] : [entity];

        OnSelectionResult(targets, CadSelectionResultKind.Picked, false);
    }

    public void SelectWindow(ScPoint firstCorner, ScPoint secondCorner, bool isCrossingWindow)
    {
        var targets = _document.QueryEntitiesInBox(firstCorner, secondCorner, isCrossingWindow);

        OnSelectionResult(
            targets,
            isCrossingWindow ? CadSelectionResultKind.Crossing : CadSelectionResultKind.Window,
            false);
    }

    public void OnSelectionResult(IReadOnlyList<ScEntity> targets, CadSelectionResultKind kind, bool isSubtraction)
    {
        if (isSubtraction)
        {
            var targetSet = new HashSet<ScEntity>(targets);
            // Removal uses the same equality as AddTarget, and targets not in the list are
            // ignored.
            _inquiryTargets.RemoveAll(targetSet.Contains);
            _document.Selection.RemoveFromSelection(_document.Entities, targets);
        }
        else
        {
            SelectAll(targets);
            _document.Selection.SetSelectionRange(_document.Entities, targets);
        }

        // Reports the size of this batch, not the running total: picking an entity that is already
        // listed adds nothing yet prints a count of 1.
        _commandLine.Record(FormatTargetCountMessage(targets.Count));
        ShowSelectionHint();
    }

    public void HandlePointInput(ScPoint point)
    {
        // Points are ignored unless selection mode is on, as happens when Start found an existing
        // selection and finished.
        if (IsSelectingObjects)
        {
            SelectAt(point);
        }
    }

    public void HandlePointMove(ScPoint point)
    {
    }

    public void Draw(SKCanvas canvas, ViewTransform context, bool isActive)
    {
    }

    public void Cancel()
    {
        IsSelectingObjects = false;
        IsComplete = true;
    }

    private void ShowInquiry()
    {
        // Reached when blank input ends selection with nothing gathered; the command still
        // completes.
        if (_inquiryTargets.Count == 0)
        {
            _commandLine.Record("取得対象が選択されていません。");

            return;
        }

        foreach (var line in _listDescriber.DescribeAll(_inquiryTargets))
        {
            _commandLine.Record(line);
        }
    }

    private void SelectAll(IEnumerable<ScEntity> targets)
    {
        foreach (var target in targets)
        {
            AddTarget(target);
        }
    }

    private void AddTarget(ScEntity target)
    {
        // List.Contains makes each add a linear scan, so adding n entities costs on the order of
        // n² comparisons, but the report keeps the order in which entities were first seen.
        if (!_inquiryTargets.Contains(target))
        {
            _inquiryTargets.Add(target);
        }
    }

    private void ShowSelectionHint()
    {
        _commandLine.Record(StringTable.EUR());
    }

    private static string FormatTargetCountMessage(int count)
    {
        return $"{count}個を取得対象にしました。";
    }
}
