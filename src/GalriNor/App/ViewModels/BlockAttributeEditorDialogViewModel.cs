/*
 * Builds one editable row per effective attribute of a block reference and edits the selected row
 * through a separate SelectedValue buffer. Selecting a row loads its value into the buffer, and
 * the buffer is written back to the row only by ApplyValueCommand, SetAndCommitSelectedValue or
 * OK. OK commits the pending buffer before reading every row, so unapplied text in the selected
 * row is kept, while Cancel reports null. Multiline editing is handed to the view through
 * RequestMultilineEdit, which receives the selected row itself.
 */
using System.Collections.ObjectModel;
using System.Windows.Input;
using GalriNor.App.Helpers;

namespace GalriNor.App.ViewModels;

public sealed class BlockAttributeEditorDialogViewModel : ViewModelBase
{
    private BlockAttributeEditorRow? _selectedRow;
    private string _selectedValue = string.Empty;
    private Action<BlockAttributeEditorResult?>? _requestClose;
    private Action<BlockAttributeEditorRow>? _requestMultilineEdit;

    public BlockAttributeEditorDialogViewModel(CAD.Entities.ScBlockReference block)
    {
        BlockName = block.BlockName;
        var attributeDefinitions = block.Definition.AttributeDefinitions;
        var rows = new ObservableCollection<BlockAttributeEditorRow>();
        // Rows follow the order returned by CopyEffectiveAttributes(false), and each one is matched to
        // its definition by tag, ignoring case.
        foreach (var attribute in block.CopyEffectiveAttributes(false).Select(attribute =>
        {
            // With no matching definition, the prompt falls back to an empty string and the
            // multiline check skips the definition's default value.
            var definition = attributeDefinitions.FirstOrDefault(definition =>
                definition.Tag.Equals(attribute.Tag, StringComparison.OrdinalIgnoreCase));
            return new BlockAttributeEditorRow(
                attribute.Tag,
                definition?.Prompt ?? string.Empty,
                attribute.Value,
                CanEditMultiline(attribute, definition));
        }))
        {
            rows.Add(attribute);
        }

        Rows = rows;
        // ReadResult commits the buffer first, so text typed but not yet applied is still
        // returned.
        OkCommand = new RelayCommand(_ => _requestClose?.Invoke(ReadResult()));
        CancelCommand = new RelayCommand(_ => _requestClose?.Invoke(null));
        ApplyValueCommand = new RelayCommand(_ => CommitSelectedValue(), _ => SelectedRow is not null);
        // Enabled only when the selected row allows multiline editing.
        EditMultilineCommand = new RelayCommand(_ => _requestMultilineEdit?.Invoke(SelectedRow!), _ => SelectedRow?.CanEditMultiline == true);
        // Assigning through the property loads the first row's value into SelectedValue and
        // refreshes both commands; with no rows it stays null.
        SelectedRow = Rows.FirstOrDefault();
    }

    public event Action<BlockAttributeEditorResult?>? RequestClose
    {
        add => _requestClose += value;
        remove => _requestClose -= value;
    }

    public event Action<BlockAttributeEditorRow>? RequestMultilineEdit
    {
        add => _requestMultilineEdit += value;
        remove => _requestMultilineEdit -= value;
    }

    public string BlockName { get; }

    public ObservableCollection<BlockAttributeEditorRow> Rows { get; }

    public ICommand OkCommand { get; }

    public ICommand CancelCommand { get; }

    public ICommand ApplyValueCommand { get; }

    public ICommand EditMultilineCommand { get; }

    public BlockAttributeEditorRow? SelectedRow
    {
        get => _selectedRow;
        set
        {
            // Runs only on an actual change, so reselecting the same row does not reset the
            // buffer.
            if (SetProperty(ref _selectedRow, value))
            {
                // Replaces any unapplied text from the previously selected row.
                SelectedValue = value?.Value ?? string.Empty;
                ((RelayCommand)ApplyValueCommand).RaiseCanExecuteChanged();
                ((RelayCommand)EditMultilineCommand).RaiseCanExecuteChanged();
            }
        }
    }

    public string SelectedValue
    {
        get => _selectedValue;
        set => SetProperty(ref _selectedValue, value ?? string.Empty);
    }

    /// <summary>
    /// Does nothing when no row is selected.
    /// </summary>
    public void CommitSelectedValue()
    {
        if (SelectedRow is null)
        {
            return;
        }

        SelectedRow.Value = SelectedValue;
    }

    /// <summary>
    /// With no selected row, only the buffer changes.
    /// </summary>
    public void SetAndCommitSelectedValue(string value)
    {
        SelectedValue = value;
        CommitSelectedValue();
    }

    private BlockAttributeEditorResult ReadResult()
    {
        CommitSelectedValue();
        // Values keep the order of Rows.
        return new BlockAttributeEditorResult(Rows.Select(row => new BlockAttributeValue(row.Tag, row.Value)).ToArray());
    }

    /// <summary>
    /// True if any one condition holds: the value contains a newline, contains the backslash-P
    /// sequence in any case, or is over 60 characters; the trimmed tag equals "구역도" or ends with
    /// "_LIST"; or the definition's default value contains a newline. For example, a single-line
    /// value of 61 characters returns true.
    /// </summary>
    private static bool CanEditMultiline(CAD.Entities.ScBlockAttributeReference attribute, CAD.Entities.ScBlockAttributeDefinition? definition)
    {
        var tag = attribute.Tag.Trim();
        return attribute.Value.Contains('\n', StringComparison.Ordinal) ||
            attribute.Value.Contains("\\P", StringComparison.OrdinalIgnoreCase) ||
            attribute.Value.Length > 60 ||
            tag.Equals("구역도", StringComparison.OrdinalIgnoreCase) ||
            tag.EndsWith("_LIST", StringComparison.OrdinalIgnoreCase) ||
            (definition?.DefaultValue.Contains('\n', StringComparison.Ordinal) ?? false);
    }
}

/// <summary>
/// Tag, Prompt and CanEditMultiline are fixed at construction, and only Value changes and raises
/// change notification.
/// </summary>
public sealed class BlockAttributeEditorRow : ViewModelBase
{
    private string _value;

    public BlockAttributeEditorRow(string tag, string prompt, string value, bool canEditMultiline)
    {
        Tag = tag;
        Prompt = prompt;
        _value = value;
        CanEditMultiline = canEditMultiline;
    }

    public string Tag { get; }

    public string Prompt { get; }

    public bool CanEditMultiline { get; }

    public string Value
    {
        get => _value;
        // A null assignment is stored as an empty string.
        set => SetProperty(ref _value, value ?? string.Empty);
    }
}

public sealed record BlockAttributeValue(string Tag, string Value);

public sealed record BlockAttributeEditorResult(IReadOnlyList<BlockAttributeValue> Values);
