/*
 * Lists the corner treatment modes. Arc and Lines are aliases that share the values of FilletArc
 * and CornerLines.
 */
namespace GalriNor.App.Models;

public enum CornerTreatmentMode
{
    Manual,
    RightAngle,
    CurveToCurve,
    Chamfer,
    CornerLines,
    FilletArc,
    Arc = FilletArc,
    Lines = CornerLines
}
