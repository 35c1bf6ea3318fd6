/*
 * Defines the small value types that AdjoiningCleanup uses to report the counts from its cleanup
 * passes and to carry points, cluster positions and extents between its steps. Each readonly
 * struct keeps its values in private fields set by a constructor or by init accessors, so an
 * instance cannot change once it is built. Equality compares every field in declaration order, and
 * the hash folds the same fields together with the multiplier -1521134295. ToString writes a type
 * label, an opening fragment, name and value pairs, a space and a closing brace, with all label
 * text taken from Localization.StringTable. BoundingBox marks an unknown extent with NaN in every
 * coordinate, and ClassificationCounts is the one mutable class, a set of settable tallies.
 */
using GalriNor.App.CAD.Entities;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Subdivision;

public sealed partial class AdjoiningCleanup
{
    private readonly partial struct SectionGuideExtrimResult : IEquatable<SectionGuideExtrimResult>
    {
        /// <summary>
        /// Output has the same shape as the other structs here: a type label, an opening fragment,
        /// the six counts from AppendCounts, a space, then the closing brace.
        /// </summary>
        public override string ToString()
        {
            var sb = new System.Text.StringBuilder();
            sb.Append(Localization.StringTable.EyY());
            sb.Append(Localization.StringTable.BYi());
            // AppendCounts always returns true, so the space before the closing brace is always
            // written; the check only matters if the helper were to report that it printed
            // nothing.
            if (AppendCounts(sb))
                sb.Append(' ');
            sb.Append('}');
            return sb.ToString();
        }

        /// <summary>
        /// Writes each count as a label fragment followed by the number, in the order protected,
        /// protected adjoining parcel lines, processed, trimmed, deleted, kept. int.ToString()
        /// formats with the current culture, so a negative count shows that culture's minus sign.
        /// </summary>
        private bool AppendCounts(System.Text.StringBuilder builder)
        {
            builder.Append(Localization.StringTable.Eyy());
            builder.Append(ProtectedEntities.ToString());
            builder.Append(Localization.StringTable.EyZ());
            builder.Append(ProtectedAdjoiningParcelLines.ToString());
            builder.Append(Localization.StringTable.dcg());
            builder.Append(ProcessedEntities.ToString());
            builder.Append(Localization.StringTable.LookupString24031());
            builder.Append(TrimmedEntities.ToString());
            builder.Append(Localization.StringTable.LookupString24026());
            builder.Append(DeletedEntities.ToString());
            builder.Append(Localization.StringTable.LookupString24032());
            builder.Append(KeptEntities.ToString());
            return true;
        }

        /// <summary>
        /// Inequality is defined as the negation of ==, which in turn calls Equals, so all three
        /// comparisons always agree.
        /// </summary>
        public static bool operator !=(SectionGuideExtrimResult left, SectionGuideExtrimResult right) => !(left == right);

        public static bool operator ==(SectionGuideExtrimResult left, SectionGuideExtrimResult right) => left.Equals(right);

        /// <summary>
        /// Folds the six counts left to right as hash = hash * -1521134295 + next; for an int the
        /// default comparer's hash is the value itself. Products that pass the int range wrap
        /// around unless the project turns on checked arithmetic.
        /// </summary>
        public override int GetHashCode()
        {
            return ((((EqualityComparer<int>.Default.GetHashCode(protectedEntities) * -1521134295 + EqualityComparer<int>.Default.GetHashCode(protectedAdjoiningParcelLines)) * -1521134295 + EqualityComparer<int>.Default.GetHashCode(processedEntities)) * -1521134295 + EqualityComparer<int>.Default.GetHashCode(trimmedEntities)) * -1521134295 + EqualityComparer<int>.Default.GetHashCode(deletedEntities)) * -1521134295 + EqualityComparer<int>.Default.GetHashCode(keptEntities);
        }

        public override bool Equals(object? obj) => obj is SectionGuideExtrimResult other && Equals(other);

        /// <summary>
        /// Two results are equal only when all six counts match; the &amp;&amp; chain stops at the
        /// first count that differs.
        /// </summary>
        public bool Equals(SectionGuideExtrimResult other)
        {
            return EqualityComparer<int>.Default.Equals(protectedEntities, other.protectedEntities) && EqualityComparer<int>.Default.Equals(protectedAdjoiningParcelLines, other.protectedAdjoiningParcelLines) && EqualityComparer<int>.Default.Equals(processedEntities, other.processedEntities) && EqualityComparer<int>.Default.Equals(trimmedEntities, other.trimmedEntities) && EqualityComparer<int>.Default.Equals(deletedEntities, other.deletedEntities) && EqualityComparer<int>.Default.Equals(keptEntities, other.keptEntities);
        }

        /// <summary>
        /// Lets callers unpack a result positionally, for example var (p, a, proc, t, d, k) =
        /// result, in the same order the counts are printed and compared.
        /// </summary>
        public void Deconstruct(out int ProtectedEntities, out int ProtectedAdjoiningParcelLines, out int ProcessedEntities, out int TrimmedEntities, out int DeletedEntities, out int KeptEntities)
        {
            ProtectedEntities = this.ProtectedEntities;
            ProtectedAdjoiningParcelLines = this.ProtectedAdjoiningParcelLines;
            ProcessedEntities = this.ProcessedEntities;
            TrimmedEntities = this.TrimmedEntities;
            DeletedEntities = this.DeletedEntities;
            KeptEntities = this.KeptEntities;
        }
    }

