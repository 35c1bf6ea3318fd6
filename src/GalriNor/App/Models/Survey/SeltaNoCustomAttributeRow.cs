/*
 * Holds one custom attribute entry as a tag, a value and a description, each starting as empty
 * text.
 */
namespace GalriNor.App.Models.Survey;

public sealed class SeltaNoCustomAttributeRow
{
    public string AttributeTag { get; set; } = string.Empty;
    public string Value { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
}
