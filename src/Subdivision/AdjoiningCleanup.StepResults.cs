/*
 * Holds, as immutable value types nested in AdjoiningCleanup, the flags, rectangle bounds and
 * counters that the rest of that class builds and reads. Each struct keeps its data in private
 * readonly fields, which are set by a positional constructor or by init accessors inside an object
 * initializer and read back through getters or Deconstruct. Apart from SectionGuideExtrimResult,
 * which here declares only fields, a constructor and properties, each struct compares every field
 * in declaration order through EqualityComparer<T>.Default. Each of those also routes == and !=
 * through Equals, so operators, Equals and GetHashCode agree. Each of those builds its text form
 * from localized prefix strings followed by name/value pairs and a closing brace.
 */
using System;
using System.Collections.Generic;
using ScPoint = GalriNor.App.CAD.Entities.ScPoint;

namespace Subdivision
{
    public sealed partial class AdjoiningCleanup
    {
        /// <summary>
        /// Three independent flags kept as one value. Nothing here ties them together:
        /// AllPointsInside and AllPointsOutside may both be true, or both false, and
        /// HasIntersection is stored regardless of either, so any consistency rule belongs to the
        /// code that builds the value.
        /// </summary>
        private readonly struct SamplingResult : IEquatable<SamplingResult>
        {
            private readonly bool hasIntersection;
            private readonly bool allPointsInside;
            private readonly bool allPointsOutside;

            /// <summary>
            /// Parameter names match the property names, so callers can pass named arguments such
            /// as HasIntersection: true. The values are stored exactly as given, with no checks.
            /// </summary>
            public SamplingResult(bool HasIntersection, bool AllPointsInside, bool AllPointsOutside)
            {
                hasIntersection = HasIntersection;
                allPointsInside = AllPointsInside;
                allPointsOutside = AllPointsOutside;
            }

            /// <summary>
            /// An init accessor may write the readonly backing field only during construction or in
            /// an object initializer, for example new SamplingResult(false, true, false) {
            /// HasIntersection = true }. After that the value cannot change.
            /// </summary>
            public bool HasIntersection
            {
                get => hasIntersection;
                init => hasIntersection = value;
            }

            public bool AllPointsInside
            {
                get => allPointsInside;
                init => allPointsInside = value;
            }

            public bool AllPointsOutside
            {
                get => allPointsOutside;
                init => allPointsOutside = value;
            }

            /// <summary>
            /// The text is the localized prefix, the field list, a space and a closing brace.
            /// Because AppendFields always returns true, the space is always written, so the text
            /// always ends in " }".
            /// </summary>
            public override string ToString()
            {
                var sb = new System.Text.StringBuilder();
                // Both prefix pieces come from the localization table, so the opening of the text
                // depends on the current table entries and not on this struct.
                sb.Append(Localization.StringTable.Eym());
                sb.Append(Localization.StringTable.BYi());
                if (AppendFields(sb))
                {
                    sb.Append(' ');
                }
                sb.Append('}');
                return sb.ToString();
            }

            /// <summary>
            /// Writes each property as its nameof label, " = " and bool.ToString(), separated by ",
            /// ". For (true, false, true) it writes "HasIntersection = True, AllPointsInside =
            /// False, AllPointsOutside = True". The method returns true unconditionally.
            /// </summary>
            private bool AppendFields(System.Text.StringBuilder builder)
            {
                builder.Append(nameof(HasIntersection));
                builder.Append(" = ");
                builder.Append(HasIntersection.ToString());
                builder.Append(", ");
                builder.Append(nameof(AllPointsInside));
                builder.Append(" = ");
                builder.Append(AllPointsInside.ToString());
                builder.Append(", ");
                builder.Append(nameof(AllPointsOutside));
                builder.Append(" = ");
                builder.Append(AllPointsOutside.ToString());
                return true;
            }

            /// <summary>
            /// Defined as the negation of ==, so the two operators can never both be true or both
            /// be false for the same pair.
            /// </summary>
            public static bool operator !=(SamplingResult left, SamplingResult right)
            {
                return !(left == right);
            }

            /// <summary>
            /// Because right is typed as SamplingResult, overload resolution picks the strongly
            /// typed Equals, so no boxing takes place.
            /// </summary>
            public static bool operator ==(SamplingResult left, SamplingResult right)
            {
                return left.Equals(right);
            }

            /// <summary>
            /// The hash folds the three bool hashes, 1 for true and 0 for false, with the
            /// multiplier -1521134295. For (false, false, true) it is 0, then 0, then 1. For
            /// (false, true, false) it is 0, then 1, then -1521134295. Swapping flags therefore
            /// changes the hash, because field order matters.
            /// </summary>
            public override int GetHashCode()
            {
                var hashCode = EqualityComparer<bool>.Default.GetHashCode(hasIntersection);
                // The multiplication can leave the int range. In the default unchecked context it
                // wraps around and does not throw.
                hashCode = hashCode * -1521134295 +
                    EqualityComparer<bool>.Default.GetHashCode(allPointsInside);
                return hashCode * -1521134295 +
                    EqualityComparer<bool>.Default.GetHashCode(allPointsOutside);
            }

            /// <summary>
            /// Returns false for null and for any boxed value of another type. A boxed
            /// SamplingResult is unboxed into a copy and compared field by field.
            /// </summary>
            public override bool Equals(object obj)
            {
                return obj is SamplingResult && Equals((SamplingResult)obj);
            }

            /// <summary>
            /// Compares the three flags in declaration order and stops at the first mismatch. Two
            /// values are equal only when all three flags match.
            /// </summary>
            public bool Equals(SamplingResult other)
            {
                return EqualityComparer<bool>.Default.Equals(hasIntersection, other.hasIntersection) &&
                       EqualityComparer<bool>.Default.Equals(allPointsInside, other.allPointsInside) &&
                       EqualityComparer<bool>.Default.Equals(allPointsOutside, other.allPointsOutside);
            }

            /// <summary>
            /// Lets callers write var (hit, inside, outside) = result; the out values come out in
            /// constructor order.
            /// </summary>
            public void Deconstruct(
                out bool HasIntersection,
                out bool AllPointsInside,
                out bool AllPointsOutside)
            {
                HasIntersection = this.HasIntersection;
                AllPointsInside = this.AllPointsInside;
                AllPointsOutside = this.AllPointsOutside;
            }
        }

