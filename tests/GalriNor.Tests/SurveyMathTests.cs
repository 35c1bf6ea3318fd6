using ParcelImport;
using Xunit;

namespace GalriNor.Tests;

public class SurveyMathTests
{
    /// <summary>
    /// A boundary file of bearing-and-distance courses, written in the several bearing forms the
    /// reader takes, is traversed from 0,0 into a closed 10 by 10 lot: four corners, four courses,
    /// area 100 and no misclosure. A line it cannot read is skipped.
    /// </summary>
    [Fact]
    public void BoundaryFileOfCoursesGivesTheClosedLotAndItsArea()
    {
        string path = Path.GetTempFileName();
        try
        {
            File.WriteAllLines(path, ["N00E 10", "N90.00E 10", "not a course", "S00D00'00E 10.000", "S90W 10"]);
            var lot = new BoundaryFileReader().LoadBoundary(path);

            Assert.Equal(4, lot.Points.Count);
            Assert.Equal(4, lot.Courses.Count);
            Assert.Equal(100, lot.Area, 6);
            Assert.Equal(0, lot.ClosureError, 6);
            Assert.Equal(["N00°00'00\"E", "N90°00'00\"E", "S00°00'00\"E", "N90°00'00\"W"], lot.Courses.Select(course => course.Bearing));

            // The same lot left open by a short last course reports the gap.
            File.WriteAllLines(path, ["N00E 10", "N90E 10", "S00E 10", "S90W 7"]);
            Assert.Equal(3, new BoundaryFileReader().LoadBoundary(path).ClosureError, 6);
        }
        finally
        {
            File.Delete(path);
        }
    }

    /// <summary>
    /// A boundary file of courses whose bearings are written with spaces (N 90 00 00 E 10) is
    /// traversed into the closed 10 by 10 lot, not read as coordinate lines; a file of "id N E"
    /// lines still gives its corners.
    /// </summary>
    [Fact]
    public void BoundaryFileCoursesWithSpacedBearingsAreCoursesNotPoints()
    {
        string path = Path.GetTempFileName();
        try
        {
            File.WriteAllLines(path, ["N 0 0 E 10", "N 90 00 00 E 10", "S 0 00 E 10", "S 90 W 10"]);
            var lot = new BoundaryFileReader().LoadBoundary(path);

            Assert.Equal(4, lot.Courses.Count);
            Assert.Equal(["N00°00'00\"E", "N90°00'00\"E", "S00°00'00\"E", "N90°00'00\"W"], lot.Courses.Select(course => course.Bearing));
            Assert.Equal(100, lot.Area, 6);

            File.WriteAllLines(path, ["1 0 0", "2 0 10", "3 10 10", "4 10 0"]);
            Assert.Equal(new[] { (0d, 0d), (10d, 0d), (10d, 10d), (0d, 10d) }, new BoundaryFileReader().LoadBoundary(path).Points.Select(point => (point.PreciseX, point.PreciseY)));
        }
        finally
        {
            File.Delete(path);
        }
    }

    /// <summary>
    /// Quadrant bearings become azimuths in the right quadrant, seconds that round to 60 carry,
    /// and bearings out of range or of unknown form are refused.
    /// </summary>
    [Fact]
    public void BearingsParseToAzimuthsAndBadOnesAreRefused()
    {
        var math = new BearingMath();
        Assert.True(math.TryParseBearing("S30E", out double azimuth, out _));
        Assert.Equal(150, azimuth, 9);
        Assert.True(math.TryParseBearing("n30w", out azimuth, out _));
        Assert.Equal(330, azimuth, 9);
        Assert.True(math.TryParseBearing("S45.3015W", out azimuth, out string normalized));
        Assert.Equal(225.504166666, azimuth, 6);
        Assert.Equal("S45°30'15\"W", normalized);
        Assert.True(math.TryParseBearing("-12,5", out azimuth, out _));
        Assert.Equal(347.5, azimuth, 9);
        Assert.Equal("N30°00'00\"E", math.FormatBearingDms(29.99999));

        foreach (string bad in new[] { "N95E", "N45D61E", "N45D30'60\"E", "E45N", "", "N45" })
        {
            Assert.False(math.TryParseBearing(bad, out _, out _), bad);
        }
    }

