/*
 * Immutable result for one text match, carrying the entity id, shown text, entity type, layer,
 * handle, bounds and insertion point, plus optional block attribute and block ids. The constructor
 * normalizes blank inputs: a blank layer becomes 0, and a blank handle or attribute tag becomes
 * null.
 */
using SkiaSharp;
using GalriNor.App.CAD.Entities;

namespace GalriNor.App.Models;

public sealed class TextFindResult
{
    public TextFindResult(
        Guid entityId,
        string displayText,
        string entityType,
        string layerName,
        string? handle,
        SKRect? bounds,
        ScPoint insertionPoint,
        int? blockAttributeIndex = null,
        string? attributeTag = null,
        Guid? blockDefinitionId = null,
        Guid? blockTextEntityId = null)
    {
        EntityId = entityId;
        DisplayText = displayText;
        EntityType = entityType;

        LayerName = string.IsNullOrWhiteSpace(layerName)
            ? "0"
            : layerName;

        Handle = string.IsNullOrWhiteSpace(handle)
            ? null
            : handle;

        Bounds = bounds;
        InsertionPoint = insertionPoint;
        BlockAttributeIndex = blockAttributeIndex;

        AttributeTag = string.IsNullOrWhiteSpace(attributeTag)
            ? null
            : attributeTag;

        BlockDefinitionId = blockDefinitionId;
        BlockTextEntityId = blockTextEntityId;
    }

    public Guid EntityId { get; }

    public string DisplayText { get; }

    public string EntityType { get; }

    public string LayerName { get; }

    public string? Handle { get; }

    public SKRect? Bounds { get; }

    public ScPoint InsertionPoint { get; }

    public int? BlockAttributeIndex { get; }

    public string? AttributeTag { get; }

    public Guid? BlockDefinitionId { get; }

    public Guid? BlockTextEntityId { get; }

    /// <summary>
    /// Shows a placeholder when there is no handle; because the constructor already turns blank
    /// handles into null, the non-null assertion holds in the other branch.
    /// </summary>
    public string HandleDisplay =>
        string.IsNullOrWhiteSpace(Handle)
            ? "Multiple / none"
            : Handle!;
}
