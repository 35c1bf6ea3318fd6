using System.Collections.ObjectModel;

namespace GalriNor.App.Models.Properties;

/// <summary>
/// Represents a category section in the selected object inspector.
/// </summary>
public sealed class ObjectPropertySection(string Name, IEnumerable<ObjectPropertyRow> Rows)
{
    private readonly string _name = Name;

    private readonly ObservableCollection<ObjectPropertyRow> _rows = [.. Rows];

    /// <summary>
    /// Gets the section heading.
    /// </summary>
    public string Name { get => _name; }

    /// <summary>
    /// Gets the property rows in this section.
    /// </summary>
    public ObservableCollection<ObjectPropertyRow> Rows { get => _rows; }
}
