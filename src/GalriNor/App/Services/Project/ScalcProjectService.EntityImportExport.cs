/*
 * Converts block definitions, entities and block attribute definitions between the CAD document
 * model and the Scalc project model, in both directions. Import builds fresh Scalc objects from
 * CAD documents. It keeps the handle, XData, extension data and custom data of a matching item
 * that already exists in the project, looked up by block name or entity id. Export reads typed
 * values out of each entity's JSON geometry by key, often trying two keys, and fills blank style
 * fields with defaults. It returns null for entities whose type is unknown or whose required
 * geometry is missing; the block paths drop these through OfType.
 */
using System;
using System.Collections.Generic;
using System.IO.Compression;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using Localization;
using GalriNor.App.CAD;
using GalriNor.App.CAD.Entities;
using GalriNor.App.CAD.Models;
using GalriNor.App.Models.Scalc;

namespace GalriNor.App.Services.Project;

public sealed partial class ScalcProjectService
{
	/// <summary>
	/// Block counterpart of ImportEntity, but the existing block is matched by name rather than by
	/// id, because k is keyed by block name. j is only passed to FormatHandle when a new handle has
	/// to be made.
	/// </summary>
	private static ScalcBlockDefinition ImportBlockDefinition(CadBlockDefinitionDocument i, int j, IReadOnlyDictionary<string, ScalcBlockDefinition> k)
	{
		BlockEntityBuilder self = new BlockEntityBuilder();
		// The lookup writes straight into self.existing, so BuildEntityInBlock can see the same
		// matched block. When no block of that name exists, existing stays null and every
		// self.existing?. access below falls back to null.
		k.TryGetValue(i.Name, out self.existing);
		return new ScalcBlockDefinition
		{
			Id = ((i.Id == Guid.Empty) ? Guid.NewGuid().ToString() : i.Id.ToString()),
			Handle = (string.IsNullOrWhiteSpace(self.existing?.Handle) ? FormatHandle(i.Id, j, StringTable.BBX()) : self.existing.Handle),
			Name = i.Name,
			BasePoint = ToJsonPoint(i.BasePoint, null),
			Description = i.Description,
			Unit = i.Unit,
			AllowExplode = i.AllowExplode,
			Annotative = i.Annotative,
			CreatedAt = i.CreatedAt,
			Entities = i.Entities.Select<CadEntityDocument, ScalcEntity>(self.BuildEntityInBlock).OfType<ScalcEntity>().ToList(),
			AttributeDefinitions = i.AttributeDefinitions.Select(ImportAttributeDefinition).ToList(),
			XData = MergeXDataLists(ConvertToScalcXData(i.XData, null), self.existing?.XData),
			ExtensionData = self.existing?.ExtensionData
		};
	}

	/// <summary>
	/// Inverse of ImportBlockDefinition: a Scalc block becomes a CAD document, with defaults for
	/// values that are missing.
	/// </summary>
	private static CadBlockDefinitionDocument ExportBlockDefinition(ScalcBlockDefinition i)
	{
		// The parse result is discarded on purpose. An Id that is not a GUID leaves result as
		// Guid.Empty, which is then exported.
		_ = Guid.TryParse(i.Id, out var result);
		return new CadBlockDefinitionDocument
		{
			Id = result,
			Name = i.Name,
			BasePoint = (ReadPoint(i.BasePoint) ?? new ScPoint(0f, 0f, 0f)),
			Description = i.Description,
			Unit = (string.IsNullOrWhiteSpace(i.Unit) ? StringTable.bPT() : i.Unit),
			AllowExplode = i.AllowExplode,
			Annotative = i.Annotative,
			CreatedAt = ((i.CreatedAt == default(DateTimeOffset)) ? DateTimeOffset.UtcNow : i.CreatedAt),
			XData = ConvertToCadXData(i.XData),
			Entities = i.Entities.Select(ExportEntity).OfType<CadEntityDocument>().ToList(),
			AttributeDefinitions = i.AttributeDefinitions.Select(ExportAttributeDefinition).ToList()
		};
	}

