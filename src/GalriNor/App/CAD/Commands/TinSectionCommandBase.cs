/*
 * Builds terrain cross-section drawings from TIN surfaces sampled along an alignment, and writes
 * the sampled profiles to JSON and CSV files next to the active drawing. Derived commands reach
 * ResolveSurfaces through BuildSections or BuildSectionGroups, which pair the dialog's surface
 * selections with surface entities and put the base surface first. CrossSectionService samples
 * each surface into SectionProfile objects, and DrawProfileEntities turns each group of profiles
 * into a grid, profile polylines and labels. ExportVolumeSectionData then writes a project JSON,
 * an editable copy, a CSV and, when sidecar data exists, a summary record. The dialog options,
 * drawing path and sidecar data are fixed in the constructor and read by every step.
 */
using System.Globalization;
using System.Text.Json;
using App.Validation;
using CadImport;
using Collections;
using Localization;
using Subdivision;
using GalriNor.App.CAD.Entities;
using GalriNor.App.CAD.Models;
using GalriNor.App.Models.Survey;
using GalriNor.App.Services.Terrain;

namespace GalriNor.App.CAD.Commands;

public abstract class TinSectionCommandBase : TinCommandBase
{
    private const string IdpkName = "TIN_Sections";
    private const string XsectLinesSubdirName = "Xsection_Lines";
    private const string AlignmentAppName = "TinSectionAlignment";

    /// <summary>
    /// One options instance serves both the exported project JSON and the alignment points stored
    /// in the sidecar. TryLoadTinSectionAlignmentFromSidecar reads the points back with these same
    /// options, so writing and reading stay consistent.
    /// </summary>
    private static readonly JsonSerializerOptions TinJsonOptions = new()
    {
        WriteIndented = true
    };

    private readonly TinSectionDialogResult _options;
    private readonly string? _activeDrawingPath;
    private readonly CadNodSidecarData? _nodSidecarData;
    /// <summary>
    /// A single service instance per command, shared by the single-section path (BuildSections) and
    /// the multi-station path (BuildSectionGroups).
    /// </summary>
    private readonly CrossSectionService _crossSectionService = new();

    protected TinSectionCommandBase(
        CadDrawing drawing,
        CommandHistory commandLine,
        string commandInput,
        TinSectionDialogResult options,
        string? activeDrawingPath = null,
        CadNodSidecarData? nodSidecarData = null)
        : base(drawing, commandLine, commandInput, CadToolKind.Unpin)
    {
        _options = options;
        _activeDrawingPath = activeDrawingPath;
        _nodSidecarData = nodSidecarData;
    }

    protected TinSectionDialogResult Options => _options;

    protected string? ActiveDrawingPath => _activeDrawingPath;

    protected CadNodSidecarData? NodSidecarData => _nodSidecarData;

    /// <summary>
    /// Fills surfaces with (selection, entity) pairs, base first, and returns false after recording
    /// a message when no base surface could be matched. Callers depend on surfaces[0] being a base
    /// selection whenever this returns true.
    /// </summary>
    protected bool ResolveSurfaces(out List<(TinSectionSurfaceSelection Selection, ScTinSurface Surface)> surfaces)
    {
        surfaces = new List<(TinSectionSurfaceSelection Selection, ScTinSurface Surface)>();
        // Only selections flagged as base or shown take part, so hidden non-base surfaces never
        // produce profiles.
        foreach (var selection in _options.Surfaces.Where(s => s.IsBase || s.Show))
        {
            // A selection matches by entity Id or, failing that, by a case-insensitive handle
            // comparison, and the first matching surface wins. Selections with no matching entity
            // are dropped without a message.
            var surface = Engine.Entities
                .OfType<ScTinSurface>()
                .FirstOrDefault(s =>
                    s.Id == selection.SurfaceEntityId ||
                    s.EnsureHandle().Equals(selection.ObjectHandle, StringComparison.OrdinalIgnoreCase));
            if (surface is not null)
            {
                surfaces.Add((selection, surface));
            }
        }

        // OrderByDescending is a stable sort, so the base selections move to the front and all
        // other selections keep their dialog order. If several selections are marked base, the
        // first of them in dialog order becomes surfaces[0].
        surfaces = surfaces
            .OrderByDescending(item => item.Selection.IsBase)
            .ToList();
        // The check fails when shown surfaces matched but none is a base, so overlays are never
        // drawn on their own.
        if (surfaces.Count == 0 || surfaces.All(item => !item.Selection.IsBase))
        {
            CommandLine.Record(StringTable.Text29187());
            return false;
        }

        return true;
    }

