/*
 * Angle display types; SurveyorsUnits is an alias sharing SurveyorUnits' value 4.
 */
namespace GalriNor.App.CAD.Models;

public enum CadAngleType
{
    DecimalDegrees = 0,
    DegreesMinutesSeconds = 1,
    Gradians = 2,
    Radians = 3,
    SurveyorUnits = 4,
    SurveyorsUnits = SurveyorUnits,
}