	/// <summary>
	/// k maps entity id strings to entities already in the project. j feeds FormatHandle when
	/// neither the document nor the existing entity has a handle. Returns null when the type cannot
	/// be resolved.
	/// </summary>
	private static ScalcEntity ImportEntity(CadEntityDocument i, int j, IReadOnlyDictionary<string, ScalcEntity> k)
	{
		// This string is both the new entity's Id and the key for the lookup in k. An empty
		// document id gets a new GUID, which can never match an existing entity.
		string text = ((i.Id == Guid.Empty) ? Guid.NewGuid().ToString() : i.Id.ToString());
		k.TryGetValue(text, out var value);
		// A document of type cgG whose geometry is flagged IsRay is imported as the auN type, the
		// same type that ExportEntity writes back with IsRay set. Any other type goes through
		// ExpandKeyCode.
		string text2 = ((!(i.EntityType == StringTable.cgG()) || !i.Geometry.IsRay) ? ExpandKeyCode(i.EntityType) : StringTable.auN());
		if (string.IsNullOrWhiteSpace(text2))
		{
			// An unresolvable type stops the import of this entity instead of creating one with a
			// blank Type.
			return null;
		}
		return new ScalcEntity
		{
			Id = text,
			Handle = (string.IsNullOrWhiteSpace(i.Handle) ? ((!string.IsNullOrWhiteSpace(value?.Handle)) ? value.Handle : FormatHandle(i.Id, j, StringTable.Bqh())) : i.Handle),
			Type = text2,
			Layer = i.Layer,
			Color = (string.IsNullOrWhiteSpace(i.Color) ? StringTable.bHx() : i.Color),
			Linetype = (string.IsNullOrWhiteSpace(i.LineType) ? StringTable.bHv() : i.LineType),
			LinetypeScale = ((i.LineTypeScale <= 0f) ? 1.0 : ((double)i.LineTypeScale)),
			Lineweight = CadLineWeight.ToDisplayString(i.LineWeight),
			Geometry = EntityToJsonObject(i),
			XData = MergeXDataLists(ConvertToScalcXData(i.XData, i.ForeignXData), value?.XData),
			CustomData = CloneObject(value?.CustomData) ?? new JsonObject(),
			Attributes = i.Geometry.Attributes.Select(ToScalcBlockAttribute).ToList(),
			ExtensionData = value?.ExtensionData
		};
	}

