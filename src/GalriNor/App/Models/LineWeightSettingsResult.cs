/*
 * Immutable record holding whether line weight display is on and the default weight as text.
 */
namespace GalriNor.App.Models;

public sealed record LineWeightSettingsResult(
    bool IsDisplayEnabled,
    string DefaultLineWeight);
