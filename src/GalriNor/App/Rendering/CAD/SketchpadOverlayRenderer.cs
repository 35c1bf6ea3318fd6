/*
 * Renders sketchpad annotations (strokes, arrows, lines, ovals, rectangles and text notes) in
 * screen space over the CAD canvas. Draw records all committed items into one SKPicture and
 * replays it until the sketchpad's item or layer versions, the zoom, the pan or the dark-canvas
 * flag change. Between rebuilds the stroke path cache keeps each stroke's smoothed path. The
 * in-progress preview item is drawn live on every call and never recorded. DrawItem dispatches
 * each item by its runtime type, and DrawStroke chooses a rendering style from the stroke kind,
 * the style string and the pen pressure.
 */
using CadImport;
using CadUndoCommands;
using Collections;
using Localization;
using SkiaSharp;
using Strokes;
using GalriNor.App.CAD.Entities;
using SketchStrokeKind = GalriNor.App.CAD.Sketching.SketchStrokeKind;

namespace GalriNor.App.Rendering.CAD;

/// <summary>Draws sketchpad annotations onto the drawing's SkiaSharp canvas.</summary>
public sealed class SketchpadOverlayRenderer : IDisposable
{
	/// <summary>
	/// One stroke's screen-space path plus the geometry version and viewport it was built for; it
	/// can be reused only while all four still match.
	/// </summary>
	private sealed record CachedStrokePath(
		SKPath Path,
		int GeometryVersion,
		float Zoom,
		float PanX,
		float PanY);

	/// <summary>
	/// Everything the recorded picture depends on. Record-struct equality compares every field, so
	/// any change in versions, viewport or theme forces a rebuild.
	/// </summary>
	private readonly record struct SketchpadCacheKey(
		long ItemsVersion,
		long LayerRenderVersion,
		float Zoom,
		float PanX,
		float PanY,
		bool IsDarkCanvas);

	/// <summary>
	/// Keyed by item id. This class owns the paths: they are disposed when replaced, when their
	/// item disappears from the sketchpad, and in Dispose.
	/// </summary>
	private readonly Dictionary<Guid, CachedStrokePath> _strokePathCache = [];
	private readonly SKPaint _continuousPaint = CreatePaint();
	/// <summary>
	/// Scratch path reused for preview strokes only. It is reset on each use, so it must never be
	/// stored in the cache.
	/// </summary>
	private readonly SKPath _continuousPath = new();
	private SKPicture? _cachedPicture;
	private SketchpadCacheKey? _cachedKey;

	public void Draw(SKCanvas canvas, CadDrawing renderer, bool isDark)
	{
		SketchpadCacheKey key = new(
			renderer.Sketchpad.ItemsVersion,
			renderer.Sketchpad.LayerRenderVersion,
			renderer.Viewport.ZoomScale,
			renderer.Viewport.PanX,
			renderer.Viewport.PanY,
			isDark);
		// A null key or any differing field triggers the rebuild; otherwise the previous picture
		// is replayed with no per-item work.
		if (_cachedPicture is null || _cachedKey != key)
		{
			BuildPictureUncached(renderer, isDark);
			_cachedKey = key;
		}

		if (_cachedPicture is not null)
		{
			canvas.DrawPicture(_cachedPicture);
		}

		// The preview goes through the shared paint and path, so redrawing it every frame
		// allocates nothing. Because it is never recorded, the picture need not be rebuilt while
		// it changes.
		CanvasItem? preview = renderer.Sketchpad.ActivePreview;
		if (preview is not null)
		{
			// ApplyStyle resets colour, width and stroke style, which undoes any changes made to
			// the shared paint by the previous frame's DrawItem call.
			ApplyStyle(_continuousPaint, preview, isDark);
			DrawItem(canvas, renderer, preview, _continuousPaint, drawingCache: false);
		}
	}

	public void Dispose()
	{
		_continuousPaint.Dispose();
		_continuousPath.Dispose();
		_cachedPicture?.Dispose();
		_cachedPicture = null;
		foreach (CachedStrokePath cached in _strokePathCache.Values)
		{
			cached.Path.Dispose();
		}

		_strokePathCache.Clear();
	}