	/// <summary>
	/// Builds a geometry document from the JSON geometry according to i.Type. Each case sets
	/// isComplete only when its required fields were read, and any type not listed leaves it false,
	/// so the method returns null. The case guards compare with ==, which is ordinal and
	/// case-sensitive.
	/// </summary>
	private static CadEntityDocument ExportEntity(ScalcEntity i)
	{
		CadEntityGeometryDocument cadEntityGeometryDocument = new CadEntityGeometryDocument();
		// The compacted code is computed for every entity but only used once the entity proves
		// complete.
		string text = CompactKeyCode(i.Type);
		bool isComplete = false;
		switch (i.Type)
		{
		case string type when type == StringTable.bJa():
		{
			cadEntityGeometryDocument.Vertices = ReadPoints(GetChildArray(i.Geometry, StringTable.cgH()));
			cadEntityGeometryDocument.Start = ReadPoint(GetChildObject(i.Geometry, StringTable.cgh()));
			cadEntityGeometryDocument.End = ReadPoint(GetChildObject(i.Geometry, StringTable.cgI()));
			// With two or more vertices, the first and last vertex override any explicit start and
			// end. For example, vertices (0,0),(5,0),(5,5) give Start (0,0) and End (5,5).
			if (cadEntityGeometryDocument.Vertices.Count >= 2)
			{
				cadEntityGeometryDocument.Start = cadEntityGeometryDocument.Vertices[0];
				cadEntityGeometryDocument.End = cadEntityGeometryDocument.Vertices[cadEntityGeometryDocument.Vertices.Count - 1];
			}
			cadEntityGeometryDocument.ArrowSize = GetChildFloat(i.Geometry, StringTable.cgi());
			isComplete = cadEntityGeometryDocument.Start.HasValue && cadEntityGeometryDocument.End.HasValue;
			break;
		}
		case string type when type == StringTable.aUy():
			cadEntityGeometryDocument.Start = ReadPoint(GetChildObject(i.Geometry, StringTable.cgh()));
			cadEntityGeometryDocument.End = ReadPoint(GetChildObject(i.Geometry, StringTable.cgI()));
			isComplete = cadEntityGeometryDocument.Start.HasValue && cadEntityGeometryDocument.End.HasValue;
			break;
		case string type when type == StringTable.aKa():
			cadEntityGeometryDocument.Vertices = ReadPoints(GetChildArray(i.Geometry, StringTable.cgH()));
			// Two alternative keys are tried for the closed flag; if neither is present the shape
			// is open.
			cadEntityGeometryDocument.IsClosed = ReadBoolProperty(i.Geometry, StringTable.cgJ()) ?? ReadBoolProperty(i.Geometry, StringTable.cgj()) ?? false;
			cadEntityGeometryDocument.ConstantWidth = GetChildFloat(i.Geometry, StringTable.cgK()) ?? GetChildFloat(i.Geometry, StringTable.bSw());
			cadEntityGeometryDocument.SegmentWidths = ReadFloats(GetChildArray(i.Geometry, StringTable.cgk()));
			cadEntityGeometryDocument.Bulges = ReadFloats(GetChildArray(i.Geometry, StringTable.cgL()));
			// Needs at least two vertices. Widths and bulges are optional and not checked against
			// the vertex count.
			isComplete = cadEntityGeometryDocument.Vertices.Count >= 2;
			break;
		case string type when type == StringTable.Vx():
			cadEntityGeometryDocument.Center = ReadPoint(GetChildObject(i.Geometry, StringTable.Cwo()));
			cadEntityGeometryDocument.Radius = GetChildFloat(i.Geometry, StringTable.cgl());
			isComplete = cadEntityGeometryDocument.Center.HasValue && cadEntityGeometryDocument.Radius.HasValue;
			break;
		case string type when type == StringTable.ni():
			cadEntityGeometryDocument.Center = ReadPoint(GetChildObject(i.Geometry, StringTable.Cwo()));
			cadEntityGeometryDocument.Radius = GetChildFloat(i.Geometry, StringTable.cgl());
			cadEntityGeometryDocument.StartAngleDegrees = GetChildFloat(i.Geometry, StringTable.cgM()) ?? GetChildFloat(i.Geometry, StringTable.cgm());
			cadEntityGeometryDocument.SweepAngleDegrees = GetChildFloat(i.Geometry, StringTable.cgN()) ?? GetChildFloat(i.Geometry, StringTable.cgn());
			// All four values are required; each angle may come from either of two keys.
			isComplete = cadEntityGeometryDocument.Center.HasValue && cadEntityGeometryDocument.Radius.HasValue && cadEntityGeometryDocument.StartAngleDegrees.HasValue && cadEntityGeometryDocument.SweepAngleDegrees.HasValue;
			break;
		case string type when type == StringTable.VW():
		{
			JsonObject jsonObject = GetChildObject(i.Geometry, StringTable.cgO());
			cadEntityGeometryDocument.Position = ReadPoint(jsonObject);
			// Elevation is read first from the position object, then from the geometry itself, and
			// is 0 when neither has it.
			cadEntityGeometryDocument.PointElevation = ReadDoubleProperty(jsonObject, StringTable.CYI()) ?? ReadDoubleProperty(i.Geometry, StringTable.cgo()) ?? 0.0;
			cadEntityGeometryDocument.PointStyleName = GetChildString(i.Geometry, StringTable.cgP()) ?? GetChildString(i.Geometry, StringTable.cgD());
			cadEntityGeometryDocument.PointSize = GetChildFloat(i.Geometry, StringTable.cgp());
			cadEntityGeometryDocument.PointSizeIsScreenRelative = ReadBoolProperty(i.Geometry, StringTable.cgQ()) ?? ReadBoolProperty(i.Geometry, StringTable.cgq());
			isComplete = cadEntityGeometryDocument.Position.HasValue;
			break;
		}
		case string type when type == StringTable.auf():
			cadEntityGeometryDocument.BoundaryVertices = ReadPoints(GetChildArray(i.Geometry, StringTable.cgR()));
			cadEntityGeometryDocument.PatternName = GetChildString(i.Geometry, StringTable.cgr()) ?? StringTable.bRU();
			// A boundary needs at least three vertices to enclose an area. A missing pattern name
			// gets a default value.
			isComplete = cadEntityGeometryDocument.BoundaryVertices.Count >= 3;
			break;
		case string type when type == StringTable.cfH():
			cadEntityGeometryDocument.BoundaryVertices = ReadPoints(GetChildArray(i.Geometry, StringTable.cgR()));
			isComplete = cadEntityGeometryDocument.BoundaryVertices.Count >= 3;
			break;
		case string type when type == StringTable.FF():
			cadEntityGeometryDocument.Vertices = ReadPoints(GetChildArray(i.Geometry, StringTable.cgH()));
			isComplete = cadEntityGeometryDocument.Vertices.Count >= 3;
			break;
		case string type when type == StringTable.auL():
			cadEntityGeometryDocument.Center = ReadPoint(GetChildObject(i.Geometry, StringTable.Cwo()));
			cadEntityGeometryDocument.MajorRadius = GetChildFloat(i.Geometry, StringTable.cgS());
			cadEntityGeometryDocument.MinorRadius = GetChildFloat(i.Geometry, StringTable.cgs());
			cadEntityGeometryDocument.RotationDegrees = GetChildFloat(i.Geometry, StringTable.cgT()) ?? GetChildFloat(i.Geometry, StringTable.Cvg());
			isComplete = cadEntityGeometryDocument.Center.HasValue && cadEntityGeometryDocument.MajorRadius.HasValue && cadEntityGeometryDocument.MinorRadius.HasValue;
			break;
		// One case handles both types, which share position and direction. The direction defaults
		// to (1,0) when no components are given.
		case string type when type == StringTable.auM() || type == StringTable.auN():
			cadEntityGeometryDocument.Position = ReadPoint(GetChildObject(i.Geometry, StringTable.cgt())) ?? ReadPoint(GetChildObject(i.Geometry, StringTable.cgO()));
			cadEntityGeometryDocument.DirectionX = GetChildFloat(i.Geometry, StringTable.cgU()) ?? 1f;
			cadEntityGeometryDocument.DirectionY = GetChildFloat(i.Geometry, StringTable.cgu()) ?? 0f;
			// IsRay is true only for the auN type. ImportEntity reads this flag back to pick the
			// type again.
			cadEntityGeometryDocument.IsRay = i.Type.Equals(StringTable.auN(), StringComparison.OrdinalIgnoreCase);
			isComplete = cadEntityGeometryDocument.Position.HasValue;
			break;
		case string type when type == StringTable.auO():
			cadEntityGeometryDocument.Center = ReadPoint(GetChildObject(i.Geometry, StringTable.Cwo()));
			// A missing inner radius means 0, so only the outer radius is required.
			cadEntityGeometryDocument.InnerRadius = GetChildFloat(i.Geometry, StringTable.cgV()) ?? 0f;
			cadEntityGeometryDocument.OuterRadius = GetChildFloat(i.Geometry, StringTable.cgv());
			isComplete = cadEntityGeometryDocument.Center.HasValue && cadEntityGeometryDocument.OuterRadius.HasValue;
			break;
		case string type when type == StringTable.Ky() || type == StringTable.Kz():
			cadEntityGeometryDocument.InsertionPoint = ReadPoint(GetChildObject(i.Geometry, StringTable.cgW()));
			cadEntityGeometryDocument.Text = GetChildString(i.Geometry, StringTable.cgw());
			cadEntityGeometryDocument.Height = GetChildFloat(i.Geometry, StringTable.cgX());
			cadEntityGeometryDocument.RotationDegrees = GetChildFloat(i.Geometry, StringTable.cgT()) ?? GetChildFloat(i.Geometry, StringTable.Cvg());
			cadEntityGeometryDocument.StyleName = GetChildString(i.Geometry, StringTable.cgx()) ?? GetChildString(i.Geometry, StringTable.cgY());
			cadEntityGeometryDocument.FontName = GetChildString(i.Geometry, StringTable.cgy());
			cadEntityGeometryDocument.FontStyle = GetChildString(i.Geometry, StringTable.cgZ());
			cadEntityGeometryDocument.WidthFactor = GetChildFloat(i.Geometry, StringTable.cgz());
			cadEntityGeometryDocument.Width = GetChildFloat(i.Geometry, StringTable.bSw());
			cadEntityGeometryDocument.ObliqueAngle = GetChildFloat(i.Geometry, StringTable.cHA());
			cadEntityGeometryDocument.IsUpsideDown = ReadBoolProperty(i.Geometry, StringTable.cHa());
			cadEntityGeometryDocument.IsBackwards = ReadBoolProperty(i.Geometry, StringTable.cHB());
			cadEntityGeometryDocument.HorizontalJustification = GetChildString(i.Geometry, StringTable.cHb());
			cadEntityGeometryDocument.VerticalJustification = GetChildString(i.Geometry, StringTable.cHC());
			cadEntityGeometryDocument.AttachmentPoint = GetChildString(i.Geometry, StringTable.cHc());
			cadEntityGeometryDocument.ParagraphFormats = ReadParagraphFormats(GetChildArray(i.Geometry, StringTable.cHD()));
			// Only the insertion point is required; all the text and style fields may stay null.
			isComplete = cadEntityGeometryDocument.InsertionPoint.HasValue;
			break;
		case string type when type == StringTable.bPv():
		{
			cadEntityGeometryDocument.BlockName = GetChildString(i.Geometry, StringTable.cHd()) ?? GetChildString(i.Geometry, StringTable.CVw());
			cadEntityGeometryDocument.InsertionPoint = ReadPoint(GetChildObject(i.Geometry, StringTable.cgW()));
			JsonObject value = GetChildObject(i.Geometry, StringTable.cHE());
			// The scale is read from the nested scale object first, then from flat keys, and
			// defaults to 1.
			cadEntityGeometryDocument.ScaleX = GetChildFloat(value, StringTable.brr()) ?? GetChildFloat(i.Geometry, StringTable.cHe()) ?? 1f;
			// ScaleY falls back to ScaleX, so a lone ScaleX of 2 gives a uniform scale of 2 on
			// both axes.
			cadEntityGeometryDocument.ScaleY = GetChildFloat(value, StringTable.bhY()) ?? GetChildFloat(i.Geometry, StringTable.cHF()) ?? cadEntityGeometryDocument.ScaleX;
			cadEntityGeometryDocument.RotationDegrees = GetChildFloat(i.Geometry, StringTable.cgT()) ?? GetChildFloat(i.Geometry, StringTable.Cvg()) ?? 0f;
			isComplete = !string.IsNullOrWhiteSpace(cadEntityGeometryDocument.BlockName) && cadEntityGeometryDocument.InsertionPoint.HasValue;
			break;
		}
		case string type when type == StringTable.cgg():
			cadEntityGeometryDocument.TinSurface = ReadTinSurface(i.Geometry);
			isComplete = cadEntityGeometryDocument.TinSurface != null;
			break;
		case string type when type == StringTable.ahw():
		{
			cadEntityGeometryDocument.InsertionPoint = ReadPoint(GetChildObject(i.Geometry, StringTable.cgW()));
			cadEntityGeometryDocument.SourceFilePath = GetChildString(i.Geometry, StringTable.cHf());
			cadEntityGeometryDocument.WidthVector = ReadPoint(GetChildObject(i.Geometry, StringTable.cHG()));
			cadEntityGeometryDocument.HeightVector = ReadPoint(GetChildObject(i.Geometry, StringTable.cHg()));
			// Pixel sizes are read as floats and cast to int, which truncates, so 640.9 becomes
			// 640. A missing value stays null.
			cadEntityGeometryDocument.ImageWidthPixels = (int?)GetChildFloat(i.Geometry, StringTable.cHH());
			cadEntityGeometryDocument.ImageHeightPixels = (int?)GetChildFloat(i.Geometry, StringTable.cHh());
			cadEntityGeometryDocument.TransparencyPercent = GetChildFloat(i.Geometry, StringTable.cHI());
			isComplete = cadEntityGeometryDocument.InsertionPoint.HasValue && cadEntityGeometryDocument.WidthVector.HasValue && cadEntityGeometryDocument.HeightVector.HasValue;
			break;
		}
		}
		if (!isComplete)
		{
			return null;
		}
		// As in ExportBlockDefinition, an Id that is not a GUID exports as Guid.Empty.
		_ = Guid.TryParse(i.Id, out var result);
		CadEntityDocument cadEntityDocument = new CadEntityDocument
		{
			Id = result,
			Handle = i.Handle,
			EntityType = text,
			Layer = (string.IsNullOrWhiteSpace(i.Layer) ? StringTable.n() : i.Layer),
			Color = (string.IsNullOrWhiteSpace(i.Color) ? StringTable.bHx() : i.Color),
			LineType = (string.IsNullOrWhiteSpace(i.Linetype) ? StringTable.bHv() : i.Linetype),
			LineTypeScale = ((i.LinetypeScale <= 0.0) ? 1f : ((float)i.LinetypeScale)),
			LineWeight = ParseLineWeight(i.Lineweight, -1),
			Geometry = cadEntityGeometryDocument,
			XData = ConvertToCadXData(i.XData),
			ForeignXData = ConvertOtherXData(i.XData)
		};
		// Attributes are copied onto the geometry for every entity type, not only block inserts,
		// and after the document is built, because Geometry was set above.
		cadEntityDocument.Geometry.Attributes = i.Attributes.Select(ToCadBlockAttribute).ToList();
		return cadEntityDocument;
	}

