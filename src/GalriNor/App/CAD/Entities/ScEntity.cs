/*
 * Provides the base for drawable CAD entities: shared display properties (layer, color, line type,
 * lineweight, line-type scale), identity (Id, Handle), extended data, and the abstract geometry
 * contract that subclasses implement. Geometry edits go through NotifyGeometryChanged, which bumps
 * GeometryVersion, invalidates the cached bounds used by rectangle selection, and raises
 * GeometryChanged. Drawing code gets its stroke from CreatePaint. CreatePaint combines optional
 * process-wide color and lineweight resolvers, installed by static setters, with a line-type dash
 * effect taken from a static cache keyed by normalized name and scale. Static helpers for segment
 * distance, bounding boxes, segment/rectangle intersection, reflection and color-name parsing
 * serve the subclasses.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using ACadSharp;
using ACadSharp.Entities;
using ACadSharp.Tables;
using CSMath;
using Localization;
using Collections;
using SkiaSharp;
using GalriNor.App.CAD.Entities;
using GalriNor.App.CAD.Models;
namespace GalriNor.App.CAD.Entities
{
    public abstract class ScEntity
    {
        /// <summary>
        /// Lower bound on the effective dash scale for every line type except the one that
        /// normalizes to StringTable.bhJ().
        /// </summary>
        private const float MinimumDashScale = 2f;
        /// <summary>
        /// Lower bound on the effective dash scale used only for the line type that normalizes to
        /// StringTable.bhJ().
        /// </summary>
        private const float MinimumDotDashScale = 16f;
        /// <summary>
        /// Process-wide lineweight lookup shared by all entities; when null, ResolveStrokeWidth
        /// uses a CadLineWeight fallback.
        /// </summary>
        private static Func<ScEntity, int>? _lineWeightResolver;
        /// <summary>
        /// Process-wide color lookup shared by all entities; when null, ResolveDrawColor parses
        /// ColorName instead.
        /// </summary>
        private static Func<ScEntity, bool, SKColor>? _colorResolver;
        /// <summary>
        /// Static cache of dash effects shared by all entities, keyed by normalized line type and
        /// rounded scale; ResolveDashEffect stops adding entries at 256.
        /// </summary>
        private static readonly System.Collections.Generic.Dictionary<string, SKPathEffect> DashEffects = new();
        private string _layerName;
        private string _colorName;
        private string _lineTypeName;
        private float _lineWeight;
        /// <summary>
        /// Starts at 1; SetLineTypeScale later clamps it to at least 0.01.
        /// </summary>
        private float _lineTypeScale = 1f;
        private System.Guid _id = System.Guid.NewGuid();
        private string _handle = string.Empty;
        private CadXData _xData = new();
        private bool _isSelected;
        private System.Collections.Generic.List<CadXData> _foreignXData = new();
        private bool _isRenderSuppressed;
        /// <summary>
        /// Starts at 0 and only ever increases, so the -1 in _boundsCacheVersion can never match it
        /// and the first GetCachedBounds call always computes bounds.
        /// </summary>
        private long _geometryVersion;
        private long _boundsCacheVersion = -1;
        private SKRect _cachedBounds;
        private int _spatialDrawOrder;
        /// <summary>
        /// Created lazily and reused by every CreatePaint call on this entity.
        /// </summary>
        private SKPaint? _paint;

        public static bool LineWeightDisplayEnabled { get; set; }

        public static bool IsNavigationInteractionActive { get; set; }

        /// <summary>
        /// When non-null, stroke widths are scaled from plot units per millimetre instead of being
        /// mapped to screen pixels.
        /// </summary>
        public static float? PlotStrokeUnitsPerMillimeter { get; set; }

        public static float RenderScaling { get; set; } = 1f;

        public static CadRenderingOptions ActiveRenderingOptions { get; set; } = CadRenderingOptions.Desktop;

        /// <summary>
        /// Raised at the end of NotifyGeometryChanged, after the version bump and
        /// OnGeometryUpdated.
        /// </summary>
        public event Action<ScEntity>? GeometryChanged;

        /// <summary>
        /// The lineweight is stored as passed, without the CadLineWeight.Normalize step that
        /// SetProperties applies; the handle is derived from the fresh Id.
        /// </summary>
        protected ScEntity(string layerName, string colorName, string lineTypeName, float lineWeight)
        {
            LayerName = layerName;
            ColorName = colorName;
            LineTypeName = lineTypeName;
            LineWeight = lineWeight;
            Handle = CreateHandle(Id);
        }
        public string LayerName
        {
            get
            {
                return _layerName;
            }
            private set
            {
                _layerName = value;
            }
        }
        public string ColorName
        {
            get
            {
                return _colorName;
            }
            private set
            {
                _colorName = value;
            }
        }
        public string LineTypeName
        {
            get
            {
                return _lineTypeName;
            }
            private set
            {
                _lineTypeName = value;
            }
        }
        public float LineWeight
        {
            get
            {
                return _lineWeight;
            }
            private set
            {
                _lineWeight = value;
            }
        }
        public float LineTypeScale
        {
            get
            {
                return _lineTypeScale;
            }
            private set
            {
                _lineTypeScale = value;
            }
        }
        public Guid Id
        {
            get
            {
                return _id;
            }
            private set
            {
                _id = value;
            }
        }
        public string Handle
        {
            get
            {
                return _handle;
            }
            private set
            {
                _handle = value;
            }
        }
        public CadXData XData
        {
            get
            {
                return _xData;
            }
            private set
            {
                _xData = value;
            }
        }
        /// <summary>
        /// While true, CreatePaint draws highlighted and wider with no dashes; changing it does not
        /// call NotifyGeometryChanged.
        /// </summary>
        public bool IsSelected
        {
            get
            {
                return _isSelected;
            }
            set
            {
                _isSelected = value;
            }
        }
        public List<CadXData> ForeignXData
        {
            get => _foreignXData;
            private set => _foreignXData = value;
        }
        public bool IsRenderSuppressed
        {
            get
            {
                return _isRenderSuppressed;
            }
            set
            {
                _isRenderSuppressed = value;
            }
        }
        /// <summary>
        /// Changed only by NotifyGeometryChanged; GetCachedBounds compares against it to decide
        /// whether to recompute.
        /// </summary>
        public long GeometryVersion
        {
            get
            {
                return _geometryVersion;
            }
            private set
            {
                _geometryVersion = value;
            }
        }
        public int SpatialDrawOrder
        {
            get
            {
                return _spatialDrawOrder;
            }
            internal set
            {
                _spatialDrawOrder = value;
            }
        }

        /// <summary>
        /// deviceScale feeds CreatePaint's dash scaling; toScreen maps model points to canvas
        /// coordinates.
        /// </summary>
        public abstract void Draw(SKCanvas canvas, Func<ScPoint, SKPoint> toScreen, float deviceScale, bool invertColors);
        public abstract bool HitTest(ScPoint point, float tolerance);
        public abstract System.Collections.Generic.IEnumerable<ScPoint> GetPoints();
        public abstract SKRect GetBounds();
        public abstract ScEntity Clone();
        public abstract void Translate(float dx, float dy);
        public abstract void RotateAbout(ScPoint origin, float degrees);
        public abstract void ScaleAbout(ScPoint origin, float factor);
        public abstract void Mirror(ScPoint axisStart, ScPoint axisEnd);

        /// <summary>
        /// Narrows to float and delegates to the abstract float overload, so precision beyond float
        /// is lost.
        /// </summary>
        public virtual void Translate(double dx, double dy)
        {
            Translate((float)dx, (float)dy);
        }
        public virtual void ScaleAbout(ScPoint origin, double factor)
        {
            ScaleAbout(origin, (float)factor);
        }
        public virtual System.Collections.Generic.IEnumerable<ScPoint> GetPointSequence()
        {
            return GetPoints();
        }
        /// <summary>
        /// The default only returns 0 on a hit or infinity on a miss; overrides may return real
        /// distances.
        /// </summary>
        public virtual float GetHitDistance(ScPoint probePoint, float aperture)
        {
            return HitTest(probePoint, aperture) ? 0f : float.PositiveInfinity;
        }
        /// <summary>
        /// Yields one Corner grip per point, with the index following the order of
        /// GetPointSequence.
        /// </summary>
        public virtual System.Collections.Generic.IEnumerable<CadGripPoint> GetGripPoints()
        {
            int index = 0;
            foreach (ScPoint point in GetPointSequence())
            {
                yield return new CadGripPoint(Id, this, CadGripKind.Corner, index, point);
                index++;
            }
        }
        /// <summary>
        /// The default ignores grip moves, so entities that do not override it stay unchanged when
        /// a grip is dragged.
        /// </summary>
        public virtual void MoveGrip(CadGripPoint gripPoint, ScPoint newPosition)
        {
        }
        /// <summary>
        /// Recomputes GetBounds only when GeometryVersion has moved since the last cache fill, so
        /// geometry changes that skip NotifyGeometryChanged leave stale bounds here.
        /// </summary>
        public SKRect GetCachedBounds()
        {
            if (_boundsCacheVersion != GeometryVersion)
            {
                _cachedBounds = GetBounds();
                _boundsCacheVersion = GeometryVersion;
            }
            return _cachedBounds;
        }
        /// <summary>
        /// Uses inclusive edges, so bounds that only touch the rectangle still count as
        /// overlapping.
        /// </summary>
        public bool OverlapsRect(SKRect rect)
        {
            return RectsOverlap(GetCachedBounds(), rect);
        }
        /// <summary>
        /// Even a layer-only change bumps the version, which drops the cached bounds and raises
        /// GeometryChanged.
        /// </summary>
        public void SetLayerName(string layerName)
        {
            LayerName = layerName;
            NotifyGeometryChanged();
        }
        /// <summary>
        /// Only this path normalizes the lineweight; one notification covers all four changes.
        /// </summary>
        public void SetProperties(string layerName, string colorName, string lineTypeName, float lineWeight)
        {
            LayerName = layerName;
            ColorName = colorName;
            LineTypeName = lineTypeName;
            LineWeight = CadLineWeight.Normalize(lineWeight);
            NotifyGeometryChanged();
        }
        /// <summary>
        /// Text settings are copied only when both source and target are ScText; the height is
        /// applied after the text properties.
        /// </summary>
        public virtual void CopyPropertiesFrom(ScEntity source)
        {
            SetProperties(source.LayerName, source.ColorName, source.LineTypeName, source.LineWeight);
            SetLineTypeScale(source.LineTypeScale);
            if (source is ScText sourceText && this is ScText targetText)
            {
                targetText.SetTextProperties(
                    sourceText.StyleName,
                    sourceText.FontName,
                    sourceText.FontStyle,
                    sourceText.WidthFactor,
                    sourceText.ObliqueAngle,
                    sourceText.IsUpsideDown,
                    sourceText.IsBackwards,
                    sourceText.HorizontalJustification,
                    sourceText.VerticalJustification,
                    sourceText.AttachmentPoint);
                targetText.SetHeight(sourceText.Height);
            }
        }
        /// <summary>
        /// Clamps to 0.01, so 0 or a negative value becomes 0.01.
        /// </summary>
        public void SetLineTypeScale(float value)
        {
            LineTypeScale = System.MathF.Max(value, 0.01f);
            NotifyGeometryChanged();
        }
        /// <summary>
        /// An empty Guid is replaced by a new one, and a blank handle is rebuilt from the final Id;
        /// otherwise the handle is trimmed. A null xData becomes an empty CadXData, and foreign
        /// XData is stored as a list of per-item clones.
        /// </summary>
        public void Initialize(Guid id, CadXData xData, string? handle = null, System.Collections.Generic.IReadOnlyList<CadXData>? foreignXData = null)
        {
            Id = id == Guid.Empty ? Guid.NewGuid() : id;
            Handle = string.IsNullOrWhiteSpace(handle) ? CreateHandle(Id) : handle!.Trim();
            XData = xData?.Clone() ?? new CadXData();
            ForeignXData = foreignXData == null
                ? new System.Collections.Generic.List<CadXData>()
                : foreignXData.Select(item => item.Clone()).ToList();
        }
        /// <summary>
        /// Gives the entity a new Id and a matching handle, for example after CopyStateTo has made
        /// a target share the source's identity.
        /// </summary>
        public void ResetIdentity()
        {
            Id = Guid.NewGuid();
            Handle = CreateHandle(Id);
        }
        /// <summary>
        /// Stores a clone rather than the passed instance.
        /// </summary>
        public void SetXData(CadXData xData)
        {
            XData = xData.Clone();
        }
        public void SetForeignXData(System.Collections.Generic.IEnumerable<CadXData> foreignXData)
        {
            ForeignXData = foreignXData.Select(item => item.Clone()).ToList();
        }
        /// <summary>
        /// The target ends up with the same Id and Handle as this entity, plus cloned XData and
        /// foreign XData. Layer, color, line type and weight are not copied here. SetLineTypeScale
        /// raises the target's GeometryChanged.
        /// </summary>
        protected void CopyStateTo(ScEntity target)
        {
            target.Id = Id;
            target.Handle = Handle;
            target.SetLineTypeScale(LineTypeScale);
            target.XData = XData.Clone();
            target.ForeignXData = ForeignXData.Select(item => item.Clone()).ToList();
        }
        /// <summary>
        /// Regenerates the handle from the current Id only when it is blank; otherwise it returns
        /// the existing handle.
        /// </summary>
        public string EnsureHandle()
        {
            if (string.IsNullOrWhiteSpace(Handle))
            {
                Handle = CreateHandle(Id);
            }
            return Handle;
        }
        /// <summary>
        /// Applies to every entity at once; passing null restores the fallback width.
        /// </summary>
        public static void SetLineWeightResolver(Func<ScEntity, int>? resolver)
        {
            _lineWeightResolver = resolver;
        }
        /// <summary>
        /// Applies to every entity at once; passing null restores parsing of ColorName.
        /// </summary>
        public static void SetColorResolver(Func<ScEntity, bool, SKColor>? resolver)
        {
            _colorResolver = resolver;
        }
        public virtual bool SelectWithin(SKRect rect)
        {
            return IsContainedIn(rect);
        }
        public virtual bool SelectCrossing(SKRect rect)
        {
            return IsCrossedBy(rect);
        }
        /// <summary>
        /// Works on bounding boxes: the entity counts as inside only if its whole cached bounds lie
        /// in the rectangle.
        /// </summary>
        public virtual bool IsContainedIn(SKRect rect)
        {
            return rect.Contains(GetCachedBounds());
        }
        /// <summary>
        /// Also works on bounding boxes, so an entity whose box touches the rectangle counts as
        /// crossed even if its drawn shape does not.
        /// </summary>
        public virtual bool IsCrossedBy(SKRect rect)
        {
            return OverlapsRect(rect);
        }
        public virtual bool SelectInsidePolygon(System.Collections.Generic.IReadOnlyList<ScPoint> polygon)
        {
            return Intersections.IsEntityInsidePolygon(this, polygon);
        }
        public virtual bool SelectCrossingPolygon(System.Collections.Generic.IReadOnlyList<ScPoint> polygon)
        {
            return Intersections.EntityIntersectsPolygon(this, polygon);
        }
        public virtual bool SelectTouchingPolygon(System.Collections.Generic.IReadOnlyList<ScPoint> polygon)
        {
            return Intersections.PolylineIntersectsEntity(this, polygon);
        }
        /// <summary>
        /// The order matters: the cache is invalidated before OnGeometryUpdated and the event
        /// handlers run, so any bounds they read are recomputed.
        /// </summary>
        protected void NotifyGeometryChanged()
        {
            GeometryVersion++;
            _boundsCacheVersion = -1;
            OnGeometryUpdated();
            GeometryChanged?.Invoke(this);
        }
        /// <summary>
        /// Subclass hook that runs after the version bump and before GeometryChanged handlers are
        /// called.
        /// </summary>
        protected virtual void OnGeometryUpdated()
        {
        }
        /// <summary>Shared stroke paint: resolved color, lineweight-derived stroke width and the
        /// line-type dash effect; selected entities draw highlighted and wider, without dashes.</summary>
        protected SKPaint CreatePaint(bool invertColors, float deviceScale)
        {
            // The same paint object is returned on every call, so a caller must finish with it
            // before calling CreatePaint again on this entity.
            SKPaint paint = _paint ??= new SKPaint();
            // Clears state from the previous use, including any path effect set for an earlier
            // line type.
            paint.Reset();
            paint.Color = IsSelected
                ? SKColors.DeepSkyBlue
                : ResolveDrawColor(invertColors);
            paint.IsAntialias = true;
            // A selected entity's stroke is widened: for example, a width of 1 becomes max(2.5, 3)
            // = 3, and a width of 2 becomes 3.5.
            paint.StrokeWidth = IsSelected
                ? MathF.Max(ResolveStrokeWidth() + 1.5f, 3f)
                : ResolveStrokeWidth();
            paint.Style = SKPaintStyle.Stroke;
            // Selected entities skip the dash effect so the highlight draws as a continuous line.
            if (!IsSelected)
            {
                paint.PathEffect = ResolveDashEffect(LineTypeName, LineTypeScale, deviceScale);
            }
            return paint;
        }

        /// <summary>Resolves a line-type name and pattern scale to its dash/gap segment lengths,
        /// returning false for a solid or unrecognized name.</summary>
        protected static bool TryGetDashPattern(string lineTypeName, float lineTypeScale, float deviceScale, out float[] pattern)
        {
            // The segment lengths in this table must stay in step with ResolveDashEffect. For
            // example, scale 0.5 at deviceScale 2 gives an effective scale of max(1, 2) = 2, so
            // the cGo() entry becomes {12, 8}.
            float clampedScale = MathF.Max(lineTypeScale, 0.01f);
            string normalized = NormalizeLineType(lineTypeName);
            float scale = GetEffectiveDashScale(normalized, clampedScale, deviceScale);
            pattern = normalized switch
            {
                _ when normalized == StringTable.bhJ() => new[] { 0.25f * scale, 0.125f * scale },
                _ when normalized == StringTable.cGo() => new[] { 6f * scale, 4f * scale },
                _ when normalized == StringTable.CGN() => new[] { 18f * scale, 8f * scale },
                _ when normalized == StringTable.cGP() => new[] { 28f * scale, 10f * scale },
                _ when normalized == StringTable.KC() => new[] { 28f * scale, 7f * scale, 5f * scale, 7f * scale },
                _ when normalized == StringTable.cGp() => new[] { 42f * scale, 10f * scale, 6f * scale, 10f * scale },
                _ when normalized == StringTable.CGp() => new[] { 32f * scale, 6f * scale, 5f * scale, 6f * scale, 5f * scale, 6f * scale },
                _ when normalized == StringTable.CGn() => new[] { 2f * scale, 7f * scale },
                _ when normalized == StringTable.cGQ() => new[] { 18f * scale, 6f * scale, 2f * scale, 6f * scale },
                _ when normalized == StringTable.CGP() => new[] { 28f * scale, 6f * scale, 28f * scale, 6f * scale, 2f * scale, 6f * scale },
                _ when normalized == StringTable.aui() => new[] { 28f * scale, 6f * scale, 2f * scale, 6f * scale, 2f * scale, 6f * scale },
                _ => Array.Empty<float>()
            };
            // A name with no table entry, including the solid sentinel, leaves an empty array and
            // returns false.
            return pattern.Length != 0;
        }

        /// <summary>Draws one segment with the given dash pattern, starting with an "on" span at the
        /// segment's start. A null or empty pattern draws a single solid line.</summary>
        protected static void DrawPatternedLine(SKCanvas canvas, SKPoint from, SKPoint to, SKPaint paint, float[]? pattern)
        {
            if (pattern == null || pattern.Length == 0)
            {
                canvas.DrawLine(from, to, paint);
                return;
            }

            float dx = to.X - from.X;
            float dy = to.Y - from.Y;
            float length = System.MathF.Sqrt((dx * dx) + (dy * dy));
            // Segments shorter than 0.001 draw nothing.
            if (length <= 0.001f) return;

            // Removes any dash path effect so the hand-drawn dashes are not dashed a second time.
            paint.PathEffect = null;
            float ux = dx / length;
            float uy = dy / length;
            float cursor = 0f;
            int index = 0;
            bool on = true;
            while (cursor < length)
            {
                // Each entry is at least 0.001 so the cursor always advances, even for zero
                // entries. The last span is clipped to the remaining length. With pattern {12, 8}
                // and length 30: on 0–12, off 12–20, on 20–30.
                float segment = System.MathF.Min(System.MathF.Max(pattern[index], 0.001f), length - cursor);
                if (on)
                {
                    canvas.DrawLine(
                        new SKPoint(from.X + (ux * cursor), from.Y + (uy * cursor)),
                        new SKPoint(from.X + (ux * (cursor + segment)), from.Y + (uy * (cursor + segment))),
                        paint);
                }
                cursor += segment;
                // Cycles through the pattern, flipping between on and off spans; an odd-length
                // pattern swaps which entries draw on each pass.
                index = (index + 1) % pattern.Length;
                on = !on;
            }
        }

        private float ResolveStrokeWidth()
        {
            // Uses the resolver's weight when one is installed; otherwise it uses CadLineWeight's
            // value for zero.
            int weight = _lineWeightResolver?.Invoke(this) ?? CadLineWeight.ToNonNegative(0f);
            float? unitsPerMillimeter = PlotStrokeUnitsPerMillimeter;
            // Plot mode takes precedence over the on-screen LineWeightDisplayEnabled setting.
            if (unitsPerMillimeter.HasValue)
            {
                return CadLineWeight.ScaleWidth(weight, unitsPerMillimeter.Value);
            }
            return CadLineWeight.GetPixelWidth(weight, LineWeightDisplayEnabled);
        }
        private static SKPathEffect? ResolveDashEffect(string lineTypeName, float lineTypeScale, float deviceScale)
        {
            float transposedScale = MathF.Max(lineTypeScale, 0.01f);
            string normalized = NormalizeLineType(lineTypeName);
            // The sentinel returned by NormalizeLineType for blank names means solid, so no effect
            // is created or cached.
            if (normalized.Equals(StringTable.bHv(), StringComparison.OrdinalIgnoreCase))
            {
                return null;
            }
            float scale = GetEffectiveDashScale(normalized, transposedScale, deviceScale);
            // Rounding to 3 decimals lets nearby scales share a cache entry.
            var key = $"{normalized}{StringTable.Bbe()}{MathF.Round(scale, 3)}";
            if (DashEffects.TryGetValue(key, out SKPathEffect? cached)) return cached;
            // A name with no table entry yields null, and that null is cached like any other
            // result.
            SKPathEffect? effect = normalized switch
            {
                _ when normalized == StringTable.bhJ() => SKPathEffect.CreateDash(new[] { 0.25f * scale, 0.125f * scale }, 0),
                _ when normalized == StringTable.cGo() => SKPathEffect.CreateDash(new[] { 6f * scale, 4f * scale }, 0),
                _ when normalized == StringTable.CGN() => SKPathEffect.CreateDash(new[] { 18f * scale, 8f * scale }, 0),
                _ when normalized == StringTable.cGP() => SKPathEffect.CreateDash(new[] { 28f * scale, 10f * scale }, 0),
                _ when normalized == StringTable.KC() => SKPathEffect.CreateDash(new[] { 28f * scale, 7f * scale, 5f * scale, 7f * scale }, 0),
                _ when normalized == StringTable.cGp() => SKPathEffect.CreateDash(new[] { 42f * scale, 10f * scale, 6f * scale, 10f * scale }, 0),
                _ when normalized == StringTable.CGp() => SKPathEffect.CreateDash(new[] { 32f * scale, 6f * scale, 5f * scale, 6f * scale, 5f * scale, 6f * scale }, 0),
                _ when normalized == StringTable.CGn() => SKPathEffect.CreateDash(new[] { 2f * scale, 7f * scale }, 0),
                _ when normalized == StringTable.cGQ() => SKPathEffect.CreateDash(new[] { 18f * scale, 6f * scale, 2f * scale, 6f * scale }, 0),
                _ when normalized == StringTable.CGP() => SKPathEffect.CreateDash(new[] { 28f * scale, 6f * scale, 28f * scale, 6f * scale, 2f * scale, 6f * scale }, 0),
                _ when normalized == StringTable.aui() => SKPathEffect.CreateDash(new[] { 28f * scale, 6f * scale, 2f * scale, 6f * scale, 2f * scale, 6f * scale }, 0),
                _ => null
            };
            // Once the cache holds 256 keys, new combinations are created on every call and not
            // stored.
            if (DashEffects.Count < 256)
            {
                DashEffects[key] = effect!;
            }
            return effect;
        }

        /// <summary>
        /// The product of line-type scale and device scale is raised to the minimum. For example,
        /// 0.5 × 2 = 1 becomes 2 for most types and 16 for the bhJ() type. The device scale is
        /// floored at 1e-7 before multiplying.
        /// </summary>
        private static float GetEffectiveDashScale(string normalized, float lineTypeScale, float deviceScale)
        {
            float minimum = normalized.Equals(StringTable.bhJ(), StringComparison.OrdinalIgnoreCase)
                ? MinimumDotDashScale
                : MinimumDashScale;
            return MathF.Max(lineTypeScale * MathF.Max(deviceScale, 1e-7f), minimum);
        }
        /// <summary>
        /// Blank names become the solid sentinel. Upper-cased aliases map to canonical table names.
        /// Any other name is returned trimmed but in its original case, so it matches neither dash
        /// table and draws solid.
        /// </summary>
        private static string NormalizeLineType(string? lineTypeName)
        {
            if (string.IsNullOrWhiteSpace(lineTypeName)) return StringTable.bHv();
            string upper = lineTypeName.Trim().ToUpperInvariant();
            return upper switch
            {
                _ when upper == StringTable.CIH() => StringTable.bhJ(),
                _ when upper == StringTable.dCn() => StringTable.cGo(),
                _ when upper == StringTable.Cgp() => StringTable.CGN(),
                _ when upper == StringTable.dCo() => StringTable.cGP(),
                _ when upper == StringTable.dCp() => StringTable.KC(),
                _ when upper == StringTable.dCQ() => StringTable.cGp(),
                _ when upper == StringTable.dCR() => StringTable.CGp(),
                _ when upper == StringTable.dCT() => StringTable.CGn(),
                _ when upper == StringTable.dCt() => StringTable.cGQ(),
                _ when upper == StringTable.dCu() => StringTable.CGP(),
                _ when upper == StringTable.auJ() => StringTable.aui(),
                _ => lineTypeName.Trim()
            };
        }
        /// <summary>
        /// Projects p onto segment ab with t clamped to [0, 1]. For a=(0,0), b=(10,0), p=(15,3):
        /// t=1.5 is clamped to 1, giving projection (10,0) and distance √34 ≈ 5.83. A zero-length
        /// segment returns the distance to a.
        /// </summary>
        protected static float DistanceToSegment(ScPoint p, ScPoint a, ScPoint b)
        {
            double abx = b.PreciseX - a.PreciseX;
            double aby = b.PreciseY - a.PreciseY;
            double ab2 = (abx * abx) + (aby * aby);
            if (ab2 == 0d) return ScPoint.Distance(p, a);
            double t = ((p.PreciseX - a.PreciseX) * abx + (p.PreciseY - a.PreciseY) * aby) / ab2;
            t = Math.Clamp(t, 0d, 1d);
            ScPoint projection = new(a.PreciseX + (t * abx), a.PreciseY + (t * aby), 0d);
            return ScPoint.Distance(p, projection);
        }
        /// <summary>
        /// Works on float X/Y and ignores Z; Top takes the smallest Y and Bottom the largest,
        /// following SKRect's layout. No points gives SKRect.Empty.
        /// </summary>
        protected static SKRect GetBoundingRect(params ScPoint[] points)
        {
            if (points.Length == 0) return SKRect.Empty;
            float left = points[0].X;
            float right = points[0].X;
            float top = points[0].Y;
            float bottom = points[0].Y;
            for (int index = 1; index < points.Length; index++)
            {
                ScPoint point = points[index];
                left = MathF.Min(left, point.X);
                right = MathF.Max(right, point.X);
                top = MathF.Min(top, point.Y);
                bottom = MathF.Max(bottom, point.Y);
            }
            return new SKRect(left, top, right, bottom);
        }
        /// <summary>
        /// Comparisons are inclusive, so rectangles that only share an edge count as overlapping.
        /// </summary>
        protected static bool RectsOverlap(SKRect a, SKRect b)
        {
            return a.Left <= b.Right && a.Right >= b.Left && a.Top <= b.Bottom && a.Bottom >= b.Top;
        }
        /// <summary>
        /// An endpoint inside the rectangle returns early, which covers segments lying wholly
        /// inside. Otherwise the segment must cross or touch one of the four edges.
        /// </summary>
        protected static bool SegmentIntersectsRect(ScPoint p1, ScPoint p2, SKRect rect)
        {
            if (rect.Contains(p1.X, p1.Y) || rect.Contains(p2.X, p2.Y)) return true;
            ScPoint r1 = new(rect.Left, rect.Top, 0f);
            ScPoint r2 = new(rect.Right, rect.Top, 0f);
            ScPoint r3 = new(rect.Right, rect.Bottom, 0f);
            ScPoint r4 = new(rect.Left, rect.Bottom, 0f);
            return SegmentsIntersect(p1, p2, r1, r2)
                || SegmentsIntersect(p1, p2, r2, r3)
                || SegmentsIntersect(p1, p2, r3, r4)
                || SegmentsIntersect(p1, p2, r4, r1);
        }
        /// <summary>
        /// A proper crossing needs each segment's endpoints to lie strictly on opposite sides of
        /// the other segment. Collinear or touching cases fall through to the OnSegment checks.
        /// </summary>
        private static bool SegmentsIntersect(ScPoint a, ScPoint b, ScPoint c, ScPoint d)
        {
            double d1 = Cross(c, d, a);
            double d2 = Cross(c, d, b);
            double d3 = Cross(a, b, c);
            double d4 = Cross(a, b, d);
            if (((d1 > 0d && d2 < 0d) || (d1 < 0d && d2 > 0d)) && ((d3 > 0d && d4 < 0d) || (d3 < 0d && d4 > 0d)))
            {
                return true;
            }
            if (d1 == 0d && OnSegment(c, d, a)) return true;
            if (d2 == 0d && OnSegment(c, d, b)) return true;
            if (d3 == 0d && OnSegment(a, b, c)) return true;
            if (d4 == 0d && OnSegment(a, b, d)) return true;
            return false;
        }
        /// <summary>
        /// Sign of the 2D cross product of (c − a) and (b − a): zero when c lies on the line
        /// through a and b, and the sign tells the side.
        /// </summary>
        private static double Cross(ScPoint a, ScPoint b, ScPoint c) => ((c.PreciseX - a.PreciseX) * (b.PreciseY - a.PreciseY)) - ((c.PreciseY - a.PreciseY) * (b.PreciseX - a.PreciseX));
        /// <summary>
        /// Bounding-box check only; callers use it after Cross has shown the three points are
        /// collinear.
        /// </summary>
        private static bool OnSegment(ScPoint a, ScPoint b, ScPoint c)
            => Math.Min(a.PreciseX, b.PreciseX) <= c.PreciseX && c.PreciseX <= Math.Max(a.PreciseX, b.PreciseX)
            && Math.Min(a.PreciseY, b.PreciseY) <= c.PreciseY && c.PreciseY <= Math.Max(a.PreciseY, b.PreciseY);
        protected static SKColor GetColorFromName(string? colorName, bool invertColors) => ParseColorSpec(colorName, invertColors);

        /// <summary>
        /// A leading integer followed by a space is treated as a color index. For example, "1 xyz"
        /// resolves through ResolveColorIndex(1). Other text is matched exactly and
        /// case-sensitively after trimming. Blank or unknown text falls back to the foreground
        /// color.
        /// </summary>
        internal static SKColor ParseColorSpec(string? colorName, bool invertColors)
        {
            string trimmed = string.IsNullOrWhiteSpace(colorName) ? string.Empty : colorName.Trim();
            int spaceIndex = trimmed.IndexOf(' ');
            if (spaceIndex > 0 && int.TryParse(trimmed.Substring(0, spaceIndex), NumberStyles.Integer, CultureInfo.InvariantCulture, out int colorIndex))
            {
                return ResolveColorIndex(colorIndex, invertColors);
            }
            // The foreground is white on inverted displays and black otherwise.
            SKColor foreground = invertColors ? SKColors.White : SKColors.Black;
            return trimmed switch
            {
                _ when trimmed == StringTable.bOn() || trimmed == StringTable.bhe() || trimmed == StringTable.ChC() => SKColors.Red,
                _ when trimmed == StringTable.bhF() || trimmed == StringTable.bvm() => SKColors.Yellow,
                _ when trimmed == StringTable.brH() || trimmed == StringTable.bhf() => SKColors.Green,
                _ when trimmed == StringTable.bhG() || trimmed == StringTable.bOO() => SKColors.Cyan,
                _ when trimmed == StringTable.bhg() || trimmed == StringTable.bvN() => SKColors.Blue,
                _ when trimmed == StringTable.bhH() || trimmed == StringTable.bvn() => SKColors.Magenta,
                _ when trimmed == StringTable.bvO() || trimmed == StringTable.CHW() || trimmed == StringTable.bHV() => foreground,
                _ when trimmed == StringTable.bhh() || trimmed == StringTable.bvo() => SKColors.Gray,
                _ when trimmed == StringTable.bhI() || trimmed == StringTable.bvP() => SKColors.LightGray,
                _ => foreground
            };
        }
        /// <summary>
        /// Negative indices use their absolute value, so -3 gives Lime like 3. Index 0 and values
        /// above 255 fall to the foreground color. Ranges 10–255 collapse to one color per band.
        /// </summary>
        private static SKColor ResolveColorIndex(int colorIndex, bool invertColors)
        {
            return Math.Abs(colorIndex) switch
            {
                1 => SKColors.Red,
                2 => SKColors.Yellow,
                3 => SKColors.Lime,
                4 => SKColors.Cyan,
                5 => SKColors.Blue,
                6 => SKColors.Magenta,
                7 => invertColors ? SKColors.White : SKColors.Black,
                8 => SKColors.Gray,
                9 => SKColors.LightGray,
                >= 10 and <= 19 => SKColors.Red,
                >= 20 and <= 29 => SKColors.Orange,
                >= 30 and <= 49 => SKColors.Yellow,
                >= 50 and <= 79 => SKColors.Lime,
                >= 80 and <= 129 => SKColors.Green,
                >= 130 and <= 169 => SKColors.Cyan,
                >= 170 and <= 199 => SKColors.Blue,
                >= 200 and <= 239 => SKColors.Magenta,
                >= 240 and <= 249 => SKColors.Gray,
                >= 250 and <= 255 => SKColors.LightGray,
                _ => invertColors ? SKColors.White : SKColors.Black
            };
        }
        /// <summary>
        /// A resolver, when installed, overrides ColorName entirely.
        /// </summary>
        protected SKColor ResolveDrawColor(bool invertColors)
        {
            return _colorResolver?.Invoke(this, invertColors) ?? ParseColorSpec(ColorName, invertColors);
        }
        /// <summary>
        /// Takes the first 8 characters of the Guid string, strips leading zeros and upper-cases
        /// the rest: a Guid starting "0a1b2c3d" yields "A1B2C3D". An empty Guid is replaced by a
        /// new one first.
        /// </summary>
        private static string CreateHandle(Guid guid)
        {
            string source = guid == Guid.Empty ? Guid.NewGuid().ToString() : guid.ToString();
            string handle = source.Substring(0, Math.Min(source.Length, 8));
            return handle.TrimStart('0').ToUpperInvariant();
        }
        /// <summary>
        /// Unlike DistanceToSegment, t is not clamped, so the reflection is across the infinite
        /// line through a and b. The result is 2 × projection − p with Z kept: axis (0,0)–(1,0)
        /// maps (2,3) to (2,−3). A degenerate axis returns p unchanged.
        /// </summary>
        protected static ScPoint ReflectPoint(ScPoint p, ScPoint a, ScPoint b)
        {
            double abx = b.PreciseX - a.PreciseX;
            double aby = b.PreciseY - a.PreciseY;
            double ab2 = (abx * abx) + (aby * aby);
            if (ab2 == 0d) return p;
            double t = ((p.PreciseX - a.PreciseX) * abx + (p.PreciseY - a.PreciseY) * aby) / ab2;
            ScPoint projection = new ScPoint(a.PreciseX + (t * abx), a.PreciseY + (t * aby), 0d);
            return new ScPoint(
                (2d * projection.PreciseX) - p.PreciseX,
                (2d * projection.PreciseY) - p.PreciseY,
                p.PreciseZ);
        }
    }
}
