/*
 * Runs a tablet-side parcel partition command that first asks for an acreage, a parcel count or a
 * keyword, and then turns the answer into a ParcelPartitionOptions set. The options go to the
 * optional callback and to a new PartitionWorkflowCommand, which from then on receives all text,
 * point, selection, move and draw input. Before the workflow exists, points are refused and text
 * is read either as a keyword, a positive acreage or, after the enter-values keyword, an integer
 * parcel count from 2 to 1000. Completion of the workflow is copied into IsComplete after each
 * forwarded call that can finish it.
 */
namespace GalriNor.App.CAD.Commands;

using CadImport;
using Collections;
using Geometry;
using global::Localization;
using SkiaSharp;
using System.Globalization;
using GalriNor.App.CAD.Entities;
using GalriNor.App.CAD.Models;
using GalriNor.App.Models;

public sealed class TabletPartitionCommand : ICadCommand, IObjectSelectionCommand, IObjectPickCommand, ISnapPointProvider, IUsesPointInputSnapCommand
{
    private readonly CadDrawing _drawing;
    private readonly CommandHistory _output;
    /// <summary>
    /// Optional listener that is told which options were chosen each time a workflow is started.
    /// </summary>
    private readonly Action<ParcelPartitionOptions>? _optionsAccepted;
    /// <summary>
    /// Null until valid input produces options; once set it owns all further input and is never
    /// replaced.
    /// </summary>
    private PartitionWorkflowCommand? _partitionCommand;
    /// <summary>
    /// Starts at Area, the enum's zero value, and is only ever switched to Count by the
    /// enter-values keyword, with no way back to Area.
    /// </summary>
    private PartitionInputMode _tabletParcelCutMode;

    public TabletPartitionCommand(CadDrawing plane, CommandHistory output, Action<ParcelPartitionOptions>? optionsAccepted = null)
    {
        _drawing = plane;
        _output = output;
        _optionsAccepted = optionsAccepted;
    }

    public string Name => StringTable.TabletPartitionCommandName();

    public CadToolKind Tool => CadToolKind.Text;

    public bool IsComplete { get; private set; }

    /// <summary>
    /// Rotate is reported while still waiting for the first answer; after that the workflow's mode
    /// is used.
    /// </summary>
    public CadToolMode InputMode => _partitionCommand?.InputMode ?? CadToolMode.Rotate;

    public ScPoint? SnapReferencePoint => _partitionCommand?.SnapReferencePoint;

    public bool UsesPointInputSnap => _partitionCommand is IUsesPointInputSnapCommand { UsesPointInputSnap: true };

    /// <summary>
    /// Object snap defaults to allowed: it is true when there is no workflow or the workflow lacks
    /// the snap interface, and only a workflow that explicitly disallows it turns it off.
    /// </summary>
    public bool AllowObjectSnap => _partitionCommand is not IUsesPointInputSnapCommand options || options.AllowObjectSnap;

    public bool IsSelectingObjects => _partitionCommand is IObjectSelectionCommand { IsSelectingObjects: true };

    public bool IsPickingObject => _partitionCommand is IObjectPickCommand { IsPickingObject: true };

    public void Start()
    {
        _output.Record(StringTable.TabletPartitionCommandStart());
        _output.Record(StringTable.TabletPartitionCommandIntroObjects());
        _output.Record(StringTable.TabletPartitionCommandAcreagePrompt());
    }

    public bool HandleTextInput(string text)
    {
        // After the workflow starts, all text goes to it and its completion is copied up.
        if (_partitionCommand is not null)
        {
            bool handled = _partitionCommand.HandleTextInput(text);
            if (_partitionCommand.IsComplete)
                IsComplete = true;
            return handled;
        }

        string trimmed = text.Trim();
        // A blank answer does not end this command; it only records a message and keeps waiting.
        if (string.IsNullOrWhiteSpace(trimmed))
        {
            _output.Record(StringTable.TabletPartitionCommandAcreageBlank());
            return true;
        }

        // In Count mode every entry is read as a parcel count and keywords are no longer checked,
        // so the only way forward is a valid count or cancelling.
        if (_tabletParcelCutMode == PartitionInputMode.Count)
        {
            // Only whole numbers in invariant format from 2 to 1000 are accepted: "12" starts a
            // 12-parcel split, while "1", "1001" and "2.5" are rejected.
            if (int.TryParse(trimmed, NumberStyles.Integer, CultureInfo.InvariantCulture, out int parcelCount) &&
                parcelCount is >= 2 and <= 1000)
            {
                StartPartition(CreateParcelCountOptions(parcelCount));
                return true;
            }

            _output.Record(StringTable.TabletPartitionCommandParcelCountInvalid());
            return true;
        }

        // The parcel-cut keyword starts a workflow straight away with fixed options and no number.
        if (trimmed.Equals(StringTable.InputParcelCut(), StringComparison.OrdinalIgnoreCase) ||
            trimmed.Equals(StringTable.InputParcelCutShort(), StringComparison.OrdinalIgnoreCase))
        {
            StartPartition(CreateParcelCutNormalOptions());
            return true;
        }

        // The enter-values keyword does not start anything yet; it switches to Count mode so the
        // next entry is read as a parcel count.
        if (trimmed.Equals(StringTable.InputParcelCutEnterValues(), StringComparison.OrdinalIgnoreCase) ||
            trimmed.Equals(StringTable.InputParcelCutEnterValuesLower(), StringComparison.OrdinalIgnoreCase))
        {
            _tabletParcelCutMode = PartitionInputMode.Count;
            _output.Record(StringTable.TabletPartitionCommandParcelCountPrompt());
            return true;
        }

        // The fixed-angle keywords are recognised only to say they are unsupported, then the
        // acreage prompt is shown again.
        if (trimmed.Equals(StringTable.CachedText12314(), StringComparison.OrdinalIgnoreCase) ||
            trimmed.Equals(StringTable.InputParcelCutFixedAnglePreserveAcreage(), StringComparison.OrdinalIgnoreCase) ||
            trimmed.Equals(StringTable.InputParcelCutFixedAnglePreserveAcreageLower(), StringComparison.OrdinalIgnoreCase))
        {
            _output.Record(StringTable.TabletPartitionCommandFixedAngleUnsupported());
            _output.Record(StringTable.TabletPartitionCommandAcreagePrompt());
            return true;
        }

        // Anything else must be a positive number in invariant format: "1.5" is accepted, while
        // "0", "-2", "abc" and "1,5" (thousands separators are not allowed) are rejected.
        if (!double.TryParse(trimmed, NumberStyles.Float, CultureInfo.InvariantCulture, out double acre) || acre <= 0d)
        {
            _output.Record(StringTable.TabletPartitionCommandAcreageInvalid());
            return true;
        }

        StartPartition(CreateAcreageOptions(acre));
        return true;
    }

