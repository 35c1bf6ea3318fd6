/*
 * Reads the size, capture date and georeference of an uploaded orthophoto, turns it into TM grid
 * coordinates, and builds a record that places the image in a drawing. ExtractMetadata fills an
 * OrthophotoMetadata, using GDI+ GeoTIFF and EXIF tags on Windows 6.1 or later and only SkiaSharp
 * image size elsewhere. BuildCoordinatePreview uses that metadata or manual latitude and longitude
 * to produce grid coordinates for the chosen datum. BuildPlacementRecord then calls
 * ResolveDrawingGeometry, which picks a GeoTIFF affine shape or a size-based rectangle, and
 * ApplyPlacementAdjustments, which adds the offset and rotation. The preview should be built with
 * the same datum and parameters before the record is built, because the record copies the
 * preview's grid values.
 */
using System.Globalization;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Text;
using Localization;
using SkiaSharp;
using GalriNor.App.Models.Survey;
using GalriNor.App.Services.Survey;

namespace App.LotAdjustment;

/// <summary>
/// 업로드 GeoTIFF 형상을 우선 반영해 정사영상 메타데이터 추출, 좌표 미리보기, 도면 반영 기록 생성을 총괄한다.
/// </summary>
public sealed class OrthophotoImporter
{
    /// <summary>
    /// Extensions are matched case-insensitively against Path.GetExtension, which includes the
    /// leading dot.
    /// </summary>
    private static readonly HashSet<string> SupportedExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        StringTable.ahv(),
        StringTable.ahW(),
        StringTable.aht(),
        StringTable.ahU(),
        StringTable.ahu(),
        StringTable.ahV(),
        StringTable.Cmu(),
        StringTable.CmV()
    };

    /// <summary>
    /// Each option carries a key passed to the coordinate transformer and converters, plus the
    /// central meridian that FindNearestDatum compares against; some meridian values appear on more
    /// than one entry.
    /// </summary>
    private readonly IReadOnlyList<OrthophotoDatumOption> Datums = new global::Collections.ArrayReadOnlyList<OrthophotoDatumOption>(new OrthophotoDatumOption[]
    {
        new OrthophotoDatumOption(StringTable.boI(), StringTable.CmQ(), 117d),
        new OrthophotoDatumOption(StringTable.boi(), StringTable.Cmq(), 119d),
        new OrthophotoDatumOption(StringTable.boJ(), StringTable.CmR(), 121d),
        new OrthophotoDatumOption(StringTable.boj(), StringTable.Cmr(), 123d),
        new OrthophotoDatumOption(StringTable.boD(), StringTable.CmS(), 125d),
        new OrthophotoDatumOption(StringTable.CfF(), StringTable.Cms(), 127d),
        new OrthophotoDatumOption(StringTable.byz(), StringTable.CmT(), 118d),
        new OrthophotoDatumOption(StringTable.bZA(), StringTable.Cmt(), 117d),
        new OrthophotoDatumOption(StringTable.bZa(), StringTable.CmU(), 123d)
    });

    /// <summary>선택 가능한 TM 좌표계 목록이다.</summary>
    public IReadOnlyList<OrthophotoDatumOption> DatumOptions => Datums;

    /// <summary>영상 확장자가 정사영상 서브셋에서 지원하는지 판정한다.</summary>
    public bool IsSupportedExtension(string filePath) => SupportedExtensions.Contains(Path.GetExtension(filePath));

    /// <summary>영상 크기와 정사영상 좌표를 추출하되, GeoTIFF 내부 tie point와 아핀 변환을 1순위로 사용한다.</summary>
    public OrthophotoMetadata ExtractMetadata(string filePath)
    {
        // Failures are reported through ValidationMessage rather than exceptions, so callers
        // always receive an object with SourcePath set.
        OrthophotoMetadata metadata = new() { SourcePath = filePath };

        if (string.IsNullOrWhiteSpace(filePath) || !File.Exists(filePath))
        {
            metadata.ValidationMessage = "파일을 찾을 수 없습니다.";
            return metadata;
        }

        if (!IsSupportedExtension(filePath))
        {
            metadata.ValidationMessage = "지원하지 않는 영상 형식입니다.";
            return metadata;
        }

        // Only the exception types in the filter are caught; any other exception reaches the
        // caller, and fields filled before the failure stay set.
        try
        {
            // On Windows the GDI+ reader does all the work and returns at once; the SkiaSharp path
            // is only the fallback.
            if (OperatingSystem.IsWindowsVersionAtLeast(6, 1))
            {
                ReadWindowsImageMetadata(filePath, metadata);
                return metadata;
            }

            ReadManagedImageMetadata(filePath, metadata);
        }
        catch (Exception ex) when (ex is ArgumentException or FileNotFoundException or ExternalException or OutOfMemoryException)
        {
            metadata.ValidationMessage = "영상 메타데이터를 읽을 수 없습니다.";
        }

        return metadata;
    }

    /// <summary>중앙 자오선에 가장 가까운 드롭다운 항목을 찾아 UI 복원을 돕는다.</summary>
    public OrthophotoDatumOption FindNearestDatum(double centralMeridian)
    {
        // OrderBy is stable, so ties go to the earlier entry: a meridian of 126 is 1 away from
        // both 125 and 127, and the 125 entry wins; for 117 the first of the two 117 entries wins.
        return Datums
            .OrderBy(datum => Math.Abs(datum.CentralMeridian - centralMeridian))
            .FirstOrDefault() ?? Datums[2];
    }

    /// <summary>
    /// 투영 좌표계 GeoTIFF는 아핀 변환 결과를 그대로 쓴다.
    /// 경위도는 PRS로 변환한 뒤 선택한 TM 좌표계의 그리드 좌표로 변환한다.
    /// </summary>
    public OrthophotoCoordinatePreview BuildCoordinatePreview(
        OrthophotoMetadata? metadata,
        bool useMetadata,
        double? overrideLatitude,
        double? overrideLongitude,
        OrthophotoDatumOption datum)
    {
        // Image coordinates are used only when metadata use is requested and the metadata actually
        // holds a location; otherwise the override values are used.
        bool useImageCoordinate = useMetadata && metadata?.HasGeoLocation == true;
        // A valid, non-geographic GeoTIFF skips the WGS-to-PRS step entirely and uses the
        // transformer's affine result; geographic GeoTIFFs fall through to the latitude/longitude
        // path below.
        if (useMetadata && metadata?.GeoTiffCoordinateSystem?.IsValid == true && !metadata.IsGeographic)
        {
            OrthophotoTransformationResult transformed = new OrthophotoTransformer().Transform(
                metadata.GeoTiffCoordinateSystem,
                metadata.WidthPixels,
                metadata.HeightPixels,
                datum.Key);
            // The insertion point's Y becomes the northing and X the easting; on failure only the
            // transformer's message is returned and HasCoordinates stays false.
            return transformed.Success
                ? new OrthophotoCoordinatePreview
                {
                    HasCoordinates = true,
                    GridNorthing = transformed.InsertionPoint.Y,
                    GridEasting = transformed.InsertionPoint.X,
                    Message = transformed.Message
                }
                : new OrthophotoCoordinatePreview { Message = transformed.Message };
        }

        double? sourceLatitude = useImageCoordinate ? metadata?.Latitude : overrideLatitude;
        double? sourceLongitude = useImageCoordinate ? metadata?.Longitude : overrideLongitude;
        // Manual coordinates with both values within 0.0000005 degrees of zero count as not
        // entered, so an override of (0, 0) produces the missing-coordinate message; image
        // coordinates are never discarded this way.
        if (!useImageCoordinate && NearZero(sourceLatitude, sourceLongitude))
        {
            sourceLatitude = null;
            sourceLongitude = null;
        }

        if (!sourceLatitude.HasValue || !sourceLongitude.HasValue)
        {
            return new OrthophotoCoordinatePreview
            {
                Message = "좌표 변환 문제: TM 원점의 실제 위도·경도가 없어 문제를 조정할 수 없습니다."
            };
        }

        try
        {
            // Decimal degrees are formatted as DMS text for the PRS converter, and its decimal
            // output then feeds the grid converter with the selected datum key.
            OrthophotoWgsToPrsConverter.PrsConversionResult prs = OrthophotoWgsToPrsConverter.ConvertWgsToPrs(
                StringTable.CmL(),
                OrthophotoTransformer.FormatDms(sourceLatitude.Value),
                OrthophotoTransformer.FormatDms(sourceLongitude.Value),
                0d);

            OrthophotoGeoToGridConverter.GridConversionResult grid = OrthophotoGeoToGridConverter.ConvertToGrid(
                StringTable.CmL(),
                prs.DecimalLatitude,
                prs.DecimalLongitude,
                datum.Key);

            return new OrthophotoCoordinatePreview
            {
                HasCoordinates = true,
                SourceLatitude = sourceLatitude,
                SourceLongitude = sourceLongitude,
                PrsLatitude = prs.DecimalLatitude,
                PrsLongitude = prs.DecimalLongitude,
                GridNorthing = grid.Northing,
                GridEasting = grid.Easting,
                Message = "PRS → TM 계산값이 현재 화면의 도엽 X·Y와 영상 물리 크기로 DXF 삽입 좌표를 결정합니다."
            };
        }
        catch
        {
            // Any exception from either conversion step produces a preview that keeps the source
            // latitude and longitude but has HasCoordinates false and no grid values.
            return new OrthophotoCoordinatePreview
            {
                SourceLatitude = sourceLatitude,
                SourceLongitude = sourceLongitude,
                Message = "좌표 변환 불가: 입력 위도·경도는 확인되지만 좌표 발산, 특이점, magic number, null 반환 검출로 실패했습니다."
            };
        }
    }

    /// <summary>검증된 파라미터를 원본 경로와 함께 도면 반영 기록으로 변환한다.</summary>
    public OrthophotoPlacementRecord BuildPlacementRecord(
        OrthophotoImageItem item,
        OrthophotoInsertionParameters parameters,
        OrthophotoCoordinatePreview coordinatePreview)
    {
        // Metadata is dereferenced directly, so each item must carry a non-null Metadata before a
        // record is built.
        OrthophotoMetadata metadata = item.Metadata;
        (MapPoint insertionPoint, MapVector widthVector, MapVector heightVector, bool hasValidCoordinates, string status) =
            ResolveDrawingGeometry(metadata, item.FilePath, parameters, coordinatePreview);

        // A blank target layer falls back to a default name, transparency is clamped so 150
        // becomes 100 and -5 becomes 0, and the width and height in meters are the vector lengths,
        // which rotation does not change.
        return new OrthophotoPlacementRecord
        {
            SourceFilePath = item.FilePath,
            SourceFileName = item.FileName,
            DatumKey = parameters.Datum.Key,
            DatumDisplayName = parameters.Datum.DisplayName,
            TargetLayer = string.IsNullOrWhiteSpace(parameters.TargetLayer) ? StringTable.CmL() : parameters.TargetLayer.Trim(),
            NorthRotationDegrees = parameters.NorthRotationDegrees,
            TransparencyPercent = Math.Clamp(parameters.TransparencyPercent, 0d, 100d),
            OffsetX = parameters.OffsetX,
            OffsetY = parameters.OffsetY,
            AutoZoom = parameters.AutoZoom,
            UseMetadata = parameters.UseMetadata,
            HasValidCoordinates = hasValidCoordinates,
            MetadataLatitude = metadata.Latitude,
            MetadataLongitude = metadata.Longitude,
            CaptureDate = metadata.CaptureDate,
            PixelSizeMeters = metadata.PixelSizeMeters,
            WidthPixels = metadata.WidthPixels,
            HeightPixels = metadata.HeightPixels,
            OverrideLatitude = parameters.OverrideLatitude,
            OverrideLongitude = parameters.OverrideLongitude,
            PrsLatitude = coordinatePreview.PrsLatitude,
            PrsLongitude = coordinatePreview.PrsLongitude,
            GridNorthing = coordinatePreview.GridNorthing,
            GridEasting = coordinatePreview.GridEasting,
            InsertionNorthing = insertionPoint.Y,
            InsertionEasting = insertionPoint.X,
            WidthVectorX = widthVector.X,
            WidthVectorY = widthVector.Y,
            HeightVectorX = heightVector.X,
            HeightVectorY = heightVector.Y,
            WidthMeters = widthVector.Length,
            HeightMeters = heightVector.Length,
            CoordinateSystem = metadata.CoordinateSystem,
            ProjectionName = metadata.ProjectionName,
            EpsgCode = metadata.EpsgCode,
            Status = status
        };
    }

    /// <summary>GeoTIFF 형상, 경위도 보정점, 삽입 보정값을 평면 x/y 벡터로 통합한다.</summary>
    private static (
        MapPoint InsertionPoint,
        MapVector WidthVector,
        MapVector HeightVector,
        bool HasValidCoordinates,
        string Status) ResolveDrawingGeometry(
        OrthophotoMetadata metadata,
        string filePath,
        OrthophotoInsertionParameters parameters,
        OrthophotoCoordinatePreview coordinatePreview)
    {
        // Unlike the preview's projected branch, this path also requires HasGeoLocation, so a
        // valid GeoTIFF without a resolved location falls back to the size-based rectangle.
        bool hasGeoTiffGeometry = parameters.UseMetadata && metadata.HasGeoLocation && metadata.GeoTiffCoordinateSystem?.IsValid == true;
        // The insertion point stays at the origin and coordinates stay invalid unless the GeoTIFF
        // or the preview supplies a position.
        MapPoint insertionPoint = new(0d, 0d);
        MapVector widthVector;
        MapVector heightVector;
        bool hasValidCoordinates = false;
        string status = "카스 좌표 데이터가 다입니다";

        if (hasGeoTiffGeometry && metadata.GeoTiffCoordinateSystem is not null)
        {
            // On success the transformer's insertion point and edge vectors are used as they are,
            // before offset and rotation; on failure control falls through to the rectangle built
            // from the image size.
            OrthophotoTransformationResult transformation = new OrthophotoTransformer().Transform(
                metadata.GeoTiffCoordinateSystem,
                metadata.WidthPixels,
                metadata.HeightPixels,
                parameters.Datum.Key);
            if (transformation.Success)
            {
                insertionPoint = transformation.InsertionPoint;
                widthVector = transformation.WidthVector;
                heightVector = transformation.HeightVector;
                hasValidCoordinates = true;
                status = transformation.Message;
                return ApplyPlacementAdjustments(insertionPoint, widthVector, heightVector, parameters, hasValidCoordinates, status);
            }
        }

        (double mapWidth, double mapHeight) = ResolveMapSize(metadata, filePath);
        // The fallback shape is an axis-aligned rectangle with its width along +X and its height
        // along +Y.
        widthVector = new MapVector(mapWidth, 0d);
        heightVector = new MapVector(0d, mapHeight);

        // A missing override reads as 0 here, so this branch also covers an unset override; both
        // branches take the same point from the preview and differ only in status text, for
        // example UseMetadata false with an override latitude of 37.5 takes the else branch.
        if (parameters.UseMetadata || (parameters.OverrideLatitude.GetValueOrDefault() == 0 && parameters.OverrideLongitude.GetValueOrDefault() == 0))
        {
            if (coordinatePreview.HasCoordinates)
            {
                insertionPoint = new MapPoint(coordinatePreview.GridEasting.GetValueOrDefault(), coordinatePreview.GridNorthing.GetValueOrDefault());
                hasValidCoordinates = true;
                status = "PRS → TM 계산값이 DXF 삽입 기준점으로 적용됩니다";
            }
        }
        else if (coordinatePreview.HasCoordinates)
        {
            insertionPoint = new MapPoint(coordinatePreview.GridEasting.GetValueOrDefault(), coordinatePreview.GridNorthing.GetValueOrDefault());
            hasValidCoordinates = true;
            status = "보정 좌표가 DXF 삽입 기준점으로 적용됩니다";
        }

        // Offset and rotation are applied on every path, including when no valid coordinates were
        // found.
        return ApplyPlacementAdjustments(insertionPoint, widthVector, heightVector, parameters, hasValidCoordinates, status);
    }

    /// <summary>평행 이동은 삽입점에, 북방향 회전은 두 변 벡터에 적용한다.</summary>
    private static (
        MapPoint InsertionPoint,
        MapVector WidthVector,
        MapVector HeightVector,
        bool HasValidCoordinates,
        string Status) ApplyPlacementAdjustments(
        MapPoint insertionPoint,
        MapVector widthVector,
        MapVector heightVector,
        OrthophotoInsertionParameters parameters,
        bool hasValidCoordinates,
        string status)
    {
        // The offset is added in map units, X to the easting and Y to the northing.
        insertionPoint = new MapPoint(insertionPoint.X + parameters.OffsetX, insertionPoint.Y + parameters.OffsetY);

        // Rotations of 0.001 degrees or less are ignored and leave both edge vectors unchanged.
        if (Math.Abs(parameters.NorthRotationDegrees) > 0.001d)
        {
            // For example, 90 degrees becomes π/2 radians before both edge vectors are rotated by
            // the same angle, which keeps them perpendicular.
            double radians = parameters.NorthRotationDegrees * Math.PI / 180d;
            widthVector = widthVector.Rotate(radians);
            heightVector = heightVector.Rotate(radians);
        }

        return (insertionPoint, widthVector, heightVector, hasValidCoordinates, status);
    }

    /// <summary>메타데이터의 물리적 크기를 우선 사용하고, 경위도 픽셀 크기는 원본 픽셀 수만 읽어 계산한다.</summary>
    private static (double Width, double Height) ResolveMapSize(OrthophotoMetadata metadata, string filePath)
    {
        // A missing or non-positive pixel size becomes 0, which marks it as unknown for the steps
        // below.
        double pixelSize = metadata.PixelSizeMeters is > 0 ? metadata.PixelSizeMeters.Value : 0d;
        int width = metadata.WidthPixels;
        int height = metadata.HeightPixels;

        // XMP 미기재 WebP 등도 영상 픽셀 크기만으로 형상 폭/높이를 만든다.
        if ((width <= 0 || height <= 0) && OperatingSystem.IsWindowsVersionAtLeast(6, 1))
        {
            // The image is reopened only when a dimension is missing; if that fails, each missing
            // dimension becomes 100 pixels, while off Windows a missing dimension stays 0 and
            // yields a zero-length edge.
            try
            {
                using System.Drawing.Image windowsImage = System.Drawing.Image.FromFile(filePath);
                width = windowsImage.Width;
                height = windowsImage.Height;
            }
            catch
            {
                width = width > 0 ? width : 100;
                height = height > 0 ? height : 100;
            }
        }

        // Degrees are converted with 111320 m per degree of latitude and 111320·cos(latitude) per
        // degree of longitude, using the stored latitude or 0 when it is absent. At 60° the
        // longitude factor is 55660, so a scale of 0.00001° gives 0.5566 m in X and 1.1132 m in Y,
        // and the smaller value, 0.5566, is used.
        if (pixelSize <= 0 && metadata.IsGeographic && metadata.PixelScaleXDegrees.HasValue && metadata.PixelScaleYDegrees.HasValue)
        {
            double centerLatitudeRadians = metadata.Latitude.GetValueOrDefault() * Math.PI / 180d;
            double metersPerLongitudeDegree = 111320d * Math.Cos(centerLatitudeRadians);
            double xMeters = Math.Abs(metadata.PixelScaleXDegrees.Value) * metersPerLongitudeDegree;
            double yMeters = Math.Abs(metadata.PixelScaleYDegrees.Value) * 111320d;
            // When one axis yields zero or less, the other axis value is taken instead of the
            // minimum.
            pixelSize = xMeters > 0 && yMeters > 0 ? Math.Min(xMeters, yMeters) : Math.Max(xMeters, yMeters);
        }

        // With no usable pixel size, one pixel counts as one meter, so a 4000×3000 image becomes a
        // 4000×3000 rectangle.
        if (pixelSize <= 0)
        {
            pixelSize = 1d;
        }

        return (width * pixelSize, height * pixelSize);
    }

    /// <summary>Windows GDI+로 영상 크기, EXIF 촬영일, GeoTIFF 태그와 GPS 좌표를 읽는다.</summary>
    [SupportedOSPlatform("windows6.1")]
    private static void ReadWindowsImageMetadata(string filePath, OrthophotoMetadata metadata)
    {
        using System.Drawing.Image image = System.Drawing.Image.FromFile(filePath);
        // Size is recorded before any tag parsing, so it remains available even if later steps
        // find no georeference.
        metadata.WidthPixels = image.Width;
        metadata.HeightPixels = image.Height;
        // The capture date is stored as yyyy-MM-dd text, or as an empty string when the tag is
        // missing or cannot be parsed.
        metadata.CaptureDate = ReadWindowsCaptureDate(image)?.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) ?? string.Empty;

        // GeoTIFF tags take priority; EXIF GPS and resolution are read only when the GeoTIFF
        // information is invalid.
        GeoTiffCrs geoTiff = GeoTiffReader.ReadGeoTiffInfo(image);
        metadata.GeoTiffCoordinateSystem = geoTiff;
        if (geoTiff.IsValid)
        {
            metadata.EpsgCode = geoTiff.EpsgCode;
            metadata.ProjectionName = string.IsNullOrWhiteSpace(geoTiff.ProjectionName) ? geoTiff.Citation : geoTiff.ProjectionName;
            metadata.IsGeographic = geoTiff.SystemType == GeoTiffModelType.Straight;
            metadata.CoordinateSystem = "GeoTIFF 내부 태그";
            metadata.ValidationMessage = string.Join(" · ", geoTiff.ValidationMessages);

            // The first tie point's world X and Y are stored as longitude and latitude even for
            // projected systems, and only when the bounds resolve and at least one tie point
            // exists.
            if (geoTiff.TryResolveBounds(image.Width, image.Height, out GeoWorldBounds bounds))
            {
                metadata.WorldBounds = bounds;
                if (geoTiff.Tiepoints.Count > 0)
                {
                    GeoTiffTiePoint firstPoint = geoTiff.Tiepoints[0];
                    metadata.Longitude = firstPoint.WorldX;
                    metadata.Latitude = firstPoint.WorldY;
                }
            }

            // The latitude used here is the first tie point's Y or 0, and the degree scales are
            // kept so ResolveMapSize can redo the conversion.
            if (metadata.IsGeographic && geoTiff.PixelScaleX > 0 && geoTiff.PixelScaleY > 0)
            {
                double latitudeRadians = metadata.Latitude.GetValueOrDefault() * Math.PI / 180d;
                double metersPerLongitudeDegree = 111320d * Math.Cos(latitudeRadians);
                metadata.PixelSizeMeters = Math.Min(geoTiff.PixelScaleX * metersPerLongitudeDegree, geoTiff.PixelScaleY * 111320d);
                metadata.PixelScaleXDegrees = geoTiff.PixelScaleX;
                metadata.PixelScaleYDegrees = geoTiff.PixelScaleY;
                return;
            }

            // For projected systems only the X scale is used, converted to meters through
            // LinearUnitSize.
            if (!metadata.IsGeographic && geoTiff.PixelScaleX > 0)
            {
                metadata.PixelSizeMeters = geoTiff.PixelScaleX * geoTiff.LinearUnitSize;
            }

            return;
        }

        // GPS is read before resolution, and the resulting HasGeoLocation selects which of the two
        // messages is shown.
        ReadExifGpsMetadata(image, metadata);
        ReadExifDpiPixelSizeMetadata(image, metadata);
        metadata.ValidationMessage = metadata.HasGeoLocation
            ? "원좌표가 다입니다. 분해능은 현재 입력값을 사용합니다."
            : "지리참조(GeoTIFF/EXIF GPS/worldfile)가 없어 보정 좌표가 필요합니다.";
    }

    /// <summary>비 Windows 환경에서는 SkiaSharp으로 영상 크기만 읽고 원본 좌표는 비워 둔다.</summary>
    private static void ReadManagedImageMetadata(string filePath, OrthophotoMetadata metadata)
    {
        using SKCodec? codec = SKCodec.Create(filePath);
        // When no codec can be created, only the message is set and the width and height stay at
        // their defaults.
        if (codec is null)
        {
            metadata.ValidationMessage = "영상 메타데이터를 읽을 수 없습니다.";
            return;
        }

        // Only width and height are read here; latitude, longitude and pixel size remain unset, so
        // placement relies on override coordinates.
        metadata.WidthPixels = codec.Info.Width;
        metadata.HeightPixels = codec.Info.Height;
        metadata.ValidationMessage = "WebP는 원본 좌표가 포함되지 않아 보정 좌표가 필요합니다.";
    }

    /// <summary>EXIF DateTimeOriginal(36867)에서 촬영일을 읽는다.</summary>
    [SupportedOSPlatform("windows6.1")]
    private static DateTime? ReadWindowsCaptureDate(System.Drawing.Image image)
    {
        // EXIF stores this value as ASCII text in "yyyy:MM:dd HH:mm:ss" form; an empty or
        // malformed value fails the parse and yields null, and the UTC flags leave the parsed
        // value unshifted.
        string value = ReadWindowsAsciiExifProperty(image, 36867);
        return DateTime.TryParseExact(value, "yyyy:MM:dd HH:mm:ss", CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out DateTime captureDate)
            ? captureDate
            : null;
    }

    /// <summary>ASCII EXIF 속성을 읽고 JPEG 패딩 null 문자를 제거한다.</summary>
    [SupportedOSPlatform("windows6.1")]
    private static string ReadWindowsAsciiExifProperty(System.Drawing.Image image, int propertyId)
    {
        // The first property with the matching id is used; a missing or empty value gives an empty
        // string, and trailing NUL padding and spaces are trimmed.
        System.Drawing.Imaging.PropertyItem? property = image.PropertyItems.FirstOrDefault(item => item.Id == propertyId);
        return property?.Value is { Length: > 0 } value
            ? Encoding.ASCII.GetString(value).Trim('\0', ' ')
            : string.Empty;
    }

    /// <summary>EXIF GPS 도분초(DMS)를 10진도 위도·경도로 읽는다.</summary>
    [SupportedOSPlatform("windows6.1")]
    private static void ReadExifGpsMetadata(System.Drawing.Image image, OrthophotoMetadata metadata)
    {
        // EXIF GPS tags 1 to 4 hold the latitude reference, latitude, longitude reference and
        // longitude.
        string latitudeRef = ReadWindowsAsciiExifProperty(image, 1);
        double? latitude = ReadExifGpsCoordinate(image, 2);
        string longitudeRef = ReadWindowsAsciiExifProperty(image, 3);
        double? longitude = ReadExifGpsCoordinate(image, 4);

        if (latitude.HasValue)
        {
            // Only an "S" reference makes the latitude negative; any other or missing reference
            // keeps it positive, and the same rule applies to "W" for longitude.
            metadata.Latitude = latitudeRef.Equals("S", StringComparison.OrdinalIgnoreCase) ? -latitude.Value : latitude.Value;
        }

        if (longitude.HasValue)
        {
            metadata.Longitude = longitudeRef.Equals("W", StringComparison.OrdinalIgnoreCase) ? -longitude.Value : longitude.Value;
        }
    }

    /// <summary>EXIF XResolution/ResolutionUnit로 픽셀 크기를 계산해 형상 폭과 높이의 기본값으로 둔다.</summary>
    [SupportedOSPlatform("windows6.1")]
    private static void ReadExifDpiPixelSizeMetadata(System.Drawing.Image image, OrthophotoMetadata metadata)
    {
        // EXIF tags 282, 283 and 296 are XResolution, YResolution and ResolutionUnit.
        double? xResolution = ReadExifRational(image, 282, 0);
        double? yResolution = ReadExifRational(image, 283, 0);
        short unit = ReadExifUnsignedShort(image, 296);
        // If either resolution is missing or zero, any existing pixel size is left unchanged.
        if (!xResolution.HasValue || !yResolution.HasValue || xResolution.Value <= 0 || yResolution.Value <= 0)
        {
            return;
        }

        // Unit 2 means inches and unit 3 means centimeters; any other value, including the 0
        // returned for a missing tag, is treated as meters per unit.
        double unitMeters = unit switch
        {
            2 => 0.0254d,
            3 => 0.01d,
            _ => 1d
        };
        // The pixel size is the mean of the two axes, so 300 dpi on both axes gives 0.0254 / 300 ≈
        // 0.0000847 m.
        metadata.PixelSizeMeters = ((unitMeters / xResolution.Value) + (unitMeters / yResolution.Value)) / 2d;
    }

    /// <summary>GPS 도/분/초 세 개의 rational 값을 10진도로 만든다.</summary>
    [SupportedOSPlatform("windows6.1")]
    private static double? ReadExifGpsCoordinate(System.Drawing.Image image, int propertyId)
    {
        // Degrees, minutes and seconds are three consecutive 8-byte rationals at offsets 0, 8 and
        // 16; for example 37/1, 30/1 and 0/1 give 37.5.
        double? degree = ReadExifRational(image, propertyId, 0);
        double? minute = ReadExifRational(image, propertyId, 8);
        double? second = ReadExifRational(image, propertyId, 16);
        return degree.HasValue && minute.HasValue && second.HasValue
            ? degree.Value + (minute.Value / 60d) + (second.Value / 3600d)
            : null;
    }

    /// <summary>EXIF rational(32비트 분자/32비트 분모)에서 지정한 오프셋의 값을 읽는다.</summary>
    [SupportedOSPlatform("windows6.1")]
    private static double? ReadExifRational(System.Drawing.Image image, int propertyId, int offset)
    {
        byte[]? value = image.PropertyItems.FirstOrDefault(item => item.Id == propertyId)?.Value;
        // Each rational needs 8 bytes starting at the offset, so a short array yields null rather
        // than an exception.
        if (value is null || value.Length < offset + 8)
        {
            return null;
        }

        uint numerator = BitConverter.ToUInt32(value, offset);
        uint denominator = BitConverter.ToUInt32(value, offset + 4);
        // A zero denominator yields null, which in turn makes the whole GPS coordinate null.
        return denominator == 0 ? null : (double)numerator / denominator;
    }

    /// <summary>EXIF UnsignedShort를 읽어 해상도 단위 판정에 사용한다.</summary>
    [SupportedOSPlatform("windows6.1")]
    private static short ReadExifUnsignedShort(System.Drawing.Image image, int propertyId)
    {
        byte[]? value = image.PropertyItems.FirstOrDefault(item => item.Id == propertyId)?.Value;
        // The first two bytes are read as a signed 16-bit value, and an array shorter than two
        // bytes gives 0.
        return value is { Length: >= 2 } ? BitConverter.ToInt16(value, 0) : (short)0;
    }

    /// <summary>
    /// Both values must be present and within 0.0000005 degrees of zero; if either one is null, the
    /// result is false.
    /// </summary>
    private static bool NearZero(double? latitude, double? longitude) => latitude.HasValue && longitude.HasValue && Math.Abs(latitude.Value) < 0.0000005d && Math.Abs(longitude.Value) < 0.0000005d;
}
