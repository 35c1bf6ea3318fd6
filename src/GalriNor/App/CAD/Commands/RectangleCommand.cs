/*
 * Runs an interactive rectangle command as a state machine driven by typed text and picked points.
 * HandleTextInput sends the text to an option handler or a number parser according to the current
 * InputState. Each setter stores its value, moves to the next state and records the next prompt.
 * HandlePointInput places the first corner, then finishes either from the opposite corner or from
 * the entered sizes. Draw and the finishing methods share BuildFromCorners and BuildFromSize,
 * which both end in BuildRectangle, so the preview and the added polyline come from the same
 * geometry. Corner, size and rotation belong to each instance, while chamfer, fillet, line width,
 * elevation and thickness are static.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using CadImport;
using Collections;
using Geometry;
using Localization;
using SkiaSharp;
using GalriNor.App.CAD.Entities;
namespace GalriNor.App.CAD.Commands;
public sealed class RectangleCommand : ICadCommand, ISnapPointProvider, ICoordinateReader {
    /// <summary>
    /// Steps of the prompt sequence. Each awaiting state decides which parser in HandleTextInput
    /// gets the next text, while SizeEntered and OrientationEntered wait for a point that picks the
    /// rectangle's quadrant.
    /// </summary>
    private enum InputState {
        Idle,
        FirstCornerPicked,
        AwaitingWidth,
        AwaitingHeight,
        SizeEntered,
        AwaitingArea,
        AwaitingSizeMode,
        AwaitingOrientation,
        OrientationEntered,
        AwaitingRotation,
        AwaitingRadiusX,
        AwaitingRadiusY,
        AwaitingChamfer,
        AwaitingStrokeWidth,
        AwaitingLabelHeight,
        AwaitingLabelAngle
    }
    /// <summary>
    /// Decides whether the value typed after an area sets the width or the height; the other side
    /// is then derived as the area divided by it.
    /// </summary>
    private enum SizeMode {
        ByWidth,
        ByHeight
    }
    /// <summary>
    /// These are static, so they are shared by every RectangleCommand instance and carry over from
    /// one run of the command to the next.
    /// </summary>
    private static float chamferFirst;
    private static float chamferSecond;
    private static float filletRadius;
    private static float lineWidth;
    private static float elevation;
    private static float thickness;
    private readonly CadDrawing drawing;
    private readonly CommandHistory history;
    /// <summary>
    /// Set by the first picked point and kept afterwards; every builder measures from this point
    /// and rotates around it.
    /// </summary>
    private ScPoint? firstCorner;
    /// <summary>
    /// Last cursor position, which the preview and TryReadPoint use as the moving corner.
    /// </summary>
    private ScPoint? currentPoint;
    private InputState state;
    /// <summary>
    /// Applied around the first corner; a value of zero takes the plain axis-aligned path in
    /// BuildFromCorners.
    /// </summary>
    private float rotation;
    /// <summary>
    /// Width and height are filled either by the width and height prompts or derived from the area
    /// in SetAreaDimension; BuildFromSize uses them only as magnitudes.
    /// </summary>
    private float width;
    private float height;
    private float area;
    private SizeMode sizeMode;
    private bool isComplete;
    public RectangleCommand(CadDrawing drawing, CommandHistory log) {
        this.drawing = drawing;
        history = log;
    }
    public string Name => StringTable.auB();
    public CadToolKind Tool => CadToolKind.Email;
    public bool IsComplete {
        get => isComplete;
        private set => isComplete = value;
    }
    /// <summary>
    /// Snapping refers to the first corner and stays null until that corner is picked.
    /// </summary>
    public ScPoint? SnapReferencePoint => firstCorner;
    /// <summary>
    /// Records the command heading and the first-corner prompt; the state starts as Idle by
    /// default.
    /// </summary>
    public void Start() {
        history.Record(StringTable.eTk());
        PromptFirstCorner();
    }
    /// <summary>
    /// Text is trimmed and upper-cased, so option letters match in either case, and blank input
    /// ends the command in any state. SizeEntered and OrientationEntered take no text and return
    /// false, while the numeric states always return true, even when the value is rejected.
    /// </summary>
    public bool HandleTextInput(string text) {
        var input = text.Trim().ToUpperInvariant();
        if (string.IsNullOrWhiteSpace(input)) {
            IsComplete = true;
            return true;
        }
        return state switch
        {
            InputState.Idle => TryHandleOption(input),
            InputState.FirstCornerPicked => TryHandleCornerOption(input),
            InputState.AwaitingWidth => HandlePositiveValue(input, StringTable.eTL(), SetWidth),
            InputState.AwaitingHeight => HandlePositiveValue(input, StringTable.eJq(), SetHeight),
            InputState.AwaitingArea => HandlePositiveValue(input, StringTable.eTl(), SetArea),
            InputState.AwaitingSizeMode => TryHandleSizeMode(input),
            InputState.AwaitingOrientation => HandlePositiveValue(input, StringTable.eTM(), SetAreaDimension),
            InputState.AwaitingRotation => HandleValue(input, StringTable.EbM(), SetRotation),
            InputState.AwaitingRadiusX => HandleNonNegativeValue(input, StringTable.epj(), SetChamferFirst),
            InputState.AwaitingRadiusY => HandleNonNegativeValue(input, StringTable.epj(), SetChamferSecond),
            InputState.AwaitingChamfer => HandleNonNegativeValue(input, StringTable.ePS(), SetFillet),
            InputState.AwaitingStrokeWidth => HandleNonNegativeValue(input, StringTable.eTm(), SetStrokeWidth),
            InputState.AwaitingLabelHeight => HandleValue(input, StringTable.eTN(), SetElevation),
            InputState.AwaitingLabelAngle => HandleValue(input, StringTable.eTn(), SetThickness),
            _ => false,
        };
    }
    /// <summary>
    /// Idle takes the point as the first corner and also seeds the preview point, and
    /// FirstCornerPicked takes it as the opposite corner. The two size states use it only to choose
    /// a direction, and points in any other state are ignored.
    /// </summary>
    public void HandlePointInput(ScPoint scPoint) {
        switch (state) {
            case InputState.Idle:
                firstCorner = scPoint;
                currentPoint = scPoint;
                state = InputState.FirstCornerPicked;
                PromptOtherCorner();
                break;
            case InputState.FirstCornerPicked:
                CompleteFromCorner(scPoint);
                break;
            case InputState.SizeEntered:
            case InputState.OrientationEntered:
                CompleteFromSize(scPoint);
                break;
        }
    }
    public void HandlePointMove(ScPoint scPoint) => currentPoint = scPoint;
    /// <summary>
    /// Previews the shape from the first corner to the cursor with the same builder that the
    /// finished command uses, so the preview matches the result.
    /// </summary>
    public void Draw(SKCanvas canvas, ViewTransform camera, bool isTranslucent) {
        if (firstCorner is not { } start || currentPoint is not { } current) {
            return;
        }
        ScPolyline shape = state is InputState.SizeEntered or InputState.OrientationEntered
            ? BuildFromSize(start, current)
            : BuildFromCorners(start, current);
        using var paint = drawing.CreateCurrentPaint(isTranslucent);
        // A positive polyline width is scaled by the zoom and can only widen the pen; for example,
        // width 0.5 at zoom 4 gives at least 2 pixels.
        if (lineWidth > 0f) {
            paint.StrokeWidth = MathF.Max(paint.StrokeWidth, lineWidth * camera.ZoomScale);
        }
        for (var i = 0; i < shape.SegmentCount; i++) {
            if (shape.TryGetSegment(i, out var segmentStart, out var segmentEnd)) {
                canvas.DrawLine(camera.WorldToScreen(segmentStart), camera.WorldToScreen(segmentEnd), paint);
            }
        }
    }
    public void Cancel() => IsComplete = true;
    /// <summary>
    /// Reports the cursor's offset from the first corner in precise coordinates. With no first
    /// corner yet, or an offset under 0.0001 on both axes, it returns false and zeros.
    /// </summary>
    public bool TryReadPoint(out double dx, out double dy) {
        dx = 0d;
        dy = 0d;
        if (firstCorner is not { } start || currentPoint is not { } current) {
            return false;
        }
        dx = current.PreciseX - start.PreciseX;
        dy = current.PreciseY - start.PreciseY;
        return Math.Abs(dx) > 0.0001 || Math.Abs(dy) > 0.0001;
    }
    /// <summary>
    /// Options before the first corner: each accepts one letter or a localized word, switches to
    /// its value state and records a prompt that shows the current static value as the default.
    /// Unknown text returns false.
    /// </summary>
    private bool TryHandleOption(string input) {
        if (input == "C" || input == StringTable.aVc()) {
            state = InputState.AwaitingRadiusX;
            history.Record(StringTable.epD() + FormatLength(chamferFirst) + StringTable.edo());
            return true;
        }
        if (input == "E" || input == StringTable.bLG()) {
            state = InputState.AwaitingLabelHeight;
            history.Record(StringTable.eTo() + FormatLength(elevation) + StringTable.edo());
            return true;
        }
        if (input == "F" || input == StringTable.aVC()) {
            state = InputState.AwaitingChamfer;
            history.Record(StringTable.ePV() + FormatLength(filletRadius) + StringTable.edo());
            return true;
        }
        if (input == "T" || input == StringTable.eTO()) {
            state = InputState.AwaitingLabelAngle;
            history.Record(StringTable.eTP() + FormatLength(thickness) + StringTable.edo());
            return true;
        }
        if (input == "W" || input == StringTable.eJs()) {
            state = InputState.AwaitingStrokeWidth;
            history.Record(StringTable.eTp() + FormatLength(lineWidth) + StringTable.edo());
            return true;
        }

        return false;
    }
    /// <summary>
    /// After the first corner, these options switch to area entry, width-and-height entry or
    /// rotation entry; other text returns false.
    /// </summary>
    private bool TryHandleCornerOption(string input) {
        if (input == StringTable.BBs() || input == StringTable.avC()) {
            state = InputState.AwaitingArea;
            history.Record(StringTable.eTq());
            return true;
        }
        if (input == StringTable.BBt() || input == StringTable.eTQ()) {
            state = InputState.AwaitingWidth;
            history.Record(StringTable.eTR());
            return true;
        }
        if (input == StringTable.aZl() || input == StringTable.epu()) {
            state = InputState.AwaitingRotation;
            history.Record(StringTable.eQb() + rotation.ToString() + StringTable.edo());
            return true;
        }

        return false;
    }
    /// <summary>
    /// Picks which side the next value sets; both choices lead to AwaitingOrientation, where
    /// SetAreaDimension reads sizeMode.
    /// </summary>
    private bool TryHandleSizeMode(string input) {
        if (input == StringTable.aZj() || input == StringTable.esX()) {
            sizeMode = SizeMode.ByWidth;
            state = InputState.AwaitingOrientation;
            history.Record(StringTable.eTr());
            return true;
        }
        if (input == StringTable.BBp() || input == StringTable.eJs()) {
            sizeMode = SizeMode.ByHeight;
            state = InputState.AwaitingOrientation;
            history.Record(StringTable.eTS());
            return true;
        }
        return false;
    }
    /// <summary>
    /// Wraps HandleValue and rejects zero or negative values with the given message and the same
    /// prompt again, so the state does not advance.
    /// </summary>
    private bool HandlePositiveValue(string input, string invalidMessage, Action<float> onValid) => HandleValue(input, invalidMessage, value => {
        if (value <= 0f) {
            history.Record(invalidMessage);
            RepromptCurrent();
            return;
        }
        onValid(value);
    });
    /// <summary>
    /// Like HandlePositiveValue but allows zero, which is how chamfers, the fillet and the polyline
    /// width are switched off.
    /// </summary>
    private bool HandleNonNegativeValue(string input, string invalidMessage, Action<float> onValid) => HandleValue(input, invalidMessage, value => {
        if (value < 0f) {
            history.Record(invalidMessage);
            RepromptCurrent();
            return;
        }
        onValid(value);
    });
    /// <summary>
    /// Parses with the invariant culture, so the decimal separator is a point. A failed parse
    /// records the message and prompts again without changing state, and both outcomes return true
    /// because the text was consumed.
    /// </summary>
    private bool HandleValue(string input, string invalidMessage, Action<float> onValid) {
        if (!float.TryParse(input, NumberStyles.Float, CultureInfo.InvariantCulture, out var value)) {
            history.Record(invalidMessage);
            RepromptCurrent();
            return true;
        }
        onValid(value);
        return true;
    }
    /// <summary>
    /// Adds the rectangle through the drawing's undo-aware method and finishes the command; without
    /// a first corner it does nothing.
    /// </summary>
    private void CompleteFromCorner(ScPoint scPoint) {
        if (firstCorner is not { } start) {
            return;
        }
        drawing.AddEntityWithUndo(BuildFromCorners(start, scPoint));
        history.Record(StringTable.eTs());
        IsComplete = true;
    }
    private void CompleteFromSize(ScPoint scPoint) {
        if (firstCorner is not { } start) {
            return;
        }
        drawing.AddEntityWithUndo(BuildFromSize(start, scPoint));
        history.Record(StringTable.eTs());
        IsComplete = true;
    }
    /// <summary>
    /// The size comes from width and height, and the point only picks the quadrant. The point is
    /// turned back by the rotation into the rectangle's own frame before its signs are read, and a
    /// coordinate equal to the origin counts as positive. Example: origin (0,0), no rotation, width
    /// 10, height 5 and cursor (-3,2) give signs -1 and +1, so the opposite corner is (-10,5).
    /// </summary>
    private ScPolyline BuildFromSize(ScPoint origin, ScPoint direction) {
        var unrotated = direction.RotateAround(origin, -rotation);
        var signX = unrotated.X >= origin.X ? 1f : -1f;
        var signY = unrotated.Y >= origin.Y ? 1f : -1f;
        var point = new ScPoint(origin.X + width * signX, origin.Y + height * signY, 0f);
        return BuildRectangle(origin, point);
    }
    /// <summary>
    /// With a rotation, the picked corner is turned back into the axis-aligned frame.
    /// BuildRectangle turns the result forward again, so the finished rectangle's opposite corner
    /// lands on the picked point.
    /// </summary>
    private ScPolyline BuildFromCorners(ScPoint origin, ScPoint corner) {
        if (rotation != 0f) {
            var unrotated = corner.RotateAround(origin, -rotation);
            return BuildRectangle(origin, unrotated);
        }
        return BuildRectangle(origin, corner);
    }
    /// <summary>
    /// Lists the corners as origin, the step along X, the opposite corner, then the step along Y.
    /// It applies fillet or chamfer cuts, rotates around the origin and builds a polyline with the
    /// drawing's current layer, color, line type and weight. A positive fillet takes priority over
    /// the chamfer settings.
    /// </summary>
    private ScPolyline BuildRectangle(
        ScPoint origin,
        ScPoint corner
    ) {
        var list = new List<ScPoint>(4) {
            new(origin.X, origin.Y, 0f),
            new(corner.X, origin.Y, 0f),
            new(corner.X, corner.Y, 0f),
            new(origin.X, corner.Y, 0f)
        };
        // Chamfering and filleting happen before rotation, in the axis-aligned frame, so the cut
        // distances follow the rectangle's own sides. A fillet cuts each corner back by the radius
        // and bulges the cut into a quarter arc (tan 22.5 degrees), turned the way the corners run.
        var vertices = filletRadius > 0f ? ApplyChamfer(list, filletRadius, filletRadius) : (chamferFirst > 0f || chamferSecond > 0f) ? ApplyChamfer(list, chamferFirst, chamferSecond) : list;
        // The sign is negative when exactly one side runs the negative way, and zero when a side
        // has zero length.
        var bulge = MathF.Tan(MathF.PI / 8f) * MathF.Sign((corner.X - origin.X) * (corner.Y - origin.Y));
        if (rotation != 0f) {
            for (var i = 0; i < vertices.Count; i++) {
                vertices[i] = vertices[i].RotateAround(origin, rotation);
            }
        }
        // With a fillet the outline has eight vertices. The bulge sits on each even index, the cut
        // from a corner's first point to its second, while the sides between corners stay
        // straight.
        return new(
            vertices,
            drawing.CurrentLayerName,
            drawing.CurrentColorName,
            drawing.CurrentLineTypeName,
            drawing.CurrentLineWeight,
            true,
            lineWidth,
            null,
            filletRadius > 0f ? new[] { bulge, 0f, bulge, 0f, bulge, 0f, bulge, 0f } : null
        );
    }
    /// <summary>
    /// Replaces each corner with two points: one moved secondDistance toward the previous corner
    /// and one moved firstDistance toward the next, giving eight points for a rectangle. Example:
    /// corners (0,0),(10,0),(10,5),(0,5) with first 2 and second 1 turn (0,0) into (0,1) followed
    /// by (2,0).
    /// </summary>
    private static List<ScPoint> ApplyChamfer(
        IReadOnlyList<ScPoint> corners,
        float firstDistance,
        float secondDistance
    ) {
        var list = new List<ScPoint>();
        for (var i = 0; i < corners.Count; i++) {
            var corner = corners[i];
            // Indices wrap, so the first corner's previous neighbour is the last corner and the
            // last corner's next neighbour is the first.
            var previous = corners[(i + corners.Count - 1) % corners.Count];
            ScPoint next = corners[(i + 1) % corners.Count];

            list.Add(OffsetToward(corner, previous, secondDistance));
            list.Add(OffsetToward(corner, next, firstDistance));
        }

        return list;
    }

    /// <summary>
    /// Moves from the start point toward the target by the distance, clamped between zero and the
    /// edge length, so one cut never passes the neighbouring corner. An edge of 0.0001 or shorter
    /// returns the start point unchanged.
    /// </summary>
    private static ScPoint OffsetToward(ScPoint from, ScPoint to, float distance) {
        var dx = to.X - from.X;
        var dy = to.Y - from.Y;
        var length = MathF.Sqrt(dx * dx + dy * dy);
        if (length <= 0.0001f) {
            return from;
        }
        var offset = MathF.Min(MathF.Max(distance, 0f), length);
        return new ScPoint(
            from.X + dx / length * offset,
            from.Y + dy / length * offset,
            0f
        );
    }

    private void PromptFirstCorner() => history.Record(StringTable.eTT());
    private void PromptOtherCorner() => history.Record(StringTable.eTt());
    /// <summary>
    /// Asks for the opposite corner once a first corner exists outside Idle, and otherwise for the
    /// first corner.
    /// </summary>
    private void PromptCurrentCorner() {
        if (state != InputState.Idle && firstCorner != null) {
            PromptOtherCorner();
            return;
        }
        PromptFirstCorner();
    }
    /// <summary>
    /// Repeats the prompt for the current state after a rejected value. The orientation prompt
    /// follows sizeMode, and the value prompts show the stored value again.
    /// </summary>
    private void RepromptCurrent() {
        history.Record(state switch
        {
            InputState.AwaitingWidth => StringTable.eTR(),
            InputState.AwaitingHeight => StringTable.eTU(),
            InputState.SizeEntered => StringTable.eTu(),
            InputState.AwaitingArea => StringTable.eTq(),
            InputState.AwaitingSizeMode => StringTable.eTV(),
            InputState.AwaitingOrientation => sizeMode == SizeMode.ByWidth
                ? StringTable.eTr()
                : StringTable.eTS(),
            InputState.OrientationEntered => StringTable.eTu(),
            InputState.AwaitingRotation => StringTable.eQb() + FormatAngle(rotation) + StringTable.edo(),
            InputState.AwaitingRadiusX => StringTable.epD() + FormatLength(chamferFirst) + StringTable.edo(),
            InputState.AwaitingRadiusY => StringTable.epJ() + FormatLength(chamferSecond) + StringTable.edo(),
            InputState.AwaitingChamfer => StringTable.ePV() + FormatLength(filletRadius) + StringTable.edo(),
            InputState.AwaitingStrokeWidth => StringTable.eTp() + FormatLength(lineWidth) + StringTable.edo(),
            InputState.AwaitingLabelHeight => StringTable.eTo() + FormatLength(elevation) + StringTable.edo(),
            InputState.AwaitingLabelAngle => StringTable.eTP() + FormatLength(thickness) + StringTable.edo(),
            InputState.Idle => StringTable.eTT(),
            _ => StringTable.eTt()
        });
    }
    private string FormatLength(float value) => new LengthFormatter(drawing.DrawingUnits).FormatLength(value);
    private string FormatAngle(float value) => new AngleFormatter(drawing.DrawingUnits).FormatAngle(value);
    /// <summary>
    /// Width and height are asked in turn; after the height the command waits in SizeEntered for a
    /// direction point.
    /// </summary>
    private void SetWidth(float value) {
        width = value;
        state = InputState.AwaitingHeight;
        history.Record(StringTable.eTU());
    }
    private void SetHeight(float value) {
        height = value;
        state = InputState.SizeEntered;
        history.Record(StringTable.eTu());
    }
    /// <summary>
    /// The area is stored alone; splitting it into sides waits for the size mode and one side.
    /// </summary>
    private void SetArea(float value) {
        area = value;
        state = InputState.AwaitingSizeMode;
        history.Record(StringTable.eTV());
    }
    /// <summary>
    /// The other side is the area divided by the entered one, which HandlePositiveValue has already
    /// kept above zero. Example: area 50 with width 10 gives height 5.
    /// </summary>
    private void SetAreaDimension(float value) {
        if (sizeMode == SizeMode.ByWidth) {
            width = value;
            height = area / value;
        }
        else {
            height = value;
            width = area / value;
        }

        state = InputState.OrientationEntered;
        history.Record(StringTable.eTu());
    }

    /// <summary>
    /// Returns to the corner step that applies, judged by whether a first corner exists, and
    /// repeats its prompt.
    /// </summary>
    private void SetRotation(float value) {
        rotation = value;
        state = firstCorner is null
            ? InputState.Idle
            : InputState.FirstCornerPicked;
        history.Record(StringTable.eTv() + FormatAngle(rotation) + StringTable.aRH());
        PromptCurrentCorner();
    }
    /// <summary>
    /// Chamfer entry takes two steps; the second prompt shows the stored second distance as its
    /// default.
    /// </summary>
    private void SetChamferFirst(float value) {
        chamferFirst = value;
        state = InputState.AwaitingRadiusY;
        history.Record(StringTable.epJ() + FormatLength(chamferSecond) + StringTable.edo());
    }
    /// <summary>
    /// Setting a chamfer clears the fillet, so BuildRectangle uses the chamfer distances.
    /// </summary>
    private void SetChamferSecond(float value) {
        chamferSecond = value;
        filletRadius = 0f;
        state = InputState.Idle;
        history.Record($"{StringTable.epK()}{FormatLength(chamferFirst)}{StringTable.iR()}{FormatLength(chamferSecond)}{StringTable.aRH()}");
        PromptFirstCorner();
    }
    /// <summary>
    /// Only a positive fillet clears the chamfer distances; a zero fillet leaves them in place.
    /// </summary>
    private void SetFillet(float value) {
        filletRadius = value;
        if (value > 0f) {
            chamferFirst = 0f;
            chamferSecond = 0f;
        }
        state = InputState.Idle;
        history.Record(StringTable.ePr() + FormatLength(filletRadius) + StringTable.aRH());
        PromptFirstCorner();
    }
    /// <summary>
    /// Passed as the polyline width to new rectangles and used to widen the preview pen.
    /// </summary>
    private void SetStrokeWidth(float value) {
        lineWidth = value;
        state = InputState.Idle;
        history.Record(StringTable.eTW() + FormatLength(lineWidth) + StringTable.aRH());
        PromptFirstCorner();
    }
    /// <summary>
    /// Elevation and thickness are stored, then the command returns to the first-corner prompt.
    /// </summary>
    private void SetElevation(float value) {
        elevation = value;
        state = InputState.Idle;
        history.Record(StringTable.eTw());
        PromptFirstCorner();
    }
    private void SetThickness(float value) {
        thickness = value;
        state = InputState.Idle;
        history.Record(StringTable.eTX());
        PromptFirstCorner();
    }
}
