/*
 * Computes earthwork cut and fill between a base TIN and one or more overlay TINs, and formats the
 * results as text reports. TIN surfaces are wrapped as selections. A JSON cross-section project is
 * loaded, and BuildSectionProfiles samples the base and overlay profiles along each section's
 * start–end line. AnalyzeVolumes stamps the base surface onto the project, then groups the overlay
 * profiles per overlay. For each station it computes a cut/fill slice, and between consecutive
 * stations it computes volumes by three formulas. BuildDetailRows and FormatAnalysisReport turn
 * those computations into per-station tables. ComputeSurfaceTotals is a separate
 * triangle-by-triangle comparison of whole surfaces, reported by FormatTotalsReport.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using CadImport;
using GalriNor.App.CAD.Entities;

namespace GalriNor.App.Services.Terrain;

/// <summary>
/// VOLUME 命令服务：加载纵断面项目、计算方量、输出主表/明细表。
/// </summary>
public sealed class VolumeManagerService
{
    // VOLUME 命令复用现有 TIN 收集和横断面采样能力。
    private readonly TinSurfaceService tinSurfaceService = new TinSurfaceService();
    /// <summary>
    /// Samples straight profiles across a TIN along each section line; BuildSectionProfiles is its
    /// only user here.
    /// </summary>
    private readonly CrossSectionService crossSectionService = new CrossSectionService();

    /// <summary>
    /// Wraps every TIN found in the drawing as a selection: a blank colour name becomes "White" and
    /// the line style is always "Continuous". The selection keeps the TIN entity itself, so later
    /// steps can read its triangles.
    /// </summary>
    public IReadOnlyList<VolumeSurfaceSelection> GetSurfaceSelections(CadDrawing drawing)
    {
        // VOLUME 是横断面专用命令，可直接复用 TIN 收集结果作为 BaseTIN / OverlayTIN 的候选列表。
        List<VolumeSurfaceSelection> list = new List<VolumeSurfaceSelection>();
        foreach (ScTinSurface item in tinSurfaceService.GetTinSurfaces(drawing))
        {
            list.Add(new VolumeSurfaceSelection(
                item.Id,
                item.Surface.Name,
                item.LayerName,
                string.IsNullOrWhiteSpace(item.ColorName) ? "White" : item.ColorName,
                "Continuous",
                item)
            {
                // Keep the source TIN handle on the selection.
                ObjectHandle = item.EnsureHandle()
            });
        }

        return list;
    }

    /// <summary>
    /// Places the default project file beside the drawing, resolving a relative drawing path
    /// against the current directory. It returns an empty string when the drawing path is blank or
    /// has no parent directory.
    /// </summary>
    public string GetDefaultOutputPath(string drawingPath)
    {
        if (string.IsNullOrWhiteSpace(drawingPath))
        {
            return string.Empty;
        }

        string? directoryName = Path.GetDirectoryName(Path.GetFullPath(drawingPath));
        return string.IsNullOrWhiteSpace(directoryName)
            ? string.Empty
            : Path.Combine(directoryName, "VOLUME_CrossSections.json");
    }

    /// <summary>
    /// Fails fast with distinct exceptions: a blank path, a missing file, or JSON that deserializes
    /// to null (for example the literal null). Malformed JSON surfaces as the serializer's own
    /// exception. Property names match without regard to case.
    /// </summary>
    public VolumeCrossSectionProject LoadProject(string jsonPath)
    {
        if (string.IsNullOrWhiteSpace(jsonPath))
        {
            throw new ArgumentException("JSON 文件路径为空。", nameof(jsonPath));
        }

        if (!File.Exists(jsonPath))
        {
            throw new FileNotFoundException("未找到 VOLUME_CrossSections.json。", jsonPath);
        }

        // Holds the whole JSON text, not a path.
        string path = File.ReadAllText(jsonPath);
        return JsonSerializer.Deserialize<VolumeCrossSectionProject>(path, new JsonSerializerOptions
        {
            PropertyNameCaseInsensitive = true
        }) ?? throw new InvalidDataException("纵断面数据为空或格式无效。");
    }

    /// <summary>
    /// Runs the full analysis on the project, then narrows it to the overlays chosen in the
    /// selections. The project is modified in place: BaseTINMesh is created if absent and
    /// overwritten with the base selection's name, layer, handle, colour and style. That name later
    /// becomes the base name on every slice.
    /// </summary>
    public VolumeAnalysisResult AnalyzeVolumes(VolumeCrossSectionProject project, IEnumerable<VolumeSurfaceSelection> selections)
    {
        List<VolumeSurfaceSelection> list = selections.ToList();
        // The base is the first selection flagged IsBase, or else simply the first selection. With
        // an empty list the project's base info is left untouched.
        VolumeSurfaceSelection? volumeSurfaceSelection = list.FirstOrDefault((VolumeSurfaceSelection item) => item.IsBase) ?? list.FirstOrDefault();
        if (volumeSurfaceSelection != null)
        {
            project.BaseTINMesh ??= new VolumeTinMeshInfo();
            project.BaseTINMesh.TINName = volumeSurfaceSelection.SurfaceName;
            project.BaseTINMesh.Layer = volumeSurfaceSelection.Layer;
            project.BaseTINMesh.ObjectIdHandle = volumeSurfaceSelection.GetHandleOrId();
            project.BaseTINMesh.DisplayColor = volumeSurfaceSelection.DisplayColor;
            project.BaseTINMesh.LineStyle = volumeSurfaceSelection.LineStyle;
        }

        var overlaySelections = list
            .Where(static item => !item.IsBase && item.Include)
            .ToList();

        // An overlay can be recognised by its entity id, its handle-or-id string, or its surface
        // Guid. All three go into one set, so a computation whose OverlayId holds any of them
        // matches. Guids use the "D" format, and lookups ignore case.
        HashSet<string> overlayIdentitySet = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (VolumeSurfaceSelection item in overlaySelections)
        {
            overlayIdentitySet.Add(item.EntityId.ToString("D"));
            overlayIdentitySet.Add(item.GetHandleOrId());
            // An empty surface Guid is left out so it cannot match unrelated computations.
            if (item.SurfaceEntity.Surface.Id != Guid.Empty)
            {
                overlayIdentitySet.Add(item.SurfaceEntity.Surface.Id.ToString("D"));
            }
        }

        HashSet<string> overlayNameSet = new HashSet<string>(
            overlaySelections
                .Select(static item => item.SurfaceName)
                .Where(static name => !string.IsNullOrWhiteSpace(name)),
            StringComparer.OrdinalIgnoreCase);

        // The analysis reads only the project's stored profiles; the selections affect only base
        // stamping and the filter below.
        VolumeAnalysisResult volumeAnalysisResult = ComputeAnalysis(project);
        if (!volumeAnalysisResult.HasResults)
        {
            return volumeAnalysisResult;
        }

        // When no overlay is included and named, the unfiltered result is returned, not an empty
        // one.
        if (overlayIdentitySet.Count == 0 && overlayNameSet.Count == 0)
        {
            return volumeAnalysisResult;
        }

        // Run the regular analysis first, then keep only the computations of the selected overlays.
        return new VolumeAnalysisResult
        {
            Computations = volumeAnalysisResult.Computations
                .Where(computation =>
                    (!string.IsNullOrWhiteSpace(computation.OverlayId) &&
                     overlayIdentitySet.Contains(computation.OverlayId.Trim())) ||
                    (!string.IsNullOrWhiteSpace(computation.OverlayName) &&
                     overlayNameSet.Contains(computation.OverlayName.Trim())))
                .ToList()
        };
    }

    /// <summary>
    /// Re-samples every section against the selected TINs and returns a new project holding only
    /// the rebuilt sections. It throws if there is no base selection with triangles. Overlays must
    /// be non-base, included and non-empty. When computeVolumes is false, sections are kept even
    /// without overlay profiles, and sections whose base profile cannot be sampled are kept as they
    /// were.
    /// </summary>
    public VolumeCrossSectionProject BuildSectionProfiles(
        VolumeCrossSectionProject project,
        IEnumerable<VolumeSurfaceSelection> selections,
        bool computeVolumes = true)
    {
        // 重新采样会把本次选中的 TIN 重新覆盖到剖面上；只替换横断面相关数据，不影响其它命令。
        List<VolumeSurfaceSelection> list = selections.ToList();
        // Uses the same base-choice rule as AnalyzeVolumes: first IsBase, else first item.
        VolumeSurfaceSelection? volumeSurfaceSelection = list.FirstOrDefault((VolumeSurfaceSelection item) => item.IsBase) ?? list.FirstOrDefault();
        if (volumeSurfaceSelection?.SurfaceEntity == null || volumeSurfaceSelection.SurfaceEntity.Surface.Triangles.Count == 0)
        {
            throw new InvalidOperationException("当前未选中有效的底层居中 TIN，无法执行 VOLUME。");
        }

        var overlaySelections = list
            .Where(static item => !item.IsBase && item.Include && item.SurfaceEntity.Surface.Triangles.Count > 0)
            .ToList();
        // The spacing is taken from the project's existing profiles before they are replaced, so
        // re-sampling keeps the earlier resolution.
        double sampleInterval = EvaluateSectionSampleInterval(project);
        List<VolumeSectionProfileData> resultSections = new List<VolumeSectionProfileData>();
        foreach (VolumeSectionProfileData section in project.Sections)
        {
            // A missing start or end point falls back to the origin rather than skipping the
            // section.
            TinPoint startPoint = section.StartPoint?.ToTinPoint() ?? new TinPoint(0d, 0d, 0d);
            TinPoint endPoint = section.EndPoint?.ToTinPoint() ?? new TinPoint(0d, 0d, 0d);
            SectionProfile baseProfile = crossSectionService.BuildStraightProfile(volumeSurfaceSelection.SurfaceEntity.Surface, startPoint, endPoint, sampleInterval, 1d, null);
            baseProfile.Station = section.StationNumber;
            // A base profile with fewer than two points cannot bound any area.
            if (baseProfile.Points.Count < 2)
            {
                if (!computeVolumes)
                {
                    resultSections.Add(section);
                }

                continue;
            }

            VolumeSectionProfileData volumeSectionProfileData = VolumeSectionProfileData.CreateFrom(section, baseProfile, volumeSurfaceSelection, true);
            foreach (VolumeSurfaceSelection overlaySelection in overlaySelections)
            {
                SectionProfile rawProfile = crossSectionService.BuildStraightProfile(overlaySelection.SurfaceEntity.Surface, startPoint, endPoint, sampleInterval, 1d, null);
                rawProfile.Station = section.StationNumber;
                // An overlay that does not cross this section line is dropped for this section
                // only; other sections may still include it.
                if (rawProfile.Points.Count < 2)
                {
                    continue;
                }

                volumeSectionProfileData.OverlayProfiles.Add(
                    VolumeTinProfileData.FromSectionProfile(rawProfile, overlaySelection, false, section));
            }

            // In volume mode, a section with no overlay profiles adds nothing and is omitted.
            if (volumeSectionProfileData.OverlayProfiles.Count > 0 || !computeVolumes)
            {
                resultSections.Add(volumeSectionProfileData);
            }
        }

        // If nothing could be rebuilt, the caller gets back the same project instance unchanged.
        if (resultSections.Count == 0)
        {
            return project;
        }

        // The new project shares the mesh and selection objects with the input and is stamped with
        // the current local time.
        return new VolumeCrossSectionProject
        {
            DrawingName = project.DrawingName,
            AlignmentName = project.AlignmentName,
            GeneratedDate = DateTime.Now,
            BaseTINMesh = project.BaseTINMesh,
            OverlayTINMeshes = project.OverlayTINMeshes,
            SurfaceSelections = project.SurfaceSelections,
            Sections = resultSections
        };
    }

    /// <summary>
    /// Compares whole surfaces rather than sections. For each overlay triangle, the reference
    /// elevation is sampled under all three vertices, and the mean height difference is multiplied
    /// by the triangle's plan area. For example, vertex differences of 1, 2 and 3 give a depth of
    /// 2; with Area2D 10 that adds 20 to Fill. Negative products add their magnitude to Cut.
    /// </summary>
    public Dictionary<string, VolumeTotals> ComputeSurfaceTotals(
        VolumeSurfaceSelection referenceSelection,
        IEnumerable<VolumeSurfaceSelection> overlays)
    {
        if (referenceSelection.SurfaceEntity.Surface.Triangles.Count == 0)
        {
            throw new InvalidOperationException("缺少可用作 reference surface 的 TIN 数据。");
        }

        // Each elevation lookup scans every reference triangle, so the cost grows with the product
        // of the two triangle counts.
        TinSurfaceEvaluator eval = new TinSurfaceEvaluator(referenceSelection.SurfaceEntity.Surface.Triangles);
        Dictionary<string, VolumeTotals> result = new Dictionary<string, VolumeTotals>(StringComparer.OrdinalIgnoreCase);

        foreach (VolumeSurfaceSelection overlay in overlays)
        {
            if (overlay.SurfaceEntity.Surface.Triangles.Count == 0)
            {
                continue;
            }

            VolumeTotals totals = new VolumeTotals();
            foreach (TinTriangle triangle in overlay.SurfaceEntity.Surface.Triangles)
            {
                // A triangle with any vertex outside the reference surface is skipped entirely; no
                // partial volume is counted.
                if (!eval.TryGetElevation(triangle.VertexA, out double z1) ||
                    !eval.TryGetElevation(triangle.VertexB, out double z2) ||
                    !eval.TryGetElevation(triangle.VertexC, out double z3))
                {
                    continue;
                }

                double depth = ((triangle.VertexA.Z - z1) + (triangle.VertexB.Z - z2) + (triangle.VertexC.Z - z3)) / 3d;
                double signedVolume = triangle.Area2D * depth;
                if (signedVolume > 0d)
                {
                    totals.Fill += signedVolume;
                }
                else if (signedVolume < 0d)
                {
                    totals.Cut += -signedVolume;
                }
            }

            // Results are keyed by surface name, ignoring case, so a later overlay with the same
            // name replaces an earlier one. Overlays without triangles are absent from the
            // dictionary.
            result[overlay.SurfaceName] = totals;
        }

        return result;
    }

    /// <summary>
    /// Produces one table row per station, sorted by station. Row 1 carries only the first
    /// station's areas, with zero distance and volume. Each later row takes the net volume of the
    /// segment starting at the previous station and adds it to a running total. If no such segment
    /// exists (for example a repeated station), that row adds zero.
    /// </summary>
    public static List<VolumeDetailSegmentRow> BuildDetailRows(
        VolumeComputation computation,
        VolumeComputationMethod method)
    {
        List<VolumeDetailSegmentRow> rows = new List<VolumeDetailSegmentRow>();
        List<SectionVolumeSlice> slices = (computation.Slices ?? new List<SectionVolumeSlice>()).OrderBy(static item => item.Station).ToList();
        if (slices.Count == 0)
        {
            return rows;
        }

        List<VolumeSegmentResult> segments = (computation.Segments ?? new List<VolumeSegmentResult>()).OrderBy(static item => item.StartStation).ToList();
        double cumulativeVolume = 0;
        double previousStation = slices[0].Station;
        double previousNetArea = GetNetArea(slices[0]);
        rows.Add(new VolumeDetailSegmentRow(1, FormatStation(previousStation), 0, slices[0].CutArea, slices[0].FillArea, 0, 0, string.Empty));
        for (int i = 1; i < slices.Count; i++)
        {
            double currentStation = slices[i].Station;
            // After sorting, the difference is never negative; the clamp only guards the value.
            double distance = Math.Max(currentStation - previousStation, 0);
            double currentNetArea = GetNetArea(slices[i]);
            double netVolume = ResolveNetVolume(segments, previousStation, method);
            // For FirstAlt and Second the average area is derived back from the volume, e.g. 150
            // over 10 gives 15. Average end area uses the mean of the two net areas.
            double averageArea = method is VolumeComputationMethod.FirstAlt or VolumeComputationMethod.Second
                ? distance > 0 ? netVolume / distance : 0
                : (previousNetArea + currentNetArea) / 2;
            cumulativeVolume += netVolume;
            rows.Add(new VolumeDetailSegmentRow(
                i + 1,
                FormatStation(currentStation),
                distance,
                slices[i].CutArea,
                slices[i].FillArea,
                averageArea,
                cumulativeVolume,
                string.Empty));
            previousStation = currentStation;
            previousNetArea = currentNetArea;
        }

        return rows;
    }

    /// <summary>
    /// Builds one text block per computation: a header, then a row per station, then the last row's
    /// running total as the TOTAL VOLUME. Computations without slices are skipped. The header date
    /// is the current local time, formatted with the invariant culture.
    /// </summary>
    public static string FormatAnalysisReport(
        VolumeAnalysisResult result,
        VolumeComputationMethod method)
    {
        StringBuilder stringBuilder = new StringBuilder();
        stringBuilder.AppendLine(CultureInfo.InvariantCulture, $"METHOD: {GetMethodName(method)}");
        stringBuilder.AppendLine(CultureInfo.InvariantCulture, $"DATE: {DateTime.Now}");
        stringBuilder.AppendLine(new string('-', 110));
        foreach (VolumeComputation computation in result.Computations)
        {
            List<VolumeDetailSegmentRow> rows = BuildDetailRows(computation, method);
            if (rows.Count == 0)
            {
                continue;
            }

            stringBuilder.AppendLine();
            stringBuilder.AppendLine(CultureInfo.InvariantCulture, $"TIN: {computation.OverlayName}");
            stringBuilder.AppendLine();
            stringBuilder.AppendLine(string.Format(CultureInfo.InvariantCulture, "{0,1}{1,-6}{2,-14}{3,10}{4,12}{5,12}{6,12}{7}",
                "",
                "NO.",
                "STATION NO.",
                "DISTANCE",
                "CUT AREA",
                "FILL AREA",
                "VOLUME",
                "REMARKS"));
            foreach (VolumeDetailSegmentRow item in rows)
            {
                stringBuilder.AppendLine(string.Format(CultureInfo.InvariantCulture, "{0,6} {1,-12} {2,10:F3} {3,12:F3} {4,12:F3} {5,12:F3} {6,12:F3} {7}",
                    item.Index,
                    item.Station,
                    item.Distance,
                    item.CutArea,
                    item.FillArea,
                    item.AverageArea,
                    item.CumulativeVolume,
                    item.Remarks));
            }

            stringBuilder.AppendLine();
            // Safe to index because empty row lists were skipped above. The total keeps its sign
            // and also gets a label, so -12.5 prints as "-12.500 CUT m3" and zero counts as FILL.
            double tOTAL_VOLUME = rows[rows.Count - 1].CumulativeVolume;
            stringBuilder.AppendLine(string.Format(CultureInfo.InvariantCulture, "{0}: {1:F3} {2}",
                "TOTAL VOLUME",
                tOTAL_VOLUME,
                (tOTAL_VOLUME >= 0 ? "FILL" : "CUT") + " m3"));
            stringBuilder.AppendLine(new string('-', 130));
        }

        return stringBuilder.ToString();
    }

    /// <summary>
    /// Prints one block per surface in dictionary order. Cut is shown negated, and the net value is
    /// fill minus cut. For example, Cut 30 and Fill 50 print -30.000, 50.000 and a net of 20.000
    /// labelled Fill/FILL; a net of exactly zero is also labelled fill.
    /// </summary>
    public static string FormatTotalsReport(
        string referenceName,
        Dictionary<string, VolumeTotals> totalsBySurface,
        string calculationName)
    {
        StringBuilder stringBuilder = new StringBuilder();
        // The date uses month/day/year order via the invariant culture.
        stringBuilder.AppendLine(CultureInfo.InvariantCulture, $"DATE = {DateTime.Now:M/d/yyyy}");
        stringBuilder.AppendLine(CultureInfo.InvariantCulture, $"SECURREFCALC = {calculationName}");
        stringBuilder.AppendLine("ADVOLUME");
        stringBuilder.AppendLine();
        foreach (KeyValuePair<string, VolumeTotals> item in totalsBySurface)
        {
            stringBuilder.AppendLine(CultureInfo.InvariantCulture, $"TIN  = {referenceName}   -   TIN  = {item.Key}");
            stringBuilder.AppendLine();
            stringBuilder.AppendLine("Volumes by Prismoidal Formula");
            stringBuilder.AppendLine("xxxxxxxxxxxxxxxxxxxxxxxxxxxxxx");
            stringBuilder.AppendLine();
            double cutVolume = -item.Value.Cut;
            double fill = item.Value.Fill;
            double netVolume = fill + cutVolume;
            stringBuilder.AppendLine();
            stringBuilder.AppendLine(CultureInfo.InvariantCulture, $"Total Cut Volume = {cutVolume,28:F3}");
            stringBuilder.AppendLine(CultureInfo.InvariantCulture, $"Total Fill Volume = {fill,26:F3}");
            stringBuilder.AppendLine(CultureInfo.InvariantCulture, $"Net Difference    = {netVolume,21:F3}");
            stringBuilder.AppendLine(CultureInfo.InvariantCulture, $"Net difference    = {(netVolume >= 0 ? "Fill" : "Cut"),-18} {Math.Abs(netVolume),15:F3}");
            stringBuilder.AppendLine(CultureInfo.InvariantCulture, $"Net difference    = {(netVolume >= 0 ? "FILL" : "CUT"),30}{Math.Abs(netVolume),12:F3}");
            stringBuilder.AppendLine();
        }

        return stringBuilder.ToString();
    }

    /// <summary>
    /// Any enum value not listed falls back to its own name.
    /// </summary>
    public static string GetMethodName(VolumeComputationMethod method)
    {
        return method switch
        {
            VolumeComputationMethod.First => "Volumes by Average End Area Formula",
            VolumeComputationMethod.FirstAlt => "Volumes by Prismoidal Formula",
            VolumeComputationMethod.Second => "Volumes by Grid-of-sections",
            _ => method.ToString()
        };
    }

    /// <summary>
    /// Zero and positive volumes are labelled FILL, so -3.25 gives "-3.250 CUT m3" and 0 gives
    /// "0.000 FILL m3".
    /// </summary>
    public static string FormatSignedVolume(double volume)
    {
        string text = volume >= 0 ? "FILL" : "CUT";
        return string.Create(CultureInfo.InvariantCulture, $"{volume.ToString("F3", CultureInfo.InvariantCulture)} {text} m3");
    }

    /// <summary>
    /// Groups every stored overlay profile by overlay across all sections and computes a slice per
    /// station, then a segment per pair of consecutive stations. Sections without a base profile
    /// are ignored. Sections are processed in station order, and the result is ordered by overlay
    /// name.
    /// </summary>
    private static VolumeAnalysisResult ComputeAnalysis(VolumeCrossSectionProject project)
    {
        if (project.Sections.Count == 0)
        {
            return new VolumeAnalysisResult();
        }

        Dictionary<string, VolumeComputation> dictionary = new Dictionary<string, VolumeComputation>(StringComparer.OrdinalIgnoreCase);
        foreach (VolumeSectionProfileData section in project.Sections.Where(static item => item.BaseProfile != null).OrderBy(static item => item.StationNumber))
        {
            SectionProfile baseProfile = section.BaseProfile.ToSectionProfile(section);
            // A section needs a base line with at least one span and at least one overlay to yield
            // a slice.
            if (baseProfile.Points.Count < 2 || section.OverlayProfiles.Count == 0)
            {
                continue;
            }

            foreach (VolumeTinProfileData overlayProfile in section.OverlayProfiles)
            {
                if (overlayProfile.Points.Count < 2)
                {
                    continue;
                }

                // The grouping key is the surface handle when present, else "name|TINName", where
                // name falls back to TINName. Profiles of one overlay in different sections must
                // share this key to land in the same computation. The key is case-insensitive.
                string text = string.IsNullOrWhiteSpace(overlayProfile.SurfaceHandle)
                    ? $"{overlayProfile.SurfaceName ?? overlayProfile.TINName}|{overlayProfile.TINName}"
                    : overlayProfile.SurfaceHandle;
                if (!dictionary.TryGetValue(text, out VolumeComputation? value))
                {
                    value = new VolumeComputation
                    {
                        OverlayId = text,
                        OverlayName = overlayProfile.SurfaceName ?? overlayProfile.TINName ?? "OverlayTIN"
                    };
                    dictionary[text] = value;
                }

                SectionProfile overlayRawProfile = overlayProfile.ToSectionProfile(section);
                value.Slices.Add(ComputeSlice(
                    section.StationNumber,
                    baseProfile,
                    overlayRawProfile,
                    project.BaseTINMesh?.TINName ?? baseProfile.SurfaceName,
                    overlayProfile.SurfaceName ?? overlayProfile.TINName ?? "OverlayTIN"));
            }
        }

        foreach (VolumeComputation computation in dictionary.Values)
        {
            // Slices are re-sorted because the volume formulas below pair neighbours by index.
            computation.Slices = computation.Slices.OrderBy(static item => item.Station).ToList();
            for (int i = 0; i < computation.Slices.Count - 1; i++)
            {
                SectionVolumeSlice startSlice = computation.Slices[i];
                SectionVolumeSlice endSlice = computation.Slices[i + 1];
                double length = Math.Abs(endSlice.Station - startSlice.Station);
                // Repeated stations give zero length and produce no segment, so BuildDetailRows
                // later finds no volume for them.
                if (length <= double.Epsilon)
                {
                    continue;
                }

                // For one pair of stations with areas A1 and A2 and length L, three volumes are
                // derived. Average end area is (A1+A2)/2×L, and grid is A1×L, which uses only the
                // start slice. For example, cut areas 10 and 20 over L=20 give 300 and 200.
                VolumeSegmentResult item = new VolumeSegmentResult
                {
                    StartStation = startSlice.Station,
                    EndStation = endSlice.Station,
                    CutAverageEndArea = ((startSlice.CutArea + endSlice.CutArea) / 2.0) * length,
                    FillAverageEndArea = ((startSlice.FillArea + endSlice.FillArea) / 2.0) * length,
                    CutGrid = startSlice.CutArea * length,
                    FillGrid = startSlice.FillArea * length
                };
                double middleCutArea = (startSlice.CutArea + endSlice.CutArea) / 2.0;
                double middleFillArea = (startSlice.FillArea + endSlice.FillArea) / 2.0;
                // Prismoidal volume is L/6×(A1+4M+A2), with M being the mean of the end areas.
                // With 10 and 20 over 20 this is 20/6×(10+60+20) = 300.
                item.CutPrismoidal = length / 6.0 * (startSlice.CutArea + (4.0 * middleCutArea) + endSlice.CutArea);
                item.FillPrismoidal = length / 6.0 * (startSlice.FillArea + (4.0 * middleFillArea) + endSlice.FillArea);
                computation.Segments.Add(item);
            }

            // Each method's cut and fill totals are plain sums over all segments of this overlay.
            foreach (VolumeSegmentResult segment in computation.Segments)
            {
                computation.Totals[VolumeComputationMethod.First].Cut += segment.CutAverageEndArea;
                computation.Totals[VolumeComputationMethod.First].Fill += segment.FillAverageEndArea;
                computation.Totals[VolumeComputationMethod.FirstAlt].Cut += segment.CutPrismoidal;
                computation.Totals[VolumeComputationMethod.FirstAlt].Fill += segment.FillPrismoidal;
                computation.Totals[VolumeComputationMethod.Second].Cut += segment.CutGrid;
                computation.Totals[VolumeComputationMethod.Second].Fill += segment.FillGrid;
            }
        }

        return new VolumeAnalysisResult
        {
            Computations = dictionary.Values
                .OrderBy(static item => item.OverlayName)
                .ToList()
        };
    }

    /// <summary>
    /// Integrates the vertical gap between overlay and base along the base profile, span by span,
    /// using trapezoids. For example, a 4-unit span with the overlay 1 above at the start and 3
    /// above at the end adds (1+3)/2×4 = 8 to fill. Positive and negative parts are averaged
    /// separately, so a span going from +2 to -2 adds 4 to both fill and cut rather than splitting
    /// at the crossing.
    /// </summary>
    private static SectionVolumeSlice ComputeSlice(
        double station,
        SectionProfile baseProfile,
        SectionProfile rawProfile,
        string baseName,
        string overlayName)
    {
        double cutArea = 0d;
        double fillArea = 0d;
        // With no usable overlay line, the slice records zero areas but keeps the base length.
        if (rawProfile.Points.Count < 2)
        {
            return new SectionVolumeSlice(station, cutArea, fillArea, baseProfile.TotalLength, baseName, overlayName);
        }

        for (int i = 0; i < baseProfile.Points.Count - 1; i++)
        {
            SectionPoint left = baseProfile.Points[i];
            SectionPoint right = baseProfile.Points[i + 1];
            double offsetStart = left.Distance;
            double offsetEnd = right.Distance;
            double segmentLength = offsetEnd - offsetStart;
            // Near-zero spans, such as duplicate distances, add no area.
            if (Math.Abs(segmentLength) < 1E-06)
            {
                continue;
            }

            double sampleElevationStart = InterpolateElevation(baseProfile.Points, offsetStart, true);
            double sampleElevationEnd = InterpolateElevation(baseProfile.Points, offsetEnd, true);
            double rawElevationStart = SampleOverlayElevation(rawProfile.Points, offsetStart, sampleElevationStart);
            double rawElevationEnd = SampleOverlayElevation(rawProfile.Points, offsetEnd, sampleElevationEnd);
            // A span with any undefined elevation is skipped and contributes nothing.
            if (double.IsNaN(sampleElevationStart) || double.IsNaN(sampleElevationEnd) || double.IsNaN(rawElevationStart) || double.IsNaN(rawElevationEnd))
            {
                continue;
            }

            double startDelta = rawElevationStart - sampleElevationStart;
            double endDelta = rawElevationEnd - sampleElevationEnd;
            fillArea += (Math.Max(startDelta, 0) + Math.Max(endDelta, 0)) / 2 * segmentLength;
            cutArea += (Math.Max(-startDelta, 0) + Math.Max(-endDelta, 0)) / 2 * segmentLength;
        }

        return new SectionVolumeSlice(station, cutArea, fillArea, baseProfile.TotalLength, baseName, overlayName);
    }

    /// <summary>
    /// Expects points in ascending Distance order and linearly interpolates inside the first span
    /// that contains the distance. For example, points (0, 10) and (10, 20) at distance 2.5 give
    /// 12.5. Outside the ends, clampToEnds picks the end elevation instead of NaN.
    /// </summary>
    private static double InterpolateElevation(IList<SectionPoint> points, double distance, bool clampToEnds)
    {
        if (points.Count == 0)
        {
            return double.NaN;
        }

        if (distance < points[0].Distance)
        {
            return clampToEnds ? points[0].Elevation : double.NaN;
        }

        if (distance > points[points.Count - 1].Distance)
        {
            return clampToEnds ? points[points.Count - 1].Elevation : double.NaN;
        }

        for (int i = 0; i < points.Count - 1; i++)
        {
            SectionPoint startPoint = points[i];
            SectionPoint endPoint = points[i + 1];
            if (!(distance < startPoint.Distance || distance > endPoint.Distance))
            {
                double span = endPoint.Distance - startPoint.Distance;
                // A zero-width span returns its first elevation instead of dividing by zero.
                if (Math.Abs(span) < double.Epsilon)
                {
                    return startPoint.Elevation;
                }

                double ratio = (distance - startPoint.Distance) / span;
                return startPoint.Elevation + ((endPoint.Elevation - startPoint.Elevation) * ratio);
            }
        }

        // Reached only when no span contains the distance, such as with unsorted points.
        return clampToEnds ? points[points.Count - 1].Elevation : double.NaN;
    }

    private static double SampleOverlayElevation(IList<SectionPoint> rawPoints, double offsetDistance, double sampleElevation)
    {
        // With no overlay points the delta is zero, so nothing is counted.
        if (rawPoints.Count == 0)
        {
            return sampleElevation;
        }

        double rawMinDistance = rawPoints[0].Distance;
        double rawMaxDistance = rawPoints[rawPoints.Count - 1].Distance;
        // Offsets beyond either end of the overlay profile return the base elevation, so the delta
        // there is zero. Where the overlay is shorter than the base, that stretch adds neither cut
        // nor fill.
        if (offsetDistance < rawMinDistance || offsetDistance > rawMaxDistance)
        {
            return sampleElevation;
        }

        // NaN or infinite results also fall back to the base elevation, yielding zero delta rather
        // than a failed span.
        double interpolated = InterpolateElevation(rawPoints, offsetDistance, false);
        return !double.IsNaN(interpolated) && !double.IsInfinity(interpolated)
            ? interpolated
            : sampleElevation;
    }

    /// <summary>
    /// Uses the smallest positive spacing between points of the first stored base profile with at
    /// least two points. For example, distances 0, 2.5, 5 and 10 give 2.5. It returns 1 when no
    /// such profile or spacing exists.
    /// </summary>
    private static double EvaluateSectionSampleInterval(VolumeCrossSectionProject project)
    {
        VolumeSectionProfileData? volumeSectionProfileData = project.Sections.FirstOrDefault((VolumeSectionProfileData item) => item.BaseProfile?.Points.Count > 1);
        if (volumeSectionProfileData?.BaseProfile == null)
        {
            return 1d;
        }

        double minSpacing = double.MaxValue;
        for (int i = 0; i < volumeSectionProfileData.BaseProfile.Points.Count - 1; i++)
        {
            double spacing = Math.Abs(volumeSectionProfileData.BaseProfile.Points[i + 1].Distance - volumeSectionProfileData.BaseProfile.Points[i].Distance);
            if (spacing > double.Epsilon && spacing < minSpacing)
            {
                minSpacing = spacing;
            }
        }

        return minSpacing != double.MaxValue ? minSpacing : 1d;
    }

    /// <summary>
    /// Positive when fill exceeds cut; negative when cut dominates.
    /// </summary>
    private static double GetNetArea(SectionVolumeSlice slice)
    {
        return slice.FillArea - slice.CutArea;
    }

    /// <summary>
    /// Finds the segment starting at the given station within 1e-6. FirstAlt selects the prismoidal
    /// net, Second selects the grid net, and any other method selects average end area. It returns
    /// 0 when no segment starts there.
    /// </summary>
    private static double ResolveNetVolume(
        List<VolumeSegmentResult> segments,
        double startStation,
        VolumeComputationMethod method)
    {
        VolumeSegmentResult? segment = segments.FirstOrDefault(item => Math.Abs(item.StartStation - startStation) < 1e-6);
        if (segment == null)
        {
            return 0d;
        }

        return method == VolumeComputationMethod.FirstAlt
            ? segment.NetPrismoidal
            : method == VolumeComputationMethod.Second
                ? segment.NetGrid
                : segment.NetAverageEndArea;
    }

    /// <summary>
    /// Writes a chainage as hundreds plus remainder, with negative stations clamped to zero. For
    /// example, 1234.5 gives "12+34.5" and 5 gives "0+05.0".
    /// </summary>
    private static string FormatStation(double station)
    {
        station = Math.Max(station, 0);
        int hundreds = (int)Math.Floor(station / 100.0);
        double remainder = station - (hundreds * 100.0);
        return string.Create(CultureInfo.InvariantCulture, $"{hundreds}+{remainder:00.0}");
    }

    /// <summary>
    /// Returns the elevation from the first reference triangle that contains the point in plan and
    /// can interpolate Z there; otherwise it reports failure with NaN.
    /// </summary>
    private sealed class TinSurfaceEvaluator
    {
        private readonly IReadOnlyList<TinTriangle> triangles;

        public TinSurfaceEvaluator(IReadOnlyList<TinTriangle> triangles)
        {
            this.triangles = triangles;
        }

        public bool TryGetElevation(TinPoint point, out double elevation)
        {
            foreach (TinTriangle triangle in triangles)
            {
                if (triangle.ContainsXY(point.X, point.Y, -1E-06) && triangle.InterpolateZ(point.X, point.Y, out elevation))
                {
                    return true;
                }
            }

            elevation = double.NaN;
            return false;
        }
    }
}
