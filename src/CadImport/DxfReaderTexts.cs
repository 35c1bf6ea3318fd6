using System.Collections.Generic;
using System.Globalization;

namespace CadImport;

/// <summary>
/// Keyed texts of the text-DXF reader: the DXF group values it matches (section, table and entity
/// names) and the defaults it fills in. Its progress and diagnostic messages are not in the
/// source: a key that is not listed comes back as the key itself.
/// </summary>
public static class DxfReaderTexts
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
    };

    public static string Get(string key)
        => Texts.TryGetValue(key, out string? text) ? text : key;

    public static string Get(string key, params object?[] args)
        => string.Format(CultureInfo.InvariantCulture, Get(key), args);
}
