using System;
using System.Runtime.CompilerServices;


namespace Platform {

    /// <summary>
    /// Converts between a hemisphere pair with whole degrees and minutes, and either an angle in
    /// radians or east/north offsets.
    /// </summary>
    public static class CoordinateConverter {
        //N 9.150 W
        //S 9.150 W
        //N 9.150 E
        //S 9.150 E
        public static double ToRadians(char northSouth, int degrees, int minutes, char eastWest) {
            northSouth = char.ToUpperInvariant(northSouth);
            eastWest = char.ToUpperInvariant(eastWest);
            // Minutes become fractional degrees before scaling, so 9 degrees 15 minutes gives 9.25
            // degrees, about 0.16144 radians.
            double radians = ((double)degrees + (((double)minutes) / 60)) * (Math.PI / 180.0);
            // Each hemisphere pair maps to its quadrant of a full circle. NE keeps r, NW gives 2π
            // − r, SE gives π − r and SW gives π + r. For example, S 9°15' W returns about 3.3030.
            if (northSouth == 'N' && eastWest == ('E')) { return radians; }
            if (northSouth == 'N' && eastWest == ('W')) { return (2 * Math.PI - radians); }
            if (northSouth == 'S' && eastWest == ('E')) { return (Math.PI - radians); }
            if (northSouth == 'S' && eastWest == ('W')) { return (Math.PI + radians); }
            // Any other letter pair, after upper-casing, falls through to an
            // ArgumentOutOfRangeException whose text is assembled from string-table pieces.
            var paramName = Localization.StringTable.p();
            var message = new DefaultInterpolatedStringHandler(28, 4);
            message.AppendLiteral(Localization.StringTable.w());
            message.AppendFormatted<char>(northSouth);
            message.AppendFormatted<int>(degrees);
            message.AppendLiteral(Localization.StringTable.X());
            message.AppendFormatted<int>(minutes, format: Localization.StringTable.x());
            message.AppendLiteral(Localization.StringTable.Y());
            message.AppendFormatted<char>(eastWest);
            throw new ArgumentOutOfRangeException(paramName, message.ToStringAndClear());
        }

        ///  N 9.150 E
        public static (char NorthSouth, int Degrees, int Minutes, char EastWest) ToDegreesMinutes(double deltaEast, double deltaNorth) {
            char northSouth = '\0';
            // A zero offset counts as N or E.
            if (deltaNorth >= 0) { northSouth = ('N'); } else { northSouth = ('S'); }
            char eastWest = '\0';
            if (deltaEast >= 0) { eastWest = 'E'; } else { eastWest = 'W'; }

            double absNorth = Math.Abs(deltaNorth);
            double absEast = Math.Abs(deltaEast);
            double angle;
            // The angle is measured from the north axis as atan(east/north) in degrees. A zero
            // north offset is set to 90 directly, which avoids dividing by zero.
            if (absNorth == 0 && absEast == 0) { angle = 0; } else {
                if (absNorth == 0) { angle = 90; } else { angle = Math.Atan(absEast / absNorth) * 180.0 / Math.PI; }
            }
            // The angle is rounded to whole minutes, with midpoints rounded away from zero. For
            // example, 9.2583° is 555.5 minutes, which rounds to 556, giving 9°16'.
            long totalMinutes = (long)Math.Round(angle * (60), 0, MidpointRounding.AwayFromZero);//Total minutes
            int degrees = (int)(totalMinutes / 60);//Degrees
            int minutes = (int)(totalMinutes % 60);//Minutes
            if (minutes == 60) { degrees = degrees + 1; minutes = 0; }
            // Degrees are clamped to the 0–90 range.
            if (degrees < 0) { degrees = 0; }
            if (degrees > 90) { degrees = 90; }
            return (northSouth, degrees, minutes, eastWest);
        }
    }//Bearings

    /// <summary>
    /// A mutable holder whose fields start at '\0' or zero until they are assigned.
    /// </summary>
    public class Coordinate {
        public char LatitudeHemisphere = '\0';
        public char LongitudeHemisphere = '\0';
        public int LatitudeDegrees = 0;
        public int LatitudeMinutes = 0;
        public double LatitudeRadians = 0;
        public double LongitudeRadians = 0;
        public double Altitude;
    }
}//ns
