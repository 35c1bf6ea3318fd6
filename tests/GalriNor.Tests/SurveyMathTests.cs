using CadImport;
using GalriNor.App.CAD.Models;
using ParcelImport;
using Platform;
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
    /// The drawing-units angle formatter writes degrees-minutes-seconds and, for surveyor's units,
    /// a quadrant bearing from north; clockwise drawings turn the other way.
    /// </summary>
    [Fact]
    public void AnglesFormatAsTheDrawingUnitsSay()
    {
        var dms = new AngleFormatter(new CadDrawingUnitsSettings { AngleType = CadAngleType.DegreesMinutesSeconds, AnglePrecision = 0 });
        Assert.Equal("45°30′30″", dms.FormatAngle(45.508333));
        Assert.Equal("N 45°00′00″ E", dms.FormatQuadrantBearing(1, 1));

        var surveyor = new AngleFormatter(new CadDrawingUnitsSettings { AngleType = CadAngleType.SurveyorUnits, AnglePrecision = 0 });
        Assert.Equal("N 90°00′00″ E", surveyor.FormatAngle(0));
        Assert.Equal("S 30°00′00″ W", surveyor.FormatAngle(240));

        var clockwise = new AngleFormatter(new CadDrawingUnitsSettings { AngleType = CadAngleType.DecimalDegrees, AnglePrecision = 1, ClockwiseAngles = true });
        Assert.Equal("330.0", clockwise.FormatAngle(30));
    }

    /// <summary>
    /// The traverse converter turns quadrant bearings in degrees and minutes into azimuths in
    /// radians and offsets back into rounded bearings; letters other than N/S and E/W are refused.
    /// </summary>
    [Fact]
    public void QuadrantBearingsConvertBothWays()
    {
        Assert.Equal(150 * Math.PI / 180, CoordinateConverter.ToRadians('s', 30, 0, 'e'), 12);
        Assert.Equal((360 - 9.5) * Math.PI / 180, CoordinateConverter.ToRadians('N', 9, 30, 'W'), 12);
        Assert.Equal(('S', 45, 0, 'W'), CoordinateConverter.ToDegreesMinutes(-1, -1));
        Assert.Equal(('N', 90, 0, 'E'), CoordinateConverter.ToDegreesMinutes(5, 0));
        Assert.Equal(('N', 46, 0, 'E'), CoordinateConverter.ToDegreesMinutes(Math.Tan(45.9999 * Math.PI / 180), 1));
        Assert.Throws<ArgumentOutOfRangeException>(() => CoordinateConverter.ToRadians('E', 10, 0, 'N'));
    }
}
