/*
 * Places single-line text in a staged dialogue: a picked base point, then height (skipped when the
 * current style has a fixed height) and rotation, then any number of text lines. Before the point,
 * typed keywords can switch to a justification or style-name prompt, and each of these returns to
 * the idle stage once it gets a valid answer. Each entered line becomes an ScDText added with
 * undo, and the insertion point then moves one line spacing "down" relative to the rotation, so
 * later lines stack under it. Height, rotation and justification are kept in static fields and so
 * carry over between instances; a bare Enter at the text stage ends the command.
 */
namespace GalriNor.App.CAD.Commands;

using CadImport;
using Collections;
using Geometry;
using global::Localization;
using SkiaSharp;
using System.Globalization;
using GalriNor.App.CAD.Entities;

public sealed class TextCommand : ICadCommand, ISnapPointProvider
{
    // The default text height, rotation and justification are session-scoped:
    // each accepted entry remembers its value as the prompt default for the
    // next TEXT command.
    private static float sessionDefaultTextHeight = 12f;
    private static float sessionDefaultRotation;
    private readonly CadDrawing _drawing;
    private readonly CommandHistory _output;
    /// <summary>
    /// Set only by the picked point; used as the snap reference and as the first line's insertion
    /// point.
    /// </summary>
    private ScPoint? _basePoint;
    /// <summary>
    /// Insertion point of the next text line; starts equal to the base point and moves after each
    /// placed line.
    /// </summary>
    private ScPoint? _alignSecondPoint;
    /// <summary>
    /// Both are set before the content stage is reached, either from the style, the user's entry or
    /// the session defaults, which is what allows the non-null reads when text is placed.
    /// </summary>
    private float? _height;
    private float? _rotation;
    private static Enums.TextAttachmentPoint _attachment = Enums.TextAttachmentPoint.Left;
    private TextInputStage _step;

    /// <summary>
    /// Parses a justification answer into an attachment point. Comparison is
    /// case-insensitive. Returns false, with Left as the result, on an
    /// unrecognized answer.
    /// </summary>
    internal static bool ParseAttachment(string value, out Enums.TextAttachmentPoint attachmentPoint)
    {
        string normalized = value.Trim().ToUpperInvariant();

        // Aligned and Fit answers have no attachment of their own here and are mapped to Left, the
        // same as a plain left answer.
        if (normalized == "L" || normalized == StringTable.JustifyLeft() ||
            normalized == "A" || normalized == StringTable.JustifyAligned() || normalized == StringTable.JustifyAlignedAlternate() ||
            normalized == "F" || normalized == StringTable.JustifyFit())
        {
            attachmentPoint = Enums.TextAttachmentPoint.Left;
            return true;
        }

        if (normalized == "C" || normalized == StringTable.JustifyCenter() || normalized == StringTable.JustifyCenterAlternate())
        {
            attachmentPoint = Enums.TextAttachmentPoint.Center;
            return true;
        }

        if (normalized == "R" || normalized == StringTable.JustifyRight())
        {
            attachmentPoint = Enums.TextAttachmentPoint.Right;
            return true;
        }

        if (normalized == "M" || normalized == StringTable.JustifyMiddle() ||
            normalized == StringTable.CodeMiddleCenter() || normalized == StringTable.JustifyMiddleCenter())
        {
            attachmentPoint = Enums.TextAttachmentPoint.MiddleCenter;
            return true;
        }

        if (normalized == StringTable.JustifyTopLeft() || normalized == StringTable.GetString16717())
        {
            attachmentPoint = Enums.TextAttachmentPoint.TopLeft;
            return true;
        }

        if (normalized == StringTable.JustifyTopCenter() || normalized == StringTable.CodeTopCenter())
        {
            attachmentPoint = Enums.TextAttachmentPoint.TopCenter;
            return true;
        }

        if (normalized == StringTable.JustifyTopRight() || normalized == StringTable.GetString17240())
        {
            attachmentPoint = Enums.TextAttachmentPoint.TopRight;
            return true;
        }

        if (normalized == StringTable.CodeMiddleLeft() || normalized == StringTable.JustifyMiddleLeft())
        {
            attachmentPoint = Enums.TextAttachmentPoint.MiddleLeft;
            return true;
        }

        if (normalized == StringTable.CodeMiddleRight() || normalized == StringTable.JustifyMiddleRight())
        {
            attachmentPoint = Enums.TextAttachmentPoint.MiddleRight;
            return true;
        }

        if (normalized == StringTable.CodeBottomLeft() || normalized == StringTable.JustifyBottomLeft())
        {
            attachmentPoint = Enums.TextAttachmentPoint.BottomLeft;
            return true;
        }

        if (normalized == StringTable.CodeBottomCenter() || normalized == StringTable.JustifyBottomCenter())
        {
            attachmentPoint = Enums.TextAttachmentPoint.BottomCenter;
            return true;
        }

        if (normalized == StringTable.CodeBottomRight() || normalized == StringTable.JustifyBottomRight())
        {
            attachmentPoint = Enums.TextAttachmentPoint.BottomRight;
            return true;
        }

        attachmentPoint = Enums.TextAttachmentPoint.Left;
        return false;
    }