    /// <summary>
    /// Returns the number of drawn entities, or 0 when no surfaces resolve or no profile has
    /// points. In profile-grid mode the sample interval is fixed at 1 and the profile exaggeration
    /// is used; otherwise the dialog's single-sample interval and regular exaggeration apply.
    /// </summary>
    protected int BuildSections(
        IReadOnlyList<TinPoint> alignmentPoints,
        string title,
        bool useProfileGridSpacing)
    {
        if (!ResolveSurfaces(out var surfaces))
        {
            return 0;
        }

        var interval = useProfileGridSpacing ? 1d : Convert.ToDouble(_options.SingleSampleInterval, CultureInfo.InvariantCulture);
        var verticalExaggeration = useProfileGridSpacing
            ? Convert.ToDouble(_options.ProfileVerticalExaggeration, CultureInfo.InvariantCulture)
            : Convert.ToDouble(_options.VerticalExaggeration, CultureInfo.InvariantCulture);
        var profiles = new List<(TinSectionSurfaceSelection Selection, SectionProfile Profile)>();
        // Outside profile-grid mode the name ends with the current local time, formatted with the
        // current culture, so repeated runs get distinct names.
        var sectionName = useProfileGridSpacing
            ? StringTable.Text29188()
            : StringTable.SectionNamePrefix() + DateTime.Now.ToString();
        foreach (var item in surfaces)
        {
            // More than two points are sampled as a polyline; two points (or one) give a straight
            // profile from the first point to the last. The list must hold at least one point,
            // because indexing an empty list throws.
            var profile = alignmentPoints.Count > 2
                ? _crossSectionService.BuildPolylineProfile(item.Surface.Surface, alignmentPoints, interval, verticalExaggeration, sectionName)
                : _crossSectionService.BuildStraightProfile(item.Surface.Surface, alignmentPoints[0], alignmentPoints[^1], interval, verticalExaggeration, sectionName);
            // Surfaces whose sample has no points are skipped. If the base is skipped, the first
            // overlay with points becomes profiles[0], which then sets the grid origin and is
            // exported as the base profile.
            if (profile.Points.Count <= 0)
            {
                continue;
            }

            profile.SurfaceName = item.Selection.SurfaceName;
            profiles.Add((item.Selection, profile));
        }

        if (profiles.Count <= 0)
        {
            CommandLine.Record(StringTable.Text29189());
            return 0;
        }

        // Index 0 is used, so the grid lands in the first slot to the right of the surfaces (see
        // GetNextGridOrigin).
        var gridOrigin = GetNextGridOrigin(profiles[0].Profile.StartPoint);
        var entityCount = DrawProfileEntities(profiles, gridOrigin, title, useProfileGridSpacing);
        // All surfaces of this one section are exported together as a single section record, and
        // the output files are replaced on each run.
        ExportVolumeSectionData([CreateVolumeSectionProfileData(profiles)]);
        // The reported count is the number of points in the first profile only.
        CommandLine.Record(useProfileGridSpacing
            ? $"{StringTable.Text29191()}{profiles[0].Profile.Points.Count}{StringTable.PointsSuffix()}"
            : $"{StringTable.Text29190()}{profiles[0].Profile.Points.Count}{StringTable.PointsSuffix()}");
        return entityCount;
    }

    /// <summary>
    /// Draws the alignment as a flat line at Z 0, on a layer and with an XData role that depend on
    /// isOverlay. The line is added as one undoable action.
    /// </summary>
    protected void DrawSectionLine(TinPoint start, TinPoint end, bool isOverlay = false)
    {
        var layerName = isOverlay ? StringTable.Text29193() : StringTable.Text29192();
        Engine.Layers.Add(new CadLayer(layerName, StringTable.OverlayProfileColor(), StringTable.ByLayerLineStyle(), -1));
        var alignment = new ScLine(
            new ScPoint(start.X, start.Y, 0),
            new ScPoint(end.X, end.Y, 0),
            layerName,
            StringTable.ByLayerColor(),
            StringTable.ByLayerLineStyle(),
            -1);
        alignment.SetXData(CreateAppXData(isOverlay ? StringTable.Text29195() : StringTable.Text29194()));
        Engine.AddEntitiesWithUndo([alignment], isOverlay ? StringTable.Text29197() : StringTable.Text29196());
    }

    /// <summary>
    /// Turns a picked line or polyline into plan points using the precise coordinates, with Z
    /// always 0. Any other entity type gives an empty list, so callers should check IsSectionEntity
    /// first.
    /// </summary>
    protected List<TinPoint> GetSectionPoints(ScEntity entity)
    {
        if (entity is ScLine line)
        {
            return
            [
                new TinPoint(line.Start.PreciseX, line.Start.PreciseY, 0),
                new TinPoint(line.End.PreciseX, line.End.PreciseY, 0)
            ];
        }

        if (entity is ScPolyline polyline)
        {
            return polyline.Vertices
                .Select(vertex => new TinPoint(vertex.PreciseX, vertex.PreciseY, 0))
                .ToList();
        }

        return [];
    }

    /// <summary>
    /// Any line qualifies. A polyline needs at least two vertices; a null vertex list makes the
    /// lifted comparison false, so it is rejected, and a null entity matches neither pattern.
    /// </summary>
    protected static bool IsSectionEntity(ScEntity? entity)
    {
        return entity is ScLine ||
               entity is ScPolyline polyline && polyline.Vertices?.Count >= 2;
    }