	private void BuildPictureUncached(CadDrawing renderer, bool isDark)
	{
		using SKPictureRecorder recorder = new();
		// The recording bounds are fixed; anything drawn goes into this recorder's canvas and not
		// onto the screen.
		SKCanvas canvas = recorder.BeginRecording(SKRect.Create(0, 0, 100000, 100000));
		// ToDictionary throws if two layers share an id.
		Dictionary<Guid, CanvasLayer> layerById = renderer.Sketchpad.Layers.ToDictionary(layer => layer.Id);
		// Sorts by layer ZOrder, then by original list position so order within a layer is stable;
		// items whose layer id is unknown sort last (int.MaxValue) and are still drawn.
		IEnumerable<CanvasItem> orderedItems = renderer.Sketchpad.Items
			.Select((item, seq) => (item, seq))
			.OrderBy(pair => layerById.TryGetValue(pair.item.LayerId, out CanvasLayer? layer) ? layer.ZOrder : int.MaxValue)
			.ThenBy(pair => pair.seq)
			.Select(pair => pair.item);

		HashSet<Guid> seenIds = [];
		foreach (CanvasItem item in orderedItems)
		{
			// Recorded before the visibility check so hidden items keep their cached paths and are
			// not pruned below.
			seenIds.Add(item.Id);
			// Skip items on hidden layers.
			if (layerById.TryGetValue(item.LayerId, out CanvasLayer? layer) && !layer.IsVisible)
			{
				continue;
			}

			using SKPaint paint = CreatePaint(item, isDark);
			DrawItem(canvas, renderer, item, paint, drawingCache: true);
		}

		// Prunes cache entries whose item no longer exists; ToArray snapshots the keys so removal
		// during the loop is allowed.
		foreach (Guid cachedId in _strokePathCache.Keys.ToArray())
		{
			if (!seenIds.Contains(cachedId))
			{
				_strokePathCache[cachedId].Path.Dispose();
				_strokePathCache.Remove(cachedId);
			}
		}

		// The old picture is disposed only after the new recording is finished.
		_cachedPicture?.Dispose();
		_cachedPicture = recorder.EndRecording();
	}

	private void DrawItem(SKCanvas canvas, CadDrawing renderer, CanvasItem item, SKPaint paint, bool drawingCache)
	{
		// Checked once here so every Draw* method can read Points[0] safely.
		if (item.Points.Count == 0)
		{
			return;
		}

		switch (item)
		{
			case StrokeItem:
				DrawStroke(canvas, renderer, item, paint, drawingCache);
				break;
			case VariantItemTwo:
				DrawArrow(canvas, renderer, item, paint);
				break;
			case VariantItemOne:
				DrawLine(canvas, renderer, item, paint);
				break;
			case VariantItemThree:
				DrawOval(canvas, renderer, item, paint);
				break;
			case VariantItemFour:
				DrawRectangle(canvas, renderer, item, paint);
				break;
			case VariantItemFive:
				DrawTextNote(canvas, renderer, item, paint);
				break;
		}
	}

	private static SKPaint CreatePaint()
	{
		return new SKPaint
		{
			IsAntialias = true,
			Style = SKPaintStyle.Stroke,
			StrokeCap = SKStrokeCap.Round,
			StrokeJoin = SKStrokeJoin.Round
		};
	}

	private static SKPaint CreatePaint(CanvasItem item, bool isDark)
	{
		SKPaint paint = CreatePaint();
		ApplyStyle(paint, item, isDark);
		return paint;
	}

	private static void ApplyStyle(SKPaint paint, CanvasItem item, bool isDark)
	{
		// A colour that fails to parse falls back to a themed default that depends on isDark.
		SKColor color = TryParseColor(item.Color, out SKColor parsed)
			? parsed
			: ScEntity.ParseColorSpec(StringTable.bOO(), isDark);
		// Opacity is clamped to 0.05–1 so an item never becomes fully invisible; 0.5 gives 127.5,
		// which rounds to 128, and 0 gives 12.75, which rounds to 13.
		byte alpha = (byte)Math.Clamp(MathF.Round(255f * Math.Clamp(item.Opacity, 0.05f, 1f)), 0, 255);

		paint.Color = color.WithAlpha(alpha);
		paint.StrokeWidth = Math.Clamp(item.Thickness, 1f, 24f);
		paint.Style = SKPaintStyle.Stroke;
	}