        /// <summary>
        /// Four corner coordinates plus a distance, kept as one value. The constructor does not
        /// check that MinX &lt;= MaxX or MinY &lt;= MaxY, and it stores the corners as passed. The
        /// struct never uses MaxDistance to change them itself.
        /// </summary>
        private readonly struct PaddedBounds : IEquatable<PaddedBounds>
        {
            private readonly double minX;
            private readonly double minY;
            private readonly double maxX;
            private readonly double maxY;
            /// <summary>
            /// Stored next to the corners and included in equality and hashing. Two bounds with the
            /// same corners but different MaxDistance are therefore unequal.
            /// </summary>
            private readonly double maxDistance;

            /// <summary>
            /// Arguments go into the fields in order. NaN, infinities and negative distances are
            /// accepted unchanged.
            /// </summary>
            public PaddedBounds(
                double MinX,
                double MinY,
                double MaxX,
                double MaxY,
                double MaxDistance)
            {
                minX = MinX;
                minY = MinY;
                maxX = MaxX;
                maxY = MaxY;
                maxDistance = MaxDistance;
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

            public double MaxDistance
            {
                get => maxDistance;
                init => maxDistance = value;
            }

            /// <summary>
            /// Built the same way as the other text forms, ending in " }". Here the field labels
            /// also come from the localization table rather than from nameof.
            /// </summary>
            public override string ToString()
            {
                var sb = new System.Text.StringBuilder();
                sb.Append(Localization.StringTable.Eyo());
                sb.Append(Localization.StringTable.BYi());
                if (AppendFields(sb))
                {
                    sb.Append(' ');
                }
                sb.Append('}');
                return sb.ToString();
            }

            /// <summary>
            /// Each coordinate is printed with double.ToString(), which uses the current culture. A
            /// MinX of 1.5 prints as "1,5" under a culture with a comma decimal separator. Each
            /// label between the values is a separate table entry, written in the order MinX, MinY,
            /// MaxX, MaxY, MaxDistance.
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
                builder.Append(Localization.StringTable.EyP());
                builder.Append(MaxDistance.ToString());
                return true;
            }

            public static bool operator !=(PaddedBounds left, PaddedBounds right)
            {
                return !(left == right);
            }

            public static bool operator ==(PaddedBounds left, PaddedBounds right)
            {
                return left.Equals(right);
            }

            public override int GetHashCode()
            {
                // Folds five double hashes in declaration order with the same multiplier and
                // unchecked wrap-around. Reordering the fields here would change every hash value,
                // but equality would stay the same.
                var hashCode = EqualityComparer<double>.Default.GetHashCode(minX);
                hashCode = hashCode * -1521134295 +
                    EqualityComparer<double>.Default.GetHashCode(minY);
                hashCode = hashCode * -1521134295 +
                    EqualityComparer<double>.Default.GetHashCode(maxX);
                hashCode = hashCode * -1521134295 +
                    EqualityComparer<double>.Default.GetHashCode(maxY);
                return hashCode * -1521134295 +
                    EqualityComparer<double>.Default.GetHashCode(maxDistance);
            }

            public override bool Equals(object obj)
            {
                return obj is PaddedBounds &&
                    Equals((PaddedBounds)obj);
            }

            /// <summary>
            /// EqualityComparer&lt;double&gt;.Default uses double.Equals, which treats NaN as equal
            /// to NaN. Two bounds holding NaN in the same field therefore compare equal here, even
            /// though NaN == NaN is false for raw doubles. The comparison needs exact bitwise-level
            /// value matches, with no tolerance.
            /// </summary>
            public bool Equals(PaddedBounds other)
            {
                return EqualityComparer<double>.Default.Equals(minX, other.minX) &&
                       EqualityComparer<double>.Default.Equals(minY, other.minY) &&
                       EqualityComparer<double>.Default.Equals(maxX, other.maxX) &&
                       EqualityComparer<double>.Default.Equals(maxY, other.maxY) &&
                       EqualityComparer<double>.Default.Equals(maxDistance, other.maxDistance);
            }

            /// <summary>
            /// Returns the five values in constructor order, so var (minX, minY, maxX, maxY, dist)
            /// = bounds; works.
            /// </summary>
            public void Deconstruct(
                out double MinX,
                out double MinY,
                out double MaxX,
                out double MaxY,
                out double MaxDistance)
            {
                MinX = this.MinX;
                MinY = this.MinY;
                MaxX = this.MaxX;
                MaxY = this.MaxY;
                MaxDistance = this.MaxDistance;
            }
        }

