/*
 * Plain data shapes with public setters for a volume cross-section project: a project holds base
 * and overlay mesh descriptions, surface selections and sections, and each section holds
 * per-surface profiles made of points with 3D locations. Static factory methods copy live
 * selections and SectionProfile objects into these shapes, and ToSectionProfile and ToSectionPoint
 * rebuild live objects from them. VolumeSectionProfileData.CreateFrom builds its base profile
 * through VolumeTinProfileData.FromSectionProfile and passes the same source section, so length
 * and exaggeration fall back the same way at both levels. Points go through VolumePoint3DData,
 * which maps to and from TinPoint.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace GalriNor.App.Services.Terrain;

public sealed class VolumeCrossSectionProject
{
    public string DrawingName { get; set; }
    public string AlignmentName { get; set; }
    /// <summary>
    /// Defaults to local time (DateTime.Now, not UTC), taken when the object is constructed.
    /// </summary>
    public DateTime GeneratedDate { get; set; } = DateTime.Now;
    public VolumeTinMeshInfo? BaseTINMesh { get; set; }
    public List<VolumeTinMeshInfo> OverlayTINMeshes { get; set; } = [];
    public List<VolumeSurfaceSelectionData> SurfaceSelections { get; set; } = [];
    public List<VolumeSectionProfileData> Sections { get; set; } = [];
}

public sealed class VolumeTinMeshInfo
{
    public string TINName { get; set; }

    /// <summary>
    /// Alias of TINName: both read and write the same value, so setting either one changes both.
    /// </summary>
    public string Name
    {
        get => this.TINName;
        set => this.TINName = value;
    }

    public string Layer { get; set; }
    public string ObjectIdHandle { get; set; }
    /// <summary>
    /// Defaults come from the localized string table; FromSelection overwrites them with the
    /// selection's values, even when those are null.
    /// </summary>
    public string DisplayColor { get; set; } = global::Localization.StringTable.bHx();
    public string LineStyle { get; set; } = global::Localization.StringTable.bHv();

    /// <summary>
    /// ObjectIdHandle falls back to the EntityId Guid text when the selection's handle is null,
    /// empty or whitespace, so a handle of "  " yields the Guid string.
    /// </summary>
    public static VolumeTinMeshInfo FromSelection(VolumeSurfaceSelection selection) => new()
    {
        TINName = selection.SurfaceName,
        Layer = selection.Layer,
        ObjectIdHandle = string.IsNullOrWhiteSpace(selection.ObjectHandle)
            ? selection.EntityId.ToString()
            : selection.ObjectHandle,
        DisplayColor = selection.DisplayColor,
        LineStyle = selection.LineStyle
    };
}

public sealed class VolumeSurfaceSelectionData
{
    public Guid EntityId { get; set; }
    public string ObjectHandle { get; set; }
    public string SurfaceName { get; set; }
    public string Layer { get; set; }
    public string DisplayColor { get; set; }
    public string LineStyle { get; set; }
    public bool Include { get; set; }
    public bool IsBase { get; set; }

    /// <summary>
    /// Copies every field as is, unlike VolumeTinMeshInfo.FromSelection, which folds the handle and
    /// the entity id into one value.
    /// </summary>
    public static VolumeSurfaceSelectionData FromSelection(VolumeSurfaceSelection selection) => new()
    {
        EntityId = selection.EntityId,
        ObjectHandle = selection.ObjectHandle,
        SurfaceName = selection.SurfaceName,
        Layer = selection.Layer,
        DisplayColor = selection.DisplayColor,
        LineStyle = selection.LineStyle,
        Include = selection.Include,
        IsBase = selection.IsBase
    };
}

public sealed class VolumeSectionProfileData
{
    public string UniqueId { get; set; }
    public string SectionLineHandle { get; set; }
    public double StationNumber { get; set; }
    public string SectionName { get; set; }
    public VolumePoint3DData StartPoint { get; set; }
    public VolumePoint3DData EndPoint { get; set; }
    public double TotalLength { get; set; }
    /// <summary>
    /// 1.0 means no vertical scaling; CreateFrom and FromSectionProfile replace zero or negative
    /// values with 1.0.
    /// </summary>
    public double VerticalExaggeration { get; set; } = 1.0;
    public VolumeTinProfileData BaseProfile { get; set; }
    public List<VolumeTinProfileData> OverlayProfiles { get; set; } = [];
    public string BaseSurfaceHandle { get; set; }

    /// <summary>
    /// Combines a stored section with a freshly computed profile. OverlayProfiles is not set here,
    /// so the result's overlay list starts empty whatever the source held.
    /// </summary>
    public static VolumeSectionProfileData CreateFrom(
        VolumeSectionProfileData source,
        SectionProfile profile,
        VolumeSurfaceSelection baseSurface,
        bool isBase)
    {
        return new VolumeSectionProfileData
        {
            UniqueId = source.UniqueId ?? Guid.NewGuid().ToString(),
            SectionLineHandle = source.SectionLineHandle,
            StationNumber = source.StationNumber,
            SectionName = source.SectionName,
            StartPoint = source.StartPoint,
            EndPoint = source.EndPoint,
            TotalLength = source.TotalLength > 0 ? source.TotalLength : profile.TotalLength,
            VerticalExaggeration = source.VerticalExaggeration > 0 ? source.VerticalExaggeration : 1.0,
            BaseSurfaceHandle = isBase ? baseSurface.GetHandleOrId() : source.BaseSurfaceHandle,
            BaseProfile = VolumeTinProfileData.FromSectionProfile(profile, baseSurface, isBase, source)
        };
    }
}

public sealed class VolumeTinProfileData
{
    public string TINName { get; set; }
    public string SurfaceHandle { get; set; }
    public string SurfaceName { get; set; }
    public string DisplayColor { get; set; } = global::Localization.StringTable.bHx();
    public string LineStyle { get; set; } = global::Localization.StringTable.bHv();
    public bool IsBase { get; set; }
    public VolumePoint3DData StartPoint { get; set; }
    public VolumePoint3DData EndPoint { get; set; }
    public double TotalLength { get; set; }
    public double VerticalExaggeration { get; set; } = 1.0;
    public List<VolumeSectionPointData> Points { get; set; } = [];
    public double MinElevation { get; set; }
    public double MaxElevation { get; set; }

    /// <summary>
    /// The name falls back from SurfaceName to TINName, then to the section name, then to a
    /// localized default; only null moves to the next choice, so an empty string is kept. Points
    /// are converted in their stored order.
    /// </summary>
    public SectionProfile ToSectionProfile(VolumeSectionProfileData section)
    {
        var profile = new SectionProfile
        {
            SurfaceName = this.SurfaceName ?? this.TINName ?? section.SectionName ?? global::Localization.StringTable.aaP(),
            Station = section.StationNumber
        };

        foreach (var point in Points)
            profile.Points.Add(point.ToSectionPoint());

        return profile;
    }

    /// <summary>
    /// Min and max elevation are 0 when the profile has no points; otherwise, for elevations 10.2,
    /// 8.7 and 12.1, they are 8.7 and 12.1. Each point is copied into a new VolumeSectionPointData.
    /// </summary>
    public static VolumeTinProfileData FromSectionProfile(
        SectionProfile profile,
        VolumeSurfaceSelection surface,
        bool isBase,
        VolumeSectionProfileData section)
    {
        return new VolumeTinProfileData
        {
            TINName = surface.SurfaceName,
            SurfaceHandle = surface.GetHandleOrId(),
            SurfaceName = surface.SurfaceName,
            DisplayColor = surface.DisplayColor,
            LineStyle = surface.LineStyle,
            IsBase = isBase,
            StartPoint = section.StartPoint,
            EndPoint = section.EndPoint,
            TotalLength = section.TotalLength > 0 ? section.TotalLength : profile.TotalLength,
            VerticalExaggeration = section.VerticalExaggeration > 0 ? section.VerticalExaggeration : 1.0,
            MinElevation = profile.Points.Count == 0 ? 0 : profile.Points.Min(p => p.Elevation),
            MaxElevation = profile.Points.Count == 0 ? 0 : profile.Points.Max(p => p.Elevation),
            Points = profile.Points.Select(p => new VolumeSectionPointData(p)).ToList()
        };
    }
}

public sealed class VolumeSectionPointData
{
    public double Distance { get; set; }
    public double Elevation { get; set; }
    public double Offset { get; set; }
    public VolumePoint3DData Location3D { get; set; }
    public bool IsTINIntersection { get; set; }

    public VolumeSectionPointData()
    {
    }

    public VolumeSectionPointData(SectionPoint point)
    {
        Distance = point.Distance;
        Elevation = point.Elevation;
        Offset = point.Offset;
        IsTINIntersection = point.IsTinIntersection;
        // Location3D is always set here, so ToSectionPoint only needs its fallback for data built
        // with the parameterless constructor.
        Location3D = new VolumePoint3DData(point.WorldPoint);
    }

    public SectionPoint ToSectionPoint()
    {
        // Without a stored 3D location, the world point is placed at X=0, Y=0, with the stored
        // elevation as Z.
        var world = Location3D?.ToTinPoint() ?? new TinPoint(0, 0, Elevation);

        return new SectionPoint
        {
            Distance = Distance,
            Elevation = Elevation,
            WorldPoint = world,
            Offset = Offset,
            IsTinIntersection = IsTINIntersection
        };
    }
}

public sealed class VolumePoint3DData
{
    public double X { get; set; }
    public double Y { get; set; }
    public double Z { get; set; }

    public VolumePoint3DData()
    {
    }

    public VolumePoint3DData(TinPoint point)
    {
        X = point.X;
        Y = point.Y;
        Z = point.Z;
    }

    /// <summary>
    /// Rebuilds a TinPoint from the copied coordinates, the reverse of the TinPoint constructor
    /// above.
    /// </summary>
    public TinPoint ToTinPoint() => new(X, Y, Z);
}