	/// <summary>
	/// Copies every field across unchanged, with no defaults. Float values are widened to double,
	/// and the line weight becomes its display string.
	/// </summary>
	private static ScalcBlockAttributeDefinition ImportAttributeDefinition(CadBlockAttributeDefinitionDocument i)
	{
		return new ScalcBlockAttributeDefinition
		{
			Tag = i.Tag,
			Prompt = i.Prompt,
			DefaultValue = i.DefaultValue,
			Position = ToJsonPoint(i.Position, null),
			Height = (double)i.Height,
			Rotation = (double)i.RotationDegrees,
			Layer = i.Layer,
			Color = i.Color,
			Linetype = i.LineType,
			Lineweight = CadLineWeight.ToDisplayString(i.LineWeight),
			TextStyle = i.StyleName,
			FontName = i.FontName,
			FontStyle = i.FontStyle,
			WidthFactor = (double)i.WidthFactor,
			TextWidth = i.TextWidth,
			IsVisible = i.IsVisible,
			IsConstant = i.IsConstant,
			IsVerifiable = i.IsVerifiable,
			IsPreset = i.IsPreset,
			HorizontalJustification = i.HorizontalJustification,
			VerticalJustification = i.VerticalJustification,
			AttachmentPoint = i.AttachmentPoint,
			IsUpsideDown = i.IsUpsideDown,
			IsBackwards = i.IsBackwards
		};
	}

