/*
 * Declares plain mutable data holders for drawing contents, source files, lot summaries, line
 * segments, labels, parcel identities and bearings, with no behaviour of their own. String
 * properties start empty rather than null, and nullable doubles mark values that may be absent.
 * Collection properties are get-only and created once per instance, so callers add to them rather
 * than replace them. The hash sets and the segment dictionary compare keys ordinally, ignoring
 * case.
 */
using System;
using System.Collections.Generic;

namespace CloudSync2
{
    public sealed class DrawingModel
    {
        public List<DrawingParcel> Parcels { get; } = new();
        public List<TextItem> TextItems { get; } = new();
        public List<string> LayerNames { get; } = new();
        /// <summary>
        /// This is set on its own and is not derived from Parcels or TextItems, so nothing here
        /// keeps it in step with those lists.
        /// </summary>
        public int EntityCount { get; set; }
    }

    public sealed class DrawingParcel
    {
        public string LotNumber { get; set; } = string.Empty;
        public string Claimant { get; set; } = string.Empty;
        public string BlockNumber { get; set; } = string.Empty;
        public int VertexCount { get; set; }
        public bool IsClosed { get; set; }
        public string Layer { get; set; } = string.Empty;
        public string Handle { get; set; } = string.Empty;
        /// <summary>
        /// Null tells "no area known" apart from a real zero area.
        /// </summary>
        public double? Area { get; set; }
    }

    public sealed class TextItem
    {
        public string Text { get; set; } = string.Empty;
        public string SourceType { get; set; } = string.Empty;
        public string Layer { get; set; } = string.Empty;
        public string Handle { get; set; } = string.Empty;
        public string LayoutName { get; set; } = string.Empty;
        public double X { get; set; }
        public double Y { get; set; }
        public double Height { get; set; }
    }

    public sealed class SourceFile
    {
        public string Path { get; set; } = string.Empty;
        public string FileType { get; set; } = string.Empty;
        public string Text { get; set; } = string.Empty;
        public string ReadStatus { get; set; } = string.Empty;
        public string Notes { get; set; } = string.Empty;
    }

    public sealed class LotSummary
    {
        public string LotNumber { get; set; } = string.Empty;
        public string ParcelType { get; set; } = string.Empty;
        public string BlockNumber { get; set; } = string.Empty;
        /// <summary>
        /// Because comparison ignores case, adding "Smith" and then "SMITH" keeps one entry, the
        /// first spelling added, and the second Add returns false.
        /// </summary>
        public HashSet<string> Claimants { get; } = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// This is stored beside ComputedArea so both figures can sit side by side, and either one
        /// can be null independently of the other.
        /// </summary>
        public double? DeclaredArea { get; set; }
        public double? ComputedArea { get; set; }
        public HashSet<string> SourceFiles { get; } = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
    }

    public sealed class SourceGroup
    {
        public string SourceName { get; set; } = string.Empty;
        /// <summary>
        /// This is a plain counter, separate from ByKey.Count, so adding entries to ByKey does not
        /// update it.
        /// </summary>
        public int TotalSegments { get; set; }
        public HashSet<string> SourceFiles { get; } = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Keys that differ only by case count as equal. Assigning through the indexer replaces the
        /// existing segment, while Add with such a key throws ArgumentException.
        /// </summary>
        public Dictionary<string, LineSegment> ByKey { get; } = new Dictionary<string, LineSegment>(StringComparer.OrdinalIgnoreCase);
    }

    public sealed class LineSegment
    {
        public string Source { get; set; } = string.Empty;
        public string SourcePath { get; set; } = string.Empty;
        public string LotKey { get; set; } = string.Empty;
        public string LineLabel { get; set; } = string.Empty;
        public string Bearing { get; set; } = string.Empty;
        public double Distance { get; set; }
        /// <summary>
        /// Both the numeric Distance and this text form are kept, and nothing in this class makes
        /// them agree.
        /// </summary>
        public string RawDistance { get; set; } = string.Empty;
        public string Layer { get; set; } = string.Empty;
        public string Handle { get; set; } = string.Empty;
    }

    public sealed class LotLabel
    {
        public string Text { get; set; } = string.Empty;
        public double X { get; set; }
        public double Y { get; set; }
        public double Height { get; set; }
        public string LotNumber { get; set; } = string.Empty;
        public string LayerName { get; set; } = string.Empty;
        public string PolylineHandle { get; set; } = string.Empty;
    }

    public sealed class LabelRow
    {
        /// <summary>
        /// The row carries one Y of its own, and each cell still keeps its own Y, so nothing here
        /// ties the two together.
        /// </summary>
        public double Y { get; set; }
        /// <summary>
        /// Cells stay in the order they were added.
        /// </summary>
        public List<LotLabel> Cells { get; } = new();
    }

    public sealed class ParcelIdentity
    {
        public string LotNumber { get; set; } = string.Empty;
        public string BlockNumber { get; set; } = string.Empty;
        public string ParcelType { get; set; } = string.Empty;
    }

    public sealed class BearingRecord
    {
        public string LotKey { get; set; } = string.Empty;
        public string LineLabel { get; set; } = string.Empty;
        public string Bearing { get; set; } = string.Empty;
        public string SourcePath { get; set; } = string.Empty;
    }
}
