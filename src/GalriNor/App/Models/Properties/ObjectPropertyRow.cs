/*
 * Holds one property's committed text and a separate edit buffer for a row in the object
 * inspector, and sends edits to the owning object through the optional ApplyValue delegate. Text,
 * integer and decimal rows stage changes in EditableValue and send them when TryCommitEdit or
 * CommitCommand runs. Checkbox and picker rows send a change as soon as BooleanValue or
 * SelectedOption is set. Every send goes through TryApplyValue, and the committed Value changes
 * only when the delegate returns true; on a refusal, the edit buffer or selection falls back to
 * Value. The Is... flags come from ApplyValue and EditorType, and let the view pick which editor
 * to show.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows.Input;
using Localization;
using GalriNor.App.Helpers;

namespace GalriNor.App.Models.Properties;

/// <summary>
/// Represents an editable property row in the selected object inspector.
/// </summary>
public sealed class ObjectPropertyRow : INotifyPropertyChanged
{
    private readonly string _displayName;

    private string _value;

    private string _editableValue;

    private string _selectedOption = string.Empty;

    private bool _booleanValue;

    private readonly ObservableCollection<string> _options = [];

    public ObjectPropertyRow(string displayName, string value)
    {
        _displayName = displayName;
        _value = value;
        _editableValue = value;
        PropertyType = typeof(string);
        EditorType = ObjectPropertyEditorType.None;
        // The command discards the result of TryCommitEdit; by the time it returns, a refused edit
        // has already been reverted.
        CommitCommand = new RelayCommand(_ => TryCommitEdit());
        CancelCommand = new RelayCommand(_ => RevertEditableValue());
    }

    public ObjectPropertyRow(string displayName, string value, IEnumerable<string> options, Func<string, bool>? applyValue, ObjectPropertyEditorType editorType) : this(displayName, value)
    {
        // Copies the options into a new collection, so later changes to the source sequence are
        // not seen. With options Alpha and Beta and a value of beta, the case-insensitive match
        // selects Beta; a value of gamma matches nothing, so the raw text is kept as the
        // selection. This constructor leaves PropertyType as string and does not parse
        // BooleanValue.
        _options = [.. options];
        _selectedOption = Options.FirstOrDefault(option => option.Equals(value, StringComparison.OrdinalIgnoreCase)) ?? value;
        ApplyValue = applyValue;
        EditorType = editorType;
    }

    /// <summary>
    /// Wraps the Action in an ApplyValue that accepts every value, so an edit fails only when the
    /// action throws and TryApplyValue catches the exception.
    /// </summary>
    public ObjectPropertyRow(string displayName, string value, Action<string> applyValue) : this(displayName, value, text =>
    {
        applyValue(text);
        return true;
    }, ObjectPropertyEditorType.Text, typeof(string))
    {
    }

    public ObjectPropertyRow(string displayName, string value, Func<string, bool>? applyValue, ObjectPropertyEditorType editorType, Type? propertyType = null) : this(displayName, value)
    {
        ApplyValue = applyValue;
        EditorType = editorType;
        PropertyType = propertyType ?? typeof(string);

        // Only checkbox and boolean rows parse the initial text into a boolean; other editor
        // types leave BooleanValue false.
        if (editorType is ObjectPropertyEditorType.CheckBox or ObjectPropertyEditorType.Boolean)
        {
            _booleanValue = ParseBooleanValue(value);
        }
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    public string DisplayName { get => _displayName; }

    public string Name { get => DisplayName; }

    public ObservableCollection<string> Options { get => _options; }

    public Func<string, bool>? ApplyValue { get; }

    public ICommand CommitCommand { get; }

    public ICommand CancelCommand { get; }

    public Type PropertyType { get; private set; }

    public ObjectPropertyEditorType EditorType { get; }

    /// <summary>
    /// A row without ApplyValue is read-only, and every Is...Editor flag below is false for it.
    /// </summary>
    public bool IsEditable { get => ApplyValue is not null; }

    /// <summary>
    /// The or pattern applies wholly to EditorType before the &amp;&amp; is evaluated, so this
    /// reads as "editable and one of the five picker kinds".
    /// </summary>
    public bool IsPicker { get => IsEditable && EditorType is ObjectPropertyEditorType.Picker or ObjectPropertyEditorType.LineTypePicker or ObjectPropertyEditorType.ScalePicker or ObjectPropertyEditorType.List or ObjectPropertyEditorType.EditableList; }

    public bool IsTextEditor { get => IsEditable && EditorType is ObjectPropertyEditorType.Text or ObjectPropertyEditorType.Integer or ObjectPropertyEditorType.Decimal; }

    public bool IsCheckBoxEditor { get => IsEditable && EditorType is ObjectPropertyEditorType.CheckBox or ObjectPropertyEditorType.Boolean; }

    public bool IsColorEditor { get => IsEditable && EditorType == ObjectPropertyEditorType.Color; }

    public bool IsLayerEditor { get => IsEditable && EditorType is ObjectPropertyEditorType.LayerPicker or ObjectPropertyEditorType.LayerList; }

    public bool IsNumericEditor { get => IsEditable && EditorType == ObjectPropertyEditorType.Numeric; }

    public bool IsReadOnly { get => !IsEditable; }

    public IEnumerable<string> AvailableOptions { get => Options; }

    public string Value
    {
        get => _value;
        private set
        {
            if (_value == value)
            {
                return;
            }

            _value = value;
            OnPropertyChanged(nameof(Value));
        }
    }

    /// <summary>
    /// Gets or sets the text being edited for this property value.
    /// </summary>
    public string EditableValue
    {
        get => _editableValue;
        set
        {
            if (_editableValue == value)
            {
                return;
            }

            _editableValue = value;
            // EditValue is only an alias of EditableValue, so both names are raised and bindings
            // to either one refresh.
            OnPropertyChanged(nameof(EditableValue));
            OnPropertyChanged(nameof(EditValue));
        }
    }

    /// <summary>
    /// Gets or sets the text currently displayed for editing this property value.
    /// </summary>
    public string EditValue
    {
        get => EditableValue;
        set => EditableValue = value;
    }

    /// <summary>
    /// Gets or sets the checkbox value.
    /// </summary>
    public bool BooleanValue
    {
        get => _booleanValue;
        set
        {
            if (_booleanValue == value)
            {
                return;
            }

            // The owner is asked first, with the StringTable.cGL() or StringTable.bST() text. If
            // it refuses or throws, the flag, Value and EditableValue keep their old values and no
            // change is raised.
            if (!TryApplyValue(value ? StringTable.cGL() : StringTable.bST()))
            {
                return;
            }

            _booleanValue = value;
            Value = value ? StringTable.cGL() : StringTable.bST();
            EditableValue = Value;
            OnPropertyChanged(nameof(BooleanValue));
        }
    }

    /// <summary>
    /// Gets or sets the selected editor option.
    /// </summary>
    public string SelectedOption
    {
        get => _selectedOption;
        set
        {
            // A null coming from the view is ignored instead of being applied.
            if (_selectedOption == value || value is null)
            {
                return;
            }

            // The new option is stored before the apply attempt, and it is overwritten again if
            // the attempt fails.
            _selectedOption = value;
            if (TryApplyValue(value))
            {
                Value = value;
                EditableValue = value;
            }
            else
            {
                // On a refusal, the selection goes back to the option that matches the committed
                // Value when case is ignored, or to Value itself. The notification below is raised
                // in both cases, so the view redraws with the restored choice.
                _selectedOption = Options.FirstOrDefault(option => option.Equals(Value, StringComparison.OrdinalIgnoreCase)) ?? Value;
            }

            OnPropertyChanged(nameof(SelectedOption));
        }
    }

    /// <summary>
    /// Validates the current editable value and updates the underlying object when valid.
    /// </summary>
    public bool TryCommitEdit()
    {
        // Only text, integer and decimal rows commit through this path; checkbox and picker rows
        // apply as soon as they change.
        if (!IsTextEditor)
        {
            return false;
        }

        // An unchanged buffer counts as success, and ApplyValue is not called.
        if (EditableValue == Value)
        {
            return true;
        }

        if (TryApplyValue(EditableValue))
        {
            Value = EditableValue;
            return true;
        }

        // A refused edit is discarded, so the text box shows the last committed Value again.
        RevertEditableValue();
        return false;
    }

    /// <summary>
    /// Restores the editable text to the last committed value.
    /// </summary>
    public void RevertEditableValue()
    {
        EditableValue = Value;
    }

    private void OnPropertyChanged([CallerMemberName] string? propertyName = null)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));

    private bool TryApplyValue(string value)
    {
        // A row with no delegate refuses every edit, so its Value stays fixed.
        if (ApplyValue is null)
        {
            return false;
        }

        try
        {
            return ApplyValue(value);
        }
        catch (Exception)
        {
            // Any exception from the owner is treated as a refusal, so it does not reach the
            // binding that set the property.
            return false;
        }
    }

    /// <summary>
    /// Text equal to StringTable.cGL() or StringTable.bLh(), in any letter case, gives true; any
    /// other text, including an empty string, gives false. The BooleanValue setter writes
    /// StringTable.cGL() or StringTable.bST() back.
    /// </summary>
    private static bool ParseBooleanValue(string value)
        => value.Equals(StringTable.cGL(), StringComparison.OrdinalIgnoreCase) || value.Equals(StringTable.bLh(), StringComparison.OrdinalIgnoreCase);
}
