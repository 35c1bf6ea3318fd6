using GalriNor.App.CAD.Entities;
using GalriNor.App.CAD.Models;
using GalriNor.App.Services.Survey;
using Localization;

namespace Boundary;

/// <summary>
/// Собирает страницы описания участков в отдельные блоки страниц.
/// </summary>
public sealed class LotDescriptionPager
{
    private string _filePrefix = StringTable.Cdw();
    private readonly List<PageEntry> _pages = new List<PageEntry>();

    /// <summary>
    /// Количество собранных страниц.
    /// </summary>
    public int PageCount => _pages.Count;

    /// <summary>
    /// Задаёт префикс имён блоков страниц и очищает собранные страницы.
    /// </summary>
    /// <param name="filePrefix">Префикс имён.</param>
    public void SetFilePrefix(string filePrefix)
    {
        // A blank prefix restores the default. Changing the prefix also drops all collected pages,
        // so it must be called before pages are added.
        _filePrefix = string.IsNullOrWhiteSpace(filePrefix) ? StringTable.Cdw() : SanitizeFileSegment(filePrefix);
        _pages.Clear();
    }

    /// <summary>
    /// Добавляет новую страницу по вставке рамки.
    /// </summary>
    /// <param name="reference">Вставка рамки страницы.</param>
    public void AddPage(ScBlockReference reference)
    {
        _pages.Add(new PageEntry(reference));
    }

    /// <summary>
    /// Добавляет сущность к последней странице.
    /// </summary>
    /// <param name="entity">Сущность страницы.</param>
    public void AddEntity(ScEntity entity)
    {
        // Entities that arrive before the first page frame are silently discarded.
        if (_pages.Count > 0)
        {
            _pages[_pages.Count - 1].Entities.Add(entity);
        }
    }

    /// <summary>
    /// Проставляет номер страницы и количество страниц в атрибуты рамок.
    /// </summary>
    public void ApplyPageNumbers()
    {
        // Numbering is one-based and the total is the page count at call time, so this must run
        // after the last page has been added.
        for (int index = 0; index < _pages.Count; index++)
        {
            ScBlockReference reference = _pages[index].Reference;
            List<ScBlockAttributeReference> attributes = new List<ScBlockAttributeReference>();
            foreach (ScBlockAttributeReference attribute in reference.Attributes)
            {
                // Tags are compared case-insensitively; every other attribute keeps its current
                // value.
                string value = attribute.Tag.Equals(StringTable.CdX(), StringComparison.OrdinalIgnoreCase)
                    ? (index + 1).ToString(System.Globalization.CultureInfo.InvariantCulture)
                    : attribute.Tag.Equals(StringTable.Cdx(), StringComparison.OrdinalIgnoreCase)
                        ? _pages.Count.ToString(System.Globalization.CultureInfo.InvariantCulture)
                        : attribute.Value;
                attributes.Add(new ScBlockAttributeReference(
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
                    null,
                    StringTable.aOp(),
                    StringTable.biJ()));
            }

            // The updated attributes go to foreign extended data; the frame's own attribute
            // collection is left unchanged.
            reference.SetAttributes(attributes);
        }
    }

    /// <summary>
    /// Собирает блоки страниц из рамок и их содержимого.
    /// </summary>
    /// <param name="entities">Исходные сущности документа.</param>
    /// <returns>Определения блоков страниц и их вставки либо исходные сущности, если страниц нет.</returns>
    public LotDescriptionPageGroupResult BuildLotDescriptionPages(IReadOnlyList<ScEntity> entities)
    {
        List<ScEntity> pageReferences = new List<ScEntity>();
        List<ScBlockDefinition> definitions = new List<ScBlockDefinition>();
        for (int index = 0; index < _pages.Count; index++)
        {
            PageEntry page = _pages[index];
            ScPoint origin = page.Reference.InsertionPoint;
            List<ScEntity> pageEntities = new List<ScEntity>();
            // The frame is placed first, and Distinct drops an entity added twice or a frame also
            // added as content.
            foreach (ScEntity entity in page.Entities.Prepend(page.Reference).Distinct())
            {
                pageEntities.Add(ToPageLocalEntity(entity, origin));
            }

            // Each page block has its base point at zero because its content is shifted by the
            // frame origin, so inserting it at that origin restores the original position.
            ScBlockDefinition definition = new ScBlockDefinition(
                CreatePageBlockName(page.Reference, index + 1),
                new ScPoint(0d, 0d, 0d),
                pageEntities,
                StringTable.CdY(),
                StringTable.bPT(),
                true,
                null);
            definitions.Add(definition);
            ScBlockReference pageReference = new ScBlockReference(
                definition,
                origin,
                1f,
                0f,
                page.Reference.LayerName,
                page.Reference.ColorName,
                page.Reference.LineTypeName,
                page.Reference.LineWeight);
            // The extended data holds the marker, the one-based page number and the total page
            // count.
            pageReference.SetXData(new CadXData
            {
                Items = new List<CadXDataItem>(3)
                {
                    CadXDataItem.FromString(StringTable.Cdy()),
                    CadXDataItem.FromLongInteger(index + 1),
                    CadXDataItem.FromLongInteger(_pages.Count)
                }
            });
            pageReferences.Add(pageReference);
        }

        if (pageReferences.Count != 0)
        {
            return new LotDescriptionPageGroupResult(definitions, pageReferences);
        }

        // With no pages the input entities are returned unchanged and no definitions are created.
        return new LotDescriptionPageGroupResult(Array.Empty<ScBlockDefinition>(), entities);
    }

