/*
 * Lists the license block kinds. The first member, EvaluationExpirationSelfReset, is the default
 * value, not None.
 */
namespace GalriNor.App.Models.Licensing;

public enum LicenseBlockKind
{
    EvaluationExpirationSelfReset,
    EvaluationTwoWeek,
    EvaluationEightHour,
    Commercial,
    Expired,
    InternalError,
    None,
    PaidUntilExpired,
    Revoked,
    UnknownError,
    Unlicensed
}
