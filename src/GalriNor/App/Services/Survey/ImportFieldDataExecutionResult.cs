/*
 * Immutable outcome of one import run, with counts and warnings.
 */
namespace GalriNor.App.Services.Survey;

using System.Collections.Generic;
using global::App.Validation;

public sealed record ImportFieldDataExecutionResult(
    int ParsedPointCount,
    int CreatedEntityCount,
    int CreatedLineworkCount,
    FieldDataObjectType ObjectType,
    bool Is3D,
    IReadOnlyList<string> Warnings,
    string SourceFileName)
{
    /// <summary>
    /// Needs both counts above zero; points parsed but no entities created still yields false.
    /// </summary>
    public bool HasData => ParsedPointCount > 0 && CreatedEntityCount > 0;

    /// <summary>
    /// Builds an empty result holding only the warnings: zero counts, Native type, 2D, empty file
    /// name, so HasData is false.
    /// </summary>
    public static ImportFieldDataExecutionResult FromWarnings(IReadOnlyList<string> warnings)
    {
        return new ImportFieldDataExecutionResult(
            ParsedPointCount: 0,
            CreatedEntityCount: 0,
            CreatedLineworkCount: 0,
            ObjectType: FieldDataObjectType.Native,
            Is3D: false,
            Warnings: warnings,
            SourceFileName: string.Empty);
    }
}
