/*
 * Data types for a triangulated surface, plus the geometry that works on a single triangle. A
 * surface holds lists of points, triangles, breaklines, boundaries and cached contours. Each
 * triangle names its neighbours by index, so the order of the triangle list carries meaning.
 * Containment testing and height lookup both compute barycentric weights of a plan (X/Y) point
 * against the three vertices and ignore Z. Cloning a surface rebuilds every list and every nested
 * triangle, breakline, boundary and contour, while keeping the same Id.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace GalriNor.App.Services.Terrain;

/// <summary>
/// Одна треугольная грань TIN. Хранит индексы смежных треугольников по общим ребрам:
/// AB = ребро между вершинами A и B, BC = между B и C, CA = между C и A.
/// IsEdge*Visible — признак видимости исходного ребра.
/// </summary>
public sealed class TinTriangle
{
    public TinTriangle()
    {
    }

	public TinTriangle(TinPoint i, TinPoint j, TinPoint k)
	{
		this.VertexA = i;
		this.VertexB = j;
		this.VertexC = k;
	}

	public TinPoint VertexA { get; set; }
	public TinPoint VertexB { get; set; }
	public TinPoint VertexC { get; set; }

	// Индексы соседних треугольников по общим ребрам (null — граница).
	public int? AdjacentAB { get; set; }
	public int? AdjacentBC { get; set; }
	public int? AdjacentCA { get; set; }

	// Видимость исходных ребер: false — ребро скрыто.
	public bool IsEdgeABVisible { get; set; } = true;
	public bool IsEdgeBCVisible { get; set; } = true;
	public bool IsEdgeCAVisible { get; set; } = true;

	/// <summary>
	/// Yields a new edge object on each enumeration, in the order AB, BC, CA. That is the same
	/// order as the adjacency and visibility properties, so the n-th edge matches the n-th pair.
	/// </summary>
	public IEnumerable<TinEdge> Edges
	{
		get
		{
			yield return new TinEdge(this.VertexA, this.VertexB);
			yield return new TinEdge(this.VertexB, this.VertexC);
			yield return new TinEdge(this.VertexC, this.VertexA);
		}
	}

    public TinPoint Centroid => new(
        (VertexA.X + VertexB.X + VertexC.X) / 3d,
        (VertexA.Y + VertexB.Y + VertexC.Y) / 3d,
        (VertexA.Z + VertexB.Z + VertexC.Z) / 3d);

    /// <summary>
    /// Half the absolute 2D cross product of AB and AC, so vertex winding does not matter. For
    /// A(0,0), B(4,0), C(0,3): 4·3 − 0·0 = 12, and the area is 6.
    /// </summary>
    public double Area2D => Math.Abs((VertexB.X - VertexA.X) * (VertexC.Y - VertexA.Y) - (VertexC.X - VertexA.X) * (VertexB.Y - VertexA.Y)) / 2d;

    /// <summary>
    /// The point is inside when all three barycentric weights are at least k. The default, slightly
    /// negative k also accepts points on an edge or a rounding error outside it, while a positive k
    /// would require a margin inside. For A(0,0), B(1,0), C(0,1) and the point (0.25, 0.25), the
    /// weights are 0.5, 0.25 and 0.25, so it returns true.
    /// </summary>
    public bool ContainsXY(double i, double j, double k = -1E-08)
	{
		// num is twice the signed area. Dividing by it gives correct weights for either winding,
		// and a near-zero value means collinear vertices, which never contain anything.
		double num = (VertexB.Y - VertexC.Y) * (VertexA.X - VertexC.X) + (VertexC.X - VertexB.X) * (VertexA.Y - VertexC.Y);
		if (Math.Abs(num) < 1E-12)
		{
			return false;
		}
		double num2 = ((VertexB.Y - VertexC.Y) * (i - VertexC.X) + (VertexC.X - VertexB.X) * (j - VertexC.Y)) / num;
		double num3 = ((VertexC.Y - VertexA.Y) * (i - VertexC.X) + (VertexA.X - VertexC.X) * (j - VertexC.Y)) / num;
		// The three weights sum to 1, so the weight for C comes from the other two.
		double num4 = 1.0 - num2 - num3;
		return num2 >= k && num3 >= k && num4 >= k;
	}

	/// <summary>
	/// Containment is not checked here, so points outside the triangle are extrapolated on its
	/// plane. It returns false only for a degenerate triangle or a non-finite result. For the
	/// triangle above with Z values 10, 20 and 30 at (0.25, 0.25): 0.5·10 + 0.25·20 + 0.25·30 =
	/// 17.5.
	/// </summary>
	public bool InterpolateZ(double i, double j, out double k)
	{
		k = double.NaN;
		double num = (VertexB.Y - VertexC.Y) * (VertexA.X - VertexC.X) + (VertexC.X - VertexB.X) * (VertexA.Y - VertexC.Y);
		if (Math.Abs(num) < 1E-12)
		{
			return false;
		}
		double num2 = ((VertexB.Y - VertexC.Y) * (i - VertexC.X) + (VertexC.X - VertexB.X) * (j - VertexC.Y)) / num;
		double num3 = ((VertexC.Y - VertexA.Y) * (i - VertexC.X) + (VertexA.X - VertexC.X) * (j - VertexC.Y)) / num;
		double num4 = 1.0 - num2 - num3;
		k = num2 * VertexA.Z + num3 * VertexB.Z + num4 * VertexC.Z;
		return !double.IsNaN(k) && !double.IsInfinity(k);
	}

	/// <summary>
	/// Adjacency indices are copied unchanged. They stay valid only in a triangle list with the
	/// same order, which TinSurface.Clone keeps by cloning the triangles in sequence.
	/// </summary>
	public TinTriangle Clone() => new TinTriangle(VertexA, VertexB, VertexC)
	{
		AdjacentAB = AdjacentAB,
		AdjacentBC = AdjacentBC,
		AdjacentCA = AdjacentCA,
		IsEdgeABVisible = IsEdgeABVisible,
		IsEdgeBCVisible = IsEdgeBCVisible,
		IsEdgeCAVisible = IsEdgeCAVisible,
	};
}

/// <summary>
/// Линия разрыва (Breakline) для TIN.
/// </summary>
public sealed class TinBreakline
{
    public string Name { get; set; } = global::Localization.StringTable.bJA();
    public List<TinPoint> Vertices { get; set; } = new();
    public bool IsClosed { get; set; }
	public string LayerName { get; set; } = global::Localization.StringTable.bkn();
}

/// <summary>
/// Граница TIN.
/// </summary>
public sealed class TinBoundary
{
    public string Name { get; set; } = global::Localization.StringTable.BZW();
    public List<TinPoint> Vertices { get; set; } = new();
    public bool IsOuter { get; set; } = true;
}

/// <summary>
/// Запись контура: отметка + список точек ломаной.
/// </summary>
public sealed class TinContour
{
	public double Elevation { get; set; }
	public bool IsMajor { get; set; }
	public string LayerName { get; set; } = global::Localization.StringTable.bkO();
	public List<TinPoint> Points { get; set; } = new();
}

/// <summary>
/// Подпись контура, расставленная на кривой контура.
/// Координаты Position — точка привязки текста в плане (X/Y).
/// </summary>
public sealed class TinContourLabel
{
    public double Elevation { get; set; }
	public bool IsMajor { get; set; }
	public string LayerName { get; set; } = global::Localization.StringTable.bko();
	public string Text { get; set; } = string.Empty;
	public string TextStyleName { get; set; } = global::Localization.StringTable.WS();
	public double TextHeight { get; set; } = 2.5;
    public TinPoint Position { get; set; }
    public double RotationDegrees { get; set; }
}

/// <summary>
/// TIN-поверхность. Координаты: <see cref="TinPoint.X"/> = Easting, Y = Northing, Z = Elevation.
/// </summary>
public sealed class TinSurface
{
    /// <summary>
    /// Each new instance gets a fresh Guid, but Clone overwrites it with the source Id, so a copy
    /// and its source share an identity.
    /// </summary>
    public Guid Id { get; set; } = Guid.NewGuid();
    public string Name { get; set; } = global::Localization.StringTable.bkP();
	public string LayerName { get; set; } = global::Localization.StringTable.bkp();
	public List<TinPoint> Vertices { get; set; } = new();
	public List<TinTriangle> Triangles { get; set; } = new();
	public List<TinBreakline> Breaklines { get; set; } = new();
	public List<TinBoundary> Boundaries { get; set; } = new();
	public List<TinContour> ContourCache { get; set; } = new();

    /// <summary>True, если входной набор точек или настройки построения изменились и поверхность нуждается в пересборке.</summary>
    public bool IsDirty { get; set; }
    /// <summary>
    /// Both timestamps start at the UTC time of construction. Clone replaces them with the source
    /// values.
    /// </summary>
    public DateTimeOffset CreatedAt { get; set; } = DateTimeOffset.UtcNow;
    public DateTimeOffset UpdatedAt { get; set; } = DateTimeOffset.UtcNow;
    public Dictionary<string, string> Metadata { get; set; } = new();

    /// <summary>
    /// The Metadata copy compares keys case-insensitively. If the source contains keys that differ
    /// only by case, the dictionary constructor throws ArgumentException. Labels are not part of
    /// the surface, so nothing label-related is copied.
    /// </summary>
    public TinSurface Clone() => new()
    {
        Id = Id,
        Name = Name,
        LayerName = LayerName,
        Vertices = Vertices.ToList(),
        Triangles = Triangles.Select(t => t.Clone()).ToList(),
        Breaklines = Breaklines.Select(b => new TinBreakline
        {
            Name = b.Name,
            IsClosed = b.IsClosed,
            LayerName = b.LayerName,
            Vertices = b.Vertices.ToList(),
        }).ToList(),
        Boundaries = Boundaries.Select(b => new TinBoundary
        {
            Name = b.Name,
            IsOuter = b.IsOuter,
            Vertices = b.Vertices.ToList(),
        }).ToList(),
        ContourCache = ContourCache.Select(c => new TinContour
        {
            Elevation = c.Elevation,
            IsMajor = c.IsMajor,
            LayerName = c.LayerName,
            Points = c.Points.ToList(),
        }).ToList(),
        IsDirty = IsDirty,
        CreatedAt = CreatedAt,
        UpdatedAt = UpdatedAt,
        Metadata = new Dictionary<string, string>(Metadata, StringComparer.OrdinalIgnoreCase),
    };
}

/// <summary>
/// Точка съёмки: номер, координаты и атрибуты.
/// </summary>
public sealed class SurveyPoint
{
    public string PointNumber { get; set; } = string.Empty;
    public double Northing { get; set; }   // Y
    public double Easting { get; set; }    // X
    public double Elevation { get; set; }  // Z
    public string Description { get; set; } = string.Empty;
	public string PointGroup { get; set; } = global::Localization.StringTable.BHB();
	public string LayerName { get; set; } = global::Localization.StringTable.biZ();
	public bool Tinable { get; set; } = true;
	public string ColorName { get; set; } = global::Localization.StringTable.bHx();
    public int? Sequence { get; set; }

    /// <summary>
    /// Maps Easting to X and Northing to Y, which is the reverse of the order in which the
    /// properties are declared.
    /// </summary>
    public TinPoint ToTinPoint() => new(Easting, Northing, Elevation);
}

/// <summary>
/// Параметры построения TIN-поверхности.
/// </summary>
public sealed class TinGenerationOptions
{
	/// <summary>
	/// The defaults use the same string table entries as TinSurface.Name and TinSurface.LayerName.
	/// </summary>
	public string SurfaceName { get; set; } = global::Localization.StringTable.bkP();
	public string LayerName { get; set; } = global::Localization.StringTable.bkp();
	public string MeshType { get; set; } = global::Localization.StringTable.bkQ();
	public bool IncludeBreaklines { get; set; } = true;
	public bool RebuildContours { get; set; }
}
