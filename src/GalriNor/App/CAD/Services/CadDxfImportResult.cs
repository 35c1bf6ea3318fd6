/*
 * Holds the output of a DXF import as a plain settable object: the entities, block definitions,
 * layers, current drawing settings, view, grid and snap settings, sidecar status and an
 * ImportReport. Every member starts with a usable default, so a result that is never filled in
 * still describes one empty drawing.
 */
using System.Collections.Generic;
using CadImport;
using GalriNor.App.CAD.Entities;
using GalriNor.App.CAD.Models;

namespace GalriNor.App.CAD.Services
{
    public sealed class CadDxfImportResult
    {
        public string DrawingName { get; set; } = global::Localization.StringTable.ug();
        public string SourceFilePath { get; set; } = string.Empty;
        public List<ScEntity> Entities { get; set; } = [];
        public List<ScBlockDefinition> BlockDefinitions { get; set; } = [];
        /// <summary>
        /// Starts with a single layer marked current. Its name comes from the same call as
        /// CurrentLayer's default, so the two agree until one of them is replaced without the
        /// other.
        /// </summary>
        public List<CadLayer> Layers { get; set; } = [new CadLayer(global::Localization.StringTable.n(), global::Localization.StringTable.CHW(), global::Localization.StringTable.bHv(), 0f) { IsCurrent = true }];
        public string CurrentLayer { get; set; } = global::Localization.StringTable.n();
        public string CurrentColor { get; set; } = global::Localization.StringTable.bHx();
        public string CurrentLineType { get; set; } = global::Localization.StringTable.bHv();
        public float CurrentLineWeight { get; set; } = -1f;
        public float DefaultLineWeight { get; set; } = 0f;
        public bool LineWeightDisplayEnabled { get; set; } = false;
        public CadViewportDocument Viewport { get; set; } = new CadViewportDocument();
        public GridSettings GridSettings { get; set; } = new GridSettings();
        public OsnapSettings SnapSettings { get; set; } = new OsnapSettings();
        /// <summary>
        /// Stays null unless a sidecar is assigned. The Found, Loaded and LoadFailed flags are
        /// independent and all start false, so callers must set them consistently.
        /// </summary>
        public CadDxfSidecarDocument? Sidecar { get; set; }
        public string SidecarPath { get; set; } = string.Empty;
        public bool SidecarFound { get; set; } = false;
        public bool SidecarLoaded { get; set; } = false;
        public bool SidecarLoadFailed { get; set; } = false;
        public string SidecarLoadWarning { get; set; } = string.Empty;
        public string SidecarLoadErrorDetail { get; set; } = string.Empty;
        /// <summary>
        /// Starts as a fresh report, so diagnostics can be recorded without a null check unless a
        /// caller sets it to null.
        /// </summary>
        public ImportReport Diagnostics { get; set; } = new ImportReport();
    }
}