        /// <summary>
        /// Four independent int counters. No sum rule is enforced, so LotsProcessed need not equal
        /// any combination of the other three. Negative values are stored as given.
        /// </summary>
        private readonly struct CompleteAdjoiningBoundaryResult : IEquatable<CompleteAdjoiningBoundaryResult>
        {
            private readonly int lotsProcessed;
            private readonly int segmentsAdded;
            private readonly int existingSegmentsAlreadyPresent;
            private readonly int lotsSkippedInCluster;

            /// <summary>
            /// Positional order is LotsProcessed, SegmentsAdded, ExistingSegmentsAlreadyPresent,
            /// LotsSkippedInCluster. Swapping two int arguments compiles but silently mislabels the
            /// counts, so named arguments are the safer form.
            /// </summary>
            public CompleteAdjoiningBoundaryResult(
                int LotsProcessed,
                int SegmentsAdded,
                int ExistingSegmentsAlreadyPresent,
                int LotsSkippedInCluster)
            {
                lotsProcessed = LotsProcessed;
                segmentsAdded = SegmentsAdded;
                existingSegmentsAlreadyPresent = ExistingSegmentsAlreadyPresent;
                lotsSkippedInCluster = LotsSkippedInCluster;
            }

            public int LotsProcessed
            {
                get => lotsProcessed;
                init => lotsProcessed = value;
            }

            public int SegmentsAdded
            {
                get => segmentsAdded;
                init => segmentsAdded = value;
            }

            public int ExistingSegmentsAlreadyPresent
            {
                get => existingSegmentsAlreadyPresent;
                init => existingSegmentsAlreadyPresent = value;
            }

            public int LotsSkippedInCluster
            {
                get => lotsSkippedInCluster;
                init => lotsSkippedInCluster = value;
            }

            /// <summary>
            /// Same layout as the other text forms: localized prefix, field pairs, then " }".
            /// </summary>
            public override string ToString()
            {
                var sb = new System.Text.StringBuilder();
                sb.Append(Localization.StringTable.Eyp());
                sb.Append(Localization.StringTable.BYi());
                if (AppendFields(sb))
                {
                    sb.Append(' ');
                }
                sb.Append('}');
                return sb.ToString();
            }

            /// <summary>
            /// For (4, 7, 2, 1) it writes "LotsProcessed = 4, SegmentsAdded = 7,
            /// ExistingSegmentsAlreadyPresent = 2, LotsSkippedInCluster = 1". int.ToString()
            /// follows the current culture, for example for the negative sign.
            /// </summary>
            private bool AppendFields(System.Text.StringBuilder builder)
            {
                builder.Append(nameof(LotsProcessed));
                builder.Append(" = ");
                builder.Append(LotsProcessed.ToString());
                builder.Append(", ");
                builder.Append(nameof(SegmentsAdded));
                builder.Append(" = ");
                builder.Append(SegmentsAdded.ToString());
                builder.Append(", ");
                builder.Append(nameof(ExistingSegmentsAlreadyPresent));
                builder.Append(" = ");
                builder.Append(ExistingSegmentsAlreadyPresent.ToString());
                builder.Append(", ");
                builder.Append(nameof(LotsSkippedInCluster));
                builder.Append(" = ");
                builder.Append(LotsSkippedInCluster.ToString());
                return true;
            }

            public static bool operator !=(CompleteAdjoiningBoundaryResult left, CompleteAdjoiningBoundaryResult right)
            {
                return !(left == right);
            }

            public static bool operator ==(CompleteAdjoiningBoundaryResult left, CompleteAdjoiningBoundaryResult right)
            {
                return left.Equals(right);
            }

            /// <summary>
            /// The int hash of a value is the value itself, so (0, 0, 0, 5) hashes to 5. (0, 0, 1,
            /// 0) hashes to -1521134295. Larger inputs wrap in unchecked arithmetic.
            /// </summary>
            public override int GetHashCode()
            {
                var hashCode = EqualityComparer<int>.Default.GetHashCode(lotsProcessed);
                hashCode = hashCode * -1521134295 +
                    EqualityComparer<int>.Default.GetHashCode(segmentsAdded);
                hashCode = hashCode * -1521134295 +
                    EqualityComparer<int>.Default.GetHashCode(existingSegmentsAlreadyPresent);
                return hashCode * -1521134295 +
                    EqualityComparer<int>.Default.GetHashCode(lotsSkippedInCluster);
            }

            public override bool Equals(object obj)
            {
                return obj is CompleteAdjoiningBoundaryResult &&
                    Equals((CompleteAdjoiningBoundaryResult)obj);
            }

            /// <summary>
            /// All four counters must match. The comparison stops at the first difference in
            /// declaration order.
            /// </summary>
            public bool Equals(CompleteAdjoiningBoundaryResult other)
            {
                return EqualityComparer<int>.Default.Equals(lotsProcessed, other.lotsProcessed) &&
                       EqualityComparer<int>.Default.Equals(segmentsAdded, other.segmentsAdded) &&
                       EqualityComparer<int>.Default.Equals(existingSegmentsAlreadyPresent, other.existingSegmentsAlreadyPresent) &&
                       EqualityComparer<int>.Default.Equals(lotsSkippedInCluster, other.lotsSkippedInCluster);
            }

            /// <summary>
            /// Deconstruct yields the counters in constructor order, so a positional pattern like
            /// (var lots, var added, _, _) reads the first two.
            /// </summary>
            public void Deconstruct(
                out int LotsProcessed,
                out int SegmentsAdded,
                out int ExistingSegmentsAlreadyPresent,
                out int LotsSkippedInCluster)
            {
                LotsProcessed = this.LotsProcessed;
                SegmentsAdded = this.SegmentsAdded;
                ExistingSegmentsAlreadyPresent = this.ExistingSegmentsAlreadyPresent;
                LotsSkippedInCluster = this.LotsSkippedInCluster;
            }
        }

