/*
 * Builds a 3D preview scene for a TIN surface held in a CAD drawing. GetSurfaceOptions lists the
 * drawing's TIN surfaces, each with its Guid as the option id, and BuildSceneFromRequest later
 * resolves that id back to the entity. The request path then checks the height exaggeration, picks
 * an optional image to drape (an image entity in the drawing, or a chosen image file), clones the
 * surface and turns it into a render mesh with per-triangle shading and bounds.
 * BuildSceneFromSurface runs the same validation and mesh steps for a surface and drape supplied
 * by the caller. Every outcome is returned as a success flag, an optional scene and a list of
 * messages for the user.
 */
using System.Globalization;
using System.IO;
using CadImport;
using Collections;
using GalriNor.App.CAD.Entities;
using GalriNor.App.Models.Survey;

namespace GalriNor.App.Services.Terrain;

public sealed class TinView3dService
{
    /// <summary>
    /// Matching ignores case, so "MAP.PNG" passes. Entries include the dot because they are
    /// compared with Path.GetExtension output.
    /// </summary>
    private static readonly HashSet<string> ImageExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".bmp",
        ".gif",
        ".jpg",
        ".jpeg",
        ".png"
    };

    /// <summary>
    /// Only GetSurfaceOptions uses this instance; scene building finds entities itself through
    /// TryResolveSurface.
    /// </summary>
    private readonly TinSurfaceService tinSurfaceService = new();

    /// <summary>
    /// Each option id is the entity Guid in "D" format, which TryResolveSurface can parse back when
    /// the request arrives.
    /// </summary>
    public IReadOnlyList<ViewTin3dSurfaceOption> GetSurfaceOptions(CadDrawing engine)
    {
        List<ViewTin3dSurfaceOption> options = [];
        options.AddRange(tinSurfaceService.GetTinSurfaces(engine).Select(CreateOption));
        return new ListReadOnlyWrapper<ViewTin3dSurfaceOption>(options);
    }

    /// <summary>
    /// True only when some image entity has a non-blank path to an existing file with a supported
    /// extension, the same test BuildRasterDrape uses.
    /// </summary>
    public bool HasEmbeddedRaster(CadDrawing engine)
    {
        return FindEmbeddedRasterImage(engine) is not null;
    }

    /// <summary>
    /// Checks run in a fixed order: surface lookup, then exaggeration, then drape, then triangle
    /// count. Because the drape is built before the triangle check, a failure for a surface with no
    /// triangles still carries any drape fallback message.
    /// </summary>
    public ViewTin3dBuildResult BuildSceneFromRequest(CadDrawing engine, ViewTin3dRequest request)
    {
        List<string> messages = [];

        ScTinSurface? entity = TryResolveSurface(engine, request.SelectedTinId);
        if (entity is null)
        {
            messages.Add("선택한 TIN 표면을 찾을 수 없습니다.");
            return new ViewTin3dBuildResult(false, null, messages);
        }

        // Zero or negative exaggeration fails, e.g. 0 is rejected rather than flattening the
        // scene.
        if (request.Exaggeration <= 0)
        {
            messages.Add("높이 배율은 0보다 커야 합니다.");
            return new ViewTin3dBuildResult(false, null, messages);
        }

        ViewTin3dRasterDrape? rasterDrape = BuildRasterDrape(engine, request, messages);

        // The scene holds the object returned by Clone, not entity.Surface itself.
        TinSurface surface = entity.Surface.Clone();
        string surfaceLabel = string.IsNullOrWhiteSpace(surface.Name) ? "(unnamed surface)" : surface.Name.Trim();

        if (surface.Triangles.Count == 0)
        {
            messages.Add("선택한 표면에 계산된 TIN 삼각망이 없습니다. 먼저 Build TIN을 실행하세요.");
            return new ViewTin3dBuildResult(false, null, messages);
        }

        // Inserting at index 0 puts the success line ahead of any drape fallback message
        // BuildRasterDrape already added.
        messages.Insert(0, "TIN 3D 장면을 생성했습니다.");
        messages.Add($"선택 표면: {surfaceLabel}");
        messages.Add($"정점 {surface.Vertices.Count}개, 삼각형 {surface.Triangles.Count}개, 라인 {surface.Breaklines.Count}개, 경계 {surface.Boundaries.Count}개, 등고선 {surface.ContourCache.Count}개");
        messages.Add(rasterDrape is null ? "바닥 이미지 없음: 기본 회색 지형 shading으로 렌더링합니다." : "바닥 이미지 사용: 현재는 정적 이미지 drape 미리보기 모드입니다.");
        // InvariantCulture makes 1.5 always print with a dot, whatever the user's locale.
        messages.Add("Z 배율: " + request.Exaggeration.ToString(CultureInfo.InvariantCulture));

        ViewTin3dScene scene = new()
        {
            Surface = surface,
            RenderMesh = CreateRenderMesh(surface),
            SurfaceLabel = surfaceLabel,
            RasterDrape = rasterDrape,
            Exaggeration = (double)request.Exaggeration,
            PointCount = surface.Vertices.Count,
            TriangleCount = surface.Triangles.Count,
            BreaklineCount = surface.Breaklines.Count,
            BoundaryCount = surface.Boundaries.Count,
            ContourCount = surface.ContourCache.Count
        };

        return new ViewTin3dBuildResult(true, scene, messages);
    }

    /// <summary>
    /// Same pipeline as BuildSceneFromRequest, but with no entity lookup. The caller's drape is
    /// used as given, without the file and extension checks BuildRasterDrape applies.
    /// </summary>
    public ViewTin3dBuildResult BuildSceneFromSurface(TinSurface surface, ViewTin3dRasterDrape? rasterDrape, decimal exaggeration)
    {
        List<string> messages = [];
        if (exaggeration <= 0)
        {
            messages.Add("높이 배율은 0보다 커야 합니다.");
            return new ViewTin3dBuildResult(false, null, messages);
        }

        TinSurface clonedSurface = surface.Clone();
        string surfaceLabel = string.IsNullOrWhiteSpace(clonedSurface.Name) ? "(unnamed surface)" : clonedSurface.Name.Trim();
        if (clonedSurface.Triangles.Count == 0)
        {
            messages.Add("선택한 표면에 계산된 TIN 삼각망이 없습니다. 먼저 Build TIN을 실행하세요.");
            return new ViewTin3dBuildResult(false, null, messages);
        }

        messages.Insert(0, "TIN 3D 장면을 생성했습니다.");
        messages.Add($"선택 표면: {surfaceLabel}");
        messages.Add($"정점 {clonedSurface.Vertices.Count}개, 삼각형 {clonedSurface.Triangles.Count}개, 라인 {clonedSurface.Breaklines.Count}개, 경계 {clonedSurface.Boundaries.Count}개, 등고선 {clonedSurface.ContourCache.Count}개");
        messages.Add(rasterDrape is null ? "바닥 이미지 없음: 기본 회색 지형 shading으로 렌더링합니다." : "바닥 이미지 사용: 현재는 정적 이미지 drape 미리보기 모드입니다.");
        messages.Add("Z 배율: " + exaggeration.ToString(CultureInfo.InvariantCulture));

        ViewTin3dScene scene = new()
        {
            Surface = clonedSurface,
            RenderMesh = CreateRenderMesh(clonedSurface),
            SurfaceLabel = surfaceLabel,
            RasterDrape = rasterDrape,
            Exaggeration = (double)exaggeration,
            PointCount = clonedSurface.Vertices.Count,
            TriangleCount = clonedSurface.Triangles.Count,
            BreaklineCount = clonedSurface.Breaklines.Count,
            BoundaryCount = clonedSurface.Boundaries.Count,
            ContourCount = clonedSurface.ContourCache.Count
        };

        return new ViewTin3dBuildResult(true, scene, messages);
    }

    /// <summary>
    /// Null or blank gives false, as does a path with no extension, because GetExtension then
    /// returns an empty string. "site.JPG" gives true.
    /// </summary>
    public static bool IsSupportedRasterPath(string? path)
    {
        return !string.IsNullOrWhiteSpace(path) && ImageExtensions.Contains(Path.GetExtension(path));
    }

    /// <summary>
    /// For example a surface named " Ground " on layer "TIN" with handle "2A" yields "Ground [TIN]
    /// #2A". The handle part is left out when the handle is blank.
    /// </summary>
    public static string DescribeSurface(ScTinSurface surface)
    {
        string safeName = string.IsNullOrWhiteSpace(surface.Surface.Name) ? "(unnamed surface)" : surface.Surface.Name.Trim();
        string label = $"{safeName} [{surface.LayerName}]";
        if (!string.IsNullOrWhiteSpace(surface.Handle))
        {
            label += $" #{surface.Handle}";
        }

        return label;
    }

    public ScTinSurface? FindSurface(CadDrawing engine, string surfaceId)
    {
        return TryResolveSurface(engine, surfaceId);
    }

    /// <summary>
    /// The embedded image wins: if it is requested and found, the custom path is never checked. If
    /// it is requested but not found, a message is added and the custom branch is still tried. When
    /// neither flag is set, null is returned with no message.
    /// </summary>
    public ViewTin3dRasterDrape? BuildRasterDrape(CadDrawing engine, ViewTin3dRequest request, List<string> messages)
    {
        if (request.DrapeEmbedded)
        {
            ScRasterImage? embedded = FindEmbeddedRasterImage(engine);
            if (embedded is not null)
            {
                return CreateRasterDrapeFromEntity(embedded);
            }

            messages.Add("drawing 포함 이미지를 찾지 못해 기본 회색 지형으로 전환합니다.");
        }

        if (request.DrapeCustom)
        {
            // A null path becomes empty, so it fails the blank check below. Trimming first keeps
            // padded paths usable for File.Exists.
            string path = request.CustomImagePath?.Trim() ?? string.Empty;
            if (string.IsNullOrWhiteSpace(path) || !File.Exists(path) || !IsSupportedRasterPath(path))
            {
                messages.Add("전용 이미지 파일이 없거나 확장자가 지원되지 않아 기본 회색 지형으로 전환합니다.");
                return null;
            }

            // A custom file has no placement in the drawing, so the origin and vector fields stay
            // unset and HasWorldMapping is false.
            return new ViewTin3dRasterDrape
            {
                SourceFilePath = path,
                SourceKind = "CustomImage",
                HasWorldMapping = false
            };
        }

        return null;
    }

    /// <summary>
    /// A null or non-Guid id returns null instead of throwing. If several entities share an id, the
    /// first in drawing order is used.
    /// </summary>
    private static ScTinSurface? TryResolveSurface(CadDrawing engine, string? surfaceId)
    {
        if (!Guid.TryParse(surfaceId, out Guid parsedId))
        {
            return null;
        }

        return engine.Entities
            .OfType<ScTinSurface>()
            .FirstOrDefault(x => x.Id == parsedId);
    }

    private static ViewTin3dRenderMesh CreateRenderMesh(TinSurface surface)
    {
        // When the surface has no vertex list, the points come from the triangle corners, so
        // shared corners appear once per triangle. Points feed only Points and Bounds, so repeats
        // do not change the bounds.
        List<TinPoint> points = surface.Vertices.Count > 0
            ? surface.Vertices.ToList()
            : surface.Triangles.SelectMany(t => new[] { t.VertexA, t.VertexB, t.VertexC }).ToList();

        return new ViewTin3dRenderMesh
        {
            Points = points,
            Triangles = new ListReadOnlyWrapper<ViewTin3dTriangleMeshItem>(surface.Triangles
                .Select(t => new ViewTin3dTriangleMeshItem(t.VertexA, t.VertexB, t.VertexC, CalculateShade(t)))
                .ToList()),
            Breaklines = new ListReadOnlyWrapper<ViewTin3dPolylineMeshItem>(surface.Breaklines
                .Select(b => new ViewTin3dPolylineMeshItem(new ArrayReadOnlyList<TinPoint>(b.Vertices.ToArray()), b.IsClosed, false))
                .ToList()),
            Boundaries = new ListReadOnlyWrapper<ViewTin3dPolylineMeshItem>(surface.Boundaries
                .Select(b => new ViewTin3dPolylineMeshItem(new ArrayReadOnlyList<TinPoint>(b.Vertices.ToArray()), true, false))
                .ToList()),
            Contours = new ListReadOnlyWrapper<ViewTin3dPolylineMeshItem>(surface.ContourCache
                .Select(c => new ViewTin3dPolylineMeshItem(new ArrayReadOnlyList<TinPoint>(c.Points.ToArray()), false, c.IsMajor))
                .ToList()),
            Bounds = CreateBounds(points)
        };
    }

    /// <summary>
    /// The cross product of edges AB and AC gives the face normal, which is normalised and dotted
    /// with a fixed light direction. Math.Abs makes both windings shade the same. The result maps
    /// into 0.45–1.0. For a flat triangle, normal (0,0,1) gives light 0.82 and a shade of 0.45 +
    /// 0.82·0.55 = 0.901.
    /// </summary>
    private static double CalculateShade(TinTriangle triangle)
    {
        double ux = triangle.VertexB.X - triangle.VertexA.X;
        double uy = triangle.VertexB.Y - triangle.VertexA.Y;
        double uz = triangle.VertexB.Z - triangle.VertexA.Z;

        double vx = triangle.VertexC.X - triangle.VertexA.X;
        double vy = triangle.VertexC.Y - triangle.VertexA.Y;
        double vz = triangle.VertexC.Z - triangle.VertexA.Z;

        double nx = uy * vz - uz * vy;
        double ny = uz * vx - ux * vz;
        double nz = ux * vy - uy * vx;

        double length = Math.Sqrt(nx * nx + ny * ny + nz * nz);
        // Collinear or coincident vertices give a near-zero normal; returning a mid shade here
        // avoids dividing by zero.
        if (length <= 1e-12)
        {
            return 0.75;
        }

        nx /= length;
        ny /= length;
        nz /= length;

        double light = Math.Abs(nx * -0.35 + ny * -0.45 + nz * 0.82);
        return Math.Clamp(0.45 + light * 0.55, 0.45, 1.0);
    }

    /// <summary>
    /// An empty list returns a unit box, because LINQ Min and Max on an empty sequence of doubles
    /// would throw.
    /// </summary>
    private static ViewTin3dBounds CreateBounds(IReadOnlyList<TinPoint> points)
    {
        if (points.Count == 0)
        {
            return new ViewTin3dBounds(0, 1, 0, 1, 0, 1);
        }

        return new ViewTin3dBounds(
            points.Min(p => p.X),
            points.Max(p => p.X),
            points.Min(p => p.Y),
            points.Max(p => p.Y),
            points.Min(p => p.Z),
            points.Max(p => p.Z));
    }

    /// <summary>
    /// The first image entity in drawing order whose file exists and has a supported extension is
    /// used. Entities whose file is missing are skipped.
    /// </summary>
    private static ScRasterImage? FindEmbeddedRasterImage(CadDrawing engine)
    {
        return engine.Entities
            .OfType<ScRasterImage>()
            .FirstOrDefault(x => !string.IsNullOrWhiteSpace(x.SourceFilePath) && File.Exists(x.SourceFilePath) && IsSupportedRasterPath(x.SourceFilePath));
    }

    /// <summary>
    /// Only the X and Y parts of the insertion point and the width and height vectors are copied,
    /// so the image is placed in plan and any Z is dropped.
    /// </summary>
    private static ViewTin3dRasterDrape CreateRasterDrapeFromEntity(ScRasterImage entity)
    {
        return new ViewTin3dRasterDrape
        {
            SourceFilePath = entity.SourceFilePath,
            SourceKind = "DrawingEmbedded",
            OriginX = entity.InsertionPoint.PreciseX,
            OriginY = entity.InsertionPoint.PreciseY,
            WidthX = entity.WidthVector.PreciseX,
            WidthY = entity.WidthVector.PreciseY,
            HeightX = entity.HeightVector.PreciseX,
            HeightY = entity.HeightVector.PreciseY,
            HasWorldMapping = true
        };
    }

    /// <summary>
    /// The "D" format gives 32 hex digits with hyphens, which Guid.TryParse in TryResolveSurface
    /// accepts.
    /// </summary>
    private static ViewTin3dSurfaceOption CreateOption(ScTinSurface surface)
    {
        return new ViewTin3dSurfaceOption(surface.Id.ToString("D"), DescribeSurface(surface));
    }
}
