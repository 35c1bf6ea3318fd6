/*
 * Resolves a support-drawing file name to a path, loads that drawing's entities and wraps them in
 * a new block definition. It then places that definition as a block reference at the given point,
 * using the current drawing's layer, color, line type and line weight. Each attribute value comes
 * from the caller's dictionary by alias keys, from the source index, from a fixed sequence count
 * of zero, or from the attribute's default. The returned snapshot holds the reference, the loaded
 * block definitions plus the new one, and the loaded layers, or is null when the resolved file
 * does not exist.
 */
using GalriNor.App.CAD.Entities;
using GalriNor.App.CAD.Models;
using GalriNor.App.CAD.Services;
using CadImport;
using Geometry;
using Localization;
using TiePoints;

namespace Boundary;

/// <summary>
/// Создаёт вставку блока по файлу вспомогательного чертежа.
/// </summary>
public sealed class DrawingPageBuilder
{
    private readonly TemplateLocator _templateLocator;
    private readonly CadHost _cadHost;
    private readonly TitleBlockBuilder _titleBlockBuilder;
    private readonly SupportDrawingLoader _supportDrawingLoader;

    /// <summary>
    /// Every dependency is optional; a null argument is replaced by a newly constructed default
    /// instance.
    /// </summary>
    public DrawingPageBuilder(
        TemplateLocator? templateLocator = null,
        CadHost? cadHost = null,
        TitleBlockBuilder? titleBlockBuilder = null,
        SupportDrawingLoader? supportDrawingLoader = null)
    {
        _templateLocator = templateLocator ?? new TemplateLocator(null);
        _cadHost = cadHost ?? new CadHost();
        _titleBlockBuilder = titleBlockBuilder ?? new TitleBlockBuilder(null, null);
        _supportDrawingLoader = supportDrawingLoader ?? new SupportDrawingLoader(null);
    }

