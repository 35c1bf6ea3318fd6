/*
 * Backs a data-entry dialog whose fields arrive either as a flat list or grouped into sections. In
 * the section form, each section's fields are flattened into Fields in order, and the first
 * section is selected. Only the section form links two field pairs, so that editing "Survey
 * Project" or "FN Name" rewrites "Datasource DWG" or "Generated Drawing" with a drawing file name.
 * That name comes first from the "Drawings" array of a JSON notes library, and otherwise from a
 * fixed switch that has a default. ToPersistenceDictionary exports the persistable field values
 * keyed without regard to case.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Text.Json;
using Alignment;

namespace GalriNor.App.ViewModels;

public sealed class SeltaNoDataDialogViewModel : ViewModelBase
{
    /// <summary>
    /// Stays null in the flat form, and also when the section list is empty.
    /// </summary>
    private SeltaNoDataSection? _selectedSection;

    public SeltaNoDataDialogViewModel(
        string title,
        string subtitle,
        IEnumerable<GalriNor.App.Models.Survey.SeltaNoDataField> fields,
        string? note = null)
    {
        Title = title;
        Subtitle = subtitle;
        Note = note ?? string.Empty;

        var collected = new ObservableCollection<GalriNor.App.Models.Survey.SeltaNoDataField>();
        foreach (var field in fields)
        {
            collected.Add(field);
        }

        Fields = collected;
        // The flat form gets an empty Sections collection, so HasSections is false and no
        // title-block linking takes place.
        Sections = new ObservableCollection<SeltaNoDataSection>();
    }

    public SeltaNoDataDialogViewModel(
        string title,
        string subtitle,
        IEnumerable<SeltaNoDataSection> sections,
        string? note = null)
    {
        Title = title;
        Subtitle = subtitle;
        Note = note ?? string.Empty;
        var collectedSections = new ObservableCollection<SeltaNoDataSection>();
        foreach (var section in sections)
        {
            collectedSections.Add(section);
        }

        Sections = collectedSections;
        var collected = new ObservableCollection<GalriNor.App.Models.Survey.SeltaNoDataField>();
        // Fields holds the same field objects as the sections, so an edit made through a section
        // also shows in Fields and in ToPersistenceDictionary.
        foreach (var field in Sections.SelectMany(section => section.Fields))
        {
            collected.Add(field);
        }

        Fields = collected;
        _selectedSection = Sections.FirstOrDefault();
        // This must run after Fields is filled, because GetField searches Fields.
        WireTitleBlockDefaults();
    }

    public string Title { get; }

    public string Subtitle { get; }

    public string Note { get; }

    public bool HasNote => !string.IsNullOrWhiteSpace(Note);

    public bool HasSections => Sections.Count > 0;

    public bool HasNoSections => !HasSections;

    public ObservableCollection<GalriNor.App.Models.Survey.SeltaNoDataField> Fields { get; }

    public ObservableCollection<SeltaNoDataSection> Sections { get; }

    public SeltaNoDataSection? SelectedSection
    {
        get => _selectedSection;
        set => SetProperty(ref _selectedSection, value);
    }

    public Dictionary<string, string> ToPersistenceDictionary()
    {
        // Fields with a blank key are dropped, and a null value is stored as an empty string. Two
        // persistable fields whose keys differ only in case, such as "Name" and "NAME", make
        // ToDictionary throw.
        return Fields
            .Where(static field => field.ShouldPersist && !string.IsNullOrWhiteSpace(field.Key))
            .ToDictionary(
                static field => field.Key,
                static field => field.Value ?? string.Empty,
                StringComparer.OrdinalIgnoreCase);
    }

    public void ClearValues()
    {
        // If a source field raises PropertyChanged for Value, its handler refills the linked field
        // during this loop. Whether the linked field ends up empty or holding the default drawing
        // name then depends on whether it comes before or after its source in Fields.
        foreach (var field in Fields)
        {
            field.Value = string.Empty;
        }

        OnPropertyChanged(nameof(Fields));
    }

    private void WireTitleBlockDefaults()
    {
        // Keys match without regard to case, and the first match wins. If either field of a pair
        // is missing, that pair is left unlinked.
        var surveyProject = GetField("Survey Project");
        var datasourceDwg = GetField("Datasource DWG");
        var generatedDrawing = GetField("Generated Drawing");
        var fieldNotesName = GetField("FN Name");

        if (surveyProject is not null && datasourceDwg is not null)
        {
            // Each change to the source overwrites whatever was typed into the linked field.
            surveyProject.PropertyChanged += (_, args) =>
            {
                if (args.PropertyName == nameof(GalriNor.App.Models.Survey.SeltaNoDataField.Value))
                {
                    datasourceDwg.Value = ResolveTitleBlock(surveyProject.Value);
                }
            };
            // This fills the linked field once at construction, before any edit.
            datasourceDwg.Value = ResolveTitleBlock(surveyProject.Value);
        }

        if (fieldNotesName is not null && generatedDrawing is not null)
        {
            fieldNotesName.PropertyChanged += (_, args) =>
            {
                if (args.PropertyName == nameof(GalriNor.App.Models.Survey.SeltaNoDataField.Value))
                {
                    generatedDrawing.Value = ResolveFieldNotesCover(fieldNotesName.Value);
                }
            };
            generatedDrawing.Value = ResolveFieldNotesCover(fieldNotesName.Value);
        }
    }

    private GalriNor.App.Models.Survey.SeltaNoDataField? GetField(string key)
    {
        return Fields.FirstOrDefault(field => field.Key.Equals(key, StringComparison.OrdinalIgnoreCase));
    }

    public static string ResolveTitleBlock(string titleBlock)
    {
        var normalizedTitleBlock = NormalizeValue(titleBlock);
        if (TryResolveDrawingFromNotesLibrary(
            SeltaNoFileLocations.NotesLibraryRelativePath,
            "Drawings",
            normalizedTitleBlock,
            "Key",
            "Drawing File",
            out var drawingFromNotesLibrary))
        {
            return drawingFromNotesLibrary;
        }

        // Example: "SUBDIVISIN FINAL PLAT" maps to the same file as the correct spelling, and "Lot
        // 4.dxf" is returned unchanged. Blank text or text such as "Parcel Map" falls to the
        // default. The constant patterns compare case-sensitively, so "subdivision final plat"
        // also reaches the default, which names the same file.
        var lookupKey = normalizedTitleBlock;

        return lookupKey switch
        {
            "SUBDIVISION FINAL PLAT" => "SUBDIVISION FINAL PLAT.dwg",
            "SUBDIVISIN FINAL PLAT" => "SUBDIVISION FINAL PLAT.dwg",
            "NORTHRIDGE P.U.D." => "NORTHRIDGE P.U.D..dwg",
            var key when key.EndsWith(".dwg", StringComparison.OrdinalIgnoreCase) => key,
            var key when key.EndsWith(".dxf", StringComparison.OrdinalIgnoreCase) => key,
            _ => "SUBDIVISION FINAL PLAT.dwg"
        };
    }

    public static string ResolveFieldNotesCover(string fieldNotesCover)
    {
        var normalizedFieldNotesCover = NormalizeValue(fieldNotesCover);
        if (TryResolveDrawingFromNotesLibrary(
            SeltaNoFileLocations.JtSurveyNotesLibraryRelativePath,
            "Drawings",
            normalizedFieldNotesCover,
            "Key",
            "Drawing File",
            out var drawingFromNotesLibrary))
        {
            return drawingFromNotesLibrary;
        }

        // As in ResolveTitleBlock, the constants are case-sensitive, so "boundary survey" skips
        // its case but still gets the same file through the default.
        return normalizedFieldNotesCover switch
        {
            "BOUNDARY SURVEY" => "JT BOUNDARY SURVEY.dwg",
            "JT SURVEY" => "JT BOUNDARY SURVEY.dwg",
            var key when key.EndsWith(".dwg", StringComparison.OrdinalIgnoreCase) => key,
            var key when key.EndsWith(".dxf", StringComparison.OrdinalIgnoreCase) => key,
            _ => "JT BOUNDARY SURVEY.dwg"
        };
    }

    private static string NormalizeValue(string? value)
    {
        // Null, empty and whitespace-only input all become empty. The library lookup then returns
        // false at once, and the caller's switch gives its default.
        return string.IsNullOrWhiteSpace(value) ? string.Empty : value.Trim();
    }

    private static bool TryResolveDrawingFromNotesLibrary(
        string notesLibraryRelativePath,
        string drawingsSectionKey,
        string selectedValue,
        string drawingKeyPropertyName,
        string drawingNamePropertyName,
        out string drawingName)
    {
        // Set first, so every false return leaves the output empty.
        drawingName = string.Empty;
        if (string.IsNullOrWhiteSpace(selectedValue))
        {
            return false;
        }

        // An unreadable file or malformed JSON lands in the catch below and counts as no match, so
        // the caller falls back to its switch.
        try
        {
            var libraryPath = SupportFileLocator.Shared.ResolveWithFallback(notesLibraryRelativePath, false);
            if (!File.Exists(libraryPath))
            {
                return false;
            }

            using var libraryStream = File.OpenRead(libraryPath);
            using var document = JsonDocument.Parse(libraryStream);
            if (!TryGetObjectProperty(document.RootElement, drawingsSectionKey, out var section))
            {
                return false;
            }

            if (section.ValueKind != JsonValueKind.Array)
            {
                return false;
            }

            // Example: a selection of "Plat A.dxf" has base name "Plat A", so it matches an item
            // whose Drawing File is "Plat A.dwg".
            var selectedBaseName = Path.GetFileNameWithoutExtension(selectedValue);
            foreach (var item in section.EnumerateArray())
            {
                var key = ReadString(item, drawingKeyPropertyName);
                var candidateDrawingName = ReadString(item, drawingNamePropertyName);
                var candidateBaseName = Path.GetFileNameWithoutExtension(candidateDrawingName);
                // An item matches on its Key, its full Drawing File or a shared base name. The
                // first matching item in array order decides the result. If that item's Drawing
                // File is blank, the method returns false without trying later items.
                if (!selectedValue.Equals(key, StringComparison.OrdinalIgnoreCase) &&
                    !selectedValue.Equals(candidateDrawingName, StringComparison.OrdinalIgnoreCase) &&
                    !selectedBaseName.Equals(candidateBaseName, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                drawingName = NormalizeDrawingName(candidateDrawingName);
                return !string.IsNullOrWhiteSpace(drawingName);
            }
        }
        catch
        {
            return false;
        }

        return false;
    }

    private static string NormalizeDrawingName(string? drawingName)
    {
        if (string.IsNullOrWhiteSpace(drawingName))
        {
            return string.Empty;
        }

        var trimmed = drawingName.Trim();
        // Directory parts are dropped: "plats/Final.dwg" becomes "Final.dwg". Any extension other
        // than .dwg or .dxf is replaced, so "Final.pdf" and "Final" both become "Final.dwg".
        var fileName = Path.GetFileName(trimmed);
        var extension = Path.GetExtension(fileName);
        if (!extension.Equals(".dwg", StringComparison.OrdinalIgnoreCase) &&
            !extension.Equals(".dxf", StringComparison.OrdinalIgnoreCase))
        {
            return Path.ChangeExtension(fileName, ".dwg");
        }

        return fileName;
    }

    private static bool TryGetObjectProperty(JsonElement element, string propertyName, out JsonElement value)
    {
        if (element.ValueKind == JsonValueKind.Object)
        {
            foreach (var property in element.EnumerateObject())
            {
                // Names compare without regard to case, and the first property that matches in
                // document order is used.
                if (property.Name.Equals(propertyName, StringComparison.OrdinalIgnoreCase))
                {
                    value = property.Value;
                    return true;
                }
            }
        }

        value = default;
        return false;
    }

    private static string ReadString(JsonElement element, string propertyName)
    {
        // A missing property, or a value that is not a JSON string such as a number or null, reads
        // as empty. This makes an item with those values never match on that property.
        if (!TryGetObjectProperty(element, propertyName, out var value) ||
            value.ValueKind != JsonValueKind.String)
        {
            return string.Empty;
        }

        return value.GetString() ?? string.Empty;
    }
}

/// <summary>
/// Groups fields under a title and an optional note. The section-based dialog constructor flattens
/// its field objects into the dialog's own Fields.
/// </summary>
public sealed class SeltaNoDataSection
{
    private readonly string _title;
    private readonly ObservableCollection<GalriNor.App.Models.Survey.SeltaNoDataField> _fields;
    private readonly string _note;

    public SeltaNoDataSection(string title, IEnumerable<GalriNor.App.Models.Survey.SeltaNoDataField> fields, string? note = null)
    {
        _title = title;
        var collected = new ObservableCollection<GalriNor.App.Models.Survey.SeltaNoDataField>();
        foreach (var field in fields)
        {
            collected.Add(field);
        }
        _fields = collected;
        _note = note ?? string.Empty;
    }

    public string Title => _title;

    public ObservableCollection<GalriNor.App.Models.Survey.SeltaNoDataField> Fields => _fields;

    public string Note => _note;

    public bool HasNote => !string.IsNullOrWhiteSpace(Note);
}