    /// <summary>建築レイヤ削除処理の結果</summary>
    private readonly struct ConstructionCleanupResult : IEquatable<ConstructionCleanupResult>
    {
        /// <summary>
        /// Backing fields for the three counts; they are readonly, so only the constructor and the
        /// init accessors can assign them.
        /// </summary>
        private readonly int layersProcessedCount;
        private readonly int entitiesDeletedCount;
        private readonly int layersDeletedCount;

        /// <summary>
        /// Positional constructor. The init accessors write the same fields, so an object
        /// initializer runs after it and overrides single counts: new ConstructionCleanupResult(1,
        /// 2, 3) { LayersDeleted = 0 } holds 1, 2, 0.
        /// </summary>
        public ConstructionCleanupResult(int layersProcessed, int entitiesDeleted, int layersDeleted)
        {
            layersProcessedCount = layersProcessed;
            entitiesDeletedCount = entitiesDeleted;
            layersDeletedCount = layersDeleted;
        }

        public int LayersProcessed
        {
            get => layersProcessedCount;
            // An init accessor may assign a readonly field, which keeps the struct immutable after
            // construction while still allowing initializer syntax.
            init => layersProcessedCount = value;
        }

        public int EntitiesDeleted
        {
            get => entitiesDeletedCount;
            init => entitiesDeletedCount = value;
        }

        public int LayersDeleted
        {
            get => layersDeletedCount;
            init => layersDeletedCount = value;
        }

        /// <summary>
        /// Same output shape as the other result structs, with three counts between the braces.
        /// </summary>
        public override string ToString()
        {
            var sb = new System.Text.StringBuilder();
            sb.Append(Localization.StringTable.Eyz());
            sb.Append(Localization.StringTable.BYi());
            if (AppendCounts(sb))
                sb.Append(' ');
            sb.Append('}');
            return sb.ToString();
        }

        /// <summary>
        /// Prints the layers processed, the entities deleted and the layers deleted, in that order,
        /// each number after its label fragment.
        /// </summary>
        private bool AppendCounts(System.Text.StringBuilder builder)
        {
            builder.Append(Localization.StringTable.EZA());
            builder.Append(LayersProcessed.ToString());
            builder.Append(Localization.StringTable.EZa());
            builder.Append(EntitiesDeleted.ToString());
            builder.Append(Localization.StringTable.LookupString24039());
            builder.Append(LayersDeleted.ToString());
            return true;
        }

        public static bool operator !=(ConstructionCleanupResult left, ConstructionCleanupResult right) => !(left == right);

        public static bool operator ==(ConstructionCleanupResult left, ConstructionCleanupResult right) => left.Equals(right);

        /// <summary>
        /// Combines the three counts with the same multiplier as the other structs, in the order
        /// they are compared in Equals.
        /// </summary>
        public override int GetHashCode()
        {
            return (EqualityComparer<int>.Default.GetHashCode(layersProcessedCount) * -1521134295 + EqualityComparer<int>.Default.GetHashCode(entitiesDeletedCount)) * -1521134295 + EqualityComparer<int>.Default.GetHashCode(layersDeletedCount);
        }

        public override bool Equals(object? obj) => obj is ConstructionCleanupResult other && Equals(other);

        /// <summary>
        /// Equal only when the processed-layer, deleted-entity and deleted-layer counts all match.
        /// </summary>
        public bool Equals(ConstructionCleanupResult other)
        {
            return EqualityComparer<int>.Default.Equals(layersProcessedCount, other.layersProcessedCount) && EqualityComparer<int>.Default.Equals(entitiesDeletedCount, other.entitiesDeletedCount) && EqualityComparer<int>.Default.Equals(layersDeletedCount, other.layersDeletedCount);
        }

        public void Deconstruct(out int LayersProcessed, out int EntitiesDeleted, out int LayersDeleted)
        {
            LayersProcessed = this.LayersProcessed;
            EntitiesDeleted = this.EntitiesDeleted;
            LayersDeleted = this.LayersDeleted;
        }
    }