	private void DrawStroke(SKCanvas canvas, CadDrawing renderer, CanvasItem stroke, SKPaint paint, bool drawingCache)
	{
		if (stroke.Points.Count < 2)
		{
			return;
		}

		// Non-StrokeItem callers are treated as freehand.
		SketchStrokeKind kind = stroke is StrokeItem strokeItem
			? strokeItem.Kind
			: SketchStrokeKind.Freehand;

		if (kind == SketchStrokeKind.Marker)
		{
			DrawMarkerStroke(canvas, renderer, stroke, paint);
			return;
		}
		if (kind == SketchStrokeKind.Calligraphy)
		{
			DrawCalligraphyStroke(canvas, renderer, stroke, paint);
			return;
		}

		// A brush-kind stroke with thickness 10 draws at 18, capped at 43.2 by the 24 clamp.
		float widthFactor = kind == SketchStrokeKind.Brush ? 1.8f : 1f;
		float lineWidth = Math.Clamp(stroke.Thickness, 1f, 24f) * widthFactor;
		// A null style falls back to a default string. Lowercasing makes the style match
		// case-insensitive.
		string style = (stroke.Style ?? StringTable.BaW()).ToLowerInvariant();

		if (style == StringTable.BaX())
		{
			DrawBrushTaperedStroke(canvas, renderer, stroke, paint.Color, lineWidth);
			return;
		}
		if (style == StringTable.Bax())
		{
			DrawCalligraphyStroke(canvas, renderer, stroke, paint.Color, lineWidth);
			return;
		}
		if (style == StringTable.BaY())
		{
			DrawChalkStroke(canvas, renderer, stroke, paint.Color, lineWidth);
			return;
		}
		if (style == StringTable.Bay() || style == StringTable.DRi())
		{
			DrawDottedStroke(canvas, renderer, stroke, paint.Color, lineWidth);
			return;
		}
		if (style == StringTable.BaZ())
		{
			DrawSketchStroke(canvas, renderer, stroke, paint.Color, lineWidth);
			return;
		}
		if (style == StringTable.Baz())
		{
			DrawMarkerStroke(canvas, renderer, stroke, paint.Color, lineWidth);
			return;
		}
		if (style == StringTable.BBA())
		{
			DrawFountainStroke(canvas, renderer, stroke, paint.Color, lineWidth);
			return;
		}

		// Reached only when no style string matched; the brush kind then widens the stroke and
		// drops alpha to 85%.
		if (kind == SketchStrokeKind.Brush)
		{
			paint.StrokeWidth = lineWidth;
			paint.Color = paint.Color.WithAlpha((byte)(paint.Color.Alpha * 0.85));
		}

		// Handwriting strokes skip pressure tapering and use the smoothed, cacheable path even
		// when pressures vary.
		bool usesStylizedInk = stroke is StrokeItem handwritingStroke &&
			handwritingStroke.IsHandwriting;

		if (!usesStylizedInk && ContainsPressureVariation(stroke))
		{
			DrawTaperedStroke(canvas, renderer, stroke, paint);
			return;
		}

		// Cached paths are used only while recording the picture, and only when the geometry
		// version and the exact zoom and pan floats equal those the path was built with.
		if (drawingCache &&
			_strokePathCache.TryGetValue(stroke.Id, out CachedStrokePath? cached) &&
			cached.GeometryVersion == stroke.GeometryVersion &&
			cached.Zoom == renderer.Viewport.ZoomScale &&
			cached.PanX == renderer.Viewport.PanX &&
			cached.PanY == renderer.Viewport.PanY)
		{
			canvas.DrawPath(cached.Path, paint);
			return;
		}

		SKPath path;
		// A new path is needed for caching because the cache takes ownership of it; the preview
		// reuses the scratch path.
		if (drawingCache)
		{
			path = new SKPath();
		}
		else
		{
			_continuousPath.Reset();
			path = _continuousPath;
		}

		BuildStrokePath(path, renderer, stroke);
		canvas.DrawPath(path, paint);

		if (drawingCache)
		{
			if (_strokePathCache.TryGetValue(stroke.Id, out CachedStrokePath? existing))
			{
				// A stale entry for the same id is disposed before it is overwritten.
				existing.Path.Dispose();
			}

			_strokePathCache[stroke.Id] = new CachedStrokePath(
				path,
				stroke.GeometryVersion,
				renderer.Viewport.ZoomScale,
				renderer.Viewport.PanX,
				renderer.Viewport.PanY);
		}
	}

