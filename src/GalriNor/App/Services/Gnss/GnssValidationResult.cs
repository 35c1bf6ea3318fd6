/*
 * Collects error and warning messages. Validity depends only on whether any error was added.
 */
namespace GalriNor.App.Services.Gnss;

public sealed class GnssValidationResult
{
    private readonly List<string> _errors = [];
    private readonly List<string> _warnings = [];

    public List<string> Errors => _errors;

    public List<string> Warnings => _warnings;

    public bool IsValid => Errors.Count == 0;
}
