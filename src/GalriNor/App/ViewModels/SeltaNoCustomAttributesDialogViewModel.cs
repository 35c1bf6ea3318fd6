/*
 * Holds the editable rows of a custom-attribute dialog. Rows from the caller go into a new
 * collection, which is padded with blank rows up to at least eight. Reset empties the collection
 * and pads it again. GetNonEmptyRows returns only the rows where at least one of tag, value or
 * description has non-whitespace text.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using Collections;
using GalriNor.App.Models.Survey;

namespace GalriNor.App.ViewModels;

public sealed class SeltaNoCustomAttributesDialogViewModel : ViewModelBase
{
    private readonly ObservableCollection<SeltaNoCustomAttributeRow> _rows;

    public SeltaNoCustomAttributesDialogViewModel(IEnumerable<SeltaNoCustomAttributeRow> rows)
    {
        var copies = new ObservableCollection<SeltaNoCustomAttributeRow>();
        foreach (var row in rows)
        {
            copies.Add(row);
        }

        _rows = copies;
        EnsureMinimumRows();
    }

    public ObservableCollection<SeltaNoCustomAttributeRow> Rows => _rows;

    public void AddRow()
    {
        _rows.Add(new SeltaNoCustomAttributeRow());
    }

    public void Reset()
    {
        _rows.Clear();
        EnsureMinimumRows();
    }

    public IReadOnlyList<SeltaNoCustomAttributeRow> GetNonEmptyRows()
    {
        var rows = new List<SeltaNoCustomAttributeRow>();
        rows.AddRange(_rows.Where(static row => !string.IsNullOrWhiteSpace(row.AttributeTag)
            || !string.IsNullOrWhiteSpace(row.Value)
            || !string.IsNullOrWhiteSpace(row.Description)));
        return new ListReadOnlyWrapper<SeltaNoCustomAttributeRow>(rows);
    }

    private void EnsureMinimumRows()
    {
        // With 3 incoming rows, five blank rows are added here. With 10 rows, none are added and
        // none are removed.
        while (_rows.Count < 8)
        {
            _rows.Add(new SeltaNoCustomAttributeRow());
        }
    }
}