	private static bool ContainsPressureVariation(CanvasItem stroke)
	{
		IReadOnlyList<float> pressures = stroke.PointPressures;
		if (pressures.Count < 2)
		{
			return false;
		}

		// Starting min at 1 and max at 0 means all-1.0 pressures give no variation, 0.95 and 1.0
		// give a 0.05 spread with min 0.95 (false), and any pressure below 0.92 counts as
		// variation.
		float min = 1f;
		float max = 0f;
		foreach (float pressure in pressures)
		{
			min = MathF.Min(min, pressure);
			max = MathF.Max(max, pressure);
		}

		return max - min > 0.08f || min < 0.92f;
	}

	private static void DrawTaperedStroke(SKCanvas canvas, CadDrawing renderer, CanvasItem stroke, SKPaint paint)
	{
		// Draw short segments whose width follows the recorded pen pressure;
		// round caps merge the short pieces.
		float baseWidth = paint.StrokeWidth;
		SKPoint previous = renderer.Viewport.WorldToScreen(stroke.Points[0]);
		for (int i = 1; i < stroke.Points.Count; i++)
		{
			SKPoint current = renderer.Viewport.WorldToScreen(stroke.Points[i]);
			// Each segment uses the mean pressure of its two ends. With base width 4, pressure 1
			// gives 4 × 1.25 = 5 and pressure 0 gives 1.4.
			float pressure = (stroke.GetPressure(i - 1) + stroke.GetPressure(i)) * 0.5f;
			paint.StrokeWidth = Math.Clamp(baseWidth * (0.35f + (pressure * 0.9f)), 0.6f, 28f);
			canvas.DrawLine(previous, current, paint);
			previous = current;
		}

		// The caller's paint is shared, so the base width is restored after the per-segment
		// changes.
		paint.StrokeWidth = baseWidth;
	}

	/// <summary>Brush ink follows a sine-shaped pen-width profile along the stroke.</summary>
	private static void DrawBrushTaperedStroke(
		SKCanvas canvas,
		CadDrawing renderer,
		CanvasItem stroke,
		SKColor color,
		float lineWidth)
	{
		List<SKPoint> points = BuildScreenPath(renderer, stroke);
		int lastIndex = points.Count - 1;
		using SKPaint paint = CreateContinuousPaint(color, lineWidth, SKBlendMode.SrcOver);
		for (int i = 1; i <= lastIndex; i++)
		{
			// t runs from 1/lastIndex to 1, so the width peaks mid-stroke. With line width 3 the
			// midpoint is sin(π/2)·6 + 0.5 = 6.5, and the last segment has sin(π) ≈ 0, giving 0.5.
			float t = i / (float)lastIndex;
			paint.StrokeWidth = MathF.Max((MathF.Sin(t * MathF.PI) * 2f * lineWidth) + 0.5f, 0.3f);
			canvas.DrawLine(points[i - 1], points[i], paint);
		}
	}

	private static void DrawCalligraphyStroke(
		SKCanvas canvas,
		CadDrawing renderer,
		CanvasItem stroke,
		SKColor color,
		float lineWidth)
	{
		List<SKPoint> points = BuildScreenPath(renderer, stroke);
		// Seeded from the item id, so the same stroke gets the same jitter on every rebuild
		// instead of shimmering.
		Random random = CreateRandom(stroke);
		using SKPaint inkPaint = CreateContinuousPaint(color, lineWidth, SKBlendMode.SrcOver);
		using SKPaint softenedPaint = CreateContinuousPaint(color.WithAlpha((byte)(color.Alpha * 0.3)), lineWidth, SKBlendMode.SrcOver);
		for (int i = 1; i < points.Count; i++)
		{
			canvas.DrawLine(
				Jitter(points[i - 1], random, strength: 1f),
				Jitter(points[i], random, strength: 1f),
				inkPaint);
			// About 30% of segments get a second, softer jittered pass at 30% alpha.
			if (random.NextDouble() < 0.3)
			{
				canvas.DrawLine(
					Jitter(points[i - 1], random, strength: 1f),
					Jitter(points[i], random, strength: 1f),
					softenedPaint);
			}
		}
	}

