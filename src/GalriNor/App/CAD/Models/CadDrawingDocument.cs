/*
 * Holds the whole state of one drawing as plain settable properties with no logic, each
 * initialized so that a newly constructed instance can be used without further setup. The defaults
 * agree with one another: the single seeded layer "0" is flagged current, and CurrentLayer names
 * "0" too. Nothing here keeps the Current* names in step with the Layers or TextStyles lists, so
 * whoever edits one must update the other.
 */
using System.Collections.Generic;

namespace GalriNor.App.CAD.Models
{
    // Container for an open drawing: entities + styles + viewport + snap/pt settings + round-trip sidecars.
    public sealed class CadDrawingDocument
    {
        /// <summary>
        /// Starts at DefaultFormatVersion (1); a const can be used in an initializer even though it
        /// is declared further down.
        /// </summary>
        public int FileFormatVersion { get; set; } = DefaultFormatVersion;
        public string DrawingName { get; set; } = "Drawing";
        public List<CadEntityDocument> Entities { get; set; } = new List<CadEntityDocument>();
        public List<CadBlockDefinitionDocument> BlockDefinitions { get; set; } = new List<CadBlockDefinitionDocument>();
        /// <summary>
        /// Seeded with layer "0" marked IsCurrent to match CurrentLayer's default; replacing the
        /// list or renaming the layer without changing CurrentLayer leaves the two out of step.
        /// </summary>
        public List<CadLayer> Layers { get; set; } = new List<CadLayer> { new CadLayer("0", "white", "Continuous", 0) { IsCurrent = true } };
        public List<CadTextStyle> TextStyles { get; set; } = new List<CadTextStyle>();
        public string CurrentTextStyle { get; set; } = "Standard";
        public string CurrentLayer { get; set; } = "0";
        public string CurrentColor { get; set; } = "byLayer";
        public string CurrentLineType { get; set; } = "Continuous";
        /// <summary>
        /// The -1 default is a separate value from DefaultLineWeight's 0 and equals the
        /// entity-level lineWeight default.
        /// </summary>
        public float CurrentLineWeight { get; set; } = -1f;
        public float DefaultLineWeight { get; set; } = 0f;
        public bool LineWeightDisplayEnabled { get; set; }
        public CadDrawingUnitsSettings DrawingUnits { get; set; } = new CadDrawingUnitsSettings();
        public CadPointDisplaySettings PointDisplaySettings { get; set; } = new CadPointDisplaySettings();
        public PointLabelSettings PointLabelSettings { get; set; } = new PointLabelSettings();
        public CadViewportDocument Viewport { get; set; } = new CadViewportDocument();
        public GridSettings GridSettings { get; set; } = new GridSettings();
        public OsnapSettings SnapSettings { get; set; } = new OsnapSettings();
        public CadXData XData { get; set; } = new CadXData();
        /// <summary>
        /// Starts with one entry taken from the localization string table rather than empty.
        /// </summary>
        public List<string> RegisteredApplications { get; set; } = new List<string> { global::Localization.StringTable.bLc() };
        public CadNodSidecarData NodEquivalentData { get; set; } = new CadNodSidecarData();
        public GalriNor.App.CAD.Sketching.SketchpadDocument Sketchpad { get; set; } = new GalriNor.App.CAD.Sketching.SketchpadDocument();
        /// <summary>
        /// Values are typed object, so any kind of value can be stored and nothing checks its
        /// shape.
        /// </summary>
        public Dictionary<string, object> ProjectMetadata { get; set; } = new Dictionary<string, object>();
        public const int DefaultFormatVersion = 1;
    }

    // Saved camera (zoom/pan).
    public sealed class CadViewportDocument
    {
        public float ZoomScale { get; set; } = 1f;
        /// <summary>
        /// Pan starts at (40, 40) at zoom 1, so a fresh view is offset from the origin.
        /// </summary>
        public float PanX { get; set; } = 40f;
        public float PanY { get; set; } = 40f;
    }
}