    /// <summary>
    /// Two-count result with the same immutability, equality and printing pattern as the other
    /// result structs.
    /// </summary>
    private readonly struct ExportLayerCleanupResult : IEquatable<ExportLayerCleanupResult>
    {
        private readonly int entitiesDeletedCount;
        private readonly int layerDefinitionsDeletedCount;

        /// <summary>
        /// As with the other structs, an object initializer can override either count after this
        /// constructor runs.
        /// </summary>
        public ExportLayerCleanupResult(int entitiesDeleted, int layerDefinitionsDeleted)
        {
            entitiesDeletedCount = entitiesDeleted;
            layerDefinitionsDeletedCount = layerDefinitionsDeleted;
        }

        public int EntitiesDeleted
        {
            get => entitiesDeletedCount;
            init => entitiesDeletedCount = value;
        }

        public int LayerDefinitionsDeleted
        {
            get => layerDefinitionsDeletedCount;
            init => layerDefinitionsDeletedCount = value;
        }

        public override string ToString()
        {
            var sb = new System.Text.StringBuilder();
            sb.Append(Localization.StringTable.EZB());
            sb.Append(Localization.StringTable.BYi());
            if (AppendCounts(sb))
                sb.Append(' ');
            sb.Append('}');
            return sb.ToString();
        }

        /// <summary>
        /// Prints the entities deleted and then the layer definitions deleted.
        /// </summary>
        private bool AppendCounts(System.Text.StringBuilder builder)
        {
            builder.Append(Localization.StringTable.LookupString24038());
            builder.Append(EntitiesDeleted.ToString());
            builder.Append(Localization.StringTable.EZb());
            builder.Append(LayerDefinitionsDeleted.ToString());
            return true;
        }

        public static bool operator !=(ExportLayerCleanupResult left, ExportLayerCleanupResult right) => !(left == right);

        public static bool operator ==(ExportLayerCleanupResult left, ExportLayerCleanupResult right) => left.Equals(right);

        /// <summary>
        /// Worked example: counts (2, 3) give 2 * -1521134295 + 3 = -3042268587, which wraps to
        /// 1252698709 in unchecked int arithmetic.
        /// </summary>
        public override int GetHashCode()
        {
            return (EqualityComparer<int>.Default.GetHashCode(entitiesDeletedCount) * -1521134295 + EqualityComparer<int>.Default.GetHashCode(layerDefinitionsDeletedCount));
        }

        public override bool Equals(object? obj) => obj is ExportLayerCleanupResult other && Equals(other);

        /// <summary>
        /// Both counts must match; default(ExportLayerCleanupResult) equals new
        /// ExportLayerCleanupResult(0, 0).
        /// </summary>
        public bool Equals(ExportLayerCleanupResult other)
        {
            return EqualityComparer<int>.Default.Equals(entitiesDeletedCount, other.entitiesDeletedCount) && EqualityComparer<int>.Default.Equals(layerDefinitionsDeletedCount, other.layerDefinitionsDeletedCount);
        }

        public void Deconstruct(out int EntitiesDeleted, out int LayerDefinitionsDeleted)
        {
            EntitiesDeleted = this.EntitiesDeleted;
            LayerDefinitionsDeleted = this.LayerDefinitionsDeleted;
        }
    }

