using System;
using System.Collections.Generic;
using System.Linq;
using Localization;
using Point2D = Platform.PolylineMath.Point2D;

namespace Platform
{
    /// <summary>
    /// Searches for small corrections to the access points so that the traverse closes, matches the
    /// required area and, in the control variant, passes through control coordinates. The
    /// correction is stored in each point's Altitude (bearing) and LongitudeRadians (second
    /// parameter). Every solve mutates the caller's points in place.
    /// </summary>
    public static class TraverseSolver
    {
        /// <summary>
        /// Iteration cap for each Newton loop (three-parameter) and for each multistart attempt of
        /// the damped solve.
        /// </summary>
        private const int MaximumIterations = 300;
        /// <summary>
        /// Closure in east and north must each be within this absolute amount for a loop to count
        /// as solved.
        /// </summary>
        private const double ClosureTolerance = 0.01;

        /// <summary>
        /// Each bearing correction is limited to just under half an arc-minute: 0.499 / 60 * π/180
        /// ≈ 1.4516e-4 radians. Every bearing write, whether random, perturbed or solved, is
        /// clamped to ±this value.
        /// </summary>
        public static readonly double BearingLimit = MinutesToRadians(0.499);

        /// <summary>
        /// Forward-difference step for bearing derivatives: 0.02 arc-minutes ≈ 5.818e-6 radians.
        /// The step is clamped to BearingLimit, so near the limit the real change is smaller than
        /// the divisor used for the derivative.
        /// </summary>
        private static readonly double DerivativeStep = MinutesToRadians(0.02);

        /// <summary>
        /// Outcome of a solve. On failure only Success and Message are set; the other properties
        /// keep their defaults, so VerticesWithDupLast is null.
        /// </summary>
        public sealed class Result
        {
            public bool Success { get; internal set; }
            public string Message { get; internal set; }
            /// <summary>
            /// The closed vertex list, with the last vertex repeating the first.
            /// </summary>
            public List<Point2D> VerticesWithDupLast { get; internal set; }
            public double Area { get; internal set; }
            /// <summary>
            /// Area rounded half away from zero, so 12.5 becomes 13.
            /// </summary>
            public int AreaWhole { get; internal set; }
            public double ClosureE { get; internal set; }
            public double ClosureN { get; internal set; }
        }

        /// <summary>
        /// A fixed coordinate that the traverse vertex at Index must reach. Index 0 is skipped by
        /// both the residuals and the feasibility check.
        /// </summary>
        public readonly struct ControlPoint
        {
            public ControlPoint(int index, double easting, double northing)
            {
                Index = index;
                Easting = easting;
                Northing = northing;
            }

            public int Index { get; }
            public double Easting { get; }
            public double Northing { get; }
        }

        /// <summary>
        /// Uses 2 digits for both degree-of-freedom indices and 0 for the area safety margin, which
        /// gives an area tolerance of 0.5.
        /// </summary>
        public static Result Solve(
            IReadOnlyList<Coordinate> orderedAccessPoints,
            int desiredArea,
            double towerEasting,
            double towerNorthing
        )
        {
            return Solve(orderedAccessPoints, desiredArea, towerEasting, towerNorthing, 2, 2, 0);
        }

        public static Result Solve(
            IReadOnlyList<Coordinate> orderedAccessPoints,
            int desiredArea,
            double towerEasting,
            double towerNorthing,
            int eastWestDegreeOfFreedomIndex,
            int northSouthDegreeOfFreedomIndex
        )
        {
            return Solve(
                orderedAccessPoints,
                desiredArea,
                towerEasting,
                towerNorthing,
                eastWestDegreeOfFreedomIndex,
                northSouthDegreeOfFreedomIndex,
                0);
        }

        /// <summary>
        /// Tries every (EW, NS, extra) triple drawn from up to five candidate points. EW and NS are
        /// unordered (the second index runs after the first), while the extra point can be any
        /// other candidate. Five candidates give 10 pairs × 3 extras = 30 attempts. The first
        /// success is returned and its adjustments are left on the points.
        /// </summary>
        public static Result Solve(
            IReadOnlyList<Coordinate> orderedAccessPoints,
            int desiredArea,
            double towerEasting,
            double towerNorthing,
            int eastWestDegreeOfFreedomIndex,
            int northSouthDegreeOfFreedomIndex,
            int areaRoundingSafetyMarginDegree
        )
        {
            if (orderedAccessPoints == null || orderedAccessPoints.Count < 3)
            {
                return Failure(StringTable.NotEnoughPoints());
            }

            if (desiredArea <= 0)
            {
                return Failure(StringTable.AreaMustBePositive());
            }

            // The eastWest index sets how many decimals the second parameter may move. For 2 this
            // is 0.5·10⁻² − 1e-9 ≈ 0.004999999, and the derivative step is 20% of it.
            var longitudeRange = CoordinateRoundingHalfUnit(eastWestDegreeOfFreedomIndex);
            var longitudeStep = PerturbationStep(longitudeRange);
            // With margin 0 the area may be off by up to 0.5, so that rounding it yields the whole
            // target.
            var areaTolerance = AreaRoundingHalfUnit(areaRoundingSafetyMarginDegree);
            // The candidates are the points with the largest |LatitudeRadians|, at most five of
            // them. Ties keep input order because OrderByDescending is stable.
            var candidatePoints = orderedAccessPoints
                .Select((access, index) => (Index: index, WeightMagnitude: Math.Abs(access.LatitudeRadians)))
                .OrderByDescending(item => item.WeightMagnitude)
                .Take(Math.Min(5, orderedAccessPoints.Count))
                .Select(item => item.Index)
                .ToArray();
            // The count was already checked to be at least 3, so Take yields at least three
            // candidates here.
            if (candidatePoints.Length < 3)
            {
                return Failure(StringTable.NeedMoreOrderedAccessPoints());
            }

            for (var firstDegreeOfFreedomCandidateIndex = 0;
                 firstDegreeOfFreedomCandidateIndex < candidatePoints.Length;
                 firstDegreeOfFreedomCandidateIndex++)
            {
                for (var secondDegreeOfFreedomCandidateIndex = firstDegreeOfFreedomCandidateIndex + 1;
                     secondDegreeOfFreedomCandidateIndex < candidatePoints.Length;
                     secondDegreeOfFreedomCandidateIndex++)
                {
                    for (var thirdDegreeOfFreedomCandidateIndex = 0;
                         thirdDegreeOfFreedomCandidateIndex < candidatePoints.Length;
                         thirdDegreeOfFreedomCandidateIndex++)
                    {
                        var candidateEw =
                            candidatePoints[firstDegreeOfFreedomCandidateIndex];
                        var candidateNs =
                            candidatePoints[secondDegreeOfFreedomCandidateIndex];
                        var candidateExtra =
                            candidatePoints[thirdDegreeOfFreedomCandidateIndex];
                        // The extra point must differ from both bearing points; otherwise two
                        // parameters would act on the same vertex field.
                        if (candidateExtra == candidateEw || candidateExtra == candidateNs)
                        {
                            continue;
                        }

                        // Each triple starts from zero corrections. Without this, a failed
                        // triple's leftovers could seed the next one.
                        ResetAdjustments(orderedAccessPoints);
                        var candidateResult = TrySolveWithThreeDegreesOfFreedom(
                            orderedAccessPoints,
                            desiredArea,
                            towerEasting,
                            towerNorthing,
                            candidateEw,
                            candidateNs,
                            candidateExtra,
                            longitudeRange,
                            longitudeStep,
                            eastWestDegreeOfFreedomIndex,
                            northSouthDegreeOfFreedomIndex,
                            areaTolerance);
                        if (candidateResult.Success)
                        {
                            return candidateResult;
                        }
                    }
                }
            }

            return Failure(StringTable.DidNotReachRequiredAreaAndClosure());
        }