    public TextCommand(CadDrawing plane, CommandHistory output)
    {
        _drawing = plane;
        _output = output;
    }

    public string Name => StringTable.TextCommandName();

    public CadToolKind Tool => CadToolKind.Extra;

    public bool IsComplete { get; private set; }

    /// <summary>
    /// True only while text content is being read, so the line can be taken as entered rather than
    /// as a keyword or number.
    /// </summary>
    public bool AcceptsRawTextInput => _step == TextInputStage.ContentPrompt;

    /// <summary>
    /// Maps each stage to an input mode; the style-name and content stages both use Trim, and any
    /// unlisted value falls back to Select.
    /// </summary>
    public CadToolMode InputMode => _step switch
    {
        TextInputStage.Idle => CadToolMode.Draw,
        TextInputStage.Justification => CadToolMode.Rotate,
        TextInputStage.StylePrompt => CadToolMode.Trim,
        TextInputStage.HeightPrompt => CadToolMode.Move,
        TextInputStage.RotationPrompt => CadToolMode.Scale,
        TextInputStage.ContentPrompt => CadToolMode.Trim,
        _ => CadToolMode.Select,
    };

    public ScPoint? SnapReferencePoint => _basePoint;

    public void Start()
    {
        _output.Record(StringTable.TextCommandPickPrompt());
        // The height shown is the style's own height when it is positive, otherwise the session
        // default, formatted for the current culture.
        _output.Record(StringTable.TextCommandCurrentTextStylePrefix()
            + _drawing.TextStyles.CurrentStyleName
            + StringTable.TextCommandCurrentHeightPrefix()
            + GetHeightDefault().ToString(CultureInfo.CurrentCulture)
            + StringTable.TextCommandStatusSuffix());
        _output.Record(StringTable.TextCommandEnterNow());
    }

    public bool HandleTextInput(string text)
    {
        string value = text.Trim();

        switch (_step)
        {
            case TextInputStage.Idle:
                // Before a point is picked, only the justify and style keywords are recognised,
                // both ignoring case.
                if (value.Equals(StringTable.InputJustify(), StringComparison.OrdinalIgnoreCase) ||
                    value.Equals(StringTable.InputJustifyShort(), StringComparison.OrdinalIgnoreCase))
                {
                    _step = TextInputStage.Justification;
                    _output.Record(StringTable.TextCommandJustifyPrompt());
                    return true;
                }

                if (value.Equals(StringTable.TextStyleLower(), StringComparison.OrdinalIgnoreCase) ||
                    value.Equals(StringTable.GetString16870(), StringComparison.OrdinalIgnoreCase))
                {
                    _step = TextInputStage.StylePrompt;
                    _output.Record(StringTable.TextCommandEnterStyleNamePrompt());
                    return true;
                }
                // Other idle text returns false, so it is reported as not handled instead of being
                // rejected with a message.
                return false;

            case TextInputStage.Justification:
                // A valid answer stores the static attachment and returns to idle; an invalid one
                // stays in this stage and prompts again.
                if (ParseAttachment(value, out Enums.TextAttachmentPoint p))
                {
                    _attachment = p;
                    _step = TextInputStage.Idle;
                    _output.Record(StringTable.TextCommandJustificationSetPrefix() + p);
                    _output.Record(StringTable.TextCommandEnterNow());
                }
                else
                {
                    _output.Record(StringTable.TextCommandInvalidJustification());
                    _output.Record(StringTable.TextCommandJustifyPrompt());
                }
                return true;

            case TextInputStage.StylePrompt:
                // The style collection decides whether the name exists; on success the stage
                // returns to idle, otherwise the name is asked for again.
                if (_drawing.TextStyles.TrySetCurrent(value))
                {
                    _step = TextInputStage.Idle;
                    _output.Record(StringTable.TextCommandCurrentTextStylePrefix() + _drawing.TextStyles.CurrentStyleName);
                    _output.Record(StringTable.TextCommandEnterNow());
                }
                else
                {
                    _output.Record(StringTable.TextCommandInvalidTextStyle());
                    _output.Record(StringTable.TextCommandEnterStyleNamePrompt());
                }
                return true;

            case TextInputStage.HeightPrompt:
                // A blank answer takes the displayed default but does not update the session
                // height.
                if (string.IsNullOrWhiteSpace(value))
                {
                    _height = GetHeightDefault();
                    _step = TextInputStage.RotationPrompt;
                    PromptRotation();
                    return true;
                }

                // The invariant culture is used, so "2.5" is valid, and zero or negative heights
                // are rejected with the same prompt shown again.
                if (!float.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out float height) || height <= 0)
                {
                    _output.Record(StringTable.TextCommandInvalidTextHeight());
                    PromptHeight();
                    return true;
                }

                _height = height;
                // Only an explicitly typed height becomes the session default for later text
                // commands.
                sessionDefaultTextHeight = height;
                _step = TextInputStage.RotationPrompt;
                PromptRotation();
                return true;

            case TextInputStage.RotationPrompt:
                // A blank answer uses the session rotation in degrees; any number, including
                // negative ones, is accepted when typed.
                if (string.IsNullOrWhiteSpace(value))
                {
                    _rotation = sessionDefaultRotation;
                    _step = TextInputStage.ContentPrompt;
                    _output.Record(StringTable.TextCommandEnterTextPrompt());
                    return true;
                }

                if (!float.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out float rotation))
                {
                    _output.Record(StringTable.TextCommandInvalidRotation());
                    PromptRotation();
                    return true;
                }

