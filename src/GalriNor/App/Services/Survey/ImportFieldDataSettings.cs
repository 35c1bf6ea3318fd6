/*
 * Mutable import preferences with defaults; Normalize repairs blank or out-of-range values in
 * place and returns the same instance.
 */
namespace GalriNor.App.Services.Survey;

using System;
using global::App.Validation;
using global::Localization;

public sealed class ImportFieldDataSettings
{
    public string Format { get; set; } = StringTable.bMm();

    public bool Is3D { get; set; }

    public double TextHeight { get; set; } = 2d;

    public bool CreateLineworks { get; set; }

    public string ObjectType { get; set; } = StringTable.VW();

    public short PointColorIndex { get; set; } = 7;

    public string LastFolderPath { get; set; } = string.Empty;

    public ImportFieldDataSettings Normalize()
    {
        Format = string.IsNullOrWhiteSpace(Format) ? StringTable.bMm() : Format.Trim();
        // Zero or negative heights reset to 2.0, so -1 becomes 2.0.
        TextHeight = TextHeight > 0 ? TextHeight : 2.0;
        // A case-insensitive match on Vx is stored canonically; anything else, null included,
        // becomes VW.
        ObjectType = string.Equals(ObjectType, StringTable.Vx(), StringComparison.OrdinalIgnoreCase)
            ? StringTable.Vx()
            : StringTable.VW();
        PointColorIndex = ImportFieldDataService.ClampColorIndex(PointColorIndex);
        LastFolderPath = LastFolderPath ?? string.Empty;
        return this;
    }
}