        /// <summary>
        /// Variant that also pins vertices to control coordinates. Its defaults are the same as
        /// Solve's: 2, 2, 0.
        /// </summary>
        public static Result SolveWithControlPoints(
            IReadOnlyList<Coordinate> orderedAccessPoints,
            int desiredArea,
            double towerEasting,
            double towerNorthing,
            IReadOnlyList<ControlPoint> traverseAdjustments
        )
        {
            return SolveWithControlPoints(orderedAccessPoints, desiredArea, towerEasting, towerNorthing, traverseAdjustments, 2, 2, 0);
        }

        public static Result SolveWithControlPoints(
            IReadOnlyList<Coordinate> orderedAccessPoints,
            int desiredArea,
            double towerEasting,
            double towerNorthing,
            IReadOnlyList<ControlPoint> traverseAdjustments,
            int eastWestDegreeOfFreedomIndex,
            int northSouthDegreeOfFreedomIndex
        )
        {
            return SolveWithControlPoints(
                orderedAccessPoints,
                desiredArea,
                towerEasting,
                towerNorthing,
                traverseAdjustments,
                eastWestDegreeOfFreedomIndex,
                northSouthDegreeOfFreedomIndex,
                0);
        }

        public static Result SolveWithControlPoints(
            IReadOnlyList<Coordinate> orderedAccessPoints,
            int desiredArea,
            double towerEasting,
            double towerNorthing,
            IReadOnlyList<ControlPoint> traverseAdjustments,
            int eastWestDegreeOfFreedomIndex,
            int northSouthDegreeOfFreedomIndex,
            int areaRoundingSafetyMarginDegree
        )
        {
            if (orderedAccessPoints == null || orderedAccessPoints.Count < 3)
            {
                return Failure(StringTable.NotEnoughPoints());
            }

            if (desiredArea <= 0)
            {
                return Failure(StringTable.AreaMustBePositive());
            }

            // When there are no controls, the three-parameter search handles it; a null list is
            // treated like an empty one.
            if (traverseAdjustments == null || traverseAdjustments.Count == 0)
            {
                return Solve(
                    orderedAccessPoints,
                    desiredArea,
                    towerEasting,
                    towerNorthing,
                    eastWestDegreeOfFreedomIndex,
                    northSouthDegreeOfFreedomIndex,
                    areaRoundingSafetyMarginDegree);
            }

            var accessPointCount = orderedAccessPoints.Count;
            // All indices are validated before any point is mutated, so a bad index leaves the
            // inputs untouched.
            foreach (var adjustment in traverseAdjustments)
            {
                if (adjustment.Index < 0 || adjustment.Index >= accessPointCount)
                {
                    return Failure(StringTable.AdjustmentIndexOutOfRange());
                }
            }

            // Scales the area residual to a fraction of the target. For a target of 1000, an area
            // error of 2 contributes 0.002, which is comparable in size to the closure residuals.
            // Math.Max cannot take effect here, since the target was already checked to be at
            // least 1.
            var areaWeight = 1.0 / Math.Max(1, desiredArea);
            var areaTolerance = AreaRoundingHalfUnit(areaRoundingSafetyMarginDegree);
            var longitudeRange = CoordinateRoundingHalfUnit(eastWestDegreeOfFreedomIndex);
            var longitudeStep = PerturbationStep(longitudeRange);
            // Attempt 0 starts from the caller's current adjustments. Later attempts draw all
            // parameters uniformly within their limits.
            const int multistartAttempts = 8;
            // The seed depends only on the inputs, so repeated calls with the same data explore
            // identical starts.
            var random = new Random(17002341 + desiredArea + (accessPointCount * 31) + (traverseAdjustments.Count * 127));
            var warmStartOffsets = new Point2D[accessPointCount];
            var warmStartAreaOffset = 0.0;

            for (var multistartAttempt = 0; multistartAttempt < multistartAttempts; multistartAttempt++)
            {
                if (multistartAttempt > 0)
                {
                    // The warm-start offsets belong to one starting point and are cleared whenever
                    // the parameters are re-randomized.
                    Array.Clear(warmStartOffsets, 0, accessPointCount);
                    warmStartAreaOffset = 0.0;
                    for (var i = 0; i < accessPointCount; i++)
                    {
                        orderedAccessPoints[i].Altitude = RandomValueBetween(-BearingLimit, BearingLimit, random.NextDouble());
                        orderedAccessPoints[i].LongitudeRadians = RandomValueBetween(-longitudeRange, longitudeRange, random.NextDouble());
                    }
                }

                // Levenberg–Marquardt damping: it is halved on improvement (floor 1e-6) and
                // multiplied by 10 on rejection. Past 1e6 the attempt is abandoned.
                var damping = 0.001;
                var maximumDamping = 1e6;
                for (var iteration = 0; iteration < MaximumIterations; iteration++)
                {
                    // The residual is built from the unrounded traverse, while feasibility is
                    // judged on the rounded one below. The difference between the two is carried
                    // as warm-start offsets.
                    var residual = ComputeTraverseResiduals(
                        orderedAccessPoints,
                        towerEasting,
                        towerNorthing,
                        traverseAdjustments,
                        desiredArea,
                        areaWeight,
                        areaTolerance,
                        northSouthDegreeOfFreedomIndex,
                        warmStartOffsets,
                        warmStartAreaOffset,
                        out var adjustedVertices,
                        out var adjustedArea,
                        out _,
                        out _,
                        out _);

                    var loopsCoordinates = SolveLoopFromAccessPointGeometry(
                        orderedAccessPoints,
                        towerEasting,
                        towerNorthing,
                        northSouthDegreeOfFreedomIndex,
                        out var loopE,
                        out var loopN,
                        out var loopArea,
                        out var loopAreaWhole);

                    // Success is declared only on the rounded geometry, the same form that is
                    // returned to the caller.
                    if (AccessFeasible(loopsCoordinates, orderedAccessPoints, desiredArea, traverseAdjustments, loopE, loopN, loopArea, areaTolerance, eastWestDegreeOfFreedomIndex, northSouthDegreeOfFreedomIndex))
                    {
                        return new Result
                        {
                            Success = true,
                            Message = StringTable.Success(),
                            VerticesWithDupLast = loopsCoordinates,
                            Area = loopArea,
                            AreaWhole = loopAreaWhole,
                            ClosureE = loopE,
                            ClosureN = loopN
                        };
                    }

                    // Offsets equal rounded minus unrounded positions. Adding them back makes the
                    // smooth residual track what the rounded check will actually see.
                    for (var i = 0; i < accessPointCount; i++)
                    {
                        warmStartOffsets[i] = new Point2D(
                            loopsCoordinates[i].East - adjustedVertices[i].East,
                            loopsCoordinates[i].North - adjustedVertices[i].North);
                    }

                    warmStartAreaOffset = loopArea - adjustedArea;
                    // The residual is recomputed with the new offsets so that the Jacobian and the
                    // acceptance test below share the same baseline.
                    residual = ComputeTraverseResiduals(
                        orderedAccessPoints,
                        towerEasting,
                        towerNorthing,
                        traverseAdjustments,
                        desiredArea,
                        areaWeight,
                        areaTolerance,
                        northSouthDegreeOfFreedomIndex,
                        warmStartOffsets,
                        warmStartAreaOffset,
                        out _,
                        out _,
                        out _,
                        out _,
                        out _);

                    // Parameter layout: columns 0..n−1 hold bearings, and columns n..2n−1 hold the
                    // second parameter of each point.
                    var parameterCount = accessPointCount * 2;
                    var jacobian = new double[residual.Length, parameterCount];
                    var dampingWeighting = new double[parameterCount];
                    for (var i = 0; i < accessPointCount; i++)
                    {
                        // Bearing damping grows as |latitude| shrinks (floor 0.1). At magnitude
                        // 0.1 the weight is 5001 and its square is about 2.5e7; at 1.0 the weight
                        // is 501. This holds back bearing moves on points with small latitude.
                        var latitudeMagnitude = Math.Max(0.1, Math.Abs(orderedAccessPoints[i].LatitudeRadians));
                        var weight = 1.0 + (500.0 / latitudeMagnitude);
                        dampingWeighting[i] = weight * weight;
                        var originalBearing = orderedAccessPoints[i].Altitude;
                        orderedAccessPoints[i].Altitude = ClampAdjustment(
                            originalBearing + DerivativeStep,
                            -BearingLimit,
                            BearingLimit);
                        var perturbed = ComputeTraverseResiduals(
                            orderedAccessPoints,
                            towerEasting,
                            towerNorthing,
                            traverseAdjustments,
                            desiredArea,
                            areaWeight,
                            areaTolerance,
                            northSouthDegreeOfFreedomIndex,
                            warmStartOffsets,
                            warmStartAreaOffset,
                            out _,
                            out _,
                            out _,
                            out _,
                            out _);
                        orderedAccessPoints[i].Altitude = originalBearing;
                        for (var row = 0; row < residual.Length; row++)
                        {
                            // The divisor is the nominal step, even when clamping shortened the
                            // actual move.
                            jacobian[row, i] = (perturbed[row] - residual[row]) / DerivativeStep;
                        }
                    }

                    for (var i = 0; i < accessPointCount; i++)
                    {
                        dampingWeighting[accessPointCount + i] = 1.0;
                        var originalLongitude = orderedAccessPoints[i].LongitudeRadians;
                        orderedAccessPoints[i].LongitudeRadians = ClampAdjustment(
                            originalLongitude + longitudeStep,
                            -longitudeRange,
                            longitudeRange);
                        var perturbed = ComputeTraverseResiduals(
                            orderedAccessPoints,
                            towerEasting,
                            towerNorthing,
                            traverseAdjustments,
                            desiredArea,
                            areaWeight,
                            areaTolerance,
                            northSouthDegreeOfFreedomIndex,
                            warmStartOffsets,
                            warmStartAreaOffset,
                            out _,
                            out _,
                            out _,
                            out _,
                            out _);
                        orderedAccessPoints[i].LongitudeRadians = originalLongitude;
                        var column = accessPointCount + i;
                        for (var row = 0; row < residual.Length; row++)
                        {
                            jacobian[row, column] = (perturbed[row] - residual[row]) / longitudeStep;
                        }
                    }

                    if (!SolveDampedNormalEquations(jacobian, residual, damping, dampingWeighting, out var delta))
                    {
                        break;
                    }

                    // The current parameters are saved so that a step that fails to reduce the
                    // residual norm can be undone exactly.
                    var backupBearings = new double[accessPointCount];
                    var backupLongitudes = new double[accessPointCount];
                    for (var i = 0; i < accessPointCount; i++)
                    {
                        backupBearings[i] = orderedAccessPoints[i].Altitude;
                        backupLongitudes[i] = orderedAccessPoints[i].LongitudeRadians;
                    }

                    for (var i = 0; i < accessPointCount; i++)
                    {
                        orderedAccessPoints[i].Altitude = ClampAdjustment(
                            orderedAccessPoints[i].Altitude + delta[i],
                            -BearingLimit,
                            BearingLimit);
                        orderedAccessPoints[i].LongitudeRadians = ClampAdjustment(
                            orderedAccessPoints[i].LongitudeRadians + delta[accessPointCount + i],
                            -longitudeRange,
                            longitudeRange);
                    }

                    var candidateResidual = ComputeTraverseResiduals(
                        orderedAccessPoints,
                        towerEasting,
                        towerNorthing,
                        traverseAdjustments,
                        desiredArea,
                        areaWeight,
                        areaTolerance,
                        northSouthDegreeOfFreedomIndex,
                        warmStartOffsets,
                        warmStartAreaOffset,
                        out _,
                        out _,
                        out _,
                        out _,
                        out _);

                    // A step is accepted only if the Euclidean norm strictly decreases. Equal
                    // norms count as rejection.
                    if (ResidualNorm(candidateResidual) < ResidualNorm(residual))
                    {
                        damping = Math.Max(damping * 0.5, 1e-6);
                    }
                    else
                    {
                        for (var i = 0; i < accessPointCount; i++)
                        {
                            orderedAccessPoints[i].Altitude = backupBearings[i];
                            orderedAccessPoints[i].LongitudeRadians = backupLongitudes[i];
                        }

                        damping *= 10.0;
                        if (damping > maximumDamping)
                        {
                            break;
                        }
                    }
                }
            }

            // On total failure every adjustment is zeroed, including those of points the controls
            // never touched.
            ResetAdjustments(orderedAccessPoints);
            return Failure(StringTable.ControlAdjustmentDidNotConverge());
        }

