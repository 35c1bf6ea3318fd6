using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security;
using System.Text;
using GalriNor.App.CAD.Entities;

namespace Subdivision;

/// <summary>
/// Shared pieces of the survey report exports: the parcels (closed polylines) and traverses (open
/// polylines, and closed loops on the traverse line layer) of a drawing with their courses, and a
/// plain Word document of headings, paragraphs and tables. A path that does not end in .docx gets
/// the same content as tab-separated text.
/// </summary>
public static class SurveyReportDocument
{
    /// <summary>
    /// FromIndex and ToIndex are 1-based vertex numbers.
    /// </summary>
    public sealed record Course(int FromIndex, int ToIndex, ScPoint From, ScPoint To, BearingDistance Measure);

    /// <summary>
    /// This is handed to GeoMath.Measure when the caller passes no settings.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, string> DefaultSettings = new Dictionary<string, string>();

    /// <summary>
    /// Three vertices is the least that encloses an area.
    /// </summary>
    public static IEnumerable<ScPolyline> Parcels(IEnumerable<ScEntity> entities) =>
        entities.OfType<ScPolyline>().Where(polyline => polyline.IsClosed && polyline.Vertices.Count > 2);

    /// <summary>
    /// A traverse is an open polyline, or a closed one on the traverse line layer (compared
    /// ignoring case), with at least two vertices.
    /// </summary>
    public static IEnumerable<ScPolyline> Traverses(IEnumerable<ScEntity> entities) =>
        entities.OfType<ScPolyline>().Where(polyline => (!polyline.IsClosed || polyline.LayerName.Equals(TiePoints.TraverseEditorDialogMetadataKeys.TraverseLineLayerName, StringComparison.OrdinalIgnoreCase)) && polyline.Vertices.Count > 1);

    /// <summary>Courses from each vertex to the next, closing back to the first on a closed polyline.</summary>
    public static IReadOnlyList<Course> Courses(ScPolyline polyline, IReadOnlyDictionary<string, string>? settings = null)
    {
        var courses = new List<Course>();
        IReadOnlyList<ScPoint> vertices = polyline.Vertices;
        // A closed polyline of n vertices has n courses, and an open one has n - 1. Four closed
        // vertices give 1-2, 2-3, 3-4 and 4-1.
        int count = polyline.IsClosed ? vertices.Count : vertices.Count - 1;
        for (int i = 0; i < count; i++)
        {
            // The modulo wraps the last course of a closed polyline back to vertex 0. On an open
            // one it never wraps.
            int next = (i + 1) % vertices.Count;
            courses.Add(new Course(i + 1, next + 1, vertices[i], vertices[next], GeoMath.Measure(vertices[i], vertices[next], settings ?? DefaultSettings)));
        }
        return courses;
    }

    public sealed class Builder
    {
        /// <summary>
        /// The Word body and the plain text are built side by side so Save can write either form.
        /// </summary>
        private readonly StringBuilder body = new();
        private readonly StringBuilder text = new();

        public Builder Heading(string value) => Paragraph(value, bold: true);

        public Builder Paragraph(string value, bool bold = false)
        {
            body.Append("<w:p><w:r>");
            if (bold)
            {
                body.Append("<w:rPr><w:b/></w:rPr>");
            }
            // Escaping keeps &, <, > and quotes from breaking the XML. xml:space preserve keeps
            // leading and trailing spaces.
            body.Append("<w:t xml:space=\"preserve\">").Append(SecurityElement.Escape(value)).Append("</w:t></w:r></w:p>");
            text.AppendLine(value);
            return this;
        }

        public Builder Table(IReadOnlyList<string> header, IEnumerable<IReadOnlyList<string>> rows)
        {
            body.Append("<w:tbl><w:tblPr><w:tblBorders>");
            foreach (string side in new[] { "top", "left", "bottom", "right", "insideH", "insideV" })
            {
                // w:sz is in eighths of a point, so 4 draws a half-point line.
                body.Append("<w:").Append(side).Append(" w:val=\"single\" w:sz=\"4\"/>");
            }
            body.Append("</w:tblBorders></w:tblPr>");
            AppendRow(header, bold: true);
            foreach (IReadOnlyList<string> row in rows)
            {
                AppendRow(row, bold: false);
            }
            // The empty paragraph separates the table from what follows. The text form gets a
            // blank line likewise.
            body.Append("</w:tbl><w:p/>");
            text.AppendLine();
            return this;
        }

        private void AppendRow(IReadOnlyList<string> cells, bool bold)
        {
            body.Append("<w:tr>");
            foreach (string cell in cells)
            {
                body.Append("<w:tc><w:p><w:r>").Append(bold ? "<w:rPr><w:b/></w:rPr>" : string.Empty)
                    .Append("<w:t xml:space=\"preserve\">").Append(SecurityElement.Escape(cell ?? string.Empty)).Append("</w:t></w:r></w:p></w:tc>");
            }
            body.Append("</w:tr>");
            // string.Join writes a null cell as empty text, matching the XML cell.
            text.AppendLine(string.Join("\t", cells));
        }

        public void Save(string path)
        {
            // GetFullPath gives a bare file name a folder too, so the directory is created first.
            string? folder = Path.GetDirectoryName(Path.GetFullPath(path));
            if (!string.IsNullOrEmpty(folder))
            {
                Directory.CreateDirectory(folder);
            }

            // Any path not ending in .docx (ignoring case) gets the tab-separated text instead.
            if (!path.EndsWith(".docx", StringComparison.OrdinalIgnoreCase))
            {
                File.WriteAllText(path, text.ToString());
                return;
            }

            using FileStream stream = File.Create(path);
            // The using declarations dispose the archive before the stream, so the zip directory
            // is written while the file is still open.
            using var archive = new ZipArchive(stream, ZipArchiveMode.Create);
            WriteEntry(archive, "[Content_Types].xml",
                "<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?><Types xmlns=\"http://schemas.openxmlformats.org/package/2006/content-types\"><Default Extension=\"rels\" ContentType=\"application/vnd.openxmlformats-package.relationships+xml\"/><Default Extension=\"xml\" ContentType=\"application/xml\"/><Override PartName=\"/word/document.xml\" ContentType=\"application/vnd.openxmlformats-officedocument.wordprocessingml.document.main+xml\"/></Types>");
            WriteEntry(archive, "_rels/.rels",
                "<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?><Relationships xmlns=\"http://schemas.openxmlformats.org/package/2006/relationships\"><Relationship Id=\"rId1\" Type=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships/officeDocument\" Target=\"word/document.xml\"/></Relationships>");
            WriteEntry(archive, "word/document.xml",
                "<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?><w:document xmlns:w=\"http://schemas.openxmlformats.org/wordprocessingml/2006/main\"><w:body>" + body + "</w:body></w:document>");
        }

        private static void WriteEntry(ZipArchive archive, string name, string content)
        {
            // UTF-8 without a byte-order mark, matching the encoding each part declares.
            using var writer = new StreamWriter(archive.CreateEntry(name, CompressionLevel.Optimal).Open(), new UTF8Encoding(false));
            writer.Write(content);
        }
    }
}
