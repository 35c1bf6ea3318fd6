/*
 * Carries one TextToPointsOptions value as an immutable, value-compared record.
 */
namespace GalriNor.App.Models;

public sealed record TextToPointsDialogResult(TextToPointsOptions Options);
