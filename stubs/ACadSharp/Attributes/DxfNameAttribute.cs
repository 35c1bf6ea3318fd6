// Stands in for the ACadSharp library: the DXF type name a class is written under.
using System.Reflection;

namespace ACadSharp.Attributes;

[AttributeUsage(AttributeTargets.Class, Inherited = false)]
public sealed class DxfNameAttribute : Attribute
{
    public DxfNameAttribute(string name) => Name = name;

    public string Name { get; }

    internal static string Of(Type type)
        => type.GetCustomAttribute<DxfNameAttribute>()?.Name ?? type.Name.ToUpperInvariant();
}
