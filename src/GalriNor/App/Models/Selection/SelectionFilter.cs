/*
 * One selection filter rule: the object type and property start as "Any", and the value starts as
 * null.
 */
namespace GalriNor.App.Models.Selection;

public sealed class SelectionFilter
{
    public string ObjectType { get; set; } = "Any";
    public string Property { get; set; } = "Any";
    public FilterOperator Operator { get; set; }
    public object? Value { get; set; }
}