    /// <summary>
    /// Копирует сущность и переносит её в систему координат страницы.
    /// </summary>
    /// <param name="entity">Исходная сущность.</param>
    /// <param name="origin">Начало координат страницы.</param>
    /// <returns>Перенесённая копия.</returns>
    private static ScEntity ToPageLocalEntity(ScEntity entity, ScPoint origin)
    {
        // Content is copied with a new identity so the page block never shares objects or handles
        // with the source document.
        ScEntity copy = entity.Clone();
        copy.ResetIdentity();
        // Text and block references are moved by rebuilding their insertion point in double
        // precision; other entities go through the double Translate, so large coordinates keep
        // their precision too.
        if (copy is ScText text)
        {
            text.SetInsertionPoint(ToPageLocalPoint(text.InsertionPoint, origin));
            return copy;
        }

        if (copy is ScBlockReference reference)
        {
            return ToPageLocalReference(reference, origin);
        }

        // Example: with origin (1000, 500) a point at (1012.5, 530) ends up at (12.5, 30).
        copy.Translate(-origin.PreciseX, -origin.PreciseY);
        return copy;
    }

    /// <summary>
    /// Создаёт копию вставки блока в системе координат страницы.
    /// </summary>
    /// <param name="reference">Исходная вставка.</param>
    /// <param name="origin">Начало координат страницы.</param>
    /// <returns>Перенесённая вставка.</returns>
    private static ScBlockReference ToPageLocalReference(ScBlockReference reference, ScPoint origin)
    {
        // The definition is shared rather than cloned, and only the insertion point changes;
        // scale, rotation and attribute copies are carried over.
        ScBlockReference moved = new ScBlockReference(
            reference.Definition,
            ToPageLocalPoint(reference.InsertionPoint, origin),
            reference.ScaleX,
            reference.ScaleY,
            reference.RotationDegrees,
            reference.LayerName,
            reference.ColorName,
            reference.LineTypeName,
            reference.LineWeight,
            reference.Attributes.Select(attribute => attribute.Clone()));
        moved.SetLineTypeScale(reference.LineTypeScale);
        moved.SetXData(reference.XData);
        moved.ResetIdentity();
        return moved;
    }

    /// <summary>
    /// Z is always set to zero, so any elevation is dropped.
    /// </summary>
    private static ScPoint ToPageLocalPoint(ScPoint point, ScPoint origin) =>
        new ScPoint(point.PreciseX - origin.PreciseX, point.PreciseY - origin.PreciseY, 0d);

    /// <summary>
    /// Формирует имя блока страницы по префиксу и дескриптору рамки.
    /// </summary>
    /// <param name="reference">Вставка рамки страницы.</param>
    /// <param name="pageNumber">Номер страницы.</param>
    /// <returns>Имя блока.</returns>
    private string CreatePageBlockName(ScBlockReference reference, int pageNumber)
    {
        // The frame handle is preferred so the name follows the frame; a frame without a handle
        // falls back to its page number.
        string identifier = string.IsNullOrWhiteSpace(reference.Handle)
            ? pageNumber.ToString(System.Globalization.CultureInfo.InvariantCulture)
            : reference.Handle;
        return _filePrefix + StringTable.Bbc() + SanitizeFileSegment(identifier);
    }

    /// <summary>
    /// Очищает сегмент имени от недопустимых символов.
    /// </summary>
    /// <param name="value">Исходное значение.</param>
    /// <returns>Безопасный сегмент имени.</returns>
    private static string SanitizeFileSegment(string value)
    {
        // Every character that is not a letter or digit becomes an underscore, and letters are
        // upper-cased. Example: " lot 5/a " becomes "LOT_5_A".
        char[] sanitized = value.Trim().Select(character =>
            char.IsLetterOrDigit(character) ? char.ToUpperInvariant(character) : '_').ToArray();
        string result = new string(sanitized);
        // Replacement repeats until no match is left, because a single pass can leave new adjacent
        // runs behind.
        while (result.Contains(StringTable.blp(), StringComparison.Ordinal))
        {
            result = result.Replace(StringTable.blp(), StringTable.Bbc(), StringComparison.Ordinal);
        }

        // Leading and trailing underscores are removed, so input made only of symbols yields an
        // empty segment.
        return result.Trim('_');
    }

    private sealed record PageEntry(ScBlockReference Reference)
    {
        /// <summary>
        /// Content is collected in the order it was added, and each page owns its own list.
        /// </summary>
        public List<ScEntity> Entities { get; } = new List<ScEntity>();
    }
}