                _rotation = rotation;
                sessionDefaultRotation = rotation;
                _step = TextInputStage.ContentPrompt;
                _output.Record(StringTable.TextCommandEnterTextPrompt());
                return true;

            case TextInputStage.ContentPrompt:
                // This checks the untrimmed text, so only a truly empty entry ends the command; a
                // line of spaces is placed as text, and surrounding spaces are kept in the
                // content.
                if (string.IsNullOrEmpty(text))
                {
                    // Bare Enter ends the command.
                    IsComplete = true;
                    _output.Record(StringTable.TextCommandComplete());
                    return true;
                }

                // The first line sits at the picked point because the point handler sets both
                // fields to it; later lines use the advanced point.
                ScPoint basePoint = _alignSecondPoint ?? _basePoint!.Value;
                var entity = new ScDText(
                    basePoint,
                    text,
                    _height!.Value,
                    _drawing.CurrentLayerName,
                    _drawing.CurrentColorName,
                    _drawing.CurrentLineTypeName,
                    _drawing.CurrentLineWeight,
                    _drawing.TextStyles.CurrentStyle);
                entity.SetRotationDegrees(_rotation!.Value);
                entity.SetAttachmentPoint(_attachment);
                // Adding through the undo path makes each placed line undoable on its own.
                _drawing.AddEntityWithUndo(entity);

                // Line the next typed string up immediately below this one.
                _alignSecondPoint = GetNextLinePoint(basePoint, _height!.Value, _rotation!.Value);

                _output.Record(StringTable.TextCommandPlaced());
                _output.Record(StringTable.TextCommandEnterTextPrompt());
                return true;

            default:
                return false;
        }
    }

    public void HandlePointInput(ScPoint point)
    {
        // Points are accepted only in the idle stage, so clicks during any prompt or while
        // entering text are ignored.
        if (_step != TextInputStage.Idle)
            return;

        _basePoint = point;
        _alignSecondPoint = point;
        // A style with a positive fixed height supplies the height directly and skips the height
        // prompt.
        if (_drawing.TextStyles.CurrentStyle.Height > 0f)
        {
            _height = _drawing.TextStyles.CurrentStyle.Height;
            _step = TextInputStage.RotationPrompt;
            PromptRotation();
            return;
        }

        _step = TextInputStage.HeightPrompt;
        PromptHeight();
    }

    public void HandlePointMove(ScPoint point)
    {
    }

    public void Draw(SKCanvas canvas, ViewTransform view, bool textOrientationReversed)
    {
        // Text commands use immediate-mode text entry, not preview geometry.
    }

    public void Cancel()
    {
        // Cancel only marks completion; lines already placed stay in the drawing.
        IsComplete = true;
    }

    private float GetHeightDefault()
    {
        // A fixed style height takes priority over the session value; zero or negative style
        // heights mean "not fixed".
        return _drawing.TextStyles.CurrentStyle.Height > 0f
            ? _drawing.TextStyles.CurrentStyle.Height
            : sessionDefaultTextHeight;
    }

    private void PromptHeight()
    {
        _output.Record(StringTable.TextCommandHeightPromptPrefix()
            + GetHeightDefault().ToString(CultureInfo.CurrentCulture)
            + StringTable.PromptDefaultSuffix());
    }

    private void PromptRotation()
    {
        _output.Record(StringTable.TextCommandRotationPromptPrefix()
            + sessionDefaultRotation.ToString(CultureInfo.CurrentCulture)
            + StringTable.PromptDefaultSuffix());
    }

    private static ScPoint GetNextLinePoint(ScPoint basePoint, float height, float rotationDegrees)
    {
        // Lines are spaced at 1.25 times the text height, stepped perpendicular to the text
        // direction. Example: height 12, rotation 0 gives spacing 15 and angle -90°, so the next
        // point is (X, Y - 15); with rotation 90 the angle is 0 and the point becomes (X + 15, Y).
        float lineSpacing = height * 1.25f;
        float angle = (rotationDegrees - 90f) * MathF.PI / 180f;
        return new ScPoint(
            basePoint.X + MathF.Cos(angle) * lineSpacing,
            basePoint.Y + MathF.Sin(angle) * lineSpacing,
            0f);
    }

    /// <summary>
    /// Stages in order of use: Justification and StylePrompt lead back to Idle, while a picked
    /// point moves to height or rotation, then on to content.
    /// </summary>
    private enum TextInputStage
    {
        Idle,
        Justification,
        StylePrompt,
        HeightPrompt,
        RotationPrompt,
        ContentPrompt,
    }
}
