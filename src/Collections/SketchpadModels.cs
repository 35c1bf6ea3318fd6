/*
 * Models for items drawn on a sketch canvas. CanvasItem keeps its points and a same-length list of
 * per-point pressure values, and maintains an axis-aligned bounding box plus a GeometryVersion
 * counter that rise with each geometry change. The box grows one point at a time on append and is
 * rebuilt from scratch on wholesale or indexed replacement. Each concrete item supplies its
 * ItemType and a Clone that builds a fresh instance and then calls CopyTo for the shared fields.
 * CanvasLayer carries layer visibility, locking and stacking order.
 */
using Collections;
using Localization;
using GalriNor.App.CAD.Entities;
using GalriNor.App.CAD.Sketching;

namespace Collections
{
    public abstract class CanvasItem
    {
        private List<ScPoint> _points = [];
        /// <summary>
        /// Parallel to _points, one entry per point. Only the Points setter and
        /// AddPointWithPressure change its length, which keeps the two lists the same size.
        /// </summary>
        private List<float> _pressureScales = [];
        public Guid Id { get; set; } = Guid.NewGuid();
        public string GroupName { get; set; } = StringTable.dEN();
        public List<ScPoint> Points
        {
            get => _points;
            set
            {
                // A null assignment becomes an empty list. Every pressure resets to 1, so
                // assigning Points discards any earlier pressure values.
                _points = value ?? [];
                _pressureScales = CreateDefaultPressureScales(_points.Count);
                RecalculateBounds();
                // SetPressure does not bump this counter, so the counter reflects point changes
                // only.
                GeometryVersion++;
            }
        }
        public IReadOnlyList<float> PointPressures => _pressureScales;
        public string Color { get; set; } = StringTable.cXG();
        public float Thickness { get; set; } = 3f;
        public float Opacity { get; set; } = 1f;
        public float TextHeight { get; set; } = 2.5f;
        public string Style { get; set; } = StringTable.BaW();
        public bool IsFilled { get; set; }
        public DateTimeOffset CreatedUtc { get; set; } = DateTimeOffset.UtcNow;
        public string NoteText { get; set; }
        public Guid LayerId { get; set; }
        public bool HasBounds { get; private set; }
        public double MinX { get; private set; }
        public double MinY { get; private set; }
        public double MaxX { get; private set; }
        public double MaxY { get; private set; }
        public int GeometryVersion { get; private set; }
        public abstract string ItemType { get; }

        public void AddPoint(ScPoint point)
        {
            AddPointWithPressure(point, 1f);
        }

        public void AddPointWithPressure(ScPoint point, float pressure)
        {
            _points.Add(point);
            _pressureScales.Add(ClampPressure(pressure));
            // Appending can only widen the box, so it is grown in place rather than rebuilt.
            ExpandBounds(point);
            GeometryVersion++;
        }

        public void SetPoint(int index, ScPoint point)
        {
            // An out-of-range index throws from the list indexer. The bounds are rebuilt because
            // the replaced point may have defined an edge of the box. The pressure at this index
            // is left unchanged.
            _points[index] = point;
            RecalculateBounds();
            GeometryVersion++;
        }

        public void SetPressure(int index, float pressure)
        {
            // Out-of-range indexes are ignored without error.
            if (index >= 0 && index < _pressureScales.Count)
            {
                _pressureScales[index] = ClampPressure(pressure);
            }
        }

        public float GetPressure(int index)
        {
            // Out-of-range indexes read as full pressure (1).
            return index >= 0 && index < _pressureScales.Count ? _pressureScales[index] : 1f;
        }

        private static float ClampPressure(float pressure)
        {
            // For example, 1.5 becomes 1, 0.05 becomes 0.1, and NaN or infinity becomes 1.
            return float.IsFinite(pressure) ? Math.Clamp(pressure, 0.1f, 1f) : 1f;
        }

        private static List<float> CreateDefaultPressureScales(int count)
        {
            var scales = new List<float>(count);
            for (var index = 0; index < count; index++)
            {
                scales.Add(1f);
            }

            return scales;
        }

