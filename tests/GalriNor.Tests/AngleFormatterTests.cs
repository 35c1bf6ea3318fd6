using CadImport;
using GalriNor.App.CAD.Models;
using Xunit;

namespace GalriNor.Tests;

public class AngleFormatterTests
{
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
}