    /// <summary>
    /// Создаёт вставку блока из файла вспомогательного чертежа.
    /// </summary>
    /// <param name="drawingContext">Текущий чертёж.</param>
    /// <param name="sidecarData">Сопутствующие данные CAD-набора.</param>
    /// <param name="attributeValues">Значения атрибутов блока.</param>
    /// <param name="fileName">Имя файла вспомогательного чертежа.</param>
    /// <param name="insertionPoint">Точка вставки блока.</param>
    /// <param name="sourceIndex">Порядковый номер источника.</param>
    /// <returns>Вставка блока с определениями и слоями или null, если файл не найден.</returns>
    public async Task<BlockReferenceSnapshot?> BuildPageAsync(
        CadDrawing drawingContext,
        CadNodSidecarData sidecarData,
        IReadOnlyDictionary<string, string> attributeValues,
        string fileName,
        ScPoint insertionPoint,
        int sourceIndex)
    {
        // Only existence is checked here, so a missing file returns null instead of throwing.
        string resolvedSourcePath = _templateLocator.ResolveSupportFile(fileName);
        if (!File.Exists(resolvedSourcePath))
        {
            return null;
        }

        // A default token is passed, so this load cannot be cancelled through this method.
        SupportDrawingLoadResult result = await _supportDrawingLoader.LoadAsync(resolvedSourcePath, default(CancellationToken));
        // The block name is the file name without extension plus a suffix from the string table.
        // The base point is the origin, so loaded coordinates are placed relative to the insertion
        // point.
        ScBlockDefinition definition = new ScBlockDefinition(
            $"{Path.GetFileNameWithoutExtension(resolvedSourcePath)}{StringTable.bvx()}",
            new(0d, 0d, 0d),
            result.Entities,
            StringTable.LookupString23916(),
            StringTable.bPT(),
            true,
            result.ModelSpaceAttributeDefinitions);
        // The sequence count is always 0 here, so an attribute that uses it receives "0". ToList
        // runs the lazy iterator once.
        List<ScBlockAttributeReference> attributes = ApplyAttributeValues(definition, attributeValues, sourceIndex, 0).ToList();
        // The reference uses unit scale and zero rotation.
        ScBlockReference reference = new ScBlockReference(
            definition,
            insertionPoint,
            1f,
            0f,
            drawingContext.CurrentLayerName,
            drawingContext.CurrentColorName,
            drawingContext.CurrentLineTypeName,
            drawingContext.CurrentLineWeight,
            attributes);
        // The XData holds a marker string, the file name as passed in rather than the resolved
        // path, and the source index as a long integer.
        reference.SetXData(new CadXData
        {
            Items = new List<CadXDataItem>(3)
            {
                CadXDataItem.FromString(StringTable.LookupString23917()),
                CadXDataItem.FromString(fileName),
                CadXDataItem.FromLongInteger(sourceIndex)
            }
        });
        List<ScBlockDefinition> referencedBlockDefinitions = new List<ScBlockDefinition>();
        // The loaded definitions are cloned first, and the new page definition is appended after
        // them.
        referencedBlockDefinitions.AddRange(result.BlockDefinitions.Select(item => item.Clone()));
        referencedBlockDefinitions.Add(definition);
        return new BlockReferenceSnapshot(reference, referencedBlockDefinitions, result.Layers);
    }

/// <summary>
/// Применяет значения атрибутов к определению блока.
/// </summary>
/// <param name="definition">Определение блока.</param>
/// <param name="attributeValues">Значения атрибутов блока.</param>
/// <param name="editCounter">Порядковый номер источника.</param>
/// <param name="sequenceCount">Количество элементов последовательности.</param>
/// <returns>Применённые значения атрибутов.</returns>
private static IEnumerable<ScBlockAttributeReference> ApplyAttributeValues(
    ScBlockDefinition definition,
    IReadOnlyDictionary<string, string> attributeValues,
    int editCounter,
    int sequenceCount)
{
    // Yields one attribute reference per definition, in definition order, and only when
    // enumerated.
    foreach (ScBlockAttributeDefinition attribute in definition.AttributeDefinitions)
    {
        // The checks run in priority order: name, elevation, code, sequence index, sequence count,
        // then the default value. An attribute that is flagged for both name and code gets the
        // name value.
        string value = attribute.UsesPointName || attribute.IsPointNameCandidate
            ? GetSupportingValue(attributeValues, "Name", "Имя", "name", "Наименование")
            : attribute.UsesPointElevation || attribute.IsPointElevationCandidate
                ? GetSupportingValue(attributeValues, "Elevation", "Отметка", "elevation")
                : attribute.UsesPointCode || attribute.IsPointCodeCandidate
                    ? GetSupportingValue(attributeValues, "Code", "Код", "code")
                    : attribute.UsesPointSequenceIndex
                        ? editCounter.ToString(System.Globalization.CultureInfo.InvariantCulture)
                        : attribute.UsesPointSequenceCount
                            ? sequenceCount.ToString(System.Globalization.CultureInfo.InvariantCulture)
                            : attribute.DefaultValue;
        // All geometry and style are taken from the definition; only the value differs.
        yield return new ScBlockAttributeReference(
            attribute.Tag,
            value,
            attribute.Position,
            attribute.Height,
            attribute.RotationDegrees,
            attribute.LayerName,
            attribute.ColorName,
            attribute.LineTypeName,
            attribute.LineWeight,
            attribute.StyleName,
            attribute.IsVisible,
            attribute.HorizontalJustification,
            attribute.VerticalJustification,
            attribute.AttachmentPoint,
            attribute.IsUpsideDown,
            attribute.IsBackwards,
            attribute.WidthFactor,
            attribute.TextWidth,
            attribute.FontName,
            attribute.FontStyle);
    }
}

/// <summary>
/// Возвращает значение реквизита по первому найденному ключу.
/// </summary>
/// <param name="attributeValues">Значения атрибутов блока.</param>
/// <param name="keys">Ключи в порядке приоритета.</param>
/// <returns>Значение поля или пустая строка.</returns>
private static string GetSupportingValue(IReadOnlyDictionary<string, string> attributeValues, params string[] keys)
{
    // Aliases are tried in order, and each lookup uses the dictionary's own key comparer.
    foreach (string key in keys)
    {
        // A blank value counts as missing, so the next alias is tried. With {"Name":"  ", "Имя":"
        // A "}, the result is "A".
        if (attributeValues.TryGetValue(key, out string? value) && !string.IsNullOrWhiteSpace(value))
        {
            return value.Trim();
        }
    }

    // When no alias has a usable value, the result is an empty string, not the attribute's
    // default.
    return string.Empty;
}
}