        /// <summary>
        /// Four independent counters. Processed is not required to equal Moved + KeptInCluster +
        /// Skipped. (10, 6, 3, 1) and (10, 6, 3, 5) are both stored as given.
        /// </summary>
        private readonly struct AdjoiningLayerMoveResult : IEquatable<AdjoiningLayerMoveResult>
        {
            private readonly int processed;
            private readonly int moved;
            private readonly int keptInCluster;
            private readonly int skipped;

            public AdjoiningLayerMoveResult(
                int Processed,
                int Moved,
                int KeptInCluster,
                int Skipped)
            {
                processed = Processed;
                moved = Moved;
                keptInCluster = KeptInCluster;
                skipped = Skipped;
            }

            public int Processed
            {
                get => processed;
                init => processed = value;
            }

            public int Moved
            {
                get => moved;
                init => moved = value;
            }

            public int KeptInCluster
            {
                get => keptInCluster;
                init => keptInCluster = value;
            }

            public int Skipped
            {
                get => skipped;
                init => skipped = value;
            }

            /// <summary>
            /// Writes the localized prefix, then the pairs, then a space and '}'. For (10, 6, 3, 1)
            /// the text ends "Processed = 10, Moved = 6, KeptInCluster = 3, Skipped = 1 }".
            /// </summary>
            public override string ToString()
            {
                var sb = new System.Text.StringBuilder();
                sb.Append(Localization.StringTable.Eyr());
                sb.Append(Localization.StringTable.BYi());
                if (AppendFields(sb))
                {
                    sb.Append(' ');
                }
                sb.Append('}');
                return sb.ToString();
            }

            /// <summary>
            /// Field order here matches the constructor and Deconstruct, so the text reads in the
            /// same order callers pass the values.
            /// </summary>
            private bool AppendFields(System.Text.StringBuilder builder)
            {
                builder.Append(nameof(Processed));
                builder.Append(" = ");
                builder.Append(Processed.ToString());
                builder.Append(", ");
                builder.Append(nameof(Moved));
                builder.Append(" = ");
                builder.Append(Moved.ToString());
                builder.Append(", ");
                builder.Append(nameof(KeptInCluster));
                builder.Append(" = ");
                builder.Append(KeptInCluster.ToString());
                builder.Append(", ");
                builder.Append(nameof(Skipped));
                builder.Append(" = ");
                builder.Append(Skipped.ToString());
                return true;
            }

            public static bool operator !=(AdjoiningLayerMoveResult left, AdjoiningLayerMoveResult right)
            {
                return !(left == right);
            }

            public static bool operator ==(AdjoiningLayerMoveResult left, AdjoiningLayerMoveResult right)
            {
                return left.Equals(right);
            }

            /// <summary>
            /// Same fold as the other int results. (0, 0, 0, 7) hashes to 7, and equal values
            /// always give equal hashes because the same four fields feed both hash and equality.
            /// </summary>
            public override int GetHashCode()
            {
                var hashCode = EqualityComparer<int>.Default.GetHashCode(processed);
                hashCode = hashCode * -1521134295 +
                    EqualityComparer<int>.Default.GetHashCode(moved);
                hashCode = hashCode * -1521134295 +
                    EqualityComparer<int>.Default.GetHashCode(keptInCluster);
                return hashCode * -1521134295 +
                    EqualityComparer<int>.Default.GetHashCode(skipped);
            }

            public override bool Equals(object obj)
            {
                return obj is AdjoiningLayerMoveResult &&
                    Equals((AdjoiningLayerMoveResult)obj);
            }

            /// <summary>
            /// Two results are equal only when all four counters match exactly.
            /// </summary>
            public bool Equals(AdjoiningLayerMoveResult other)
            {
                return EqualityComparer<int>.Default.Equals(processed, other.processed) &&
                       EqualityComparer<int>.Default.Equals(moved, other.moved) &&
                       EqualityComparer<int>.Default.Equals(keptInCluster, other.keptInCluster) &&
                       EqualityComparer<int>.Default.Equals(skipped, other.skipped);
            }

            /// <summary>
            /// Outputs follow constructor order: Processed, Moved, KeptInCluster, Skipped.
            /// </summary>
            public void Deconstruct(
                out int Processed,
                out int Moved,
                out int KeptInCluster,
                out int Skipped)
            {
                Processed = this.Processed;
                Moved = this.Moved;
                KeptInCluster = this.KeptInCluster;
                Skipped = this.Skipped;
            }
        }

