/*
 * Pairs a name with a value as two read-only strings fixed at construction.
 */
namespace GalriNor.App.Models;

public sealed class EntityPropertyItem(string name, string value)
{
    public string Name { get; } = name;
    public string Value { get; } = value;
}