	private static void DrawFountainStroke(
		SKCanvas canvas,
		CadDrawing renderer,
		CanvasItem stroke,
		SKColor color,
		float lineWidth)
	{
		// Wider point spacing means faster pen motion, which thins the line.
		const float referenceSpacing = 30f;

		List<SKPoint> points = BuildScreenPath(renderer, stroke);
		using SKPaint paint = CreateContinuousPaint(color, lineWidth, SKBlendMode.SrcOver);
		for (int i = 1; i < points.Count; i++)
		{
			float spacing = PointDistance(points[i - 1], points[i]);
			// Spacing 15 gives 15/30 = 0.5, so half width. The thinning is capped at 0.85, so
			// spacing of 25.5 or more gives 15% of the width, never below 0.5.
			paint.StrokeWidth = MathF.Max(0.5f, lineWidth * (1f - MathF.Min(spacing / referenceSpacing, 0.85f)));
			canvas.DrawLine(points[i - 1], points[i], paint);
		}
	}

	private static void DrawDottedStroke(SKCanvas canvas, CadDrawing renderer, CanvasItem stroke, SKColor color, float lineWidth)
	{
		List<SKPoint> points = BuildScreenPath(renderer, stroke);
		Random random = CreateRandom(stroke);
		// Four overlapping jittered passes at widths 1.0, 1.3, 1.6 and 1.9 times the line width.
		// The random sequence continues across passes, so each pass wanders differently.
		for (int layer = 0; layer < 4; layer++)
		{
			// 7% of the colour alpha, floored at 1; alpha 255 gives 17.85, truncated to 17.
			byte dotAlpha = (byte)Math.Clamp(color.Alpha * 0.07f, 1f, 255f);
			using SKPaint dotPaint = CreateContinuousPaint(color.WithAlpha(dotAlpha), lineWidth * (1f + (layer * 0.3f)), SKBlendMode.SrcOver);
			using SKPath path = new();
			path.MoveTo(Jitter(points[0], random, strength: 2f));
			for (int i = 1; i < points.Count; i++)
			{
				path.LineTo(Jitter(points[i], random, strength: 2f));
			}

			canvas.DrawPath(path, dotPaint);
		}
	}

	private static void DrawSketchStroke(SKCanvas canvas, CadDrawing renderer, CanvasItem stroke, SKColor color, float lineWidth)
	{
		List<SKPoint> points = BuildScreenPath(renderer, stroke);
		Random random = CreateRandom(stroke);
		using (SKPaint sketchPaint = CreateContinuousPaint(color, MathF.Max(lineWidth * 0.4f, 0.3f), SKBlendMode.SrcOver))
		using (SKPath path = BuildSmoothedPath(points))
		{
			canvas.DrawPath(path, sketchPaint);
		}

		byte overlayAlpha = (byte)Math.Clamp(color.Alpha * 0.35f, 1f, 255f);
		using SKPaint overlayPaint = CreateContinuousPaint(color.WithAlpha(overlayAlpha), 0.7f, SKBlendMode.SrcOver);
		// Every third point gets four short strokes in random directions, 0.5 to 2 line widths
		// long, over the thin base path.
		for (int i = 0; i < points.Count; i += 3)
		{
			for (int layer = 0; layer < 4; layer++)
			{
				double angle = random.NextDouble() * Math.PI * 2d;
				float radius = lineWidth * (0.5f + ((float)random.NextDouble() * 1.5f));
				SKPoint adjusted = new(
					points[i].X + ((float)Math.Cos(angle) * radius),
					points[i].Y + ((float)Math.Sin(angle) * radius));
				canvas.DrawLine(points[i], adjusted, overlayPaint);
			}
		}
	}

	private static void DrawChalkStroke(SKCanvas canvas, CadDrawing renderer, CanvasItem stroke, SKColor color, float lineWidth)
	{
		List<SKPoint> points = BuildScreenPath(renderer, stroke);
		// Circles are stamped every dashLength along the polyline, measured across segment
		// boundaries.
		float dashLength = MathF.Max(lineWidth * 0.9f, 0.5f);
		float radius = MathF.Max(lineWidth * 0.45f, 0.3f);

		using SKPaint paint = CreateFillPaint(color);
		canvas.DrawCircle(points[0], radius, paint);
		float drawn = 0f;
		for (int i = 1; i < points.Count; i++)
		{
			SKPoint start = points[i - 1];
			SKPoint end = points[i];
			float segmentLength = PointDistance(start, end);
			// Zero-length segments are skipped so the division by segmentLength below cannot be by
			// zero.
			if (segmentLength < 0.0001f)
			{
				continue;
			}

			float offset = dashLength - drawn;
			while (offset <= segmentLength)
			{
				float t = offset / segmentLength;
				canvas.DrawCircle(
					new SKPoint(
						start.X + ((end.X - start.X) * t),
						start.Y + ((end.Y - start.Y) * t)),
					radius,
					paint);
				offset += dashLength;
			}

			// Carries the leftover distance into the next segment. With dash 2 and two segments of
			// length 3, circles land at 2, then at 1 and 3 into the second segment, which is 4 and
			// 6 overall.
			drawn = (drawn + segmentLength) % dashLength;
		}
	}