        /// <summary>
        /// Two independent counters. LabelsAdded is not capped by PolylinesScanned, and negative
        /// values are accepted.
        /// </summary>
        private readonly struct RoadAlleyLabelResult : IEquatable<RoadAlleyLabelResult>
        {
            private readonly int polylinesScanned;
            private readonly int labelsAdded;

            public RoadAlleyLabelResult(
                int PolylinesScanned,
                int LabelsAdded)
            {
                polylinesScanned = PolylinesScanned;
                labelsAdded = LabelsAdded;
            }

            public int PolylinesScanned
            {
                get => polylinesScanned;
                init => polylinesScanned = value;
            }

            public int LabelsAdded
            {
                get => labelsAdded;
                init => labelsAdded = value;
            }

            /// <summary>
            /// Same text layout as the others, ending in " }".
            /// </summary>
            public override string ToString()
            {
                var sb = new System.Text.StringBuilder();
                sb.Append(Localization.StringTable.Eyt());
                sb.Append(Localization.StringTable.BYi());
                if (AppendFields(sb))
                {
                    sb.Append(' ');
                }
                sb.Append('}');
                return sb.ToString();
            }

            /// <summary>
            /// For (12, 3) it writes "PolylinesScanned = 12, LabelsAdded = 3".
            /// </summary>
            private bool AppendFields(System.Text.StringBuilder builder)
            {
                builder.Append(nameof(PolylinesScanned));
                builder.Append(" = ");
                builder.Append(PolylinesScanned.ToString());
                builder.Append(", ");
                builder.Append(nameof(LabelsAdded));
                builder.Append(" = ");
                builder.Append(LabelsAdded.ToString());
                return true;
            }

            public static bool operator !=(RoadAlleyLabelResult left, RoadAlleyLabelResult right)
            {
                return !(left == right);
            }

            public static bool operator ==(RoadAlleyLabelResult left, RoadAlleyLabelResult right)
            {
                return left.Equals(right);
            }

            /// <summary>
            /// A single fold step. For (3, 2): 3 * -1521134295 = -4563402885, which wraps to
            /// -268435589, and adding 2 gives -268435587. (0, n) hashes to n.
            /// </summary>
            public override int GetHashCode()
            {
                return EqualityComparer<int>.Default.GetHashCode(polylinesScanned) * -1521134295 +
                    EqualityComparer<int>.Default.GetHashCode(labelsAdded);
            }

            public override bool Equals(object obj)
            {
                return obj is RoadAlleyLabelResult &&
                    Equals((RoadAlleyLabelResult)obj);
            }

            /// <summary>
            /// Both counters must match for equality.
            /// </summary>
            public bool Equals(RoadAlleyLabelResult other)
            {
                return EqualityComparer<int>.Default.Equals(polylinesScanned, other.polylinesScanned) &&
                       EqualityComparer<int>.Default.Equals(labelsAdded, other.labelsAdded);
            }

            /// <summary>
            /// Allows var (scanned, added) = result;.
            /// </summary>
            public void Deconstruct(
                out int PolylinesScanned,
                out int LabelsAdded)
            {
                PolylinesScanned = this.PolylinesScanned;
                LabelsAdded = this.LabelsAdded;
            }
        }

