/*
 * Three small interactive CAD commands that each gather one piece of stake-point input, mark
 * themselves complete and pass the result to a completion callback. One reads a positive integer
 * from typed text, one picks a single point, and one picks two points in turn. Blank text cancels
 * any of them, and the callback then receives null. The two pick commands remember the last cursor
 * position and draw a dashed line to it from an optional reference point, using one shared static
 * drawing helper.
 */
using System;
using CadImport;
using Collections;
using Geometry;
using Localization;
using SkiaSharp;
using GalriNor.App.CAD.Commands;
using GalriNor.App.CAD.Entities;

namespace GalriNor.App.Services.Survey;

/// <summary>
/// Asks for a starting number and accepts only typed text; point clicks and drawing do nothing.
/// </summary>
internal sealed class ApmStakePointStartingNumberCommand : ICadCommand
{
    private readonly CommandHistory _commandHistory;
    private readonly Action<int?> _onComplete;
    private bool _complete;

    public ApmStakePointStartingNumberCommand(CommandHistory engine, Action<int?> onComplete)
    {
        _commandHistory = engine;
        _onComplete = onComplete;
    }

    public string Name => StringTable.StakePoints();

    public CadToolKind Tool => CadToolKind.Parcel2;

    public bool IsComplete
    {
        get => _complete;
        private set => _complete = value;
    }

    public CadToolMode InputMode => CadToolMode.Move;

    public void Start()
    {
        _commandHistory.Record(StringTable.ApmStakePointAskCommonNumber());
    }

    public bool HandleTextInput(string text)
    {
        // Surrounding whitespace is trimmed, so an empty or all-blank entry ends up in the cancel
        // branch below and reports null.
        string input = text.Trim();
        if (string.IsNullOrWhiteSpace(input))
        {
            Cancel();
            return true;
        }

        // Parsing uses the invariant culture and accepts only integers greater than zero. For
        // example, "12" completes with 12, while "0", "-3", "1.5", "abc" and values too large for
        // int all fail.
        if (int.TryParse(input, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out int value)
            && value > 0)
        {
            IsComplete = true;
            _onComplete(value);
            return true;
        }

        // On bad input the command stays incomplete, records an error and calls Start to show the
        // question again. Every path returns true, so the text is always consumed here.
        _commandHistory.Record(StringTable.InvalidNumber());
        Start();
        return true;
    }

    public void HandlePointInput(ScPoint point)
    {
    }

    public void HandlePointMove(ScPoint point)
    {
    }

    public void Draw(SKCanvas canvas, ViewTransform viewport, bool isDarkTheme)
    {
    }

    /// <summary>
    /// IsComplete is set before the callback runs, so the command already reads as finished inside
    /// the callback.
    /// </summary>
    public void Cancel()
    {
        IsComplete = true;
        _onComplete(null);
    }
}

/// <summary>
/// Completes on the first point the user picks, with object snap only if it was enabled at
/// construction.
/// </summary>
internal sealed class ApmPointPickCommand : ICadCommand, IUsesPointInputSnapCommand
{
    private readonly CommandHistory _commandHistory;
    private readonly string _prompt;
    private readonly Action<ScPoint?> _onComplete;
    private readonly bool _enableObjectSnap;
    private readonly ScPoint? _referencePoint;
    private ScPoint? _previewPoint;
    private bool _complete;

    public ApmPointPickCommand(
        CommandHistory engine,
        string prompt,
        Action<ScPoint?> onComplete,
        bool enableObjectSnap,
        ScPoint? referencePoint = null)
    {
        _commandHistory = engine;
        _prompt = prompt;
        _onComplete = onComplete;
        _enableObjectSnap = enableObjectSnap;
        _referencePoint = referencePoint;
    }

    public string Name => StringTable.StakePoints();

    public CadToolKind Tool => CadToolKind.Corner;

    public bool IsComplete
    {
        get => _complete;
        private set => _complete = value;
    }

    public CadToolMode InputMode => CadToolMode.Point2;

    public bool AllowObjectSnap => _enableObjectSnap;

    public void Start()
    {
        _commandHistory.Record(_prompt);
    }

