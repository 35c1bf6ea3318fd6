/*
 * Immutable result records for reading, saving and deleting a named mapping file, each pairing its
 * name and path with the outcome.
 */
using System.Collections.Generic;
using Boundary;

namespace GalriNor.App.Services.Survey;

public sealed record MappingFileReadResult(
    string Name,
    string Path,
    IReadOnlyList<MappingEntry> Entries,
    IReadOnlyList<string> Warnings);

public sealed record MappingFileSaveResult(
    string Name,
    string Path,
    int SavedEntryCount,
    IReadOnlyList<string> Warnings);

/// <summary>
/// Carries a Deleted flag and one Message instead of a warnings list.
/// </summary>
public sealed record MappingFileDeleteResult(
    string Name,
    string Path,
    bool Deleted,
    string Message);
