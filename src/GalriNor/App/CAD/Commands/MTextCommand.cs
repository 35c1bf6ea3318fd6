/*
 * Places a multi-line text entity from two picked corners. The first point input fixes one corner.
 * Until the second point arrives, cursor moves drive a preview rectangle drawn in screen space,
 * and typed input picks and answers the height, justification, rotation, style and width options
 * tracked in optionState. Once the opposite corner is picked, typed input becomes the text itself.
 * PlaceText then builds the entity from the corners, the chosen options and the session's current
 * layer, color, line type, weight and text style, adds it to the session and completes the
 * command. Empty text ends the command without placing anything.
 */
using CadImport;
using Collections;
using Geometry;
using GalriNor.App.CAD.Entities;
using GalriNor.App.CAD.Enums;
using GalriNor.App.CAD.Models;
using SkiaSharp;

namespace GalriNor.App.CAD.Commands;

public sealed partial class MTextCommand : ICadCommand, ISnapPointProvider
{
    private readonly CadDrawing session;
    private readonly CommandHistory prompt;
    /// <summary>
    /// Set by the first point input; while it is null, option keywords are rejected and nothing is
    /// drawn.
    /// </summary>
    private ScPoint? firstCorner;
    /// <summary>
    /// Set by the second point input and by any later one; together with firstCorner it switches
    /// typed input from options to text content.
    /// </summary>
    private ScPoint? oppositeCorner;
    /// <summary>
    /// Free corner of the preview rectangle: it follows cursor moves until the opposite corner is
    /// picked, then stays at that corner.
    /// </summary>
    private ScPoint? lastCursor;
    /// <summary>
    /// Null means the height follows the current text style, as resolved in CurrentTextHeight.
    /// </summary>
    private float? explicitTextHeight;
    private float rotationDegrees;
    /// <summary>
    /// When the Width option sets this value, it is used directly as the entity width in place of
    /// the picked horizontal extent.
    /// </summary>
    private float? editorWidthFactor;
    private TextAttachmentPoint attachmentPoint = TextAttachmentPoint.TopLeft;
    /// <summary>
    /// The option still waiting for its value; None means the next typed word is read as an option
    /// keyword.
    /// </summary>
    private TextOption optionState;
    private bool isComplete;

    public MTextCommand(CadDrawing session, CommandHistory prompt)
    {
        this.session = session;
        this.prompt = prompt;
    }

    public string Name => GlobalClass.Preferences.ActiveLanguageStrings.TextMultipleLinesCommand;
    public CadToolKind Tool => CadToolKind.Reserved;
    public bool IsComplete
    {
        get => isComplete;
        private set => isComplete = value;
    }

    public CadToolMode InputMode => ResolveInputMode();
    public bool IsEditorReady => firstCorner is not null && oppositeCorner is not null && !IsComplete;
    /// <summary>
    /// Returns the default point while the corner is unset, so callers should check IsEditorReady
    /// first.
    /// </summary>
    public ScPoint FirstCorner => firstCorner.GetValueOrDefault();
    public ScPoint OppositeCorner => oppositeCorner.GetValueOrDefault();
    public float EditorTextHeight => CurrentTextHeight();
    /// <summary>
    /// Null until the first corner is picked.
    /// </summary>
    public ScPoint? SnapReferencePoint => firstCorner;
    /// <summary>Typed input is text content once both corners are picked; before that it is an option.</summary>
    public bool AcceptsRawTextInput => IsEditorReady;

    public void Start()
    {
        prompt.Record(GlobalClass.Preferences.ActiveLanguageStrings.GetOrNull("TEXT_Prompt_MTextFirstCornerRaw"));
        prompt.Record(GlobalClass.Preferences.ActiveLanguageStrings.TextMTextHint);
    }

    public bool HandleTextInput(string value)
    {
        // Before both corners exist, typed input goes to option handling, which returns false
        // before the first corner and so leaves the input unhandled.
        if (!AcceptsRawTextInput)
        {
            return HandleOptionInput(value);
        }

        // Only null or empty input is caught here; whitespace-only text reaches PlaceText, which
        // also ends the command without placing anything.
        if (string.IsNullOrEmpty(value))
        {
            prompt.Record(GlobalClass.Preferences.ActiveLanguageStrings.TextCanceledNoTextEntered);
            IsComplete = true;
            return true;
        }

        SubmitText(value);
        return true;
    }

    public void HandlePointInput(ScPoint point)
    {
        // A point received while firstCorner is null becomes that corner; every later point
        // overwrites the opposite corner.
        if (firstCorner is null)
        {
            firstCorner = point;
            prompt.Record(GlobalClass.Preferences.ActiveLanguageStrings.TextMTextPickOpposite);
            return;
        }

        oppositeCorner = point;
        // Pinning the preview's free corner here freezes the rectangle, because HandlePointMove
        // ignores moves once oppositeCorner is set.
        lastCursor = point;
        prompt.Record(GlobalClass.Preferences.ActiveLanguageStrings.TextMTextResizeHint);
    }

