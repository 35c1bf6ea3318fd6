using Platform;
using Xunit;

namespace GalriNor.Tests;

public class TraverseTests
{
    /// <summary>
    /// A traverse of quadrant bearings and distances runs from its start point around a 10 by 10
    /// lot and back; the validator finds every leg and the whole-number area in the points, and
    /// refuses an observation or area the points do not show.
    /// </summary>
    [Fact]
    public void TraverseClosesAndItsLegsAndAreaValidate()
    {
        Coordinate[] legs = [Leg('N', 0, 0, 'E', 10), Leg('n', 90, 0, 'e', 10), Leg('S', 0, 0, 'E', 10), Leg('N', 90, 0, 'W', 10)];

        var points = PolylineMath.Traverse(legs, 1000, 2000);

        Assert.Equal(5, points.Count);
        Assert.Equal((1010, 2010), (Math.Round(points[2].East, 9), Math.Round(points[2].North, 9)));
        Assert.Equal((1000, 2000), (Math.Round(points[4].East, 9), Math.Round(points[4].North, 9)));
        Assert.True(TraverseValidator.MatchesLegs(points, legs, 2, 2));
        Assert.True(TraverseValidator.AreaMatchesRounded(points, 100));
        Assert.False(TraverseValidator.AreaMatchesRounded(points, 99));

        legs[1].LatitudeMinutes = 1;
        Assert.False(TraverseValidator.MatchesLegs(points, legs, 2, 2));
        legs[1].LatitudeMinutes = 0;
        legs[2].LatitudeRadians = 10.5;
        Assert.False(TraverseValidator.MatchesLegs(points, legs, 2, 2));
    }

    /// <summary>
    /// A leg whose letters are not N/S then E/W cannot be traversed.
    /// </summary>
    [Fact]
    public void LegWithUnknownQuadrantIsRefused()
    {
        Assert.Throws<ArgumentOutOfRangeException>(() => PolylineMath.Traverse([Leg('E', 10, 0, 'N', 5)], 0, 0));
    }

    private static Coordinate Leg(char northSouth, int degrees, int minutes, char eastWest, double distance) => new()
    {
        LatitudeHemisphere = northSouth,
        LatitudeDegrees = degrees,
        LatitudeMinutes = minutes,
        LongitudeHemisphere = eastWest,
        LatitudeRadians = distance,
    };
}
