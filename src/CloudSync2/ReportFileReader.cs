/*
 * Scans one directory's top-level files and turns each into a SourceFile carrying extracted text,
 * a read status and notes. For any file it cannot handle, it adds a warning-severity Finding to
 * the caller's list. ReadDirectory picks a reader by extension: some types are read directly as
 * text, and two zip-based formats go through ReadWordText or ReadSpreadsheetText.
 * ReadSpreadsheetText first resolves cell indexes through ReadSharedStrings. ReadDocxParagraphs is
 * a separate entry point that returns cleaned paragraph strings from one archive rather than a
 * single text block.
 */
using System.IO.Compression;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using Localization;

namespace CloudSync2;

public sealed class ReportFileReader
{
    /// <summary>
    /// A blank or missing directory gives an empty list, not an exception; otherwise each top-level
    /// file appears exactly once, in the order Directory.GetFiles returns. ReportWriter.Summarize
    /// counts the statuses set here: BDO as readable, CWe as skipped and cwA as failed. The
    /// findings list is only appended to.
    /// </summary>
    public List<SourceFile> ReadDirectory(string directory, List<Finding> findings)
    {
        var files = new List<SourceFile>();
        if (string.IsNullOrWhiteSpace(directory) || !Directory.Exists(directory))
        {
            return files;
        }

        foreach (var filePath in Directory.GetFiles(directory))
        {
            // The SourceFile is built before the try block, so a file that fails to read still
            // records its path and extension.
            var file = new SourceFile
            {
                Path = filePath,
                FileType = Path.GetExtension(filePath) ?? string.Empty
            };

            try
            {
                // Ignored files are added here and skip the Add at the end of the loop, so they
                // are neither read nor reported as findings.
                if (IsIgnoredFile(filePath))
                {
                    file.ReadStatus = StringTable.CWe();
                    file.Notes = StringTable.GetString17791();
                    files.Add(file);
                    continue;
                }

                var fileType = file.FileType;
                // Extensions found in ParcelNormalizer.aoas are read as plain text; the two
                // zip-based formats below are matched ignoring case.
                if (ParcelNormalizer.aoas.Contains(fileType))
                {
                    // Text is assigned before the status, so a read that throws leaves Text unset
                    // and the catch block sets the status instead.
                    file.Text = File.ReadAllText(filePath);
                    file.ReadStatus = StringTable.BDO();
                }
                else if (string.Equals(fileType, StringTable.bIJ(), StringComparison.OrdinalIgnoreCase))
                {
                    file.Text = ReadWordText(filePath);
                    file.ReadStatus = StringTable.BDO();
                }
                else if (string.Equals(fileType, StringTable.cFx(), StringComparison.OrdinalIgnoreCase))
                {
                    file.Text = ReadSpreadsheetText(filePath);
                    file.ReadStatus = StringTable.BDO();
                }
                else
                {
                    // Unsupported types get the same skipped status as ignored files but, unlike
                    // them, also raise a warning-severity finding that names the path.
                    file.ReadStatus = StringTable.CWe();
                    file.Notes = StringTable.GetString17792();
                    findings.Add(new Finding
                    {
                        Severity = StringTable.CaT(),
                        Category = StringTable.GetString17775(),
                        Message = StringTable.GetString17793(),
                        ExpectedValue = filePath,
                        ReportStatus = StringTable.CWe(),
                        Recommendation = StringTable.GetString17794()
                    });
                }
            }
            catch (Exception ex)
            {
                // Any exception from the readers, such as a corrupt archive or unreadable XML,
                // becomes a failed status plus a finding whose expected value wraps the path and
                // exception message; the loop then moves on to the next file.
                file.ReadStatus = StringTable.cwA();
                file.Notes = ex.Message;
                findings.Add(new Finding
                {
                    Severity = StringTable.CaT(),
                    Category = StringTable.GetString17775(),
                    Message = StringTable.GetString17795(),
                    ExpectedValue = filePath + StringTable.bKD() + ex.Message + StringTable.Bbb(),
                    ReportStatus = StringTable.cwA(),
                    Recommendation = StringTable.GetString17796()
                });
            }

            files.Add(file);
        }

        return files;
    }

    /// <summary>
    /// Unlike ReadWordText, this joins every text element inside a paragraph into one string,
    /// collapses spaces and drops blank paragraphs, so a word split across runs stays whole. A
    /// missing main entry yields an empty list, but an unreadable archive throws to the caller.
    /// </summary>
    public List<string> ReadDocxParagraphs(string path)
    {
        var paragraphs = new List<string>();
        using var archive = ZipFile.OpenRead(path);
        var entry = archive.GetEntry(StringTable.CNq());
        if (entry is null)
        {
            return paragraphs;
        }

        var document = XDocument.Load(entry.Open());
        var ns = (XNamespace)StringTable.CNR();

        foreach (var paragraph in document.Descendants(ns + StringTable.CNr()))
        {
            var text = string.Concat(paragraph.Descendants(ns + StringTable.GetString17797()).Select(static run => run.Value));
            text = ParcelNormalizer.CollapseSpaces(text);
            if (!string.IsNullOrWhiteSpace(text))
            {
                paragraphs.Add(text);
            }
        }

        return paragraphs;
    }