    /// <summary>
    /// Draws one grid per station group and exports all groups once at the end. The plan section
    /// line added for each group is not included in the returned entity count.
    /// </summary>
    protected int CreateManySectionDrawings(IReadOnlyList<TinPoint> alignmentPoints)
    {
        var generated = BuildSectionGroups(alignmentPoints);
        if (generated.Count == 0)
        {
            return 0;
        }

        var entityCount = 0;
        var generatedVolumeSections = new List<VolumeSectionProfileData>();
        foreach (var profiles in generated)
        {
            var firstProfile = profiles[0].Profile;
            DrawSectionLine(firstProfile.StartPoint, firstProfile.EndPoint, true);
            // generatedVolumeSections.Count doubles as the section index, so each successive grid
            // is shifted a further 250 units to the right.
            var gridOrigin = GetNextGridOrigin(firstProfile.StartPoint, generatedVolumeSections.Count);
            var title = StringTable.StationTitlePrefix() + firstProfile.StationNumber.ToString();
            entityCount += DrawProfileEntities(profiles, gridOrigin, title, false);
            generatedVolumeSections.Add(CreateVolumeSectionProfileData(profiles));
        }

        ExportVolumeSectionData(generatedVolumeSections);
        CommandLine.Record($"{StringTable.Text29198()}{generated.Count}{StringTable.Text29199()}");
        return entityCount;
    }

    /// <summary>
    /// Samples every resolved surface with the same station interval, section length, sample
    /// interval and exaggeration, then groups the profiles per base station. Each group starts with
    /// the base profile, followed by any overlays found at that station.
    /// </summary>
    protected List<List<(TinSectionSurfaceSelection Selection, SectionProfile Profile)>> BuildSectionGroups(
        IReadOnlyList<TinPoint> alignmentPoints)
    {
        if (!ResolveSurfaces(out var surfaces))
        {
            return new List<List<(TinSectionSurfaceSelection Selection, SectionProfile Profile)>>();
        }

        var stationInterval = Convert.ToDouble(_options.StationInterval, CultureInfo.InvariantCulture);
        var sectionLength = Convert.ToDouble(_options.SectionLength, CultureInfo.InvariantCulture);
        var sampleInterval = Convert.ToDouble(_options.MultiSampleInterval, CultureInfo.InvariantCulture);
        var verticalExaggeration = Convert.ToDouble(_options.VerticalExaggeration, CultureInfo.InvariantCulture);
        // Keyed by SurfaceEntityId, so two selections with the same id share one entry and the
        // later one overwrites the earlier.
        var profilesBySurface = new Dictionary<Guid, List<SectionProfile>>();
        foreach (var item in surfaces)
        {
            profilesBySurface[item.Selection.SurfaceEntityId] = _crossSectionService.BuildCrossSections(
                item.Surface.Surface,
                alignmentPoints,
                stationInterval,
                sectionLength,
                sampleInterval,
                verticalExaggeration);
        }

        // Stations come only from the base surface. If the base yields no sections, nothing is
        // produced even when the overlays have profiles.
        var baseProfiles = profilesBySurface[surfaces[0].Selection.SurfaceEntityId];
        if (baseProfiles.Count == 0)
        {
            CommandLine.Record(StringTable.Text29200());
            return new List<List<(TinSectionSurfaceSelection Selection, SectionProfile Profile)>>();
        }

        var generated = new List<List<(TinSectionSurfaceSelection Selection, SectionProfile Profile)>>();
        foreach (var baseProfile in baseProfiles)
        {
            var section = new List<(TinSectionSurfaceSelection Selection, SectionProfile Profile)>
            {
                (surfaces[0].Selection, baseProfile)
            };
            foreach (var item in surfaces.Skip(1))
            {
                // Overlays are matched to the base station within 0.001. For example, a base at
                // 20.0 matches an overlay at 20.0004 but not one at 20.002. An overlay with no
                // match is left out, so groups can hold fewer profiles than there are surfaces.
                var overlay = profilesBySurface[item.Selection.SurfaceEntityId]
                    .FirstOrDefault(profile => Math.Abs(profile.StationNumber - baseProfile.StationNumber) < 0.001);
                if (overlay is not null)
                {
                    // The matched overlay is changed in place to take the base's name, station and
                    // exaggeration. This makes drawing and export treat the group as one section
                    // at one station.
                    overlay.SectionName = baseProfile.SectionName;
                    overlay.StationNumber = baseProfile.StationNumber;
                    overlay.VerticalExaggeration = baseProfile.VerticalExaggeration;
                    section.Add((item.Selection, overlay));
                }
            }

            generated.Add(section);
        }

        return generated;
    }

    /// <summary>
    /// Only exports the data of the given groups and draws nothing. An empty list writes no files.
    /// </summary>
    protected void CreateManySectionDrawingsInGrid(
        IReadOnlyList<List<(TinSectionSurfaceSelection Selection, SectionProfile Profile)>> generated)
    {
        if (generated.Count == 0)
        {
            return;
        }

        ExportVolumeSectionData([.. generated.Select(CreateVolumeSectionProfileData)]);
    }

