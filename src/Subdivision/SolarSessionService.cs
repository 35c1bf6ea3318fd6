/*
 * Loads, saves and converts solar azimuth observation sessions, and computes a true-north baseline
 * bearing from them by one of two calculation methods. A session travels in three forms: as JSON
 * on disk, as a flat string dictionary whose WorkspaceSession entry carries the full session JSON,
 * or as a nested object dictionary. Loading, saving, conversion, calculation and reporting all
 * pass the session through NormalizeSession, which fills missing parts and makes the method label
 * canonical in place. CalculateBaseline parses the location text into StationData and each
 * observation's time and angle text into ObservationRow, then hands them to the declination
 * routine or the altitude-azimuth routine. Each routine writes a step-by-step text log alongside
 * its numbers, and BuildReport turns a session's stored results into a plain-text report.
 */
using System.Globalization;
using System.Text;
using System.Text.Json;
using GalriNor.App.Models.Survey;

namespace Subdivision;

/// <summary>
/// Holds no mutable state besides the fixed default path, so one instance can serve any number of
/// calls; the public session methods may change the session object they are handed, because
/// NormalizeSession repairs it in place.
/// </summary>
public sealed class SolarSessionService
{
    /// <summary>
    /// Shared by every JSON read and write here: output is indented, and property names match
    /// regardless of case on read, so files with differently cased keys still load.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        PropertyNameCaseInsensitive = true
    };

    /// <summary>
    /// Resolved once per instance under the per-user local application data folder; used whenever a
    /// load or save is given no path.
    /// </summary>
    private readonly string _defaultDataPath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "SeltaNo",
        "SolarObservation.json");

    public string DefaultDataPath => _defaultDataPath;

    /// <summary>
    /// Returns a fresh instance on each call, so callers can change it freely. The Temperature,
    /// ReferenceTime and Calculations placeholder match the fallbacks NormalizeSession fills in, so
    /// normalising a default session leaves these fields as they are.
    /// </summary>
    public SolarObservationSession CreateDefaultSession()
    {
        return new SolarObservationSession
        {
            CalculationMethod = "태양 적경-적위-엔오트",
            LocationData = new SolarObservationLocationData
            {
                Temperature = "21.1",
                ReferenceTime = "08:00/20:00",
                ObservationDate = DateTime.Today
            },
            Results = new SolarObservationResultData
            {
                Calculations = "계산 결과가 여기에 표시됩니다."
            }
        };
    }

    /// <summary>
    /// A missing file yields a default session rather than an error. A file holding the JSON
    /// literal null deserialises to null, which NormalizeSession replaces with a default; malformed
    /// JSON throws JsonException from the deserializer, and this method does not catch it.
    /// </summary>
    public async Task<SolarObservationSession> LoadSessionAsync(string? filePath = null)
    {
        var path = NormalizePath(filePath);
        if (!File.Exists(path))
        {
            return CreateDefaultSession();
        }

        await using var stream = File.OpenRead(path);
        var session = await JsonSerializer.DeserializeAsync<SolarObservationSession>(stream, JsonOptions);
        return NormalizeSession(session);
    }

    /// <summary>
    /// Stamps SavedDate on the caller's own object before writing, and NormalizeSession also fills
    /// gaps in that same object, so the caller sees both changes after the call.
    /// </summary>
    public async Task SaveSessionAsync(SolarObservationSession session, string? filePath = null)
    {
        var path = NormalizePath(filePath);
        // Creates the target folder and any missing parents, so the first save into the default
        // path succeeds; File.Create then overwrites any existing file from the start.
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);

        session.SavedDate = DateTime.Now;
        await using var stream = File.Create(path);
        await JsonSerializer.SerializeAsync(stream, NormalizeSession(session), JsonOptions);
    }

    /// <summary>
    /// Rebuilds a session from a flat key/value map such as the one ToValueDictionary produces.
    /// Whether key lookups ignore case depends on the comparer of the dictionary passed in.
    /// </summary>
    public SolarObservationSession SessionFromValues(IReadOnlyDictionary<string, string> metadata)
    {
        // The WorkspaceSession entry carries the whole session as JSON and takes priority when
        // present and non-blank; if it fails to parse, the individual keys below are used instead.
        if (metadata.TryGetValue("WorkspaceSession", out var sessionJson) && !string.IsNullOrWhiteSpace(sessionJson))
        {
            try
            {
                return NormalizeSession(JsonSerializer.Deserialize<SolarObservationSession>(sessionJson, JsonOptions));
            }
            catch (JsonException)
            {
                // Fall through to metadata-based reconstruction.
            }
        }

        // Starts from defaults, so any key absent from the map keeps its default value. A key that
        // is present replaces the default even when its value is empty, because GetValue does not
        // test the value. No observation records are read on this path.
        var session = CreateDefaultSession();
        session.CalculationMethod = GetValue(metadata, "CalculationMethod", session.CalculationMethod);
        session.LocationData.Latitude = GetValue(metadata, "Latitude", session.LocationData.Latitude);
        session.LocationData.Longitude = GetValue(metadata, "Longitude", session.LocationData.Longitude);
        session.LocationData.Elevation = GetValue(metadata, "Elevation", session.LocationData.Elevation);
        session.LocationData.Temperature = GetValue(metadata, "Temperature", session.LocationData.Temperature);
        session.LocationData.InitialReading = GetValue(metadata, "InitialReading", session.LocationData.InitialReading);
        session.LocationData.FinalReading = GetValue(metadata, "FinalReading", session.LocationData.FinalReading);
        session.LocationData.MeanReading = GetValue(metadata, "MeanReading", session.LocationData.MeanReading);
        session.LocationData.NPD2PM = GetValue(metadata, "NPD2PM", session.LocationData.NPD2PM);
        session.LocationData.HourVariation = GetValue(metadata, "HourVariation", session.LocationData.HourVariation);
        session.LocationData.PR = GetValue(metadata, "PR", session.LocationData.PR);
        session.LocationData.ReferenceTime = GetValue(metadata, "ReferenceTime", session.LocationData.ReferenceTime);
        // Accepts the yyyy-MM-ddTHH:mm:ss text that ToValueDictionary writes; a missing or
        // unparsable date leaves the default session's date of today.
        if (DateTime.TryParse(GetValue(metadata, "ObservationDate", string.Empty), CultureInfo.InvariantCulture, DateTimeStyles.AssumeLocal, out var observationDate))
        {
            session.LocationData.ObservationDate = observationDate;
        }

        // Both azimuth fields fall back to an empty string when their keys are absent, not to
        // anything from the default session.
        session.Results.FinalAzimuth = GetValue(metadata, "SolarAzimuth", string.Empty);
        session.Results.FinalAzimuthDMS = GetValue(metadata, "SolarAzimuthDMS", string.Empty);
        session.Results.Calculations = GetValue(metadata, "DetailedCalculations", session.Results.Calculations);

        return NormalizeSession(session);
    }

    /// <summary>
    /// Flattens a session into string entries. ObservationCount holds only the number of records,
    /// so the observations themselves survive a round trip through SessionFromValues only inside
    /// the WorkspaceSession JSON.
    /// </summary>
    public IReadOnlyDictionary<string, string> ToValueDictionary(SolarObservationSession session)
    {
        session = NormalizeSession(session);
        var location = session.LocationData;
        // Lookups on the returned dictionary ignore key case. Dates are written in the invariant
        // culture with no time-zone suffix, the form SessionFromValues parses back.
        return new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["CalculationMethod"] = session.CalculationMethod,
            ["Latitude"] = location.Latitude,
            ["Longitude"] = location.Longitude,
            ["Elevation"] = location.Elevation,
            ["Temperature"] = location.Temperature,
            ["InitialReading"] = location.InitialReading,
            ["FinalReading"] = location.FinalReading,
            ["MeanReading"] = location.MeanReading,
            ["NPD2PM"] = location.NPD2PM,
            ["HourVariation"] = location.HourVariation,
            ["PR"] = location.PR,
            ["ReferenceTime"] = location.ReferenceTime,
            ["ObservationDate"] = location.ObservationDate.ToString("yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture),
            ["ObservationCount"] = session.Observations.Count.ToString(CultureInfo.InvariantCulture),
            ["SolarAzimuth"] = session.Results.FinalAzimuth,
            ["SolarAzimuthDMS"] = session.Results.FinalAzimuthDMS,
            ["DetailedCalculations"] = session.Results.Calculations,
            ["WorkspaceSession"] = SerializeSession(session)
        };
    }

    /// <summary>
    /// Builds a nested tree for callers that need structured values: location fields sit under
    /// LocationData, each observation becomes a four-entry dictionary in the Sightings list, and
    /// the results sit under Results. Unlike ToValueDictionary, it adds SavedDateTime and carries
    /// neither ObservationCount nor the WorkspaceSession JSON.
    /// </summary>
    public Dictionary<string, object?> ToObjectDictionary(SolarObservationSession session)
    {
        session = NormalizeSession(session);
        var location = session.LocationData;
        return new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase)
        {
            ["CalculationMethod"] = session.CalculationMethod,
            ["SavedDateTime"] = session.SavedDate.ToString("yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture),
            ["LocationData"] = new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase)
            {
                ["Latitude"] = location.Latitude,
                ["Longitude"] = location.Longitude,
                ["Elevation"] = location.Elevation,
                ["Temperature"] = location.Temperature,
                ["InitialReading"] = location.InitialReading,
                ["FinalReading"] = location.FinalReading,
                ["MeanReading"] = location.MeanReading,
                ["NPD2PM"] = location.NPD2PM,
                ["HourVariation"] = location.HourVariation,
                ["PR"] = location.PR,
                ["ObservationDate"] = location.ObservationDate.ToString("yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture),
                ["ReferenceTime"] = location.ReferenceTime
            },
            ["Sightings"] = session.Observations
                .Select(record => new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase)
                {
                    ["Position"] = record.Position,
                    ["Time"] = record.Time,
                    ["HorizontalAngle"] = record.HorizontalAngle,
                    ["VerticalAngle"] = record.VerticalAngle
                })
                .ToList(),
            ["Results"] = new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase)
            {
                ["FinalAzimuth"] = session.Results.FinalAzimuth,
                ["FinalAzimuthDMS"] = session.Results.FinalAzimuthDMS,
                ["DetailedCalculations"] = session.Results.Calculations
            }
        };
    }

    /// <summary>
    /// Normalises the session in place before writing it, so the JSON always carries one of the two
    /// canonical method labels.
    /// </summary>
    public string SerializeSession(SolarObservationSession session)
    {
        return JsonSerializer.Serialize(NormalizeSession(session), JsonOptions);
    }

    /// <summary>
    /// Builds one of two fixed demonstration sessions: a primary-method sample with four
    /// observations and station values that include NPD2PM and HourVariation, or an
    /// altitude-azimuth sample with six observations. Both start from CreateDefaultSession and then
    /// replace LocationData wholesale, so any field left out of the initializer holds whatever a
    /// new SolarObservationLocationData holds. Results keep the default placeholder until a
    /// calculation is copied in.
    /// </summary>
    public SolarObservationSession CreateSampleSession(bool usePrimaryMethod)
    {
        var session = CreateDefaultSession();
        List<SolarObservationRecord> observations;

        if (usePrimaryMethod)
        {
            session.CalculationMethod = "태양 적경-적위-엔오트";
            session.LocationData = new SolarObservationLocationData
            {
                Latitude = "37.537435",
                Longitude = "126.977232",
                Elevation = "40",
                Temperature = "21.1",
                InitialReading = "37.537500",
                FinalReading = "37.537500",
                MeanReading = "37.537500",
                NPD2PM = "0.7",
                HourVariation = "1",
                ReferenceTime = "08:00/20:00",
                ObservationDate = new DateTime(2011, 3, 14)
            };
            observations =
            [
                CreateObservation("0;559", "8;20;02", "18;49;13", "-1;9;48"),
                CreateObservation("0;559", "8;20;9.1", "18;49;13.5", "-2;1;59"),
                CreateObservation("0;0.0", "8;25;20.2", "18;49;1.5", "-2;1;20"),
                CreateObservation("0;0.0", "8;25;20.2", "18;49;1.5", "-5;1;17")
            ];
        }
        else
        {
            session.CalculationMethod = "태양 고도-방위";
            session.LocationData = new SolarObservationLocationData
            {
                Latitude = "36.80028",
                Longitude = "127.040297",
                Elevation = "28.54",
                Temperature = "21.1",
                InitialReading = "37.537500",
                FinalReading = "37.537500",
                MeanReading = "37.537500",
                ReferenceTime = "08:00/20:00",
                ObservationDate = new DateTime(1977, 4, 18)
            };
            observations =
            [
                CreateObservation("0;559", "13;02;55:;52;48", "79;12;00.0", "62;12;42.0"),
                CreateObservation("0;559", "13;02;53.1", "79;12;05.0", "62;12;39.0"),
                CreateObservation("0;559", "13;02;58.3", "79;12;00.0", "62;12;37.0"),
                CreateObservation("0;0.0", "12;18;11.8", "80;40;22.9", "61;27;17.9"),
                CreateObservation("0;0.0", "12;18;13.8", "80;40;24.9", "61;27;17.9"),
                CreateObservation("0;0.0", "12;18;06.3", "80;40;16.5", "61;27;14.7")
            ];
        }

        session.Observations = observations;
        return session;
    }

    /// <summary>
    /// Runs the selected calculation and maps its outcome into the public result type. Rows with a
    /// blank Position are dropped before averaging. Time and angle text is parsed here, outside
    /// either routine's try block, so a FormatException from an unreadable time or angle reaches
    /// the caller instead of becoming a failed result.
    /// </summary>
    public SolarObservationCalculationResult CalculateBaseline(SolarObservationSession session)
    {
        session = NormalizeSession(session);
        var stationData = ToStationData(session.LocationData);
        var azimuthData = session.Observations
            .Where(r => !string.IsNullOrWhiteSpace(r.Position))
            .Select(ToInternalRecord)
            .ToList();

        // The choice is made on the normalised label, so anything other than the primary label
        // runs the altitude-azimuth routine.
        var primaryMethodSelected = IsPrimaryMethodSelected(session.CalculationMethod);
        var result = primaryMethodSelected
            ? PerformDeclinationCalculation(stationData, azimuthData, session.LocationData.ObservationDate)
            : PerformAltitudeAzimuthCalculation(stationData, azimuthData, session.LocationData.ObservationDate);

        // BaselineAzimuthDms is formatted even on failure. A routine that stops before setting
        // BaselineAzimuth leaves it at 0, which formats as 0°00′00.0″.
        return new SolarObservationCalculationResult
        {
            Success = result.Success,
            ErrorMessage = result.ErrorMessage,
            BaselineAzimuth = result.BaselineAzimuth,
            BaselineAzimuthDms = FormatDms(result.BaselineAzimuth),
            DetailedCalculations = result.DetailedCalculations
        };
    }

    /// <summary>
    /// Writes the report from the values already stored on the session, including
    /// Results.Calculations and the final azimuth fields. It runs no calculation, so a
    /// CalculateBaseline result must be copied onto the session first if it is to appear. The
    /// timestamp line uses the current local time.
    /// </summary>
    public string BuildReport(SolarObservationSession session)
    {
        session = NormalizeSession(session);
        var location = session.LocationData;
        var sb = new StringBuilder();

        sb.AppendLine("태양 방위각 관측 계산 결과");
        sb.AppendLine(new string('=', 80));
        sb.AppendLine($"계산일시: {DateTime.Now:yyyy-MM-dd HH:mm:ss}");
        sb.AppendLine($"기본 계산: {(IsPrimaryMethodSelected(session.CalculationMethod) ? "태양 적경-적위-엔오트" : "태양 고도-방위")}");
        sb.AppendLine();

        sb.AppendLine("[위치 정보]");
        sb.AppendLine(new string('-', 60));
        sb.AppendLine($"관측일자: {location.ObservationDate:yyyy-MM-dd}");
        // AppendField drops blank values, so unset location fields leave no line at all.
        // InitialReading, FinalReading, MeanReading and PR are not printed in this section.
        AppendField(sb, "Latitude", location.Latitude, "°");
        AppendField(sb, "Longitude", location.Longitude, "°");
        AppendField(sb, "Elevation", location.Elevation, "m");
        AppendField(sb, "Temperature", location.Temperature, "°C");
        AppendField(sb, "NPD2PM(NPD2AM)", location.NPD2PM, "°");
        AppendField(sb, "시간대 보정", location.HourVariation, "시간");
        AppendField(sb, "기준 시간", location.ReferenceTime, string.Empty);
        sb.AppendLine();

        sb.AppendLine("[원시 관측 기록]");
        sb.AppendLine(new string('-', 60));
        sb.AppendLine("위치    시간      수평각          수직각");
        sb.AppendLine(new string('-', 80));

        // Prints the raw text as entered, including rows with a blank Position that the
        // calculation skips.
        foreach (var record in session.Observations)
        {
            sb.AppendLine($"{record.Position}  {record.Time}  {record.HorizontalAngle}  {record.VerticalAngle}");
        }

        sb.AppendLine();
        sb.AppendLine("[계산 결과]");
        sb.AppendLine(new string('-', 60));
        sb.AppendLine(session.Results.Calculations);
        sb.AppendLine();

        sb.AppendLine("[최종 결과]");
        sb.AppendLine(new string('-', 60));
        sb.AppendLine($"태양 방위각: {session.Results.FinalAzimuth}°");
        sb.AppendLine($"DMS 형식: {session.Results.FinalAzimuthDMS}");
        sb.AppendLine();
        sb.AppendLine(new string('=', 80));
        sb.AppendLine("계산 완료");

        return sb.ToString();
    }

    /// <summary>
    /// Splits the absolute angle into whole degrees, whole minutes and fractional seconds, then
    /// puts the sign back as a prefix. Example: -12.5 gives degrees 12, a minute fraction of 30.0,
    /// minutes 30 and seconds 0.0, so the output is -12°30′00.0″. NaN and infinities produce a
    /// placeholder instead of throwing.
    /// </summary>
    public string FormatDms(double decimalDegrees)
    {
        if (double.IsNaN(decimalDegrees) || double.IsInfinity(decimalDegrees))
        {
            return "-- -- --";
        }

        var isNegative = decimalDegrees < 0;
        decimalDegrees = Math.Abs(decimalDegrees);

        var degrees = (int)Math.Floor(decimalDegrees);
        var minutesFraction = (decimalDegrees - degrees) * 60;
        var minutes = (int)Math.Floor(minutesFraction);
        var seconds = (minutesFraction - minutes) * 60;

        return $"{(isNegative ? "-" : string.Empty)}{degrees}°{minutes:00}′{seconds:00.0}″";
    }

    /// <summary>
    /// Only a FormatException from ParseAngle becomes false with a result of 0; an exception of any
    /// other type still escapes.
    /// </summary>
    public bool TryParseAngle(string dmsString, out double result)
    {
        try
        {
            result = ParseAngle(dmsString);
            return true;
        }
        catch (FormatException)
        {
            result = 0.0;
            return false;
        }
    }

    /// <summary>
    /// Converts angle text to decimal degrees by trying formats in order: text with a degree sign;
    /// three or more dot-separated numbers read as degrees.minutes.seconds; three or more numbers
    /// separated by spaces, semicolons or unit markers; and finally a plain invariant-culture
    /// number. Blank input returns 0, and only the first three parts are used when more are
    /// present.
    /// </summary>
    public double ParseAngle(string dmsString)
    {
        if (string.IsNullOrWhiteSpace(dmsString))
        {
            return 0.0;
        }

        var trimmed = dmsString.Trim();
        // A degree sign anywhere sends the whole text to the symbol parser, which does not test
        // its parts first, so a non-numeric piece there throws FormatException from double.Parse.
        if (trimmed.Contains('°'))
        {
            return ParseDmsWithDegreeSymbol(trimmed);
        }

        // A single dot is a decimal point, not a separator: "37.537500" splits into two parts,
        // fails the three-part test and ends up in double.Parse as 37.5375. In the three-part
        // case, "12.30.15" gives 12 + 30/60 + 15/3600 = 12.504167.
        var dotParts = trimmed.Split('.', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        if (dotParts.Length >= 3 && dotParts.All(IsNumeric))
        {
            return ParseDegreesMinuteSecond(dotParts[0], dotParts[1], dotParts[2]);
        }

        // Semicolons count as separators here, which matches how the observation text is written:
        // "-1;9;48" becomes -1, 9 and 48, which ParseDegreesMinuteSecond reads as -(1 + 9/60 +
        // 48/3600) = -1.163333.
        var spaceParts = trimmed
            .Replace("도", " ", StringComparison.OrdinalIgnoreCase)
            .Replace("분", " ", StringComparison.OrdinalIgnoreCase)
            .Replace("초", " ", StringComparison.OrdinalIgnoreCase)
            .Replace("°", " ", StringComparison.OrdinalIgnoreCase)
            .Replace("′", " ", StringComparison.OrdinalIgnoreCase)
            .Replace("″", " ", StringComparison.OrdinalIgnoreCase)
            .Replace(";", " ", StringComparison.OrdinalIgnoreCase)
            .Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

        if (spaceParts.Length >= 3 && spaceParts.All(IsNumeric))
        {
            return ParseDegreesMinuteSecond(spaceParts[0], spaceParts[1], spaceParts[2]);
        }

        // Any text that fits none of the formats reaches double.Parse. It throws FormatException
        // there, which TryParseAngle turns into false.
        return double.Parse(trimmed, CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Converts a clock reading to decimal hours. AM and PM markers are removed first and then
    /// shift the hour: "1 PM" becomes 13, "12 AM" becomes 0, and "12 PM" stays 12. Missing minutes
    /// or seconds count as 0, parts beyond the third are ignored, and blank text returns 0.
    /// </summary>
    public double ParseHourAngle(string timeString)
    {
        if (string.IsNullOrWhiteSpace(timeString))
        {
            return 0.0;
        }

        var text = timeString.Trim().ToUpperInvariant();
        var isAm = text.Contains("AM", StringComparison.OrdinalIgnoreCase);
        var isPm = text.Contains("PM", StringComparison.OrdinalIgnoreCase);
        text = text.Replace("AM", string.Empty)
                   .Replace("PM", string.Empty)
                   .Trim();

        // Colons and semicolons win over dots as separators, so "8.30" is read as 8:30 (8.5 h),
        // not as 8.3 h, and "8;20;9.1" as 8:20:09.1.
        var parts = text.Contains(':') || text.Contains(';')
            ? text.Split([':', ';'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            : text.Split('.', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

        if (parts.Length >= 1)
        {
            // Each part goes through double.Parse, so a non-numeric part throws FormatException to
            // the caller.
            var hours = double.Parse(parts[0], CultureInfo.InvariantCulture);
            var minutes = parts.Length > 1 ? double.Parse(parts[1], CultureInfo.InvariantCulture) : 0.0;
            var seconds = parts.Length > 2 ? double.Parse(parts[2], CultureInfo.InvariantCulture) : 0.0;

            if (isPm && hours != 12)
            {
                hours += 12;
            }
            else if (isAm && hours == 12)
            {
                hours = 0;
            }

            return hours + minutes / 60.0 + seconds / 3600.0;
        }

        // Reached only when nothing is left after removing AM/PM and separators, as with "PM" or
        // "::"; double.Parse then throws FormatException on that text.
        return double.Parse(text, CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Rewrites every dot as a colon, so "8.30" becomes "8:30"; text without a dot is returned as
    /// the same string.
    /// </summary>
    public string ReplaceDotsWithColons(string timeString)
    {
        if (!timeString.Contains('.'))
        {
            return timeString;
        }

        return timeString.Replace('.', ':');
    }

    /// <summary>
    /// Rewrites only text with two or more dots, treating it as degrees.minutes.seconds: "12.30.15"
    /// parses to 12.504167 and formats back as 12°30′15.0″. A plain decimal such as "37.5375" comes
    /// back untouched, while dotted text that will not parse lets ParseAngle's FormatException
    /// escape.
    /// </summary>
    public string NormalizeAngleText(string decimalString)
    {
        if (decimalString.Count(ch => ch == '.') < 2)
        {
            return decimalString;
        }

        return FormatDms(ParseAngle(decimalString));
    }

    /// <summary>
    /// A blank label counts as the primary method, and so does any label containing the primary
    /// label text in any letter case; every other label is treated as the altitude-azimuth method.
    /// </summary>
    private static bool IsPrimaryMethodSelected(string calculationMethod)
    {
        return string.IsNullOrWhiteSpace(calculationMethod) ||
               calculationMethod.Contains("태양 적경-적위-엔오트", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Repairs a session in place and returns the same object; it creates a default session only
    /// when given null. It rewrites the method label to exactly one of the two canonical labels and
    /// fills a blank Temperature or ReferenceTime with the same defaults CreateDefaultSession uses.
    /// It replaces an unset date (DateTime.MinValue) with today and makes sure Observations,
    /// Results and the Calculations placeholder exist. Calling it again on its own output changes
    /// nothing.
    /// </summary>
    private SolarObservationSession NormalizeSession(SolarObservationSession? session)
    {
        session ??= CreateDefaultSession();
        session.CalculationMethod = IsPrimaryMethodSelected(session.CalculationMethod)
            ? "태양 적경-적위-엔오트"
            : "태양 고도-방위";

        session.LocationData ??= new SolarObservationLocationData();
        session.LocationData.Temperature = string.IsNullOrWhiteSpace(session.LocationData.Temperature) ? "21.1" : session.LocationData.Temperature;
        session.LocationData.ReferenceTime = string.IsNullOrWhiteSpace(session.LocationData.ReferenceTime) ? "08:00/20:00" : session.LocationData.ReferenceTime;
        if (session.LocationData.ObservationDate == default)
        {
            session.LocationData.ObservationDate = DateTime.Today;
        }

        session.Observations ??= [];
        session.Results ??= new SolarObservationResultData();
        if (string.IsNullOrWhiteSpace(session.Results.Calculations))
        {
            session.Results.Calculations = "계산 결과가 여기에 표시됩니다.";
        }

        return session;
    }

    private static SolarObservationRecord CreateObservation(string position, string time, string horizontalAngle, string verticalAngle)
    {
        return new SolarObservationRecord
        {
            Position = position,
            Time = time,
            HorizontalAngle = horizontalAngle,
            VerticalAngle = verticalAngle
        };
    }

    /// <summary>
    /// Parses each numeric location field with ParseDouble, so blank or unreadable text becomes 0,
    /// except Temperature, which falls back to 21.1. ReferenceTime stays text because the
    /// declination routine compares it against one exact string.
    /// </summary>
    private StationData ToStationData(SolarObservationLocationData session)
    {
        return new StationData
        {
            Latitude = ParseDouble(session.Latitude),
            Longitude = ParseDouble(session.Longitude),
            Elevation = ParseDouble(session.Elevation),
            Temperature = ParseDouble(session.Temperature, 21.1),
            InitialReading = ParseDouble(session.InitialReading),
            FinalReading = ParseDouble(session.FinalReading),
            MeanReading = ParseDouble(session.MeanReading),
            NPD2PM = ParseDouble(session.NPD2PM),
            HourVariation = ParseDouble(session.HourVariation),
            PR = ParseDouble(session.PR),
            ReferenceTime = session.ReferenceTime
        };
    }

    /// <summary>
    /// Keeps the original text of each field for the calculation log and its parsed decimal value
    /// for the arithmetic. Blank fields parse to 0, while unreadable text throws FormatException
    /// from ParseHourAngle or ParseAngle.
    /// </summary>
    private ObservationRow ToInternalRecord(SolarObservationRecord record)
    {
        return new ObservationRow
        {
            Position = record.Position,
            TimeString = record.Time,
            TimeDecimal = ParseHourAngle(record.Time),
            HorizontalAngleString = record.HorizontalAngle,
            HorizontalAngleDecimal = ParseAngle(record.HorizontalAngle),
            VerticalAngleString = record.VerticalAngle,
            VerticalAngleDecimal = ParseAngle(record.VerticalAngle)
        };
    }

    /// <summary>
    /// Accepts only invariant-culture floating-point text without thousands separators, so "1,000"
    /// yields the default; anything unparsable returns the default.
    /// </summary>
    private static double ParseDouble(string value, double defaultValue = 0.0)
    {
        return double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out var parsed)
            ? parsed
            : defaultValue;
    }

    /// <summary>
    /// Handles text containing degree, minute or second signs. The sign comes from a leading minus,
    /// which is removed before splitting, so "-12°30′15″" gives -(12 + 30/60 + 15/3600) =
    /// -12.504167. Missing minute or second parts count as 0, so "45°" gives 45.
    /// </summary>
    private double ParseDmsWithDegreeSymbol(string text)
    {
        var isNegative = text.TrimStart().StartsWith("-", StringComparison.Ordinal);
        var parts = text.Trim().TrimStart('-')
            .Replace("°", " ", StringComparison.OrdinalIgnoreCase)
            .Replace("′", " ", StringComparison.OrdinalIgnoreCase)
            .Replace("″", " ", StringComparison.OrdinalIgnoreCase)
            .Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

        // Raises FormatException, the type TryParseAngle catches, when the text held only signs
        // and spaces.
        if (parts.Length == 0)
        {
            throw new FormatException("No numeric coordinate data.");
        }

        var decimalValue = ParseDegreesMinuteSecond(parts[0], parts.Length > 1 ? parts[1] : "0", parts.Length > 2 ? parts[2] : "0");
        return isNegative ? -decimalValue : decimalValue;
    }

    /// <summary>
    /// Builds degrees + minutes/60 + seconds/3600 from magnitudes and takes the sign from the
    /// degrees part alone, so "-0;30;0" still yields -0.5. Minutes and seconds are added as given
    /// with no range check, so 75 minutes adds 1.25 degrees.
    /// </summary>
    private static double ParseDegreesMinuteSecond(string degrees, string minutes, string seconds)
    {
        var isNegative = degrees.TrimStart().StartsWith("-", StringComparison.Ordinal);
        var absoluteDegrees = Math.Abs(double.Parse(degrees, CultureInfo.InvariantCulture));
        var absoluteMinutes = double.Parse(minutes, CultureInfo.InvariantCulture);
        var absoluteSeconds = double.Parse(seconds, CultureInfo.InvariantCulture);
        var decimalValue = absoluteDegrees + absoluteMinutes / 60.0 + absoluteSeconds / 3600.0;
        return isNegative ? -decimalValue : decimalValue;
    }

    /// <summary>
    /// ParseAngle tests every part with this before its dot and space paths call double.Parse, so
    /// those paths reach ParseDegreesMinuteSecond only with readable numbers.
    /// </summary>
    private static bool IsNumeric(string text)
    {
        return double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out _);
    }

    /// <summary>
    /// Formats decimal hours for the log as hours, minutes and seconds separated by spaces.
    /// Example: 8.335861 gives 20.1517 minutes, so minutes 20 and seconds 9.1, printed as "8 20
    /// 09.1".
    /// </summary>
    private string DecimalTimeToHms(double decimalTime)
    {
        var hours = (int)Math.Floor(decimalTime);
        var minutesFraction = (decimalTime - hours) * 60;
        var minutes = (int)Math.Floor(minutesFraction);
        var seconds = (minutesFraction - minutes) * 60;

        return $"{hours} {minutes:00} {seconds:00.0}";
    }

    /// <summary>
    /// Declination method. It averages all rows, then corrects the station's NPD2PM value by the
    /// hourly variation for the time elapsed since the reference hour. It solves the half-sum
    /// triangle formula for the solar azimuth Z and combines Z with the mean horizontal angle into
    /// a true-north bearing. Every step is echoed to the log, and any exception inside the try
    /// block becomes a failed result that carries the partial log and the message.
    /// </summary>
    private CalculationDetails PerformDeclinationCalculation(
        StationData stationData,
        List<ObservationRow> observations,
        DateTime observationDate)
    {
        var result = new CalculationDetails();
        var calculationText = new StringBuilder();

        try
        {
            calculationText.AppendLine("태양 적경-적위-엔오트 방법으로 계산 중...");
            calculationText.AppendLine(new string('=', 85));
            calculationText.AppendLine();

            if (!TryValidateMeridianInput(stationData, observations, out var validationError))
            {
                result.Success = false;
                result.ErrorMessage = validationError;
                // Concatenating the StringBuilder with a string uses its ToString, so the stored
                // text is the log header followed by the error.
                result.DetailedCalculations = calculationText + "입력 오류: " + validationError;
                return result;
            }

            // Only the exact text 08:00/20:00 selects 8 h; any other reference text selects 14 h.
            // The same exact comparison later picks the correction branch.
            var referenceHour = stationData.ReferenceTime == "08:00/20:00" ? 8.0 : 14.0;
            // Every row carries equal weight. Validation has already rejected an empty list, so
            // Average never sees zero rows here.
            var averageTimeDecimal = observations.Average(r => r.TimeDecimal);
            var averageVerticalAngle = observations.Average(r => r.VerticalAngleDecimal);
            var averageHorizontalAngle = observations.Average(r => r.HorizontalAngleDecimal);

            calculationText.AppendLine("[입력 데이터 확인]");
            calculationText.AppendLine("위치    시간        수평각          수직각");
            calculationText.AppendLine(new string('-', 120));
            for (var index = 0; index < observations.Count; index++)
            {
                var observation = observations[index];
                calculationText.AppendLine(
                    $"{index + 1} {observation.Position}  {observation.TimeString}  " +
                    $"{observation.HorizontalAngleString}  {observation.VerticalAngleString}  " +
                    $"{observation.TimeDecimal:F6} {observation.HorizontalAngleDecimal:F6} {observation.VerticalAngleDecimal:F6}");
            }
            calculationText.AppendLine($"관측 데이터 개수: {observations.Count}");
            calculationText.AppendLine();

            calculationText.AppendLine("[1단계: 평균값 계산]");
            calculationText.AppendLine($"평균 시간: {averageTimeDecimal:F6}시간 = {DecimalTimeToHms(averageTimeDecimal)}");
            calculationText.AppendLine($"평균 수직각: {averageVerticalAngle:F6}° = {FormatDms(averageVerticalAngle)}");
            calculationText.AppendLine($"평균 수평각: {averageHorizontalAngle:F6}° = {FormatDms(averageHorizontalAngle)}");
            calculationText.AppendLine();

            calculationText.AppendLine("[2단계: 시간 편차 보정]");
            // HourVariation is applied per hour elapsed and logged as seconds of arc. Example: a
            // mean time of 10.5 h against a reference of 8 h gives 2.5 h; with HourVariation 1
            // that is 2.5″, or 2.5/3600 = 0.000694°.
            var elapsedHours = averageTimeDecimal - referenceHour;
            var variationSeconds = elapsedHours * stationData.HourVariation;
            var variationDegrees = variationSeconds / 3600.0;
            calculationText.AppendLine($"관측 시간 - 기준 시간 {stationData.ReferenceTime}: {elapsedHours:F6}시간");
            calculationText.AppendLine($"시간 변화 보정량: {variationSeconds:F4}″ = {variationDegrees:F6}°");

            double polarDistance;
            // With the 08:00/20:00 reference, the size of the correction is always subtracted,
            // whatever the sign of the elapsed time. With any other reference, the correction is
            // added for observations after the reference hour and its size is subtracted
            // otherwise.
            if (stationData.ReferenceTime == "08:00/20:00")
            {
                polarDistance = stationData.NPD2PM - Math.Abs(variationDegrees);
                calculationText.AppendLine("보정량을 NPD에서 뺌");
            }
            else if (elapsedHours > 0)
            {
                polarDistance = stationData.NPD2PM + variationDegrees;
                calculationText.AppendLine($"기준 시간({stationData.ReferenceTime}) 이후 관측이므로 보정량을 NPD에 더함");
            }
            else
            {
                polarDistance = stationData.NPD2PM - Math.Abs(variationDegrees);
                calculationText.AppendLine($"기준 시간({stationData.ReferenceTime}) 이전 관측이므로 보정량을 NPD에서 뺌");
            }

            calculationText.AppendLine($"보정 극거리(p): {FormatDms(polarDistance)}");
            calculationText.AppendLine();

            calculationText.AppendLine("[3단계: 천문 삼각형 풀이]");
            var altitude = averageVerticalAngle;
            var latitude = stationData.Latitude;
            calculationText.AppendLine($"극거리(p): {FormatDms(polarDistance)}");
            calculationText.AppendLine($"태양 고도(h): {FormatDms(altitude)}");
            calculationText.AppendLine($"위도(φ): {FormatDms(latitude)}");

            // Half-sum terms of the triangle whose sides are the corrected polar distance p, the
            // mean altitude h and the latitude φ, all in degrees.
            var halfSum = (polarDistance + altitude + latitude) / 2.0;
            var halfSumMinusPolar = halfSum - polarDistance;
            var halfSumMinusAltitude = halfSum - altitude;
            var halfSumMinusLatitude = halfSum - latitude;
            calculationText.AppendLine($"s = (p + h + φ) / 2 = {FormatDms(halfSum)}");
            calculationText.AppendLine($"s - p = {FormatDms(halfSumMinusPolar)}");
            calculationText.AppendLine($"s - h = {FormatDms(halfSumMinusAltitude)}");
            calculationText.AppendLine($"s - φ = {FormatDms(halfSumMinusLatitude)}");

            // The product 1/cos(s) · 1/cos(s − p) · sin(s − h) · sin(s − φ) must be positive to
            // have a real square root. A zero or negative product, which occurs when an odd number
            // of factors is negative, ends the routine with a failed result and the log so far.
            var tangentSquared = 1.0 / Math.Cos(DegreesToRadians(halfSum)) *
                                 (1.0 / Math.Cos(DegreesToRadians(halfSumMinusPolar))) *
                                 Math.Sin(DegreesToRadians(halfSumMinusAltitude)) *
                                 Math.Sin(DegreesToRadians(halfSumMinusLatitude));
            if (tangentSquared <= 0)
            {
                result.Success = false;
                result.ErrorMessage = "방위각을 계산할 수 없습니다. 입력값을 확인하세요.";
                result.DetailedCalculations = calculationText.ToString();
                return result;
            }

            // Half the azimuth is the arctangent of the reciprocal root, so it lies strictly
            // between 0° and 90° and Z between 0° and 180°. Example: a product of 1 gives atan(1)
            // = 45° and Z = 90°.
            var tangentRoot = Math.Sqrt(tangentSquared);
            var halfAzimuth = RadiansToDegrees(Math.Atan(1.0 / tangentRoot));
            var solarAzimuth = 2.0 * halfAzimuth;
            calculationText.AppendLine($"태양 방위각 Z = {FormatDms(solarAzimuth)} ({solarAzimuth:F6}°)");
            calculationText.AppendLine();

            calculationText.AppendLine("[4단계: 진북 방위각 계산]");
            // Morning is decided on the raw mean clock time, with no longitude or equation-of-time
            // correction: anything earlier than 12.0 h.
            var isMorning = averageTimeDecimal < 12.0;

            double finalBearing;
            if (isMorning)
            {
                calculationText.AppendLine($"오전 관측 (평균 시간 {DecimalTimeToHms(averageTimeDecimal)})");
                calculationText.AppendLine("진북 방위각 = 360 - Z - (Bo - 360)");
                // Expands to 720 − Z − Bo. Example: Z = 100° and Bo = 30° give 590°, which
                // NormalizeDegrees reduces to 230°.
                finalBearing = 360.0 - solarAzimuth - (averageHorizontalAngle - 360.0);
            }
            else
            {
                calculationText.AppendLine($"오후 관측 (평균 시간 {DecimalTimeToHms(averageTimeDecimal)})");
                calculationText.AppendLine("진북 방위각 = 360 - (Bo - Z)");
                // Expands to 360 − Bo + Z. For Z = 100° and Bo = 30° that is 430°, which is
                // normalised to 70°.
                finalBearing = 360.0 - (averageHorizontalAngle - solarAzimuth);
            }

            // Brings the bearing into the 0–360 range by whole turns; a value of exactly 360 stays
            // 360 rather than becoming 0.
            finalBearing = NormalizeDegrees(finalBearing);
            calculationText.AppendLine();
            calculationText.AppendLine("[5단계: 결과 정리]");
            calculationText.AppendLine($"진북 방위각: {FormatDms(finalBearing)} ({finalBearing:F6}°)");
            calculationText.AppendLine();

            calculationText.AppendLine("[최종 결과]");
            calculationText.AppendLine($"보정 극거리(p): {FormatDms(polarDistance)} ({polarDistance:F6}°)");
            calculationText.AppendLine($"평균 태양 고도(h): {FormatDms(altitude)} ({altitude:F6}°)");
            calculationText.AppendLine($"관측 위도(φ): {FormatDms(latitude)} ({latitude:F6}°)");
            calculationText.AppendLine($"태양 방위각 Z = {FormatDms(solarAzimuth)} ({solarAzimuth:F6}°)");
            calculationText.AppendLine($"평균 수평각: {FormatDms(averageHorizontalAngle)} ({averageHorizontalAngle:F6}°)");
            calculationText.AppendLine($"관측 시간대: {(isMorning ? "오전" : "오후")}");
            calculationText.AppendLine($"최종 진북 방위각: {FormatDms(finalBearing)} ({finalBearing:F6}°)");
            calculationText.AppendLine(new string('=', 85));

            result.Success = true;
            result.SolarAzimuth = solarAzimuth;
            result.BaselineAzimuth = finalBearing;
            // MeanReading is copied from the station input unchanged; the arithmetic above does
            // not use it.
            result.MeanReading = stationData.MeanReading;
            result.DetailedCalculations = calculationText.ToString();
        }
        catch (Exception ex)
        {
            result.Success = false;
            result.ErrorMessage = ex.Message;
            result.DetailedCalculations = calculationText + "\n오류: " + ex.Message;
        }

        return result;
    }

    /// <summary>
    /// Altitude-azimuth method. It averages all rows and computes the solar declination and
    /// equation of time from the observation date, then corrects the mean vertical angle for
    /// refraction using the elevation and temperature tables. It solves cos A = (sin δ − sin h sin
    /// φ)/(cos h cos φ) for the solar azimuth A and combines A with the mean horizontal angle by a
    /// morning rule or an afternoon rule. Any exception inside the try block becomes a failed
    /// result with the partial log.
    /// </summary>
    private CalculationDetails PerformAltitudeAzimuthCalculation(
        StationData stationData,
        List<ObservationRow> observations,
        DateTime observationDate)
    {
        var result = new CalculationDetails();
        var calculationText = new StringBuilder();

        try
        {
            calculationText.AppendLine("태양 고도-방위 방법으로 계산 중...");
            calculationText.AppendLine(new string('=', 85));
            calculationText.AppendLine();

            if (!TryValidateAltitudeAzimuthInput(stationData, observations, out var validationError))
            {
                result.Success = false;
                result.ErrorMessage = validationError;
                result.DetailedCalculations = calculationText + "입력 오류: " + validationError;
                return result;
            }

            var averageTimeDecimal = observations.Average(r => r.TimeDecimal);
            var averageVerticalAngle = observations.Average(r => r.VerticalAngleDecimal);
            var averageHorizontalAngle = observations.Average(r => r.HorizontalAngleDecimal);

            calculationText.AppendLine("[입력 데이터]");
            calculationText.AppendLine("관측 기록:");
            calculationText.AppendLine("위치    시간      수평각          수직각");
            calculationText.AppendLine(new string('-', 80));
            foreach (var observation in observations)
            {
                calculationText.AppendLine(
                    $"{observation.Position}  {observation.TimeString}  " +
                    $"{observation.HorizontalAngleString}  {observation.VerticalAngleString}");
            }
            calculationText.AppendLine();

            calculationText.AppendLine("[평균값]");
            calculationText.AppendLine($"평균 시간: {averageTimeDecimal:F6}시간");
            calculationText.AppendLine($"평균 수직각(고도각): {averageVerticalAngle:F6}°");
            calculationText.AppendLine($"평균 수평각: {averageHorizontalAngle:F6}°");
            calculationText.AppendLine();

            calculationText.AppendLine("[1단계: 경도 보정값 계산]");

            // Longitude is converted to hours at 15° per hour and subtracted from the mean clock
            // time. Example: 127.040297° gives 8.469353 h, so a mean time of 13.05 h becomes
            // 4.580647 h.
            var longitudeCorrection = stationData.Longitude / 15.0;
            var solarTimeWithCorrection = averageTimeDecimal - longitudeCorrection;

            // One 24-hour adjustment is made in each direction. The result feeds only the
            // ephemeris calculation, which folds it into a fractional day count.
            if (solarTimeWithCorrection < 0)
            {
                solarTimeWithCorrection += 24.0;
            }
            if (solarTimeWithCorrection >= 24.0)
            {
                solarTimeWithCorrection -= 24.0;
            }

            calculationText.AppendLine($"보정 전 시간: {averageTimeDecimal:F6}시간");
            calculationText.AppendLine($"경도 보정 항성시: {stationData.Longitude:F6}° ÷ 15 = {longitudeCorrection:F6}시간");
            calculationText.AppendLine($"경도 보정 태양시: {averageTimeDecimal:F6} - {longitudeCorrection:F6} = {solarTimeWithCorrection:F6}시간");
            calculationText.AppendLine();

            calculationText.AppendLine("[2단계: 태양 적위, 시간 오차 계산]");

            var ephemerisData = CalculateSolarEphemeris(observationDate, solarTimeWithCorrection);
            calculationText.AppendLine($"태양 적위 (δ): {FormatDms(ephemerisData.Declination)}");
            calculationText.AppendLine($"시간 오차 (EoT): {ephemerisData.EquationOfTime:F4}분");

            // Apparent solar time is built from the mean clock time, not the longitude-corrected
            // time, plus the equation of time converted from minutes to hours.
            var solarApparentTime = averageTimeDecimal + ephemerisData.EquationOfTime / 60.0;
            calculationText.AppendLine($"진시간 = {averageTimeDecimal:F6} + {ephemerisData.EquationOfTime:F4}/60 = {solarApparentTime:F6}시간");
            calculationText.AppendLine();

            calculationText.AppendLine("[3단계: 대기굴절보정값(N) 계산]");
            // Returns the vertical angle with the refraction adjustment already applied, so
            // correctedAltitude is an altitude in degrees and not the correction alone. Example:
            // 62.2° at 28.54 m and 21.1 °C uses 1.15 × 1.00 × 0.95 = 1.0925, giving 62.2 + (0.11 −
            // 1.0925)/60 = 62.183625°.
            var correctedAltitude = CalculatePressureCorrection(averageVerticalAngle, stationData.Elevation, stationData.Temperature);
            calculationText.AppendLine($"평균 고도각(z): {FormatDms(averageVerticalAngle)}");
            calculationText.AppendLine($"기압 보정계수: {CalculatePressureFactor(stationData.Elevation):F2}");
            calculationText.AppendLine($"온도 보정계수: {CalculateTemperatureFactor(stationData.Temperature):F2}");
            calculationText.AppendLine($"보정 굴절값(N): {FormatDms(correctedAltitude)}");
            calculationText.AppendLine();

            calculationText.AppendLine("[4단계: 시간각(t) 계산]");
            var hourAngle = (solarApparentTime - 12.0) * 15.0;
            calculationText.AppendLine($"t = (T - 12) × 15 = ({solarApparentTime:F6} - 12) × 15 = {hourAngle:F4}°");

            var termA = (Math.Sin(DegreesToRadians(ephemerisData.Declination)) -
                         Math.Sin(DegreesToRadians(correctedAltitude)) *
                         Math.Sin(DegreesToRadians(stationData.Latitude))) /
                        (Math.Cos(DegreesToRadians(correctedAltitude)) *
                         Math.Cos(DegreesToRadians(stationData.Latitude)));

            // Rounding can push the ratio slightly outside [−1, 1], where Math.Acos returns NaN;
            // clamping keeps A defined, between 0° and 180°.
            termA = Math.Max(-1, Math.Min(1, termA));
            var solarAzimuth = RadiansToDegrees(Math.Acos(termA));
            calculationText.AppendLine($"cos A = {termA:F6}");
            calculationText.AppendLine($"태양 방위각 A: {solarAzimuth:F6}° = {FormatDms(solarAzimuth)}");
            calculationText.AppendLine();

            // Afternoon means an apparent time after noon whose hours past noon lie between 1 and
            // 6 inclusive, that is 13:00 to 18:00. Example: 14.5 h gives 2.5 and counts as
            // afternoon, while 12.5 h gives 0.5 and goes to the morning rule. Exactly 12:00 also
            // goes to the morning rule, because its check time stays 12.
            var afternoonCheckTime = solarApparentTime;
            var isPastNoon = false;
            if (solarApparentTime > 12.0)
            {
                afternoonCheckTime = solarApparentTime - 12.0;
                isPastNoon = true;
            }
            else if (Math.Abs(solarApparentTime - 12.0) < 0.000001)
            {
                isPastNoon = true;
            }

            var isAfternoon = isPastNoon && afternoonCheckTime >= 1.0 && afternoonCheckTime <= 6.0;
            // Only this log label depends on the sign of cos A; the bearing below depends on
            // isAfternoon alone.
            var deviationDirection = termA < 0 ? (isAfternoon ? "오후 동쪽 편각" : "오전 서쪽 편각") : (isAfternoon ? "오후 서쪽 편각" : "오전 동쪽 편각");

            calculationText.AppendLine($"편각 방향: {deviationDirection} ");
            calculationText.AppendLine($"방위 결정: {deviationDirection}");
            calculationText.AppendLine();

            calculationText.AppendLine("[5단계: 최종 진북 방위각 계산]");

            double finalBearing;
            if (!isAfternoon)
            {
                calculationText.AppendLine("오전 계산 중... (A - Bo)");
                calculationText.AppendLine("기본 방위각 = 180 - (Bo - A)");

                // Computes 180 − (Bo − A) and adds one turn if the result is zero or negative;
                // only the lower end is wrapped on this branch. Example: A = 120° and Bo = 350°
                // give 180 − 230 = −50°, which becomes 310°.
                var intermediateAngle = averageHorizontalAngle - solarAzimuth;
                finalBearing = 180.0 - intermediateAngle;
                calculationText.AppendLine($"Bo - A = {intermediateAngle:F6}, 기본 방위각 = {finalBearing:F6}°");
                if (finalBearing <= 0)
                {
                    finalBearing += 360.0;
                    calculationText.AppendLine($"최종값이 음수이므로 360°를 더함 -> {finalBearing:F6}°");
                }
            }
            else
            {
                calculationText.AppendLine("오후 계산 중... (A + Bo)");
                calculationText.AppendLine("기본 방위각 = | (A + Bo) - 180 - 360 |");

                // Computes |A + Bo − 540| and removes one turn if the result is above 360.
                // Example: A = 150° and Bo = 300° give |450 − 540| = 90°.
                var intermediateAngle = solarAzimuth + averageHorizontalAngle;
                finalBearing = Math.Abs(intermediateAngle - 180.0 - 360.0);
                calculationText.AppendLine($"A + Bo = {intermediateAngle:F6}, 기본 방위각 = {finalBearing:F6}°");
                if (finalBearing > 360.0)
                {
                    finalBearing -= 360.0;
                }
            }

            calculationText.AppendLine();
            calculationText.AppendLine("[최종 결과]");
            calculationText.AppendLine($"태양 방위각: {FormatDms(solarAzimuth)} ({solarAzimuth:F6}°)");
            calculationText.AppendLine($"진북 방위각: {FormatDms(finalBearing)} ({finalBearing:F6}°)");
            calculationText.AppendLine(new string('=', 85));

            result.Success = true;
            result.SolarAzimuth = solarAzimuth;
            result.BaselineAzimuth = finalBearing;
            result.MeanReading = stationData.MeanReading;
            result.DetailedCalculations = calculationText.ToString();
        }
        catch (Exception ex)
        {
            result.Success = false;
            result.ErrorMessage = ex.Message;
            result.DetailedCalculations = calculationText + "\n오류: " + ex.Message;
        }

        return result;
    }

    /// <summary>
    /// Checks the declination inputs in order and reports the first problem found: no rows, a
    /// latitude outside ±90°, an NPD2PM that is not positive, a NaN hour variation, or a blank
    /// reference time. Longitude is not checked. A NaN arrives here only when the text itself reads
    /// as NaN, because ParseDouble turns unreadable text into 0.
    /// </summary>
    private static bool TryValidateMeridianInput(StationData stationData, List<ObservationRow> observations, out string errorMessage)
    {
        errorMessage = string.Empty;
        if (observations.Count == 0)
        {
            errorMessage = "입력 관찰 데이터가 비어 있습니다.";
            return false;
        }

        if (double.IsNaN(stationData.Latitude) || Math.Abs(stationData.Latitude) > 90)
        {
            errorMessage = "위도는 -90 ~ 90°의 값이어야 합니다.";
            return false;
        }

        if (double.IsNaN(stationData.NPD2PM) || stationData.NPD2PM <= 0)
        {
            errorMessage = "관측자 거리와 PR(nPD2PM)은 0보다 큰 값이어야 합니다.";
            return false;
        }

        if (double.IsNaN(stationData.HourVariation))
        {
            errorMessage = "시간 편차값을 확인하세요.";
            return false;
        }

        if (string.IsNullOrWhiteSpace(stationData.ReferenceTime))
        {
            errorMessage = "기준 시간 옵션이 필요합니다.";
            return false;
        }

        return true;
    }

    /// <summary>
    /// Requires at least one row, a latitude within ±90° and a longitude within ±180°. Elevation
    /// and temperature are not checked, since the lookup tables return a factor for any value.
    /// </summary>
    private static bool TryValidateAltitudeAzimuthInput(StationData stationData, List<ObservationRow> observations, out string errorMessage)
    {
        errorMessage = string.Empty;
        if (observations.Count == 0)
        {
            errorMessage = "입력 관찰 데이터가 비어 있습니다.";
            return false;
        }

        if (double.IsNaN(stationData.Latitude) || Math.Abs(stationData.Latitude) > 90)
        {
            errorMessage = "위도는 -90 ~ 90°의 값이어야 합니다.";
            return false;
        }

        if (double.IsNaN(stationData.Longitude) || Math.Abs(stationData.Longitude) > 180)
        {
            errorMessage = "경도는 -180 ~ 180°의 값이어야 합니다.";
            return false;
        }

        return true;
    }

    /// <summary>
    /// The day count runs from the start of the year: 18 April in a non-leap year is day 108, so at
    /// 4.58 h the count is 107 + 4.58/24 ≈ 107.19. Mean longitude and mean anomaly grow linearly
    /// with the count and are reduced modulo 360. Ecliptic longitude adds two anomaly terms, and
    /// declination is asin(sin ε · sin λ). The year enters only through the day of year.
    /// </summary>
    private static SolarEphemerisData CalculateSolarEphemeris(DateTime observationDate, double localTime)
    {
        var day = observationDate.DayOfYear + localTime / 24.0 - 1.0;
        var meanLongitude = (280.46 + 0.9856474 * day) % 360.0;
        var meanAnomaly = DegreesToRadians((357.528 + 0.9856003 * day) % 360.0);
        var eclipticLongitude = (meanLongitude + 1.915 * Math.Sin(meanAnomaly) + 0.02 * Math.Sin(2.0 * meanAnomaly)) % 360.0;
        var obliquity = DegreesToRadians(23.4393 - 4.0e-7 * day);
        var eclipticRadians = DegreesToRadians(eclipticLongitude);
        var declination = RadiansToDegrees(Math.Asin(Math.Sin(obliquity) * Math.Sin(eclipticRadians)));

        // The equation of time is four minutes per degree of the gap between mean longitude and
        // right ascension, taken through Atan2 of cos(ε)·sin(λ) and cos(λ).
        var equationOfTime = 4.0 * (meanLongitude - 0.0057183 - RadiansToDegrees(Math.Atan2(Math.Cos(obliquity) * Math.Sin(eclipticRadians), Math.Cos(eclipticRadians))));
        // Mean longitude is reduced modulo 360 while Atan2 returns −180° to 180°, so their
        // difference can be off by whole turns, each worth 1440 minutes at 4 minutes per degree.
        // Values above 20 are lowered first, then values below −20 are raised.
        while (equationOfTime > 20)
        {
            equationOfTime -= 1440;
        }
        while (equationOfTime < -20)
        {
            equationOfTime += 1440;
        }

        return new SolarEphemerisData
        {
            Declination = declination,
            EquationOfTime = equationOfTime,
            EclipticLongitude = eclipticLongitude
        };
    }

    /// <summary>
    /// Adjusts the altitude by (0.11 − R·P·T)/60 degrees, where R is the tabled refraction value
    /// for the altitude band and P and T are the pressure and temperature factors.
    /// </summary>
    private static double CalculatePressureCorrection(double altitude, double elevation, double temperature)
    {
        var atmosphericRefraction = CalculateAtmosphericRefraction(altitude);
        var heightCorrection = atmosphericRefraction * CalculatePressureFactor(elevation) * CalculateTemperatureFactor(temperature);
        return altitude + (0.11 - heightCorrection) / 60.0;
    }

    /// <summary>
    /// Steps down by altitude band: 40° and above gives 1.15, 35° to 40° gives 1.32, and so on down
    /// to 3.12 below 20°. Comparing in minutes gives the same bands as comparing in degrees.
    /// </summary>
    private static double CalculateAtmosphericRefraction(double altitude)
    {
        var altitudeMinutes = altitude * 60.0;
        if (altitudeMinutes >= 40.0 * 60.0)
        {
            return 1.15;
        }
        if (altitudeMinutes >= 35.0 * 60.0)
        {
            return 1.32;
        }
        if (altitudeMinutes >= 30.0 * 60.0)
        {
            return 1.55;
        }
        if (altitudeMinutes >= 25.0 * 60.0)
        {
            return 1.88;
        }
        if (altitudeMinutes >= 20.0 * 60.0)
        {
            return 2.48;
        }
        return 3.12;
    }

    /// <summary>
    /// Elevation bands in metres run from 1.01 at or below 0 down to 0.84 for elevations up to 1581
    /// m. Above that, the factor falls linearly as 1 − elevation/5000 with a floor of 0.5, so 2000
    /// m gives 0.6.
    /// </summary>
    private static double CalculatePressureFactor(double elevation)
    {
        if (elevation <= 0)
        {
            return 1.01;
        }
        if (elevation <= 112)
        {
            return 1.00;
        }
        if (elevation <= 282)
        {
            return 0.98;
        }
        if (elevation <= 455)
        {
            return 0.96;
        }
        if (elevation <= 632)
        {
            return 0.94;
        }
        if (elevation <= 814)
        {
            return 0.92;
        }
        if (elevation <= 999)
        {
            return 0.90;
        }
        if (elevation <= 1188)
        {
            return 0.88;
        }
        if (elevation <= 1382)
        {
            return 0.86;
        }
        if (elevation <= 1581)
        {
            return 0.84;
        }
        return Math.Max(0.5, 1 - elevation / 5000);
    }

    /// <summary>
    /// The upper bound of each band is inclusive: 21.1 °C falls in the band above 20 up to 25 and
    /// gives 0.95, while exactly 20 gives 0.96. Anything above 40 °C gives 0.89.
    /// </summary>
    private static double CalculateTemperatureFactor(double temperature)
    {
        if (temperature <= -10)
        {
            return 1.07;
        }
        if (temperature <= -5)
        {
            return 1.05;
        }
        if (temperature <= 0)
        {
            return 1.04;
        }
        if (temperature <= 5)
        {
            return 1.02;
        }
        if (temperature <= 10)
        {
            return 1.00;
        }
        if (temperature <= 15)
        {
            return 0.98;
        }
        if (temperature <= 20)
        {
            return 0.96;
        }
        if (temperature <= 25)
        {
            return 0.95;
        }
        if (temperature <= 30)
        {
            return 0.93;
        }
        if (temperature <= 35)
        {
            return 0.92;
        }
        if (temperature <= 40)
        {
            return 0.91;
        }
        return 0.89;
    }

    /// <summary>
    /// Adds or removes whole turns until the value lies in [0, 360]; exactly 360 is left as it is.
    /// Example: 590 becomes 230, and −50 becomes 310.
    /// </summary>
    private static double NormalizeDegrees(double value)
    {
        while (value > 360.0)
        {
            value -= 360.0;
        }
        while (value < 0.0)
        {
            value += 360.0;
        }
        return value;
    }

    private static double DegreesToRadians(double value)
    {
        return value * Math.PI / 180.0;
    }

    private static double RadiansToDegrees(double value)
    {
        return value * 180.0 / Math.PI;
    }

    /// <summary>
    /// Returns the stored value whenever the key exists, even if that value is empty or whitespace;
    /// only an absent key yields the default.
    /// </summary>
    private static string GetValue(IReadOnlyDictionary<string, string> metadata, string key, string defaultValue)
    {
        return metadata.TryGetValue(key, out var value) ? value : defaultValue;
    }

    /// <summary>
    /// Skips blank values entirely, so the report carries no empty label lines.
    /// </summary>
    private static void AppendField(StringBuilder sb, string label, string value, string suffix)
    {
        if (!string.IsNullOrWhiteSpace(value))
        {
            sb.AppendLine($"{label}: {value}{suffix}");
        }
    }

    /// <summary>
    /// A blank path selects the default file, so load and save both fall back to the same location.
    /// </summary>
    private string NormalizePath(string? filePath)
    {
        return string.IsNullOrWhiteSpace(filePath) ? DefaultDataPath : filePath;
    }

    /// <summary>
    /// Parsed numeric view of the location text, used only by the calculation routines; unreadable
    /// fields are already 0 here, except Temperature.
    /// </summary>
    private sealed class StationData
    {
        public double Latitude { get; init; }
        public double Longitude { get; init; }
        public double Elevation { get; init; }
        public double InitialReading { get; init; }
        public double FinalReading { get; init; }
        public double MeanReading { get; init; }
        public double NPD2PM { get; init; }
        public double HourVariation { get; init; }
        public double PR { get; init; }
        /// <summary>
        /// Same 21.1 fallback that ToStationData and NormalizeSession apply.
        /// </summary>
        public double Temperature { get; init; } = 21.1;
        public string ReferenceTime { get; init; } = string.Empty;
    }

    /// <summary>
    /// One observation row, with each field kept both as entered text for the log and as a decimal
    /// value for the arithmetic; time is in hours and angles are in degrees.
    /// </summary>
    private sealed class ObservationRow
    {
        public string Position { get; init; } = string.Empty;
        public string TimeString { get; init; } = string.Empty;
        public double TimeDecimal { get; init; }
        public string HorizontalAngleString { get; init; } = string.Empty;
        public double HorizontalAngleDecimal { get; init; }
        public string VerticalAngleString { get; init; } = string.Empty;
        public double VerticalAngleDecimal { get; init; }
    }

    /// <summary>
    /// Internal outcome of either routine. CalculateBaseline copies Success, ErrorMessage,
    /// BaselineAzimuth and DetailedCalculations from it, but not SolarAzimuth or MeanReading.
    /// </summary>
    private sealed class CalculationDetails
    {
        public bool Success { get; set; }
        public string ErrorMessage { get; set; } = string.Empty;
        public double SolarAzimuth { get; set; }
        public double BaselineAzimuth { get; set; }
        public double MeanReading { get; set; }
        public string DetailedCalculations { get; set; } = string.Empty;
    }

    /// <summary>
    /// Declination in degrees and equation of time in minutes, as the altitude-azimuth routine uses
    /// them; EclipticLongitude is also in degrees.
    /// </summary>
    private sealed class SolarEphemerisData
    {
        public double Declination { get; init; }
        public double EquationOfTime { get; init; }
        public double EclipticLongitude { get; init; }
    }
}