	/// <summary>
	/// Reverse of ImportAttributeDefinition, but blank style and justification fields are filled
	/// with defaults, so an import after an export does not return nulls for them.
	/// </summary>
	private static CadBlockAttributeDefinitionDocument ExportAttributeDefinition(ScalcBlockAttributeDefinition i)
	{
		return new CadBlockAttributeDefinitionDocument
		{
			Tag = i.Tag,
			Prompt = i.Prompt,
			DefaultValue = i.DefaultValue,
			Position = (ReadPoint(i.Position) ?? new ScPoint(0f, 0f, 0f)),
			Height = (float)i.Height,
			RotationDegrees = (float)i.Rotation,
			Layer = (string.IsNullOrWhiteSpace(i.Layer) ? StringTable.n() : i.Layer),
			Color = (string.IsNullOrWhiteSpace(i.Color) ? StringTable.bHx() : i.Color),
			LineType = (string.IsNullOrWhiteSpace(i.Linetype) ? StringTable.bHv() : i.Linetype),
			LineWeight = ParseLineWeight(i.Lineweight, -1),
			StyleName = (string.IsNullOrWhiteSpace(i.TextStyle) ? StringTable.WS() : i.TextStyle),
			FontName = (string.IsNullOrWhiteSpace(i.FontName) ? StringTable.aOp() : i.FontName),
			FontStyle = (string.IsNullOrWhiteSpace(i.FontStyle) ? StringTable.biJ() : i.FontStyle),
			WidthFactor = (float)((i.WidthFactor <= 0.0) ? 1.0 : i.WidthFactor),
			TextWidth = i.TextWidth,
			IsVisible = i.IsVisible,
			IsConstant = i.IsConstant,
			IsVerifiable = i.IsVerifiable,
			IsPreset = i.IsPreset,
			HorizontalJustification = (string.IsNullOrWhiteSpace(i.HorizontalJustification) ? StringTable.bJZ() : i.HorizontalJustification),
			VerticalJustification = (string.IsNullOrWhiteSpace(i.VerticalJustification) ? StringTable.cHi() : i.VerticalJustification),
			AttachmentPoint = (string.IsNullOrWhiteSpace(i.AttachmentPoint) ? StringTable.bJZ() : i.AttachmentPoint),
			IsUpsideDown = i.IsUpsideDown,
			IsBackwards = i.IsBackwards
		};
	}
}
