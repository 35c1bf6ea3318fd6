/*
 * Three commands support parcel-number labelling. Two one-shot pickers read a value off the
 * drawing and pass it to a callback as a string. A repeating command hands each clicked point to
 * ParcelNoLabeler. The text picker strips the matches of a table-supplied pattern from a picked
 * text entity. The align picker turns the nearest segment of a picked line or polyline into an
 * angle in degrees. Both pickers ignore typed text and report null to their callback on cancel.
 */
using System;
using System.Globalization;
using System.Text.RegularExpressions;
using CadImport;
using Collections;
using Geometry;
using Localization;
using SkiaSharp;
using GalriNor.App.CAD.Annotation;
using GalriNor.App.CAD.Entities;

namespace GalriNor.App.CAD.Commands;

public sealed class LabelParcelNoGetTextCommand : ICadCommand, IObjectPickCommand
{
    private readonly CadDrawing _editor;

    private readonly CommandHistory _prompts;

    private readonly Action<string?> _pickCompleted;

    public string Name => StringTable.wA();

    public CadToolKind Tool => CadToolKind.Toggle;

    public bool IsComplete { get; private set; }

    public CadToolMode InputMode => CadToolMode.Draw;

    public bool IsPickingObject => !IsComplete;

    public LabelParcelNoGetTextCommand(CadDrawing editor, CommandHistory prompts, Action<string?> pickCompleted)
    {
        _editor = editor;
        _prompts = prompts;
        _pickCompleted = pickCompleted;
    }

    public void Start()
    {
        _prompts.Record(StringTable.eiD());
    }

    /// <summary>
    /// Typed text is never consumed, so a pick or Cancel is the only way to finish.
    /// </summary>
    public bool HandleTextInput(string input)
    {
        return false;
    }

    public void HandlePointInput(ScPoint point)
    {
        // Hit-testing uses the editor's pick tolerance in screen pixels. Anything other than
        // ScText records a message, re-prompts and keeps picking.
        if (_editor.HitTestEntityWithTolerance(point, _editor.PickToleranceScreenPixels) is not ScText scText)
        {
            _prompts.Record(StringTable.eid());
            _prompts.Record(StringTable.eiD());
            return;
        }
        // Every match of the pattern from the string table is removed, ignoring case. If nothing
        // remains, null is passed instead of an empty string.
        string text = Regex.Replace(scText.TextString, StringTable.bta(), string.Empty, RegexOptions.IgnoreCase);
        _pickCompleted(string.IsNullOrEmpty(text) ? null : text);
        IsComplete = true;
    }

    public void HandlePointMove(ScPoint worldPoint)
    {
    }

    public void Draw(SKCanvas canvas, ViewTransform toScreen, bool isStart)
    {
    }

    public void Cancel()
    {
        IsComplete = true;
        _pickCompleted(null);
    }
}

public sealed class LabelParcelNoAlignTextCommand : ICadCommand, IObjectPickCommand
{
    private readonly CadDrawing _editor;

    private readonly CommandHistory _prompts;

    /// <summary>
    /// When true, the reported angle is turned by 180 degrees, reversing its direction along the
    /// segment.
    /// </summary>
    private readonly bool _opposite;

    private readonly Action<string?> _pickCompleted;

    public string Name => StringTable.wA();

    public CadToolKind Tool => CadToolKind.Toggle;

    public bool IsComplete { get; private set; }

    public CadToolMode InputMode => CadToolMode.Draw;

    public bool IsPickingObject => !IsComplete;

    public LabelParcelNoAlignTextCommand(CadDrawing editor, CommandHistory prompts, bool opposite, Action<string?> pickCompleted)
    {
        _editor = editor;
        _prompts = prompts;
        _opposite = opposite;
        _pickCompleted = pickCompleted;
    }

    public void Start()
    {
        _prompts.Record(StringTable.emL());
    }

    public bool HandleTextInput(string input)
    {
        return false;
    }

    public void HandlePointInput(ScPoint point)
    {
        // A pick that yields no usable segment re-prompts and keeps the command picking.
        if (!TryGetSegment(_editor.HitTestEntityWithTolerance(point, _editor.PickToleranceScreenPixels), point, out var first, out var second))
        {
            _prompts.Record(StringTable.emm());
            _prompts.Record(StringTable.emL());
            return;
        }
        // Converts the direction from first to second into degrees using Atan2. Example: first
        // (0,0) and second (0,-1) give -90, which normalises to 270. With _opposite set, it
        // becomes 90.
        double num = Math.Atan2(second.PreciseY - first.PreciseY, second.PreciseX - first.PreciseX) * 180.0 / Math.PI;
        if (_opposite)
        {
            num += 180.0;
        }
        num = NormalizeDegrees(num);
        // The invariant culture keeps '.' as the decimal separator regardless of the user's
        // locale.
        _pickCompleted(num.ToString(CultureInfo.InvariantCulture));
        IsComplete = true;
    }

    public void HandlePointMove(ScPoint worldPoint)
    {
    }

    public void Draw(SKCanvas canvas, ViewTransform toScreen, bool isStart)
    {
    }

    public void Cancel()
    {
        IsComplete = true;
        _pickCompleted(null);
    }

