/*
 * Models a straight segment between two endpoints. It draws with the line type's dash pattern
 * unless selected, picks by distance to the segment, and offers start, midpoint and end grips. The
 * private setters raise no event, so the public Set methods, grip moves and transforms each call
 * NotifyGeometryChanged after updating the ends.
 */
using System;
using System.Collections.Generic;
using Collections;
using SkiaSharp;
using GalriNor.App.CAD.Models;

namespace GalriNor.App.CAD.Entities;

public sealed class ScLine : ScEntity
{
    private ScPoint start;

    private ScPoint end;

    public ScLine(ScPoint start, ScPoint end,
        string layerName, string colorName, string lineTypeName, float lineWeight = CadLineWeight.ByLayer)
        : base(layerName, colorName, lineTypeName, lineWeight)
    {
        // The constructor assigns through the private setters and raises no geometry-changed
        // notification.
        Start = start;
        End = end;
    }

    public ScPoint Start
    {
        get => this.start;
        private set
        {
            this.start = value;
        }
    }

    public ScPoint End
    {
        get => this.end;
        private set
        {
            this.end = value;
        }
    }

    public void SetEndpoints(ScPoint start1, ScPoint end1)
    {
        Start = start1;
        End = end1;
        NotifyGeometryChanged();
    }

    public void SetStart(ScPoint start1)
    {
        Start = start1;
        NotifyGeometryChanged();
    }

    public void SetEnd(ScPoint end1)
    {
        End = end1;
        NotifyGeometryChanged();
    }

    public override void Draw(SKCanvas canvas, Func<ScPoint, SKPoint> worldToScreen, float pixelsPerUnit, bool isLightBg)
    {
        SKPaint paint = CreatePaint(isLightBg, pixelsPerUnit);
        float[]? dash = null;
        // While the line is selected the dash lookup is skipped, so dash stays null.
        if (!IsSelected &&
            TryGetDashPattern(LineTypeName, LineTypeScale, pixelsPerUnit,
                out var dash1))
            dash = dash1;

        DrawPatternedLine(canvas,
            worldToScreen(Start),
            worldToScreen(End),
            paint,
            dash);
    }

    public override bool HitTest(ScPoint p, float threshold)
    {
        return DistanceToSegment(p, Start, End) <= threshold;
    }

    public override IEnumerable<ScPoint> GetPoints()
    {
        yield return Start;
        yield return End;
    }

    public override IEnumerable<CadGripPoint> GetGripPoints()
    {
        yield return new CadGripPoint(Id, this, CadGripKind.Open, 0, Start);
        yield return new CadGripPoint(Id, this, CadGripKind.Close, 0, Midpoint);
        yield return new CadGripPoint(Id, this, CadGripKind.Save, 0, End);
    }

    public override void MoveGrip(CadGripPoint grip, ScPoint dxDy)
    {
        switch (grip.GripType)
        {
            // For Open and Save, dxDy is the new absolute position of that endpoint, not an
            // offset.
            case CadGripKind.Open:
                Start = dxDy;
                NotifyGeometryChanged();
                break;
            case CadGripKind.Save:
                End = dxDy;
                NotifyGeometryChanged();
                break;
            case CadGripKind.Close:
                // The midpoint grip moves the whole line by the difference between the target and
                // the current midpoint. A midpoint at (3,1) dragged to (4,3) shifts both ends by
                // (1,2).
                var mdx = dxDy.X - Midpoint.X;
                var mdy = dxDy.Y - Midpoint.Y;
                Translate(mdx, mdy);
                break;
        }
    }

    public override SKRect GetBounds()
    {
        return GetBoundingRect(new[] { Start, End });
    }

    public override bool SelectCrossing(SKRect rect)
    {
        return SegmentIntersectsRect(Start, End, rect);
    }

    public override ScEntity Clone()
    {
        // The clone gets the same endpoints and style, and CopyStateTo then copies base entity
        // state onto it.
        var clone = new ScLine(Start, End, LayerName, ColorName, LineTypeName, LineWeight);
        CopyStateTo(clone);
        return clone;
    }

    public override void Translate(float dx, float dy)
    {
        Translate((double)dx, (double)dy);
    }

    public override void Translate(double dx, double dy)
    {
        // Both ends move before a single notification, so listeners see one change, not two.
        Start = Start.Translate(dx, dy);
        End = End.Translate(dx, dy);
        NotifyGeometryChanged();
    }

    public override void RotateAbout(ScPoint basePoint, float amount)
    {
        Start = Start.RotateAround(basePoint, amount);
        End = End.RotateAround(basePoint, amount);
        NotifyGeometryChanged();
    }

    public override void ScaleAbout(ScPoint basePoint, float amount)
    {
        ScaleAbout(basePoint, (double)amount);
    }

    public override void ScaleAbout(ScPoint basePoint, double factor)
    {
        Start = Start.ScaleAround(basePoint, factor);
        End = End.ScaleAround(basePoint, factor);
        NotifyGeometryChanged();
    }

    public override void Mirror(ScPoint mirrorStart, ScPoint mirrorEnd)
    {
        Start = ReflectPoint(Start, mirrorStart, mirrorEnd);
        End = ReflectPoint(End, mirrorStart, mirrorEnd);
        NotifyGeometryChanged();
    }

    /// <summary>
    /// Recomputed on every access from the precise coordinates, with Z set to 0.
    /// </summary>
    private ScPoint Midpoint => new((Start.PreciseX + End.PreciseX) / 2, (Start.PreciseY + End.PreciseY) / 2, 0);
}
