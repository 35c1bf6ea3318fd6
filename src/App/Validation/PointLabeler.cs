/*
 * Reads and rewrites how survey points and their text labels look in a CAD drawing, and builds
 * label text entities for survey points and for point entities already in a drawing. ReadSettings
 * starts from the drawing's stored settings and overrides them with values taken from the first
 * label text and the first point entity it finds. EditPointLabels stores the settings, recolours
 * the label layer and rescales point entities, and can also delete every label text and build new
 * ones. GetPointEntities recognises points by block name, layer name or XData application name.
 * TryCreateSourceDataFromEntity pulls out position, elevation, number and description, and
 * CreateLabelEntities stacks these as text lines to the right of the point.
 */
using System.Globalization;
using CadImport;
using Localization;
using Platform;
using GalriNor.App.CAD.Entities;
using GalriNor.App.CAD.Enums;
using GalriNor.App.CAD.Models;
using GalriNor.App.Services.Survey;
using GalriNor.App.Services.Terrain;

namespace App.Validation;

public sealed class PointLabeler
{
    public const string AttributeTag = "Point_Label";
    public const string PointBlockName = "PointBlock";
    public const string PointLabelXDataApp = "SELTANO_POINT_LABEL";

    /// <summary>
    /// Text height comes from the first ScText on the StringTable.bMK() layer. Block size comes
    /// from the first point's block scale or circle radius. Colour comes from the label layer. When
    /// none of these exist, the sanitized stored values are returned unchanged.
    /// </summary>
    public PointLabelSettings ReadSettings(CadDrawing db)
    {
        PointLabelSettings settings = db.PointLabelSettings.Sanitized();
        ScText? labelPrototype = db.Entities
            .OfType<ScText>()
            .FirstOrDefault(text => text.LayerName.Equals(StringTable.bMK(), StringComparison.OrdinalIgnoreCase));

        if (labelPrototype != null)
        {
            settings.TextHeight = labelPrototype.Height;
        }

        ScEntity? pointPrototype = GetPointEntities(db).FirstOrDefault();

        if (pointPrototype is ScBlockReference blockReference)
        {
            // The absolute scale is floored at 0.001, so a scale factor of -0.5 gives 0.5 and a
            // scale factor of 0 gives 0.001.
            settings.BlockSize = Math.Max(Math.Abs(blockReference.ScaleFactor), 0.001);
        }
        else if (pointPrototype is ScCircle circle)
        {
            settings.BlockSize = Math.Max(circle.Radius, 0.001);
        }

        CadLayer? labelLayer = db.Layers.Get(StringTable.bMK());

        if (labelLayer != null)
        {
            settings.ColorIndex = NormaliseColorIndex(LayerStandards.ColorNameToAci(labelLayer.ColorName));
        }

        // Each flag reflects only the first point entity. If that point has no description,
        // LabelDescription reads false even when later points have one.
        if (pointPrototype != null && TryCreateSourceDataFromEntity(pointPrototype, out PointLabelSourceData sourceData))
        {
            settings.LabelPointNumber = !string.IsNullOrWhiteSpace(sourceData.PointNumber);
            settings.LabelElevation = sourceData.HasElevation;
            settings.LabelDescription = !string.IsNullOrWhiteSpace(sourceData.Description);
        }

        return settings;
    }