    /// <summary>
    /// A file is ignored when its name is blank, starts with one prefix or contains one substring;
    /// both checks ignore case.
    /// </summary>
    private static bool IsIgnoredFile(string path)
    {
        var fileName = Path.GetFileName(path) ?? string.Empty;
        return string.IsNullOrWhiteSpace(fileName) ||
               fileName.StartsWith(StringTable.GetString17798(), StringComparison.OrdinalIgnoreCase) ||
               fileName.Contains(StringTable.GetString17799(), StringComparison.OrdinalIgnoreCase);
    }

    private static string ReadWordText(string path)
    {
        var builder = new StringBuilder();
        using var archive = ZipFile.OpenRead(path);
        // Reads the main entry plus every entry under two prefixes, in archive order, and writes
        // each text element on its own line, so text split across runs is also split across lines.
        foreach (var entry in archive.Entries.Where(static e => e.FullName.Equals(StringTable.CNq(), StringComparison.OrdinalIgnoreCase) ||
                                                               e.FullName.StartsWith(StringTable.eHp(), StringComparison.OrdinalIgnoreCase) ||
                                                               e.FullName.StartsWith(StringTable.eHQ(), StringComparison.OrdinalIgnoreCase)))
        {
            var document = XDocument.Load(entry.Open());
            var ns = (XNamespace)StringTable.CNR();

            foreach (var textElement in document.Descendants(ns + StringTable.GetString17797()))
            {
                builder.AppendLine(textElement.Value);
            }
        }

        return builder.ToString();
    }

    /// <summary>
    /// Each sheet entry gets a header line with its file name minus the extension, followed by one
    /// line per non-blank cell value in document order.
    /// </summary>
    private static string ReadSpreadsheetText(string path)
    {
        var builder = new StringBuilder();
        using var archive = ZipFile.OpenRead(path);
        // Shared strings are loaded once per workbook, before any sheet, because cell values of
        // the shared type are only indexes into this list.
        var sharedStrings = ReadSharedStrings(archive);

        foreach (var sheet in archive.Entries.Where(static e => e.FullName.StartsWith(StringTable.eHq(), StringComparison.OrdinalIgnoreCase) &&
                                                               e.FullName.EndsWith(StringTable.bIg(), StringComparison.OrdinalIgnoreCase)))
        {
            builder.AppendLine(Path.GetFileNameWithoutExtension(sheet.FullName));

            var document = XDocument.Load(sheet.Open());
            var ns = (XNamespace)StringTable.DPI();

            foreach (var cell in document.Descendants(ns + StringTable.GetString17801()))
            {
                var cellType = (string?)cell.Attribute(StringTable.GetString17797()) ?? string.Empty;
                var value = cell.Element(ns + StringTable.CFw())?.Value ?? string.Empty;

                // An index is replaced by its shared string only when it parses and is in range;
                // with two shared strings, a value of 3 stays as the text 3.
                if (string.Equals(cellType, StringTable.bTa(), StringComparison.OrdinalIgnoreCase) && int.TryParse(value, out var index) &&
                    index >= 0 && index < sharedStrings.Count)
                {
                    value = sharedStrings[index];
                }

                // The pattern replacement and trim apply to both raw and resolved values, and
                // cells that end up blank are dropped.
                value = Regex.Replace(value, StringTable.bPI(), StringTable.bDQ()).Trim();
                if (!string.IsNullOrWhiteSpace(value))
                {
                    builder.AppendLine(value);
                }
            }
        }

        return builder.ToString();
    }

    /// <summary>
    /// A workbook without the shared-strings entry returns an empty list, so every shared-type cell
    /// keeps its numeric index text. Each item concatenates all its text descendants, keeping list
    /// position equal to the index that cells refer to.
    /// </summary>
    private static List<string> ReadSharedStrings(ZipArchive archive)
    {
        var entry = archive.GetEntry(StringTable.GetString17802());
        if (entry is null)
        {
            return [];
        }

        var document = XDocument.Load(entry.Open());
        var ns = (XNamespace)StringTable.DPI();
        return document.Descendants(ns + StringTable.GetString17803())
            .Select((XElement item) => string.Concat(item.Descendants(ns + StringTable.GetString17797()).Select(static text => text.Value)))
            .ToList();
    }
}
