namespace GalriNor.App.Models;

public enum PlanCertificationMode
{
    SwornBeforeLpld,
    IssuedByLpld,
    SwornByResponsibleSurveyors,
    VerifiedByTwoSurveyors,
    VerifiedBySurveyor,
    SwornBeforeNotary,
    CertifiedByLpld
}
