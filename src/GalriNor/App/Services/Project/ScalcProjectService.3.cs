using System.IO.Compression;
using System.Text.Json;
using System.Text.Json.Nodes;
using Localization;
using GalriNor.App.CAD.Entities;
using GalriNor.App.CAD.Enums;
using GalriNor.App.CAD.Models;
using GalriNor.App.Models.Scalc;
using GalriNor.App.Services.Terrain;
namespace GalriNor.App.Services.Project;
public sealed partial class ScalcProjectService
{
/// <summary>
/// Copies every attribute field to the project model as stored, with no defaulting; defaults are
/// applied only when reading back in ToCadBlockAttribute.
/// </summary>
private static ScalcBlockAttributeReference ToScalcBlockAttribute(CadBlockAttributeReferenceDocument attribute)
{
return new ScalcBlockAttributeReference
{
Tag=attribute.Tag,
Value=attribute.Value,
Position=ToJsonPoint(attribute.Position,null),
Height=attribute.Height,
Rotation=attribute.RotationDegrees,
Layer=attribute.Layer,
Color=attribute.Color,
Linetype=attribute.LineType,
Lineweight=CadLineWeight.ToDisplayString(attribute.LineWeight),
TextStyle=attribute.StyleName,
FontName=attribute.FontName,
FontStyle=attribute.FontStyle,
WidthFactor=attribute.WidthFactor,
TextWidth=attribute.TextWidth,
IsVisible=attribute.IsVisible,
HorizontalJustification=attribute.HorizontalJustification,
VerticalJustification=attribute.VerticalJustification,
AttachmentPoint=attribute.AttachmentPoint,
IsUpsideDown=attribute.IsUpsideDown,
IsBackwards=attribute.IsBackwards
};
}
private static CadBlockAttributeReferenceDocument ToCadBlockAttribute(ScalcBlockAttributeReference attribute)
{
CadBlockAttributeReferenceDocument document=new CadBlockAttributeReferenceDocument{Tag=attribute.Tag,Value=attribute.Value};
// A missing or unreadable position falls back to the origin rather than failing the load.
document.Position=ReadPoint(attribute.Position) ?? new ScPoint(0f,0f,0f);
document.Height=(float)attribute.Height;
document.RotationDegrees=(float)attribute.Rotation;
// Blank or whitespace-only strings count as missing here, so they are replaced by the defaults
// rather than kept.
document.Layer=string.IsNullOrWhiteSpace(attribute.Layer)?StringTable.n():attribute.Layer;
document.Color=string.IsNullOrWhiteSpace(attribute.Color)?StringTable.bHx():attribute.Color;
document.LineType=string.IsNullOrWhiteSpace(attribute.Linetype)?StringTable.bHv():attribute.Linetype;
// The -1 is passed as the fallback when the stored lineweight text cannot be parsed.
document.LineWeight=ParseLineWeight(attribute.Lineweight,-1);
document.StyleName=string.IsNullOrWhiteSpace(attribute.TextStyle)?StringTable.WS():attribute.TextStyle;
document.FontName=string.IsNullOrWhiteSpace(attribute.FontName)?StringTable.aOp():attribute.FontName;
document.FontStyle=string.IsNullOrWhiteSpace(attribute.FontStyle)?StringTable.biJ():attribute.FontStyle;
// A width factor of zero or below would collapse or mirror the text, so it is reset to 1; for
// example 0 or -0.5 both load as 1.
document.WidthFactor=(float)(attribute.WidthFactor<=0d?1d:attribute.WidthFactor);
document.TextWidth=attribute.TextWidth;
document.IsVisible=attribute.IsVisible;
document.HorizontalJustification=string.IsNullOrWhiteSpace(attribute.HorizontalJustification)?StringTable.bJZ():attribute.HorizontalJustification;
document.VerticalJustification=string.IsNullOrWhiteSpace(attribute.VerticalJustification)?StringTable.cHi():attribute.VerticalJustification;
// The attachment point falls back to the same default as horizontal justification.
document.AttachmentPoint=string.IsNullOrWhiteSpace(attribute.AttachmentPoint)?StringTable.bJZ():attribute.AttachmentPoint;
document.IsUpsideDown=attribute.IsUpsideDown;
document.IsBackwards=attribute.IsBackwards;
return document;
}
/// <summary>
/// Builds the type-specific geometry part of one entity. Null geometry values are replaced by
/// defaults so every written key has a value, and an unmatched type yields an empty object.
/// </summary>
private static JsonObject EntityToJsonObject(CadEntityDocument entity)
{
CadEntityGeometryDocument geometry=entity.Geometry;
JsonObject jsonObject=new JsonObject();
// A LINE flagged as a ray is written as RAY so it gets the origin/direction layout below; every
// other type goes through ExpandKeyCode before matching, so the case labels must use the expanded
// names.
string text=((entity.EntityType=="LINE" && geometry.IsRay)?"RAY":ExpandKeyCode(entity.EntityType));
switch (text)
	{
	case "LWPOLY":
		// Vertices are written only when there are at least two; with fewer, only start, end and
		// arrow size are saved, so a reader must fall back to those.
		if (geometry.Vertices != null && geometry.Vertices.Count >= 2)
		{
			jsonObject["vertices"] = new JsonArray(geometry.Vertices.Select((ScPoint point) => ToJsonPoint(point, null)).ToArray());
		}
		jsonObject["start"] = ToJsonPoint(geometry.Start ?? new ScPoint(0f, 0f, 0f), null);
		jsonObject["end"] = ToJsonPoint(geometry.End ?? new ScPoint(0f, 0f, 0f), null);
		jsonObject["arrowSize"] = geometry.ArrowSize ?? 1f;
		break;
	case "LINE":
		jsonObject["start"] = ToJsonPoint(geometry.Start ?? new ScPoint(0f, 0f, 0f), null);
		jsonObject["end"] = ToJsonPoint(geometry.End ?? new ScPoint(0f, 0f, 0f), null);
		break;
	case "POLYLINE":
		jsonObject["vertices"] = new JsonArray((geometry.Vertices ?? new List<ScPoint>()).Select((ScPoint point) => ToJsonPoint(point, null)).ToArray());
		jsonObject["isClosed"] = geometry.IsClosed;
		// A constant width of zero or less is not written, so absence means no constant width.
		if (geometry.ConstantWidth.HasValue && geometry.ConstantWidth.Value > 0f)
		{
			jsonObject["constantWidth"] = geometry.ConstantWidth;
		}
		if (geometry.SegmentWidths != null && geometry.SegmentWidths.Count > 0)
		{
			jsonObject["segmentWidths"] = new JsonArray(geometry.SegmentWidths.Select((float width) => JsonValue.Create(width)).ToArray());
		}
		// Bulges are omitted when every value is within float.Epsilon of zero, so an all-straight
		// polyline saves no bulge array; a missing array must be read as all zero.
		if (geometry.Bulges != null && geometry.Bulges.Count > 0 && geometry.Bulges.Any((float b) => Math.Abs(b) > float.Epsilon))
		{
			jsonObject["bulges"] = new JsonArray(geometry.Bulges.Select((float bulge) => JsonValue.Create(bulge)).ToArray());
		}
		break;
	case "CIRCLE":
		jsonObject["center"] = ToJsonPoint(geometry.Center ?? new ScPoint(0f, 0f, 0f), null);
		jsonObject["radius"] = geometry.Radius ?? 0f;
		break;
	case "ARC":
		jsonObject["center"] = ToJsonPoint(geometry.Center ?? new ScPoint(0f, 0f, 0f), null);
		jsonObject["radius"] = geometry.Radius ?? 0f;
		jsonObject["startAngle"] = geometry.StartAngleDegrees ?? 0f;
		jsonObject["sweepAngle"] = geometry.SweepAngleDegrees ?? 0f;
		break;
	case "POINT":
		// Only points carry an elevation into the saved position, defaulting to 0 when absent.
		jsonObject["position"] = ToJsonPoint(geometry.Position ?? new ScPoint(0f, 0f, 0f), geometry.PointElevation ?? 0.0);
		jsonObject["styleName"] = geometry.PointStyleName ?? StringTable.bMo();
		jsonObject["size"] = geometry.PointSize ?? 5f;
		jsonObject["sizeIsScreenRelative"] = geometry.PointSizeIsScreenRelative ?? true;
		break;
	case "HATCH":
		jsonObject["pattern"] = geometry.PatternName ?? StringTable.bRU();
		jsonObject["points"] = new JsonArray((geometry.BoundaryVertices ?? new List<ScPoint>()).Select((ScPoint point) => ToJsonPoint(point, null)).ToArray());
		break;
	case "ELLIPSE":
		jsonObject["center"] = ToJsonPoint(geometry.Center ?? new ScPoint(0f, 0f, 0f), null);
		jsonObject["majorRadius"] = geometry.MajorRadius ?? 0f;
		jsonObject["minorRadius"] = geometry.MinorRadius ?? 0f;
		jsonObject["rotation"] = geometry.RotationDegrees ?? 0f;
		break;
	case "RAY":
	case "XLINE":
		jsonObject[StringTable.cgt()] = ToJsonPoint(geometry.Position ?? new ScPoint(0f, 0f, 0f), null);
		jsonObject[StringTable.cgU()] = geometry.DirectionX;
		jsonObject[StringTable.cgu()] = geometry.DirectionY;
		break;
	case "DONUT":
		jsonObject["center"] = ToJsonPoint(geometry.Center ?? new ScPoint(0f, 0f, 0f), null);
		jsonObject["innerRadius"] = geometry.InnerRadius ?? 0f;
		jsonObject["outerRadius"] = geometry.OuterRadius ?? 0f;
		break;
	case "TEXT":
	case "MTEXT":
		jsonObject["insert"] = ToJsonPoint(geometry.InsertionPoint ?? new ScPoint(0f, 0f, 0f), null);
		jsonObject["value"] = geometry.Text ?? string.Empty;
		jsonObject["height"] = geometry.Height ?? 12f;
		jsonObject["rotation"] = geometry.RotationDegrees ?? 0f;
		jsonObject["style"] = geometry.StyleName ?? StringTable.WS();
		jsonObject["fontName"] = geometry.FontName ?? StringTable.aOp();
		jsonObject["fontStyle"] = geometry.FontStyle ?? StringTable.biJ();
		jsonObject["widthFactor"] = geometry.WidthFactor ?? 1f;
		jsonObject["obliqueAngle"] = geometry.ObliqueAngle ?? 0f;
		jsonObject["isUpsideDown"] = geometry.IsUpsideDown ?? false;
		jsonObject["isBackwards"] = geometry.IsBackwards ?? false;
		jsonObject["horizontalAlignment"] = geometry.HorizontalJustification ?? TextHorizontalJustification.Left.ToString();
		jsonObject["verticalAlignment"] = geometry.VerticalJustification ?? TextVerticalJustification.Baseline.ToString();
		jsonObject["attachmentPoint"] = geometry.AttachmentPoint ?? TextAttachmentPoint.Left.ToString();
		// TEXT and MTEXT share the fields above; only the expanded MTEXT type goes on to write a
		// wrapping width and paragraph formats.
		if (ExpandKeyCode(entity.EntityType) != "MTEXT")
		{
			break;
		}
		jsonObject["width"] = geometry.Width ?? 120f;
		if (geometry.ParagraphFormats.Count > 0)
		{
			jsonObject["paragraphFormats"] = new JsonArray(geometry.ParagraphFormats.Select(ToJsonParagraphFormat).ToArray());
		}
		break;
	case "IMAGE":
		jsonObject["sourceFile"] = geometry.SourceFilePath ?? string.Empty;
		jsonObject["insert"] = ToJsonPoint(geometry.InsertionPoint ?? new ScPoint(0f, 0f, 0f), null);
		jsonObject["uVector"] = ToJsonPoint(geometry.WidthVector ?? new ScPoint(0f, 0f, 0f), null);
		jsonObject["vVector"] = ToJsonPoint(geometry.HeightVector ?? new ScPoint(0f, 0f, 0f), null);
		jsonObject["imageSizeX"] = geometry.ImageWidthPixels ?? 0;
		jsonObject["imageSizeY"] = geometry.ImageHeightPixels ?? 0;
		jsonObject["transparency"] = geometry.TransparencyPercent ?? 0f;
		break;
	case string kind when kind == StringTable.FF():
		jsonObject["vertices"] = new JsonArray((geometry.Vertices ?? new List<ScPoint>()).Select((ScPoint point) => ToJsonPoint(point, null)).ToArray());
		break;
	case string kind when kind == StringTable.cfH():
		jsonObject["points"] = new JsonArray((geometry.BoundaryVertices ?? new List<ScPoint>()).Select((ScPoint point) => ToJsonPoint(point, null)).ToArray());
		break;
	case string kind when kind == StringTable.bPv():
		jsonObject["blockName"] = geometry.BlockName ?? string.Empty;
		jsonObject["insert"] = ToJsonPoint(geometry.InsertionPoint ?? new ScPoint(0f, 0f, 0f), null);
		jsonObject["scale"] = new JsonObject
		{
			["x"] = geometry.ScaleX ?? 1f,
			["y"] = geometry.ScaleY ?? (geometry.ScaleX ?? 1f),
			["z"] = 1f
		};
		jsonObject["rotation"] = geometry.RotationDegrees ?? 0f;
		break;
	case string kind when kind == StringTable.cgg():
		// The terrain surface is serialized whole with the shared serializer options held in SerializerOptions.
		jsonObject["surface"] = JsonSerializer.SerializeToNode(geometry.TinSurface, SerializerOptions);
		break;
	}
	return jsonObject;
}
}
