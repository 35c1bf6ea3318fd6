/*
 * Converts CAD document models into the project's serializable forms and back. Block attribute
 * references are mapped in both directions, and entity geometry is written into a JsonObject by a
 * branch picked from the entity kind. The attribute pair works as a round trip:
 * ToScalcBlockAttribute writes the line weight as a display string, and ToCadBlockAttribute parses
 * it back. On the way back in, blank strings, missing positions and non-positive width factors are
 * replaced with defaults. EntityToJsonObject writes only the fields each kind uses and fills unset
 * nullable geometry with fixed defaults, so every key it emits holds a concrete value.
 */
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
/// Copies each attribute field one to one. The position goes through ToJsonPoint with no elevation,
/// and the line weight becomes text through CadLineWeight.ToDisplayString, which
/// ToCadBlockAttribute later reads back with ParseLineWeight.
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
/// <summary>
/// Rebuilds the CAD attribute from its serialized form. Every string field that is null, empty or
/// whitespace falls back to a fixed StringTable default, so loaded attributes never carry blank
/// layer, style or justification values.
/// </summary>
private static CadBlockAttributeReferenceDocument ToCadBlockAttribute(ScalcBlockAttributeReference attribute)
{
CadBlockAttributeReferenceDocument document=new CadBlockAttributeReferenceDocument{Tag=attribute.Tag,Value=attribute.Value};
// A position that ReadPoint cannot produce becomes the origin, so the attribute still has a
// location.
document.Position=ReadPoint(attribute.Position) ?? new ScPoint(0f,0f,0f);
document.Height=(float)attribute.Height;
document.RotationDegrees=(float)attribute.Rotation;
// IsNullOrWhiteSpace treats an input of "   " the same as null, so a layer made only of spaces
// also gets the default.
document.Layer=string.IsNullOrWhiteSpace(attribute.Layer)?StringTable.n():attribute.Layer;
document.Color=string.IsNullOrWhiteSpace(attribute.Color)?StringTable.bHx():attribute.Color;
document.LineType=string.IsNullOrWhiteSpace(attribute.Linetype)?StringTable.bHv():attribute.Linetype;
// When the stored text cannot be parsed, ParseLineWeight receives -1 as its fallback.
document.LineWeight=ParseLineWeight(attribute.Lineweight,-1);
document.StyleName=string.IsNullOrWhiteSpace(attribute.TextStyle)?StringTable.WS():attribute.TextStyle;
document.FontName=string.IsNullOrWhiteSpace(attribute.FontName)?StringTable.aOp():attribute.FontName;
document.FontStyle=string.IsNullOrWhiteSpace(attribute.FontStyle)?StringTable.biJ():attribute.FontStyle;
// A width factor of zero or below would give text no width, so it becomes 1. For example, 0 and
// -0.5 both give 1f, while 0.8 stays 0.8f.
document.WidthFactor=(float)(attribute.WidthFactor<=0d?1d:attribute.WidthFactor);
document.TextWidth=attribute.TextWidth;
document.IsVisible=attribute.IsVisible;
document.HorizontalJustification=string.IsNullOrWhiteSpace(attribute.HorizontalJustification)?StringTable.bJZ():attribute.HorizontalJustification;
document.VerticalJustification=string.IsNullOrWhiteSpace(attribute.VerticalJustification)?StringTable.cHi():attribute.VerticalJustification;
// The attachment point uses the same StringTable default as the horizontal justification.
document.AttachmentPoint=string.IsNullOrWhiteSpace(attribute.AttachmentPoint)?StringTable.bJZ():attribute.AttachmentPoint;
document.IsUpsideDown=attribute.IsUpsideDown;
document.IsBackwards=attribute.IsBackwards;
return document;
}
/// <summary>
/// Builds the geometry JSON for one entity. A kind that matches no case returns an empty object.
/// </summary>
private static JsonObject EntityToJsonObject(CadEntityDocument entity)
{
CadEntityGeometryDocument geometry=entity.Geometry;
JsonObject jsonObject=new JsonObject();
// A geometry flagged IsRay under the cgG entity type is sent to the auN branch, which writes a
// position and a direction in place of whatever the cgG kind would write. Every other type goes
// through ExpandKeyCode first.
string text=((entity.EntityType==StringTable.cgG() && geometry.IsRay)?StringTable.auN():ExpandKeyCode(entity.EntityType));
switch (text)
	{
	case string kind when kind == StringTable.bJa():
		// The vertex list is written only when it holds at least two points. Start and end are
		// always written, with the origin standing in for missing values.
		if (geometry.Vertices != null && geometry.Vertices.Count >= 2)
		{
			jsonObject[StringTable.cgH()] = new JsonArray(geometry.Vertices.Select((ScPoint point) => ToJsonPoint(point, null)).ToArray());
		}
		jsonObject[StringTable.cgh()] = ToJsonPoint(geometry.Start ?? new ScPoint(0f, 0f, 0f), null);
		jsonObject[StringTable.cgI()] = ToJsonPoint(geometry.End ?? new ScPoint(0f, 0f, 0f), null);
		jsonObject[StringTable.cgi()] = geometry.ArrowSize ?? 1f;
		break;
	case string kind when kind == StringTable.aUy():
		jsonObject[StringTable.cgh()] = ToJsonPoint(geometry.Start ?? new ScPoint(0f, 0f, 0f), null);
		jsonObject[StringTable.cgI()] = ToJsonPoint(geometry.End ?? new ScPoint(0f, 0f, 0f), null);
		break;
	case string kind when kind == StringTable.aKa():
		// A missing vertex list becomes an empty JSON array, so the key is always present for this
		// kind.
		jsonObject[StringTable.cgH()] = new JsonArray((geometry.Vertices ?? new List<ScPoint>()).Select((ScPoint point) => ToJsonPoint(point, null)).ToArray());
		jsonObject[StringTable.cgJ()] = geometry.IsClosed;
		// A null or zero constant width leaves the key out completely.
		if (geometry.ConstantWidth.HasValue && geometry.ConstantWidth.Value > 0f)
		{
			jsonObject[StringTable.cgK()] = geometry.ConstantWidth;
		}
		if (geometry.SegmentWidths != null && geometry.SegmentWidths.Count > 0)
		{
			jsonObject[StringTable.cgk()] = new JsonArray(geometry.SegmentWidths.Select((float width) => JsonValue.Create(width)).ToArray());
		}
		// Bulges are written only if at least one value exceeds float.Epsilon in magnitude. An
		// all-zero list, where every segment is straight, is omitted.
		if (geometry.Bulges != null && geometry.Bulges.Count > 0 && geometry.Bulges.Any((float b) => Math.Abs(b) > float.Epsilon))
		{
			jsonObject[StringTable.cgL()] = new JsonArray(geometry.Bulges.Select((float bulge) => JsonValue.Create(bulge)).ToArray());
		}
		break;
	case string kind when kind == StringTable.Vx():
		jsonObject[StringTable.Cwo()] = ToJsonPoint(geometry.Center ?? new ScPoint(0f, 0f, 0f), null);
		jsonObject[StringTable.cgl()] = geometry.Radius ?? 0f;
		break;
	case string kind when kind == StringTable.ni():
		jsonObject[StringTable.Cwo()] = ToJsonPoint(geometry.Center ?? new ScPoint(0f, 0f, 0f), null);
		jsonObject[StringTable.cgl()] = geometry.Radius ?? 0f;
		jsonObject[StringTable.cgM()] = geometry.StartAngleDegrees ?? 0f;
		jsonObject[StringTable.cgN()] = geometry.SweepAngleDegrees ?? 0f;
		break;
	case string kind when kind == StringTable.VW():
		// This is the only call in the method that passes an elevation to ToJsonPoint. An unset
		// PointElevation is written as 0.0.
		jsonObject[StringTable.cgO()] = ToJsonPoint(geometry.Position ?? new ScPoint(0f, 0f, 0f), geometry.PointElevation ?? 0.0);
		jsonObject[StringTable.cgP()] = geometry.PointStyleName ?? StringTable.bMo();
		jsonObject[StringTable.cgp()] = geometry.PointSize ?? 5f;
		// An unset screen-relative flag is written as true.
		jsonObject[StringTable.cgQ()] = geometry.PointSizeIsScreenRelative ?? true;
		break;
	case string kind when kind == StringTable.auf():
		jsonObject[StringTable.cgr()] = geometry.PatternName ?? StringTable.bRU();
		jsonObject[StringTable.cgR()] = new JsonArray((geometry.BoundaryVertices ?? new List<ScPoint>()).Select((ScPoint point) => ToJsonPoint(point, null)).ToArray());
		break;
	case string kind when kind == StringTable.auL():
		jsonObject[StringTable.Cwo()] = ToJsonPoint(geometry.Center ?? new ScPoint(0f, 0f, 0f), null);
		jsonObject[StringTable.cgS()] = geometry.MajorRadius ?? 0f;
		jsonObject[StringTable.cgs()] = geometry.MinorRadius ?? 0f;
		jsonObject[StringTable.cgT()] = geometry.RotationDegrees ?? 0f;
		break;
	case string kind when kind == StringTable.auN() || kind == StringTable.auM():
		jsonObject[StringTable.cgt()] = ToJsonPoint(geometry.Position ?? new ScPoint(0f, 0f, 0f), null);
		// DirectionX and DirectionY are written as they stand, with no default applied.
		jsonObject[StringTable.cgU()] = geometry.DirectionX;
		jsonObject[StringTable.cgu()] = geometry.DirectionY;
		break;
	case string kind when kind == StringTable.auO():
		jsonObject[StringTable.Cwo()] = ToJsonPoint(geometry.Center ?? new ScPoint(0f, 0f, 0f), null);
		jsonObject[StringTable.cgV()] = geometry.InnerRadius ?? 0f;
		jsonObject[StringTable.cgv()] = geometry.OuterRadius ?? 0f;
		break;
	// Two text kinds share these keys, and the Kz kind also gets width and paragraph formats
	// below.
	case string kind when kind == StringTable.Ky() || kind == StringTable.Kz():
		jsonObject[StringTable.cgW()] = ToJsonPoint(geometry.InsertionPoint ?? new ScPoint(0f, 0f, 0f), null);
		jsonObject[StringTable.cgw()] = geometry.Text ?? string.Empty;
		jsonObject[StringTable.cgX()] = geometry.Height ?? 12f;
		jsonObject[StringTable.cgT()] = geometry.RotationDegrees ?? 0f;
		jsonObject[StringTable.cgx()] = geometry.StyleName ?? StringTable.WS();
		jsonObject[StringTable.cgy()] = geometry.FontName ?? StringTable.aOp();
		jsonObject[StringTable.cgZ()] = geometry.FontStyle ?? StringTable.biJ();
		jsonObject[StringTable.cgz()] = geometry.WidthFactor ?? 1f;
		jsonObject[StringTable.cHA()] = geometry.ObliqueAngle ?? 0f;
		jsonObject[StringTable.cHa()] = geometry.IsUpsideDown ?? false;
		jsonObject[StringTable.cHB()] = geometry.IsBackwards ?? false;
		jsonObject[StringTable.cHb()] = geometry.HorizontalJustification ?? TextHorizontalJustification.Left.ToString();
		jsonObject[StringTable.cHC()] = geometry.VerticalJustification ?? TextVerticalJustification.Baseline.ToString();
		jsonObject[StringTable.cHc()] = geometry.AttachmentPoint ?? TextAttachmentPoint.Left.ToString();
		// The check expands entity.EntityType again instead of using kind. A Ky entity stops here,
		// and a Kz entity falls through to the extra fields.
		if (ExpandKeyCode(entity.EntityType) != StringTable.Kz())
		{
			break;
		}
		jsonObject[StringTable.bSw()] = geometry.Width ?? 120f;
		// ParagraphFormats is dereferenced without a null check, unlike the other collections in
		// this method.
		if (geometry.ParagraphFormats.Count > 0)
		{
			jsonObject[StringTable.cHD()] = new JsonArray(geometry.ParagraphFormats.Select(ToJsonParagraphFormat).ToArray());
		}
		break;
	case string kind when kind == StringTable.ahw():
		jsonObject[StringTable.cHf()] = geometry.SourceFilePath ?? string.Empty;
		jsonObject[StringTable.cgW()] = ToJsonPoint(geometry.InsertionPoint ?? new ScPoint(0f, 0f, 0f), null);
		jsonObject[StringTable.cHG()] = ToJsonPoint(geometry.WidthVector ?? new ScPoint(0f, 0f, 0f), null);
		jsonObject[StringTable.cHg()] = ToJsonPoint(geometry.HeightVector ?? new ScPoint(0f, 0f, 0f), null);
		jsonObject[StringTable.cHH()] = geometry.ImageWidthPixels ?? 0;
		jsonObject[StringTable.cHh()] = geometry.ImageHeightPixels ?? 0;
		jsonObject[StringTable.cHI()] = geometry.TransparencyPercent ?? 0f;
		break;
	case string kind when kind == StringTable.FF():
		jsonObject[StringTable.cgH()] = new JsonArray((geometry.Vertices ?? new List<ScPoint>()).Select((ScPoint point) => ToJsonPoint(point, null)).ToArray());
		break;
	case string kind when kind == StringTable.cfH():
		jsonObject[StringTable.cgR()] = new JsonArray((geometry.BoundaryVertices ?? new List<ScPoint>()).Select((ScPoint point) => ToJsonPoint(point, null)).ToArray());
		break;
	case string kind when kind == StringTable.bPv():
		jsonObject[StringTable.cHd()] = geometry.BlockName ?? string.Empty;
		jsonObject[StringTable.cgW()] = ToJsonPoint(geometry.InsertionPoint ?? new ScPoint(0f, 0f, 0f), null);
		jsonObject[StringTable.cHE()] = new JsonObject
		{
			[StringTable.brr()] = geometry.ScaleX ?? 1f,
			[StringTable.bhY()] = geometry.ScaleY ?? (geometry.ScaleX ?? 1f),
			[StringTable.CYI()] = 1f
		};
		jsonObject[StringTable.cgT()] = geometry.RotationDegrees ?? 0f;
		break;
	case string kind when kind == StringTable.cgg():
		// The terrain surface is serialized whole with the shared serializer options held in SerializerOptions.
		jsonObject[ScalcConstants.Terrain] = JsonSerializer.SerializeToNode(geometry.TinSurface, SerializerOptions);
		break;
	}
	return jsonObject;
}
}