        /// <summary>
        /// Four independent counters. MappedLots, AdjoiningEntitiesScanned and LabelsAdded are not
        /// checked against SourceSections or each other.
        /// </summary>
        private readonly struct AdjoiningSectionLabelResult : IEquatable<AdjoiningSectionLabelResult>
        {
            private readonly int sourceSections;
            private readonly int mappedLots;
            private readonly int adjoiningEntitiesScanned;
            private readonly int labelsAdded;

            /// <summary>
            /// Values are stored in the order SourceSections, MappedLots, AdjoiningEntitiesScanned,
            /// LabelsAdded, and that order is reused by ToString, hashing, equality and
            /// Deconstruct.
            /// </summary>
            public AdjoiningSectionLabelResult(
                int SourceSections,
                int MappedLots,
                int AdjoiningEntitiesScanned,
                int LabelsAdded)
            {
                sourceSections = SourceSections;
                mappedLots = MappedLots;
                adjoiningEntitiesScanned = AdjoiningEntitiesScanned;
                labelsAdded = LabelsAdded;
            }

            public int SourceSections
            {
                get => sourceSections;
                init => sourceSections = value;
            }

            public int MappedLots
            {
                get => mappedLots;
                init => mappedLots = value;
            }

            public int AdjoiningEntitiesScanned
            {
                get => adjoiningEntitiesScanned;
                init => adjoiningEntitiesScanned = value;
            }

            public int LabelsAdded
            {
                get => labelsAdded;
                init => labelsAdded = value;
            }

            /// <summary>
            /// Writes the localized prefix, the four pairs, a space and '}'.
            /// </summary>
            public override string ToString()
            {
                var sb = new System.Text.StringBuilder();
                sb.Append(Localization.StringTable.Eyu());
                sb.Append(Localization.StringTable.BYi());
                if (AppendFields(sb))
                {
                    sb.Append(' ');
                }
                sb.Append('}');
                return sb.ToString();
            }

            /// <summary>
            /// For (2, 5, 40, 9) it writes "SourceSections = 2, MappedLots = 5,
            /// AdjoiningEntitiesScanned = 40, LabelsAdded = 9".
            /// </summary>
            private bool AppendFields(System.Text.StringBuilder builder)
            {
                builder.Append(nameof(SourceSections));
                builder.Append(" = ");
                builder.Append(SourceSections.ToString());
                builder.Append(", ");
                builder.Append(nameof(MappedLots));
                builder.Append(" = ");
                builder.Append(MappedLots.ToString());
                builder.Append(", ");
                builder.Append(nameof(AdjoiningEntitiesScanned));
                builder.Append(" = ");
                builder.Append(AdjoiningEntitiesScanned.ToString());
                builder.Append(", ");
                builder.Append(nameof(LabelsAdded));
                builder.Append(" = ");
                builder.Append(LabelsAdded.ToString());
                return true;
            }

            public static bool operator !=(AdjoiningSectionLabelResult left, AdjoiningSectionLabelResult right)
            {
                return !(left == right);
            }

            public static bool operator ==(AdjoiningSectionLabelResult left, AdjoiningSectionLabelResult right)
            {
                return left.Equals(right);
            }

            /// <summary>
            /// Folds the four counters in declaration order with unchecked wrap-around. (0, 0, 0,
            /// 9) hashes to 9.
            /// </summary>
            public override int GetHashCode()
            {
                var hashCode = EqualityComparer<int>.Default.GetHashCode(sourceSections);
                hashCode = hashCode * -1521134295 +
                    EqualityComparer<int>.Default.GetHashCode(mappedLots);
                hashCode = hashCode * -1521134295 +
                    EqualityComparer<int>.Default.GetHashCode(adjoiningEntitiesScanned);
                return hashCode * -1521134295 +
                    EqualityComparer<int>.Default.GetHashCode(labelsAdded);
            }

            public override bool Equals(object obj)
            {
                return obj is AdjoiningSectionLabelResult &&
                    Equals((AdjoiningSectionLabelResult)obj);
            }

            /// <summary>
            /// Stops at the first counter that differs, and equal only when all four match.
            /// </summary>
            public bool Equals(AdjoiningSectionLabelResult other)
            {
                return EqualityComparer<int>.Default.Equals(sourceSections, other.sourceSections) &&
                       EqualityComparer<int>.Default.Equals(mappedLots, other.mappedLots) &&
                       EqualityComparer<int>.Default.Equals(adjoiningEntitiesScanned, other.adjoiningEntitiesScanned) &&
                       EqualityComparer<int>.Default.Equals(labelsAdded, other.labelsAdded);
            }

            /// <summary>
            /// Outputs follow constructor order.
            /// </summary>
            public void Deconstruct(
                out int SourceSections,
                out int MappedLots,
                out int AdjoiningEntitiesScanned,
                out int LabelsAdded)
            {
                SourceSections = this.SourceSections;
                MappedLots = this.MappedLots;
                AdjoiningEntitiesScanned = this.AdjoiningEntitiesScanned;
                LabelsAdded = this.LabelsAdded;
            }
        }