    public void HandlePointMove(ScPoint point)
    {
        // Moves only matter between the two picks.
        if (firstCorner is null || oppositeCorner is not null)
        {
            return;
        }

        lastCursor = point;
    }

    public void Draw(SKCanvas canvas, ViewTransform viewport, bool darkBackground)
    {
        if (firstCorner is null || lastCursor is null)
        {
            return;
        }

        // Both corners are converted to screen space and ordered with Min and Max, so a drag in
        // any direction gives a valid rectangle; for example, screen points (200,50) and (80,120)
        // give left 80, top 50, right 200, bottom 120.
        SKPoint firstScreen = viewport.WorldToScreen(firstCorner.Value);
        SKPoint secondScreen = viewport.WorldToScreen(lastCursor.Value);
        SKRect rect = new(
            MathF.Min(firstScreen.X, secondScreen.X),
            MathF.Min(firstScreen.Y, secondScreen.Y),
            MathF.Max(firstScreen.X, secondScreen.X),
            MathF.Max(firstScreen.Y, secondScreen.Y));
        using SKPaint stroke = new()
        {
            Color = darkBackground ? SKColors.White : SKColors.Black,
            IsAntialias = false,
            StrokeWidth = 1f,
            Style = SKPaintStyle.Stroke
        };
        // The outline is one pixel wide, white on a dark background and black otherwise, and the
        // paint is disposed when the method returns.
        canvas.DrawRect(rect, stroke);
    }

    public void Cancel()
    {
        IsComplete = true;
    }

    internal static string NormalizeLineBreaksForStorage(string rawInput)
    {
        // Every occurrence of LocalizationCatalog.PipeCharacter in the typed text becomes
        // Environment.NewLine before the text is stored on the entity.
        return rawInput.Replace(LocalizationCatalog.PipeCharacter, Environment.NewLine, StringComparison.OrdinalIgnoreCase);
    }

    public void SubmitText(string value)
    {
        // Places the text with no paragraph formats and the command's current height.
        PlaceText(value, null);
    }

    public void PlaceText(string value, IReadOnlyList<CadMTextParagraphFormat>? paragraphFormats, float? textHeightOverride = null)
    {
        // Without both corners, or after completion, the call does nothing: no prompt is recorded
        // and the command stays open.
        if (!IsEditorReady)
        {
            return;
        }

        if (string.IsNullOrWhiteSpace(value))
        {
            prompt.Record(GlobalClass.Preferences.ActiveLanguageStrings.TextCanceledNoTextEntered);
            IsComplete = true;
            return;
        }

        ScPoint first = firstCorner!.Value;
        ScPoint opposite = oppositeCorner!.Value;
        // Height is the override when one is given and CurrentTextHeight otherwise, floored at
        // 0.001 so a zero or negative override cannot reach the entity.
        float textHeight = MathF.Max(textHeightOverride ?? CurrentTextHeight(), 0.001f);
        // Width is the Width option's value when set; otherwise it is the horizontal distance
        // between the corners, floored at 0.001 so a purely vertical drag still gives a positive
        // width.
        float width = editorWidthFactor ?? MathF.Max(MathF.Abs(opposite.X - first.X), 0.001f);
        // The insertion point takes the left X and, for top vertical justification, the upper Y,
        // otherwise the lower Y. Corners (10,50) and (30,20) give (10,50) under top justification
        // and (10,20) otherwise, with a width of 20, and Z is always 0.
        ScMText mtext = new(
            new ScPoint(MathF.Min(first.X, opposite.X), ScText.ToJustifications(attachmentPoint).Vertical == TextVerticalJustification.Top ? MathF.Max(first.Y, opposite.Y) : MathF.Min(first.Y, opposite.Y), 0),
            NormalizeLineBreaksForStorage(value),
            textHeight,
            width,
            session.CurrentLayerName,
            session.CurrentColorName,
            session.CurrentLineTypeName,
            session.CurrentLineWeight,
            session.TextStyles.CurrentStyle);
        // Rotation, attachment point and paragraph formats are applied before the entity is handed
        // to the session.
        mtext.SetRotationDegrees(rotationDegrees);
        mtext.SetAttachmentPoint(attachmentPoint);
        mtext.SetParagraphFormats(paragraphFormats);
        session.AddEntityWithUndo(mtext);
        prompt.Record(GlobalClass.Preferences.ActiveLanguageStrings.TextMTextCommitted);
        IsComplete = true;
    }