        /// <summary>
        /// Solves three unknowns — the EW bearing, the NS bearing and the extra point's second
        /// parameter — against closure E, closure N and area error. It tries random starts first
        /// and then runs Newton steps.
        /// </summary>
        private static Result TrySolveWithThreeDegreesOfFreedom(
            IReadOnlyList<Coordinate> orderedAccessPoints,
            int desiredArea,
            double towerEasting,
            double towerNorthing,
            int eastWestCorrectionPoint,
            int northSouthCorrectionPoint,
            int areaOppositeCorrectionPoint,
            double longitudeRange,
            double longitudeStep,
            int eastWestDegreeOfFreedomIndex,
            int northSouthDegreeOfFreedomIndex,
            double areaTolerance
        )
        {
            var firstTrial = TryRandomStarts(
                orderedAccessPoints,
                desiredArea,
                towerEasting,
                towerNorthing,
                eastWestCorrectionPoint,
                northSouthCorrectionPoint,
                areaOppositeCorrectionPoint,
                longitudeRange,
                eastWestDegreeOfFreedomIndex,
                northSouthDegreeOfFreedomIndex,
                areaTolerance);
            // TryRandomStarts returns null on failure after zeroing its three parameters, so
            // Newton starts from zero.
            if (firstTrial != null)
            {
                return firstTrial;
            }

            for (var iteration = 0; iteration < MaximumIterations; iteration++)
            {
                var loopVertices = SolveLoopFromAccessPointGeometry(
                    orderedAccessPoints,
                    towerEasting,
                    towerNorthing,
                    northSouthDegreeOfFreedomIndex,
                    out var loopClosureE,
                    out var loopClosureN,
                    out var loopArea,
                    out var loopAreaWhole);

                var accessPointsFeasible = TraverseValidator.MatchesLegs(
                    loopVertices,
                    orderedAccessPoints,
                    eastWestDegreeOfFreedomIndex,
                    northSouthDegreeOfFreedomIndex);
                // The tolerance is inclusive here, but the residual below zeroes only errors
                // strictly inside it. An error exactly at the tolerance is therefore feasible yet
                // still pushes the step.
                var areaObjectiveMet = Math.Abs(loopArea - desiredArea) <= areaTolerance;
                var closureObjectiveMet = Math.Abs(loopClosureE) <= ClosureTolerance &&
                                          Math.Abs(loopClosureN) <= ClosureTolerance;

                if (accessPointsFeasible && areaObjectiveMet && closureObjectiveMet)
                {
                    return new Result
                    {
                        Success = true,
                        Message = StringTable.Success(),
                        VerticesWithDupLast = loopVertices,
                        Area = loopArea,
                        AreaWhole = loopAreaWhole,
                        ClosureE = loopClosureE,
                        ClosureN = loopClosureN
                    };
                }

                var areaError = loopArea - desiredArea;
                // Errors within the tolerance count as zero, so Newton does not chase area once
                // the rounded area is right.
                if (Math.Abs(areaError) < areaTolerance)
                {
                    areaError = 0;
                }

                var residual = new[]
                {
                    loopClosureE,
                    loopClosureN,
                    areaError
                };

                var jacobian = new double[3, 3];
                var baseline = orderedAccessPoints[eastWestCorrectionPoint].Altitude;

                orderedAccessPoints[eastWestCorrectionPoint].Altitude = ClampAdjustment(
                    baseline + DerivativeStep,
                    -BearingLimit,
                    BearingLimit);
                SolveLoopFromAccessPointGeometry(
                    orderedAccessPoints,
                    towerEasting,
                    towerNorthing,
                    northSouthDegreeOfFreedomIndex,
                    out var loopEAtEw,
                    out var loopNAtEw,
                    out var loopAAtEw,
                    out _);
                orderedAccessPoints[eastWestCorrectionPoint].Altitude = baseline;
                jacobian[0, 0] = (loopEAtEw - residual[0]) / DerivativeStep;
                jacobian[1, 0] = (loopNAtEw - residual[1]) / DerivativeStep;
                // Row 2 differences the area itself, so a baseline error zeroed above does not
                // enter this derivative.
                jacobian[2, 0] = (loopAAtEw - loopArea) / DerivativeStep;

                var baseNs = orderedAccessPoints[northSouthCorrectionPoint].Altitude;

                orderedAccessPoints[northSouthCorrectionPoint].Altitude = ClampAdjustment(
                    baseNs + DerivativeStep,
                    -BearingLimit,
                    BearingLimit);
                SolveLoopFromAccessPointGeometry(
                    orderedAccessPoints,
                    towerEasting,
                    towerNorthing,
                    northSouthDegreeOfFreedomIndex,
                    out var loopEAtNs,
                    out var loopNAtNs,
                    out var loopAAtNs,
                    out _);
                orderedAccessPoints[northSouthCorrectionPoint].Altitude = baseNs;
                jacobian[0, 1] = (loopEAtNs - residual[0]) / DerivativeStep;
                jacobian[1, 1] = (loopNAtNs - residual[1]) / DerivativeStep;
                jacobian[2, 1] = (loopAAtNs - loopArea) / DerivativeStep;

                var baseLongitude = orderedAccessPoints[areaOppositeCorrectionPoint].LongitudeRadians;

                orderedAccessPoints[areaOppositeCorrectionPoint].LongitudeRadians = ClampAdjustment(
                    baseLongitude + longitudeStep,
                    -longitudeRange,
                    longitudeRange);
                SolveLoopFromAccessPointGeometry(
                    orderedAccessPoints,
                    towerEasting,
                    towerNorthing,
                    northSouthDegreeOfFreedomIndex,
                    out var loopEAtSub,
                    out var loopNAtSub,
                    out var loopAAtSub,
                    out _);
                orderedAccessPoints[areaOppositeCorrectionPoint].LongitudeRadians = baseLongitude;
                jacobian[0, 2] = (loopEAtSub - residual[0]) / longitudeStep;
                jacobian[1, 2] = (loopNAtSub - residual[1]) / longitudeStep;
                jacobian[2, 2] = (loopAAtSub - loopArea) / longitudeStep;

                // The Jacobian is square, so this is a direct Newton step; a near-singular pivot
                // ends the search for this triple.
                if (!SolveThreeByThree(jacobian, residual, out var delta))
                {
                    break;
                }

                orderedAccessPoints[eastWestCorrectionPoint].Altitude = ClampAdjustment(
                    orderedAccessPoints[eastWestCorrectionPoint].Altitude + delta[0],
                    -BearingLimit,
                    BearingLimit);
                orderedAccessPoints[northSouthCorrectionPoint].Altitude = ClampAdjustment(
                    orderedAccessPoints[northSouthCorrectionPoint].Altitude + delta[1],
                    -BearingLimit,
                    BearingLimit);
                orderedAccessPoints[areaOppositeCorrectionPoint].LongitudeRadians = ClampAdjustment(
                    orderedAccessPoints[areaOppositeCorrectionPoint].LongitudeRadians + delta[2],
                    -longitudeRange,
                    longitudeRange);
            }

            // The parameters are left at their last values; the caller resets them before the next
            // triple.
            return Failure(StringTable.CandidateDidNotConverge());
        }

