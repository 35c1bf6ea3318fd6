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
}
