/*
 * Writes report lines to a text file named from the source file name and result kind. The folder
 * sits beside the active document when its path has a directory. Otherwise it goes under the
 * user's Documents folder, or under Desktop when Documents is unavailable. Name tokens are trimmed
 * and invalid file-name characters become underscores.
 */
#nullable disable
using System;
using System.Collections.Generic;
using System.IO;
using static Localization.StringTable;

namespace App.LotAdjustment;

public sealed class ExportFileWriter
{
    public string WriteLinesToFile(
        string resultKind,
        string sourceFileName,
        string activeDocumentPath,
        IEnumerable<string> reportLines)
    {
        string outputDirectory = ResolveOutputDirectory(activeDocumentPath);
        // CreateDirectory does nothing when the folder already exists, so repeated exports reuse
        // it.
        Directory.CreateDirectory(outputDirectory);

        string normalizedSourceName = SanitizeFileNameToken(
            string.IsNullOrWhiteSpace(sourceFileName) ? ug() : sourceFileName);
        string normalizedResultKind = SanitizeFileNameToken(resultKind);
        string outputPath = System.IO.Path.Combine(
            outputDirectory,
            normalizedSourceName + Bbc() + normalizedResultKind + aIz());
        // Written as UTF-8 without a byte-order mark; an existing file at the same path is
        // overwritten.
        File.WriteAllLines(outputPath, reportLines, new System.Text.UTF8Encoding(encoderShouldEmitUTF8Identifier: false));
        return outputPath;
    }

    private static string ResolveOutputDirectory(string activeDocumentPath)
    {
        if (!string.IsNullOrWhiteSpace(activeDocumentPath))
        {
            string directoryPath = System.IO.Path.GetDirectoryName(activeDocumentPath);
            // GetDirectoryName returns null or empty for a root or bare name, so those cases fall
            // through to the Documents fallback.
            if (!string.IsNullOrWhiteSpace(directoryPath))
            {
                return System.IO.Path.Combine(directoryPath, Hl());
            }
        }

        string documentsDirectoryPath = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
        if (string.IsNullOrWhiteSpace(documentsDirectoryPath))
        {
            documentsDirectoryPath = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
        }

        return System.IO.Path.Combine(documentsDirectoryPath, ZU(), Hl());
    }

    private static string SanitizeFileNameToken(string value)
    {
        string sanitized = value.Trim();
        foreach (char invalidFileNameChar in System.IO.Path.GetInvalidFileNameChars())
        {
            sanitized = sanitized.Replace(invalidFileNameChar, '_');
        }

        // A token that is empty after trimming gets a fixed fallback, so no blank name segment
        // appears.
        return string.IsNullOrWhiteSpace(sanitized)
            ? Hl()
            : sanitized;
    }
}