    public EditPointLabelsResult EditPointLabels(
        CadDrawing db,
        PointLabelSettings settings,
        bool regenerateLabels)
    {
        settings = settings.Sanitized();
        // The checkpoint is recorded before any change, so a single undo reverses the colour,
        // scale and label edits together.
        db.RecordUndoCheckpoint();

        db.ApplyPointLabelSettings(settings, true);
        ApplyColor(db, settings.ColorIndex);
        // Only block references and circles on the StringTable.boa() layer are rescaled and
        // counted; ScPointEntity points are matched by GetPointEntities but skipped here.
        int updatedPoints = UpdatePointEntities(db, settings.BlockSize);

        int removedLabels = 0;
        int createdLabels = 0;

        if (regenerateLabels)
        {
            // Every ScText on the label layer is selected, including texts this class did not
            // create. ToList takes a snapshot, so removing entities does not change the collection
            // while it is being enumerated.
            List<ScEntity> existingLabels = db.Entities
                .Where(entity => entity is ScText &&
                                 entity.LayerName.Equals(StringTable.bMK(), StringComparison.OrdinalIgnoreCase))
                .ToList();

            removedLabels = existingLabels.Count;

            foreach (ScEntity label in existingLabels)
            {
                db.RemoveEntity(label);
            }

            // New labels are gathered first and added afterwards, so db.Entities is not modified
            // while GetPointEntities is still enumerating it.
            List<ScEntity> replacementLabels = [];

            foreach (ScEntity point in GetPointEntities(db))
            {
                replacementLabels.AddRange(BuildEntityLabels(point, settings));
            }

            createdLabels = replacementLabels.Count;

            foreach (ScEntity label in replacementLabels)
            {
                db.AddEntityInternal(label);
            }
        }

        // The index is rebuilt once, after all rescaling, removal and addition has finished.
        db.RefreshSpatialIndex();
        db.MarkDirty();

        return new EditPointLabelsResult(
            updatedPoints,
            removedLabels,
            createdLabels,
            settings.ColorIndex);
    }

    /// <summary>
    /// A survey point always counts as having an elevation and is placed at Z 0. Null number or
    /// description becomes empty. With no source handle, the label XData has no handle item.
    /// </summary>
    public IReadOnlyList<ScEntity> BuildPointLabels(
        SurveyPoint point,
        PointLabelSettings settings)
    {
        settings = settings.Sanitized();

        PointLabelSourceData source = new(
            new ScPoint(point.Easting, point.Northing, 0.0),
            point.Elevation,
            HasElevation: true,
            PointNumber: point.PointNumber ?? string.Empty,
            Description: point.Description ?? string.Empty,
            SourceHandle: null);

        return CreateLabelEntities(source, settings);
    }

    public IReadOnlyList<ScEntity> BuildEntityLabels(
        ScEntity pointEntity,
        PointLabelSettings settings)
    {
        // Entities other than block references, ScPointEntity points and circles yield no labels.
        if (!TryCreateSourceDataFromEntity(pointEntity, out PointLabelSourceData source))
        {
            return [];
        }

        return CreateLabelEntities(source, settings.Sanitized());
    }

    /// <summary>
    /// The index is normalised first: -3 gives "# (ACI 3: Green)", and 0 or 300 gives "# (ACI 7:
    /// White or Black)".
    /// </summary>
    public static string FormatColorLabel(int colorIndex)
    {
        colorIndex = NormaliseColorIndex(colorIndex);
        return $"# (ACI {colorIndex.ToString(CultureInfo.InvariantCulture)}: {GetColorName(colorIndex)})";
    }

    /// <summary>
    /// Null settings fall back to defaults. Text scale is the text height divided by 1.8, so a
    /// height of 0.9 gives a scale of 0.5.
    /// </summary>
    public static PointStyleManager CreateStyleManager(
        PointLabelSettings? settings,
        string generatedPointLayerName = "SpotHt")
    {
        settings = (settings ?? new PointLabelSettings()).Sanitized();

        return new PointStyleManager
        {
            BlockScale = settings.BlockSize,
            TextScale = settings.TextHeight / 1.8,
            ShowPointNumber = settings.LabelPointNumber,
            ShowElevation = settings.LabelElevation,
            ShowDescription = settings.LabelDescription,
            PointLayerName = generatedPointLayerName,
            LabelLayerName = StringTable.bMK(),
        };
    }

    /// <summary>
    /// If the label layer is missing, it is created with the chosen colour; otherwise only its
    /// colour name changes.
    /// </summary>
    public static void ApplyColor(
        CadDrawing db,
        int colorIndex)
    {
        string colorName = LayerStandards.ColorAciToName(NormaliseColorIndex(colorIndex));
        CadLayer? labelLayer = db.Layers.Get(StringTable.bMK());

        if (labelLayer == null)
        {
            db.Layers.Add(new CadLayer(StringTable.bMK(), colorName, StringTable.bHv(), -1f));
            return;
        }

        labelLayer.ColorName = colorName;
    }

