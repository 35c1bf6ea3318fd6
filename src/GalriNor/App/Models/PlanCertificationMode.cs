namespace GalriNor.App.Models;

public enum PlanCertificationMode
{
    SwornBeforeLpld,
    IssuedByLpld,
    SwornByResponsibleSurveyors,
    VerifiedByTwoSurveyors,
    VerifiedBySurveyor,
    SwornBeforeNotary,
    CertifiedByLpld,
    Titled,
    Untitled,
    Approved,
    ConsoSub,
    Correction,
    DarJoint
}
