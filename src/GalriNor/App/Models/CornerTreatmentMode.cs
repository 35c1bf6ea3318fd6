namespace GalriNor.App.Models;

public enum CornerTreatmentMode
{
    Manual,
    RightAngle,
    CurveToCurve
}