        /// <summary>
        /// Traverse with coordinates rounded to roundingDigits. The closure is taken from the
        /// closed list, while the area uses the list without the duplicated last vertex.
        /// </summary>
        private static List<Point2D> SolveLoopFromAccessPointGeometry(
            IReadOnlyList<Coordinate> accessPoints,
            double towerEasting,
            double towerNorthing,
            int roundingDigits,
            out double closureE,
            out double closureN,
            out double area,
            out int areaWhole
        )
        {
            var frameLineVertices = PolylineMath.TraverseRoundedTo(
                accessPoints,
                towerEasting,
                towerNorthing,
                roundingDigits);

            var closurePoint = PolylineMath.ClosingError(frameLineVertices);
            closureE = closurePoint.Item1;
            closureN = closurePoint.Item2;
            // The duplicate closing vertex is dropped so the polygon area does not count the first
            // vertex twice.
            var openLoopVertices = frameLineVertices.Take(frameLineVertices.Count - 1).ToArray();
            area = PolylineMath.PolygonArea(openLoopVertices);
            areaWhole = (int)Math.Round(area, 0, MidpointRounding.AwayFromZero);
            return frameLineVertices;
        }

        /// <summary>
        /// Unrounded version used for the smooth residuals. It is needed for finite differences,
        /// because rounding would make most small perturbations produce zero change.
        /// </summary>
        private static List<Point2D> SolveLoopFromAccessPointGeometry(
            IReadOnlyList<Coordinate> accessPoints,
            double towerEasting,
            double towerNorthing,
            out double closureE,
            out double closureN,
            out double area,
            out int areaWhole
        )
        {
            var frameLineVertices = PolylineMath.Traverse(
                accessPoints,
                towerEasting,
                towerNorthing);

            var closurePoint = PolylineMath.ClosingError(frameLineVertices);
            closureE = closurePoint.Item1;
            closureN = closurePoint.Item2;
            var openLoopVertices = frameLineVertices.Take(frameLineVertices.Count - 1).ToArray();
            area = PolylineMath.PolygonArea(openLoopVertices);
            areaWhole = (int)Math.Round(area, 0, MidpointRounding.AwayFromZero);
            return frameLineVertices;
        }

