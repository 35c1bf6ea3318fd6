/*
 * Reads a comma-separated point file, converts each row with the injected CoordinateConverter and
 * writes a fixed-width text report to the temp folder. A header with the run time and options
 * comes first. Each row then adds either a source-and-result line or an error entry, and a summary
 * of counts closes the report. The caller gets the counts and the report path back.
 */
using System;
using System.Globalization;
using System.IO;
using GalriNor.App.Models;

namespace App.Validation;

public sealed class BatchConverter
{
    private readonly CoordinateConverter _converter;

    public BatchConverter(CoordinateConverter converter)
    {
        _converter = converter;
    }

    public GeographicBatchConversionResult ConvertFile(string inputFile, GeographicConversionOptions options)
    {
        // A null, blank or missing path fails here, before any report text is built or any file is
        // written.
        if (string.IsNullOrWhiteSpace(inputFile) || !File.Exists(inputFile))
        {
            throw new FileNotFoundException(Localization.StringTable.bYL(), inputFile);
        }

        var builder = new System.Text.StringBuilder();
        builder.AppendLine(Localization.StringTable.bYl());
        builder.AppendLine(Localization.StringTable.bYM());
        builder.AppendLine($"{Localization.StringTable.bYm()}{DateTime.Now.ToString()}");
        builder.AppendLine($"{Localization.StringTable.bYN()}{options.SourceCoordinateSystem}");
        builder.AppendLine($"{Localization.StringTable.bYn()}{options.DestinationCoordinateSystem}");
        if (!string.IsNullOrWhiteSpace(options.PhilippineDatum))
        {
            builder.AppendLine($"{Localization.StringTable.bYO()}{options.PhilippineDatum}");
        }
        builder.AppendLine();
        builder.AppendLine($"{Localization.StringTable.bYo().PadRight(60)}{Localization.StringTable.bYP()}");
        builder.AppendLine(new string('-', 120));
        // The four column widths 15, 20, 20 and 10 add up to 65 and repeat for the result half.
        // This matches the padding of the row lines built below, so the columns line up.
        builder.AppendLine(
            $"{Localization.StringTable.bXm().PadRight(15)}" +
            $"{Localization.StringTable.bYp().PadRight(20)}" +
            $"{Localization.StringTable.bYQ().PadRight(20)}" +
            $"{Localization.StringTable.bYq().PadRight(10)}" +
            $"{Localization.StringTable.bXm().PadRight(15)}" +
            $"{Localization.StringTable.bYp().PadRight(20)}" +
            $"{Localization.StringTable.bYQ().PadRight(20)}" +
            $"{Localization.StringTable.bYq()}");
        builder.AppendLine(new string('-', 120));

        var lines = File.ReadAllLines(inputFile);
        // The first line is treated as a header and dropped. A one-line file yields lines[1..] as
        // an empty array, and an empty file yields no rows.
        var dataLines = lines.Length > 0 ? lines[1..] : Array.Empty<string>();
        var successCount = 0;
        var errorCount = 0;

        foreach (var line in dataLines)
        {
            // Blank lines are skipped but stay in dataLines.Length. For example, five data lines
            // with one blank give a total of 5 while successes plus errors add up to 4.
            if (string.IsNullOrWhiteSpace(line))
            {
                continue;
            }

            try
            {
                // This is a plain split on every comma with no quoting. A row with fewer than
                // three fields is logged and counted without throwing, and fields after the fourth
                // are ignored.
                var parts = line.Split(',');
                if (parts.Length < 3)
                {
                    builder.AppendLine($"{Localization.StringTable.bYR()}{line}");
                    errorCount++;
                    continue;
                }

                // The fields map in order to name, latitude or northing, longitude or easting, and
                // an optional fourth height field.
                var point = new GeographicPoint(
                    parts[0].Trim(),
                    parts[1].Trim(),
                    parts[2].Trim(),
                    parts.Length > 3 ? parts[3].Trim() : Localization.StringTable.n());

                // The `with` expression passes a copy of the options with GenerateReport turned
                // off, so the caller's options object is left unchanged.
                var conversion = _converter.ConvertPoint(point, options with { GenerateReport = false });
                var sourceLine =
                    $"{point.Name.PadRight(15)}" +
                    $"{point.LatitudeOrNorthing.PadRight(20)}" +
                    $"{point.LongitudeOrEasting.PadRight(20)}" +
                    $"{(string.IsNullOrWhiteSpace(point.Height) ? Localization.StringTable.n() : point.Height).PadRight(10)}";

                var resultLine =
                    $"{conversion.Name.PadRight(15)}" +
                    $"{conversion.DisplayLatitudeOrNorthing.PadRight(20)}" +
                    $"{conversion.DisplayLongitudeOrEasting.PadRight(20)}" +
                    $"{(string.IsNullOrEmpty(conversion.DisplayHeight) ? Localization.StringTable.n() : conversion.DisplayHeight).PadRight(10)}";

                builder.AppendLine(sourceLine + resultLine);
                successCount++;
            }
            catch (Exception ex)
            {
                // Any exception from parsing or conversion is recorded with its row and message,
                // so one bad row does not stop the rest of the batch.
                builder.AppendLine($"{Localization.StringTable.bYr()}{line}");
                builder.AppendLine($"{Localization.StringTable.bYS()}{ex.Message}");
                errorCount++;
            }
        }

        builder.AppendLine(new string('-', 120));
        builder.AppendLine();
        builder.AppendLine(Localization.StringTable.eR());
        builder.AppendLine(Localization.StringTable.bYs());
        builder.AppendLine($"{Localization.StringTable.bYT()}{dataLines.Length}");
        builder.AppendLine($"{Localization.StringTable.bYt()}{successCount}");
        builder.AppendLine($"{Localization.StringTable.bYU()}{errorCount}");

        // The time stamp in the file name is the clock's tick count, which holds only digits; two
        // runs with the same stamp write to the same path.
        var stamp = DateTime.Now.Ticks;
        var reportPath = Path.Combine(Path.GetTempPath(), $"{Localization.StringTable.bYV()}{stamp}{Localization.StringTable.aIz()}");
        File.WriteAllText(reportPath, builder.ToString());

        // The total passed here counts skipped blank lines too, so it can be larger than the
        // successes plus the errors.
        return new GeographicBatchConversionResult(dataLines.Length, successCount, errorCount, reportPath);
    }
}