	private static void DrawMarkerStroke(SKCanvas canvas, CadDrawing renderer, CanvasItem stroke, SKColor color, float lineWidth)
	{
		using SKPath path = BuildSmoothedPath(BuildScreenPath(renderer, stroke));
		// Drawn wide and faint first, then narrower and more opaque, so the full-alpha core at
		// half width sits on top.
		foreach ((float width, float alphaFactor) in new[] { (lineWidth * 3f, 0.06f), (lineWidth * 1.5f, 0.15f), (lineWidth * 0.5f, 1f) })
		{
			byte alpha = (byte)Math.Clamp(color.Alpha * alphaFactor, 1f, 255f);
			using SKPaint paint = CreateContinuousPaint(color.WithAlpha(alpha), MathF.Max(width, 0.3f), SKBlendMode.SrcOver);
			canvas.DrawPath(path, paint);
		}
	}

	private static void DrawMarkerStroke(SKCanvas canvas, CadDrawing renderer, CanvasItem stroke, SKPaint paint)
	{
		using SKPath path = BuildSmoothedPath(BuildScreenPath(renderer, stroke));
		float lineWidth = Math.Clamp(stroke.Thickness, 1f, 24f);
		using SKPaint markerPaint = CreateContinuousPaint(paint.Color, lineWidth * 2.5f, SKBlendMode.Multiply);
		canvas.DrawPath(path, markerPaint);
	}

	/// <summary>Calligraphy pen: the line width follows the stroke direction.</summary>
	private static void DrawCalligraphyStroke(SKCanvas canvas, CadDrawing renderer, CanvasItem stroke, SKPaint paint)
	{
		List<SKPoint> points = BuildScreenPath(renderer, stroke);
		float lineWidth = Math.Clamp(stroke.Thickness, 1f, 24f);
		using SKPaint inkPaint = CreateContinuousPaint(paint.Color, lineWidth, SKBlendMode.SrcOver);
		for (int i = 1; i < points.Count; i++)
		{
			float angle = MathF.Atan2(
				points[i].Y - points[i - 1].Y,
				points[i].X - points[i - 1].X);
			// The width depends on segment direction: a horizontal segment draws at 0.6 ×
			// thickness and a vertical one at 2 × thickness, never below 0.8.
			inkPaint.StrokeWidth = MathF.Max(
				(lineWidth * (0.3f + (MathF.Abs(MathF.Sin(angle)) * 0.7f))) * 2f,
				0.8f);
			canvas.DrawLine(points[i - 1], points[i], inkPaint);
		}
	}

	private static void BuildStrokePath(SKPath path, CadDrawing renderer, CanvasItem stroke)
	{
		SKPoint first = renderer.Viewport.WorldToScreen(stroke.Points[0]);
		path.MoveTo(first);
		// Two points have no interior control point, so a straight line is drawn.
		if (stroke.Points.Count == 2)
		{
			path.LineTo(renderer.Viewport.WorldToScreen(stroke.Points[1]));
			return;
		}

		// Midpoint smoothing: each interior point is the control of a quadratic that ends halfway
		// to the next point, so consecutive curves join smoothly.
		SKPoint previousMid = first;
		for (int i = 1; i < stroke.Points.Count - 1; i++)
		{
			SKPoint control = renderer.Viewport.WorldToScreen(stroke.Points[i]);
			SKPoint next = renderer.Viewport.WorldToScreen(stroke.Points[i + 1]);
			SKPoint mid = new(
				(control.X + next.X) * 0.5f,
				(control.Y + next.Y) * 0.5f);
			// A curve is drawn only if its endpoint moved more than 0.1 pixel (squared distance
			// 0.01), which drops near-duplicate points; the skipped point's control is lost.
			if (DistanceSquared(previousMid, mid) > 0.01f)
			{
				path.QuadTo(control, mid);
				previousMid = mid;
			}
		}

		// The path always ends exactly on the last recorded point.
		path.LineTo(renderer.Viewport.WorldToScreen(stroke.Points[^1]));
	}

