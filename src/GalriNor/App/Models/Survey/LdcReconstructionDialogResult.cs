/*
 * Pairs the action that was chosen with the request data it carries.
 */
namespace GalriNor.App.Models.Survey;

public sealed record LdcReconstructionDialogResult(
    LdcReconstructionDialogAction Action,
    LdcReconstructionRequest Request);
