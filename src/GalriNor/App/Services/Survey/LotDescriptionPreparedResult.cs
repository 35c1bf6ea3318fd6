/*
 * Records success, the build result, its correction resolver and an error message.
 */
using Boundary;

namespace GalriNor.App.Services.Survey
{
    public sealed record LotDescriptionPreparedResult(
        bool Succeeded,
        LotDescriptionBuildResult Build,
        LdcCorrectionResolver Conformance,
        string ErrorMessage)
    {
        /// <summary>
        /// On failure, Build and Conformance are null, so check Succeeded before reading them.
        /// </summary>
        public static LotDescriptionPreparedResult Failure(string message) =>
            new(false, null!, null!, message);
    }
}
