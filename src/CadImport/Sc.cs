using System.Collections.Generic;
using System.Globalization;

namespace CadImport;

/// <summary>
/// Keyed texts of the text-DXF reader: the DXF group values it matches (section, table and entity
/// names), the defaults it fills in, and its progress and diagnostic messages. A key that is not
/// listed comes back as the key itself.
/// </summary>
public static class Sc
{
    private static readonly Dictionary<string, string> Texts = new(StringComparer.Ordinal)
    {
        // DXF structure and entity names, compared with the file's group values.
        ["cad.dxf.section"] = "SECTION",
        ["section.endsec"] = "ENDSEC",
        ["cad.dxf.table"] = "TABLE",
        ["cad.dxf.endTab"] = "ENDTAB",
        ["cad.dxf.layer"] = "LAYER",
        ["cad.dxf.blocks"] = "BLOCKS",
        ["cad.dxf.block"] = "BLOCK",
        ["cad.dxf.endBlk"] = "ENDBLK",
        ["cad.dxf.entities"] = "ENTITIES",
        ["cad.dxf.seqend"] = "SEQEND",
        ["cad.dxf.vertex"] = "VERTEX",
        ["cad.dxf.line"] = "LINE",
        ["cad.dxf.polyline"] = "POLYLINE",
        ["cad.dxf.lwPolyline"] = "LWPOLYLINE",
        ["cad.dxf.circle"] = "CIRCLE",
        ["cad.dxf.arc"] = "ARC",
        ["cad.dxf.ellipse"] = "ELLIPSE",
        ["cad.dxf.point"] = "POINT",
        ["cad.dxf.xLine"] = "XLINE",
        ["cad.dxf.rayLine"] = "RAY",
        ["cad.dxf.text"] = "TEXT",
        ["cad.dxf.mText"] = "MTEXT",
        ["cad.dxf.insert"] = "INSERT",
        ["cad.dxf.attDef"] = "ATTDEF",
        ["cad.dxf.attrib"] = "ATTRIB",
        ["cad.dxf.leader"] = "LEADER",

        // Defaults and text tokens.
        ["layer.0"] = "0",
        ["color.byLayer"] = "ByLayer",
        ["color.white"] = "White",
        ["cad.dxf.byLayer"] = "ByLayer",
        ["style.standard"] = "Standard",
        ["font.romans"] = "romans",
        ["font.normal"] = "Normal",
        ["block.defaultLayer"] = "Unitless",
        ["cad.dxf.defaultValue"] = "",
        ["cad.dxf.unnamedBlock"] = "UNNAMED_BLOCK",
        ["cad.dxf.sccad"] = "SCCAD",
        ["cad.dxf.carriageReturn"] = "\r",
        ["cad.dxf.space"] = " ",
        ["cad.dxf.paragraphToken"] = "\\P",
        ["cad.dxf.relativeScaleSuffix"] = "x",
        ["cad.inventoryValuesSeparator"] = ": ",

        // Progress.
        ["progress.reading"] = "Reading DXF",
        ["progress.parsing"] = "Parsing DXF",
        ["progress.splittingPairs"] = "Splitting group code pairs",
        ["progress.parsingTables"] = "Parsing tables",
        ["progress.extractingLayers"] = "Extracting layers",
        ["progress.parsingBlocks"] = "Parsing blocks",
        ["progress.extractingBlocks"] = "Extracting block definitions",
        ["progress.parsingEntities"] = "Parsing entities",
        ["progress.extractingEntities"] = "Extracting entities",
        ["progress.importedEntities"] = "Imported entities",
        ["progress.countEntities"] = "Counting entities",

        // Sidecar errors.
        ["msg.sccad_file_is_empty"] = "The sidecar file is empty.",
        ["msg.sccad_invalid_format"] = "The sidecar file is not valid JSON.",
        ["msg.sccad_root_must_be_object"] = "The sidecar root must be a JSON object.",
        ["msg.sccad_invalid_schema"] = "The sidecar schema version is missing or invalid.",
        ["msg.sccad_unsupported_schema"] = "Unsupported sidecar schema version {0}.",
        ["cadDxfImport.invalidSidecarFormat"] = "The sidecar format is invalid.",
        ["cad.DxfImport.SidecarLoadFailed"] = "The sidecar could not be loaded; defaults are used.",

        // Diagnostics.
        ["cad.dxf.bLOCKSSection"] = "BLOCKS section found.",
        ["cad.dxf.extractedBlockEntityTextHandle"] = "Extracted block {0}.",
        ["cad.dxf.skippingAnonymousBlockDefinitionName"] = "Skipping anonymous block definition {0}.",
        ["cad.dxf.attributeDefinitionBlockAtTextHeightRotation"] = "Attribute definition in block {0}: tag {1}, text height {2}, height {3}, at {4},{5}, rotation {6}.",
        ["cad.dxf.adjustedSegmentedMTextRun"] = "Adjusted segmented text run ({0}) \"{1}\": first point {2},{3}, align point {4},{5}, height {6}, width {7}.",
        ["cad.dxf.extractedEntityCodeInsertAtMUnderlinedoversizeExplodedimensionMTextAligndimension"] = "Extracted text in block {0} \"{1}\": first point {2},{3}, align point {4},{5}, codes 72={6} 73={7}, align point too far: {8}, insertion {9},{10}, {11}.",
        ["cad.dxf.extractedMTextEntity"] = "Extracted MTEXT in block {0} \"{1}\": at {2},{3}, width {4}, height {5}, rotation {6}.",
        ["cad.dxf.insertReferencesBlock"] = "INSERT references block {0} at {1},{2}, scale {3},{4}, rotation {5}.",
        ["cad.dxf.targetBlockUnavailableAfterDxfImport"] = "Block {0} is not available after the DXF import; the insert is dropped.",
        ["cad.dxf.insertAttributeTransformed"] = "Attribute of block {0} transformed: tag {1}, height {2}, scale {3},{4}, new height {5}, at {6},{7}, rotation {8}.",
        ["cad.dxf.insertEntityTargetBlockInsertPoint"] = "Inserted block {0} with base point {1},{2}: points {3}, bounds {4}.",
        ["cad.dxf.createdMissingLayer"] = "Created missing layer {0}.",
        ["cad.dxf.mTextFormattingRemoved"] = "MTEXT formatting removed: {0}; unknown codes: {1}.",
        ["cad.dxf.entityDataIncomplete"] = "Entity data is incomplete.",
        ["cad.dxf.missingRenderableGeometry"] = "No renderable geometry.",
        ["cad.dxf.nonFiniteGeometryCoordinates"] = "Geometry has non-finite coordinates."
    };

    public static string Get(string key)
        => Texts.TryGetValue(key, out string? text) ? text : key;

    public static string Get(string key, params object?[] args)
        => string.Format(CultureInfo.InvariantCulture, Get(key), args);
}
