/*
 * Gathers polylines from a fixed set of layers and hands them to a boundary calculator, which
 * returns a correction context. It then adds one closing message that depends on whether the
 * change was confirmed for real and whether any boundary data came back.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Boundary;
using CadImport;
using Localization;
using GalriNor.App.CAD.Entities;
using GalriNor.App.CAD.Models;
using GalriNor.App.Services.Survey;

namespace App.Validation
{
    public sealed class EtdConformanceCorrector
    {
        private readonly LdcBoundaryCalculator boundaryCalculator;

        public EtdConformanceCorrector(LdcBoundaryCalculator? boundaryCalculator = null)
        {
            this.boundaryCalculator = boundaryCalculator ?? new LdcBoundaryCalculator();
        }

        /// <summary>
        /// The boundary file path is built from the output directory, the build name and a fixed
        /// suffix. When confirmActualApply is false the closing message is the preview one,
        /// whatever the calculator returned.
        /// </summary>
        public EtdConformanceCorrectionResult Correct(
            CadDrawing drawing,
            CadNodSidecarData sidecar,
            IReadOnlyDictionary<string, string> displayNames,
            string? outputDirectory,
            string buildName,
            bool confirmActualApply,
            bool keepBackups)
        {
            ArgumentNullException.ThrowIfNull(drawing, StringTable.bjZ());
            ArgumentNullException.ThrowIfNull(sidecar, StringTable.bnu());
            ArgumentNullException.ThrowIfNull(displayNames, StringTable.bSx());

            string boundaryPath = Path.Combine(outputDirectory, buildName + StringTable.bSY());
            // Layer names are compared ignoring case against six fixed names. Polylines on any
            // other layer are left out of the calculation.
            List<ScPolyline> adjustSources = drawing.Entities
                .OfType<ScPolyline>()
                .Where(static pl => pl.LayerName.Equals(StringTable.jG(), StringComparison.OrdinalIgnoreCase)
                    || pl.LayerName.Equals(StringTable.jq(), StringComparison.OrdinalIgnoreCase)
                    || pl.LayerName.Equals(StringTable.jH(), StringComparison.OrdinalIgnoreCase)
                    || pl.LayerName.Equals(StringTable.jF(), StringComparison.OrdinalIgnoreCase)
                    || pl.LayerName.Equals(StringTable.jI(), StringComparison.OrdinalIgnoreCase)
                    || pl.LayerName.Equals(StringTable.jJ(), StringComparison.OrdinalIgnoreCase))
                .ToList();
            LdcCorrectionResolver ctx = boundaryCalculator.CalculateFromPolylines(
                drawing,
                adjustSources,
                displayNames,
                boundaryPath,
                confirmActualApply,
                keepBackups);

            // The calculator's messages are copied into a new list, so adding the closing message
            // does not change ctx.Messages.
            var messages = ctx.Messages.ToList();
            // A confirmed run with no boundary data reports a path inside the output directory. A
            // confirmed run with data reports ctx.BoundaryPath instead.
            if (confirmActualApply && ctx.BoundaryData.Count == 0)
            {
                messages.Add(StringTable.bSy() + Path.Combine(outputDirectory, StringTable.bpk()));
            }
            else if (confirmActualApply)
            {
                messages.Add(StringTable.bSZ() + ctx.BoundaryPath);
            }
            else
            {
                messages.Add(StringTable.bSz());
            }

            return new EtdConformanceCorrectionResult(ctx, messages);
        }
    }
}

namespace GalriNor.App.Services.Survey
{
    /// <summary>
    /// Holds the calculator's context unchanged, together with its messages plus the one closing
    /// message.
    /// </summary>
    public sealed record EtdConformanceCorrectionResult(
        LdcCorrectionResolver Context,
        IReadOnlyList<string> Messages);
}
