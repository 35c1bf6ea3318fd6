/*
 * Defines plain data carriers: a mutable point with preset attribute defaults, an immutable
 * attribute record keyed by a code, a parse result pairing the points with error strings, and a
 * summary that bundles that parse result with warnings, block definitions, entities, counts, a
 * source file name and an extents overlay.
 */
using System;
using System.Collections.Generic;
using App.Validation;
using Localization;

namespace App.Validation
{
#nullable enable
    public sealed class TopoPoint
    {
        /// <summary>
        /// Text fields start as empty strings, not null, so readers need no null checks under the
        /// enabled nullable context.
        /// </summary>
        private string _pointNumber = string.Empty;
        private double _northing;
        private double _easting;
        private double _elevation;
        private string _description = string.Empty;
        /// <summary>
        /// Null means no sequence has been assigned; there is no default number.
        /// </summary>
        private System.Nullable<int> _sequence;
        /// <summary>
        /// These defaults are looked up from StringTable each time a point is constructed, so every
        /// new point starts with the same table values until they are assigned.
        /// </summary>
        private string _pointGroup = StringTable.BHB();
        private string _layer = StringTable.biZ();
        private string _type = StringTable.VW();
        private string _object = StringTable.bHv();
        /// <summary>
        /// New points are tinable unless a caller clears this.
        /// </summary>
        private bool _tinable = true;
        private string _color = StringTable.bHx();
        /// <summary>
        /// Starts false, and nothing in this class sets it.
        /// </summary>
        private bool _hasMapping;
        public string PointNumber { get { return _pointNumber; } set { _pointNumber = value; }}
        public double Northing { get { return _northing; } set { _northing = value; } }
        public double Easting { get { return _easting; } set { _easting = value; } }
        public double Elevation { get { return _elevation; } set { _elevation = value; } }
        public string Description { get { return _description; } set { _description = value; } }
        public int? Sequence { get { return _sequence; } set { _sequence = value; } }
        public string PointGroup { get { return _pointGroup; } set { _pointGroup = value; } }
        public string Layer { get { return _layer; } set { _layer = value; } }
        public string Type { get { return _type; } set { _type = value; } }
        public string Object { get { return _object; } set { _object = value; } }
        public bool Tinable { get { return _tinable; } set { _tinable = value; } }
        public string Color { get { return _color; } set { _color = value; } }
        public bool HasMapping { get { return _hasMapping; } set { _hasMapping = value; } }
    }
}
namespace App.Validation
{
#nullable enable
    /// <summary>
    /// Carries the same attributes that TopoPoint holds from Layer through Color, plus a Code
    /// string.
    /// </summary>
    public sealed record PointRecord(string Code, string Layer, string Type, string Object, bool Tinable, string Color);
}
namespace GalriNor.App.Services.Survey
{
#nullable enable
    public sealed record ImportTopoPointsParseResult(IReadOnlyList<TopoPoint> Points, IReadOnlyList<string> Errors);
}
namespace App.Validation
{
#nullable enable
    internal sealed record TopoImportSummary(GalriNor.App.Services.Survey.ImportTopoPointsParseResult Parse, IReadOnlyList<string> MappingWarnings, IReadOnlyList<GalriNor.App.CAD.Entities.ScBlockDefinition> Definitions, IReadOnlyList<GalriNor.App.CAD.Entities.ScEntity> Entities, int CreatedPoints, int LineworkCount, string SourceFileName, GalriNor.App.CAD.Models.ImportedPointsExtentsOverlay ImportedPointsOverlay)
    {
        /// <summary>
        /// Computed from Entities on each read, so a summary holding 3 entities reports 3
        /// regardless of CreatedPoints.
        /// </summary>
        public int CreatedEntityCount => Entities.Count;
    }
}
