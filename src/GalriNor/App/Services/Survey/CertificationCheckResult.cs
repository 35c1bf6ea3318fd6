namespace GalriNor.App.Services.Survey;

/// <summary>
/// Result of checking the drafted CERTIFICATION block against the actual survey/boundary lot JSON data.
/// </summary>
public sealed record CertificationCheckResult(bool IsMatch, string Message, string Details, int MismatchCount);