    /// <summary>
    /// Lays out the groups five per row, going right and then down, with the same spacing on both
    /// axes. The results are exported, and a summary with the entity count is recorded.
    /// </summary>
    protected void PlaceGeneratedGrid(
        IReadOnlyList<List<(TinSectionSurfaceSelection Selection, SectionProfile Profile)>> generated,
        TinPoint gridOrigin)
    {
        if (generated.Count == 0)
        {
            CommandLine.Record(StringTable.Text29201());
            return;
        }

        var maxDepth = generated
            .Select(section => section[0].Profile.TotalLength)
            .DefaultIfEmpty(0)
            .Max();
        // The spacing comes from text height and the longest base profile. For example, text
        // height 2.5 and a longest base of 60 give 2.5*8+60 = 80, and the spacing is then 80 +
        // max(16, 20) = 100. Group 7 then sits at column 2, row 1, offset (200, -100) from
        // gridOrigin.
        var labelTextHeight = new CrossSectionConfigStore().Load().SafeTextHeight * 8 + maxDepth;
        var spacing = labelTextHeight + Math.Max(labelTextHeight * 0.2, 20);
        var entityCount = 0;
        var generatedVolumeSections = new List<VolumeSectionProfileData>();
        for (var i = 0; i < generated.Count; i++)
        {
            var column = i % 5;
            var row = i / 5;
            var plotOrigin = gridOrigin.Translate(column * spacing, -(row * spacing));
            var profiles = generated[i];
            var firstProfile = profiles[0].Profile;
            var title = StringTable.StationTitlePrefix() + firstProfile.StationNumber.ToString();
            entityCount += DrawProfileEntities(profiles, plotOrigin, title, false);
            generatedVolumeSections.Add(CreateVolumeSectionProfileData(generated[i]));
        }

        ExportVolumeSectionData(generatedVolumeSections);
        CommandLine.Record($"{StringTable.OverlayGridMessagePrefix()}{generated.Count}{StringTable.Text29202()}{entityCount}{StringTable.Text29203()}{(entityCount == 1 ? StringTable.EntityWord() : StringTable.EntitiesWord())}{StringTable.OverlayGridMessageSuffix()}");
    }

    /// <summary>
    /// The first entry of the group becomes the base profile (flag true). Each later entry becomes
    /// an overlay (flag false) that holds a reference back to the section. The list must not be
    /// empty.
    /// </summary>
    private VolumeSectionProfileData CreateVolumeSectionProfileData(
        IReadOnlyList<(TinSectionSurfaceSelection Selection, SectionProfile Profile)> profiles)
    {
        var first = profiles[0];
        var firstSelection = first.Selection;
        var firstProfile = first.Profile;
        var section = VolumeSectionProfileData.CreateFrom(
            new VolumeSectionProfileData
            {
                StationNumber = firstProfile.StationNumber,
                SectionName = firstProfile.SectionName,
                StartPoint = new VolumePoint3DData(firstProfile.StartPoint),
                EndPoint = new VolumePoint3DData(firstProfile.EndPoint),
                TotalLength = firstProfile.TotalLength,
                VerticalExaggeration = firstProfile.VerticalExaggeration
            },
            firstProfile,
            CreateVolumeSurfaceSelection(firstSelection),
            true);

        foreach (var item in profiles.Skip(1))
        {
            var selection = item.Selection;
            var profile = item.Profile;
            section.OverlayProfiles.Add(
                VolumeTinProfileData.FromSectionProfile(
                    profile,
                    CreateVolumeSurfaceSelection(selection),
                    false,
                    section));
        }

        return section;
    }

    /// <summary>
    /// Looks up the surface the same way ResolveSurfaces does, but with First, which throws when no
    /// surface matches. Every selection passed in must therefore still exist in the drawing.
    /// </summary>
    private VolumeSurfaceSelection CreateVolumeSurfaceSelection(TinSectionSurfaceSelection selection)
    {
        var surface = Engine.Entities.OfType<ScTinSurface>()
            .First(s =>
                s.Id == selection.SurfaceEntityId ||
                s.EnsureHandle().Equals(selection.ObjectHandle, StringComparison.OrdinalIgnoreCase));

        return new VolumeSurfaceSelection(
            surface.Id,
            selection.SurfaceName,
            selection.Layer,
            selection.DisplayColor,
            selection.LineStyle,
            surface)
        {
            Include = selection.Show || selection.IsBase,
            IsBase = selection.IsBase,
            ObjectHandle = selection.ObjectHandle
        };
    }

