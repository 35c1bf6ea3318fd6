/*
 * Models one placed instance of a block definition: an insertion point, per-axis scale, a rotation
 * and per-instance attribute values. World geometry comes from flattening. Each definition entity
 * is mapped through the affine transform built from this reference's state, and the effective
 * attributes are turned into text entities and appended. The result is cached against
 * GeometryVersion. Drawing, hit testing, bounds and most grips work over that flattened list.
 * Mutators change state and then call NotifyGeometryChanged, so the list is rebuilt the next time
 * it is requested.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Collections;
using SkiaSharp;
using GalriNor.App.CAD.Models;

namespace GalriNor.App.CAD.Entities;

public sealed class ScBlockReference : ScEntity
{
	/// <summary>
	/// The definition object is shared, not copied; Clone passes the same instance to the new
	/// reference.
	/// </summary>
	private ScBlockDefinition _definition;

	private ScPoint _insertionPoint;

	/// <summary>
	/// Every assignment path in this class passes through SanitizeScale, so the magnitude stays
	/// above 0.001; Mirror records a mirror as a negated value.
	/// </summary>
	private float _scaleX;

	private float _scaleY;

	private float _rotationDegrees;

	/// <summary>
	/// Entries are cloned on the way in, and changes replace the whole list rather than editing an
	/// entry in place.
	/// </summary>
	private IReadOnlyList<ScBlockAttributeReference> _attributes;

	/// <summary>
	/// Cache of world-space child entities, valid only while _flattenedVersion equals
	/// GeometryVersion.
	/// </summary>
	private IReadOnlyList<ScEntity> _flattenedEntities;

	public ScBlockDefinition Definition
	{
		get
		{
			return _definition;
		}
		private set
		{
			_definition = value;
		}
	}

	public string BlockName => Definition.Name;

	public ScPoint InsertionPoint
	{
		get
		{
			return _insertionPoint;
		}
		private set
		{
			_insertionPoint = value;
		}
	}

	public float ScaleX
	{
		get
		{
			return _scaleX;
		}
		private set
		{
			_scaleX = value;
		}
	}

	public float ScaleY
	{
		get
		{
			return _scaleY;
		}
		private set
		{
			_scaleY = value;
		}
	}

	/// <summary>
	/// Returns ScaleX only, ignoring ScaleY, so after Mirror it is negative.
	/// </summary>
	public float ScaleFactor => ScaleX;

	public float RotationDegrees
	{
		get
		{
			return _rotationDegrees;
		}
		private set
		{
			_rotationDegrees = value;
		}
	}

	public IReadOnlyList<ScBlockAttributeReference> Attributes
	{
		get
		{
			return _attributes;
		}
		private set
		{
			_attributes = value;
		}
	}

	/// <summary>
	/// Compares magnitudes, so a mirrored reference with ScaleX -2 and ScaleY 2 still counts as
	/// uniform.
	/// </summary>
	private bool HasUniformScale => MathF.Abs(MathF.Abs(ScaleX) - MathF.Abs(ScaleY)) <= 0.0001f;

	/// <summary>
	/// Uniform-scale overload: the single scale is used for both axes.
	/// </summary>
	public ScBlockReference(ScBlockDefinition definition, ScPoint insertionPoint, float scale, float rotationDegrees, string layerName, string colorName, string lineTypeName, float lineWeight = CadLineWeight.ByLayer)
		: this(definition, insertionPoint, scale, scale, rotationDegrees, layerName, colorName, lineTypeName, lineWeight, null)
	{
	}

	public ScBlockReference(ScBlockDefinition definition, ScPoint insertionPoint, float scale, float rotationDegrees, string layerName, string colorName, string lineTypeName, float lineWeight, IEnumerable<ScBlockAttributeReference>? attributes)
		: this(definition, insertionPoint, scale, scale, rotationDegrees, layerName, colorName, lineTypeName, lineWeight, attributes)
	{
	}

	/// <summary>
	/// Main constructor; the other overloads forward to it.
	/// </summary>
	public ScBlockReference(ScBlockDefinition definition, ScPoint insertionPoint, float scaleX, float scaleY, float rotationDegrees, string layerName, string colorName, string lineTypeName, float lineWeight, IEnumerable<ScBlockAttributeReference>? attributes = null)
		: base(layerName, colorName, lineTypeName, lineWeight)
	{
		Definition = definition;
		InsertionPoint = insertionPoint;
		// Scales of magnitude 0.001 or less become 1; for example 0 becomes 1, while -0.5 is kept.
		ScaleX = SanitizeScale(scaleX);
		ScaleY = SanitizeScale(scaleY);
		RotationDegrees = rotationDegrees;
		List<ScBlockAttributeReference> list = new List<ScBlockAttributeReference>();
		// Each attribute is cloned so the caller's objects are not shared, and a null sequence
		// gives an empty list.
		list.AddRange(attributes?.Select((ScBlockAttributeReference attribute) => attribute.Clone()) ?? Array.Empty<ScBlockAttributeReference>());
		Attributes = new ListReadOnlyWrapper<ScBlockAttributeReference>(list);
	}

	/// <summary>
	/// Attributes are kept unchanged, so instance tags that are missing from the new definition
	/// stay in the list.
	/// </summary>
	public void ReplaceDefinition(ScBlockDefinition definition)
	{
		Definition = definition;
		NotifyGeometryChanged();
	}

	public override void Draw(SKCanvas canvas, Func<ScPoint, SKPoint> transform, float zoomScale, bool geometryOnly)
	{
		// The selection flag is pushed onto the cached children, and it stays set on them after
		// drawing.
		IReadOnlyList<ScEntity> readOnlyList = GetFlattenedEntities();
		CadRenderDiagnostics.BlockRenderCount++;
		for (int i = 0; i < readOnlyList.Count; i++)
		{
			ScEntity scEntity = readOnlyList[i];
			scEntity.IsSelected = IsSelected;
			scEntity.Draw(canvas, transform, zoomScale, geometryOnly);
		}
	}

	public override bool HitTest(ScPoint worldPoint, float tolerance)
	{
		// The square of half-width tolerance is a cheap bounds reject before the exact child test;
		// the method returns on the first child that hits.
		SKRect sKRect = new SKRect(worldPoint.X - tolerance, worldPoint.Y - tolerance, worldPoint.X + tolerance, worldPoint.Y + tolerance);
		IReadOnlyList<ScEntity> readOnlyList = GetFlattenedEntities();
		for (int i = 0; i < readOnlyList.Count; i++)
		{
			ScEntity scEntity = readOnlyList[i];
			if (scEntity.OverlapsRect(sKRect) && scEntity.HitTest(worldPoint, tolerance))
			{
				return true;
			}
		}
		return false;
	}

	/// <summary>
	/// Takes the minimum over children whose bounds overlap the tolerance square; it is positive
	/// infinity when none overlap, including for an empty block.
	/// </summary>
	public override float GetHitDistance(ScPoint worldPoint, float tolerance)
	{
		float num = float.PositiveInfinity;
		SKRect sKRect = new SKRect(worldPoint.X - tolerance, worldPoint.Y - tolerance, worldPoint.X + tolerance, worldPoint.Y + tolerance);
		IReadOnlyList<ScEntity> readOnlyList = GetFlattenedEntities();
		for (int i = 0; i < readOnlyList.Count; i++)
		{
			ScEntity scEntity = readOnlyList[i];
			if (scEntity.OverlapsRect(sKRect))
			{
				float num2 = scEntity.GetHitDistance(worldPoint, tolerance);
				if (num2 < num)
				{
					num = num2;
				}
			}
		}
		return num;
	}

	public override IEnumerable<ScPoint> GetPoints()
	{
		// Snap points follow nested block references down to 8 levels.
		return GetSnapPointsWithDepth(8);
	}

	/// <summary>
	/// Grips come in this order: the position grip first; then, for each visible effective
	/// attribute i, an AttributePoint grip with index i; then, for multiline text attributes, their
	/// corner grips 1 and 2 with encoded indices. These are the same indices that MoveGrip passes
	/// back.
	/// </summary>
	public override IEnumerable<CadGripPoint> GetGripPoints()
	{
		yield return new CadGripPoint(Id, this, CadGripKind.Position, 0, InsertionPoint);
		AffineTransform transform = CreateTransform();
		IReadOnlyList<EffectiveAttributeReference> references = GetEffectiveAttributes(includeHidden: false);
		for (int i = 0; i < references.Count; i++)
		{
			EffectiveAttributeReference effectiveAttributeReference = references[i];
			// Attribute positions are stored in definition-local coordinates, so they are mapped
			// to world space here.
			yield return new CadGripPoint(Id, this, CadGripKind.AttributePoint, i, transform.TransformPoint(effectiveAttributeReference.Attribute.Position));
			if (!(effectiveAttributeReference.Attribute.ToText() is ScMText scMText))
			{
				continue;
			}
			foreach (CadGripPoint localGrip in from item in scMText.GetGripPoints()
				where item.GripType == CadGripKind.Corner && item.Index is >= 1 and <= 2
				select item)
			{
				// For example, attribute 3 with corner 2 is encoded as 32.
				yield return new CadGripPoint(Id, this, CadGripKind.VertexPoint, EncodeAttributeVertexGrip(i, localGrip.Index), transform.TransformPoint(localGrip.WorldPoint));
			}
		}
	}

	/// <summary>
	/// Grips of any other kind are ignored.
	/// </summary>
	public override void MoveGrip(CadGripPoint grip, ScPoint newPoint)
	{
		if (grip.GripType == CadGripKind.Position)
		{
			InsertionPoint = newPoint;
			NotifyGeometryChanged();
		}
		else if (grip.GripType == CadGripKind.AttributePoint)
		{
			SetAttributePosition(grip.Index, newPoint);
		}
		else if (grip.GripType == CadGripKind.VertexPoint)
		{
			SetAttributeVertexPoint(grip.Index, newPoint);
		}
	}

	/// <summary>
	/// When neither the instance nor the definition has attributes, the four corners of the
	/// definition's local bounds are transformed, which avoids flattening. Otherwise the cached
	/// bounds of the flattened children are united.
	/// </summary>
	public override SKRect GetBounds()
	{
		if (Attributes.Count == 0 && Definition.AttributeDefinitions.Count == 0)
		{
			return TransformBounds(Definition.GetBounds());
		}
		IReadOnlyList<ScEntity> readOnlyList = GetFlattenedEntities();
		if (readOnlyList.Count == 0)
		{
			// With nothing to bound, the result is a zero-size rectangle at the insertion point.
			return new SKRect(InsertionPoint.X, InsertionPoint.Y, InsertionPoint.X, InsertionPoint.Y);
		}
		SKRect bounds = readOnlyList[0].GetCachedBounds();
		for (int i = 1; i < readOnlyList.Count; i++)
		{
			bounds.Union(readOnlyList[i].GetCachedBounds());
		}
		return bounds;
	}

	/// <summary>
	/// Transforms the four corners and takes their axis-aligned box. Under rotation this box can be
	/// looser than the geometry: local 0..1 square rotated 45 degrees gives x from -0.707 to 0.707
	/// and y from 0 to 1.414.
	/// </summary>
	private SKRect TransformBounds(SKRect localBounds)
	{
		if (localBounds.IsEmpty)
		{
			return new SKRect(InsertionPoint.X, InsertionPoint.Y, InsertionPoint.X, InsertionPoint.Y);
		}
		AffineTransform blockTransform = CreateTransform();
		ScPoint p = blockTransform.TransformPoint(new ScPoint(localBounds.Left, localBounds.Top, 0f));
		ScPoint p2 = blockTransform.TransformPoint(new ScPoint(localBounds.Right, localBounds.Top, 0f));
		ScPoint p3 = blockTransform.TransformPoint(new ScPoint(localBounds.Right, localBounds.Bottom, 0f));
		ScPoint p4 = blockTransform.TransformPoint(new ScPoint(localBounds.Left, localBounds.Bottom, 0f));
		float num = MathF.Min(MathF.Min(p.X, p2.X), MathF.Min(p3.X, p4.X));
		float num2 = MathF.Min(MathF.Min(p.Y, p2.Y), MathF.Min(p3.Y, p4.Y));
		float num3 = MathF.Max(MathF.Max(p.X, p2.X), MathF.Max(p3.X, p4.X));
		float num4 = MathF.Max(MathF.Max(p.Y, p2.Y), MathF.Max(p3.Y, p4.Y));
		return new SKRect(num, num2, num3, num4);
	}

	public override ScEntity Clone()
	{
		// The constructor clones the attributes again, so the copy does not share them.
		ScBlockReference scBlockReference = new ScBlockReference(Definition, InsertionPoint, ScaleX, ScaleY, RotationDegrees, LayerName, ColorName, LineTypeName, LineWeight, Attributes);
		CopyStateTo(scBlockReference);
		return scBlockReference;
	}

	public override void Translate(float deltaX, float deltaY)
	{
		// The float overload forwards to the double overload.
		Translate((double)deltaX, (double)deltaY);
	}

	public override void Translate(double deltaX, double deltaY)
	{
		InsertionPoint = InsertionPoint.Translate(deltaX, deltaY);
		NotifyGeometryChanged();
	}

	/// <summary>
	/// The insertion point orbits the center and the angle accumulates without normalisation, so it
	/// can pass 360.
	/// </summary>
	public override void RotateAbout(ScPoint center, float degrees)
	{
		InsertionPoint = InsertionPoint.RotateAround(center, degrees);
		RotationDegrees += degrees;
		NotifyGeometryChanged();
	}

	public override void ScaleAbout(ScPoint center, float scalar)
	{
		ScaleAbout(center, (double)scalar);
	}

	/// <summary>
	/// A product of magnitude 0.001 or less resets to 1. For example, ScaleX 1 times 0.0005 gives 1
	/// rather than a collapsed scale.
	/// </summary>
	public override void ScaleAbout(ScPoint center, double scalar)
	{
		InsertionPoint = InsertionPoint.ScaleAround(center, scalar);
		ScaleX = SanitizeScale(ScaleX * scalar);
		ScaleY = SanitizeScale(ScaleY * scalar);
		NotifyGeometryChanged();
	}

	public void SetScale(double scaleX, double scaleY)
	{
		ScaleX = SanitizeScale(scaleX);
		ScaleY = SanitizeScale(scaleY);
		NotifyGeometryChanged();
	}

	/// <summary>
	/// Sets all four values with a single change notification.
	/// </summary>
	public void SetTransform(ScPoint insertionPoint, double scaleX, double scaleY, double rotationDegrees)
	{
		InsertionPoint = insertionPoint;
		ScaleX = SanitizeScale(scaleX);
		ScaleY = SanitizeScale(scaleY);
		RotationDegrees = (float)rotationDegrees;
		NotifyGeometryChanged();
	}

	/// <summary>
	/// Input entries are cloned; a null sequence throws from Select.
	/// </summary>
	public void SetAttributes(IEnumerable<ScBlockAttributeReference> attributes)
	{
		List<ScBlockAttributeReference> list = new List<ScBlockAttributeReference>();
		list.AddRange(attributes.Select((ScBlockAttributeReference attribute) => attribute.Clone()));
		Attributes = new ListReadOnlyWrapper<ScBlockAttributeReference>(list);
		NotifyGeometryChanged();
	}

	public bool SetAttributeValue(int attributeIndex, string newValue)
	{
		// Returns true only when the value was actually changed.
		return SetAttributeValues(new Dictionary<int, string> { [attributeIndex] = newValue }) > 0;
	}

	/// <summary>
	/// Keys index the visible effective attribute list, the same numbering the grips use. That list
	/// is captured once before the loop, so appended overrides do not shift later keys. Sorting the
	/// keys fixes the order in which overrides are appended. Example: no instance attributes and
	/// definition tags A and B, both visible; the key 1 maps to B, which is appended as the first
	/// instance attribute, and the method returns 1.
	/// </summary>
	public int SetAttributeValues(IReadOnlyDictionary<int, string> valuesByAttributeIndex)
	{
		if (valuesByAttributeIndex.Count == 0)
		{
			return 0;
		}
		IReadOnlyList<EffectiveAttributeReference> effectiveAttributes = GetEffectiveAttributes(includeHidden: false);
		List<ScBlockAttributeReference> list = Attributes.Select((ScBlockAttributeReference attribute) => attribute.Clone()).ToList();
		int num = 0;
		foreach (KeyValuePair<int, string> item in from pair in valuesByAttributeIndex
			orderby pair.Key
			select pair)
		{
			var (num2, newValue) = (item.Key, item.Value);
			// Out-of-range keys are skipped and not counted.
			if (num2 < 0 || num2 >= effectiveAttributes.Count)
			{
				continue;
			}
			EffectiveAttributeReference effectiveAttributeReference = effectiveAttributes[num2];
			// An ordinally equal value is not a change and is not counted.
			if (effectiveAttributeReference.Attribute.Value.Equals(newValue, StringComparison.Ordinal))
			{
				continue;
			}
			ScBlockAttributeReference scBlockAttributeReference = effectiveAttributeReference.Attribute.WithValue(newValue);
			// Instance-backed entries are replaced in place; entries that come only from the
			// definition are appended as new overrides.
			if (effectiveAttributeReference.AttributeIndex is int num3 && num3 >= 0 && num3 < list.Count)
			{
				list[num3] = scBlockAttributeReference;
			}
			else
			{
				list.Add(scBlockAttributeReference);
			}
			num++;
		}
		// The list and the notification change only when at least one value changed.
		if (num > 0)
		{
			Attributes = list;
			NotifyGeometryChanged();
		}
		return num;
	}

	/// <summary>
	/// Checks visible instance attributes first, then falls back to visible, non-constant
	/// definition attributes, without checking whether their tags are overridden.
	/// </summary>
	public bool HasAttributes()
	{
		if (!Attributes.Any((ScBlockAttributeReference attribute) => attribute.IsVisible))
		{
			return Definition.AttributeDefinitions.Any((ScBlockAttributeDefinition definition) => definition.IsVisible && !definition.IsConstant);
		}
		return true;
	}

	/// <summary>Copies of the effective attributes; the same as CopyEffectiveAttributes.</summary>
	public IReadOnlyList<ScBlockAttributeReference> GetAttributes(bool includeConstants = false) => CopyEffectiveAttributes(includeConstants);

	public IReadOnlyList<ScBlockAttributeReference> GetAttributeReferences(bool includeHidden = false) => CopyEffectiveAttributes(includeHidden);

	/// <summary>
	/// Returns clones, so callers cannot change this reference's attributes through the result.
	/// </summary>
	public IReadOnlyList<ScBlockAttributeReference> CopyEffectiveAttributes(bool includeHidden = false)
	{
		List<ScBlockAttributeReference> list = new List<ScBlockAttributeReference>();
		list.AddRange(GetEffectiveAttributes(includeHidden).Select((EffectiveAttributeReference item) => item.Attribute.Clone()));
		return new ListReadOnlyWrapper<ScBlockAttributeReference>(list);
	}

	public override void Mirror(ScPoint start, ScPoint end)
	{
		InsertionPoint = ReflectPoint(InsertionPoint, start, end);
		// The mirror is recorded as a negated ScaleX, with the rotation adjusted for the mirror
		// line's direction.
		double num = Math.Atan2(end.PreciseY - start.PreciseY, end.PreciseX - start.PreciseX) * 180.0 / Math.PI;
		// Example: for a mirror line along the x axis (0 degrees), a rotation of 30 becomes 2*0 -
		// 30 + 180 = 150.
		RotationDegrees = (float)(2.0 * num - RotationDegrees + 180.0);
		ScaleX = 0f - ScaleX;
		NotifyGeometryChanged();
	}

	public IReadOnlyList<ScEntity> GetEntities()
	{
		// Alias of GetFlattenedEntities.
		return GetFlattenedEntities();
	}

	/// <summary>
	/// Returns the cached list itself, so callers share its entities with Draw and hit testing.
	/// </summary>
	public IReadOnlyList<ScEntity> GetFlattenedEntities()
	{
		if (_flattenedEntities != null && _flattenedVersion == GeometryVersion)
		{
			return _flattenedEntities;
		}
		List<ScEntity> list = new List<ScEntity>();
		AffineTransform transform = CreateTransform();
		foreach (ScEntity entity in Definition.Entities)
		{
			AppendFlattenedEntity(list, entity, transform);
		}
		// Attribute texts come after the definition geometry, so they are drawn over it.
		foreach (ScEntity item in CreateAttributeEntities())
		{
			list.Add(item);
		}
		_flattenedEntities = list;
		_flattenedVersion = GeometryVersion;
		return list;
	}

	/// <summary>
	/// Drops the cache so the next GetFlattenedEntities call rebuilds it.
	/// </summary>
	protected override void OnGeometryUpdated()
	{
		_flattenedEntities = null;
		_flattenedVersion = -1L;
	}

	/// <summary>
	/// -1 marks the cache as not built.
	/// </summary>
	private long _flattenedVersion = -1L;

	/// <summary>
	/// The insertion point comes first, followed by the definition's points mapped into world
	/// space.
	/// </summary>
	public IEnumerable<ScPoint> GetSnapPointsWithDepth(int maxDepth = 8)
	{
		yield return InsertionPoint;
		foreach (ScPoint innerSnap in EnumerateSnapPoints(Definition, CreateTransform(), 0, maxDepth))
		{
			yield return innerSnap;
		}
	}

	public AffineTransform CreateTransform()
	{
		// A new transform is built from the current insertion point, scale and rotation on every
		// call.
		return AffineTransform.FromBlockReference(this);
	}

	public int GetDefinitionEntityCount()
	{
		return Definition.Entities.Count;
	}

	/// <summary>
	/// Counts visible instance attributes plus visible definition attributes whose tag no instance
	/// attribute uses.
	/// </summary>
	public int GetVisibleAttributeCount()
	{
		return Attributes.Count((ScBlockAttributeReference attribute) => attribute.IsVisible) + Definition.AttributeDefinitions.Count(IsVisibleConstantAttribute);
	}

	/// <summary>
	/// A nested reference contributes its own flattened children, which are in this definition's
	/// local space; they are then mapped through this transform. Other entities are transformed
	/// copies, so the definition's entities are never modified.
	/// </summary>
	private void AppendFlattenedEntity(List<ScEntity> flattened, ScEntity entity, AffineTransform transform)
	{
		if (entity is ScBlockReference scBlockReference)
		{
			foreach (ScEntity item in scBlockReference.GetFlattenedEntities())
			{
				AppendFlattenedEntity(flattened, item, transform);
			}
			return;
		}
		ScEntity scEntity = TransformEntity(entity, transform);
		scEntity.ResetIdentity();
		// Layer and color fallback is applied after the transform, to the copy.
		ApplyColorFallback(scEntity);
		flattened.Add(scEntity);
	}

	/// <summary>
	/// A nested reference within the depth limit yields its insertion point, then recurses with its
	/// transform combined with the parent's. Past the limit it is treated like any other entity and
	/// its own GetPoints is used.
	/// </summary>
	private static IEnumerable<ScPoint> EnumerateSnapPoints(ScBlockDefinition definition, AffineTransform transform, int nestingDepth, int maxDepth)
	{
		foreach (ScEntity entity in definition.Entities)
		{
			if (entity is ScBlockReference scBlockReference && nestingDepth < maxDepth)
			{
				AffineTransform transform2 = scBlockReference.CreateTransform().Multiply(transform);
				yield return transform.TransformPoint(scBlockReference.InsertionPoint);
				foreach (ScPoint innerSnap in EnumerateSnapPoints(scBlockReference.Definition, transform2, nestingDepth + 1, maxDepth))
				{
					yield return innerSnap;
				}
				continue;
			}
			foreach (ScPoint innerSnap2 in entity.GetPoints())
			{
				yield return transform.TransformPoint(innerSnap2);
			}
		}
	}

	/// <summary>
	/// Entities on layer "0" take this reference's layer, and ByBlock or BlockColor colors take its
	/// color; line type and weight are left unchanged.
	/// </summary>
	private void ApplyColorFallback(ScEntity entity)
	{
		string layerName = (entity.LayerName.Equals("0", StringComparison.OrdinalIgnoreCase) ? LayerName : entity.LayerName);
		string colorName = (IsByBlockColor(entity.ColorName) ? ColorName : entity.ColorName);
		entity.SetProperties(layerName, colorName, entity.LineTypeName, entity.LineWeight);
	}

	private static bool IsByBlockColor(string colorName)
	{
		if (!colorName.Equals("ByBlock", StringComparison.OrdinalIgnoreCase))
		{
			return colorName.Equals("BlockColor", StringComparison.OrdinalIgnoreCase);
		}
		return true;
	}

	/// <summary>
	/// num averages the two scale magnitudes, for example |2| and |-4| give 3. It scales polyline
	/// widths and the nested and fallback cases, which cannot carry per-axis scale.
	/// </summary>
	private ScEntity TransformEntity(ScEntity source, AffineTransform blockTransform)
	{
		float num = (MathF.Abs(ScaleX) + MathF.Abs(ScaleY)) / 2f;
		switch (source)
		{
		case ScLine line:
		{
			ScPoint start = blockTransform.TransformPoint(line.Start);
			ScPoint end = blockTransform.TransformPoint(line.End);
			return CopyEntityMetadata(source, new ScLine(start, end, line.LayerName, line.ColorName, line.LineTypeName, line.LineWeight));
		}
		case ScLeader leader:
		{
			List<ScPoint> list = new List<ScPoint>();
			list.AddRange(leader.Vertices.Select((ScPoint point) => blockTransform.TransformPoint(point)));
			IReadOnlyList<ScPoint> vertices = new ListReadOnlyWrapper<ScPoint>(list);
			// The arrow is scaled along the direction of the first segment, so the leader needs at
			// least two vertices.
			double num3 = leader.Vertices[1].PreciseY - leader.Vertices[0].PreciseY;
			double num4 = leader.Vertices[1].PreciseX - leader.Vertices[0].PreciseX;
			double rotationDegrees = Math.Atan2(num3, num4) * 180.0 / Math.PI;
			double arrowSize = Math.Max((double)leader.ArrowSize * blockTransform.TransformScale(rotationDegrees), 0.001);
			return CopyEntityMetadata(source, new ScLeader(vertices, (float)arrowSize, leader.LayerName, leader.ColorName, leader.LineTypeName, leader.LineWeight));
		}
		case ScPolyline polyline:
			// Under non-uniform scale, bulged segments would not stay circular, so they are
			// sampled into straight points and the bulges are dropped.
			if (!HasUniformScale && polyline.Bulges.Any((float bulge) => Math.Abs(bulge) > 1E-06f))
			{
				return CopyEntityMetadata(source, new ScPolyline(GetCenterlinePoints(polyline).Select((ScPoint point) => blockTransform.TransformPoint(point)), polyline.LayerName, polyline.ColorName, polyline.LineTypeName, polyline.LineWeight, polyline.IsClosed, polyline.ConstantWidth * num, polyline.SegmentWidths.Select((float width) => width * num), null));
			}
			// Uniform or bulge-free: the vertices are mapped directly and the bulge signs are
			// fixed by TransformBulges.
			return CopyEntityMetadata(source, new ScPolyline(polyline.Vertices.Select((ScPoint point) => blockTransform.TransformPoint(point)), polyline.LayerName, polyline.ColorName, polyline.LineTypeName, polyline.LineWeight, polyline.IsClosed, polyline.ConstantWidth * num, polyline.SegmentWidths.Select((float width) => width * num), TransformBulges(polyline.Bulges)));
		case ScCircle circle:
			// With unequal scales a circle becomes an ellipse with radii along the reference's x
			// and y axes, at the reference's rotation.
			if (HasUniformScale)
			{
				return CopyEntityMetadata(source, new ScCircle(blockTransform.TransformPoint(circle.Center), circle.Radius * MathF.Abs(ScaleX), circle.LayerName, circle.ColorName, circle.LineTypeName, circle.LineWeight));
			}
			return CopyEntityMetadata(source, new ScEllipse(blockTransform.TransformPoint(circle.Center), circle.Radius * MathF.Abs(ScaleX), circle.Radius * MathF.Abs(ScaleY), RotationDegrees, circle.LayerName, circle.ColorName, circle.LineTypeName, circle.LineWeight));
		case ScArc arc:
		{
			if (HasUniformScale)
			{
				ScPoint center = blockTransform.TransformPoint(arc.Center);
				float radius = arc.Radius * MathF.Abs(ScaleX);
				float startAngleDegrees = arc.StartAngleDegrees + RotationDegrees;
				// A single mirrored axis reverses the sweep direction, so the start is reflected
				// instead. Example: start 10, sweep 30, ScaleX -1 and rotation 0 give 180-10-30 =
				// 140, covering 140..170, which is 10..40 reflected across the y axis.
				if (ScaleX * ScaleY < 0f)
				{
					startAngleDegrees = (ScaleX < 0f ? 180f : 0f) - arc.StartAngleDegrees - arc.SweepAngleDegrees + RotationDegrees;
				}
				return CopyEntityMetadata(source, new ScArc(center, radius, startAngleDegrees, arc.SweepAngleDegrees, arc.LayerName, arc.ColorName, arc.LineTypeName, arc.LineWeight));
			}
			// Non-uniform arcs become an open polyline sampled by GetNonUniformArcPoints.
			return CopyEntityMetadata(source, new ScPolyline(GetNonUniformArcPoints(arc).Select((ScPoint point) => blockTransform.TransformPoint(point)), arc.LayerName, arc.ColorName, arc.LineTypeName, arc.LineWeight, false, 0f, null, null));
		}
		case ScEllipse ellipse:
		{
			ScPoint center;
			if (HasUniformScale)
			{
				center = blockTransform.TransformPoint(ellipse.Center);
				float majorRadius = ellipse.MajorRadius * MathF.Abs(ScaleX);
				// Under uniform scale both radii use |ScaleX|; otherwise the outline is sampled at
				// 96 points into a closed polyline.
				float minorRadius = ellipse.MinorRadius * MathF.Abs(ScaleX);
				float rotationDegrees = ellipse.RotationDegrees + RotationDegrees;
				return CopyEntityMetadata(source, new ScEllipse(center, majorRadius, minorRadius, rotationDegrees, ellipse.LayerName, ellipse.ColorName, ellipse.LineTypeName, ellipse.LineWeight));
			}
			return CopyEntityMetadata(source, new ScPolyline(from point in ellipse.SampleOutline(96)
				select blockTransform.TransformPoint(point), ellipse.LayerName, ellipse.ColorName, ellipse.LineTypeName, ellipse.LineWeight, isClosed: true, 0f, null, null));
		}
		case ScText text:
		{
			ScText scText = (ScText)text.Clone();
			scText.SetInsertionPoint(blockTransform.TransformPoint(text.InsertionPoint));
			// Height is scaled perpendicular to the baseline (rotation + 90) and width along it,
			// each with a floor of 0.001.
			scText.SetHeight((float)Math.Max((double)text.Height * blockTransform.TransformScale(text.RotationDegrees + 90.0), 0.001));
			scText.SetRotationDegrees((float)blockTransform.TransformAngle(text.RotationDegrees));
			if (scText is ScMText scMText && text is ScMText scMText2)
			{
				scMText.SetWidth((float)Math.Max((double)scMText2.Width * blockTransform.TransformScale(text.RotationDegrees), 0.001));
			}
			return scText;
		}
		case ScBlockReference blockReference:
		{
			IReadOnlyList<ScEntity> readOnlyList = blockReference.GetFlattenedEntities();
			// A lone flattened child is cloned by itself; otherwise the whole reference is cloned.
			// Then the averaged scale, the rotation and the translation are applied about the
			// origin.
			ScEntity scEntity = ((readOnlyList.Count == 1) ? readOnlyList[0].Clone() : blockReference.Clone());
			scEntity.ScaleAbout(new ScPoint(0f, 0f, 0f), num);
			scEntity.RotateAbout(new ScPoint(0f, 0f, 0f), RotationDegrees);
			scEntity.Translate(InsertionPoint.X, InsertionPoint.Y);
			return scEntity;
		}
		default:
		{
			// Fallback for other entity types: the same origin-based scale, rotate and translate,
			// using the averaged scale.
			ScEntity scEntity2 = source.Clone();
			scEntity2.ScaleAbout(new ScPoint(0f, 0f, 0f), num);
			scEntity2.RotateAbout(new ScPoint(0f, 0f, 0f), RotationDegrees);
			scEntity2.Translate(InsertionPoint.X, InsertionPoint.Y);
			return scEntity2;
		}
		}
	}

	/// <summary>
	/// Layer, color, line type and weight go through the constructors, so only line-type scale and
	/// XData are copied here.
	/// </summary>
	private static ScEntity CopyEntityMetadata(ScEntity source, ScEntity target)
	{
		target.SetLineTypeScale(source.LineTypeScale);
		target.SetXData(source.XData);
		return target;
	}

	/// <summary>
	/// A bulge's sign gives the arc direction, and one mirrored axis reverses it; for example 0.5
	/// becomes -0.5 when ScaleX is -1 and ScaleY is 1.
	/// </summary>
	private IReadOnlyList<float> TransformBulges(IReadOnlyList<float> sourceBulges)
	{
		float num = ((ScaleX * ScaleY < 0f) ? (-1f) : 1f);
		return sourceBulges.Select((float bulge) => bulge * num).ToArray();
	}

	private static IReadOnlyList<ScPoint> GetCenterlinePoints(ScPolyline polyline)
	{
		List<ScPoint> list = new List<ScPoint>();
		for (int i = 0; i < polyline.SegmentCount; i++)
		{
			IReadOnlyList<ScPoint> readOnlyList = polyline.GetSegmentPoints(i);
			if (readOnlyList.Count == 0)
			{
				continue;
			}
			if (list.Count == 0)
			{
				list.AddRange(readOnlyList);
				continue;
			}
			// Each later segment starts where the previous one ended, so its first point is
			// skipped to avoid duplicates.
			list.AddRange(readOnlyList.Skip(1));
		}
		// For a closed polyline, a final point within 0.01 of the first is dropped, since closing
		// already joins them.
		if (polyline.IsClosed && list.Count > 1 && ScPoint.Distance(list[0], list[list.Count - 1]) <= 0.01f)
		{
			list.RemoveAt(list.Count - 1);
		}
		return list;
	}

	private static IReadOnlyList<ScPoint> GetNonUniformArcPoints(ScArc arc)
	{
		// Uses one segment per 5 degrees, clamped to 12..192. A 90-degree sweep gives 18 segments
		// (19 points), 30 degrees is raised to 12, and 1000 degrees is capped at 192.
		int num = Math.Clamp((int)MathF.Ceiling(Math.Abs(arc.SweepAngleDegrees) / 5f), 12, 192);
		List<ScPoint> list = new List<ScPoint>(num + 1);
		float num2 = arc.StartAngleDegrees * MathF.PI / 180f;
		float num3 = arc.SweepAngleDegrees * MathF.PI / 180f;
		for (int i = 0; i <= num; i++)
		{
			float num4 = num2 + num3 * (float)i / (float)num;
			list.Add(new ScPoint(arc.Center.X + MathF.Cos(num4) * arc.Radius, arc.Center.Y + MathF.Sin(num4) * arc.Radius, 0f));
		}
		return list;
	}

	/// <summary>
	/// Unlike definition entities, color fallback is applied before the transform; the sequence is
	/// consumed fully by GetFlattenedEntities.
	/// </summary>
	private IEnumerable<ScEntity> CreateAttributeEntities()
	{
		AffineTransform transform = CreateTransform();
		IReadOnlyList<EffectiveAttributeReference> effectiveAttributes = GetEffectiveAttributes();
		foreach (EffectiveAttributeReference attributeReference in effectiveAttributes)
		{
			ScEntity entity = attributeReference.Attribute.ToText();
			ApplyColorFallback(entity);
			entity = TransformEntity(entity, transform);
			entity.ResetIdentity();
			yield return entity;
		}
	}

	/// <summary>
	/// Instance attributes come first, in stored order. Their tags, hidden ones included, are
	/// recorded so that a hidden override still suppresses a same-tag definition, compared
	/// case-insensitively. Example: instance [A visible, B hidden] and definition [A, B, C] give [A
	/// (instance 0), C (definition 2)].
	/// </summary>
	private IReadOnlyList<EffectiveAttributeReference> GetEffectiveAttributes(bool includeHidden = false)
	{
		List<EffectiveAttributeReference> list = new List<EffectiveAttributeReference>();
		HashSet<string> hashSet = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
		for (int i = 0; i < Attributes.Count; i++)
		{
			ScBlockAttributeReference scBlockAttributeReference = Attributes[i];
			hashSet.Add(scBlockAttributeReference.Tag);
			if (includeHidden || scBlockAttributeReference.IsVisible)
			{
				list.Add(new EffectiveAttributeReference(i, null, scBlockAttributeReference));
			}
		}
		for (int j = 0; j < Definition.AttributeDefinitions.Count; j++)
		{
			ScBlockAttributeDefinition scBlockAttributeDefinition = Definition.AttributeDefinitions[j];
			if (!hashSet.Contains(scBlockAttributeDefinition.Tag) && (includeHidden || scBlockAttributeDefinition.IsVisible))
			{
				list.Add(new EffectiveAttributeReference(null, j, scBlockAttributeDefinition.ToAttributeReference(null)));
			}
		}
		return list;
	}

	/// <summary>
	/// Converts the world point to definition-local space, then updates an instance entry or
	/// appends an override for a definition-only attribute.
	/// </summary>
	private void SetAttributePosition(int targetIndex, ScPoint newPoint)
	{
		IReadOnlyList<EffectiveAttributeReference> effectiveAttributes = GetEffectiveAttributes();
		if (targetIndex < 0 || targetIndex >= effectiveAttributes.Count)
		{
			return;
		}
		ScPoint position = ToDefinitionLocalPoint(newPoint);
		EffectiveAttributeReference effectiveAttributeReference = effectiveAttributes[targetIndex];
		List<ScBlockAttributeReference> list = Attributes.Select((ScBlockAttributeReference attribute) => attribute.Clone()).ToList();
		if (effectiveAttributeReference.AttributeIndex is int num && num >= 0 && num < list.Count)
		{
			list[num] = list[num].WithPosition(position);
		}
		else
		{
			list.Add(effectiveAttributeReference.Attribute.WithPosition(position));
		}
		Attributes = list;
		NotifyGeometryChanged();
	}

	/// <summary>
	/// Only corner grips 1 and 2 are handled; any other decoded index does nothing.
	/// </summary>
	private void SetAttributeVertexPoint(int encodedGripIndex, ScPoint newPoint)
	{
		DecodeAttributeVertexGrip(encodedGripIndex, out var attributeIndex, out var vertexGripIndex);
		switch (vertexGripIndex)
		{
		case 1:
		case 2:
		{
			IReadOnlyList<EffectiveAttributeReference> effectiveAttributes = GetEffectiveAttributes();
			if (attributeIndex < 0 || attributeIndex >= effectiveAttributes.Count)
			{
				break;
			}
			EffectiveAttributeReference effectiveAttributeReference = effectiveAttributes[attributeIndex];
			if (!(effectiveAttributeReference.Attribute.ToText() is ScMText scMText))
			{
				break;
			}
			ScPoint position = ToDefinitionLocalPoint(newPoint);
			CadGripPoint cadGripPoint = scMText.GetGripPoints().FirstOrDefault((CadGripPoint grip) => grip.GripType == CadGripKind.Corner && grip.Index == vertexGripIndex);
			// Stops when no matching corner grip was found.
			if (cadGripPoint.GripType != CadGripKind.Corner)
			{
				break;
			}
			// The grip is moved on a temporary text, and only its resulting width is kept.
			scMText.MoveGrip(cadGripPoint, position);
			ScBlockAttributeReference replacement = effectiveAttributeReference.Attribute.WithTextWidth(scMText.Width);
			List<ScBlockAttributeReference> list = Attributes.Select((ScBlockAttributeReference attribute) => attribute.Clone()).ToList();
			if (effectiveAttributeReference.AttributeIndex is int num && num >= 0 && num < list.Count)
			{
				list[num] = replacement;
			}
			else
			{
				list.Add(replacement);
			}
			Attributes = list;
			NotifyGeometryChanged();
			break;
		}
		}
	}

	private static int EncodeAttributeVertexGrip(int attributeIndex, int vertexGripIndex)
	{
		// Assumes the vertex index is below 10, which holds for corners 1 and 2.
		return attributeIndex * 10 + vertexGripIndex;
	}

	private static void DecodeAttributeVertexGrip(int encodedGripIndex, out int attributeIndex, out int vertexGripIndex)
	{
		// For example, 32 decodes to attribute 3 and corner 2.
		attributeIndex = Math.Max(0, encodedGripIndex / 10);
		vertexGripIndex = encodedGripIndex % 10;
	}

	/// <summary>
	/// Inverts the placement: subtracts the insertion point, rotates by minus the rotation, then
	/// divides by the scales, treating near-zero scales as 1. Example: insertion (10,0), rotation
	/// 90 and scale 2 map world (10,4) to (2,0).
	/// </summary>
	private ScPoint ToDefinitionLocalPoint(ScPoint worldPoint)
	{
		double num = ((Math.Abs(ScaleX) <= 0.001f) ? 1.0 : ((double)ScaleX));
		double num2 = ((Math.Abs(ScaleY) <= 0.001f) ? 1.0 : ((double)ScaleY));
		double num3 = (double)(0f - RotationDegrees) * Math.PI / 180.0;
		double num4 = worldPoint.PreciseX - InsertionPoint.PreciseX;
		double preciseY = worldPoint.PreciseY;
		double preciseY2 = InsertionPoint.PreciseY;
		double value = Math.Cos(num3);
		double value2 = Math.Sin(num3);
		double num5 = num4 * value - (preciseY - preciseY2) * value2;
		double num6 = num4 * value2 + (preciseY - preciseY2) * value;
		return new ScPoint(num5 / num, num6 / num2, 0d);
	}

	private static float SanitizeScale(double scale)
	{
		// Example: 0.0005 becomes 1, while -0.002 is kept.
		if (!(Math.Abs(scale) <= 0.001))
		{
			return (float)scale;
		}
		return 1f;
	}

	private bool IsVisibleConstantAttribute(ScBlockAttributeDefinition definition)
	{
		// True for a visible definition whose tag no instance attribute uses, compared
		// case-insensitively; IsConstant is not checked.
		if (definition.IsVisible)
		{
			return !Attributes.Any((ScBlockAttributeReference attribute) => attribute.Tag.Equals(definition.Tag, StringComparison.OrdinalIgnoreCase));
		}
		return false;
	}

	/// <summary>
	/// Exactly one of the two indices is set in every instance built in this class: AttributeIndex
	/// for an instance entry, DefinitionIndex for an entry that comes only from the definition.
	/// </summary>
	private sealed record EffectiveAttributeReference(int? AttributeIndex, int? DefinitionIndex, ScBlockAttributeReference Attribute);
}