    /// <summary>
    /// Courses typed into the boundary encoder with the quadrant digits run together (N900000E is
    /// N90°00'00"E) traverse from 0,0 into a closed 10 by 10 lot.
    /// </summary>
    [Fact]
    public void BoundaryEncoderSplitsRunTogetherBearingDigits()
    {
        var document = new GalriNor.App.CAD.Services.CadOpenDocument("Drawing1", 1, new CadImport.ClipboardService());
        document.CommandManager.SubmitInput(Localization.StringTable.GetString18973());
        foreach (string input in new[] { "0,0", "N900000E 10", "S000000E 10", "S900000W 10", "" })
        {
            document.CommandManager.SubmitInput(input);
        }

        var lot = Assert.Single(document.Engine.Entities.OfType<GalriNor.App.CAD.Entities.ScPolyline>());
        Assert.Equal(4, lot.Vertices.Count);
        Assert.Equal(100, Math.Abs(new BearingMath().ComputeSignedArea(lot.Vertices)), 6);
    }

    /// <summary>
    /// A closed 10 by 10 polyline whose top side is a half-circle arc (bulge 1) measures the
    /// square plus the half disc of radius 5, about 139.27.
    /// </summary>
    [Fact]
    public void ClosedShapeAreaCountsTheArcSegmentsOfAPolyline()
    {
        var polyline = new GalriNor.App.CAD.Entities.ScPolyline(
            [new(0, 0, 0), new(10, 0, 0), new(10, 10, 0), new(0, 10, 0)], "0", isClosed: true, bulges: [0f, 0f, 1f, 0f]);

        Assert.True(Subdivision.ClosedShapeArea.TryGetArea(polyline, out double area));
        Assert.Equal(100 + Math.PI * 25 / 2, area, 6);
    }

    /// <summary>
    /// A sideshot azimuth typed as dd.mmss counts its minutes once (30.3045 is 30°30'45"), and a
    /// station coordinate typed with a decimal comma on a comma-decimal system keeps it as the
    /// decimal mark.
    /// </summary>
    [Fact]
    public void SideshotAzimuthAndCommaCoordinateParseToTheirValues()
    {
        Assert.True(global::App.LotAdjustment.SideshotEncoder.TryParseAngle("30.3045", out double angle));
        Assert.Equal(30.5125, angle, 6);

        var previous = System.Globalization.CultureInfo.CurrentCulture;
        var commaDecimal = (System.Globalization.CultureInfo)System.Globalization.CultureInfo.InvariantCulture.Clone();
        commaDecimal.NumberFormat.NumberDecimalSeparator = ",";
        commaDecimal.NumberFormat.NumberGroupSeparator = ".";
        try
        {
            System.Globalization.CultureInfo.CurrentCulture = commaDecimal;
            Assert.True(global::App.LotAdjustment.SideshotEncoder.TryParseCoordinate("2,5", out double coordinate));
            Assert.Equal(2.5, coordinate, 9);
        }
        finally
        {
            System.Globalization.CultureInfo.CurrentCulture = previous;
        }
    }

    /// <summary>
    /// A geo label at grid point E 510000, N 1613000 of the 121° zone, taken to Gauss in decimal
    /// degrees, reads latitude 14.584462 and longitude 121.094166.
    /// </summary>
    [Fact]
    public void GeoLabelOnGaussGivesTheTransformedLatitudeAndLongitude()
    {
        var options = new GalriNor.App.Models.GeoLabelOptions(
            GalriNor.App.Models.GeoLabelDrawingCoordinateSystem.Grid, GalriNor.App.Models.GeoLabelTargetCoordinateSystem.Gauss, "",
            GalriNor.App.Models.GeoLabelContentMode.Both, GalriNor.App.Models.GeoLabelCoordinateFormat.DecimalDegrees,
            "", "", "", "", "", "", "", "");

        var label = new Geometry.GeoLabelBuilder().CreateGeoLabel(new CadImport.CadDrawing(), new(510000, 1613000, 0), options);

        Assert.StartsWith("14.584462", label.FormattedLatitude);
        Assert.StartsWith("121.094166", label.FormattedLongitude);
    }