    public bool HandleTextInput(string text)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            Cancel();
            return true;
        }

        // Any non-blank text returns false, meaning this command does not handle it.
        return false;
    }

    public void HandlePointInput(ScPoint point)
    {
        // The clicked point is passed on as given, with no checks.
        IsComplete = true;
        _onComplete(point);
    }

    public void HandlePointMove(ScPoint point)
    {
        // Only stores the cursor position; Draw reads it on the next repaint.
        _previewPoint = point;
    }

    public void Draw(SKCanvas canvas, ViewTransform viewport, bool isDarkTheme)
    {
        // Nothing is drawn until there is both a reference point and at least one cursor move.
        if (_referencePoint is not { } reference || _previewPoint is not { } preview)
        {
            return;
        }

        DrawDashedLine(canvas, viewport, reference, preview, isDarkTheme);
    }

    public void Cancel()
    {
        IsComplete = true;
        _onComplete(null);
    }

    /// <summary>
    /// Converts both world points to screen space and strokes a 1.35-wide line with 9-unit dashes
    /// and 6-unit gaps. The colour depends on the theme, and the paint is disposed when the method
    /// returns.
    /// </summary>
    internal static void DrawDashedLine(
        SKCanvas canvas,
        ViewTransform viewport,
        ScPoint start,
        ScPoint end,
        bool isDarkTheme)
    {
        SKPoint p1 = viewport.WorldToScreen(start);
        SKPoint p2 = viewport.WorldToScreen(end);
        using SKPaint linePaint = new()
        {
            Color = isDarkTheme
                ? new SKColor(230, 170, 40)
                : new SKColor(170, 115, 0),
            IsAntialias = true,
            StrokeWidth = 1.35f,
            Style = SKPaintStyle.Stroke,
            PathEffect = SKPathEffect.CreateDash(new[] { 9f, 6f }, 0f)
        };
        canvas.DrawLine(p1, p2, linePaint);
    }
}

/// <summary>
/// Collects two points in order, prompting again between them, and passes both to the callback
/// together.
/// </summary>
internal sealed class ApmManualRotationPickCommand : ICadCommand, IUsesPointInputSnapCommand
{
    private readonly CommandHistory _commandHistory;
    private readonly string _firstPrompt;
    private readonly string _secondPrompt;
    private readonly ScPoint? _secondPreviewReference;
    private readonly ScPoint? _thirdPreviewReference;
    private readonly Action<ScPoint?, ScPoint?> _onComplete;
    private ScPoint? _first;
    private ScPoint? _previewPoint;
    private bool _complete;

    public ApmManualRotationPickCommand(
        CommandHistory engine,
        string firstPrompt,
        string secondPrompt,
        ScPoint? secondPreviewReference,
        ScPoint? thirdPreviewReference,
        Action<ScPoint?, ScPoint?> onComplete)
    {
        _commandHistory = engine;
        _firstPrompt = firstPrompt;
        _secondPrompt = secondPrompt;
        _secondPreviewReference = secondPreviewReference;
        _thirdPreviewReference = thirdPreviewReference;
        _onComplete = onComplete;
    }

    public string Name => StringTable.StakePoints();

    public CadToolKind Tool => CadToolKind.Corner;

    public bool IsComplete
    {
        get => _complete;
        private set => _complete = value;
    }

    public CadToolMode InputMode => CadToolMode.Point2;

    public void Start()
    {
        _commandHistory.Record(_firstPrompt);
    }

    public bool HandleTextInput(string text)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            Cancel();
            return true;
        }

        return false;
    }

    public void HandlePointInput(ScPoint point)
    {
        // The first click is stored and the preview is cleared, so no line is drawn until the
        // cursor moves again. The second prompt is then recorded.
        if (_first is null)
        {
            _first = point;
            _previewPoint = null;
            _commandHistory.Record(_secondPrompt);
            return;
        }

        // The second click completes the command with the stored first point and this point.
        IsComplete = true;
        _onComplete(_first, point);
    }

    public void HandlePointMove(ScPoint point)
    {
        _previewPoint = point;
    }

    public void Draw(SKCanvas canvas, ViewTransform viewport, bool isDarkTheme)
    {
        if (_previewPoint is not { } preview)
        {
            return;
        }

        // Before the first click the line starts from the second-point reference, and afterwards
        // from the third-point reference. The picked first point itself is never used as the
        // line's start.
        ScPoint? previewReference = _first is null ? _secondPreviewReference : _thirdPreviewReference;
        if (previewReference is { } reference)
        {
            ApmPointPickCommand.DrawDashedLine(
                canvas,
                viewport,
                reference,
                preview,
                isDarkTheme);
        }
    }

    public void Cancel()
    {
        IsComplete = true;
        // Cancelling reports two nulls, even if a first point was already picked.
        _onComplete(null, null);
    }
}