    private float CurrentTextHeight()
    {
        // Falls back from the explicit height to the current style's height when that is positive,
        // then to 12; for example, no explicit height and a style height of 0 gives 12.
        return explicitTextHeight ?? (session.TextStyles.CurrentStyle.Height > 0 ? session.TextStyles.CurrentStyle.Height : 12f);
    }

    private bool HandleOptionInput(string value)
    {
        string text = value.Trim();
        // Options are accepted only after the first corner; before it, the input is reported as
        // unhandled.
        if (firstCorner is null)
        {
            return false;
        }

        // A pending option consumes this input as its value.
        if (optionState != TextOption.None)
        {
            return HandleOptionValue(text);
        }

        // The upper-cased input is matched against a single letter or the matching
        // LocalizationStrings constant, and three different words all lead to the Left option.
        // Anything else is reported as unhandled and leaves optionState at None.
        TextOption nextState = text.ToUpperInvariant() switch
        {
            "H" or LocalizationStrings.FallbackTextHeightOption => TextOption.Height,
            "J" or LocalizationStrings.FallbackTextJustifyOption => TextOption.Justification,
            "L" or LocalizationStrings.FallbackTextLineSpacingOption or LocalizationStrings.FallbackTextLeftOption => TextOption.Left,
            "R" or LocalizationStrings.FallbackTextRotationOption => TextOption.Rotation,
            "S" or LocalizationStrings.FallbackTextStyleOption => TextOption.Style,
            "W" or LocalizationStrings.FallbackTextWidthOption => TextOption.Width,
            _ => TextOption.None
        };
        if (nextState == TextOption.None)
        {
            return false;
        }

        optionState = nextState;
        ShowOptionPrompt(nextState);
        return true;
    }

    /// <summary>
    /// Reports Extend once text entry is ready and Draw before the first corner. Between the two
    /// picks it reports a mode chosen by the pending option, with Rotate when no option is pending.
    /// </summary>
    private CadToolMode ResolveInputMode()
    {
        if (IsEditorReady)
        {
            return CadToolMode.Extend;
        }

        if (firstCorner is null)
        {
            return CadToolMode.Draw;
        }

        CadToolMode inputMode = optionState switch
        {
            TextOption.Height => CadToolMode.Move,
            TextOption.Justification => CadToolMode.Rotate,
            TextOption.Left => CadToolMode.Move,
            TextOption.Rotation => CadToolMode.Scale,
            TextOption.Style => CadToolMode.Trim,
            TextOption.Width => CadToolMode.Mirror,
            _ => CadToolMode.Rotate
        };
        return inputMode;
    }

