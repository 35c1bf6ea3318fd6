/*
 * Immutable record wrapping the one plan certification mode that the dialog returns.
 */
namespace GalriNor.App.Models;

public sealed record PlanCertificationDialogResult(
    PlanCertificationMode Mode);
