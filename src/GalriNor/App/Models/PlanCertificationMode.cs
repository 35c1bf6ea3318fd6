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
    DarJoint,
    AiManaged,
    None,

    // Short codes of the certification service's modes (a surface state lease, B mineral,
    // b surface, C title, c report, D boundary and title block, A boundary only) and of the plan
    // kinds A to F the plan type picker shows.
    A,
    a,
    B,
    b,
    C,
    c,
    D,
    E,
    F
}