    private bool HandleOptionValue(string value)
    {
        // A valid value, or a blank where a keep-current default applies, is stored, then
        // optionState resets and the opposite-corner prompt is shown again. An invalid value
        // records an error, repeats the option's prompt and returns early, so the option stays
        // pending.
        switch (optionState)
        {
            case TextOption.Height:
                // A blank answer pins the current effective height as explicit, so later changes
                // to the style's height no longer affect this text.
                if (string.IsNullOrWhiteSpace(value))
                {
                    explicitTextHeight = CurrentTextHeight();
                    prompt.Record($"{GlobalClass.Preferences.ActiveLanguageStrings.TextHeightSetPrefix}{explicitTextHeight?.ToString(LocalizationCatalog.NumberFormat)}");
                }
                else if (float.TryParse(value, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out float parsedTextHeight) && parsedTextHeight > 0)
                {
                    // Only positive values parsed with the invariant culture reach here, so "2.5"
                    // is accepted while "2,5", "0" and "-1" are rejected.
                    explicitTextHeight = parsedTextHeight;
                    prompt.Record($"{GlobalClass.Preferences.ActiveLanguageStrings.TextHeightSetPrefix}{parsedTextHeight.ToString(LocalizationCatalog.NumberFormat)}");
                }
                else
                {
                    prompt.Record(GlobalClass.Preferences.ActiveLanguageStrings.TextInvalidHeightNoChange);
                    ShowOptionPrompt(optionState);
                    return true;
                }
                break;
            case TextOption.Justification:
                // A blank answer keeps the current attachment point; parsing is shared with
                // TextCommand.ParseAttachment.
                if (string.IsNullOrWhiteSpace(value))
                {
                    prompt.Record($"{GlobalClass.Preferences.ActiveLanguageStrings.TextJustificationSetPrefix}{attachmentPoint}");
                }
                else if (TextCommand.ParseAttachment(value, out TextAttachmentPoint parsedAttachmentPoint))
                {
                    attachmentPoint = parsedAttachmentPoint;
                    prompt.Record($"{GlobalClass.Preferences.ActiveLanguageStrings.TextJustificationSetPrefix}{attachmentPoint}");
                }
                else
                {
                    prompt.Record(GlobalClass.Preferences.ActiveLanguageStrings.TextInvalidJustificationNoChange);
                    ShowOptionPrompt(optionState);
                    return true;
                }
                break;
            case TextOption.Left:
                // The Left option takes no value: any answer only reports that it is unavailable
                // and then ends the option.
                prompt.Record(GlobalClass.Preferences.ActiveLanguageStrings.TextMTextOptionNotAvailable);
                break;
            case TextOption.Rotation:
                if (string.IsNullOrWhiteSpace(value))
                {
                    prompt.Record($"{GlobalClass.Preferences.ActiveLanguageStrings.TextRotationSetPrefix}{rotationDegrees.ToString(LocalizationCatalog.NumberFormat)}");
                }
                else if (float.TryParse(value, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out float parsedRotation))
                {
                    // Any parsed number is accepted, including negative values and values beyond
                    // 360.
                    rotationDegrees = parsedRotation;
                    prompt.Record($"{GlobalClass.Preferences.ActiveLanguageStrings.TextRotationSetPrefix}{rotationDegrees.ToString(LocalizationCatalog.NumberFormat)}");
                }
                else
                {
                    prompt.Record(GlobalClass.Preferences.ActiveLanguageStrings.TextInvalidRotationNoChange);
                    ShowOptionPrompt(optionState);
                    return true;
                }
                break;

            case TextOption.Style:
                // The style change goes to the session's text style table, so it outlasts this
                // command and also changes the default height used by CurrentTextHeight.
                if (session.TextStyles.TrySetCurrentStyle(value))
                {
                    prompt.Record(GlobalClass.Preferences.ActiveLanguageStrings.TextCurrentStylePrefix + session.TextStyles.CurrentStyleName);
                }
                else
                {
                    prompt.Record(GlobalClass.Preferences.ActiveLanguageStrings.TextInvalidStyleNoChange);
                    ShowOptionPrompt(optionState);
                    return true;
                }
                break;
            case TextOption.Width:
                // A blank answer fails to parse, so unlike the other options Width has no
                // keep-current default, and the value must be above zero.
                if (float.TryParse(value, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out float parsedWidthFactor) && parsedWidthFactor > 0)
                {
                    editorWidthFactor = parsedWidthFactor;
                    prompt.Record($"{GlobalClass.Preferences.ActiveLanguageStrings.TextWidthSetPrefix}{parsedWidthFactor.ToString(LocalizationCatalog.NumberFormat)}");
                }
                else
                {
                    prompt.Record(GlobalClass.Preferences.ActiveLanguageStrings.TextInvalidWidthFactorNoChange);
                    ShowOptionPrompt(optionState);
                    return true;
                }
                break;
        }

        optionState = TextOption.None;
        prompt.Record(GlobalClass.Preferences.ActiveLanguageStrings.TextSpecifyOppositeCorner);
        return true;
    }

    private void ShowOptionPrompt(TextOption state)
    {
        switch (state)
        {
            case TextOption.Height:
                // The prompt shows the current effective height as its default.
                prompt.Record($"{GlobalClass.Preferences.ActiveLanguageStrings.TextSpecifyMTextHeightPrefix}{CurrentTextHeight().ToString(LocalizationCatalog.NumberFormat)}{GlobalClass.Preferences.ActiveLanguageStrings.PromptDefaultValueSuffix}");
                break;
            case TextOption.Justification:
                prompt.Record(GlobalClass.Preferences.ActiveLanguageStrings.TextSpecifyJustification);
                break;
            case TextOption.Left:
                prompt.Record(GlobalClass.Preferences.ActiveLanguageStrings.TextSpecifyMTextLeftOption);
                break;
            case TextOption.Rotation:
                prompt.Record($"{GlobalClass.Preferences.ActiveLanguageStrings.TextSpecifyRotationPrefix}{rotationDegrees.ToString(LocalizationCatalog.NumberFormat)}{GlobalClass.Preferences.ActiveLanguageStrings.PromptDefaultValueSuffix}");
                break;
            case TextOption.Style:
                prompt.Record(GlobalClass.Preferences.ActiveLanguageStrings.TextSpecifyTextStyle);
                break;
            case TextOption.Width:
                prompt.Record(GlobalClass.Preferences.ActiveLanguageStrings.TextSpecifyEditorWidth);
                break;
        }
    }

    /// <summary>
    /// The option awaiting a value; None means no option is pending.
    /// </summary>
    private enum TextOption
    {
        None,
        Height,
        Justification,
        Left,
        Rotation,
        Style,
        Width
    }
}