	/// <summary>
	/// Same midpoint smoothing as BuildStrokePath but with no near-duplicate filtering. The caller
	/// owns and disposes the returned path; a single point yields a move and a line to itself.
	/// </summary>
	private static SKPath BuildSmoothedPath(List<SKPoint> points)
	{
		SKPath path = new();
		if (points.Count == 0)
		{
			return path;
		}

		path.MoveTo(points[0]);
		if (points.Count == 2)
		{
			path.LineTo(points[1]);
			return path;
		}

		for (int i = 1; i < points.Count - 1; i++)
		{
			SKPoint mid = new(
				(points[i].X + points[i + 1].X) * 0.5f,
				(points[i].Y + points[i + 1].Y) * 0.5f);
			path.QuadTo(points[i], mid);
		}

		path.LineTo(points[^1]);
		return path;
	}

	private static float DistanceSquared(SKPoint left, SKPoint right)
	{
		float dx = right.X - left.X;
		float dy = right.Y - left.Y;
		return (dx * dx) + (dy * dy);
	}

	private static float PointDistance(SKPoint left, SKPoint right)
	{
		return MathF.Sqrt(DistanceSquared(left, right));
	}

	private static List<SKPoint> BuildScreenPath(CadDrawing renderer, CanvasItem stroke)
	{
		List<SKPoint> points = new(stroke.Points.Count);
		foreach (ScPoint point in stroke.Points)
		{
			points.Add(renderer.Viewport.WorldToScreen(point));
		}

		return points;
	}

	private static SKPoint Jitter(SKPoint point, Random random, float strength)
	{
		// Each coordinate moves uniformly by up to strength pixels either way.
		return new SKPoint(
			point.X + (((float)random.NextDouble() * 2f) - 1f) * strength,
			point.Y + (((float)random.NextDouble() * 2f) - 1f) * strength);
	}

	private static Random CreateRandom(CanvasItem stroke)
	{
		return new Random(stroke.Id.GetHashCode());
	}

	private static SKPaint CreateContinuousPaint(SKColor color, float strokeWidth, SKBlendMode blendMode = SKBlendMode.SrcOver)
	{
		return new SKPaint
		{
			Color = color,
			IsAntialias = true,
			StrokeWidth = MathF.Max(strokeWidth, 0.1f),
			Style = SKPaintStyle.Stroke,
			StrokeCap = SKStrokeCap.Round,
			StrokeJoin = SKStrokeJoin.Round,
			BlendMode = blendMode
		};
	}

	private static SKPaint CreateFillPaint(SKColor color)
	{
		return new SKPaint
		{
			Color = color,
			IsAntialias = true,
			Style = SKPaintStyle.Fill
		};
	}

	private static void DrawArrow(SKCanvas canvas, CadDrawing renderer, CanvasItem item, SKPaint paint)
	{
		if (item.Points.Count < 2)
		{
			return;
		}

		SKPoint tail = renderer.Viewport.WorldToScreen(item.Points[0]);
		SKPoint tip = renderer.Viewport.WorldToScreen(item.Points[1]);
		canvas.DrawLine(tail, tip, paint);

		float dx = tip.X - tail.X;
		float dy = tip.Y - tail.Y;
		float length = MathF.Sqrt((dx * dx) + (dy * dy));
		// A zero-length arrow keeps its shaft but gets no head, since the direction would be
		// undefined.
		if (length < 0.001f)
		{
			return;
		}

		float ux = dx / length;
		float uy = dy / length;
		// Head length is 4 × stroke width, clamped to 10–28. For a tail at (0,0), a tip at (100,0)
		// and width 2, head = 10, so the barbs end at (90,-5.5) and (90,5.5).
		float head = Math.Clamp(paint.StrokeWidth * 4f, 10f, 28f);
		SKPoint left = new(tip.X - (ux * head) + (uy * head * 0.55f), tip.Y - (uy * head) - (ux * head * 0.55f));
		SKPoint right = new(tip.X - (ux * head) - (uy * head * 0.55f), tip.Y - (uy * head) + (ux * head * 0.55f));
		canvas.DrawLine(tip, left, paint);
		canvas.DrawLine(tip, right, paint);
	}