        /// <summary>
        /// Residual layout: [closureE, closureN, weighted area error], followed by an (E, N) pair
        /// for each control whose Index is not 0. Any errors within half a rounding unit are
        /// zeroed.
        /// </summary>
        private static double[] ComputeTraverseResiduals(
            IReadOnlyList<Coordinate> orderedAccessPoints,
            double towerEasting,
            double towerNorthing,
            IReadOnlyList<ControlPoint> traverseAdjustments,
            int desiredArea,
            double areaWeight,
            double areaTolerance,
            int controlRoundingDigits,
            IReadOnlyList<Point2D> warmStartOffsets,
            double warmStartAreaOffset,
            out List<Point2D> loopsCoordinates,
            out double loopArea,
            out int loopAreaWhole,
            out double loopClosureE,
            out double loopClosureN
        )
        {
            loopsCoordinates = SolveLoopFromAccessPointGeometry(
                orderedAccessPoints,
                towerEasting,
                towerNorthing,
                out loopClosureE,
                out loopClosureN,
                out loopArea,
                out loopAreaWhole);

            // The size is counted the same way the fill loop skips index 0, so the array is filled
            // exactly.
            var deltaEwOffsetCount = 0;
            foreach (var adjustment in traverseAdjustments)
            {
                if (adjustment.Index != 0)
                {
                    deltaEwOffsetCount += 2;
                }
            }

            var residual = new double[3 + deltaEwOffsetCount];
            var residualIndex = 0;
            residual[residualIndex++] = loopClosureE;
            residual[residualIndex++] = loopClosureN;
            var areaResidual = loopArea + warmStartAreaOffset - desiredArea;
            if (Math.Abs(areaResidual) < areaTolerance)
            {
                areaResidual = 0;
            }
            residual[residualIndex++] = areaResidual * areaWeight;

            foreach (var adjustment in traverseAdjustments)
            {
                if (adjustment.Index == 0)
                {
                    continue;
                }

                var ewWarmStart = warmStartOffsets != null ? warmStartOffsets[adjustment.Index].East : 0.0;
                var nsWarmStart = warmStartOffsets != null ? warmStartOffsets[adjustment.Index].North : 0.0;
                var frame = loopsCoordinates[adjustment.Index];
                var residualCorrectionEw = frame.East + ewWarmStart - adjustment.Easting;
                var residualCorrectionNs = frame.North + nsWarmStart - adjustment.Northing;
                // The control tolerance comes from the NS index passed in. For 2 it is 0.005.
                var consequentialTolerance = ControlRoundingHalfUnit(controlRoundingDigits);
                if (Math.Abs(residualCorrectionEw) < consequentialTolerance)
                {
                    residualCorrectionEw = 0;
                }

                if (Math.Abs(residualCorrectionNs) < consequentialTolerance)
                {
                    residualCorrectionNs = 0;
                }

                residual[residualIndex++] = residualCorrectionEw;
                residual[residualIndex++] = residualCorrectionNs;
            }

            return residual;
        }