    /// <summary>
    /// A line supplies its own ends. For a polyline, the segment closest to the pick point wins;
    /// segments that TryGetSegment rejects are skipped, and ties keep the earlier segment because
    /// the comparison is strict. Other entities and empty polylines fail.
    /// </summary>
    private static bool TryGetSegment(ScEntity? entity, ScPoint pickPoint, out ScPoint first, out ScPoint second)
    {
        first = default(ScPoint);
        second = default(ScPoint);
        if (entity is ScLine scLine)
        {
            first = scLine.Start;
            second = scLine.End;
            return true;
        }
        if (entity is not ScPolyline scPolyline || scPolyline.SegmentCount == 0)
        {
            return false;
        }
        double num = double.PositiveInfinity;
        bool result = false;
        for (int i = 0; i < scPolyline.SegmentCount; i++)
        {
            if (scPolyline.TryGetSegment(i, out var first2, out var second2))
            {
                double num2 = DistanceToSegment(pickPoint, first2, second2);
                if (num2 < num)
                {
                    num = num2;
                    first = first2;
                    second = second2;
                    result = true;
                }
            }
        }
        return result;
    }

    /// <summary>
    /// Projects the point onto the segment, clamps the parameter to 0..1 so the foot stays between
    /// the ends, then measures. Example: segment (0,0)-(10,0) and point (12,3) give t=1.2, clamped
    /// to 1, so the foot is (10,0) and the distance is about 3.606.
    /// </summary>
    private static double DistanceToSegment(ScPoint point, ScPoint first, ScPoint second)
    {
        double num = second.PreciseX - first.PreciseX;
        double num2 = second.PreciseY - first.PreciseY;
        double num3 = num * num + num2 * num2;
        // A segment with squared length up to 1E-12 is treated as a single point, which avoids
        // dividing by nearly zero.
        if (num3 <= 1E-12)
        {
            return ScPoint.PreciseDistance(point, first);
        }
        double num4 = ((point.PreciseX - first.PreciseX) * num + (point.PreciseY - first.PreciseY) * num2) / num3;
        num4 = Math.Clamp(num4, 0.0, 1.0);
        ScPoint point2 = new ScPoint(first.PreciseX + num4 * num, first.PreciseY + num4 * num2, 0.0);
        return ScPoint.PreciseDistance(point, point2);
    }

    /// <summary>
    /// In C#, % keeps the sign of the dividend, so negative remainders need 360 added. Example: -90
    /// gives 270, and 450 gives 90.
    /// </summary>
    private static double NormalizeDegrees(double degrees)
    {
        double num = degrees % 360.0;
        if (!(num < 0.0))
        {
            return num;
        }
        return num + 360.0;
    }
}

/// <summary>
/// Labels parcel numbers at each clicked point until blank text or cancel, keeping running totals
/// of the labels made.
/// </summary>
public sealed class LabelParcelNoManualPointCommand : ICadCommand, IUsesPointInputSnapCommand
{
    private readonly CadDrawing _editor;

    private readonly CommandHistory _prompts;

    private readonly LabelParcelNoOptions _options;

    private readonly Action<LabelParcelNoOptions>? _persistOptions;

    private readonly ParcelNoLabeler _operation = new ParcelNoLabeler();

    /// <summary>
    /// Total parcel labels across all clicks, reported in the summary when the command ends.
    /// </summary>
    private int _parcelCount;

    /// <summary>
    /// Running total of the area labels reported by each LabelPoint result.
    /// </summary>
    private int _areaCount;

    public string Name => StringTable.wA();

    public CadToolKind Tool => CadToolKind.Toggle;

    public bool IsComplete { get; private set; }

    public CadToolMode InputMode => CadToolMode.Draw;

    public bool UsesPointInputSnap => true;

    public bool AllowObjectSnap => true;

    public LabelParcelNoManualPointCommand(CadDrawing editor, CommandHistory prompts, LabelParcelNoOptions options, Action<LabelParcelNoOptions>? persistOptions = null)
    {
        _editor = editor;
        _prompts = prompts;
        _options = options;
        _persistOptions = persistOptions;
    }

    public void Start()
    {
        _prompts.Record(StringTable.emQ());
        End();
    }

    public bool HandleTextInput(string input)
    {
        if (!string.IsNullOrWhiteSpace(input))
        {
            return false;
        }
        IsComplete = true;
        // Options are passed to the optional persist callback after every click, on blank text and
        // on cancel, so each way of finishing hands them back.
        _persistOptions?.Invoke(_options);
        _prompts.Record($"{StringTable.emq()}{_parcelCount}{StringTable.emR()}");
        return true;
    }

    public void HandlePointInput(ScPoint point)
    {
        LabelParcelNoResult labelParcelNoResult = _operation.LabelPoint(_editor, point, _options);
        _parcelCount += labelParcelNoResult.ParcelLabelCount;
        _areaCount += labelParcelNoResult.AreaLabelCount;
        _persistOptions?.Invoke(_options);
        // The prompt depends only on whether this click produced an area label, not on how many
        // parcel labels it added.
        _prompts.Record((labelParcelNoResult.AreaLabelCount > 0) ? StringTable.emS() : StringTable.emr());
        End();
    }

    public void HandlePointMove(ScPoint worldPoint)
    {
    }

    public void Draw(SKCanvas canvas, ViewTransform toScreen, bool isStart)
    {
    }

    public void Cancel()
    {
        IsComplete = true;
        _persistOptions?.Invoke(_options);
    }

    private void End()
    {
        _prompts.Record(StringTable.ems());
    }
}