    /// <summary>
    /// Pairs a cluster number with an ScPoint so that both travel and compare as one value.
    /// </summary>
    private readonly struct ClusterLocation : IEquatable<ClusterLocation>
    {
        private readonly int clusterNumber;
        private readonly GalriNor.App.CAD.Entities.ScPoint location;

        public ClusterLocation(int clusterNumber, GalriNor.App.CAD.Entities.ScPoint location)
        {
            this.clusterNumber = clusterNumber;
            this.location = location;
        }

        public int ClusterNumber
        {
            get => clusterNumber;
            init => clusterNumber = value;
        }

        public GalriNor.App.CAD.Entities.ScPoint Location
        {
            get => location;
            init => location = value;
        }

        public override string ToString()
        {
            System.Text.StringBuilder stringBuilder = new System.Text.StringBuilder();
            stringBuilder.Append(Localization.StringTable.EZC());
            stringBuilder.Append(Localization.StringTable.BYi());
            if (AppendFields(stringBuilder))
            {
                stringBuilder.Append(' ');
            }

            stringBuilder.Append('}');
            return stringBuilder.ToString();
        }

        private bool AppendFields(System.Text.StringBuilder builder)
        {
            builder.Append(Localization.StringTable.EZc());
            builder.Append(ClusterNumber.ToString());
            builder.Append(Localization.StringTable.bwF());
            // The point's text comes from ScPoint's own ToString, so the format of this part
            // follows that type.
            builder.Append(Location.ToString());
            return true;
        }

        public static bool operator !=(ClusterLocation left, ClusterLocation right)
        {
            return !(left == right);
        }

        public static bool operator ==(ClusterLocation left, ClusterLocation right)
        {
            return left.Equals(right);
        }

        /// <summary>
        /// EqualityComparer&lt;ScPoint&gt;.Default defers to ScPoint's own equality and hash, so
        /// two locations match exactly when ScPoint considers their points equal.
        /// </summary>
        public override int GetHashCode()
        {
            return (global::System.Collections.Generic.EqualityComparer<int>.Default.GetHashCode(this.clusterNumber) * -1521134295 + global::System.Collections.Generic.EqualityComparer<global::GalriNor.App.CAD.Entities.ScPoint>.Default.GetHashCode(this.location));
        }

        public override bool Equals(object? obj)
        {
            return obj is ClusterLocation o && Equals(o);
        }

        /// <summary>
        /// Compares the cluster number first and checks the point only when the numbers match.
        /// </summary>
        public bool Equals(ClusterLocation other)
        {
            return global::System.Collections.Generic.EqualityComparer<int>.Default.Equals(this.clusterNumber, other.clusterNumber) && global::System.Collections.Generic.EqualityComparer<global::GalriNor.App.CAD.Entities.ScPoint>.Default.Equals(this.location, other.location);
        }

        public void Deconstruct(out int ClusterNumber, out global::GalriNor.App.CAD.Entities.ScPoint Location)
        {
            ClusterNumber = this.ClusterNumber;
            Location = this.Location;
        }
    }

