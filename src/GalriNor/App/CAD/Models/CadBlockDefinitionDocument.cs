/*
 * Describes one block definition: its identity, base point, unit and flags, its extra data, the
 * entities it contains and the attribute definitions it carries.
 */
using GalriNor.App.CAD.Entities;

namespace GalriNor.App.CAD.Models;

public sealed class CadBlockDefinitionDocument
{
    public Guid Id { get; set; }

    public string Name { get; set; } = string.Empty;

    public ScPoint BasePoint { get; set; }

    public string Description { get; set; } = string.Empty;

    public string Unit { get; set; } = global::Localization.StringTable.bPT();

    public bool AllowExplode { get; set; } = true;

    public bool Annotative { get; set; }

    public DateTimeOffset CreatedAt { get; set; }

    /// <summary>
    /// XData and both lists start as new empty objects, so a fresh definition can be filled without
    /// null checks.
    /// </summary>
    public CadXData XData { get; set; } = new();

    public List<CadEntityDocument> Entities { get; set; } = new();

    public List<CadBlockAttributeDefinitionDocument> AttributeDefinitions { get; set; } = new();
}