        /// <summary>
        /// Three counters. Deleted + Kept is not required to equal Scanned. (5, 2, 3) and (5, 2, 9)
        /// are both accepted.
        /// </summary>
        private readonly struct AdjoiningCornerCleanupResult : IEquatable<AdjoiningCornerCleanupResult>
        {
            private readonly int scanned;
            private readonly int deleted;
            private readonly int kept;

            public AdjoiningCornerCleanupResult(
                int Scanned,
                int Deleted,
                int Kept)
            {
                scanned = Scanned;
                deleted = Deleted;
                kept = Kept;
            }

            public int Scanned
            {
                get => scanned;
                init => scanned = value;
            }

            public int Deleted
            {
                get => deleted;
                init => deleted = value;
            }

            public int Kept
            {
                get => kept;
                init => kept = value;
            }

            /// <summary>
            /// Same layout as the other text forms, always ending in " }".
            /// </summary>
            public override string ToString()
            {
                var sb = new System.Text.StringBuilder();
                sb.Append(Localization.StringTable.Eyw());
                sb.Append(Localization.StringTable.BYi());
                if (AppendFields(sb))
                {
                    sb.Append(' ');
                }
                sb.Append('}');
                return sb.ToString();
            }

            /// <summary>
            /// For (5, 2, 3) it writes "Scanned = 5, Deleted = 2, Kept = 3".
            /// </summary>
            private bool AppendFields(System.Text.StringBuilder builder)
            {
                builder.Append(nameof(Scanned));
                builder.Append(" = ");
                builder.Append(Scanned.ToString());
                builder.Append(", ");
                builder.Append(nameof(Deleted));
                builder.Append(" = ");
                builder.Append(Deleted.ToString());
                builder.Append(", ");
                builder.Append(nameof(Kept));
                builder.Append(" = ");
                builder.Append(Kept.ToString());
                return true;
            }

            public static bool operator !=(AdjoiningCornerCleanupResult left, AdjoiningCornerCleanupResult right)
            {
                return !(left == right);
            }

            public static bool operator ==(AdjoiningCornerCleanupResult left, AdjoiningCornerCleanupResult right)
            {
                return left.Equals(right);
            }

            public override int GetHashCode()
            {
                // (0, 0, 4) hashes to 4. (0, 1, 0) hashes to -1521134295. Larger values wrap in
                // unchecked arithmetic.
                var hashCode = EqualityComparer<int>.Default.GetHashCode(scanned);
                hashCode = hashCode * -1521134295 +
                    EqualityComparer<int>.Default.GetHashCode(deleted);
                return hashCode * -1521134295 +
                    EqualityComparer<int>.Default.GetHashCode(kept);
            }

            public override bool Equals(object obj)
            {
                return obj is AdjoiningCornerCleanupResult &&
                    Equals((AdjoiningCornerCleanupResult)obj);
            }

            /// <summary>
            /// All three counters must match, compared in declaration order.
            /// </summary>
            public bool Equals(AdjoiningCornerCleanupResult other)
            {
                return EqualityComparer<int>.Default.Equals(scanned, other.scanned) &&
                       EqualityComparer<int>.Default.Equals(deleted, other.deleted) &&
                       EqualityComparer<int>.Default.Equals(kept, other.kept);
            }

            /// <summary>
            /// Allows var (scanned, deleted, kept) = result;.
            /// </summary>
            public void Deconstruct(
                out int Scanned,
                out int Deleted,
                out int Kept)
            {
                Scanned = this.Scanned;
                Deleted = this.Deleted;
                Kept = this.Kept;
            }
        }

