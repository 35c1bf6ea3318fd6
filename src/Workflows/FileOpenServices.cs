/*
 * Holds the process-wide file opener and maps file extensions to MIME types and display
 * descriptions. FileOpenerService.Current starts as a DefaultFileOpener and can be replaced at any
 * time. MimeTypes lowercases a path's extension and compares it against values from StringTable.
 */
using FileOpeners;
using Localization;
using TiePoints;

namespace Workflows;

public static class FileOpenerService
{
    private static IFileOpener _current = new DefaultFileOpener();

    public static IFileOpener Current
    {
        get => _current;
        // Assigning null installs an UnsupportedFileOpener, so Current never returns null.
        set => _current = value ?? new UnsupportedFileOpener();
    }
}

public static class MimeTypes
{
    public const string DocxMimeType = "application/vnd.openxmlformats-officedocument." +
        "wordprocessingml.document";

    public static string GetMimeType(string filePath)
    {
        var extension = Path.GetExtension(filePath).ToLowerInvariant();

        // StringTable values come from method calls rather than constants, so each case is a guard
        // tested in order and the first match wins; an unmatched or missing extension gets the
        // fallback type.
        return extension switch
        {
            _ when extension == StringTable.bIJ() => StringTable.bIi(),
            _ when extension == StringTable.bIK() => StringTable.bIj(),
            _ when extension == StringTable.bII() => StringTable.bIh(),
            _ when extension == StringTable.cFx() => StringTable.cFy(),
            _ when extension == StringTable.cFY() => StringTable.cFZ(),
            _ when extension == StringTable.bId() => StringTable.bID(),
            _ when extension == StringTable.aIz() => StringTable.bIc(),
            _ when extension == StringTable.bIg() => StringTable.bIG(),
            _ when extension == StringTable.bIL() => StringTable.bIk(),
            _ when extension == StringTable.bIM() => StringTable.bIl(),
            _ when extension == StringTable.bIF() => StringTable.bIe(),
            _ when extension == StringTable.bdT() => StringTable.cFz(),
            _ when extension == StringTable.bdU() => StringTable.cfA(),
            _ => StringTable.cfa()
        };
    }

    public static string GetFileTypeDescription(string filePath, bool defaultToText)
    {
        // When defaultToText is set, the path is not examined at all.
        if (defaultToText)
        {
            return StringTable.cfB();
        }

        var extension = Path.GetExtension(filePath).ToLowerInvariant();

        // An empty extension, as for a file name with no dot, has its own text, and two extensions
        // share one description. Any other extension becomes its uppercased name without the dot
        // plus a StringTable suffix, so report.xyz gives XYZ followed by that suffix.
        return extension switch
        {
            "" => StringTable.aBY(),
            _ when extension == StringTable.bIJ() => StringTable.cfb(),
            _ when extension == StringTable.bIK() => StringTable.cfC(),
            _ when extension == StringTable.bII() => StringTable.cfc(),
            _ when extension == StringTable.cFx() => StringTable.cfD(),
            _ when extension == StringTable.cFY() => StringTable.cfD(),
            _ when extension == StringTable.bId() => StringTable.cfd(),
            _ when extension == StringTable.aIz() => StringTable.aiA(),
            _ when extension == StringTable.bIg() => StringTable.cfE(),
            _ when extension == StringTable.bIL() => StringTable.cfe(),
            _ when extension == StringTable.bIM() => StringTable.cfF(),
            _ when extension == StringTable.bIF() => StringTable.cff(),
            _ when extension == StringTable.bdT() => StringTable.bdt(),
            _ when extension == StringTable.bdU() => StringTable.bdu(),
            _ => extension.TrimStart('.').ToUpperInvariant() + StringTable.bdV()
        };
    }
}