    private static int UpdatePointEntities(
        CadDrawing db,
        double blockScale)
    {
        // The floor is applied before the float cast. The same value becomes the block's X and Y
        // scale or the circle's radius, which is what ReadSettings reads back as BlockSize.
        float scale = (float)Math.Max(blockScale, 0.001);
        int updated = 0;

        foreach (ScEntity entity in GetPointEntities(db))
        {
            if (entity is ScBlockReference blockReference)
            {
                blockReference.SetScale(scale, scale);
                updated++;
            }
            else if (entity is ScCircle circle &&
                     circle.LayerName.Equals(StringTable.boa(), StringComparison.OrdinalIgnoreCase))
            {
                circle.SetRadius(scale);
                updated++;
            }
        }

        return updated;
    }

    private static IEnumerable<ScEntity> GetPointEntities(CadDrawing db)
    {
        // Because && binds tighter than ||, there are three alternatives. The query is lazy, so
        // each call re-reads the current entities.
        return db.Entities.Where(entity =>
            entity is ScBlockReference blockReference && IsGeneratedPointBlock(blockReference) ||
            entity is ScPointEntity && HasPointIdentity(entity.XData) ||
            entity is ScCircle circle &&
            circle.LayerName.Equals(StringTable.boa(), StringComparison.OrdinalIgnoreCase) &&
            HasPointIdentity(circle.XData));
    }

    private static bool IsGeneratedPointBlock(ScBlockReference blockReference)
    {
        // Any one test is enough: block name, layer name, or a recognised XData application.
        return blockReference.BlockName.Equals(StringTable.boC(), StringComparison.OrdinalIgnoreCase) ||
               blockReference.BlockName.Equals(StringTable.bob(), StringComparison.OrdinalIgnoreCase) ||
               blockReference.LayerName.Equals(StringTable.boa(), StringComparison.OrdinalIgnoreCase) ||
               HasPointIdentity(blockReference.XData);
    }

    private static bool HasPointIdentity(CadXData xData)
    {
        // Only the application name is compared, ignoring case; the XData items are not inspected.
        return xData.ApplicationName.Equals(StringTable.bLb(), StringComparison.OrdinalIgnoreCase) ||
               xData.ApplicationName.Equals(StringTable.bLC(), StringComparison.OrdinalIgnoreCase) ||
               xData.ApplicationName.Equals(StringTable.bob(), StringComparison.OrdinalIgnoreCase) ||
               xData.ApplicationName.Equals(StringTable.boB(), StringComparison.OrdinalIgnoreCase);
    }

