/*
 * Describes settings fields that tell bound views when their value changes, plus fixed option
 * lists for survey information choices. Each SeltaNoDataField fixes its key, label, editability,
 * persistence flag and options when it is built; only Value can change afterwards. Its derived
 * flags then choose between a selector and a text box. SurveyInfoOptions supplies constant status
 * strings and arrays that can be passed in as a field's options.
 */
using System.ComponentModel;
using Collections;

namespace GalriNor.App.Models.Survey;

public sealed class SeltaNoDataField : INotifyPropertyChanged
{
    private string _value;

    public SeltaNoDataField(string key, string label, string value = null, bool isReadOnly = false, bool shouldPersist = true, IEnumerable<string> options = null)
    {
        Key = key;
        Label = label;
        // A null value is stored as empty text, so Value never returns null.
        _value = value ?? string.Empty;
        IsReadOnly = isReadOnly;
        // IsEditable is always the inverse of IsReadOnly and cannot change later.
        IsEditable = !isReadOnly;
        ShouldPersist = shouldPersist;
        // The options are copied into a fresh list before wrapping, so later changes to the
        // caller's sequence do not reach Options. Null options give an empty list.
        var availableOptions = new List<string>();
        availableOptions.AddRange(options ?? Array.Empty<string>());
        Options = new ListReadOnlyWrapper<string>(availableOptions);
    }

    public string Key { get; }
    public string Label { get; }
    public bool IsReadOnly { get; }
    public bool IsEditable { get; }
    public bool ShouldPersist { get; }
    public IReadOnlyList<string> Options { get; }
    public bool HasOptions => Options.Count > 0;
    /// <summary>
    /// For an editable field exactly one of UsesSelector and UsesTextBox is true. For example,
    /// options Yes and No give a selector, and no options give a text box. A read-only field has
    /// both false.
    /// </summary>
    public bool UsesSelector => IsEditable && HasOptions;
    public bool UsesTextBox => IsEditable && !HasOptions;

    public string Value
    {
        get => _value;
        set
        {
            var normalized = value ?? string.Empty;
            // Assigning null to an empty value, or assigning the same text again, raises no
            // PropertyChanged event.
            if (_value == normalized)
            {
                return;
            }

            _value = normalized;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Value)));
        }
    }

    public event PropertyChangedEventHandler PropertyChanged;
}

public static class SurveyInfoOptions
{
    /// <summary>Registration status values that lock parts of the survey information panel.</summary>
    public const string NewIssuance = "NEW ISSUANCE";
    public const string PatentIssued = "PATENT";

    /// <summary>
    /// These arrays are shared, but a field copies the entries when it is built, so it keeps the
    /// elements present at that moment.
    /// </summary>
    public static readonly string[] PairedOptions = ["Yes", "No"];
    public static readonly string[] MainOptions = [
        "2024",
        "2025",
        "2026",
        "2027",
        "2028",
        "2029",
        "2030",
        "2031",
        "2032",
        "2033",
        "2034",
        "2035",
        "2036",
        "2037"
    ];
    public static readonly string[] SecondaryOptions = [
        "01",
        "02",
        "03",
        "04",
        "05",
        "06",
        "07",
        "08",
        "09",
        "10",
        "11",
        "12"
    ];
    public static readonly string[] ExtraOptions = [
        "1",
        "2",
        "3",
        "4"
    ];
}
