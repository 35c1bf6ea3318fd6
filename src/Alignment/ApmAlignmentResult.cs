using GalriNor.App.CAD.Entities;
using GalriNor.App.Models.Survey;
using GalriNor.App.Services.Survey;

namespace Alignment;

/// <summary>
/// One parcel vertex paired with one survey point; only included pairs take part in a solve.
/// </summary>
internal sealed record VertexPairing(bool Include, ParcelVertexItem ParcelVertex, SurveyPointItem SurveyPoint);

/// <summary>
/// A nearest-neighbour match after a transform: the moved point, the point it should sit on, and
/// the easting and northing still between them.
/// </summary>
internal sealed record PairResult(
    ParcelVertexItem ParcelVertex,
    SurveyPointItem SurveyPoint,
    PrecisePoint2d MovingPointAfterTransform,
    PrecisePoint2d TargetPoint,
    double DeltaEasting,
    double DeltaNorthing)
{
    public double Error => Math.Sqrt(DeltaEasting * DeltaEasting + DeltaNorthing * DeltaNorthing);
}

/// <summary>
/// Count, RMS and largest error of a set of matched pairs, with the worst pair when there is one.
/// </summary>
internal sealed record AlignmentErrorStats(int Count, double Rms, double MaxError, PairResult? Worst);

/// <summary>
/// The residual of one pairing: the untransformed point, its target, the remaining offset from the
/// transformed point to the target, and that offset's angle in degrees.
/// </summary>
internal sealed record ApmResidualArrow(
    VertexPairing Pairing,
    PrecisePoint2d Start,
    PrecisePoint2d Target,
    double DeltaX,
    double DeltaY,
    double AngleDeg)
{
    public double Error => Math.Sqrt(DeltaX * DeltaX + DeltaY * DeltaY);
}

/// <summary>
/// A solved parcel-to-monument alignment: a rotation about the drawing origin followed by a
/// translation, applied to the moving side given by Target. An invalid result carries only its
/// message.
/// </summary>
internal sealed class ApmAlignmentResult
{
    private ApmAlignmentResult(bool isValid, string message)
    {
        IsValid = isValid;
        Message = message;
    }

    public bool IsValid { get; }

    public string Message { get; }

    public ApmAlignmentMethod Method { get; private init; }

    public ApmAlignmentTarget Target { get; private init; }

    public IReadOnlyList<VertexPairing> Pairs { get; private init; } = [];

    public double RotationRadians { get; private init; }

    public double TranslationX { get; private init; }

    public double TranslationY { get; private init; }

    public bool TransformAllSurveyPoints { get; private init; }

    /// <summary>
    /// A matched pair whose error is above this value is flagged.
    /// </summary>
    public double WarningTolerance { get; private init; }

    public ApmGridConvergenceResult? GridConvergence { get; set; }

    public List<ApmResidualArrow> Residuals { get; } = [];

    public double Rms { get; private set; }

    public double MaxError { get; private set; }

    public static ApmAlignmentResult Invalid(string message) => new(false, message);

    public static ApmAlignmentResult Valid(
        ApmAlignmentMethod method,
        ApmAlignmentTarget target,
        IReadOnlyList<VertexPairing> pairs,
        double rotationRadians,
        double translationX,
        double translationY,
        bool transformAllSurveyPoints,
        double warningTolerance)
        => new(true, string.Empty)
        {
            Method = method,
            Target = target,
            Pairs = pairs,
            RotationRadians = rotationRadians,
            TranslationX = translationX,
            TranslationY = translationY,
            TransformAllSurveyPoints = transformAllSurveyPoints,
            WarningTolerance = warningTolerance
        };

    /// <summary>
    /// A rotation about a pivot, written as a rotation about the origin plus the translation that
    /// keeps the pivot in place.
    /// </summary>
    public static ApmAlignmentResult Valid(
        ApmAlignmentMethod method,
        ApmAlignmentTarget target,
        IReadOnlyList<VertexPairing> pairs,
        double rotationRadians,
        ScPoint pivot,
        bool transformAllSurveyPoints,
        double warningTolerance)
    {
        PrecisePoint2d rotatedPivot = Rotate(new PrecisePoint2d(pivot.PreciseX, pivot.PreciseY), rotationRadians);
        return Valid(
            method,
            target,
            pairs,
            rotationRadians,
            pivot.PreciseX - rotatedPivot.X,
            pivot.PreciseY - rotatedPivot.Y,
            transformAllSurveyPoints,
            warningTolerance);
    }

    public PrecisePoint2d Transform(PrecisePoint2d point)
    {
        PrecisePoint2d rotated = Rotate(point, RotationRadians);
        return new PrecisePoint2d(rotated.X + TranslationX, rotated.Y + TranslationY);
    }

    public ScPoint Transform(ScPoint point)
    {
        PrecisePoint2d moved = Transform(new PrecisePoint2d(point.PreciseX, point.PreciseY));
        return new ScPoint(moved.X, moved.Y, point.PreciseZ);
    }

    public ScPoint TransformPoint(ScPoint point) => Transform(point);

    /// <summary>
    /// RMS and largest residual over the residual list; both are 0 when the list is empty.
    /// </summary>
    public void RefreshRmsAndMaxError()
    {
        if (Residuals.Count == 0)
        {
            Rms = 0d;
            MaxError = 0d;
            return;
        }

        Rms = Math.Sqrt(Residuals.Sum(static v => v.Error * v.Error) / Residuals.Count);
        MaxError = Residuals.Max(static v => v.Error);
    }

    private static PrecisePoint2d Rotate(PrecisePoint2d point, double rotationRadians)
    {
        double cos = Math.Cos(rotationRadians);
        double sin = Math.Sin(rotationRadians);
        return new PrecisePoint2d(point.X * cos - point.Y * sin, point.X * sin + point.Y * cos);
    }
}