        public abstract CanvasItem Clone();
        public bool IsWithinBounds(ScPoint point, double tolerance)
        {
            // An item with no points has no box, so it passes every hit test.
            if (!HasBounds)
            {
                return true;
            }

            var x = point.PreciseX;
            var y = point.PreciseY;
            // Tolerance widens the box on all sides. With the box spanning x 0 to 10 and tolerance
            // 2, x = 11.5 passes and x = 12.5 fails.
            return x >= MinX - tolerance
                   && x <= MaxX + tolerance
                   && y >= MinY - tolerance
                   && y <= MaxY + tolerance;
        }

        protected void CopyTo(CanvasItem target)
        {
            // The clone keeps the same Id as the source.
            target.Id = Id;
            target.GroupName = GroupName;
            // Setting Points on the target resets its pressures to 1 and rebuilds its bounds, so
            // the copy loop must run after this line or the copied pressures would be lost.
            target.Points = Points.ToList();
            for (int index = 0; index < _pressureScales.Count && index < target._pressureScales.Count; index++)
            {
                target._pressureScales[index] = _pressureScales[index];
            }

            target.Color = Color;
            target.Thickness = Thickness;
            target.Opacity = Opacity;
            target.TextHeight = TextHeight;
            target.Style = Style;
            target.IsFilled = IsFilled;
            target.CreatedUtc = CreatedUtc;
            target.NoteText = NoteText;
            target.LayerId = LayerId;
        }
        private void ExpandBounds(ScPoint point)
        {
            if (!HasBounds)
            {
                // The first point makes a zero-size box at that point.
                HasBounds = true;
                MinX = MaxX = point.PreciseX;
                MinY = MaxY = point.PreciseY;
                return;
            }

            MinX = Math.Min(MinX, point.PreciseX);
            MinY = Math.Min(MinY, point.PreciseY);
            MaxX = Math.Max(MaxX, point.PreciseX);
            MaxY = Math.Max(MaxY, point.PreciseY);
        }

        private void RecalculateBounds()
        {
            // With no points, the box stays unset and all edges remain 0.
            HasBounds = false;
            MinX = MinY = MaxX = MaxY = 0;
            foreach (var point in _points)
            {
                ExpandBounds(point);
            }
        }
    }
}

namespace Strokes
{
    public sealed class StrokeItem : CanvasItem
    {
        public bool IsHighlighter { get; set; }
        public bool IsHandwriting { get; set; }
        public SketchStrokeKind Kind { get; set; }

        public override string ItemType => StringTable.dEn();

        public override CanvasItem Clone()
        {
            // Subtype fields are set here, and CopyTo then fills in the shared base fields.
            var clone = new StrokeItem
            {
                IsHighlighter = IsHighlighter,
                IsHandwriting = IsHandwriting,
                Kind = Kind
            };
            CopyTo(clone);
            return clone;
        }
    }
}

namespace CadUndoCommands
{
    public sealed class VariantItemOne : CanvasItem
    {
        public override string ItemType => StringTable.aUy();

        public override CanvasItem Clone()
        {
            var clone = new VariantItemOne();
            CopyTo(clone);
            return clone;
        }
    }

    public sealed class VariantItemTwo : CanvasItem
    {
        public override string ItemType => StringTable.BAT();

        public override CanvasItem Clone()
        {
            var clone = new VariantItemTwo();
            CopyTo(clone);
            return clone;
        }
    }

    public sealed class VariantItemThree : CanvasItem
    {
        public override string ItemType => StringTable.auL();

        public override CanvasItem Clone()
        {
            var clone = new VariantItemThree();
            CopyTo(clone);
            return clone;
        }
    }

    public sealed class VariantItemFour : CanvasItem
    {
        public override string ItemType => StringTable.aua();

        public override CanvasItem Clone()
        {
            var clone = new VariantItemFour();
            CopyTo(clone);
            return clone;
        }
    }

    public sealed class VariantItemFive : CanvasItem
    {
        public override string ItemType => StringTable.Ky();

        public override CanvasItem Clone()
        {
            var clone = new VariantItemFive();
            CopyTo(clone);
            return clone;
        }
    }
}

namespace Collections
{
    /// <summary>
    /// Items point to a layer through CanvasItem.LayerId, which matches this Id.
    /// </summary>
    public sealed class CanvasLayer
    {
        public Guid Id { get; set; } = Guid.NewGuid();
        public string Name { get; set; } = StringTable.HN();
        public bool IsVisible { get; set; } = true;
        public bool IsLocked { get; set; }
        public int ZOrder { get; set; }
    }
}