        /// <summary>
        /// A loop is accepted when it matches the legs, has area within the tolerance, closes
        /// within ClosureTolerance, and puts every non-zero-index control within half a rounding
        /// unit. All of these bounds are inclusive.
        /// </summary>
        private static bool AccessFeasible(
            IReadOnlyList<Point2D> loopVertices,
            IReadOnlyList<Coordinate> orderedAccessPoints,
            int desiredArea,
            IReadOnlyList<ControlPoint> traverseAdjustments,
            double loopClosureE,
            double loopClosureN,
            double loopArea,
            double areaTolerance,
            int eastWestDegreeOfFreedomIndex,
            int northSouthDegreeOfFreedomIndex
        )
        {
            if (!TraverseValidator.MatchesLegs(
                    loopVertices,
                    orderedAccessPoints,
                    eastWestDegreeOfFreedomIndex,
                    northSouthDegreeOfFreedomIndex))
            {
                return false;
            }

            if (Math.Abs(loopArea - desiredArea) > areaTolerance)
            {
                return false;
            }

            if (Math.Abs(loopClosureE) > ClosureTolerance || Math.Abs(loopClosureN) > ClosureTolerance)
            {
                return false;
            }

            var consequentialTolerance = ControlRoundingHalfUnit(northSouthDegreeOfFreedomIndex);
            foreach (var adjustment in traverseAdjustments)
            {
                if (adjustment.Index == 0)
                {
                    continue;
                }

                var accessFramePoint = loopVertices[adjustment.Index];
                if (Math.Abs(accessFramePoint.East - adjustment.Easting) > consequentialTolerance
                    || Math.Abs(accessFramePoint.North - adjustment.Northing) > consequentialTolerance)
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Builds and solves (JᵀJ + damping·diag(w))·δ = −Jᵀr. The weights default to 1 when absent
        /// or too short.
        /// </summary>
        private static bool SolveDampedNormalEquations(double[,] jacobian, double[] mismatch, double damping, double[] dampingWeighting, out double[] solution)
        {
            var rows = jacobian.GetLength(0);
            var columns = jacobian.GetLength(1);
            solution = new double[columns];
            var normalMatrix = new double[columns, columns];
            var normalRight = new double[columns];

            for (var observationRow = 0; observationRow < rows; observationRow++)
            {
                for (var column = 0; column < columns; column++)
                {
                    var lhs = jacobian[observationRow, column];
                    normalRight[column] += lhs * mismatch[observationRow];
                }
            }

            for (var leftMatrixIndex = 0; leftMatrixIndex < columns; leftMatrixIndex++)
            {
                for (var rightMatrixIndex = leftMatrixIndex; rightMatrixIndex < columns; rightMatrixIndex++)
                {
                    var sum = 0.0;
                    for (var observationRow = 0; observationRow < rows; observationRow++)
                    {
                        sum += jacobian[observationRow, leftMatrixIndex] * jacobian[observationRow, rightMatrixIndex];
                    }

                    // JᵀJ is symmetric, so only the upper triangle is computed and then mirrored.
                    normalMatrix[leftMatrixIndex, rightMatrixIndex] = sum;
                    normalMatrix[rightMatrixIndex, leftMatrixIndex] = sum;
                }
            }

            for (var column = 0; column < columns; column++)
            {
                var scale = dampingWeighting != null && column < dampingWeighting.Length ? dampingWeighting[column] : 1.0;
                normalMatrix[column, column] += (damping * scale);
                normalRight[column] = -normalRight[column];
            }

            return LinearSolveByPartialPivotElimination(normalMatrix, normalRight, out solution);
        }

        /// <summary>
        /// Gaussian elimination with partial pivoting on a copy of the inputs. It returns false
        /// once the best pivot magnitude is at most 1e-12.
        /// </summary>
        private static bool LinearSolveByPartialPivotElimination(double[,] matrix, double[] right, out double[] solution)
        {
            var size = right.Length;
            solution = new double[size];
            var work = new double[size, size + 1];
            for (var i = 0; i < size; i++)
            {
                for (var j = 0; j < size; j++)
                {
                    work[i, j] = matrix[i, j];
                }

                work[i, size] = right[i];
            }

            for (var pivot = 0; pivot < size; pivot++)
            {
                var maxRow = pivot;
                var max = Math.Abs(work[pivot, pivot]);
                for (var candidate = pivot + 1; candidate < size; candidate++)
                {
                    var value = Math.Abs(work[candidate, pivot]);
                    if (value <= max)
                    {
                        continue;
                    }

                    max = value;
                    maxRow = candidate;
                }

                if (max <= 1e-12)
                {
                    return false;
                }

                if (maxRow != pivot)
                {
                    for (var k = pivot; k <= size; k++)
                    {
                        var tmp = work[pivot, k];
                        work[pivot, k] = work[maxRow, k];
                        work[maxRow, k] = tmp;
                    }
                }

                for (var row = pivot + 1; row < size; row++)
                {
                    var factor = work[row, pivot] / work[pivot, pivot];
                    // Rows whose factor is at most 1e-18 are skipped, because the update would be
                    // negligible.
                    if (Math.Abs(factor) <= 1e-18)
                    {
                        continue;
                    }

                    for (var col = pivot; col <= size; col++)
                    {
                        work[row, col] -= factor * work[pivot, col];
                    }
                }
            }

            for (var row = size - 1; row >= 0; row--)
            {
                var sum = work[row, size];
                for (var col = row + 1; col < size; col++)
                {
                    sum -= work[row, col] * solution[col];
                }

                solution[row] = sum / work[row, row];
            }

            return true;
        }

        private static double ResidualNorm(double[] mismatch)
        {
            var sum = 0.0;
            for (var i = 0; i < mismatch.Length; i++)
            {
                sum += mismatch[i] * mismatch[i];
            }

            return Math.Sqrt(sum);
        }

        /// <summary>
        /// Sample up to 2500 starts for the three parameters. Restart 0 tests all-zero corrections.
        /// The seed depends only on the three point indices.
        /// </summary>
        private static Result TryRandomStarts(
            IReadOnlyList<Coordinate> orderedAccessPoints,
            int desiredArea,
            double towerEasting,
            double towerNorthing,
            int eastWestCorrectionPoint,
            int northSouthCorrectionPoint,
            int areaOppositeCorrectionPoint,
            double longitudeRange,
            int eastWestDegreeOfFreedomIndex,
            int northSouthDegreeOfFreedomIndex,
            double areaTolerance
        )
        {
            var random = new Random(
                17002341
                + (eastWestCorrectionPoint * 31)
                + (northSouthCorrectionPoint * 127)
                + (areaOppositeCorrectionPoint * 911));
            var minimumBearing = -BearingLimit;
            var maximumBearing = BearingLimit;
            var minimumLongitude = -longitudeRange;
            var maximumLongitude = longitudeRange;

            const int multistartAttempts = 2500;
            for (var restart = 0; restart < multistartAttempts; restart++)
            {
                var randomEastWestDelta = restart == 0
                    ? 0.0
                    : RandomValueBetween(minimumBearing, maximumBearing, random.NextDouble());
                var randomNorthSouthDelta = restart == 0
                    ? 0.0
                    : RandomValueBetween(minimumBearing, maximumBearing, random.NextDouble());
                var randomLongitudeDelta = restart == 0
                    ? 0.0
                    : RandomValueBetween(minimumLongitude, maximumLongitude, random.NextDouble());

                orderedAccessPoints[eastWestCorrectionPoint].Altitude = randomEastWestDelta;
                orderedAccessPoints[northSouthCorrectionPoint].Altitude = randomNorthSouthDelta;
                orderedAccessPoints[areaOppositeCorrectionPoint].LongitudeRadians = randomLongitudeDelta;

                var loopVertices = SolveLoopFromAccessPointGeometry(
                    orderedAccessPoints,
                    towerEasting,
                    towerNorthing,
                    northSouthDegreeOfFreedomIndex,
                    out var loopClosureE,
                    out var loopClosureN,
                    out var loopArea,
                    out var loopAreaWhole);

                if (
                    Math.Abs(loopClosureE) <= ClosureTolerance
                    && Math.Abs(loopClosureN) <= ClosureTolerance
                    && Math.Abs(loopArea - desiredArea) <= areaTolerance
                    && TraverseValidator.MatchesLegs(
                        loopVertices,
                        orderedAccessPoints,
                        eastWestDegreeOfFreedomIndex,
                        northSouthDegreeOfFreedomIndex)
                )
                {
                    return new Result
                    {
                        Success = true,
                        Message = StringTable.Success(),
                        VerticesWithDupLast = loopVertices,
                        Area = loopArea,
                        AreaWhole = loopAreaWhole,
                        ClosureE = loopClosureE,
                        ClosureN = loopClosureN
                    };
                }
            }

            // On failure the three sampled parameters are zeroed so that Newton starts from a
            // known state.
            orderedAccessPoints[eastWestCorrectionPoint].Altitude = 0;
            orderedAccessPoints[northSouthCorrectionPoint].Altitude = 0;
            orderedAccessPoints[areaOppositeCorrectionPoint].LongitudeRadians = 0;
            return null;
        }

        private static double RandomValueBetween(double lower, double upper, double uniformSample) =>
            lower + ((upper - lower) * uniformSample);

        /// <summary>
        /// Solves matrix·x = −right directly, with partial pivoting; the sign is folded into the
        /// augmented column.
        /// </summary>
        private static bool SolveThreeByThree(double[,] matrix, double[] right, out double[] solution)
        {
            solution = new double[3];
            var normal = new double[3, 4];

            for (var i = 0; i < 3; i++)
            {
                for (var j = 0; j < 3; j++)
                {
                    normal[i, j] = matrix[i, j];
                }

                normal[i, 3] = -right[i];
            }

            for (var pivot = 0; pivot < 3; pivot++)
            {
                var maxRow = pivot;
                var max = Math.Abs(normal[pivot, pivot]);
                for (var candidate = pivot + 1; candidate < 3; candidate++)
                {
                    var value = Math.Abs(normal[candidate, pivot]);
                    if (value > max)
                    {
                        max = value;
                        maxRow = candidate;
                    }
                }

                if (max < 1e-12)
                {
                    return false;
                }

                if (maxRow != pivot)
                {
                    for (var c = pivot; c < 4; c++)
                    {
                        (normal[pivot, c], normal[maxRow, c]) = (normal[maxRow, c], normal[pivot, c]);
                    }
                }

                for (var row = pivot + 1; row < 3; row++)
                {
                    var factor = normal[row, pivot] / normal[pivot, pivot];
                    for (var c = pivot; c < 4; c++)
                    {
                        normal[row, c] -= factor * normal[pivot, c];
                    }
                }
            }

            for (var row = 2; row >= 0; row--)
            {
                var value = normal[row, 3];
                for (var column = row + 1; column < 3; column++)
                {
                    value -= normal[row, column] * solution[column];
                }

                solution[row] = value / normal[row, row];
            }

            return true;
        }

        /// <summary>
        /// Zeroes both adjustment fields on every point, restoring the uncorrected traverse.
        /// </summary>
        public static void ResetAdjustments(IReadOnlyList<Coordinate> points)
        {
            for (var i = 0; i < points.Count; i++)
            {
                points[i].Altitude = 0;
                points[i].LongitudeRadians = 0;
            }
        }

        /// <summary>
        /// Half of one unit in the last kept decimal, less 1e-9 so that a value exactly on a
        /// rounding boundary stays inside the range. Digits are clamped to 0..10.
        /// </summary>
        private static double CoordinateRoundingHalfUnit(int digits)
        {
            if (digits < 0)
            {
                digits = 0;
            }

            if (digits > 10)
            {
                digits = 10;
            }

            return Math.Max((0.5 * Math.Pow(10.0, -digits)) - 1e-9, 1e-12);
        }

        /// <summary>
        /// The finite-difference step for the second parameter is 20% of its range, never below
        /// 1e-6.
        /// </summary>
        private static double PerturbationStep(double range) => Math.Max(range * 0.2, 1e-6);

        /// <summary>
        /// Half a unit at the margin digit, clamped to 0..6. For 0 this is 0.5, and for 2 it is
        /// 0.005.
        /// </summary>
        private static double AreaRoundingHalfUnit(int digits)
        {
            if (digits < 0)
            {
                digits = 0;
            }

            if (digits > 6)
            {
                digits = 6;
            }

            return 0.5 * Math.Pow(10.0, -digits);
        }

        private static double ControlRoundingHalfUnit(int digits)
        {
            if (digits < 0)
            {
                digits = 0;
            }

            if (digits > 6)
            {
                digits = 6;
            }

            return 0.5 * Math.Pow(10.0, -digits);
        }

        private static double ClampAdjustment(double value, double lowerBound, double upperBound)
        {
            if (value < lowerBound)
            {
                return lowerBound;
            }

            if (value > upperBound)
            {
                return upperBound;
            }

            return value;
        }

        /// <summary>
        /// Converts arc-minutes to radians; the constant is π/180.
        /// </summary>
        private static double MinutesToRadians(double minutes) => minutes / 60.0 * 0.017453292519943295;

        private static Result Failure(string message) => new() { Success = false, Message = message };
    }
}