    /// <summary>
    /// Resultant lots of 100.3 and 198.6 round to 299 in a 300 block; only the lot that rounds
    /// down can raise the sum, so it alone is suggested, to 100.501.
    /// </summary>
    [Fact]
    public void ResultantLotSplitterSuggestsOnlyLotsThatRoundDownWhenRaising()
    {
        static GalriNor.App.CAD.Entities.ScPolyline Box(double x1, double x2) => new(
            [new(x1, 0, 0), new(x2, 0, 0), new(x2, 10, 0), new(x1, 10, 0)], "0", isClosed: true);
        var data = new GalriNor.App.Services.Survey.ResultantLotData(
            new() { ["1"] = new() { ["1"] = 100.3, ["2"] = 198.6 } },
            new() { ["1"] = 300 },
            new() { ["1"] = Box(0, 30) },
            new() { ["1::1"] = Box(0, 10), ["1::2"] = Box(10, 30) },
            [],
            [],
            []);

        var suggestions = new global::App.LotAdjustment.ResultantLotSplitter().GroupSplitsByBlock(data);

        var suggestion = Assert.Single(suggestions["1"]);
        Assert.Equal("1", suggestion.ResultantLotNumber);
        Assert.Equal(100.501, suggestion.ProposedArea, 9);
    }

    /// <summary>
    /// Sun shots taken the same way at 3 pm a few days before and after the June solstice, by the
    /// altitude-azimuth method, give nearly the same bearing: the sun's declination barely moves
    /// and the equation of time stays within minutes on both days.
    /// </summary>
    [Fact]
    public void SunShotsEitherSideOfTheJuneSolsticeGiveNearlyTheSameBearing()
    {
        var service = new Subdivision.SolarSessionService();
        double Bearing(DateTime date)
        {
            var session = service.CreateSampleSession(false);
            session.LocationData.ObservationDate = date;
            foreach (var observation in session.Observations)
            {
                observation.Time = "15;00;00";
            }

            var result = service.CalculateBaseline(session);
            Assert.True(result.Success, result.ErrorMessage);
            return result.BaselineAzimuth;
        }

        Assert.Equal(Bearing(new DateTime(2024, 6, 17)), Bearing(new DateTime(2024, 6, 25)), 0.5);
    }

    /// <summary>
    /// In a zone whose latitude of origin is 30°, the false origin converts back to 30° on the
    /// central meridian, and a point off it lands where the same point does in an equator-origin
    /// zone once the meridian arc to 30° (k0·M, Clarke 1866) is added to its northing.
    /// </summary>
    [Fact]
    public void TransverseMercatorZoneWithAnOriginLatitudeCountsNorthingFromThatLatitude()
    {
        var projector = new Alignment.TransverseMercatorProjector();
        var zone30 = new Alignment.TransverseMercatorZone("Z30", 121.0, 0, 30.0, 0.99995, 500000.0, 0.0);
        var zone0 = zone30 with { LatitudeOfOriginDeg = 0.0 };

        var origin = projector.ToGeographic(500000.0, 0.0, zone30);
        Assert.Equal(30.0, origin.LatitudeDeg, 7);
        Assert.Equal(121.0, origin.LongitudeDeg, 7);

        var point = projector.ToGeographic(520000.0, 15000.0, zone30);
        var same = projector.ToGeographic(520000.0, 15000.0 + 3319767.302, zone0);
        Assert.Equal(same.LatitudeDeg, point.LatitudeDeg, 7);
        Assert.Equal(same.LongitudeDeg, point.LongitudeDeg, 7);
    }
}
