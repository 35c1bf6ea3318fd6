/*
 * Helpers for the importer's other partial code as it maps an ACadSharp document into the app's
 * CAD model. Application names are trimmed, deduplicated case-insensitively, sorted, and always
 * include one default name. Layer, color, line type and line weight values are turned into names
 * or numbers and grouped into a LayerStyleKey. Points and angles given relative to an entity
 * normal go through an axis basis built from that normal to reach world space. Block inserts use
 * BlockInsertTransform, and each block definition is built once per resolver, which also refuses
 * to build a block that is already being built.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using ACadSharp;
using ACadSharp.Entities;
using ACadSharp.Tables;
using CSMath;
using Localization;
using Platform;
using GalriNor.App.CAD.Entities;
using GalriNor.App.CAD.Models;

namespace CadImport;

public sealed partial class CadEntityImporter
{
    /// <summary>
    /// Used for both serializing and deserializing, so the clone helpers' JSON round trip reads
    /// back the same camel-case property names it wrote.
    /// </summary>
    private static readonly JsonSerializerOptions jsonOptions = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        WriteIndented = false
    };

    /// <summary>
    /// Matched case-insensitively; each key maps to four strings, and one entry repeats its first
    /// pair as its second pair.
    /// </summary>
    private static readonly Dictionary<string, (string, string, string, string)> FontFileTable = new(StringComparer.OrdinalIgnoreCase)
    {
        [StringTable.aOp()] = (StringTable.dbO(), StringTable.dbo(), StringTable.dbP(), StringTable.dbp()),
        [StringTable.bif()] = (StringTable.dbQ(), StringTable.dbq(), StringTable.dbR(), StringTable.dbr()),
        [StringTable.biF()] = (StringTable.dbS(), StringTable.dbs(), StringTable.dbT(), StringTable.dbt()),
        [StringTable.bid()] = (StringTable.dbU(), StringTable.dbu(), StringTable.dbV(), StringTable.dbv()),
        [StringTable.bie()] = (StringTable.dbW(), StringTable.dbw(), StringTable.dbW(), StringTable.dbw()),
        [StringTable.aQK()] = (StringTable.dbX(), StringTable.dbx(), StringTable.dbY(), StringTable.dby()),
        [StringTable.Be()] = (StringTable.dbZ(), StringTable.dbz(), StringTable.dCA(), StringTable.dCa())
    };

    private static readonly HashSet<string> BundledFontNames = new(StringComparer.OrdinalIgnoreCase)
    {
        StringTable.dbb(), StringTable.dCB(), StringTable.dCb(), StringTable.dCC(), StringTable.dCc(),
        StringTable.dCD(), StringTable.dCd(), StringTable.dCE(), StringTable.dCe(), StringTable.dCF(),
        StringTable.dCf(), StringTable.dCG(), StringTable.dCg(), StringTable.dCH(), StringTable.dCh(),
        StringTable.dCI(), StringTable.dCi(), StringTable.dCJ(), StringTable.dCj(), StringTable.dCK(),
        StringTable.dCk(), StringTable.dCL(), StringTable.dCl(), StringTable.dCM(), StringTable.dCm(),
        StringTable.dCN()
    };

    /// <summary>
    /// Keys are matched case-insensitively; every array has an even length, alternating a
    /// non-negative entry with a negative one.
    /// </summary>
    private static readonly Dictionary<string, double[]> LineTypePatterns = new(StringComparer.OrdinalIgnoreCase)
    {
        [StringTable.CIH()] = new[] { 0.25, -0.125 },
        [StringTable.dCn()] = new[] { 0.125, -0.0625 },
        [StringTable.dCO()] = new[] { 0.5, -0.25 },
        [StringTable.Cgp()] = new[] { 0.5, -0.25 },
        [StringTable.dCo()] = new[] { 0.25, -0.125 },
        [StringTable.dCP()] = new[] { 1.0, -0.5 },
        [StringTable.dCp()] = new[] { 1.25, -0.25, 0.25, -0.25 },
        [StringTable.dCQ()] = new[] { 0.75, -0.125, 0.125, -0.125 },
        [StringTable.dCq()] = new[] { 2.5, -0.5, 0.5, -0.5 },
        [StringTable.dCR()] = new[] { 1.25, -0.25, 0.25, -0.25, 0.25, -0.25 },
        [StringTable.dCr()] = new[] { 0.625, -0.125, 0.125, -0.125, 0.125, -0.125 },
        [StringTable.dCS()] = new[] { 0.0, -0.25 },
        [StringTable.dCs()] = new[] { 0.0, -0.125 },
        [StringTable.dCT()] = new[] { 0.0, -0.25 },
        [StringTable.dCt()] = new[] { 0.5, -0.25, 0.0, -0.25 },
        [StringTable.dCU()] = new[] { 0.25, -0.125, 0.0, -0.125 },
        [StringTable.dCu()] = new[] { 0.5, -0.25, 0.5, -0.25, 0.0, -0.25 },
        [StringTable.dCV()] = new[] { 0.25, -0.125, 0.25, -0.125, 0.0, -0.125 },
        [StringTable.auJ()] = new[] { 0.5, -0.25, 0.5, -0.25, 0.0, -0.25, 0.0, -0.25 },
        [StringTable.dCv()] = new[] { 0.25, -0.125, 0.25, -0.125, 0.0, -0.125, 0.0, -0.125 }
    };

    /// <summary>
    /// Makes a deep copy by serializing to JSON and reading it back, so the result shares no
    /// objects with the input; a null read-back yields a fresh empty instance.
    /// </summary>
    private static CadNodSidecarData CloneSidecarData(CadNodSidecarData data)
    {
        var json = JsonSerializer.Serialize(data, jsonOptions);
        return JsonSerializer.Deserialize<CadNodSidecarData>(json, jsonOptions) ?? new CadNodSidecarData();
    }

    /// <summary>
    /// Same JSON round trip as CloneSidecarData; values come back as whatever the deserializer
    /// produces for object-typed entries, not the original instances.
    /// </summary>
    private static Dictionary<string, object?> CloneDictionary(Dictionary<string, object?> source)
    {
        var json = JsonSerializer.Serialize(source, jsonOptions);
        return JsonSerializer.Deserialize<Dictionary<string, object?>>(json, jsonOptions) ?? new Dictionary<string, object?>();
    }

    private static List<string> ReadRegisteredApplications(CadDocument document, ImportStatistics diagnostics)
    {
        var apps = NormalizeAppNames(document.AppIds.Select(appId => appId.Name));
        // The count includes the default name that NormalizeAppNames always adds, so it is at
        // least one even when the document has no AppIds.
        diagnostics.RegisteredApplicationsImported = apps.Count;
        return apps;
    }

    private static List<string> CollectApplicationNames(CadDrawing plan, IEnumerable<string>? registeredApplications)
    {
        // For each entity, its own XData record is placed before its foreign records, and only
        // each record's application name is kept.
        var entityAppIds = plan.Entities.SelectMany(entity => entity.ForeignXData.Prepend(entity.XData).Select(record => record.ApplicationName));
        // A null registered list counts as empty, so only entity names plus the default name
        // remain.
        return NormalizeAppNames((registeredApplications ?? Array.Empty<string>()).Concat(entityAppIds));
    }

    private static List<string> NormalizeAppNames(IEnumerable<string> applications)
    {
        // Seeded with the same default name TrimAppName uses for blank input, so the result is
        // never empty.
        var set = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { StringTable.bLc() };
        foreach (var app in applications)
        {
            // Blank or whitespace-only names are dropped rather than mapped to the default.
            // Trimmed duplicates collapse to the first spelling added: " Foo" then "foo" keeps
            // "Foo".
            if (!string.IsNullOrWhiteSpace(app))
                set.Add(TrimAppName(app));
        }

        return set.OrderBy(app => app, StringComparer.OrdinalIgnoreCase).ToList();
    }

    /// <summary>
    /// Looks up the AppId by trimmed name and, when none exists, adds a new AppId through TryAdd
    /// and returns its result.
    /// </summary>
    private static AppId GetOrAddAppId(CadDocument document, string appName)
    {
        var normalized = TrimAppName(appName);
        return document.AppIds.TryGetValue(normalized, out var existing)
            ? existing
            : document.AppIds.TryAdd(new AppId(normalized));
    }

    private static string TrimAppName(string? appName)
        => string.IsNullOrWhiteSpace(appName) ? StringTable.bLc() : appName.Trim();

    /// <summary>
    /// True only for the text "true" in any letter case; null or any other text gives false.
    /// </summary>
    private static bool IsDefaultAppName(string? value)
        => value?.Equals("true", StringComparison.OrdinalIgnoreCase) ?? false;

    /// <summary>
    /// Hex is tried first, so a digit-only string such as "10" gives 16. The decimal parse runs
    /// only when the hex parse fails.
    /// </summary>
    private static bool TryParseHandle(string? value, out ulong handle)
        => ulong.TryParse(value, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out handle)
           || ulong.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out handle);

    /// <summary>
    /// Blank layer names become "0" and a missing line type becomes "ByLayer". Color is mapped with
    /// isLayerStyle false, so a ByLayer entity color stays "ByLayer" in the key.
    /// </summary>
    private static LayerStyleKey CreateLayerStyleKey(ACadSharp.Entities.Entity entity)
    {
        return new LayerStyleKey(
            string.IsNullOrWhiteSpace(entity.Layer?.Name) ? "0" : entity.Layer.Name,
            ColorToName(entity.Color, isLayerStyle: false),
            entity.LineType?.Name ?? "ByLayer",
            LineWeightToValue(entity.LineWeight));
    }

    private static string ColorToName(Color color, bool isLayerStyle)
    {
        // For a layer's own style, ByLayer has nothing to defer to, so it resolves to the name of
        // ACI index 7.
        if (color.IsByLayer)
            return isLayerStyle ? LayerStandards.ColorAciToName(7) : "ByLayer";
        if (color.IsByBlock)
            return "ByBlock";

        // True colors are reduced to an approximate index, so distinct RGB values can share one
        // name.
        var index = color.IsTrueColor ? color.GetApproxIndex() : color.Index;
        return LayerStandards.ColorAciToName(index);
    }

    private static float LineWeightToValue(LineWeightType lineWeight)
        => CadLineWeight.Normalize(Convert.ToInt16((short)lineWeight, CultureInfo.InvariantCulture));

    /// <summary>
    /// The normalized value is treated as the enum's short code. The float-to-short cast truncates,
    /// and any code that is not a defined LineWeightType member falls back to ByLayer.
    /// </summary>
    private static LineWeightType LineWeightFromValue(float lineWeightMm)
    {
        var hundredths = CadLineWeight.Normalize(lineWeightMm);
        return Enum.IsDefined(typeof(LineWeightType), (short)hundredths) ? (LineWeightType)(short)hundredths : LineWeightType.ByLayer;
    }

    private static ScPoint ToScPoint(XYZ point)
        => new(point.X, point.Y, point.Z);

    /// <summary>
    /// Maps an object-space point into world space by taking x, y and z as weights on the basis
    /// axes from ComputeAxisBasis.
    /// </summary>
    private static ScPoint ObjectToWorldPoint(XYZ point, XYZ normal)
    {
        // For the default normal the basis is the identity, so this shortcut returns the same
        // result without the math.
        if (IsDefaultNormal(normal))
            return ToScPoint(point);

        var (xAxis, yAxis, zAxis) = ComputeAxisBasis(normal);
        return new ScPoint(
            point.X * xAxis.X + point.Y * yAxis.X + point.Z * zAxis.X,
            point.X * xAxis.Y + point.Y * yAxis.Y + point.Z * zAxis.Y,
            point.X * xAxis.Z + point.Y * yAxis.Z + point.Z * zAxis.Z);
    }

    private static XYZ ToXyz(ScPoint point)
        => new(point.PreciseX, point.PreciseY, point.PreciseZ);

    /// <summary>
    /// NaN and infinities become 0, and finite values outside float range are pinned, e.g. 1e40
    /// gives float.MaxValue.
    /// </summary>
    private static float ClampToFloat(double value)
        => !double.IsFinite(value)
            ? 0f
            : value > float.MaxValue
                ? float.MaxValue
                : value < float.MinValue
                    ? float.MinValue
                    : (float)value;

    private static double ToRadians(double degrees) => degrees * Math.PI / 180.0;

    private static float RadiansToNormalizedDegrees(double radians)
        => NormalizeDegrees(ClampToFloat(radians * 180.0 / Math.PI));

    /// <summary>
    /// Turns an angle measured in the normal's plane into a world XY angle in degrees within [0,
    /// 360).
    /// </summary>
    private static float ObjectToWorldAngle(double radians, XYZ normal)
    {
        if (IsDefaultNormal(normal))
            return RadiansToNormalizedDegrees(radians);

        var (xAxis, yAxis, _) = ComputeAxisBasis(normal);
        var cos = Math.Cos(radians);
        var sin = Math.Sin(radians);
        // The unit direction (cos, sin) is expressed on the plane's X and Y axes, and its world Z
        // part is dropped. With normal (0,0,-1) the X axis is (-1,0,0), so an angle of 0 becomes
        // atan2(0, -1) = 180 degrees.
        var worldX = xAxis.X * cos + yAxis.X * sin;
        var worldY = xAxis.Y * cos + yAxis.Y * sin;
        return NormalizeDegrees(ClampToFloat(Math.Atan2(worldY, worldX) * 180.0 / Math.PI));
    }

    private static float NormalizeDegrees(float degrees)
    {
        // Float remainder keeps the dividend's sign, so -90 gives -90 and is shifted to 270; 720
        // gives 0.
        var normalized = degrees % 360f;
        return normalized < 0f ? normalized + 360f : normalized;
    }

    /// <summary>
    /// Builds a right-handed basis from a normal. The reference axis is world Y when the normal
    /// lies within 1/64 of world Z in both X and Y, and world Z otherwise; X = reference × normal
    /// and Y = normal × X.
    /// </summary>
    private static (XYZ XAxis, XYZ YAxis, XYZ ZAxis) ComputeAxisBasis(XYZ normal)
    {
        var zAxis = NormalizeVector(normal);
        var reference = Math.Abs(zAxis.X) < 1.0 / 64.0 && Math.Abs(zAxis.Y) < 1.0 / 64.0
            ? new XYZ(0, 1, 0)
            : new XYZ(0, 0, 1);
        var xAxis = NormalizeVector(XYZ.Cross(reference, zAxis));
        var yAxis = NormalizeVector(XYZ.Cross(zAxis, xAxis));
        return (xAxis, yAxis, zAxis);
    }

    /// <summary>
    /// A vector of length 1e-9 or less becomes +Z. A zero normal therefore gets the identity basis,
    /// just like (0,0,2), even though IsDefaultNormal rejects both.
    /// </summary>
    private static XYZ NormalizeVector(XYZ value)
    {
        var length = Math.Sqrt(value.X * value.X + value.Y * value.Y + value.Z * value.Z);
        return length <= 1e-9
            ? new XYZ(0, 0, 1)
            : new XYZ(value.X / length, value.Y / length, value.Z / length);
    }

    private static bool IsDefaultNormal(XYZ value)
        => Math.Abs(value.X) <= 1e-9 && Math.Abs(value.Y) <= 1e-9 && Math.Abs(value.Z - 1.0) <= 1e-9;

    private static bool IsZeroVector(XYZ value)
        => Math.Abs(value.X) <= 1e-9 && Math.Abs(value.Y) <= 1e-9 && Math.Abs(value.Z) <= 1e-9;

    /// <summary>
    /// Invariant culture keeps '.' as the decimal separator whatever the user's locale.
    /// </summary>
    private static string FormatVector(XYZ value)
        => string.Create(CultureInfo.InvariantCulture, $"({value.X}, {value.Y}, {value.Z})");

    private static string FormatPoint(ScPoint value)
        => string.Create(CultureInfo.InvariantCulture, $"({value.PreciseX}, {value.PreciseY}, {value.PreciseZ})");

    private static string ShortenLabel(string value)
    {
        // CR, LF and tab each become one space, so "\r\n" turns into two spaces; the result is
        // then cut to 60 characters.
        var sanitized = value.Replace("\r", " ", StringComparison.Ordinal).Replace("\n", " ", StringComparison.Ordinal).Replace("\t", " ", StringComparison.OrdinalIgnoreCase);
        return sanitized.Length > 60 ? sanitized[..60] : sanitized;
    }

    /// <summary>
    /// Blank or missing paths do nothing, and any exception from the delete is swallowed, so
    /// callers never see a failure.
    /// </summary>
    private static void TryDeleteFile(string? path)
    {
        try
        {
            if (!string.IsNullOrWhiteSpace(path) && File.Exists(path)) File.Delete(path);
        }
        catch { }
    }

    /// <summary>
    /// Maps points between a block's local space and world space: scale on each axis, then rotate
    /// about the insertion point, with Z only offset.
    /// </summary>
    private readonly record struct BlockInsertTransform(ScPoint InsertionPoint, double ScaleX, double ScaleY, double RotationDegrees)
    {
        /// <summary>
        /// Mean of the absolute scales with a floor of 0.001, e.g. ScaleX 2 and ScaleY -4 give 3.
        /// </summary>
        public double UniformScale => Math.Max((Math.Abs(ScaleX) + Math.Abs(ScaleY)) / 2.0, 0.001);

        /// <summary>
        /// A scale with magnitude 1e-6 or less is replaced by 1, which keeps ToLocal from dividing
        /// by zero for transforms made here.
        /// </summary>
        public static BlockInsertTransform Create(ScPoint insertionPoint, double scaleX, double scaleY, double rotationDegrees)
            => new(insertionPoint,
                Math.Abs(scaleX) <= 1e-6 ? 1.0 : scaleX,
                Math.Abs(scaleY) <= 1e-6 ? 1.0 : scaleY,
                rotationDegrees);

        /// <summary>
        /// Insertion (10,0), scale 2 on both axes, rotation 90 and local (1,0) give world (10,2).
        /// </summary>
        public ScPoint ToWorld(ScPoint local)
        {
            var radians = RotationDegrees * Math.PI / 180.0;
            var cos = Math.Cos(radians);
            var sin = Math.Sin(radians);
            return new ScPoint(
                InsertionPoint.PreciseX + (local.PreciseX * ScaleX * cos) - (local.PreciseY * ScaleY * sin),
                InsertionPoint.PreciseY + (local.PreciseX * ScaleX * sin) + (local.PreciseY * ScaleY * cos),
                InsertionPoint.PreciseZ + local.PreciseZ);
        }

        /// <summary>
        /// Inverts ToWorld in X and Y: translate, rotate by the negated angle, then divide by
        /// scale. World (10,2) from the ToWorld example returns to (1,0). Z is always set to 0, not
        /// restored.
        /// </summary>
        public ScPoint ToLocal(ScPoint world)
        {
            var radians = -RotationDegrees * Math.PI / 180.0;
            var dx = world.PreciseX - InsertionPoint.PreciseX;
            var dy = world.PreciseY - InsertionPoint.PreciseY;
            var cos = Math.Cos(radians);
            var sin = Math.Sin(radians);
            var rotatedX = (dx * cos) - (dy * sin);
            var rotatedY = (dx * sin) + (dy * cos);
            return new ScPoint(rotatedX / ScaleX, rotatedY / ScaleY, 0.0);
        }
    }

    /// <summary>
    /// Builds each block definition once per resolver and returns the cached result on later
    /// requests for the same BlockRecord.
    /// </summary>
    private sealed class BlockDefinitionResolver
    {
        private readonly Dictionary<BlockRecord, ScBlockDefinition> blockDefinitions = new();
        /// <summary>
        /// Records currently being built; meeting one again means a block contains itself directly
        /// or through nested blocks.
        /// </summary>
        private readonly HashSet<BlockRecord> blocksInProgress = new();

        public BlockDefinitionResolver(CadDocument document, ImportStatistics diagnostics)
        {
            Document = document;
            Diagnostics = diagnostics;
        }

        public CadDocument Document { get; }
        public ImportStatistics Diagnostics { get; }
        /// <summary>
        /// Builds a new list on each access, leaving out null values.
        /// </summary>
        public List<ScBlockDefinition> BlockDefinitions => blockDefinitions.Values.Where(block => block != null).Select(block => block!).ToList();

        public ScBlockDefinition? GetOrBuildBlockDefinition(BlockRecord? blockRecord)
        {
            if (blockRecord is null)
                return null;

            if (blockDefinitions.TryGetValue(blockRecord, out var cached))
                return cached;

            // Add returns false when the record is already being built, so the cycle is logged and
            // cut with null instead of recursing forever.
            if (!blocksInProgress.Add(blockRecord))
            {
                Diagnostics.Messages.Add("Skipped recursive block definition while mapping native CAD: " + blockRecord.Name + StringTable.blZ());
                return null;
            }

            try
            {
                // ImportBlock receives this resolver, so nested block lookups return here and go
                // through the same cache and cycle check.
                var definition = ImportBlock(blockRecord, this);
                blockDefinitions[blockRecord] = definition;
                return definition;
            }
            finally
            {
                // Runs even when ImportBlock throws; that record was not cached, so a later
                // request tries the build again.
                blocksInProgress.Remove(blockRecord);
            }
        }
    }

    private sealed partial record LayerStyleKey(string LayerName, string ColorName, string LineTypeName, float LineWeight);
}
