/*
 * States whether a survey structure is a point or a monument.
 */
namespace GalriNor.App.Models;

public enum SurveyStructureKind
{
    Point,
    Monument
}
