/*
 * Validation outcome as a flag and message, created through Valid or Invalid.
 */
namespace GalriNor.App.Services.Survey
{
    public sealed record LotDescriptionValidationResult(bool IsValid, string Message)
    {
        /// <summary>
        /// One shared instance whose message is empty.
        /// </summary>
        public static LotDescriptionValidationResult Valid { get; } = new(true, string.Empty);

        public static LotDescriptionValidationResult Invalid(string message) => new(false, message);
    }
}
