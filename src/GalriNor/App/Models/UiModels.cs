/*
 * Classes for UI binding: read-only name/value rows grouped into named sections, and recent-file
 * entries that pair a numbered label with an open command.
 */
using System.Collections.ObjectModel;

namespace GalriNor.App.Models;

public sealed class PropertyRow
{
    public PropertyRow(string name, string value)
    {
        Name = name;
        Value = value;
    }

    public string Name { get; }

    public string Value { get; }
}

public sealed class PropertySection
{
    public PropertySection(string name, IEnumerable<PropertyRow> rows)
    {
        Name = name;
        // The rows are copied into an observable collection so bound views see later adds and
        // removes.
        var observableRows = new ObservableCollection<PropertyRow>();
        foreach (var row in rows)
            observableRows.Add(row);

        Rows = observableRows;
    }

    public string Name { get; }

    public ObservableCollection<PropertyRow> Rows { get; }
}

public sealed class RecentFileItem
{
    public RecentFileItem(int displayNumber, string filePath, System.Windows.Input.ICommand openCommand)
    {
        // A relative path is resolved against the current directory.
        FilePath = Path.GetFullPath(filePath);
        // For example, display number 3 and "C:\docs\plan.dwg" give "3  plan.dwg", with two
        // spaces.
        DisplayName = $"{displayNumber}  {DisplayNameFor(FilePath)}";
        OpenCommand = openCommand;
    }

    public string FilePath { get; }

    public string DisplayName { get; }

    public string ToolTip => FilePath;

    public System.Windows.Input.ICommand OpenCommand { get; }

    private static string DisplayNameFor(string filePath)
    {
        var fileName = Path.GetFileName(filePath);
        // A path ending in a separator has an empty file name, so the full path is shown instead.
        return string.IsNullOrWhiteSpace(fileName) ? filePath : fileName;
    }
}
