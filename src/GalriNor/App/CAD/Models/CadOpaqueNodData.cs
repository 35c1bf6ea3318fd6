/*
 * A tree of named entries of different kinds. Each entry can hold child entries and coded records
 * that carry a type and a value; UnpreservedEntries is a separate flat list of strings.
 */
using Localization;
namespace GalriNor.App.CAD.Models;
public sealed class CadOpaqueNodData
{
public const string MarkerName = "SeltaNoOpaqueNod";
public List<CadOpaqueNodEntry> Entries { get; set; } = [];
public List<string> UnpreservedEntries { get; set; } = [];
[System.Text.Json.Serialization.JsonIgnore]
public bool HasData => Entries.Count > 0;
}

public sealed class CadOpaqueNodEntry
{
public const string KindDictionary = "Dictionary";
public const string KindXRecord = "XRecord";
public const string KindDictionaryVariable = "DictionaryVariable";
public const string KindUnsupported = "Unsupported";

public string Name { get; set; } = string.Empty;
/// <summary>
/// The default kind comes from the string table rather than from the constants above.
/// </summary>
public string Kind { get; set; } = StringTable.dbI();
public string ObjectTypeName { get; set; } = string.Empty;
public bool HardOwnerFlag { get; set; }
public string Value { get; set; } = string.Empty;
public List<CadOpaqueNodEntry> Children { get; set; } = [];
public List<CadOpaqueXRecordEntry> Records { get; set; } = [];
}

public sealed class CadOpaqueXRecordEntry
{
public int Code { get; set; }
public string Type { get; set; } = StringTable.bTa();
public string Value { get; set; } = string.Empty;
}