    /// <summary>
    /// Carries a label position, a section number and a free-text debug string together as one
    /// value.
    /// </summary>
    private readonly struct AdjoiningSectionLabelPoint : IEquatable<AdjoiningSectionLabelPoint>
    {
        private readonly ScPoint position;
        private readonly int sectionNumber;
        /// <summary>
        /// Left null in default(AdjoiningSectionLabelPoint), since no constructor runs for a
        /// default struct.
        /// </summary>
        private readonly string debugInfo;

        public AdjoiningSectionLabelPoint(ScPoint position, int sectionNumber, string debugInfo)
        {
            this.position = position;
            this.sectionNumber = sectionNumber;
            this.debugInfo = debugInfo;
        }

        public ScPoint Position
        {
            get => position;
            init => position = value;
        }

        public int SectionNumber
        {
            get => sectionNumber;
            init => sectionNumber = value;
        }

        public string DebugInfo
        {
            get => debugInfo;
            init => debugInfo = value;
        }

        /// <summary>
        /// Same output shape as the other structs, with the position, the section number and the
        /// debug text between the braces.
        /// </summary>
        public override string ToString()
        {
            var sb = new System.Text.StringBuilder();
            sb.Append(Localization.StringTable.EZD());
            sb.Append(Localization.StringTable.BYi());
            if (AppendFields(sb))
                sb.Append(' ');
            sb.Append('}');
            return sb.ToString();
        }

        private bool AppendFields(System.Text.StringBuilder builder)
        {
            builder.Append(Localization.StringTable.EtY());
            builder.Append(Position.ToString());
            builder.Append(Localization.StringTable.EZd());
            builder.Append(SectionNumber.ToString());
            builder.Append(Localization.StringTable.EZE());
            // StringBuilder.Append with a null string appends nothing, so a default instance
            // prints an empty debug part instead of throwing.
            builder.Append(DebugInfo);
            return true;
        }

        public static bool operator !=(AdjoiningSectionLabelPoint left, AdjoiningSectionLabelPoint right) => !(left == right);

        public static bool operator ==(AdjoiningSectionLabelPoint left, AdjoiningSectionLabelPoint right) => left.Equals(right);

        /// <summary>
        /// The default string comparer hashes null as 0 and compares strings by their characters,
        /// so the debug text takes part in the hash.
        /// </summary>
        public override int GetHashCode()
        {
            return (EqualityComparer<ScPoint>.Default.GetHashCode(position) * -1521134295 + EqualityComparer<int>.Default.GetHashCode(sectionNumber)) * -1521134295 + EqualityComparer<string>.Default.GetHashCode(debugInfo);
        }

        public override bool Equals(object? obj) => obj is AdjoiningSectionLabelPoint other && Equals(other);

        /// <summary>
        /// Because the debug text is compared too, two labels at the same point with the same
        /// section number are unequal if their debug strings differ.
        /// </summary>
        public bool Equals(AdjoiningSectionLabelPoint other)
        {
            return EqualityComparer<ScPoint>.Default.Equals(position, other.position) && EqualityComparer<int>.Default.Equals(sectionNumber, other.sectionNumber) && EqualityComparer<string>.Default.Equals(debugInfo, other.debugInfo);
        }

        public void Deconstruct(out ScPoint Position, out int SectionNumber, out string DebugInfo)
        {
            Position = this.Position;
            SectionNumber = this.SectionNumber;
            DebugInfo = this.DebugInfo;
        }
    }