    /// <summary>
    /// Writes nothing when there are no sections. It also writes nothing, apart from recording a
    /// message, when no drawing directory can be derived. Otherwise it writes the project JSON, an
    /// identical editable copy and the CSV, replacing any existing files, and then the sidecar
    /// summary.
    /// </summary>
    private void ExportVolumeSectionData(IReadOnlyList<VolumeSectionProfileData> sections)
    {
        if (sections.Count == 0)
        {
            return;
        }

        var directory = ResolveIdpkDirectory();
        if (string.IsNullOrWhiteSpace(directory))
        {
            CommandLine.Record(StringTable.Text29204());
            return;
        }

        // Every dialog selection is converted here, including hidden ones. Each of them must
        // therefore match a surface in the drawing (see CreateVolumeSurfaceSelection).
        var surfaceSelections = _options.Surfaces
            .Select(CreateVolumeSurfaceSelection)
            .ToList();
        // The first base selection is used; without one, the first selection of any kind is used.
        var baseSurface = surfaceSelections.FirstOrDefault(s => s.IsBase) ?? surfaceSelections.FirstOrDefault();
        var surfaceInfo = surfaceSelections
            .Where(s => !s.IsBase && s.Include)
            .ToList();
        var project = new VolumeCrossSectionProject
        {
            DrawingName = Path.GetFileName(_activeDrawingPath) ?? StringTable.DefaultTinName(),
            AlignmentName = StringTable.Text29205(),
            GeneratedDate = DateTime.Now,
            BaseTINMesh = baseSurface is null
                ? null
                : VolumeTinMeshInfo.FromSelection(baseSurface),
            OverlayTINMeshes = surfaceInfo
                .Select(VolumeTinMeshInfo.FromSelection)
                .ToList(),
            Sections = sections.ToList(),
            SurfaceSelections = surfaceSelections
                .Select(VolumeSurfaceSelectionData.FromSelection)
                .ToList()
        };

        var jsonPath = Path.Combine(directory, StringTable.CrossSectionVolumeJsonFileName());
        var json = JsonSerializer.Serialize(project, TinJsonOptions);
        File.WriteAllText(jsonPath, json);
        // The editable copy is named from the drawing file name without its extension, a fixed
        // middle text, the sanitized alignment name and a JSON extension. Its content matches
        // jsonPath exactly.
        var editableJsonPath = Path.Combine(directory, $"{Path.GetFileNameWithoutExtension(_activeDrawingPath) ?? StringTable.DefaultTinName()}{StringTable.Text29206()}{SanitizeFileName(project.AlignmentName)}{StringTable.JsonExtension()}");
        File.WriteAllText(editableJsonPath, json);
        var csvPath = Path.Combine(directory, StringTable.Text29207());
        WriteVolumeSectionCsv(csvPath, sections);
        PersistCrossSectionVolumeSidecar(project, jsonPath, editableJsonPath, csvPath);

        CommandLine.Record(StringTable.Text29208() + jsonPath);
    }

    /// <summary>
    /// Skipped when no sidecar data was supplied. The keys are compared case-insensitively. The
    /// generated date uses invariant culture, while the update timestamp uses the current culture's
    /// default format.
    /// </summary>
    private void PersistCrossSectionVolumeSidecar(
        VolumeCrossSectionProject project,
        string jsonPath,
        string editableJsonPath,
        string csvPath)
    {
        if (_nodSidecarData is null)
        {
            return;
        }

        var crossSectionKey = StringTable.Text29209();
        var values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            [StringTable.DrawingKey()] = project.DrawingName ?? string.Empty,
            [StringTable.Text29210()] = project.AlignmentName ?? string.Empty,
            [StringTable.Text29211()] = project.GeneratedDate.ToString(CultureInfo.InvariantCulture),
            [StringTable.Text29212()] = project.BaseTINMesh?.TINName ?? string.Empty,
            [StringTable.Text29213()] = project.Sections.Count.ToString(CultureInfo.InvariantCulture),
            [StringTable.LookupString23877()] = jsonPath,
            [StringTable.Text29214()] = editableJsonPath,
            [StringTable.Text29215()] = csvPath,
            [StringTable.UpdatedUtcKey()] = DateTimeOffset.UtcNow.ToString()
        };