    private static bool TryCreateSourceDataFromEntity(
        ScEntity pointEntity,
        out PointLabelSourceData sourceData)
    {
        sourceData = default;

        ScPoint position;
        // This starting value is the geometry's own Z or elevation. It is kept as the label value
        // if nothing in the XData overrides it.
        double elevation = 0.0;

        if (pointEntity is ScBlockReference blockReference)
        {
            position = blockReference.InsertionPoint;
            elevation = blockReference.InsertionPoint.PreciseZ;
        }
        else if (pointEntity is ScPointEntity point)
        {
            position = point.Position;
            elevation = point.Elevation;
        }
        else if (pointEntity is ScCircle circle)
        {
            position = circle.Center;
            elevation = circle.Center.PreciseZ;
        }
        else
        {
            return false;
        }

        string pointNumber = string.Empty;
        string description = string.Empty;
        double parsedElevation = elevation;
        bool hasElevation = false;

        // Both recognised applications use the same positional layout: item 0 is the number, item
        // 1 is a double elevation and item 2 is the description.
        if (pointEntity.XData.ApplicationName.Equals(StringTable.boB(), StringComparison.OrdinalIgnoreCase))
        {
            pointNumber = GetXDataString(pointEntity.XData, 0);

            if (pointEntity.XData.Items.Count > 1 &&
                pointEntity.XData.Items[1].DoubleValue is { } xmlElevation)
            {
                parsedElevation = xmlElevation;
                hasElevation = true;
            }

            description = GetXDataString(pointEntity.XData, 2);
        }
        else if (pointEntity.XData.ApplicationName.Equals(StringTable.bob(), StringComparison.OrdinalIgnoreCase))
        {
            pointNumber = GetXDataString(pointEntity.XData, 0);

            if (pointEntity.XData.Items.Count > 1 &&
                pointEntity.XData.Items[1].DoubleValue is { } autoElevation)
            {
                parsedElevation = autoElevation;
                hasElevation = true;
            }

            description = GetXDataString(pointEntity.XData, 2);
        }

        // Prefixed strings are read after the positional items and override them. When several
        // items share a prefix, the later item wins.
        foreach (CadXDataItem item in pointEntity.XData.Items)
        {
            string? text = item.StringValue;

            if (string.IsNullOrWhiteSpace(text))
            {
                continue;
            }

            if (TryGetPrefixedValue(text, StringTable.aiX(), out string prefixedPointNumber))
            {
                pointNumber = prefixedPointNumber;
            }
            else if (TryGetPrefixedValue(text, StringTable.lH(), out string prefixedDescription))
            {
                description = prefixedDescription;
            }
            else if (TryGetPrefixedValue(text, StringTable.abL(), out string prefixedElevation) &&
                     double.TryParse(
                         prefixedElevation,
                         NumberStyles.Float,
                         CultureInfo.InvariantCulture,
                         out double parsedPrefixedElevation))
            {
                parsedElevation = parsedPrefixedElevation;
                hasElevation = true;
            }
        }

        // The fallback applies only to XData with a point-identity application, and takes the
        // first finite double in it.
        if (!hasElevation &&
            TryGetElevationFromXData(pointEntity.XData, out double attributeElevation))
        {
            parsedElevation = attributeElevation;
            hasElevation = true;
        }

        // ScPointEntity points always count as having an elevation, even at 0. Blocks and circles
        // with Z within 1e-9 of zero and no XData elevation get no elevation line.
        if (pointEntity is ScPointEntity &&
            !hasElevation)
        {
            hasElevation = true;
        }
        else if (!hasElevation && Math.Abs(elevation) > 1e-9)
        {
            hasElevation = true;
        }

        // The handle returned by EnsureHandle is recorded so that each label's XData can refer
        // back to its point.
        sourceData = new PointLabelSourceData(
            position,
            parsedElevation,
            hasElevation,
            pointNumber,
            description,
            pointEntity.EnsureHandle());

        return true;
    }

    private static bool TryGetElevationFromXData(
        CadXData xData,
        out double elevation)
    {
        elevation = 0.0;

        if (!HasPointIdentity(xData))
        {
            return false;
        }

        foreach (CadXDataItem item in xData.Items)
        {
            // NaN and infinite values are skipped, and the first finite double is returned.
            if (item.DoubleValue is { } value &&
                double.IsFinite(value))
            {
                elevation = value;
                return true;
            }
        }

        return false;
    }