    /// <summary>
    /// Axis-aligned extent given by its minimum and maximum corners; the constructor accepts any
    /// four values and does not check that each minimum is at most its maximum.
    /// </summary>
    private readonly struct BoundingBox : IEquatable<BoundingBox>
    {
        private readonly double minX;
        private readonly double minY;
        private readonly double maxX;
        private readonly double maxY;

        public BoundingBox(double minX, double minY, double maxX, double maxY)
        {
            this.minX = minX;
            this.minY = minY;
            this.maxX = maxX;
            this.maxY = maxY;
        }

        public double MinX
        {
            get => minX;
            init => minX = value;
        }

        public double MinY
        {
            get => minY;
            init => minY = value;
        }

        public double MaxX
        {
            get => maxX;
            init => maxX = value;
        }

        public double MaxY
        {
            get => maxY;
            init => maxY = value;
        }

        /// <summary>
        /// Sentinel for an extent that could not be determined. default(BoundingBox) is four zeros
        /// instead, which IsValid accepts as a zero-size box at the origin.
        /// </summary>
        public static BoundingBox Invalid => new BoundingBox(double.NaN, double.NaN, double.NaN, double.NaN);
        /// <summary>
        /// Rejects NaN and both infinities in any coordinate. It does not compare minimum with
        /// maximum, so a box with MinX greater than MaxX still counts as valid.
        /// </summary>
        public bool IsValid => double.IsFinite(this.MinX) && double.IsFinite(this.MinY) && double.IsFinite(this.MaxX) && double.IsFinite(this.MaxY);

        public override string ToString()
        {
            System.Text.StringBuilder stringBuilder = new System.Text.StringBuilder();
            stringBuilder.Append(Localization.StringTable.EZe());
            stringBuilder.Append(Localization.StringTable.BYi());
            if (AppendFields(stringBuilder))
            {
                stringBuilder.Append(' ');
            }

            stringBuilder.Append('}');
            return stringBuilder.ToString();
        }

        /// <summary>
        /// Prints the four coordinates with the culture's number format, then the IsValid flag, so
        /// invalid boxes are easy to spot in the text.
        /// </summary>
        private bool AppendFields(System.Text.StringBuilder builder)
        {
            builder.Append(Localization.StringTable.bmu());
            builder.Append(MinX.ToString());
            builder.Append(Localization.StringTable.bmV());
            builder.Append(MinY.ToString());
            builder.Append(Localization.StringTable.bmv());
            builder.Append(MaxX.ToString());
            builder.Append(Localization.StringTable.bmW());
            builder.Append(MaxY.ToString());
            builder.Append(Localization.StringTable.chJ());
            builder.Append(IsValid.ToString());
            return true;
        }

        public static bool operator !=(BoundingBox left, BoundingBox right)
        {
            return !(left == right);
        }

        public static bool operator ==(BoundingBox left, BoundingBox right)
        {
            return left.Equals(right);
        }

        public override int GetHashCode()
        {
            // Hashes the four coordinates in the same order that Equals compares them.
            return ((global::System.Collections.Generic.EqualityComparer<double>.Default.GetHashCode(this.minX) * -1521134295 + global::System.Collections.Generic.EqualityComparer<double>.Default.GetHashCode(this.minY)) * -1521134295 + global::System.Collections.Generic.EqualityComparer<double>.Default.GetHashCode(this.maxX)) * -1521134295 + global::System.Collections.Generic.EqualityComparer<double>.Default.GetHashCode(this.maxY);
        }

        public override bool Equals(object? obj)
        {
            return obj is BoundingBox o && Equals(o);
        }

        public bool Equals(BoundingBox other)
        {
            // double.Equals treats NaN as equal to NaN, so Invalid == Invalid is true here even
            // though NaN == NaN is false with the double operator.
            return global::System.Collections.Generic.EqualityComparer<double>.Default.Equals(this.minX, other.minX) && global::System.Collections.Generic.EqualityComparer<double>.Default.Equals(this.minY, other.minY) && global::System.Collections.Generic.EqualityComparer<double>.Default.Equals(this.maxX, other.maxX) && global::System.Collections.Generic.EqualityComparer<double>.Default.Equals(this.maxY, other.maxY);
        }

        /// <summary>
        /// Unpacks the corners in constructor order: MinX, MinY, MaxX, MaxY.
        /// </summary>
        public void Deconstruct(out double MinX, out double MinY, out double MaxX, out double MaxY)
        {
            MinX = this.MinX;
            MinY = this.MinY;
            MaxX = this.MaxX;
            MaxY = this.MaxY;
        }
    }

    /// <summary>
    /// Mutable tallies kept as a class, so a single instance passed between methods is shared by
    /// reference and every increment is visible to all of them; all counts start at zero.
    /// </summary>
    private sealed class ClassificationCounts
    {
        public int TotalProcessed { get; set; }
        public int CompletelyInside { get; set; }
        public int Intersecting { get; set; }
        public int Excluded { get; set; }
        /// <summary>
        /// These three counters are separate from the outcome counts above, and nothing in this
        /// class keeps their sum tied to TotalProcessed.
        /// </summary>
        public int ByManualTest { get; set; }
        public int ByBoundingBox { get; set; }
        public int BySampling { get; set; }
    }
}
