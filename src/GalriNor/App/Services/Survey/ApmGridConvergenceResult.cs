/*
 * Read-only snapshot of one convergence calculation: the latitude and longitude used, γ in both
 * units, and the signed rotation in both units. It also echoes the coordinate systems, direction
 * and zone name. String properties keep field defaults matching the settings defaults when an
 * initializer leaves them out.
 */
using Localization;

namespace GalriNor.App.Services.Survey;

internal sealed class ApmGridConvergenceResult
{
    public double LatitudeUsedDeg { get; init; }

    public double LongitudeUsedDeg { get; init; }

    public double ConvergenceDeg { get; init; }

    public double ConvergenceRad { get; init; }

    /// <summary>
    /// Equal to the convergence or its negation, depending on RotationDirection.
    /// </summary>
    public double AppliedRotationDeg { get; init; }

    public double AppliedRotationRad { get; init; }


    /// <summary>
    /// Init accessors write straight to these readonly fields, so the defaults apply only when the
    /// initializer omits the property.
    /// </summary>
    private readonly string rotationDirection = StringTable.bod();
    public string RotationDirection
    {
        get => rotationDirection;
        init => rotationDirection = value;
    }


    private readonly string drawingCoordinateSystem = StringTable.fQ();
    public string DrawingCoordinateSystem
    {
        get => drawingCoordinateSystem;
        init => drawingCoordinateSystem = value;
    }


    private readonly string targetCoordinateSystem = StringTable.bOU();
    public string TargetCoordinateSystem
    {
        get => targetCoordinateSystem;
        init => targetCoordinateSystem = value;
    }


    private readonly string zone = StringTable.boD();
    public string Zone
    {
        get => zone;
        init => zone = value;
    }

}