    private static IReadOnlyList<ScEntity> CreateLabelEntities(
        PointLabelSourceData source,
        PointLabelSettings settings)
    {
        // Lines are ordered number, elevation, description. Blank number and blank description are
        // skipped. The elevation uses the default invariant format, so 12.5 prints as "12.5".
        List<string> labels = [];

        if (settings.LabelPointNumber && !string.IsNullOrWhiteSpace(source.PointNumber))
        {
            labels.Add(source.PointNumber);
        }

        if (settings.LabelElevation && source.HasElevation)
        {
            labels.Add(source.Elevation.ToString(CultureInfo.InvariantCulture));
        }

        if (settings.LabelDescription && !string.IsNullOrWhiteSpace(source.Description))
        {
            labels.Add(source.Description);
        }

        if (labels.Count == 0)
        {
            return [];
        }

        // With BlockSize 0.5, TextHeight 2, three lines and point Y 100, the lines sit at X offset
        // 1 and Y 103, 100 and 97, centred on the point.
        double xOffset = settings.BlockSize * 2.0;
        double lineSpacing = settings.TextHeight * 1.5;
        double y = source.Position.PreciseY + (labels.Count - 1) * lineSpacing / 2.0;

        List<ScEntity> results = [];

        foreach (string label in labels)
        {
            ScDText text = new(
                new ScPoint(source.Position.PreciseX + xOffset, y, 0.0),
                label,
                (float)Math.Max(settings.TextHeight, 0.001),
                StringTable.bMK(),
                StringTable.bHx(),
                StringTable.bHv(),
                -1f,
                null);

            // Middle vertical justification makes each line's y its centre, which keeps the stack
            // centred as computed above.
            text.SetJustification(
                TextHorizontalJustification.Left,
                TextVerticalJustification.Middle);

            text.SetXData(CreateSourceXData(source, label));
            results.Add(text);
            y -= lineSpacing;
        }

        return results;
    }

    /// <summary>
    /// Item layout: a fixed marker string, then the label text, the point number, the elevation as
    /// a double, the description, and the source handle as an optional sixth item.
    /// </summary>
    private static CadXData CreateSourceXData(
        PointLabelSourceData source,
        string label)
    {
        CadXData xData = new()
        {
            ApplicationName = StringTable.bvl(),
            Items =
            [
                CadXDataItem.FromString(StringTable.bvM()),
                CadXDataItem.FromString($"{StringTable.BRO()}{label}"),
                CadXDataItem.FromString($"{StringTable.bMk()}{source.PointNumber}"),
                CadXDataItem.FromDouble(source.Elevation),
                CadXDataItem.FromString($"{StringTable.VL()}{source.Description}")
            ]
        };

        if (!string.IsNullOrWhiteSpace(source.SourceHandle))
        {
            xData.Items.Add(CadXDataItem.FromHandle(source.SourceHandle));
        }

        return xData;
    }

    /// <summary>
    /// The pattern is the prefix followed by a colon and a space, matched ignoring case. With
    /// prefix "P", the text "p: 7" yields "7", and any trailing spaces are kept.
    /// </summary>
    private static bool TryGetPrefixedValue(
        string value,
        string prefix,
        out string withoutPrefix)
    {
        withoutPrefix = string.Empty;
        string pattern = prefix + ": ";

        if (!value.StartsWith(pattern, StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        withoutPrefix = value[pattern.Length..];
        return true;
    }

    private static string GetXDataString(
        CadXData xData,
        int index)
    {
        // A missing index or an item without a string value both give an empty string.
        if (xData.Items.Count <= index)
        {
            return string.Empty;
        }

        return xData.Items[index].StringValue ?? string.Empty;
    }

    /// <summary>
    /// The sign is dropped, and anything outside 1–255 becomes 7: -5 gives 5, while 0 and 256 give
    /// 7.
    /// </summary>
    private static int NormaliseColorIndex(int colorIndex)
    {
        int absolute = Math.Abs(colorIndex);

        return absolute is >= 1 and <= 255
            ? absolute
            : 7;
    }

    private static string GetColorName(int colorIndex)
    {
        colorIndex = NormaliseColorIndex(colorIndex);

        // Only indices 1–9 have names; any other index returns its number as text, so 42 gives
        // "42".
        return colorIndex switch
        {
            1 => "Red",
            2 => "Yellow",
            3 => "Green",
            4 => "Cyan",
            5 => "Blue",
            6 => "Magenta",
            7 => "White or Black",
            8 => "Grey",
            9 => "Light Grey",
            _ => colorIndex.ToString(CultureInfo.InvariantCulture)
        };
    }

    /// <summary>
    /// The default value of this struct is what the try-method returns through its out parameter
    /// when it fails.
    /// </summary>
    private readonly record struct PointLabelSourceData(
        ScPoint Position,
        double Elevation,
        bool HasElevation,
        string PointNumber,
        string Description,
        string? SourceHandle);
}