    public void HandlePointInput(ScPoint point)
    {
        // Points before the workflow exists are refused with a message instead of being stored.
        if (_partitionCommand is null)
        {
            _output.Record(StringTable.TabletPartitionCommandSelectObjectFirst());
            return;
        }

        _partitionCommand.HandlePointInput(point);
        if (_partitionCommand.IsComplete)
            IsComplete = true;
    }

    public void SelectAt(ScPoint point)
    {
        // Unlike the point and text paths, these selection methods do nothing before the workflow
        // exists, because the pattern check fails on null.
        if (_partitionCommand is IObjectSelectionCommand selection)
        {
            selection.SelectAt(point);
            if (_partitionCommand.IsComplete)
                IsComplete = true;
        }
    }

    public void SelectWindow(ScPoint first, ScPoint second, bool includeInside)
    {
        if (_partitionCommand is IObjectSelectionCommand selection)
        {
            selection.SelectWindow(first, second, includeInside);
            if (_partitionCommand.IsComplete)
                IsComplete = true;
        }
    }

    public void OnSelectionResult(IReadOnlyList<ScEntity> entities, CadSelectionResultKind kind, bool extendSelection)
    {
        if (_partitionCommand is IObjectSelectionCommand selection)
        {
            selection.OnSelectionResult(entities, kind, extendSelection);
            if (_partitionCommand.IsComplete)
                IsComplete = true;
        }
    }

    public void HandlePointMove(ScPoint point)
    {
        _partitionCommand?.HandlePointMove(point);
    }

    public void Draw(SKCanvas canvas, ViewTransform view, bool textOrientationReversed)
    {
        _partitionCommand?.Draw(canvas, view, textOrientationReversed);
    }

    public void Cancel()
    {
        _partitionCommand?.Cancel();
        // The cancel message is written here only when no workflow was started; otherwise the call
        // is just forwarded to the workflow's own Cancel.
        if (_partitionCommand is null)
            _output.Record(StringTable.TabletPartitionCommandCanceled());
        IsComplete = true;
    }

    private void StartPartition(ParcelPartitionOptions options)
    {
        // The callback receives the options before the workflow is built and started, and is
        // skipped when no callback was passed in.
        _optionsAccepted?.Invoke(options);
        _partitionCommand = new PartitionWorkflowCommand(_drawing, _output, options);
        _partitionCommand.Start();
    }

    /// <summary>
    /// Options for the plain parcel-cut keyword: Normal mode, line-both-sides operation,
    /// right-of-way offset, and both numeric values left at zero.
    /// </summary>
    private static ParcelPartitionOptions CreateParcelCutNormalOptions()
    {
        return new ParcelPartitionOptions(
            PartitionMode.Normal,
            PartitionSimpleOperation.LineBothSides,
            PartitionCutMethod.FrontOnly,
            PartitionOffsetMode.RightOfWay,
            0d,
            0d,
            false,
            false,
            false,
            false,
            PartitionComplexDirection.FrontToRear,
            PartitionComplexMethod.Acreage,
            0d,
            0,
            false,
            null);
    }

    /// <summary>
    /// Options for a parcel-count split: Complex mode with a single-side line, the count placed in
    /// the integer argument and the tenth flag set to true.
    /// </summary>
    private static ParcelPartitionOptions CreateParcelCountOptions(int parcelCount)
    {
        return new ParcelPartitionOptions(
            PartitionMode.Complex,
            PartitionSimpleOperation.LineSingleSide,
            PartitionCutMethod.FrontOnly,
            PartitionOffsetMode.RightOfWay,
            0d,
            0d,
            false,
            false,
            false,
            true,
            PartitionComplexDirection.FrontToRear,
            PartitionComplexMethod.Acreage,
            0d,
            parcelCount,
            false,
            null);
    }

    /// <summary>
    /// Options for an acreage answer: Normal mode, single-side line, Distance offset, with the
    /// acreage in the first numeric argument and the tenth flag set to true.
    /// </summary>
    private static ParcelPartitionOptions CreateAcreageOptions(double acre)
    {
        return new ParcelPartitionOptions(
            PartitionMode.Normal,
            PartitionSimpleOperation.LineSingleSide,
            PartitionCutMethod.FrontOnly,
            PartitionOffsetMode.Distance,
            acre,
            0d,
            false,
            false,
            false,
            true,
            PartitionComplexDirection.FrontToRear,
            PartitionComplexMethod.Acreage,
            0d,
            0,
            false,
            null);
    }

    /// <summary>
    /// Tracks which kind of answer the next text entry is read as; only the command's own input
    /// handling uses it.
    /// </summary>
    private enum PartitionInputMode
    {
        Area,
        Count,
    }
}