        private readonly partial struct SectionGuideExtrimResult : IEquatable<SectionGuideExtrimResult>
        {
            /// <summary>
            /// Six independent counters in a readonly partial struct. As with the other results, no
            /// sum or range rule links them, and the constructor stores each value as passed.
            /// </summary>
            private readonly int protectedEntities;
            private readonly int protectedAdjoiningParcelLines;
            private readonly int processedEntities;
            private readonly int trimmedEntities;
            private readonly int deletedEntities;
            private readonly int keptEntities;

            /// <summary>
            /// Positional order is ProtectedEntities, ProtectedAdjoiningParcelLines,
            /// ProcessedEntities, TrimmedEntities, DeletedEntities, KeptEntities. With six int
            /// parameters a swapped argument still compiles, so named arguments guard against
            /// mislabelled counts.
            /// </summary>
            public SectionGuideExtrimResult(
                int ProtectedEntities,
                int ProtectedAdjoiningParcelLines,
                int ProcessedEntities,
                int TrimmedEntities,
                int DeletedEntities,
                int KeptEntities)
            {
                protectedEntities = ProtectedEntities;
                protectedAdjoiningParcelLines = ProtectedAdjoiningParcelLines;
                processedEntities = ProcessedEntities;
                trimmedEntities = TrimmedEntities;
                deletedEntities = DeletedEntities;
                keptEntities = KeptEntities;
            }

            /// <summary>
            /// Like the other properties, it is set by the constructor or an object initializer and
            /// is read-only afterwards.
            /// </summary>
            public int ProtectedEntities
            {
                get => protectedEntities;
                init => protectedEntities = value;
            }

            /// <summary>
            /// Stored apart from ProtectedEntities, and nothing here requires it to be less than or
            /// equal to that count.
            /// </summary>
            public int ProtectedAdjoiningParcelLines
            {
                get => protectedAdjoiningParcelLines;
                init => protectedAdjoiningParcelLines = value;
            }

            public int ProcessedEntities
            {
                get => processedEntities;
                init => processedEntities = value;
            }

            /// <summary>
            /// Trimmed, deleted and kept counts are not required to add up to ProcessedEntities.
            /// </summary>
            public int TrimmedEntities
            {
                get => trimmedEntities;
                init => trimmedEntities = value;
            }

            public int DeletedEntities
            {
                get => deletedEntities;
                init => deletedEntities = value;
            }

            /// <summary>
            /// Stored as given, with no check against the other five counters.
            /// </summary>
            public int KeptEntities
            {
                get => keptEntities;
                init => keptEntities = value;
            }
        }
    }
}