	private static void DrawLine(SKCanvas canvas, CadDrawing renderer, CanvasItem item, SKPaint paint)
	{
		if (item.Points.Count < 2)
		{
			return;
		}

		canvas.DrawLine(
			renderer.Viewport.WorldToScreen(item.Points[0]),
			renderer.Viewport.WorldToScreen(item.Points[1]),
			paint);
	}

	private static void DrawOval(SKCanvas canvas, CadDrawing renderer, CanvasItem item, SKPaint paint)
	{
		if (item.Points.Count < 2)
		{
			return;
		}

		SKPoint a = renderer.Viewport.WorldToScreen(item.Points[0]);
		SKPoint b = renderer.Viewport.WorldToScreen(item.Points[1]);
		// BuildRect normalises the corners, so the two points may be given in any order.
		SKRect rect = BuildRect(a, b);
		// The 25%-alpha fill is drawn before the outline so the outline stays on top.
		if (item.IsFilled)
		{
			using SKPaint fill = CreateFillPaint(paint.Color.WithAlpha((byte)(paint.Color.Alpha * 0.25)));
			canvas.DrawOval(rect, fill);
		}

		canvas.DrawOval(rect, paint);
	}

	private static void DrawRectangle(SKCanvas canvas, CadDrawing renderer, CanvasItem item, SKPaint paint)
	{
		if (item.Points.Count < 2)
		{
			return;
		}

		SKPoint a = renderer.Viewport.WorldToScreen(item.Points[0]);
		SKPoint b = renderer.Viewport.WorldToScreen(item.Points[1]);
		SKRect rect = BuildRect(a, b);
		// The fill is drawn first, as in DrawOval, so the outline covers its edge.
		if (item.IsFilled)
		{
			using SKPaint fill = CreateFillPaint(paint.Color.WithAlpha((byte)(paint.Color.Alpha * 0.25)));
			canvas.DrawRect(rect, fill);
		}

		canvas.DrawRect(rect, paint);
	}

	private static void DrawTextNote(SKCanvas canvas, CadDrawing renderer, CanvasItem item, SKPaint paint)
	{
		if (string.IsNullOrWhiteSpace(item.NoteText))
		{
			return;
		}

		SKPoint position = renderer.Viewport.WorldToScreen(item.Points[0]);
		// This changes the caller's paint. Both the per-item paint and the shared preview paint
		// are restyled by ApplyStyle before their next stroke use.
		paint.Style = SKPaintStyle.Fill;
		float modelHeight = MathF.Max(item.TextHeight, 0.001f);
		// Text height is kept in model units and scaled by zoom; height 2.5 at zoom 4 gives 10
		// pixels. Skia draws text with position as the left baseline point.
		float pixelHeight = modelHeight * renderer.Viewport.ZoomScale;
		paint.TextSize = pixelHeight;
		paint.TextAlign = SKTextAlign.Left;
		canvas.DrawText(item.NoteText, position.X, position.Y, paint);
	}

	private static SKRect BuildRect(SKPoint a, SKPoint b)
	{
		return new SKRect(
			MathF.Min(a.X, b.X),
			MathF.Min(a.Y, b.Y),
			MathF.Max(a.X, b.X),
			MathF.Max(a.Y, b.Y));
	}

	private static bool TryParseColor(string value, out SKColor color)
	{
		color = SKColors.Transparent;
		string trimmed = value.Trim();
		// Only #RRGGBB or #RRGGBBAA with hex digits are accepted; any other format makes the
		// caller use its fallback colour.
		if (!trimmed.StartsWith('#') || trimmed.Length is not (7 or 9) || !trimmed.Skip(1).All(Uri.IsHexDigit))
		{
			return false;
		}

		byte r = Convert.ToByte(trimmed.Substring(1, 2), 16);
		byte g = Convert.ToByte(trimmed.Substring(3, 2), 16);
		byte b = Convert.ToByte(trimmed.Substring(5, 2), 16);
		// Alpha is the trailing pair and defaults to opaque; "#FF000080" gives red with alpha 128.
		byte a = trimmed.Length == 9 ? Convert.ToByte(trimmed.Substring(7, 2), 16) : (byte)255;
		color = new SKColor(r, g, b, a);
		return true;
	}
}
