/*
 * Bundles NOD sidecar data read from a drawing with its registered application names and the
 * diagnostics from reading it.
 */
namespace GalriNor.App.CAD.Services;

using System.Collections.Generic;
using CadImport;
using GalriNor.App.CAD.Models;

public sealed record CadNodSidecarReadResult(
    CadNodSidecarData NodSidecarData,
    IReadOnlyList<string> RegisteredApplications,
    ImportStatistics Diagnostics);