        SidecarStore.StoreValueSet(_nodSidecarData, crossSectionKey, values, false);
    }

    /// <summary>
    /// Writes a header, then one row per profile point. Within each station the base rows come
    /// before the overlay rows. StreamWriter created from a path replaces any existing file.
    /// </summary>
    private static void WriteVolumeSectionCsv(string path, IReadOnlyList<VolumeSectionProfileData> sections)
    {
        using var writer = new StreamWriter(path);
        writer.WriteLine(StringTable.VolumeSectionCsvHeader());
        foreach (var section in sections)
        {
            if (section.BaseProfile is not null)
            {
                WriteProfileCsv(writer, section.StationNumber, section.BaseProfile);
            }

            foreach (var overlay in section.OverlayProfiles)
            {
                WriteProfileCsv(writer, section.StationNumber, overlay);
            }
        }
    }

    private static void WriteProfileCsv(StreamWriter writer, double station, VolumeTinProfileData profile)
    {
        foreach (var point in profile.Points)
        {
            // Points without a 3D location get a new VolumePoint3DData with only Z set to the
            // elevation, so X and Y keep that type's defaults.
            var point3D = point.Location3D ?? new VolumePoint3DData { Z = point.Elevation };
            // All numbers are written with invariant culture, so decimals use a dot and never
            // clash with the comma separator. Only the surface name can contain text that needs
            // escaping.
            writer.WriteLine(string.Join(
                ',',
                station.ToString(CultureInfo.InvariantCulture),
                EscapeCsv(profile.SurfaceName ?? profile.TINName ?? string.Empty),
                point.Distance.ToString(CultureInfo.InvariantCulture),
                point.Offset.ToString(CultureInfo.InvariantCulture),
                point.Elevation.ToString(CultureInfo.InvariantCulture),
                point3D.X.ToString(CultureInfo.InvariantCulture),
                point3D.Y.ToString(CultureInfo.InvariantCulture),
                point3D.Z.ToString(CultureInfo.InvariantCulture)));
        }
    }

    /// <summary>
    /// Values without a comma, quote, CR or LF are returned unchanged. Other values are wrapped in
    /// StringTable.Quote, with each embedded Quote replaced by DoubleQuote.
    /// </summary>
    private static string EscapeCsv(string value)
    {
        if (!value.Contains(',') && !value.Contains('"') && !value.Contains('\n') && !value.Contains('\r'))
        {
            return value;
        }

        return StringTable.Quote() + value.Replace(StringTable.Quote(),
            StringTable.DoubleQuote(), StringComparison.Ordinal) + StringTable.Quote();
    }

    /// <summary>
    /// Returns the folder of the active drawing, resolving a relative path against the current
    /// working directory. It returns null when there is no path or when the path is a root with no
    /// parent directory.
    /// </summary>
    private string? ResolveIdpkDirectory()
    {
        if (string.IsNullOrWhiteSpace(_activeDrawingPath))
        {
            return null;
        }

        var activeDrawingDirectory = Path.GetDirectoryName(Path.GetFullPath(_activeDrawingPath));
        if (!string.IsNullOrWhiteSpace(activeDrawingDirectory))
        {
            return activeDrawingDirectory;
        }

        return null;
    }

    /// <summary>
    /// Horizontal distance is drawn at a scale of 1 and elevation is scaled by the exaggeration
    /// from a base at the lowest elevation: x = start.X + distance and y = start.Y + (elevation -
    /// min) * VE. For example, with elevations 100 to 112 and VE 5, the frame is 60 high and a
    /// point at 106 sits 30 above the start. Returns the number of entities added, including grid
    /// lines and labels.
    /// </summary>
    protected int DrawProfileEntities(
        IReadOnlyList<(TinSectionSurfaceSelection Selection, SectionProfile Profile)> profiles,
        TinPoint startPoint,
        string title,
        bool isOverlay)
    {
        if (profiles.Count == 0)
        {
            return 0;
        }

        var firstProfile = profiles[0].Profile;
        var config = new CrossSectionConfigStore().Load();
        // The width comes from the largest distance in any profile, and the elevation range from
        // the points of all profiles, so overlays always fit inside the frame.
        var maxDistance = profiles.Max(item => item.Profile.Points.Count != 0
            ? item.Profile.Points.Max(point => point.Distance)
            : 0);
        var minElevation = profiles.SelectMany(item => item.Profile.Points).Select(point => point.Elevation).DefaultIfEmpty(0).Min();
        var maxElevation = profiles.SelectMany(item => item.Profile.Points).Select(point => point.Elevation).DefaultIfEmpty(0).Max();
        // The exaggeration is taken only from the first profile. It is floored at 0.001, and the
        // frame height is floored at 1 so a flat profile still gets a visible frame.
        var verticalExaggeration = Math.Max(firstProfile.VerticalExaggeration, 0.001);
        var verticalHeight = Math.Max((maxElevation - minElevation) * verticalExaggeration, 1);
        // The layer names come from the first surface's sanitized name, so every profile in the
        // group shares one profile layer and one grid layer.
        var baseSlug = SanitizeFileName(profiles[0].Selection.SurfaceName);
        var profileLayerName = $"{baseSlug}{StringTable.Text29216()}";
        var gridLayerName = $"{baseSlug}{StringTable.Text29217()}";
        Engine.Layers.Add(new CadLayer(profileLayerName, StringTable.BaseProfileColor(), StringTable.ByLayerLineStyle(), -1));
        Engine.Layers.Add(new CadLayer(gridLayerName, StringTable.GridLayerColor(), StringTable.ByLayerLineStyle(), -1));

        var entities = new List<ScEntity>();
        entities.Add(new ScPolyline(
            new[]
            {
                new ScPoint(startPoint.X, startPoint.Y, 0),
                new ScPoint(startPoint.X + maxDistance, startPoint.Y, 0),
                new ScPoint(startPoint.X + maxDistance, startPoint.Y + verticalHeight, 0),
                new ScPoint(startPoint.X, startPoint.Y + verticalHeight, 0)
            },
            gridLayerName,
            StringTable.ByLayerColor(),
            StringTable.ByLayerLineStyle(),
            -1,
            true,
            0f,
            null,
            null));

        var horizontalSpacing = config.SafeHorizontalGridSpacing;
        // Vertical grid lines run every horizontal spacing from distance 0 up to maxDistance.
        for (double x = 0; x <= maxDistance; x += horizontalSpacing)
        {
            entities.Add(new ScLine(
                new ScPoint(startPoint.X + x, startPoint.Y, 0),
                new ScPoint(startPoint.X + x, startPoint.Y + verticalHeight, 0),
                gridLayerName,
                StringTable.ByLayerColor(),
                StringTable.ByLayerLineStyle(),
                -1));
        }

        var verticalSpacing = config.SafeVerticalGridSpacing;
        // Horizontal grid lines start at the first multiple of the spacing at or above the minimum
        // elevation. For example, a minimum of 101.3 with spacing 5 gives lines at 105, 110, and
        // so on up to the maximum.
        for (var elevation = Math.Ceiling(minElevation / verticalSpacing) * verticalSpacing;
             elevation <= maxElevation;
             elevation += verticalSpacing)
        {
            var y = startPoint.Y + ((elevation - minElevation) * verticalExaggeration);
            entities.Add(new ScLine(
                new ScPoint(startPoint.X, y, 0),
                new ScPoint(startPoint.X + maxDistance, y, 0),
                gridLayerName,
                StringTable.ByLayerColor(),
                StringTable.ByLayerLineStyle(),
                -1));
        }

        foreach (var item in profiles)
        {
            var points = item.Profile.Points
                .Select(point => new ScPoint(
                    startPoint.X + point.Distance,
                    startPoint.Y + ((point.Elevation - minElevation) * verticalExaggeration),
                    0))
                .ToList();

            // Profiles with fewer than two plotted points cannot form a polyline and are skipped,
            // although they still count toward the extents.
            if (points.Count < 2)
            {
                continue;
            }

            var color = NormalizeDrawingColor(item.Selection.DisplayColor, item.Selection.IsBase);
            var profilePolyline = new ScPolyline(
                points,
                profileLayerName,
                color,
                item.Selection.LineStyle,
                -1,
                false,
                0f,
                null,
                null);
            // Each profile polyline carries its own XData with the surface name, so the generic
            // role tag assigned later does not replace it.
            profilePolyline.SetXData(CreateAppXData(StringTable.Text29218() + item.Selection.SurfaceName));
            entities.Add(profilePolyline);
        }

        var titlePrefix = config.SectionTitle;
        // In overlay mode the title is a fixed prefix plus the first surface's name, and the title
        // argument is ignored. Otherwise the configured prefix is joined to the title when it is
        // not blank.
        var titleText = isOverlay
            ? StringTable.Text29219() + profiles[0].Selection.SurfaceName
            : string.IsNullOrWhiteSpace(titlePrefix)
                ? title
                : titlePrefix + StringTable.TitleSeparator() + title;

        entities.Add(new ScDText(
            new ScPoint(startPoint.X + maxDistance / 2, startPoint.Y + verticalHeight + 10, 0),
            titleText,
            config.SafeTextHeight * 1.2f,
            profileLayerName,
            StringTable.ByLayerColor(),
            StringTable.ByLayerLineStyle(),
            -1,
            null));
        entities.Add(new ScDText(
            new ScPoint(startPoint.X, startPoint.Y - 8, 0),
            string.IsNullOrWhiteSpace(config.DistanceTitle) ? StringTable.LoadString18308() : config.DistanceTitle,
            config.SafeTextHeight,
            profileLayerName,
            StringTable.ByLayerColor(),
            StringTable.ByLayerLineStyle(),
            -1,
            null));
        entities.Add(new ScDText(
            new ScPoint(startPoint.X - 20, startPoint.Y + verticalHeight / 2, 0),
            string.IsNullOrWhiteSpace(config.ElevationTitle) ? StringTable.LoadString18309() : config.ElevationTitle,
            config.SafeTextHeight,
            profileLayerName,
            StringTable.ByLayerColor(),
            StringTable.ByLayerLineStyle(),
            -1,
            null));

        var distanceDecimals = Math.Clamp(config.DistanceDecimalPlaces, 0, 8);
        var elevationDecimals = Math.Clamp(config.ElevationDecimalPlaces, 0, 8);
        // Distance labels go on the profile layer and elevation labels on the grid layer,
        // following the parameter order of AddDistanceLabels.
        AddDistanceLabels(entities, startPoint, profileLayerName, gridLayerName, maxDistance, minElevation, maxElevation, verticalExaggeration, config, config.SafeTextHeight, distanceDecimals, elevationDecimals);

        // Entities still without XData (frame, grid, titles, labels) get a generic role tag. The
        // profile polylines keep the tag set above.
        foreach (var entity in entities)
        {
            if (entity.XData.Items.Count == 0)
            {
                entity.SetXData(CreateAppXData(isOverlay ? StringTable.Text29221() : StringTable.Text29220()));
            }
        }

        Engine.AddEntitiesWithUndo(entities, isOverlay ? StringTable.Text29223() : StringTable.Text29222());
        return entities.Count;
    }

    /// <summary>
    /// Distance labels run from 0 up to maxDistance, 2.5 text heights below the frame. Elevation
    /// labels are placed at multiples of the label interval, 10 text heights to the left, using the
    /// same y formula as the grid lines. The 1e-9 tolerance keeps a last label whose sum lands just
    /// past the limit because of floating-point rounding.
    /// </summary>
    private static void AddDistanceLabels(
        List<ScEntity> entities,
        TinPoint startPoint,
        string distanceLayerName,
        string elevationLayerName,
        double maxDistance,
        double minElevation,
        double maxElevation,
        double verticalExaggeration,
        CrossSectionConfig config,
        float textHeight,
        int distanceDecimals,
        int elevationDecimals)
    {
        for (var distance = 0d; distance <= maxDistance + 1e-9; distance += config.SafeDistanceLabelInterval)
        {
            entities.Add(new ScDText(
                new ScPoint(startPoint.X + distance, startPoint.Y - textHeight * 2.5, 0),
                distance.ToString(CultureInfo.InvariantCulture),
                textHeight,
                distanceLayerName,
                StringTable.ByLayerColor(),
                StringTable.ByLayerLineStyle(),
                -1,
                null));
        }

        var elevationSpacing = config.SafeElevationLabelInterval;
        for (var elevation = Math.Ceiling(minElevation / elevationSpacing) * elevationSpacing;
             elevation <= maxElevation + 1e-9;
             elevation += elevationSpacing)
        {
            var y = startPoint.Y + ((elevation - minElevation) * verticalExaggeration);
            entities.Add(new ScDText(
                new ScPoint(startPoint.X - textHeight * 10, y, 0),
                elevation.ToString(CultureInfo.InvariantCulture),
                textHeight, elevationLayerName, StringTable.ByLayerColor(), StringTable.ByLayerLineStyle(), -1, null));
        }
    }

    /// <summary>
    /// When surfaces exist, the grid is placed 50 units to the right of the rightmost surface
    /// vertex plus 250 per section index, and 100 units below the lowest vertex. For example, maxX
    /// 1000, minY 500 and index 2 give (1550, 400). The alignment start is used only when the
    /// drawing has no surfaces.
    /// </summary>
    private TinPoint GetNextGridOrigin(TinPoint firstAlignmentStart, int sectionIndex = 0)
    {
        var surfaces = Engine.Entities.OfType<ScTinSurface>().ToList();
        if (surfaces.Count == 0)
        {
            return new TinPoint(firstAlignmentStart.X + sectionIndex * 250, firstAlignmentStart.Y - 100, 0);
        }

        var maxX = surfaces.SelectMany(surface => surface.Surface.Vertices).Max(vertex => vertex.X);
        var minY = surfaces.SelectMany(surface => surface.Surface.Vertices).Min(vertex => vertex.Y);
        return new TinPoint(maxX + 50 + sectionIndex * 250, minY - 100, 0);
    }

    /// <summary>
    /// Tags an entity with three string items under one application name: the role, a fixed text,
    /// and a prefixed UTC timestamp in the current culture's format.
    /// </summary>
    private static CadXData CreateAppXData(string role)
    {
        return new CadXData
        {
            ApplicationName = StringTable.SectionXDataAppName(),
            Items =
            [
                CadXDataItem.FromString(role),
                CadXDataItem.FromString(StringTable.Text29224()),
                CadXDataItem.FromString($"{StringTable.Text29118()}{DateTimeOffset.UtcNow.ToString()}")
            ]
        };
    }

    /// <summary>
    /// A blank or by-layer colour is replaced with a fixed base or overlay colour. Profiles on the
    /// shared profile layer therefore stay distinguishable, while explicit colours pass through
    /// unchanged.
    /// </summary>
    private static string NormalizeDrawingColor(string? displayColor, bool isBase)
    {
        if (string.IsNullOrWhiteSpace(displayColor) ||
            displayColor.Equals(StringTable.ByLayerColor(), StringComparison.OrdinalIgnoreCase))
        {
            return isBase ? StringTable.BaseProfileColor() : StringTable.OverlayProfileColor();
        }

        return displayColor;
    }

    /// <summary>
    /// Keeps only letters, digits, '-' and '_'; for example "Existing Ground #2" becomes
    /// "ExistingGround2". A result with nothing left falls back to a default slug.
    /// </summary>
    private static string SanitizeFileName(string name)
    {
        var safe = new string(name.Where(c => char.IsLetterOrDigit(c) || c == '-' || c == '_').ToArray());
        return string.IsNullOrWhiteSpace(safe) ? StringTable.DefaultFileSlug() : safe;
    }

    /// <summary>
    /// Stores the alignment points as JSON together with their source and total length. It does
    /// nothing without sidecar data or with fewer than two points, and
    /// TryLoadTinSectionAlignmentFromSidecar reads the same key and field.
    /// </summary>
    protected void StoreSidecar(IReadOnlyList<TinPoint> points, string source)
    {
        if (points.Count < 2 || NodSidecarData is null)
        {
            return;
        }

        var pointsJson = JsonSerializer.Serialize(points, TinJsonOptions);
        SidecarStore.StoreValueSet(NodSidecarData, StringTable.Text29225(), new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            [StringTable.SourceKey()] = source,
            [StringTable.Text29226()] = pointsJson,
            [StringTable.TotalLengthKey()] = CrossSectionService.ComputePolylineLength(points).ToString(CultureInfo.InvariantCulture),
            [StringTable.UpdatedUtcKey()] = DateTimeOffset.UtcNow.ToString()
        }, false);
    }

    /// <summary>
    /// Returns false when there is no sidecar, the points field is missing or blank, the JSON
    /// cannot be read (points are then reset to empty), or fewer than two points come back. In that
    /// last case, points still holds the deserialized list.
    /// </summary>
    protected bool TryLoadTinSectionAlignmentFromSidecar(out List<TinPoint> points)
    {
        points = new List<TinPoint>();
        if (NodSidecarData is null)
        {
            return false;
        }

        var fields = SidecarStore.CollectStringValues(NodSidecarData, StringTable.Text29225());
        if (!fields.TryGetValue(StringTable.Text29226(), out var pointsJson) || string.IsNullOrWhiteSpace(pointsJson))
        {
            return false;
        }

        try
        {
            points = JsonSerializer.Deserialize<List<TinPoint>>(pointsJson, TinJsonOptions) ?? [];
            return points.Count >= 2;
        }
        catch
        {
            points = [];
            return false;
        }
    }
}
